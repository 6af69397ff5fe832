/*
 * Tests BasePeriodicService through TestService, whose every run records its thread and then
 * throws, and through the example's FolderService. Console output goes into a writer, so the tests
 * can check Program's log lines and settings writes. Each test waits up to 30 seconds for a
 * condition instead of sleeping for a fixed time.
 */
using PeriodicServiceExample;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Common.Services.Tests
{
	public class BasePeriodicServiceTests
	{
		private readonly StringWriter _output = new StringWriter();
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets a fresh temporary settings
		/// folder.
		/// </summary>
		private readonly Program _program = new Program { SettingsFolder = Directory.CreateTempSubdirectory().FullName };

		public BasePeriodicServiceTests()
		{
			// This redirection is process-wide and catches everything that Program prints.
			Console.SetOut(_output);
		}

		private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 30000));

		private class TestService : BasePeriodicService
		{
			/// <summary>
			/// With a one-hour default interval, only the first run happens unless a test shortens
			/// the interval or calls ForceSync.
			/// </summary>
			public TimeSpan Delay, Interval = TimeSpan.FromHours(1);
			public int Iterations;
			public Thread ExecutionThread;

			public TestService(Program program)
				: base(program, program, program, program)
			{
				// The handler is attached before Start, so no iteration is missed.
				IterationExecuted += s => Iterations++;
			}

			protected override TimeSpan InitialDelay => Delay;
			protected override TimeSpan Period => Interval;

			public TestService Start()
			{
				AfterConstruction();
				return this;
			}

			protected override void OnExecute()
			{
				ExecutionThread = Thread.CurrentThread;
				// Every run fails, which shows that errors are logged and the loop continues.
				throw new InvalidOperationException("Сбой");
			}
		}

		[Fact]
		public void RunsOnOwnBackgroundThreadEveryPeriod()
		{
			var service = new TestService(_program) { Interval = TimeSpan.FromMilliseconds(100) }.Start();
			WaitFor(() => service.Iterations > 1);
			Assert.True(service.ExecutionThread.IsBackground);
			service.Dispose();
			Assert.Equal("TestService: Auto sync", service.ExecutionThread.Name);
			Assert.Contains("TestService.LastSyncDateTime = ", _output.ToString());
			// After the service is disposed, the next time must still be the last time plus the
			// interval.
			Assert.Equal(service.ExecutionLastTime + service.Interval, service.ExecutionNextTime);
		}

		[Fact]
		public void ForceSyncStartsNextRunAtOnce()
		{
			var service = new TestService(_program).Start();
			// With the one-hour interval, the second run can come only from ForceSync.
			WaitFor(() => service.Iterations == 1);
			service.ForceSync();
			WaitFor(() => service.Iterations == 2);
		}

		[Fact]
		public void LogsTextAndErrorsAndKeepsRunning()
		{
			// A zero interval runs iterations back to back. The Log handler is attached before
			// Start so that it counts every added entry.
			var service = new TestService(_program) { Interval = TimeSpan.Zero };
			var notifications = 0;
			service.Log.CollectionChanged += (sender, args) => notifications++;
			service.Start();
			WaitFor(() => service.Iterations > 1);
			service.Dispose();
			// The first entry is a timestamped line with the exception's message.
			Assert.Matches(@"^\d.*\d: Ошибка: Сбой$", service.Log[0]);
			Assert.Equal(service.Log.Count, notifications);
			Assert.Matches(@"(?s)InvalidOperationException: Сбой.*\nОшибка: Сбой", _output.ToString());
		}

		[Fact]
		public void MasterModeRunsOnlyWhenEnabledInFile()
		{
			var filePath = Path.Combine(_program.SettingsFolder, "MasterMode.xml");
			var service = new FolderService(_program);
			// With IsEnabled false by default, the service writes one log line and never runs, so
			// ExecutionLastTime stays null.
			WaitFor(() => service.Log.Count == 1);
			service.Dispose();
			Assert.Contains("<IsEnabled>false</IsEnabled>", File.ReadAllText(filePath));
			Assert.Null(service.ExecutionLastTime);

			File.WriteAllText(filePath, File.ReadAllText(filePath).Replace("false", "true"));
			service = new FolderService(_program);
			WaitFor(() => service.ExecutionLastTime != null);
			service.Dispose();

			// A malformed file must be logged as XmlException and treated as not enabled.
			File.WriteAllText(filePath, "<Configuration>");
			service = new FolderService(_program);
			WaitFor(() => service.Log.Count == 1);
			service.Dispose();
			Assert.Contains("XmlException", _output.ToString());
			Assert.Null(service.ExecutionLastTime);
		}

		[Fact]
		public void ExitEventOrDisposeEndsTheLoop()
		{
			var service = new TestService(_program).Start();
			WaitFor(() => service.Iterations == 1);
			_program.Exit();
			WaitFor(() => !service.ExecutionThread.IsAlive);

			// The one-hour delay keeps the thread waiting, and Dispose must still return within 30
			// seconds.
			service = new TestService(_program) { Delay = TimeSpan.FromHours(1) }.Start();
			Assert.True(Task.Run(service.Dispose).Wait(30000));
		}
	}
}
