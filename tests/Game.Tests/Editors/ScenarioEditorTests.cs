using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.City;
using Steamworks;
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
			EditorApp.ToTheScenarioEditorScreen(scene);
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

		/// <summary>Saves from the editor's menu, then leaves the editor for the main menu.</summary>
		static void SaveAndGoToTheMainMenu(GameScene scene)
		{
			SaveFromTheMenu(scene);
			EditorApp.ClickGUI(scene, 95, 82);
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);
		}

		/// <summary>The faction's icon, a town by a click on the square in the towns tab, and a second click there: the town's screen (its first page's window closed).</summary>
		static void OpenANewTownsScreen(GameScene scene, int faction, SPos square)
		{
			scene.Click("Dummy FactionSymbol_MP", faction);
			scene.Click("Tab_Cities");
			EditorApp.ClickSquare(scene, square);
			EditorApp.ClickSquare(scene, square);
			EditorApp.FrameUntil(scene, UIManager.Screen.Settlement);
			if (GameObject.Find("Image Button Close") != null)
				scene.Click("Image Button Close");
		}

		static readonly SPos[] towns = { new SPos(20, 16), new SPos(14, 20) }, armies = { new SPos(21, 16), new SPos(15, 12) };

		/// <summary>For each faction: its icon, then a town by a click in the towns tab and an army in the units tab.</summary>
		static void PlaceATownAndAnArmyForEachFaction(GameScene scene)
		{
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
		}

		[Fact]
		public void TownsAndArmiesPlacedByClicksAreSavedAndTheScenarioIsPlayed()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				PlaceATownAndAnArmyForEachFaction(scene);
				SaveAndGoToTheMainMenu(scene);
				Assert.False(ScenarioEditor.Active);
				// nothing of the editor stays on the main menu to be clicked
				Assert.Null(GameObject.Find("Stack Banner"));

				EditorApp.PlayTheSavedScenario(scene);
				Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
				Assert.Equal(new[] { towns[0], towns[1] }, System.Array.ConvertAll(Settlement.Settlements.ToArray(), s => s.Square));
				Assert.Equal(Player.Players[1], UnitStack.GetStackAt(armies[1]).Player);

				scene.EndTurn();
				Assert.Equal(2, GameController.CurrentTurn);
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		/// <summary>A right click on the faction's icon (the n-th of the row), and yes to the question.</summary>
		static void DeleteTheFactionOfIcon(GameScene scene, int n)
		{
			EngineLoop.SetMouseButton(1, true);
			EngineLoop.SetMouseButton(1, false);
			scene.Click("Dummy FactionSymbol_MP", n);
			scene.Frames(10);
			scene.Click("Image Button PaperTick");
			scene.Frames(20);
		}

		/// <summary>Add Player, and a town for the faction added by a click in the towns tab.</summary>
		static void AddAFactionAndATownAt(GameScene scene, SPos square)
		{
			scene.Click("Image Button Add Player");
			scene.Click("Tab_Cities");
			EditorApp.ClickSquare(scene, square);
			Assert.Equal(Player.Players[1], Settlement.GetSettlementAt(square).Owner);
		}

		[Fact]
		public void ADeletedFactionLeavesWithItsIconTownAndArmy()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			NewScenarioWithTwoFactions(scene);
			PlaceATownAndAnArmyForEachFaction(scene);
			DeleteTheFactionOfIcon(scene, 2);
			Assert.Equal(new[] { "Qin" }, Object.FindObjectsOfType(typeof(UITexture)).Cast<UITexture>()
				.Where(t => t.name == "Texture_FactionSymbol" && t.mainTexture != null).Select(t => t.mainTexture.name));
			Assert.Equal(new[] { towns[0] }, Settlement.Settlements.Select(s => s.Square));
			Assert.Null(UnitStack.GetStackAt(armies[1]));
			// the faction added again founds a town on the old square
			AddAFactionAndATownAt(scene, towns[1]);

			// the first faction deleted, the one left ahead of it in the list: Qin added again founds a town on its old square
			DeleteTheFactionOfIcon(scene, 1);
			Assert.Equal(new[] { towns[1] }, Settlement.Settlements.Select(s => s.Square));
			AddAFactionAndATownAt(scene, towns[0]);
			// Leave the editor, OK to leave unsaved
			EditorApp.ClickGUI(scene, 95, 82);
			EditorApp.ClickGUI(scene, 710, 400);
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
		}

		[Fact]
		public void ATownAddedToAReopenedScenarioTakesANameNoTownHas()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				// Town 1 and Town 2; the first one's faction deleted, saved and reopened: a town added takes a name of its own
				NewScenarioWithTwoFactions(scene);
				PlaceATownAndAnArmyForEachFaction(scene);
				DeleteTheFactionOfIcon(scene, 1);
				SaveAndGoToTheMainMenu(scene);
				EditorApp.ToTheScenarioEditorScreen(scene);
				LoadTheSavedScenario(scene);
				AddAFactionAndATownAt(scene, towns[0]);
				Assert.Equal(2, Settlement.Settlements.Select(s => s.Name).Distinct().Count());
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		[Fact]
		public void ATownRenamedInItsScreenKeepsItsNameAfterADeletionAndInTheSavedFile()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				PlaceATownAndAnArmyForEachFaction(scene);
				// a tap on the first town opens its screen: its name field emptied, a name typed and Enter, then back to the editor
				EditorApp.ClickSquare(scene, towns[0]);
				EditorApp.FrameUntil(scene, UIManager.Screen.Settlement);
				if (GameObject.Find("Image Button Close") != null)
					scene.Click("Image Button Close");
				scene.Click("Label SettlementName");
				foreach (char c in Settlement.GetSettlementAt(towns[0]).Name)
					scene.Key(KeyCode.Backspace);
				foreach (char c in "xianyang")
					scene.Key((KeyCode)c);
				scene.Key(KeyCode.Return);
				scene.Click("Image Button Tick");
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);

				// the other faction deleted: the town is built again from the scenario
				DeleteTheFactionOfIcon(scene, 2);
				Assert.Equal("xianyang", Settlement.GetSettlementAt(towns[0]).Name);
				SaveFromTheMenu(scene);
				Assert.Contains("Name=\"xianyang\"", File.ReadAllText(SavedPath));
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
				SaveAndGoToTheMainMenu(scene);

				// Options, Scenario Editor, Load Scenario, the saved one
				EditorApp.ToTheScenarioEditorScreen(scene);
				LoadTheSavedScenario(scene);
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

		/// <summary>Load Scenario on the scenario editor's screen, and the first of the user's files.</summary>
		static void LoadTheSavedScenario(GameScene scene)
		{
			scene.Click("Image Button2");
			EditorApp.ClickGUI(scene, 100, 62 + 10);
			EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
		}

		[Fact]
		public void AddPlayerOffersOnlyTheFactionsAPlayerMayPlay()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			NewScenarioWithTwoFactions(scene);
			scene.Click("Image Button Add Player");
			Assert.Equal(new[] { "Qin", "Zhao" }, Player.Players.Select(p => p.Faction.ID));
		}

		[Fact]
		public void UnitsRecruitedInATownsScreenAndAChosenResourceLoadBack()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				SPos town = new SPos(20, 16), copper = new SPos(15, 12);
				// a tap on the town opens its screen: Recruit, two kinds of unit, then back to the editor
				OpenANewTownsScreen(scene, 1, town);
				scene.Key(KeyCode.R);
				scene.Frames(30);
				scene.RecruitTwoKinds();
				scene.Click("Image Button Tick");
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
				// the resource tab's list: Copper, then a tap on the map
				scene.Click("Tab_Events");
				EditorApp.ClickGUI(scene, 95, 107 + 30 + 30 + 10);
				EditorApp.ClickSquare(scene, copper);
				SaveAndGoToTheMainMenu(scene);

				EditorApp.ToTheScenarioEditorScreen(scene);
				LoadTheSavedScenario(scene);
				Assert.Equal(new[] { "Spearmen", "Archers" }, UnitStack.Stacks.SelectMany(st => st.Units).Select(u => u.UnitType.ID));
				Assert.Equal("Copper", MapResourceInstance.GetResourceInHex(copper).Resource.ID);
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		/// <summary>A faction's town on the square, with a harbour built at once on the site nearest the bay and a warship recruited there (the n-th card named as the ships' first).</summary>
		static void ATownWithAHarbourAndAWarship(GameScene scene, int faction, SPos square, SPos bay, int shipCard)
		{
			OpenANewTownsScreen(scene, faction, square);
			scene.Click("Image Button Buildings");
			scene.Frames(10);
			UICamera.Click(Object.FindObjectsOfType(typeof(ImprovementCard)).Cast<ImprovementCard>().Where(c => c.gameObject.activeInHierarchy && c.Building.ID == "Harbour")
				.OrderBy(c => SMap.WorldToSquare(c.WorldPos.x, c.WorldPos.z).Distance(bay)).First().gameObject);
			scene.Click("Image Button BuildBuilding");
			scene.Key(KeyCode.R);
			scene.Frames(30);
			scene.Click("Recruitable Type Card 0", shipCard);
			scene.Frames(30);
			scene.Click("Image Button BuildUnit");
			scene.Click("Image Button Tick");
			EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
		}

		[Fact]
		public void AWarshipSentOntoAnEnemyShipShootsAtItTillTheBattleIsOver()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				ATownWithAHarbourAndAWarship(scene, 1, new SPos(21, 24), new SPos(24, 25), 3);
				ATownWithAHarbourAndAWarship(scene, 2, new SPos(27, 24), new SPos(23, 26), 1);
				scene.Click("Dummy FactionSymbol_MP", 1);
				scene.Click("Image Button Diplomacy");
				EditorApp.ClickGUI(scene, 778, 178);
				EditorApp.ClickGUI(scene, 620, 332);
				EditorApp.ClickGUI(scene, 640, 595);
				SaveAndGoToTheMainMenu(scene);
				EditorApp.PlayTheSavedScenario(scene);

				// Qin's ship, selected by a click on its banner, is sent onto Zhao's by a click on it; the battle is fought in view.
				UnitStack[] ships = Player.Players.Take(2).Select(p => UnitStack.OfPlayer(p).Single(x => x.IsNaval)).ToArray();
				Vector3 banner = Camera.main.WorldToScreenPoint(ships[0].Avatar.GetBannerWorldPos()), enemy = Camera.main.WorldToScreenPoint(ships[1].WorldPos);
				EditorApp.ClickGUI(scene, banner.x, Screen.height - banner.y);
				EditorApp.ClickGUI(scene, enemy.x, Screen.height - enemy.y);
				Assert.Equal(UnitStack.StackOrder.Attack, ships[0].Order);
				scene.Frames(60);

				// End Turn: Qin's crew shoot at Zhao's ship until the battle is over (they waited all the battle for a volley
				// that the unit's dropped order never called, where the crew had stood ready before the order came again).
				bool shot = false;
				scene.Click("Image Button EndTurn");
				scene.Frames(6);
				for (int i = 0; i < 3 && GameObject.Find("Image Button PaperTick") != null; i++)
				{
					scene.Click("Image Button PaperTick");
					scene.Frames(5);
				}
				for (int i = 0; i < 8000 && !BattleManager.CurrentBattles.Exists(b => b.Over); i++)
				{
					scene.Frames(1);
					shot |= ships[0].Units[0].Elements.Any(e => e != null && e.Action == ElementAction.Firing);
				}
				Assert.True(shot, "Qin's crew never shot");
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		static ImprovementCard[] Cards() => Object.FindObjectsOfType(typeof(ImprovementCard)).Cast<ImprovementCard>().Where(c => c.gameObject.activeInHierarchy).ToArray();

		[Fact]
		public void AHarbourAndFarmsPlacedInATownsScreenAreInThePlayedGameAndADeletedFarmIsNot()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				SPos square = new SPos(21, 24);
				OpenANewTownsScreen(scene, 1, square);
				// Buildings: a Harbour's card, Build; Farms: two cards (a farm each), then the mouse over the first farm and Delete
				scene.Click("Image Button Buildings");
				scene.Frames(10);
				UICamera.Click(Cards().First(c => c.Building != null && c.Building.ID == "Harbour").gameObject);
				scene.Click("Image Button BuildBuilding");
				scene.Click("Image Button Farms");
				scene.Frames(10);
				SPos[] farms = new SPos[2];
				for (int i = 0; i < 2; i++)
				{
					farms[i] = SMap.WorldToSquare(Cards()[0].WorldPos.x, Cards()[0].WorldPos.z);
					UICamera.Click(Cards()[0].gameObject);
				}
				EngineLoop.SetMousePosition(Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(farms[0])));
				scene.Key(KeyCode.Delete);
				scene.Click("Image Button Tick");
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
				SaveAndGoToTheMainMenu(scene);

				EditorApp.PlayTheSavedScenario(scene);
				Settlement town = Settlement.GetSettlementAt(square);
				Assert.Contains(town.Facilities, f => f.Type.ID == "Harbour");
				Assert.Contains(farms[1], town.FarmImprovements);
				Assert.DoesNotContain(farms[0], town.FarmImprovements);
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		[Fact]
		public void WallsAndAMarketChosenOnATownsConstructionPageStandInItAtOnceAndInThePlayedGame()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				NewScenarioWithTwoFactions(scene);
				SPos square = new SPos(20, 16);
				OpenANewTownsScreen(scene, 1, square);
				scene.Click("Button Construction");
				scene.Frames(10);
				scene.Click("Building Wooden Walls");
				scene.Click("Building Market");
				Assert.Equal(1, Settlement.GetSettlementAt(square).WallLevel);
				scene.Click("Image Button Tick");
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
				SaveAndGoToTheMainMenu(scene);

				EditorApp.PlayTheSavedScenario(scene);
				Settlement town = Settlement.GetSettlementAt(square);
				Assert.Equal(1, town.WallLevel);
				Assert.Contains(town.Facilities, f => f.Type.ID == "Market");
			}
			finally
			{
				File.Delete(SavedPath);
			}
		}

		[Fact]
		public void AnArmysDisplayRecruitsTheChosenKindIntoIt()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			NewScenarioWithTwoFactions(scene);
			SPos town = new SPos(20, 16), army = new SPos(21, 16);
			scene.Click("Dummy FactionSymbol_MP", 1);
			scene.Click("Tab_Cities");
			EditorApp.ClickSquare(scene, town);
			scene.Click("Tab_Units");
			EditorApp.ClickSquare(scene, army);
			// a tap on the army selects it: its Command buttons, Recruit, the second kind, Build Unit
			EditorApp.ClickSquare(scene, army);
			scene.Click("Image Button Command");
			scene.Click("Recruit");
			scene.Frames(30);
			scene.Click("Recruitable Type Card 1");
			scene.Click("Image Button BuildUnit");
			Assert.Equal(new[] { "Spearmen", "Archers" }, UnitStack.GetStackAt(army).Units.Select(u => u.UnitType.ID));
			// Exit Editor, OK to leave unsaved: the army's display goes with it
			scene.Click("Button Exit");
			EditorApp.ClickGUI(scene, 95, 82);
			EditorApp.ClickGUI(scene, 710, 400);
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);
			Assert.Null(GameObject.Find("Image Button Command"));
		}

		[Fact]
		public void AScenarioOnAWorkshopMapIsReopened()
		{
			string items = SteamUGC.ContentFolder;
			SteamUGC.ContentFolder = Path.Combine(Path.GetTempPath(), "workshop-" + Path.GetRandomFileName());
			string saved = Path.Combine(PathConfigManager.DefaultScenarioFolder, "isles");
			try
			{
				// the map editor: a square painted; File Actions: Upload to Workshop, named "isles" (a map named Unnamed
				// counts as one that failed to load), and Upload
				SPos centre;
				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					scene.Click("Image Button Options");
					EditorApp.FrameUntil(scene, UIManager.Screen.FE_Options);
					scene.Click("Image Button2");
					EditorApp.FrameUntil(scene, UIManager.Screen.MapEditor);
					EditorApp.ClickGUI(scene, 264 + 5 + 60, Screen.height - 100 + 10 + 17);
					centre = new SPos(SMap.Current.Width / 2, SMap.Current.Height / 2);
					EditorApp.ClickSquare(scene, centre);
					EditorApp.ClickGUI(scene, 10 + 5 + 80, 10 + 150 + 12);
					EditorApp.ClickGUI(scene, Screen.width / 2, (Screen.height - 480) / 2 + 30 + 24 + 11);
					foreach (KeyCode key in new[] { KeyCode.Backspace, KeyCode.Backspace, KeyCode.Backspace, KeyCode.Backspace, KeyCode.Backspace, KeyCode.Backspace, KeyCode.Backspace, KeyCode.I, KeyCode.S, KeyCode.L, KeyCode.E, KeyCode.S })
						scene.Key(key);
					EditorApp.ClickGUI(scene, (Screen.width - 420) / 2 + 15 + 65, (Screen.height - 480) / 2 + 480 - 27 + 12);
					scene.Frames(5);
				}
				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					// New Scenario: the workshop's row, named by its file, under the built-in and the user's maps
					EditorApp.ToTheScenarioEditorScreen(scene);
					scene.Click("Image Button1");
					scene.Frames(1);
					int rows = FileSelectionPanel.Sections[0].FileNames.Count + FileSelectionPanel.Sections[1].FileNames.Count;
					Assert.Contains(GUI.drawn, c => c.kind == "Button" && c.text == "isles.bytes" && c.position.y == 40 + 22 * (rows + 3));
					EditorApp.ClickGUI(scene, 100, 40 + 22 * (rows + 3) + 10);
					EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
					scene.Click("Image Button Add Player");
					SaveAndGoToTheMainMenu(scene);

					EditorApp.ToTheScenarioEditorScreen(scene);
					LoadTheSavedScenario(scene);
					Assert.True(ScenarioEditor.Active);
					Assert.Equal("Grassland", SMap.Current.GetTerrain(centre).ID);
				}
			}
			finally
			{
				File.Delete(saved + ".xml");
				File.Delete(saved + ".bytes");
				if (Directory.Exists(SteamUGC.ContentFolder))
					Directory.Delete(SteamUGC.ContentFolder, true);
				SteamUGC.ContentFolder = items;
			}
		}

		[Fact]
		public void AFilePanelLeftOpenIsClosedWithItsScreen()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			EditorApp.ToTheScenarioEditorScreen(scene);
			scene.Click("Image Button1");
			scene.Frames(1);
			Assert.True(FileSelectionPanel.IsOpen);
			scene.Click("Image Button PlayGame");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_Options);
			Assert.False(FileSelectionPanel.IsOpen);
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
