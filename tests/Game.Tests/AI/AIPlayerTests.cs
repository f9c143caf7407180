using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace Game.Tests.AI
{
	/// <summary>
	/// A custom game begun through the screens, in which a computer player plays its turn
	/// and makes up an offer.
	/// </summary>
	[Collection("Game world")]
	public class AIPlayerTests
	{
		[Fact]
		public void AComputerPlayerPicksAStrategyAndResearchForItsTurn()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			Player computer = Player.Players.First(p => p.IsAI && p.Faction.ID != "Barbarians");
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

		/// <summary>
		/// A custom game on the smallest map, the computer given money at the console: twice as strong as the
		/// player, it prepares an attack, then makes it, declaring war as its army enters the player's land.
		/// </summary>
		[Fact]
		public void AComputerTwiceAsStrongPreparesAnAttackAndDeclaresWarByMarchingOnThePlayer()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false, mapSize: "Tiny (24 x 20)");
			GiveTheComputerMoney(out Player computer, out Player human);

			List<DiplomaticStance> stances = new List<DiplomaticStance>();
			for (int i = 0; i < 20 && !computer.Relations.AtWar(human); i++)
			{
				scene.EndTurn();
				stances.Add(computer.AIPlayer.AIRelations.GetStance(human));
			}
			int prepared = stances.IndexOf(DiplomaticStance.PrepareToAttack);
			Assert.InRange(prepared, 0, stances.IndexOf(DiplomaticStance.Attack) - 1);
			WarRecord war = computer.Relations.GetWarRecord(human);
			Assert.True(war.WasAttacker);
			Assert.Equal(WarRecord.Reason.Attack, war.Cause);
			Assert.Contains(BattleManager.CurrentBattles, b => b.Stacks.Exists(s => s.Player == computer) && b.Stacks.Exists(s => s.Player == human));
		}

		/// <summary>
		/// The same game played on until the computer's army attacks the player's town: the kills and losses of the
		/// player's stacks, the defenders, count in the player's Stats.
		/// </summary>
		[Fact]
		public void TheKillsAndLossesOfABattleThePlayerDefendsCountInThePlayersStats()
		{
			using GameScene scene = GameScene.BeginCustomGame(fogOfWar: false, mapSize: "Tiny (24 x 20)");
			GiveTheComputerMoney(out _, out Player human);
			for (int i = 0; i < 30 && !BattleManager.CurrentBattles.Exists(b => b.Finalized && b.Defenders.Primary == human); i++)
				scene.EndTurn();
			List<BattleReportData.StackData> defended = BattleManager.CurrentBattles.Where(b => b.Finalized).SelectMany(b => b.BattleReport.DefenderStacks).Where(s => s.PlayerID == human.Index).ToList();
			int losses = defended.Sum(s => s.Units.Sum(u => u.Losses));
			Assert.NotEqual(0, losses);
			Assert.Equal(defended.Sum(s => s.Units.Sum(u => u.Kills)), human.Stats.GetValue(StatsRecorder.Stat.EnemySoldiersKilled));
			Assert.Equal(losses, human.Stats.GetValue(StatsRecorder.Stat.OwnSoldiersKilled));
		}

		/// <summary>
		/// The player recruits at the town, then, deep in debt, hands the faction to the computer (the console's
		/// AIControl): in its second turn, the money still short, it disbands the units that it has no use for.
		/// </summary>
		[Fact]
		public void AComputerDeepInDebtDisbandsTheUnitsItHasNoUseFor()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			Settlement town = Game.Tests.Settlements.SettlementJobTests.OpenTown(scene);
			Player me = town.Owner;
			Assert.True(CommandManager.ProcessCommand("AddMoney " + me.Faction.ShortName + " 5000"));
			scene.Key(KeyCode.R);
			scene.Frames(30);
			scene.RecruitTwoKinds();
			scene.RecruitTwoKinds();
			scene.Click("Image Button Tick");
			scene.Frames(60);
			int units = UnitStack.OfPlayer(me).Sum(s => s.NumUnits);
			Assert.True(CommandManager.ProcessCommand("AddMoney " + me.Faction.ShortName + " -150000"));
			scene.HandToTheComputerUntil(me, () => GameController.CurrentTurn >= 3);
			Assert.Equal(3, GameController.CurrentTurn);
			Assert.Empty(BattleManager.CurrentBattles);
			Assert.InRange(UnitStack.OfPlayer(me).Sum(s => s.NumUnits), 0, units - 1);
		}

		/// <summary>In the custom game begun, the computer given money at the console.</summary>
		static void GiveTheComputerMoney(out Player computer, out Player human)
		{
			computer = Player.Players.First(p => p.IsAI && !p.Faction.IsRebelOrBandit);
			human = Player.Players.First(p => p.IsHuman);
			Assert.True(CommandManager.ProcessCommand("AddMoney " + computer.Faction.ShortName + " 20000"));
		}

		[Fact]
		public void AnOfferThatCostsTheOtherSideIsMadeUpWithARoundSumForAHuman()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			Player computer = Player.Players.First(p => p.IsAI && p.Faction.ID != "Barbarians");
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
