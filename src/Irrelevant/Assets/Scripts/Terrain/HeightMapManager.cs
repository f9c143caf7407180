/*
 * Builds terrain height grids for 4x4 patches of hex-offset squares from per-terrain heightmap
 * textures, and answers height, slope and normal queries by bilinear interpolation over those
 * grids. Every query finds its patch and fetches the patch grid through GetHeightsForPatch. That
 * method serves the grid from an LRU cache under a reader/writer lock, or builds it with
 * FillHeightsForPatch, and the query then hands it back with ReleaseCachedHeights. Apparent
 * heights follow the current player's fog of war and come in four resolutions; true heights use
 * full resolution only. Init must run before SetMap, which sizes the patch-to-slot tables every
 * lookup needs.
 */
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// All state is static and shared, and the patch tables hold data for one map at a time, the
    /// one last passed to SetMap.
    /// </summary>
    static class HeightMapManager
    {
        /// <summary>
        /// Sea surface height, overwritten by Init. GetSquareHeights keeps land at least 0.1 above
        /// it, and the Limited queries use it as their floor.
        /// </summary>
        public static float SeaLevel = 4.0f;
        public static float DefaultLandLevel = 6.0f;
        /// <summary>
        /// Init always places it 1.2 below SeaLevel; the Wading queries use it as their floor.
        /// </summary>
        public static float WadingLevel = 3.0f;
        /// <summary>
        /// Multiplier from heightmap byte values to world height: a byte b becomes b * heightScale.
        /// </summary>
        public static float heightScale = 0.1f;
        /// <summary>
        /// Init sets this to the tallest height a byte can encode plus 10, e.g. 0.1 * 255 + 10 =
        /// 35.5.
        /// </summary>
        public static float HighestTerrain = 70.0f;
	    /// <summary>
	    /// Full-resolution points per square side in the heightmap textures and in level 0 of the
	    /// cache; every source coordinate is square index * PointsPerSquare plus an offset.
	    /// </summary>
	    public const int PointsPerSquare = 16;

        // Distances over which terrain heights are blended towards embedded meshes
        public const float embeddedXBlendDist = 24f;
        /// <summary>
        /// 24 scaled by the same ratio as SquareDepth to SquareWidth (about 0.866), so the blend
        /// reach is proportionate along both axes.
        /// </summary>
        public const float embeddedYBlendDist = 20.784609f;

        // Size of a single square and of a 4x4 patch of squares in world units
        private const float SquareWidth = 64f;
        /// <summary>
        /// Rows are SquareWidth times about 0.866 apart; odd rows are shifted half a square right
        /// in the patch grids, giving a hex layout.
        /// </summary>
        private const float SquareDepth = 55.425625f;
        /// <summary>
        /// PatchWidth = 4 * SquareWidth and PatchDepth = 4 * SquareDepth; world coordinates divided
        /// by these give patch indices.
        /// </summary>
        private const float PatchWidth = 256f;
        private const float PatchDepth = 221.7025f;

        // These are offsets for each surround hex.  There are 6 directions where each direction
        // has 2 hex offsets.
        private static int[] surroundingOffsets = new int [] {
            -1,-1,  //  0
             0,-1,  //  0
            -1, 0,  //  1
             1, 0,  //  1
            -1, 1,  //  2
             0, 1,  //  2
        };

        // all these give offsets for hexes where a given direction is present
        private static int[] yOffsets = new int[] {
            8, 8, 0, 0, 0, 0
        };

        /// <summary>
        /// yOffsets and xOffsets give, per direction index, where the blended half of a neighbour
        /// square starts, in full-resolution points; xPoints and yPoints give its size. For
        /// example, direction 3 covers columns 0 to 7 of the neighbour and direction 0 covers rows
        /// 8 to 15. FillHeightsForPatch divides all four by the sampling step.
        /// </summary>
        private static int[] xOffsets = new int[] {
            0, 0, 8, 0, 0, 0
        };

        /// <summary>
        /// Width of each direction's blend region: 16 points for the four diagonal neighbours, 8
        /// for the two in the same row.
        /// </summary>
        private static int[] xPoints = new int[] {
            16, 16,  8,  8, 16, 16 
        };

        /// <summary>
        /// Height of the blend region: 8 rows for diagonal neighbours, a full 16 for the two in the
        /// same row.
        /// </summary>
        private static int[] yPoints = new int[] {
            8, 8, 16, 16, 8,  8
        };

        /// <summary>
        /// Start (x, y) of each direction's region inside hexBlendMap, in full-resolution points;
        /// with the sizes above, the six regions sit around the edges of the first 32x32 points of
        /// that map.
        /// </summary>
        private static int[] blendMapOffsets = new int[] {
            0,  0,
           16,  0,
            0,  8,
           24,  8,
            0, 24, 
           16, 24,
        };

        // height map data
        static byte[][] heightMaps;
	    /// <summary>
	    /// Loaded the same way as heightMaps, from TerrainType.CoastmapNames; entries for empty
	    /// names stay null.
	    /// </summary>
	    static byte[][] coastMaps;
        /// <summary>
        /// Per heightmap index: [0] texture width, [1] height, [2] width - 1 and [3] height - 1.
        /// ANDing a source coordinate with [2] or [3] wraps it, which repeats the texture correctly
        /// only for power-of-two sizes.
        /// </summary>
        static int[,] heightMapData;
	    /// <summary>
	    /// Blend weights in 0..1 from the blend texture's alpha, indexed [row, column] and read
	    /// through blendMapOffsets.
	    /// </summary>
	    static float[,] hexBlendMap;

        /// <summary>
        /// Map set by SetMap; it supplies the size, the OnMap tests and the terrain of each square.
        /// </summary>
        static SMap sMap;

        // There are 4 levels of resolution of apparent height maps we
        // currently support higher levels (less accurate) can be supported as
        // well
        //      Level zero is full resolution, a PointsPerSquare square of points
        //      representing heights for each square.  All such squares are contiguous so, for
        //      Example, it is very efficient for 'FlyOver' effects for tracing
        //      terrain heights
        //
        //      Level one is 1/2 resolution
        //
        //      Level two is 1/4 resolution
        //
        //      Level three is 1/8 resolution
        private static RefCountedFixedSizeLRUArray<float[,]>[] hmCaches;      // 120, 120, 240, 480
        /// <summary>
        /// cacheMaps[level][patchX, patchY] holds the hmCaches slot of that patch's apparent
        /// heights, or -1 when the patch is not cached; patch indices are square coordinates
        /// divided by 4. indexToPosition holds the reverse link: for each slot, the packed table
        /// cell and flags from SetIndexForPosition, or 0 when the slot is free.
        /// </summary>
        private static short[][,] cacheMaps = new short[4][,];                 // 4 arrays, one entry per patch of 4x4 squares

        // Info needed to determine if cached heightmaps are valid still
        private static uint[][] indexToPosition = new uint[4][];          // 4 arrays of 120,120,240,480

        /// <summary>
        /// Allocates every slot's buffer once and marks all slots free; filling a patch later
        /// reuses these buffers. Must run before any lookup, and Init calls it.
        /// </summary>
        private static void CreateHeightMapCaches()
        {
            // Slot counts are 120, 120, 240 and 480 for levels 0 to 3 (16, 8, 4 and 2 points per
            // square).
            hmCaches = new RefCountedFixedSizeLRUArray<float[,]>[4];
	        hmCaches[0] = new RefCountedFixedSizeLRUArray<float[,]>(120);
	        hmCaches[1] = new RefCountedFixedSizeLRUArray<float[,]>(120);
	        hmCaches[2] = new RefCountedFixedSizeLRUArray<float[,]>(240);
	        hmCaches[3] = new RefCountedFixedSizeLRUArray<float[,]>(480);

	        for (int i = 0; i < 4; i++)
            {

                // CacheMaps are 4x4 because map square extents are extended on both sides with 
                // heights from neighboors
                int pps = i == 0 ? HeightMapManager.PointsPerSquare
                                : i == 1 ? 8
                                        : i == 2 ? 4 : 2;

                // One border point before the patch, 4 * pps inside and 2 after: a 67x67 buffer at
                // pps 16, an 11x11 one at pps 2. GetHeightAtPoint reads cells iOff + 1 and iOff +
                // 2, which this border keeps in range.
                int patchWidth = pps * 4 + 3;
                int patchHeight = pps * 4 + 3;

                for (int j = 0; j < hmCaches[i].Length; j++)
                {
                    // Each slot j gets its own buffer, which is refilled in place whenever the
                    // slot is evicted.
                    hmCaches[i].Set(new float[patchHeight, patchWidth], (short)j);
                }
            }

            for (int i = 0; i < 4; i++)
            {
                indexToPosition[i] = new uint[hmCaches[i].Length];
                for (int j = 0; j < indexToPosition[i].Length; j++)
                {
                    // Zero marks a free slot; CacheInUse and the eviction path in
                    // GetHeightsForPatch depend on it.
                    SetIndexPositionUnused(i, j);
                }
            }
        }
	
	    /// <summary>
	    /// Builds one patch-to-slot table per level plus the true-height table, each sized to the
	    /// map and filled with -1 (not cached). SetMap calls it after the old tables have been
	    /// invalidated.
	    /// </summary>
	    private static void CreateCacheMaps ()
	    {
		    // NOTE - this may need to change if we support hexes larger than 4
		    int width = (sMap.Width + 4 - 1) / 4;
		    // Rounds up so a partial patch at the right or bottom edge still gets an entry; a map
		    // 50 squares wide gives 13 columns.
		    int height = (sMap.Height + 4 - 1) / 4;

            for (int i = 0; i < 4; i++)
            {
                short[,] cacheMap = new short[width, height];

                // NOTE - this may need to change if we support hexes larger than 4
                for (int col = 0; col < width; col++)
                {
                    for (int row = 0; row < height; row++)
                    {
                        cacheMap[col, row] = -1;
                    }
                }

                cacheMaps[i] = cacheMap;
            }

            // Separate table for true heights; its slots come from the level 0 cache, so one slot
            // can be linked from here and from cacheMaps[0].
            trueHeightCacheMap = new short[width, height];

            // NOTE - this may need to change if we support hexes larger than 4
            for (int col = 0; col < width; col++)
            {
                for (int row = 0; row < height; row++)
                {
                    trueHeightCacheMap[col, row] = -1;
                }
            }
        }

        #region Heights with FOW

        /// <summary>
        /// Apparent height at the given resolution, floored at SeaLevel. Water therefore reads as a
        /// flat sea surface, and off-map points, which return 0, read as SeaLevel.
        /// </summary>
        public static float GetApparentLimitedHeightAtPoint(float x, float y, int pps)
        {
            var h = GetHeightAtPoint(x, y, pps, apparentHeights: true);
            if (h < SeaLevel)
                h = SeaLevel;
            return h;
        }

        public static float GetApparentLimitedHeightAtPoint(float x, float y)
        {
            var h = GetHeightAtPoint(x, y, PointsPerSquare, apparentHeights: true);
            if (h < SeaLevel)
                h = SeaLevel;
            return h;
        }

        /// <summary>
        /// Returns the height of the terrain with a minimum limit at the wading level.
        /// Doing it this way instead of with Mathf.Max makes smooth terrain transition between shallow oceans without any bumps
        /// </summary>
        /// <returns>The terrain height.</returns>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        public static float GetApparentWadingHeightAtPoint(float x, float y)
        {
            var h = GetHeightAtPoint(x, y, PointsPerSquare, apparentHeights: true); 

            // Limit the terrain height to the wading level
            if (h < WadingLevel)
                h = WadingLevel;

            return h;
        }

        /// <summary>
        /// Uses world x and z; the map's second axis is the world z axis.
        /// </summary>
        public static float GetApparentHeightAtPoint(UnityEngine.Vector3 worldPos)
        {
            return GetHeightAtPoint(worldPos.x, worldPos.z, PointsPerSquare, apparentHeights: true);
        }

        /// Get the apparent terrain height at the given coordinates
        public static float GetApparentHeightAtPoint(float x, float y)
        {
            return GetHeightAtPoint(x, y, PointsPerSquare, true);
        }

        /// Get the apparent terrain height at the given coordinates
        public static float GetApparentHeightAtPoint(float x, float y, int pps)
        {
            return GetHeightAtPoint(x, y, pps, true);
        }

	    /// <summary>
	    /// Takes the three height differences from the grid cell's corner to its x, y and diagonal
	    /// neighbours in the full-resolution apparent grid. Each is scaled by a constant and made
	    /// absolute, and the largest is returned. Returns 0 off the map or if reading the grid
	    /// fails.
	    /// </summary>
	    public static float GetApparentSlopeAtPoint(float x, float y)
	    {
            int py = (int)Mathf.Floor(y / PatchDepth);
            int px = (int)Mathf.Floor(x / PatchWidth);

            SPos iPatchPos = new SPos(px * 4, py * 4);
            if (!sMap.OnMap(iPatchPos))
            {
                // Off the map!
                return 0;
            }

            float[,] wrappedHeights = GetHeightsForPatch(iPatchPos, PointsPerSquare, apparentHeights: true);

            // Converts to grid units: 0.25 = 16 points / 64 units and 0.28867513 = 16 /
            // SquareDepth; e.g. x = 300 lies in patch 1 and gives ox = (300 - 256) * 0.25 = 11.
            float ox = (x - px * PatchWidth) * 0.25f;
            float oy = (y - py * PatchDepth) * 0.28867513f;

            int iOffX = (int)Mathf.Floor(ox);
            int iOffY = (int)Mathf.Floor(oy);
            float slope = 0;

            try
            {
		        // The +1 skips the border column and row that FillHeightsForPatch writes before
		        // the patch.
		        float h1 = wrappedHeights [iOffY + 1, iOffX + 1];
		        float h2 = wrappedHeights [iOffY + 1, iOffX + 2];
		        float h3 = wrappedHeights [iOffY + 2, iOffX + 1];
		        float h4 = wrappedHeights [iOffY + 2, iOffX + 2];

                float slope1 = (h2 - h1) * PointsPerSquare / SquareDepth;
                float slope2 = (h3 - h1) * PointsPerSquare / SquareDepth;
                float slope3 = (h4 - h1) * PointsPerSquare / 5068.5435f;

                slope1 = Mathf.Abs(slope1);
                slope2 = Mathf.Abs(slope2);
                slope3 = Mathf.Abs(slope3);

                slope = Mathf.Max (slope1, Mathf.Max (slope2, slope3));

	        }

            catch
            {
                // On failure slope stays 0, and the patch is still released below.
                UnityEngine.Debug.Log  ("Error Getting Slope x = " + x + " y = " + y + " px " + px + " py " + py + " ox " + ox + " oy " + oy + " iOffX " + iOffX + " iOffY " + iOffY);
                string s1 = "Error Getting Slope x = " + x + " y = " + y + " px " + px + " py " + py + " ox " + ox + " oy " + oy + " iOffX " + iOffX + " iOffY " + iOffY;
		        MyDebug.Error ("Terrain", s1);
            }

            // Every GetHeightsForPatch lookup is paired with a release of the same patch, level
            // and mode; this one runs even after the catch.
            ReleaseCachedHeights(iPatchPos, PointsPerSquare, apparentHeights: true);

	        return slope;
	    }

        /// <summary>
        /// Takes central differences one grid point apart on each axis (4 = 64 / 16, 3.4641016 =
        /// SquareDepth / 16), costing four full height lookups.
        /// </summary>
        public static UnityEngine.Vector3 GetApparentNormalAtPoint(float x, float y)
        {
            const float distX = 4f;
            const float distY = 3.4641016f;

            var h0 = GetHeightAtPoint(x - distX, y, PointsPerSquare, apparentHeights: true);
            var h1 = GetHeightAtPoint(x + distX, y, PointsPerSquare, apparentHeights: true);
            var h2 = GetHeightAtPoint(x, y - distY, PointsPerSquare, apparentHeights: true);
            var h3 = GetHeightAtPoint(x, y + distY, PointsPerSquare, apparentHeights: true);

		    UnityEngine.Vector3 tangent = new UnityEngine.Vector3 (2 * distX, h1 - h0, 0);
		    UnityEngine.Vector3 biTangent = new UnityEngine.Vector3 (0, h3 - h2, 2 * distY);

            // Crossing the bitangent with the tangent gives a y component of 4 * distX * distY >
            // 0, so the normal points up; flat ground yields (0, 1, 0).
            UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(biTangent, tangent); 
		    normal.Normalize ();

		    return normal;
	    }
	
        #endregion

        #region Heights without FOW

        /// <summary>
        /// Gets the terrain height at a position (absolute heights - not what the player sees due to FOW)
        /// </summary>
        /// <returns>The true height at point.</returns>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        public static float GetTrueHeightAtPoint(float x, float y)
        {
            return GetHeightAtPoint(x, y, PointsPerSquare, apparentHeights: false);
        }

        /// <summary>
        /// True height floored at WadingLevel; off-map points, which return 0, read as WadingLevel
        /// whenever that is above 0.
        /// </summary>
        public static float GetTrueWadingHeightAtPoint(float x, float y)
        {
            float h = HeightMapManager.GetHeightAtPoint(x, y, PointsPerSquare, false);
            if (h < WadingLevel)
                h = WadingLevel;

            return h;
        }

        public static float GetTrueWadingHeightAtPoint(UnityEngine.Vector2 p)
        {
            return GetTrueWadingHeightAtPoint(p.x, p.y);
        }

        public static float GetTrueWadingHeightAtPoint(UnityEngine.Vector3 p)
        {
            return GetTrueWadingHeightAtPoint(p.x, p.z);
        }

        /// <summary>
        /// True height floored at SeaLevel.
        /// </summary>
        public static float GetTrueLimitedHeightAtPoint(float x, float y, int pps = HeightMapManager.PointsPerSquare)
        {
            float h = HeightMapManager.GetHeightAtPoint(x, y, PointsPerSquare, false);
            if (h < SeaLevel)
                h = SeaLevel;
            return h;
        }

        public static float GetTrueHeightAtPoint(UnityEngine.Vector3 worldPos)
        {
            return GetHeightAtPoint(worldPos.x, worldPos.z, PointsPerSquare, apparentHeights: false);
        }
	    #endregion

	
	    /// <summary>
	    /// Shared core of all the point queries. Picks the 4x4 patch containing (x, y), fetches its
	    /// grid at the given resolution and interpolates bilinearly between the four surrounding
	    /// points. Returns 0 when the patch corner is off the map, including any negative
	    /// coordinate.
	    /// </summary>
	    static float GetHeightAtPoint (float x, float y, int pps, bool apparentHeights)
        {
	        int py = (int)Mathf.Floor(y / PatchDepth);
		    int px = (int)Mathf.Floor(x / PatchWidth);

            // The patch corner in square coordinates is always a multiple of 4; GetHeightsForPatch
            // divides it back to the table cell.
            int patchX = px * 4;
            int patchY = py * 4;
		
            SPos iPatchPos = new SPos(patchX, patchY);
            if (!sMap.OnMap(iPatchPos))
		    {
			    // Off the map!
                return 0;
		    }

		    float [,] wrappedHeights = GetHeightsForPatch (iPatchPos, pps, apparentHeights);
		
		    // Grid coordinates are pps points per 64 units across and per SquareDepth down. At pps
		    // 16, x = 300, y = 100 gives px 1, py 0, ox = 44 * 0.25 = 11 and oy = 100 * 16 / 55.43
		    // ≈ 28.87, so iOffX is 11 and iOffY is 28.
		    float ox = (x - px*PatchWidth) * (pps / 64.0f);
		    float oy = (y - py*PatchDepth) * (pps / SquareDepth);

		    int iOffX = (int)Mathf.Floor(ox);
		    int iOffY = (int)Mathf.Floor(oy);

            float h = 0;

       		try
       		{
		        // In the example this reads [29,12], [29,13], [30,12] and [30,13]. Odd-row shifts
		        // are already built into the grid, so world x maps linearly to columns.
		        float h1 = wrappedHeights [iOffY + 1, iOffX + 1];
		        float h2 = wrappedHeights [iOffY + 1, iOffX + 2];
		        float h3 = wrappedHeights [iOffY + 2, iOffX + 1];
		        float h4 = wrappedHeights [iOffY + 2, iOffX + 2];
		
		        // Fractions inside the cell (0 and 0.87 in the example) weight first along x, then
		        // along y.
		        float deltaX = ox - iOffX;
		        float deltaY = oy - iOffY;

		        float h12 = h1 * (1.0f - deltaX) + h2 * deltaX;
		        float h34 = h3 * (1.0f - deltaX) + h4 * deltaX;

		        h = h12 * (1.0f - deltaY) + h34 * deltaY;
	        }
            catch
            {
                // On failure h stays 0 and the patch is still released.
                UnityEngine.Debug.Log("Error Getting Height x = " + x + " y =  px " + px + " py " + py + " ox " + ox + " oy " + oy + " iOffX " + iOffX + " iOffY " + iOffY);
                string s1 = "Error Getting Height x = " + x + " y =  px " + px + " py " + py + " ox " + ox + " oy " + oy + " iOffX " + iOffX + " iOffY " + iOffY;
                MyDebug.Error("Terrain", s1);
            }

            ReleaseCachedHeights(iPatchPos, pps, apparentHeights);

		    return h;
	    }

        // Gets the heightmap for the SPos passed in for the given points per square
        public static float[,] GetHeightsForPatch(SPos pos, int pps, bool apparentHeights)
        {
            // Returns the cached grid for the patch whose corner is pos (square coordinates,
            // multiples of 4). A hit takes only the read lock. A miss upgrades to the write lock,
            // evicts the level's least recently used slot, relinks the tables and refills that
            // slot's buffer. The caller must call ReleaseCachedHeights with the same arguments
            // when done.
            float[,] ret = null;

            // True heights always use level 0, the full-resolution cache.
            int lev = apparentHeights ? PpsToLev(pps) : 0;

            // E.g. corner (8, 12) maps to table cell (2, 3).
            int cacheX = pos.X / 4;
            int cacheY = pos.Y / 4;
            var cache = hmCaches[lev];

            syncCache.ReadLock();

            // A level 0 slot can be linked from both tables at once; see the shared case below.
            short index = apparentHeights ? cacheMaps[lev][cacheX, cacheY] : trueHeightCacheMap[cacheX, cacheY];
            if (index != -1)
            {
                // Cache hit
                cache.SetUsed(index);
                syncCache.ReadUnlock();
                return cache[index];
            }

            // Cache miss
            syncCache.ChangeReadToWriteLock();

            // Make sure our assumption above is valid
            short lru = hmCaches[lev].GetLeastRecentlyUsed();
            // The LRU slot may still be linked to another patch. Unlink it from whichever tables
            // its flags name, both for a shared slot, so that no table keeps pointing at a buffer
            // about to be overwritten.
            if (CacheInUse(lev, lru))
            {
                // Invalidate cache appropriately 
                SPos lruPos = GetPositionFromIndex(lev, lru);

                if (CacheWasApparent(lev, lru))
                {
                    cacheMaps[lev][lruPos.X, lruPos.Y] = -1;
                }

                if (CacheWasAbsolute(lev, lru))
                {
                    trueHeightCacheMap[lruPos.X, lruPos.Y] = -1;
                }

            }

            // Flags stored for the slot: apparent or absolute, or both for a shared slot.
            bool makeAbsolute = !apparentHeights;

            // When the player sees the real terrain of this patch and its neighbours at full
            // resolution, one fill serves both tables. apparentHeights is forced true so the fill
            // and the stored flags agree.
            if (lev == 0 && ApparentAndTrueAreSame(pos))
            {
                // use the same cache entry for both true and apparent heights - no need to computer them both independently
                cacheMaps[lev][cacheX, cacheY] = lru;
                trueHeightCacheMap[cacheX, cacheY] = lru;

                makeAbsolute = apparentHeights = true;
            }
            else if (apparentHeights)
            {
                cacheMaps[lev][cacheX, cacheY] = lru;
            }
            else
            {
                trueHeightCacheMap[cacheX, cacheY] = lru;
            }

            // Records the reverse link so a later eviction can unlink the right table cells.
            SetIndexForPosition(lev, lru, new SPos(cacheX, cacheY), apparentHeights, makeAbsolute);
            ret = cache[lru];

           	// Filled while holding the write lock, so a lookup through the tables waits until the
           	// grid is complete.
           	FillHeightsForPatch(ret, pos, pps, apparentHeights);
            
            syncCache.WriteUnlock();
            return ret;
        }
	
        /// <summary>
        /// Maps the direction from source to the adjacent target onto an index into the offset tables
        /// </summary>
        static int GetOffsetTableDir(SPos source, SPos target)
        {
            var dir = SMap.GetDirectionBetweenAdjacent(source, target);

            // Indices match surroundingOffsets: 2 and 3 are the neighbours in the same row (dx -1
            // and +1), 0 and 1 have dy -1, and 4 and 5 have dy +1.
            switch (dir)
            {
            case Direction.East:
			        return 3;
				
                case Direction.West:
			        return 2;
				
                case Direction.NorthEast:
			        return 5;
				
                case Direction.First:
			        return 4;
				
                case Direction.SouthEast:
			        return 1;
				
                case Direction.SouthWest:
			        return 0;
				
                default:
			        MyDebug.Assert(false, "Terrain", "Unknown direction");
			        MyDebug.Assert(false, "Unknown direction");
			        return 0;
            }
        }

        /// <summary>
        /// Gets the width of the height map, in metres, for the given heightmap
        /// </summary>
        /// <returns></returns>
        public static float GetHeightMapWidthMetres(int hmIndex)
        {
            // Pixels per side divided by PointsPerSquare gives squares, times the square size
            // gives units: 512 pixels wide is 32 squares or 2048 units. An index whose texture
            // never loaded has width 0.
            int widthPixels = heightMapData[hmIndex, 0];
            int iNumHexesWide = widthPixels/HeightMapManager.PointsPerSquare;
            float widthMetres = iNumHexesWide * SquareWidth;

            return widthMetres;
        }

        /// <summary>
        /// Gets the height of the height map, in metres, for the given heightmap
        /// </summary>
        /// <returns></returns>
        public static float GetHeightMapDepthMetres(int hmIndex)
        {
            // E.g. 512 pixels deep is 32 squares, 32 * 55.425625 ≈ 1773.6 units.
            int depthPixels = heightMapData[hmIndex, 1];
            int iNumHexesDeep = depthPixels/HeightMapManager.PointsPerSquare;
            float depthMetres = iNumHexesDeep * SquareDepth;

            return depthMetres;
        }

        /// <summary>
        /// Returns the UV coordinate for the given world pos for the desired heightmap.
        /// </summary>
        /// <returns></returns>
        public static Vector2 GetTerrainUVForWorldPos(int heightMapIndex, float x, float z)
        {
            // Divides by the heightmap's world extent. An index with no loaded texture has zero
            // extent, and float division then gives infinity or NaN rather than throwing.
            int widthPixels = heightMapData[heightMapIndex, 0];
            int depthPixels = heightMapData[heightMapIndex, 1];

            int numHexesWide = widthPixels/HeightMapManager.PointsPerSquare;
            int numHexesDeep = depthPixels/HeightMapManager.PointsPerSquare;

            float widthMetres = numHexesWide * SquareWidth;
            float depthMetres = numHexesDeep * SquareDepth;

            return new Vector2(x / widthMetres, z / depthMetres);
        }

        /// <summary>
        /// Gets the world pos for the given UV on the whole terrain.  This is suitable for passing into the GetHeightAtPoint, etc
        /// functons in this class
        /// </summary>
        /// <returns></returns>
        public static Vector3 GetWorldPosForTerrainUV(int heightMapIndex, float u, float v)
        {
            // Inverse of GetTerrainUVForWorldPos; y is left at 0 for a height query to fill.
            int widthPixels = heightMapData[heightMapIndex, 0];
            int depthPixels = heightMapData[heightMapIndex, 1];

            int numHexesWide = widthPixels/HeightMapManager.PointsPerSquare;
            int numHexesDeep = depthPixels/HeightMapManager.PointsPerSquare;

            float widthMetres = numHexesWide * SquareWidth;
            float depthMetres = numHexesDeep * SquareDepth;

            return new Vector3(u * widthMetres, 0, v * depthMetres);
        }

        /// <summary>
        /// Zeroes each point in the first PointsPerSquare rows and columns of heights whose mask
        /// bit is set; the mask is indexed [column, row] while heights is [row, column].
        /// </summary>
        public static void SetWaterLevels(float [,] heights, BitMask wm)
        {
            for (int i = 0; i < PointsPerSquare; i++)
            {
                for (int j = 0; j < PointsPerSquare; j++)
                {
                    if (wm[j, i])
                    {
                        heights[i, j] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as SetWaterLevels, but masked points are set to SeaLevel.
        /// </summary>
        public static void SetCoastLevels(float [,] heights, BitMask wm)
        {
            for (int i = 0; i < PointsPerSquare; i++)
            {
                for (int j = 0; j < PointsPerSquare; j++)
                {
                    if (wm[j, i])
                    {
                        heights[i, j] = SeaLevel;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a square of float heights into the byte representation used by the heightmaps
        /// </summary>
        public static byte[] ConvertFloatHeightsToBytes(float[,] heights)
        {
            // The input must be exactly PointsPerSquare by PointsPerSquare.
            MyDebug.Assert(heights.GetLength(0) == PointsPerSquare, "Terrain", "Unexpected float array size");
            MyDebug.Assert(heights.GetLength(1) == PointsPerSquare, "Terrain", "Unexpected float array size");
            MyDebug.Assert(heights.GetLength(0) == PointsPerSquare, "Unexpected float array size");
            MyDebug.Assert(heights.GetLength(1) == PointsPerSquare, "Unexpected float array size");

            // Row-major, 256 bytes at 16 points per side; SetHeightsFromBytes reads this same
            // layout.
            byte[] bytes = new byte[PointsPerSquare * PointsPerSquare];

            for (int row = 0; row < PointsPerSquare; row++)
            {
                for (int col = 0; col < PointsPerSquare; col++)
                {
                    // Divides by heightScale and truncates toward zero: at scale 0.1, 6.37 becomes
                    // 63 and reads back as 6.3. Heights outside 0 to 255 * heightScale don't fit
                    // in a byte.
                    byte b = (byte)(heights[row, col] / heightScale);
                    bytes[row * PointsPerSquare + col] = b;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Sets the height constants and builds the caches, loading the heightmaps only on the
        /// first call. Must run before SetMap and any query. Scale 0.1 with waterLevel 4 gives
        /// HighestTerrain 35.5 and WadingLevel 2.8.
        /// </summary>
        public static void Init (float scale, float waterLevel, float baseLandLevel)
        {
            HeightMapManager.heightScale = scale;
            HighestTerrain = scale*255.0f + 10.0f;
            DefaultLandLevel = baseLandLevel;
		    SeaLevel = waterLevel;
		    WadingLevel = SeaLevel - 1.2f;

            if (heightMaps == null)
            {
                LoadHeightmaps ();
            }

            // Recreates every cache slot and marks all of them free on each call.
            CreateHeightMapCaches ();
            RiverHeightmaps.Init ();
        }

        /// <summary>
        /// Clears the old tables first, while their sizes still match the slots they link, and only
        /// then sizes new tables to sm.
        /// </summary>
        public static void SetMap (SMap sm)
        {
            sMap = sm;
            InvalidateCache();
	        CreateCacheMaps ();
        }

        #region Loading

        /// <summary>
        /// Loads the byte heightmaps and coast maps named by TerrainType, indexed as
        /// TerrainType.HeightmapIndex, then the hex blend map. An empty name leaves a null entry
        /// and a zero row in heightMapData.
        /// </summary>
        private static void LoadHeightmaps()
        {
            List<string> heightmapNames = TerrainType.HeightmapNames;
            List<string> coastmapNames = TerrainType.CoastmapNames;

            heightMaps = new byte[heightmapNames.Count][];
            coastMaps = new byte[coastmapNames.Count][];
            heightMapData = new int[heightmapNames.Count, 4];

            // Reused for every texture; LoadHeightMap writes the four size values into it.
            int[] hmData = new int[4];

            for (int i = 0; i < heightmapNames.Count; i++)
            {
                if (!string.IsNullOrEmpty(heightmapNames[i]))
                {
                    heightMaps[i] = LoadHeightMap(heightmapNames[i], hmData);
                    heightMapData[i, 0] = hmData[0];
                    heightMapData[i, 1] = hmData[1];
                    heightMapData[i, 2] = hmData[2];
                    heightMapData[i, 3] = hmData[3];
                }
            }

            for (int i = 0; i < coastmapNames.Count; i++)
            {
                if (!string.IsNullOrEmpty(coastmapNames[i]))
                {
                    coastMaps[i] = LoadHeightMap(coastmapNames[i], hmData);
                }
            }

            hexBlendMap = LoadBlendMap("Terrain/HeightMaps/Hex Blend");

            // Only the byte and float copies are kept after loading.
            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Loads a heightmap texture, returning its alpha channel as bytes.  hmData receives the width,
        /// height and the wrap masks for both
        /// </summary>
        private static byte[] LoadHeightMap(string name, int[] hmData)
        {
            // Reads alpha as 0..255 bytes in Texture2D.GetPixels order, left to right with the
            // bottom row first, so a pixel's index is x + width * y.
            Texture2D texture = Resources.Load(name, typeof(Texture2D)) as Texture2D;
            if (texture == null)
            {
                // A missing texture gives a null entry; GetSquareHeights and BlendHeights then
                // treat that terrain as flat.
                MonoBehaviour.print("Heightmap not found " + name);
                return null;
            }

            Color[] pixels = texture.GetPixels();
            byte[] heights = new byte[pixels.Length];

            for (int i = 0; i < heights.Length; i++)
            {
                // Alpha 1.0 * 256 = 256 is capped at 255; alpha 0.5 gives 128.
                heights[i] = (byte)Mathf.Min(pixels[i].a * 256f, 255f);
            }

            hmData[0] = texture.width;
            hmData[1] = texture.height;
            // Wrap masks, e.g. 511 for a 512-pixel side.
            hmData[2] = hmData[0] - 1;
            hmData[3] = hmData[1] - 1;

            return heights;
        }

        private static float[,] LoadBlendMap(string name)
        {
            Texture2D texture = Resources.Load(name, typeof(Texture2D)) as Texture2D;
            if (texture == null)
            {
                MonoBehaviour.print("Blendmap not found " + name);
                return null;
            }

            Color[] pixels = texture.GetPixels();
            // Indexed [row, column], with row 0 the texture's bottom row as GetPixels returns it.
            float[,] blendMap = new float[texture.height, texture.width];

            int index = 0;
            for (int row = 0; row < texture.height; row++)
            {
                for (int col = 0; col < texture.width; col++)
                {
                    float blend = pixels[index++].a;
                    blendMap[row, col] = blend;
                }
            }

            return blendMap;
        }

        #endregion

        #region Patch generation

        /// <summary>
        /// Fills the heights of a 4x4 patch of squares, including a border of points taken from the neighbouring squares
        /// </summary>
        private static void FillHeightsForPatch(float[,] retHeights, SPos pos, int pps, bool apparentHeights)
        {
            // Works in four stages: per-square heights, edge blends between terrain types,
            // embedded meshes, then the map-edge pulldown. For every square, buffer column k holds
            // source column pos.X * 16 + (k - 1) * step, and rows follow the same rule. Squares
            // drawn from one heightmap therefore line up point for point.
            int patchWidth = 4;
            int patchHeight = 4;
            int arrayWidth = pps * patchWidth + 3;
            int arrayHeight = pps * patchHeight + 3;

            // Fog of war applies only to apparent heights, and only while it is shown and a
            // current player exists.
            bool testExplored = false;
            PlayerKnowledge knowledge = null;

            if (apparentHeights && GameWorldController.ShouldShowFogOfWar() && GameController.CurrentPlayer != null)
            {
                testExplored = true;
                knowledge = GameController.CurrentPlayer.Knowledge;
            }

            // Terrain for the patch with a border of one square on every side
            TerrainType[,] terrains = new TerrainType[patchHeight + 2, patchWidth + 2];
            // Distinct terrain types found in the 6x6 ring; the patch is drawn one type at a time.
            List<TerrainType> terrainTypes = new List<TerrainType>();

            for (int row = 0, y = pos.Y - 1; row < patchHeight + 2; row++, y++)
            {
                for (int col = 0, x = pos.X - 1; col < patchWidth + 2; col++, x++)
                {
                    TerrainType tt;
                    int mapX = x;

                    // A square one column past the left or right map edge borrows the terrain of
                    // the edge column. Anything else off the map, including rows above or below
                    // it, becomes OffMapTT.
                    if (!sMap.OnMap(mapX, y))
                    {
                        if (x == -1)
                        {
                            mapX++;
                        }
                        else if (x == sMap.Width)
                        {
                            mapX--;
                        }
                    }

                    if (sMap.OnMap(mapX, y))
                    {
                        if (testExplored)
                        {
                            // An unexplored square uses UnexploredTT, which is then drawn and
                            // blended as a terrain type of its own.
                            if (knowledge.Explored(mapX, y))
                            {
                                tt = sMap.GetTerrain(mapX, y);
                            }
                            else
                            {
                                tt = TerrainType.UnexploredTT;
                            }
                        }
                        else
                        {
                            tt = sMap.GetTerrain(mapX, y);
                        }
                    }
                    else
                    {
                        tt = TerrainType.OffMapTT;
                    }

                    terrains[row, col] = tt;

                    if (!terrainTypes.Contains(tt))
                    {
                        terrainTypes.Add(tt);
                    }
                }
            }

            // Draw the terrain types in overlay order so higher ones blend over lower ones
            terrainTypes.Sort((a, b) => a.OverlayOrder < b.OverlayOrder ? -1 : a.OverlayOrder == b.OverlayOrder ? 0 : 1);

            // Stride through full-resolution source points: 1, 2, 4 and 8 for pps 16, 8, 4 and 2.
            int step = PointsPerSquare / pps;

            // Ascending overlay order means a neighbour with a lower order already has its own
            // heights written when a higher type blends over it. Types with equal order never
            // blend over each other.
            foreach (TerrainType tt in terrainTypes)
            {
                bool isUnexplored = tt == TerrainType.UnexploredTT;

                // Row -1 gives only its last point row, into buffer row 0. Rows 0 to 3 give pps
                // rows starting at row * pps + 1. Row 4 gives only its first 2 rows, reaching the
                // buffer's last row, 4 * pps + 2.
                for (int row = -1; row < patchHeight + 1; row++)
                {
                    int srcYOffset = 0;
                    int yOff = row * pps + 1;
                    int numPointsY = pps;

                    if (row == patchHeight)
                    {
                        numPointsY = 2;
                    }
                    else if (row < 0)
                    {
                        numPointsY = 1;
                        yOff = 0;
                        srcYOffset = PointsPerSquare - step;
                    }

                    // Patch corners sit on multiples of 4, so local parity equals map parity; row
                    // -1 counts as odd because -1 & 1 is 1.
                    bool oddRow = (row & 1) == 1;

                    for (int col = -1; col < patchWidth + 1; col++)
                    {
                        if (terrains[row + 1, col + 1] != tt)
                        {
                            continue;
                        }

                        bool drawSquare = true;
                        // On odd rows the column 3 square already reaches the buffer's right edge,
                        // so column 4 is not drawn.
                        if (oddRow && col >= patchWidth)
                        {
                            drawSquare = false;
                        }

                        if (drawSquare)
                        {
                            int xOff = col * pps + 1;
                            int numPointsX = pps;
                            int srcXOffset = 0;
                            int riverXOffset = 0;

                            // Odd rows are shifted half a square right in the buffer and read
                            // source from 8 points into the square; at pps 16, column 0 of row 1
                            // starts at buffer column 9.
                            if (oddRow)
                            {
                                srcXOffset = 8;
                                xOff += pps / 2;

                                // Column -1 on an odd row straddles the buffer's left edge, so
                                // only its right pps / 2 + 1 points fit, starting at buffer 0.
                                // River heights are indexed within the square and so take their
                                // own offset, 8 - step, instead of the world-aligned one.
                                if (col == -1)
                                {
                                    xOff = 0;
                                    numPointsX = pps / 2 + 1;
                                    srcXOffset = PointsPerSquare - step;
                                    riverXOffset = 8 - step;
                                }

                                // Column 3 on odd rows takes pps / 2 + 2 points so that it ends
                                // exactly at the buffer width: 3 * pps + 1 + pps / 2 + pps / 2 + 2
                                // = 4 * pps + 3.
                                if (col == patchWidth - 1)
                                {
                                    numPointsX = pps / 2 + 2;
                                }
                            }
                            else if (col < 0)
                            {
                                // Column -1 on an even row supplies just its last point column,
                                // into buffer column 0.
                                xOff = 0;
                                srcXOffset = PointsPerSquare - step;
                                riverXOffset = PointsPerSquare - step;
                                numPointsX = 1;
                            }

                            // Column 4 on an even row fills the last two buffer columns, 4 * pps +
                            // 1 and 4 * pps + 2.
                            if (col == patchWidth)
                            {
                                numPointsX = 2;
                            }

                            SPos squarePos = new SPos(col + pos.X, row + pos.Y);

                            // River squares come from RiverHeightmaps using offsets inside the
                            // square; other terrain samples its wrapped world heightmap in
                            // GetSquareHeights.
                            if (tt.IsRiver)
                            {
                                RiverHeightmaps.GetRiverSquareHeights(retHeights, tt, squarePos, xOff, yOff, numPointsX, numPointsY, step, riverXOffset, srcYOffset);
                            }
                            else
                            {
                                GetSquareHeights(retHeights, tt, squarePos, xOff, yOff, numPointsX, numPointsY, step, srcXOffset, srcYOffset);
                            }
                        }

                        // Below 2 points per square, a half-square blend region would hold no
                        // points.
                        if (pps < 2)
                        {
                            continue;
                        }

                        // Blend this terrain over the edges of neighbouring squares with a lower overlay order
                        for (int dir = 0; dir < 6; dir++)
                        {
                            // Neighbour offset for direction dir. On odd rows the neighbours with
                            // dy of -1 or +1 sit half a square further right, hence dx + 1.
                            int dx = surroundingOffsets[dir * 2];
                            int dy = surroundingOffsets[dir * 2 + 1];

                            if (oddRow && dy != 0)
                            {
                                dx++;
                            }

                            int neighbourRow = row + dy;
                            // Neighbours outside the 6x6 ring, and the undrawn column 4 of an odd
                            // row, have no heights to blend.
                            if (neighbourRow < -1 || neighbourRow > patchHeight)
                            {
                                continue;
                            }

                            bool neighbourOddRow = (neighbourRow & 1) == 1;

                            int neighbourCol = col + dx;
                            if (neighbourCol < -1 || neighbourCol > patchWidth)
                            {
                                continue;
                            }

                            if (neighbourOddRow && neighbourCol > patchWidth - 1)
                            {
                                continue;
                            }

                            TerrainType neighbour = terrains[neighbourRow + 1, neighbourCol + 1];

                            // The same heightmap and offset means the same source heights, so
                            // there is nothing to blend.
                            if (neighbour.HeightmapOffset == tt.HeightmapOffset && neighbour.HeightmapIndex == tt.HeightmapIndex)
                            {
                                continue;
                            }

                            // Only a higher overlay order blends over a lower one; the lower
                            // type's own pass skips this pair.
                            if (tt.OverlayOrder <= neighbour.OverlayOrder)
                            {
                                continue;
                            }

                            // Blending onto a river only touches points at least SeaLevel + 0.51
                            // and uses cubed weights; see BlendHeights.
                            bool waterBlend = neighbour.IsRiver;
                            SPos neighbourPos = new SPos(neighbourCol + pos.X, neighbourRow + pos.Y);

                            // Start and size, at this resolution, of the neighbour's half square
                            // in the buffer. At pps 16, from row 0 column 0 towards direction 3,
                            // the neighbour is (0, 1): offsets (17, 1), 8x16 points, blend map
                            // from (24, 8).
                            int blendYOff = neighbourRow * pps + 1 + yOffsets[dir] / step;
                            int blendXOff = neighbourCol * pps + 1 + xOffsets[dir] / step;
                            int blendPointsX = xPoints[dir] / step;
                            int blendPointsY = yPoints[dir] / step;
                            int srcX = 0;
                            int blendMapX = blendMapOffsets[dir * 2];
                            int blendMapY = blendMapOffsets[dir * 2 + 1];

                            // Odd neighbour rows shift like their squares. Direction 4 from row 0
                            // column 0 gives neighbour row 1, column -1, with blendXOff = -16 + 1
                            // + 8 = -7. The 7 clipped points move the source x to 15 and the blend
                            // map x to 7, leaving 9 points.
                            if (neighbourOddRow)
                            {
                                srcX += 8;
                                blendXOff += pps / 2;

                                if (blendXOff < 0)
                                {
                                    int clip = -blendXOff;
                                    srcX += clip * step;
                                    blendPointsX -= clip;
                                    blendMapX += clip * step;
                                    blendXOff = 0;
                                }
                            }
                            else if (blendXOff < 0)
                            {
                                int clip = -blendXOff;
                                srcX += clip * step;
                                blendMapX += clip * step;
                                blendXOff = 0;
                                blendPointsX -= clip;
                            }

                            // Clip the right and bottom ends to the buffer, then handle a negative
                            // top start the same way as the left.
                            if (blendXOff + blendPointsX > arrayWidth)
                            {
                                blendPointsX = arrayWidth - blendXOff;
                            }

                            if (blendYOff + blendPointsY > arrayHeight)
                            {
                                blendPointsY = arrayHeight - blendYOff;
                            }

                            int srcYClip = 0;
                            if (blendYOff < 0)
                            {
                                int clip = -blendYOff;
                                blendYOff = 0;
                                srcYClip = clip * step;
                                blendMapY += clip * step;
                                blendPointsY -= clip;
                            }

                            // Source start in the blending terrain's own heightmap, wrapped with
                            // its masks, so tt's surface is continued into the neighbour's area.
                            int startY = neighbourPos.Y * PointsPerSquare + yOffsets[dir] + srcYClip;
                            startY &= heightMapData[tt.HeightmapIndex, 3];

                            int startX = neighbourPos.X * PointsPerSquare + srcX + xOffsets[dir];
                            startX &= heightMapData[tt.HeightmapIndex, 2];

                            // Unexplored terrain has no heightmap to sample, so it blends toward
                            // its flat height instead.
                            if (isUnexplored)
                            {
                                BlendUnexplored(retHeights, dir, blendXOff, blendYOff, blendPointsX, blendPointsY, step, blendMapX, blendMapY, waterBlend);
                            }
                            else
                            {
                                BlendHeights(retHeights, tt, startX, startY, blendXOff, blendYOff, blendPointsX, blendPointsY, step, blendMapX, blendMapY, waterBlend);
                            }
                        }
                    }
                }
            }

            // Embedded meshes come after all terrain blending, so their flat footprints override
            // it; the edge pulldown runs last, so it also applies to embed heights at the border.
            pos = AddHeightsForEmbeddedMeshes(retHeights, pos, pps, arrayWidth, arrayHeight, testExplored);
            pos = PullDownHeightsAtEdge(retHeights, pos, pps, patchWidth, patchHeight, arrayWidth, arrayHeight);
        }

        /// <summary>
        /// Lowers the terrain to sea level along the edges of the map
        /// </summary>
        private static SPos PullDownHeightsAtEdge(float[,] retHeights, SPos pos, int pps, int patchWidth, int patchHeight, int arrayWidth, int arrayHeight)
        {
            float seaLevel = SeaLevel;

            // At the left map edge, buffer column 0 is capped at sea level and the next pps / 2
            // columns move toward it with t = 2i / pps. At pps 16, t runs 0, 0.125 up to 0.875, so
            // column 1 is pulled fully to sea level. Only points above sea level change. Buffers
            // are square, so GetLength(1) also gives the row count.
            if (pos.X == 0)
            {
                for (int row = 0; row < retHeights.GetLength(1); row++)
                {
                    if (retHeights[row, 0] > seaLevel)
                    {
                        retHeights[row, 0] = seaLevel;
                    }

                    for (int i = 0; i < pps / 2; i++)
                    {
                        float t = 2f * i / pps;
                        if (retHeights[row, i + 1] > seaLevel)
                        {
                            retHeights[row, i + 1] = retHeights[row, i + 1] * t + seaLevel * (1f - t);
                        }
                    }
                }
            }

            // Right edge, when the patch reaches or passes the map width. Width 50, pos.X 48 and
            // pps 16 give overhang 2, blendStart 67 - 32 - 8 - 1 = 26 and edge 34; columns 26 to
            // 33 blend with t from 0.875 down to 0, and column 34 is capped. With no overhang the
            // capped column is the last one, 66.
            if (pos.X + patchWidth >= sMap.Width)
            {
                int overhang = pos.X + patchWidth - sMap.Width;
                int blendPoints = pps / 2;
                int blendStart = arrayWidth - overhang * pps - blendPoints - 1;
                int edge = blendStart + blendPoints;

                for (int row = 0; row < retHeights.GetLength(1); row++)
                {
                    if (retHeights[row, edge] > seaLevel)
                    {
                        retHeights[row, edge] = seaLevel;
                    }

                    for (int i = 0; i < blendPoints; i++)
                    {
                        float t = 2f * (blendPoints - 1 - i) / pps;
                        if (retHeights[row, i + blendStart] > seaLevel)
                        {
                            retHeights[row, i + blendStart] = retHeights[row, i + blendStart] * t + seaLevel * (1f - t);
                        }
                    }
                }
            }

            // The top and bottom edges repeat the same steps along columns instead of rows.
            if (pos.Y == 0)
            {
                for (int col = 0; col < retHeights.GetLength(0); col++)
                {
                    if (retHeights[0, col] > seaLevel)
                    {
                        retHeights[0, col] = seaLevel;
                    }

                    for (int i = 0; i < pps / 2; i++)
                    {
                        float t = 2f * i / pps;
                        if (retHeights[i + 1, col] > seaLevel)
                        {
                            retHeights[i + 1, col] = retHeights[i + 1, col] * t + seaLevel * (1f - t);
                        }
                    }
                }
            }

            if (pos.Y + patchHeight >= sMap.Height)
            {
                int overhang = pos.Y + patchHeight - sMap.Height;
                int blendPoints = pps / 2;
                int blendStart = arrayHeight - overhang * pps - blendPoints - 1;
                int edge = blendStart + blendPoints;

                for (int col = 0; col < retHeights.GetLength(0); col++)
                {
                    if (retHeights[edge, col] > seaLevel)
                    {
                        retHeights[edge, col] = seaLevel;
                    }

                    for (int i = 0; i < blendPoints; i++)
                    {
                        float t = 2f * (blendPoints - 1 - i) / pps;
                        if (retHeights[i + blendStart, col] > seaLevel)
                        {
                            retHeights[i + blendStart, col] = retHeights[i + blendStart, col] * t + seaLevel * (1f - t);
                        }
                    }
                }
            }

            return pos;
        }

        /// <summary>
        /// Flattens the terrain under embedded meshes touching the patch and blends the surrounding terrain towards them
        /// </summary>
        private static SPos AddHeightsForEmbeddedMeshes(float[,] retHeights, SPos pos, int pps, int arrayWidth, int arrayHeight, bool testExplored)
        {
            // Buffer point 0 lies one point spacing before the patch corner, so the origin is
            // shifted back to match.
            Vector3 worldPos = SMap.SquareToWorld(pos);
            worldPos.x -= SquareWidth / pps;
            worldPos.z -= SquareDepth / pps;

            // The query area covers the whole buffer plus the blend distances on every side; at
            // pps 16 that is 48 + 67 * 4 = 316 units wide.
            float left = worldPos.x - embeddedXBlendDist;
            float bottom = worldPos.z - embeddedYBlendDist;
            float width = 2 * embeddedXBlendDist + arrayWidth * SquareWidth / pps;
            float height = 2 * embeddedYBlendDist + arrayHeight * SquareDepth / pps;

            Rect area = new Rect(left, bottom, width, height);

            List<EmbeddedMesh> embeds = EmbeddedMesh.GetEmbedsForArea(area);
            if (embeds != null && embeds.Count != 0)
            {
                if (testExplored)
                {
                    // Under fog of war, an embed with no explored square near it is left out of
                    // apparent heights.
                    embeds.RemoveAll(em => !AnyEmbedHexesExplored(em, pps));
                }

                if (embeds.Count > 0)
                {
                    // Blends first and then flattens, so SetEmbeddedHeights overwrites each
                    // footprint, including where another embed's blend reached into it.
                    BlendHeightsToEmbeds(embeds, retHeights, worldPos, pps);
                    SetEmbeddedHeights(embeds, retHeights, worldPos, pps);
                }
            }

            return pos;
        }

        /// <summary>
        /// True once any on-map square within the embed's bounds plus a margin is explored; stops
        /// at the first one found.
        /// </summary>
        private static bool AnyEmbedHexesExplored(EmbeddedMesh em, int pps)
        {
            PlayerKnowledge knowledge = GameController.CurrentPlayer.Knowledge;

            float marginX = embeddedXBlendDist + SquareWidth / pps;
            float marginY = embeddedXBlendDist + SquareDepth / pps;

            SPos min = SMap.WorldToSquare(em.Bounds.xMin - marginX, em.Bounds.yMin - marginY);
            SPos max = SMap.WorldToSquare(em.Bounds.xMax + marginX, em.Bounds.yMax + marginY);

            for (int y = min.Y; y <= max.Y; y++)
            {
                for (int x = min.X; x <= max.X; x++)
                {
                    if (SMap.Current.OnMap(x, y) && knowledge.Explored(x, y))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies numPointsX by numPointsY points of a square into heights at (xOff, yOff). It
        /// samples tt's heightmap every step points, starting from pos * PointsPerSquare plus the
        /// given offsets and wrapping at the texture size.
        /// </summary>
        private static void GetSquareHeights(float[,] heights, TerrainType tt, SPos pos, int xOff, int yOff, int numPointsX, int numPointsY, int step, int offset, int yOffset)
        {
            try
            {
                int hmIndex = tt.HeightmapIndex;
                byte[] heightMap = heightMaps[hmIndex];
                // Truncated toward zero here, while the flat case below uses the offset as stored.
                int heightOffset = (int)tt.HeightmapOffset;
                int mapWidth = heightMapData[hmIndex, 0];
                int xMask = heightMapData[hmIndex, 2];
                int yMask = heightMapData[hmIndex, 3];

                // A terrain whose texture didn't load is flat at its offset, or at 0 for water.
                if (heightMap == null)
                {
                    // No heightmap - the square is flat
                    float flatHeight = tt.HeightmapOffset;
                    if (tt.IsWater)
                    {
                        flatHeight = 0f;
                    }

                    for (int row = 0; row < numPointsY; row++)
                    {
                        for (int col = 0; col < numPointsX; col++)
                        {
                            heights[yOff + row, xOff + col] = flatHeight;
                        }
                    }

                    return;
                }

                int srcY = pos.Y * PointsPerSquare + yOffset;
                srcY &= yMask;

                for (int row = 0; row < numPointsY; row++)
                {
                    int srcX = pos.X * PointsPerSquare + offset;
                    srcX &= xMask;

                    for (int col = 0; col < numPointsX; col++)
                    {
                        float h = heightMap[srcX + mapWidth * srcY] * heightScale;
                        h += heightOffset;

                        // Land never drops below SeaLevel + 0.1 and water never below 0. At scale
                        // 0.1 and SeaLevel 4, byte 20 with offset 2 gives 4.0, which becomes 4.1
                        // on land and stays 4.0 for water.
                        if (h < SeaLevel + 0.1f)
                        {
                            if (tt.IsWater)
                            {
                                if (h < 0f)
                                {
                                    h = 0f;
                                }
                            }
                            else
                            {
                                h = SeaLevel + 0.1f;
                            }
                        }

                        heights[yOff + row, xOff + col] = h;
                        // Stepping and wrapping within the row keeps lower resolutions on the same
                        // source grid as full resolution.
                        srcX = (srcX + step) & xMask;
                    }

                    srcY = (srcY + step) & yMask;
                }
            }
            catch
            {
                // A failure is only printed; points written before it stay in the buffer.
                string s1 = "GetSquareHeights crash  Offsets " + xOff + " " + yOff + " Num Points " + numPointsX + " " + numPointsY + " Step " + step;
                MonoBehaviour.print(s1);
            }
        }

        /// <summary>
        /// Blends tt's heights over the neighbour points already in the buffer with h = target * w
        /// + current * (1 - w). The weight w is read from hexBlendMap at the same stride as the
        /// source.
        /// </summary>
        private static void BlendHeights(float[,] heights, TerrainType tt, int startX, int startY, int xOff, int yOff, int numPointsX, int numPointsY, int step, int blendMapX, int blendMapY, bool waterBlend)
        {
            // For a river neighbour, points below SeaLevel + 0.51 are left alone; otherwise every
            // point at or above 0 is blended.
            float minHeight = waterBlend ? SeaLevel + 0.51f : 0f;

            try
            {
                int hmIndex = tt.HeightmapIndex;
                byte[] heightMap = heightMaps[hmIndex];
                int mapWidth = heightMapData[hmIndex, 0];
                int xMask = heightMapData[hmIndex, 2];
                int yMask = heightMapData[hmIndex, 3];
                float heightOffset = tt.HeightmapOffset;

                if (heightMap == null)
                {
                    // No heightmap - blend towards a flat height
                    float flatHeight = tt.HeightmapOffset;
                    if (tt.IsWater)
                    {
                        flatHeight = 0f;
                    }

                    for (int row = 0; row < numPointsY; row++)
                    {
                        int mapX = blendMapX;

                        for (int col = 0; col < numPointsX; col++)
                        {
                            float current = heights[yOff + row, xOff + col];
                            if (current >= minHeight)
                            {
                                float blend = hexBlendMap[blendMapY, mapX];
                                if (waterBlend)
                                {
                                    // Cubing makes the weight fall off faster: 0.5 becomes 0.125.
                                    blend = blend * blend * blend;
                                }

                                float h = flatHeight * blend + current * (1f - blend);
                                heights[yOff + row, xOff + col] = h;
                            }

                            mapX += step;
                        }

                        blendMapY += step;
                    }

                    return;
                }

                int srcY = startY;

                for (int row = 0; row < numPointsY; row++)
                {
                    int srcX = startX;
                    int mapX = blendMapX;

                    for (int col = 0; col < numPointsX; col++)
                    {
                        float current = heights[yOff + row, xOff + col];
                        if (current >= minHeight)
                        {
                            float blend = hexBlendMap[blendMapY, mapX];
                            if (waterBlend)
                            {
                                blend = blend * blend * blend;
                            }

                            // The target carries the full float offset and no sea-level floor,
                            // unlike GetSquareHeights.
                            float target = heightMap[srcX + mapWidth * srcY] * heightScale;
                            target += heightOffset;

                            float h = target * blend + current * (1f - blend);
                            heights[yOff + row, xOff + col] = h;
                        }

                        srcX = (srcX + step) & xMask;
                        mapX += step;
                    }

                    srcY = (srcY + step) & yMask;
                    blendMapY += step;
                }
            }
            catch
            {
                string s1 = "Blend heights crash  Start " + startX + " " + startY + " Offsets " + xOff + " " + yOff + " Num Points " + numPointsX + " " + numPointsY + " Step " + step;
                MonoBehaviour.print(s1);
            }
        }

        /// <summary>
        /// Blends the neighbour's half square toward the flat unexplored height with the same
        /// weights as BlendHeights, but every point is blended, with no minimum-height test.
        /// </summary>
        private static void BlendUnexplored(float[,] heights, int dir, int xOff, int yOff, int numPointsX, int numPointsY, int step, int blendMapX, int blendMapY, bool waterBlend)
        {
            // Points along the shared edge are kept at least at the unexplored height
            int clampCol = -1;
            int clampRow = -1;
            int clampRowMinCol = int.MinValue;
            int clampRowMaxCol = int.MaxValue;

            // The kept side per direction: a full column for 2 and 3, half of the last row for 0
            // and 1, and half of the first row for 4 and 5. Indices are within the clipped region.
            switch (dir)
            {
                case 0:
                    clampRow = numPointsY - 1;
                    clampRowMinCol = numPointsX / 2;
                    break;

                case 1:
                    clampRow = numPointsY - 1;
                    clampRowMaxCol = numPointsX / 2;
                    break;

                case 2:
                    clampCol = numPointsX - 1;
                    break;

                case 3:
                    clampCol = 0;
                    break;

                case 4:
                    clampRow = 0;
                    clampRowMinCol = numPointsX / 2;
                    break;

                case 5:
                    clampRow = 0;
                    clampRowMaxCol = numPointsX / 2;
                    break;
            }

            float unexploredHeight = TerrainType.UnexploredTT.HeightmapOffset;

            for (int row = 0; row < numPointsY; row++)
            {
                int mapX = blendMapX;

                for (int col = 0; col < numPointsX; col++)
                {
                    float current = heights[yOff + row, xOff + col];
                    float blend = hexBlendMap[blendMapY, mapX];
                    if (waterBlend)
                    {
                        blend = blend * blend * blend;
                    }

                    float h = unexploredHeight * blend + current * (1f - blend);

                    if (col == clampCol || (row == clampRow && col >= clampRowMinCol && col <= clampRowMaxCol))
                    {
                        if (h < unexploredHeight)
                        {
                            h = unexploredHeight;
                        }
                    }

                    heights[yOff + row, xOff + col] = h;
                    mapX += step;
                }

                blendMapY += step;
            }
        }

        /// <summary>
        /// Writes a 16x16 row-major byte square, as made by ConvertFloatHeightsToBytes, into
        /// heights. It samples every step points from (offset, yOffset) and scales by heightScale,
        /// with no wrapping.
        /// </summary>
        private static void SetHeightsFromBytes(float[,] heights, byte[] bhm, int xOff, int yOff, int numPointsX, int numPointsY, int step, int offset, int yOffset)
        {
            MyDebug.Assert(bhm.Length == 256, "Terrain", "Height byte map size != 256");
            MyDebug.Assert(bhm.Length == 256, "Height byte map size != 256");

            int srcY = yOffset;
            int srcX = 0;

            try
            {
                for (int row = 0; row < numPointsY; row++, srcY += step)
                {
                    srcX = offset;

                    for (int col = 0; col < numPointsX; col++, srcX += step)
                    {
                        heights[yOff + row, xOff + col] = bhm[srcY * PointsPerSquare + srcX] * heightScale;
                    }
                }
            }
            catch
            {
                MonoBehaviour.print("Crash in SetHeightsFromBytes Offsets " + xOff + " " + yOff + " WM Offsets " + srcX + " " + srcY + " Step " + step);
            }
        }

        /// <summary>
        /// True when the player sees the real heights of the patch, so the apparent and true heights can share a cache entry
        /// </summary>
        private static bool ApparentAndTrueAreSame(SPos patchCorner)
        {
            // With no fog shown or no current player, nothing is hidden, so apparent and true
            // heights are equal.
            if (!GameWorldController.ShouldShowFogOfWar() || GameController.CurrentPlayer == null)
            {
                return true;
            }

            PlayerKnowledge knowledge = GameController.CurrentPlayer.Knowledge;
            if (knowledge.IsPatchAndAdjacentHexexCompletelyExplored(patchCorner))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets every buffer point inside each embed's bounds to its BaseHeight. Indices are (bound
        /// + 1 - origin) / spacing, floored and clamped to the buffer; at pps 16, a bound 10 units
        /// past the origin gives floor(11 / 4) = 2.
        /// </summary>
        private static void SetEmbeddedHeights(List<EmbeddedMesh> embeds, float[,] heights, Vector3 worldPos, int pps)
        {
            int size = heights.GetLength(1);
            float pointSpacingX = SquareWidth / pps;
            float pointSpacingY = SquareDepth / pps;

            foreach (EmbeddedMesh em in embeds)
            {
                Rect bounds = em.Bounds;

                int minX = Mathf.FloorToInt((bounds.xMin + 1f - worldPos.x) / pointSpacingX);
                Cydato.Utils.ClampMin(ref minX, 0);
                int minY = Mathf.FloorToInt((bounds.yMin + 1f - worldPos.z) / pointSpacingY);
                Cydato.Utils.ClampMin(ref minY, 0);
                int maxX = Mathf.FloorToInt((bounds.xMax + 1f - worldPos.x) / pointSpacingX);
                Cydato.Utils.ClampMax(ref maxX, size - 1);
                int maxY = Mathf.FloorToInt((bounds.yMax + 1f - worldPos.z) / pointSpacingY);
                Cydato.Utils.ClampMax(ref maxY, size - 1);

                float baseHeight = em.BaseHeight;

                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        heights[y, x] = baseHeight;
                    }
                }
            }
        }

        /// <summary>
        /// For points within the blend distances around each embed, pulls the height toward
        /// BaseHeight. The weight falls off with the distance outside the bounds on each axis.
        /// Embeds apply in list order, each over the results of the ones before it.
        /// </summary>
        private static void BlendHeightsToEmbeds(List<EmbeddedMesh> embeds, float[,] heights, Vector3 worldPos, int pps)
        {
            int width = heights.GetLength(1);
            int height = heights.GetLength(0);
            float pointSpacingX = SquareWidth / pps;
            float pointSpacingY = SquareDepth / pps;

            foreach (EmbeddedMesh em in embeds)
            {
                Rect bounds = em.Bounds;

                int minX = Mathf.FloorToInt((bounds.xMin + 1f - embeddedXBlendDist - worldPos.x) / pointSpacingX);
                Cydato.Utils.ClampMin(ref minX, 0);
                int minY = Mathf.FloorToInt((bounds.yMin + 1f - embeddedYBlendDist - worldPos.z) / pointSpacingY);
                Cydato.Utils.ClampMin(ref minY, 0);
                int maxX = Mathf.FloorToInt((bounds.xMax + 1f + embeddedXBlendDist - worldPos.x) / pointSpacingX);
                Cydato.Utils.ClampMax(ref maxX, width - 1);
                int maxY = Mathf.FloorToInt((bounds.yMax + 1f + embeddedYBlendDist - worldPos.z) / pointSpacingY);
                Cydato.Utils.ClampMax(ref maxY, height - 1);

                float baseHeight = em.BaseHeight;
                float worldZ = worldPos.z + minY * pointSpacingY;

                for (int y = minY; y <= maxY; y++, worldZ += pointSpacingY)
                {
                    float worldX = worldPos.x + minX * pointSpacingX;

                    for (int x = minX; x <= maxX; x++, worldX += pointSpacingX)
                    {
                        float distX = 0f;
                        float distY = 0f;

                        if (worldX < bounds.xMin)
                        {
                            distX = bounds.xMin - worldX;
                        }
                        else if (worldX > bounds.xMax)
                        {
                            distX = worldX - bounds.xMax;
                        }

                        if (worldZ < bounds.yMin)
                        {
                            distY = bounds.yMin - worldZ;
                        }
                        else if (worldZ > bounds.yMax)
                        {
                            distY = worldZ - bounds.yMax;
                        }

                        // Points inside the embed are set separately
                        if (distX == 0f && distY == 0f)
                        {
                            continue;
                        }

                        // The weight is the product of the two axis falloffs, clamped to 0..1. A
                        // point 12 units right of the bounds and inside them along z gets 0.5 * 1
                        // = 0.5, an even mix.
                        float weightX = 1f - Mathf.Abs(distX / embeddedXBlendDist);
                        float weightY = 1f - Mathf.Abs(distY / embeddedYBlendDist);
                        float weight = Cydato.Utils.Clamp(weightX * weightY, 0f, 1f);

                        float h = baseHeight * weight + heights[y, x] * (1f - weight);
                        heights[y, x] = h;
                    }
                }
            }
        }

        #endregion

        #region Cache interface

        /// <summary>
        /// Invalidates the cache.  Called, for instance, when the heights of the hexes change
        /// </summary>
        public static void InvalidateCache ()
        {
            // Clears every patch link at every level and in the true-height table, resetting each
            // linked slot's refcount and marking it free. Tables not yet built are skipped.
            syncCache.WriteLock();

	        for (int i = 0; i < cacheMaps.Length; i++)
	        {
	            short[,] cacheMap = cacheMaps[i];
                if (cacheMap == null)
                    continue;

	            int height = cacheMap.GetLength(1);
	            int width = cacheMap.GetLength(0);

	            for (int row = 0; row < height; row++)
	            {
	                for (int col = 0; col < width; col++)
	                {
	                    short index = cacheMap[col, row];
	                    cacheMap[col, row] = -1;
	                    if (index != -1)
	                    {
	                        // The slot's buffer is kept; only its links and counts reset.
	                        hmCaches[i].ResetRefCount(index);
	                        SetIndexPositionUnused(i, index);
	                    }
	                }
	            }
	        }

            if (trueHeightCacheMap != null)
            {
                int height = trueHeightCacheMap.GetLength(1);
                int width = trueHeightCacheMap.GetLength(0);

                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        short index = trueHeightCacheMap[col, row];
                        trueHeightCacheMap[col, row] = -1;
                        if (index != -1)
                        {
                            hmCaches[0].ResetRefCount(index);
                            SetIndexPositionUnused(0, index);
                        }
                    }
                }
            }

            syncCache.WriteUnlock();
        }

        /// <summary>
        /// Drops one patch from every table, and pos may be any square inside it. SetMap must have
        /// built the tables first.
        /// </summary>
        public static void InvalidateCache(SPos pos)
        {
            int cacheX = pos.X / 4;
            int cacheY = pos.Y / 4;

            syncCache.WriteLock();

            for (int i = 0; i < cacheMaps.Length; i++)
            {
                short index = cacheMaps[i][cacheX, cacheY];
                cacheMaps[i][cacheX, cacheY] = -1;
                if (index != -1)
                {
                    hmCaches[i].ResetRefCount(index);
                    SetIndexPositionUnused(i, index);
                }
            }

            short iIndex = trueHeightCacheMap[cacheX, cacheY];
            trueHeightCacheMap[cacheX, cacheY] = -1;
            if (iIndex != -1)
            {
                hmCaches[0].ResetRefCount(iIndex);
                SetIndexPositionUnused(0, iIndex);
            }

            syncCache.WriteUnlock();
        }

        /// <summary>
        /// Ends one GetHeightsForPatch use and takes the same arguments. Takes no lock, and does
        /// nothing if the patch is no longer linked.
        /// </summary>
        public static void ReleaseCachedHeights(SPos pos, int pps, bool apparentHeights)
        {
            int cacheX = pos.X / 4;
            int cacheY = pos.Y / 4;

            if (apparentHeights)
            {
                int lev = PpsToLev(pps);
                
	            short index = cacheMaps[lev][cacheX, cacheY];
                if (index != -1)
                {
                    hmCaches[lev].Release(index);
                }
            }
            else
            {
	            short index = trueHeightCacheMap[cacheX, cacheY];
                if (index != -1)
                {
                    hmCaches[0].Release(index);
                }
            }
        }

        #endregion

	    /// <summary>
	    /// 16 maps to level 0, 8 to 1 and 4 to 2; any other value falls to level 3.
	    /// </summary>
	    static int PpsToLev(int pps)
	    {
		    int lev = pps == HeightMapManager.PointsPerSquare ? 0
					: pps == 8 ? 1
						: pps == 4 ? 2 : 3;
		    return lev;
	    }

	    /// <summary>
	    /// Unpacks x from bits 0 to 14 and y from bits 15 to 29; the result is a table cell (square
	    /// / 4), not a square position.
	    /// </summary>
	    static SPos GetPositionFromIndex (int lev, short index)
	    {
		    uint val = indexToPosition [lev][index];

		    uint x = val & INDEX_ORDINATE_MASK;
		    uint y = (val >> INDEX_YSHIFT) & INDEX_ORDINATE_MASK;
		
		    return new SPos ((int)x, (int)y);
	    }
	
	    /// <summary>
	    /// Packs the cell as x | y &lt;&lt; 15, plus flag bits 30 (apparent) and 31 (absolute);
	    /// cell (2, 3) apparent gives 98306 | 0x40000000. Callers always set at least one flag, so
	    /// a used slot never packs to 0, even at cell (0, 0).
	    /// </summary>
	    static void SetIndexForPosition (int level, short index, SPos pos, bool apparent, bool absolute)
	    {
		    uint val = (uint)(pos.X | (pos.Y<<INDEX_YSHIFT));

		    if (apparent)
		    {
			    val |= INDEX_APPARENT_MASK;
		    }

            if (absolute)
		    {
			    val |= INDEX_ABSOLUTE_MASK;
		    }

		    indexToPosition[level][index] = val;
	    }
	
	    static void SetIndexPositionUnused(int level, int index)
	    {
		    indexToPosition [level] [index] = 0;
	    }

        /// <summary>
        /// Absolute means the slot is linked from trueHeightCacheMap.
        /// </summary>
        static bool CacheWasAbsolute(int level, short index)
        {
            return (indexToPosition[level][index] & INDEX_ABSOLUTE_MASK) != 0;
        }

	    /// <summary>
	    /// Apparent means the slot is linked from cacheMaps at this level.
	    /// </summary>
	    static bool CacheWasApparent (int level, short index)
	    {
		    return (indexToPosition [level] [index] & INDEX_APPARENT_MASK) != 0;
	    }
	
	    static bool CacheInUse(int level, short index)
	    {
		    return (indexToPosition [level] [index] != 0);
	    }

	    /// <summary>
	    /// 15 bits per coordinate, so table cells must stay below 32768 on each axis.
	    /// </summary>
	    const uint INDEX_ORDINATE_MASK = 0x00007FFF;
	    const  int INDEX_YSHIFT = 15;
	    const uint INDEX_ABSOLUTE_MASK = 0x80000000;
	    const uint INDEX_APPARENT_MASK = 0x40000000;
	
        static short[,] trueHeightCacheMap;

	    /// <summary>
	    /// Guards the tables, slot links and fills in GetHeightsForPatch and in both
	    /// InvalidateCache overloads.
	    /// </summary>
	    static readonly ReaderWriterLockFast syncCache = new ReaderWriterLockFast();
	
	}
}
