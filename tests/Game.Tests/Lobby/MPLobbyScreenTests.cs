using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Game.Tests.Editors;
using UnityEngine;
using Xunit;

namespace Game.Tests.Lobby
{
	/// <summary>
	/// The multiplayer lobby as the player goes through it with the Steam stand-in: a game hosted
	/// through the screens opens the lobby screen, is listed on the game list and is joined from it; the lobby screen
	/// follows its members and chat as the backend reports them.
	/// </summary>
	[Collection("Game world")]
	public class MPLobbyScreenTests
	{
		static string Label(string name)
		{
			return GameObject.Find(name).GetComponent<UILabel>().text;
		}

		[Fact]
		public void AHostedGameIsListedAndJoinedThroughTheScreens()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			// Multiplayer, Host, Custom Game, Play on the map screen, Play on the faction screen
			scene.Click("Image Button Muliplayer");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPGameList);
			scene.Click("Image Button Host");
			scene.Frames(90);
			scene.Click("Image Button3");
			scene.Frames(90);
			scene.Click("Image Button PlayGame");
			scene.Frames(90);
			scene.Click("Image Button PlayGame");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPLobbyScreen);
			try
			{
				Assert.True(GameLobby.IsHost);
				Assert.Contains(BackEndManager.GetPersonalName(), Label("Label (Players)"));

				UICamera.Click(GameObject.Find("Image Button Back"));
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPGameList);
				Assert.False(GameLobby.InLobby);
				GameLobby.AttemptToCreateLobby(2, "Screens Test", ok => { });
				scene.Frames(1);
				LobbyID hosted = GameLobby.CurrentLobbyID;

				UICamera.Click(GameObject.Find("Image Button Refresh"));
				scene.Frames(1);
				Assert.Contains(hosted.ToString(), Label("Label (Games)"));

				MPGameListScreen.SelectedIndex = GameLobby.FoundLobbies.IndexOf(hosted);
				UICamera.Click(GameObject.Find("Image Button Join"));
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPLobbyScreen);
				Assert.Equal(hosted, GameLobby.CurrentLobbyID);
				Assert.Contains(BackEndManager.GetPersonalName(), Label("Label (Players)"));

				BackEndManager.GetLobbyInterface().SendLobbyChatMsg(hosted, "hello");
				scene.Frames(1);
				Assert.Contains(BackEndManager.GetPersonalName() + ": hello", Label("Label (Players)"));
			}
			finally
			{
				GameLobby.LeaveLobby();
			}
		}
	}
}
