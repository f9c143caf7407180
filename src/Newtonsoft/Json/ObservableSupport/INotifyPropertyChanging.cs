/*
 * Exposes a PropertyChanging event that uses this namespace's handler delegate.
 */
namespace Newtonsoft.Json.ObservableSupport
{
	public interface INotifyPropertyChanging
	{
		event PropertyChangingEventHandler PropertyChanging;
	}
}
