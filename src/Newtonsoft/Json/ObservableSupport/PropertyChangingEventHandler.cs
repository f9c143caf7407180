/*
 * Event delegate that receives a sender and PropertyChangingEventArgs.
 */
namespace Newtonsoft.Json.ObservableSupport
{
	public delegate void PropertyChangingEventHandler(object sender, PropertyChangingEventArgs e);
}
