namespace Cydato
{
	/// <summary>
	/// Declared in Cydato, so it is a different type from System.Predicate&lt;T&gt;.
	/// </summary>
	public delegate bool Predicate<T>(T t);
}
