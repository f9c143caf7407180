/*
 * Sends units around a flank of an enemy battle group. CreateOutflankOptions builds up to two
 * plays, one per side. Each play has a spot 40 m beyond the group's radius, perpendicular to the
 * line between the group centres, with a facing back toward the target. Only units whose plan is
 * Outflank qualify, and a play's value scales with the target group's size and drops with each
 * unit assigned. OrderUnits reissues moves on each call, looping units wide while their spot is
 * farther away than the group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// A play to run one or more units around the side of the enemy battlegroup to engage it from the side or rear.
    /// </summary>
    public class PlayOptionOutflank : PlayOption
    {
        private Vector2 targetPos;
        private float targetFacing;
        private float baseValue;
        private BattleGroup targetBG;
        private bool leftSide;

        /// <summary>
        /// Create a play to move units to a position beside the target battle group.
        /// </summary>
        /// <param name="target"> The position to move to. </param>
        /// <param name="facing"> The facing to take at that position. </param>
        public PlayOptionOutflank(Vector2 target, float facing, BattleGroup targetBG, bool left)
            : base(PlayType.Outflank)
        {
            this.targetPos = target;
            this.targetFacing = facing;
            // Worth 50 per unit in the target group, so a four-unit group gives 200.
            this.baseValue = 50 * targetBG.Units.Count;
            this.targetBG = targetBG;
            this.leftSide = left;
        }

        internal override void OrderUnits()
        {
            foreach (BattleUnit bu in this.AssignedUnits)
            {
                Vector2 bg2Unit = targetBG.Center - bu.Unit.WorldPos2;
                Vector2 dest2Unit = targetPos - bu.Unit.WorldPos2;
                // When the spot is farther than the group centre, the unit aims 50 m along twice
                // the spot direction minus the group direction. For example, a spot toward (1,0)
                // and a group toward (0,1) give (2,-1), which bends the path away from the group.
                if (dest2Unit.sqrMagnitude > bg2Unit.sqrMagnitude)
                {
                    // go out and around, but not right around.
                    // need at least a 90 degrees angle between at the outflank point.
                    bg2Unit.Normalize();
                    dest2Unit.Normalize();
                    Vector2 outFlank = dest2Unit * 2f - bg2Unit;
                    outFlank.Normalize();
                    Vector2 closeToTarget = bu.Unit.WorldPos2 + outFlank * 50f;
                    bu.MoveToIfNotThere(closeToTarget, GameUtils.Vec2ToFacing(outFlank), 10f, 10f);
                }
                else
                {
                    bu.MoveToIfNotThere(this.targetPos, this.targetFacing, 10f, 10f);
                }
            }
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);
            bu.AssignedTo = this;
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (bu.CurrentPlan != UnitBattlePlan.Outflank)
                return false;

            if (!bu.Unit.OnSoldierGrid || bu.Unit.InsideSettlement)
                return false;

            // Units closer than 15 m to the group are left out. So is any unit whose spot is more
            // than twice its distance to the group: at 40 m from the group, a spot 90 m away is
            // rejected.
            float dist = targetBG.Distance(bu);
            if (dist < 15f)
                return false;

            // can't reach
            float maxDistToTarget = 2f * dist;
            float distToTarget = (this.targetPos - bu.Unit.WorldPos2).magnitude;
            if (distToTarget > maxDistToTarget)
                return false;

            return true;
        }

        internal override float GetValueToAssign(BattleUnit u)
        {
            float priority = baseValue;
            // Divided by one more than the number of units already assigned: 200 becomes 100 with
            // one assigned and about 67 with two.
            priority /= (1 + AssignedUnits.Count);
            float dist = (u.Unit.WorldPos2 - this.targetPos).magnitude;
            priority = PlayOption.ModifyPriorityForDistance(priority, dist, 1f, 30f);

            // A unit whose last play was an outflank aimed within 20 m of this spot gets 1.5 times
            // the score, so it tends to keep heading for the same flank.
            if (u.LastAssignedTo != null && u.LastAssignedTo is PlayOptionOutflank)
            {
                Vector2 oldTarget = (u.LastAssignedTo as PlayOptionOutflank).targetPos;
                if ((targetPos - oldTarget).magnitude < 20f)
                    priority *= 1.5f;
            }
            return priority;
        }

        internal override bool MayProceed()
        {
            return true;
        }

        internal override float FailAmount()
        {
            return 1f;
        }

        /// <summary>
        /// A unit has arrived when it is within 5 m of the spot and within 10 degrees of its
        /// facing.
        /// </summary>
        public bool HasArrived(BattleUnit bu)
        {
            Vector2 toTarget = this.targetPos - bu.Unit.WorldPos2;
            if (toTarget.magnitude > 5f)
                return false;

            float angle = Mathf.Abs(Mathf.DeltaAngle(this.targetFacing, bu.Unit.Facing));
            if (angle > 10f)
                return false;

            return true;
        }

        public override string ToString()
        {
            return "Outflank BG " + this.targetBG.UniqueID + (this.leftSide ? " Left" : " Right");
        }

        /// <summary>
        /// Create plays for both sides of a BattleGroup
        /// </summary>
        public static List<PlayOptionOutflank> CreateOutflankOptions(BattleGroup source, BattleGroup target)
        {
            // Returns null rather than an empty list in several cases: no source unit plans to
            // outflank, or the groups' facings are more than 45 degrees from facing each other. It
            // also returns null when every target unit is fleeing or the target has no units, and
            // when neither flank spot is valid.
            bool anyOutflankers = source.Units.Exists(x => x.CurrentPlan == UnitBattlePlan.Outflank);
            if (!anyOutflankers)
                return null;

            float oppFacing = GameUtils.ReverseFacing(target.Facing);
            float angleDiff = Mathf.Sign(Mathf.DeltaAngle(source.Facing,oppFacing));
            // angleDiff holds only the sign of the difference, so this product is the difference's
            // absolute value.
            if (angleDiff * Mathf.DeltaAngle(source.Facing, oppFacing) > 45f)
                return null;

            bool foeFleeing = target.Units.Exists(x => x.Unit.CurrentAction != UnitControl.UnitAction.Flee);
            if (!foeFleeing)
                return null;

            List<PlayOptionOutflank> allFlanks = null;

            // facing towards us
            float facing = GameUtils.Vec2ToFacing(source.Center - target.Center);

            float leftFacing = GameUtils.AdjustFacing(facing, -90f);
            float rightFacing = GameUtils.AdjustFacing(facing, 90f);
            Vector2 dirLeftFacing = GameUtils.FacingToVec2(leftFacing);
            // The left spot gets rightFacing and the right spot gets leftFacing. Each is the
            // reverse of its spot's offset direction, so units there face the target's centre.
            Vector2 leftTargetPos = target.Center + (target.Radius + 40f) * dirLeftFacing;
            if (PlayOption.PositionValid(leftTargetPos))
            {
                PlayOptionOutflank left = new PlayOptionOutflank(leftTargetPos, rightFacing, target, true);
                allFlanks = new List<PlayOptionOutflank>(2);
                allFlanks.Add(left);
            }

            Vector2 dirRightFacing = GameUtils.FacingToVec2(rightFacing);
            Vector2 rightTargetPos = target.Center + (target.Radius + 40f) * dirRightFacing;
            if (PlayOption.PositionValid(rightTargetPos))
            {
                PlayOptionOutflank right = new PlayOptionOutflank(rightTargetPos, leftFacing, target, false);
                if (allFlanks == null)
                    allFlanks = new List<PlayOptionOutflank>(1);
                allFlanks.Add(right);
            }

            return allFlanks;
        }
    }
}
