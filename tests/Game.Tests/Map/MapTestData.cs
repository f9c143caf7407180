using System.IO;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;

namespace Game.Tests.Map
{
	/// <summary>
	/// Reads the shipped terrain, movement and map generation data from src/Irrelevant/Assets/Resources,
	/// in the order DataHelper reads them.
	/// </summary>
	static class MapTestData
	{
		static bool loaded;

		public static void Load()
		{
			if (loaded)
				return;
			string dir = Path.GetDirectoryName(typeof(MapTestData).Assembly.Location);
			while (!Directory.Exists(Path.Combine(dir, "src", "Irrelevant", "Assets")))
				dir = Path.GetDirectoryName(dir);
			UnityEngine.EngineLoop.SetDataPath(Path.Combine(dir, "src", "Irrelevant", "Assets"));
			MovementRules.TerrainClasses.Clear();
			MovementRules.MoveClasses.Clear();
			XmlHelper.ReadXmlResource("XML/Rules", delegate(IXMLNode node)
			{
				if (node.value == "TerrainClass")
					return MovementRules.ReadTerrainClass(node);
				if (node.value == "MovementClass")
					return MovementRules.ReadMovementClass(node);
				return true;
			});
			TerrainType.ReadData();
			MapGenerationData.ReadData();
			loaded = true;
		}
	}
}
