using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	/// <summary>
	/// A named list of settlement names, given out at random to new settlements so that no name is
	/// used twice in one game. A set's names are the comma separated text of its Set element.
	/// </summary>
	public class NameSet
	{
		public static List<NameSet> Sets = new List<NameSet>();

		public string Name;

		private List<string> names = new List<string>();
		private BitArray used;

		private NameSet(IXMLNode node)
		{
			Name = node.GetAttributeValue("Name");
			foreach (IXMLNode child in node.Children)
			{
				if (child.type != XMLNodeType.Text)
				{
					XmlErrorHelper.UnexpectedElement(child, "NameSet " + Name);
					continue;
				}
				foreach (string s in child.value.Split(','))
				{
					string n = s.Trim();
					if (n.Length > 0 && !names.Contains(n))
					{
						names.Add(n);
					}
				}
			}
			used = new BitArray(names.Count);
		}

		public List<string> GetNames()
		{
			return names;
		}

		public static void LoadData()
		{
			Sets.Clear();
			XmlHelper.ReadXmlResource("XML/NameSets", ReadTopLevelElement);
		}

		private static bool ReadTopLevelElement(IXMLNode node)
		{
			// The personal names of court characters are kept in the same file.
			if (node.value == "PersonalNames")
			{
				return PersonalNameSet.ReadPersonalNameSets(node);
			}
			if (node.value != "Set")
			{
				return false;
			}
			Sets.Add(new NameSet(node));
			return true;
		}

		/// <summary>
		/// A random name of the set not yet used in this game, now marked used; null when the set
		/// is unknown or every name is taken.
		/// </summary>
		public static string GetName(string setName)
		{
			NameSet set = Sets.Find(x => x.Name == setName);
			if (set == null)
			{
				return null;
			}
			List<int> free = new List<int>();
			for (int i = 0; i < set.names.Count; i++)
			{
				if (!set.used[i])
				{
					free.Add(i);
				}
			}
			if (free.Count == 0)
			{
				return null;
			}
			int pick = free[GameController.GameRandom.Range(free.Count)];
			set.used[pick] = true;
			return set.names[pick];
		}

		/// <summary>
		/// Marks the name used in every set that holds it; false when no set does.
		/// </summary>
		public static bool MarkUsedIfName(string name)
		{
			bool found = false;
			foreach (NameSet set in Sets)
			{
				int i = set.names.IndexOf(name);
				if (i >= 0)
				{
					set.used[i] = true;
					found = true;
				}
			}
			return found;
		}

		public static void ClearAll()
		{
			foreach (NameSet set in Sets)
			{
				set.used.SetAll(false);
			}
		}

		public static void SaveGame(SavedGame sg)
		{
			sg.NameSetNames = Sets.ConvertAll(x => x.Name);
			sg.UsedNames = Sets.ConvertAll(x => new BitArray(x.used));
		}

		/// <summary>
		/// Sets are matched by name, so a set added to the data since the save starts unused.
		/// </summary>
		public static void LoadGame(SavedGame sg)
		{
			ClearAll();
			if (sg.NameSetNames == null || sg.UsedNames == null)
			{
				return;
			}
			for (int i = 0; i < sg.NameSetNames.Count && i < sg.UsedNames.Count; i++)
			{
				NameSet set = Sets.Find(x => x.Name == sg.NameSetNames[i]);
				if (set == null)
				{
					continue;
				}
				BitArray saved = sg.UsedNames[i];
				for (int j = 0; j < saved.Count && j < set.used.Count; j++)
				{
					set.used[j] = saved[j];
				}
			}
		}
	}
}
