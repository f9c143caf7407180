/*
 * Eight budget sources, 0 to 7; Num is 8 and counts them.
 */
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public enum BudgetSource
	{
		LandUpkeepCost,
		AllIncome,
		Government,
		SecularBuildingUpkeep,
		ReligiousBuildingUpkeep,
		RecruitmentCost,
		Tribute,
		Justice,
		Num
	}
}
