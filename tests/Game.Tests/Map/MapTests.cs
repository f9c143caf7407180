/*
 * Every test loads the shipped data first, because maps, terrain types and generation settings all
 * come from it. One test loads a map from Resources, sets up the height map, and places a camera
 * for it. Two others generate maps from the first climate set and check climate bands, terrain
 * variants and coast. The last test builds a map from raw save bytes whose terrain ID list is in
 * reversed order.
 */
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// Maps as the game makes and loads them: the terrain data read from Resources, the
	/// generator, and SMap's own file format.
	/// </summary>
	[Collection("Map")]
	public class MapTests
	{
		[Fact]
		public void TheCameraOverANewMapPicksTheHexAtTheScreenCentre()
		{
			ShippedData.Load();
			// The settings instance is static and shared, so it is created only when no earlier
			// test has set it.
			if (PlayerSettings.Instance == null)
				PlayerSettings.Instance = new UnityEngine.GameObject("Map test settings").AddComponent<PlayerSettings>();
			var map = new SMap("Maps/China");
			// The map must be made current and handed to HeightMapManager before OnNewMap places
			// the camera.
			SMap.SetCurrent(map);
			HeightMapManager.Init(0.1f, 4f, 10f);
			HeightMapManager.SetMap(map);
			var go = new UnityEngine.GameObject("Map test camera");
			UnityEngine.Camera cam = go.AddComponent<UnityEngine.Camera>();
			go.AddComponent<CameraController>().OnNewMap();
			SPos picked = map.GetRayIntersectionSquare(cam.ViewportPointToRay(new UnityEngine.Vector3(0.5f, 0.5f, 0f)));
			// The camera object is destroyed before the assertion, so it is removed even when the
			// check fails.
			UnityEngine.Object.Destroy(go);
			// Integer halves of the map size give the centre hex.
			Assert.Equal(new SPos(map.Width / 2, map.Height / 2), picked);
		}

		[Fact]
		public void ClimatesRunInBandsFromNorthToSouthAndTakeTheirOwnVariants()
		{
			ShippedData.Load();
			MapGenerationData.ClimateSet set = MapGenerationData.ClimateSets[0];
			SMap map = MapGenerator.GenerateMap(16, 12, set, MapGenerationData.MapTypes[0], 5, false).Map;
			// The bottom row (y 11 of 12) takes the set's first climate and the top row takes its
			// last.
			Assert.Same(set.Climates[0], map.GetClimate(0, 11));
			Assert.Same(set.Climates[set.Climates.Count - 1], map.GetClimate(0, 0));
			for (int y = 0; y < 12; ++y)
				for (int x = 0; x < 16; ++x)
				{
					TerrainType tt = map.GetTerrain(x, y);
					// A hex's terrain is the variant at its base terrain's Index within its own
					// climate's TerrainTypes.
					Assert.Same(map.GetClimate(x, y).TerrainTypes[map.GetBaseTerrain(new SPos(x, y)).Index], tt);
				}
		}

		[Fact]
		public void SeaNextToLandIsCoastAndAMapWithoutSeaHasNone()
		{
			ShippedData.Load();
			MapGenerationData.MapType type = MapGenerationData.MapTypes[0];
			SMap map = MapGenerator.GenerateMap(24, 20, MapGenerationData.ClimateSets[0], type, 7, false).Map;
			for (int y = 0; y < 20; ++y)
				for (int x = 0; x < 24; ++x)
				{
					TerrainType tt = map.GetBaseTerrain(new SPos(x, y));
					// Only base sea hexes are checked, and every neighbour of one must be water,
					// so land never touches open sea directly.
					if (tt != type.Sea)
						continue;
					foreach (SPos n in new SPos(x, y).Neighbours(24, 20))
						Assert.True(map.GetTerrain(n).IsWater);
				}
			// The first map type with no water share must produce a map with no water at all.
			MapGenerationData.MapType inland = MapGenerationData.MapTypes.Find(t => t.WaterShare == 0);
			SMap dry = MapGenerator.GenerateMap(24, 20, MapGenerationData.ClimateSets[0], inland, 7, false).Map;
			for (int y = 0; y < 20; ++y)
				for (int x = 0; x < 24; ++x)
					Assert.False(dry.GetTerrain(x, y).IsWater);
		}

		[Fact]
		public void ASavedMapWithTerrainsInAnotherOrderIsTranslatedByID()
		{
			ShippedData.Load();
			// A map saved when the terrain table was ordered differently is remapped through the
			// IDs its save holds.
			var ids = new System.Collections.Generic.List<string>();
			foreach (TerrainType t in TerrainType.AllTypes)
				ids.Add(t.ID);
			// Reversing the list makes every saved index differ from the index the type has in
			// AllTypes.
			ids.Reverse();
			var climates = new System.Collections.Generic.List<string>();
			foreach (ClimateType c in ClimateType.Types)
				climates.Add(c.ID);
			var helper = new SMap.MapSaveHelper(ids, climates);
			// A 2 by 2 map takes two bytes per hex; the second byte of each pair, at 1, 3, 5 and
			// 7, holds Forest's index in the reversed list.
			byte[] data = new byte[2 * 2 * 2];
			int forestInSave = ids.IndexOf("Forest");
			for (int i = 0; i < 4; ++i)
				data[2 * i + 1] = (byte)forestInSave;
			var map = new SMap("Old", 2, 2, data, helper);
			// The map has to translate that saved index through the ID list back to Forest.
			Assert.Equal("Forest", map.GetBaseTerrain(new SPos(1, 1)).ID);
		}
	}
}
