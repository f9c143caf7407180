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
	/// A custom game of Qin (human) and Zhao (computer), set up as the new-game screen does, in
	/// which the computer plays its turn and answers offers.
	/// </summary>
	[Collection("Game world")]
	public class AIPlayerTests : IDisposable
	{
		GameScene scene;

		Player StartCustomGame()
		{
			scene = GameScene.Start(frontEnd: true);
			GameSetupData setup = GameSetupData.CreateForCustomGame(DifficultyLevel.Normal, 0);
			setup.SetMapConstructionData("Tiny", "China", "Continent", 7);
			setup.PlayerFactionID = "Qin";
			setup.IncludedFactionIDs.Add("Qin");
			setup.IncludedFactionIDs.Add("Zhao");
			setup.SetupGame();
			return Player.Players.First(p => p.Faction.ID == "Zhao");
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
			Player zhao = StartCustomGame();
			Assert.True(zhao.IsAI);
			SPos home = FindLand(SMap.Current);
			Settlement town = SettlementHelper.PlaceSettlementAt(SettlementDescription.FindFromID("Chinese Town"), home, zhao);
			UnitType ut = UnitType.Types.Values.First(x => !x.NonCombat && !x.IsNaval && GameHelper.EraAndUnitSetSuitable(x, zhao));
			StackHelper.CreateUnit(zhao, home, ut);

			// the standings are counted at the start of each turn, before the computers play
			VPCounter.Update();
			// and the regional statistics as the computers' phase begins (AIManager.BeginAIPhase)
			AICommonAnalysis.GatherStatsForTurn();
			zhao.DoAITurn();
			Orders.ExecuteAll();

			// the unit of Zhao's start and the one made here
			Assert.Equal(2, zhao.AIPlayer.ArmyAnalyzer.existingUnits.TotalUnits);
			Assert.Equal(AutoManageSetting.Growth, town.AutoManagement);
			Assert.NotEmpty(town.InternalBuildQueue.Items);

			GlobalDirector gd = zhao.AIPlayer.GlobalDirector;
			Assert.Equal(GlobalDirector.StrategyMode.Opening, gd.StrategicMode);
			Assert.Contains(gd.Strategy, AIStrategy.Strategies);
			Assert.Equal(0.5f, gd.MaxArmyUpkeepProportion);
			for (Technology.Branch b = Technology.Branch.First; b < Technology.Branch.Num; b++)
				if (Technology.Items.Exists(t => t.TechBranch == b && Irrelevant.Assets.Scripts.TechManager.CanBeginResearch(t, zhao)))
					Assert.NotNull(zhao.TechManager.GetCurrentItem(b));
		}

		[Fact]
		public void ASettlementIsWorthTwiceAsTheCapitalAndItsGarrisonAddsToItsDefence()
		{
			Player zhao = StartCustomGame();
			SettlementDescription sd = SettlementDescription.FindFromID("Chinese Town");
			Settlement first = SettlementHelper.PlaceSettlementAt(sd, FindLand(SMap.Current), zhao);
			Settlement second = SettlementHelper.PlaceSettlementAt(sd, FindLand(SMap.Current), zhao);

			zhao.ChangeCapital(first);
			float asCapital = AIValuer.ValueOfSettlement(first);
			zhao.ChangeCapital(second);
			Assert.Equal(asCapital / 2, AIValuer.ValueOfSettlement(first), 3);

			float walls = AIValuer.GetDefenseValueGarrisonAndWalls(first);
			StackHelper.CreateUnit(zhao, first.Square, UnitType.GetFromID("Spearmen"));
			Assert.True(AIValuer.GetDefenseValueGarrisonAndWalls(first) > walls);
		}

		[Fact]
		public void AComputerPlayerTakesAGiftAndRefusesToPayForNothing()
		{
			Player zhao = StartCustomGame();
			Player qin = Player.Players.First(p => p.Faction.ID == "Qin");

			Negotiation gift = new Negotiation(qin, zhao);
			gift.AddOfferItem(new NegotiationSinglePayment(100, qin, zhao));
			Assert.Equal(Response.ResponseType.Accept, zhao.AIPlayer.AIRelations.RespondToOffer(gift).Answer);

			Negotiation demand = new Negotiation(qin, zhao);
			demand.AddDemandItem(new NegotiationSinglePayment(100, zhao, qin));
			Assert.Equal(Response.ResponseType.Decline, zhao.AIPlayer.AIRelations.RespondToOffer(demand).Answer);
		}

		[Fact]
		public void AnOfferThatCostsTheOtherSideIsMadeUpWithARoundSumForAHuman()
		{
			Player zhao = StartCustomGame();
			Player qin = Player.Players.First(p => p.Faction.ID == "Qin");

			// Zhao asks Qin for money and gives nothing: Qin would lose by it
			Negotiation neg = new Negotiation(zhao, qin);
			neg.AddDemandItem(new NegotiationSinglePayment(37, qin, zhao));
			new Negotiator().BalanceOffer(neg);

			NegotiationSinglePayment made = neg.ItemsOffered.OfType<NegotiationSinglePayment>().Single();
			Assert.Equal(0, made.EditableAmount % 10);
			Assert.Equal(zhao, made.Giver);
		}
	}
}
