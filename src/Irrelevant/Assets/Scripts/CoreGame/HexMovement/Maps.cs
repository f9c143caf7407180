using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement
{
    /// <summary>
    /// Core logic and basic map for an object that can decide for every hex whether it is inside some absolute set or not.
    /// 
    /// Implementation specifics:
    /// The normal map that encodes the current set is divided into blocks 4x4 hexes in size. 
    /// Additionally there is an area map, that tells whether any hex in the block is contained in the set.
    /// This way it is possible to rule out large areas of the map very quickly.
    /// </summary>
    public abstract class MapBase
    {
        /// <summary>
        /// Side length, in hexes, of one square block of the area map; a map 10 wide has 3 block
        /// columns, the last holding only 2 real columns.
        /// </summary>
        protected const int AREA_SIZE = 4;

        protected int width;
        protected int areaWidth;
        protected int height;
        protected int areaHeight;
        protected BitArray presenceMap;
        protected BitArray areaMap;

        protected MapBase()
        {
        }

        /// <summary>
        /// Must run before any query or update, since both bit arrays are sized from the current
        /// map here; a later change of map size needs another call.
        /// </summary>
        public void InitForNewMap()
        {
            SMap map = SMap.Current;
            width = map.Width;
            height = map.Height;
            presenceMap = new BitArray(width * map.Height);
            // Rounded up so a partial block at the right or bottom edge still gets an area bit.
            areaWidth = Utils.DivideRoundingUp(width, AREA_SIZE);
            areaHeight = Utils.DivideRoundingUp(map.Height, AREA_SIZE);
            areaMap = new BitArray(areaWidth * areaHeight);
        }

        /// <summary>
        /// Very fast! Returns true if any game entity is present in the hex.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public bool InHex(SPos pos)
        {
            // Row-major index y * width + x; coordinates are not range-checked, so a position off
            // the map goes out of the array or wraps into another row.
            return presenceMap[pos.Y * width + pos.X];
        }

        /// <summary>
        /// Convenience method.
        /// </summary>
        public bool InHex(int x, int y)
        {
            return presenceMap[y * width + x];
        }

        /// <summary>
        /// Verifies if any hexes in the given range are in the map, including the center hex.
        /// </summary>
        /// <param name="pos">Base position.</param>
        /// <param name="range">Max valid distance from the hex.</param>
        /// <returns></returns>
        public bool InRange(SPos pos, int range)
        {
            // Bounds of the block rectangle around the square of radius range; the upper ends are
            // rounded up, so the scan may take one extra block on the high side, and the loops
            // below cap it at the map size.
            int ax1 = (pos.X - range) / AREA_SIZE;
            int ax2 = (pos.X + range + AREA_SIZE - 1) / AREA_SIZE;
            int ay1 = (pos.Y - range) / AREA_SIZE;
            int ay2 = (pos.Y + range + AREA_SIZE - 1) / AREA_SIZE;
            // Integer division truncates toward zero, so a negative left or top edge already gives
            // block 0 for small overshoots; the clamp covers larger ranges that would give a
            // negative block.
            if (ax1 < 0)
                ax1 = 0;
            if (ay1 < 0)
                ay1 = 0;
            // With the whole search inside one block, the area bit is not checked and the block's
            // hexes are scanned directly.
            if (ax1 == ax2 && ay1 == ay2)
                return AnyInPresenceMapBlock(ax1, ay2, pos, range);
            for (int ay = ay1; ay <= ay2 && ay < areaHeight; ay++)
            {
                int yAreaOffset = ay * areaWidth;
                for (int ax = ax1; ax <= ax2 && ax < areaWidth; ax++)
                {
                    // An area bit that is off means no hex in the block is set, so the whole 4x4
                    // block is skipped.
                    if (areaMap[yAreaOffset + ax])
                    {
                        if (AnyInPresenceMapBlock(ax, ay, pos, range))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports only the area bit for the block holding patchPos, so a true result means some
        /// hex in that 4x4 block is set, not necessarily patchPos itself.
        /// </summary>
        public bool AnyInPatch(SPos patchPos)
        {
            int ax = patchPos.X / AREA_SIZE;
            int ay = patchPos.Y / AREA_SIZE;
            return areaMap[ay * areaWidth + ax];
        }

        /// <summary>
        /// Verifies if any of the given hexes is present in the map.
        /// </summary>
        /// <param name="hexes">Any collection of hexes. The center hex of the move.</param>
        /// <returns></returns>
        public bool InHexes(List<SPos> hexes)
        {
            // Returns on the first set hex, so the order of the list only affects speed; an empty
            // list gives false.
            for (int i = 0, count = hexes.Count; i < count; i++)
            {
                SPos p = hexes[i];
                if (presenceMap[p.Y * width + p.X])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Both arrays are cleared together so an area bit never stays on for a block with no set
        /// hex.
        /// </summary>
        public void Clear()
        {
            presenceMap.SetAll(false);
            areaMap.SetAll(false);
        }

        /// <summary>
        /// The area bit is recomputed from the whole block rather than just cleared, because other
        /// hexes in the same block may still be set.
        /// </summary>
        protected void ProtectedAllItemsRemovedAt(SPos pos)
        {
            //set the presence bit off
            presenceMap.Set(pos.Y * width + pos.X, false);
            //check whether any bit in the block is still set (and default to false if not)
            int blockX = (pos.X / AREA_SIZE) * AREA_SIZE;
            int blockY = (pos.Y / AREA_SIZE) * AREA_SIZE;
            bool blockLit = false;
            // The outer loop stops once a set hex is found; the inner break only leaves the row.
            for (int y = blockY; (y < blockY + AREA_SIZE) && (y < height) && (!blockLit); y++)
            {
                for (int x = blockX; x < blockX + AREA_SIZE && x < width; x++)
                {
                    if (presenceMap[y * width + x])
                    {
                        blockLit = true;
                        break;
                    }
                }
            }
            areaMap.Set((pos.Y / AREA_SIZE) * areaWidth + (pos.X / AREA_SIZE), blockLit);
        }

        /// <summary>
        /// Setting a hex always lights its block, which keeps the area map a superset of the
        /// presence map.
        /// </summary>
        protected void ProtectedSetItemAt(SPos pos)
        {
            presenceMap.Set(pos.Y * width + pos.X, true);
            areaMap.Set((pos.Y / AREA_SIZE) * areaWidth + (pos.X / AREA_SIZE), true);
        }
       
        /// <summary>
        /// Helper method for area map. Given coords are in blocks scale.
        /// </summary>
        /// <param name="ax"></param>
        /// <param name="ay"></param>
        /// <param name="pos"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        protected bool AnyInPresenceMapBlock(int ax, int ay, SPos pos, int range)
        {
            // Block coordinates are turned back into the first hex of the block; the bounds checks
            // below trim blocks that run past the right or bottom edge.
            int x = ax * AREA_SIZE;
            int y0 = ay * AREA_SIZE;
            for (int y = y0; y < y0 + AREA_SIZE && y < height; y++)
            {
                int yOffset = y * width;
                for (int x0 = x; x0 < x + AREA_SIZE && x0 < width; x0++)
                {
                    if (presenceMap[yOffset + x0])
                    {
                        // Distance on the hex grid from the search center decides membership, so
                        // hexes in the corners of the scanned square can still be excluded.
                        if (pos.Distance(new SPos(x0, y))
                            <= range)
                            return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Presence-only map with no stored items; one removal call clears the hex whatever was added
    /// before.
    /// </summary>
    public class PresenceMap : MapBase
    {
        public PresenceMap()
        {
        }

        public void SetItemAt(SPos pos)
        {
            base.ProtectedSetItemAt(pos);
        }

        public void SetItemAt(int x, int y)
        {
            base.ProtectedSetItemAt(new SPos(x, y));
        }

        public void AllItemsRemovedAt(int x, int y)
        {
            base.ProtectedAllItemsRemovedAt(new SPos(x, y));
        }

        public void AllItemsRemovedAt(SPos pos)
        {
            base.ProtectedAllItemsRemovedAt(pos);
        }

        /// <summary>
        /// Very fast! Returns true if any game entity is present in the hex.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool this[SPos p]
        {
            get { return presenceMap[p.Y * width + p.X]; }
            // Assigning false clears the hex and recomputes its block's area bit; assigning true
            // sets both bits.
            set
            {
                if (value)
                    SetItemAt(p);
                else
                    AllItemsRemovedAt(p);
            }
        }
    }

    /// <summary>
    /// Sparse 2D map of <typeparamref name="T"/>. Can contain multiple items per hex.
    /// </summary>
    public class SparseOccupationMap<T> : MapBase where T : class
    {

        /// <summary>
        /// A hex with one item keeps it here; a hex with several keeps null here and the items in
        /// multimap under the same key, so null in map is the marker for an overflowed hex.
        /// </summary>
        Dictionary<int, T> map;
        Dictionary<int, List<T>> multimap;

        public SparseOccupationMap()
        {

        }

        public void InitForNewMap()
        {
            base.InitForNewMap();
            map = new Dictionary<int, T>(100);
            multimap = new Dictionary<int, List<T>>(100);
        }

        public void Clear()
        {
            base.Clear();
            map.Clear();
            multimap.Clear();
        }

        /// <summary>
        /// The presence bit is set before the dictionaries are touched; adding null as an item
        /// would be stored as the overflow marker without a list behind it.
        /// </summary>
        public void AddItem(T item, SPos pos)
        {
            base.ProtectedSetItemAt(pos);
            int hashKey = pos.GetHashCode();
            T currentItem;
            // Moving from one to two items starts a list in multimap and swaps the single entry
            // for the null marker; later additions only append to that list.
            if (map.TryGetValue(hashKey, out currentItem))
            {
                //key exists
                if (currentItem != null)
                {
                    //1 item exists - overflow it
                    List<T> itemList = new List<T>();
                    itemList.Add(currentItem);
                    itemList.Add(item);
                    multimap.Add(hashKey, itemList);
                    map[hashKey] = null;
                }
                else
                {
                    //overflow
                    //we use null instead of storing anything so that calling the indexer clearly means disinterest in the item that resides there
                    List<T> itemList = multimap[hashKey];
                    itemList.Add(item);
                }
            }
            else
                map.Add(hashKey, item);
        }

        public bool Contains(T item, SPos pos)
        {
            int hashKey = pos.GetHashCode();
            T current;
            if (map.TryGetValue(hashKey, out current))
            {
                if (current == null)
                {
                    //overflow
                    List<T> itemList = multimap[hashKey];
                    return itemList.Contains(item);
                }
                else
                    return current == item;
            }
            return false;
        }

        public void RemoveItem(T item, SPos pos)
        {
            int hashKey = pos.GetHashCode();
            T current;
            if (map.TryGetValue(hashKey, out current))
            {
                if (current == null)
                {
                    //overflow
                    List<T> itemList = multimap[hashKey];
                    // A list is never left with one item: at one it goes back to a single entry in
                    // map, and the presence bit stays set because the hex is still occupied.
                    itemList.Remove(item);
                    if (itemList.Count == 1)
                    {
                        //overflow is gone
                        T single = itemList[0];
                        multimap.Remove(hashKey);
                        map[hashKey] = single;
                    }
                }
                else if (item == current)
                {
                    map.Remove(hashKey);
                    base.ProtectedAllItemsRemovedAt(pos);
                }
                else
                {
                    Debugging.MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item.ToString());
                }
            }
            else
            {
                Debugging.MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item.ToString());
            }
        }

        public int GetNumberAt(SPos pos)
        {
            // The presence bit is checked first so empty hexes answer without a dictionary lookup.
            if (!presenceMap[pos.Y * width + pos.X])
                return 0;

            int hashKey = pos.GetHashCode();
            T current;
            if (map.TryGetValue(hashKey, out current))
            {
                if (current != null)
                    return 1;
                else
                {
                    List<T> itemList = multimap[hashKey];
                    return itemList.Count;
                }
            }
            return 0;
        }

        /// <summary>
        /// Be careful not to modify the map when iterating through the iterator.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public T GetFirst(SPos pos)
        {
            // For an overflowed hex the first item is the earliest still in the list, in order of
            // addition.
            int hashKey = pos.GetHashCode();
            T current;
            if (map.TryGetValue(hashKey, out current))
            {
                if (current != null)
                    return current;
                else
                {
                    List<T> itemList = multimap[hashKey];
                    return itemList[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Be careful not to modify any hexes in the map when using the iterator.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public IEnumerable<T> GetAll(SPos pos)
        {
            // Yields items straight from the stored list, so adding or removing at this hex while
            // enumerating can invalidate the enumeration.
            int hashKey = pos.GetHashCode();
            T current;
            if (map.TryGetValue(hashKey, out current))
            {
                if (current != null)
                    yield return current;
                else
                {
                    List<T> itemList = multimap[hashKey];
                    foreach (T item in itemList)
                        yield return item;
                }
            }
        }

        /// <summary>
        /// Returns a new list instance with everything in it.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public List<T> GetListOfAll(SPos pos)
        {
            // Always returns a new list, so the caller may change it or the map freely; an empty
            // hex gives an empty list.
            int hashKey = pos.GetHashCode();
            T current;
            if (map.TryGetValue(hashKey, out current))
            {
                if (current != null)
                    return new List<T>(1) { current };
                else
                {
                    List<T> itemList = multimap[hashKey];
                    return new List<T>(itemList);
                }
            }
            return new List<T>(0);
        }

        /// <summary>
        /// Analogous to <see cref="InRange"/>. Returns all sparse items in given range (including the center hex).
        /// </summary>
        /// <param name="startPos"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        public List<T> GetAllInRange(SPos startPos, int range)
        {
            List<T> all = new List<T>();
            // Same block scan as InRange, but it collects every item on each hex within range
            // instead of stopping at the first hit.
            int ax1 = (startPos.X - range) / AREA_SIZE;
            int ax2 = (startPos.X + range + AREA_SIZE - 1) / AREA_SIZE;
            int ay1 = (startPos.Y - range) / AREA_SIZE;
            int ay2 = (startPos.Y + range + AREA_SIZE - 1) / AREA_SIZE;
            Utils.ClampMin(ref ax1, 0);
            Utils.ClampMin(ref ay1, 0);
            // Results come in block order, row by row within each block, not sorted by distance.
            for (int ay = ay1; ay <= ay2 && ay < areaHeight; ay++)
            {
                int yAreaOffset = ay * areaWidth;
                for (int ax = ax1; ax <= ax2 && ax < areaWidth; ax++)
                {
                    if (!areaMap[yAreaOffset + ax])
                        continue;

                    int y0 = ay * AREA_SIZE;
                    int x0 = ax * AREA_SIZE;
                    for (int y = y0; y < y0 + AREA_SIZE && y < height; y++)
                    {
                        int yOffset = y * width;
                        for (int x = x0; x < x0 + AREA_SIZE && x < width; x++)
                        {
                            if (presenceMap[yOffset + x])
                            {
                                SPos testPos = new SPos(x, y);
                                if (startPos.Distance(testPos)
                                    <= range)
                                {
                                    all.AddRange(GetListOfAll(testPos));
                                }
                            }
                        }
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// Analogous to <see cref="GetAllInRange"/>. More efficient, but you cannot modify the collection while enumerating.
        /// </summary>
        public IEnumerable<T> EnumerateAllInRange(SPos startPos, int range)
        {
            // Lazy version of GetAllInRange: nothing is copied, so the map must stay unchanged
            // until enumeration ends or stops.
            int ax1 = (startPos.X - range) / AREA_SIZE;
            int ax2 = (startPos.X + range + AREA_SIZE - 1) / AREA_SIZE;
            int ay1 = (startPos.Y - range) / AREA_SIZE;
            int ay2 = (startPos.Y + range + AREA_SIZE - 1) / AREA_SIZE;
            Utils.ClampMin(ref ax1, 0);
            Utils.ClampMin(ref ay1, 0);
            for (int ay = ay1; ay <= ay2 && ay < areaHeight; ay++)
            {
                int yAreaOffset = ay * areaWidth;
                for (int ax = ax1; ax <= ax2 && ax < areaWidth; ax++)
                {
                    if (!areaMap[yAreaOffset + ax])
                        continue;

                    int y0 = ay * AREA_SIZE;
                    int x0 = ax * AREA_SIZE;
                    for (int y = y0; y < y0 + AREA_SIZE && y < height; y++)
                    {
                        int yOffset = y * width;
                        for (int x = x0; x < x0 + AREA_SIZE && x < width; x++)
                        {
                            if (presenceMap[yOffset + x])
                            {
                                SPos testPos = new SPos(x, y);
                                if (startPos.Distance(testPos) <= range)
                                {
                                    int hashKey = testPos.GetHashCode();
                                    T current;
                                    if (map.TryGetValue(hashKey, out current))
                                    {
                                        if (current != null)
                                            yield return current;
                                        else
                                        {
                                            List<T> itemList = multimap[hashKey];
                                            foreach (T item in itemList)
                                                yield return item;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Analogous to <see cref="InRange"/>, but with additional filtering criteria.
        /// </summary>
        /// <param name="pos">Base position.</param>
        /// <param name="range">Max valid distance from the given hex.</param>
        /// <param name="filter">Set this to true for all items needed to pass.</param>
        /// <returns></returns>
        public bool ExistsInRange(SPos pos, int range, Func<T, bool> filter)
        {
            // Stops at the first item passing the filter, so only blocks up to that point are
            // scanned.
            foreach (T item in EnumerateAllInRange(pos, range))
            {
                if (filter(item))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Very fast! Returns true if any game entity is present in the hex.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool this[SPos p]
        {
            get { return presenceMap[p.Y * width + p.X]; }
        }
    }

    /// <summary>
    /// Holds at most one item per hex: adding at a taken hex replaces the old item without any
    /// error.
    /// </summary>
    public class SingleOccupationMap<T> : MapBase where T : class
    {
        Dictionary<int, T> map;

        public SingleOccupationMap() { }

        public void InitForNewMap()
        {
            base.InitForNewMap();
            map = new Dictionary<int, T>(100);
        }

        public void Clear()
        {
            base.Clear();
            map.Clear();
        }

        public void AddItem(T item, SPos pos)
        {
            base.ProtectedSetItemAt(pos);
            int hashKey = pos.GetHashCode();
            map[hashKey] = item;
        }

        public void RemoveItem(T item, SPos pos)
        {
            int hashKey = pos.GetHashCode();
            T current;
            if (map.TryGetValue(hashKey, out current))
            {
                if (item == current)
                {
                    map.Remove(hashKey);
                    // Clearing the presence bit is right here because a hex never holds more than
                    // one item in this map.
                    base.ProtectedAllItemsRemovedAt(pos);
                }
                else
                {
                    Debugging.MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item.ToString());
                }
            }
            else
            {
                Debugging.MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item.ToString());
            }
        }

        /// <summary>
        /// Returns null both for an empty hex and for one where null was stored.
        /// </summary>
        public T Get(SPos pos)
        {
            int hash = pos.GetHashCode();
            T item;
            if(map.TryGetValue(hash, out item))
            {
                return item;
            }
            return null;
        }

        public List<T> GetAllInRange(SPos startPos, int range)
        {
            List<T> all = new List<T>();
            int ax1 = (startPos.X - range) / AREA_SIZE;
            int ax2 = (startPos.X + range + AREA_SIZE - 1) / AREA_SIZE;
            int ay1 = (startPos.Y - range) / AREA_SIZE;
            int ay2 = (startPos.Y + range + AREA_SIZE - 1) / AREA_SIZE;
            if (ay1 < 0)
                ay1 = 0;
            if (ax1 < 0)
                ax1 = 0;
            for (int ay = ay1; ay <= ay2 && ay < areaHeight; ay++)
            {
                int yAreaOffset = ay * areaWidth;
                for (int ax = ax1; ax <= ax2 && ax < areaWidth; ax++)
                {
                    if (!areaMap[yAreaOffset + ax])
                        continue;

                    int y0 = ay * AREA_SIZE;
                    int x0 = ax * AREA_SIZE;
                    for (int y = y0; y < y0 + AREA_SIZE && y < height; y++)
                    {
                        int yOffset = y * width;
                        for (int x = x0; x < x0 + AREA_SIZE && x < width; x++)
                        {
                            if (presenceMap[yOffset + x])
                            {
                                SPos testPos = new SPos(x, y);
                                if (startPos.Distance(testPos)
                                    <= range)
                                {
                                    T item = Get(testPos);
                                    // Each hex holds one item, so this check only removes an item
                                    // found at several hexes; List.Contains makes the whole call
                                    // quadratic in the number of items found.
                                    if (!all.Contains(item))
                                        all.Add(item);
                                }
                            }
                        }
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// Very fast! Returns true if anything is present in the hex.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool this[SPos p]
        {
            get { return presenceMap[p.Y * width + p.X]; }
        }
    }
}
