/*
 * Delegate that takes no arguments and returns a new T.
 */
namespace Newtonsoft.Json.Utilities
{
	internal delegate T Creator<T>();
}
