/*
 * Logging contracts: the service hands out loggers that write info text and errors.
 */
using System;

namespace Common.Define.Services.Logging
{
	public interface ILogService
	{
		ILogger ForContext(Type type);
	}

	public interface ILogger
	{
		void Info(string message);
		void Error(Exception exception);
	}
}
