using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI;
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
			Assert.Null(GameObject.Find("Panel_CenterHelp(Clone)") ?? GameObject.Find("Panel_CenterHelp"));
		}

		[Fact]
		public void AnEliminatedPlayerGetsTheDefeatScreenWithoutTheWayToPlayOn()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			VictoryDefeatScreen.PlayerEliminated();
			RunUntil(scene, () => UIManager.CurrentScreen == UIManager.Screen.VictoryDefeat);

			Assert.True(VictoryDefeatScreen.Active);
			Assert.False(VictoryDefeatScreen.PlayerWon);
			Assert.NotNull(GameObject.Find("Image Button MainMenu"));
			Assert.Null(GameObject.Find("Image Button Continue"));

			// the lost game is not autosaved: Continue offers what was there before
			string autosave = Irrelevant.Assets.Scripts.Data_Management.PathConfigManager.AutosaveFilePath;
			byte[] before = System.IO.File.Exists(autosave) ? System.IO.File.ReadAllBytes(autosave) : null;
			scene.Click("Image Button MainMenu");
			RunUntil(scene, () => UIManager.CurrentScreen == UIManager.Screen.FE_MainMenu);
			Assert.Equal(before, System.IO.File.Exists(autosave) ? System.IO.File.ReadAllBytes(autosave) : null);
		}

		[Fact]
		public void TheMinimapAndAdviceCheckboxesShowTheirTooltips()
		{
			using GameScene scene = GameScene.Start();
			UICamera.Hover(GameObject.Find("Panel_HudRightCorner").transform.Find("Checkbox Button Map").gameObject);
			scene.Frames(30);
			Assert.Equal("Show the minimap", GameObject.Find("Simple Tooltip").transform.Find("Body").GetComponent<UILabel>().text);
			UICamera.Hover(GameObject.Find("Panel_HudLeftCorner").transform.Find("Checkbox Button Map").gameObject);
			scene.Frames(30);
			Assert.Equal("Hide the advice", GameObject.Find("Simple Tooltip").transform.Find("Body").GetComponent<UILabel>().text);
			UICamera.Hover(null);
		}
	}
}
