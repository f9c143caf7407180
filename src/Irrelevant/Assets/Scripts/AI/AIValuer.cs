using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// The AI's measures of military worth: what a unit type, a unit, a stack or a settlement is
	/// worth in combat and for each role a planner fills. Values are whole numbers on one scale,
	/// so units, stacks and garrisons can be summed and compared.
	/// </summary>
	public static class AIValuer
	{
		/// <summary>
		/// The role a unit is valued for; used as an index into ArmyAnalyzer's per-role tables.
		/// </summary>
		public enum UnitUsefulness
		{
			Balanced,
			Missile,
			SiegeAssault,
			BreachDefense,
			Num
		}

		// value of a wall level in a settlement's defence, per level
		const int WallLevelValue = 150;

		static int[] maxValues;

		#region unit types

		/// <summary>
		/// Worth in an attack: melee attack counts twice, defence once, mounted units charge harder,
		/// and missiles are added.
		/// </summary>
		public static int GetOffensiveCombatValue(UnitType ut)
		{
			if (ut == null || ut.NonCombat) return 0;
			int val = ut.NumElements * (2 * MeleeAttack(ut) + Defence(ut));
			if (IsMounted(ut)) val = val * 3 / 2;
			return val + GetProjectileCombatValue(ut);
		}

		/// <summary>
		/// Worth when holding ground: defence counts twice, melee attack once, missiles half.
		/// </summary>
		public static int GetDefensiveCombatValue(UnitType ut)
		{
			if (ut == null || ut.NonCombat) return 0;
			return ut.NumElements * (MeleeAttack(ut) + 2 * Defence(ut)) + GetProjectileCombatValue(ut) / 2;
		}

		/// <summary>
		/// Worth of the unit's missiles, or 0 for a unit without them.
		/// </summary>
		public static int GetProjectileCombatValue(UnitType ut)
		{
			if (ut == null || ut.NonCombat || !ut.HasMissiles || ut.FirstShootingElement == null) return 0;
			UnitType.ProjectileInfo pi = ut.FirstShootingElement.Projectile;
			if (pi == null) return 0;
			int best = 0;
			if (pi.AmmoChoices != null)
				foreach (ProjectileType pt in pi.AmmoChoices)
					best = Math.Max(best, pt.HitDamage);
			return ut.NumElements * (4 + pi.AttackBonus + best);
		}

		public static int GetCombatValue(UnitType ut)
		{
			return (GetOffensiveCombatValue(ut) + GetDefensiveCombatValue(ut)) / 2;
		}

		public static int GetUsefulness(UnitType ut, UnitUsefulness use)
		{
			if (ut == null || ut.NonCombat) return 0;
			switch (use) {
				case UnitUsefulness.Missile:
					return ut.HasMissiles ? GetProjectileCombatValue(ut) + GetDefensiveCombatValue(ut) / 4 : 0;
				case UnitUsefulness.SiegeAssault:
					// walls are stormed on foot: mounted units fight as their dismounted type, if any
					if (ut.IsNaval) return 0;
					if (IsMounted(ut))
						return ut.DismountedUnitType != null ? GetOffensiveCombatValue(ut.DismountedUnitType) : GetOffensiveCombatValue(ut) / 3;
					if (ut.Category == UnitType.UnitCategory.Artillery) return GetOffensiveCombatValue(ut) / 4;
					return GetOffensiveCombatValue(ut);
				case UnitUsefulness.BreachDefense:
					if (ut.IsNaval) return 0;
					if (IsMounted(ut))
						return ut.DismountedUnitType != null ? GetDefensiveCombatValue(ut.DismountedUnitType) : GetDefensiveCombatValue(ut) / 2;
					return GetDefensiveCombatValue(ut);
				default:
					return GetCombatValue(ut);
			}
		}

		/// <summary>
		/// The best value for the role among all unit types.
		/// </summary>
		public static int GetMaxValue(UnitUsefulness use)
		{
			if (maxValues == null || maxValues.Length != (int)UnitUsefulness.Num) {
				int[] vals = new int[(int)UnitUsefulness.Num];
				foreach (UnitType ut in UnitType.Types.Values)
					for (int i = 0; i < vals.Length; i++)
						vals[i] = Math.Max(vals[i], GetUsefulness(ut, (UnitUsefulness)i));
				if (UnitType.Types.Count == 0) return 0;   // data not read yet: don't cache
				maxValues = vals;
			}
			return maxValues[(int)use];
		}

		#endregion

		#region units and stacks

		public static int GetOffensiveCombatValue(GameUnit gu)
		{
			return Scale(gu, GetOffensiveCombatValue(gu.UnitType));
		}

		public static int GetDefensiveCombatValue(GameUnit gu)
		{
			return Scale(gu, GetDefensiveCombatValue(gu.UnitType));
		}

		public static int GetCombatValue(GameUnit gu)
		{
			return Scale(gu, GetCombatValue(gu.UnitType));
		}

		public static int GetUsefulness(GameUnit gu, UnitUsefulness use)
		{
			return Scale(gu, GetUsefulness(gu.UnitType, use));
		}

		public static int GetCombatValue(UnitStack st)
		{
			int val = 0;
			foreach (GameUnit gu in st.Units)
				val += GetCombatValue(gu);
			return val;
		}

		public static int GetUsefulness(UnitStack st, UnitUsefulness use)
		{
			int val = 0;
			foreach (GameUnit gu in st.Units)
				val += GetUsefulness(gu, use);
			return val;
		}

		/// <summary>
		/// A set of units, or of unit types where the set is only planned.
		/// </summary>
		public static int GetCombatValue(AIUnitList ul)
		{
			int val = 0;
			if (ul.Units != null)
				foreach (GameUnit gu in ul.Units) val += GetCombatValue(gu);
			else
				foreach (UnitType ut in ul.UnitTypes) val += GetCombatValue(ut);
			return val;
		}

		public static int GetUsefulness(AIUnitList ul, UnitUsefulness use)
		{
			int val = 0;
			if (ul.Units != null)
				foreach (GameUnit gu in ul.Units) val += GetUsefulness(gu, use);
			else
				foreach (UnitType ut in ul.UnitTypes) val += GetUsefulness(ut, use);
			return val;
		}

		#endregion

		#region settlements

		/// <summary>
		/// What holding the settlement is worth: its people, its income, its buildings and walls,
		/// doubled for a capital.
		/// </summary>
		public static float ValueOfSettlement(Settlement set)
		{
			float val = set.PopManager.TotalPopulation / 10f + set.GetTotalIncome(true) * 5f;
			foreach (Facility fac in set.Facilities)
				val += fac.Type.ConstructionCost / 10f;
			val += set.WallLevel * 20;
			if (set.Owner != null && set.Owner.Capital == set)
				val *= 2;
			return val;
		}

		/// <summary>
		/// Strength of the garrison holding the breaches, plus what the walls add.
		/// </summary>
		public static float GetDefenseValueGarrisonAndWalls(Settlement set)
		{
			float val = 0;
			UnitStack garrison = set.GarrisonStack;
			if (garrison != null)
				foreach (GameUnit gu in garrison.Units)
					val += GetUsefulness(gu, UnitUsefulness.BreachDefense);
			return val + set.WallLevel * WallLevelValue;
		}

		#endregion

		#region helpers

		static bool IsMounted(UnitType ut)
		{
			return ut.Category == UnitType.UnitCategory.Cavalry || ut.Category == UnitType.UnitCategory.Chariot;
		}

		static int MeleeAttack(UnitType ut)
		{
			UnitType.Element e = ut.MajorityElementType;
			if (e == null || e.WeaponClass == null) return 0;
			return e.WeaponClass.Attack + e.WeaponClass.ArmourPiercingLevel + (e.CombatSkillClass != null ? e.CombatSkillClass.Attack : 0);
		}

		static int Defence(UnitType ut)
		{
			UnitType.Element e = ut.MajorityElementType;
			if (e == null) return 0;
			return (e.WeaponClass != null ? e.WeaponClass.Defense : 0) + (e.CombatSkillClass != null ? e.CombatSkillClass.Defense : 0) +
				(e.ArmorClass != null ? e.ArmorClass.Defense : 0) + (e.ShieldClass != null ? e.ShieldClass.Defense : 0);
		}

		/// <summary>
		/// A unit is worth its type's value for the soldiers it still has, raised 10% per level of
		/// experience.
		/// </summary>
		static int Scale(GameUnit gu, int typeValue)
		{
			float val = typeValue;
			if (gu.NumElementsFullStrength > 0)
				val = val * gu.NumExistingElements / gu.NumElementsFullStrength;
			return (int)(val * (1f + 0.1f * gu.ExperienceLevel));
		}

		#endregion
	}
}
