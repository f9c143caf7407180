using System.IO;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;
using Xunit;
using Relationship = Irrelevant.Assets.Scripts.CoreTypes.Faction.DiplomaticRelation.Relationship;

namespace Game.Tests.Editors
{
	/// <summary>
	/// The scenario editor as the options menu opens it on a shipped map: factions added from the
	/// faction selector, towns and armies placed by clicks on the map in the mode of the tab, relations
	/// set in the diplomacy dialog, the scenario saved from its File Actions menu, and opened again to
	/// edit or to play.
	/// </summary>
	[Collection("Game world")]
	public class ScenarioEditorTests
	{
		static string SavedPath => Path.Combine(PathConfigManager.DefaultScenarioFolder, "ChinaPro.xml");

		/// <summary>Options, Scenario Editor, New Scenario, the first built-in map; then two factions added.</summary>
		static void NewScenarioWithTwoFactions(GameScene scene)
		{
			scene.Click("Image Button Options");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_Options);
			scene.Click("Image Button3");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_ScenarioEntry);
			scene.Click("Image Button1");
			EditorApp.ClickGUI(scene, 100, 72);
			EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
			Assert.True(ScenarioEditor.Active);
			scene.Click("Image Button Add Player");
			scene.Click("Image Button Add Player");
			Assert.Equal(2, Player.Players.Count);
		}

		/// <summary>The File Actions menu's Save Scenario, and OK on the name the file panel offers.</summary>
		static void SaveFromTheMenu(GameScene scene)
		{
			EditorApp.ClickGUI(scene, 95, 52);
			Assert.True(FileSelectionPanel.IsOpen);
			EditorApp.ClickGUI(scene, 365, 410);
			Assert.False(ScenarioEditor.DataChanged);
		}

		[Fact]
		public void TownsAndArmiesPlacedByClicksAreSavedAndTheScenarioIsPlayed()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				SPos[] towns = { new SPos(20, 16), new SPos(14, 20) }, armies = { new SPos(21, 16), new SPos(15, 12) };
				for (int i = 0; i < 2; i++)
				{
					scene.Click("Dummy FactionSymbol_MP", i + 1);
					scene.Click("Tab_Cities");
					EditorApp.ClickSquare(scene, towns[i]);
					scene.Click("Tab_Units");
					EditorApp.ClickSquare(scene, armies[i]);
					Assert.Equal(Player.Players[i], Settlement.GetSettlementAt(towns[i]).Owner);
					Assert.Equal(Player.Players[i], UnitStack.GetStackAt(armies[i]).Player);
				}
				SaveFromTheMenu(scene);
				EditorApp.ClickGUI(scene, 95, 82);
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);
				Assert.False(ScenarioEditor.Active);

				// Single Player, Load Scenario, the saved one; the first faction, Play
				scene.Click("Image Button Single Player");
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_GameTypeSelect);
				scene.Click("Image Button4");
				EditorApp.ClickGUI(scene, 100, 62 + 10);
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_FactionSelect);
				scene.Click("Image Button PlayGame");
				scene.Frames(200);
				Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
				Assert.Equal(new[] { towns[0], towns[1] }, System.Array.ConvertAll(Settlement.Settlements.ToArray(), s => s.Square));
				Assert.Equal(Player.Players[1], UnitStack.GetStackAt(armies[1]).Player);

				// End Turn, and yes to what it asks (no research, armies without orders)
				scene.Click("Image Button EndTurn");
				for (int i = 0; i < 6000 && (GameController.CurrentTurn == 1 || GameController.CurrentPhase != GameController.GamePhase.PlayerTurn); i++)
				{
					if (GameObject.Find("Image Button PaperTick") != null)
						scene.Click("Image Button PaperTick");
					scene.Frames(1);
				}
				Assert.Equal(2, GameController.CurrentTurn);
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		[Fact]
		public void RelationsSetInTheDiplomacyDialogAreSavedAndLoadBack()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				Player first = Player.Players[0], second = Player.Players[1];
				scene.Click("Dummy FactionSymbol_MP", 1);

				// the diplomacy button of the HUD, then Change Relations on the one row, War and OK
				scene.Click("Image Button Diplomacy");
				EditorApp.ClickGUI(scene, 340 + 4 + 384 + 50, 110 + 32 + 26 + 10);
				EditorApp.ClickGUI(scene, (Screen.width - 240) / 2 + 100, (Screen.height - 175) / 2 + 60);
				Assert.Equal(Relationship.AtWar, first.Faction.GetRelations(second.Faction).Relations);
				Assert.True(ScenarioEditor.DataChanged);
				EditorApp.ClickGUI(scene, 640, 595);
				SaveFromTheMenu(scene);
				ScenarioEditor.Close();
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);

				// Options, Scenario Editor, Load Scenario, the saved one
				scene.Click("Image Button Options");
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_Options);
				scene.Click("Image Button3");
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_ScenarioEntry);
				scene.Click("Image Button2");
				EditorApp.ClickGUI(scene, 100, 62 + 10);
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
				Assert.Equal(2, Player.Players.Count);
				Player loaded = Player.Players.Find(p => p.Faction.ID == first.Faction.ID);
				Faction other = Player.Players.Find(p => p.Faction.ID == second.Faction.ID).Faction;
				Assert.Equal(Relationship.AtWar, loaded.Faction.GetRelations(other).Relations);
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		[Fact]
		public void AScenarioThatCannotBeReadDoesNotOpenTheEditor()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			ScenarioEditor.OpenForExisting("EditorMissing.xml", PathConfigManager.DefaultScenarioFolder);
			Assert.False(ScenarioEditor.Active);
			Assert.NotEqual(UIManager.Screen.ScenarioEditor, UIManager.NextScreen);
		}
	}
}
