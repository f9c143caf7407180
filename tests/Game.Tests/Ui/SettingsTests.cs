using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using UnityEngine;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// The settings screen of the front end as a player uses it (Options, Settings): what is
	/// changed there is kept with the player's settings, read again at the next start and handed to
	/// a new game; a language chosen there is the one the next start shows.
	/// </summary>
	[Collection("Game world")]
	public class SettingsTests
	{
		static readonly string[] keysSet = {
			"DefaultTurnLimit", "DefaultDifficulty", "DefaultShowGrid", "DefaultAllowCulturalVictory",
			"DefaultResearchRate", "KeyScrollRate", "SoundMasterVolume", "SoundMusicVolume", "SoundFXVolume",
			"SoundUIVolume", "UnityGraphicsQuality", "LanguageCode" };

		[Fact]
		public void GameTabSettingsAreKeptAfterARestartAndReachANewGame()
		{
			try
			{
				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					OpenSettings(scene);
					scene.Click("Tab Game");
					ClickChild(scene, "Spinner Game Turns", "Sprite (Increase)");
					ClickChild(scene, "Spinner Research", "Sprite (Increase)");
					scene.Click("Toggle HexGrid");
					scene.Click("Toggle Cultural Victory");
					Choose(scene, "Drop Down AILevel", "Hard");
					Slide(scene, "Slider ScrollSpeed", 0.9f);
					scene.Click("Tab Video");
					Choose(scene, "Drop Down Rendering", "Fast");
					scene.Click("Tab Audio");
					Slide(scene, "Slider MasterVolume", 0.5f);
					Slide(scene, "Slider Music Volume", 0.4f);
					Assert.Equal(0.5f, PlayerPrefs.GetFloat("SoundMasterVolume"));
					Assert.Equal(0.5f * 0.4f, SoundManager.MusicVolume, 3);
					scene.Click("Image Button Back");
					scene.Frames(30);
				}

				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					Assert.False(PlayerSettings.Instance.showHexGrid);
					Assert.Equal(QualityManager.QualityLevel.Fast, QualityManager.CurrentLevel);

					scene.Click("Image Button Single Player");
					scene.Frames(60);
					scene.Click("Image Button3");
					scene.Frames(60);
					scene.Click("Image Button PlayGame");
					scene.Frames(60);
					scene.Click("Image Button PlayGame");
					scene.Frames(300);

					Assert.True(GameController.InGame);
					Assert.Equal(350, GameData.Current.TurnLimit);
					Assert.Equal(DifficultyLevel.Hard, GameData.Current.DifficultyLevel);
					Assert.Equal(1.1f, GameData.Current.ResearchRate, 3);
					Assert.False(GameData.Current.CanWinByCulturalVictory);
					Assert.Equal(0.5f * 0.4f, SoundManager.MusicVolume, 3);

					// A camera key moves the view by a step the kept scroll rate sets (once the player
					// has closed the messages the turn may have opened with, which take the keys).
					for (int i = 0; i < 5 && GameObject.Find("Image Button PaperTick") != null; i++)
						scene.Click("Image Button PaperTick");
					scene.Frames(60);
					Vector3 before = Camera.main.transform.position;
					scene.Key(KeyCode.RightArrow);
					float moved = (Camera.main.transform.position - before).magnitude;
					Assert.Equal(0.05f * 0.9f * before.y, moved, 1);
				}
			}
			finally
			{
				foreach (string key in keysSet)
					PlayerPrefs.DeleteKey(key);
				PlayerPrefs.Save();
			}
		}

		[Fact]
		public void ALanguageChosenInTheSettingsShowsAtTheNextStart()
		{
			try
			{
				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					Assert.Equal("Single Player", Label("Label (Single Player)"));
					OpenSettings(scene);
					scene.Click("Tab Game");
					Choose(scene, "Drop Down Language", "Deutsch");
					scene.Click("Image Button PaperTick");
					scene.Click("Image Button Back");
					scene.Frames(30);
				}

				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					Assert.Equal("Einzelspieler", Label("Label (Single Player)"));
					Assert.Equal("Optionen", Label("Label (Options)"));
				}
			}
			finally
			{
				PlayerPrefs.DeleteKey("LanguageCode");
				PlayerPrefs.Save();
			}
		}

		[Fact]
		public void AScreenResolutionChosenInTheSettingsShowsAtTheNextStart()
		{
			EngineLoop.SetDisplayModes(new[] { new Resolution { width = 1920, height = 1080 }, new Resolution { width = 1600, height = 900 } });
			try
			{
				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					OpenSettings(scene);
					scene.Click("Tab Video");
					Choose(scene, "Drop Down Resolution", "1600 x 900");
					scene.Click("Image Button Back");
					scene.Frames(30);
				}

				using (GameScene scene = GameScene.Start(frontEnd: true))
				{
					OpenSettings(scene);
					scene.Click("Tab Video");
					Assert.Equal("1600 x 900", GameObject.Find("Drop Down Resolution").GetComponent<UIPopupList>().value);
				}
			}
			finally
			{
				EngineLoop.SetDisplayModes(null);
				System.IO.File.Delete(System.IO.Path.Combine(Application.persistentDataPath, "Screen.json"));
			}
		}

		[Fact]
		public void OpeningTheVideoSettingsOnADisplayModeNotOfferedChangesNoMode()
		{
			EngineLoop.SetDisplayModes(new[] { new Resolution { width = 1920, height = 1080 }, new Resolution { width = 1280, height = 720 } });
			string kept = System.IO.Path.Combine(Application.persistentDataPath, "Screen.json");
			try
			{
				using GameScene scene = GameScene.Start(frontEnd: true);
				OpenSettings(scene);
				scene.Click("Tab Video");
				scene.Frames(30);
				Assert.Equal(new[] { 1280, 720 }, new[] { Screen.width, Screen.height });
				Assert.False(System.IO.File.Exists(kept));
			}
			finally
			{
				EngineLoop.SetDisplayModes(null);
				System.IO.File.Delete(kept);
			}
		}

		static void OpenSettings(GameScene scene)
		{
			scene.Click("Image Button Options");
			scene.Frames(60);
			scene.Click("Image Button1");
			scene.Frames(60);
		}

		static string Label(string name)
		{
			return GameObject.Find(name).GetComponent<UILabel>().text;
		}

		static void ClickChild(GameScene scene, string parent, string name)
		{
			UICamera.Click(GameObject.Find(parent).transform.Find(name).gameObject);
			scene.Frames(1);
		}

		/// <summary>Picks an item of a drop-down, as the player's choice in its list sets it.</summary>
		static void Choose(GameScene scene, string name, string item)
		{
			GameObject.Find(name).GetComponent<UIPopupList>().value = item;
			scene.Frames(1);
		}

		/// <summary>Drags a slider to a value.</summary>
		static void Slide(GameScene scene, string name, float value)
		{
			GameObject.Find(name).GetComponent<UISlider>().value = value;
			scene.Frames(1);
		}
	}
}
