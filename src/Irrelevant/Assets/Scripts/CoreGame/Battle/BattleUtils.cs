/*
 * Geometry helpers for battle units that work in each unit's local frame, where a relative
 * position is rotated by the unit's facing so that its front points along +y. In that frame a
 * formation covers x from -width/2 to +width/2 and y from 0 down to -depth. Side classification
 * (CalcPossibleAttackDirs, GetSideRelativeToUnit) splits the area around a formation along
 * diagonals from its corners. FindAttackableSides probes four rectangles through
 * AnyIntersectsAreaUnitRelativeArea. The arc and turn helpers compare a target's offset against
 * the attacker's facing.
 */
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UnityUtils;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// All methods are static and pure; none of them changes the units they read.
    /// </summary>
    static class BattleUtils
    {
        /// <summary>Calculates the directions the unit can attack the target unit from based on direction were relative to the front of target unit.</summary>
        /// <returns>Represents a bitmask of the enum values of <c>Direction</c>.</returns>
        public static DirBits CalcPossibleAttackDirs(BattleUnit bu, BattleUnit targetUnit)
        {
            // Worked example with target width 20 and depth 10 and relPos (-15, -5) after
            // rotation: y is neither above 0 nor below -10, and x is below -10. So xRemainder = -5
            // and yRemainder = 5, both Left tests pass, and the result is Left only.
            Vector2 pos = bu.Unit.WorldPos2;
            Vector2 targetPos = targetUnit.Unit.WorldPos2;
            Vector2 relPos = pos - targetPos;
            float targetFacing = targetUnit.Unit.Facing;
            // After this rotation, +y is the target's front, and the formation body lies between y
            // = 0 and y = -FormationDepth.
            relPos = GameUtils.RotateAboutPoint2DDegrees(relPos, Vector2.zero, targetFacing);
            DirBits probableSides = DirBits.None;
            if (relPos.y > 0)
                probableSides |= DirBits.Front;
            if (relPos.y < -targetUnit.Unit.FormationDepth)
                probableSides |= DirBits.Rear;
            // Flank tests only run when the unit is past one side edge. The extra conditions draw
            // diagonals from the front and rear corners, so a unit can be flagged for a flank
            // together with Front or Rear.
            if (relPos.x < -targetUnit.Unit.FormationWidth / 2f)
            {
                float xRemainder = relPos.x + targetUnit.Unit.FormationWidth / 2f;
                float yRemainder = relPos.y + targetUnit.Unit.FormationDepth;
                if (-xRemainder >= relPos.y && xRemainder <= yRemainder)
                    probableSides |= DirBits.Left;
            }
            else if (relPos.x > targetUnit.Unit.FormationWidth / 2f)
            {
                float xRemainder = relPos.x - targetUnit.Unit.FormationWidth / 2f;
                float yRemainder = relPos.y + targetUnit.Unit.FormationDepth;
                if (xRemainder >= relPos.y && xRemainder >= -yRemainder)
                    probableSides |= DirBits.Right;
            }
            // This is reached when the unit lies inside the formation's own footprint. Shifting y
            // by half the depth measures from the formation centre, and the dominant axis then
            // picks exactly one side.
            if (probableSides == DirBits.None)
            {
                relPos.y += targetUnit.Unit.FormationDepth / 2f;
                if (Mathf.Abs(relPos.y) > Mathf.Abs(relPos.x))
                {
                    if (relPos.y < 0)
                        probableSides |= DirBits.Rear;
                    else
                        probableSides |= DirBits.Front;
                }
                else
                {
                    if (relPos.x < 0)
                        probableSides |= DirBits.Left;
                    else
                        probableSides |= DirBits.Right;
                }
            }
            return probableSides;
        }

        /// <summary>
        /// Returns true at the first unit found that both overlaps area and lies on the dir side of
        /// the origin unit. The area is expressed in the origin unit's rotated frame, so callers
        /// build it relative to that unit.
        /// </summary>
        public static bool AnyIntersectsAreaUnitRelativeArea(List<BattleUnit> units, Rect area, GameUnit originUnit, DirBits dir)
        {
            foreach (BattleUnit bu in units)
            {
                GameUnit u = bu.Unit;
                // Check for intersection
                float ua = Mathf.DeltaAngle(originUnit.Facing, u.Facing);
                Vector2 forward = GameUtils.FacingToVec2(ua);
                Vector2 right = new Vector2(forward.y, -forward.x);
                Vector2 pos = u.WorldPos2 - originUnit.WorldPos2;
                pos = GameUtils.RotateAboutOrigin2DDegrees(pos, originUnit.Facing);
                // Moves pos from the unit's front-centre reference point to its rear-left corner.
                // The box then spans width along right and depth along forward from there.
                pos -= u.FormationDepth * forward;
                pos -= u.FormationWidth * right * 0.5f;
                Oriented2DBBox r2 = new Oriented2DBBox(pos, right * u.FormationWidth, forward * u.FormationDepth);
                if (r2.Intersects(area))
                {
                    // Still could be behind us
                    Vector2 dirVec = GameUtils.FacingToVec2(originUnit.Facing);
                    Vector2 dirVec2 = dirVec;
                    // Front keeps the plain facing vector. The other cases rotate it by ±90° or
                    // 180°, so the dot test below keeps only units in that half-plane.
                    switch (dir)
                    {
                        case DirBits.Right:
                            {
                                dirVec2 = new Vector2(dirVec.y, -dirVec.x);
                                break;
                            }
                        case DirBits.Left:
                            {
                                dirVec2 = new Vector2(-dirVec.y, dirVec.x);
                                break;
                            }
                        case DirBits.Rear:
                            {
                                dirVec2 = new Vector2(-dirVec.x, -dirVec.y);
                                break;
                            }
                    }
                    Vector2 from = u.WorldPos2 - originUnit.WorldPos2;
                    float dot = Vector2.Dot(from, dirVec2);
                    if (dot >= 0)
                    {
                        float dist = from.magnitude;
                        // This excludes units whose centres are within half of either formation's
                        // width of the origin. Overlapping or touching formations are therefore
                        // not counted as blockers.
                        if (dist > originUnit.FormationWidth * .5f && dist > u.FormationWidth * .5f)
                            return true;
                    }
                }
            }
            return false;
        }

        public static DirBits FindAttackableSides(BattleUnit bu, List<BattleUnit> blockers)
        {
            // The copy lets bu be removed without changing the caller's blocker list.
            List<BattleUnit> otherUnits = new List<BattleUnit>(blockers);
            otherUnits.Remove(bu);
            GameUnit u = bu.Unit;

            // Math here is done in a coord space added relative to the unit
            Vector2 forward = GameUtils.FacingToVec2(u.Facing);
            Vector2 right = new Vector2(forward.y, -forward.x);
            Vector2 pos = u.WorldPos2;

            DirBits attackableDirs = DirBits.None;

            // Check attacks to the front
            float depth = Mathf.Min(12.0f, u.FormationWidth);
            Vector2 bottomLeft = new Vector2((depth) * -.5f, 0);
            Rect square = new Rect(bottomLeft.x, bottomLeft.y, depth, 20);
            if (!AnyIntersectsAreaUnitRelativeArea(otherUnits, square, u, DirBits.Front))
            {
                attackableDirs |= DirBits.Front;
            }
            // Check attacks from the right
            float width = Mathf.Min(20.0f, u.FormationDepth);
            Vector2 bottomLeft2 = new Vector2(.5f * u.FormationWidth, -width);
            Rect square2 = new Rect(bottomLeft2.x, bottomLeft2.y, 20, width);
            if (!AnyIntersectsAreaUnitRelativeArea(otherUnits, square2, u, DirBits.Right))
            {
                attackableDirs |= DirBits.Right;
            }
            // Check attacks from the left
            Vector2 bottomLeft3 = new Vector2((u.FormationWidth * -.5f) - 20, -width);
            Rect square3 = new Rect(bottomLeft3.x, bottomLeft3.y, 20, width);
            if (!AnyIntersectsAreaUnitRelativeArea(otherUnits, square3, u, DirBits.Left))
            {
                attackableDirs |= DirBits.Left;
            }
            // Check attacks to the rear
            float depth2 = Mathf.Min(12.0f, u.FormationWidth);
            Vector2 bottomLeft4 = new Vector2((depth2) * -.5f, -width - 20);
            Rect square4 = new Rect(bottomLeft4.x, bottomLeft4.y, depth2, 20);
            if (!AnyIntersectsAreaUnitRelativeArea(otherUnits, square4, u, DirBits.Rear))
            {
                attackableDirs |= DirBits.Rear;
            }
            return attackableDirs;
        }

        /// <summary>
        /// Only the four side bits are counted; any other bits in dirs are ignored. For example,
        /// Front|Rear gives 2.
        /// </summary>
        public static int CountDirections(DirBits dirs)
        {
            if (dirs == DirBits.None) return 0;
            int numDirs = 0;
            if ((dirs & DirBits.Front) != 0)
                numDirs++;
            if ((dirs & DirBits.Left) != 0)
                numDirs++;
            if ((dirs & DirBits.Right) != 0)
                numDirs++;
            if ((dirs & DirBits.Rear) != 0)
                numDirs++;
            return numDirs;
        }

        /// <summary>
        /// The target is treated as a disc. Its two edges, found perpendicular to the line of
        /// sight, are converted to facings relative to the attacker's front.
        /// </summary>
        public static void GetTargetAngleCoverage(Vector2 targetPos, float targetRadius, Vector2 attackerPos, float attackerFacing, out float left, out float right)
        {
            // Calc offset in normal space of target
            Vector2 relPos = targetPos - attackerPos;
            relPos = GameUtils.RotateAboutPoint2DDegrees(relPos, Vector2.zero, attackerFacing);
            Vector2 right2 = new Vector2(relPos.y, -relPos.x);
            right2.Normalize();
            Vector2 leftPos = relPos - (right2 * targetRadius);
            Vector2 rightPos = relPos + (right2 * targetRadius);

            left = GameUtils.Vec2ToFacing(leftPos);
            right = GameUtils.Vec2ToFacing(rightPos);
            // Angles above 180 are shifted down by 360. The edges then sit on either side of 0,
            // which is the attacker's current facing, and can be compared by sign.
            if (left > 180f)
                left = left - 360;
            if (right > 180f)
                right = right - 360;
        }

        /// <summary>
        /// Returns a signed turn in degrees: 0 when the attacker's facing already lies between the
        /// target's edges, otherwise the edge angle with the smaller magnitude. For example, edges
        /// at 10 and 30 give 10.
        /// </summary>
        public static float MinTurnToFace(Vector2 targetPos, float targetRadius, Vector2 attackerPos, float attackerFacing)
        {
            // transform otherpos so attacker facing vec is up after transform
            Vector2 relPos = targetPos - attackerPos;
            relPos = GameUtils.RotateAboutPoint2DDegrees(relPos, Vector2.zero, attackerFacing);
            Vector2 right = new Vector2(relPos.y, -relPos.x);
            right.Normalize();
            Vector2 leftPos = relPos - (right * targetRadius);
            Vector2 rightPos = relPos + (right * targetRadius);
            float left = GameUtils.Vec2ToFacing(leftPos);
            float rght = GameUtils.Vec2ToFacing(rightPos);
            if (left > 180f)
                left = left - 360f;
            if (rght > 180f)
                rght = rght - 360f;
            if (left < 0f && rght > 0f)
                return 0f;
            float dLeft = Mathf.Abs(left);
            float dRight = Mathf.Abs(rght);
            if (dLeft < dRight)
                return left;
            else
                return rght;
        }

        /// <summary>
        /// The target counts as in the arc if any one of five points is: its reference point, its
        /// two front corners, or its two rear corners. The corners come from its width and depth
        /// rotated by its own facing and then into the firing frame.
        /// </summary>
        public static bool TargetUnitInFiringArc(GameUnit targetUnit, Vector2 firingPos, float facing, float halfAngleDegrees)
        {
            float tanAngle = Mathf.Tan(halfAngleDegrees * Mathf.Deg2Rad);
            // Get the position
            Vector2 tPos = targetUnit.WorldPos2;
            // Offset such that firing pos is origin
            Vector2 offset = tPos - firingPos;
            // Rotate so facing is up
            offset = GameUtils.RotateAboutOrigin2DDegrees(offset, facing);
           
            // A point is inside when it is ahead (y > 0) and |x/y| is no more than tan(half
            // angle). For example, with a half angle of 45°, the point (3, 4) gives 0.75 ≤ 1 and
            // is inside.
            if (offset.y > 0)
            {
                float xDepth = Mathf.Abs(offset.x / offset.y);
                if (xDepth <= tanAngle)
                    return true;
            }
            Vector2 right = GameUtils.RotateAboutOrigin2DDegrees(new Vector2(targetUnit.FormationWidth / 2, 0), -targetUnit.Facing);
            right = GameUtils.RotateAboutOrigin2DDegrees(right, facing);
            Vector2 next = offset + right;
            if (next.y > 0)
            {
                float xDepth = Mathf.Abs(next.x / next.y);
                if (xDepth <= tanAngle)
                    return true;
            }
            next = offset - right;
            if (next.y > 0)
            {
                float xDepth = Mathf.Abs(next.x / next.y);
                if (xDepth <= tanAngle)
                    return true;
            }
            Vector2 up = GameUtils.RotateAboutOrigin2DDegrees(new Vector2(0, -targetUnit.FormationDepth), -targetUnit.Facing);
            up = GameUtils.RotateAboutOrigin2DDegrees(up, facing);
            next = offset + right + up;
            if (next.y > 0)
            {
                float xDepth = Mathf.Abs(next.x / next.y);
                if (xDepth <= tanAngle)
                    return true;
            }
            next = offset - right + up;
            if (next.y > 0)
            {
                float xDepth = Mathf.Abs(next.x / next.y);
                if (xDepth <= tanAngle)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This is the same ahead and |x/y| ≤ tan test as the unit version, applied to one point
        /// projected onto the ground plane.
        /// </summary>
        public static bool PointInFiringArc(Vector3 targetPoint, Vector2 firingPos, float facing, float halfAngleDegrees)
        {
            float tanAngle = Mathf.Tan(halfAngleDegrees * Mathf.Deg2Rad);
            // Get the position
            Vector2 tPos = GameUtils.ToPos2(targetPoint);
            // Offset such that firing pos is origin
            Vector2 offset = tPos - firingPos;
            // Rotate so facing is up
            offset = GameUtils.RotateAboutOrigin2DDegrees(offset, facing);

            if (offset.y > 0)
            {
                float xDepth = Mathf.Abs(offset.x / offset.y);
                if (xDepth <= tanAngle)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gives exactly one side. In front of the front line, a unit is on a flank only beyond the
        /// diagonal from a front corner. Behind it, ySep measures how far past the rear line the
        /// unit is, and that decides between flank and Rear. Example with width 20 and relPos (-25,
        /// 5): xSep = -15 and 15 ≥ 5, so the result is Left.
        /// </summary>
        public static UnitSide GetSideRelativeToUnit(BattleUnit bu, BattleUnit centerUnit)
        {
            // First calc target side
            Vector2 relativePos = bu.Unit.WorldPos2 - centerUnit.Unit.WorldPos2;
            float fac = centerUnit.Unit.Facing;
            relativePos = GameUtils.RotateAboutOrigin2DDegrees(relativePos, centerUnit.Unit.Facing);
            float halfWidthForSeparation = 0f;
            halfWidthForSeparation = centerUnit.Unit.FormationWidth / 2.0f;
            if (relativePos.y >= 0)
            {
                float xSep = relativePos.x + halfWidthForSeparation;
                if (-xSep >= relativePos.y)
                    return UnitSide.Left;
                float xSep2 = relativePos.x - halfWidthForSeparation;
                if (xSep2 >= relativePos.y)
                    return UnitSide.Right;
                return UnitSide.Front;
            }
            else
            {
                float ySep = relativePos.y + centerUnit.Unit.FormationDepth;
                float xSep = relativePos.x + halfWidthForSeparation;
                if (xSep <= ySep && xSep < 0f)
                    return UnitSide.Left;
                float xSep2 = relativePos.x - halfWidthForSeparation;
                if (xSep2 >= -ySep)
                    return UnitSide.Right;
                return UnitSide.Rear;
            }
        }

        /// <summary>
        /// Returns one slot per UnitSide, and a slot stays null when no unit of that side is within
        /// maxDist. Distance is measured from the side's own anchor: front-centre, flank midpoints,
        /// or rear-centre. Ties keep the earlier unit. If centerUnit itself is in testUnits, it
        /// classifies as Front at distance 0.
        /// </summary>
        public static BattleUnit[] GetClosestUnitInEachDirection(List<BattleUnit> testUnits, BattleUnit centerUnit, float maxDist)
        {
            BattleUnit[] closestUnits = new BattleUnit[(int)UnitSide.Count];
            float[] distances = new float[(int)UnitSide.Count];
            Vector2[] dirOrigin = new Vector2[(int)UnitSide.Count];
            GameUnit u = centerUnit.Unit;
            Vector2 forward = u.FacingVector;
            Vector2 right = new Vector2(forward.y, -forward.x);
            dirOrigin[(int)UnitSide.Front] = u.WorldPos2;
            dirOrigin[(int)UnitSide.Left] = u.WorldPos2 - (right * u.FormationWidth / 2) - (forward * u.FormationDepth / 2);
            dirOrigin[(int)UnitSide.Right] = u.WorldPos2 + (right * u.FormationWidth / 2) - (forward * u.FormationDepth / 2);
            dirOrigin[(int)UnitSide.Rear] = u.WorldPos2 - (forward * u.FormationDepth);
            // This is a coarse squared prefilter padded by the formation's size. For example,
            // maxDist 10, depth 4 and width 20 give 34, so 1156 is compared with squared distances
            // between unit origins.
            float sqMaxDist = maxDist + u.FormationDepth + u.FormationWidth;
            sqMaxDist *= sqMaxDist;
            foreach (BattleUnit testU in testUnits)
            {
                if ((testU.Unit.WorldPos2 - u.WorldPos2).sqrMagnitude > sqMaxDist)
                    continue;
                int dirIndex = (int)GetSideRelativeToUnit(testU, centerUnit);
                float dist = (testU.Unit.WorldPos2 - dirOrigin[dirIndex]).magnitude;
                if (dist <= maxDist && (closestUnits[dirIndex] == null || dist < distances[dirIndex]))
                {
                    distances[dirIndex] = dist;
                    closestUnits[dirIndex] = testU;
                }
            }
            return closestUnits;
        }
    }

}
