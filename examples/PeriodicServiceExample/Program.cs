/*
 * Console example that hosts one periodic service. Program plays the environment, application
 * context, log service, logger and settings storage at once, printing each log line and settings
 * write to the console. It passes itself to FolderService in all four roles. Main creates the
 * settings folder, then forces a sync for each input line until "q" or end of input. It then
 * raises the exit handlers and disposes the service.
 */
using Common.Define.Services;
using Common.Define.Services.Environment;
using Common.Define.Services.Logging;
using Common.Services;
using System;
using System.Collections.Generic;
using System.IO;

namespace PeriodicServiceExample
{
	public class Program : IEnvironment, IApplicationContext, ILogService, ILogger, ISettingsStorage
	{
		public string SettingsFolder { get; set; }
		public ICollection<EventHandler> ExitEvent { get; } = new List<EventHandler>();
		/// <summary>
		/// One console logger serves every context, so the type is ignored.
		/// </summary>
		public ILogger ForContext(Type type) => this;
		public void Info(string message) => Console.WriteLine(message);
		public void Error(Exception exception) => Console.WriteLine(exception);
		public void SetValue<T>(string key, T value) => Console.WriteLine($"{key} = {value}");

		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Использование: PeriodicServiceExample <папка настроек>");
				return;
			}

			// CreateDirectory also accepts an existing folder, and FullName makes the path
			// absolute.
			var program = new Program { SettingsFolder = Directory.CreateDirectory(args[0]).FullName };
			var service = new FolderService(program);
			// ReadLine returns null at end of input, which ends the loop just as "q" does.
			while (Console.ReadLine() is string line && line != "q")
				service.ForceSync();

			// Exit handlers run before Dispose.
			program.Exit();
			service.Dispose();
		}

		public void Exit()
		{
			foreach (var handler in ExitEvent)
				handler(this, EventArgs.Empty);
		}
	}

	public class FolderService : BasePeriodicService
	{
		public FolderService(Program program)
			: base(program, program, program, program)
		{
			AfterConstruction();
		}

		protected override TimeSpan InitialDelay => TimeSpan.Zero;
		protected override TimeSpan Period => TimeSpan.FromSeconds(5);
		protected override bool IsMasterMode => true;
		/// <summary>
		/// The cast holds only because the constructor passes a Program in every role.
		/// </summary>
		protected override void OnExecute() => AddToLog($"Файлов: {Directory.GetFiles(((Program)Environment).SettingsFolder).Length}");
	}
}
