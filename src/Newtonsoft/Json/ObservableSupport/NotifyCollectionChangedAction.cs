/*
 * Five kinds of collection change, valued 0 to 4 from Add to Reset.
 */
namespace Newtonsoft.Json.ObservableSupport
{
	public enum NotifyCollectionChangedAction
	{
		Add,
		Remove,
		Replace,
		Move,
		Reset
	}
}
