using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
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
		/// <summary>Clicks the row of the negotiation's side list (left: we offer, right: we ask for) that shows the text.</summary>
		static void ClickOfferRow(GameScene scene, string side, string textKey)
		{
			UILabel label = GameObject.Find(side).GetComponentsInChildren<UILabel>().First(l => l.text == TextManager.Translate(textKey));
			UICamera.Click(label.transform.parent.GetComponentsInChildren<UISprite>().First(s => s.name == "SlicedSprite (G_SlicedScrollPosition)").gameObject);
			scene.Frames(1);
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
			scene.Frames(30);
			scene.Click("Faction Row 0");
			scene.Frames(30);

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
			mine = me.Money;
			theirs = zhao.Money;
			scene.Click("Image Button Accept");
			Assert.True(me.Money < mine - 20 && me.Money >= 0 && zhao.Money > theirs + 20, "the counter-offer's payment was made");

		}
	}
}
