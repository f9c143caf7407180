/*
 * Office effects 0 to 11, with Num at 12. First and ReduceRecoveryTime both share RecoveryRate's
 * value of 0, and AuthorityForEmperor shares Authority's value of 8.
 */
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public enum OfficeEffectType
	{
		First,
		RecoveryRate = 0,
		MeleeCombat,
		InfantryCombat,
		MountedCombat,
		IncreaseTax,
		PeasantUnrest,
		NobleUnrest,
		FoodProduction,
		Authority,
		CivilCandidateQuality,
		IncreaseCourtCharacters,
		ReduceCorruption,
		Num,
		ReduceRecoveryTime = RecoveryRate,
		AuthorityForEmperor = Authority
	}
}
