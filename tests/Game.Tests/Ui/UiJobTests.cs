/*
 * Drives the game's screens end to end: keys, clicks and hovers go through the UI kit and the
 * scene's frames. Assertions read the screen UIManager reports, named game objects and label
 * texts. Several tests close a message box or screen and then press F6, so that the tech screen
 * opening shows the keys came back to the game. ListAndAdviceTests sits outside the Game world
 * collection and checks InputManager's routing order and the ListDisplay message stepping, using
 * small test consumers and messages.
 */
using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using UnityEngine;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// The screens as the game joins them: the HUD built by CreateHUD from the views, a screen
	/// opened through UIManager, its buttons clicked through the UI kit.
	/// </summary>
	[Collection("Game world")]
	public class UiJobTests
	{
		static void RunUntil(GameScene scene, Func<bool> done)
		{
			// The condition is checked before each frame, so one that is already true runs no
			// frames. After 300 frames the loop stops without failing and leaves that to the
			// assertion that follows.
			for (int i = 0; i < 300 && !done(); ++i)
				scene.Frames(1);
		}

		[Fact]
		public void TheHelpKeyOpensTheHelpAndEscapeClosesIt()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);

			scene.Key(KeyCode.F1);
			Assert.True(HelpScreen.IsOpen);
			// the first of the pages read from the game data
			Assert.Equal(TextManager.Translate(HelpPage.Pages[0].Title), GameObject.Find("Label Title").GetComponent<UILabel>().text);

			scene.Key(KeyCode.Escape);
			Assert.False(HelpScreen.IsOpen);
			// Both the instantiated clone and a panel of the plain name must be gone.
			Assert.Null(GameObject.Find("Panel_CenterHelp(Clone)") ?? GameObject.Find("Panel_CenterHelp"));
		}

		[Fact]
		public void ThePauseButtonClosesTheHelpAndEscapeThenClosesThePauseMenu()
		{
			using GameScene scene = GameScene.Start(testFactions: new[] { "Qin", "Zhao" });
			// 200 frames let the two-faction game start. Pause is clicked after Info, and the help
			// must be closed afterwards.
			scene.Frames(200);
			scene.Click("Image Button Info");
			scene.Click("Image Button Pause");
			Assert.False(HelpScreen.IsOpen);

			// Escape then closes the pause menu.
			scene.Key(KeyCode.Escape);
			Assert.False(Irrelevant.Assets.Scripts.UI.Panels.PauseMenu.IsOpen);
		}

		[Fact]
		public void AnEliminatedPlayerGetsTheDefeatScreenWithoutTheWayToPlayOn()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			// The defeat screen opens over later frames, hence the wait until UIManager reports
			// VictoryDefeat.
			VictoryDefeatScreen.PlayerEliminated();
			RunUntil(scene, () => UIManager.CurrentScreen == UIManager.Screen.VictoryDefeat);

			Assert.True(VictoryDefeatScreen.Active);
			// the HUD's screen buttons open nothing over it
			Assert.False(CreateHUD.ScreenButtonsActive());
			Assert.False(VictoryDefeatScreen.PlayerWon);
			// Only Main Menu is offered; Continue is absent.
			Assert.NotNull(GameObject.Find("Image Button MainMenu"));
			Assert.Null(GameObject.Find("Image Button Continue"));

			// the lost game is not autosaved: Continue offers what was there before
			string autosave = Irrelevant.Assets.Scripts.Data_Management.PathConfigManager.AutosaveFilePath;
			// The autosave's bytes, or null when it does not exist, are compared before and after
			// returning to the main menu, so both writing and deleting it would fail the check.
			byte[] before = System.IO.File.Exists(autosave) ? System.IO.File.ReadAllBytes(autosave) : null;
			scene.Click("Image Button MainMenu");
			RunUntil(scene, () => UIManager.CurrentScreen == UIManager.Screen.FE_MainMenu);
			Assert.Equal(before, System.IO.File.Exists(autosave) ? System.IO.File.ReadAllBytes(autosave) : null);
		}

		[Fact]
		public void AnOkBoxClosedWithEscapeOrItsTickGivesTheKeysBack()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			// F7 opens the edicts screen, and Festival is picked by its label in the available
			// list and then issued.
			scene.Key(KeyCode.F7);
			scene.Frames(90);
			UICamera.Click(Array.Find(GameObject.Find("Available Scroll Panel").GetComponentsInChildren<UILabel>(), l => l.text == "Festival").gameObject);
			scene.Click("Image Button IssueEdict");
			scene.Frames(30);
			// "Edict Issued" closed with Escape: the next Escape closes the Edicts screen, F6 opens Technology
			scene.Key(KeyCode.Escape);
			scene.Key(KeyCode.Escape);
			scene.Frames(90);
			// Two Escapes must end on the game screen: the first closes the message box, the
			// second the edicts screen.
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			scene.Key(KeyCode.F6);
			scene.Frames(90);
			Assert.Equal(UIManager.Screen.Tech, UIManager.CurrentScreen);
			scene.Key(KeyCode.Escape);
			scene.Frames(90);

			// "A leader cannot be disbanded" (Delete on the garrison) closed with the tick: F6 opens Technology
			UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			FingerGestures.ReportTap(null, 0, Camera.main.WorldToScreenPoint(garrison.Avatar.GetBannerWorldPos()));
			scene.Key(KeyCode.Delete);
			scene.Frames(10);
			Assert.Equal(TextManager.Translate("UI Cant Disband Leader"), GameObject.Find("Label Confirm").GetComponent<UILabel>().text);
			scene.Click("Image Button PaperTick");
			scene.Key(KeyCode.F6);
			scene.Frames(90);
			Assert.Equal(UIManager.Screen.Tech, UIManager.CurrentScreen);
		}

		[Fact]
		public void TheGrandCampaignsWelcomeClosedWithItsTickGivesTheKeysBack()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			// Single Player, the first campaign button and Play Game start the campaign, and 200
			// frames let its welcome notification appear.
			scene.Click("Image Button Single Player");
			scene.Frames(60);
			scene.Click("Image Button1");
			scene.Frames(90);
			scene.Click("Image Button PlayGame");
			scene.Frames(200);
			Assert.Equal(TextManager.Translate("Script Welcome Title"), GameObject.Find("Label NotificationHeader").GetComponent<UILabel>().text);
			scene.Click("Image Button PaperTick");
			scene.Key(KeyCode.F6);
			scene.Frames(90);
			Assert.Equal(UIManager.Screen.Tech, UIManager.CurrentScreen);
		}

		[Fact]
		public void TheMinimapAndAdviceCheckboxesShowTheirTooltips()
		{
			using GameScene scene = GameScene.Start();
			// The right corner's Map checkbox and the left corner's checkbox of the same name show
			// different tooltips. The final hover on null clears the pointer.
			UICamera.Hover(GameObject.Find("Panel_HudRightCorner").transform.Find("Checkbox Button Map").gameObject);
			scene.Frames(30);
			Assert.Equal("Show the minimap", GameObject.Find("Simple Tooltip").transform.Find("Body").GetComponent<UILabel>().text);
			UICamera.Hover(GameObject.Find("Panel_HudLeftCorner").transform.Find("Checkbox Button Map").gameObject);
			scene.Frames(30);
			Assert.Equal("Hide the advice", GameObject.Find("Simple Tooltip").transform.Find("Body").GetComponent<UILabel>().text);
			UICamera.Hover(null);
		}

		/// <summary>The tech screen shows, beside the map's corner, the full screens' own top-left corner with its advice checkbox.</summary>
		[Fact]
		public void AFullScreenShowsItsAdviceCheckbox()
		{
			using GameScene scene = GameScene.Start(testFactions: new[] { "Qin", "Zhao" });
			scene.Frames(200);
			scene.Click("Image Button Tech");
			scene.Frames(90);
			Assert.Equal(UIManager.Screen.Tech, UIManager.CurrentScreen);
			// Two toggles named Checkbox Button Map must sit under a Panel_HudLeftCorner: the
			// map's own and the full screen's.
			Assert.Equal(2, UnityEngine.Object.FindObjectsOfType(typeof(UIToggle)).Count(t => t.name == "Checkbox Button Map" && ((UIToggle)t).transform.parent.name == "Panel_HudLeftCorner"));
		}

		[Fact]
		public void TheCompassStaysHiddenUnderTheOpenMinimapWhenAFullScreenCloses()
		{
			using GameScene scene = GameScene.Start(testFactions: new[] { "Qin", "Zhao" });
			scene.Frames(200);
			// The compass is found while it is still active, because GameObject.Find does not
			// return inactive objects; the kept reference lets its state be read once it is
			// hidden.
			GameObject compass = GameObject.Find("Panel_HudCompass");
			Assert.NotNull(compass);
			UICamera.Click(GameObject.Find("Panel_HudRightCorner").transform.Find("Checkbox Button Map").gameObject);
			scene.Frames(30);
			Assert.False(compass.activeSelf);

			// Edicts (F7) opened and closed: the game screen comes back with the minimap still open
			scene.Key(KeyCode.F7);
			scene.Frames(90);
			scene.Key(KeyCode.Escape);
			scene.Frames(90);
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.True(CreateHUD.MiniMapOpen);
			Assert.False(compass.activeSelf);
		}

		[Fact]
		public void AClickOnAMessagesDimmerClosesItWithoutOpeningTheTown()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			// The debug command raises a flood event at the current player's capital, which opens
			// its notification.
			Assert.True(CommandManager.ProcessCommand("RandomEvent Flood " + GameController.CurrentPlayer.Capital.Name));
			Assert.NotNull(GameObject.Find("Panel_CenterNotificationEvent"));
			GameObject row = GameObject.Find("Dummy_ListViewTemplateCities").transform.Find("ButtonBG").gameObject;
			// A click then a double click on the city row, the way a player opens a town. The
			// first time it only closes the message; the second time it leads to the settlement
			// screen.
			void OpenFromTheRow()
			{
				UICamera.Click(row);
				UICamera.DoubleClick(row);
				scene.Frames(60);
			}
			OpenFromTheRow();
			Assert.Equal(UIManager.Screen.Game, UIManager.NextScreen);
			Assert.Null(GameObject.Find("Panel_CenterNotificationEvent"));
			OpenFromTheRow();
			Assert.Equal(UIManager.Screen.Settlement, UIManager.NextScreen);
		}

		[Fact]
		public void AStacksRecruitmentClosedByAClickOutsideItGivesBackItsCommands()
		{
			using GameScene scene = GameScene.Start(testFactions: new[] { "Qin", "Zhao" });
			scene.Frames(200);
			UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			FingerGestures.ReportTap(null, 0, Camera.main.WorldToScreenPoint(garrison.Avatar.GetBannerWorldPos()));
			// Command then Recruit shows the recruitment cards, and a click on the Dimmer's
			// sprite, outside them, closes them.
			scene.Click("Image Button Command");
			scene.Click("Recruit");
			scene.Frames(30);
			Assert.NotNull(GameObject.Find("Recruitable Type Card 0"));
			UICamera.Click(GameObject.Find("Dimmer").transform.Find("UISprite").gameObject);
			scene.Frames(30);
			// The stack stays selected and its Command button is back.
			Assert.Same(garrison, StackUIManager.SelectedStack);
			Assert.NotNull(GameObject.Find("Image Button Command"));
		}

		[Fact]
		public void ATooltipGoesWhenItsButtonIsHiddenWithItsScreen()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			scene.Key(KeyCode.F7);
			scene.Frames(90);
			// Hovering the Tick button of the edicts screen shows a tooltip whose text is kept;
			// clicking Tick then closes the screen.
			UICamera.Hover(GameObject.Find("Image Button Tick"));
			scene.Frames(30);
			UILabel tip = GameObject.Find("Simple Tooltip").transform.Find("Body").GetComponent<UILabel>();
			string text = tip.text;
			Assert.True(tip.alpha > 0f);
			scene.Click("Image Button Tick");
			scene.Frames(90);
			// gone, though the map's own tooltip may show under the pointer now
			Assert.False(tip.gameObject.activeInHierarchy && tip.alpha > 0f && tip.text == text);
		}
	}

	/// <summary>
	/// Rules of the input routing and the HUD's message list that the turns rest on.
	/// </summary>
	public class ListAndAdviceTests
	{
		/// <summary>
		/// Adds its name to the shared log for every key or tap it receives and returns Takes as
		/// whether it handled the input.
		/// </summary>
		class Consumer : InputManager.IHotKeyConsumer, InputManager.ITapEventConsumer
		{
			public string Name;
			public bool Takes;
			public System.Collections.Generic.List<string> Log;
			public bool OnKey(HotKey.HotKeyCommand command, bool down) { Log.Add(Name); return Takes; }
			public bool OnTap(int numDown, int button, Vector2 pos) { Log.Add(Name); return Takes; }
		}

		[Fact]
		public void KeysGoToTheModalHandlerFirstThenByPriorityAndBlockingStopsThem()
		{
			// InputManager objects that exist before the test are remembered, so that only those
			// created by the registrations are destroyed at the end.
			UnityEngine.Object[] inputManagers = UnityEngine.Object.FindObjectsOfType(typeof(InputManager));
			var log = new System.Collections.Generic.List<string>();
			var low = new Consumer { Name = "low", Takes = true, Log = log };
			var high = new Consumer { Name = "high", Takes = false, Log = log };
			var modal = new Consumer { Name = "modal", Takes = true, Log = log };
			// Above the priorities the game's screens register with.
			InputManager.RegisterForHotKeyEvents(low, 1000);
			InputManager.RegisterForHotKeyEvents(high, 1001);
			InputManager.RegisterForTapEvents(low, 1000);

			Assert.True(InputManager.SendHotKey(HotKey.HotKeyCommand.EndTurn, true));
			// The higher priority is asked first. High declines, so low receives the key and takes
			// it, and SendHotKey reports true.
			Assert.Equal(new[] { "high", "low" }, log);

			log.Clear();
			// A modal handler gets the key alone, ahead of every priority, and it is popped again
			// so the later steps see the normal order.
			InputManager.AddModalKeyHandler(modal);
			Assert.True(InputManager.SendHotKey(HotKey.HotKeyCommand.EndTurn, true));
			Assert.Equal(new[] { "modal" }, log);
			InputManager.PopModalKeyHandler();

			log.Clear();
			InputManager.BlockAllInput(true);
			// With all input blocked, both sends report false and no consumer is asked.
			Assert.False(InputManager.SendHotKey(HotKey.HotKeyCommand.EndTurn, true));
			Assert.False(InputManager.SendTap(1, 0, Vector2.zero));
			Assert.Empty(log);
			InputManager.BlockAllInput(false);

			InputManager.RegisterUnityGUIArea(high, new Rect(0, 0, 100, 100));
			// The GUI area is given from the top left while taps come from the bottom, so y =
			// Screen.height - 10 lies inside high's area and is refused. The tap at 500 falls
			// outside it, reaches low and is taken.
			Assert.False(InputManager.SendTap(1, 0, new Vector2(10, Screen.height - 10)));
			Assert.True(InputManager.SendTap(1, 0, new Vector2(500, Screen.height - 500)));
			// Both consumers are unregistered so that the static manager holds neither of them
			// after the test.
			InputManager.UnregisterAll(high);
			InputManager.UnregisterAll(low);
			// The scene is left as found: without the InputManager the registrations made.
			foreach (InputManager made in UnityEngine.Object.FindObjectsOfType(typeof(InputManager)))
				if (System.Array.IndexOf(inputManagers, made) < 0)
					UnityEngine.Object.DestroyImmediate(made.gameObject);
		}

		class News : EventMessage
		{
			public int Shown;
			/// <summary>
			/// Priority and auto-show are set through the base fields, and Display counts each
			/// showing.
			/// </summary>
			public News(int priority, bool autoShow) { Priority = priority; AutoShow = autoShow; }
			public override void Display() { base.Display(); Shown++; }
		}

		[Fact]
		public void MessagesAreSteppedThroughInPriorityOrderAndEachAutoShowsOnce()
		{
			// The list is static, so it is emptied first.
			ListDisplay.ClearMessages();
			var low = new News(1, true);
			var high = new News(9, false);
			var mid = new News(5, true);
			ListDisplay.AddMessage(low);
			ListDisplay.AddMessage(high);
			ListDisplay.AddMessage(mid);

			// Only auto-show messages are stepped: mid at priority 5 comes before low at 1. High
			// at 9 is skipped, and a third call returns false.
			Assert.True(ListDisplay.ShowNextAutoShowMessage());
			Assert.Same(mid, ListDisplay.SelectedMessage);
			Assert.True(ListDisplay.ShowNextAutoShowMessage());
			Assert.Same(low, ListDisplay.SelectedMessage);
			Assert.False(ListDisplay.ShowNextAutoShowMessage());
			// Each auto-show message is displayed exactly once.
			Assert.Equal(1, mid.Shown);
			Assert.False(ListDisplay.IsNextMessageAvailable());

			// Stepping back from low selects mid, and removing the selected message leaves none
			// selected.
			ListDisplay.ShowPreviousMessage();
			Assert.Same(mid, ListDisplay.SelectedMessage);
			ListDisplay.RemoveMessage(mid);
			Assert.Null(ListDisplay.SelectedMessage);
		}
	}
}
