using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

namespace Game.Tests.Editors
{
	/// <summary>
	/// What the editors' immediate-mode GUI needs beside the scene (GameScene): clicks as the engine sends
	/// them, mouse down and up over frames (on the map, a tap), and frames until a screen change is through.
	/// </summary>
	static class EditorApp
	{
		/// <summary>Runs frames until a screen change has faded through to the screen.</summary>
		public static void FrameUntil(GameScene scene, UIManager.Screen screen)
		{
			for (int i = 0; i < 120 && UIManager.CurrentScreen != screen; i++)
				scene.Frames(1);
		}

		/// <summary>Options on the main menu, then Scenario Editor (New Scenario, Load Scenario).</summary>
		public static void ToTheScenarioEditorScreen(GameScene scene)
		{
			scene.Click("Image Button Options");
			FrameUntil(scene, UIManager.Screen.FE_Options);
			scene.Click("Image Button3");
			FrameUntil(scene, UIManager.Screen.FE_ScenarioEntry);
		}

		/// <summary>Single Player, Load Scenario, the first of the user's scenarios; the first faction, Play.</summary>
		public static void PlayTheSavedScenario(GameScene scene)
		{
			scene.Click("Image Button Single Player");
			FrameUntil(scene, UIManager.Screen.FE_GameTypeSelect);
			scene.Click("Image Button4");
			ClickGUI(scene, 100, 62 + 10);
			FrameUntil(scene, UIManager.Screen.FE_FactionSelect);
			scene.Click("Image Button PlayGame");
			scene.Frames(200);
		}

		/// <summary>Clicks the GUI at a point given in GUI coordinates (origin top left).</summary>
		public static void ClickGUI(GameScene scene, float x, float y)
		{
			EngineLoop.SetMousePosition(new Vector3(x, Screen.height - y, 0));
			EngineLoop.SetMouseButton(0, true);
			scene.Frames(1);
			EngineLoop.SetMouseButton(0, false);
			scene.Frames(1);
		}

		/// <summary>Clicks the map at the centre of the square.</summary>
		public static void ClickSquare(GameScene scene, SPos square)
		{
			Vector3 screen = Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(square));
			ClickGUI(scene, screen.x, Screen.height - screen.y);
		}
	}
}
