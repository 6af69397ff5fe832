/*
 * Contracts for a periodic service with an observable log, run times and forced sync, plus the
 * settings folder and key-value storage.
 */
using Lib.NetExtension.Misc;
using System;

namespace Common.Define.Services
{
	public interface IPeriodicService
	{
		IReadOnlyObservableCollection<string> Log { get; }
		event Action<IPeriodicService> IterationExecuted;
		DateTime? ExecutionLastTime { get; }
		/// <summary>
		/// The tests expect this to equal the last time plus the period after each run.
		/// </summary>
		DateTime? ExecutionNextTime { get; }
		void ForceSync();
	}

	public interface IApplicationContext
	{
		string SettingsFolder { get; }
	}

	public interface ISettingsStorage
	{
		void SetValue<T>(string key, T value);
	}
}
