/*
 * Loads portrait PNGs from the streaming assets folder and keeps up to NumToCache of them in a
 * fixed-size cache that evicts the least recently used entry. Init must run first: it allocates
 * the three parallel slot arrays, then catalogues a folder path and a portrait count for every set
 * and type pair, both stored at the index GetSetAndTypeHash gives. GetPortrait turns an index,
 * age, set and type into a full path and returns the cached texture when that path is present.
 * Otherwise it loads the file into a free or evicted slot; each hit or load refreshes the slot's
 * timestamp.
 */
using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Settings;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    /// <summary>
    /// Static class that handles fetching of portraits from disk (or cache) as needed
    /// </summary>
    static class PortraitCache
    {
        static string[] folderPaths;
        static int[] numPortraits;
        /// <summary>
        /// Parallel slot arrays: slot i holds the full path, texture and last-use time of one
        /// portrait, and a null path marks the slot free.
        /// </summary>
        private static string[] cachedPortraitNames;
        private static Texture2D[] cachedTextures;
        public static float[] cacheTimeStamps;
        private static int NumToCache = 50;

        #region Interface methods

        public static void Init()
        {
            // The cache arrays come first; the catalogue then fills folderPaths and numPortraits,
            // which both lookup methods read.
            InitCache();
            CataloguePortraits();
        }

        /// <summary>
        /// Returns the count recorded at Init, not a live count of files.
        /// </summary>
        public static int GetNumPortraits(PortraitSet set, PortraitType pt)
        {
            int idx = GetSetAndTypeHash(set, pt);
            return numPortraits[idx];
        }

        public static Texture2D GetPortrait(int index, Leader.Age age, PortraitSet set, PortraitType pt)
        {
            int idx = GetSetAndTypeHash(set, pt);
            // Indices past the count wrap back: with 10 portraits, index 23 becomes 23 % 10 + 1 =
            // 4 and 20 becomes 1, while 10 itself is kept, so indices run from 1 to the count.
            if (index > numPortraits[idx])
            {
                index = ((index % numPortraits[idx]) + 1);
            }


            string filename = GetFileNameForPortrait(index, age, set, pt);
            string folder = folderPaths[GetSetAndTypeHash(set, pt)];

            // The full path is the cache key, so each age of a portrait and each resolution folder
            // is a separate entry.
            string completeFilePath = System.IO.Path.Combine(folder, filename);

            // is it in the cache?
            int cacheIndex = Array.IndexOf(cachedPortraitNames, completeFilePath);
            if (cacheIndex != -1)
            {
                // yep, update its timestamp to now and return it
                cacheTimeStamps[cacheIndex] = Time.realtimeSinceStartup;
                return cachedTextures[cacheIndex];
            }
            // find or create an entry in the cache
            int theEntryIndex = GetOrCreateFreeCacheEntry();
            var texture = LoadPortrait(completeFilePath);
            
            // free up any references to the previously cached resource
            if (cachedTextures[theEntryIndex] != null)
            {
                Object.Destroy(cachedTextures[theEntryIndex]);
            }

            // At this stage we have an empty cache entry (had one before or have freed up one)
            cachedTextures[theEntryIndex] = texture;
            cachedPortraitNames[theEntryIndex] = completeFilePath;
            // Stamping the load time makes the new entry the most recently used, and so the last
            // to be evicted.
            cacheTimeStamps[theEntryIndex] = Time.realtimeSinceStartup;

            return texture;
        }

        #endregion

        #region Catalogue and caching

        private static void CataloguePortraits()
        {
            CacheFolderPaths();
            numPortraits = new int[MaxSetTypeHash()];
            for (PortraitSet set = PortraitSet.Default; set < PortraitSet.NumSets; set++)
                for (PortraitType pt = PortraitType.Default; pt < PortraitType.NumTypes; pt++)
                {
                    int idx = GetSetAndTypeHash(set, pt);
                    try
                    {
                        string[] filelist = System.IO.Directory.GetFiles(folderPaths[idx], "*.png");
                        if (filelist.Length > 0)
                        {
                            // Each portrait is three PNGs, one per age suffix, so 31 files give 10
                            // portraits after integer division.
                            int numP = filelist.Length / 3;
                            numPortraits[idx] = numP;
                        }
                        else
                            numPortraits[idx] = 0;
                    }
                    catch (Exception e)
                    {
                        // A missing or unreadable folder is logged and counted as zero, and
                        // cataloguing carries on with the other pairs.
                        MyDebug.Error("Progress", "Exception cataloguing portrait files" + e.ToString());
                        numPortraits[idx] = 0;
                    }
                }
        }

        private static Texture2D LoadPortrait(String filePath)
        {
            string s = filePath;
            if (!s.Contains("://"))
                s = "file://" + s;

            WWW www = new WWW(s);


            MyDebug.Assert(!(www == null), "Resources", "Portrait Cache. Unable to open " + s);

            // this seems to be necessary coz otherwise GetTexture might be called before the www is ready and it will fail
            while (!www.isDone)
            {
                System.Threading.Thread.Sleep(1);
            }

            // The loop above blocks the calling thread in 1 ms sleeps until loading ends; the WWW
            // is disposed after its texture is taken.
            Texture2D t = www.textureNonReadable;
            www.Dispose();
            return t;
        }

        private static string GetFileNameForPortrait(int index, Leader.Age age, PortraitSet set, PortraitType pt)
        {
            string ptNameStart = "Leader";
            if (set == PortraitSet.Default)
            {
                if (pt == PortraitType.LeaderMale)
                    ptNameStart = "Leader";
                else if (pt == PortraitType.FemaleNoble)
                    ptNameStart = "chinese_woman";
                else if (pt == PortraitType.MaleCivilian)
                    ptNameStart = "chinese_man";
                else if (pt == PortraitType.Hero)
                    ptNameStart = "chinese_Hero";
            }
            else if (set == PortraitSet.IslamicTurk)
            {
                if (pt == PortraitType.LeaderMale)
                    ptNameStart = "tukish_soldier_";
                else if (pt == PortraitType.FemaleNoble)
                    ptNameStart = "turk_woman";
                else if (pt == PortraitType.MaleCivilian)
                    ptNameStart = "turkish_noble_";
                else if (pt == PortraitType.Hero)
                    ptNameStart = "turkish_Hero";
            }
            else if (set == PortraitSet.Mongolian)
            {
                if (pt == PortraitType.LeaderMale)
                    ptNameStart = "mongol_general";
                else if (pt == PortraitType.FemaleNoble)
                    ptNameStart = "mongolian_woman";
                else if (pt == PortraitType.MaleCivilian)
                    ptNameStart = "mongol_man";
                else if (pt == PortraitType.Hero)
                    ptNameStart = "mongol_Hero";


            }

            // Indices below 100 are padded to two digits: index 7, Young age and the Leader prefix
            // give Leader07_Young.png, and 123 gives Leader123_Young.png; pairs not listed above
            // keep the Leader prefix.
            string formatting = index < 100 ? ptNameStart + "{0:D2}" : ptNameStart + "{0:D}";
            switch (age)
            {
                case Leader.Age.Young:
                    return string.Format(formatting + "_Young.png", index);
                case Leader.Age.Mid:
                    return string.Format(formatting + "_Mid.png", index);
                case Leader.Age.Old:
                    return string.Format(formatting + "_Old.png", index);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first free slot; otherwise it evicts the smallest timestamp, which is the
        /// least recently used because every hit and load rewrites it: stamps 3.2, 1.5 and 7.0
        /// select slot 1.
        /// </summary>
        private static int GetOrCreateFreeCacheEntry()
        {
            // find a free entry
            for (int i = 0; i < NumToCache; i++)
                if (cachedPortraitNames[i] == null)
                    return i;

            // need to find the oldest one 
            int theIndex = -1;
            float maxAge = float.MaxValue;
            for (int i = 0; i < NumToCache; i++)
            {
                if (cacheTimeStamps[i] < maxAge)
                {
                    theIndex = i;
                    maxAge = cacheTimeStamps[i];
                }
            }

            // destroy the old one so we don't leak memory
            Object.Destroy(cachedTextures[theIndex]);
            cachedTextures[theIndex] = null;
            cachedPortraitNames[theIndex] = null;
            return theIndex;
        }

        static void InitCache()
        {
            cachedPortraitNames = new string[NumToCache];
            cachedTextures = new Texture2D[NumToCache];
            cacheTimeStamps = new float[NumToCache];
        }

        /// <summary>
        /// Timestamps stay as they are; GetOrCreateFreeCacheEntry takes free slots before comparing
        /// any timestamp.
        /// </summary>
        static void ClearCache()
        {
            for (int i = 0; i < NumToCache; i++)
            {
                if (cachedPortraitNames[i] != null)
                {
                    Object.Destroy(cachedTextures[i]);
                    cachedTextures[i] = null;
                    cachedPortraitNames[i] = null;
                }
            }
        }

        #endregion

        #region Catalogue

        /// <summary>
        /// Paths are computed once here, so the HD setting that GetFolder reads is fixed until Init
        /// runs again.
        /// </summary>
        static void CacheFolderPaths()
        {
            folderPaths = new string[MaxSetTypeHash()];
            for (PortraitSet ps = PortraitSet.Default; ps < PortraitSet.NumSets; ps++)
                for (PortraitType pt = PortraitType.Default; pt < PortraitType.NumTypes; pt++)
                {
                    int idx = GetSetAndTypeHash(ps, pt);
                    folderPaths[idx] = GetFolder(ps, pt);
                }
        }

        static string GetFolder(PortraitSet set, PortraitType pt)
        {
            string root = "Three_Kingdoms";
            string portraitKind = null;
            string portraitSet = null;
            string sizeFolder = "Low_Resolution";
            if (QualityManager.Use_HD_UI)
            {
                sizeFolder = "High_Resolution";
            }

            if (pt == PortraitType.MaleCivilian)
                portraitKind = "Scholars";
            else if (pt == PortraitType.FemaleNoble)
                portraitKind = "Women";
            else if (pt == PortraitType.Hero)
                portraitKind = "Heroes";
            else
                portraitKind = "Generals";

            if (set == PortraitSet.Default)
            {
                if (pt == PortraitType.LeaderMale)
                    root = "Leader_Portraits";
                else
                    portraitSet = "Chinese";
            }
            else if (set == PortraitSet.Mongolian)
            {
                portraitSet = "Mongolian";
            }
            else if (set == PortraitSet.IslamicTurk)
            {
                portraitSet = "Islamic Turk";
            }

            string folder;
            // The Default set's LeaderMale pair gets Leader_Portraits/<size> and any unlisted set
            // gets Three_Kingdoms/<size>, both with portraitSet null; other pairs get
            // Three_Kingdoms/<size>/<set>/<kind>, such as
            // Three_Kingdoms/High_Resolution/Mongolian/Heroes with HD on, all under the streaming
            // assets folder.
            if (portraitKind == null || portraitSet == null)
                folder = sizeFolder;
            else
            {
                folder = System.IO.Path.Combine(portraitSet, portraitKind);
                folder = System.IO.Path.Combine(sizeFolder, folder);
            }
            folder = System.IO.Path.Combine(root, folder);
            folder = System.IO.Path.Combine(PathConfigManager.StreamingAssetsFolder, folder);
            return folder;
        }

        static int GetSetAndTypeHash(PortraitSet set, PortraitType type)
        {
            // Flattens set and type row by row: with 5 types, set 2 and type 3 give 2 * 5 + 3 =
            // 13; MaxSetTypeHash gives the matching array length.
            int setAndType = (int)set * (int)PortraitType.NumTypes + (int)type;
            return setAndType;
        }

        static int MaxSetTypeHash()
        {
            return (int)PortraitSet.NumSets * (int)PortraitType.NumTypes;
        }

        static int GetHash(PortraitSet set, PortraitType type, int index)
        {
            int setAndType = GetSetAndTypeHash(set, type);
            // Puts the portrait index below the pair index in steps of 256: pair 13 and index 7
            // give 13 * 256 + 7 = 3335, so indices up to 255 stay distinct.
            int fullIdx = setAndType * 0x100 + index;
            return fullIdx;
        }

        #endregion
    }
}
