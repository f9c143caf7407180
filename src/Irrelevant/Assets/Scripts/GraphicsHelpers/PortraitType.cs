namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
	/// <summary>
	/// Default and General share 0; Num, 4, counts the real types.
	/// </summary>
	public enum PortraitType
	{
		Default,
		General = 0,
		FemaleNoble,
		MaleCivilian,
		Hero,
		Num,
		NumTypes = Num,
		LeaderMale = General,
		Common = General,
		/// <summary>
		/// A character's own portrait rather than one of the generated types counted by Num.
		/// </summary>
		Original = Num + 1
	}
}
