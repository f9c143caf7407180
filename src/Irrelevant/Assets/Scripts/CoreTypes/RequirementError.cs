/*
 * Reasons a requirement check can fail, numbered 1 to 29; None and its alias NoError are both 0.
 */
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public enum RequirementError
	{
		None,
		NoSettlement,
		SettlementExists,
		NotSettlementOwner,
		OwnSettlement,
		TooManyFacilities,
		NotEnoughFacilities,
		Never,
		NoCapability,
		WrongTerrain,
		WrongAdjacentTerrain,
		PopulationWrong,
		Technology,
		Resource,
		TradeItem,
		PlacementDot,
		Era,
		/// <summary>
		/// NumTechs holds the value 17 and is a failure kind, not a count of members.
		/// </summary>
		NumTechs,
		Edict,
		Tag,
		OnwardTrade,
		Faction,
		NotHordeSettlement,
		CantConvertToHorde,
		RelocateCapital,
		LeaderNotInCapital,
		Architecture,
		ScriptEvent,
		SuccessionCrisis,
		WrongAmount,
		NoError = None
	}
}
