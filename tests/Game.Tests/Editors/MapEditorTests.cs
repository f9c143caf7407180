using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Game.Tests.Editors
{
	/// <summary>
	/// The map editor as the options menu of the main menu opens it: a blank map, a palette to pick a terrain, taps
	/// that paint it, and the file menu that saves the map, loads it back and uploads it to the workshop.
	/// </summary>
	[Collection("Game world")]
	public class MapEditorTests
	{
		[Fact]
		public void APaintedTerrainIsSavedAndLoadsBack()
		{
			string path = null;
			try
			{
				SPos centre, beside;
				TerrainType painted;
				using (GameScene scene = OpenFromTheOptions())
				{
					// the first terrain of the palette, at the left of the bottom strip; a brush of radius 1
					EditorApp.ClickGUI(scene, 264 + 5 + 60, Screen.height - 100 + 10 + 17);
					centre = new SPos(SMap.Current.Width / 2, SMap.Current.Height / 2);
					beside = new SPos(centre.X + 1, centre.Y);
					EditorApp.ClickSquare(scene, centre);
					painted = SMap.Current.GetTerrain(centre);
					Assert.NotEqual(TerrainType.OffMapTT, painted);
					Assert.Equal(TerrainType.OffMapTT, SMap.Current.GetTerrain(beside));

					// File Actions: Save Map, then a name typed in the file panel's emptied field, and OK
					EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 30 + 12);
					Assert.True(FileSelectionPanel.IsOpen);
					EditorApp.ClickGUI(scene, 100, 410);
					foreach (char c in FileSelectionPanel.DefaultName)
						scene.Key(KeyCode.Backspace);
					foreach (char c in "editortest")
						scene.Key((KeyCode)c);
					path = Path.Combine(PathConfigManager.DefaultMapFolder, "editortest.bytes");
					EditorApp.ClickGUI(scene, 365, 410);
					Assert.True(File.Exists(path));
				}

				// after a restart: File Actions, Load Map, the map's row among the user's files
				using (GameScene scene = OpenFromTheOptions())
				{
					EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 60 + 12);
					int rows = FileSelectionPanel.Sections[0].FileNames.Count + FileSelectionPanel.Sections[1].FileNames.IndexOf("editortest.bytes");
					EditorApp.ClickGUI(scene, 100, 40 + 22 * (rows + 2) + 10);
					Assert.Equal(painted.ID, SMap.Current.GetTerrain(centre).ID);
					Assert.Equal(TerrainType.OffMapTT, SMap.Current.GetTerrain(beside));
				}
			}
			finally
			{
				if (path != null)
					File.Delete(path);
			}
		}

		[Fact]
		public void AMapUploadedToTheWorkshopIsListedAndLoadsAfterARestartAsDoesItsUpdateUnderANewName()
		{
			string items = SteamUGC.ContentFolder;
			SteamUGC.ContentFolder = Path.Combine(Path.GetTempPath(), "workshop-" + Path.GetRandomFileName());
			try
			{
				SPos centre;
				string painted;
				using (GameScene scene = OpenFromTheOptions())
				{
					EditorApp.ClickGUI(scene, 264 + 5 + 60, Screen.height - 100 + 10 + 17);
					centre = new SPos(SMap.Current.Width / 2, SMap.Current.Height / 2);
					EditorApp.ClickSquare(scene, centre);
					painted = SMap.Current.GetTerrain(centre).ID;

					// File Actions: Upload to Workshop, then Upload in its dialog, under the map's name
					EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 150 + 12);
					EditorApp.ClickGUI(scene, (Screen.width - 420) / 2 + 15 + 65, (Screen.height - 480) / 2 + 480 - 27 + 12);
					scene.Frames(5);
				}

				// after a restart: Load Map lists the item among the workshop's, and it loads
				using (GameScene scene = OpenFromTheOptions())
				{
					EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 60 + 12);
					Assert.Single(FileSelectionPanel.Sections[2].FileNames);
					int rows = FileSelectionPanel.Sections[0].FileNames.Count + FileSelectionPanel.Sections[1].FileNames.Count;
					EditorApp.ClickGUI(scene, 100, 40 + 22 * (rows + 3) + 10);
					Assert.Equal(painted, SMap.Current.GetTerrain(centre).ID);
					Assert.NotEqual(0ul, SMap.Current.WorkshopID);

					// the second terrain painted there; Upload to Workshop under a new name, and Update in the question that follows
					EditorApp.ClickGUI(scene, 264 + 5 + 121 + 60, Screen.height - 100 + 10 + 17);
					EditorApp.ClickSquare(scene, centre);
					painted = SMap.Current.GetTerrain(centre).ID;
					EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 150 + 12);
					EditorApp.ClickGUI(scene, Screen.width / 2, (Screen.height - 480) / 2 + 54 + 11);
					for (int i = 0; i < 20; i++)
						scene.Key(KeyCode.Backspace);
					foreach (char c in "renamed")
						scene.Key((KeyCode)c);
					EditorApp.ClickGUI(scene, (Screen.width - 420) / 2 + 15 + 65, (Screen.height - 480) / 2 + 480 - 27 + 12);
					EditorApp.ClickGUI(scene, (Screen.width - 290) / 2 + 15 + 65, (Screen.height - 150) / 2 + 150 - 27 + 12);
					scene.Frames(5);
					Assert.Equal(new[] { "renamed.bytes" }, Directory.GetFiles(Path.Combine(SteamUGC.ContentFolder, SMap.Current.WorkshopID.ToString())).Select(Path.GetFileName));
					Assert.Equal("renamed", BackEndManager.GetWorkshopInterface().GetItemName(SMap.Current.WorkshopID));
				}

				// after a restart, the item loads as updated
				using (GameScene scene = OpenFromTheOptions())
				{
					EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 60 + 12);
					int rows = FileSelectionPanel.Sections[0].FileNames.Count + FileSelectionPanel.Sections[1].FileNames.Count;
					EditorApp.ClickGUI(scene, 100, 40 + 22 * (rows + 3) + 10);
					Assert.Equal(painted, SMap.Current.GetTerrain(centre).ID);
				}
			}
			finally
			{
				if (Directory.Exists(SteamUGC.ContentFolder))
					Directory.Delete(SteamUGC.ContentFolder, true);
				SteamUGC.ContentFolder = items;
			}
		}

		[Fact]
		public void AnImageImportedAsANewMapGivesAMapOfItsSizeWithTheTerrainsOfItsColours()
		{
			using GameScene scene = OpenFromTheOptions();
			string path = Path.Combine(PathConfigManager.DefaultScenarioFolder, "imported.png");
			try
			{
				// an image 4 wide and 12 high, a column in each colour of the import's plains, hills and river
				Color32[] colours = { new Color32(0x8E, 0xDE, 0x8E, 255), new Color32(0xCC, 0xDE, 0x8B, 255), new Color32(0xB4, 0xA7, 0x5C, 255), new Color32(0x5C, 0xCF, 0xB2, 255) };
				Texture2D image = new Texture2D(4, 12);
				for (int x = 0; x < 4; x++)
					for (int y = 0; y < 12; y++)
						image.SetPixel(x, y, colours[x]);
				File.WriteAllBytes(path, image.EncodeToPNG());

				// File Actions: New Map, Import from image, the image's row among the user's files
				EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 90 + 12);
				EditorApp.ClickGUI(scene, 190 + 5 + 80, 10 + 90 + 12);
				int row = FileSelectionPanel.Sections[0].FileNames.IndexOf("imported.png");
				EditorApp.ClickGUI(scene, 100, 40 + 22 * (row + 1) + 10);
				Assert.Equal((4, 12), (SMap.Current.Width, SMap.Current.Height));
				Assert.Equal(new[] { "Fertile Plain", "Dry Plain", "Steep Hills", "Unnavigable River" }, new[] { 0, 1, 2, 3 }.Select(x => SMap.Current.GetTerrain(new SPos(x, 6)).ID));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void AScenarioOnAMapSavedUnderTheOfferedNameIsPlayedOnIt()
		{
			using GameScene scene = OpenFromTheOptions();
			try
			{
				// Grassland; File Actions: New Map, Empty map, Create (100 x 100); Save Map, OK on the name offered; Leave
				EditorApp.ClickGUI(scene, 264 + 5 + 60, Screen.height - 100 + 10 + 17);
				EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 90 + 12);
				EditorApp.ClickGUI(scene, 190 + 5 + 80, 10 + 30 + 12);
				EditorApp.ClickGUI(scene, 545, 495);
				EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 30 + 12);
				EditorApp.ClickGUI(scene, 365, 410);
				EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 180 + 12);
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);

				// Options, Scenario Editor, New Scenario on the map, a faction, Save Scenario, OK, Leave
				EditorApp.ToTheScenarioEditorScreen(scene);
				scene.Click("Image Button1");
				scene.Frames(1);
				int row = FileSelectionPanel.Sections[0].FileNames.Count + FileSelectionPanel.Sections[1].FileNames.IndexOf("Unnamed.bytes");
				EditorApp.ClickGUI(scene, 100, 40 + 22 * (row + 2) + 10);
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
				scene.Click("Image Button Add Player");
				EditorApp.ClickGUI(scene, 95, 52);
				EditorApp.ClickGUI(scene, 365, 410);
				EditorApp.ClickGUI(scene, 95, 82);
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);

				// Single Player, Load Scenario, the saved one, Play
				EditorApp.PlayTheSavedScenario(scene);
				Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
				Assert.Equal((100, 100), (SMap.Current.Width, SMap.Current.Height));
			}
			finally
			{
				File.Delete(Path.Combine(PathConfigManager.DefaultMapFolder, "Unnamed.bytes"));
				File.Delete(Path.Combine(PathConfigManager.DefaultScenarioFolder, "Unnamed.xml"));
			}
		}

		/// <summary>Options on the main menu (Settings, Map Editor, Scenario Editor), then Map Editor.</summary>
		static GameScene OpenFromTheOptions()
		{
			GameScene scene = GameScene.Start(frontEnd: true);
			scene.Click("Image Button Options");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_Options);
			scene.Click("Image Button2");
			EditorApp.FrameUntil(scene, UIManager.Screen.MapEditor);
			Assert.True(MapEditor.Active);
			return scene;
		}

		/// <summary>Picks the palette's terrain in column SWATCH and paints the map's centre square with it.</summary>
		static SPos PaintTheCentre(GameScene scene, int swatch)
		{
			EditorApp.ClickGUI(scene, 264 + 5 + 121 * swatch + 60, Screen.height - 100 + 10 + 17);
			SPos centre = new SPos(SMap.Current.Width / 2, SMap.Current.Height / 2);
			EditorApp.ClickSquare(scene, centre);
			return centre;
		}

		/// <summary>Undo, or Redo below it; they stand right of the palette, which ends 240 px before the screen edge.</summary>
		static void ClickUndo(GameScene scene, bool redo = false)
		{
			EditorApp.ClickGUI(scene, Screen.width - 240 - 10 + 7 + 60, Screen.height - 100 + 7.5f + 12 + (redo ? 30 : 0));
		}

		[Fact]
		public void UndoTakesBackAPaintAndRedoPutsItAgain()
		{
			using GameScene scene = OpenFromTheOptions();
			SPos centre = PaintTheCentre(scene, 0);
			TerrainType painted = SMap.Current.GetTerrain(centre);

			ClickUndo(scene);
			Assert.Equal(TerrainType.OffMapTT, SMap.Current.GetTerrain(centre));
			ClickUndo(scene, redo: true);
			Assert.Equal(painted, SMap.Current.GetTerrain(centre));
		}

		[Fact]
		public void APaintAfterAnUndoIsNotOverwrittenByRedo()
		{
			using GameScene scene = OpenFromTheOptions();
			PaintTheCentre(scene, 0);
			ClickUndo(scene);

			// the second terrain painted there after the undo; Redo has nothing left to put back
			SPos centre = PaintTheCentre(scene, 1);
			TerrainType painted = SMap.Current.GetTerrain(centre);
			ClickUndo(scene, redo: true);
			Assert.Equal(painted, SMap.Current.GetTerrain(centre));
		}
	}
}
