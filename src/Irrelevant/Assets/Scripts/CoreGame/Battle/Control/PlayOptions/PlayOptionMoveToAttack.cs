/*
 * Plans attacks on an attack play's target. It assigns up to four units, each to the nearest free
 * side (front, right, left or rear) it can reach, and moves them to a spot beside that side facing
 * the target. The constructor copies the attack play's open sides, then drops those whose spot
 * lies outside the battle area or on a square set in Settlement.Map. AssignUnit stores each unit's
 * side in assignedSides at the same index as the unit in AssignedUnits, and OrderUnits relies on
 * that pairing. A unit is only steered while its side is still open in AttackPlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Order one or more units to move to attack a target unit.
    /// Multiple units can be tasked with attacking different sides of the unit.
    /// </summary>
    public class PlayOptionMoveToAttack : PlayOption
    {
        /// <summary>
        /// Tolerance passed to OrderMoveIfNotCurrentDestination; GetWaypointForUnit also uses it to
        /// decide that a unit is already level with its spot or past it.
        /// </summary>
        private const int PositionEpsilon = 5; // metres
        private const int FacingEpsilon = 20; // degrees
        public BattleUnit TargetUnit;
        /// <summary>
        /// Sides still free in this play. AssignUnit clears each side it hands out, and the
        /// constructor clears sides with no usable spot. Only bits that are also set in
        /// AttackPlay.UnassignedSides count as free.
        /// </summary>
        public DirBits UnassignedSides;
        public PlayOptionAttackUnit AttackPlay;
        /// <summary>
        /// Side given to each unit, kept at the same index as AssignedUnits. Units must be added
        /// through AssignUnit, or the two lists fall out of step.
        /// </summary>
        private List<DirBits> assignedSides = new List<DirBits>();

        /// <summary>
        /// Create a play to move the unit to a position adjacent to the target unit to attack it.
        /// </summary>
        /// <param name="attackPlay"> The attack play holding the unit we want to attack. </param>
        /// <param name="bc"> The controller of the attacking side. </param>
        public PlayOptionMoveToAttack(PlayOptionAttackUnit attackPlay, BattlePlayerController bc)
            : base(PlayType.MoveToAttack)
        {
            TargetUnit = attackPlay.TargetUnit;
            this.AttackPlay = attackPlay;
            this.UnassignedSides = attackPlay.UnassignedSides;
            // Runs after TargetUnit and AttackPlay are set, because it computes spots from the
            // target's position and tests both sets of sides.
            RemoveUnavableSides(bc);
        }

        internal override void OrderUnits()
        {
            for (int i = 0; i < AssignedUnits.Count; i++)
            {
                DirBits side = this.assignedSides[i];
                // The unit is only steered while AttackPlay still lists its side as unassigned.
                // Once the side is taken there, the unit is left on its current orders.
                if ((AttackPlay.UnassignedSides & side) != DirBits.None)
                {
                    BattleUnit u = this.AssignedUnits[i];
                    Vector2 targetWP = GetAttackPositionForSide(side);
                    float targetFacing = GetAttackFacingForSide(side);

                    // Skip re-ordering a unit whose final destination is already within 10 m and
                    // 10 degrees of the side's spot.
                    if (CheckAlreadyMovingToTarget(u, targetWP, targetFacing))
                        continue;

                    if (!u.OKToChangeOrders())
                    {
                        continue;
                    }

                    // A waypoint replaces the spot when the unit must swing around to reach it.
                    // Units are re-ordered on every pass, so the unit heads on to the real spot
                    // once GetWaypointForUnit returns null.
                    GameUnit.Position waypoint = GetWaypointForUnit(u, side, targetWP, targetFacing);
                    if (waypoint != null)
                    {
                        targetWP = waypoint.Pos2;
                        targetFacing = waypoint.Facing;
                    }

                    // If the unit is already moving, its current destination is kept when it is
                    // nearer the spot than the unit is and its facing is within 60 degrees of the
                    // wanted facing. This avoids reissuing orders for small changes.
                    if (u.Unit.CurrentAction != UnitControl.UnitAction.Idle && u.Unit.Destination != null)
                    {
                        GameUnit.Position curDest = u.Unit.Destination;
                        Vector2 curPosToTarget = targetWP - u.Unit.WorldPos2;
                        Vector2 targetWPToNewWP = targetWP - curDest.Pos2;

                        // if cur dest closer to targetWP than current pos, and the directions are pretty close, stick with the current destination.
                        if (targetWPToNewWP.sqrMagnitude < curPosToTarget.sqrMagnitude
                            && Mathf.Abs(Mathf.DeltaAngle(curDest.Facing, targetFacing)) < 60f)
                        {
                            continue;
                        }
                    }

                    // Long moves are cut into steps. Beyond 30 m (900 is 30 squared), the unit is
                    // sent only 25 m straight toward the spot, facing that way. For example, a
                    // unit 50 m away gets a point 25 m along the line, and later passes close the
                    // rest.
                    Vector2 toTarget = targetWP - u.Unit.WorldPos2;
                    // if we're far away, just go the direction we need to, and move in closer later.
                    if (toTarget.sqrMagnitude > 900f)
                    {
                        toTarget.Normalize();
                        targetWP = u.Unit.WorldPos2 + (toTarget * 25f);
                        targetFacing = GameUtils.Vec2ToFacing(toTarget);
                    }
                    
                    // Tolerances of 5 m and 20 degrees keep small differences from producing a new
                    // move order.
                    u.OrderMoveIfNotCurrentDestination(targetWP, targetFacing, PositionEpsilon, FacingEpsilon);
                }
            }
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);
            bu.AssignedTo = this;
            DirBits side = this.FindBestSideToAttack(bu);
            assignedSides.Add(side);
            UnassignedSides &= ~side;
        }

        /// <summary>
        /// Scores a unit for this play; 0 means do not assign. The score starts at 75, is quartered
        /// against a broken target (18.75), and is adjusted for distance by
        /// ModifyPriorityForDistance. It is then divided by the number already assigned once there
        /// are two or more (two gives half, three a third). A unit already targeting this enemy
        /// gets 1.5 times the score, and a missile unit gets half.
        /// </summary>
        internal override float GetValueToAssign(BattleUnit u)
        {
            if (Cancelled)
                return 0;

            // At most four attackers, matching the four sides.
            if (AssignedUnits.Count >= 4)
                return 0;

            DirBits side = this.FindBestSideToAttack(u);
            if (side == DirBits.None)
                return 0;

            float priority = 75f;
            if (TargetUnit.Unit.Morale == MoraleRules.MoraleState.Broken)
                priority /= 4;

            float dist = (u.Unit.WorldPos2 - TargetUnit.Unit.WorldPos2).magnitude;
            priority = PlayOption.ModifyPriorityForDistance(priority, dist, 0.8f, 20f);

            if (AssignedUnits.Count > 1)
                priority /= AssignedUnits.Count;

            if (u.TargetUnit == TargetUnit)
                priority *= 1.5f;

            if (u.Unit.UnitType.HasMissiles)
                priority *= 0.5f;

            return priority;
        }

        /// <summary>
        /// Rejects units that are in combat or off the soldier grid, and static, non-combat or
        /// naval units. Also rejects naval targets, units whose InsideSettlement differs from the
        /// target's, units that must line up, and plans that forbid the attack. Ambushers, units
        /// never in combat unless at a row end, and units whose last play attacked this same target
        /// are rejected too, as are units with no reachable side and units already on their spot.
        /// </summary>
        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled)
                return false;

            // Don't order ones that are attacking or routing
            if (!bu.Unit.OnSoldierGrid || bu.Unit.AnyInCombat)
                return false;

            UnitType t = bu.Unit.UnitType;
            if (t.IsStaticInBattle || t.NonCombat)
                return false;
            // don't allow ships to attack land units
            if (TargetUnit.Unit.UnitType.IsNaval || t.IsNaval)
                return false;

            if (bu.Unit.InsideSettlement != TargetUnit.Unit.InsideSettlement)
                return false;

            if (bu.NeedToLineUp)
                return false;

            // Not allowed to attack if the battle plan says so
            if (!AllowedByBattlePlan(bu))
                return false;

            // Ambushers are here as a result of an "Ambush" play, not the "Move To Attack" play
            if (bu.HidingInAmbush)
                return false;
            if (!bu.HasBeenInCombat && !bu.IsRowEndUnit)
                return false;

            if (bu.LastAssignedTo is PlayOptionAttackUnit)
            {
                PlayOptionAttackUnit play = bu.LastAssignedTo as PlayOptionAttackUnit;
                if (play.TargetUnit == this.TargetUnit)
                    return false;
            }

            DirBits attackSide = FindBestSideToAttack(bu);
            if (attackSide == DirBits.None)
                return false;

            // don't let a unit line up on it's own spot if it's already close
            Vector2 wp = this.GetAttackPositionForSide(attackSide);
            float distSqr = (wp - bu.Unit.WorldPos2).sqrMagnitude;
            // 25 is 5 m squared. A unit within 5 m of its spot and within 20 degrees of the attack
            // facing is already in place, so it needs no new order.
            if (distSqr <= 25f)
            {
                float facing = GetAttackFacingForSide(attackSide);
                if (Mathf.Abs(Mathf.DeltaAngle(facing, bu.Unit.Facing)) <= 20f)
                    return false;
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
            // Falls by 50 per assigned unit: 100 with none, 50 with one, 0 with two, and negative
            // beyond that.
            return 100 - AssignedUnits.Count * 50;
        }

        public override string ToString()
        {
            return string.Format("Move To Attack {0}", TargetUnit.Unit.ToString());
        }

        /// <summary>
        /// Decides by the unit's plan and its distance to the target. Withdraw and Defend never
        /// allow the attack; Charge, Ambush, Harass and unlisted plans always do. Attack allows it
        /// if the unit is released or under 30 m away, and Outflank under 20 m. Reserve allows 50 m
        /// when the target, or the unit the target is aiming at, is in combat, and otherwise 20 m.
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
                    return false;
                case UnitBattlePlan.Attack:
                    if (bu.ReleasedToAttack)
                        return true;
                    else
                        return dist < 30f;
                case UnitBattlePlan.Reserve:
                    if (TargetUnit.Unit.AnyInCombat)
                        return dist < 50f;
                    else if (TargetUnit.TargetUnit != null && TargetUnit.TargetUnit.Unit.AnyInCombat)
                        return dist < 50f;
                    else
                        return dist < 20f;
                case UnitBattlePlan.Ambush:
                    return true;
                case UnitBattlePlan.Outflank:
                    return dist < 20f;
                case UnitBattlePlan.Harass:
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Picks the closest reachable side among those free in both this play and AttackPlay,
        /// testing Front, Right, Left, then Rear. Ties keep the earlier side because the comparison
        /// is strict. Returns None when no side passes.
        /// </summary>
        private DirBits FindBestSideToAttack(BattleUnit bu)
        {
            DirBits best = DirBits.None;
            float bestDistSqr = float.MaxValue;

            for (int i = 0; i < 4; i++)
            {
                DirBits testSide = i == 0 ? DirBits.Front : i == 1 ? DirBits.Right : i == 2 ? DirBits.Left : DirBits.Rear;
                if ((UnassignedSides & AttackPlay.UnassignedSides & testSide) != 0)
                {
                    Vector2 testPos = GetAttackPositionForSide(testSide);

                    bool batUnitNaval = bu.Unit.UnitType.IsNaval;
                    // A spot at or below sea level can only be used by naval units, and a spot
                    // above it only by land units.
                    bool ptNaval = HeightMapManager.GetTrueHeightAtPoint(testPos.x, testPos.y) <= HeightMapManager.SeaLevel;
                    if (ptNaval != batUnitNaval)
                        continue;

                    if (CanGetTo(bu, testPos, testSide))
                    {
                        float distSqr = (bu.Unit.WorldPos2 - testPos).sqrMagnitude;
                        // new best if closest yet and path is unobstructed.
                        if (distSqr < bestDistSqr)
                        {
                            bestDistSqr = distSqr;
                            best = testSide;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// A side counts as reachable when the unit lies entirely to that side of the target or to
        /// one of its two neighbouring sides. The opposite side never qualifies, so a unit in front
        /// cannot be given the rear.
        /// </summary>
        private bool CanGetTo(BattleUnit bu, Vector2 testPos, DirBits testSide)
        {
            bool canGetTo = false;
            switch (testSide)
            {
                case DirBits.Front:
                    if (bu.EntirelyTosSideOf(TargetUnit, DirBits.Front) ||
                        bu.EntirelyTosSideOf(TargetUnit, DirBits.Right) || bu.EntirelyTosSideOf(TargetUnit, DirBits.Left))
                        canGetTo = true;
                    break;

                case DirBits.Left:
                    if (bu.EntirelyTosSideOf(TargetUnit, DirBits.Front) ||
                        bu.EntirelyTosSideOf(TargetUnit, DirBits.Rear) || bu.EntirelyTosSideOf(TargetUnit, DirBits.Left))
                        canGetTo = true;
                    break;

                case DirBits.Right:
                    if (bu.EntirelyTosSideOf(TargetUnit, DirBits.Front) ||
                        bu.EntirelyTosSideOf(TargetUnit, DirBits.Right) || bu.EntirelyTosSideOf(TargetUnit, DirBits.Rear))
                        canGetTo = true;
                    break;

                case DirBits.Rear:
                    if (bu.EntirelyTosSideOf(TargetUnit, DirBits.Rear) ||
                        bu.EntirelyTosSideOf(TargetUnit, DirBits.Right) || bu.EntirelyTosSideOf(TargetUnit, DirBits.Left))
                        canGetTo = true;
                    break;
            }
            if (!canGetTo)
                return false;

            return true;
        }

        /// <summary>
        /// Spots are 10 m out from the target's centre in front and to either side, and 15 m
        /// behind. An unknown side yields the target's own position.
        /// </summary>
        private Vector2 GetAttackPositionForSide(DirBits dir)
        {
            Vector2 targetPos = TargetUnit.Unit.WorldPos2;
            float facing = TargetUnit.Unit.Facing;
            switch (dir)
            {
                case DirBits.Front:
                    Vector2 front = GameUtils.FacingToVec2(facing) * 10f;
                    return targetPos+front;
                case DirBits.Right:
                    Vector2 right = GameUtils.FacingToVec2(GameUtils.AdjustFacing(facing, 90f)) * 10f;
                    return targetPos + right;
                case DirBits.Left:
                    Vector2 left = GameUtils.FacingToVec2(GameUtils.AdjustFacing(facing, -90f)) * 10f;
                    return targetPos + left;
                case DirBits.Rear:
                    Vector2 rear = GameUtils.FacingToVec2(facing) * -15f;
                    return targetPos + rear;
                default:
                    return targetPos;
            }
        }

        /// <summary>
        /// Each facing is the reverse of the direction its spot lies in from the target, so the
        /// attacker looks at the target. The front spot faces back along the target's facing, the
        /// rear spot faces the same way, and each side spot uses the 90-degree turn opposite to the
        /// one in GetAttackPositionForSide.
        /// </summary>
        private float GetAttackFacingForSide(DirBits side)
        {
            float targetFacing = TargetUnit.Unit.Facing;
            switch (side)
            {
                case DirBits.Front:
                    return GameUtils.ReverseFacing(targetFacing);
                case DirBits.Rear:
                    return targetFacing;
                case DirBits.Left:
                    return GameUtils.AdjustFacing(targetFacing, 90f);
                case DirBits.Right:
                    return GameUtils.AdjustFacing(targetFacing, -90f);
                default:
                    return targetFacing;
            }
        }

        // If the unit is a long way from the target facing, we create a waypoint for it to stop at on it's way in. 
        // This is usually because the unit needs to be a long way from the enemy to get into position.
        private GameUnit.Position GetWaypointForUnit(BattleUnit bu, DirBits side, Vector2 targetPos, float targetFacing)
        {
            Vector2 direction = bu.Unit.WorldPos2 - targetPos;
            // Moves the unit's offset from the spot into the spot's own frame. The rotation by
            // -targetFacing below undoes this for the waypoint.
            direction = GameUtils.RotateAboutOrigin2DDegrees(direction, targetFacing);
            
            // No waypoint is needed when y is below -5, or when the unit is within 10 in y and 5
            // in x of the spot; the unit can then go straight there.
            if (direction.y < -PositionEpsilon)
                return null;
            
            if (direction.y < 10f && Mathf.Abs(direction.x) < PositionEpsilon)
                    return null;

            // The waypoint sits 15 m across, on the unit's side of the spot, at y = -10. That is a
            // region where a later call returns null, so the unit then goes on to the spot. Its
            // facing turns 90 degrees one way or the other depending on the side.
            Vector2 offset = new Vector2(0f, -10f);
            float facing = 90f;
            if (direction.x < 0)
            {
                offset.x = -15f;
            }
            else
            {
                offset.x = 15f;
                facing = -90f;
            }


            offset = GameUtils.RotateAboutOrigin2DDegrees(offset, -targetFacing);
            offset += targetPos;
            float adjustedFacing = GameUtils.AdjustFacing(targetFacing, facing);

            return new GameUnit.Position(offset, adjustedFacing);
        }

        /// <summary>
        /// True when the unit is moving and its final destination lies within 10 m (100 is 10
        /// squared) and 10 degrees of the requested spot and facing. An idle unit, or one with no
        /// destination, always gets new orders.
        /// </summary>
        private bool CheckAlreadyMovingToTarget(BattleUnit bu, Vector2 targetPos, float targetFacing)
        {
            if (bu.Unit.CurrentAction == UnitControl.UnitAction.Idle)
                return false;

            // don't give new orders unless the current ones are different enough.
            GameUnit.Position curDest = bu.Unit.GetFinalDestination();

            if (curDest == null)
                return false;

            float distSqr = (curDest.Pos2 - targetPos).sqrMagnitude;
            if (distSqr > 100f)
                return false;

            float angle = Mathf.Abs(Mathf.DeltaAngle(curDest.Facing, targetFacing));
            if (angle > 10f)
                return false;
            
            return true;
        }
        
        /// <summary>
        /// Drops sides whose spot lies outside the battle area or on a square set in
        /// Settlement.Map. Only bits set in both this play and AttackPlay are tested, and
        /// AttackPlay's own bits are not changed.
        /// </summary>
        private void RemoveUnavableSides(BattlePlayerController bc)
        {
            for (int i = 0; i < 4; i++)
            {
                DirBits testSide = i == 0 ? DirBits.Front : i == 1 ? DirBits.Right : i == 2 ? DirBits.Left : DirBits.Rear;
                if ((UnassignedSides & AttackPlay.UnassignedSides & testSide) != 0)
                {
                    bool testResult = true;
                    Vector2 testPos = GetAttackPositionForSide(testSide);
                    SPos testSpot = SMap.WorldToSquare(testPos.x, testPos.y);
                    if (!bc.Battle.Includes(testSpot))
                        testResult = false;
                    else if (Settlement.Map[testSpot])
                        testResult = false;

                    if (!testResult)
                        UnassignedSides &= ~(testSide);
                }
            }
        }
    }
}
