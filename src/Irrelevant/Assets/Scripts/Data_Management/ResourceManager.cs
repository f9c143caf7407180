using System.IO;
using UnityEngine;
using System.Threading;
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Data_Management {
    /// <summary>
    /// Resolves resource files against the mod folder list, and loads text, XML, music and prefabs.
    /// </summary>
    static class ResourceManager {
        /// <summary>
        /// Null until Init runs; every lookup before that throws.
        /// </summary>
        static List<string> modFolders; // First folder has priority

        /// <summary>
        /// Copies and then reverses the given list, so the last folder passed wins. For ["base",
        /// "modA"], lookups try modA first. The caller's list is not changed.
        /// </summary>
        public static void Init(List<string> modFolderList) {
            modFolders = new List<string>(modFolderList);
            modFolders.Reverse();
        }

        /// <summary>
        /// Get the absolute path to a given non-asset resource; for example, one of the files in GameResource.
        /// Search in priority order through the mod folders.
        /// </summary>
        /// <param name="fileName">Relative path to the given resource</param>
        /// <returns></returns>
        public static string GetExternalFilePath(string fileName) {
            // The first folder that has the file wins. Null means no folder has it, which is not
            // an error.
            foreach (string folderPath in modFolders) {
                string filePath = Path.Combine(folderPath, fileName);
                if (File.Exists(filePath)) {
                    return filePath;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the absolute path to a given non-asset folder; for example, the folder "PortraitArchive"
        /// Search in priority order through the mod folders.
        /// </summary>
        /// <param name="folderName">Relative path to the given folder</param>
        /// <returns></returns>
        public static string GetExternalFolderPath(string folderName) {
            foreach (string folderPath in modFolders) {
                string path = Path.Combine(folderPath, folderName);
                if (Directory.Exists(path)) {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// This function is called as defensively as possible. The return value could well be null
        /// because the xml file was not found, or if there's an exception, no matter what enumeration
        /// of exceptions is used.
        /// </summary>
        /// <param name="filePath">The name of the file.</param>
        public static string LoadExternalTextFileAsString(String filePath) {
            // Returns null on any failure, including a missing file, and logs it. The finally
            // block closes the reader even when ReadToEnd throws.
            string message = null;

            StreamReader sr = null;
            try {
                sr = new StreamReader(filePath);
                message = sr.ReadToEnd();
            }
            catch (Exception e) {
                MyDebug.Error("Exception loading external file " + filePath + "\n" + e);
            }
            finally {
                if (null != sr) {
                    sr.Close();
                }
            }

            return message;
        }

        /// <summary>
        /// This function is called as defensively as possible. The return value could well be null
        /// because the xml file was not found, or if there's an exception, no matter what enumeration
        /// of exceptions is used.
        /// </summary>
        /// <param name="filePath">The name of the file.</param>
        public static WWW LoadFileAsWWW(String filePath) {
            // Blocks the calling thread, polling every 1 ms until loading finishes. A WWW is
            // returned even if the load failed; only an exception gives null. The caller owns it
            // and must Dispose it.
            WWW www = null;
            try {
                string fileURL = "file://" + filePath;
                www = new WWW(fileURL);
                while (!www.isDone) {
                    Thread.Sleep(1);
                }
            }
            catch (Exception e) {
                MyDebug.Error("Exception loading external file as WWW " + filePath + "\n" + e);
            }

            return www;
        }

        /// <summary>
        /// Reads the given file, first looking in the mod folders and
        /// then in Resources.
        /// </summary>
        /// <param name="name">Resource name without extension; file or asset should be
        /// named this name with .xml extension.</param>
        /// <param name="callback">Callback to read the xml</param>
        /// <returns></returns>
        public static bool ReadXmlFile(string name, XmlHelper.ReadXmlNode callback) {
            // Look for external file
            string fileName = Path.ChangeExtension(name, "xml");
            // A file in any mod folder overrides the built-in resource of the same name. If that
            // file exists but cannot be read, this returns false and does not fall back to
            // Resources.
            string filePath = GetExternalFilePath(fileName);
            if (filePath != null) {
                string xmlString = LoadExternalTextFileAsString(filePath);
                if (xmlString == null) {
                    XmlErrorHelper.UnableToOpenResource(filePath);
                    return false;
                }

                // Sets the file name that XML error messages will report, before parsing.
                XmlErrorHelper.SetCurrentFile(filePath);
                return XmlHelper.ReadXmlString(xmlString, callback);
            }

            return XmlHelper.ReadXmlResource(name, callback);
        }

        /// <summary>
        /// Loads an AudioClip from a music file (e.g. ogg or MP3).
        /// If no file extension given, look for an ogg with that extension; MP3 with that name
        /// if no ogg; and WAV only if no ogg or MP3.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static AudioClip LoadMusicClip(string name) {
            string fileName;
            string filePath;
            AudioType audioType = AudioType.UNKNOWN;
            // With an extension, the audio type comes from it, and an unrecognised extension stays
            // UNKNOWN. Without one, ogg, mp3 and wav are tried in that order. Each extension is
            // searched in all folders before the next, so an ogg in a low-priority folder beats an
            // mp3 in a high-priority one.
            string extension = Path.GetExtension(name);
            if (!string.IsNullOrEmpty(extension)) {
                fileName = name;
                filePath = GetExternalFilePath(fileName);
                string extLower = extension.ToLower();
                if (extLower.EndsWith("ogg")) {
                    audioType = AudioType.OGGVORBIS;
                }
                else if (extLower.EndsWith("mp3")) {
                    audioType = AudioType.MPEG;
                }
                else if (extLower.EndsWith("wav")) {
                    audioType = AudioType.WAV;
                }
            }
            else {
                audioType = AudioType.OGGVORBIS;
                fileName = Path.ChangeExtension(name, "ogg");
                filePath = GetExternalFilePath(fileName);
                if (filePath == null) {
                    audioType = AudioType.MPEG;
                    fileName = Path.ChangeExtension(name, "mp3");
                    filePath = GetExternalFilePath(fileName);
                }
                if (filePath == null) {
                    audioType = AudioType.WAV;
                    fileName = Path.ChangeExtension(name, "wav");
                    filePath = GetExternalFilePath(fileName);
                }
            }

            if (filePath != null) {
                WWW www = LoadFileAsWWW(filePath);
                if (www != null) {
                    AudioClip clip = www.GetAudioClip(false, true, audioType);
                    www.Dispose();
                    return clip;
                }
                // The file exists but loading it threw, so this returns null without trying
                // Resources.
                return null;
            }
            else {
                // Not in any mod folder: load from Resources using the name exactly as given.
                AudioClip clip = Resources.Load(name) as AudioClip;
                return clip;
            }
        }

        /// <summary>
        /// This function is called as defensively as possible. The return value could well be null
        /// because the object was not found, or if there's an exception, no matter what enumeration
        /// of exceptions is used.
        /// </summary>
        /// <param name="prefabName">The name of the prefab (file) to load.</param>
        public static GameObject LoadPrefab(string prefabName) {
            // Null when the prefab is missing or is not a GameObject.
            GameObject prefab = Resources.Load(prefabName) as GameObject;
            return prefab;
        }
    }
}
