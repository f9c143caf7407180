/*
 * Delegate that compares two values of one type and returns a bool.
 */
namespace Cydato
{
	public delegate bool Matches<T>(T t1, T t2);
}
