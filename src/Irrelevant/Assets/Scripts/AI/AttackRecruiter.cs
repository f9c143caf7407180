/*
 * Plans recruitment for an attack on a settlement or on a bare map position, tracking how much
 * strength and how many wall breachers, burners and general assaulters are still wanted. Callers
 * set the target and strength through a constructor, then may call SetAssaultNeeds,
 * AddTargetCharacteristics for each enemy stack and AddExistingUnits for units already committed.
 * GetInterestForUnit scores unit types from those needs, the enemy flags and the running
 * allocation counters. Every reserved or existing unit passes through NoteAllocatedUnitDetails,
 * which lowers the remaining needs, so scores shift as the plan fills. IsDone and OkToProceed
 * compare what is still needed with what was first requested.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.AI
{
    class AttackRecruiter : RecruitmentPlannerBase
    {
        /// <summary>
        /// Null for a position-only attack; siege scoring, dismounting and the rebel checks apply
        /// only when this is set.
        /// </summary>
        Settlement targetSettlement;
        SPos targetPos;

        /// <summary>
        /// Remaining strength in Balanced usefulness points; it can go below zero, while
        /// strengthRequested keeps the starting value for OkToProceed's half-way test.
        /// </summary>
        float strengthNeeded;
        float strengthRequested;

        /// <summary>
        /// Counted down as units are allocated, never below zero; the Requested counterparts keep
        /// the values given to SetAssaultNeeds.
        /// </summary>
        int numBreachersNeeded;
        int numBurnersNeeded;
        int numAssaultersNeeded;

        int numBreachersRequested;
        int numBurnersRequested;
        int numAssaultersRequested;

        /// <summary>
        /// Each allocated unit raises totalAllocated and exactly one role counter, with mounted
        /// checked first, then missile, else melee.
        /// </summary>
        int projectileAllocated = 0;
        int meleeAllocated = 0;
        int mountedAllocated = 0;
        int totalAllocated = 0;

        /// <summary>
        /// Set by AddTargetCharacteristics and never cleared, so flags from every enemy stack added
        /// accumulate.
        /// </summary>
        bool antiCavUseful = false;
        bool antiArmourUseful = false;
        bool antiChariotUseful = false;

        /// <summary>
        /// Per-class tally for the current planning pass; it is null until PlanRecruitment runs, so
        /// units added by an earlier AddExistingUnits are not tallied.
        /// </summary>
        UnitClassification builtPerClass;

        /// <summary>
        /// Both strength fields start equal, so OkToProceed needs at least half the strength
        /// covered before it passes.
        /// </summary>
        public AttackRecruiter(AIPlayer player, Settlement target, float priority, float str)
            : base(player, priority)
        {
            targetSettlement = target;
            targetPos = targetSettlement.Square;
            strengthNeeded = str;
            strengthRequested = str;
            RequesterName = "Attack " + target;
            AllowPartialRecruitment = false;
        }

        /// <summary>
        /// With no settlement, scoring uses Balanced usefulness and the open-field missile, mounted
        /// and anti-cavalry bonuses.
        /// </summary>
        public AttackRecruiter(AIPlayer player, SPos pos, float priority, float str)
            : base(player, priority)
        {
            targetPos = pos;
            strengthNeeded = str;
            strengthRequested = str;
            targetSettlement = null;
            RequesterName = "Attack " + pos;
            AllowPartialRecruitment = false;
        }

        /// <summary>
        /// Sets both needed and requested counts, so calling it after allocation discards progress
        /// already made on those counts.
        /// </summary>
        public void SetAssaultNeeds(int breachers, int burners, int assualters)
        {
            numBreachersNeeded = breachers;
            numBurnersNeeded = burners;
            numAssaultersNeeded = assualters;
            numBreachersRequested = breachers;
            numBurnersRequested = burners;
            numAssaultersRequested = assualters;
        }

        /// <summary>
        /// A stack with chariots, cavalry, or any unit whose first element has armour defence above
        /// 6 enables the matching counter bonuses.
        /// </summary>
        public void AddTargetCharacteristics(UnitStack st)
        {
            foreach (GameUnit un in st.Units)
            {
                UnitType ut = un.UnitType;
                if (ut.Category == UnitType.UnitCategory.Chariot)
                {
                    antiChariotUseful = true;
                }
                else if (ut.Category == UnitType.UnitCategory.Cavalry)
                {
                    antiCavUseful = true;
                }
                if (ut.Elements[0].ArmorClass.Defense > 6)
                {
                    antiArmourUseful = true;
                }
            }
        }

        /// <summary>
        /// Strength is scaled by live elements, so a unit at 5 of 10 elements covers half its
        /// Balanced value, yet it still counts as a whole unit in the role counters and can fill
        /// one breacher, burner or assaulter slot.
        /// </summary>
        public void AddExistingUnits(List<GameUnit> units)
        {
            foreach (GameUnit un in units)
            {
                UnitType ut = un.UnitType;
                NoteAllocatedUnitDetails(ut, un.NumLiveElements / ((float)un.NumElementsFullStrength));
            }
        }

        /// <summary>
        /// builtPerClass is recreated before the base planner runs, so the per-class cap in
        /// GetInterestForUnit counts only units reserved in this pass.
        /// </summary>
        public override void PlanRecruitment()
        {
            builtPerClass = new UnitClassification();
            base.PlanRecruitment();
        }

        protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
        {
            return GetClosestAvailableLocationIndex(src, unitTypeIndex, targetPos);
        }

        protected override bool InterestedInLocation(RecruitmentSource rs)
        {
            // Only settlements strictly closer than 30 to the target are considered.
            return (rs.Settlement.Square.Distance(targetPos) < 30); 
        }

        /// <summary>
        /// Zero means not wanted; non-combat and naval types are excluded outright before any bonus
        /// is added.
        /// </summary>
        protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
        {
            if (ut.NonCombat)
            {
                return 0;
            }
            if (ut.IsNaval)
            {
                return 0;
            }
            int val;
            if (targetSettlement == null)
            {
                val = AIValuer.GetUsefulness(ut, AIValuer.UnitUsefulness.Balanced);
            }
            else
            {
                val = AIValuer.GetUsefulness(ut, AIValuer.UnitUsefulness.SiegeAssault);
            }

            bool breachingPotential = false;

            // Missile bonus applies only in field attacks while projectileAllocated is below
            // totalAllocated/2 - 1, so the first one needs at least 4 allocated units (4/2 - 1 =
            // 1, so 0 missiles so far passes).
            if (ut.HasMissiles 
                && ut.Category != UnitType.UnitCategory.Artillery 
                &&targetSettlement==null
                && projectileAllocated< ((totalAllocated/2) - 1)) //Want roughly half archers, but not siege archers.
            {
                int archVal = AIValuer.GetUsefulness(ut, AIValuer.UnitUsefulness.Missile);
                val += archVal;
                // Both armour adjustments can apply to the same unit and cancel each other out.
                if (antiArmourUseful)
                {
                    if (ut.FirstShootingElement.Projectile.AmmoChoices.Exists(x => x.APLevel > 0))
                    {
                        val += archVal/2;
                    }
                    if (ut.FirstShootingElement.Projectile.AmmoChoices[0].PoorVsArmor)
                    {
                        val -= archVal/2;
                    }
                }
            }

            // In the field, mounted units double while they are at most half of the allocated
            // units, and cavalry doubles again when chariots are present, up to x4; in a siege
            // they double only when none are allocated yet and more than one unit is.
            if(ut.Category==UnitType.UnitCategory.Chariot
                ||ut.Category==UnitType.UnitCategory.Cavalry)
            {
                if (targetSettlement == null)
                {
                    if (mountedAllocated <= totalAllocated / 2)//Mounted come in waves
                    {
                        val *= 2;
                    }
                    if ((antiChariotUseful)&& ut.Category==UnitType.UnitCategory.Cavalry)
                    {
                        val *= 2;
                    }
                }
                else
                {
                    if (mountedAllocated == 0 && totalAllocated > 1)
                    {
                        val *= 2;
                    } 
                } 
            }

            // Each bonus adds half the current value per level and they compound; e.g. val 100
            // with CavAttackLevel 1 gives 150, then CavDefenseLevel 2 adds 150 for 300.
            if(antiCavUseful|| antiChariotUseful)
            {
                if (targetSettlement == null)
                {
                    if(ut.Elements[0].WeaponClass.CavAttackLevel > 0)
                    {
                        val += (val * ut.Elements[0].WeaponClass.CavAttackLevel) / 2;
                    }
                    if(ut.Elements[0].WeaponClass.CavDefenseLevel > 0)
                    {
                        val += (val * ut.Elements[0].WeaponClass.CavDefenseLevel) / 2;
                    }
                    if (ut.HasMissiles && ut.FirstShootingElement != ut.Elements[0])
                    {
                        val += AIValuer.GetProjectileCombatValue(ut)/3;
                    }
                }
            }

            // Armour-piercing bonus uses the same half-per-level rule and skips chariots.
            if (antiArmourUseful && ut.Elements[0].WeaponClass.ArmourPiercingLevel > 0 && ut.Category!=UnitType.UnitCategory.Chariot)
            {
                val += (val * ut.Elements[0].WeaponClass.ArmourPiercingLevel) / 2;
            }

            // Wall breaching is tested on the dismounted form; breachers take precedence over
            // burners, the same order NoteAllocatedUnitDetails fills them in, and breach-capable
            // units are exempt from the distance penalty.
            if (numBreachersNeeded > 0)
            {
                UnitType dut = ut;
                if (ut.DismountedUnitType != null)
                {
                    dut = ut.DismountedUnitType;
                }
                if(SettlementHelper.CanBreachWalls(targetSettlement,dut,aiPlayer.Player, false))
                {
                    breachingPotential = true;
                    val += AIValuer.GetMaxValue(AIValuer.UnitUsefulness.SiegeAssault);
                    if(ut.Category == UnitType.UnitCategory.Artillery)
                    {
                        // Artillery gains 100 per point of building damage from its best
                        // ammunition against buildings.
                        ProjectileType ammo = ProjectileManager.ChooseBestAmmoAgainstBuildings(aiPlayer.Player, ut.FirstShootingElement.Projectile);
                        if (ammo != null)
                        {
                            val += 100 * ammo.BuildingDamage;
                        }
                    }
                }
            }
            else if (numBurnersNeeded > 0)
            {
                // Burners are scored only when no breachers are still needed, and unlike breachers
                // they still take the distance penalty.
                UnitType dut = ut;
                if (ut.DismountedUnitType != null)
                {
                    dut = ut.DismountedUnitType;
                }
                if (SettlementHelper.CanBreachWalls(targetSettlement, dut, aiPlayer.Player, true))
                {
                    val += AIValuer.GetMaxValue(AIValuer.UnitUsefulness.SiegeAssault);
                }
            }

            // Units whose pool would join the defending rebels score zero; the noble-rebel check
            // applies only when that rebellion is against this player's faction.
            if (targetSettlement != null)
            {
                var owner = targetSettlement.Owner;
                if (owner.Faction.IsPeasantRebel 
                    && ut.RecruitmentPool.WillJoinPeasentRebels)
                {
                    val = 0;
                }
                if (owner.Faction.IsNobleRebel 
                    && owner.Faction.RebellionAgainst == aiPlayer.Player.Faction
                    && ut.RecruitmentPool.WillJoinNobleRebels)
                {
                    val = 0; 
                }
            }

            if (!breachingPotential)
            {
                // Penalty is distance x4 divided by move points, floored at 12, then val is scaled
                // by 12/penalty; e.g. distance 30 at 6 move points gives 20, so val 100 becomes
                // 60, while anything up to 18 away at 6 move points keeps full value.
                int distPenalty = rs.Hex.Distance(targetPos);
                distPenalty = distPenalty*4/ut.MoveClass.MovePoints;
                if (distPenalty < 12)
                {
                    distPenalty = 12;
                }
                val = (val * 12)/ distPenalty;
            }

            var uClass = UnitClassification.GetClass(ut);
            // Only the Other class with more than one buildable type is checked: a type no better
            // than the worst buildable one is halved, and zeroed once more than 4 of its class are
            // reserved this pass.
            if(aiPlayer.ArmyAnalyzer.buildableUnitsTypesPerClass.Get(uClass)>1 && uClass == UnitClassification.UClass.Other)
            {
                var useClass = UnitClassification.GetUsefulnessToUse(uClass);
                if (AIValuer.GetUsefulness(ut, useClass) <= aiPlayer.ArmyAnalyzer.worstBuildableValue[(int)uClass])
                {
                    val /= 2;
                    if (builtPerClass.Get(uClass) > 4)
                    {
                        val = 0;
                    }
                }
            }
            
            return val;
        }

        protected override bool IsDone()
        {
            // Needs may overshoot below zero; only all of them reaching zero or less counts as
            // done.
            return strengthNeeded <= 0 && numBurnersNeeded <= 0 && numBreachersNeeded <= 0 && numAssaultersNeeded <= 0;
        }

        protected override bool OkToProceed()
        {
            // Integer halves round down, e.g. 3 requested breachers allow at most 1 still missing.
            return (strengthNeeded <= strengthRequested / 2)
                && (numBurnersNeeded <= numBurnersRequested / 2)
                && (numBreachersNeeded <= numBreachersRequested / 2)
                && (numAssaultersNeeded <= numAssaultersRequested / 2);
        }
        

        protected override void UnitReserved(RecruitmentSource src, UnitType ut)
        {
            // Newly reserved units count at full strength.
            NoteAllocatedUnitDetails(ut, 1);


        }

        /// <summary>
        /// Shared by reservations and existing units; units dismount only for a settlement target,
        /// and each unit fills at most one breacher, burner or assaulter slot, in that priority.
        /// </summary>
        protected void NoteAllocatedUnitDetails(UnitType ut, float proportionFullStrength)
        {
            
            strengthNeeded -= AIValuer.GetUsefulness(ut, AIValuer.UnitUsefulness.Balanced) * proportionFullStrength;

            totalAllocated ++;
            if (ut.Category == UnitType.UnitCategory.Cavalry
                || ut.Category == UnitType.UnitCategory.Chariot)
            {
                mountedAllocated++;
            }
            else if (ut.HasMissiles)
            {
                projectileAllocated++;
            }
            else
            {
                meleeAllocated++;
            }

            UnitType dut = ut;
            if(targetSettlement!=null && ut.DismountedUnitType!=null)
            {
                dut = ut.DismountedUnitType;
            }
            if (numBreachersNeeded > 0 && SettlementHelper.CanBreachWalls(targetSettlement, dut, aiPlayer.Player, false))
            {
                numBreachersNeeded--;
            }
            else if (numBurnersNeeded > 0 && SettlementHelper.CanBreachWalls(targetSettlement, dut, aiPlayer.Player, true))
            {
                numBurnersNeeded--;
            }
            else if (numAssaultersNeeded > 0)
            {
                numAssaultersNeeded--;
            }
            if(builtPerClass!=null)
            {
                builtPerClass.Add(ut);
            }
        }
    }
}
