using System;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    /// <summary>
    /// Where each soldier of a unit stands. Offsets are in the unit's own space: x to the right,
    /// y forward, with the unit's position at the middle of its front rank, so ranks run back to
    /// negative y. A layout is worked out for given counts of each element type with
    /// SetIndexPositions and holds until ReleaseIndexPositions.
    /// </summary>
    public abstract class Formation
    {
        public enum FormationStyle { Standard, Extended }

        protected readonly UnitType unitType;
        public int Rows { get; protected set; }
        public int Columns { get; protected set; }
        /// <summary>World depth from the front rank to the back of the rear rank.</summary>
        public float Depth { get; protected set; }
        public float Width { get; protected set; }

        protected Formation(UnitType ut)
        {
            unitType = ut;
        }

        public static Formation Create(UnitType ut, FormationStyle style, float maxWidth)
        {
            if (ut.Formation == UnitType.FormationStyle.MultiBlock && ut.FormationTemplate != null)
                return new MultiBlockFormation(ut);
            return new BlockFormation(ut, style, maxWidth);
        }

        /// <summary>Width (x) and depth (z) of the unit's standard formation with the given live counts.</summary>
        public static Vector3 GetDimension(UnitType ut, int[] liveCounts)
        {
            Formation f = Create(ut, FormationStyle.Standard, 0f);
            f.SetIndexPositions(liveCounts);
            Vector3 dims = new Vector3(f.Width, 0f, f.Depth);
            f.ReleaseIndexPositions();
            return dims;
        }

        public abstract void SetIndexPositions(int[] counts);
        public abstract void ReleaseIndexPositions();

        /// <summary>Row and column of each element of each type: [type][i, 0] is the row, [type][i, 1] the column.</summary>
        public byte[][,] AllocateRowsAndColumns(int[] counts)
        {
            SetIndexPositions(counts);
            byte[][,] result = new byte[counts.Length][,];
            for (int t = 0; t < counts.Length; t++)
            {
                result[t] = new byte[counts[t], 2];
                for (int i = 0; i < counts[t]; i++)
                {
                    int row, column;
                    GetRowAndColumn(t, i, out row, out column);
                    result[t][i, 0] = (byte)row;
                    result[t][i, 1] = (byte)column;
                }
            }
            return result;
        }

        protected abstract void GetRowAndColumn(int type, int indexInType, out int row, out int column);

        /// <summary>Offset of the place in the unit's space.</summary>
        public abstract Vector2 GetPosition(int row, int column);

        public Vector2 GetOffset(int row, int column)
        {
            return GetPosition(row, column);
        }

        /// <summary>Facing of the place relative to the unit's.</summary>
        public virtual float GetFacing(int row, int column)
        {
            return 0f;
        }

        public virtual int GetIndex(int row, int column)
        {
            return row * Columns + column;
        }

        /// <summary>How many elements mark out the unit's position: the ends of the front rank, or one.</summary>
        public abstract int ExpectedNumMarkerElementPositions();

        /// <summary>World position of the place when the unit stands at unitPos with the facing.</summary>
        public Vector2 CalculatePosition(Vector2 unitPos, float facing, int row, int column, int typeIndex)
        {
            return unitPos + GameUtils.RotateAboutOrigin2DDegrees(GetPosition(row, column), -facing);
        }
    }
}
