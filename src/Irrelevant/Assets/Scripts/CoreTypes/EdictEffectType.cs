/*
 * The 32 kinds of effect an edict can have, numbered 0 to 31 from Cost to UpsetCourt. Num is 32
 * and equals the count, so adding a kind before it moves Num and every later value.
 */
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public enum EdictEffectType
	{
		Cost,
		PeasantUnrest,
		NobleUnrest,
		FoodProduction,
		Culture,
		Authority,
		Trade,
		BattleMorale,
		MilitiaAvailability,
		MilitiaSkill,
		CollectAgricultureTax,
		AddLeader,
		TaxCollection,
		SpecialPopulationTax,
		AdvanceEra,
		Recruitment,
		Income,
		ImmediateIncome,
		PersonalAuthority,
		DisasterUnrest,
		RecruitSpecialUnits,
		MoveCapital,
		IncreaseBooty,
		CancelDistancePenalty,
		CancelSuccessionPenalty,
		CreateOffice,
		DestroySettlement,
		MoveCapitalTo,
		CreateUnit,
		KillPuppetEmperor,
		ReduceCorruption,
		UpsetCourt,
		Num
	}
}
