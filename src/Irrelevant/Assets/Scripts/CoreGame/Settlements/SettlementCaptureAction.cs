/*
 * Six capture outcomes, 0 to 5, from Resolved to Undecided, with no count member.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	public enum SettlementCaptureAction
	{
		Resolved,
		Occupy,
		Sack,
		Destroy,
		StartDestroying,
		Undecided
	}
}
