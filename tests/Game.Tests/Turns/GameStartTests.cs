using System.Collections.Generic;
using System.Linq;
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

namespace Game.Tests.Turns
{
	/// <summary>
	/// A new game as a player begins it: through the front end to the faction select screen's Play,
	/// then one End Turn, after which turn 2 comes and the computer's stacks have moved.
	/// </summary>
	[Collection("Game world")]
	public class GameStartTests
	{
		[Fact]
		public void ACustomGameOnTheSeedChosenBeginsAndTheComputerMovesInTheFirstTurn()
		{
			using (GameScene scene = GameScene.Start(frontEnd: true))
			{
				scene.Click("Image Button Single Player");
				Assert.Equal("DefaultButton", Irrelevant.Assets.Scripts.Sound.Sound2D.LastPlayed);
				scene.Frames(60);
				scene.Click("Image Button3");
				scene.Frames(60);
				scene.Click("Sprite (Increase)");
				scene.Click("Sprite (Increase)");
				Assert.Equal("2", Label("NumberField_Misc"));
				scene.Click("Image Button PlayGame");
				scene.Frames(60);
				scene.Click("Image Button PlayGame");
				WaitForTurn(scene, 1);

				// the generator names its map after the seed it was given
				Assert.Equal("Random Continent China 2", SMap.Current.Name);
				AssertHomeOnTheHud("20");
				EndTurnUntilTurnTwo(scene);
			}
		}

		/// <summary>Without the DLC there is no court, nor the edicts that create its offices; the scenario's script welcomes, and pays on turn three once.</summary>
		[Fact]
		public void TheGrandCampaignLoadsItsMapAndFactionsAndTheComputerMovesInTheFirstTurn()
		{
			using (GameScene scene = GameScene.Start(frontEnd: true))
			{
				BeginTheGrandCampaign(scene);

				Assert.Equal("Grand Campaign", Scenario.Current.ID);
				Assert.Equal("ChinaPro", SMap.Current.Name);
				Assert.Equal(new[] { "Qin", "Zhao" }, Player.Players.Where(p => p.Active && !p.Faction.IsRebelOrBandit).Select(p => p.Faction.ID));
				Assert.Equal("Xianyang", AssertHomeOnTheHud("30"));
				Assert.False(GameData.Current.UseRoyalCourt);
				Assert.NotNull(GameObject.Find("Image Button Diplomacy"));
				Assert.Null(GameObject.Find("Image Button Royal Court"));
				Assert.Equal(TextManager.Translate("Script Welcome Text"), Label("Label Notification"));
				scene.Click("Image Button PaperTick");
				scene.Frames(20); // the message's dimmer fades out
				scene.Click("Image Button Edicts");
				scene.Frames(60);
				Assert.DoesNotContain(GameObject.Find("Available Scroll Panel").GetComponentsInChildren<UILabel>(), l => l.text == "Chancellery");
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurnUntilTurnTwo(scene);
				Player qin = GameController.CurrentPlayer;
				Assert.Equal(0, qin.IncomeInWholeGame.GetTotal(IncomeSummary.Source.Unknown));
				scene.EndTurn();
				Assert.NotNull(GameObject.Find("Panel_CenterNotificationLeader")); // the faction leader's news first; the hint comes at its tick
				scene.Click("Image Button PaperTick");
				scene.Frames(20);
				Assert.Equal(TextManager.Translate("Script Treasury Title"), Label("Label NotificationHeader"));
				Assert.Equal(100, qin.IncomeInWholeGame.GetTotal(IncomeSummary.Source.Unknown));
				Assert.Equal(qin.Money.ToString(), Label("Label Money"));
				scene.Click("Image Button PaperTick");
				scene.EndTurn();
				Assert.Equal(100, qin.IncomeInWholeGame.GetTotal(IncomeSummary.Source.Unknown));
			}
		}

		/// <summary>Each kingdom's first force is led by its faction leader, so that an army of the player's that stands on an encounter is told of it.</summary>
		[Fact]
		public void InTheGrandCampaignTheFirstForcesHaveTheirLeadersAndAnEncounterComesToOne()
		{
			using (GameScene scene = GameScene.Start(frontEnd: true))
			{
				BeginTheGrandCampaign(scene);

				foreach (Player p in Player.Players.Where(p => p.Active && !p.Faction.IsRebelOrBandit))
					Assert.Equal(p.Faction.Forces[0].Hex, Leader.GetFactionLeader(p).BodyguardUnit.Stack.LastMapPos);
				SPos hex = Leader.GetFactionLeader(GameController.CurrentPlayer).BodyguardUnit.Stack.LastMapPos;
				Assert.True(Irrelevant.Assets.Scripts.Debugging.CommandManager.ProcessCommand("AddEncounter Ruins " + hex.X + " " + hex.Y));
				scene.Click("Image Button PaperTick");
				scene.Frames(20); // the message's dimmer fades out
				scene.EndTurn();
				for (int i = 0; i < 10 && GameObject.Find("Panel_CenterNotificationEncounter") == null; i++)
				{
					scene.Click("Button Message Next");
					scene.Frames(5);
				}
				Assert.Equal(TextManager.Translate("ENC Ruins"), Label("Label NotificationHeader"));
			}
		}

		[Fact]
		public void TheFactionScreenShowsTheFirstEraBeforeAPickAndAGameLengthOfZeroShowsNoTurnLimit()
		{
			using (GameScene scene = GameScene.Start(frontEnd: true))
			{
				scene.Click("Image Button Single Player");
				scene.Frames(60);
				scene.Click("Image Button3");
				scene.Frames(60);
				scene.Click("Image Button PlayGame");
				scene.Frames(60);
				Assert.Equal("Ancient Era", GameObject.Find("Drop Down Start").GetComponent<UIPopupList>().value);
				for (int i = 0; i < 6; i++)
					scene.Click("Sprite (Decrease)");
				Assert.Equal("0", Label("NumberField_Misc"));
				scene.Click("Image Button PlayGame");
				WaitForTurn(scene, 1);

				scene.Click("Image Button Summary");
				scene.Frames(60);
				scene.Click("Tab Victory");
				scene.Frames(30);
				Assert.Equal("", Label("Label (Victory Points Victory Turns)"));
			}
		}

		[Fact]
		public void TwoClimatesGiveTwoMapsFromOneSeed()
		{
			Assert.NotEqual(CustomMapTerrain("Northern China"), CustomMapTerrain("Southern China"));
		}

		/// <summary>The terrain of a custom game's map, made on seed 1 in the climate set chosen on the map screen.</summary>
		static string CustomMapTerrain(string climates)
		{
			using (GameScene scene = GameScene.Start(frontEnd: true))
			{
				scene.Click("Image Button Single Player");
				scene.Frames(60);
				scene.Click("Image Button3");
				scene.Frames(60);
				GameObject.Find("Drop Down Climate").GetComponent<UIPopupList>().value = climates;
				scene.Click("Sprite (Increase)");
				scene.Click("Image Button PlayGame");
				scene.Frames(60);
				scene.Click("Image Button PlayGame");
				WaitForTurn(scene, 1);
				return string.Join(",", Enumerable.Range(0, SMap.CurWidth * SMap.CurHeight).Select(i => SMap.Current.GetTerrain(i % SMap.CurWidth, i / SMap.CurWidth).ID));
			}
		}

		/// <summary>The letterbox closes in over half a second of the game's frames, however fast they come, and then the orders run.</summary>
		[Fact]
		public void AfterEndTurnTheOrdersRunOnceTheLetterboxHasClosedInItsHalfSecondOfFrames()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				ClickEndTurn(scene);
				Assert.Equal(GameController.GamePhase.WaitForOtherPlayers, GameController.CurrentPhase);
				scene.Frames(90);
				Assert.Equal(GameController.GamePhase.OrderExecution, GameController.CurrentPhase);
			}
		}

		/// <summary>Space while the orders run (the MaxSpeed hot key) turns full speed on: they end in about a tenth of their 1,700-odd frames.</summary>
		[Fact]
		public void SpaceWhileTheOrdersRunTurnsFullSpeedOn()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				ClickEndTurn(scene);
				scene.Frames(90);
				scene.Key(KeyCode.Space);
				int frames = 0;
				for (; frames < 2000 && GameController.CurrentPhase == GameController.GamePhase.OrderExecution; frames++)
					scene.Frames(1);
				Assert.InRange(frames, 1, 400);
			}
		}

		/// <summary>P as the change to the orders' screen begins, and P again once it has opened: the orders play and the turn comes back.</summary>
		[Fact]
		public void APauseWhileTheOrdersScreenOpensHoldsTheOrdersUntilUnpaused()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				ClickEndTurn(scene);
				for (int i = 0; i < 300 && UIManager.NextScreen != UIManager.Screen.OrderExecution; i++)
					scene.Frames(1);
				scene.Key(KeyCode.P);
				scene.Frames(120);
				Assert.Equal(UIManager.Screen.OrderExecution, UIManager.CurrentScreen);
				scene.Key(KeyCode.P);
				WaitForTurn(scene, 2);

				Assert.Equal(2, GameController.CurrentTurn);
				Assert.NotNull(GameObject.Find("Image Button EndTurn"));
			}
		}

		/// <summary>After End Turn the execution phase's view names the player whose turn runs, a computer among them, and is gone once the turn is back.</summary>
		[Fact]
		public void TheExecutionPhaseNamesTheComputerWhileItsTurnRunsAndIsGoneOnceTheTurnIsBack()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				HashSet<string> named = new HashSet<string>();
				ClickEndTurn(scene);
				for (int i = 0; i < 12000 && !(GameController.CurrentTurn == 2 && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn); i++)
				{
					scene.Frames(1);
					if (GameObject.Find("Label (Turn Player)") != null)
						named.Add(Label("Label (Turn Player)"));
				}
				Assert.Contains(named, n => Player.Players.Exists(p => p.IsAI && p.Faction.ShortName == n));
				Assert.Null(GameObject.Find("Label (Turn Player)"));
			}
		}

		/// <summary>End Turn, and yes to the questions asked first (no research set…).</summary>
		static void ClickEndTurn(GameScene scene)
		{
			scene.Click("Image Button EndTurn");
			scene.Frames(5);
			for (int i = 0; i < 3 && GameObject.Find("Image Button PaperTick") != null; i++)
			{
				scene.Click("Image Button PaperTick");
				scene.Frames(5);
			}
		}

		[Fact]
		public void TestFactionsOfIDsThatNoFactionHasBeginNoGame()
		{
			using (GameScene.Start(testFactions: new[] { "qin", "zhao" }))
				Assert.Empty(Player.Players);
		}

		/// <summary>Single Player, the Grand Campaign (the first scenario), Play; frames until its first turn is the player's.</summary>
		internal static void BeginTheGrandCampaign(GameScene scene)
		{
			scene.Click("Image Button Single Player");
			scene.Frames(60);
			scene.Click("Image Button1");
			scene.Frames(60);
			scene.Click("Image Button PlayGame");
			WaitForTurn(scene, 1);
		}

		/// <summary>Frames run, as a player waits, until the turn has begun and the game screen is up.</summary>
		static void WaitForTurn(GameScene scene, int turn)
		{
			for (int i = 0; i < 200 && !(GameController.CurrentTurn == turn && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && UIManager.CurrentScreen == UIManager.Screen.Game); i++)
				scene.Frames(30);
			scene.Frames(30);
		}

		static string Label(string name)
		{
			return GameObject.Find(name).GetComponent<UILabel>().text;
		}

		/// <summary>The player's town and its people are shown, and a force stands in it.</summary>
		static string AssertHomeOnTheHud(string population)
		{
			Player human = GameController.CurrentPlayer;
			Settlement home = Settlement.Settlements.Single(s => s.Owner == human && s.Name == Label("Label (Settlement Name)"));
			Assert.Equal(population, Label("Label (Population)"));
			Assert.Contains(UnitStack.Stacks, st => st.Player == human && st.LastMapPos == home.Square && st.NumUnits > 0);
			Assert.Equal("1", Label("Label TurnNumber"));
			return home.Name;
		}

		static void EndTurnUntilTurnTwo(GameScene scene)
		{
			Dictionary<GameUnit, SPos> computer = UnitStack.Stacks.Where(st => !st.Player.IsHuman).SelectMany(st => st.Units).ToDictionary(gu => gu, gu => gu.Stack.LastMapPos);
			scene.EndTurn();

			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Equal(GameController.GamePhase.PlayerTurn, GameController.CurrentPhase);
			Assert.Equal("2", Label("Label TurnNumber"));
			Assert.Contains(computer, c => c.Key.Stack.LastMapPos != c.Value);
		}
	}
}
