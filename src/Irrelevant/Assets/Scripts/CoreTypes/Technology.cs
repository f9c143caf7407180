/*
 * Holds the technology definitions read from the XML/Technology resource into the static Items
 * list. LoadData registers GetItem as the by-ID lookup for serialization. Each top-level LevelData
 * element then fills the per-level turn and era tables, and each Item element becomes a Technology
 * whose Index is its position in Items. A technology reads the level tables while it is parsed, so
 * the LevelData for a level must come before any item using it. Prerequisite names are kept as
 * strings and linked to objects only after the whole file is read, so an item may name one that
 * appears later.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
public class Technology : SerializeByID {
	/// <summary>
	/// Thought and First share the value 0, so the First cases in the switch statements also match
	/// Thought. Num equals 4, the branch count.
	/// </summary>
	public enum Branch {
		Thought = 0,
		First = 0,
		Knowledge,
		Craft,
		Power,
		Num,
	};

	/// <summary>
	/// Highest level index; the level tables have MAX_TECH_LEVELS + 1 entries, for levels 0 to 20.
	/// </summary>
	public const int MAX_TECH_LEVELS = 20;

    public string ScreenName;
    public string Description;
	public int Index;

	public string IconName;

	public Technology.Branch TechBranch;
	public TechEdictArea Area; // None means set your capital city via an action
	public int Level;
	public int Era; // A.D. year modern slider starts
	/// <summary>
	/// turnsPerLevel[Level] times Difficulty, fixed when the Data element is read.
	/// </summary>
	public float TurnsNeeded;
	public float Difficulty = 1;
	public List<Technology> PrerequisiteTech = new List<Technology> ();
	public CapabilityList Capabilities = new CapabilityList(2);
    public Requirements StaticRequirements = null;
    public Requirements Requirements = null;

	public bool CustomGameInclusionCondition = true;
	public string CustomGameFactionTag;

	// if set, used instead of ID in the translation keys
	string translationTag;

	/// <summary>
	/// Prerequisite IDs collected during parsing and turned into PrerequisiteTech entries by
	/// FindPrerequisites.
	/// </summary>
	List<string> prerequisiteNames = new List<string>();

	/// <summary>
	/// Both Requirements objects are created before ReadData because the Requirements and
	/// StaticRequirements elements add to them. Translation keys use translationTag or, when none
	/// was read, the ID. An item with ID Writing and no tag gets the keys Tech Writing and Tech
	/// Writing Desc; the second is used only when no Description element supplied text.
	/// </summary>
	private Technology(IXMLNode xr, int index) {
		Index = index;
        StaticRequirements = new Requirements();
        this.Requirements = new Requirements();

		ReadData (xr);

		if (translationTag == null) {
			translationTag = ID;
		}

		ScreenName = TextManager.Translate ("Tech " + translationTag);
		if (Description == null) {
			Description = TextManager.Translate ("Tech " + translationTag + " Desc");
		}
	}

	#region static
	public static List<Technology> Items = new List<Technology> ();
	/// <summary>
	/// Indexed by level; both start at zero and are filled by LevelData elements.
	/// </summary>
	static int[] turnsPerLevel = new int[MAX_TECH_LEVELS+1];
	static int[] eraForLevel = new int[MAX_TECH_LEVELS+1];

	/// <summary>
	/// Linear search returning the first match or null; used both to link prerequisites and for
	/// SerializeByID lookups.
	/// </summary>
	public static Technology GetItem(string ID) {
		Technology retVal = Items.Find (delegate(Technology item) {
			return item.ID == ID;
		});

		return retVal;
	}

	public static void LoadData() {
		// v2.63 using special serialization
		SerializeByID.SetSerializtionData(typeof(Technology), "Technology", new SerializeByID.GetObjectDelegate(GetItem));

		LoadDataFromResource("XML/Technology");

        FindPrerequisites();
	}

	public static bool LoadDataFromResource (string resourceName) {
		// try to load resource file
		bool retVal = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement );

		return retVal;
	}

	/// <summary>
	/// Every value other than Craft, Knowledge and Power, Num included, gets the Thought name.
	/// </summary>
	public static string GetBranchName (Branch b) {
		switch (b) {
		    case Branch.Craft:
			    return TextManager.Translate("Tech Field Craft");
		    case Branch.Knowledge:
			    return TextManager.Translate("Tech Field Knowledge");
		    case Branch.Power:
			    return TextManager.Translate("Tech Field Power");
		}

		// Thought
        return TextManager.Translate("Tech Field Thought");
	}

	/// <summary>
	/// Returns null for Num or any value outside the four branches.
	/// </summary>
	public static CapabilityType GetCapabilityToBoostBranch (Branch br) {
		switch (br) {
        	case Branch.Craft: return CapabilityType.BoostCraft;
        	case Branch.Knowledge: return CapabilityType.BoostKnowledge;
        	case Branch.Power: return CapabilityType.BoostPower;
        	case Branch.First: return CapabilityType.BoostThought;
		}

		return null;
	}

	public static CapabilityType GetCapabilityToReduceBranch (Branch br) {
		switch (br) {
        	case Branch.Craft: return CapabilityType.ReduceCraft;
        	case Branch.Knowledge: return CapabilityType.ReduceKnowledge;
        	case Branch.Power: return CapabilityType.ReducePower;
        	case Branch.First: return CapabilityType.ReduceThought;
		}

		return null;
	}

	/// <summary>
	/// Returns null for any area not listed here.
	/// </summary>
	public static CapabilityType GetCapabilityToBoostArea (TechEdictArea area) {
		switch (area) {
        	case TechEdictArea.Agriculture: return CapabilityType.BoostAgriculture;
        	case TechEdictArea.Culture: return CapabilityType.BoostCulture;
        	case TechEdictArea.Economy: return CapabilityType.BoostEconomy;
        	case TechEdictArea.Military: return CapabilityType.BoostMilitary;
        	case TechEdictArea.Naval: return CapabilityType.BoostNaval;
		}

		return null;
	}

	public static CapabilityType GetCapabilityToReduceArea (TechEdictArea area) {
		switch (area) {
        	case TechEdictArea.Agriculture: return CapabilityType.ReduceAgriculture;
        	case TechEdictArea.Culture: return CapabilityType.ReduceCulture;
        	case TechEdictArea.Economy: return CapabilityType.ReduceEconomy;
        	case TechEdictArea.Military: return CapabilityType.ReduceMilitary;
        	case TechEdictArea.Naval: return CapabilityType.ReduceNaval;
		}

		return null;
    }

	/// <summary>
	/// Check whether a given capability affects the availability of buildings/units/tech
	/// </summary>
	/// <param name="t"></param>
	/// <returns></returns>
	public static bool CapabilityAffectsTech(CapabilityType t) {
		if (t == CapabilityType.BoostCraft ||
		    t == CapabilityType.BoostPower ||
		    t == CapabilityType.BoostKnowledge ||
		    t == CapabilityType.BoostThought) {
			return true;
			}

		if (t == CapabilityType.BoostAgriculture ||
		    t == CapabilityType.BoostCulture ||
		    t == CapabilityType.BoostEconomy ||
		    t == CapabilityType.BoostMilitary ||
		    t == CapabilityType.BoostNaval) {
			return true;
			}

		if (t == CapabilityType.ReduceCraft ||
		    t == CapabilityType.ReduceKnowledge ||
		    t == CapabilityType.ReducePower ||
		    t == CapabilityType.ReduceThought) {
			return true;
			}

		if (t == CapabilityType.ReduceEconomy ||
		    t == CapabilityType.ReduceAgriculture ||
		    t == CapabilityType.ReduceCulture ||
		    t == CapabilityType.ReduceMilitary ||
		    t == CapabilityType.ReduceNaval) {
			return true;
			}

		return false;
	} // method
	#endregion 

	public override string ToString () {
		return ID + " " + TechBranch
			+ " Level " + Level
			+ " Turns Needed " + TurnsNeeded
			+ " Num Preq " + PrerequisiteTech.Count;
	}

	// reading 
	static bool ReadTopLevelElement (IXMLNode node) {
		// Returns false for unknown element names so the caller can treat them as unhandled. A new
		// item takes Items.Count as its index before it is added.
		bool handled = false;

		switch (node.value) {
		case "LevelData":
			ReadLevelData(node);
			handled = true;
			break;
		case "Item":
			Technology t = new Technology(node, Items.Count);
			Items.Add (t);
			handled = true;
			break;
		}

		return handled;
	}

	/// <summary>
	/// Example: Level 3 with Era 200, then Level 4 with no Era, gives level 4 an era of 200. A
	/// missing Era copies whatever the previous level holds at that moment, which is zero if that
	/// level has not been read yet.
	/// </summary>
	static void ReadLevelData(IXMLNode node) {
		int level = int.Parse(XmlHelper.GetAttributeValue(node, "Level"));
		int turns = int.Parse(XmlHelper.GetAttributeValue(node, "Turns"));
		if (level > MAX_TECH_LEVELS) {
			MyDebug.Error("XML", "Tech level out of range " + level);
		} else {
			turnsPerLevel[level] = turns;
		}

		string eraString = XmlHelper.GetAttributeValue(node, "Era");
		if (eraString != null) {
			int era = int.Parse(eraString);
			eraForLevel[level] = era;
		} else {
			if (level == 0) {
				eraForLevel[level] = 0;
			} else {
				eraForLevel[level] = eraForLevel[level-1];
			}
		}
	}

	/// <summary>
	/// Attributes are read before child elements, so ID is already set when the element handlers
	/// build their error messages.
	/// </summary>
	private void ReadData(IXMLNode xr) {
		foreach (XMLAttribute a in xr.Attributes) {
			switch (a.name) {
			case "ID":
				ID = a.value;
				break;
			case "TranslationTag":
				translationTag = a.value;
				break;
			case "Icon":
				IconName = a.value;
				break;
			default:
				XmlErrorHelper.UnexpectedAttribute(a, "Technology "+ID);
				break;
			}
		}

		XmlHelper.ReadXmlElements (xr, ReadTechElements );
	}

	/// <summary>
	/// Returns false for element names it does not know.
	/// </summary>
	bool ReadTechElements (IXMLNode node) {
		bool handled = false;
		switch (node.value) {
		case "Description":
			// Only the first child's value is kept. An empty element leaves Description null, so
			// the constructor falls back to the translated text.
			if (node.Children.Count > 0) {
				Description = node.Children[0].value;
			}
			handled = true;
			break;
		case "Data":
			ReadDataElement(node);
			handled = true;
			break;
		case "Prerequisite":
			string pName = XmlHelper.GetAttributeValue(node, "Item");
			if (pName != null) {
				prerequisiteNames.Add (pName);
			}
			handled = true;
			break;
		case "Capability":
			Capabilities.AddCapability(node, CapabilityType.SuitableFor.Player);
			handled = true;
			break;
		case "Requirements":
            Requirements.ReadXMLElement(node);
			handled = true;
			break;
		case "StaticRequirements":
		    StaticRequirements.ReadXMLElement(node);
		    handled = true;
		    break;
		case "CustomGameTech":
		    ReadCustomGameTech(node);
		    handled = true;
		    break;
		}

		return handled;
	}

	/// <summary>
	/// TurnsNeeded and Era are computed after all attributes are read, so attribute order does not
	/// matter: with 10 turns for the level and Difficulty 1.5, TurnsNeeded is 15. Without a Level
	/// attribute, the level-0 data is used. Enum.Parse throws on an unknown name.
	/// </summary>
	private void ReadDataElement(IXMLNode node) {
		foreach (XMLAttribute a in node.Attributes) {
			switch (a.name) {
			case "Tech":
				TechBranch = (Branch)Enum.Parse (typeof(Branch), a.value);
				break;
			case "Area":
				Area = (TechEdictArea)Enum.Parse (typeof(TechEdictArea), a.value);
				break;
			case "Level":
				Level = int.Parse (a.value);
				break;
			case "Difficulty":
				Difficulty = XmlHelper.ParseFloat(a.value);
				break;
			default:
				XmlErrorHelper.UnexpectedAttribute(a, "Technology/Data "+ID);
				break;
			}
		}

		TurnsNeeded = turnsPerLevel[Level] * Difficulty;
        Era = eraForLevel[Level];
	}

	/// <summary>
	/// A name that matches no item is logged and skipped, and a name listed twice for one item is
	/// added twice.
	/// </summary>
	static void FindPrerequisites () {
		foreach (Technology t in Technology.Items) {
			foreach (string preqName in t.prerequisiteNames ) {
				Technology preqTechnology = GetItem (preqName);
				if (preqTechnology != null) {
					t.PrerequisiteTech.Add (preqTechnology);
				} else {
					MyDebug.Error ("XML", "Can't find prerequisite tech " + preqName);
				}
			}
		}
	}

    /// <summary>
    /// Condition must be text that Boolean.Parse accepts, such as true or False; anything else
    /// throws FormatException.
    /// </summary>
    void ReadCustomGameTech(IXMLNode node)
    {
        foreach (XMLAttribute a in node.Attributes)
        {
            switch (a.name)
            {
                case "FactionTag":
                    CustomGameFactionTag = a.value;
                    break;
                case "Condition":
                    CustomGameInclusionCondition = Boolean.Parse(a.value);
                    break;
                default:
                    XmlErrorHelper.UnexpectedAttribute(a, "Technology/CustomGameTech " + ID);
                    break;
            }
        }
    }
}
}
