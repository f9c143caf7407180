using System;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests.Turns
{
	/// <summary>
	/// A custom game begun through the screens, saved to a file by the game's own save code and read back.
	/// </summary>
	[Collection("Game world")]
	public class SaveLoadTests : IDisposable
	{
		GameScene scene;
		readonly string folder = Path.Combine(Path.GetTempPath(), "saveload-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			scene?.Dispose();
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void ASavedGameLoadsBackToTheSameTurnAndPlayers()
		{
			scene = GameScene.BeginCustomGame();

			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, "test.oesave");
			string[] factions = Player.Players.Select(p => p.Faction.ID).ToArray();
			Assert.True(SaveHelper.SaveGame(file));
			SavedGame loaded = SaveHelper.LoadGame(file);

			Assert.NotNull(loaded);
			Assert.Equal(GameController.CurrentTurn, loaded.CurrentTurn);
			Assert.True(loaded.LoadGameState());
			Assert.Equal(factions, Player.Players.Select(p => p.Faction.ID));
		}
	}
}
