/*
 * Scores and assigns up to four missile units to shoot at one target. CanAssignUnit filters units
 * by range, firing arc, line-up state, strength under Charge or Attack plans, allies already
 * engaged with the target, battle plan and ambush release. GetValueToAssign then ranks the units
 * that pass, and OrderUnits repeats the shoot order to each assigned unit on every call. The sides
 * set by SetAvailableSides limit which units score above zero, and assigning a unit does not clear
 * a side.
 */
using System;
using System.Linq;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Order one or more units to shoot at a target unit.
    /// </summary>
    public class PlayOptionShoot : PlayOption
    {
        public BattleUnit TargetUnit;
        /// <summary>
        /// Sides the target may be shot from. SetAvailableSides resets this field and
        /// UnassignedSides together.
        /// </summary>
        public DirBits AvailableSides;
        public DirBits UnassignedSides;

        /// <summary>
        /// Create a play to shoot at the target unit.
        /// </summary>
        /// <param name="target"> The unit we want to shoot at. </param>
        public PlayOptionShoot(BattleUnit target)
            : base(PlayType.Shoot)
        {
            TargetUnit = target;
            AvailableSides = DirBits.All;
            UnassignedSides = AvailableSides;
        }

        internal override void OrderUnits()
        {
            foreach (BattleUnit bu in AssignedUnits)
            {
                // they may have stopped - order them again
                bu.ShootAtTarget(TargetUnit);
            }
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);

            bu.AssignedTo = this;
        }

        /// <summary>
        /// Starts at 200, drops to 10 for a Charge unit at least as strong as the target, and
        /// returns 0 when the unit has no unassigned side to attack from. A distance below 20 m
        /// counts as 20, and the score is scaled by 0.5 + 10/dist: 1.0 at 20 m, 0.75 at 40 m,
        /// nearing 0.5 far away. Needing to turn more than 15 degrees halves it, and already
        /// targeting this unit gives 1.5 times. So 200 at 40 m with a turn gives 75.
        /// </summary>
        internal override float GetValueToAssign(BattleUnit bu)
        {
            if (Cancelled)
                return 0;

            if (AssignedUnits.Count >= 4)
                return 0;

            float priority = 200f;

            if (bu.CurrentPlan == UnitBattlePlan.Charge)
            {
                if (bu.CombatValue >= TargetUnit.CombatValue || bu.CombatDensity > TargetUnit.CombatDensity)
                {
                    // if it's stronger, it'll use 'move to attack' instead
                    priority = 10f;
                }
            }

            DirBits canAttack = BattleUtils.CalcPossibleAttackDirs(bu, TargetUnit);
            canAttack &= UnassignedSides;
            if (canAttack == DirBits.None)
                return 0;

            if (TargetUnit.Unit.Morale == MoraleRules.MoraleState.Broken)
                priority /= 4;

            Vector2 to = TargetUnit.Unit.WorldPos2 - bu.Unit.WorldPos2;
            float dist = to.magnitude;
            if (dist < 20f)
                dist = 20f;

            priority *= 0.5f+10f/dist;

            float toFacing = GameUtils.Vec2ToFacing(to);
            bool turningRequired = Mathf.Abs(Mathf.DeltaAngle(bu.Unit.Facing, toFacing)) > 15f;
            if (turningRequired)
                priority *= 0.5f;

            if (bu.TargetUnit == TargetUnit)
                priority *= 1.5f;

            return priority;
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled)
                return false;

            GameUnit u = bu.Unit;
            if (!u.OnSoldierGrid)
                return false;

            UnitType utype = u.UnitType;
            if (!utype.HasMissiles)
                return false;

            // Don't order units that are attacking or routing with less desperate situations
            if (u.AnyInCombat)
                return false;

            if (bu.MaxShootingRange == 0)
                return false;
            // Check static and naval units first - special cases
            if (utype.IsStaticInBattle || !bu.CanMoveToShoot())
            {
                Vector2 to = bu.Unit.WorldPos2 - TargetUnit.Unit.WorldPos2;
                float dist = to.magnitude;
                if (dist > bu.MaxShootingRange)
                    return false;
                // they can still only hit is if the target is roughly in front of them
                if (!BattleUtils.TargetUnitInFiringArc(TargetUnit.Unit, u.WorldPos2, u.Facing, bu.DefaultAmmo.HalfFiringArcDegrees))
                    return false;
            }

            // A unit that must line up is only allowed while it is in its line position or its
            // battle group is shooting or advancing to combat.
            if (bu.NeedToLineUp && !bu.IsInLinePosition() && bu.BattleGroup.CurrentAction != BattleGroup.BGAction.Shooting && bu.BattleGroup.CurrentAction != BattleGroup.BGAction.AdvancingToCombat)
                    return false;

            // Naval shooters need a position from which they can shoot at the target.
            if (utype.IsNaval && bu.GetPositionToShootAt(TargetUnit.Unit) == null)
                return false;

            UnitType targetType = TargetUnit.Unit.UnitType;
            UnitType.UnitCategory targetCat = targetType.Category;
            if (bu.CurrentPlan == UnitBattlePlan.Charge && !utype.IsNaval && !targetType.IsNaval)
            {
                // Under a Charge plan on land, a unit with even two-thirds of the target's combat
                // value or density is rejected here. This cut is wider than the one in
                // GetValueToAssign.
                if (bu.CombatValue*1.5f >= TargetUnit.CombatValue || bu.CombatDensity*1.5f > TargetUnit.CombatDensity)
                {
                    // if it's stronger, it'll use 'move to attack' instead
                    return false;
                }
            }

            if (bu.CurrentPlan == UnitBattlePlan.Attack)
            {
                if (bu.CombatValue >= TargetUnit.CombatValue || bu.CombatDensity > TargetUnit.CombatDensity)
                {
                    // Under an Attack plan, a stronger mounted unit with a foot attack level is
                    // held back from shooting a target that is not naval, chariot or cavalry and
                    // has no cavalry defence level.
                    if (utype.Category == UnitType.UnitCategory.Cavalry || utype.Category == UnitType.UnitCategory.Chariot)
                    {
                        if (targetCat != UnitType.UnitCategory.Naval && targetCat != UnitType.UnitCategory.Chariot
                            && targetCat != UnitType.UnitCategory.Cavalry &&
                            utype.Elements[0].WeaponClass.FootAttackLevel > 0 && targetType.Elements[0].WeaponClass.CavDefenseLevel == 0)
                        {
                            // leave them for when it's more advantageous
                            return false;
                        }
                    }
                }
            }
            
            // avoid shooting target engaged with allied targets, as it will just double up ammo consumption per round of fire
            if (TargetUnit.Unit.AnyInCombat)
            {
                Vector2 toTarget = TargetUnit.Unit.WorldPos2 - u.WorldPos2;
                foreach (GameUnit engaged in TargetUnit.Unit.GetEngagedUnits())
                {
                    Vector2 engagedToTarget = TargetUnit.Unit.WorldPos2 - engaged.WorldPos2;
                    // After the division, this is the cosine between the ally-to-target and
                    // shooter-to-target directions. Above 0.34 (about 70 degrees), the shooter is
                    // roughly on the same side as an engaged ally, so the unit is rejected.
                    float dot = Vector2.Dot(engagedToTarget, toTarget);
                    dot /= engagedToTarget.magnitude*toTarget.magnitude;
                    if (dot > 0.34f)
                        return false;
                }
            }

            if (!AllowedByBattlePlan(bu))
                return false;

            // Ambushers must be released and able to strike the target's left, rear or right.
            // Beyond 20 m they must also not lie in the half-plane in front of the target's
            // facing.
            if (bu.HidingInAmbush)
            {
                if (!bu.ReleasedToAttack)
                    return false;

                DirBits attackDirs = BattleUtils.CalcPossibleAttackDirs(bu, TargetUnit);
                if ((attackDirs & (DirBits.Left | DirBits.Rear | DirBits.Right)) == DirBits.None)
                    return false;

                Vector2 v = bu.Unit.WorldPos2 - TargetUnit.Unit.WorldPos2;
                if (v.magnitude > 20f)
                {
                    // if the enemy is looking at us, don't attack head on...just to the side
                    float dot = Vector2.Dot(TargetUnit.Unit.FacingVector, v);
                    if (dot > 0)
                        return false;
                }

            }
            return true;
        }


        internal override bool MayProceed()
        {
            // Done if have 1 or more attackers
            if (AssignedUnits.Count < 1)
                return false;

            return true;
        }

        internal override float FailAmount()
        {
            return 1;
        }

        internal void SetAvailableSides(DirBits freeSides)
        {
            AvailableSides = freeSides;
            UnassignedSides = freeSides;
        }

        public override string ToString()
        {
            return "Shoot " + TargetUnit.Unit.UnitType.ID;
        }

        /// <summary>
        /// Withdraw forbids shooting. Defend and Reserve allow it only within 90% of
        /// MaxShootingRange (under 90 m for a 100 m range), and every other plan allows it.
        /// </summary>
        private bool AllowedByBattlePlan(BattleUnit bu)
        {
            UnitBattlePlan bp = bu.CurrentPlan;
            if (bp == UnitBattlePlan.Withdraw)
                return false;
            if (bp == UnitBattlePlan.Charge)
                return true;

            float dist = (TargetUnit.Unit.WorldPos2 - bu.Unit.WorldPos2).magnitude;
            switch (bp)
            {
                case UnitBattlePlan.Defend:
                case UnitBattlePlan.Reserve:
                    return dist < bu.MaxShootingRange*0.9f;
                case UnitBattlePlan.Harass:
                    return true;
                case UnitBattlePlan.Attack:
                    return true;
                case UnitBattlePlan.Ambush:
                    return true;
                case UnitBattlePlan.Outflank:
                    return true;
                default:
                    return true;
            }
        }
    }
}
