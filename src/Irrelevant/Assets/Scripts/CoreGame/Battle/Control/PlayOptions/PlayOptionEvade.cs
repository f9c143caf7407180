/*
 * Builds and carries out evasion for a single unit that can evade and is approached by an enemy.
 * CreateEvadeOptionForUnit runs a chain of checks: whether the unit may evade, which approaching
 * enemy is nearest, and whether a friendly unit stands towards that enemy. It then picks either a
 * spot behind a supporting friend or a spot straight back from the enemy, and returns null
 * whenever a step fails. The resulting option accepts only its own unit, scores it at 10000 and
 * always may proceed. OrderUnits issues the evade order directly to that unit.
 */
using System;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public class PlayOptionEvade : PlayOption
    {
        public BattleUnit EvadingUnit;
        public GameUnit.Position evadePosition;


        public PlayOptionEvade(BattleUnit bu, GameUnit.Position ep)
            : base(PlayType.Evade)
        {
            EvadingUnit = bu;
            evadePosition = ep;
        }


        internal override void OrderUnits()
        {
            // Acts on EvadingUnit directly rather than on AssignedUnits.
            EvadingUnit.Evade(evadePosition);
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);
            bu.AssignedTo = this;
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            // Only the unit the option was built for can be assigned.
            return EvadingUnit == bu;
        }

        internal override float GetValueToAssign(BattleUnit u)
        {
            // A fixed 10000 exceeds the scores the other options here produce, including the
            // breach bonuses of about 1000.
            return 10000.0f;
        }

        internal override bool MayProceed()
        {
            return true;
        }

        internal override float FailAmount()
        {
            // Zero, since the option never depends on gathering more units.
            return 0.0f;
        }

        /// <summary>
        /// Can evade if:
        /// 1. unit type permits
        /// 2. not in combat (and not a friend involved)
        /// 3. not defending, withdrawing, or ambushing
        /// 4. is being approached by an enemy
        /// </summary>
        public static PlayOptionEvade CreateEvadeOptionForUnit(BattleUnit bu)
        {
            if (!CanEvade(bu))
            {
                return null;
            }

            BattleUnit enemyUnitToEvade = EnemyToEvadeFrom(bu);
            if (enemyUnitToEvade == null)
            {
                return null;
            }

            if (IsInterveningUnit(bu, enemyUnitToEvade))
            {
                return null;
            }

            // Reserves, and non-mounted units facing chariots or cavalry, must evade behind a
            // friend and get no option if none is found.
            if (NeedSupportUnitToEvade(bu, enemyUnitToEvade))
            {
                BattleUnit supportUnit = GetSupportingUnit(bu, enemyUnitToEvade);
                if (supportUnit == null)
                {
                    return null;
                }

                GameUnit.Position evadeBehindFriend = GetEvadePositionBehindFriend(bu, supportUnit);
                if (evadeBehindFriend == null)
                {
                    return null;
                }

                return new PlayOptionEvade(bu, evadeBehindFriend);
            }
            else
            {
                // no evade position - has no clear avenue of retreat, i.e. hemmed against edge of battlefield
                // or surrounded or cornered
                GameUnit.Position evadePos = GetEvadePosition(bu, enemyUnitToEvade);
                if (evadePos == null)
                {
                    return null;
                }

                return new PlayOptionEvade(bu, evadePos);
            }
        }


        /// <summary>
        /// Also used to filter friends in the geometry checks below: friends that could evade
        /// themselves are neither blockers nor supports. Charge is excluded here along with the
        /// listed plans.
        /// </summary>
        public static bool CanEvade(BattleUnit bu)
        {
            GameUnit mu = bu.Unit;
            if (!mu.UnitType.CanEvade)
            {
                return false;
            }

            if (mu.InsideSettlement || mu.Hidden)
            {
                return false;
            }

            // must not be in this mode already
            // cannot evade if defending a breach position (must sally) or if ambushing (Foolish charge in!)
            if ((bu.CurrentPlan == UnitBattlePlan.Charge) || (bu.CurrentPlan == UnitBattlePlan.Defend) ||
                bu.CurrentPlan == UnitBattlePlan.Ambush || bu.CurrentPlan == UnitBattlePlan.Withdraw)
            {
                return false;
            }

            if (mu.AnyInCombat)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns the nearest enemy that is not broken, hidden, inside the settlement, in combat
        /// or naval, and that lies within the trigger distance. It must also be moving with a
        /// destination at least half that distance away and heading within 45 degrees of straight
        /// at this unit. Otherwise it returns null.
        /// </summary>
        public static BattleUnit EnemyToEvadeFrom(BattleUnit bu)
        {
            GameUnit mu = bu.Unit;
            BattleUnit nearestUnit = null;
            float nearestDistSq = float.MaxValue;
            foreach (BattleUnit otherBu in bu.Controller.EnemyUnits)
            {
                GameUnit enemyOtherMu = otherBu.Unit;
                if (enemyOtherMu.Morale == MoraleRules.MoraleState.Broken)
                {
                    continue;
                }
                if (enemyOtherMu.Hidden)
                {
                    continue;
                }

                if (enemyOtherMu.InsideSettlement)
                {
                    continue;
                }

                // can't outrun cavalry-chariot in close combat
                if (enemyOtherMu.AnyInCombat)
                {
                    continue;
                }

                if (enemyOtherMu.UnitType.IsNaval)
                {
                    continue;
                }

                // Points from the enemy to this unit, so a positive dot product below means the
                // enemy is moving towards us.
                Vector2 toEnemy = mu.WorldPos2 - enemyOtherMu.WorldPos2;
                float distSq = toEnemy.sqrMagnitude;
                if (distSq > CombatRules.DistanceToTriggerEvade * CombatRules.DistanceToTriggerEvade)
                {
                    continue;
                }

                // An enemy with no destination is not moving and cannot trigger an evade.
                if (enemyOtherMu.Destination == null)
                {
                    continue;
                }
                Vector2 enemyMoveDir = enemyOtherMu.Destination.Pos2 - otherBu.Unit.WorldPos2;

                // skip enemies who will catch us up anyway
                int closeRange = CombatRules.DistanceToTriggerEvade / 2;
                if (enemyMoveDir.sqrMagnitude < closeRange * closeRange)
                {
                    continue;
                }

                // un-normalized dot product
                float dot = Vector2.Dot(enemyMoveDir, toEnemy);
                // After the division the dot product is the cosine of the angle between the
                // enemy's heading and the line to us; a value below cos 45 (about 0.707) means the
                // enemy is heading more than 45 degrees away.
                dot /= (enemyMoveDir.magnitude * toEnemy.magnitude); // because we didn't normalize
                if (dot < Mathf.Cos(45.0f * Mathf.Deg2Rad))
                {
                    continue;
                }

                if (nearestUnit == null || distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearestUnit = otherBu;
                }
            }

            return nearestUnit;
        }



        /// <summary>
        /// Places the evade point MinEvadeDistance straight away from the enemy, pushed further by
        /// the enemy's chase speed. The point is refused if it is off the map or on terrain this
        /// unit cannot enter, and the battle area is widened to include it when the controller
        /// allows.
        /// </summary>
        public static GameUnit.Position GetEvadePosition(BattleUnit bu, BattleUnit ebu)
        {
            // assume only 1 enemy to evade from
            GameUnit mu = bu.Unit;
            GameUnit enemyMu = ebu.Unit;

            Vector2 backAway = mu.WorldPos2 - enemyMu.WorldPos2;
            backAway.Normalize();

            Vector2 endPos = mu.WorldPos2 + backAway * (float)CombatRules.MinEvadeDistance;

            // projection of enemy unit's velocity onto our retreat vector is added to our OWN speed
            // we retreat as fast as the enemy is chasing us
            if (enemyMu.Destination != null)
            {
                Vector2 enemyMoveDir = enemyMu.Destination.Pos2 - enemyMu.WorldPos2;
                enemyMoveDir.Normalize();

                float projection = Vector2.Dot(backAway, enemyMoveDir);
                float enemySpeed = enemyMu.FirstLiveElement().Velocity.magnitude;
                // Extra distance is enemy speed times how directly it heads along our retreat,
                // times 10. Example: speed 2 heading straight along it adds 20; an enemy moving
                // across the retreat line adds nothing.
                endPos += (backAway * enemySpeed * projection * 10.0f);
            }

            SPos squarePos = SMap.WorldToSquare(endPos.x, endPos.y);

            if (!SMap.Current.OnMap(squarePos))
            {
                MyDebug.Error("Battle", "Evade position off map " + endPos);
                return null;
            }

            int moveClassIndex = SMap.Current.GetTerrain(squarePos).MoveClassIndex;
            var moveClass = mu.UnitType.MoveClass;
            // A cost of -1 or Int32.MaxValue, or a crossing-only terrain class, rules the square
            // out for this move class.
            bool terrainOut =
                (moveClass.TerrainCosts[moveClassIndex] == -1 ||
                moveClass.TerrainCosts[moveClassIndex] == Int32.MaxValue ||
                moveClass.CrossingOnly[moveClassIndex]);

            if (terrainOut)
            {
                return null;
            }

            if (!bu.Controller.Battle.Includes(squarePos))
            {
                if (bu.Controller.CanAddHexToBattle(squarePos) == true)
                {
                    // This widens the battle as a side effect of creating the option, whether or
                    // not it is later used.
                    bu.Controller.Battle.IncludeHex(squarePos);
                }
                else
                {
                    return null;
                }
            }

            // Keeps the unit's current facing, so it backs away without turning.
            var newPos = new GameUnit.Position(endPos, mu.Facing);
            return newPos;
        }

        public override string ToString()
        {
            return Type.ToString() + "to " + evadePosition.ToString();
        }

        #region overlapping units logic


        /// <summary>
        /// Searches the unit's own battle group for a friend that is not in combat and cannot
        /// evade, whose formation box overlaps a strip of our width and 20 deep. The positions are
        /// rotated so the enemy direction lies along an axis. Among overlapping friends, the one
        /// with the smallest sideways offset wins, or null is returned if none overlap.
        /// </summary>
        private static BattleUnit GetSupportingUnit(BattleUnit bu, BattleUnit enemyUnit)
        {
            GameUnit mu = bu.Unit;
            Vector2 toNearestEnemy = (mu.WorldPos2 - enemyUnit.Unit.WorldPos2);
            toNearestEnemy.Normalize();

            // we are at the centre of the oriented bbox
            float enemyFacing = GameUtils.Vec2ToFacing(toNearestEnemy);

            float width = mu.FormationWidth;
            float depth = mu.FormationDepth + 20.0f;

            Vector2 myDir = GameUtils.FacingToVec2(mu.Facing);
            Vector2 middleFwd = mu.WorldPos2 - mu.FormationDepth * 0.5f * myDir;
            Rect backBBox = new Rect(-mu.FormationWidth * 0.5f, 0.0f, mu.FormationWidth, 20.0f);

            BattleUnit nearestBlockage = null;
            float nearestBlockageDistSq = float.MaxValue;
            foreach (BattleUnit buOther in bu.BattleGroup.Units)
            {
                if (buOther == bu)
                {
                    continue;
                }

                // only friends not in combat
                if (buOther.Unit.AnyInCombat)
                {
                    continue;
                }

                if (CanEvade(buOther))
                {
                    continue;
                }

                // angle of friend to enemy
                float facingDiff = Mathf.DeltaAngle(enemyFacing, buOther.Unit.Facing);
                // relative x and y of unit positions
                Vector2 enemyFacingNorm = GameUtils.FacingToVec2(facingDiff);
                Vector2 enemyFacingNormAcross = new Vector2(enemyFacingNorm.y, -enemyFacingNorm.x);

                Vector2 posDiffTranslated = buOther.Unit.WorldPos2 - middleFwd;
                // rotate enemy direction onto axis
                posDiffTranslated = GameUtils.RotateAboutOrigin2DDegrees(posDiffTranslated, enemyFacing);

                Vector2 buorigin2d = posDiffTranslated - buOther.Unit.FormationDepth * enemyFacingNorm;
                buorigin2d -= buOther.Unit.FormationWidth * enemyFacingNormAcross * 0.5f;
                Oriented2DBBox bbox = new Oriented2DBBox(
                                        buorigin2d,
                                        enemyFacingNormAcross * buOther.Unit.FormationWidth,
                                        enemyFacingNorm * buOther.Unit.FormationDepth
                                        );

                if (!bbox.Intersects(backBBox))
                {
                    continue;
                }
                // Despite the name, this is the absolute sideways offset, not a squared distance.
                float distSq = Mathf.Abs(posDiffTranslated.x);
                // find nearest and return
                if (nearestBlockage == null || distSq < nearestBlockageDistSq)
                {
                    nearestBlockage = buOther;
                    nearestBlockageDistSq = distSq;
                }
            }
            return nearestBlockage;
        }


        /// <summary>
        /// Targets a point 10 plus the friend's formation depth behind it, facing the same way as
        /// the friend. Unlike GetEvadePosition, a point outside the battle is refused rather than
        /// added.
        /// </summary>
        private static GameUnit.Position GetEvadePositionBehindFriend(BattleUnit bu, BattleUnit supportUnit)
        {
            Vector2 supportUnitBackwardDir = GameUtils.FacingToVec2(GameUtils.ReverseFacing(supportUnit.Unit.Facing));
            float extraDepth = 10.0f + supportUnit.Unit.FormationDepth;
            Vector2 position = supportUnit.Unit.WorldPos2 + extraDepth * supportUnitBackwardDir;

            SPos squarePos = SMap.WorldToSquare(position.x, position.y);

            if (!SMap.Current.OnMap(squarePos))
            {
                MyDebug.Error("Battle", "Evade position off map " + position);
                return null;
            }

            int moveClassIndex = SMap.Current.GetTerrain(squarePos).MoveClassIndex;
            var moveClass = bu.Unit.UnitType.MoveClass;
            bool terrainOut =
                (moveClass.TerrainCosts[moveClassIndex] == -1 ||
                moveClass.TerrainCosts[moveClassIndex] == Int32.MaxValue ||
                moveClass.CrossingOnly[moveClassIndex]);

            if (terrainOut)
            {
                return null;
            }

            // only stay in battle
            if (!bu.Controller.Battle.Includes(squarePos))
            {
                return null;
            }

            return new GameUnit.Position(position, supportUnit.Unit.Facing);
        }


        /// <summary>
        /// Reserves always need support, and so do non-mounted units evading chariots or cavalry;
        /// every other case evades straight back.
        /// </summary>
        private static bool NeedSupportUnitToEvade(BattleUnit bu, BattleUnit enemy)
        {
            if (bu.CurrentPlan == UnitBattlePlan.Reserve)
            {
                return true;
            }

            if (bu.Unit.UnitType.Category != UnitType.UnitCategory.Chariot &&
                bu.Unit.UnitType.Category != UnitType.UnitCategory.Cavalry)
            {
                if (enemy.Unit.UnitType.Category == UnitType.UnitCategory.Chariot ||
                enemy.Unit.UnitType.Category == UnitType.UnitCategory.Cavalry)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Check if another unit is in the way towards our destination, hence blocking our retreat.
        /// </summary>
        private static bool IsInterveningUnit(BattleUnit bu, BattleUnit enemyUnit)
        {
            GameUnit mu = bu.Unit;

            Vector2 posDiff = (enemyUnit.Unit.WorldPos2 - mu.WorldPos2);
            float enemyDist = posDiff.magnitude;
            posDiff.Normalize();

            // we are at the centre of the oriented bbox
            float enemyFacing = GameUtils.Vec2ToFacing(posDiff);

            float width = mu.FormationWidth;

            Vector2 myDir = GameUtils.FacingToVec2(mu.Facing);
            Vector2 middleFwd = mu.WorldPos2 + posDiff * 5.0f;
            Rect backBBox = new Rect(-mu.FormationWidth * 0.5f, 0.0f, mu.FormationWidth, enemyDist);

            foreach (BattleUnit buOther in bu.BattleGroup.Units)
            {
                if (buOther == bu)
                {
                    continue;
                }

                if (CanEvade(buOther))
                {
                    continue;
                }

                // angle of friend to enemy
                float facingDiff = Mathf.DeltaAngle(enemyFacing, buOther.Unit.Facing);
                Vector2 enemyFacingNorm = GameUtils.FacingToVec2(facingDiff);
                Vector2 enemyFacingNormAcross = new Vector2(enemyFacingNorm.y, -enemyFacingNorm.x);

                Vector2 posDiffTranslated = buOther.Unit.WorldPos2 - middleFwd;
                posDiffTranslated = GameUtils.RotateAboutOrigin2DDegrees(posDiffTranslated, enemyFacing);

                Vector2 buorigin2d = posDiffTranslated - buOther.Unit.FormationDepth * enemyFacingNorm;
                buorigin2d -= buOther.Unit.FormationWidth * enemyFacingNormAcross * 0.5f;
                Oriented2DBBox bbox = new Oriented2DBBox(
                                        buorigin2d,
                                        enemyFacingNormAcross * buOther.Unit.FormationWidth,
                                        enemyFacingNorm * buOther.Unit.FormationDepth
                                    );

                if (!bbox.Intersects(backBBox))
                {
                    continue;
                }

                float ourDistToBouDist = (buOther.Unit.WorldPos2 - mu.WorldPos2).magnitude;
                if (ourDistToBouDist > enemyDist)
                {
                    continue;
                }

                // ignore units on either side - it's easier to evade than this
                float distDiffX = Mathf.Abs(posDiffTranslated.x);
                // Friends that only clip the strip sideways are ignored; only one centred within
                // half its width of the line counts.
                if (distDiffX < buOther.Unit.FormationWidth * 0.5f)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
