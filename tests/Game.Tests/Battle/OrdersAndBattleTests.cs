using System;
using System.Linq;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// A custom game played with the mouse: a click on the town's banner selects its garrison, the
	/// stack buttons' battle plans give it Charge, the console's CreateBandits puts bandits near, a
	/// right click on them orders the attack (after the declaration of war), and the end of the turn
	/// moves the army out of town into a battle that is fought to a result, reported to the player
	/// in the next turn.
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

		[Fact]
		public void AChargeOrderedByClicksIsFoughtToAWinnerWithLossesOnBothSides()
		{
			GameController.GameRandom = new FastRandom(1); // the starts, the bandits and the fight come out the same each run
			scene = GameScene.BeginCustomGame();

			UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			ClickAt(garrison.Avatar.GetBannerWorldPos(), 0);
			Assert.Same(garrison, StackUIManager.SelectedStack);
			scene.Click("Image Button Battle Plan");
			scene.Frames(20);
			scene.Click("Charge Button");
			Assert.Equal(UnitBattlePlan.Charge, garrison.Units[0].BattlePlan);

			Assert.True(CommandManager.ProcessCommand("CreateBandits"));
			UnitStack bandits = UnitStack.Stacks.Single(x => x.Player.Faction.IsBandit);
			ClickAt(bandits.WorldPos, 1);
			scene.Click("Image Button PaperTick"); // war on the bandits
			Assert.Equal(UnitStack.StackOrder.Attack, garrison.Order);

			scene.Click("Image Button EndTurn");
			scene.Frames(5);
			scene.Click("Image Button PaperTick"); // no research set
			for (int i = 0; i < 12000 && GameController.CurrentTurn == 1; i++)
				scene.Frames(1);

			BattleInstance battle = BattleManager.CurrentBattles.Single();
			Assert.True(battle.Over);
			Assert.True(battle.AttackerWon || battle.DefenderWon);
			Assert.Equal(Settlement.Map.Get(garrison.LastMapPos).Name, battle.Name); // named after the town
			Assert.DoesNotContain(battle.Stacks, x => x.InGarrison); // the army left the town to fight
			Assert.True(battle.BattleReport.AttackerStacks.Sum(s => s.Units.Sum(u => u.Losses)) > 0);
			Assert.True(battle.BattleReport.DefenderStacks.Sum(s => s.Units.Sum(u => u.Losses)) > 0);
			Assert.Contains(GameController.CurrentPlayer.Messages, m => m is BattleReportMessage);
		}
	}
}
