/*
 * Exposes the handlers that the host invokes when the application exits.
 */
using System;
using System.Collections.Generic;

namespace Common.Define.Services.Environment
{
	public interface IEnvironment
	{
		ICollection<EventHandler> ExitEvent { get; }
	}
}
