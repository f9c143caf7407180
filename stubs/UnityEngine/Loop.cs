// Stand-in for the game engine's UnityEngine assembly: the frame loop that the host drives (EngineLoop),
// coroutines, Time, Input, Screen, Application, PlayerPrefs (kept in a file) and settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>
	/// The engine's part, driven by the host program: it runs the frames, feeds input, sets the screen size
	/// and the data folder, and quits.
	/// </summary>
	public static class EngineLoop
	{
		class PendingDestroy
		{
			public Object obj;
			public float at;
		}

		static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
		static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
		static readonly List<PendingDestroy> s_destroys = new List<PendingDestroy>();

		/// <summary>Set when the game calls Application.Quit; the host then stops and calls <see cref="Quit"/>.</summary>
		public static bool quitRequested { get; internal set; }

		/// <summary>
		/// Runs one frame: advances Time by <paramref name="deltaTime"/> (scaled by Time.timeScale), calls Start once on
		/// newly enabled scripts, then Update, coroutines, LateUpdate and OnGUI on the enabled scripts of
		/// active objects, end-of-frame coroutines, and the destroys that are due; then clears this frame's key and
		/// button presses.
		/// </summary>
		public static void RunFrame(float deltaTime)
		{
			if (s_starting)
				Screen.Restore();
			s_starting = false;
			Time.Advance(deltaTime);
			List<MonoBehaviour> scripts = new List<MonoBehaviour>();
			for (int round = 0; round < 10; round++)
			{
				List<MonoBehaviour> fresh = new List<MonoBehaviour>();
				foreach (MonoBehaviour mb in Scripts())
					if (!mb.m_started && Runs(mb))
						fresh.Add(mb);
				if (fresh.Count == 0)
					break;
				foreach (MonoBehaviour mb in fresh)
					if (!mb.m_started && Runs(mb))
					{
						mb.m_started = true;
						if (Call(mb, "Start") is IEnumerator routine)
							StartCoroutine(mb, routine);
					}
			}
			foreach (MonoBehaviour mb in Scripts())
				if (mb.m_started)
					scripts.Add(mb);

			CallAll(scripts, "Update");
			ResumeCoroutines(false);
			CallAll(scripts, "LateUpdate");
			foreach (Event e in Input.MakeEvents())
			{
				Event.current = e;
				GUI.BeginPass();
				CallAll(scripts, "OnGUI");
			}
			GUI.EndFrame();
			ResumeCoroutines(true);
			RunDestroys();
			Input.EndFrame();
		}

		/// <summary>Sends OnApplicationQuit to every script, saves PlayerPrefs, then destroys every object, the newest first (OnDisable, OnDestroy).</summary>
		public static void Quit()
		{
			CallAll(Scripts(), "OnApplicationQuit");
			PlayerPrefs.Save();
			GameObject[] live = GameObject.s_live.ToArray();
			for (int i = live.Length - 1; i >= 0; i--)
				if (live[i].transform.parent == null)
					live[i].DestroyNow();
			s_coroutines.Clear();
			s_destroys.Clear();
		}

		/// <summary>Sets whether a key is held. A key that goes down counts for GetKeyDown, one that goes up for GetKeyUp, until the frame ends.</summary>
		public static void SetKey(KeyCode key, bool held) { Input.SetKey(key, held); }
		/// <summary>Sets whether a mouse button (0 left, 1 right, 2 middle) is held, as <see cref="SetKey"/>.</summary>
		public static void SetMouseButton(int button, bool held) { Input.SetKey(KeyCode.Mouse0 + button, held); }
		/// <summary>Sets the mouse position in pixels, origin bottom left.</summary>
		public static void SetMousePosition(Vector3 position) { Input.mousePosition = position; }
		/// <summary>Sets the screen size in pixels.</summary>
		public static void SetScreenSize(int width, int height) { Screen.width = width; Screen.height = height; }
		static bool s_starting;
		/// <summary>Starts the screen at this size, or, from the first frame, in the display mode that the player chose in an earlier run in the run folder.</summary>
		public static void StartScreen(int width, int height) { SetScreenSize(width, height); s_starting = true; }
		/// <summary>Sets the display's modes (Screen.resolutions); with none set, the current size is the only one.</summary>
		public static void SetDisplayModes(Resolution[] modes) { Screen.s_modes = modes; }
		/// <summary>The key that types a character on a US keyboard, and whether Shift is needed; None when no key does.</summary>
		public static KeyCode KeyFor(char c, out bool shift) { return Input.KeyFor(c, out shift); }
		/// <summary>Sets Application.dataPath: the folder that holds Resources/ and StreamingAssets/.</summary>
		public static void SetDataPath(string path) { Application.s_dataPath = path; }

		static List<MonoBehaviour> Scripts()
		{
			List<MonoBehaviour> all = new List<MonoBehaviour>();
			foreach (GameObject go in GameObject.s_live.ToArray())
				foreach (Component c in go.m_components)
					if (c is MonoBehaviour mb)
						all.Add(mb);
			return all;
		}

		static bool Runs(MonoBehaviour mb) { return !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy; }

		static void CallAll(List<MonoBehaviour> scripts, string method)
		{
			foreach (MonoBehaviour mb in scripts)
				if (Runs(mb) && Find(mb.GetType(), method) != null)
					Call(mb, method);
		}

		/// <summary>The instance method of that name (any visibility, own or inherited), or null.</summary>
		internal static MethodInfo Find(Type type, string name)
		{
			Dictionary<string, MethodInfo> methods;
			if (!s_methods.TryGetValue(type, out methods))
				s_methods[type] = methods = new Dictionary<string, MethodInfo>();
			MethodInfo found;
			if (!methods.TryGetValue(name, out found))
			{
				for (Type t = type; t != null && found == null; t = t.BaseType)
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
						{
							found = m;
							break;
						}
				methods[name] = found;
			}
			return found;
		}

		/// <summary>Calls a message on a component; an exception is logged, as the engine does, and the loop goes on.</summary>
		internal static object Call(Component c, string name, object arg = null)
		{
			MethodInfo m = Find(c.GetType(), name);
			if (m == null)
				return null;
			try
			{
				return m.Invoke(c, m.GetParameters().Length == 0 ? null : new object[] { arg });
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return null;
			}
		}

		/// <summary>Runs Awake the first time a component's object is active.</summary>
		internal static void Awaken(Component c)
		{
			if (c.m_awoken)
				return;
			c.m_awoken = true;
			Call(c, "Awake");
		}

		/// <summary>After a change that may have switched the object's activeInHierarchy, sends Awake/OnEnable or OnDisable below it.</summary>
		internal static void ActiveChanged(GameObject go, bool was)
		{
			bool now = go.activeInHierarchy;
			if (go.m_live && was != now)
				Activate(go, now);
		}

		static void Activate(GameObject go, bool on)
		{
			foreach (Component c in go.m_components.ToArray())
			{
				if (c is Transform || c.m_destroyed)
					continue;
				if (on)
					Awaken(c);
				if (c is Behaviour b && b.enabled && !c.m_destroyed)
					Call(c, on ? "OnEnable" : "OnDisable");
				if (!on)
					StopCoroutines(c);
			}
			foreach (Transform child in go.transform.m_children.ToArray())
				if (child.gameObject.activeSelf)
					Activate(child.gameObject, on);
		}

		/// <summary>Puts a copied tree into the scene and wakes its active part.</summary>
		internal static void MakeLive(GameObject root)
		{
			MarkLive(root);
			if (root.activeInHierarchy)
				Activate(root, true);
		}

		static void MarkLive(GameObject go)
		{
			go.m_live = true;
			GameObject.s_live.Add(go);
			foreach (Transform child in go.transform.m_children)
				MarkLive(child.gameObject);
		}

		/// <summary>Copies the serialised fields (public, [SerializeField] or an auto-property's, not [NonSerialized]) of a component;
		/// references to objects of the copied tree point to their copies, lists and arrays are copied.</summary>
		internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.Name.EndsWith(">k__BackingField")) && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly && Serialisable(f.FieldType))
						f.SetValue(to, CopyValue(f.GetValue(from), map));
		}

		static bool Serialisable(Type type)
		{
			if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType || typeof(Object).IsAssignableFrom(type))
				return true;
			if (type.IsArray)
				return type.GetArrayRank() == 1 && Serialisable(type.GetElementType());
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return Serialisable(type.GetGenericArguments()[0]);
			return type.IsClass && (type.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(type) && (type.Namespace == null || !type.Namespace.StartsWith("System"));
		}

		static object CopyValue(object value, Dictionary<Object, Object> map)
		{
			if (value is Object o)
				return map.TryGetValue(o, out Object copy) ? copy : o;
			if (value is Array a)
			{
				Array copy = (Array)a.Clone();
				for (int i = 0; i < copy.Length; i++)
					copy.SetValue(CopyValue(copy.GetValue(i), map), i);
				return copy;
			}
			if (value is IList list && value.GetType().IsGenericType)
			{
				IList copy = (IList)Activator.CreateInstance(value.GetType());
				foreach (object item in list)
					copy.Add(CopyValue(item, map));
				return copy;
			}
			return value;
		}

		internal static void ScheduleDestroy(Object obj, float t)
		{
			if (obj != null)
				s_destroys.Add(new PendingDestroy { obj = obj, at = Time.time + t });
		}

		static void RunDestroys()
		{
			foreach (PendingDestroy d in s_destroys.ToArray())
				if (d.at <= Time.time)
				{
					s_destroys.Remove(d);
					if (d.obj != null)
						d.obj.DestroyNow();
				}
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine co = new Coroutine { m_routine = routine, m_owner = owner };
			if (routine == null)
			{
				co.m_done = true;
				return co;
			}
			s_coroutines.Add(co);
			Step(co);
			return co;
		}

		static void Step(Coroutine co)
		{
			try
			{
				if (!co.m_routine.MoveNext())
				{
					co.m_done = true;
					return;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				co.m_done = true;
				return;
			}
			object wait = co.m_routine.Current;
			if (wait is IEnumerator nested)
				wait = StartCoroutine(co.m_owner, nested);
			else if (wait is WaitForSeconds w)
				co.m_resumeAt = Time.time + w.m_seconds;
			co.m_wait = wait;
			co.m_frame = Time.frameCount;
		}

		/// <summary>Resumes the coroutines whose wait is over: a frame for null, the time for WaitForSeconds,
		/// the end of the frame for WaitForEndOfFrame, the end of a nested coroutine, a finished download.</summary>
		static void ResumeCoroutines(bool endOfFrame)
		{
			foreach (Coroutine co in s_coroutines.ToArray())
			{
				if (co.m_done || co.m_owner.m_destroyed)
					continue;
				object wait = co.m_wait;
				bool ready;
				if (wait is WaitForEndOfFrame)
					ready = endOfFrame;
				else if (endOfFrame || co.m_frame >= Time.frameCount)
					ready = false;
				else if (wait is WaitForSeconds)
					ready = Time.time >= co.m_resumeAt;
				else if (wait is Coroutine nested)
					ready = nested.m_done;
				else if (wait is WWW www)
					ready = www.isDone;
				else
					ready = true;
				if (ready)
					Step(co);
			}
			s_coroutines.RemoveAll(co => co.m_done || co.m_owner.m_destroyed);
		}

		internal static void StopCoroutines(Component owner)
		{
			foreach (Coroutine co in s_coroutines)
				if (co.m_owner == owner)
					co.m_done = true;
		}
	}

	/// <summary>Frame time, advanced by the frame loop.</summary>
	public static class Time
	{
		static readonly Stopwatch s_clock = Stopwatch.StartNew();

		/// <summary>Seconds of game time since the start (scaled).</summary>
		public static float time { get; private set; }
		/// <summary>Scaled seconds of the current frame.</summary>
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float timeScale { get; set; } = 1f;
		public static int frameCount { get; private set; }
		public static int captureFramerate { get; set; }
		/// <summary>Real seconds since the process started.</summary>
		public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }

		internal static void Advance(float delta)
		{
			frameCount++;
			unscaledDeltaTime = delta;
			deltaTime = delta * timeScale;
			time += deltaTime;
		}
	}

	/// <summary>Keys and buttons; KeyCode.Mouse0..6 are the mouse buttons.</summary>
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon = 59, Equals = 61,
		LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
		Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
	}

	/// <summary>Keyboard and mouse state that the host sets through EngineLoop.</summary>
	public static class Input
	{
		static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

		public static Vector3 mousePosition { get; internal set; }
		public static int touchCount { get { return 0; } }
		public static bool anyKey { get { return s_held.Count > 0; } }
		public static bool anyKeyDown { get { return s_down.Count > 0; } }

		public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return s_up.Contains(key); }
		public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

		internal static void SetKey(KeyCode key, bool held)
		{
			if (held && s_held.Add(key))
				s_down.Add(key);
			else if (!held && s_held.Remove(key))
				s_up.Add(key);
		}

		internal static void EndFrame()
		{
			s_down.Clear();
			s_up.Clear();
		}

		// The signs of a US keyboard: the keys, what each types, and what it types with Shift.
		static readonly KeyCode[] s_signKeys =
		{
			KeyCode.BackQuote, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7,
			KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Minus, KeyCode.Equals, KeyCode.LeftBracket, KeyCode.RightBracket,
			KeyCode.Backslash, KeyCode.Semicolon, KeyCode.Quote, KeyCode.Comma, KeyCode.Period, KeyCode.Slash, KeyCode.Space
		};
		const string SignsPlain = "`1234567890-=[]\\;',./ ";
		const string SignsShifted = "~!@#$%^&*()_+{}|:\"<>? ";

		/// <summary>The character a key types: letters (capitals with Shift), digits and signs (shifted with Shift), space.</summary>
		static char Character(KeyCode k, EventModifiers mods)
		{
			bool shift = (mods & EventModifiers.Shift) != 0;
			if (k >= KeyCode.A && k <= KeyCode.Z)
				return (char)(shift ? 'A' + (k - KeyCode.A) : 'a' + (k - KeyCode.A));
			int i = Array.IndexOf(s_signKeys, k);
			return i < 0 ? '\0' : shift ? SignsShifted[i] : SignsPlain[i];
		}

		internal static KeyCode KeyFor(char c, out bool shift)
		{
			shift = char.IsUpper(c) || SignsShifted.IndexOf(c) >= 0 && SignsPlain.IndexOf(c) < 0;
			if (char.ToLowerInvariant(c) >= 'a' && char.ToLowerInvariant(c) <= 'z')
				return KeyCode.A + (char.ToLowerInvariant(c) - 'a');
			int i = shift ? SignsShifted.IndexOf(c) : SignsPlain.IndexOf(c);
			return i < 0 ? KeyCode.None : s_signKeys[i];
		}

		/// <summary>The GUI events of this frame: one for each key or button press and release, then a repaint.</summary>
		internal static List<Event> MakeEvents()
		{
			EventModifiers mods = EventModifiers.None;
			if (GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift))
				mods |= EventModifiers.Shift;
			if (GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl))
				mods |= EventModifiers.Control;
			if (GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt))
				mods |= EventModifiers.Alt;
			Vector2 mouse = new Vector2(mousePosition.x, Screen.height - mousePosition.y);
			List<Event> events = new List<Event>();
			foreach (KeyCode k in s_down)
				events.Add(k >= KeyCode.Mouse0
					? new Event { type = EventType.MouseDown, button = k - KeyCode.Mouse0, mousePosition = mouse, modifiers = mods }
					: new Event { type = EventType.KeyDown, keyCode = k, character = Character(k, mods), mousePosition = mouse, modifiers = mods });
			foreach (KeyCode k in s_up)
				events.Add(k >= KeyCode.Mouse0
					? new Event { type = EventType.MouseUp, button = k - KeyCode.Mouse0, mousePosition = mouse, modifiers = mods }
					: new Event { type = EventType.KeyUp, keyCode = k, mousePosition = mouse, modifiers = mods });
			events.Add(new Event { type = EventType.Repaint, mousePosition = mouse, modifiers = mods });
			return events;
		}
	}

	/// <summary>A screen mode.</summary>
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
		public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
	}

	/// <summary>The screen, of a size the host sets; the display mode the game sets is kept in persistentDataPath/Screen.json, as the engine keeps it between runs.</summary>
	public static class Screen
	{
		public static int width { get; internal set; } = 1280;
		public static int height { get; internal set; } = 720;
		public static float dpi { get { return 96f; } }
		public static bool fullScreen { get; set; }
		public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
		internal static Resolution[] s_modes;
		/// <summary>The display's modes, as the host set them, else the current size alone.</summary>
		public static Resolution[] resolutions { get { return s_modes != null && s_modes.Length > 0 ? (Resolution[])s_modes.Clone() : new Resolution[] { currentResolution }; } }

		static string KeptPath { get { return Path.Combine(Application.persistentDataPath, "Screen.json"); } }

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate = 0)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
			File.WriteAllText(KeptPath, JsonSerializer.Serialize(new[] { width, height, fullscreen ? 1 : 0 }));
		}

		/// <summary>Takes the kept display mode, if there is one.</summary>
		internal static void Restore()
		{
			if (!File.Exists(KeptPath))
				return;
			int[] mode = JsonSerializer.Deserialize<int[]>(File.ReadAllText(KeptPath));
			width = mode[0];
			height = mode[1];
			fullScreen = mode[2] == 1;
		}
	}

	public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer }

	public enum SystemLanguage { ChineseSimplified, English, French, German, Polish, Russian }

	public enum LogType { Error, Warning, Log, Exception }

	/// <summary>The running program: its folders, platform and language.</summary>
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		internal static string s_dataPath = Path.Combine(AppContext.BaseDirectory, "Assets");
		static LogCallback s_logCallback;
		static bool s_inLogCallback;

		/// <summary>The folder that holds Resources/ and StreamingAssets/ (set by the host).</summary>
		public static string dataPath { get { return s_dataPath; } }
		public static string streamingAssetsPath { get { return Path.Combine(s_dataPath, "StreamingAssets"); } }
		/// <summary>A writable folder under the run folder.</summary>
		public static string persistentDataPath
		{
			get
			{
				string path = Path.Combine(Environment.CurrentDirectory, "persistent");
				Directory.CreateDirectory(path);
				return path;
			}
		}
		public static RuntimePlatform platform
		{
			get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer; }
		}
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static int targetFrameRate { get; set; }

		/// <summary>Asks the host to stop (see EngineLoop.quitRequested).</summary>
		public static void Quit() { EngineLoop.quitRequested = true; }
		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }
		/// <summary>Sets the one handler that gets every log message.</summary>
		public static void RegisterLogCallback(LogCallback handler) { s_logCallback = handler; }

		/// <summary>Hands a message to the log callback; what the callback itself logs is not handed back to it.</summary>
		internal static void Log(string message, string stackTrace, LogType type)
		{
			if (s_logCallback == null || s_inLogCallback)
				return;
			s_inLogCallback = true;
			try
			{
				s_logCallback(message, stackTrace, type);
			}
			finally
			{
				s_inLogCallback = false;
			}
		}
	}

	/// <summary>Settings kept in a file (persistentDataPath/PlayerPrefs.json), written by Save and on quit.</summary>
	public static class PlayerPrefs
	{
		class Store
		{
			public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
			public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
			public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
		}

		static Store s_store;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

		static Store Prefs
		{
			get
			{
				if (s_store == null)
					s_store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();
				return s_store;
			}
		}

		public static bool HasKey(string key) { return Prefs.Ints.ContainsKey(key) || Prefs.Floats.ContainsKey(key) || Prefs.Strings.ContainsKey(key); }
		public static void DeleteKey(string key) { Prefs.Ints.Remove(key); Prefs.Floats.Remove(key); Prefs.Strings.Remove(key); }
		public static void DeleteAll() { s_store = new Store(); }
		public static void SetInt(string key, int value) { DeleteKey(key); Prefs.Ints[key] = value; }
		public static void SetFloat(string key, float value) { DeleteKey(key); Prefs.Floats[key] = value; }
		public static void SetString(string key, string value) { DeleteKey(key); Prefs.Strings[key] = value; }
		public static int GetInt(string key, int defaultValue = 0) { int v; return Prefs.Ints.TryGetValue(key, out v) ? v : defaultValue; }
		public static float GetFloat(string key, float defaultValue = 0f) { float v; return Prefs.Floats.TryGetValue(key, out v) ? v : defaultValue; }
		public static string GetString(string key, string defaultValue = "") { string v; return Prefs.Strings.TryGetValue(key, out v) ? v : defaultValue; }
		public static void Save() { File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs)); }
	}

	/// <summary>Graphics quality levels: names and the current one, kept with the player's settings as the engine keeps it; nothing is rendered.</summary>
	public static class QualitySettings
	{
		public static string[] names { get { return new string[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; } }
		const string LevelKey = "UnityGraphicsQuality";
		public static int GetQualityLevel() { return Mathf.Clamp(PlayerPrefs.GetInt(LevelKey, 3), 0, names.Length - 1); }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { PlayerPrefs.SetInt(LevelKey, Mathf.Clamp(index, 0, names.Length - 1)); }
		public static float shadowDistance { get; set; } = 150f;
	}

	/// <summary>The profiler switch; nothing is profiled.</summary>
	public static class Profiler
	{
		public static bool enabled { get; set; }
	}
}


// Namespaces that the game's scripts import without using a type from them.
namespace UnityEngine.EventSystems
{
	static class NamespaceMarker { }
}

namespace UnityEngine.SocialPlatforms
{
	static class NamespaceMarker { }
}
