/*
 * Files the soldiers and buildings of one battle into square cells of CellSize world units, so
 * that collision, area and missile queries look only at nearby items. Each proxy goes into every
 * cell its bounding square covers. A query therefore walks the cells of its own bounding square
 * and must drop repeats. Soldiers are circles that are removed and re-added as they move.
 * Buildings are rotated rectangles, also kept by item so that breaches can be cut into them; the
 * breaches are tested but never filed in cells.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// The collision grid of one battle: soldiers as circles (with the packed proxy info of
    /// ProxyHolder: alliance in bits 0-7, blocking in bit 8) and buildings as turned rectangles,
    /// filed by square cells so that moves, blows and missiles only test what is near.
    /// </summary>
    public class SoldierGridManager
    {
        public const float CellSize = 4f;

        class Proxy
        {
            public CollidableItem Item;
            public Vector2 Pos;
            public float Radius;
            public uint Info;
            // Buildings: half extents across (length) and along (width) the facing, and the parts cut away.
            public bool IsRect;
            public float HalfLength, HalfWidth, Facing;
            /// <summary>
            /// Breach rectangles in world space; they are not filed in cells and are only checked
            /// inside Overlaps.
            /// </summary>
            public List<Proxy> Holes;
        }

        /// <summary>
        /// Maps a cell key to the proxies whose bounding square touches that cell; one proxy may
        /// sit in many lists.
        /// </summary>
        readonly Dictionary<long, List<Proxy>> cells = new Dictionary<long, List<Proxy>>();
        /// <summary>
        /// Building proxies by item, so that RemoveLargeRectangularItemPart can find the rectangle
        /// to cut.
        /// </summary>
        readonly Dictionary<CollidableItem, Proxy> buildings = new Dictionary<CollidableItem, Proxy>();
        public readonly HashSet<SPos> Hexes = new HashSet<SPos>();

        public void AddHex(SPos p)
        {
            Hexes.Add(p);
        }

        public void FreeAll()
        {
            cells.Clear();
            buildings.Clear();
            Hexes.Clear();
        }

        static long Key(int x, int y)
        {
            // x goes in the high 32 bits and y's bits in the low 32, so each pair of ints gets its
            // own key, negative ones included: (1, -1) gives 0x1FFFFFFFF.
            return ((long)x << 32) ^ (uint)y;
        }

        IEnumerable<List<Proxy>> CellsIn(Vector2 min, Vector2 max)
        {
            // Floor division keeps negative positions in the right cell: x = -1 gives cell -1, not
            // 0, and a range from 3 to 9 covers cells 0 to 2.
            int x0 = Mathf.FloorToInt(min.x / CellSize), x1 = Mathf.FloorToInt(max.x / CellSize);
            int y0 = Mathf.FloorToInt(min.y / CellSize), y1 = Mathf.FloorToInt(max.y / CellSize);
            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    List<Proxy> cell;
                    // Cells never filled are skipped; lists emptied by removal stay in the table
                    // until FreeAll.
                    if (cells.TryGetValue(Key(x, y), out cell))
                        yield return cell;
                }
            }
        }

        void Insert(Proxy p, Vector2 min, Vector2 max)
        {
            int x0 = Mathf.FloorToInt(min.x / CellSize), x1 = Mathf.FloorToInt(max.x / CellSize);
            int y0 = Mathf.FloorToInt(min.y / CellSize), y1 = Mathf.FloorToInt(max.y / CellSize);
            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    List<Proxy> cell;
                    if (!cells.TryGetValue(Key(x, y), out cell))
                        cells[Key(x, y)] = cell = new List<Proxy>();
                    cell.Add(p);
                }
            }
        }

        public void AddProxy(CollidableItem item, Vector2 pos, float radius, uint info)
        {
            Proxy p = new Proxy { Item = item, Pos = pos, Radius = radius, Info = info };
            Vector2 r = new Vector2(radius, radius);
            // The circle is filed by its bounding square: radius 1 at x 3.5 reaches from 2.5 to
            // 4.5, so cells 0 and 1 in x.
            Insert(p, pos - r, pos + r);
        }

        public void RemoveProxy(CollidableItem item, Vector2 pos, float radius)
        {
            Vector2 r = new Vector2(radius, radius);
            // Only the item's circle proxies go; its building rectangle, if any, stays. The radius
            // and old position must be those it was filed with, since only the cells of that
            // square are searched.
            foreach (List<Proxy> cell in CellsIn(pos - r, pos + r))
                cell.RemoveAll(x => x.Item == item && !x.IsRect);
        }

        public void UpdateProxy(CollidableItem item, Vector2 oldPos, Vector2 newPos, float radius, uint info)
        {
            // Removal comes first, so the item is never filed twice in a cell that the old and new
            // squares share.
            RemoveProxy(item, oldPos, radius);
            AddProxy(item, newPos, radius, info);
        }

        /// <summary>A building: length runs across its facing, width along it.</summary>
        public void AddLargeRectangularItem(Vector2 centre, CollidableItem item, float length, float width, float facing)
        {
            Proxy p = new Proxy { Item = item, Pos = centre, IsRect = true, HalfLength = length / 2f, HalfWidth = width / 2f, Facing = facing };
            // The half-diagonal, so the filed square holds the rectangle at any facing: length 6
            // and width 8 give 5.
            p.Radius = Mathf.Sqrt(p.HalfLength * p.HalfLength + p.HalfWidth * p.HalfWidth);
            Vector2 r = new Vector2(p.Radius, p.Radius);
            Insert(p, centre - r, centre + r);
            buildings[item] = p;
        }

        /// <summary>Opens a passable part (a breach) in a building: a circle that touches it no longer collides, so soldiers can step into it.</summary>
        public void RemoveLargeRectangularItemPart(Vector2 centre, CollidableItem item, float length, float width, float facing)
        {
            Proxy b;
            // An item never added as a building gets no breach.
            if (!buildings.TryGetValue(item, out b))
                return;
            if (b.Holes == null)
                b.Holes = new List<Proxy>();
            b.Holes.Add(new Proxy { Pos = centre, HalfLength = length / 2f, HalfWidth = width / 2f, Facing = facing, IsRect = true });
        }

        /// <summary>True when a circle touches the item.</summary>
        static bool Overlaps(Proxy p, Vector2 pos, float radius)
        {
            // Strict less-than, so circles that meet at a single point do not overlap.
            if (!p.IsRect)
                return (p.Pos - pos).sqrMagnitude < (p.Radius + radius) * (p.Radius + radius);
            if (!InRect(p, pos, radius))
                return false;
            if (p.Holes != null)
            {
                // A circle that reaches into any breach counts as clear, even if it also reaches
                // solid wall.
                foreach (Proxy h in p.Holes)
                {
                    if (InRect(h, pos, radius))
                        return false;
                }
            }
            return true;
        }

        static bool InRect(Proxy p, Vector2 pos, float radius)
        {
            // Turns the offset by Facing so the rectangle's sides lie along x and y. The circle is
            // then tested against the rectangle grown by radius on each side, so near a corner it
            // counts as a square.
            Vector2 local = GameUtils.RotateAboutOrigin2DDegrees(pos - p.Pos, p.Facing);
            return Mathf.Abs(local.x) <= p.HalfLength + radius && Mathf.Abs(local.y) <= p.HalfWidth + radius;
        }

        public List<CollidableItem> GetAllInRadius(Vector2 centre, float radius)
        {
            List<CollidableItem> result = new List<CollidableItem>();
            Vector2 r = new Vector2(radius, radius);
            foreach (List<Proxy> cell in CellsIn(centre - r, centre + r))
            {
                foreach (Proxy p in cell)
                {
                    // An item filed in several cells is met once per cell; Contains keeps it once
                    // in the result.
                    if (!result.Contains(p.Item) && Overlaps(p, centre, radius))
                        result.Add(p.Item);
                }
            }
            return result;
        }

        /// <summary>
        /// The nearest item the circle at pos touches that stops the element: a building, an enemy
        /// soldier, or with includeFriends a friendly soldier that blocks (one whose proxy is enabled).
        /// </summary>
        public CollidableItem GetCollidingEnemyOrBlocker(ElementController el, Vector2 pos, float radius, bool includeFriends)
        {
            CollidableItem best = null;
            float bestDist = float.MaxValue;
            Vector2 r = new Vector2(radius, radius);
            foreach (List<Proxy> cell in CellsIn(pos - r, pos + r))
            {
                foreach (Proxy p in cell)
                {
                    if (p.Item == el || !Overlaps(p, pos, radius))
                        continue;
                    if (!p.IsRect)
                    {
                        ElementController other = p.Item.GetElement();
                        // Soldiers of an inactive element never block.
                        if (other != null && other.Inactive)
                            continue;
                        bool friend = (p.Info & 0xff) == (uint)el.Unit.BattleAlliance;
                        // Friends count only with includeFriends and bit 8 set: for alliance 2,
                        // info 0x102 blocks and 0x002 does not. Rectangles are never passed over
                        // here.
                        if (friend && (!includeFriends || (p.Info & 0x100) == 0))
                            continue;
                    }
                    // Distance is measured to the proxy's centre, so a building is ranked by its
                    // middle, not its nearest wall.
                    float d = (p.Pos - pos).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = p.Item;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The items a missile moving from a to b passes through below their tops, nearest to a
        /// first; soldiers of the firing unit are passed over.
        /// </summary>
        public List<CollidableItem> GetAllIntersectedByLine(Vector3 a, Vector3 b, GameUnit firingUnit)
        {
            List<KeyValuePair<float, CollidableItem>> hits = new List<KeyValuePair<float, CollidableItem>>();
            Vector2 a2 = new Vector2(a.x, a.z), b2 = new Vector2(b.x, b.z);
            Vector2 min = Vector2.Min(a2, b2), max = Vector2.Max(a2, b2);
            foreach (List<Proxy> cell in CellsIn(min - Vector2.one * CellSize, max + Vector2.one * CellSize))
            {
                foreach (Proxy p in cell)
                {
                    // Skips items already hit through another cell.
                    if (hits.Exists(x => x.Value == p.Item))
                        continue;
                    ElementController el = p.Item.GetElement();
                    // Soldiers of the firing unit and of inactive elements are passed over; items
                    // with no element are always tested.
                    if (el != null && (el.Unit == firingUnit || el.Inactive))
                        continue;
                    float t = FirstTouch(p, a2, b2);
                    if (t < 0f)
                        continue;
                    // The missile's height where it first touches the item, stepped linearly from
                    // a.y to b.y. A missile above ItemTop there goes over: going from height 10 to
                    // 0 and touching at t 0.4, it is at 6.
                    float height = Mathf.Lerp(a.y, b.y, t);
                    if (height <= p.Item.ItemTop)
                        hits.Add(new KeyValuePair<float, CollidableItem>(t, p.Item));
                }
            }
            hits.Sort((x, y) => x.Key.CompareTo(y.Key));
            return hits.ConvertAll(x => x.Value);
        }

        public CollidableItem GetFirstIntersectionOnLine(Vector3 a, Vector3 b, GameUnit firingUnit)
        {
            List<CollidableItem> hits = GetAllIntersectedByLine(a, b, firingUnit);
            return hits.Count > 0 ? hits[0] : null;
        }

        /// <summary>How far along a-b (0 to 1) the segment first touches the item, -1 when it misses.</summary>
        static float FirstTouch(Proxy p, Vector2 a, Vector2 b)
        {
            if (!p.IsRect)
            {
                // Where the segment first enters the circle: |a + t(b - a) - centre| = radius.
                Vector2 d = b - a, f = a - p.Pos;
                float qa = Vector2.Dot(d, d), qb = 2f * Vector2.Dot(f, d), qc = Vector2.Dot(f, f) - p.Radius * p.Radius;
                // a is inside or on the circle, so the segment touches from its start.
                if (qc <= 0f)
                    return 0f;
                float disc = qb * qb - 4f * qa * qc;
                // Either a zero-length segment outside the circle, or a line that misses it.
                if (qa == 0f || disc < 0f)
                    return -1f;
                // The smaller root is the entry point. For a (0,0), b (10,0), centre (5,0) and
                // radius 1: qa 100, qb -100, qc 24, disc 400, so t = (100 - 20) / 200 = 0.4, the
                // point (4, 0). A circle wholly behind a or beyond b gives -1.
                float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                return t >= 0f && t <= 1f ? t : -1f;
            }
            const int steps = 16;
            // Rectangles are sampled at the 17 points t = 0, 1/16, ..., 1 with radius 0, so t
            // comes in sixteenths and breaches are honoured.
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                if (Overlaps(p, Vector2.Lerp(a, b, t), 0f))
                    return t;
            }
            return -1f;
        }
    }
}
