/*
 * Eight battle plans stored in a byte, 0 to 7; Num is 8 and counts them.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
	public enum UnitBattlePlan : byte
	{
		Charge,
		Attack,
		Harass,
		Outflank,
		Ambush,
		Defend,
		Reserve,
		Withdraw,
		Num
	}
}
