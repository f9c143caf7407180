using System;
using System.Linq;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.AI
{
	/// <summary>
	/// A custom game begun through the screens, in which a computer player plays its turn and
	/// answers offers.
	/// </summary>
	[Collection("Game world")]
	public class AIPlayerTests : IDisposable
	{
		GameScene scene;

		/// <summary>A computer player of a custom game.</summary>
		Player StartCustomGame()
		{
			scene = GameScene.BeginCustomGame();
			return Player.Players.First(p => p.IsAI && p.Faction.ID != "Barbarians");
		}

		public void Dispose()
		{
			scene?.Dispose();
		}

		static SPos FindLand(SMap map)
		{
			for (int y = 2; y < map.Height - 2; y++)
				for (int x = 2; x < map.Width - 2; x++)
					if (map.GetTerrain(new SPos(x, y)).AllowSettlement && !Settlement.Settlements.Exists(t => t.Square.Distance(new SPos(x, y)) < 5))
						return new SPos(x, y);
			throw new InvalidOperationException("no land on the map");
		}

		[Fact]
		public void AComputerPlayerPicksAStrategyAndResearchForItsTurn()
		{
			Player computer = StartCustomGame();
			Assert.True(computer.IsAI);
			// End Turn (Return), past the question about research: the computers play, the orders are carried out
			scene.Key(UnityEngine.KeyCode.Return);
			scene.Frames(10);
			scene.Click("Image Button PaperTick");
			for (int i = 0; i < 6000 && GameController.CurrentTurn == 1; i++)
				scene.Frames(1);
			Assert.Equal(2, GameController.CurrentTurn);

			// its forces of the start are counted and its town is managed for growth
			Assert.NotEqual(0, computer.AIPlayer.ArmyAnalyzer.existingUnits.TotalUnits);
			Assert.Equal(AutoManageSetting.Growth, Settlement.OfPlayer(computer).First().AutoManagement);

			GlobalDirector gd = computer.AIPlayer.GlobalDirector;
			Assert.Equal(GlobalDirector.StrategyMode.Opening, gd.StrategicMode);
			Assert.Contains(gd.Strategy, AIStrategy.Strategies);
			Assert.Equal(0.5f, gd.MaxArmyUpkeepProportion);
			for (Technology.Branch b = Technology.Branch.First; b < Technology.Branch.Num; b++)
				if (Technology.Items.Exists(t => t.TechBranch == b && Irrelevant.Assets.Scripts.TechManager.CanBeginResearch(t, computer)))
					Assert.NotNull(computer.TechManager.GetCurrentItem(b));
		}

		[Fact]
		public void ASettlementIsWorthTwiceAsTheCapitalAndItsGarrisonAddsToItsDefence()
		{
			Player computer = StartCustomGame();
			SettlementDescription sd = SettlementDescription.FindFromID("Chinese Town");
			Settlement first = SettlementHelper.PlaceSettlementAt(sd, FindLand(SMap.Current), computer);
			Settlement second = SettlementHelper.PlaceSettlementAt(sd, FindLand(SMap.Current), computer);

			computer.ChangeCapital(first);
			float asCapital = AIValuer.ValueOfSettlement(first);
			computer.ChangeCapital(second);
			Assert.Equal(asCapital / 2, AIValuer.ValueOfSettlement(first), 3);

			float walls = AIValuer.GetDefenseValueGarrisonAndWalls(first);
			StackHelper.CreateUnit(computer, first.Square, UnitType.GetFromID("Spearmen"));
			Assert.True(AIValuer.GetDefenseValueGarrisonAndWalls(first) > walls);
		}

		[Fact]
		public void AComputerPlayerTakesAGiftAndRefusesToPayForNothing()
		{
			Player computer = StartCustomGame();
			Player human = Player.Players.First(p => p.IsHuman);

			Negotiation gift = new Negotiation(human, computer);
			gift.AddOfferItem(new NegotiationSinglePayment(100, human, computer));
			Assert.Equal(Response.ResponseType.Accept, computer.AIPlayer.AIRelations.RespondToOffer(gift).Answer);

			Negotiation demand = new Negotiation(human, computer);
			demand.AddDemandItem(new NegotiationSinglePayment(100, computer, human));
			Assert.Equal(Response.ResponseType.Decline, computer.AIPlayer.AIRelations.RespondToOffer(demand).Answer);
		}

		[Fact]
		public void AnOfferThatCostsTheOtherSideIsMadeUpWithARoundSumForAHuman()
		{
			Player computer = StartCustomGame();
			Player human = Player.Players.First(p => p.IsHuman);

			// the computer asks the human for money and gives nothing: the human would lose by it
			Negotiation neg = new Negotiation(computer, human);
			neg.AddDemandItem(new NegotiationSinglePayment(37, human, computer));
			new Negotiator().BalanceOffer(neg);

			NegotiationSinglePayment made = neg.ItemsOffered.OfType<NegotiationSinglePayment>().Single();
			Assert.Equal(0, made.EditableAmount % 10);
			Assert.Equal(computer, made.Giver);
		}
	}
}
