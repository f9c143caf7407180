/*
 * Holds the settings and rules of the game in progress in one static instance, Current. That
 * instance is built either from a scenario or from fixed defaults for a custom game; both start
 * from the private constructor, which seeds values from PlayerSettings. SaveGame puts Current into
 * a SavedGame and LoadGame replaces it from one. Current must be set by one of these four methods
 * before other code reads it. The remaining methods derive a suggested save name and a folder for
 * faction symbols from the stored fields and from GameController and Scenario state.
 */
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using System.IO;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    public class GameData
    {
        /// <summary>
        /// Shared by the whole game and replaced as a whole by the factory and load methods, never
        /// merged field by field.
        /// </summary>
        public static GameData Current;

        //Scenario information
        public string ScenarioName;
        public string ScenarioDescription;
        public string ScenarioPath;
        public FileLocation ScenarioLocation;
        public ulong ScenarioWorkshopID;

        //Begin rule data
        public float ResearchRate;
        public float GrowthRate;
        public bool IsTutorial;
        public bool CanWinByCulturalVictory = true;
        public bool CanWinBySOH = true;
        public bool CanWinByPoints = true;
        public bool CanWinByDomination;
        public int TurnLimit;
        public int MinTurnForRandomBandits;
        public int MaxTurnForRandomBandits;
        public string FileName;
        public DifficultyLevel DifficultyLevel = DifficultyLevel.Normal;
        public int StartingEra;
        public int WeeksPerTurn;
        public string SeasonalCycle;
        public bool MPHiddenHumans;
        public int MPTurnTime = 210; //3.5 min
        public int SaveGameVersion = 1;
        public bool GameHasBeenWonOutright;
        public string BuildIDAtGameStart = string.Empty; //Build ID at the start of the game
        public bool DontShowIdleStackWarning;
        public string ScriptName;
        public bool UseRoyalCourt;

        /// <summary>
        /// Private, so instances come only from the static methods. The PlayerSettings values set
        /// here act as defaults that SetCurrentFromScenario may then narrow or override.
        /// </summary>
        private GameData()
        {
            CanWinByCulturalVictory = PlayerSettings.Instance.AllowCulturalVictory;
            ResearchRate = PlayerSettings.Instance.DefaultResearchRate;
        }

        //True unless the current scenario name is not null or empty and is not equal to "Custom"
        public bool IsCustomGame
        {
            get
            {
                return string.IsNullOrEmpty(ScenarioName) || ScenarioName == "Custom";
            }
        }


        /// <summary>
        /// Builds a save name from the current turn. With no FileName it returns "New Game" when
        /// there is no current player; otherwise it returns a label, then the translated turn word,
        /// then the turn number. With a FileName it rewrites the number after the last turn word.
        /// For example, if the word is "Turn" and the current turn is 15, "Rome Turn 12" becomes
        /// "Rome Turn 15".
        /// </summary>
        public string GetSuggestedGameName()
        {
            if (FileName == null)
            {
                if (GameController.CurrentPlayer == null)
                {
                    return "New Game";
                }
                else
                {
                    string turn = TextManager.Translate("UI Turn");
                    // In hidden-humans multiplayer a translated label takes the place of the
                    // faction's name.
                    if (MPHiddenHumans)
                    {
                        return TextManager.Translate("UI MP Hidden Humans") + " " + turn + " " + GameController.CurrentTurn.ToString();
                    }
                    else
                    {
                        return GameController.CurrentPlayer.Faction.ShortName + " " + turn + " " + GameController.CurrentTurn.ToString();
                    }
                }
            }

            string turnLabel = TextManager.Translate("UI Turn");
            // LastIndexOf is used so a turn word that appears earlier in the name is left alone.
            int index = FileName.LastIndexOf(turnLabel);
            if (index == -1)
            {
                return FileName;
            }
            else
            {
                int pos = index + turnLabel.Length;

                //Skip whitespace after turn
                bool found_num = false;
                bool end = true;
                // Digits and whitespace may mix, so "Turn 1 2" still counts as a trailing turn
                // number.
                for (; pos < FileName.Length; ++pos)
                {
                    char chr = FileName[pos];
                    if (char.IsNumber(chr))
                    {
                        found_num = true;
                    }
                    else if (!char.IsWhiteSpace(chr))
                    {
                        //We've found a non-number, non-whitespace character, so
                        //this is probably an identifier in the middle of the file
                        //name
                        end = false;
                        break;
                    }
                }

                // The name is kept unchanged when other text follows the number, as in "Turn 12b",
                // or when no digit follows, as in a bare "Turn".
                if (!end || !found_num)
                {
                    return FileName;
                }

                // Everything after the turn word, including the old number and its spacing, is
                // replaced by one space and the current turn.
                string prefix = FileName.Substring( 0, index );
                return prefix + turnLabel + " " + GameController.CurrentTurn.ToString();
            }
        }

        /// <summary>
        /// Copies a scenario's rules into a new instance and makes it Current.
        /// </summary>
        public static void SetCurrentFromScenario(Scenario scen)
        {
            GameData data = new GameData();
            data.ScenarioName = scen.Name;
            // The path, location and workshop ID come from Scenario's static state rather than
            // from scen, so that state must describe the same scenario when this is called.
            data.ScenarioPath = Scenario.CurrentPath;
            data.ScenarioLocation = Scenario.CurrentLocation;
            data.ScenarioWorkshopID = Scenario.CurrentWorkshopID;
            // A scenario rate of exactly 1 keeps the research rate from PlayerSettings.
            if (scen.ResearchRate != 1f)
            {
                data.ResearchRate = scen.ResearchRate;
            }
            data.GrowthRate = scen.GrowthRate;
            data.ScenarioDescription = scen.Description;
            data.IsTutorial = scen.Tutorial;
            data.WeeksPerTurn = scen.WeeksPerTurn;
            data.SeasonalCycle = scen.SeasonalCycle;
            data.CanWinByDomination = scen.CanWinByDomination;
            // Cultural victory stays enabled only if both the player setting and the scenario
            // allow it.
            if (data.CanWinByCulturalVictory)
            {
                data.CanWinByCulturalVictory = scen.CanWinByCulturalVictory;
            }
            data.CanWinBySOH = scen.CanWinBySOH;
            data.CanWinByPoints = scen.CanWinByPoints;
            data.TurnLimit = scen.TurnLimit;
            data.MaxTurnForRandomBandits = scen.MaxTurnForRandomBandits;
            data.ScriptName = scen.ScriptFileName;

            //We're using the new save and load system
            data.SaveGameVersion = 3;

            data.BuildIDAtGameStart = AppController.buildIDString;

            //No Royal Court if it's the PRC version
            if (AppController.IsPRCVersion())
            {
                data.UseRoyalCourt = false;
            }
            //Royal Court is allowed if the setting says it is
            else if (AppController.MayUseRoyalCourt())
            {
                data.UseRoyalCourt = scen.UseRoyalCourt;
            }
            else
            {
                data.UseRoyalCourt = false;
            }

            // Current is assigned only after every field is filled.
            Current = data;
        }

        /// <summary>
        /// Makes Current a custom game. The "Custom" name makes IsCustomGame true, and the null
        /// path sends GetFactionSymbolFolder to the default folder.
        /// </summary>
        public static void CreateForCustom()
        {
            GameData data = new GameData();
            data.ScenarioName = "Custom";
            data.ScenarioDescription = null;
            data.ScenarioPath = null;
            data.ScenarioLocation = FileLocation.Resource;
            data.ScenarioWorkshopID = 0;
            data.IsTutorial = false;
            data.CanWinByDomination = true;

            data.TurnLimit = 999;
            data.MaxTurnForRandomBandits = 30;
            data.MinTurnForRandomBandits = 5;

            //We're using the new save and load system
            data.SaveGameVersion = 3;

            data.BuildIDAtGameStart = AppController.buildIDString;

            // Outside the PRC version Royal Court is always on here, without consulting
            // MayUseRoyalCourt.
            if (!AppController.IsPRCVersion())
            {
                data.UseRoyalCourt = true;
            }
            else
            {
                data.UseRoyalCourt = AppController.MayUseRoyalCourt();
            }

            Current = data;
        }

        /// <summary>
        /// Returns the directory that holds the scenario file. Local and Workshop paths are first
        /// resolved through Scenario; other locations use ScenarioPath as stored. A null path, or a
        /// failed lookup, falls back to the default scenario folder.
        /// </summary>
        public string GetFactionSymbolFolder()
        {
            if (ScenarioPath != null)
            {
                if (ScenarioLocation == FileLocation.Local || ScenarioLocation == FileLocation.Workshop)
                {
                    string path = Scenario.ScenarioGetPathForLocaiton(ScenarioPath, ScenarioLocation, ScenarioWorkshopID);
                    if (path != null)
                    {
                        return Path.GetDirectoryName(path);
                    }
                }
                else
                {
                    return Path.GetDirectoryName(ScenarioPath);
                }
            }

            return PathConfigManager.DefaultScenarioFolder;
        }


        public static void SaveGame(SavedGame sg)
        {
            // Stores a reference to Current, so later changes to Current before serialization show
            // up in the save.
            sg.GameData = Current;
        }

        /// <summary>
        /// Always reports success and does no checks; a null GameData in sg leaves Current null.
        /// </summary>
        public static bool LoadGame(SavedGame sg)
        {
            Current = sg.GameData;
            return true;
        }
    }
}
