using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// A rectangle in the plane at any turn, given by one corner and its two edges from that
    /// corner. Overlap is tested by separating axes: two boxes miss each other when their
    /// shadows on some edge direction of either do not meet.
    /// </summary>
    public struct Oriented2DBBox
    {
        public readonly Vector2 Corner;
        public readonly Vector2 EdgeA;
        public readonly Vector2 EdgeB;

        public Oriented2DBBox(Vector2 corner, Vector2 edgeA, Vector2 edgeB)
        {
            Corner = corner;
            EdgeA = edgeA;
            EdgeB = edgeB;
        }

        /// <summary>Overlap with an upright rectangle.</summary>
        public bool Intersects(Rect r)
        {
            return Intersects(new Oriented2DBBox(new Vector2(r.xMin, r.yMin), new Vector2(r.width, 0f), new Vector2(0f, r.height)));
        }

        bool Intersects(Oriented2DBBox other)
        {
            return !Separates(EdgeA, other) && !Separates(EdgeB, other)
                && !Separates(other.EdgeA, other) && !Separates(other.EdgeB, other);
        }

        bool Separates(Vector2 axis, Oriented2DBBox other)
        {
            if (axis.sqrMagnitude == 0f)
                return false;
            float min1, max1, min2, max2;
            Project(axis, out min1, out max1);
            other.Project(axis, out min2, out max2);
            return max1 < min2 || max2 < min1;
        }

        void Project(Vector2 axis, out float min, out float max)
        {
            float c = Vector2.Dot(Corner, axis);
            float a = Vector2.Dot(EdgeA, axis);
            float b = Vector2.Dot(EdgeB, axis);
            min = c + Mathf.Min(0f, a) + Mathf.Min(0f, b);
            max = c + Mathf.Max(0f, a) + Mathf.Max(0f, b);
        }
    }
}
