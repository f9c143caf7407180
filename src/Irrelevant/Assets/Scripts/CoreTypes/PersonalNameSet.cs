using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using System;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// A list of names for one culture and use; ID is "Culture#Use", e.g. "Chinese#Family".
    /// </summary>
    public class PersonalNameSet : SerializeByID
	{

		public enum NameType
		{
			Given,
			Family,
			GivenFemale
		}

		public NameType Type;

		public string TranslationPrefix = string.Empty;

		public List<string> names = new List<string>();

		public string Culture;
		public bool ScenarioSpecific;


#region Initialization

		private PersonalNameSet(IXMLNode xr)
		{
            Culture = xr.GetAttributeValue("Culture");
            // Enum.Parse throws when Use is missing or not Given, Family or GivenFemale.
            Type = (NameType)Enum.Parse(typeof(NameType), xr.GetAttributeValue("Use"));
            TranslationPrefix = xr.GetAttributeValue("TranslationPrefix");
            ID = Culture + "#" + Type.ToString();
			string val = xr.GetAttributeValue("ScenarioSpecific");
			// Absent or empty attribute leaves ScenarioSpecific false; other text makes bool.Parse
			// throw.
			if (!string.IsNullOrEmpty (val)) {
				ScenarioSpecific = bool.Parse(val);
			}


			foreach (IXMLNode child in xr.Children)
			{
				if (child.type == XMLNodeType.Text) {

					char[] sep = new char[] { ',' };

					string all = child.value;
					
					// Names are comma separated; "A, B,," gives "A", "B" and two empty entries,
					// which are asserted and skipped.
					string[] namesInGroup = all.Split(sep);
					foreach (string cp in namesInGroup) {
						string np = cp.Trim();
						MyDebug.Assert ( np.Length != 0, "Resources", "Zero length name in " + all);
						// Names are stored translated, so duplicate checks and lookups compare
						// translated text.
						np = TranslatedName(np);
						bool exists = names.Contains(np);
						MyDebug.Assert( !exists, "Resources", "Duplicate Name in Personal names " + Culture + " " + np);
						if (np.Length > 0 && !exists) {
							names.Add(np);
						}
					}


				} else 
				{
					XmlErrorHelper.UnexpectedElement(child, "PersonalNameSet");
				}
			}
		}
#endregion

#region Data Reading

		public static List<PersonalNameSet> Sets = new List<PersonalNameSet>();

		public static bool ReadPersonalNameSets(IXMLNode node)
		{
			// Must be called before any set is read so that GetFromID can resolve saved
			// references.
			SerializeByID.SetSerializtionData(typeof(PersonalNameSet), "PersonalNameSet", GetFromID);

			foreach (IXMLNode child in node.Children)
			{
				if (child.value == "Set")
				{
					PersonalNameSet pns = new PersonalNameSet(child);
					Sets.Add(pns);
				}
				else 
				{
					XmlErrorHelper.UnexpectedElement(child, "PersonalNameSet");
				}
			}
			return true;
		}
#endregion


#region Utility

		public static bool Exists(string s)
		{
			return Sets.Exists (x => x.Culture == s);
		}

		public static string GetDefaultCultureName()
		{
			// Throws if no set was read.
			return Sets[0].Culture; //return the first one we read
		}





		/// <summary>
		/// Returns a random given name from the set with the given culture
		/// If no female set matches culture, returns a random chinese female name, hoping for the best.
		/// </summary>
		/// <returns>The random given name.</returns>
		/// <param name="culture">Culture.</param>
		/// <param name="female">If set to <c>true</c> female.</param>
		public static string GetRandomGivenName(string culture, bool female)
		{
			uint r = GameController.GameRandom.Next ();
			return GetRandomGivenName (culture, female, r);
		}

		public static string GetRandomGivenName(string culture, bool female, uint randomNum)
		{
			PersonalNameSet s;
			if (female)
			{
				s = Sets.Find (x => x.Type == NameType.GivenFemale && x.Culture == culture);
				if (s == null) {
					// Falls back to the Chinese female set; if that is also missing the error
					// below is returned.
					s = Sets.Find (x => x.Type == NameType.GivenFemale && x.Culture == "Chinese");

				}
			}
			else 
			{
				s = Sets.Find (x => x.Type == NameType.Given && x.Culture == culture);
			}

			if (s == null) {
				MyDebug.Error("Misc", "No given name set for culture " + culture);
				return "No Name Set";
			}

			// Throws DivideByZeroException when the set has no names; e.g. 17 % 5 picks index 2.
			int i = (int)(randomNum % s.names.Count);

			return s.names [i];
		}


		/// <summary>
		/// Returns a random family name from the set with the given culture
		/// </summary>
		/// <returns>The random family name.</returns>
		/// <param name="culture">Culture.</param>
		public static string GetRandomFamilyName(string culture)
		{
			PersonalNameSet s = Sets.Find (x => x.Type == NameType.Family && x.Culture == culture);
			if (s == null)
            {
                // Null means the culture has no family names, not an error.
                return null;
            }
            int i = GameController.GameRandom.Range (s.names.Count);
			return s.names [i];
		}

		/// <summary>
		/// Returns a random family name from the set with the given culture
		/// </summary>
		/// <returns>The random family name.</returns>
		/// <param name="culture">Culture.</param>
		public static string GetRandomFamilyName(string culture, uint randomNum)
		{
			PersonalNameSet s = Sets.Find (x => x.Type == NameType.Family && x.Culture == culture);
			if (s == null)
			{
				return null;
			}
			// Same modulo pick as the given-name overload; an empty set throws.
			int i = (int)(randomNum % s.names.Count);
			return s.names [i];
		}


		public static PersonalNameSet GetFromID(string id)
		{
			// Without a "#" IndexOf returns -1 and Substring throws.
			int segment = id.IndexOf("#");
			string culture = id.Substring(0, segment);
			string use = id.Substring(segment + 1);

			PersonalNameSet s = Sets.Find (x => x.Culture == culture && x.Type.ToString() == use);

			return s;
		}

		/// <summary>
		/// Checks the given first name last name pair for both being valid
		/// Only works with games that have a family name corresponding to two part name. If
		/// there is no family name for the culture, then we only look for first names, which
		/// can be first names for any type
		/// </summary>
		/// <returns><c>true</c>, if valid was ised, <c>false</c> otherwise.</returns>
		/// <param name="culture">Culture.</param>
		/// <param name="firstName">First name.</param>
		/// <param name="lastName">Last name.</param>
		public static bool IsValid(string culture, string firstName, string lastName)
		{
			// Without a last name the culture must have no family set; then first names are
			// checked against given, then female sets.
			if (string.IsNullOrEmpty (lastName)) {
				PersonalNameSet surnames =  Sets.Find (x => x.Type == NameType.Family && x.Culture == culture);
				if (surnames != null) {
					return false; //cannot have a null last name
				}
				PersonalNameSet s = Sets.Find (x => x.Type == NameType.Given && x.Culture == culture);
				// Throws when the culture has no Given set.
				if (s.names.Contains (firstName)) {
					return true;

				}
                //otherwise check the female ones
                PersonalNameSet f = Sets.Find(x => x.Type == NameType.GivenFemale && x.Culture == culture);
				return f != null ? f.names.Contains(firstName) : false;
			}

            //have a non-zero length last name
			PersonalNameSet ln = Sets.Find (x => x.Type == NameType.Family && x.Culture == culture);
			if (ln == null) {
				return false; //must have surnames for non null last name
			}
			if (string.IsNullOrEmpty (firstName)) { //cannot have null for fist name if we have last name
				return false;
			}
			// The family set is checked against firstName and the given sets against lastName, so
			// the pair is order-swapped relative to the parameter names.
			if (!ln.names.Contains (firstName)) {
				return false;
			}
			PersonalNameSet s2 = Sets.Find (x => x.Type == NameType.Given && x.Culture == culture);
			if (s2.names.Contains (lastName)) {
				return true; 
			}
            //otherwise check the female ones
            PersonalNameSet f2 = Sets.Find(x => x.Type == NameType.GivenFemale && x.Culture == culture);
			if (f2 != null && f2.names.Contains (lastName)) {
				return true;
			}

            return false;
		}








		/// <summary>
		/// This is a confused mess because it uses an old translation method that is inefficient and error prone
		/// </summary>
		/// <returns>The translated name.</returns>
		/// <param name="name">Name.</param>
		/// <param name="t">T.</param>
		public static string GetTranslatedName(string name, NameType t, bool ignoreErrors = false)
		{

			// Tries each set of this type in load order and returns the first translation found.
			foreach (PersonalNameSet s in Sets) {
				if (s.Type != t)
				{
					continue;
				}
				string r = TextManager.TranslateName(s.TranslationPrefix + "_" + name);
				if (r != null) {
					return r;
				}
			}
			if (!ignoreErrors) {
				MyDebug.Error ("Text", "Unable to translate name " + name);
			}
			// An untranslated name is returned unchanged, so callers detect failure by comparing
			// to the input.
			return name;
		}

		public static string GetTranslatedName(string name)
		{
			string temp = GetTranslatedName (name, NameType.Given, false);
			// Each step logs an error on failure, so a family or female name also logs for the
			// earlier types.
			if (temp != name) {
				return temp;
			}

			temp = GetTranslatedName (name, NameType.Family, false);
			if (temp != name) {
				return temp;
			}

			return GetTranslatedName (name, NameType.GivenFemale, false);
		}

		public static string GetTranslatedNameGivenOrFemale(string name)
		{
			string temp = GetTranslatedName (name, NameType.Given, false);
			if (temp != name) {
				return temp;
			}

			return GetTranslatedName (name, NameType.GivenFemale, false);
		}




		public static string GetTranslatedNameFromSet (string setName, string name)
		{
			PersonalNameSet set = GetFromID(setName);
			if (set == null) {
				MyDebug.Error ("Resources", "Unable to find set name " + setName);
				return null;
			}

			string r = TextManager.TranslateName(set.TranslationPrefix + "_" + name);
			if (r == null) {
				// Errors only for these language codes; elsewhere null is returned silently.
				if (PlayerSettings.Instance.LanguageCode == "sc" || PlayerSettings.Instance.LanguageCode == "ru") {
					MyDebug.Error ("Text", "Unable to translate name " + name + " in set " + setName);
				}

			}
			return r;

		}




		public static bool UseTwoNames(string culture)
		{
			// Two names need both a given and a family set for the culture.
			if (!PersonalNameSet.Sets.Exists (x => x.Culture == culture && x.Type == PersonalNameSet.NameType.Given)) {
				return false; //we always have a given name
			}
			if (!PersonalNameSet.Sets.Exists (x => x.Culture == culture && x.Type == PersonalNameSet.NameType.Family)) {
				return false; //we need a family name set for two name naming
			}
			return true;
		}

#endregion
		private string TranslatedName(string s)
		{
			// Without a prefix the raw name is kept.
			if (string.IsNullOrEmpty (TranslationPrefix)) {
				return s;
			}

			string r = TextManager.TranslateName (TranslationPrefix + "_" + s);
			if (r != null) {
				return r;
			} else {
				return s;
			}

		}


	}


}
