using System;
using System.Linq;
using Cydato;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.HUD;
using Game.Tests.Editors;
using Game.Tests.Settlements;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// A custom game played with the mouse: a click on the town's banner selects its garrison, a
	/// click on open ground orders it there, the console's CreateBandits puts bandits near, a right
	/// click on them orders the attack (after the declaration of war), and the end of the turn moves
	/// the army out of town into a battle that is fought to a result, reported in the next turn.
	/// A human's battle is fought in full; one of a faction handed to the computer with the
	/// console's AIControl, out of any human's sight, is a quick battle. The sounds of a battle in
	/// view are as loud as the master and effects volumes of the settings make them.
	/// </summary>
	[Collection("Game world")]
	public class OrdersAndBattleTests : IDisposable
	{
		GameScene scene;

		public void Dispose()
		{
			scene?.Dispose();
		}

		/// <summary>Moves the mouse to the world point's place on the screen and clicks it with the button.</summary>
		void ClickAt(Vector3 world, int button)
		{
			EngineLoop.SetMousePosition(Camera.main.WorldToScreenPoint(world));
			scene.Frames(1);
			EngineLoop.SetMouseButton(button, true);
			scene.Frames(1);
			EngineLoop.SetMouseButton(button, false);
			scene.Frames(1);
		}

		/// <summary>Begins a custom game and selects the player's garrison with a click on its town's banner.</summary>
		UnitStack SelectGarrison()
		{
			GameController.GameRandom = new FastRandom(1); // the starts, the bandits and the fight come out the same each run
			scene = GameScene.BeginCustomGame();
			UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			ClickAt(garrison.Avatar.GetBannerWorldPos(), 0);
			Assert.Same(garrison, StackUIManager.SelectedStack);
			return garrison;
		}

		/// <summary>Bandits made by the console; a right click on them orders the selected stack's attack, war declared.</summary>
		UnitStack OrderAttackOnBandits(UnitStack attacker)
		{
			Assert.True(CommandManager.ProcessCommand("CreateBandits"));
			UnitStack bandits = UnitStack.Stacks.Single(x => x.Player.Faction.IsBandit);
			ClickAt(bandits.WorldPos, 1);
			scene.Click("Image Button PaperTick"); // war on the bandits
			scene.Frames(20); // the box's dimmer fades out
			Assert.Equal(UnitStack.StackOrder.Attack, attacker.Order);
			return bandits;
		}

		/// <summary>End Turn, with no research set; runs frames until the condition holds.</summary>
		void EndTurnUntil(Func<bool> done)
		{
			scene.Click("Image Button EndTurn");
			scene.Frames(5);
			scene.Click("Image Button PaperTick");
			for (int i = 0; i < 12000 && !done(); i++)
				scene.Frames(1);
		}

		[Fact]
		public void AMoveAndAChargeOrderedByClicksAreFoughtToAWinnerWithLossesOnBothSides()
		{
			UnitStack garrison = SelectGarrison();
			SPos ground = garrison.LastMapPos.Neighbours(SMap.CurWidth, SMap.CurHeight).First(n => !Settlement.Map[n]);
			ClickAt(UnitStack.GetWorldPos(ground), 0);
			Assert.Equal(UnitStack.StackOrder.Move, garrison.Order);
			Assert.Equal(ground, garrison.DestinationSquare);
			scene.Click("Image Button Battle Plan");
			scene.Frames(20);
			scene.Click("Charge Button");
			Assert.Equal(UnitBattlePlan.Charge, garrison.Units[0].BattlePlan);
			UnitStack bandits = OrderAttackOnBandits(garrison);

			EndTurnUntil(() => GameController.CurrentTurn > 1 && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn);

			BattleInstance battle = BattleManager.CurrentBattles.Single();
			Assert.False(battle.IsQuickBattle); // a human's battle is fought in full
			Assert.True(battle.Over);
			Assert.True(battle.AttackerWon || battle.DefenderWon);
			Assert.Equal(Settlement.Map.Get(garrison.LastMapPos).Name, battle.Name); // named after the town
			Assert.DoesNotContain(battle.Stacks, x => x.InGarrison); // the army left the town to fight
			Assert.True(battle.BattleReport.AttackerStacks.Sum(s => s.Units.Sum(u => u.Losses)) > 0);
			Assert.True(battle.BattleReport.DefenderStacks.Sum(s => s.Units.Sum(u => u.Losses)) > 0);
			Assert.Contains(GameController.CurrentPlayer.Messages, m => m is BattleReportMessage);
			Assert.Contains(bandits.Player.Messages, m => m is BattleReportMessage);
			// the bandits' banner flies as full as the share of their men still standing
			float share = bandits.Units.Sum(u => u.NumLiveElements) / (float)bandits.Units.Sum(u => u.NumElementsFullStrength);
			Assert.InRange(share, 0.1f, 0.99f);
			Assert.Equal(share, Banners.States.Single(x => x.Key.name == "Stack Banner" && x.Value.Player == bandits.Player).Value.Strength, 3);

			// The report shown at the turn's start names both sides and their units with their losses; its view
			// button moves the camera to the battle, once the screen is the game's again (the fader takes the click before).
			for (int i = 0; i < 300 && (GameObject.Find("Label Notification") == null || UIManager.CurrentScreen != UIManager.Screen.Game || UIManager.FadeActive); i++)
				scene.Frames(1);
			string report = GameObject.Find("Label Notification").GetComponent<UILabel>().text;
			BattleReportData.UnitData spearmen = battle.BattleReport.AttackerStacks[0].Units[0];
			Assert.Contains(garrison.Player.Faction.FullName, report);
			Assert.Contains(bandits.Player.Faction.FullName, report);
			Assert.Contains(string.Format(TextManager.Translate("UI Battle Unit Losses"), UnitType.GetFromID(spearmen.UnitTypeID).ScreenName, spearmen.Losses, spearmen.StartingSoldiers, spearmen.Kills), report);
			Assert.NotInRange(Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(battle.SeedPoint)).x, 630f, 650f);
			scene.Click("Image Button PaperView");
			scene.Frames(60);
			Vector3 seen = Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(battle.SeedPoint));
			Assert.InRange(seen.x, 630f, 650f); // in the middle of the screen
			Assert.InRange(seen.y, 330f, 390f);
		}

		[Fact]
		public void AnAttackOfAFactionHandedToTheComputerIsAQuickBattleReportedWhenControlComesBack()
		{
			UnitStack garrison = SelectGarrison();
			Player player = garrison.Player;
			OrderAttackOnBandits(garrison);
			Assert.True(CommandManager.ProcessCommand("AIControl " + player.Faction.ShortName));

			EndTurnUntil(() => BattleManager.CurrentBattles.Exists(x => x.Finalized));
			BattleInstance battle = BattleManager.CurrentBattles.Single();
			Assert.True(battle.IsQuickBattle);
			Assert.True(battle.AttackerWon || battle.DefenderWon);
			Assert.Contains(battle.Stacks, x => x.Player == player);
			Assert.True(battle.BattleReport.AttackerStacks.Sum(s => s.Units.Sum(u => u.Losses)) + battle.BattleReport.DefenderStacks.Sum(s => s.Units.Sum(u => u.Losses)) > 0);

			Assert.True(CommandManager.ProcessCommand("Control " + player.Faction.ShortName));
			for (int i = 0; i < 12000 && GameController.CurrentPhase != GameController.GamePhase.PlayerTurn; i++)
				scene.Frames(1);
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Contains(player.Messages, m => m is BattleReportMessage);
		}

		[Theory]
		[InlineData(null)]
		[InlineData("Wooden Walls")]
		[InlineData("Stone Walls")]
		public void AnArmySentOntoARebelTownFightsItsGarrisonAndTakesIt(string walls)
		{
			// A scenario made in the editor: two towns of Qin six squares apart (an army recruited beside the first)
			// and one of Zhao; saved and played as Qin.
			scene = GameScene.Start(frontEnd: true);
			string saved = System.IO.Path.Combine(PathConfigManager.DefaultScenarioFolder, "ChinaPro.xml");
			try
			{
				EditorApp.ToTheScenarioEditorScreen(scene);
				scene.Click("Image Button1");
				EditorApp.ClickGUI(scene, 100, 72);
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
				scene.Click("Image Button Add Player");
				scene.Click("Image Button Add Player");
				SPos[] towns = { new SPos(20, 16), new SPos(8, 16), new SPos(14, 16) };
				for (int i = 0; i < 3; i++)
				{
					scene.Click("Dummy FactionSymbol_MP", i == 1 ? 2 : 1);
					scene.Click("Tab_Cities");
					EditorApp.ClickSquare(scene, towns[i]);
				}
				EditorApp.ClickSquare(scene, towns[0]);
				EditorApp.FrameUntil(scene, UIManager.Screen.Settlement);
				if (GameObject.Find("Image Button Close") != null)
					scene.Click("Image Button Close");
				scene.Key(KeyCode.R);
				scene.Frames(30);
				for (int k = 0; k < 3; k++)
					scene.RecruitTwoKinds();
				scene.Click("Image Button Tick");
				EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
				EditorApp.ClickGUI(scene, 95, 52);
				EditorApp.ClickGUI(scene, 365, 410);
				EditorApp.ClickGUI(scene, 95, 82);
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);
				EditorApp.PlayTheSavedScenario(scene);
				scene.Click("Image Button Continue"); // two towns of three: won by conquest, played on
				scene.Frames(60);

				// The second town recruits archers into its garrison, is given the walls asked for and is made to rebel by the console.
				Settlement town = Settlement.GetSettlementAt(towns[2]);
				SettlementJobTests.OpenTown(scene);
				scene.Key(KeyCode.R);
				scene.Frames(30);
				scene.RecruitTwoKinds();
				if (walls != null)
					Assert.True(CommandManager.ProcessCommand("AddBuilding " + walls));
				Assert.True(CommandManager.ProcessCommand("ForcePeasantRebellion"));
				scene.Click("Image Button Tick");
				scene.Frames(60);
				UnitStack army = UnitStack.OfPlayer(Player.Players[0]).Single(x => !x.InGarrison);

				// The army, sent onto the town by a right click (war on the rebels), storms it; the town was one
				// wide breach only in a quick battle, so the full battle ran out its time undecided with no losses; walled,
				// its archers shoot a breach, which the attackers could not step into; behind stone walls, which no arrow
				// breaches, it could not be attacked at all: its archers burn the gate with fire arrows.
				for (int turn = 0; turn < 4 && town.Owner != army.Player; turn++)
				{
					EngineLoop.SetKey(KeyCode.LeftArrow, true);
					for (int i = 0; i < 600 && Camera.main.WorldToScreenPoint(town.WorldPos).x < 300; i++)
						scene.Frames(1);
					EngineLoop.SetKey(KeyCode.LeftArrow, false);
					scene.Frames(2);
					ClickAt(army.Avatar.GetBannerWorldPos(), 0);
					ClickAt(town.WorldPos, 1);
					if (GameObject.Find("Image Button PaperTick") != null)
						scene.Click("Image Button PaperTick");
					scene.Frames(20);
					scene.EndTurn();
				}
				BattleInstance battle = BattleManager.CurrentBattles.Single(x => x.Settlement == town);
				Assert.True(battle.SettlementFell);
				Assert.Equal(army.Player, town.Owner);
			}
			finally
			{
				System.IO.File.Delete(saved);
			}
		}

		/// <summary>
		/// Diplomacy, Zhao's row: proposes a deal of the rows that show those texts (on the left, what we offer; on the
		/// right, what we ask for), accepts the counter-offer if one is made, and returns to the map.
		/// </summary>
		void Negotiate(params (string side, string text)[] rows)
		{
			scene.Click("Image Button Diplomacy");
			scene.Frames(60);
			scene.Click("Faction Row 0");
			scene.Frames(60);
			foreach ((string side, string text) in rows)
			{
				UILabel label = GameObject.Find("Trade Scroll SidePanel " + side).GetComponentsInChildren<UILabel>().First(l => l.text == text);
				UICamera.Click(label.transform.parent.GetComponentsInChildren<UISprite>().First(s => s.name == "SlicedSprite (G_SlicedScrollPosition)").gameObject);
				scene.Frames(1);
			}
			scene.Click("Image Button Propose");
			if (GameObject.Find("Image Button Accept") != null)
				scene.Click("Image Button Accept");
			Assert.Contains(GameObject.Find("Panel_TradeSpeechBox").GetComponentInChildren<UILabel>().text, new[] { TextManager.Translate("DR Accept Offer Neutral01"), TextManager.Translate("DO Offer Accepted01") });
			for (int i = 0; i < 2; i++)
			{
				scene.Click("Image Button Tick");
				scene.Frames(90);
			}
		}

		/// <summary>Scrolls the view with the arrow keys until the world point is in the middle of the screen.</summary>
		void ScrollTo(Vector3 world)
		{
			for (int i = 0; i < 1200; i++)
			{
				Vector3 at = Camera.main.WorldToScreenPoint(world);
				bool left = at.x < 440, right = at.x > 840, down = at.y < 300, up = at.y > 460;
				EngineLoop.SetKey(KeyCode.LeftArrow, left);
				EngineLoop.SetKey(KeyCode.RightArrow, right);
				EngineLoop.SetKey(KeyCode.DownArrow, down);
				EngineLoop.SetKey(KeyCode.UpArrow, up);
				if (!(left || right || down || up))
					break;
				scene.Frames(1);
			}
		}

		/// <summary>
		/// End Turn, yes to the question about research, and the view button of the question about the army without
		/// orders, which selects it; then its Recruit command: whether the recruitment panel opened.
		/// </summary>
		bool Recruit(UnitStack army)
		{
			scene.Click("Image Button EndTurn");
			scene.Frames(6);
			while (GameObject.Find("Image Button PaperView") == null)
			{
				scene.Click("Image Button PaperTick");
				scene.Frames(20);
			}
			scene.Click("Image Button PaperView");
			scene.Frames(30);
			Assert.Same(army, StackUIManager.SelectedStack);
			scene.Click("Image Button Command");
			scene.Frames(20);
			scene.Click("Recruit");
			scene.Frames(30);
			return GameObject.Find("Recruitable Type Card 0") != null;
		}

		[Fact]
		public void AnArmyRecruitsOnTheGroundOfATownWhoseOwnerGrantedItRecruitmentRightsAndPaysHim()
		{
			// the smallest map, where Zhao's town is a few turns' march from ours
			scene = GameScene.BeginCustomGame(fogOfWar: false, mapSize: "Tiny (24 x 20)");
			Player qin = GameController.CurrentPlayer, zhao = Player.Players.First(p => p.Faction.ID == "Zhao");
			Settlement town = Settlement.OfPlayer(zhao).Single();
			SPos ground = new SPos(5, 1);
			Assert.Same(town, ControlMap.ControllingSettlement(ground));

			// the town grows (the console's AddPop, its garrison selected till the turn's end), so that its pools outlast Zhao's
			// own recruiting; then our garrison marches onto the town's ground
			ScrollTo(town.WorldPos);
			ClickAt(town.GarrisonStack.Avatar.GetBannerWorldPos(), 0);
			Assert.True(CommandManager.ProcessCommand("AddPop 10"));
			scene.EndTurn();
			UnitStack garrison = UnitStack.OfPlayer(qin).Single();
			ScrollTo(garrison.WorldPos);
			ClickAt(garrison.Avatar.GetBannerWorldPos(), 0);
			ScrollTo(town.WorldPos);
			ClickAt(UnitStack.GetWorldPos(ground), 0);
			for (int turn = 0; turn < 8 && !UnitStack.OfPlayer(qin).Any(x => x.LastMapPos == ground); turn++)
				scene.EndTurn();
			UnitStack army = UnitStack.OfPlayer(qin).Single(x => x.LastMapPos == ground);
			Assert.False(Recruit(army)); // no rights: no recruitment panel

			// recruitment rights at the town, with a non-aggression treaty that keeps them: the army recruits from the town's
			// pools, we pay and Zhao is paid
			Negotiate(("Left", string.Format(TextManager.Translate("DIP Single Payment"), GeneralRules.PaymentTermShort)),
				("Left", string.Format(TextManager.Translate("DIP Non Aggression Treaty"), GeneralRules.AgreementTermMedium)), ("Right", town.Name));
			int mine = qin.Money, theirs = zhao.Money;
			Assert.True(Recruit(army));
			scene.Click("Recruitable Type Card 0");
			scene.Frames(30);
			scene.Click("Image Button BuildUnit");
			scene.Frames(30);
			Assert.Equal(2, army.NumUnits);
			int cost = SettlementHelper.GetRecruitmentCost(town, qin, army.Units[1].UnitType);
			Assert.Equal(mine - cost, qin.Money);
			Assert.Equal(theirs + cost, zhao.Money);
		}

		/// <summary>
		/// A Harbour built through the town screen and a Warship from its Ships pool, on water beside it that no town holds,
		/// where its Recruit opens nothing; sent onto the town's water, its Recruit: a second Warship joins the fleet, paid
		/// from the treasury that the HUD shows.
		/// </summary>
		[Fact]
		public void AFleetOnItsTownsWaterRecruitsAShipIntoItself()
		{
			// the smallest map, where our town holds two squares of coastal water
			scene = GameScene.BeginCustomGame(mapSize: "Tiny (24 x 20)");
			Player qin = GameController.CurrentPlayer;
			Settlement town = Settlement.OfPlayer(qin).Single();
			void BuyAWarship()
			{
				// the card under the Ships pool's name (the recruitment reuses its pools' widgets in any order)
				string ships = SettlementRules.RecruitmentPools.Single(x => x.IsNaval).ScreenName;
				UICamera.Click(UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().Single(x => x.name == "Label RecruitmentOn" && x.text == ships && x.gameObject.activeInHierarchy)
					.transform.parent.GetComponentsInChildren<UnitCard>().First().gameObject);
				scene.Frames(30);
				scene.Click("Image Button BuildUnit");
				scene.Frames(30);
			}
			SettlementJobTests.OpenTown(scene);
			scene.Click("Image Button Buildings");
			scene.Frames(10);
			UICamera.Click(UnityEngine.Object.FindObjectsOfType(typeof(ImprovementCard)).Cast<ImprovementCard>().First(c => c.gameObject.activeInHierarchy && c.Building.ID == "Harbour").gameObject);
			scene.Frames(5);
			scene.Click("Image Button BuildBuilding");
			scene.Click("Image Button Tick");
			scene.Frames(60);
			SettlementJobTests.EndTurnsUntil(scene, () => town.Facilities.Exists(f => f.Type.ID == "Harbour"));
			SettlementJobTests.OpenTown(scene);
			scene.Key(KeyCode.R);
			scene.Frames(30);
			BuyAWarship();
			scene.Click("Image Button Tick");
			scene.Frames(60);
			UnitStack fleet = UnitStack.Stacks.Single(x => x.IsNaval);
			Assert.Null(ControlMap.ControllingSettlement(fleet.LastMapPos));
			Assert.False(Recruit(fleet));
			SPos water = new SPos(16, 8);
			ScrollTo(fleet.WorldPos);
			ClickAt(UnitStack.GetWorldPos(water), 0);
			Assert.Same(town, ControlMap.ControllingSettlement(water));
			scene.EndTurn();
			Assert.Equal(water, fleet.LastMapPos);
			Assert.True(Recruit(fleet));
			int money = qin.Money;
			BuyAWarship();
			Assert.Equal(new[] { "Warship", "Warship" }, fleet.Units.Select(x => x.UnitType.ID));
			Assert.Equal(money - SettlementHelper.GetRecruitmentCost(town, qin, fleet.Units[1].UnitType), qin.Money);
			Assert.Equal(qin.Money.ToString(), GameObject.Find("Label Money").GetComponent<UILabel>().text);
		}

		[Fact]
		public void TheMasterAndEffectsVolumesSetInTheGameReachTheBattlesSounds()
		{
			try
			{
				OrderAttackOnBandits(SelectGarrison());
				scene.Key(KeyCode.Escape); // the pause menu, its Settings, which open on the Audio tab
				scene.Frames(30);
				scene.Click("Image Button Settings");
				scene.Frames(30);
				GameObject.Find("Slider MasterVolume").GetComponent<UISlider>().value = 0.5f;
				GameObject.Find("Slider SFX Volume").GetComponent<UISlider>().value = 0.4f;
				scene.Key(KeyCode.Escape);
				scene.Frames(30);
				for (int i = 0; i < 20; i++)
					scene.Key(KeyCode.PageUp); // the view nears the ground before the town, where the army will fight

				EndTurnUntil(() => DynamicSoundSource.Active.Exists(s => s.Volume > 0)); // the army's march, as loud as the camera hears it
				DynamicSoundSource sound = DynamicSoundSource.Active.First(s => s.Volume > 0);
				float byDistance = 1f - (sound.Pos - Camera.main.transform.position).magnitude / DynamicSoundSource.MaxAudibleDistance;
				Assert.Equal(0.5f * 0.4f, sound.Volume / byDistance, 2);
			}
			finally
			{
				PlayerPrefs.DeleteKey("SoundMasterVolume");
				PlayerPrefs.DeleteKey("SoundFXVolume");
				PlayerPrefs.Save();
			}
		}
	}
}
