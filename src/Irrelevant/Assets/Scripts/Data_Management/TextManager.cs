using UnityEngine;
using Cydato;
using System.IO;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using System.Collections.Generic;
using System.Text;

namespace Irrelevant.Assets.Scripts.Data_Management {
    /// <summary>
    /// Loads all text into StringDB and the name dictionary, and translates keys, formatted strings
    /// and ordinals.
    /// </summary>
    class TextManager {

        public TextManager() {
        }

        /// <summary>
        /// Fixed seed 999, so the sequence of random picks is the same on every run.
        /// </summary>
        private static FastRandom random = new FastRandom(999);

        /// <summary>
        /// Look up the translation of the given string in the text file
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string Translate(string s) {
            // A missing key is logged and the key itself is returned, so translated text falls
            // back to the raw key.
            string result = StringDB.GetGlobal(s);
            if (result == null) {
                MyDebug.Error("Text", "Unable to translate string " + s);
                result = s;
            }
            return result;
        }

        /// <summary>
        /// Look up the translation of the given string in the text file; with no error messages for missing strings
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string TranslateNoError(string s) {
            // Returns null for a missing key instead of the key.
            string result = StringDB.GetGlobal(s);
            return result;
        }

        /// <summary>
        /// Look up the given string in the text file, then substitute the given value
        /// for the placeholder in that string. Placeholder is {0} or {N}, where N is the index
        /// of the parameter in the list of values.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string TranslateFormatted(string s, int value) {
            // A missing key formats the key itself. string.Format throws FormatException if the
            // text uses an index beyond the values given, e.g. "{1}" with one value.
            string translation = Translate(s);
            return string.Format(translation, value);
        }

        public static string TranslateFormatted(string s, float value) {
            string translation = Translate(s);
            return string.Format(translation, value);
        }

        public static string TranslateFormatted(string s, int value1, int value2) {
            string translation = Translate(s);
            return string.Format(translation, value1, value2);
        }

        public static string TranslateFormatted(string s, float value1, float value2) {
            string translation = Translate(s);
            return string.Format(translation, value1, value2);
        }

        public static string TranslateFormatted(string s, string param) {
            string translation = Translate(s);
            return string.Format(translation, param);
        }

        public static string TranslateFormatted(string s, string param1, int param2) {
            string translation = Translate(s);
            return string.Format(translation, param1, param2);
        }

        public static string TranslateFormatted(string s, string param1, string param2, string param3) {
            string translation = Translate(s);
            return string.Format(translation, param1, param2, param3);
        }

        public static string TranslateFormatted(string s, string param1, string param2) {
            string translation = Translate(s);
            return string.Format(translation, param1, param2);
        }

        /// <summary>
        /// Look for numbered entries of the form <baseName><number> and return a random one.
        /// </summary>
        /// <param name="s">base name</param>
        /// <returns>random translation</returns>
        public static string GetRandomTranslated(string s) {
            // Counts consecutive keys s01, s02, ... and stops at the first gap. With s01, s02 and
            // s04 present, num is 2 and s04 is never chosen.
            int num = 0;
            while (true) {
                string key = s + (num + 1).ToString("D2");
                if (StringDB.GlobalContains(key))
                {
                    num++;
                }
                else {
                    break;
                }
            }

            if (num == 0) {
                // Returns a visible marker instead of throwing when no numbered entries exist.
                return "### No items " + s + " ###";
            }
            else if (num == 1) {
                return Translate(s + "01");
            }
            else {
                int getNum = 1 + random.Range(num);
                // Uses the same D2 padding as the counting loop, so getNum 3 gives key s03.
                string keyToGet = s + getNum.ToString("D2");
                return Translate(keyToGet);
            }
        }

        /// <summary>
        /// Derive English or Chinese ordinal number from int, e.g. 1st or 4th.
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string GetOrdinalNumber(int n) {
            // Language codes are checked first, so English suffixes apply to every other code.
            // Examples: 3 → "3rd", 11 → "11th", 21 → "21st", 112 → "112th"; for "de", 3 → "3:";
            // for "sc", 3 → "3".
            string numberString = n.ToString();
            if (PlayerSettings.Instance.LanguageCode == "pl") {
                numberString = numberString + ".";
            }
            else if (PlayerSettings.Instance.LanguageCode == "ru") {
                numberString = numberString + ".";
            }
            else if (PlayerSettings.Instance.LanguageCode == "sc") {
                return numberString;
            }
            else if (PlayerSettings.Instance.LanguageCode == "de") {
                numberString = numberString + ":";
            }
            else if (PlayerSettings.Instance.LanguageCode == "fr") {
                numberString = numberString + ":";
            }
            else if (numberString.EndsWith("11") || numberString.EndsWith("12") || numberString.EndsWith("13")) {
                numberString = numberString + "th";
            }
            else if (numberString.EndsWith("1")) {
                numberString = numberString + "st";
            }
            else if (numberString.EndsWith("2")) {
                numberString = numberString + "nd";
            }
            else if (numberString.EndsWith("3")) {
                numberString = numberString + "rd";
            }
            else {
                numberString = numberString + "th";
            }

            return numberString;
        }

        ///<summary>
        ///Looks up the given string to see if it's present in Names.utf. If yes, returns the translated string. Else, returns null. 
        ///</summary>
        public static string TranslateName(string ns) {
            // Null before LoadAllText, or when no Names file loaded; null means no translation.
            if (NameDictionary == null)
                return null;

            string translatedN;
            if (NameDictionary.TryGetValue(ns, out translatedN))
                return translatedN;
            else return null;
        }

        private static Dictionary<string, string> NameDictionary;

        public static void LoadAllText() {
            // Miscellaneous text
            string assetName = "Text/MiscText.utf" + GetLangExt();
            TextAsset asset = Resources.Load(assetName) as TextAsset;
            if (asset == null)
                throw new System.Exception("Unable to load text " + assetName);
            byte[] bytes = asset.bytes;
            MemoryStream ms = new MemoryStream(bytes);
            StreamReader reader = new StreamReader(ms);
            StringDB.ReadLOCUTF(reader, assetName);
            reader.Close();
            ms.Close();

            // Production text; use tagged strings.
            LoadUnicodeTaggedText("Text/ProductionText.utf" + GetLangExt());

            // Technology text; use tagged strings.
            LoadUnicodeTaggedText("Text/TechnologyText.utf" + GetLangExt());

            // Help text; use tagged strings.
            LoadUnicodeTaggedText("Text/HelpText.utf" + GetLangExt());

            // Faction text; use tagged strings.
            LoadUnicodeTaggedText("Text/FactionText.utf" + GetLangExt());

            // Advice text; use tagged strings.
            LoadUnicodeTaggedText("Text/AdviceText.utf" + GetLangExt());

            // The add-on text files load whether or not that DLC is owned; a missing one throws
            // like the others.
            LoadUnicodeTaggedText("Text/GenghisText.utf" + GetLangExt());

            LoadUnicodeTaggedText("Text/ThreeKingdomsText.utf" + GetLangExt());

            LoadNameDictionary();
        }

        private static void LoadTaggedText(string assetName) {
            // Read in Asset
            TextAsset asset = Resources.Load(assetName) as TextAsset;
            if (asset == null)
                throw new System.Exception("Unable to load text " + assetName);
            byte[] bytes = asset.bytes;
            MemoryStream ms = new MemoryStream(bytes);
            StringDB.ReadGlobalBinaryFile(ms, assetName);
            ms.Close();
        }

        private static void LoadUnicodeTaggedText(string assetName) {
            int numEntriesBefore = StringDB.NumEntriesInGlobalDictionary();

            // Read in Asset
            TextAsset asset = Resources.Load(assetName) as TextAsset;
            if (asset == null)
                throw new System.Exception("Unable to load text " + assetName);
            byte[] bytes = asset.bytes;
            MemoryStream ms = new MemoryStream(bytes);
            StreamReader reader = new StreamReader(ms, Encoding.UTF8);
            StringDB.ReadGlobalUnicodeFile(reader, assetName);
            reader.Close();
            ms.Close();

            int numEntriesAdded = StringDB.NumEntriesInGlobalDictionary() - numEntriesBefore;

            // Releases the TextAsset once its strings are read into StringDB.
            Object.Destroy(asset);
        }

        private static void LoadNameDictionary() {
            string langExt = GetLangExt();

            // For now, ignore this as we hardly have any names translated
            if (langExt == "-fr" || langExt == "-de" || langExt == "-pl")
                langExt = string.Empty;

            string assetName = "Text/Names.utf" + langExt;

            // Attempt to load translated Names.utf
            TextAsset asset = Resources.Load(assetName) as TextAsset;

            // If translated text cannot be loaded load default names if available
            if (asset == null) {
                // Load default names.utf if file is missing, as it may not have been translated
                assetName = "Text/Names.utf";
                asset = Resources.Load(assetName) as TextAsset;

                // If untranslated names.utf cannot be loaded either print error and return
                if (asset == null) {
                    // Logged, not thrown. NameDictionary stays null, so TranslateName returns
                    // null.
                    MyDebug.Error("Unable to load translated names");
                    return;
                }
            }

            NameDictionary = new Dictionary<string, string>();

            byte[] bytes = asset.bytes;
            MemoryStream ms = new MemoryStream(bytes);

            StreamReader reader = new StreamReader(ms, Encoding.UTF8);
            StringDB.ReadUnicodeFile(reader, assetName, NameDictionary);

            reader.Close();
            ms.Close();

            Object.Destroy(asset);
        }

        private static string GetLangExt() {
            // Builds the suffix added to text asset names. "" or "en" gives none; "de" gives
            // "-de". "sc" gives "-prc" when AppController.UsePRCText() is true, or "-prcgr" when
            // ChineseGovernmentReviewVersion is also set, and "-sc" otherwise.
            string lang = PlayerSettings.Instance.LanguageCode.ToLower();
            if (lang == string.Empty || lang == "en")
                return string.Empty;
            else if (lang == "sc" && AppController.UsePRCText()) {
                if (AppController.Instance.ChineseGovernmentReviewVersion) {
                    return "-prcgr";
                }
                return "-prc";
            }

            return "-" + lang;
        }
    }
}
