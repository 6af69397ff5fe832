/*
 * Pairs ObservableCollection with a read-only observable interface, so the owner can change a list
 * that consumers can only read and watch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Lib.NetExtension.Misc
{
	public interface IReadOnlyObservableCollection<out T> : IReadOnlyList<T>, INotifyCollectionChanged
	{
	}

	public class ObservableCollectionEx<T> : ObservableCollection<T>, IReadOnlyObservableCollection<T>
	{
	}
}
