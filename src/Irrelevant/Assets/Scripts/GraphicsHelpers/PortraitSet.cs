/*
 * Portrait sets: Default and Chinese are both 0, Mongolian is 1, IslamicTurk is 2, and Num and
 * NumSets are both 3.
 */
namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
	public enum PortraitSet
	{
		Default,
		Chinese = 0,
		Mongolian,
		IslamicTurk,
		Num,
		NumSets = Num
	}
}
