using System.Linq;
using Game.Tests.Editors;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// What the player is told in a game begun through the screens: an event, an encounter of a leader's stack
	/// and the achievements the store is told of.
	/// </summary>
	[Collection("Game world")]
	public class MessagesAndScriptsTests
	{
		static string Label(string name)
		{
			return GameObject.Find(name).GetComponent<UILabel>().text;
		}

		/// <summary>The tick of the message panel shown.</summary>
		static void ClickPaperTick(string panel)
		{
			UICamera.Click(GameObject.Find(panel).GetComponentsInChildren<UIButton>().First(b => b.name == "Image Button PaperTick").gameObject);
		}

		/// <summary>Next on the turn's news shown before the encounter, whatever the turn brought.</summary>
		static void NextToTheEncounter(GameScene scene)
		{
			for (int i = 0; i < 10 && GameObject.Find("Panel_CenterNotificationEncounter") == null; i++)
			{
				UICamera.Click(Object.FindObjectsOfType(typeof(UIButton)).Cast<UIButton>().First(b => b.name == "Button Message Next" && b.gameObject.activeInHierarchy).gameObject);
				scene.Frames(5);
			}
		}

		[Fact]
		public void ALeadersStackOnAnEncounterIsToldOfItAndAcceptingPays()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			Player me = GameController.CurrentPlayer;
			Assert.True(Leader.GetFactionLeader(me).BodyguardUnit.HasLeader);
			Assert.True(CommandManager.ProcessCommand("AddEncounter Ruins " + me.Capital.Square.X + " " + me.Capital.Square.Y));
			// an event made from the console is shown at once: the turn's messages are gone when it ends
			Assert.True(CommandManager.ProcessCommand("RandomEvent Flood " + me.Capital.Name));
			Assert.Equal(TextManager.Translate("Event Flood"), Label("Label NotificationHeader(Location)"));
			ClickPaperTick("Panel_CenterNotificationEvent");
			scene.Frames(20); // the message's dimmer fades out
			scene.EndTurn();
			NextToTheEncounter(scene);

			Assert.Equal(TextManager.Translate("ENC Ruins"), Label("Label NotificationHeader"));
			int money = me.Money;
			ClickPaperTick("Panel_CenterNotificationEncounter");
			scene.Frames(5);
			Assert.Equal(money + 100, me.Money);
			Assert.Equal(me.Money.ToString(), Label("Label Money"));
		}

		[Fact]
		public void AHillTribePlacedFromTheConsoleAndAcceptedGrowsTheTownInItsListRowToo()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			Settlement town = GameController.CurrentPlayer.Capital;
			Assert.True(CommandManager.ProcessCommand("AddEncounter Hill Tribe " + town.Square.X + " " + town.Square.Y));
			scene.EndTurn();
			NextToTheEncounter(scene);
			Assert.Equal(TextManager.Translate("ENC Hill Tribe"), Label("Label NotificationHeader"));
			int population = town.PopManager.TotalPopulation;
			ClickPaperTick("Panel_CenterNotificationEncounter");
			scene.Frames(5);
			Assert.Equal(population + 3, town.PopManager.TotalPopulation);
			Assert.Equal(town.PopManager.TotalPopulation.ToString(), Label("Label (Population)"));
		}

		[Fact]
		public void AClickOnAnEncounterMarkerOnAHillOrdersTheArmyThereAndTheEncounterComesOnArrival()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			// a hill far up the view (its centre in the top tenth of the screen), where a hex's height moves it most on the screen
			SPos hill = Enumerable.Range(0, SMap.CurWidth * SMap.CurHeight).Select(i => new SPos(i % SMap.CurWidth, i / SMap.CurWidth))
				.Where(p => SMap.Current.GetBaseTerrain(p).ID == "Gentle Hills" && !Settlement.Map[p]).Where(p =>
				{
					Vector3 seen = Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(p));
					return seen.x > 0 && seen.x < Screen.width && seen.y > 0.9f * Screen.height && seen.y < Screen.height;
				}).OrderBy(p => p.Distance(garrison.LastMapPos)).First();
			Assert.True(CommandManager.ProcessCommand("AddEncounter Ruins " + hill.X + " " + hill.Y));
			scene.EndTurn(); // the turn's start shows the markers of the encounters

			// the marker stands where the player sees it: a click there orders the army to its hex
			EditorApp.ClickSquare(scene, garrison.LastMapPos);
			Vector3 centre = SMap.SquareCenterToWorld(hill);
			GameObject icon = Object.FindObjectsOfType(typeof(Transform)).Cast<Transform>().Select(t => t.gameObject)
				.Single(go => go.name == "SpriteMarker Marker_Ruins" && go.transform.position.x == centre.x && go.transform.position.z == centre.z);
			Vector3 marker = Camera.main.WorldToScreenPoint(icon.transform.position);
			EditorApp.ClickGUI(scene, marker.x, Screen.height - marker.y);
			Assert.Equal(hill, garrison.DestinationSquare);
			for (int turn = 0; turn < 5 && !UnitStack.OfPlayer(GameController.CurrentPlayer).Any(st => st.LastMapPos == hill); turn++)
				scene.EndTurn();
			NextToTheEncounter(scene);
			Assert.Equal(TextManager.Translate("ENC Ruins"), Label("Label NotificationHeader"));
		}

		[Fact]
		public void TheWholeOfAnEncounterMarkerShowsItsTooltipAndTakesTheClick()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			// a bare land hex beside the town: no town, army or resource there
			SPos hex = garrison.LastMapPos.GetHexesWithin(2, SMap.CurWidth, SMap.CurHeight).First(p => !SMap.Current.GetTerrain(p).IsWater && !Settlement.Map[p]
				&& UnitStack.GetStackAt(p) == null && !MapResourceInstance.Resources.Any(r => r.Hex == p));
			Assert.True(CommandManager.ProcessCommand("AddEncounter Ruins " + hex.X + " " + hex.Y));
			scene.EndTurn();

			// the pointer on the marker, away from its centre
			Vector3 centre = Object.FindObjectsOfType(typeof(Transform)).Cast<Transform>().Single(t => t.name == "SpriteMarker Marker_Ruins" && SMap.WorldToSquare(t.position.x, t.position.z) == hex).position;
			Vector3 point = Camera.main.WorldToScreenPoint(centre + new Vector3(20f, 0f, 15f));
			EngineLoop.SetMousePosition(point);
			scene.Frames(60);
			Assert.Equal(TextManager.Translate("TT Encounter Site"), Label("Header"));
			EditorApp.ClickSquare(scene, garrison.LastMapPos);
			EditorApp.ClickGUI(scene, point.x, Screen.height - point.y);
			Assert.Equal(hex, garrison.DestinationSquare);
		}

		[Fact]
		public void ClosedMessagesAreListedAndADoubleClickOnARowShowsItsMessageAgain()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			string town = GameController.CurrentPlayer.Capital.Name;
			Assert.True(CommandManager.ProcessCommand("RandomEvent Flood " + town));
			ClickPaperTick("Panel_CenterNotificationEvent");
			Assert.True(CommandManager.ProcessCommand("RandomEvent Plague " + town));
			ClickPaperTick("Panel_CenterNotificationEvent");
			scene.Frames(20);
			Assert.Null(GameObject.Find("Label NotificationHeader(Location)"));

			UILabel[] rows = Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().Where(x => x.name == "Label (Message Name)").ToArray();
			Assert.Equal(new[] { TextManager.Translate("Event Flood"), TextManager.Translate("Event Plague") }, rows.Select(x => x.text).OrderBy(x => x));
			UICamera.DoubleClick(rows.First(x => x.text == TextManager.Translate("Event Flood")).transform.parent.Find("ButtonBG").gameObject);
			Assert.Equal(TextManager.Translate("Event Flood"), Label("Label NotificationHeader(Location)"));
		}

		/// <summary>The Grand Campaign's gift of turn three, the turn's only message, opens by itself once the change back to the game screen is over.</summary>
		[Fact]
		public void TheGrandCampaignsGiftOpensByItselfWhenItIsTheTurnsOnlyMessage()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			GeneralRules.LeaderYouthfulEnergyChance = 0; // no leader's news comes with it
			PlayerSettings.Instance.DisableAI = true; // no computer's turn: the turn begins while the change still fades
			Game.Tests.Turns.GameStartTests.BeginTheGrandCampaign(scene);
			scene.Click("Image Button PaperTick");
			scene.Frames(20);
			scene.EndTurn();
			scene.EndTurn();

			Assert.Equal(3, GameController.CurrentTurn);
			Assert.Equal(TextManager.Translate("Script Treasury Title"), GameObject.Find("Label NotificationHeader")?.GetComponent<UILabel>().text);
		}

		/// <summary>The title in the advisor's bubble, or null with no bubble up.</summary>
		static string Advice()
		{
			GameObject bubble = GameObject.Find("Advisor Speech");
			return bubble == null ? null : bubble.GetComponentInChildren<UILabel>().text;
		}

		[Fact]
		public void TheHudsAdviceCheckboxOffTakesTheAdviceAwayAndOnBringsItAgain()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			SPos sea = Enumerable.Range(0, SMap.CurWidth * SMap.CurHeight).Select(i => new SPos(i % SMap.CurWidth, i / SMap.CurWidth))
				.Where(p => SMap.Current.GetTerrain(p).IsWater).OrderBy(p => (UnitStack.GetWorldPos(p) - garrison.WorldPos).magnitude).First();
			GameObject adviceCheckbox = GameObject.Find("Panel_HudLeftCorner").transform.Find("Checkbox Button Map").gameObject;
			void OrderOntoTheSea()
			{
				EditorApp.ClickSquare(scene, garrison.LastMapPos);
				EditorApp.ClickSquare(scene, sea);
				scene.Frames(300);
			}
			Assert.Equal(TextManager.Translate("Advice FirstTurn Title"), Advice());

			UICamera.Click(adviceCheckbox);
			Assert.Null(Advice());
			OrderOntoTheSea();
			Assert.Null(Advice());

			UICamera.Click(adviceCheckbox);
			OrderOntoTheSea();
			Assert.Equal(TextManager.Translate("Advice MoveFailed Title"), Advice());
		}

		[Fact]
		public void TheStoreIsToldOfTheExplorerAchievementOnTheFirstTurnOfACustomGame()
		{
			SteamUserStats.ClearAchievement("ACH_Explorer");
			using GameScene scene = GameScene.BeginCustomGame();

			SteamUserStats.GetAchievement("ACH_Explorer", out bool explorer);
			Assert.True(explorer);
		}
	}
}
