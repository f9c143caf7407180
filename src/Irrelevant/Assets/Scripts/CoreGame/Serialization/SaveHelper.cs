/*
 * Writes the current game to disk and reads back files that start with a magic-and-version line
 * followed by JSON. It also keeps a rolling set of autosaves. Each save is first written to a
 * temporary file in the target folder and is only moved over the real file when writing succeeded,
 * so a failed write leaves the previous file in place. GetSavedGameSerializer builds the
 * serializer used for both save games and log files, and its nested binder limits which type names
 * a file may name. LAN games use separate folders and autosave paths.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Panels;


using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

using System;
using System.Diagnostics;
using System.IO;

using UnityEngine;

using Path = System.IO.Path;
using Debug = UnityEngine.Debug;

namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
    static class SaveHelper
    {
        // This should be the number of autosaves to keep, plus one that counts for the active file.
        // So, passing 2 will keep two and a half - seems fair.
        const int NumPreviousAutosavesToKeep = 2;

		/// <summary>
		/// When true, every save and autosave also writes the debug log as JSON beside the save,
		/// with the same name and a .log extension.
		/// </summary>
		public static bool saveLogfileWithGame = false;

        public static void DoAutosave ()
        {
            try {
                // Rotation runs before the new autosave is written, so the current autosave has
                // already moved to its ~1 name when the new file arrives.
                RenamePreviousAutoSaves ();

                string autoSaveFilePath = GetAutoSaveFilePath ();
                string tempSaveFilePath = Path.Combine (Path.GetDirectoryName (autoSaveFilePath), "tempsave.tmp");
                bool result = SaveGameToFile (tempSaveFilePath);
                if (result) { // save sucessful!
                    if (File.Exists (autoSaveFilePath)) {
                        File.Delete (autoSaveFilePath);
                    }
                    File.Move (tempSaveFilePath, autoSaveFilePath);
                    // Here the log is written after the move, while SaveGame writes it before the
                    // move; both end at the same .log path.
                    SaveLogFile (autoSaveFilePath);
                }
            }
            catch (Exception ex) {
                // Exceptions are logged and swallowed, so a failed autosave never interrupts play.
                Debug.LogError("Exception thrown in autosave " + ex);
                MyDebug.Error("Progress", "Exception thrown in autosave " + ex);
            }
        }

        /// <summary>
        /// Save the game to the specified file.
        /// </summary>
        /// <returns><c>true</c>, if the save was successful.</returns>
        /// <param name="filePath">File path.</param>
        public static bool SaveGame (string filePath)
        {
            try {
                string tempSaveFilePath = Path.Combine (Path.GetDirectoryName (filePath), "tempsave.tmp");

                bool result = SaveGameToFile (tempSaveFilePath);
                if (result) {
                    SaveLogFile (filePath);
                    if (File.Exists (filePath)) {
                        File.Delete (filePath);
                    }
                    File.Move (tempSaveFilePath, filePath);
                }
            }
            catch (Exception ex) {
                Debug.LogError ("Exception thrown in save " + ex);
                MyDebug.Error ("Progress", "Exception thrown in save " + ex);
                return false;
            }
            return true;
        }

        public static void OpenFilePickerAndSave ()
        {
            // Autogenerate a name.
            string name = GameData.Current.GetSuggestedGameName ();
            // LAN games keep their saves in a separate folder, and SaveGameCallBack makes the same
            // choice when it builds the final path.
            string path = GameController.MultiplayerType == GameController.GameType.LAN ? PathConfigManager.LANSaveGameFolder : PathConfigManager.SaveGameFolder;
            FileSelectionPanel.OpenForSave (path, "oesave", SaveGameCallBack, name);
        }

        /// <summary>
        /// Load the game from the specified file.
        /// </summary>
        /// <returns>The game.</returns>
        /// <param name="filePath">File path.</param>
        public static SavedGame LoadGame (string filePath)
        {
            SavedGame sg = null;
            using (StreamReader stream = File.OpenText (filePath)) {
                sg = ReadFromStream (stream);
            }

            return sg;
        }

        public static SavedGame ReadFromStream (StreamReader sr)
        {
            SavedGame sg = null;
            try {
                // Read the magic at the beginning
                string magicLine = sr.ReadLine ();
                // If the first line is shorter than the magic string, Substring throws, and the
                // catch below turns that into a null result.
                string rawMagic = magicLine.Substring (0, SavedGame.MAGIC_STRING.Length);
                if (rawMagic != SavedGame.MAGIC_STRING) {
                    throw new Exception ("Save game file does not start with magic");
                }

                // One separator character after the magic is skipped before the version number.
                // Any version up to LATEST_VERSION is accepted, so older files go through the same
                // serializer.
                int version = int.Parse (magicLine.Substring (SavedGame.MAGIC_STRING.Length + 1));
                if (version > SavedGame.LATEST_VERSION) {
                    throw new Exception ("Save game version is later than current");
                }

                var serialiser = GetSavedGameSerializer ();

                // The reader continues from the second line, so everything after the magic line
                // must be a single JSON SavedGame.
                JsonReader reader = new JsonTextReader (sr);
                sg = (SavedGame)serialiser.Deserialize (reader, typeof(SavedGame));
            }
            catch (Exception ex) {
                // Any failure is logged and null is returned, so callers must check the result.
                Debug.LogError ("Exception thrown in load " + ex);
                MyDebug.Error ("Save/Load", "Exception thrown in load " + ex);
            }
            return sg;
        }

        public static JsonSerializer GetSavedGameSerializer ()
        {
            // Builds a new serializer on each call. PreserveReferencesHandling.All writes $id/$ref
            // markers, so an object reachable from several places comes back as one instance.
            // TypeNameHandling.Auto adds $type only where the runtime type differs from the
            // declared one, and each such name passes through SaveGameBinder.
            // ObjectCreationHandling.Replace makes loaded values replace what constructors already
            // created instead of adding to it.
            return new JsonSerializer {
                PreserveReferencesHandling = PreserveReferencesHandling.All,
                ReferenceLoopHandling = ReferenceLoopHandling.Error,
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple,
                Binder = new SaveGameBinder (),
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                ContractResolver = new SaveGameContractProvider (),
                Converters = {
                    new SaveGameConverter (),
                    new SystemRandomCounstructor(),
                }
            };
        }

        class SaveGameBinder : DefaultSerializationBinder
        {
            /// <summary>
            /// Every $type name in a file passes through here; a type outside the allowed set stops
            /// deserialization with an exception instead of being created.
            /// </summary>
            public override Type BindToType (string assemblyName, string typeName)
            {
                Type t = base.BindToType (assemblyName, typeName);
                if (!IsAllowed (t)) {
                    throw new JsonSerializationException ("Type not permitted in save game: " + typeName);
                }
                return t;
            }

            /// <summary>
            /// Checks arrays by their element type, and closed generics by each argument plus the
            /// open definition. Example: List&lt;SPos&gt; passes, because SPos is in an Irrelevant
            /// namespace and List&lt;&gt; is in System.Collections.Generic of the core library.
            /// Dictionary&lt;string, Type&gt; fails on Type.
            /// </summary>
            static bool IsAllowed (Type t)
            {
                if (t.IsArray) {
                    return IsAllowed (t.GetElementType ());
                }
                if (t.IsGenericType && !t.IsGenericTypeDefinition) {
                    foreach (Type arg in t.GetGenericArguments ()) {
                        if (!IsAllowed (arg)) {
                            return false;
                        }
                    }
                    t = t.GetGenericTypeDefinition ();
                }
                if (t.Assembly == typeof(SavedGame).Assembly || (t.Namespace != null && t.Namespace.StartsWith ("Irrelevant."))) {
                    return true;
                }
                // System.Random keeps its state in a nested type, saved with its type name.
                return t.Assembly == typeof(object).Assembly && (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.DeclaringType == typeof(System.Random) || t.Namespace == "System.Collections.Generic");
            }
        }

        /// <summary>
        /// Turns a multiplayer save into a single-player one: the first human player becomes the
        /// local player, every player loses its contact details, and all other humans become
        /// computer players. Single-player saves are left untouched.
        /// </summary>
        public static void ConvertMPGameToSP (SavedGame sg)
        {
            if (sg.GameType == GameController.GameType.SinglePlayer) {
                return;
            }

            Player p = sg.Players.Find (x => x.IsHuman);
            p.IsLocal = true;

            foreach (Player pl in sg.Players) {
                pl.ContactDetails = null;
                if (pl != p) {
                    pl.IsHuman = false;
                }
            }

            sg.GameType = GameController.GameType.SinglePlayer;
        }

        public static bool SaveGameToFile (string filePath)
        {
            bool success = true;
            
            Stopwatch sw = new Stopwatch ();
            sw.Start ();
            SavedGame sg = new SavedGame ();
            // The game state is captured into a new SavedGame before the file is opened;
            // FileMode.Create then truncates any existing file at the path.
            sg.GetGameState ();

            FileStream stream = new FileStream (filePath, FileMode.Create);
            try {
                success = sg.WriteToStream (stream);
                sw.Stop ();
            }
            catch (OutOfMemoryException) {
                // Out of memory gets its own message; every failure returns false, and the finally
                // block still closes the file.
                Debug.LogError ("Out of memory saving game");
                MyDebug.Error ("Progress", "Out of memory saving game");
                success = false;
            }
            catch (Exception ex) {
                Debug.LogError ("Exception saving game " + ex);
                MyDebug.Error ("Progress", "Exception saving game " + ex);
                success = false;
            }
            finally {
                stream.Close ();
            }

            return success;
        }

        static void RenamePreviousAutoSaves ()
        {
            if (NumPreviousAutosavesToKeep == 0) {
                return;
            }
            string asfp = GetAutoSaveFilePath ();
            string autoSaveFilePath = Path.GetDirectoryName (asfp);
            string autoSaveFileName = Path.GetFileNameWithoutExtension (asfp);
            string autoSaveFileExt = Path.GetExtension (asfp);

            string lastPath = asfp;

            // With NumPreviousAutosavesToKeep = 2 and an autosave path name.ext, the loop runs for
            // i = 2, 1, 0. It deletes name~2.ext and its log, moves name~1 to name~2, then moves
            // name.ext to name~1, each with its log. Counting down means each target name is
            // already free when its file moves.
            for (int i = NumPreviousAutosavesToKeep; i >= 0; i--) {
                string myPath;
                if (i > 0) {
                    myPath = Path.Combine (autoSaveFilePath, autoSaveFileName + "~" + i + autoSaveFileExt);
                }
                else {
                    myPath = asfp;
                }
                if (i == NumPreviousAutosavesToKeep) {
                    // delete the oldest autosave slot
                    File.Delete (myPath);
                    string logFile = Path.ChangeExtension (myPath, "log");
                    File.Delete (logFile);
                }
                else {
                    string newFilePath = Path.Combine (autoSaveFilePath, autoSaveFileName + "~" + (i + 1) + autoSaveFileExt);
                    if (File.Exists (myPath)) {
                        File.Move (myPath, newFilePath);
                    }
                    string logFile = Path.ChangeExtension (myPath, "log");
                    string newLogfile = Path.ChangeExtension (newFilePath, "log");
                    if (File.Exists (logFile)) {
                        File.Move (logFile, newLogfile);
                    }
                }
            }
        }

        static string GetAutoSaveFilePath ()
        {
            return GameController.MultiplayerType == GameController.GameType.LAN ? PathConfigManager.LANAutosaveFilePath : PathConfigManager.AutosaveFilePath;
        }

        public static void SaveGameCallBack (string fileName, string folderName)
        {
            // A null or empty name returns without saving or changing GameData.
            if (String.IsNullOrEmpty (fileName)) {
                return;
            }

            // The name without its extension is stored on GameData.Current before the save runs.
            GameData.Current.FileName = Path.GetFileNameWithoutExtension (fileName);
            string savePath = GameController.MultiplayerType == GameController.GameType.LAN ? PathConfigManager.LANSaveGameFolder : PathConfigManager.SaveGameFolder;
            string filePath = Path.Combine (savePath, fileName);
            SaveGame (filePath);
        }

        static bool SaveLogFile (string filePath)
        {
            // With logging turned off, this reports success without touching the disk.
            if (!saveLogfileWithGame) {
                return true;
            }
            // The log sits beside the save with the same name and a .log extension, which is the
            // path RenamePreviousAutoSaves rotates.
            string logFile = Path.ChangeExtension (filePath, "log");
            try {
                string tempLogFile = Path.Combine (Path.GetDirectoryName (filePath), "templog.tmp");
                bool result = SaveLogfileToFile (tempLogFile);
                if (result) {
                    if (File.Exists(logFile)) {
                        File.Delete (logFile);
                    }
                    File.Move(tempLogFile, logFile);
                }
            }
            catch (Exception ex) {
                Debug.LogError("Exception thrown saving logfile " + ex);
                MyDebug.Error("Progress", "Exception thrown saving logfile " + ex);
                return false;
            }
            return true;
        }

        public static bool SaveLogfileToFile(string filePath) {
            bool success = true;

            FileStream stream = new FileStream(filePath, FileMode.Create);
            StreamWriter sw = null;
            try {
                sw = new StreamWriter(stream);

                var serialiser = GetSavedGameSerializer();

                // Uses the save-game serializer, so the log gets the same reference and type-name
                // handling; indented output keeps it readable.
                JsonTextWriter writer = new JsonTextWriter(sw);
                ((JsonTextWriter)writer).Formatting = Formatting.Indented;

                success = MyDebug.WriteToJsonStream(serialiser, writer);

            }
            catch (OutOfMemoryException) {
                Debug.LogError("Out of memory saving log file");
                MyDebug.Error("Progress", "Out of memory saving log file");
                success = false;
            }
            catch (Exception ex) {
                Debug.LogError("Exception saving log file " + ex);
                MyDebug.Error("Progress", "Exception saving log file " + ex);
                success = false;
            }
            finally {
                // Closing the writer flushes its buffered text into the file before the stream is
                // closed.
                if (sw != null) {
                    sw.Close();
                }
                stream.Close();
            }

            return success;
        }
    }
}
