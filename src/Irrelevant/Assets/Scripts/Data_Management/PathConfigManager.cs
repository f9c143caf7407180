/*
 * Works out every user and game folder path once, in a static constructor that runs on first use
 * of the class, and creates the folders the game needs. Configuration lives under Unity's
 * persistent data path, while scenarios, maps, saves, the error log, video captures and workshop
 * staging sit under the user's Documents folder, in My Games and then the game's name. The config,
 * scenario, save and LAN save folders are created up front; the video capture and workshop folders
 * are created only when their Ensure methods are called.
 */
using System.IO;
using UnityEngine;
using System;

namespace Irrelevant.Assets.Scripts.Data_Management {
    public static class PathConfigManager {
        public const string SaveGameExtension = "oesave";
        public const string ScenarioExtension = "xml";
        public const string MapExtension = "bytes";
        /// <summary>
        /// Built from the extension constant at compile time, giving "Autosave.oesave";
        /// AutosaveFilePath joins it onto SaveGameFolder.
        /// </summary>
        public const string AutosaveFilename = "Autosave" + "." + SaveGameExtension;
        public const string LANAutosaveFilename = "LANAutosave" + "." + SaveGameExtension;
        public const string DefaultVideoCaptureSeqName = "OECapture";

        // Access to the user's files
        public static string UserDataFolder;
        public static string ConfigDataFolder;
        // ex. Windows: C:\Documents and Settings\<user>\My Documents\My Games\Oriental Empires\Scenarios
        public static string DefaultScenarioFolder;
        /// <summary>
        /// Assigned the same path as DefaultScenarioFolder, so maps and scenarios share one folder.
        /// </summary>
        public static string DefaultMapFolder;
        public static string StreamingAssetsFolder;
        /// <summary>
        /// Not created by the constructor; call EnsureWorkshopUploadPathExists before writing here.
        /// </summary>
        public static string WorkshopUploadFolder;

		// access to game's files
        public static string SaveGameFolder;
        public static string LANSaveGameFolder;
        public static string AutosaveFilePath;
        public static string LANAutosaveFilePath;
        public static string VideoCaptureFolder;

        /// <summary>
        /// Relative path with forward slashes, used both as a Resources load path and, under
        /// Application.dataPath/Resources, as a file system path.
        /// </summary>
        private static string EnvPosPath = "Built Resources/EnvironmentPosFile";
        private const string DefaultScenarioFolderName = "Scenarios";

        public static string ErroLogFileName = "Errors.txt";
        public static string ErroLogFilePath;

        // Old folders
        public static string oldEditorDefaultScenarioFolder;

        private static string gameName = "Oriental Empires";

		static PathConfigManager()
        {
            string pono_app_data_path = Application.persistentDataPath;
            ConfigDataFolder = Path.Combine(pono_app_data_path, "Config");


            string iphone_real_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            iphone_real_path = Path.Combine(iphone_real_path, "My Games");
            iphone_real_path = Path.Combine(iphone_real_path, gameName);

            DefaultScenarioFolder = Path.Combine(iphone_real_path, "Scenarios");
            DefaultMapFolder = Path.Combine(iphone_real_path, "Scenarios");
            UserDataFolder = iphone_real_path;
            SaveGameFolder = Path.Combine(iphone_real_path, "Saved Games");
            // Nested inside SaveGameFolder, and the LAN autosave goes inside this folder in turn.
            LANSaveGameFolder = Path.Combine(SaveGameFolder, "LAN Games");
            AutosaveFilePath = Path.Combine(SaveGameFolder, AutosaveFilename);
            LANAutosaveFilePath = Path.Combine(LANSaveGameFolder, LANAutosaveFilename);
            VideoCaptureFolder = Path.Combine(iphone_real_path, "Video Capture");
            WorkshopUploadFolder = Path.Combine(iphone_real_path, "Workshop Staging Area");
            StreamingAssetsFolder = Application.streamingAssetsPath;

            // The error log goes in SaveGameFolder, which EnsureFoldersExist creates when the
            // constructor runs.
            ErroLogFilePath = Path.Combine(SaveGameFolder, ErroLogFileName);

            // Identify Old Folders
            oldEditorDefaultScenarioFolder = Path.Combine(pono_app_data_path, DefaultScenarioFolderName);

            // Must stay last: it reads the folder fields assigned above, which would still be null
            // if it ran earlier.
            EnsureFoldersExist();
        }

        public static string GetEnvPosResourcePath(string fileName) {
            // Joins with '/' rather than Path.Combine, so the result is the same on every
            // platform; for example "Foo" gives "Built Resources/EnvironmentPosFile/Foo".
            return EnvPosPath + '/' + fileName;
        }

        public static string GetEnvPosAbsolutePath(string fileName) {
            string pathToStreamingAssets = Application.dataPath;
            pathToStreamingAssets = Path.Combine(pathToStreamingAssets, "Resources");
            string modFolder = Path.Combine(pathToStreamingAssets, EnvPosPath);
            return Path.Combine(modFolder, fileName); ;
        }

        // Before trying to save the workshop bundle, call this function;
        // it ensures that the Workshop Staging folder exists.
        public static void EnsureWorkshopUploadPathExists() {
            if (!Directory.Exists(WorkshopUploadFolder)) {
                Directory.CreateDirectory(WorkshopUploadFolder);
            }
        }

        // Deletes all files in the user's Workshop Staging folder.
        public static void ClearWorkshopUploadFolder() {
            // Directory.GetFiles throws if the folder is missing, so call
            // EnsureWorkshopUploadPathExists first; only top-level files are deleted and
            // subfolders stay.
            string[] filesInDir = Directory.GetFiles(WorkshopUploadFolder);
            foreach (string file in filesInDir) {
                File.Delete(file);
            }
        }

        private static void EnsureFoldersExist() {
            if (!Directory.Exists(ConfigDataFolder)) {
                Directory.CreateDirectory(ConfigDataFolder);
            }
            if (!Directory.Exists(DefaultScenarioFolder)) {
                Directory.CreateDirectory(DefaultScenarioFolder);
            }
            if (!Directory.Exists(SaveGameFolder)) {
                Directory.CreateDirectory(SaveGameFolder);
            }
            if (!Directory.Exists(LANSaveGameFolder)) {
                Directory.CreateDirectory(LANSaveGameFolder);
            }
        }

        public static void EnsureVideoCaptureFolderExists() {
            if (!Directory.Exists(VideoCaptureFolder)) {
                Directory.CreateDirectory(VideoCaptureFolder);
            }
        }

    }
}
