using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

// The engine stand-in's scene and clock are process-wide: tests that run frames must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Game.Tests.GameScene.LeavesWhatItFound]

namespace Game.Tests
{
	/// <summary>
	/// The scene the host example builds, started by frames as the engine starts it, for a test to play
	/// through as a player does; Dispose leaves the engine stand-in's scene and the game's statics as
	/// they were found.
	/// <code>using (GameScene scene = GameScene.Start(frontEnd: true)) { scene.Click("Image Button Single Player"); ... }</code>
	/// </summary>
	public sealed class GameScene : IDisposable
	{
		/// <summary>A static field of the game as it was found, with the items of the collection it held.</summary>
		sealed class SavedStatic
		{
			public FieldInfo Field;
			public object Value;
			public Array Elements;
			public List<object> Items;
			public object Copy;
		}

		static readonly List<GameObject> live = (List<GameObject>)typeof(GameObject).GetField("s_live", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
		static readonly Dictionary<string, UnityEngine.Object> assets = (Dictionary<string, UnityEngine.Object>)typeof(Resources).GetField("s_loaded", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

		/// <summary>
		/// What a test finds: the engine stand-in's scene, the assets it has loaded (which the game changes in place, as
		/// a material's texture), its settings, and the statics of the game's classes.
		/// </summary>
		sealed class Found
		{
			readonly HashSet<GameObject> objects = new HashSet<GameObject>(live);
			readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>(assets);
			public readonly List<SavedStatic> Statics = SaveStatics(false);
			readonly int captureFramerate = Time.captureFramerate, width = Screen.width, height = Screen.height;
			readonly bool quitRequested = EngineLoop.quitRequested;

			/// <summary>
			/// Destroys what was made since (scripts get OnDisable and OnDestroy, as when the engine unloads a scene, but
			/// nothing is quit or saved), then puts back the statics, the assets and the settings.
			/// </summary>
			public void Restore()
			{
				foreach (GameObject go in live.ToArray())
					if (!objects.Contains(go) && go != null && (go.transform.parent == null || objects.Contains(go.transform.parent.gameObject)))
						UnityEngine.Object.DestroyImmediate(go);
				foreach (SavedStatic saved in Statics)
				{
					if (!saved.Field.IsInitOnly)
						saved.Field.SetValue(null, WithHandlersOfPreciseClasses(saved));
					if (saved.Elements != null)
						Array.Copy(saved.Elements, (Array)saved.Value, saved.Elements.Length);
					if (saved.Items != null)
						Refill(saved.Value, saved.Items);
					if (saved.Copy != null)
						foreach (FieldInfo field in Fields(saved.Value.GetType()))
							field.SetValue(saved.Value, field.GetValue(saved.Copy));
				}
				assets.Clear();
				foreach (KeyValuePair<string, UnityEngine.Object> asset in loaded)
					assets.Add(asset.Key, asset.Value);
				Time.captureFramerate = captureFramerate;
				EngineLoop.SetScreenSize(width, height);
				typeof(EngineLoop).GetProperty("quitRequested").SetValue(null, quitRequested);
			}
		}

		readonly Found found = new Found();

		GameScene() { }

		/// <summary>Leaves after each test what it found, but the statics of classes with a static constructor (GameScene puts those back too).</summary>
		[AttributeUsage(AttributeTargets.Assembly)]
		public sealed class LeavesWhatItFoundAttribute : BeforeAfterTestAttribute
		{
			Found found;

			public override void Before(MethodInfo methodUnderTest)
			{
				// as the host, the run folder is the player's documents folder (where My Games/ is), before the game's statics read it
				Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Environment.CurrentDirectory);
				found = new Found();
			}
			public override void After(MethodInfo methodUnderTest) { found.Restore(); }
		}

		/// <summary>
		/// Builds the host's scene and runs frames until the front end's main menu is up (<paramref name="frontEnd"/>)
		/// or the default start, the shipped map, is running: with <paramref name="testFactions"/>, as the host's
		/// testfactions puts them on ScenarioTest, a game of those factions.
		/// </summary>
		public static GameScene Start(bool frontEnd = false, string[] testFactions = null)
		{
			EngineLoop.SetDataPath(ShippedData.AssetsPath);
			GameScene scene = new GameScene();
			try
			{
				EngineLoop.StartScreen(1280, 720);
				Time.captureFramerate = 60;
				AppController.SkipFrontEnd = !frontEnd;
				AppController.UseDemoFrontEnd = false;
				AppController.Instance = null;
				// The same draws each time, whatever ran before, so that a custom game's map and starts are the same in every run.
				UnityEngine.Random.seed = 3;
				GameController.GameRandom = new Cydato.FastRandom(3);
				GameController.LocalRandom = new Cydato.FastRandom(3);

				// The scene: objects that the game's code looks up by name, with their inspector values.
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
				GameObject testScripts = new GameObject("Test Scripts");
				if (testFactions != null)
					testScripts.AddComponent<ScenarioTest>().FactionIDs = testFactions.ToList();
				GameObject uiObjects = new GameObject("UIObjects");
				uiObjects.AddComponent<PlayerSettings>().LanguageCode = "";
				uiObjects.AddComponent<GUIManager>();
				uiObjects.AddComponent<FileBrowser>();
				uiObjects.AddComponent<AppController>();

				UIManager.Screen screen = frontEnd ? UIManager.Screen.FE_MainMenu : UIManager.Screen.Game;
				scene.Frames(1);
				scene.found.Statics.AddRange(SaveStatics(true));
				for (int i = 0; i < 600 && (UIManager.CurrentScreen != screen || UIManager.NextScreen != screen || UIManager.FadeActive); i++)
					scene.Frames(1);
				if (UIManager.CurrentScreen != screen)
					throw new InvalidOperationException("the game did not reach " + screen + " but " + UIManager.CurrentScreen);
				return scene;
			}
			catch
			{
				scene.Dispose();
				throw;
			}
		}

		/// <summary>
		/// A custom game begun as a player begins it: Single Player, Custom Game, Play on the map screen,
		/// Play on the faction screen (GameController.BeginGame); with the fog of war set off (as the
		/// console's FogOfWar Off does) every faction knows every other from the start; the map size, when given, chosen
		/// on the map screen.
		/// </summary>
		public static GameScene BeginCustomGame(bool fogOfWar = true, string mapSize = null)
		{
			GameScene scene = GameScene.Start(frontEnd: true);
			try
			{
				PlayerSettings.Instance.fogOfWar = fogOfWar;
				scene.Click("Image Button Single Player");
				scene.Frames(90);
				scene.Click("Image Button3");
				scene.Frames(90);
				if (mapSize != null)
					GameObject.Find("Drop Down MapSize").GetComponent<UIPopupList>().value = mapSize;
				scene.Click("Image Button PlayGame");
				scene.Frames(90);
				scene.Click("Image Button PlayGame");
				scene.Frames(200);
				Assert.Equal(1, GameController.CurrentTurn);
				return scene;
			}
			catch
			{
				scene.Dispose();
				throw;
			}
		}

		/// <summary>Runs that many frames of 1/60 s.</summary>
		public void Frames(int count)
		{
			for (int i = 0; i < count; i++)
				EngineLoop.RunFrame(1f / 60f);
		}

		/// <summary>Clicks the active object of that name as the UI kit does, then runs a frame.</summary>
		public void Click(string name)
		{
			Click(name, 1);
		}

		/// <summary>Clicks the n-th (from 1, in scene order, as the host's NAME#N) active object of that name, then runs a frame.</summary>
		public void Click(string name, int n)
		{
			GameObject target = live.Where(go => go.name == name && go.activeInHierarchy).Skip(n - 1).FirstOrDefault();
			if (target == null)
				throw new InvalidOperationException("no active object " + name + " #" + n);
			UICamera.Click(target);
			Frames(1);
		}

		/// <summary>
		/// End Turn (clicked with the mouse, or a finger of that index), yes to the questions asked first (no research set,
		/// armies without orders…), and frames until the next turn is the player's.
		/// </summary>
		public void EndTurn(int touchId = -1)
		{
			int turn = GameController.CurrentTurn;
			UICamera.Click(GameObject.Find("Image Button EndTurn"), touchId);
			Frames(6);
			for (int i = 0; i < 3 && GameObject.Find("Image Button PaperTick") != null; i++)
			{
				Click("Image Button PaperTick");
				Frames(5);
			}
			for (int i = 0; i < 8000 && !(GameController.CurrentTurn > turn && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && UIManager.CurrentScreen == UIManager.Screen.Game); i++)
				Frames(1);
			Frames(60);
		}

		/// <summary>
		/// The console's AIControl hands the player's faction to the computer, End Turn is clicked, and frames run, any
		/// message ticked, until <paramref name="done"/> (or 40000 frames).
		/// </summary>
		public void HandToTheComputerUntil(Player player, Func<bool> done)
		{
			Assert.True(CommandManager.ProcessCommand("AIControl " + player.Faction.ShortName));
			Click("Image Button EndTurn");
			for (int i = 0; i < 40000 && !done(); i++)
			{
				if (GameObject.Find("Image Button PaperTick") != null)
					Click("Image Button PaperTick");
				Frames(1);
			}
		}

		/// <summary>On the town's Recruit tab: the first two kinds of unit, one each.</summary>
		public void RecruitTwoKinds()
		{
			for (int card = 0; card < 2; card++)
			{
				Click("Recruitable Type Card " + card);
				Frames(30);
				Click("Image Button BuildUnit");
				Frames(30);
			}
		}

		/// <summary>Presses the key for one frame and releases it over the next.</summary>
		public void Key(KeyCode key)
		{
			EngineLoop.SetKey(key, true);
			Frames(1);
			EngineLoop.SetKey(key, false);
			Frames(1);
		}

		/// <summary>Destroys what the test made and puts back the game's statics, the loaded assets and the engine's settings as found.</summary>
		public void Dispose()
		{
			found.Restore();
		}

		/// <summary>
		/// The static fields of the game's classes that have (<paramref name="precise"/>) or have not a static
		/// constructor of their own. Those run when first used, as they read what the game has set up by then: they
		/// are saved after the first frame, once AppController has started. The others may run at any time, and run here.
		/// </summary>
		static List<SavedStatic> SaveStatics(bool precise)
		{
			List<SavedStatic> saved = new List<SavedStatic>();
			foreach (Type type in typeof(AppController).Assembly.GetTypes())
			{
				if (type.ContainsGenericParameters || Precise(type) != precise)
					continue;
				try
				{
					RuntimeHelpers.RunClassConstructor(type.TypeHandle);
				}
				catch (TypeInitializationException)
				{
					continue;
				}
				foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsLiteral || field.IsDefined(typeof(ThreadStaticAttribute), false))
						continue;
					object value = field.GetValue(null);
					SavedStatic s = new SavedStatic { Field = field, Value = value };
					if (value is Array array)
						s.Elements = (Array)array.Clone();
					else if (Adder(value) != null)
						s.Items = ((System.Collections.IEnumerable)value).Cast<object>().ToList();
					else if (Plain(value))
						s.Copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
					saved.Add(s);
				}
			}
			return saved;
		}

		/// <summary>
		/// Whether the value is an object of the game that holds only plain values, as a random number generator
		/// does: its values are put back too.
		/// </summary>
		static bool Plain(object value)
		{
			Type type = value?.GetType();
			return type != null && type.IsClass && type.Assembly == typeof(AppController).Assembly && !(value is Delegate)
				&& Fields(type).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum);
		}

		static IEnumerable<FieldInfo> Fields(Type type)
		{
			for (; type != null && type != typeof(object); type = type.BaseType)
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					yield return field;
		}

		/// <summary>Whether the class has a static constructor of its own.</summary>
		static bool Precise(Type type)
		{
			return type.TypeInitializer != null && (type.Attributes & TypeAttributes.BeforeFieldInit) == 0;
		}

		/// <summary>
		/// The value found, with the handlers that a class with a static constructor has added since: it adds
		/// them in its static constructor, once a process.
		/// </summary>
		static object WithHandlersOfPreciseClasses(SavedStatic saved)
		{
			Delegate value = saved.Value as Delegate;
			if (saved.Field.GetValue(null) is Delegate now)
				foreach (Delegate handler in now.GetInvocationList())
					for (Type type = handler.Method.DeclaringType; type != null; type = type.DeclaringType)
						if (Precise(type))
						{
							if (value == null || !value.GetInvocationList().Contains(handler))
								value = Delegate.Combine(value, handler);
							break;
						}
			return value ?? saved.Value;
		}

		/// <summary>
		/// How items are put into a collection whose items can be changed (its Add, or a queue's Enqueue, or a stack's
		/// Push), or null for any other value.
		/// </summary>
		static MethodInfo Adder(object value)
		{
			Type type = value?.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>));
			if (type != null)
				return (bool)type.GetProperty("IsReadOnly").GetValue(value) ? null : type.GetMethod("Add");
			Type generic = value != null && value.GetType().IsGenericType ? value.GetType().GetGenericTypeDefinition() : null;
			return generic == typeof(Queue<>) ? value.GetType().GetMethod("Enqueue") : generic == typeof(Stack<>) ? value.GetType().GetMethod("Push") : null;
		}

		static void Refill(object collection, List<object> items)
		{
			MethodInfo add = Adder(collection);
			collection.GetType().GetMethod("Clear", Type.EmptyTypes).Invoke(collection, null);
			// a stack lists its items from the top
			foreach (object item in add.Name == "Push" ? Enumerable.Reverse(items) : items)
				add.Invoke(collection, new[] { item });
		}
	}

	/// <summary>The tests that play in the engine stand-in's one scene.</summary>
	[CollectionDefinition("Game world", DisableParallelization = true)]
	public class GameWorldCollection
	{
	}
}
