using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// What the AI knows of the map's shape: which terrain types are water, and the separate
	/// bodies of water (seas and lakes) that ships can sail within.
	/// </summary>
	public static class TerrainAnalysis
	{
		/// <summary>
		/// Per hex [y, x]: 0 for land, else the ID of the body of water it belongs to.
		/// </summary>
		public static int[,] WaterAreaMap;

		static bool[] isWater = new bool[0];
		static readonly List<ConnectedArea> waterAreas = new List<ConnectedArea>();
		static readonly ConnectedArea noArea = new ConnectedArea(-1);

		public static void AnalysizeTerrainTypes()
		{
			isWater = new bool[TerrainType.AllTypes.Count];
			for (int i = 0; i < isWater.Length; i++)
				isWater[i] = TerrainType.AllTypes[i].IsWater;
		}

		/// <summary>
		/// Numbers the bodies of water of the current map, each by a flood fill from its first hex.
		/// </summary>
		public static void AnalysizeMap()
		{
			SMap map = SMap.Current;
			if (isWater.Length != TerrainType.AllTypes.Count)
				AnalysizeTerrainTypes();
			WaterAreaMap = new int[map.Height, map.Width];
			waterAreas.Clear();
			var open = new Stack<SPos>();
			for (int y = 0; y < map.Height; y++) {
				for (int x = 0; x < map.Width; x++) {
					if (WaterAreaMap[y, x] != 0 || !IsWater(map, new SPos(x, y))) continue;
					var area = new ConnectedArea(waterAreas.Count + 1);
					waterAreas.Add(area);
					WaterAreaMap[y, x] = area.ID;
					open.Push(new SPos(x, y));
					while (open.Count > 0) {
						SPos p = open.Pop();
						foreach (SPos n in p.Neighbours(map.Width, map.Height)) {
							if (WaterAreaMap[n.Y, n.X] != 0 || !IsWater(map, n)) continue;
							WaterAreaMap[n.Y, n.X] = area.ID;
							open.Push(n);
						}
					}
				}
			}
		}

		/// <summary>
		/// The body of water at pos or, for a harbour on land, the one beside it; an area with no
		/// hexes where there is none.
		/// </summary>
		public static ConnectedArea GetWaterArea(SPos pos)
		{
			if (WaterAreaMap == null) AnalysizeMap();
			SMap map = SMap.Current;
			int id = WaterAreaMap[pos.Y, pos.X];
			if (id == 0)
				foreach (SPos n in pos.Neighbours(map.Width, map.Height))
					if (WaterAreaMap[n.Y, n.X] != 0) {
						id = WaterAreaMap[n.Y, n.X];
						break;
					}
			return id != 0 ? waterAreas[id - 1] : noArea;
		}

		static bool IsWater(SMap map, SPos p)
		{
			return isWater[map.GetTerrain(p).Index];
		}
	}
}
