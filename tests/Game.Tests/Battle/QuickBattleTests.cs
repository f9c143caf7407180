using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// A battle between AI stacks out of anyone's sight: a stack steps onto an enemy's hex, the
	/// BattleManager starts a quick battle there and runs it each logic frame until it is over,
	/// then winds it up and sends the report to the players who fought.
	/// </summary>
	public class QuickBattleTests
	{
		[Fact]
		public void TwoHorsemenUnitsSteppingOntoArchersWinTheQuickBattleThatFollows()
		{
			// The app object that the players' banners consult, left inactive so that it does not start.
			var app = new GameObject("UIObjects");
			app.SetActive(false);
			AppController previousApp = AppController.Instance;
			AppController.Instance = app.AddComponent<AppController>();
			try
			{
				ShippedData.Load();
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
				Player a = new Player(Faction.GetFromID("Qin"), 1);
				Player b = new Player(Faction.GetFromID("Zhao"), 2);
				a.InitAferAllPlayersCreated();
				b.InitAferAllPlayersCreated();
				a.Relations.DeclareWar(b, null, WarRecord.Reason.TestAndDebug);

				SPos pos = new SPos(5, 5);
				UnitType horsemen = UnitType.GetFromID("Horsemen");
				UnitStack att = StackHelper.CreateStack(new List<GameUnit> { new GameUnit(a, horsemen, pos, -1), new GameUnit(a, horsemen, pos, -1) }, a, new SPos(5, 6));
				UnitStack def = StackHelper.CreateStack(new List<GameUnit> { new GameUnit(b, UnitType.GetFromID("Archers"), pos, -1) }, b, pos);
				HexAccessManager.ClaimHex(def, pos);
				HexAccessManager.ClaimHex(att, att.LastMapPos);

				// Neither stack has its soldiers as elements, so the battle is a quick one.
				Assert.True(BattleManager.StackEntersBattle(att, att.LastMapPos, pos));
				BattleInstance bi = BattleManager.GetBattleContainingHex(pos);
				Assert.True(bi.IsQuickBattle);
				Assert.Same(b, bi.Defenders.Primary);
				Assert.Equal(2, bi.Attackers.TotalStartingUnits);
				for (int i = 0; i < 5000 && !bi.Finalized; i++)
					BattleManager.Update(1f / 15f);

				Assert.True(bi.Finalized);
				Assert.True(bi.AttackerWon);
				Assert.False(HexAccessManager.IsBattleHex(pos));
				Assert.Null(BattleManager.GetBattleContainingHex(pos));
				Assert.Contains(b.Messages, m => m is BattleReportMessage);
				Assert.True(bi.BattleReport.DefenderStacks[0].Units[0].Losses > 0);
			}
			finally
			{
				AppController.Instance = previousApp;
				Object.DestroyImmediate(app);
				UnitStack.Stacks.Clear();
				Player.Players.Clear();
			}
		}
	}
}
