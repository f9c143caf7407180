// The host example: does the engine's part for the game's scripts. It builds the scene objects the
// code finds by name, adds AppController, runs frames, feeds input and prints the screen.
// Commands, one a line, from standard input (or the command line, separated by ';'):
//   frontend        open the front end (publisher video, main menu) instead of the map that
//                   AppController loads as shipped; give it before the first frames
//   frames N        run N frames of 1/60 s
//   click NAME      click the active object of that name (the UI kit's handlers run)
//   key NAME        press and release a key (UnityEngine.KeyCode name) over one frame
//   hold NAME       hold a key down from the next frame (release with: release NAME)
//   print           print the labels of the screen
//   quit            quit the game (also at the end of the input)
using System;
using System.IO;
using System.Linq;
using UnityEngine;

static class Program
{
	static int Main(string[] args)
	{
		EngineLoop.SetDataPath(Path.Combine(AppContext.BaseDirectory, "Assets"));
		EngineLoop.SetScreenSize(1280, 720);
		Time.captureFramerate = 60;

		// The scene: objects that the game's code looks up by name.
		GameObject camera = new GameObject("Main Camera");
		camera.tag = "MainCamera";
		camera.AddComponent<Camera>();
		Add(camera, "Irrelevant.Assets.Scripts.CoreGame.CameraController");
		new GameObject("Directional light").AddComponent<Light>();
		GameObject uiRoot = new GameObject("UI Root (2D)");
		GameObject uiCamera = new GameObject("UICamera");
		uiCamera.transform.parent = uiRoot.transform;
		uiCamera.AddComponent<Camera>();
		uiCamera.AddComponent<UICamera>();
		new GameObject("Test Scripts");
		GameObject uiObjects = new GameObject("UIObjects");
		Add(uiObjects, "PlayerSettings");
		Component playerSettings = uiObjects.GetComponent("PlayerSettings"); // the scene's value: empty, so the stored (or the system's) language applies
		playerSettings.GetType().GetField("LanguageCode").SetValue(playerSettings, "");
		Add(uiObjects, "GUIManager");
		Add(uiObjects, "Irrelevant.Assets.Scripts.UI.FileBrowser");
		Add(uiObjects, "AppController");

		var lines = args.Length > 0 ? string.Join(" ", args).Split(';') : ReadLines(Console.In);
		foreach (string raw in lines)
		{
			string line = raw.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				continue;
			string[] parts = line.Split(new[] { ' ' }, 2);
			string arg = parts.Length > 1 ? parts[1].Trim() : "";
			switch (parts[0])
			{
				case "frontend":
					AppController.SkipFrontEnd = false;
					AppController.UseDemoFrontEnd = false;
					break;
				case "frames":
					Frames(int.Parse(arg));
					break;
				case "click":
					GameObject target = GameObject.Find(arg);
					if (target == null)
						Console.WriteLine("host: no active object named " + arg);
					else
						UICamera.Click(target);
					Frames(1);
					break;
				case "key":
					EngineLoop.SetKey(Parse(arg), true);
					Frames(1);
					EngineLoop.SetKey(Parse(arg), false);
					Frames(1);
					break;
				case "hold":
					EngineLoop.SetKey(Parse(arg), true);
					break;
				case "release":
					EngineLoop.SetKey(Parse(arg), false);
					break;
				case "print":
					PrintScreen();
					break;
				case "quit":
					return Quit();
				default:
					Console.WriteLine("host: unknown command " + parts[0]);
					break;
			}
			if (EngineLoop.quitRequested)
				break;
		}
		return Quit();
	}

	/// <summary>Quits as the engine does: the game's worker threads end with the process.</summary>
	static int Quit()
	{
		EngineLoop.Quit();
		Environment.Exit(0);
		return 0;
	}

	static System.Collections.Generic.IEnumerable<string> ReadLines(TextReader reader)
	{
		string line;
		while ((line = reader.ReadLine()) != null)
			yield return line;
	}

	/// <summary>Adds a scene component by its type name, as the engine does when it loads a scene.</summary>
	static void Add(GameObject go, string typeName)
	{
		go.AddComponent(typeof(AppController).Assembly.GetType(typeName, true));
	}

	static KeyCode Parse(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

	static void Frames(int count)
	{
		for (int i = 0; i < count && !EngineLoop.quitRequested; i++)
			EngineLoop.RunFrame(1f / 60f);
	}

	/// <summary>The screen as text: each active label, under the name of the object that holds it.</summary>
	static void PrintScreen()
	{
		Console.WriteLine("--- screen ---");
		foreach (UILabel label in UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>())
		{
			if (label.gameObject.activeInHierarchy && !string.IsNullOrEmpty(label.text))
				Console.WriteLine(label.gameObject.name + ": " + label.text);
		}
		Console.WriteLine("--------------");
	}
}
