using System;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    /// <summary>
    /// Soldiers in ranks: the unit type's preferred depth of ranks (fewer when there are fewer
    /// soldiers), or in the extended style as many files as fit the width allowed. Element types
    /// fill the places in order from the front rank, left to right; a short rear rank is centred.
    /// </summary>
    public class BlockFormation : Formation
    {
        readonly FormationStyle style;
        readonly float maxWidth;
        int total;

        public BlockFormation(UnitType ut, FormationStyle style, float maxWidth) : base(ut)
        {
            this.style = style;
            this.maxWidth = maxWidth;
        }

        public override void SetIndexPositions(int[] counts)
        {
            total = 0;
            foreach (int c in counts)
                total += c;
            int depth = Math.Max(1, unitType.PreferredDepth);
            if (style == FormationStyle.Extended && maxWidth > 0f && unitType.SpacingX > 0f)
            {
                int files = Math.Max(1, (int)(maxWidth / unitType.SpacingX));
                depth = (total + files - 1) / files;
            }
            Rows = Math.Max(1, Math.Min(depth, total));
            Columns = Math.Max(1, (total + Rows - 1) / Rows);
            Width = Columns * unitType.SpacingX;
            Depth = Rows * unitType.SpacingY;
            counts.CopyTo(typeCounts = new int[counts.Length], 0);
        }

        int[] typeCounts = new int[0];

        public override void ReleaseIndexPositions()
        {
            typeCounts = new int[0];
        }

        protected override void GetRowAndColumn(int type, int indexInType, out int row, out int column)
        {
            int place = indexInType;
            for (int t = 0; t < type; t++)
                place += typeCounts[t];
            row = place / Columns;
            column = place % Columns;
        }

        public override Vector2 GetPosition(int row, int column)
        {
            int inRow = row == Rows - 1 && total % Columns != 0 ? total % Columns : Columns;
            return new Vector2((column - (inRow - 1) / 2f) * unitType.SpacingX, -row * unitType.SpacingY);
        }

        public override int ExpectedNumMarkerElementPositions()
        {
            return Columns > 1 ? 2 : 1;
        }
    }
}
