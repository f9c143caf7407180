using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// A battle fought in full: both stacks have their soldiers as elements (as a human's stacks
	/// and those in a human's sight do), so the BattleManager starts a real-time battle, whose
	/// elements move, strike and shoot each logic frame until one side is beaten.
	/// </summary>
	[Collection("Game world")]
	public class RealTimeBattleTests : IDisposable
	{
		readonly GameScene scene = GameScene.Start(frontEnd: true);
		readonly Player a, b;

		public RealTimeBattleTests()
		{
			GameData.CreateForCustom();
			SMap.SetCurrent(new SMap(20, 20));
			GameWorldController.ClearForNewGame();
			GameWorldController.InitOccupiedHexesForMap();
			HeightMapManager.Init(1f, 0f, 1f);
			HeightMapManager.SetMap(SMap.Current);
			UnitStack.Map.InitForNewMap();
			Settlement.Map.InitForNewMap();
			HexAccessManager.Reset();
			Player.Players.Clear();
			a = new Player(Faction.GetFromID("Qin"), 1);
			b = new Player(Faction.GetFromID("Zhao"), 2);
			a.InitAferAllPlayersCreated();
			b.InitAferAllPlayersCreated();
			a.Relations.DeclareWar(b, null, WarRecord.Reason.TestAndDebug);
		}

		public void Dispose()
		{
			scene.Dispose();
		}

		static void SetCurrentPlayer(Player p)
		{
			typeof(GameController).GetProperty("CurrentPlayer").GetSetMethod(true).Invoke(null, new object[] { p });
		}

		/// <summary>The stack of the given units, its soldiers made elements as for a battle fought in full.</summary>
		UnitStack Stack(Player p, SPos pos, params string[] unitTypes)
		{
			var units = new List<GameUnit>();
			foreach (string ut in unitTypes)
				units.Add(new GameUnit(p, UnitType.GetFromID(ut), pos, -1));
			UnitStack st = StackHelper.CreateStack(units, p, pos);
			st.ForceUseElements = true;
			st.PrepareElementsForExecution();
			HexAccessManager.ClaimHex(st, pos);
			return st;
		}

		/// <summary>Runs logic frames as the execution phase does until the battle is wound up.</summary>
		static void Run(BattleInstance bi, int maxFrames)
		{
			// The player watching the battle, whose music set its sounds use (set as a turn does, without a HUD).
			SetCurrentPlayer(bi.Attackers.Primary);
			for (int i = 0; i < maxFrames && !bi.Finalized; i++)
			{
				UnitStack.DoLogicUpdateForAll(GameController.LogicalStepTime);
				BattleManager.Update(GameController.LogicalStepTime);
				ProjectileManager.LogicalUpdate(GameController.LogicalStepTime);
				EngineLoop.RunFrame(GameController.LogicalStepTime);
			}
		}

		[Fact]
		public void ARealTimeBattleBetweenTwoStacksRunsToItsEndAndIsReportedToBoth()
		{
			SPos pos = new SPos(5, 5);
			UnitStack def = Stack(b, pos, "Archers");
			UnitStack att = Stack(a, new SPos(5, 6), "Horsemen", "Horsemen");

			Assert.True(BattleManager.StackEntersBattle(att, att.LastMapPos, pos));
			BattleInstance bi = BattleManager.GetBattleContainingHex(pos);
			Assert.False(bi.IsQuickBattle);
			Run(bi, 20000);

			Assert.True(bi.Finalized);
			// One side is beaten: the winner is named, the loser has its losses counted in the report that both players get.
			Assert.True(bi.AttackerWon != bi.DefenderWon);
			BattleReportData.StackData loser = (bi.AttackerWon ? bi.BattleReport.DefenderStacks : bi.BattleReport.AttackerStacks)[0];
			Assert.True(loser.Units[0].Losses > 0);
			Assert.Contains(a.Messages, m => m is BattleReportMessage);
			Assert.Contains(b.Messages, m => m is BattleReportMessage);
			Assert.False(HexAccessManager.IsBattleHex(pos));
		}
	}
}
