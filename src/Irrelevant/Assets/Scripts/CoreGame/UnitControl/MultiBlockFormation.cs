/*
 * Lays out a unit whose elements sit in blocks, each block a grid of places plus fixed crew
 * positions taken from the unit type's template. SetIndexPositions stores the element count of
 * each type and sizes the formation. GetRowAndColumn maps an element to a block row or to a crew
 * row, and GetPosition and GetFacing turn that into an offset. Counts must be set before positions
 * are asked for, because place numbers and centring depend on them.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    /// <summary>
    /// A formation built from the unit type's template of blocks (an engine and its crew, a ship and
    /// its rowers). Row b is block b, its places filled MaxCols to a line; the crew places of block
    /// b are the row Blocks.Count + b, one column per crew position.
    /// </summary>
    public class MultiBlockFormation : Formation
    {
        readonly List<MultiBlockTemplate.Block> blocks;
        /// <summary>
        /// Element counts by type index, copied so that later changes to the caller's array have no
        /// effect. Until SetIndexPositions runs, the array is empty and every count reads as 0.
        /// </summary>
        int[] typeCounts = new int[0];

        public MultiBlockFormation(UnitType ut) : base(ut)
        {
            blocks = ut.FormationTemplate.Blocks;
        }

        public override void SetIndexPositions(int[] counts)
        {
            typeCounts = (int[])counts.Clone();
            Rows = blocks.Count;
            Columns = 1;
            float minX = 0f, maxX = 0f, minY = 0f, maxY = 0f;
            foreach (MultiBlockTemplate.Block b in blocks)
            {
                Columns = Math.Max(Columns, b.MaxCols);
                float half = Math.Max(1, b.MaxCols) * b.SpacingX / 2f;
                minX = Math.Min(minX, b.XOffset - half);
                maxX = Math.Max(maxX, b.XOffset + half);
                // Depth is the block's full lines times its spacing. For example, 7 elements with
                // MaxCols 3 give 7/3 = 2 lines by integer division, so the block reaches down to
                // YOffset - 2 * SpacingY.
                minY = Math.Min(minY, b.YOffset - b.SpacingY * Math.Max(1, BlockCount(b) / Math.Max(1, b.MaxCols)));
                maxY = Math.Max(maxY, b.YOffset);
            }
            Width = maxX - minX;
            Depth = maxY - minY;
        }

        int BlockCount(MultiBlockTemplate.Block b)
        {
            int n = 0;
            foreach (int t in b.ElementIndices)
                n += t < typeCounts.Length ? typeCounts[t] : 0;
            return n;
        }

        public override void ReleaseIndexPositions()
        {
        }

        /// <summary>Crew types take the crew positions listing them, others the places of the first block listing them.</summary>
        protected override void GetRowAndColumn(int type, int indexInType, out int row, out int column)
        {
            for (int b = 0; b < blocks.Count; b++)
            {
                int seen = 0;
                for (int c = 0; c < blocks[b].CrewPositions.Count; c++)
                {
                    // The k-th element of a type takes the k-th crew position listing that type
                    // within one block. The count restarts for each block, and seen is compared
                    // before it is incremented.
                    if (blocks[b].CrewPositions[c].ElementIndex == type && seen++ == indexInType)
                        { row = blocks.Count + b; column = c; return; }
                }
            }
            for (int b = 0; b < blocks.Count; b++)
            {
                // Places run through the block's element types in order. For example, with types
                // [2, 5] and counts 3 and 4, element index 2 of type 5 takes place 3 + 2 = 5.
                int place = indexInType;
                foreach (int t in blocks[b].ElementIndices)
                {
                    if (t == type)
                        { row = b; column = place; return; }
                    place += t < typeCounts.Length ? typeCounts[t] : 0;
                }
            }
            // An element whose type no block lists falls back to the first row at its own index.
            row = 0;
            column = indexInType;
        }

        public MultiBlockTemplate.Block GetBlock(int row, int column)
        {
            return blocks[row < blocks.Count ? row : row - blocks.Count];
        }

        public override Vector2 GetPosition(int row, int column)
        {
            MultiBlockTemplate.Block b = GetBlock(row, column);
            if (row >= blocks.Count)
            {
                Vector3 o = b.CrewPositions[column].Offset;
                return new Vector2(b.XOffset + o.x, b.YOffset + o.z);
            }
            int cols = Math.Max(1, b.MaxCols);
            int inBlock = Math.Max(1, Math.Min(cols, BlockCount(b)));
            // Places fill lines of cols, centred on XOffset by the width of a full first line. For
            // example, with cols 3 and 5 elements, inBlock is 3 and place 4 is at x = XOffset + (1
            // - 1) * SpacingX, y = YOffset - SpacingY.
            return new Vector2(b.XOffset + (column % cols - (inBlock - 1) / 2f) * b.SpacingX, b.YOffset - (column / cols) * b.SpacingY);
        }

        public override float GetFacing(int row, int column)
        {
            return row >= blocks.Count ? GetBlock(row, column).CrewPositions[column].Facing : 0f;
        }

        public override int GetIndex(int row, int column)
        {
            // Row and column are packed into one int, so columns must stay below 256 for the
            // indices to be unique.
            return row * 256 + column;
        }

        /// <summary>The place indices of the crew positions of the element's block.</summary>
        public int[] GetCrewOffsets(int row, int column)
        {
            MultiBlockTemplate.Block b = GetBlock(row, column);
            int crewRow = blocks.Count + blocks.IndexOf(b);
            int[] result = new int[b.CrewPositions.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = GetIndex(crewRow, i);
            return result;
        }

        public MultiBlockTemplate.CrewPosition GetCrewPositionData(int row, int column)
        {
            return GetBlock(row, column).CrewPositions[column];
        }

        public override int ExpectedNumMarkerElementPositions()
        {
            return 1;
        }
    }
}
