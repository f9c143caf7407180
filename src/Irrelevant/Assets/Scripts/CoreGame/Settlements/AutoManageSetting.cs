/*
 * None plus five focus settings for auto-management; Num is 6 and counts all of them.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	public enum AutoManageSetting
	{
		None,
		Growth,
		Income,
		Defense,
		Military,
		Culture,
		Num
	}
}
