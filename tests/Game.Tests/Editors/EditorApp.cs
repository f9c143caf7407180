using System;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

namespace Game.Tests.Editors
{
	/// <summary>
	/// The scene the game's code looks up, with AppController started by a frame as the engine does
	/// (the host example builds the same); made once a run, and shared with other game-world tests.
	/// Clicks go to the immediate-mode GUI as the engine sends them: mouse down and up over frames.
	/// </summary>
	static class EditorApp
	{
		public static void Start()
		{
			if (AppController.Instance != null)
				return;
			string dir = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "src", "Irrelevant", "Assets", "Resources")))
				dir = Path.GetDirectoryName(dir);
			EngineLoop.SetDataPath(Path.Combine(dir, "src", "Irrelevant", "Assets"));
			GameObject camera = new GameObject("Main Camera");
			camera.tag = "MainCamera";
			camera.AddComponent<Camera>();
			camera.AddComponent<CameraController>();
			new GameObject("Directional light").AddComponent<Light>();
			GameObject uiRoot = new GameObject("UI Root (2D)");
			GameObject uiCamera = new GameObject("UICamera");
			uiCamera.transform.parent = uiRoot.transform;
			uiCamera.AddComponent<Camera>();
			uiCamera.AddComponent<UICamera>();
			new GameObject("Test Scripts");
			GameObject uiObjects = new GameObject("UIObjects");
			uiObjects.AddComponent<PlayerSettings>();
			uiObjects.AddComponent<GUIManager>();
			uiObjects.AddComponent<AppController>();
			Frame();
		}

		public static void Frame()
		{
			EngineLoop.RunFrame(1f / 60f);
		}

		/// <summary>Runs frames until a screen change has faded through to the screen.</summary>
		public static void FrameUntil(UIManager.Screen screen)
		{
			for (int i = 0; i < 120 && UIManager.CurrentScreen != screen; i++)
				Frame();
		}

		/// <summary>Clicks the GUI at a point given in GUI coordinates (origin top left).</summary>
		public static void ClickGUI(float x, float y)
		{
			EngineLoop.SetMousePosition(new Vector3(x, Screen.height - y, 0));
			EngineLoop.SetMouseButton(0, true);
			Frame();
			EngineLoop.SetMouseButton(0, false);
			Frame();
		}
	}
}
