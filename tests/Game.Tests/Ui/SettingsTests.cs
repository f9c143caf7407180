using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Debugging;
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

		/// <summary>A battle by the town at the view's centre, at the game's own zoom: each one-shot sound of it is heard at the master volume times what its distance gives, and lasting ones are heard too.</summary>
		[Fact]
		public void TheMasterAndEffectsVolumesReachEveryWorldSoundOfABattleInTheViewsCentre()
		{
			try
			{
				using GameScene scene = GameScene.BeginCustomGame();
				// the garrison, selected by a click on its banner, is ordered by a right click on bandits by the town (war declared)
				UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
				ClickAt(scene, garrison.Avatar.GetBannerWorldPos(), 0);
				Assert.True(CommandManager.ProcessCommand("CreateBandits"));
				ClickAt(scene, UnitStack.Stacks.Single(x => x.Player.Faction.IsBandit).WorldPos, 1);
				scene.Click("Image Button PaperTick");
				scene.Frames(20);
				scene.Key(KeyCode.Escape); // the pause menu, its Settings, which open on the Audio tab
				scene.Frames(30);
				scene.Click("Image Button Settings");
				scene.Frames(30);
				Slide(scene, "Slider MasterVolume", 0.5f);
				Slide(scene, "Slider SFX Volume", 1f);
				scene.Key(KeyCode.Escape);
				scene.Frames(30);
				scene.Click("Image Button EndTurn");
				scene.Frames(5);
				scene.Click("Image Button PaperTick");

				int heard = 0;
				bool lasting = false;
				for (int i = 0, played = SoundSet.PlayCount; i < 12000 && GameController.CurrentTurn == 1; i++)
				{
					scene.Frames(1);
					lasting |= DynamicSoundSource.Active.Exists(s => s.Volume > 0);
					if (SoundSet.PlayCount == played)
						continue;
					played = SoundSet.PlayCount;
					float byDistance = Mathf.Clamp01(1f - (SoundSet.LastPosition - Camera.main.transform.position).magnitude / DynamicSoundSource.MaxAudibleDistance);
					Assert.Equal(0.5f * byDistance, SoundSet.LastVolume, 3);
					heard += SoundSet.LastVolume > 0 ? 1 : 0;
				}
				Assert.True(heard > 0 && lasting);
			}
			finally
			{
				PlayerPrefs.DeleteKey("SoundMasterVolume");
				PlayerPrefs.DeleteKey("SoundFXVolume");
				PlayerPrefs.Save();
			}
		}

		/// <summary>Moves the mouse to the world point's place on the screen and clicks it with the button.</summary>
		static void ClickAt(GameScene scene, Vector3 world, int button)
		{
			EngineLoop.SetMousePosition(Camera.main.WorldToScreenPoint(world));
			scene.Frames(1);
			EngineLoop.SetMouseButton(button, true);
			scene.Frames(1);
			EngineLoop.SetMouseButton(button, false);
			scene.Frames(1);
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
