/*
 * Tracks which map squares one player has explored, in a per-square MapMask plus one bit per 4x4
 * block of squares (a patch). A patch bit is true once at least one square in that patch is
 * explored. Outside the bulk SetWholeMapExploded and CopyFrom, SetExploredRegion is the only
 * method that raises patch bits, so the bits match the mask only when regions are marked through
 * it. Patch bits are indexed row-major as py * patchWidth + px. The patch queries read them before
 * falling back to square-level checks on the mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    public class PlayerKnowledge
    {
        /// <summary>
        /// Per-square exploration state; every square-level query is answered from it.
        /// </summary>
        MapMask explorationMask;
        /// <summary>
        /// A set bit means the patch holds at least one explored square, not that it is fully
        /// explored.
        /// </summary>
        BitArray exploredPatches;
        /// <summary>
        /// Row stride for exploredPatches, taken from the map at construction.
        /// </summary>
        int patchWidth;

        public PlayerKnowledge(SMap sm)
        {
            patchWidth = sm.PatchWidth;
            explorationMask = new MapMask(sm);
            exploredPatches = new BitArray(sm.PatchWidth * sm.PatchHeight);
        }

        /// <summary>
        /// Leaves every field at its default, so the mask, bit array and width must be restored
        /// before any method is used.
        /// </summary>
        private PlayerKnowledge() //for serialisation
        {

        }
        
        public bool Explored(SPos pos)
        {
            return explorationMask.Set(pos);
        }

        public bool Explored(int x, int y)
        {
            return explorationMask.Set(x, y);
        }

        /// <summary>
        /// Marks squares around center in the mask, then re-tests only the patches overlapping the
        /// radius's bounding box, clamped to the map. For example, center (10,5) with radius 3
        /// covers squares x 7..13 and y 2..8, so patches x 1..3 and y 0..2 are scanned. A patch
        /// whose bit is already set is skipped; otherwise its 16 squares are searched, and the
        /// first explored one sets the bit.
        /// </summary>
        public void SetExploredRegion(SPos center, int radius)
        {
            explorationMask.Update(center, radius);

            // Clamping keeps the derived patch indices inside the bit array.
            int ymin = Math.Max(0, center.Y - radius);
            int ymax = Math.Min(SMap.CurHeight - 1, center.Y + radius);
            int xmin = Math.Max(0, center.X - radius);
            int xmax = Math.Min(SMap.CurWidth - 1, center.X + radius);

            int patchXMin = xmin / 4;
            int patchXMax = xmax / 4;

            int patchYMin = ymin / 4;
            int patchYMax = ymax / 4;


            for (int py = patchYMin; py <= patchYMax; ++py)
            {
                for (int px = patchXMin; px <= patchXMax; ++px)
                {
                    if (!exploredPatches[py*patchWidth + px])
                    {
                        bool done = false;
                        int startX = px * 4;
                        int startY = py * 4;
                        // done ends the row loop after the inner break, so a patch scan stops at
                        // its first explored square.
                        for (int row = startY; row < startY + 4 && !done; ++row)
                        {
                            for (int col = startX; col < startX + 4; ++col)
                            {
                                if (explorationMask.Set(new SPos(col, row)))//already explored
                                {
                                    exploredPatches[py * patchWidth + px] = true;
                                    done = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes square coordinates, not patch indices; e.g. (9,6) reads patch (2,1). True means no
        /// square of that patch has been explored.
        /// </summary>
        internal bool MapPatchCompletelyUnexplored(int x, int y)
        {
            int px = x/4;
            int py = y/4;

            return !exploredPatches[py*patchWidth + px];
        }

        /// <summary>
        /// Walks every hex within radius and collects the top-left square of each patch that holds
        /// an unexplored one; e.g. square (13,6) yields (12,4). Returns null, not an empty list,
        /// when every hex is explored, and Contains keeps each patch only once.
        /// </summary>
        internal List<SPos> GetPatchesWithUnexploredSquares(SPos center, int radius)
        {
            List<SPos> result = null;

            var mapWidth = SMap.Current.Width;
            var mapHeight = SMap.Current.Height;

            foreach (var pos in center.GetHexesWithin(radius, mapWidth, mapHeight))
            {
                if (!explorationMask.Set(pos))
                {
                    if (result == null)
                    {
                        result = new List<SPos>();
                    }

                    var px = (pos.X/4)*4;
                    var py = (pos.Y/4)*4;

                    var patchPos = new SPos(px, py);

                    if (!result.Contains(patchPos))
                    {
                        result.Add(patchPos);
                    }
                }
            }

            return result;
        }

        internal void SetWholeMapExploded()
        {
            explorationMask.SetAllSquares();
            exploredPatches.SetAll(true);
        }

        /// <summary>
        /// Copies bit by bit over this instance's own length, so other must have at least as many
        /// patches.
        /// </summary>
        public void CopyFrom(PlayerKnowledge other)
        {
            for (int i = 0; i < exploredPatches.Length; ++i)
            {
                exploredPatches[i] = other.exploredPatches[i];
            }

            explorationMask.CopyFrom(other.explorationMask);
        }

        public Rectangle GetLimitsOfExploredArea()
        {
            return explorationMask.GetLimits();
        }

        public List<SPos> GetInnerBorderRegion(SPos start)
        {
            return explorationMask.GetInnerBorderOfRegion(start);
        }

        /// <summary>
        /// patchPos is a square position, normally a patch corner, and the patch is found by
        /// dividing by 4. It returns false on any unset patch bit among the patch, the patches
        /// above and below it, and the side column chosen by the if/else. It then requires every
        /// square in the block plus a one-square ring, e.g. corner (8,4) checks x 7..12 and y 3..8,
        /// clamped to the map.
        /// </summary>
        public bool IsPatchAndAdjacentHexexCompletelyExplored(SPos patchPos)
        {
            int maxPatchY = SMap.Current.PatchHeight;

            int px = patchPos.X / 4;
            int py = patchPos.Y / 4;

            if (!exploredPatches[py * patchWidth + px]) 
                return false;
            if (px > 0)
            {
                if (!exploredPatches[py * patchWidth + px - 1])
                    return false;
                if (py > 0 && !exploredPatches[(py - 1) * patchWidth + px - 1])
                    return false;
                if (py < maxPatchY - 1 && !exploredPatches[(py + 1) * patchWidth + px - 1])
                    return false;
            }
            else if (px < patchWidth - 1)
            {
                if (!exploredPatches[py * patchWidth + px + 1])
                    return false;
                if (py > 0 && !exploredPatches[(py - 1) * patchWidth + px + 1])
                    return false;
                if (py < maxPatchY - 1 && !exploredPatches[(py + 1) * patchWidth + px + 1])
                    return false;
            }
            

            if(py>0 && !exploredPatches[(py-1) * patchWidth + px] )
                return false;
            if(py < maxPatchY-1 && !exploredPatches[(py+1) * patchWidth + px])
                return false;

            int x0 = patchPos.X - 1;
            int x1 = patchPos.X + 4;
            int y0 = patchPos.Y - 1;
            int y1 = patchPos.Y + 4;

            Utils.ClampMin(ref x0, 0);
            Utils.ClampMax(ref x1, SMap.CurWidth - 1);
            Utils.ClampMin(ref y0, 0);
            Utils.ClampMax(ref y1, SMap.CurHeight - 1);

            for (int row = y0; row <= y1; ++row)
            {
                for (int col = x0; col <= x1; ++col)
                {
                    if (!explorationMask.Set(col, row))
                        return false;
                }
            }
            return true;
        }

    }
}
