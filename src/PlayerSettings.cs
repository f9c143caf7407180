/*
 * Holds player options on a single scene MonoBehaviour and exposes them statically through
 * Instance. Start registers the instance, resolves the language, then overrides inspector defaults
 * with any values stored in PlayerPrefs. Every static member dereferences Instance, so none may be
 * called before Start has run. Only fog of war and AI disabling travel with a SavedGame; the
 * console commands added by RegisterCommands change settings at runtime and notify the affected
 * systems.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Debugging;

[System.Serializable]
class PlayerSettings : MonoBehaviour
{
	public static PlayerSettings Instance = null;
	
	public bool useFixedGrid = false;
	
	public bool DisableAI = false;
	
	public bool fogOfWar = true;
	public bool showCloudLayer = true;
	public bool showHexGrid = true;
	public bool Dust = true;
	public bool AllowMoveAll = true;
	public bool LoadAdviceHistory = true;
	public bool ShowGrass = true;
    /// <summary>
    /// Inspector values here serve as defaults when PlayerPrefs holds no stored value for them.
    /// </summary>
    public bool AllowCulturalVictory = true;
	public bool UseAltBannerSymbols = false;
	public float DefaultResearchRate = 1;
	public bool KeepHeightOnZoon = true;
    public bool TestItemsInBuild = false;

    public bool AllFactionsUnlocked = false;
	
	/// <summary>
	/// Hidden from the inspector, so it changes only through the stored WhiteFadeLevelModifier
	/// preference or through code.
	/// </summary>
	[HideInInspector]
	public float WhiteFadeLevelModifier = 1;
	
	public float MasterVolume = 1;
	public float MusicVolume = 0.75f;
	public float SFXVolume = 1;
	public float UIVolume = 1;
	
	public float KeyScrollRate = 0.5f;
	
	/// <summary>
	/// Because this defaults to "en", the language detection in Start runs only if the field is
	/// cleared in the inspector.
	/// </summary>
	public string LanguageCode = "en";

    private void Start()
	{
		// A second instance logs an error but still replaces Instance on the next line, so the
		// last one started wins.
		if (Instance != null)
		{
            MyDebug.Error("Units", "More than one PlayerSettings object. There must only be 1");
		}
		
		Instance = this;
		
		if ( System.String.IsNullOrEmpty(LanguageCode) )
		{
            if (PlayerPrefs.HasKey("LanguageCode"))
			{
				// A stored code is used as is; if it is empty, the check below falls back to "en".
				Instance.LanguageCode = PlayerPrefs.GetString("LanguageCode");
			}
			else
			{
				SystemLanguage sysLang = Application.systemLanguage;
				switch (sysLang)
				{
					case SystemLanguage.ChineseSimplified:
						LanguageCode = "sc";
						break;
					case SystemLanguage.English:
						LanguageCode = "en";
						break;
					case SystemLanguage.German:
						LanguageCode = "de";
						break;
					case SystemLanguage.French:
						LanguageCode = "fr";
						break;
					case SystemLanguage.Russian:
						LanguageCode = "ru";
						break;
					case SystemLanguage.Polish:
						LanguageCode = "pl";
						break;
					default:
						LanguageCode = string.Empty;
						break;
				}
				
				// A mapped language that AppController reports as disabled is dropped, so it ends
				// up as "en".
				if (!AppController.LanguageEnabled(LanguageCode))
				{
					LanguageCode = string.Empty;
				}
			}
		}
		
		
		if (string.IsNullOrEmpty(LanguageCode))
		{
			LanguageCode = "en";
		}

		if (PlayerPrefs.HasKey("SoundMasterVolume"))
		{
			Instance.MasterVolume = PlayerPrefs.GetFloat("SoundMasterVolume");
		}
		if (PlayerPrefs.HasKey("SoundMusicVolume"))
		{
			Instance.MusicVolume = PlayerPrefs.GetFloat("SoundMusicVolume");
		}
		if (PlayerPrefs.HasKey("SoundUIVolume"))
		{
			Instance.UIVolume = PlayerPrefs.GetFloat("SoundUIVolume");
		}
		if (PlayerPrefs.HasKey("SoundFXVolume"))
		{
			Instance.SFXVolume = PlayerPrefs.GetFloat("SoundFXVolume");
		}
		
		if (PlayerPrefs.HasKey("DefaultShowGrid"))
		{
			// Booleans are stored as ints, and any non-zero value means true.
			Instance.showHexGrid = PlayerPrefs.GetInt("DefaultShowGrid") != 0;
		}
		if (PlayerPrefs.HasKey("DefaultShowGrass"))
		{
			Instance.ShowGrass = PlayerPrefs.GetInt("DefaultShowGrass") != 0;	
		}
		if (PlayerPrefs.HasKey("DefaultAllowCulturalVictory"))
		{
			Instance.AllowCulturalVictory = PlayerPrefs.GetInt("DefaultAllowCulturalVictory") != 0;	
		}
		if (PlayerPrefs.HasKey("DefaultResearchRate"))
		{
			Instance.DefaultResearchRate = PlayerPrefs.GetFloat("DefaultResearchRate");
		}
		if (PlayerPrefs.HasKey("KeyScrollRate"))
		{
			Instance.KeyScrollRate = PlayerPrefs.GetFloat("KeyScrollRate");
		}
		if (PlayerPrefs.HasKey("WhiteFadeLevelModifier"))
		{
			Instance.WhiteFadeLevelModifier = PlayerPrefs.GetFloat("WhiteFadeLevelModifier");
		}
		if (PlayerPrefs.HasKey("DefaultUseAltBannerSymbols"))
		{
			Instance.UseAltBannerSymbols = PlayerPrefs.GetInt("DefaultUseAltBannerSymbols") != 0;
		}
		else if (LanguageCode == "sc")
		{
			// Simplified Chinese turns on the alternate banner symbols only when the player has no
			// stored choice.
			Instance.UseAltBannerSymbols = true;
		}
		if (PlayerPrefs.HasKey("DefaultKeepHeightOnZoom"))
		{
			Instance.KeepHeightOnZoon = PlayerPrefs.GetInt("DefaultKeepHeightOnZoom") != 0;	
		}
	}

    /// <summary>
    /// Copies only the fog and AI flags into the saved game; LoadGame restores the same two and
    /// always reports success.
    /// </summary>
    public static void SaveGame(SavedGame sg)
    {
        sg.FogOfWar = Instance.fogOfWar;
        sg.DisableAI = Instance.DisableAI;
    }

    public static bool LoadGame(SavedGame sg)
    {
        Instance.fogOfWar = sg.FogOfWar;
        Instance.DisableAI = sg.DisableAI;

        return true;
    }
    
    public static void SetStoreShowGridValue(bool value)
    {
		// Writes the same key that Start reads, so the choice becomes the default on the next
		// launch.
		PlayerPrefs.SetInt("DefaultShowGrid", value ? 1 : 0);
        Instance.showHexGrid = value;
    }

	public static bool FogOfWar
	{
		get
		{
			return Instance.fogOfWar;
		}
	}

	public static bool ShowCloudLayer
	{
		get
		{
			return Instance.showCloudLayer;
		}
	}

	public static void RegisterCommands()
	{
        CommandManager.AddCommand("ShowClouds", "Show clouds above unexplored area\nUsage ShowClouds On/Off", CmdShowClouds);
        CommandManager.AddCommand("FogOfWar", "Set whether unexplored area is concealed\nUsage FogOfWar On/Off", CmdFogOfWar);
        CommandManager.AddCommand("Grid", "Set whether hex grid is shown\nUsage Grid On/Off", CmdGrid);
        CommandManager.AddCommand("UnlockAllFactions", "Make all factions selectable\nUsage UnlockAllFactions", CmdUnlockAllFactions);
    }
    
    private static bool CmdShowClouds(string args, out string msg)
	{
		bool isOn;
        // TryReadBool takes args by ref; on failure the command returns false with an error
        // message.
        if (!CommandManager.TryReadBool(ref args, out isOn))
		{
			msg = "Unknown argument";
			return false;
		}
		
		// The world is notified only on a real change, so repeating the current setting just
		// reports it.
		if (isOn != Instance.showCloudLayer)
		{
			Instance.showCloudLayer = isOn;

			Irrelevant.Assets.Scripts.CoreGame.GameWorldController.ShowCloudsChanged();
		}
		
		msg = "Clouds " + (isOn ? "On" : "Off");
		return true;
	}
	
    private static bool CmdFogOfWar(string args, out string msg)
	{
		bool isOn;
        if (!CommandManager.TryReadBool(ref args, out isOn))
		{
			msg = "Failed. Parameter must be ON or OFF";
			return false;
		}
		
		if (isOn != Instance.fogOfWar)
		{
			Instance.fogOfWar = isOn;

            Irrelevant.Assets.Scripts.CoreGame.GameWorldController.FogOfWarChanged();
		}
		
		msg = "Fog of war " + (Instance.fogOfWar ? "On" : "Off");
		return true;
	}
	
    private static bool CmdGrid(string args, out string msg)
	{
		bool isOn;
        if (!CommandManager.TryReadBool(ref args, out isOn))
		{
			msg = "Failed. Parameter must be ON or OFF";
			return false;
		}
		
		if (isOn != Instance.showHexGrid)
		{
			Instance.showHexGrid = isOn;

            Irrelevant.Assets.Scripts.Terrain.MapPatch.SetGridEnabled(isOn);
		}
		
		msg = "Hex grid " + (Instance.showHexGrid ? "On" : "Off");
		return true;
	}
	
    private static bool CmdUnlockAllFactions(string args, out string msg)
    {
        // Not saved to PlayerPrefs, so the unlock lasts only for this session.
        Instance.AllFactionsUnlocked = true;
        msg = "All factions unlocked. You must exit and return to Faction Selection Screen for this to take effect";
        return true;
    }

    private static bool CmdClearPlayerPrefs(string args, out string msg)
    {
        // Removes every stored preference, so the next Start falls back to the inspector defaults.
        PlayerPrefs.DeleteAll();
        msg = "All Player Prefs Cleared";
        return true;
    }
}
