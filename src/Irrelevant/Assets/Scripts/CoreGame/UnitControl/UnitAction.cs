/*
 * Eleven unit actions, 0 to 10, from Idle to ChangeFormation; Num is 11 and counts them.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	public enum UnitAction
	{
		Idle,
		Advance,
		Charge,
		RunTo,
		Wheel,
		Turn180,
		Flee,
		FormUp,
		Shoot,
		ComplexMove,
		ChangeFormation,
		Num
	}
}
