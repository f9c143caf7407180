/*
 * Loads scripted events from an XML file into one default script plus at most one script per
 * faction, and fires trigger events into them during play. LoadScript always calls ClearForNewGame
 * first, because each parsed FactionScript element is added to whatever collections already exist.
 * TriggerEvents runs the default script and then the scripts of human factions, setting
 * ExecutingFactionScript before each one. Saving is handed to ScriptEvent; loading re-reads the
 * script file and then restores ScriptEvent state.
 */
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting
{
    /// <summary>
    /// High level class primarily responsible for triggering very high level script events and maintaining the game state associated with those events.
    /// </summary>
    static class ScriptManager
    {
        /// <summary>
        /// Script read from a FactionScript element that has no faction ID; it runs for every
        /// trigger, whichever players are human.
        /// </summary>
        private static FactionScript DefaultScript;
        private static List<FactionScript> factionScripts;
        /// <summary>
        /// Holds the result of the last ReadXmlFile call; while it is false, TriggerEvents does
        /// nothing, so a failed load leaves scripting switched off.
        /// </summary>
        private static bool scriptValid;
        /// <summary>
        /// Set to each script just before its TriggerItems call, and left pointing at the last
        /// script run.
        /// </summary>
        public static FactionScript ExecutingFactionScript;

        public static void ClearForNewGame()
        {
            // ScriptEvent keeps its own static state, and it is reset here together with the
            // script collections.
            ScriptEvent.ClearForNewGame ();
            DefaultScript = new FactionScript ();
            factionScripts = new List<FactionScript> ();
            scriptValid = false;
        }

        public static void LoadScript (string name)
        {
            ClearForNewGame ();

            bool sucess = ResourceManager.ReadXmlFile (name, ReadTopLevelElement);

            scriptValid = sucess;
        }

        // Public triggers
        public static void TriggerEvents (Triggers trig, TriggerEnvironment env)
        {
            if (!scriptValid) {
                return;
            }

            if (DefaultScript != null) {
                ExecutingFactionScript = DefaultScript;
                DefaultScript.TriggerItems (trig, env);
            }

            if (factionScripts.Count == 0) {
                return;
            }

            // If secondary faction scripts, distribute the triggers appropriately IF that faction is human.
            string pID = null;
            if (GameController.CurrentPlayer != null) {
                pID = GameController.CurrentPlayer.Faction.ID;
            }
            foreach (FactionScript fs in factionScripts) {
                // A faction script runs only when a player of its faction exists and is human;
                // Find takes the first player whose faction ID matches.
                Player p = Player.Players.Find (x => x.Faction.ID == fs.FactionID);
                if (p == null || !p.IsHuman) {
                    continue;
                }

                ExecutingFactionScript = fs;
                fs.TriggerItems (trig, env);
            }
        }

        /// <summary>
        /// Searches the default script first, so an ID found in both the default and a faction
        /// script resolves to the default's event; returns null when no script has it.
        /// </summary>
        public static ScriptEvent FindEvent (string id)
        {
            if (DefaultScript != null) {
                ScriptEvent se = DefaultScript.FindEventFromID (id);
                if (se != null) {
                    return se;
                }
            }
            foreach (FactionScript s in factionScripts) {
                ScriptEvent se = s.FindEventFromID (id);
                if (se != null) {
                    return se;
                }
            }
            return null;
        }

        public static void SaveGame (SavedGame sg)
        {
            ScriptEvent.SaveGame (sg);
        }


        public static void LoadGame (SavedGame sg)
        {
            if (!string.IsNullOrEmpty (sg.GameData.ScriptName)) {
                // LoadScript clears ScriptEvent state through ClearForNewGame, so
                // ScriptEvent.LoadGame has to run after it or the restored state would be wiped.
                LoadScript (GameData.Current.ScriptName);
                ScriptEvent.LoadGame (sg);
            }
            else {
                ClearForNewGame ();
            }
        }

        // Reading XML
        static bool ReadTopLevelElement (IXMLNode node)
        {
            // Handles one top-level node per call; only a FactionScript element reports success,
            // and any other element name returns false.
            bool sucess = false;
            bool foundDefault = false;

            switch (node.value) {
                case "FactionScript":
                    {
                        FactionScript fs = new FactionScript (node);
                        if (fs.FactionID == null) {
                            if (foundDefault) {
                                MyDebug.Error ("Scripting", "Found more than one default faction script. Only last will be used");
                            }
                            // A script without a faction ID becomes the default, and a later one
                            // replaces an earlier one.
                            DefaultScript = fs;
                            foundDefault = true;
                        } else if (factionScripts.Exists (x => x.FactionID == fs.FactionID)) {
                            MyDebug.Error ("Scripting", "Only one script per faction is allowed. Found multiple for " + fs.FactionID);
                        } else {
                            factionScripts.Add (fs); 
                        }

                        sucess = true;
                    }
                    break;
            }

            return sucess;
        }


    }
}
