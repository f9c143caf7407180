/*
 * Holds a rectangular grid of squares, each packing a terrain index and a climate index into one
 * ushort, and converts between squares and world positions on a layout where odd rows sit half a
 * square east. Maps are built from textures, binary resources, files or byte arrays. Serialized
 * maps are read as a MapSaveHelper, and RemapTerrain then rewrites the stored indices to the
 * current type tables using the ID lists saved with them. SetTerrain, SetClimate, Fill, Crop and
 * Expand edit the grid in place, and Crop and Expand also refresh the static Cur size fields that
 * SetCurrent fills for the active map. Ray picking marches a ray down against HeightMapManager
 * heights to find the square under it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Cydato;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// Grid access assumes coordinates already checked with OnMap; indexing terrainData outside
    /// Width by Height throws IndexOutOfRangeException.
    /// </summary>
    public class SMap
    {
        /// <summary>
        /// The low 8 bits of the cell select the entry in TerrainType.AllTypes, so a cell of 0x0312
        /// gives type 0x12 (18) whatever its climate.
        /// </summary>
        internal TerrainType GetTerrain(SPos s)
        {
            return TerrainType.AllTypes[terrainData[s.Y, s.X] & terrainMask];
        }

        internal TerrainType GetTerrain(int x, int y)
        {
            return GetTerrain(new SPos(x, y));
        }

        /// <summary>
        /// This returns the base terrain type, not the variant.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        internal TerrainType GetBaseTerrain(SPos s)
        {
            // Follows BaseType links until it reaches a type that has none.
            TerrainType tt = TerrainType.AllTypes[terrainData[s.Y, s.X] & terrainMask];
            while (tt.BaseType != null) tt = tt.BaseType;
            return tt;
        }

        internal TerrainType GetTerrainForWorldPos(float x, float y)
        {
            // Rows are HO apart in world z (passed here as y), and odd rows start WO/2 further
            // east, so that shift is removed before dividing by WO. Example: x=100, y=60 gives
            // ry=1 (odd), xOffset=32, rx=floor(68/64)=1. Points off the map get OffMapTT instead
            // of an exception.
            int ry = (int)Mathf.Floor(y / HO);
            float xOffset = ((ry & 1) == 0) ? 0 : WO / 2;
            int rx = (int)Mathf.Floor((x - xOffset) / WO);
            if (!OnMap(rx, ry))
                return TerrainType.OffMapTT;

            return TerrainType.AllTypes[terrainData[ry, rx] & terrainMask];
        }

        internal ClimateType GetClimate(SPos s)
        {
            // Bits 8 to 11 hold the climate index: 0x0312 gives 0x0300>>8 = 3, the fourth entry of
            // ClimateType.Types.
            int t = (terrainData[s.Y, s.X] & climateMask) >> climateShift;
            return ClimateType.Types[t];
        }

        internal ClimateType GetClimate(int x, int y)
        {
            return GetClimate(new SPos(x, y));
        }

        /// <summary>
        /// Same world-to-square rule as GetTerrainForWorldPos, but off the map this returns null
        /// rather than a placeholder type, so callers must check for null.
        /// </summary>
        internal ClimateType GetClimateForWorldPos(float x, float y)
        {
            int ry = (int)Mathf.Floor(y / HO);
            float xOffset = ((ry & 1) == 0) ? 0 : WO / 2;
            int rx = (int)Mathf.Floor((x - xOffset) / WO);
            if (!OnMap(rx, ry))
                return null;

            return GetClimate(rx, ry);
        }

        /// <summary>
        /// Bounds are half-open: 0 &lt;= X &lt; Width and 0 &lt;= Y &lt; Height.
        /// </summary>
        public bool OnMap(SPos s)
        {
            if (s.X < 0 || s.Y < 0) return false;
            if (s.X >= Width || s.Y >= Height)
                return false;
            return true;
        }

        public bool OnMap(int x, int y)
        {
            if (x < 0 || y < 0) return false;
            if (x >= Width || y >= Height)
                return false;
            return true;
        }

        /// <summary>
        /// Tests world x and z against the rectangle WO*Width by HO*Height; y is ignored.
        /// </summary>
        public bool OnMap(Vector3 worldPos)
        {
            if (worldPos.x < 0 || worldPos.z < 0) return false;
            if (worldPos.x >= WO * Width || worldPos.z >= HO * Height)
                return false;
            return true;
        }

        public bool IsCoast(SPos p)
        {
            return false;
        }

        public bool IsCoast(int x, int y)
        {
            return false;
        }

        /// <summary>
        /// Marches along the ray from where it crosses the highest terrain height. It stops at the
        /// first sample whose terrain height is above the point and returns that point, so the hit
        /// can lie up to one step below the surface.
        /// </summary>
        public Vector3 GetRayIntersection(Ray ray)
        {
            // A ray below y=0 heading down, or above it heading up, cannot reach the terrain, so
            // (-1,-1,-1) marks a miss. GetRayIntersectionSquare turns that into square (-1,-1),
            // which OnMap rejects.
            if (ray.direction.y < 0 && ray.origin.y < 0) return new Vector3(-1, -1, -1);
            if (ray.direction.y > 0 && ray.origin.y > 0) return new Vector3(-1, -1, -1);
            float t = 0;
            float stepSize = 5;

            Vector3 point = ray.origin;


            // If the ray is above the maximum terrain height move the ray down to there.
            if (point.y > HeightMapManager.HighestTerrain)
            {
                // dy=m*dt
                float dy = point.y - HeightMapManager.HighestTerrain;
                // direction.y is negative here, so m is positive. With origin y=500,
                // HighestTerrain=100 and direction.y=-0.5, dy=400 and m=800, and the point moves
                // 800 units along the ray to y=100.
                float m = -dy / ray.direction.y;
                point += m * ray.direction;
            }

            // If the march ends without a hit, this starting point is what gets returned.
            Vector3 lastPoint = point;
            // The march ends once the point sinks below y=-2.
            while (point.y > -2)
            {
                SPos p = WorldToSquare(point.x, point.z);
                if (OnMap(p))
                {
                    float h = HeightMapManager.GetApparentLimitedHeightAtPoint(point.x, point.z);
                    if (h > point.y)
                    {
                        lastPoint = point;
                        break;
                    }

                    // The step shrinks as the point nears the ground. At 40 units above, it is 8,
                    // clamped to 5; at 3 units above, it is 0.6, raised to 1. Off the map the step
                    // keeps its previous value.
                    stepSize = (point.y - h) / 5f;
                    stepSize = Utils.Clamp(stepSize, 1f, 5f);
                }

                t += stepSize;
                point += stepSize * ray.direction;
            }

            return lastPoint;
        }

        public SPos GetRayIntersectionSquare(Ray ray)
        {
            Vector3 p = GetRayIntersection(ray);

            SPos s = WorldToSquare(p.x, p.z);
            return s;
        }

        /// <summary>
        /// Writes each cell high byte first, row by row from y=0, so 0x0312 becomes 0x03, 0x12 and
        /// the array holds 2*Width*Height bytes. FillTerrainDataFromBytes reads the same order
        /// back.
        /// </summary>
        internal byte[] GetMapDataAsBytes()
        {
            byte[] data = new byte[Width * Height * 2];
            int cnt = 0;
            for (int y = 0; y < Height; ++y)
            {
                for (int x = 0; x < Width; ++x)
                {
                    ushort tt = terrainData[y, x];
                    data[cnt++] = (byte) ((tt >> 8) & 0xff);
                    data[cnt++] = (byte) (tt & 0xff);
                }
            }

            return data;
        }
	    /// <summary>
	    /// Dispose only sets this flag; nothing is released.
	    /// </summary>
	    public bool Disposed { get; private set; }

        public override string ToString()
        {
            return Name;
        }

		public void Dispose()
		{
			Disposed = true;
		}
		/// <summary>
		/// Cell layout: bits 0 to 7 hold the terrain index and bits 8 to 11 the climate index (mask
		/// 0x0f00).
		/// </summary>
		private const ushort terrainMask=0xff;
		private const ushort climateShift = 8;
		private const ushort climateMask = 0x000f<<climateShift;
        // The map is organized according to layed down ludicrous isometric rules
        // In a sheared iso grid, moving down and left or right offsets the result.
        // In a normal iso grid, this is described in reverse.
        public int Width;
        public int Height;

	    /// <summary>
	    /// Patch counts are set by SetPatchDimensions from Width and Height with a divisor of 4.
	    /// </summary>
	    public int PatchWidth;
		public int PatchHeight;

        /// <summary>
        /// Set false by every constructor and loader here.
        /// </summary>
        public bool WrapH;
        public bool WrapV;

        public string Name;
        public MapSaveHelper Helper;

		/// <summary>
		/// Holds this map's workshop ID if the map was downloaded from the workshop. In every other case, it is zero.
		/// </summary>
		public ulong WorkshopID;

        /// <summary>
        /// The active map and copies of its sizes, kept in statics. SetCurrent fills all five, and
        /// Crop and Expand rewrite the four size fields.
        /// </summary>
        public static SMap Current;
        public static int CurWidth;
        public static int CurHeight;
        public static int CurPatchWidth;
        public static int CurPatchHeight;

        /// <summary>
        /// Indexed [y, x] with the bit layout above. Bits 12 to 15 are not read here, and
        /// SetTerrain, SetClimate and RemapTerrain keep them as they were.
        /// </summary>
        private ushort[,] terrainData;

        /// <summary>
        /// The new grid is all zeros, so every cell holds terrain index 0 and climate index 0 until
        /// it is filled.
        /// </summary>
        public SMap(int width, int height)
        {
            Width = width;
            Height = height;
            WrapH = WrapV = false;

            terrainData = new ushort[height, width];
            Name="Unnamed";
			SetPatchDimensions();
		}

        /// <summary>
        /// data must hold at least 2*w*h bytes in the order GetMapDataAsBytes writes. The helper's
        /// ID tables translate the stored indices; with a null helper the indices are kept as
        /// given.
        /// </summary>
        public SMap(string name, int w, int h, byte[] data, MapSaveHelper helper)
        {
            Width = w;
            Height = h;
            Name = name;
            WrapH = WrapV = false;
			SetPatchDimensions();

			terrainData = new ushort[Height, Width];


            FillTerrainDataFromBytes(data);

            Helper = helper;
			// Need to remap the map if saved with different types
	        if (helper != null)
	        {
		        RemapTerrain(helper);
	        }
        }

        /// <summary>
        /// Starts as an empty 16 by 16 grid named Unnamed, which a successful loader overwrites.
        /// Names ending in .bytes or .oemap, in any letter case, are read as files; any other name
        /// is loaded as a resource.
        /// </summary>
        public SMap(string name)
        {
            Width = Height = 16;
            WrapH = WrapV = false;

            terrainData = new ushort[Height, Width];
            Name = "Unnamed";
            if (name.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase)
				|| name.EndsWith(".oemap", StringComparison.OrdinalIgnoreCase))
            {
                InitFromFile(name);
            }
            else
            {
                InitFromResource(name);
            }
			// Called after loading so the patch counts follow the loaded size rather than 16.
			SetPatchDimensions();
            // Releases textures and text assets that the loaders no longer reference.
            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// The 20 by 20 grid is a placeholder; InitFromBinaryResource replaces size and data when
        /// the resource deserializes.
        /// </summary>
        public static SMap LoadFromBinaryResource(string resName)
        {
            SMap m = new SMap(20, 20);
            m.InitFromBinaryResource(resName);
            return m;
        }

        private void InitFromResource(string resName)
        {
            // The climate texture is found by appending " Climate" to the map's resource name, so
            // a map "Maps/Valley" needs "Maps/Valley Climate".
            string cname = resName + " Climate";

            Texture2D tex = (Texture2D)Resources.Load(resName, typeof(Texture2D)); // We want the native resolution
            if (tex == null)
            {
                // Without a texture, the same name is tried as a serialized binary map.
                InitFromBinaryResource(resName);
                return;
            }

            Texture2D climateTex = (Texture2D)Resources.Load(cname, typeof(Texture2D));
            if (tex == null || climateTex == null)
            {
                MyDebug.Assert(tex != null,"Resources","Map not found "+resName);
                MyDebug.Assert(climateTex != null,"Resources","Climate map not found "+cname);
                MyDebug.Assert(tex != null,"Map not found "+resName);
                MyDebug.Assert(climateTex != null,"Climate map not found "+cname);
                return;
            }

            // The grid takes the map texture's pixel size. The climate texture is indexed with the
            // same Width, so it must be at least as large.
            Width = tex.width;
            Height = tex.height;
	        SetPatchDimensions();

            WrapH = WrapV = false;

            terrainData = new ushort[Height, Width];
            CreateFromTexture(tex,climateTex);

            // Keeps only the text after the last '/', so "Maps/Valley" becomes "Valley".
            int lastIndex = resName.LastIndexOf("/");
            if (lastIndex != -1)
                Name = resName.Substring(lastIndex + 1);
            else Name = resName;

            tex = null;
            climateTex = null;            
        }

        private void InitFromBinaryResource(string resName)
        {
            TextAsset ta = (TextAsset)Resources.Load(resName, typeof(TextAsset));
            if (ta == null)
            {
                Debug.LogError("Unable to find text asset for map "+resName);
                MyDebug.Error("Resources", "Unable to find text asset for map " + resName);
                return;
            }
            MemoryStream ms = new MemoryStream(ta.bytes);

            InitFromStream(ms);
            ms.Close();

            int lastIndex = resName.LastIndexOf("/");
            if (lastIndex != -1)
                Name = resName.Substring(lastIndex + 1);
            else Name = resName;
        }

        /// <summary>
        /// Reads one MapSaveHelper with BinaryFormatter, using GameTypesBinder as its binder, and
        /// adopts the helper's grid array as is before remapping and padding it. Exceptions are
        /// logged and swallowed, and the map keeps whatever fields were assigned before the
        /// failure. A stream that fails to deserialize therefore leaves Name unchanged, which
        /// DecompressMap uses to spot errors.
        /// </summary>
        private void InitFromStream(Stream dataStream)
        {
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new GameTypesBinder();
				MapSaveHelper helper=(MapSaveHelper) bf.Deserialize(dataStream);
	            Width = helper.Width;
	            Height = helper.Height;
				SetPatchDimensions();

				WrapH = WrapV = false;
	            Name = helper.Name;
	            WorkshopID = helper.WorkshopID;
	            terrainData = helper.terrainData;
	            // Remapping runs before padding, so it covers only the saved cells. Padding cells
	            // are written afterwards with OffMapTT's raw index and climate 0.
	            RemapTerrain(helper);

				// Maps made by the map editor are divisible by 4, but older maps are not.
	            if (Height % 4 != 0 || Width % 4 != 0)
	            {
		            // Pads each side up to the next multiple of 4: Height 10 gives (4-2)%4 = 2
		            // extra rows and Width 13 gives 3 extra columns. Height 12 gives (4-0)%4 = 0,
		            // because the outer %4 stops an aligned side from gaining 4.
		            int ph = (4 - Height % 4) % 4;
		            int pw = (4 - Width % 4) % 4;

					int h = Height + ph;
		            int w = Width + pw;
		            ushort[,] newTerrainData = new ushort[h, w];

				    // First, fill with offmap terrain;
		            ushort offMapTerrain = (ushort)TerrainType.OffMapTT.Index;
				    // New rows and columns go at the high-y and high-x edges, so existing cells
				    // keep their coordinates.
				    for (int i=0;i<h;++i)
						for (int j = 0; j < w; ++j)
                            newTerrainData [i, j] = offMapTerrain;

				    // Now copy
				    for (int y = 0; y < Height; ++y)
				        for (int x = 0; x < Width; ++x)
				            newTerrainData[y, x] = terrainData[y, x];

				    Height = h;
				    Width = w;
				    terrainData = newTerrainData;
			    }
            }
            catch (Exception ex)
            {
                MyDebug.Error("Resources", "Error deserilaizing map " + ex.ToString());
                MyDebug.Error("Error deserilaizing map " + ex.ToString());
            }
		}

	    /// <summary>
	    /// Rewrites every cell from the saved index spaces into the current ones. Example: saved
	    /// climate 2 and saved terrain 5, with climateMap[2]=1 and terrainMap[5]=3, become climate
	    /// 1 and terrain ClimateType.Types[1].TerrainTypes[3].Index, that climate's variant of
	    /// default type 3. A saved index past the end of either table throws
	    /// IndexOutOfRangeException.
	    /// </summary>
	    private void RemapTerrain(MapSaveHelper helper)
	    {
		    // remap terrain indices
		    int[] terrainMap = helper.GetTerrainTranslationTable();
		    int[] climateMap = helper.GetClimateTranslationTable();

		    for (int y = 0; y < Height; ++y)
		    {
			    for (int x = 0; x < Width; ++x)
			    {
				    ushort data = terrainData[y, x];
				    int climateIndex = (data & climateMask) >> climateShift;
				    int remapClimateIndex = climateMap[climateIndex];
				    int terrainIndex = data & terrainMask;
				    int remapIndex = terrainMap[terrainIndex];
				    // Remap the variant terrain
				    remapIndex = ClimateType.Types[remapClimateIndex].TerrainTypes[remapIndex].Index;

				    // Only the terrain and climate bits are cleared, so bits 12 to 15 survive.
				    data = (ushort) (data & ~(climateMask | terrainMask)); // unset bits
				    data = (ushort) (data | (remapClimateIndex << climateShift) | remapIndex);
				    terrainData[y, x] = data;
			    }
		    }
	    }

	    /// <summary>
	    /// Name is set after InitFromStream returns, and InitFromStream returns even when
	    /// deserialization fails because it catches its own exceptions. Errors opening the file are
	    /// logged here, and the stream is closed in every case.
	    /// </summary>
	    private void InitFromFile(string name)
        {
            FileStream fs=null;
            try
            {
                fs = File.OpenRead(name);
                InitFromStream(fs);
				Name= Path.GetFileNameWithoutExtension(name);
			}
            catch (Exception ex)
            {
                MyDebug.Error("Resources", "Error loading map " + name + " " + ex.ToString());
				MyDebug.Error("Error loading map " + name + " " + ex.ToString());
			}
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Serializes a MapSaveHelper snapshot, including its type ID tables, into a byte array
        /// that DecompressMap turns back into a map.
        /// </summary>
        public static byte[] CompressMap(SMap map)
        {
            MapSaveHelper helper = new MapSaveHelper(map);
            BinaryFormatter bf = new BinaryFormatter();
            byte[] retVal;
	        bool ok=false;
            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, helper);
                retVal = ms.ToArray();
	            ok = true;
            }
	        if (!ok)
	        {
				MyDebug.Error("MP", "Exception compressing map");
		        return null;
	        }
            return retVal;
        }

        /// <summary>
        /// A 20 by 20 placeholder named Unnamed receives the stream. InitFromStream changes Name
        /// only when it reads the helper, so an empty name or Unnamed afterwards flags a failed
        /// read; the map is returned even then.
        /// </summary>
        public static SMap DecompressMap(byte[] compressedMap)
        {
            SMap retVal = null;
            using (MemoryStream ms = new MemoryStream(compressedMap, false))
            {
                retVal = new SMap(20, 20);
                retVal.InitFromStream(ms);
            }
            if (retVal == null || String.IsNullOrEmpty(retVal.Name) || retVal.Name=="Unnamed")
            {
				MyDebug.Error("MP", "Error decompressing map");
			}
            return retVal;
        }


        /// <summary>
        /// t is ORed in without masking, so it must be 0 to 255 or it spills into the climate bits.
        /// </summary>
        public void SetTerrain(int x, int y, int t)
        {
            ushort d = terrainData[y, x];
            d = (ushort) (d & ~terrainMask); // unset bits
            d = (ushort) (d | t);
            terrainData[y, x] = d;
        }

        /// <summary>
        /// ct must be 0 to 15 to stay within the four climate bits.
        /// </summary>
        public void SetClimate(int x, int y, int ct)
        {
            ushort d = terrainData[y, x];
            d = (ushort)(d &~climateMask); // unset bits
            d = (ushort) (d | (ct<<climateShift));
            terrainData[y, x] = d;
        }

        /// <summary>
        /// Stores the climate's own variant of t, picked by t.Index from c.TerrainTypes, so the
        /// same terrain fills with a different variant per climate.
        /// </summary>
        internal void Fill(TerrainType t, ClimateType c)
        {
            // Find the variant for this climate
            TerrainType tt = c.TerrainTypes[t.Index];
            int ti = tt.Index;
            int cti = c.Index;
            for (int y=0;y<Height;++y)
                for (int x = 0; x < Width; ++x)
                {
                    SetTerrain(x, y, ti);
                    SetClimate(x, y, cti);
                }
        }

        /// <summary>
        /// South and North remove rows at low and high y; West and East remove columns at low and
        /// high x. Example: with Height 20, Crop(South, 4) keeps old rows 4 to 19 as new rows 0 to
        /// 15. amount must be smaller than that side's size.
        /// </summary>
        internal void Crop(Dir8 side, int amount)
        {
            int newWidth = Width;
            int newHeight = Height;
            if (side == Dir8.East || side == Dir8.West)
                newWidth -= amount;
            if (side == Dir8.South || side == Dir8.North)
                newHeight -= amount;

            ushort[,] newTerrainData = new ushort[newHeight, newWidth];

            if (side == Dir8.South || side == Dir8.North)
            {
                int startY = (side == Dir8.South) ? amount : 0;
                for (int y = 0; y < newHeight; ++y)
                {
                    for (int x = 0; x < Width; ++x)
                    {
                        newTerrainData[y, x] = terrainData[y + startY, x];
                    }
                }
            }
            else if (side == Dir8.West || side == Dir8.East)
            {
                int startX = (side == Dir8.West) ? amount : 0;
                for (int y = 0; y < Height; ++y)
                {
                    for (int x = 0; x < newWidth; ++x)
                    {
                        newTerrainData[y, x] = terrainData[y, x + startX];
                    }
                }
            }
            terrainData = newTerrainData;
            // Static Cur sizes are overwritten with this map's new sizes, the values SetCurrent
            // would store.
            Height = CurHeight = newHeight;
            Width = CurWidth = newWidth;
            SetPatchDimensions();
            CurPatchWidth = PatchWidth;
            CurPatchHeight = PatchHeight;
        }

        /// <summary>
        /// New rows or columns copy the edge they grow from. On Height 8, Expand(North, 2) fills
        /// rows 8 and 9 with copies of row 7. Expand(South, 2) fills new rows 0 and 1 with old row
        /// 0 and moves the old rows up by 2.
        /// </summary>
        internal void Expand(Dir8 side, int amount)
        {
            int newWidth = Width;
            int newHeight = Height;
            if (side == Dir8.East || side == Dir8.West)
                newWidth += amount;
            if (side == Dir8.South || side == Dir8.North)
                newHeight += amount;

            ushort[,] newTerrainData = new ushort[newHeight, newWidth];

            if (side == Dir8.South || side == Dir8.North)
            {
                int refY = (side == Dir8.South) ? 0 : Height - 1; // copy from here
                int anchorY = side == Dir8.South ? 0 : Height; // first copy at this y

                for (int y = anchorY; y < anchorY+amount; ++y)
                {
                    for (int x = 0; x < Width; ++x)
                    {
                        newTerrainData[y, x] = terrainData[refY, x];
                    }
                }
                int startY = (side == Dir8.South) ? amount : 0;
                for (int y = 0; y < Height; ++y)
                {
                    for (int x = 0; x < Width; ++x)
                    {
                        newTerrainData[y+startY, x] = terrainData[y, x];
                    }
                }
            }
            else if (side == Dir8.West || side == Dir8.East)
            {
                int refX = (side == Dir8.West) ? 0 : Width - 1; // copy from here
                int anchorX = side == Dir8.West ? 0 : Width; // first copy at this x

                for (int y = 0; y < Height; ++y)
                {
                    for (int x = anchorX; x < anchorX + amount; ++x)
                    {
                        newTerrainData[y, x] = terrainData[y, refX];
                    }
                }
                int startX = (side == Dir8.West) ? amount : 0;
                for (int y = 0; y < Height; ++y)
                {
                    for (int x = 0; x < Width; ++x)
                    {
                        newTerrainData[y, x + startX] = terrainData[y, x];
                    }
                }
            }
            terrainData = newTerrainData;
            Height = CurHeight=newHeight;
            Width = CurWidth=newWidth;
            SetPatchDimensions();
            CurPatchWidth = PatchWidth;
            CurPatchHeight = PatchHeight;
        }

        /// <summary>
        /// Writes the same MapSaveHelper form that InitFromFile reads. Errors are logged, not
        /// thrown, and the stream is closed either way.
        /// </summary>
        public void SaveMap(string filepath)
        {
            MapSaveHelper helper = new MapSaveHelper(this);
            BinaryFormatter bf = new BinaryFormatter();
            FileStream fs = null;
            try
            {
                fs = File.OpenWrite(filepath);
                bf.Serialize(fs, helper);
            }
            catch (Exception ex)
            {
                MyDebug.Error("Resources", "Error saving map to " + filepath + " " + ex.ToString());
				MyDebug.Error("Error saving map to " + filepath + " " + ex.ToString());
			}
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// WO is the world width of one square and HO the distance between row starts in z; every
        /// square and world conversion here uses these two values.
        /// </summary>
        const int WO = 64;
        const float HO = 55.425625f;

		/// <summary>
        /// Calculates the lower left corner of S
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static Vector3 SquareToWorld(SPos s)
        {
            // Odd rows start WO/2 further east: s=(2,1) gives (160, 0, 55.425625).
            Vector3 pos = new Vector3(s.X * WO, 0, s.Y * HO);
            if ((s.Y & 1) != 0)
                pos.x += WO / 2;
            return pos;
        }

		/// <summary>
		/// Calculates the cenztre of S
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static Vector3 SquareCenterToWorld(SPos s)
		{
			// Adds half a square in both axes to the corner: s=(2,1) gives x = 128 + 32 + 32 = 192
			// and z = 55.425625 + 27.7128125 = 83.1384375.
			Vector3 pos = new Vector3(s.X * WO, 0, s.Y * HO);
			if ((s.Y & 1) != 0)
				pos.x += WO / 2;
			pos.x += WO / 2;
			pos.z += HO / 2;
			return pos;
		}

		/// <summary>
		/// Calculates the cenztre of S
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static Vector2 SquareCenterToWorld2(SPos s)
		{
			// Same result as SquareCenterToWorld, with world z in the Vector2's y.
			Vector2 pos = new Vector2(s.X * WO, s.Y * HO);
			if ((s.Y & 1) != 0)
				pos.x += WO / 2;
			pos.x += WO / 2;
			pos.y += HO / 2;
			return pos;
		}

		/// <summary>
		/// Inverse of SquareToWorld: the row comes from z first, then the odd-row shift is removed
		/// before the column is found. Negative input works through Floor: (-1,-1) gives row -1,
		/// which y&amp;1 treats as odd, then wx=-33 and column -1.
		/// </summary>
		public static SPos WorldToSquare(float wx,float wz)
        {
			int y= (int) Mathf.Floor(wz / HO);
            if ((y & 1) == 1)
                wx -= WO / 2;
            int x = (int) Mathf.Floor(wx / WO);
            return new SPos(x, y);
        }

        /// <summary>
        /// Adds 3 modulo 6, so value 4 gives 1 and value 1 gives 4.
        /// </summary>
        public static Direction OppositeDirection(Direction d)
        {
            return (Direction)(((int) d + 3)%6);
        }

        /// <summary>
        /// For two adjacent squares, returns the squares next to both, at most two. Same-row pairs
        /// are swapped so that p1 is west of p2; other pairs are swapped so that p2 is the row
        /// above p1.
        /// </summary>
        public List<SPos> GetMutualNeighbours(SPos p1, SPos p2)
        {
            List<SPos> retVal = new List<SPos>();
            if (p1.Y == p2.Y)
            {
                if (p1.X > p2.X)
                {
                    SPos t = p2;
                    p2 = p1;
                    p1 = t;
                }
                // p2.X==p1.X+1;
                if ((p2.Y & 1) == 1)
                {
                    if (p2.Y > 0)
                    {
                        retVal.Add(new SPos(p2.X, p2.Y - 1));
                    }
                    if (p2.Y < Height - 1)
                    {
                        retVal.Add(new SPos(p2.X, p2.Y + 1));
                    }
                }
                else
                {
                    if (p2.Y > 0)
                    {
                        retVal.Add(new SPos(p1.X, p2.Y - 1));
                    }
                    if (p2.Y < Height - 1)
                    {
                        retVal.Add(new SPos(p1.X, p2.Y + 1));
                    }
                }
            }
            else
            {
                if (p1.Y > p2.Y)
                {
                    SPos t = p2;
                    p2 = p1;
                    p1 = t;
                }
                // p2.Y==p1.Y+1;
                if (p2.X > p1.X)
                {
                    retVal.Add(new SPos(p2.X, p1.Y));
                    retVal.Add(new SPos(p1.X, p2.Y));
                }
                else if (p2.X < p1.X)
                {
                    retVal.Add(new SPos(p2.X, p1.Y));
                    retVal.Add(new SPos(p1.X, p2.Y));
                }
                else // same X
                {
                    // In the same column with p1 on an odd row, p2 is p1's Direction.First
                    // neighbour. The shared squares are then p1's west and p2's east neighbours:
                    // p1=(3,5) and p2=(3,6) give (2,5) and (4,6).
                    if ((p1.Y & 1) == 1)
                    {
                        if (p1.X > 0)
                        {
                            retVal.Add(new SPos(p1.X - 1, p1.Y));
                        }
                        if (p1.X < Width - 1)
                        {
                            retVal.Add(new SPos(p1.X + 1, p2.Y));
                        }
                    }
                    else
                    {
                        if (p1.X > 0)
                        {
                            retVal.Add(new SPos(p1.X - 1, p2.Y));
                        }
                        if (p1.X < Width - 1)
                        {
                            retVal.Add(new SPos(p1.X + 1, p1.Y));
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gives the direction from p1 to p2, matching GetSquareInDirection, with larger Y counting
        /// as north. Even row: (3,4) to (3,5) is NorthEast and (3,4) to (2,5) is Direction.First.
        /// Odd row: (3,5) to (3,6) is Direction.First and (3,5) to (4,6) is NorthEast.
        /// </summary>
        public static Direction GetDirectionBetweenAdjacent(SPos p1, SPos p2)
        {
            MyDebug.Assert(p1.IsAdjacent(p2), "Terrain", "Direction tested for non adjacent squares");
            MyDebug.Assert(p1.IsAdjacent(p2), "Direction tested for non adjacent squares");
            if (p1.Y == p2.Y)
            {
				// Must be adjacent, so just compare X values
	            if (p2.X > p1.X)
					return Direction.East;
	            return Direction.West;
            }
            // Y's are different but next to each other
            if ((p1.Y & 1) == 0)
            {
                if (p1.X == p2.X)
                {
                    if (p1.Y < p2.Y)
                        return Direction.NorthEast;
                    return Direction.SouthEast;
                }
                // not directly above or below
                if (p1.Y < p2.Y)
                    return Direction.First; // northwest
                return Direction.SouthWest;
            }
            // Odd rows
            if (p1.X == p2.X)
            {
                if (p1.Y < p2.Y)
                    return Direction.First;
                return Direction.SouthWest;
            }
            // not directly above or below
            if (p1.Y < p2.Y)
                return Direction.NorthEast;
            return Direction.SouthEast;
        }

        /// <summary>
        /// newMap must not be null. Its sizes are copied at this moment, so later changes to Width
        /// or Height reach the statics only through Crop or Expand.
        /// </summary>
        public static void SetCurrent(SMap newMap)
        {
            Current = newMap;
            CurWidth = Current.Width;
            CurHeight = Current.Height;
	        CurPatchWidth = newMap.PatchWidth;
			CurPatchHeight = newMap.PatchHeight;
		}

		/// <summary>
		/// Must be rerun after any change to Width or Height so the patch counts follow the grid.
		/// </summary>
		private void SetPatchDimensions()
		{
			PatchWidth=Utils.DivideRoundingUp(Width, 4);
			PatchHeight = Utils.DivideRoundingUp(Height, 4);
		}

        /// <summary>
        /// Reads two bytes per cell, high byte first, in row order: 0x03, 0x12 gives 3*256+18 = 786
        /// (0x0312). Data shorter than 2*Width*Height throws IndexOutOfRangeException.
        /// </summary>
        private void FillTerrainDataFromBytes(byte[] data)
        {
            int cnt = 0;
            for (int y = 0; y < Height; ++y)
            {
                for (int x = 0; x < Width; ++x)
                {
                    // Convert data
                    byte b1 = data[cnt++];
                    byte b2 = data[cnt++];
                    ushort tt = (ushort) ((b1*256) + b2);
                    terrainData[y, x] =tt;
                }
            }
        }

        /// <summary>
        /// Lays runs of one terrain index in row order, each 2 to 9 cells long because Random.Range
        /// excludes its upper bound for ints. After each run it moves to the next index, wrapping
        /// from AllTypes.Count back to 1 so that index 0 is skipped. Climate bits are left alone.
        /// </summary>
        private void CreateRandomTerrain()
        {
            int type = 1;
            int sq = Random.Range(2, 10);
            for (int y = 0; y < Height; ++y)
                for (int x = 0; x < Width; ++x)
                {
                    SetTerrain(x, y, type);

                    --sq;
                    if (sq == 0)
                    {
                        ++type;
                        if (type == TerrainType.AllTypes.Count)
                            type = 1;
                        sq = Random.Range(2, 10);
                    }
                }
        }

        /// <summary>
        /// For each pixel, picks the climate and the non-OffMap default terrain whose MapColor,
        /// packed as 0xRRGGBB, is nearest in squared RGB distance once pixel channels are scaled
        /// from 0..1 to 0..255; ties keep the earlier entry. Example: pixel (0.2, 0.4, 0.6) is (51,
        /// 102, 153) and matches a MapColor of 0x336699 at distance 0.
        /// </summary>
        private void CreateFromTexture(Texture2D tex, Texture2D climateTex)
        {
            MonoBehaviour.print("Map size " + tex.width + " by " + tex.height);
            MonoBehaviour.print("Climate Map size " + climateTex.width + " by " + climateTex.height);
            Color[] colors = tex.GetPixels();
            Color[] climateColors = climateTex.GetPixels();
            for (int y = 0; y < Height; ++y)
            for (int x = 0; x < Width; ++x)
            {
                // GetPixels returns rows from the bottom of the image, so y=0 is the texture's
                // bottom row.
                Color c = colors[x + y*Width];
                Color climateColor = climateColors[x + y * Width];

                float best = float.MaxValue;
                ClimateType bestClimate = null;
                foreach (ClimateType cc in ClimateType.Types)
                {
                    int mapColor = cc.MapColor;
                    float rd = climateColor.r * 255 - (mapColor >> 0x10);
                    float gd = climateColor.g * 255 - ((mapColor >> 0x8) & 0xff);
                    float bd = climateColor.b * 255 - ((mapColor >> 0x0) & 0xff);
                    float v = rd*rd + gd*gd + bd*bd;
                    if (v < best)
                    {
                        best = v;
                        bestClimate = cc;
                    }
                }

                // Now look at the terrain type
                best = float.MaxValue;
                TerrainType bestTerrain = null;
                foreach (TerrainType t in TerrainType.DefaultTypes)
                {
                    if (t.OffMap)
                        continue;
                    int mapColor = t.MapColor;
                    float rd = c.r * 255 - (mapColor >> 0x10);
                    float gd = c.g * 255 - ((mapColor >> 0x8) & 0xff);
                    float bd = c.b * 255 - ((mapColor >> 0x0) & 0xff);
                    float v = rd*rd + gd*gd + bd*bd;
                    if (v < best)
                    {
                        best = v;
                        bestTerrain = t;
                    }
                }
                // Now lets find the associated terrain types for this climate
                TerrainType finalTerrain = bestClimate.TerrainTypes[bestTerrain.Index];
                MyDebug.Assert(!finalTerrain.OffMap,"Terrain",bestClimate.ID+" "+bestClimate.ID+" No Terrain");
                MyDebug.Assert(!finalTerrain.OffMap,bestClimate.ID+" "+bestClimate.ID+" No Terrain");
                SetTerrain(x,y, finalTerrain.Index);
                SetClimate(x, y, bestClimate.Index);
            }
        }

	    /// <summary>
	    /// Offsets follow the odd-row shift: NorthEast of (3,5) is (4,6), and NorthEast of (3,4) is
	    /// (3,5). East and West ignore the row. Other values assert and return pos unchanged. No
	    /// bounds check is made, so results can lie off the map.
	    /// </summary>
	    public static SPos GetSquareInDirection(SPos pos, Direction d)
	    {
			if (d == Direction.East)
				return new SPos(pos.X + 1, pos.Y);
		    if (d == Direction.West)
			    return new SPos(pos.X-1, pos.Y);
		    if (Utils.IsOdd(pos.Y))
		    {
			    if (d == Direction.NorthEast)
				    return new SPos(pos.X + 1, pos.Y + 1);
			    if (d == Direction.First)
				    return new SPos(pos.X, pos.Y + 1);
			    if (d == Direction.SouthEast)
				    return new SPos(pos.X + 1, pos.Y - 1);
			    if (d == Direction.SouthWest)
				    return new SPos(pos.X, pos.Y - 1);
		    }
		    else
		    {
			    if (d == Direction.NorthEast)
				    return new SPos(pos.X, pos.Y + 1);
			    if (d == Direction.First)
				    return new SPos(pos.X - 1, pos.Y + 1);
			    if (d == Direction.SouthEast)
				    return new SPos(pos.X, pos.Y - 1);
			    if (d == Direction.SouthWest)
				    return new SPos(pos.X - 1, pos.Y - 1);
		    }
			MyDebug.Assert(false,"Terrain","Unknown direction "+d);
			MyDebug.Assert(false,"Unknown direction "+d);
		    return pos;
	    }

		/// <summary>
		/// Starts from the square's lower-left corner and adds a fixed offset per edge, returning
		/// world x and z. East gives (corner.x+64, corner.z+HO/2); any other value returns the
		/// corner itself.
		/// </summary>
		private static Vector2 GetEdgeCenter(SPos p, Direction edge)
		{
			Vector3 v = SquareToWorld(p);
			switch (edge)
			{
				case Direction.East:
					v.x += 64;
					v.z += HO/2;
					break;
				case Direction.NorthEast:
					v.x += 48;
					v.z += HO;
					break;
				case Direction.First:
					v.x += 16;
					v.z += HO;
					break;
				case Direction.West:
					v.z += HO/2;
					break;
				case Direction.SouthEast:
					v.x += 48;
					break;
				case Direction.SouthWest:
					v.x += 16;
					break;
			}

			return new Vector2(v.x, v.z);
		}

		/// <summary>
		/// Maps a border square to its side. The bottom row gives SouthWest at X=0 and SouthEast
		/// elsewhere; the top row gives First at X=0 and NorthEast elsewhere. Side columns give
		/// West or East, and interior squares return Direction.Num.
		/// </summary>
		private Direction GetMapEdgeSide(SPos p)
		{
			if (p.Y == 0)
			{
				if (p.X == 0)
					return Direction.SouthWest;
				return Direction.SouthEast;
			}
			if (p.Y == Height - 1)
			{
				if (p.X == 0)
					return Direction.First;
				return Direction.NorthEast;
			}
			if (p.X == 0)
				return Direction.West;
			if (p.X == Width - 1)
				return Direction.East;
			return Direction.Num;
		}

		/// <summary>
		/// Serialized form of a map: the raw grid plus the ID behind each terrain index and each
		/// climate index at save time, so loading can translate indices when the type lists have
		/// changed. BinaryFormatter runs no constructors or field initializers when reading, so the
		/// lists come only from the stream.
		/// </summary>
		[Serializable]
		public class MapSaveHelper
        {
            public int Width;
            public int Height;
            public string Name;

		    public List<string> TerrainBaseTypesIDs=new List<string>(TerrainType.AllTypes.Count);
		    public List<string> ClimateTypes=new List<string>(ClimateType.Types.Count);
		    /// <summary>
		    /// Holds the map's own array rather than a copy, so grid changes made after
		    /// construction and before serializing are captured.
		    /// </summary>
		    public ushort[,] terrainData;
			// maps saved before it was kept have none
			[System.Runtime.Serialization.OptionalField]
			public ulong WorkshopID;

            /// <summary>
            /// Takes the map's current sizes, name and ID, and records ID tables from the live type
            /// lists.
            /// </summary>
            public MapSaveHelper(SMap m)
            {
                terrainData = m.terrainData;
                WorkshopID = m.WorkshopID;
                Width = m.Width;
                Height = m.Height;
                Name = m.Name;
                GetTerrainAndClimateIDs();
            }

		    /// <summary>
		    /// Replaces the initializer lists with the given ones instead of reading the live type
		    /// lists.
		    /// </summary>
		    public MapSaveHelper(List<string> terrainIDs, List<string> climateIDs)
		    {
				ClimateTypes=climateIDs;
				TerrainBaseTypesIDs=terrainIDs;
		    }

			public MapSaveHelper()
			{
				GetTerrainAndClimateIDs();
			}

			/// <summary>
			/// Entry i is the DefaultTypes position of the type whose ID was saved at index i, or
			/// OffMapTT.Index when no default type has that ID. Saved IDs are base IDs, so variants
			/// translate to their base, and RemapTerrain then picks the variant for the cell's
			/// climate.
			/// </summary>
			public int[] GetTerrainTranslationTable()
			{
				int[] retVal=new int[TerrainBaseTypesIDs.Count];
				for (int i = 0; i < TerrainBaseTypesIDs.Count; ++i)
				{
					string id =TerrainBaseTypesIDs[i];
					int j = TerrainType.DefaultTypes.FindIndex(x => x.ID == id);
					if (j == -1)
						retVal[i] = TerrainType.OffMapTT.Index;
					else retVal[i] = j;
				}

				return retVal;
			}
			

			/// <summary>
			/// Unknown climate IDs fall back to index 0.
			/// </summary>
			public int[] GetClimateTranslationTable()
			{
				int[] retVal = new int[ClimateTypes.Count];
				for (int i = 0; i < ClimateTypes.Count; ++i)
				{
					string id=ClimateTypes[i];
					int j = ClimateType.Types.FindIndex(x => x.ID == id);
					if(j==-1)
						j=0;
					retVal[i] = j;
				}

				return retVal;
			}

			/// <summary>
			/// Lists follow AllTypes and Types order, so a list position equals the index stored in
			/// cells; a variant records its BaseType's ID.
			/// </summary>
			private void GetTerrainAndClimateIDs()
			{
				foreach (TerrainType tt in TerrainType.AllTypes)
				{
					if (tt.BaseType != null)
						TerrainBaseTypesIDs.Add(tt.BaseType.ID);
					else
						TerrainBaseTypesIDs.Add(tt.ID);
				}
				foreach (ClimateType ct in ClimateType.Types)
				{
					ClimateTypes.Add(ct.ID);
				}
			}

			/// <summary>
			/// Must not be serialized.
			/// </summary>
			public static MapSaveHelper GetDefaultLegacyHelper()
			{
				// Each position in this list is the stored terrain index it translates, so
				// repeated IDs let several old indices map to the same default type.
				List<string> terrainIDs = new List<string>() 	{"OffMap", "Unexplored", "Dry Plain", "Grassland", "Fertile Plain", "Gentle Hills", "Steep Hills", "Mountains", "Forest", "Marsh", "Sand", "Plateau", "Terraced Steep Hills", "Terraced Gentle Hills", "Farmland", "Irrigated Farmland", "Coastal", "Sea", "Ocean", "Unnavigable River", "Navigable River",
				    "Mountains", "Steep Hills", "Gentle Hills", "Fertile Plain", "Grassland", "Marsh", "Dry Plain", "Plateau", "Sand", "Forest", "Terraced Steep Hills", "Terraced Gentle Hills", "Farmland", "Irrigated Farmland", "Coastal", "Sea", "Ocean", "Unnavigable River", "Navigable River",
				    "Gentle Hills", "Sand", "Plateau", "Steep Hills", "Mountains", "Dry Plain", "Grassland", "Fertile Plain", "Forest", "Marsh", "Terraced Steep Hills", "Terraced Gentle Hills", "Farmland", "Irrigated Farmland", "Coastal", "Sea", "Ocean", "Unnavigable River", "Navigable River",
				    "Mountains", "Steep Hills", "Gentle Hills", "Fertile Plain", "Marsh", "Dry Plain", "Grassland", "Plateau", "Sand", "Forest", "Terraced Steep Hills", "Terraced Gentle Hills", "Farmland", "Irrigated Farmland",
				    "Fertile Plain", "Dry Plain", "Grassland", "Gentle Hills", "Steep Hills", "Mountains", "Forest", "Marsh", "Sand", "Plateau", "Terraced Steep Hills", "Terraced Gentle Hills", "Farmland", "Irrigated Farmland", "Coastal", "Sea", "Ocean", "Unnavigable River", "Navigable River", 
				    "Mountains", "Steep Hills", "Gentle Hills", "Fertile Plain", "Marsh", "Dry Plain", "Grassland", "Plateau", "Sand", "Forest", "Terraced Steep Hills", "Terraced Gentle Hills", "Farmland", "Irrigated Farmland", "Coastal", "Sea", "Ocean", "Unnavigable River", "Navigable River"};

				List<string>climates=new List<string>(){"Central Asia", "Gobi Desert", "Northern China", "Southern China", "Western China"};

				return new MapSaveHelper(terrainIDs, climates);
			}
		}

        private void DBMessage(string p)
        {
            MonoBehaviour.print(p);
        }

        /// <summary>
        /// Removes amount rows from the low-y edge.
        /// </summary>
        private void ClipSouth(int amount)
        {
            Crop(Dir8.South, amount);
        }
	}
}
