/*
 * Scores and directs assaults on a breach or gate in a settlement's defences by units outside the
 * settlement. GetValueToAssign lets at most two units take the breach, and a second unit only once
 * the breach is complete and the first unit is in combat. OrderUnits then sends the nearest unit
 * straight in and holds the rest back at a set distance, or holds every unit back if the breach is
 * not yet complete. leadUnit records the unit that makes the direct attack.
 */
using System;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public class PlayOptionAttackBreach : PlayOption
    {
        public BuildingCollisionObject Breach;
        public bool IsGate;
        /// <summary>
        /// Set once by the constructor; it decides both the limit of one unit and the split into
        /// direct and holding orders.
        /// </summary>
        public bool breachCompleted;
        public BattleUnit leadUnit;

        public PlayOptionAttackBreach(BuildingCollisionObject bco, bool breached)
            : base(PlayType.AttackBreach)
        {
            Breach = bco;
            breachCompleted = breached;
            IsGate = bco.IsGate;
        }


        internal override void OrderUnits()
        {
            // With no units there is nothing to order, and leadUnit keeps its previous value.
            if (AssignedUnits.Count == 0)
            {
                return;
            }

            // Defaults to the first assigned unit and is replaced below when several units share a
            // completed breach.
            leadUnit = AssignedUnits[0];
            if (breachCompleted)
            {
                if (AssignedUnits.Count > 1)
                {
                    // one direct attack unit, the rest form a defensive line
                    BattleUnit leader = AIUtils.FindBestMin<BattleUnit>(AssignedUnits, x => (x.Unit.WorldPos2 - Breach.Pos2).sqrMagnitude);
                    leader.AttackBreach(Breach);

                    leadUnit = leader;

                    foreach (BattleUnit bu in AssignedUnits)
                    {
                        if (bu != leader)
                        {
                            bu.PrepareToAttackBreach(Breach, 23.0f);
                        }
                    }
                }
                else
                {
                    AssignedUnits[0].AttackBreach(Breach);
                }
            }
            else
            {
                // Until the breach is complete, every unit only prepares, at the wider distance of
                // 40 rather than the 23 used for supporters above.
                foreach (BattleUnit bu in AssignedUnits)
                {
                    bu.PrepareToAttackBreach(Breach, 40.0f);
                }
            }
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            // Does not call CanAssignUnit; callers are expected to have filtered the unit already.
            AssignedUnits.Add(bu);
            bu.AssignedTo = this;
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled)
            {
                return false;
            }

            var ut = bu.Unit.UnitType;

            if (ut.IsStaticInBattle || ut.NonCombat || ut.IsNaval)
            {
                return false;
            }

            if (bu.Unit.InsideSettlement)
            {
                return false;
            }

            return true;
        }

        internal override float GetValueToAssign(BattleUnit u)
        {
            // These three early returns cap the option: never more than two units, only one while
            // the breach is incomplete, and a second one only if the first is already fighting.
            if (AssignedUnits.Count > 1)
            {
                return 0.0f;
            }

            if (!breachCompleted && AssignedUnits.Count > 0)
            {
                return 0.0f;
            }

            if (AssignedUnits.Count > 0 && !AssignedUnits[0].Unit.AnyInCombat)
            {
                return 0.0f;
            }

            // Walls start higher than gates. Example: a wall breach and a unit 80 away give 110 *
            // (0.5 + 0.5 * 40 / 80) = 82.5 before the modifiers below.
            float priority = Breach.IsGate ? 80.0f : 110.0f;

            // distance
            const float kMaxDistance = 40.0f;
            float dist = (u.Unit.WorldPos2 - this.Breach.Pos2).magnitude;
            priority = ModifyPriorityForDistance(priority, dist, 0.5f, kMaxDistance);

            const float kPreferPreviousOptionBonus = 1.5f;
            if (u.LastAssignedTo != null && u.LastAssignedTo is PlayOptionAttackBreach
                && (u.LastAssignedTo as PlayOptionAttackBreach).Breach == this.Breach)
            {
                priority *= kPreferPreviousOptionBonus;
            }

            // CombatDensity is measured against 600, so a density of 600 leaves the priority
            // unchanged and 300 halves it.
            priority *= u.CombatDensity / 600.0f;

            if (u.Unit.UnitType.Category != UnitType.UnitCategory.Infantry)
            {
                priority *= 0.5f;
            }

            if (u.Unit.HasLeader)
            {
                priority *= 0.25f;
            }

            if (u.Unit.UnitType.HasMissiles)
            {
                priority *= 0.5f;
            }

            // The surrender-check bonus is added rather than multiplied, so the earlier halvings
            // do not shrink it, though the battle-plan multiplier below still scales it. Gates
            // need level 2, walls level 1.
            if (u.Unit.UnitType.Has(CapabilityType.SurrenderCheck))
            {
                int minLevel = IsGate ? 2 : 1;

                var scLevel = u.Unit.UnitType.Level(CapabilityType.SurrenderCheck);
                if (scLevel >= minLevel)
                {
                    priority += 200.0f;
                }
            }

            // Withdraw zeroes the score outright; plans not listed leave it unchanged.
            switch (u.Unit.BattlePlan)
            {
                case UnitBattlePlan.Charge:
                    priority *= 2.5f;
                    break;
                case UnitBattlePlan.Attack:
                    priority *= 1.5f;
                    break;
                case UnitBattlePlan.Withdraw:
                    priority = 0.0f;
                    break;
                case UnitBattlePlan.Defend:
                    priority *= 0.5f;
                    break;
            }

            bool singleUnitScore = true;

            if (breachCompleted)
            {
                var numDef = u.Controller.Battle.Defenders.GetNumRemainingUnitsInSettlement();
                int numBreaches = u.Controller.Battle.Defences.breaches.Count;

                // When there are more breaches than defenders left in the settlement, the score
                // gets +1000 and the leader check below is skipped.
                if (numBreaches > numDef)
                {
                    priority += 1000.0f;
                    singleUnitScore = false;
                }

                // top out attackers
                else if (AssignedUnits.Count == 0)
                {
                    // Applies only to the first attacker. Example: 82.5 becomes 82.5 * 5 + 100 =
                    // 512.5 when there are several breaches or ProportionOver exceeds 0.4.
                    if (u.Controller.Battle.Defences.breaches.Count > 1
                        || u.Controller.Battle.ProportionOver > 0.4f)
                    {
                        priority = priority * 5.0f + 100.0f;
                    }
                }

                // leaders can't lead breach dive if routing
                if (singleUnitScore && u.Unit.HasLeader)
                {
                    // This check reads CurrentPlan, while the multiplier switch above reads
                    // Unit.BattlePlan.
                    if (u.CurrentPlan == UnitBattlePlan.Withdraw 
                        || u.CurrentPlan == UnitBattlePlan.Defend
                        )
                    {
                        priority = 0.0f;
                    }
                }
            }

            // prefer 1 attacker over 2
            if (AssignedUnits.Count > 0)
            {
                // Halves every score for the second unit, including any +1000 bonus, so a single
                // attacker is preferred.
                priority /= 2.0f;
            }

            return priority;
        }

        internal override bool MayProceed()
        {
            return AssignedUnits.Count > 0;
        }

        internal override float FailAmount()
        {
            // A constant; it does not depend on how many units are assigned.
            return 1.0f;
        }

        public override string ToString()
        {
            return Type.ToString() + "at " + Breach.Pos2.ToString();
        }
    }
}
