using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Effects;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Debug = UnityEngine.Debug;
using Screen = UnityEngine.Screen;
using Cydato;

/// <summary>
/// Top-level object intended to be the parent of all other objects in the game hierarchy.
/// 
/// Per Unity documentation, all objects in scene need an 'Active' affecting gameobject
/// to get Start/Update messages.  This component needs the same.  
/// </summary>
public class AppController : MonoBehaviour
{
	/// <summary>
	/// Used to build buildIDString for every build type.
	/// </summary>
	public const string ReleaseDate = "2 September 2019";

	public static string MapName = "China";
	public static SeasonType StartSeason = SeasonType.Spring;
	/// <summary>
	/// When true, start-up loads the map straight away and skips the menus.
	/// </summary>
	public static bool SkipFrontEnd = true;
	public static bool UseDemoFrontEnd = true;

	// This will only be used if the game finds no existing stored setting -> first time playing
	[HideInInspector] public static int DefaultDifficultyLevel = 1;

	/// <summary>
	/// Set again by SetBuildID during Init depending on the build flags.
	/// </summary>
	public static string buildIDString = "Release " + ReleaseDate;

	public static AppController Instance;

	public bool PRCVersion;
	public bool ChineseGovernmentReviewVersion;
	/// <summary>
	/// Chooses the WeGame backend; otherwise Init picks Steam.
	/// </summary>
	public bool UseWeGame; // use the WeGame backend instead of Steam

	float lastCallTime;

	public delegate void Invocation(object obj);

	/// <summary>
	/// Filled from any thread and drained on the main thread in Update; every access locks the
	/// list.
	/// </summary>
	private static List<Pair<Invocation, object>> pendingInvocations = 
		new List<Pair<Invocation, object>>();

    public static void TestAndCreate()
    {
        // If needed:
        //  create AppController singleton on the UI objects
        if (Instance == null)
        {
            // Assumes a "UIObjects" object is in the scene; without one, Find returns null and
            // AddComponent fails.
            GameObject uiObjects = GameObject.Find("UIObjects");
            Instance = uiObjects.AddComponent<AppController>();

            Debug.Log("App Controller Created");
        }
    }

    /// <summary>
    /// Means to make it easier for non-main-thread work to evaluate tasks on the main thread.
    /// </summary>
	public static void InvokeOnMainThread(Invocation action, object param)
	{
		// Callers may be on worker threads, so adds are locked against the drain in Update.
		lock (pendingInvocations)
		{
			pendingInvocations.Add(new Pair<Invocation, object>(action, param));
		}
	}

	/// <summary>
	/// Assure that critical game info is saved upon termination.
	/// This routine serves the same basic purpose as DataHelper and MyDebug OnQuit.
	/// </summary>
	public static void DoQuitHousekeeping()
	{
		// Advice history and prefs are saved before the backend shuts down and before logging
		// stops.
		Advisor.SaveAdviceHistory();
		PlayerPrefs.Save();
		BackEndManager.OnQuit();
		MyDebug.SetPlaying(false);
		Debug.Log("Application quit or stopped playing");
		MyDebug.OnQuit();
	}

	public static bool LanguageEnabled(string langCode)
	{
		// The PRC build only allows Simplified Chinese; the check is skipped when there is no
		// instance yet.
		if (Instance != null && Instance.PRCVersion)
		{
			return (langCode == "sc");
		}

		return true;
	}

	public static bool MPEnabled()
	{
		return true;
	}

	public static bool MapEditorEnabled()
	{
		return true;
	}

	public static bool ScenarioEnabled(string scenName)
	{
		return true;
	}

	public static bool TextAvailable(DateTime dt)
	{
		// Assumes PlayerSettings.Instance already exists.
		string langCode = PlayerSettings.Instance.LanguageCode;

		if (langCode == "en" || langCode == string.Empty)
		{
			// English (or empty); we have everything
			return true;
		}

		// This is the game's freeze date.
		if (dt.CompareTo(new DateTime(2018, 10, 24)) <= 0)
			return true;

		return false;
	}

    /// <summary>
    /// When the game begins, if we're in a special pre-launch build, 
    /// do some modifications.
    /// </summary>
	public void SpecialBuildOnNewGameStarted()
	{
		if (ChineseGovernmentReviewVersion)
		{
			// Assumes there is a human player; Find returns null if there is none.
			var player = Player.Players.Find(x => x.IsHuman);

			player.AddMoney(IncomeSummary.Source.Starting, 500000);

			// Give the player all techs
			foreach (var tech in Technology.Items)
			{
				// Only techs whose static requirements the player meets are granted.
				if (!player.TechManager.HasTechnology(tech) && tech.StaticRequirements.Met(player))
				{
					player.TechManager.AddTechnology(tech, TechManager.InventionRecord.InventionMethod.Invented);
				}
			}
		}
	}

	public static bool UseChineseLogo()
	{
		// The PRC version uses the Chinese logo
		if (AppController.Instance.PRCVersion)
		{
			return true;
		}

		return false;
	}

	public static bool UsePRCFactionSymbols()
	{
		if (AppController.Instance.ChineseGovernmentReviewVersion)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Determine if the current version should use the Simplified Chinese text
	/// </summary>
	public static bool UsePRCText()
	{
		if (AppController.Instance.PRCVersion)
		{
			return true;
		}

		return false;
	}

	public static bool IsPRCVersion()
	{
		if (Instance == null)
			return false;
		return Instance.PRCVersion;
	}

	public static bool MayUseRoyalCourt()
	{
		return HasDLC("Three Kingdoms");
	}

	#region DLC
	/// <summary>
	/// Only the two known names reach the backend; any other name is logged and reported as not
	/// owned.
	/// </summary>
	public static bool HasDLC(string name)
	{

		// Since this could be called before the DLC names are set up,
		// do a check for names

		if (name == "Genghis")
			return BackEndManager.HasDLC(name);

		if (name == "Three Kingdoms")
			return BackEndManager.HasDLC(name);

		MyDebug.Error("Progress", "Querying for unknown DLC " + name);

		return false;
	}

	public static string GetOwnedDLCString()
	{
		string tooltip = string.Empty;
		if (HasDLC("Genghis"))
			tooltip = "Genghis";

		// If both are owned, the second overwrites the first, so only one name is returned.
		if (HasDLC("Three Kingdoms"))
			tooltip = "Three Kingdoms";

		return tooltip;
	}

	public static string GetAllDLCString()
	{
		string tooltip = "Genghis";

		return tooltip;
	}

	#endregion

	#region Unity callbacks

	void Awake()
	{
		// Singleton
		if (Instance == null)
			Instance = this;
		else if (Instance != this)
		{
			Debug.LogError("More than one AppController, deleting second instance");
			// Only this component is removed; its GameObject stays.
			Destroy(this);
			return;
		}

	}

	void Start()
	{
		Init();
	}

    /// <summary>
    /// Main update loop.
    /// </summary>
	void Update()
	{
        // Update the timer
		float deltaTime = 0;
		float newTime = Time.realtimeSinceStartup;
		// The first frame has no previous time, so its delta is 0.
		if (lastCallTime != 0)
			deltaTime = newTime - lastCallTime;
		lastCallTime = newTime;

		// While capturing, a fixed step per frame keeps the recording in step with game time.
		if (Time.captureFramerate != 0)
			deltaTime = 1.0f / Time.captureFramerate;

		if (UIManager.MapDisplayEnabled)
		{
			GameController.Update();
			GameWorldController.Update(deltaTime);
			FadeManager.instance.Update();
		}

		if (GameController.IsMultiPlayer && !UIManager.InFrontEnd())
			MPHUD.Update();

		// Check game-level backend states
		BackEndManager.Update();

		// Process any method invocations that were queued from threads
		lock (pendingInvocations)
		{
			// The lock is held while callbacks run, so a callback that queues more work on another
			// thread blocks until the queue is empty; one queued from the same thread runs in this
			// same loop.
			while (pendingInvocations.Count > 0)
			{
				Pair<Invocation, object> pair = pendingInvocations[0];
				pendingInvocations.RemoveAt(0);
				// Items run in the order they were queued.
				pair.first(pair.second);
			}
		}
	}

	// Called after all Updates
	public void LateUpdate()
	{
		if (UIManager.MapDisplayEnabled)
		{
			GameWorldController.LateUpdate();
		}
	}

	void OnApplicationQuit()
	{
		DoQuitHousekeeping();
	}

	void OnApplicationFocus(bool gained)
	{
		if (gained)
		{
			// Regaining focus may have lost GPU textures, so the soldier sprites are told to check
			// them.
			SoldierSpriteManager.OnTexturesPossiblyLost();
		}
	}

	#endregion

	void Init()
	{
		// Turn on profiler
		// http://unity3d.com/support/documentation/ScriptReference/Profiler.html
		// http://docs.unity3d.com/Documentation/Manual/BestPracticeUnderstandingPerformanceInUnity3.html
		Profiler.enabled = true;

		// Setup logging
		MyDebug.SetPlaying(true);
		MyDebug.Init();
		
		Application.targetFrameRate = 60;


		// Set build ID
		SetBuildID();

		// SetBuildID must run before this, since it reads the build flags that were set in the
		// inspector.
		if (ChineseGovernmentReviewVersion)
		{
			DefaultDifficultyLevel = 0;
		}

		QualityManager.InitGame();

		UIManager.SetUIScaleForScreenSize(Screen.height);

        // Mod paths must be registered before data loading so that mod resources are found.
        InitModPaths();

		DataHelper.LoadDataPreGameStart();

		GameWorldController.Init();
		CreateHUD.Init();

		// None is only a placeholder; both branches below replace it.
		BackEndManager.Service serviceToUse = BackEndManager.Service.None;

        // Test if we need a service
        // WeGame -> local store, Other -> Steam
        if (UseWeGame)
        {
            serviceToUse = BackEndManager.Service.WeGame;
        }
        else
        {
            serviceToUse = BackEndManager.Service.Steam;
        }
				
		BackEndManager.Init(serviceToUse);

        // Get things moving on information retrieval over the backend
		var workshop = BackEndManager.GetWorkshopInterface();
		// Not every backend has a workshop, so it may be null.
		if (workshop != null)
		{
			workshop.BeginGettingItemInformation();
		}

		if (SkipFrontEnd)
		{
			SoundManager.StartMusicSet("Ambient", string.Empty, true, false);
		}

        // Build-testing items
		bool testItemsInBuild = PlayerSettings.Instance.TestItemsInBuild;
		if (testItemsInBuild)
		{
			CreateSMTestUnits();
		}
		

		// This is for debugging purpose, default is China
		string mapPath = "Maps/China";

		// A null MapName falls back to the China map.
		if (MapName != null)
			mapPath = "Maps/" + MapName;

		ScenarioTest scenarioTest = FindObjectOfType(typeof(ScenarioTest)) as ScenarioTest;

		if (SkipFrontEnd)
		{

			// Loading a scenario only happens when the test object asks for it and names a
			// scenario.
			if (scenarioTest != null && scenarioTest.LoadScenario && !string.IsNullOrEmpty(scenarioTest.scenario))
			{
				scenarioTest.LoadFromScenario(mapPath, StartSeason);
			}
			else
			{
				SMap loadMap = new SMap(mapPath); 
				// The map must be current before the world is set up for it.
				SMap.SetCurrent(loadMap);

				GameWorldController.InitForNewMap(StartSeason);

				GameWorldController.ClearForNewGame();
				GameWorldController.InitForNewGame();

				GameData.CreateForCustom();

				// The test factions' starts are placed in the cleared world, so the test runs last.
				if (scenarioTest != null && scenarioTest.enabled)
				{
					scenarioTest.Setup();
				}
			}

			// A game is only started when players were created.
			if (Player.Players != null && Player.Players.Count > 0)
			{
				GameController.BeginGame();
			}

			UIManager.ChangeScreen(UIManager.Screen.Game);
		}
		else
		{
			UIManager.MapDisplayEnabled = false;
			if (UseDemoFrontEnd)
			{
				DemoMenu.Open(scenarioTest, mapPath, StartSeason);
			}
			else if (Input.anyKey)
			{
				MainMenu.Open();
			}
			else
			{
				PublisherVideoScreen.Open();
			}
		}
	}

    void InitModPaths()
    {
        string dataPath = Application.dataPath;
        // The mod folder sits next to the data folder, in its parent directory.
        string outPath = Path.GetDirectoryName(dataPath); // go one folder up from the data folder

        string modFolder = Path.Combine(outPath, "TestMod");

        ResourceManager.Init(new List<string> { modFolder});
    }
	

	private void CreateSMTestUnits()
	{
		foreach (var model in SoldierModel.Models.Values)
		{
			if (!string.IsNullOrEmpty(model.TestUnitTemplateName))
			{
				UnitType.CreateTestUnit(model);
			}
		}
	}

	void SetBuildID()
	{
        if (UseWeGame)
        {
            buildIDString = "版 " + ReleaseDate;
        }
        else if (PRCVersion)
		{
			buildIDString = "版 " + ReleaseDate;
		}
        else
        {
            buildIDString = "Release " + ReleaseDate;
        }
    }
}
