using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Steamworks;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// The in-game screens of a custom game begun through the screens: diplomacy, the royal court,
	/// the summary and the statistics.
	/// </summary>
	[Collection("Game world")]
	public class DiplomacyAndCourtTests
	{
		/// <summary>Clicks the row of the negotiation's side list (left: we offer, right: we ask for) that shows the text
		/// (a regular payment's with the short term, the first one listed, or with the term given).</summary>
		static void ClickOfferRow(GameScene scene, string side, string textKey, int? term = null)
		{
			string text = string.Format(TextManager.Translate(textKey), term ?? Irrelevant.Assets.Scripts.CoreGame.Rules.GeneralRules.PaymentTermShort);
			UILabel label = GameObject.Find(side).GetComponentsInChildren<UILabel>().First(l => l.text == text);
			UICamera.Click(label.transform.parent.GetComponentsInChildren<UISprite>().First(s => s.name == "SlicedSprite (G_SlicedScrollPosition)").gameObject);
			scene.Frames(1);
		}

		/// <summary>Diplomacy, then the first faction's row (Zhao, the only other in a custom game): the negotiation with it.</summary>
		static void OpenTalksWithZhao(GameScene scene)
		{
			scene.Click("Image Button Diplomacy");
			scene.Frames(60);
			scene.Click("Faction Row 0");
			scene.Frames(60);
		}

		/// <summary>Types the amount into the number field of the deal's row and presses Enter.</summary>
		static void TypeAmount(string row, int amount)
		{
			UIInput field = GameObject.Find(row).GetComponentInChildren<UIInput>();
			field.value = amount.ToString();
			field.Submit();
		}

		static string Speech()
		{
			return GameObject.Find("Panel_TradeSpeechBox").GetComponentInChildren<UILabel>().text;
		}

		[Fact]
		public void AGiftIsAcceptedADemandRefusedAndAnUnevenTradeCountered()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false);
			Player me = GameController.CurrentPlayer;
			Player zhao = Player.Players.First(p => p.Faction.ID == "Zhao");
			scene.Click("Image Button Diplomacy");
			scene.Frames(60);
			// Zhao alone: the bandits and the peasant rebels, known as well, take no part in diplomacy
			Assert.Null(GameObject.Find("Faction Row 1"));
			scene.Click("Faction Row 0");
			scene.Frames(60);

			int mine = me.Money, theirs = zhao.Money;
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Single Payment");
			scene.Click("Image Button Propose");
			Assert.Equal(TextManager.Translate("DR Accept Offer Neutral01"), Speech());
			Assert.Equal(mine - 100, me.Money);
			Assert.Equal(theirs + 100, zhao.Money);

			scene.Click("Image Button NewOffer");
			ClickOfferRow(scene, "Trade Scroll SidePanel Right", "DIP Single Payment");
			scene.Click("Image Button Propose");
			Assert.Equal(TextManager.Translate("DR Decline Offer Neutral01"), Speech());
			Assert.Equal(mine - 100, me.Money);

			scene.Click("Image Button NewOffer");
			// 20 gold for a tribute of 3 a turn, worth more to them: they want the difference as well, and get it
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Single Payment");
			ClickOfferRow(scene, "Trade Scroll SidePanel Right", "DIP Regular Payment");
			TypeAmount("B Negotiation Item", 20);
			TypeAmount("D Negotiation Item", 3);
			scene.Click("Image Button Propose");
			Assert.True(new[] { TextManager.Translate("DR Counter Offer Neutral01"), TextManager.Translate("DR Counter Offer Neutral02") }.Contains(Speech()), Speech());
			// the counter-offer's rows show their sums
			string[] sums = GameObject.Find("Trade Scroll Panel").GetComponentsInChildren<UIInput>().Select(i => i.label.text).ToArray();
			Assert.Contains(sums, sum => int.Parse(sum) > 20);
			Assert.Contains("3", sums);
			mine = me.Money;
			theirs = zhao.Money;
			scene.Click("Image Button Accept");
			Assert.True(me.Money < mine - 20 && me.Money >= 0 && zhao.Money > theirs + 20, "the counter-offer's payment was made");

		}

		[Fact]
		public void ACounterOfferAsksNoMoreThanTheTreasuryHoldsBesideTheDealsPayment()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false);
			Player me = GameController.CurrentPlayer;
			Assert.True(CommandManager.ProcessCommand("AddMoney " + (180 - me.Money)));
			OpenTalksWithZhao(scene);
			// 150 of our 180 for their recognition, worth far more to them: the difference is more than we have left
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Single Payment");
			ClickOfferRow(scene, "Trade Scroll SidePanel Right", "DIP Recognize Emperor");
			TypeAmount("B Negotiation Item", 150);
			scene.Click("Image Button Propose");
			if (GameObject.Find("Image Button Accept") != null)
				scene.Click("Image Button Accept");
			Assert.True(me.Money >= 0, "the treasury holds " + me.Money);

			// 50 for a tribute of 10 a turn: their counter raises our payment, so our counter of more than we hold is cut to the treasury
			scene.Click("Image Button NewOffer");
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Single Payment");
			ClickOfferRow(scene, "Trade Scroll SidePanel Right", "DIP Regular Payment");
			TypeAmount("B Negotiation Item", 50);
			TypeAmount("D Negotiation Item", 10);
			scene.Click("Image Button Propose");
			scene.Click("Image Button Counter");
			TypeAmount("B Negotiation Item", 999);
			scene.Click("Image Button Propose");
			if (GameObject.Find("Image Button Accept") != null)
				scene.Click("Image Button Accept");
			Assert.True(me.Money >= 0, "the treasury holds " + me.Money);
		}

		[Fact]
		public void ADealWhoseSinglePaymentIsMoreThanThePayerHoldsIsDeclined()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false);
			Player me = GameController.CurrentPlayer;
			Player zhao = Player.Players.First(p => p.Faction.ID == "Zhao");
			Assert.True(CommandManager.ProcessCommand("AddMoney " + (50 - me.Money)));
			Assert.True(CommandManager.ProcessCommand("AddMoney " + zhao.Faction.ShortName + " " + (500 - zhao.Money)));
			OpenTalksWithZhao(scene);
			// the row's 100 out of our 50
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Single Payment");
			scene.Click("Image Button Propose");
			Assert.Equal(TextManager.Translate("DR Decline Offer Neutral01"), Speech());
			Assert.Equal(50, me.Money);

			// our vassalage for 600 of their 500
			scene.Click("Image Button NewOffer");
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Become Vassal");
			ClickOfferRow(scene, "Trade Scroll SidePanel Right", "DIP Single Payment");
			TypeAmount("D Negotiation Item", 600);
			scene.Click("Image Button Propose");
			Assert.Equal(TextManager.Translate("DR Decline Offer Neutral01"), Speech());
			Assert.Equal(500, zhao.Money);
		}

		[Fact]
		public void AVassalWonInTheNegotiationCountsForItsOverlordsConquest()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false);
			OpenTalksWithZhao(scene);
			// a regular payment for their vassalage: they counter, we accept
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Regular Payment");
			ClickOfferRow(scene, "Trade Scroll SidePanel Right", "DIP Become Vassal");
			TypeAmount("B Negotiation Item", 20);
			scene.Click("Image Button Propose");
			scene.Click("Image Button Accept");
			Assert.Same(GameController.CurrentPlayer, Player.Players.First(p => p.Faction.ID == "Zhao").Relations.GetOverlord());
			scene.Frames(30);
			scene.Click("Image Button Tick");
			scene.Frames(90);
			scene.Click("Image Button Tick");
			scene.Frames(90);

			scene.Click("Image Button Summary");
			scene.Frames(60);
			scene.Click("Tab Victory");
			Assert.Equal("1st", GameObject.Find("Label (Victory Conquest Rank)").GetComponent<UILabel>().text);
		}

		[Fact]
		public void AWarDeclaredInTheNegotiationBegins()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false);
			Player me = GameController.CurrentPlayer;
			Player zhao = Player.Players.First(p => p.Faction.ID == "Zhao");
			OpenTalksWithZhao(scene);

			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Declare War");
			scene.Click("Image Button Propose");
			Assert.True(me.Relations.AtWar(zhao));
			// recorded on both sides; the attacked side dislikes the attacker; peace ends the record
			Assert.True(me.Relations.GetWarRecord(zhao).WasAttacker);
			Assert.False(zhao.Relations.GetWarRecord(me).WasAttacker);
			Assert.True(zhao.AIPlayer.AIRelations.GetLiking(me) < 0);
			// peace for their 100, more than peace is worth to them: the counter lowers their payment, adding none of ours beside it
			scene.Click("Image Button NewOffer");
			ClickOfferRow(scene, "Trade Scroll SidePanel Left", "DIP Offer Peace Short", Irrelevant.Assets.Scripts.CoreGame.Rules.GeneralRules.AgreementTermShort);
			ClickOfferRow(scene, "Trade Scroll SidePanel Right", "DIP Single Payment");
			scene.Click("Image Button Propose");
			Assert.True(new[] { TextManager.Translate("DR Counter Offer Neutral01"), TextManager.Translate("DR Counter Offer Neutral02") }.Contains(Speech()), Speech());
			Assert.Single(GameObject.Find("Trade Scroll Panel").GetComponentsInChildren<UIInput>());
			Assert.True(CommandManager.ProcessCommand("MakePeace " + me.Faction.ShortName + " " + zhao.Faction.ShortName));
			Assert.False(me.Relations.AtWar(zhao));
			Assert.Null(me.Relations.GetWarRecord(zhao));
		}

		[Fact]
		public void AWarDeclaredInTheOrdersShowsOnceTheGameScreenIsBackAndItsTickReturnsThere()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false);
			Player me = GameController.CurrentPlayer;
			Player zhao = Player.Players.First(p => p.Faction.ID == "Zhao");
			// no computer's turn: the next turn begins while the change back from the orders still fades
			PlayerSettings.Instance.DisableAI = true;
			scene.Click("Image Button EndTurn");
			scene.Frames(6);
			scene.Click("Image Button PaperTick");
			for (int i = 0; i < 3000 && UIManager.CurrentScreen != UIManager.Screen.OrderExecution; i++)
				scene.Frames(1);
			Assert.True(CommandManager.ProcessCommand("DeclareWar " + zhao.Faction.ShortName + " " + me.Faction.ShortName));

			for (int i = 0; i < 3000 && (UIManager.CurrentScreen != UIManager.Screen.Negotiation || UIManager.FadeActive); i++)
				scene.Frames(1);
			scene.Click("Image Button Tick");
			scene.Frames(90);
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.NotNull(GameObject.Find("Image Button EndTurn"));
		}

		static void Click(GameScene scene, string panel, string text)
		{
			UICamera.Click(GameObject.Find(panel).GetComponentsInChildren<UILabel>().First(l => l.text == text).gameObject);
			scene.Frames(1);
		}

		[Fact]
		public void AnOfficeCreatedByEdictIsFilledByAppointment()
		{
			SteamUserStats.ClearAchievement("ACH_Advisor");
			using GameScene scene = GameScene.BeginCustomGame();
			Player me = GameController.CurrentPlayer;
			scene.Click("Image Button Edicts");
			scene.Frames(60);
			Click(scene, "Available Scroll Panel", "Chancellery");
			scene.Click("Image Button IssueEdict");
			scene.Click("Image Button Tick");
			scene.Frames(60);
			scene.Click("Image Button Royal Court");
			scene.Frames(60);
			OfficeInstance chancellor = me.Offices.Single();
			Assert.Null(chancellor.OfficeHolder);

			scene.Click("Selection Trigger");
			scene.Frames(5);
			scene.Click("Image Button PaperTick1");
			scene.Frames(60);

			Assert.NotNull(chancellor.OfficeHolder);
			Assert.Equal(chancellor.OfficeHolder.Player, me);
			// the holder's virtue makes the office work; no corruption has grown yet, so there is no warning
			Assert.NotEqual("0%", GameObject.Find("Efficincy Label").GetComponent<UILabel>().text);
			Assert.NotEqual("0", GameObject.Find("Effect Line 2").GetComponent<UILabel>().text);
			Assert.True(me.GovernmentEffects.Effects[(int)OfficeEffectType.Authority] > 0);
			Assert.Null(GameObject.Find("Warning Template"));
			SteamUserStats.GetAchievement("ACH_Advisor", out bool advisor);
			Assert.True(advisor);

			// handed to the computer (the console's AIControl), a faction whose edict has made an office fills it in its turn
			UICamera.Click(GameObject.Find("Panel_RightBacktoGame").GetComponentInChildren<UIButton>().gameObject);
			scene.Frames(120);
			scene.EndTurn();
			for (int i = 0; i < 5 && GameObject.Find("Image Button PaperTick") != null; i++)
				scene.Click("Image Button PaperTick");
			scene.Click("Image Button Edicts");
			scene.Frames(60);
			Click(scene, "Available Scroll Panel", "Treasury");
			scene.Click("Image Button IssueEdict");
			scene.Frames(30);
			scene.Click("Image Button Tick");
			scene.Frames(60);
			OfficeInstance treasurer = me.Offices.Single(o => o != chancellor);
			Assert.Null(treasurer.OfficeHolder);
			scene.HandToTheComputerUntil(me, () => treasurer.OfficeHolder != null);
			Assert.Same(me, treasurer.OfficeHolder.Player);
		}

		[Fact]
		public void TheSummaryTabsShowAndTheStatisticsKeepEachTurn()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			scene.Click("Image Button Edicts");
			scene.Frames(60);
			Click(scene, "Available Scroll Panel", "Festival");
			scene.Click("Image Button IssueEdict");
			scene.Frames(30);
			scene.Click("Image Button PaperTick"); // it takes effect next turn
			scene.Frames(20); // the box's dimmer fades out
			scene.Click("Image Button Tick");
			scene.Frames(60);
			scene.EndTurn();
			scene.EndTurn();
			scene.Click("Image Button Stats");
			scene.Frames(60);
			string chart = GameObject.Find("Label (Chart)").GetComponent<UILabel>().text;
			string settlements = TextManager.Translate("UI Stat Settlements");
			Assert.Contains(GameController.CurrentPlayer.Faction.FullName + "  " + settlements + " 1 1 1 ", chart);
			Assert.DoesNotContain("Bandits", chart);
			scene.Click("Image Button Tick");
			scene.Frames(60);

			scene.Click("Image Button Summary");
			scene.Frames(60);
			scene.Click("Tab Victory");
			Assert.Equal("1st", GameObject.Find("Label (Victory Conquest Rank)").GetComponent<UILabel>().text);
			// one victory at a time: Culture after Conquest turns Conquest off and shows its own text
			UILabel description = GameObject.Find("Description Scroll Panel").GetComponentInChildren<UILabel>();
			scene.Click("Toggle Victory Conquest");
			string conquest = description.text;
			scene.Click("Toggle Victory Culture");
			Assert.False(GameObject.Find("Toggle Victory Conquest").GetComponent<UIToggle>().value);
			Assert.True(GameObject.Find("Toggle Victory Culture").GetComponent<UIToggle>().value);
			Assert.NotEqual(conquest, description.text);
			scene.Click("Tab Influence");
			Assert.NotNull(GameObject.Find("Label (AuthorityFactor01)"));
			// the festival's culture is listed among the culture factors
			scene.Click("Toggle Culture");
			Assert.Contains(GameObject.Find("Culture Factors Scroll Panel").GetComponentsInChildren<UILabel>(), l => l.text.EndsWith(Edict.GetFromID("Festival").ScreenName));
			scene.Click("Tab Automation");
			Assert.NotNull(GameObject.Find("Toggle Tech"));
		}
	}
}
