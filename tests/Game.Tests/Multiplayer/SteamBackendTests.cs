using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Game.Tests.Multiplayer
{
	/// <summary>
	/// The store backend as the game runs it with Steam chosen: each frame the engine runs the SDK's
	/// callbacks (SteamManager) and AppController calls BackEndManager.Update. The Steam stand-in keeps
	/// lobbies, packets, stats and workshop items in this process for the one signed-in local user.
	/// </summary>
	public class SteamBackendTests
	{
		static void Frame()
		{
			EngineLoop.RunFrame(0.02f);
			BackEndManager.Update();
		}

		/// <summary>Starts the service and runs frames until its stats have arrived.</summary>
		static void StartSteam()
		{
			BackEndManager.Init(BackEndManager.Service.Steam);
			Frame();
			Frame();
			Assert.Equal(BackEndManager.Service.Steam, BackEndManager.CurrentService);
		}

		[Fact]
		public void AHostedLobbyIsListedJoinedAndCarriesChat()
		{
			StartSteam();
			bool? created = null;
			GameLobby.AttemptToCreateLobby(4, "Lobby Test", ok => created = ok);
			// Set before the lobby exists, as the faction screen does: it reaches the lobby once created.
			GameLobby.SetCommonGameParameters(DifficultyLevel.Hard, 120, true, 1.5f);
			Frame();
			Assert.True(created);
			Assert.True(GameLobby.InLobby && GameLobby.IsHost);

			ILobbyInterface lobbies = BackEndManager.GetLobbyInterface();
			LobbyID hosted = GameLobby.CurrentLobbyID;
			Assert.Equal("120", lobbies.GetLobbyData(hosted, "Turns"));
			lobbies.AddEqualStringFiliter("Name", "Lobby Test");
			lobbies.RequestLobbyList();
			Frame();
			Assert.Equal(new List<LobbyID> { hosted }, GameLobby.FoundLobbies);

			lobbies.JoinLobby(GameLobby.FoundLobbies[0]);
			Frame();
			Frame();
			GameLobby.LobbyPlayer member = Assert.Single(GameLobby.JoinedPlayers);
			Assert.True(BackEndManager.IsLocalPlayer(member.ID));
			Assert.Equal(BackEndManager.GetPersonalName(), member.Name);
			Assert.Equal(member.ID, GameLobby.LobbyHostID);

			lobbies.SendLobbyChatMsg(hosted, "hello");
			Frame();
			Assert.Equal(member.Name + ": hello", GameLobby.ChatLog[GameLobby.ChatLog.Count - 1]);
			GameLobby.LeaveLobby();
		}

		[Fact]
		public void ALobbyWhoseGameHasStartedCannotBeEntered()
		{
			StartSteam();
			GameLobby.AttemptToCreateLobby(2, "Started", ok => { });
			Frame();
			LobbyID lobby = GameLobby.CurrentLobbyID;
			BackEndManager.GetLobbyInterface().SetLobbyData(lobby, "GameStarted", "true");

			BackEndManager.GetLobbyInterface().JoinLobby(lobby);
			Frame();
			Assert.False(GameLobby.InLobby);
			BackEndManager.GetLobbyInterface().LeaveLobby(lobby);
		}

		[Fact]
		public void ALargeMessageMakesTheP2PRoundTripInParts()
		{
			StartSteam();
			P2PManager.Init();
			UserID self = BackEndManager.GetLocalPlayerID();
			P2PManager.InitForGame(7, new List<UserID> { self });
			byte[] game = new byte[1000];
			for (int i = 0; i < game.Length; i++)
			{
				game[i] = (byte)i;
			}

			bool sent = false;
			P2PManager.BeginSendingLargeMessage(self, game, () => sent = true);
			Frame();
			Assert.True(sent);
			Assert.Equal(game, P2PManager.GetLargeMessageBuffer());
			P2PManager.ClearGame();
		}

		[Fact]
		public void APacketFromAPlayerWhoIsNeitherExpectedNorInTheLobbyIsDropped()
		{
			StartSteam();
			P2PManager.Init();
			GameLobby.LeaveLobby();
			P2PManager.InitForGame(8, new List<UserID>());

			bool sent = false;
			P2PManager.BeginSendingLargeMessage(BackEndManager.GetLocalPlayerID(), new byte[] { 9, 9, 9 }, () => sent = true);
			Frame();
			Frame();
			Assert.False(sent);
			P2PManager.ClearGame();
		}

		[Fact]
		public void AnUnlockedAchievementAndASetStatAreReadBackAfterARestart()
		{
			StartSteam();
			Assert.True(CommandManager.ProcessCommand("UnlockAchievement ACH_Settler"));
			Assert.True(CommandManager.ProcessCommand("SetStat BattlesWon 25"));
			Frame();

			Achievement settler = Achievement.GetFromID("ACH_Settler");
			Achievement general = Achievement.GetFromID("ACH_GreatGeneral");
			settler.Achieved = false;
			general.Progress = 0;
			StartSteam();
			Assert.True(settler.Achieved);
			Assert.Equal(25, general.Progress);

			Assert.True(CommandManager.ProcessCommand("ResetStatsAndAchievements"));
			Frame();
			StartSteam();
			Assert.False(settler.Achieved);
			Assert.Equal(0, general.Progress);
		}

		[Fact]
		public void DLCIsOwnedOnlyWhenTheStoreSaysSo()
		{
			StartSteam();
			Assert.False(BackEndManager.HasDLC("Genghis"));
			Assert.False(BackEndManager.HasDLC("Three Kingdoms"));

			SteamApps.SetDlcInstalledForTest(new AppId_t(919720), true);
			try
			{
				Assert.True(BackEndManager.HasDLC("Genghis"));
				Assert.False(BackEndManager.HasDLC("Three Kingdoms"));
			}
			finally
			{
				SteamApps.SetDlcInstalledForTest(new AppId_t(919720), false);
			}
		}
	}
}
