/*
 * Scores and coordinates attacks on one enemy unit by up to four friendly units, sharing the
 * target's sides (front, left, right, rear) among the attackers. AssignUnit works out which sides
 * each new attacker can reach, claims a side once only one remains, and in DirectionTaken narrows
 * the other attackers' options in turn. CanAssignUnit filters candidates by unit type, settlement,
 * ambush state, battle plan and the ClosestFriends table, and GetValueToAssign scores them by
 * distance, facing, terrain and troop type. OrderUnits only sets the target on each unit; the side
 * bookkeeping affects later scoring.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Rules;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public class PlayOptionAttackUnit : PlayOption
    {
        public BattleUnit TargetUnit;

        /// <summary>
        /// The sides attackers may use at all; SetAvailableSides narrows it from DirBits.All.
        /// </summary>
        public DirBits AvailableSides;
        public DirBits UnassignedSides;          // sides not taken by other attackers
        /// <summary>
        /// Indexed by the integer side returned by GetSideRelativeToUnit; a non-null entry other
        /// than the candidate blocks that side.
        /// </summary>
        BattleUnit[] ClosestFriends;

        /// <summary>
        /// Kept parallel to AssignedUnits, since AssignUnit appends to both: entry i holds the
        /// sides still open to AssignedUnits[i].
        /// </summary>
        List<DirBits> assignedUnitDirs = new List<DirBits>();
 

        public PlayOptionAttackUnit(BattleUnit target, BattleUnit[] closestFriends)
            : base(PlayType.AttackUnit)
        {
            TargetUnit = target;
            ClosestFriends = closestFriends;
            AvailableSides = DirBits.All;
            UnassignedSides = AvailableSides;
        }


        /// <summary>
        /// Direction claims are not passed on here; each unit only gets the target.
        /// </summary>
        internal override void OrderUnits()
        {
            foreach (var bu in AssignedUnits)
            {
                bu.SetTargetUnit(TargetUnit);
            }
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);
            bu.AssignedTo = this;

            // The new unit's candidate sides are those it can physically reach, intersected with
            // the allowed and still unclaimed sides.
            DirBits dir = BattleUtils.CalcPossibleAttackDirs(bu, TargetUnit);
            dir &= AvailableSides;

            dir &= UnassignedSides;
            // Exactly one side left: it is claimed at once and propagated to the other attackers.
            // This unit's own entry is appended only after the propagation, so its side is not
            // stripped from itself.
            if (BattleUtils.CountDirections(dir) == 1)
            {
                UnassignedSides &= ~dir;    // take it
                DirectionTaken(dir);
            }
            else
            {
                // With several or no sides, an earlier attacker holding the identical side set
                // counts as a clash. That attacker is given Right if the set contains Right,
                // otherwise Left, and the new unit keeps the rest. Example: both hold Left|Right,
                // so the earlier unit takes Right, the new unit Left, and both sides leave
                // UnassignedSides. The clash path does not call DirectionTaken.
                for (int u = 0; u < assignedUnitDirs.Count; u++)
                {
                    if (assignedUnitDirs[u] == dir)
                    {
                        // 2 units on same side - clash!
                        DirBits newDir;
                        if ((dir & DirBits.Right) != 0)
                        {
                            newDir = DirBits.Right;
                        }
                        else
                        {
                            newDir = DirBits.Left;
                        }

                        assignedUnitDirs[u] = newDir;
                        UnassignedSides &= ~dir;    // we lock this side due to clash
                        dir &= ~newDir;
                        break;
                    }
                }
            }
            assignedUnitDirs.Add(dir);
        }


        /// <summary>
        /// Recursive propagation: every attacker that still has several sides including takenDir
        /// loses it, and one left with a single side claims it in turn. Example: A holds Left|Rear
        /// and Rear is taken, so A is left with Left, Left is claimed and removed from the others.
        /// Sets only ever shrink, which ends the recursion.
        /// </summary>
        private void DirectionTaken(DirBits takenDir)
        {
            // loop around all units - if they can attack this direction, update
            for (int i = 0; i < assignedUnitDirs.Count; i++)
            {
                DirBits dir = assignedUnitDirs[i];
                if ((dir & takenDir) != 0 && BattleUtils.CountDirections(dir) > 1)
                {
                    // remove option
                    dir &= ~takenDir;
                    assignedUnitDirs[i] = dir;

                    if (BattleUtils.CountDirections(dir) == 1)
                    {
                        UnassignedSides &= ~dir;
                        DirectionTaken(dir);
                    }
                }
            }
        }


        internal override float GetValueToAssign(BattleUnit u)
        {
            if (Cancelled)
            {
                return 0.0f;
            }
            // Caps the attack at four units, one per side.
            if (AssignedUnits.Count >= 4)
            {
                return 0.0f;
            }

            Vector2 toTarget = TargetUnit.Unit.WorldPos2 - u.Unit.WorldPos2;
            float dist = toTarget.magnitude;
            DirBits atkDir = BattleUtils.CalcPossibleAttackDirs(u, TargetUnit);

            // Within 80 the candidate must still have an unclaimed reachable side; farther away,
            // side claims are ignored.
            if (dist < 80.0f)
            {
                atkDir &= UnassignedSides;
                if ((int)atkDir == 0)
                {
                    return 0.0f;
                }
            }

            const float kPerUnitPriority = 100.0f;
            const float kMaxDistance = 20.0f;

            float p = kPerUnitPriority;

            // A broken target is worth a quarter as much.
            if (TargetUnit.Unit.Morale == MoraleRules.MoraleState.Broken)
            {
                p /= 4.0f;
            }

            float f = GameUtils.Vec2ToFacing(toTarget);

            // attack front = 0
            // sides = +- 60
            // rear = +- 180
            float angDeg = Mathf.Abs(Mathf.DeltaAngle(u.Unit.Facing, f));
            MyDebug.Assert(angDeg >= 0 && angDeg <= 180, "Battle", "Unexpected angle difference " + angDeg);
            // divide by 2 because of symmetry with other side of vector
            angDeg = Mathf.Abs(angDeg / 2.0f);

            const float kDistToGoAroundSides = 60.0f;
            // Adds up to 60 to the effective distance. Example: a target directly behind gives
            // 180, halved to 90, and adds 60. A target 60 degrees off gives sin 30, so it adds 30.
            float distToGoAroundSides = kDistToGoAroundSides * Mathf.Sin(angDeg * Mathf.Deg2Rad);

            dist += distToGoAroundSides;

            // give distance more priority - units in front are more likely to hit
            p = ModifyPriorityForDistance(p, dist, 0.8f, kMaxDistance);

            // priority gets smaller if we already have assigned someone to attack
            if (AssignedUnits.Count > 1)
            {
                p /= AssignedUnits.Count;
            }

            // bonus if already targeting
            if (u.TargetUnit == this.TargetUnit)
            {
                p *= 1.5f;
            }

            // Stacks with the bonus above: a unit already targeting the target that is also
            // targeted by it gets 1.5 * 1.5 = 2.25.
            if (this.TargetUnit.TargetUnit == u)
            {
                p *= 1.5f;
            }

            if (u.Unit.UnitType.HasMissiles && u.CurrentPlan != UnitBattlePlan.Charge)
            {
                p *= 0.5f;
            }

            // no concealed attacking from front
            if (u.HidingInAmbush && (atkDir & (DirBits.Left | DirBits.Rear | DirBits.Right)) == DirBits.None)
            {
                return 0.0f;
            }

            if ((atkDir & DirBits.Front) != 0)
            {
                // Front attacks are scaled by the attacker's first element against the terrain at
                // the target's position and against the target's first element.
                var elem = u.Unit.UnitType.Elements[0];
                TerrainType tt = SMap.Current.GetTerrainForWorldPos(TargetUnit.Unit.WorldPos.x, TargetUnit.Unit.WorldPos.z);

                float terrainModifier = elem.WeaponClass.TerrainCombatClass.AttackModifers[tt.MoveClassIndex];
                p *= terrainModifier;

                float ttModifier = CombatRules.GetTroopTypeModifier(elem, TargetUnit.Unit.UnitType.Elements[0]);
                p *= ttModifier;
            }

            return p;
        }

        /// <summary>
        /// Cheap type and state filters run first; the geometry, battle-plan and side checks
        /// follow.
        /// </summary>
        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled)
            {
                return false;
            }
            if (!bu.Unit.OnSoldierGrid)
            {
                return false;
            }

            var ut = bu.Unit.UnitType;

            if (ut.IsStaticInBattle || ut.NonCombat)
            {
                return false;
            }

            if (TargetUnit.Unit.UnitType.IsNaval || ut.IsNaval)
            {
                return false;
            }

            // making sure no-one tries to switch among inside and outside
            if (bu.Unit.InsideSettlement != TargetUnit.Unit.InsideSettlement)
            {
                return false;
            }

            // withdraw = no attack
            // attack/charge = everyone
            // defending = only attack those close to target
            // reserving = only units that haven't just been assigned, otherwise like defend

            if (!AllowedByBattlePlan(bu))
            {
                return false;
            }

            float dist = (TargetUnit.Unit.WorldPos2 - bu.Unit.WorldPos2).magnitude;

            // Hidden units must be released. They need a flank or rear side, and beyond 20 they
            // must be behind the target's facing (dot product not positive).
            if (bu.HidingInAmbush)
            {
                if (!bu.ReleasedToAttack)
                {
                    return false;
                }

                // If we want to hide in ambush to hit front, only post someone in ambush
                // if the target unit is not facing it (ie. moving away or stationary facing other directions).
                // If the unit is in close combat, assume ambush has already been sprung
                DirBits dirBits = BattleUtils.CalcPossibleAttackDirs(bu, TargetUnit);
                if ((dirBits & (DirBits.Left | DirBits.Rear | DirBits.Right)) == DirBits.None)
                {
                    return false;
                }

                if (dist > 20.0f)
                {
                    Vector2 posDiff = (bu.Unit.WorldPos2 - TargetUnit.Unit.WorldPos2);
                    float posDiffDot = Vector2.Dot(TargetUnit.Unit.FacingVector, posDiff);
                    if (posDiffDot > 0.0f)
                    {
                        return false;
                    }
                }
            }

            // The side this unit would approach from picks the slot in ClosestFriends.
            int bestNewSide = (int)BattleUtils.GetSideRelativeToUnit(bu, TargetUnit);

            BattleUnit otherUnit = ClosestFriends[bestNewSide];

            // same direction is currently taken
            if (otherUnit != null && otherUnit != bu)
            {
                return false;
            }

            // don't change from just created outflank/moveToAttack that targetted this unit
            // unless we're now facing it
            if (bu.LastAssignedTo is PlayOptionMoveToAttack)
            {
                PlayOptionMoveToAttack mtaOption = bu.LastAssignedTo as PlayOptionMoveToAttack;
                if (mtaOption.TargetUnit == TargetUnit)
                {
                    Vector2 toTarget = TargetUnit.Unit.WorldPos2 - bu.Unit.WorldPos2;

                    float toTargetAngle = GameUtils.Vec2ToFacing(toTarget);
                    float angleDiff = Mathf.Abs(Mathf.DeltaAngle(toTargetAngle, bu.Unit.Facing));

                    if (angleDiff > 80.0F)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        internal override bool MayProceed()
        {
            if (AssignedUnits.Count < 1)
            {
                return false;
            }

            return true;
        }

        internal override float FailAmount()
        {
            // Falls as units join: 0 assigned gives 100, 1 gives 50, 2 gives 0, and 3 or 4 give
            // negative values.
            return 100 - AssignedUnits.Count * 50;
        }

        /// <summary>
        /// Resets the unclaimed sides too, so any claims already made are discarded.
        /// </summary>
        internal void SetAvailableSides(DirBits freeSides)
        {
            AvailableSides = freeSides;
            UnassignedSides = freeSides;
        }


        public override string ToString()
        {
            return "Attack " + TargetUnit.Unit.ToString();
        }


		/// <summary>
		/// Each plan sets the range within which a unit will attack. Withdraw never attacks and
		/// Charge always does. Harass allows a flank or rear attack, more than double the target's
		/// combat value, or a distance over 50 for units without missiles. Defend allows up to 20,
		/// and Attack 30 unless released. Reserve allows up to 50 when combat is near, otherwise
		/// 20, and Outflank 20. Ambush and unlisted plans always may.
		/// </summary>
		bool AllowedByBattlePlan(BattleUnit bu)
		{
            UnitBattlePlan battlePlan = bu.CurrentPlan;

			// no plan = everyone
			if (battlePlan == UnitBattlePlan.Withdraw)
			{
				return false;
			}
			if (battlePlan == UnitBattlePlan.Charge)
			{
				return true;
			}

            Vector2 posDiff = (bu.Unit.WorldPos2 - TargetUnit.Unit.WorldPos2);

			// harrass = any in light, only N, E, or W if heavy only
            if (battlePlan == UnitBattlePlan.Harass)
            {
                DirBits dirBits = BattleUtils.CalcPossibleAttackDirs(bu, TargetUnit);
                if ((dirBits & (DirBits.Left | DirBits.Rear | DirBits.Right)) != DirBits.None)
                {
                    return true;
                }
                if (bu.CombatValue > TargetUnit.CombatValue * 2.0f)
                {
                    return true;
                }
                if (bu.Unit.UnitType.HasMissiles)
                {
                    return false;
                }
                if (posDiff.magnitude > 50.0f)
                {
                    return true;
                }
                return false;
            }

            switch (battlePlan)
            {
                case UnitBattlePlan.Defend:
                    float toTargetDist = posDiff.magnitude;
                    if (toTargetDist > 20.0f)
                    {
                        return false;
                    }

                    if (bu.NeedToLineUp)
                    {
                        // defend only when target is stopped
                        if (!TargetUnit.Unit.AnyInCombat)
                        {
                            return false;
                        }
                    }

                    // cavalry dismount on high ground to defend - don't block it!
                    if (bu.TargetedForMelee)
                    {
                        // A unit targeted for melee that stands more than 1 above the target is
                        // refused, keeping it on the higher ground.
                        float bluHeight = HeightMapManager.GetTrueWadingHeightAtPoint(bu.Unit.WorldPos2);
                        float thatHeight = HeightMapManager.GetTrueWadingHeightAtPoint(TargetUnit.Unit.WorldPos2);
                        float deltaHeight = bluHeight - thatHeight;

                        const float kTooLow = 1.0f;
                        if (deltaHeight > kTooLow)
                        {
                            return false;
                        }
                    }

                    return true;
                
                case UnitBattlePlan.Attack:
                    const float kMaxFurtherAwayToAttack = 30.0f;
                    // A released unit that need not line up attacks at any range; otherwise it
                    // must be within 30.
                    if (bu.ReleasedToAttack && !bu.NeedToLineUp)
                    {
                        return true;
                    }
                    if (posDiff.magnitude < kMaxFurtherAwayToAttack)
                    {
                        return true;
                    }
                    return false;

                case UnitBattlePlan.Reserve:
                    const float kCloseEnoughForReserve = 50.0f;

                    // attack only if target is attacking within range
                    if (TargetUnit.Unit.AnyInCombat)
                    {
                        return posDiff.magnitude < kCloseEnoughForReserve;
                    }

                    // attack only if target is attacking at another unit within range
                    else if (TargetUnit.TargetUnit != null && TargetUnit.TargetUnit.Unit.AnyInCombat
                        // must have a reason to contest non-enemies who have just attacked (forward defence behaviour)
                        && !bu.NeedToLineUp)
                    {
                        return posDiff.magnitude < kCloseEnoughForReserve;
                    }

                    // do not reserve-attack within melee range - defends instead
                    const float kIgnoreDistReserveAttack = 20.0f;
                    return posDiff.magnitude < kIgnoreDistReserveAttack;

                case UnitBattlePlan.Ambush:
                    return true;

                case UnitBattlePlan.Outflank:
                    const float kMaxDistFurtherToAttack = 20.0f;
                    if (posDiff.magnitude < kMaxDistFurtherToAttack)
                    {
                        return true;
                    }
                    return false;

                default:
                    return true;
            }
		}
    }
}
