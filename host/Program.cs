// The host example: does the engine's part for the game's scripts. It builds the scene objects the
// code finds by name, adds AppController, runs frames, feeds the player's mouse, keys and fingers,
// and prints the screen. Commands, one a line, from standard input (or the command line, separated
// by ';'); the README lists them all. An OBJECT is NAME, PARENT/NAME (a NAME whose parent is PARENT),
// either with #N for the N-th such active object; 'print' shows them so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

static class Program
{
	static int Main(string[] args)
	{
		EngineLoop.SetDataPath(Path.Combine(AppContext.BaseDirectory, "Assets"));
		Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Environment.CurrentDirectory); // the player's documents folder, where the game keeps My Games/: the run folder
		EngineLoop.StartScreen(1280, 720);
		Time.captureFramerate = 60;

		// The scene: objects that the game's code looks up by name.
		GameObject camera = new GameObject("Main Camera");
		camera.tag = "MainCamera";
		camera.AddComponent<Camera>();
		Add(camera, "Irrelevant.Assets.Scripts.CoreGame.CameraController");
		GameObject terrainCamera = new GameObject("Terrain Camera"); // shows the main camera's picture through its render texture
		Add(terrainCamera, "TerrainCamera");
		terrainCamera.AddComponent<Camera>();
		new GameObject("Directional light").AddComponent<Light>();
		GameObject uiRoot = new GameObject("UI Root (2D)");
		GameObject uiCamera = new GameObject("UICamera");
		uiCamera.transform.parent = uiRoot.transform;
		uiCamera.AddComponent<Camera>().orthographic = true; // the UI kit's camera: orthographic, a unit a screen pixel (UICamera keeps its size to the screen's)
		uiCamera.AddComponent<UICamera>();
		GameObject testScripts = new GameObject("Test Scripts");
		GameObject uiObjects = new GameObject("UIObjects");
		Add(uiObjects, "PlayerSettings");
		Component playerSettings = uiObjects.GetComponent("PlayerSettings"); // the scene's value: empty, so the stored (or the system's) language applies
		playerSettings.GetType().GetField("LanguageCode").SetValue(playerSettings, "");
		Add(uiObjects, "GUIManager");
		Add(uiObjects, "Irrelevant.Assets.Scripts.UI.FileBrowser");
		AppController app = (AppController)Add(uiObjects, "AppController");

		int fingerIndex = 0;
		var lines = args.Length > 0 ? string.Join(" ", args).Split(';') : ReadLines(Console.In);
		foreach (string raw in lines)
		{
			string line = raw.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				continue;
			string[] parts = line.Split(new[] { ' ' }, 2);
			string arg = parts.Length > 1 ? parts[1].Trim() : "";
			string[] words = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			GameObject target = null;
			switch (parts[0])
			{
				// The scene's values, given before the first frames.
				case "frontend":
					AppController.SkipFrontEnd = false;
					break;
				case "demofrontend":
					AppController.UseDemoFrontEnd = arg == "on";
					break;
				case "wegame":
					app.UseWeGame = arg == "on";
					break;
				case "testfactions":
					ScenarioTest test = testScripts.GetComponent<ScenarioTest>() ?? testScripts.AddComponent<ScenarioTest>();
					test.FactionIDs = words.ToList();
					break;
				case "user": // the store's user; it plays in its own run folder NAME/ under this one, whose Steam/ the users share
					Steamworks.SteamAPI.SharedFolder = Path.GetFullPath("Steam");
					Steamworks.SteamAPI.UserName = arg;
					Environment.CurrentDirectory = Directory.CreateDirectory(arg).FullName;
					Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Environment.CurrentDirectory);
					break;
				case "modes":
					EngineLoop.SetDisplayModes(words.Select(w => w.Split('x')).Select(m => new Resolution { width = int.Parse(m[0]), height = int.Parse(m[1]), refreshRate = 60 }).ToArray());
					break;
				case "frames":
					Frames(int.Parse(arg));
					break;
				// The keyboard.
				case "key":
					Press(Parse(arg), false);
					break;
				case "hold":
					EngineLoop.SetKey(Parse(arg), true);
					break;
				case "release":
					EngineLoop.SetKey(Parse(arg), false);
					break;
				case "type":
					foreach (char c in arg)
					{
						KeyCode key = EngineLoop.KeyFor(c, out bool shift);
						if (key == KeyCode.None)
							Console.WriteLine("host: no key types " + c);
						else
							Press(key, shift);
					}
					break;
				// The mouse: a screen point (origin top left, as 'print' shows the GUI) is over the UI-kit collider on top there (a modal window's dimmer covers the screen), else off the UI.
				case "mouse":
					EngineLoop.SetMousePosition(new Vector3(float.Parse(words[0]), Screen.height - float.Parse(words[1])));
					UICamera.Hover(UICamera.Raycast((Vector2)Input.mousePosition));
					break;
				case "click":
					if (words.Length == 2 && words.All(w => w.All(char.IsDigit)))
					{
						EngineLoop.SetMousePosition(new Vector3(float.Parse(words[0]), Screen.height - float.Parse(words[1])));
						UICamera.Hover(target = UICamera.Raycast((Vector2)Input.mousePosition));
						EngineLoop.SetKey(KeyCode.Mouse0, true);
						Frames(1);
						EngineLoop.SetKey(KeyCode.Mouse0, false);
						// at the release the UI kit clicks its collider on top there, as its raycast finds it
						if (target != null)
							UICamera.Click(target);
						Frames(1);
					}
					else if ((target = Find(arg)) != null)
					{
						UICamera.Click(target);
						Frames(1);
					}
					break;
				case "doubleclick":
					if ((target = Find(arg)) != null)
					{
						UICamera.DoubleClick(target);
						Frames(1);
					}
					break;
				case "hover":
					if (arg == "" || (target = Find(arg)) != null)
					{
						UICamera.Hover(arg == "" ? null : target);
						Frames(1);
					}
					break;
				case "choose":
					int to = arg.IndexOf(" = ");
					UIPopupList popup = to < 0 ? null : Find(arg.Substring(0, to))?.GetComponent<UIPopupList>();
					if (popup == null || !popup.items.Contains(arg.Substring(to + 3)))
						Console.WriteLine("host: no drop-down with that item: " + arg);
					else
					{
						popup.value = arg.Substring(to + 3);
						Frames(1);
					}
					break;
				case "slide":
					int at = arg.LastIndexOf(' ');
					UISlider slider = at < 0 ? null : Find(arg.Substring(0, at))?.GetComponent<UISlider>();
					if (slider == null)
						Console.WriteLine("host: no slider: " + arg);
					else
					{
						slider.value = float.Parse(arg.Substring(at + 1), System.Globalization.CultureInfo.InvariantCulture);
						Frames(1);
					}
					break;
				// Fingers (finger 0, or the one 'finger N' names, at the mouse position): on an object, or on nothing with no OBJECT.
				case "finger":
					fingerIndex = int.Parse(arg);
					break;
				case "fingerdown":
				case "fingerup":
				case "tap":
				case "longpress":
					target = arg == "" ? null : Find(arg);
					Vector2 finger = Input.mousePosition;
					// A finger on a UI-kit object, or elsewhere where a UI-kit collider covers its point, is the kit's touch too: over what the kit's raycast hits, and a tap on the object clicks that.
					GameObject pointer = UICamera.hoveredObject;
					bool onUI = target != null && target.transform.IsChildOf(uiRoot.transform);
					UICamera.hoveredObject = onUI ? UICamera.Raycast(target) : UICamera.Raycast(finger);
					if (parts[0] == "fingerdown")
						FingerGestures.ReportFingerDown(target, fingerIndex, finger);
					else if (parts[0] == "fingerup")
						FingerGestures.ReportFingerUp(target, fingerIndex, finger, 0.1f);
					else if (parts[0] == "tap")
					{
						FingerGestures.ReportTap(target, fingerIndex, finger);
						if (onUI)
							UICamera.Click(target, fingerIndex);
					}
					else
						FingerGestures.ReportLongPress(target, fingerIndex, finger);
					UICamera.hoveredObject = pointer;
					Frames(1);
					break;
				case "print":
					PrintScreen();
					break;
				case "achievements":
					foreach (var achievement in Irrelevant.Assets.Scripts.CoreGame.Achievement.Achievements)
						if (Steamworks.SteamUserStats.GetAchievement(achievement.ID, out bool unlocked) && unlocked)
							Console.WriteLine("store: " + achievement.ID + " unlocked");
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

	static IEnumerable<string> ReadLines(TextReader reader)
	{
		string line;
		while ((line = reader.ReadLine()) != null)
			yield return line;
	}

	/// <summary>Adds a scene component by its type name, as the engine does when it loads a scene.</summary>
	static Component Add(GameObject go, string typeName)
	{
		return go.AddComponent(typeof(AppController).Assembly.GetType(typeName, true));
	}

	static KeyCode Parse(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

	/// <summary>Presses a key (with Shift held if asked) for a frame, then releases it for a frame.</summary>
	static void Press(KeyCode key, bool shift)
	{
		if (shift)
			EngineLoop.SetKey(KeyCode.LeftShift, true);
		EngineLoop.SetKey(key, true);
		Frames(1);
		EngineLoop.SetKey(key, false);
		EngineLoop.SetKey(KeyCode.LeftShift, false);
		Frames(1);
	}

	static void Frames(int count)
	{
		for (int i = 0; i < count && !EngineLoop.quitRequested; i++)
			EngineLoop.RunFrame(1f / 60f);
	}

	/// <summary>The active objects, in scene order.</summary>
	static List<GameObject> Active()
	{
		return UnityEngine.Object.FindObjectsOfType(typeof(Transform)).Select(t => ((Transform)t).gameObject).ToList();
	}

	static string ParentName(GameObject go) { return go.transform.parent == null ? null : go.transform.parent.name; }

	/// <summary>The object that [PARENT/]NAME[#N] names, or null (said).</summary>
	static GameObject Find(string spec)
	{
		int n = 1, hash = spec.LastIndexOf('#');
		if (hash > 0 && int.TryParse(spec.Substring(hash + 1), out n))
			spec = spec.Substring(0, hash);
		int slash = spec.LastIndexOf('/');
		string parent = slash < 0 ? null : spec.Substring(0, slash), name = spec.Substring(slash + 1);
		GameObject go = Active().Where(o => o.name == name && (parent == null || ParentName(o) == parent)).Skip(n - 1).FirstOrDefault();
		if (go == null)
			Console.WriteLine("host: no active object " + spec + (n > 1 ? " #" + n : ""));
		return go;
	}

	/// <summary>
	/// The screen as text: each active label that is not faded out, under the name of its object; the objects that take
	/// clicks (as PARENT/NAME#N), with the value of a toggle, drop-down or slider; where the main camera stands; the GUI drawn last frame.
	/// </summary>
	static string TreeOrder(Transform t, List<Transform> roots)
	{
		return t.parent == null ? roots.IndexOf(t).ToString("D4") : TreeOrder(t.parent, roots) + "." + t.GetSiblingIndex().ToString("D4");
	}

	static void PrintScreen()
	{
		Console.WriteLine("--- screen ---");
		List<UILabel> labels = UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().ToList();
		List<Transform> roots = labels.Select(l => l.transform.root).Distinct().ToList();
		// in the order of the object tree, as a table or grid lays out its rows
		foreach (UILabel label in labels.OrderBy(l => TreeOrder(l.transform, roots), StringComparer.Ordinal))
		{
			if (!string.IsNullOrEmpty(label.text) && label.alpha > 0f)
				Console.WriteLine(label.gameObject.name + ": " + label.text);
		}
		List<GameObject> active = Active();
		foreach (GameObject go in active.Where(o => o.GetComponent<UITexture>() != null && o.GetComponent<UITexture>().mainTexture != null))
		{
			Texture picture = go.GetComponent<UITexture>().mainTexture;
			Console.WriteLine(go.name + ": picture " + picture.name + " " + picture.width + "x" + picture.height);
		}
		Console.WriteLine("--- clickable ---");
		foreach (GameObject go in active.Where(o => (o.GetComponent<Collider>() != null && o.GetComponent<Collider>().enabled) || o.GetComponent<UIPopupList>() != null || o.GetComponent<UISlider>() != null))
		{
			List<GameObject> same = active.FindAll(o => o.name == go.name && ParentName(o) == ParentName(go));
			string text = (ParentName(go) == null ? "" : ParentName(go) + "/") + go.name + (same.Count > 1 ? "#" + (same.IndexOf(go) + 1) : "");
			UIToggle toggle = go.GetComponent<UIToggle>();
			UIPopupList popup = go.GetComponent<UIPopupList>();
			UISlider slider = go.GetComponent<UISlider>();
			if (toggle != null)
				text += toggle.value ? " = on" : " = off";
			if (popup != null)
				text += " = " + popup.value + " [" + string.Join(", ", popup.items) + "]";
			if (slider != null)
				text += " = " + slider.value;
			Console.WriteLine(text);
		}
		if (Camera.main != null)
			Console.WriteLine("--- view ---\ncamera at " + Camera.main.transform.position + " facing " + Camera.main.transform.eulerAngles);
		Console.WriteLine("--- GUI ---");
		foreach (DrawnControl control in GUI.drawn)
			Console.WriteLine(control);
		Console.WriteLine("--------------");
	}
}
