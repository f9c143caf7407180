/*
 * Fourteen event effect kinds, 0 to 13, from DamageBuildings to GrainProduction, with no count
 * member.
 */
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public enum EventEffectType
	{
		DamageBuildings,
		DamageWalls,
		KillPopulation,
		KillAnimals,
		KillSoldiers,
		SinkShips,
		KillCharacter,
		ArmyReadiness,
		PreventMovement,
		PeasantUnrest,
		NobleUnrest,
		GlobalPeasantUnrest,
		GlobalNobleUnrest,
		GrainProduction
	}
}
