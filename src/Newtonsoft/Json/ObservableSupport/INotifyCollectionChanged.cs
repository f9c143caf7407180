/*
 * Exposes a CollectionChanged event that uses this namespace's handler delegate.
 */
namespace Newtonsoft.Json.ObservableSupport
{
	public interface INotifyCollectionChanged
	{
		event NotifyCollectionChangedEventHandler CollectionChanged;
	}
}
