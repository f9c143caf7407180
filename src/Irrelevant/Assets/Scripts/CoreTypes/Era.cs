namespace Irrelevant.Assets.Scripts.CoreTypes
{
	/// <summary>
	/// The eras a player's CurrentEra counts through.
	/// </summary>
	public static class Era
	{
		public const int Primitive = 0;
		public const int Standard = 1;
		public const int Grand = 2;
	}
}
