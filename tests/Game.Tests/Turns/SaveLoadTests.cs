using System;
using System.IO;
using System.Linq;
using Game.Tests.Editors;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine;
using Xunit;

namespace Game.Tests.Turns
{
	/// <summary>
	/// A custom game begun through the screens, saved from the pause menu, and loaded after a restart from the main
	/// menu's Load Game and Continue; a turn saved with a message loads with the keys free; a file that is not a save is refused.
	/// </summary>
	[Collection("Game world")]
	public class SaveLoadTests
	{
		/// <summary>The turn, the money, the hexes explored and those with a road, and where every army stands.</summary>
		static string GameState()
		{
			Player me = GameController.CurrentPlayer;
			SPos[] hexes = Enumerable.Range(0, SMap.CurWidth * SMap.CurHeight).Select(i => new SPos(i % SMap.CurWidth, i / SMap.CurWidth)).ToArray();
			return GameController.CurrentTurn + " " + me.Money + " " + hexes.Count(me.Knowledge.Explored) + " " + hexes.Count(p => RoadNetwork.Map[p]) + " "
				+ string.Join(",", UnitStack.Stacks.Select(st => st.Player.Faction.ID + st.LastMapPos));
		}

		/// <summary>Restarts in the main menu, opens the file panel with Load Game and clicks the file's row.</summary>
		static GameScene LoadAfterRestart(string fileName)
		{
			GameScene scene = GameScene.Start(frontEnd: true);
			scene.Click("Image Button Load");
			int row = FileSelectionPanel.Sections[0].FileNames.IndexOf(fileName);
			Assert.True(row >= 0);
			EditorApp.ClickGUI(scene, 100, 62 + 22 * row + 10);
			scene.Frames(120);
			return scene;
		}

		[Fact]
		public void AGameSavedOnTurnTwoLoadsAfterARestartAndContinueLoadsTheAutosave()
		{
			string saved, file;
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				scene.EndTurn();
				saved = GameState();

				// Escape, Save, OK on the name the file panel offers
				scene.Key(KeyCode.Escape);
				scene.Click("Image Button Save");
				file = FileSelectionPanel.DefaultName + ".oesave";
				EditorApp.ClickGUI(scene, 365, 410);
			}
			string path = Path.Combine(PathConfigManager.SaveGameFolder, file);
			try
			{
				using (GameScene scene = LoadAfterRestart(file))
				{
					Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
					Assert.Equal(saved, GameState());
				}
				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					scene.Click("Image Button Continue");
					scene.Frames(120);
					Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
					Assert.Equal(saved, GameState());
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>The Grand Campaign's welcome, shown at the first turn's start, is closed and the turn saved: loaded, no window is left open under the game screen.</summary>
		[Fact]
		public void AGameSavedOnATurnWithAMessageLoadsWithTheKeysFree()
		{
			string file;
			using (GameScene scene = GameScene.Start(frontEnd: true))
			{
				scene.Click("Image Button Single Player");
				scene.Frames(60);
				scene.Click("Image Button1");
				scene.Frames(90);
				scene.Click("Image Button PlayGame");
				scene.Frames(200);
				scene.Click("Image Button PaperTick");
				scene.Frames(20);
				scene.Key(KeyCode.Escape);
				scene.Click("Image Button Save");
				file = FileSelectionPanel.DefaultName + ".oesave";
				EditorApp.ClickGUI(scene, 365, 410);
			}
			try
			{
				using GameScene scene = LoadAfterRestart(file);
				scene.Key(KeyCode.Escape);
				Assert.True(PauseMenu.IsOpen);
			}
			finally
			{
				File.Delete(Path.Combine(PathConfigManager.SaveGameFolder, file));
			}
		}

		[Fact]
		public void AFileThatIsNotASaveIsRefused()
		{
			using (GameScene.Start(frontEnd: true)) { }
			string path = Path.Combine(PathConfigManager.SaveGameFolder, "Notes.oesave");
			File.WriteAllText(path, "notes");
			try
			{
				using GameScene scene = LoadAfterRestart("Notes.oesave");
				Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
				Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.NextScreen);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
