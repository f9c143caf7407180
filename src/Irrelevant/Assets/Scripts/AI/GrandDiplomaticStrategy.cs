/*
 * Six diplomatic strategy choices, numbered 0 to 5 from ContinueWar to RemainAtPeace.
 */
namespace Irrelevant.Assets.Scripts.AI
{
	public enum GrandDiplomaticStrategy
	{
		ContinueWar,
		OfferTerms,
		Disengage,
		SeekTerms,
		PrepareForWar,
		RemainAtPeace
	}
}
