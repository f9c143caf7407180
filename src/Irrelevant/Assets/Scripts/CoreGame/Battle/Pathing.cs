/*
 * Plans a route for a unit around a settlement, treating the defences' outer bounding rectangle as
 * the obstacle. GetWayPoints returns the target alone when there is no settlement or nothing to
 * avoid. When the move leaves the rectangle, it inserts an exit point just beyond the nearest
 * side. When a straight line would cross the rectangle, it inserts a corner point outside it. In
 * both cases it then recurses from the inserted point. GetClosestSafePointOutside separately finds
 * a point at a given distance from a target that lies a set clearance outside one side of the
 * rectangle.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    public class Pathing
    {
        public Pathing()
        {
        }

        /// <summary>
        /// Recursive: each inserted waypoint faces the first waypoint of the remaining route, and
        /// the route always ends with target itself.
        /// </summary>
        public static List<GameUnit.Position> GetWayPoints(BattleInstance bi, Vector2 start, GameUnit.Position target)
        {
            List<GameUnit.Position> list = new List<GameUnit.Position>();
            if (bi.Settlement == null)
            {
                list.Add(target);
                return list;
            }

            if (LineSegStartsInsideAndEndsOutside(bi,start,target.Pos2))
            {
                //exiting
                Vector2 exitPoint = GetExitPoint(bi,start, target.Pos2);
                // GetExitPoint returns the target unchanged when the target is nearer than the
                // exit, so no extra waypoint is needed.
                if (exitPoint == target.Pos2)
                {
                    //going directly to target
                    list.Add(target);
                }
                else
                {
                    //add an intermediate waypoint
                    List<GameUnit.Position> rest = GetWayPoints(bi,exitPoint, target);
                    Vector2 wayDir = rest[0].Pos2 - exitPoint;
                    float wayFacing = GameUtils.Vec2ToFacing(wayDir);
                    GameUnit.Position intermediate = new GameUnit.Position(exitPoint, wayFacing);
                    list.Add(intermediate);
                    list.AddRange(rest);
                }
            }
            else if (LineIntersectsSettlement(bi,start,target.Pos2))
            {
                //add an intermediate waypoint
                Vector2 corner = GetBestCornerToPass(bi,start, target.Pos2);
                List<GameUnit.Position> rest = GetWayPoints(bi,corner, target);
                Vector2 wayDir = rest[0].Pos2 - corner;
                float wayFacing = GameUtils.Vec2ToFacing(wayDir);
                GameUnit.Position intermediate = new GameUnit.Position(corner, wayFacing);
                list.Add(intermediate);
                list.AddRange(rest);
            }
            else
            {
                //going directly to target
                list.Add(target);
            }
            return list;
        }

        /// <summary>
        /// Expands the outer rectangle by clearance on all four sides; with no settlement nothing
        /// counts as near. Example: a rectangle spanning x 0 to 100 with clearance 10 accepts x
        /// from -10 up to 110.
        /// </summary>
        public static bool PointWithinDistanceOfSettlement(BattleInstance bi, Vector2 pos,float clearance)
        {
            if (bi.Settlement == null)
                return false;
            Rect outer = bi.Defences.OuterBoundingArea;
            Rect expandedOC = new Rect(outer);
            expandedOC.xMin -= clearance;
            expandedOC.yMin -= clearance;
            expandedOC.xMax += clearance;
            expandedOC.yMax += clearance;
            return expandedOC.Contains(pos);
        }

        /// <summary>
        /// Tests only the sides the blocked position faces. The near side on each axis is chosen by
        /// comparing with the rectangle's centre, and only when the position is within clearance of
        /// that side, so at most one horizontal and one vertical side are tried. The candidate
        /// nearest blockedPos wins; if no side is tried, targetPos comes back unchanged.
        /// </summary>
        public static Vector2 GetClosestSafePointOutside(BattleInstance bi, Vector2 targetPos,float targetDistance, float clearance, Vector2 blockedPos)
        {
            Rect outer = bi.Defences.OuterBoundingArea;
            Vector2 bestPos = targetPos;
            float bestDistSqr = float.MaxValue;

            Vector2 bl = new Vector2(outer.xMin, outer.yMin);
            Vector2 tl = new Vector2(outer.xMin, outer.yMax);
            Vector2 br = new Vector2(outer.xMax, outer.yMin);
            Vector2 tr = new Vector2(outer.xMax, outer.yMax);

            if (blockedPos.x <= outer.center.x && blockedPos.x + clearance >= outer.xMin)
            {
                Vector2 leftFixed = GetBestClearancePositionFoEdge(bl, tl, targetPos, targetDistance, clearance, blockedPos);
                // An unreachable edge returns float.MaxValue coordinates; squaring that offset
                // gives infinity, which never beats bestDistSqr, so such an edge is never picked.
                if ((leftFixed - blockedPos).sqrMagnitude < bestDistSqr)
                {
                    bestPos = leftFixed;
                    bestDistSqr = (leftFixed - blockedPos).sqrMagnitude;
                }

            }
            if (blockedPos.y > outer.center.y && blockedPos.y - clearance <= outer.yMax)
            {
                Vector2 topFixed = GetBestClearancePositionFoEdge(tl, tr, targetPos, targetDistance, clearance, blockedPos);
                if ((topFixed - blockedPos).sqrMagnitude < bestDistSqr)
                {
                    bestPos = topFixed;
                    bestDistSqr = (topFixed - blockedPos).sqrMagnitude;
                }
            }
            if (blockedPos.x > outer.center.x && blockedPos.x - clearance <= outer.xMax)
            {
                Vector2 rightFixed = GetBestClearancePositionFoEdge(tr, br, targetPos, targetDistance, clearance, blockedPos);
                if ((rightFixed - blockedPos).sqrMagnitude < bestDistSqr)
                {
                    bestPos = rightFixed;
                    bestDistSqr = (rightFixed - blockedPos).sqrMagnitude;
                }
            }
            if (blockedPos.y <= outer.center.y && blockedPos.y + clearance >= outer.yMin)
            {
                Vector2 bottomFixed = GetBestClearancePositionFoEdge(br, bl, targetPos, targetDistance, clearance, blockedPos);
                if ((bottomFixed - blockedPos).sqrMagnitude < bestDistSqr)
                {
                    bestPos = bottomFixed;
                    bestDistSqr = (bottomFixed - blockedPos).sqrMagnitude;
                }
            }

            return bestPos;
        }

        /// <summary>
        /// Corners are passed in clockwise order, so rotating the edge direction by +90 degrees
        /// gives the outward normal for each side.
        /// </summary>
        static private Vector2 GetBestClearancePositionFoEdge(Vector2 c1, Vector2 c2, Vector2 targetPos, float targetDistance, float clearance, Vector2 startPos)
        {
            Vector2 edgeDir = c2 - c1; edgeDir.Normalize();
            Vector2 outDir = new Vector2(-edgeDir.y, edgeDir.x);

            // A point on the line parallel to the edge, clearance outside it; the line is
            // unbounded, so results may lie past the corners.
            Vector2 edgeLinePoint = c1 + outDir * clearance;

            Vector2 c1ToTarget = targetPos - edgeLinePoint;
            Vector2 projectedPos = Vector2.Dot(c1ToTarget, edgeDir) * edgeDir + edgeLinePoint;

            float distSqrFromTargetToProjectedPos = (targetPos - projectedPos).sqrMagnitude;
            // Finds where the circle of radius targetDistance around targetPos meets that line.
            // Example: a left edge at x 0 with clearance 10 gives the line x = -10; target (20,
            // 50) and distance 50 leave 2500 - 900 = 1600, so the points are (-10, 90) and (-10,
            // 10).
            float valueRemaining = (targetDistance * targetDistance) - distSqrFromTargetToProjectedPos;

            if (valueRemaining <= 0)
            {
                return new Vector2(float.MaxValue, float.MaxValue); //not reachable from this edge
            }


            float jutFromProjectedPosToGoalPos = Mathf.Sqrt(valueRemaining);
            Vector2 possibleDest = projectedPos + jutFromProjectedPosToGoalPos * edgeDir;
            Vector2 possibleDest2 = projectedPos - jutFromProjectedPosToGoalPos * edgeDir;


            float distSqrFromStartPosTo1 = (possibleDest - startPos).sqrMagnitude;
            float distSqrFromStartPosTo2 = (possibleDest2 - startPos).sqrMagnitude;

            // Of the two crossings, the one nearer startPos is returned; ties go to the first.
            if (distSqrFromStartPosTo2 < distSqrFromStartPosTo1)
            {
                return possibleDest2;
            }
            else
            {
                return possibleDest;
            }
        }

        /// <summary>
        /// Picks the side nearest to start and exits 20 units beyond it, keeping the other
        /// coordinate. Example: a rectangle spanning 0 to 100 on both axes with start (90, 50)
        /// gives distances right 10, left 90, bottom 50 and top 50, so the exit is (120, 50). Ties
        /// keep the earlier side in the order right, left, bottom, top.
        /// </summary>
        static private Vector2 GetExitPoint(BattleInstance bi,Vector2 start, Vector2 end)
        {
            Rect outer = bi.Defences.OuterBoundingArea;

            float clearance = 20f;
            Vector2 bestExit = new Vector2(outer.xMax + clearance, start.y);
            float bestDist = (float)outer.xMax - start.x ;
            float test;
            test = (float)start.x  - outer.xMin ;
            if (test < bestDist)
            {
                bestDist = test;
                bestExit = new Vector2(outer.xMin - clearance, start.y);
            }
            test = (float)start.y - outer.yMin ;
            if (test < bestDist)
            {
                bestDist = test;
                bestExit = new Vector2(start.x, outer.yMin - clearance);
            }
            test = (float)outer.yMax - start.y;
            if (test < bestDist)
            {
                bestDist = test;
                bestExit = new Vector2(start.x, outer.yMax + clearance);
            }

            // Compares squared distances from start, so whichever of exit and end is nearer is
            // returned.
            if ((bestExit - start).sqrMagnitude > (end - start).sqrMagnitude)
            {
                return end;//if possible we should go directly to the point we want
            }

            return bestExit;
        }

        static bool LineSegStartsInsideAndEndsOutside(BattleInstance bi, Vector2 start, Vector2 end)
        {
           
            Rect outer = bi.Defences.OuterBoundingArea;
            return outer.Contains(start) && !outer.Contains(end);
        }

        /// <summary>
        /// Chooses a corner of the rectangle, expanded by the rule clearance, from the region
        /// around the rectangle that holds start and the side that end lies toward. Example: with
        /// start left of and below the rectangle and end below its top edge, the result is the
        /// bottom-right corner; otherwise it is top-left.
        /// </summary>
        static Vector2 GetBestCornerToPass(BattleInstance bi, Vector2 start, Vector2 end)
        {
            Rect outer = bi.Defences.OuterBoundingArea;
            float clearance = BattleRules.SettlementCornerPathClearance;

            float leftClear = outer.xMin - clearance;
            float rightClear = outer.xMax + clearance;
            float botClear = outer.yMin - clearance;
            float topClear = outer.yMax + clearance;
            //first deal with the x-outliers
            if (start.x < outer.xMin)
            {
                if (start.y < outer.yMin)
                {
                    if (end.y < outer.yMax)
                        return new Vector2(rightClear, botClear);
                    return new Vector2(leftClear, topClear);
                }
                else if (start.y > outer.yMax)
                {
                    if (end.y > outer.yMin)
                        return new Vector2(rightClear, topClear);
                    return new Vector2(leftClear, botClear);
                }
                else
                {
                    if (end.y < outer.center.y)
                        return new Vector2(leftClear, botClear);
                    return new Vector2(leftClear, topClear);
                }
            }
            else if (start.x > outer.xMax)
            {
                if (start.y < outer.yMin)
                {
                    if (end.y < outer.yMax)
                        return new Vector2(leftClear, botClear);
                    return new Vector2(rightClear, topClear);
                }
                else if (start.y > outer.yMax)
                {
                    if (end.y > outer.yMin)
                        return new Vector2(leftClear, topClear);
                    return new Vector2(rightClear, botClear);
                }
                else
                {
                    if (end.y < outer.center.y)
                        return new Vector2(rightClear, botClear);
                    return new Vector2(rightClear, topClear);
                }

            }
            else
            {
                if (start.y < outer.yMin)
                {
                    if (end.x < outer.center.x)
                        return new Vector2(leftClear, botClear);
                    return new Vector2(rightClear, botClear);
                }
                else
                {
                    if (end.x < outer.center.x)
                        return new Vector2(leftClear, topClear);
                    return new Vector2(rightClear, topClear);
                }
            }
        }

        /// <summary>
        /// Uses Cohen–Sutherland style out-codes, one bit per side the point lies beyond. A hit
        /// needs both ends outside and on no common side; the segment itself is never tested
        /// against the rectangle. For example, start off the left (0x8) and end off the top (0x1)
        /// counts as a hit even if the line clears the corner.
        /// </summary>
        static bool LineIntersectsSettlement(BattleInstance bi, Vector2 start, Vector2 end)
        {
            Rect outer = bi.Defences.OuterBoundingArea;
            int startOutCode = 0; 
            int endOutCode = 0;

            if (start.y > outer.yMax)
            {
                startOutCode |= 0x1; //start is off the top
            }
            else if (start.y < outer.yMin)
            {
                startOutCode |= 0x2; //start is off the bottom
            }

            if (start.x > outer.xMax)
            {
                startOutCode |= 0x4; //start is off the right
            }
            else if (start.x < outer.xMin)
            {
                startOutCode |= 0x8; //start is off the left
            }

            if (end.y > outer.yMax)
            {
                endOutCode |= 0x1; //end is off the top
            }
            else if (end.y < outer.yMin)
            {
                endOutCode |= 0x2; //end is off the bottom
            }

            if (end.x > outer.xMax)
            {
                endOutCode |= 0x4; //end is off the right
            }
            else if (end.x < outer.xMin)
            {
                endOutCode |= 0x8; //end is off the left
            }

            if ((startOutCode & endOutCode) != 0)
            {
                return false; //both off the same side
            }
            if (startOutCode == 0 && endOutCode == 0)
            {
                return false; //all inside
            }

            if (startOutCode == 0 || endOutCode == 0)
            {
                return false; //one is outside at least
            }

            return true; //we've got a hit
        }

    }
}
