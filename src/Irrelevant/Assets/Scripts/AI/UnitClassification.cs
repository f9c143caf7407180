/*
 * Sorts unit types into eight combat roles and keeps a running count per role plus a total.
 * GetClass chooses the role from naval status, combat status, category and the majority element's
 * weapon, projectile and crew. Add, Remove, Set and Clear keep TotalUnits equal to the sum of
 * NumPerClass. GetUsefulnessToUse maps a role onto an AIValuer usefulness.
 */
namespace Irrelevant.Assets.Scripts.AI
{
	public class UnitClassification
	{
		public enum UClass
		{
			NonCombat,
			Naval,
			Artillery,
			ImpactMounted,
			ImpactFoot,
			MissileMounted,
			MissileFoot,
			Other,
			/// <summary>
			/// Num sits after the eight real roles and equals their count, matching the eight slots
			/// of NumPerClass.
			/// </summary>
			Num
		}
		public int TotalUnits;
		public int[] NumPerClass = new int[8];
		public UnitClassification()
		{
		}
		public UnitClassification(UnitClassification other)
		{
			for (int i = 0; i < NumPerClass.Length; i++)
			{
				NumPerClass[i] = other.NumPerClass[i];
			}
			TotalUnits = other.TotalUnits;
		}
		public int TotalLandCombatUnits
		{
			get
			{
				// Indexes 0 and 1 are NonCombat and Naval, so this counts only land units that
				// fight.
				return TotalUnits - NumPerClass[0] - NumPerClass[1];
			}
		}
		public void Add(Irrelevant.Assets.Scripts.CoreTypes.UnitType ut)
		{
			TotalUnits++;
			UnitClassification.UClass uClass = GetClass(ut);
			NumPerClass[(int)uClass]++;
		}
		public static UnitClassification.UClass GetClass(Irrelevant.Assets.Scripts.CoreTypes.UnitType ut)
		{
			// Naval is tested before NonCombat, so a non-combat naval type counts as Naval.
			if (ut.IsNaval)
			{
				return UnitClassification.UClass.Naval;
			}
			if (ut.NonCombat)
			{
				return UnitClassification.UClass.NonCombat;
			}
			if (ut.Category == Irrelevant.Assets.Scripts.CoreTypes.UnitType.UnitCategory.Artillery)
			{
				return UnitClassification.UClass.Artillery;
			}
			if (ut.Category == Irrelevant.Assets.Scripts.CoreTypes.UnitType.UnitCategory.Cavalry || ut.Category == Irrelevant.Assets.Scripts.CoreTypes.UnitType.UnitCategory.Chariot)
			{
				// A mounted type with no projectile is always impact; only missile-armed ones are
				// split further below.
				if (ut.MajorityElementType.Projectile == null)
				{
					return UnitClassification.UClass.ImpactMounted;
				}
				if (ut.Category == Irrelevant.Assets.Scripts.CoreTypes.UnitType.UnitCategory.Chariot)
				{
					// A missile chariot counts as a missile platform only with a single crew
					// member; with more crew it counts as impact.
					if (ut.MajorityElementType.FightingCrew.Length == 1)
					{
						return UnitClassification.UClass.MissileMounted;
					}
					return UnitClassification.UClass.ImpactMounted;
				}
				if (ut.MajorityElementType.WeaponClass.FootAttackLevel > 0)
				{
					return UnitClassification.UClass.ImpactMounted;
				}
				return UnitClassification.UClass.MissileMounted;
			}
			else
			{
				if (ut.Category == Irrelevant.Assets.Scripts.CoreTypes.UnitType.UnitCategory.Missile)
				{
					return UnitClassification.UClass.MissileFoot;
				}
				// Armour piercing alone is enough; otherwise weapon and skill attack must reach 6
				// together, so 4 + 2 is ImpactFoot and 3 + 2 is Other.
				if (ut.MajorityElementType.WeaponClass.ArmourPiercingLevel > 0 || ut.MajorityElementType.WeaponClass.Attack + ut.MajorityElementType.CombatSkillClass.Attack >= 6)
				{
					return UnitClassification.UClass.ImpactFoot;
				}
				return UnitClassification.UClass.Other;
			}
		}
		public static AIValuer.UnitUsefulness GetUsefulnessToUse(UnitClassification.UClass c)
		{
			switch (c)
			{
			case UnitClassification.UClass.NonCombat:
			case UnitClassification.UClass.Naval:
			case UnitClassification.UClass.ImpactMounted:
			case UnitClassification.UClass.Other:
				return AIValuer.UnitUsefulness.Balanced;
			case UnitClassification.UClass.Artillery:
			case UnitClassification.UClass.MissileMounted:
			case UnitClassification.UClass.MissileFoot:
				return AIValuer.UnitUsefulness.Missile;
			case UnitClassification.UClass.ImpactFoot:
				return AIValuer.UnitUsefulness.SiegeAssault;
			default:
				return AIValuer.UnitUsefulness.Balanced;
			}
		}
		public void Remove(UnitClassification.UClass c, int num = 1)
		{
			// The count is clamped so it never drops below zero, and TotalUnits falls by the same
			// clamped amount.
			if (num > NumPerClass[(int)c])
			{
				num = NumPerClass[(int)c];
			}
			NumPerClass[(int)c] -= num;
			TotalUnits -= num;
		}
		public void Set(UnitClassification.UClass c, int num)
		{
			// TotalUnits moves by the difference: setting a class from 3 to 5 raises the total by
			// 2.
			TotalUnits -= NumPerClass[(int)c];
			TotalUnits += num;
			NumPerClass[(int)c] = num;
		}
		public int Get(UnitClassification.UClass c)
		{
			return NumPerClass[(int)c];
		}
		public void Clear()
		{
			for (int i = 0; i < NumPerClass.Length; i++)
			{
				NumPerClass[i] = 0;
			}
			TotalUnits = 0;
		}
	}
}
