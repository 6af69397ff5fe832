/*
 * Builds named threads that run an action and write any exception to Trace, so that the exception
 * does not end the process.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Lib.NetExtension.Helpers
{
	/// <summary>
	/// Потоки, исключения которых не завершают процесс
	/// </summary>
	public static class ThreadHelper
	{
		public static Thread CreateWithSafeRun(Action action, string name, bool isBackground)
		{
			// The thread is only created here; the caller must start it.
			return new Thread(() =>
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Trace.WriteLine(e);
				}
			})
			{ Name = name, IsBackground = isBackground };
		}
	}
}
