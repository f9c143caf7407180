using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Steamworks;
using Xunit;

namespace Game.Tests.Multiplayer
{
	/// <summary>
	/// The game a joiner builds from the setup the host sent (StartGame) is the host's game: the same
	/// random draws, so the host's sync check passes, with the joiner's own faction its local player.
	/// </summary>
	[Collection("Game world")]
	public class MPGameStartTests
	{
		[Fact]
		public void TheGameBuiltFromTheHostsSetupPassesTheHostsSyncCheck()
		{
			using GameScene scene = GameScene.Start();
			UserID host = new UserID(new CSteamID(76561197960265730ul));
			GameLobby.LobbyHostID = host;
			GameSetupData gsd = GameSetupData.CreateForCustomGame(DifficultyLevel.Normal, 0);
			gsd.SetMapConstructionData(MapGenerationData.StandardMapSizes[0].ID, MapGenerationData.ClimateSets[0].ID, MapGenerationData.MapTypes[0].ID, 7);
			gsd.IncludedFactionIDs.AddRange(new[] { "Qin", "Zhao" });
			gsd.PlayerFactionID = "Qin";
			gsd.ContactDetails.Add(new PlayerContactInfo("Host", host));
			gsd.ContactFactionIDs.Add("Qin");
			gsd.ContactDetails.Add(new PlayerContactInfo(BackEndManager.GetPersonalName(), BackEndManager.GetLocalPlayerID()));
			gsd.ContactFactionIDs.Add("Zhao");
			NetworkGameHelper.HostSendStartGame(gsd);
			MemoryStream sent = new MemoryStream();
			new BinaryFormatter().Serialize(sent, gsd);

			MPLobbyScreen.JoinerCloseAndBegin(gsd);
			SyncCheck hostCheck = new SyncCheck();
			hostCheck.InitFromGame();
			GameController.GameRandom = new Cydato.FastRandom(12345); // another machine, another clock
			sent.Position = 0;
			GameLobby.LobbyHostID = host; // the lobby, left as the first game began, as the joiner had it
			MPLobbyScreen.JoinerCloseAndBegin((GameSetupData)new BinaryFormatter().Deserialize(sent));

			Assert.True(hostCheck.CheckWithGame());
			Player zhao = Player.Players.Find(x => x.Faction.ID == "Zhao");
			Assert.Same(zhao, GameController.CurrentPlayer);
			Assert.Equal(zhao.Index, NetworkGameHelper.LocalPlayerIndex);
			Assert.Equal(host, Assert.Single(NetworkGameHelper.RemotePlayers).ServiceID);
		}
	}
}
