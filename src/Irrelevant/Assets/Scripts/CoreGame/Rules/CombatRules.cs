/*
 * Loads the combat tables from XML rules data and computes melee, missile, explosion and ship-hit
 * kill chances from them. The Read* methods add weapon, skill, armour, shield and terrain-effect
 * classes to static lists, and OnDataLoaded then sets BaseArmourLevel from the armour list. Weapon
 * classes look up their terrain-effect class by ID while parsing, and terrain-effect classes size
 * their arrays from MovementRules.TerrainClasses, so terrain classes must load first, then
 * terrain-effect classes, then weapon classes. A base kill chance from CalcBasicKillChance or a
 * CalcBasicMissileKillChance overload is a rate times attack divided by defense. The KillChance*
 * helpers each return a multiplier, mostly 1 when nothing applies, that callers multiply into that
 * base chance.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Rules {
    using CoreGame.Battle;
    using CoreGame.ElementControl;
    using CoreGame.Players;
    using CoreTypes;
    using Data_Management;
    using System;
    using System.Collections.Generic;
    using Terrain;
    using UnityEngine;
    using CapabilityType = CoreTypes.CapabilityType;



    public static class CombatRules {
        /// <summary>
        /// Built from one XML weapon-class element. Every attribute is optional, so any that is
        /// absent stays at 0, false or null. An unknown attribute is reported and skipped, and
        /// parsing continues.
        /// </summary>
        public class WeaponClass {
            public readonly string Name;
            public readonly int Index;
            public readonly int Attack;
            public readonly int Defense;
            public readonly int ArmourPiercingLevel;
            public readonly int CavAttackLevel;
            public readonly int CavDefenseLevel;
            public readonly int FootAttackLevel;
            // original LA code only supports integer values for metalness
            // the include/defines and soundscript files specify floating points so this datatype has been changed to float.
            public readonly float Metallic; // 0 - 1: sound falloff at 100 - 10000 (attacker.Radius + defender.Radius) * 0.25f
            public readonly bool IsBlade; // add sword skill bonus, if defender.IsBlade add defenders sword skill bonus as well
            /// <summary>
            /// Set by ID during parsing. It stays null when the attribute is missing or names an ID
            /// that is not loaded yet, and KillChanceAdjustmentForTerrain reads through it without
            /// a null check.
            /// </summary>
            public readonly CombatRules.TerrainCombatEffectsClass TerrainCombatClass;

            public WeaponClass(IXMLNode xr) {
                foreach( var a in xr.Attributes ) {
                    switch( a.name ) {
                        case "Name":
                            Name = a.value;
                            break;
                        case "Attack":
                            Attack = int.Parse(a.value);
                            break;
                        case "Defense":
                            Defense = int.Parse(a.value);
                            break;
                        case "APLevel":
                            ArmourPiercingLevel = int.Parse(a.value);
                            break;
                        case "CavAttackLevel":
                            CavAttackLevel = int.Parse(a.value);
                            break;
                        case "CavDefenceLevel":
                            CavDefenseLevel = int.Parse(a.value);
                            break;
                        case "FootAttackLevel":
                            FootAttackLevel = int.Parse(a.value);
                            break;
                        case "Metallic":
                            Metallic = XmlHelper.ParseFloat(a.value);
                            break;
                        case "Blade":
                            IsBlade = bool.Parse(a.value);
                            break;
                        case "TerrainCombatClass":
                            // The lookup only sees entries already in TerrainCombatEffects, so
                            // terrain-effect classes must be read before any weapon class that
                            // names them. On a miss the reference error is reported and the field
                            // is left null.
                            TerrainCombatClass = CombatRules.GetTerrainCombatEffectClass(a.value);
                            if (TerrainCombatClass == null) {
                                XmlErrorHelper.UnknownReference(a.value, "TerrainCombatEffectClass","WeaponClass");
                            }
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "Rules/Weapon Class");
                            break;
                    }
                }
                // Values above 2 are cut to 2; for example, APLevel 5 is stored as 2. Negative
                // values are kept. CalcBasicKillChance treats any armour-piercing level other than
                // 0 or 1 like level 2, while GetTroopTypeModifier only reacts to levels exactly 1
                // or 2.
                if(ArmourPiercingLevel > 2) {
                    ArmourPiercingLevel = 2;
                }
                if(CavAttackLevel > 2) {
                    CavAttackLevel = 2;
                }
                if(CavDefenseLevel > 2) {
                    CavDefenseLevel = 2;
                }
                if(FootAttackLevel > 2) {
                    FootAttackLevel = 2;
                }
            }
        }
        /// <summary>
        /// A fixed attack and defense bonus pair. CalculateBasicAttack, CalculateHeadlineDefense
        /// and CalcBasicKillChance add it to the weapon's own values. ReadWeaponSkillClass sets
        /// Index to the entry's position in CombatSkillClasses.
        /// </summary>
        public class CombatSkillClass {
            public readonly string Name;
            public readonly int Index;
            public readonly int Attack;
            public readonly int Defense;

            public CombatSkillClass(string name, int index, int att, int def) {
                this.Name = name;
                this.Index = index;
                this.Attack = att;
                this.Defense = def;
            }
        }

        /// <summary>
        /// Defense is split in melee: the part up to BaseArmourLevel always counts in full, and
        /// only the rest is scaled by armour piercing. HorseDefense is always added against
        /// missiles, but in melee only when a mounted target faces an unmounted attacker.
        /// </summary>
        public class ArmorClass {
            public readonly string Name;
            public readonly int Index;
            public readonly int Defense;
            
            public readonly int HorseDefense;
            // original LA code only supports integer values for metalness
            // the include/defines and soundscript files specify floating points so this datatype has been changed to float.
            public readonly float Metallic;  // 0 - 1: sound falloff at 100 - 10000 (attacker.Radius + defender.Radius) * 0.25f 

            public ArmorClass(string name, int index, int def, int horseDef, float metallic) {
                this.Name = name;
                this.Index = index;
                this.Defense = def;
                this.HorseDefense = horseDef;
                this.Metallic = metallic;
            }
        }

        /// <summary>
        /// Shield Defense is added at full value in both melee and missile formulas, so
        /// armour-piercing and PoorVsArmor scaling never reduce it.
        /// </summary>
        public class ShieldClass {
            public readonly string Name;
            public readonly int Index;
            public readonly int Defense;
            // original LA code only supports integer values for metalness
            // the include/defines and soundscript files specify floating points so this datatype has been changed to float.
            public readonly float Metallic;  // 0 - 1: sound falloff at 100 - 10000 (attacker.Radius + defender.Radius) * 0.25f 

            public ShieldClass(string name, int index, int def, float metallic) {
                this.Name = name;
                this.Index = index;
                this.Defense = def;
                this.Metallic = metallic;
            }
        }
        /// <summary>
        /// Holds attack and defense multipliers and charge flags for each terrain movement class.
        /// The arrays are indexed by TerrainMovementClass.Index when reading and by
        /// TerrainType.MoveClassIndex when looking up, so those two indices must refer to the same
        /// positions.
        /// </summary>
        public class TerrainCombatEffectsClass {
            public readonly string ID;
            /// <summary>
            /// Defaults to 0 when the attribute is absent. GetAttackModifierForTerrain multiplies
            /// it in on water, so a class without it gets an attack modifier of 0 on every water
            /// terrain.
            /// </summary>
            public readonly float WadingModifier;
            public float[] AttackModifers;
            public float[] DefenseModifiers;
            public bool[] Charge;

            public TerrainCombatEffectsClass(IXMLNode xr) {
                foreach( var a in xr.Attributes ) {
                    switch( a.name ) {
                        case "ID":
                            ID = a.value;
                            break;
                        case "WadingModifier":
                            WadingModifier = XmlHelper.ParseFloat(a.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "Rules/TerrainCombatEffectsClass Class");
                            break;
                    }
                }
                // initialize modifers to 1
                int count = MovementRules.TerrainClasses.Count;
                // Sized from MovementRules.TerrainClasses at construction time, so terrain classes
                // must already be loaded. A terrain class added after this object is built has no
                // slot in these arrays.
                AttackModifers = new float[count];
                DefenseModifiers = new float[count];
                Charge = new bool[count];
                for( int i=0; i<count; i++ ) {
                    AttackModifers[i] = DefenseModifiers[i] = 1.0f;
                    // By default a charge is allowed on land and not on water. A TerrainEffect
                    // child element can override either case.
                    Charge[i] = !MovementRules.TerrainClasses[i].IsWater;
                }

                // Children are applied after the defaults, so each TerrainEffect overwrites only
                // the attributes it names and leaves 1.0 or the land/water charge default
                // elsewhere. Non-element nodes are skipped.
                foreach( var child in xr.Children ) {
                    if( child.type != XMLNodeType.Element ) {
                        continue;
                    }
                    switch( child.value ) {
                        case "TerrainEffect":
                            ReadTerrainEffect(child);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedElement(child, "TerrainCombatEffectsClass" + this.ID);
                            break;
                    }
                }
            }

            /// <summary>
            /// Looks up the attack multiplier for the terrain's movement class and, on water, also
            /// multiplies by WadingModifier. For example, an attack modifier of 0.8 on water with
            /// WadingModifier 0.5 gives 0.4, while on land the result is 0.8.
            /// </summary>
            internal float GetAttackModifierForTerrain(TerrainType tt) {
                int index = tt.MoveClassIndex;
                float bonus = AttackModifers[index];
                if(tt.IsWater) {
                    bonus *= WadingModifier;
                }
                return bonus;
            }

            /// <summary>
            /// Wading has no effect on defense; the stored per-class value is returned as is.
            /// KillChanceAdjustmentForTerrain divides the kill chance by it.
            /// </summary>
            internal float GetDefensekModifierForTerrain(TerrainType tt) {
                int index = tt.MoveClassIndex;
                return DefenseModifiers[index];
            }

            /// <summary>
            /// Returns the per-class charge flag, which is true on land and false on water unless a
            /// TerrainEffect overrode it.
            /// </summary>
            internal bool CanCharge(TerrainType tt) {
                int index = tt.MoveClassIndex;
                return Charge[index];
            }

            /// <summary>
            /// Finds the target terrain class from MoveClass first, so the other attributes know
            /// which array slot to write. If MoveClass is missing or unknown, the error is reported
            /// and the whole element is skipped. The write uses terrainClass.Index, which must
            /// equal that class's position in MovementRules.TerrainClasses, because the arrays were
            /// filled by list position.
            /// </summary>
            private void ReadTerrainEffect(IXMLNode xr) {
                string terrainClassName = XmlHelper.GetAttributeValue(xr, "MoveClass");
                if( string.IsNullOrEmpty(terrainClassName) ) {
                    XmlErrorHelper.DataError(xr, "Attribute MoveClass not found in TerrainCombatEffectClass " + this.ID);
                    return;
                }
                MovementRules.TerrainMovementClass terrainClass = MovementRules.TerrainClasses.Find(delegate (MovementRules.TerrainMovementClass x) { return x.Name == terrainClassName; });
                if( terrainClass == null ) {
                    XmlErrorHelper.UnknownReference(terrainClassName, "TerrainCombatEffectsClass/TerrainEffect", this.ID);
                    return;
                }
                foreach( var a in xr.Attributes ) {
                    switch( a.name ) {
                        case "MoveClass":
                            break;
                        case "AttackModifier":
                            AttackModifers[terrainClass.Index] = XmlHelper.ParseFloat(a.value);
                            break;
                        case "DefenseModifier":
                            DefenseModifiers[terrainClass.Index] = XmlHelper.ParseFloat(a.value);
                            break;
                        case "Charge":
                            Charge[terrainClass.Index] = bool.Parse(a.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "Rules/TerrainCombatEffectsClass/TerrainEffect");
                            break;
                    }
                }

            }
        }


        /// <summary>
        /// Filled by the Read* methods in document order. Lookups scan these lists linearly and
        /// return the first match, so when a name or ID appears twice the later entry is never
        /// found by name.
        /// </summary>
        public static List<WeaponClass> WeaponClasses = new List<WeaponClass>();
        public static List<CombatSkillClass> CombatSkillClasses = new List<CombatSkillClass>();
        public static List<ArmorClass> ArmorClasses = new List<ArmorClass>();
        public static List<ShieldClass> ShieldClasses = new List<ShieldClass>();
        public static List<TerrainCombatEffectsClass> TerrainCombatEffects = new List<TerrainCombatEffectsClass>();

        /// <summary>
        /// Must run after the armour classes are read. The "None" class's Defense becomes the base
        /// armour level; otherwise the first armour class is used. If ArmorClasses is empty,
        /// indexing [0] throws.
        /// </summary>
        public static void OnDataLoaded() {
            ArmorClass noneArmor = GetArmorClass("None");
            if( noneArmor != null ) {
                BaseArmourLevel = noneArmor.Defense;
            } else {
                BaseArmourLevel = ArmorClasses[0].Defense;
            }
        }

        /// <summary>
        /// Each Get* method returns null when no entry has that name or ID, since List.Find returns
        /// the default value on no match. Names are compared exactly and case-sensitively.
        /// </summary>
        public static WeaponClass GetWeaponClass(string id) {
            return WeaponClasses.Find(delegate(WeaponClass x) { return x.Name == id; });
        }
        public static CombatSkillClass GetCombatSkillClass(string id) {
            return CombatSkillClasses.Find(delegate(CombatSkillClass x) { return x.Name == id; });
        }
        public static ArmorClass GetArmorClass(string id) {
            return ArmorClasses.Find(delegate(ArmorClass x) { return x.Name == id; });
        }
        public static ShieldClass GetShieldClass(string id) {
            return ShieldClasses.Find(delegate(ShieldClass x) { return x.Name == id; });
        }
        public static TerrainCombatEffectsClass GetTerrainCombatEffectClass(string id) {
            return TerrainCombatEffects.Find(delegate (TerrainCombatEffectsClass x) { return x.ID == id; });
        }


        /// <summary>
        /// Only these two values are const. The tuning values that follow are mutable statics, so
        /// any change to them applies to every later calculation.
        /// </summary>
        public const float MovingTargetShootingModifier = 1.3f;
        public const float FriendlyFireModifier = 0.5f;
        public static float MeleeCombatRate = 0.25f;
        public static float MissileCombatRate = 0.17f;
        public static float MissileDamageShipRate = 0.5f;
        /// <summary>
        /// These scale only the armour above BaseArmourLevel: by 0.5 at level 1 and by 0.25 at
        /// level 2. PoorVsArmorModifier doubles that same remainder for missiles flagged
        /// PoorVsArmor.
        /// </summary>
        public static float APLevel1Modifier = 0.5f;
        public static float APLevel2Modifier = 0.25f;
        public static float PoorVsArmorModifier = 2.0f;
        /// <summary>
        /// The attack-level values multiply the attacker's troop-type factor. The CavDefense values
        /// divide it when the attacker is mounted, so a level 2 anti-cavalry defender cuts a
        /// mounted attacker's chance to a quarter.
        /// </summary>
        public static float CavAttackLevel1Modifier = 2.0f;
        public static float CavAttackLevel2Modifier = 3.0f;
        public static float FootAttackLevel1Modifier = 1.5f;
        public static float FootAttackLevel2Modifier = 2.0f;
        public static float CavDefenseLevel1Modifier = 2.0f;
        public static float CavDefenseLevel2Modifier = 4.0f;
        /// <summary>
        /// Set by OnDataLoaded. Armour up to this level is never reduced by armour piercing, and
        /// CalcBasicKillChance adds it to every defender's melee defense.
        /// </summary>
        public static int BaseArmourLevel = 0;

        public static int KillsPerXP = 10;
        public static int XPForLevel1 = 4;
        public static int XPForLevel2 = 10;
        public static int XPForLevel3 = 25;
        public static int XPForLevel4 = 65;
        public static int XPForLevel5 = 175;

        /// <summary>
        /// Used per unit of height difference by KillChanceAdjustmentForHight: a positive
        /// difference raises the chance and a negative one lowers it, clamped at 0.
        /// </summary>
        public static float HeightAdvantageModifier = 0.4f;
        public static float HeightDisadvantageModifier = 0.4f;

        public static float CavalryVsInfantryModifier = 2.0f;
        public static float CavalryVsChariotModifier = 1.5f;
        public static float ChariotVsInfantryModifier = 1.75f;

        /// <summary>
        /// Chosen by KillChanceAdjustmentForAttackDirection. The Foot values apply to infantry
        /// defenders, and the Cavalry values apply to every other defender that has a front.
        /// </summary>
        public static float FootRearAttackModifier = 2.5f;
        public static float FootFlankAttackModifer = 2.5f;
        public static float CavalryRearAttackModifier = 1.5f;
        public static float CavalryFlankAttackModifer = 1.0f;
        
        /// <summary>
        /// KillChanceModifierForEra adds or subtracts this for each era of gap between two units
        /// whose era ranges do not overlap.
        /// </summary>
        public static float EraCombatModifier = 0.05f;

        public static float MaxKnockBackChance = 75.0f; // percent
        public static float KnockBackChance = 3.0f; // percent
        public static float CavalryChargeImpactModifier = 1.0f;

        public static float MaxCavalryImpactKnockBackChance = 90.0f; // percent
        public static float CavalryImpactKnockBackChance = 2.0f; // percent

        public static float BattleMaxTime = 180.0f; // seconds
        public static float BattleNoKillTimeout = 60.0f; // seconds
        public static float BattleMinTimeAfterJoiner = 60.0f; // seconds

        public static int MinShootersPerTower = 10; // int
        public static float EmptyTowerReloadTime = 3.0f; // seconds
        public static int DistanceToTriggerEvade = 30; // pixels, generic guess for map size
        public static int MinEvadeDistance = 30; // pixels, minimum to trigger new evade state
        public static float LeaderQiAttackModifier = 0.07f;
        public static int LeaderVirtueMoraleFactor = 5;

        public static int MeleeAtackFatigue = 8;
        public static int FireMissileFatigue = 2;
        public static int FireArtilleryMissileFatigue = 4;
        public static int DefendMeleeFatigue = 6;
        public static int HitByMissileFatigue = 2;
        public static int QuickBattleFatigue = 30; // approx 30 cross-country move equiv
        public static float FatigueToEfficenyFactor = 0.005f; // /generic efficiency recovery (per turn)

        public static float BattleLoserFatigueMultiplier = 1.5f;
        public static float FriendlyEfficiencyRecoveryPerTurn = 0.24f;
        public static float HostileEfficiencyRecoveryPerTurn = 0.18f; // +.06 from 5% of unit value in delta between old and new faction unit
        
        /// <summary>
        /// Indexed by (int)UnitBattlePlan, so the enum's values must lie between 0 and 7. Attack
        /// values multiply the kill chance and defense values divide it. Index 0 therefore gives
        /// +5% attack and makes the unit slightly easier to hit, index 7 halves attack, and index 5
        /// makes the unit about 9% harder to kill.
        /// </summary>
        public static float[] BattlePlanAttackModifiers = new float[8]{ 1.05f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 0.50f};
        public static float[] BattlePlanDefenseModifiers = new float[8] { 0.95f, 1.0f, 1.0f, 1.0f, 1.0f, 1.1f, 1.0f, 1.0f };


        /// <summary>
        /// Sums the weapon and skill attack. Both classes must be set on the element, or this
        /// throws.
        /// </summary>
        public static int CalculateBasicAttack(CoreTypes.UnitType.Element el) {
            int attack = el.WeaponClass.Attack + el.CombatSkillClass.Attack;
            return attack;
        }

        /// <summary>
        /// A null element stands for a shooter without an element, such as a tower, and uses the
        /// projectile's HitDamage alone. Otherwise the element's projectile AttackBonus is added.
        /// </summary>
        public static int CalculateBasicMissileAttack(CoreTypes.UnitType.Element el, ProjectileType pt) {
            int attack = pt.HitDamage;
            if( el != null ) {
                attack += el.Projectile.AttackBonus;
            }
            return attack;
        }

        /// <summary>
        /// Adds every defense source in full, including HorseDefense. CalcBasicKillChance instead
        /// scales armour by armour piercing and adds HorseDefense only in some cases. Example:
        /// armour 5, shield 2, horse 1, weapon 1 and skill 2 give 11.
        /// </summary>
        public static int CalculateHeadlineDefense(CoreTypes.UnitType.Element el) {
            int defense = el.ArmorClass.Defense + el.ShieldClass.Defense + el.ArmorClass.HorseDefense;
            defense += el.WeaponClass.Defense;
            defense += el.CombatSkillClass.Defense;
            return defense;
        }

        /// <summary>
        /// Counts armour, horse defense and shield only; weapon and skill defense do not help
        /// against missiles. CalcBasicExplosionKillChance uses this without any armour-piercing
        /// scaling.
        /// </summary>
        public static int CalculateMissileDefense(CoreTypes.UnitType.Element el) {
            int defense = el.ArmorClass.Defense + el.ArmorClass.HorseDefense + el.ShieldClass.Defense;
            return defense;
        }

        /// <summary>
        /// Melee base chance. Example: attack 5+3 = 8; defense is weapon 2 + skill 1 + shield 2 +
        /// base 3; armour 7 leaves 4 above base, and AP level 1 makes that (int)(4*0.5) = 2, so
        /// defense is 10. The result is 0.25*8/10 = 0.2, before the troop-type factor.
        /// </summary>
        public static float CalcBasicKillChance(CoreTypes.UnitType.Element attacker, CoreTypes.UnitType.Element defender) {
            bool isMountedTarget = defender.Mount != null || defender.Vehicle != null;
            bool isMountedAttacker = attacker.Mount != null || attacker.Vehicle != null;
            int attack = CalculateBasicAttack(attacker);
            int defense = defender.WeaponClass.Defense + defender.CombatSkillClass.Defense;
            // shield class, armour class and battlefield clothing defense predetermined to be multiplicative
            defense += defender.ShieldClass.Defense;

            defense += BaseArmourLevel; // universal base armour

            // This can be negative when the defender's armour is below the base level, and the
            // armour-piercing scaling then shrinks the deficit. The (int) casts below truncate
            // toward zero.
            int ArmourDefence = defender.ArmorClass.Defense - BaseArmourLevel; // remainder of armour after base armour level
            WeaponClass attackWeaponClass = attacker.WeaponClass;
            // Level 0 counts the armour remainder in full, level 1 halves it, and every other
            // value, including negatives, uses the level 2 quarter.
            if( attackWeaponClass.ArmourPiercingLevel == 0 ) {
                defense += ArmourDefence;
            } else if( attackWeaponClass.ArmourPiercingLevel == 1 ) {
                defense += (int)(ArmourDefence * APLevel1Modifier);
            } else {
                defense += (int)(ArmourDefence * APLevel2Modifier);
            }
            // Against a mounted attacker, the defender's HorseDefense is not added here.
            if( isMountedTarget && !isMountedAttacker ) {
                // assume mounted targets (non-cavalry) fight as slightly mounted for defense purposes
                defense += defender.ArmorClass.HorseDefense;
            }
            // MeleeCombatRate * attack is evaluated first as a float, so the division is floating
            // point rather than integer.
            float killRate = MeleeCombatRate * attack / defense;

            killRate *= GetTroopTypeModifier(attacker, defender);

            return killRate;
        }

        /// <summary>
        /// Starts at 1.0; the attacker's weapon level against the target's kind multiplies it, then
        /// the defender's anti-cavalry level divides it if the attacker is mounted. Example: a
        /// CavAttackLevel 2 weapon against a mounted target gives 3.0, and if both are mounted and
        /// the defender has CavDefenseLevel 2 the result is 3.0/4 = 0.75.
        /// </summary>
        public static float GetTroopTypeModifier(CoreTypes.UnitType.Element attacker, CoreTypes.UnitType.Element defender) {
            bool isMountedTarget = defender.Mount != null || defender.Vehicle != null;
            bool isMountedAttacker = attacker.Mount != null || attacker.Vehicle != null;
            WeaponClass attackWeaponClass = attacker.WeaponClass;
            float troopTypeMod = 1.0f;

            // attacker versus infantry/unmounted factors
            if( isMountedTarget ) {
                if( attackWeaponClass.CavAttackLevel == 2 ) {
                    troopTypeMod *= CavAttackLevel2Modifier;
                } else if( attackWeaponClass.CavAttackLevel == 1 ) {
                    troopTypeMod *= CavAttackLevel1Modifier;
                }
            } else {
                if( attackWeaponClass.FootAttackLevel == 2 ) {
                    troopTypeMod *= FootAttackLevel2Modifier;
                } else if( attackWeaponClass.FootAttackLevel == 1 ) {
                    troopTypeMod *= FootAttackLevel1Modifier;
                }
            }

            // attacker versus mounted (cav or chariot) target
            if( isMountedAttacker ) {
                if( defender.WeaponClass.CavDefenseLevel == 2 ) {
                    troopTypeMod /= CavDefenseLevel2Modifier;
                } else if( defender.WeaponClass.CavDefenseLevel == 1 ) {
                    troopTypeMod /= CavDefenseLevel1Modifier;
                }
            }

            return troopTypeMod;
        }

        /// <summary>
        /// Wraps the element-level missile chance with unit-level factors. A null attacker means
        /// tower fire, which gets only a friendly-fire check and an experience adjustment against
        /// level 0. Movement and battle-plan adjustments apply to both cases.
        /// </summary>
        public static float CalcBasicMissileKillChance(CoreGame.ElementControl.ElementController attacker, ProjectileType pt, CoreGame.ElementControl.ElementController defender) {
            UnitType.Element defenderElement = defender.Element;
            UnitType.Element attackerElement = (attacker != null) ? attacker.Element : null;
            float killChance = CalcBasicMissileKillChance(attackerElement, pt, defenderElement);
            if( attacker!=null ) {
                Player firingPlayer = attacker.Unit.OwningPlayer;
                // The factors multiply in order. Example: faction bonus level 10, efficiency 0.5
                // and an experience lead of 1 give 1.1 * 0.75 * 1.05, about 0.866.
                killChance *= GetMissileAttackAdjustmentForFactionBonus(firingPlayer, pt);
                killChance *= KillChanceAdjustmentForAttackerEfficiency(attacker.Unit.CurrentEfficiency);
                killChance *= MissileKillChanceAdjustmentForExperienceDifference(attacker.Unit.ExperienceLevel - defender.Unit.ExperienceLevel);
                // Friendly fire is decided by comparing ControllingPlayer references, and it
                // halves the chance.
                if( attacker.Unit.ControllingPlayer == defender.Unit.ControllingPlayer ) {
                    // attacking friendly unit
                    killChance *= FriendlyFireModifier;
                }
                // missile naval bonus
                if( attacker.Unit.UnitType.IsNaval ) {
                    // Naval skill is read from the player that created the unit. Level 10 adds
                    // 10%.
                    int naval = attacker.Unit.CreatingPlayer.Capabilities.Level(CapabilityType.NavalSkill);
                    if( naval > 0 ) {
                        killChance *= 1.0f + (naval / 100.0f);
                    }
                }
            } else {
                // missile tower against defender
                var battle = defender.Unit.GetCurrentBattle();
                // Outside a battle the current battle is null and no friendly-fire check is made.
                if( battle!=null && battle.Settlement.Owner == defender.Unit.ControllingPlayer ) {
                    // friendly fire against the walls defender
                    killChance *= FriendlyFireModifier;
                }
                // The tower counts as experience level 0, so a level 2 defender gives 1 - 0.1 =
                // 0.9.
                killChance *= MissileKillChanceAdjustmentForExperienceDifference(-defender.Unit.ExperienceLevel);
            }

            // fleeing, moving targets are harder to hit
            if(   defender.Action == ElementAction.ActionPath
               || defender.Action == ElementAction.Flee
               || defender.Action == ElementAction.Moving
               || defender.Action == ElementAction.FallingBack
               ) {
                // Dividing by 1.3 leaves about 77% of the chance for a target in any of these four
                // actions.
                killChance /= MovingTargetShootingModifier;
            }

            // battleplan defense multiplier - not applicable to artillery out in field (target is always in settlement if it has a battle plan)
            if( !defender.Unit.InsideSettlement ) {
                // Divides by the defender's plan defense modifier. For example, a plan value of
                // 1.1 lowers the chance to about 91%.
                killChance /= GetBattlePlanDefenseModifier(defender.Unit.BattlePlan, defender.Unit.CreatingPlayer.Capabilities);
            }

            return killChance;
        }

        /// <summary>
        /// Adds 5% per level of difference. A lead of 2 gives 1.1, and a deficit of 3 gives 0.85.
        /// </summary>
        public static float MissileKillChanceAdjustmentForExperienceDifference(int xpLevelDelta) {
            if( xpLevelDelta == 0 ) {
                return 1.0f;
            }
            return 1.0f + xpLevelDelta * 0.05f;
        }

        /// <summary>
        /// Returns the chance that a missile damages a ship. It starts from MissileDamageShipRate
        /// and multiplies in naval skill, attacker efficiency and shooter type. Example: a naval
        /// shooter with skill 20 and efficiency 0.5 gives 0.5 * 1.2 * 0.75 * 1 = 0.45.
        /// </summary>
        public static float CalcMissileDamageShipChance(CoreGame.ElementControl.ElementController attacker, ProjectileType pt, CoreTypes.UnitType.Element defender) {
            // Any projectile with BuildingDamage above 0 returns 1 before any other factor is
            // considered.
            if( pt.BuildingDamage > 0 ) {
                // this projectile is designed to hit the ship, full delta to catapult over model ship
                return 1f;
            }

            UnitType.Element attackerElement = (attacker != null) ? attacker.Element : null;
            float killChance = MissileDamageShipRate;
            if( attackerElement != null && attackerElement.UnitType.IsNaval ) {
                // The skill bonus uses the controlling player's capability and applies only when
                // the shooter's own unit type is naval.
                killChance *= GetMissileShipHitChanceSkillModifier(attacker.Unit.ControllingPlayer.Capabilities.Level(CapabilityType.NavalSkill));
            }

            if( attacker != null ) {
                killChance *= CombatRules.KillChanceAdjustmentForAttackerEfficiency(attacker.Unit.CurrentEfficiency);
            }
            if( attacker != null ) {
                killChance *= GetMissileShipHitChanceUnitTypeModifier(attacker.Unit.UnitType);
            }
            return killChance;
        }

        /// <summary>
        /// Adds 1% per level, so skill 20 gives 1.2.
        /// </summary>
        public static float GetMissileShipHitChanceSkillModifier(int skillLevel) {
            return 1 + skillLevel * 0.01f; // 1% hit chance adjustment for each skill level
        }

        /// <summary>
        /// Shooters that are neither naval nor artillery hit ships at half the rate. Naval and
        /// artillery shooters keep the full rate.
        /// </summary>
        public static float GetMissileShipHitChanceUnitTypeModifier(UnitType ut) {
            if( !ut.IsNaval && ut.Category!=UnitType.UnitCategory.Artillery) {
                return 0.5f;
            }
            return 1f;
        }

        /// <summary>
        /// Uses integer arithmetic: multiply first, then divide, truncating. For example, 150 HP at
        /// level 10 gives 1500/100 = 15, and 50 HP at level 3 gives 1.
        /// </summary>
        public static int GetIncreaseShipHPForCapability(int baseHitPoints, int level) {
            return baseHitPoints * level / 100;
        }

        /// <summary>
        /// When the projectile names a kill-bonus capability, each level adds 1%, so level 15 gives
        /// 1.15. A projectile without one, or level 0, gives 1.
        /// </summary>
        public static float GetMissileAttackAdjustmentForFactionBonus( Player firingPlayer, ProjectileType pt) {
            if( pt.KillBonusCapability != null ) {
                int bonusLevel = firingPlayer.Capabilities.Level(pt.KillBonusCapability);
                if( bonusLevel > 0 ) {
                    return 1f + (bonusLevel / 100f);
                }
            }
            return 1f;
        }

        /// <summary>
        /// Each naval-skill level removes 1%, so level 20 gives 0.8.
        /// </summary>
        public static float GetNavalDefenseAdjustmentForFactionBonus(Player firingPlayer) {
            int level = firingPlayer.Capabilities.Level(CapabilityType.NavalSkill);
            if( level > 0 ) {
                return 1f - (level / 100f);
            }
            return 1f;
        }

        /// <summary>
        /// Element-level missile chance. Example: armour 7 + horse 0 - base 3 = 4 is doubled by
        /// PoorVsArmor to 8, then shield 1 and base 3 are added, so defense is 12. With attack 6
        /// the result is 0.17*6/12 = 0.085.
        /// </summary>
        public static float CalcBasicMissileKillChance(UnitType.Element attacker, ProjectileType pt, UnitType.Element defender) {
            int attack = CalculateBasicMissileAttack(attacker, pt);
            int defense = 0;
            defense += defender.ShieldClass.Defense;
            float apMod = 1.0f;
            // PoorVsArmor is only checked when APLevel is neither 1 nor 2, so any armour piercing
            // takes priority over it.
            if( pt.APLevel == 2 ) {
                apMod = APLevel2Modifier;
            } else if( pt.APLevel == 1 ) {
                apMod = APLevel1Modifier;
            } else if( pt.PoorVsArmor ) {
                apMod = PoorVsArmorModifier;
            }
            // Horse defense is always part of the scaled remainder here, unlike in melee, where it
            // depends on who is mounted.
            int ArmourDefence = defender.ArmorClass.Defense + defender.ArmorClass.HorseDefense - BaseArmourLevel; // remainder of armour after base armour level
            defense += (int)(ArmourDefence * apMod) + BaseArmourLevel;
            float killRate = MissileCombatRate * attack / defense;
            return killRate;
        }

        /// <summary>
        /// Explosion damage is compared with full missile defense: armour, horse and shield, with
        /// no base-armour split or armour-piercing scaling.
        /// </summary>
        public static float CalcBasicExplosionKillChance(ProjectileType pt, UnitType.Element defender) {
            int attack = pt.ExplosionDamage;
            int defense = CalculateMissileDefense(defender);
            float killRate = MissileCombatRate * attack / defense;
            return killRate;
        }

        /// <summary>
        /// A linear map from efficiency 0..1 onto 0.5..1; for example, efficiency 0.5 gives 0.75.
        /// </summary>
        internal static float KillChanceAdjustmentForAttackerEfficiency(float eff) {
            // (1-0) / 2 == 0.5
            // (1-1) / 2 == 1.0
            return (1 + eff) / 2f;
        }

        /// <summary>
        /// The defender's efficiency works inversely: efficiency 0.5 gives 2/1.5, about 1.33, so
        /// tired defenders are easier to kill.
        /// </summary>
        internal static float KillChanceAdjustmentForDefendererEfficiency(float eff) {
            // 2 / (1+0) == 2.0
            // 2 / (1+1) == 1.0
            return 2f / (1 + eff);
        }

        /// <summary>
        /// Adds 10% per level of difference, twice the missile rate. A lead of 2 gives 1.2, and a
        /// deficit of 2 gives 0.8.
        /// </summary>
        internal static float KillChanceAdjustmentForExperienceDifference( int xpLevelDelta ) {
            if( xpLevelDelta == 0 ) {
                return 1.0f;
            }
            return 1 + xpLevelDelta * 0.1f;
        }

        /// <summary>
        /// A missing leader counts as energy 0. Only an attacker lead raises the chance: energy 5
        /// against 2 gives 1 + 3*0.07 = 1.21. A defender lead gives 1, not a penalty.
        /// </summary>
        internal static float KillChanceAdjustmentForLeaders( Leader attLeader, Leader defLeader ) {
            int attEnergy = 0;
            int defEnergy = 0;
            if( attLeader != null ) {
                attEnergy = attLeader.Energy;
            }
            if( defLeader != null ) {
                defEnergy = defLeader.Energy;
            }
            int energyDelta = attEnergy - defEnergy;
            if( energyDelta > 0 ) {
                return 1.0f + energyDelta * LeaderQiAttackModifier;
            }
            return 1.0f;
        }

        /// <summary>
        /// Compares the net advantage of each side. Example: attacker 10 advantage and 0
        /// disadvantage, against a defender with 4 and 2, gives 10 - 2 = 8, which makes 1.04. A
        /// negative net lowers the factor.
        /// </summary>
        internal static float KillChanceAdjustmentForCombatBonus(int attackerAdvantage, int attackerDisadvantage, int defenderAdvantage, int defenderDisadvantage) {
            int attackAdv = attackerAdvantage - attackerDisadvantage - (defenderAdvantage - defenderDisadvantage);
            if( attackAdv!= 0 ) {
                return 1.0f + attackAdv * 0.005f; // 0.5% per point difference
            }
            return 1.0f;
        }

        // return multiplier adjustment for element types + capabilities owned by the players. e.g. Infantry skill, sword skill, cavalry skill, chariot skill, etc.
        internal static float KillChanceAdjustmentForFactionBonuses(UnitType.Element attackingElement, Player attackingPlayer, UnitType.Element defendingElement, Player defendingPlayer) {
            // Builds attacker and defender strengths in capability points from element-type
            // skills, sword skill and government effects. Only a positive net difference adds 1%
            // per point; the poor-horses penalty then subtracts, clamped at 0.
            float multiplier = 1.0f;
            // elemental capabilities
            UnitType.ElementType attackingType = attackingElement.Type;
            UnitType.ElementType defendingType = defendingElement.Type;
            float attStr = 0f;
            float defStr = 0f;
            // The attacker's element type chooses which skill capability counts. A defender
            // strength is recorded only when both elements have the same type.
            if( (attackingType == UnitType.ElementType.Infantry)) {
                attStr = attackingPlayer.Capabilities.Level(CapabilityType.InfantrySkill);
                if( (defendingType == UnitType.ElementType.Infantry)) {
                    defStr = attackingPlayer.Capabilities.Level(CapabilityType.InfantrySkill);
                }
            } else if( attackingType == UnitType.ElementType.Cavalry) {
                attStr = attackingPlayer.Capabilities.Level(CapabilityType.CavalrySkill);
                if( defendingType == UnitType.ElementType.Cavalry) {
                    defStr = attackingPlayer.Capabilities.Level(CapabilityType.CavalrySkill);
                }
            } else if( attackingType == UnitType.ElementType.Vehicle) {
                attStr = attackingPlayer.Capabilities.Level(CapabilityType.ChariotSkill);
                if( defendingType == UnitType.ElementType.Vehicle) {
                    defStr = attackingPlayer.Capabilities.Level(CapabilityType.ChariotSkill);
                }
            }

            // weapon / armour capabilities
            if( attackingElement.WeaponClass.IsBlade ) {
                // Sword skill counts for blade attackers only. The defender's sword skill offsets
                // it only when the defender also uses a blade.
                attStr += attackingPlayer.Capabilities.Level(CapabilityType.SwordSkill);
                if( defendingElement.WeaponClass.IsBlade ) {
                    defStr += defendingPlayer.Capabilities.Level(CapabilityType.SwordSkill);
                }
            }

            // government level effects
            Government.GovernmentEffects attackerGov = attackingPlayer.GovernmentEffects;
            Government.GovernmentEffects defenderGov = defendingPlayer.GovernmentEffects;
            // Government effect values are fractions, so multiplying by 100 puts them on the same
            // point scale as capability levels before they are summed.
            if( attackerGov != null ) {
                // double swordsman
                attStr += attackerGov.Effects[(int)Government.EffectType.CombatBonus] * 100f; // 0.06 == 6% currently
                defStr += defenderGov.Effects[(int)Government.EffectType.CombatBonus] * 100f; // 0.06 == 6% currently

                // infantry master / weapon effects
                if( attackingType == UnitType.ElementType.Infantry ) {
                    attStr += attackerGov.Effects[(int)Government.EffectType.InfantryCombatBonus] * 100f;
                }
                if( defendingType == UnitType.ElementType.Infantry ) {
                    defStr += defenderGov.Effects[(int)Government.EffectType.InfantryCombatBonus] * 100f;
                }

                // equestrian level effects. CavalryRider and ChariotCharioteer combined.
                if( attackingType == UnitType.ElementType.Cavalry || attackingType == UnitType.ElementType.Vehicle ) {
                    attStr += attackerGov.Effects[(int)Government.EffectType.MounterCombatBonus] * 100f;
                }

                if( defendingType == UnitType.ElementType.Cavalry || defendingType == UnitType.ElementType.Vehicle ) {
                    defStr += defenderGov.Effects[(int)Government.EffectType.MounterCombatBonus] * 100f;
                }

            }

            // Example: attStr 8 and defStr 3 leave 5, giving 1.05. If the defender's strength is
            // equal or higher, the multiplier stays 1.
            attStr -= defStr;
            if( attStr > 0 ) {
                multiplier += attStr / 100f; // 1% at master, 6% at great master swordsman
            }

            // apply a combat penalty with poor / mixed horses -- but only for cavalry types
            float attPoorLevel = 0f;
            float defPoorLevel = 0f;
            if(   attackingType == UnitType.ElementType.Cavalry
               || attackingType == UnitType.ElementType.Vehicle
               ) {
                // Poor horses count only for a mounted attacker (cavalry or vehicle). The
                // defender's level offsets it only if the defender is also mounted.
                attPoorLevel = attackingPlayer.Capabilities.Level(CapabilityType.PoorHorses);
                if(   defendingType == UnitType.ElementType.Cavalry
                   || defendingType == UnitType.ElementType.Vehicle
                   ) {
                    defPoorLevel = defendingPlayer.Capabilities.Level(CapabilityType.PoorHorses);
                }
            }

            // Example: a multiplier of 1.05 with net poor-horses level 25 becomes 0.80. The clamp
            // stops the multiplier from going below 0.
            attPoorLevel -= defPoorLevel;
            if( attPoorLevel > 0 ) {
                multiplier -= attPoorLevel / 100f; // 25% at 2 levels of poor horses, 100% (fall to peasant unarmed?) at 5 levels
                if( multiplier < 0 ) {
                    multiplier = 0f;
                }
            }

            return multiplier;
        }

        // return multipler for terrain bonuses. In original LA, this was a flat bonus, but we adding unit types
        // with charge (which is an attack/defend bonus separate from the attacker advantage) and 2 factors for AGE
        // horse riding
        internal static float KillChanceAdjustmentForTerrain(Player attackingPlayer, UnitType.Element attackingElement, Player defendingPlayer, UnitType.Element defendingElement, TerrainType tt) {
            // Combines the forest skill difference with the weapon classes' terrain effects. The
            // attacker's terrain attack modifier multiplies, and the defender's terrain defense
            // modifier divides.
            float multiplier = 1.0f;

            // forest penalties
            float attackForestPenalty = 0f;
            float defenceForestPenalty = 0f;
            // Checked by exact movement-class name. Inside a forest the net skill difference adds
            // 1% per point; for example, 25 against 0 gives 1.25.
            if( tt.MoveClass.Name=="Forest" ) {
                attackForestPenalty = attackingPlayer.Capabilities.Level(CapabilityType.ForestCombatSkill);
                defenceForestPenalty = defendingPlayer.Capabilities.Level(CapabilityType.ForestCombatSkill);
            }
            attackForestPenalty -= defenceForestPenalty;
            if( attackForestPenalty > 0 ) {
                multiplier += attackForestPenalty / 100f; // 25% penalty at 1 level, 50% at 2, 100% (eliminate fighting ability) at 4
            }

            // ice sailing penalties
            float attackIceSailingPenalty = 0f;
            float defenceIceSailingPenalty = 0f;
            attackIceSailingPenalty -= defenceIceSailingPenalty;
            if( attackIceSailingPenalty > 0 ) {
                multiplier -= attackIceSailingPenalty / 100f; // 25% penalty at 1 level, 50% at 2, 100% (eliminate fighting ability) at 4
                if( multiplier < 0f ) {
                    multiplier = 0f;       // disallow a negative multiplier
                }
            }

            // multiply combat multiplier out for wading through water
            WeaponClass attackWeaponClass = attackingElement.WeaponClass;
            WeaponClass defendWeaponClass = defendingElement.WeaponClass;
             TerrainCombatEffectsClass attackTerrainEffect = attackWeaponClass.TerrainCombatClass;
 
            TerrainCombatEffectsClass defendTerrainEffect = defendWeaponClass.TerrainCombatClass;
            // Both weapon classes must have a TerrainCombatClass, or this throws. Example: a
            // multiplier of 1.0 with an attacker modifier of 0.8 and a defender modifier of 2.0
            // gives 0.4.
            multiplier *= attackTerrainEffect.GetAttackModifierForTerrain(tt);
            multiplier /= defendTerrainEffect.GetDefensekModifierForTerrain(tt);

            return multiplier;
        }

        /// <summary>
        /// Example: a height difference of 0.5 gives 1.2. A difference of -3 would give 1 - 1.2 =
        /// -0.2, which is clamped to 0. A difference of exactly 0 gives 1.
        /// </summary>
        public static float KillChanceAdjustmentForHight(float heightDifference, ElementController attacker) {
            if( heightDifference > 0 ) {
                return 1 + heightDifference * HeightAdvantageModifier;
            } else if( heightDifference < 0 ) {
                float q = 1 + heightDifference * HeightDisadvantageModifier;
                if( q < 0 ) {
                    q = 0;
                }
                return q;
            }
            return 1.0f;
        }

        /// <summary>
        /// Elements of the same type get 1. Cavalry gets a bonus against infantry (2.0) and
        /// vehicles (1.5), and vehicles get one against infantry (1.75). Every other pairing, such
        /// as infantry against cavalry, gets 1.
        /// </summary>
        public static float KillChanceModifierForType(CoreTypes.UnitType.Element attackerElType, CoreTypes.UnitType.Element defenderElType) {
            if( attackerElType.Type == defenderElType.Type ) {
                return 1f;
            }
            if( attackerElType.Type == UnitType.ElementType.Cavalry ) {
                if( defenderElType.Type == UnitType.ElementType.Infantry ) {
                    return CavalryVsInfantryModifier;
                }
                if( defenderElType.Type == UnitType.ElementType.Vehicle ) {
                    return CavalryVsChariotModifier;
                }
            } else if( attackerElType.Type == UnitType.ElementType.Vehicle ) {
                    if( defenderElType.Type == UnitType.ElementType.Infantry ) {
                    return ChariotVsInfantryModifier;
                }
			}
            return 1f;
        }

        /// <summary>
        /// Vehicles and artillery engines get 1 from any direction, and so does a frontal attack.
        /// Any direction other than Front or Rear counts as flank. Infantry then gets 2.5 either
        /// way, while all other defenders get 1.5 from the rear and 1.0 on the flank.
        /// </summary>
        public static float KillChanceAdjustmentForAttackDirection(DirBits attackDir, CoreTypes.UnitType.Element defenderElement) {
            // machines don't have a front
            if( defenderElement.Type == UnitType.ElementType.Vehicle || defenderElement.Type == UnitType.ElementType.ArtilleryEngine) {
                return 1f;
            }
            // front facing has no penalty
            if( attackDir == DirBits.Front ) {
                return 1f;
            }

            // defender is infantry
            if( defenderElement.Type == UnitType.ElementType.Infantry ) {
                return attackDir == DirBits.Rear ? FootRearAttackModifier : FootFlankAttackModifer;
            }

            // defender is cavalry
            return attackDir == DirBits.Rear ? CavalryRearAttackModifier : CavalryFlankAttackModifer;
        }

        /// <summary>
        /// Applies only when the two units' era ranges don't overlap. For example, an attacker
        /// MinEra of 5 against a defender MaxEra of 3 gives 1.1, and the reverse gap gives 0.9.
        /// Overlapping ranges give 1.
        /// </summary>
        public static float KillChanceModifierForEra(CoreTypes.UnitType attacker, CoreTypes.UnitType defender ) {
            if( attacker.MinEra > defender.MaxEra ) {
                int eraDelta = attacker.MinEra - defender.MaxEra;
                return 1f + eraDelta * EraCombatModifier;
            } else if( defender.MinEra > attacker.MaxEra ) {
                int eraDelta = defender.MinEra - attacker.MaxEra;
                return 1f - eraDelta * EraCombatModifier;
            }
            return 1f;
        }

        /// <summary>
        /// Multiplies unit-level factors in order: both efficiencies, experience, leaders, militia
        /// edicts, era, combat advantage capabilities, defender morale and battle plans. Example:
        /// attacker efficiency 1 against defender efficiency 0 and a lead of 1 level gives 1 * 2 *
        /// 1.1 = 2.2 before the rest.
        /// </summary>
        public static float KillChanceAdjustmentsForUnits(GameUnit attackingUnit, GameUnit defendingUnit) {
            float mult = KillChanceAdjustmentForAttackerEfficiency(attackingUnit.CurrentEfficiency);
            mult *= KillChanceAdjustmentForDefendererEfficiency(defendingUnit.CurrentEfficiency);
            int xpLevelDelta = attackingUnit.ExperienceLevel - defendingUnit.ExperienceLevel;
            mult *= KillChanceAdjustmentForExperienceDifference(xpLevelDelta);
            mult *= KillChanceAdjustmentForLeaders(attackingUnit.BattleLeader, defendingUnit.BattleLeader);
            // LA Code: allow the cost, size, and morale of militia units to be scaled based on the edicts in the city square.
            if( attackingUnit.UnitType.IsMilitia ) {
                // Militia attackers are scaled by the controlling player's MilitiaSkill edict
                // value as a direct multiplier.
                mult *= attackingUnit.ControllingPlayer.Edicts.MilitiaSkill;
            }
            // era advantages
            mult *= KillChanceModifierForEra(attackingUnit.UnitType, defendingUnit.UnitType);

            CapabilityList attackerCaps = attackingUnit.OwningPlayer.Capabilities;
            // LA: this is used as a rock-paper-scissors cross bonus using actual capability tracking.
            // Has the same effect as the horse/camel/elephant bonus, anyway
            int attackerCombatAdvantage = attackerCaps.Level(CapabilityType.CombatAdvantage);
            int attackerCombatDisadvantage = attackerCaps.Level(CapabilityType.CombatDisadvantage);
            CapabilityList defenderCaps = defendingUnit.OwningPlayer.Capabilities;
            int defenderCombatAdvantage = defenderCaps.Level(CapabilityType.CombatAdvantage);
            int defenderCombatDisadvantage = defenderCaps.Level(CapabilityType.CombatDisadvantage);
            mult *= KillChanceAdjustmentForCombatBonus(attackerCombatAdvantage, attackerCombatDisadvantage, defenderCombatAdvantage, defenderCombatDisadvantage);

            // Only the defender's morale matters here. States other than FightToTheDeath and
            // Broken leave the multiplier unchanged.
            switch( defendingUnit.Morale ) {
                case MoraleRules.MoraleState.FightToTheDeath:
                    mult *= 2.0f; // defenders sell their lives dearly
                    break;
                case MoraleRules.MoraleState.Broken:
                    mult *= 3.0f; // broken units are easy kills
                    break;
            }

            // battleplan multipliers - not applicable when at a settlement or on defense
            if( !defendingUnit.InsideSettlement ) {
                // Both plans count only when the defender is outside a settlement. The attacker's
                // plan multiplies and the defender's plan divides, each adjusted by its own
                // creating player's capabilities.
                mult *= GetBattlePlanAttackModifier(attackingUnit.BattlePlan, attackingUnit.CreatingPlayer.Capabilities);
                mult /= GetBattlePlanDefenseModifier(defendingUnit.BattlePlan, defendingUnit.CreatingPlayer.Capabilities);
            }
            return mult;
        }

        /// <summary>
        /// Element-level factor: the type matchup from KillChanceModifierForType times the faction
        /// capability and government bonuses.
        /// </summary>
        public static float KillChanceModifierForElementTypes(CoreTypes.UnitType.Element attackingElement, Player attackingPlayer, CoreTypes.UnitType.Element defendingElement, Player defendingPlayer ) {
            float killMultipliers = KillChanceModifierForType(attackingElement, defendingElement);
            killMultipliers *= KillChanceAdjustmentForFactionBonuses(attackingElement, attackingPlayer, defendingElement, defendingPlayer);
            return killMultipliers;
        }

        /// <summary>
        /// Looks up the plan's base value. With capabilities and the Attack plan, each
        /// AttackAdvantageIfCharging level adds 0.01, so level 10 raises 1.0 to 1.1. Null
        /// capabilities return the base value.
        /// </summary>
        public static float GetBattlePlanAttackModifier(UnitBattlePlan plan, CoreTypes.CapabilityList caps) {
            float modifier = BattlePlanAttackModifiers[(int)plan];
            if( caps == null ) {
                return modifier;
            }
            if( plan == UnitBattlePlan.Attack ) {
                int attCharge = caps.Level(CapabilityType.AttackAdvantageIfCharging);
                if( attCharge > 0 ) {
                    modifier += attCharge / 100f;
                }
            }
            return modifier;
        }

        /// <summary>
        /// Works like the attack version: with the Defend plan, each DefenseAdvantageIfDefending
        /// level adds 0.01. Because callers divide by this value, a higher number lowers the
        /// attacker's kill chance.
        /// </summary>
        public static float GetBattlePlanDefenseModifier(UnitBattlePlan plan, CoreTypes.CapabilityList caps) {
            float modifier = BattlePlanDefenseModifiers[(int)plan];
            if( caps == null ) {
                return modifier;
            }
            if( plan == UnitBattlePlan.Defend ) {
                int defDefend = caps.Level(CapabilityType.DefenseAdvantageIfDefending);
                if( defDefend > 0 ) {
                    modifier += defDefend / 100f;
                }
            }
            return modifier;
        }

        /// <summary>
        /// Averages the weapon's metalness with the shield's, or with the armour's when there is no
        /// shield; for example, 1.0 and 0.2 give 0.6.
        /// </summary>
        public static float MetallicBlockSoundChance(CoreTypes.UnitType.Element attacker, CoreTypes.UnitType.Element defender) {
            float attackerMetal = attacker.WeaponClass.Metallic;
            float defenderMetal = (defender.ShieldClass == null) ? defender.ArmorClass.Metallic : defender.ShieldClass.Metallic;
            return (attackerMetal + defenderMetal) * 0.5f;
        }

         /// <summary>
         /// A hit ignores the shield and averages the weapon with the armour only.
         /// </summary>
         public static float MetallicHitSoundChance(CoreTypes.UnitType.Element attacker, CoreTypes.UnitType.Element defender) {
            float attackerMetal = attacker.WeaponClass.Metallic;
            float defenderMetal = defender.ArmorClass.Metallic;
            return (attackerMetal + defenderMetal) * 0.5f;
        }

      /// <summary>
      /// Always returns true. The constructor reports bad attributes or references but still
      /// produces an entry, which is then added.
      /// </summary>
      internal static bool ReadWeaponClass(IXMLNode node) {
            WeaponClasses.Add(new WeaponClass(node));
            return true;
        }

        /// <summary>
        /// Reads name, attack and defense, which default to null, 0 and 0.
        /// </summary>
        internal static bool ReadWeaponSkillClass(IXMLNode node) {
            string name = null;
            int baseAttack = 0;
            int baseDefense = 0;
            foreach( var a in node.Attributes ) {
                switch (a.name) {
                    case "Name":
                        name = a.value;
                        break;
                    case "Attack":
                        baseAttack = int.Parse(a.value);
                        break;
                    case "Defense":
                        baseDefense = int.Parse(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Rules/Weapon Skill Class");
                        // The first unexpected attribute rejects the whole element. Nothing is
                        // added and the remaining attributes are not read.
                        return false;
                }
            }
            if( string.IsNullOrEmpty(name) ) {
                XmlErrorHelper.DataError(node, "Missing name");
                return false;
            }
            // Index is taken from Count before Add, so it equals the entry's position in
            // CombatSkillClasses. The same holds for armour and shield classes.
            CombatSkillClass wsc = new CombatSkillClass(name, CombatSkillClasses.Count, baseAttack, baseDefense);
            CombatSkillClasses.Add(wsc);
            return true;
        }

        internal static bool ReadArmorClass(IXMLNode node) {
            string name = null;
            // Armour defense defaults to 3 when the attribute is absent, while shield defense
            // defaults to 0.
            int baseDefense = 3;
            int baseHorseDefense = 0;
            float baseMetallic = 0.0f;
            foreach( var a in node.Attributes ) {
                switch( a.name ) {
                    case "Name":
                        name = a.value;
                        break;
                    case "Defense":
                        baseDefense = int.Parse(a.value);
                        break;
                    case "HorseDefense":
                        baseHorseDefense = int.Parse(a.value);
                        break;
                    case "Metallic":
                        baseMetallic = XmlHelper.ParseFloat(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Rules/Armor Class");
                        return false;
                }
            }
            if( string.IsNullOrEmpty(name) ) {
                XmlErrorHelper.DataError(node, "Missing name");
                return false;
            }
            ArmorClass armorClass = new ArmorClass(name, ArmorClasses.Count, baseDefense, baseHorseDefense,baseMetallic);
            ArmorClasses.Add(armorClass);
            return true;
        }

        internal static bool ReadShieldClass(IXMLNode node) {
            string name = null;
            int baseDefense = 0;
            float baseMetallic = 0.0f;
            foreach( var a in node.Attributes ) {
                switch( a.name ) {
                    case "Name":
                        name = a.value;
                        break;
                    case "Defense":
                        baseDefense = int.Parse(a.value);
                        break;
                    case "Metallic":
                        baseMetallic = XmlHelper.ParseFloat(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Rules/Shield Class");
                        return false;
                }
            }
            if( string.IsNullOrEmpty(name) ) {
                XmlErrorHelper.DataError(node, "Missing name");
                return false;
            }
            ShieldClass shieldClass = new ShieldClass(name, ShieldClasses.Count, baseDefense, baseMetallic);
            ShieldClasses.Add(shieldClass);
            return true;
        }

        /// <summary>
        /// Always returns true and appends the entry without checking for a duplicate ID.
        /// GetTerrainCombatEffectClass returns the first entry with a given ID, so a later
        /// duplicate is never found.
        /// </summary>
        internal static bool ReadTerrainCombatEffectClass(IXMLNode node) {
            TerrainCombatEffectsClass combatEffect = new TerrainCombatEffectsClass(node);
            TerrainCombatEffects.Add(combatEffect);
            return true;
        }
    }
}
