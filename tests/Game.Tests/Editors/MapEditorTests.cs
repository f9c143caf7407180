using System.IO;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests.Editors
{
	/// <summary>
	/// The map editor as the options menu of the main menu opens it: a blank map, a palette to pick a terrain, taps
	/// that paint it, and the file menu that saves the map for SMap to load.
	/// </summary>
	[Collection("Game world")]
	public class MapEditorTests
	{
		[Fact]
		public void APaintedTerrainIsSavedAndLoadsBack()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			// Options on the main menu: Settings, Map Editor, Scenario Editor
			scene.Click("Image Button Options");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_Options);
			scene.Click("Image Button2");
			EditorApp.FrameUntil(scene, UIManager.Screen.MapEditor);
			Assert.Equal(UIManager.Screen.MapEditor, UIManager.CurrentScreen);
			Assert.True(MapEditor.Active);
			string path = null;
			try
			{
				// the first terrain of the palette, at the left of the bottom strip
				EditorApp.ClickGUI(scene, 264 + 5 + 60, Screen.height - 100 + 10 + 17);
				SPos centre = new SPos(SMap.Current.Width / 2, SMap.Current.Height / 2);
				Vector3 screen = Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(centre));
				Assert.True(InputManager.SendTap(1, 0, new Vector2(screen.x, screen.y)));
				TerrainType painted = SMap.Current.GetTerrain(centre);
				Assert.NotEqual(TerrainType.OffMapTT, painted);

				// File Actions: Save Map, then the name in the file panel
				EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 30 + 12);
				Assert.True(FileSelectionPanel.IsOpen);
				FileSelectionPanel.Select("EditorTest");
				path = Path.Combine(PathConfigManager.DefaultMapFolder, "EditorTest.bytes");
				SMap loaded = new SMap(path);
				Assert.Equal(painted, loaded.GetTerrain(centre));
				Assert.Equal(TerrainType.OffMapTT, loaded.GetTerrain(new SPos(0, 0)));
			}
			finally
			{
				if (path != null)
					File.Delete(path);
			}
		}

		[Fact]
		public void UndoTakesBackAPaintAndRedoPutsItAgain()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			MapEditor.OpenFromFrontEnd();
			EditorApp.FrameUntil(scene, UIManager.Screen.MapEditor);
			EditorApp.ClickGUI(scene, 264 + 5 + 60, Screen.height - 100 + 10 + 17);
			SPos centre = new SPos(SMap.Current.Width / 2, SMap.Current.Height / 2);
			Vector3 screen = Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(centre));
			InputManager.SendTap(1, 0, new Vector2(screen.x, screen.y));
			TerrainType painted = SMap.Current.GetTerrain(centre);

			// Undo and Redo stand right of the palette, which ends 240 px before the screen edge
			float x = Screen.width - 240 - 10 + 7 + 60, y = Screen.height - 100 + 7.5f + 12;
			EditorApp.ClickGUI(scene, x, y);
			Assert.Equal(TerrainType.OffMapTT, SMap.Current.GetTerrain(centre));
			EditorApp.ClickGUI(scene, x, y + 30);
			Assert.Equal(painted, SMap.Current.GetTerrain(centre));
		}
	}
}
