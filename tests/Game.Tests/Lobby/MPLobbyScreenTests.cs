using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Game.Tests.Editors;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Game.Tests.Lobby
{
	/// <summary>
	/// The multiplayer lobby as two players go through it: this test's scene is the host, and a second player is a
	/// host process (the game's state is one player's a process) signed in as another user; the Steam stand-in's
	/// shared folder, a fresh one each test, joins them.
	/// </summary>
	[Collection("Game world")]
	public class MPLobbyScreenTests
	{
		const string FrontEnd = "frontend; demofrontend off; hold Space; frames 5; release Space; frames 60";

		static string Label(string name)
		{
			return GameObject.Find(name).GetComponent<UILabel>().text;
		}

		/// <summary>A player on this machine: the host example in the folder, reading commands as they come.</summary>
		sealed class OtherPlayer : IDisposable
		{
			readonly Process process;
			readonly BlockingCollection<string> lines = new BlockingCollection<string>();

			public OtherPlayer(string folder)
			{
				string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
				ProcessStartInfo start = new ProcessStartInfo(dotnet, "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\"")
				{
					WorkingDirectory = folder,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					UseShellExecute = false
				};
				process = Process.Start(start);
				process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
				process.BeginOutputReadLine();
			}

			/// <summary>Runs the commands, then prints the screen and returns it.</summary>
			public string Do(string commands)
			{
				foreach (string command in (commands + "; print").Split(';'))
					process.StandardInput.WriteLine(command.Trim());
				string screen = "", line;
				while (lines.TryTake(out line, TimeSpan.FromSeconds(120)) && line != "--------------")
					screen += line + "\n";
				return screen;
			}

			public void Dispose()
			{
				process.StandardInput.WriteLine("quit");
				if (!process.WaitForExit(10000))
					process.Kill(true);
				process.Dispose();
			}
		}

		/// <summary>Runs the test in a fresh folder that holds the Steam stand-in's shared folder, then removes it.</summary>
		static void InSharedFolder(Action<string> test)
		{
			string folder = Path.Combine(Path.GetTempPath(), "MPLobbyTest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string shared = SteamAPI.SharedFolder;
			SteamAPI.SharedFolder = Path.Combine(folder, "Steam");
			try
			{
				test(folder);
			}
			finally
			{
				SteamAPI.SharedFolder = shared;
				Directory.Delete(folder, true);
			}
		}

		/// <summary>Multiplayer, Host, Custom Game, Play on the map screen (or <paramref name="toFactionScreen"/> there), then (after <paramref name="onFactionScreen"/>) Play on the faction screen.</summary>
		static void HostCustomGame(GameScene scene, Action onFactionScreen, Action toFactionScreen = null)
		{
			scene.Click("Image Button Muliplayer");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPGameList);
			scene.Click("Image Button Host");
			scene.Frames(90);
			scene.Click("Image Button3");
			scene.Frames(90);
			if (toFactionScreen == null)
				scene.Click("Image Button PlayGame");
			else
				toFactionScreen();
			scene.Frames(90);
			onFactionScreen();
			scene.Click("Image Button PlayGame");
			EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPLobbyScreen);
		}

		/// <summary>Hosts a custom game on the map that Load Map's row at the height <paramref name="rowY"/> gives (asked once the panel is open); Bob, with no map of his own, joins, and the host starts: returns Bob's screen once the turn has begun.</summary>
		static string HostOnALoadedMapAndPlayWithBob(GameScene scene, string folder, Func<float> rowY)
		{
			HostCustomGame(scene, () => { }, () =>
			{
				scene.Click("Image Button LoadMap");
				scene.Frames(30);
				EditorApp.ClickGUI(scene, 100, rowY());
			});
			using (OtherPlayer bob = new OtherPlayer(folder))
			{
				bob.Do("user Bob; " + FrontEnd + "; click Image Button Muliplayer; frames 60; click Image Button Refresh; frames 5; click Grid Games/Button Game; "
					+ "click Image Button Join; frames 60; click Image Button Faction; frames 60; click Image Button PlayGame; frames 60");
				scene.Frames(2);
				scene.Click("Image Button Start");
				return PlayUntilTheTurnBegins(scene, bob);
			}
		}

		/// <summary>The camera as the host prints it.</summary>
		static string Camera(string screen)
		{
			return screen.Split('\n').Single(line => line.StartsWith("camera at"));
		}

		/// <summary>Both run frames, a few at a time as each waits for the other's messages, till the turn has begun for both; returns Bob's screen.</summary>
		static string PlayUntilTheTurnBegins(GameScene scene, OtherPlayer bob)
		{
			string screen = "";
			for (int i = 0; i < 40 && (MPHUD.TurnTimeLeft == 0 || !screen.Contains("Label TurnNumber")); i++)
			{
				screen = bob.Do("frames 30");
				scene.Frames(30);
			}
			return bob.Do("frames 30");
		}

		[Fact]
		public void TwoPlayersMeetInTheLobbyAndBeginTheHostsGameOnceEachHasAFaction()
		{
			InSharedFolder(folder =>
			{
				using GameScene scene = GameScene.Start(frontEnd: true);
				HostCustomGame(scene, () => GameObject.Find("Drop Down Difficulty").GetComponent<UIPopupList>().value = "Hard");

				using (OtherPlayer bob = new OtherPlayer(folder))
				{
					string list = bob.Do("user Bob; " + FrontEnd + "; click Image Button Muliplayer; frames 60; click Image Button Refresh; frames 5");
					Assert.Contains("Label (Game): Custom (1/2)", list);
					bob.Do("click Grid Games/Button Game; click Image Button Join; frames 60; click Input Chat; type Hello; key Return");
					// Start does nothing while Bob has no faction
					scene.Frames(2);
					scene.Click("Image Button Start");
					Assert.Contains("Bob: no faction", bob.Do("frames 60"));
					Assert.Equal(UIManager.Screen.FE_MPLobbyScreen, UIManager.CurrentScreen);
					string factions = bob.Do("click Image Button Faction; frames 90");
					Assert.Contains("Drop Down Difficulty = Hard", factions);
					string lobby = bob.Do("click Image Button PlayGame; frames 90");
					Assert.Contains("Difficulty: Hard", lobby);
					scene.Frames(2);
					Assert.Contains("Bob: Zhao", Label("Label (Players)"));
					Assert.Contains("Bob: Hello", Label("Label (Players)"));

					scene.Click("Image Button Start");
					string game = bob.Do("frames 300");
					Assert.Contains("Label (Settlement Name): Town 2", game);
					// Bob's view starts on his town: picking it in the list moves the camera nowhere
					Assert.Equal(Camera(game), Camera(bob.Do("click Dummy_ListViewTemplateCities/ButtonBG; frames 60")));
					scene.Frames(60);
					Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
					Assert.Equal(DifficultyLevel.Hard, GameData.Current.DifficultyLevel);
					Assert.Equal("Bob", Assert.Single(NetworkGameHelper.RemotePlayers).ScreenName);
					Assert.Empty(Directory.GetFiles(Path.Combine(folder, "Steam", "lobbies"), "*.json"));
					// the turn begins with both games alike (no sync error); ten seconds of play take ten seconds off its time
					Assert.DoesNotContain("Network error", PlayUntilTheTurnBegins(scene, bob));
					float left = MPHUD.TurnTimeLeft;
					scene.Frames(600);
					Assert.Equal(left - 10, MPHUD.TurnTimeLeft, 1);
				}
			});
		}

		/// <summary>With the WeGame backend, chat rides on the sender's member data: his own line shows in his lobby too.</summary>
		[Fact]
		public void UnderWeGameTheSendersOwnChatLineShowsInTheLobby()
		{
			InSharedFolder(folder =>
			{
				using (OtherPlayer player = new OtherPlayer(folder))
				{
					string lobby = player.Do("wegame on; " + FrontEnd + "; click Image Button Muliplayer; frames 60; click Image Button Host; frames 90; click Image Button3; frames 90; "
						+ "click Image Button PlayGame; frames 90; click Image Button PlayGame; frames 90; click Input Chat; type Hello; key Return; frames 10");
					Assert.Contains(": Hello", lobby);
				}
			});
		}

		[Fact]
		public void AJoinerPlaysAtTheHostsResearchRateAndCulturalVictorySetting()
		{
			InSharedFolder(folder =>
			{
				using GameScene scene = GameScene.Start(frontEnd: true);
				using (OtherPlayer bob = new OtherPlayer(folder))
				{
					// Bob hosts at 200% research with cultural victory off; this player keeps the defaults (100%, on)
					string faster = string.Concat(Enumerable.Repeat("click Spinner Research/Sprite (Increase); frames 2; ", 10));
					bob.Do("user Bob; " + FrontEnd + "; click Image Button Options; frames 60; click Image Button1; frames 60; click Tab Game; frames 10; " + faster
						+ "click Toggle Cultural Victory; click Image Button Back; frames 60; click Image Button Muliplayer; frames 60; click Image Button Host; frames 90; "
						+ "click Image Button3; frames 90; click Image Button PlayGame; frames 90; click Image Button PlayGame; frames 90");
					scene.Click("Image Button Muliplayer");
					EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPGameList);
					scene.Click("Button Game");
					scene.Click("Image Button Join");
					scene.Frames(60);
					scene.Click("Image Button Faction");
					scene.Frames(90);
					scene.Click("Image Button PlayGame");
					EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPLobbyScreen);
					bob.Do("frames 30; click Image Button Start");
					for (int i = 0; i < 40 && UIManager.CurrentScreen != UIManager.Screen.Game; i++)
					{
						bob.Do("frames 30");
						scene.Frames(30);
					}
					Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
					Assert.Equal(2f, GameData.Current.ResearchRate);
					Assert.False(GameData.Current.CanWinByCulturalVictory);
				}
			});
		}

		[Fact]
		public void AJoinerWithNoMapLoadedPlaysTheMapTheHostLoaded()
		{
			InSharedFolder(folder =>
			{
				using GameScene scene = GameScene.Start(frontEnd: true);
				string game = HostOnALoadedMapAndPlayWithBob(scene, folder, () => 62 + 22 * FileSelectionPanel.Sections[0].FileNames.IndexOf("@Maps/Warring States") + 10);
				Assert.Contains("Label TurnNumber: 1", game);
				Assert.DoesNotContain("Network error", game);
			});
		}

		[Fact]
		public void AJoinerWithoutTheMapFileTheHostSavedPlaysThatMap()
		{
			string path = Path.Combine(PathConfigManager.DefaultMapFolder, "hostsown.bytes");
			InSharedFolder(folder =>
			{
				try
				{
					using GameScene scene = GameScene.Start(frontEnd: true);
					MapGenerator.GenerateMap(32, 24, MapGenerationData.ClimateSets[0], MapGenerationData.MapTypes[0], 7, false).Map.SaveMap(path);
					string game = HostOnALoadedMapAndPlayWithBob(scene, folder,
						() => 40 + 22 * (FileSelectionPanel.Sections[0].FileNames.Count + FileSelectionPanel.Sections[1].FileNames.IndexOf("hostsown.bytes") + 2) + 10);
					Assert.Contains("Label (Settlement Name): Town", game);
					Assert.DoesNotContain("Network error", game);
				}
				finally
				{
					File.Delete(path);
				}
			});
		}

		[Fact]
		public void PicksThatCrossOnOneFactionLeaveStartWaitingAndAFactionAnotherHoldsIsRefused()
		{
			InSharedFolder(folder =>
			{
				using GameScene scene = GameScene.Start(frontEnd: true);
				HostCustomGame(scene, () => { });
				using (OtherPlayer bob = new OtherPlayer(folder))
				{
					bob.Do("user Bob; " + FrontEnd + "; click Image Button Muliplayer; frames 60; click Image Button Refresh; frames 5; click Grid Games/Button Game; click Image Button Join; frames 60");
					// the host selects Zhao; Bob takes it before the host hears of it, so the two picks cross
					scene.Frames(2);
					scene.Click("Image Button Faction");
					scene.Frames(90);
					scene.Click("Sprite_TemplateBG", 3);
					Assert.Equal("Kingdom of Zhao", Label("Label (SelectedFactionName)"));
					bob.Do("click Image Button Faction; frames 90; click Image Button PlayGame; frames 30");
					scene.Click("Image Button PlayGame");
					EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPLobbyScreen);
					Assert.Contains(SteamAPI.UserName + ": Zhao", Label("Label (Players)"));
					Assert.Contains("Bob: Zhao", Label("Label (Players)"));
					// Start does nothing while both hold Zhao: the host stays in the lobby
					scene.Click("Image Button Start");
					Assert.Contains(SteamAPI.UserName + ": Zhao", bob.Do("frames 60"));
					// Bob's screen offers Qin; the host takes it first, and Bob's pick of it is refused
					bob.Do("click Image Button Faction; frames 90");
					scene.Click("Image Button Faction");
					scene.Frames(90);
					scene.Click("Image Button PlayGame");
					EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPLobbyScreen);
					string lobby = bob.Do("frames 30; click Image Button PlayGame; frames 30");
					Assert.Contains(SteamAPI.UserName + ": Qin", lobby);
					Assert.Contains("Bob: Zhao", lobby);
				}
			});
		}

		[Fact]
		public void AfterBothRestartBobPicksHisSavedFactionAndBothResumeTheSavedGame()
		{
			InSharedFolder(folder =>
			{
				const string Join = "click Image Button Muliplayer; frames 60; click Image Button Refresh; frames 5; click Grid Games/Button Game; click Image Button Join; frames 60; "
					+ "click Image Button Faction; frames 60";
				using GameScene scene = GameScene.Start(frontEnd: true);
				HostCustomGame(scene, () => { });
				string money;
				using (OtherPlayer bob = new OtherPlayer(folder))
				{
					bob.Do("user Bob; " + FrontEnd + "; " + Join + "; click Image Button PlayGame; frames 60");
					scene.Frames(2);
					scene.Click("Image Button Start");
					money = PlayUntilTheTurnBegins(scene, bob).Split('\n').Single(line => line.StartsWith("Label Money"));
					// Bob leaves the game (Escape, Quit, yes): Alice's HUD no longer lists him
					bob.Do("key Escape; frames 2; click Image Button Quit; frames 5; click Panel_ConfirmationOption/Image Button PaperTick; frames 30");
					scene.Frames(30);
					Assert.DoesNotContain("Bob", Label("Label (MP Players)"));
					Assert.Equal(new[] { "All players" }, GameObject.Find("Drop Down MP Chat To").GetComponent<UIPopupList>().items);
				}
				// Alice, told that Bob has left, saves and quits to the main menu, then hosts the save
				scene.Click("Image Button PaperTick");
				scene.Frames(20); // the message's dimmer fades out
				scene.Click("Image Button Pause");
				scene.Click("Image Button Save");
				string file = FileSelectionPanel.DefaultName + ".oesave";
				EditorApp.ClickGUI(scene, 365, 410);
				scene.Frames(20); // the pause menu's dimmer fades out
				scene.Click("Image Button Pause");
				scene.Click("Image Button Quit");
				scene.Click("Image Button PaperTick");
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MainMenu);
				scene.Click("Image Button Muliplayer");
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPGameList);
				scene.Click("Image Button Host");
				scene.Frames(90);
				scene.Click("Image Button4");
				scene.Frames(30);
				EditorApp.ClickGUI(scene, 100, 62 + 22 * FileSelectionPanel.Sections[0].FileNames.IndexOf(file) + 10);
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPLobbyScreen);
				File.Delete(Path.Combine(PathConfigManager.LANSaveGameFolder, file));

				using (OtherPlayer bob = new OtherPlayer(folder))
				{
					Assert.Contains("Label (Faction Name): Kingdom of Zhao", bob.Do("user Bob; " + FrontEnd + "; " + Join));
					bob.Do("click Image Button PlayGame; frames 60");
					scene.Frames(2);
					scene.Click("Image Button Start");
					// play waits until Bob has the game too
					Assert.Equal("Waiting for the other players", Label("Label ConfirmationHeader"));
					string game = PlayUntilTheTurnBegins(scene, bob);
					Assert.DoesNotContain("Waiting for the other players", game);
					Assert.Contains(money, game);
					Assert.Contains("Label (Settlement Name): Town 2", game);
					Assert.Equal("Bob", Assert.Single(NetworkGameHelper.RemotePlayers).ScreenName);
				}
			});
		}

		[Fact]
		public void BobWhoBeginsTheNextTurnFirstIsCheckedAgainstTheHostsNextTurn()
		{
			InSharedFolder(folder =>
			{
				using GameScene scene = GameScene.Start(frontEnd: true);
				HostCustomGame(scene, () => { });
				using (OtherPlayer bob = new OtherPlayer(folder))
				{
					bob.Do("user Bob; " + FrontEnd + "; click Image Button Muliplayer; frames 60; click Image Button Refresh; frames 5; click Grid Games/Button Game; "
						+ "click Image Button Join; frames 60; click Image Button Faction; frames 60; click Image Button PlayGame; frames 60");
					scene.Frames(2);
					scene.Click("Image Button Start");
					PlayUntilTheTurnBegins(scene, bob);
					// Bob chooses Bronze Working and ends his turn; the host ends its turn last and pauses (P) at once
					bob.Do("click Image Button Tech; frames 90; click Tab Power; frames 10; click Tech Card/Sprite (Background)#1; frames 10; "
						+ "click Image Button Select tech; frames 10; click Image Button Tick; frames 60; click Image Button EndTurn; frames 6; click Image Button PaperTick; frames 60");
					UICamera.Click(GameObject.Find("Image Button EndTurn"));
					scene.Frames(6);
					scene.Click("Image Button PaperTick");
					for (int i = 0; i < 120 && GameController.CurrentPhase != GameController.GamePhase.WaitForOtherPlayers; i++)
						scene.Frames(1);
					scene.Key(KeyCode.P);
					// Bob runs his turn and begins the next while the host has not run it yet
					bob.Do("frames 300");
					scene.Frames(30);
					scene.Key(KeyCode.P);
					string screen = "";
					for (int i = 0; i < 80 && !(GameController.CurrentTurn == 2 && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && screen.Contains("Label TurnNumber: 2")); i++)
					{
						screen = bob.Do("frames 30");
						scene.Frames(30);
					}
					Assert.Contains("Label TurnNumber: 2", screen);
					Assert.DoesNotContain("differed", screen);
					Assert.False(NetworkGameHelper.DesyncDetected);
				}
			});
		}

		[Fact]
		public void AGameGoneBeforeTheJoinIsToldAndTheListStays()
		{
			InSharedFolder(folder =>
			{
				using GameScene scene = GameScene.Start(frontEnd: true);
				using OtherPlayer bob = new OtherPlayer(folder);
				bob.Do("user Bob; " + FrontEnd + "; click Image Button Muliplayer; frames 60; click Image Button Host; frames 90; click Image Button3; frames 90; "
					+ "click Image Button PlayGame; frames 90; click Image Button PlayGame; frames 90");
				scene.Click("Image Button Muliplayer");
				EditorApp.FrameUntil(scene, UIManager.Screen.FE_MPGameList);
				Assert.Equal("Custom (1/2)", Label("Label (Game)"));

				bob.Do("click Image Button Back; frames 30");
				scene.Click("Button Game");
				scene.Click("Image Button Join");
				scene.Frames(30);
				Assert.Equal("The game could not be joined.", Label("Label ConfirmationHeader"));
				Assert.Equal(UIManager.Screen.FE_MPGameList, UIManager.CurrentScreen);
			});
		}
	}
}
