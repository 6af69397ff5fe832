/*
 * Runs a subclass's OnExecute over and over on its own background thread until the application
 * exits or the object is disposed. The constructor builds the thread and the cancellation source,
 * and a derived class starts the thread by calling AfterConstruction. In master mode a shared
 * MasterMode.xml file must enable the service before any work runs. After each pass the service
 * saves a timestamp, raises IterationExecuted and waits in 100 ms slices until ExecutionNextTime.
 * ForceSync can move that time earlier to cut the wait short.
 */
using Common.Define.Services;
using Common.Define.Services.Environment;
using Common.Define.Services.Logging;
using Lib.NetExtension.Helpers;
using Lib.NetExtension.Misc;
using Lib.NetExtension.Serialization;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static Lib.NetExtension.Helpers.ThreadHelper;

namespace Common.Services
{
	/// <summary>
	/// Базовый сервис, исполняющий рекурентные задачи в своем потоке
	/// </summary>
	public abstract class BasePeriodicService : IPeriodicService, IDisposable
	{
		private readonly IApplicationContext _applicationContext;
		private readonly ISettingsStorage _settingsStorage;
		private readonly Thread _executionThread;
		private readonly CancellationTokenSource _cancellationTokenSource;
		private readonly ILogger _logger;
		protected abstract void OnExecute();
		protected CancellationTokenSource CancellationTokenSource => _cancellationTokenSource;
		protected string ServiceName => GetType().Name;

		private static readonly object _masterModeLock = new object();
		
		private class Configuration
		{
			[Store]
			public bool IsEnabled
			{ get; set; }
		}

		protected BasePeriodicService(IEnvironment environment, IApplicationContext applicationContext, ILogService logService, ISettingsStorage settingsStorage)
		{
			Environment = environment;
			_applicationContext = applicationContext;
			_settingsStorage = settingsStorage;
			_logger = logService.ForContext(GetType());

			_cancellationTokenSource = new CancellationTokenSource();

			// The thread is created here but not started. TaskProc calls virtual members, so a
			// derived class should call AfterConstruction only after its own state is set.
			_executionThread = CreateWithSafeRun(TaskProc, ServiceName + ": Auto sync", true);
			environment.ExitEvent.Add(OnAppExit);
		}

		protected void AfterConstruction()
		{
			_executionThread.Start();
		}
		
		protected IEnvironment Environment
		{ get; }

		protected virtual bool IsMasterMode => false;

		protected virtual TimeSpan Period
		{ get { return TimeSpan.FromMinutes(3); } }

		protected virtual TimeSpan InitialDelay
		{ get { return TimeSpan.FromSeconds(10); } }

		private void OnAppExit(object sender, EventArgs args)
		{
			_cancellationTokenSource.Cancel();
		}

		private void TaskProc()
		{
			try
			{
				// When cancelled, Wait throws OperationCanceledException. The empty catch swallows
				// it, and the check below then ends the thread.
				Task.Delay(InitialDelay).Wait(_cancellationTokenSource.Token);
			}
			catch
			{				
			}

			if (_cancellationTokenSource.IsCancellationRequested)
				return;

			try
			{
				if (IsMasterMode)
				{
					var configuration = new Configuration();
					// The lock is static, so every service in the process shares it and only one
					// at a time creates or reads the shared file.
					lock (_masterModeLock)
					{
						var settingsFilePath = Path.Combine(_applicationContext.SettingsFolder, "MasterMode.xml");
						// A new file stores a Configuration with IsEnabled false, so the service
						// stays off until the file is edited and the program restarted.
						if (!File.Exists(settingsFilePath))
						{
							//создаем файл по умолчанию
							Serializer.Store(configuration, settingsFilePath);
						}
						else
						{
							//загружаем информацию из файла
							Serializer.Restore(configuration, settingsFilePath);
						}
					}
					
					if (!configuration.IsEnabled)
					{
						AddToLog($"Предупреждение: сервис {ServiceName} глобально отключен в конфигурации. Для того, чтобы включить его, укажите параметр {nameof(Configuration.IsEnabled)} в MasterMode.xml и перезапустите программу");
						return;
					}
				}
			}
			catch (Exception ex)
			{
				// A failure while reading the configuration ends the thread for good and no
				// iteration runs.
				OnException(ex, true);
				return;
			}

			// An exception from OnExecute is logged and the loop goes on to the next period.
			while (!_cancellationTokenSource.IsCancellationRequested)
			{
				try
				{
					OnExecute();
				}
				catch (Exception e)
				{
					OnException(e, true);
				}

				try
				{
					_settingsStorage.SetValue(ServiceName + ".LastSyncDateTime", DateTime.Now);
					DateTime now = DateTime.Now;
					ExecutionLastTime = now;
					ExecutionNextTime = now + Period;

					IterationExecuted?.Invoke(this);

					// Checking the clock every 100 ms lets ForceSync take effect within about one
					// slice.
					for (int i = 0; DateTime.Now < ExecutionNextTime; i++)
					{
						// This caps the wait whatever the clock does. With the default 3 minutes:
						// 180000 / 100 * 1.1 = 1980 slices, about 198 seconds.
						if (i > Period.TotalMilliseconds / 100 * 1.1)
							break;

						Thread.Sleep(TimeSpan.FromMilliseconds(100));

						if (_cancellationTokenSource.Token.IsCancellationRequested)
							break;
					}					
				}
				catch (Exception e)
				{
					OnException(e, true);
				}
			}
		}

		/// <summary>
		/// Logging errors are swallowed so that reporting a failure cannot end the worker loop.
		/// </summary>
		protected void OnException(Exception e, bool writeToServiceLog)
		{
			try
			{
				_logger.Error(e);
				if (writeToServiceLog)
				{
					AddToLog("Ошибка: " + e.Message);
				}
			}
			catch
			{
			}
		}

		protected void AddToLog(string text)
		{
			// Only the observable log gets the timestamp prefix; the logger receives the plain
			// text.
			string logString = $"{DateTime.Now}: {text}";

			_syncLog.Add(logString);
			_logger.Info(text);
		}
		
		private readonly ObservableCollectionEx<string> _syncLog = new ObservableCollectionEx<string>();
		public IReadOnlyObservableCollection<string> Log => _syncLog;

		public event Action<IPeriodicService> IterationExecuted;
		public DateTime? ExecutionLastTime { get; private set; }
		public DateTime? ExecutionNextTime
		{ get; private set; }

		public void ForceSync()
		{
			// ExecutionLastTime is already in the past, so the wait loop stops at its next check.
			ExecutionNextTime = ExecutionLastTime;
		}

		public void Dispose()
		{
			_cancellationTokenSource.Cancel();
			// Join blocks until any running OnExecute finishes and the current sleep slice ends.
			// The source is disposed only after that, so the thread never uses it once it is
			// disposed.
			_executionThread.Join();
			_cancellationTokenSource.Dispose();
		}
	}
}
