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
		static bool started;

		/// <summary>
		/// Other tests may have built parts of the scene, or an app that was never started: what is
		/// missing is added, and a new app is started in place of theirs.
		/// </summary>
		public static void Start()
		{
			if (started)
				return;
			started = true;
			string dir = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "src", "Irrelevant", "Assets", "Resources")))
				dir = Path.GetDirectoryName(dir);
			EngineLoop.SetDataPath(Path.Combine(dir, "src", "Irrelevant", "Assets"));
			if (Camera.main == null)
			{
				GameObject camera = new GameObject("Main Camera");
				camera.tag = "MainCamera";
				camera.AddComponent<Camera>();
			}
			if (Camera.main.GetComponent<CameraController>() == null)
				Camera.main.gameObject.AddComponent<CameraController>();
			if (GameObject.Find("Directional light") == null)
				new GameObject("Directional light").AddComponent<Light>();
			if (GameObject.Find("UI Root (2D)") == null)
			{
				GameObject uiRoot = new GameObject("UI Root (2D)");
				GameObject uiCamera = new GameObject("UICamera");
				uiCamera.transform.parent = uiRoot.transform;
				uiCamera.AddComponent<Camera>();
				uiCamera.AddComponent<UICamera>();
			}
			if (GameObject.Find("Test Scripts") == null)
				new GameObject("Test Scripts");
			AppController.Instance = null;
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
