/*
 * Events that can trigger help and advice, valued 0 to 17 from StartScenario to Never; Num is 18
 * and counts them.
 */
namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	public enum Triggers
	{
		StartScenario,
		OpenOwnSettlement,
		StartTurn,
		SettlementStartTurn,
		MoveOrdered,
		StackSelected,
		MoveFailed,
		Follows,
		ScreenOpened,
		HelpScreenClosed,
		UnitsEmbarked,
		HintMessageClosed,
		BuildingSelected,
		MessageOpened,
		MessageClosed,
		MissionCompleted,
		MissionFailed,
		Never,
		Num
	}
}
