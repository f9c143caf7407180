/*
 * Plays a game with simulated keys and mouse: the debug console, camera pan and zoom, the save
 * shortcut, a town row's click and the pause key. ClickAt turns a top-left GUI point into the
 * engine's bottom-left mouse position and presses the left button. Type presses each character's
 * key with Shift as EngineLoop.KeyFor reports it. Drawn searches the controls the GUI recorded.
 * Each test calls CloseMessages first so that opening messages do not take the keys.
 */
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// The debug console (backquote), the camera keys, a town row's view and the pause key in a game, played with the
	/// keys and the mouse as the host plays them.
	/// </summary>
	[Collection("Game world")]
	public class ConsoleAndCameraTests
	{
		/// <summary>Clicks at a screen point (origin top left, as the GUI's) over no UI-kit object.</summary>
		static void ClickAt(GameScene scene, float x, float y)
		{
			// Screen y runs up from the bottom, so a point 250 from the top is sent as
			// Screen.height - 250.
			EngineLoop.SetMousePosition(new Vector3(x, Screen.height - y, 0f));
			scene.Key(KeyCode.Mouse0);
		}

		static void Type(GameScene scene, string text)
		{
			foreach (char c in text)
			{
				KeyCode key = EngineLoop.KeyFor(c, out bool shift);
				// Shift is set for each character and released after its key, so an upper-case
				// character never leaves it held for the next one.
				EngineLoop.SetKey(KeyCode.LeftShift, shift);
				scene.Key(key);
				EngineLoop.SetKey(KeyCode.LeftShift, false);
			}
		}

		static bool Drawn(string kind, string text)
		{
			return GUI.drawn.Any(c => c.kind == kind && c.text == text);
		}

		/// <summary>Closes the messages the turn may open with: they take the keys.</summary>
		static void CloseMessages(GameScene scene)
		{
			// At most five messages are ticked away, stopping as soon as no tick button is found;
			// the frames afterwards let the closing finish.
			for (int i = 0; i < 5 && GameObject.Find("Image Button PaperTick") != null; i++)
				scene.Click("Image Button PaperTick");
			scene.Frames(60);
		}

		[Fact]
		public void TheConsoleRunsACommandWithReturnWithoutEndingTheTurnAnswersAnUnknownOneAndShowsItsLog()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				CloseMessages(scene);
				MyDebug.Error("Console test", "a line of the log");
				Player player = GameController.CurrentPlayer;
				int money = player.Money;

				scene.Key(KeyCode.BackQuote);
				ClickAt(scene, 300, 250);
				Type(scene, "AddMoney 1000");
				scene.Key(KeyCode.Return);

				// Return runs the command at once. Money rises by exactly 1000, the console
				// reports it, no message box opens, and the phase stays the player's turn.
				Assert.Equal(money + 1000, player.Money);
				Assert.True(Drawn("Label", "1000 added for " + player.Faction.FullName));
				scene.Frames(60);
				Assert.Null(GameObject.Find("Image Button PaperTick"));
				Assert.Equal(GameController.GamePhase.PlayerTurn, GameController.CurrentPhase);

				Type(scene, "NoSuchCommand");
				scene.Key(KeyCode.Return);
				Assert.True(Drawn("Label", "Failed: Unknown Command"));

				// The command page's DebugMode button shows the log; a click on its first row shows that entry below.
				ClickAt(scene, 290, 220);
				Assert.True(Drawn("Button", "CmdMode"));
				ClickAt(scene, 200, 310);
				// Only one label is drawn at y 475, and its text begins with the message of the
				// first entry in the global debug list.
				DrawnControl detail = GUI.drawn.Single(c => c.kind == "Label" && c.position.y == 475);
				Assert.StartsWith(MyDebug.m_globalDebugList[0].m_msg, detail.text);
			}
		}

		[Fact]
		public void HeldCameraKeysMoveTheViewOverTheGroundAndZoomIt()
		{
			using (GameScene scene = GameScene.Start())
			{
				CloseMessages(scene);
				Transform camera = Camera.main.transform;
				Vector3 start = camera.position;
				// One repeat moves the camera by 0.05 times the key scroll rate times its height.
				// At height 20 and rate 1 a step is 1, so 15 repeats move it 15 to the left.
				float step = 0.05f * PlayerSettings.Instance.KeyScrollRate * start.y;

				// Held for half a second, a key repeats 15 times (30 a second).
				EngineLoop.SetKey(KeyCode.LeftArrow, true);
				scene.Frames(30);
				EngineLoop.SetKey(KeyCode.LeftArrow, false);
				scene.Frames(1);
				// The last argument gives the decimal places compared: x to one place, height to
				// three, since arrows pan without zooming.
				Assert.Equal(start.x - 15 * step, camera.position.x, 1);
				Assert.Equal(start.y, camera.position.y, 3);

				Vector3 before = camera.position;
				scene.Key(KeyCode.W);
				// W moves the camera one step forward along z, with x unchanged.
				Assert.Equal(before.z + step, camera.position.z, 1);
				Assert.Equal(before.x, camera.position.x, 3);

				before = camera.position;
				scene.Key(KeyCode.PageUp);
				Assert.True(camera.position.y < before.y);
				// PageUp lowers the camera by a distance of one step, and X raises it again.
				Assert.Equal(step, (camera.position - before).magnitude, 1);
				before = camera.position;
				scene.Key(KeyCode.X);
				Assert.True(camera.position.y > before.y);
			}
		}

		[Fact]
		public void CtrlSOpensTheSaveDialogAndLeavesTheCamera()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				CloseMessages(scene);
				Vector3 start = Camera.main.transform.position;

				EngineLoop.SetKey(KeyCode.LeftControl, true);
				scene.Key(KeyCode.S);
				EngineLoop.SetKey(KeyCode.LeftControl, false);

				// The save dialog is recognised by a text field among the drawn GUI controls, and
				// the camera must not have moved.
				Assert.Contains(GUI.drawn, c => c.kind == "TextField");
				Assert.Equal(start, Camera.main.transform.position);
			}
		}

		[Fact]
		public void AClickOnATownsRowWithKeepHeightOffKeepsTheCamerasFacing()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				CloseMessages(scene);
				// With KeepHeightOnZoon off, the camera is panned one step left and the town row
				// is clicked. After 60 frames it must face the same way and be within 0.1 of its
				// start.
				PlayerSettings.Instance.KeepHeightOnZoon = false;
				Transform camera = Camera.main.transform;
				Quaternion facing = camera.rotation;
				Vector3 start = camera.position;
				scene.Key(KeyCode.LeftArrow);

				UICamera.Click(GameObject.Find("Dummy_ListViewTemplateCities").transform.Find("ButtonBG").gameObject);
				scene.Frames(60);
				Assert.True(Quaternion.Angle(facing, camera.rotation) < 0.1f);
				Assert.True((camera.position - start).magnitude < 0.1f);
			}
		}

		[Fact]
		public void PPausesAndResumesTheGame()
		{
			using (GameScene scene = GameScene.Start())
			{
				CloseMessages(scene);

				// Each P press toggles the pause.
				scene.Key(KeyCode.P);
				Assert.True(GameController.IsPaused);
				scene.Key(KeyCode.P);
				Assert.False(GameController.IsPaused);
			}
		}
	}
}
