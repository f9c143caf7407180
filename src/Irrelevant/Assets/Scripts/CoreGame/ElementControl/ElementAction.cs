/*
 * Thirteen element actions, numbered 0 to 12 from Idle to ActionTest; Num is 13 and counts them.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	public enum ElementAction
	{
		Idle,
		Wait,
		Moving,
		ActionPath,
		Fight,
		BlockedFromCombat,
		Dying,
		Dead,
		FallingBack,
		Flee,
		Firing,
		Reloading,
		ActionTest,
		Num
	}
}
