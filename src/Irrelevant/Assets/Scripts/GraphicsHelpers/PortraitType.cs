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
		LeaderMale = General
	}
}
