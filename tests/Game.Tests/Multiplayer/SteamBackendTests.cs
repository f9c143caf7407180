using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Irrelevant.Assets.Scripts.BackendService;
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
		public void AMessageHoldingATypeOutsideTheGamesIsRefused()
		{
			StartSteam();
			P2PManager.Init();
			GameLobby.LeaveLobby();
			UserID self = BackEndManager.GetLocalPlayerID();
			P2PManager.InitForGame(8, new List<UserID> { self });
			try
			{
				P2PManager.SendMessage(self, NetworkGameHelper.MsgType.Ping, new Version(1, 0));
				Assert.Throws<SerializationException>(() => Frame());
			}
			finally
			{
				P2PManager.ClearGame();
			}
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
