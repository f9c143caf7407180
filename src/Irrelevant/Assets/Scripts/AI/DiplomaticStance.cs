namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// The attitude an AI player takes toward another player this turn (RelationshipManager.GetStance).
	/// The first values are for players at peace, the last ones for players at war.
	/// </summary>
	public enum DiplomaticStance
	{
		Neutral,
		Support,
		ImproveRelations,
		Weaken,
		PrepareToAttack,
		Attack,
		// at war
		Crush,
		ContinueWar,
		OfferTerms,
		OfferEqualPeace,
		SeekTerms
	}
}
