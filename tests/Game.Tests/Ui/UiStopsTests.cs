using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using UnityEngine;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// Screens that a player meets on the way in, opened as the game opens them.
	/// </summary>
	[Collection("Scene")]
	public class UiStopsTests
	{
		[Fact]
		public void ThePublisherVideoPlaysItsMovieAndHandsOnToTheMainMenu()
		{
			UiJobTests.BuildHud();
			PublisherVideoScreen.Open();
			for (int i = 0; i < 300 && UIManager.CurrentScreen != UIManager.Screen.FE_MainMenu; ++i)
				EngineLoop.RunFrame(1f / 60);
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
		}
	}
}
