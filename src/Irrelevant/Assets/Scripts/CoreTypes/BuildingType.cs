/*
 * Describes each building type loaded from the Buildings and ExternalBuildings XML resources:
 * cost, slots, placement, capabilities, requirements, per-style prefabs and upgrade chain.
 * ReadData reads both resources. Each Building element becomes one instance, registered under its
 * ID in Types and in load order in TypeList. After every resource, the Upgrades names are
 * resolved, and BaseType and BuildingLevel are derived by walking the UpgradeTo chain. Prefabs are
 * loaded from Resources the first time GetPrefab asks for a model and then cached per model entry.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class BuildingType : SerializeByID
    {
        /// <summary>
        /// Keyed by ID; a duplicate ID makes Types.Add throw.
        /// </summary>
        public static readonly Dictionary<string, BuildingType> Types = new Dictionary<string, BuildingType>();
        public static readonly List<BuildingType> TypeList = new List<BuildingType>();
        /// <summary>
        /// Equals Types.Count at construction and matches the position in TypeList, so
        /// GetFromIndex(Index) returns this type.
        /// </summary>
        public readonly int Index = 0;
        public string PrefabName;
        public string ScreenName { get; private set; }
        public string Description { get; private set; }
        public CapabilityList Capabilities = new CapabilityList(3);
        public bool InSettlement { get; private set; }
        public int MaxNumber { get; private set; }
        public int SlotSize { get; private set; }
        public bool PalaceSlot { get; private set; }
        public bool TempleSlot { get; private set; }
        public bool AllowedForHorde { get; private set; }
        public string Tags = String.Empty;
        public PlacementType Placement { get; private set; }
        public float PlacementHeight { get; private set; }
        public float PlacementParameter { get; private set; }
        public Color PlacementColor { get; private set; }

        public bool IsVirtualBuilding
        {
            get { return VirtualBuilding != VirtualBuildingType.None; }
        }

        public VirtualBuildingType VirtualBuilding { get; private set; }
        public int ConstructionCost { get; private set; }
        public int SackValue { get; private set; }
        public int MinTurns { get; private set; }
        public int Upkeep { get; private set; }
        public string CardIconName { get; private set; }
        public string CardMinorIconName { get; private set; }
        public bool IsMilitary { get; private set; }
        public bool IsReligious { get; private set; }
        public Requirements Requirements { get; private set; }
        public Requirements StaticRequirements { get; private set; }
        public BuildingType UpgradeTo { get; private set; }
        public BuildingType BaseType { get; private set; }
        public int BuildingLevel { get; private set; }

        /// <summary>
        /// Prefab resource names in XML order, each with the style it serves, or a null style for a
        /// fallback model.
        /// </summary>
        private List<Pair<string, ArchitecturalStyle>> modelNames = new List<Pair<string, ArchitecturalStyle>>();
        /// <summary>
        /// Cache parallel to modelNames, filled lazily by GetPrefab.
        /// </summary>
        private GameObject[] prefabs;
        private string translationTag;
        /// <summary>
        /// ID from the Upgrades attribute, turned into UpgradeTo only after the whole resource is
        /// read, so it may name a building defined later.
        /// </summary>
        private string upgradesName;

        private BuildingType(IXMLNode xr, int index)
        {
            SetSerializtionData(typeof(BuildingType), "BuildingType", IDToType);

            Index = index;
            // Defaults are set before ReadData so XML can override them; PlacementHeight stays
            // float.MaxValue unless a ShorePlacement gives FixedHeight.
            MaxNumber = 1;
            StaticRequirements = new Requirements();
            Requirements = new Requirements();
            Placement = PlacementType.Normal;
            PlacementHeight = float.MaxValue;
            PlacementParameter = 0;
            ReadData(xr);
            // Substring test on the raw Tags text, so a Tags value such as "Religious,Military"
            // sets IsReligious.
            IsReligious = Tags.Contains("Christian") || Tags.Contains("Islamic") || Tags.Contains("Buddhist") || Tags.Contains("Confucian") || Tags.Contains("Taoist") || Tags.Contains("Religious");
            // ReadData has set translationTag to "BD " + ID; the description key is the same tag
            // plus " Desc".
            ScreenName = TextManager.Translate(translationTag);
            Description = TextManager.Translate(translationTag + " Desc");
            // Sized after ReadData, giving one cache slot per model entry read.
            prefabs = new GameObject[modelNames.Count];
        }

        public GameObject GetPrefab(ArchitecturalStyle ar)
        {
            MyDebug.Assert(!IsVirtualBuilding, "Settlements", "Attempting to get prefab for virtual building " + ID);

            // Picks the entry whose style equals ar, else the first entry with no style, else
            // entry 0. Example: with entries (a, null) and (b, Roman), Roman gives 1 and any other
            // style gives 0.
            int modelIdx = -1;
            for (int i = 0; i < modelNames.Count; i++)
            {
                Pair<string, ArchitecturalStyle> p = modelNames[i];
                if (p.second == ar)
                {
                    modelIdx = i;
                    break;
                }
                if (p.second == null && modelIdx == -1)
                    modelIdx = i;
            }
            if (modelIdx == -1)
                modelIdx = 0;
            // Each entry is loaded and deactivated once, and later calls return the cached object.
            // A failed load is logged and leaves the slot null, so the next call tries again.
            if (prefabs[modelIdx] == null)
            {
                GameObject go = Resources.Load(modelNames[modelIdx].first) as GameObject;
                if (go == null)
                {
                    MyDebug.Error("Resources", "Unable to load Building Prefab " + modelNames[modelIdx].first);
                }
                ObjectHelper.Deactivate(go);
                prefabs[modelIdx] = go;
            }
            return prefabs[modelIdx];
        }


        /// <summary>
        /// True when bt is reached by following UpgradeTo from this type, not counting this type
        /// itself.
        /// </summary>
        public bool IsUpgradeTo(BuildingType bt)
        {
            for (BuildingType b = UpgradeTo; b != null; b = b.UpgradeTo)
            {
                if (b == bt)
                    return true;
            }
            return false;
        }

        public static void ReadData()
        {
            ReadDataFromResource("XML/Buildings");
            ReadDataFromResource("XML/ExternalBuildings");
        }

        public static bool ReadDataFromResource(string resourceName)
        {
            bool rtn = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
            if (rtn)
            {
                // Runs over every type loaded so far, not only this resource's. A name unknown
                // after the first resource is reported, then resolved once a later resource
                // defines it.
                foreach (BuildingType bt in Types.Values)
                {
                    if (bt.upgradesName != null)
                    {
                        BuildingType upgradesType = IDToType(bt.upgradesName);
                        if (upgradesType == null)
                        {
                            XmlErrorHelper.UnknownReference(bt.upgradesName, "Building Type", bt.ID);
                        }
                        bt.UpgradeTo = upgradesType;
                    }
                }
                //Now construct building levels
                foreach (BuildingType bt in Types.Values)
                {
                    // Level counts UpgradeTo steps to the end of the chain, and that end becomes
                    // BaseType. Example: A upgrades to B and B to C, so A gets level 2, B level 1
                    // and C level 0, all with BaseType C.
                    int level = 0;
                    if (bt.UpgradeTo != null)
                    {
                        level = 1;
                        BuildingType bt2 = bt.UpgradeTo;
                        while (bt2.UpgradeTo != null)
                        {
                            level++;
                            bt2 = bt2.UpgradeTo;
                        }
                        bt.BaseType = bt2;
                    }
                    else
                        bt.BaseType = bt;
                    // Virtual buildings keep the Level from their VirtualBuilding element.
                    if (!bt.IsVirtualBuilding)
                        bt.BuildingLevel = level;
                }
            }
            return rtn;
        }

        public static BuildingType IDToType(string id)
        {
            BuildingType bt = null;
            // An unknown ID gives null.
            Types.TryGetValue(id, out bt);
            return bt;
        }

        public static BuildingType GetFromIndex(int idx)
        {
            // Throws for an index outside TypeList.
            return TypeList[idx];
        }

        public static BuildingType GetVirtualType(VirtualBuildingType type, int level)
        {
            // Returns the first match in dictionary enumeration order, or null when no type has
            // that virtual kind and level.
            foreach (BuildingType bt in Types.Values)
            {
                if (bt.VirtualBuilding != type)
                    continue;
                if (bt.BuildingLevel != level)
                    continue;
                return bt;
            }
            return null;
        }

        public bool Has(CapabilityType ct)
        {
            return Capabilities.Has(ct);
        }

        public int Level(CapabilityType ct)
        {
            return Capabilities.Level(ct);
        }

        public override string ToString()
        {
            return ID;
        }

        public enum PlacementType
        {
            Normal = 0,
            Shore = 1,
            PlacementDot = 2,
        };

        public enum VirtualBuildingType
        {
            None = 0,
            Wall = 1,
            Tower = 2,
            CityLevel = 3,
            CityUpgrade = 4,
            TownToHorde = 5,
        } ;

        #region Data read

        /// <summary>
        /// Only Building elements are handled; any other element name returns false.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node)
        {
            bool rtn = false;
            switch (node.value)
            {
                case "Building":
                {
                    BuildingType bt = new BuildingType(node, Types.Count);
                    Types.Add(bt.ID, bt);
                    TypeList.Add(bt);
                    rtn = true;
                    break;
                }
            }
            return rtn;
        }

        private void ReadData(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "ID":
                        ID = xa.value;
                        break;
                    case "Upgrades":
                        upgradesName = xa.value;
                        break;
                    case "InSettlement":
                        InSettlement = bool.Parse(xa.value);
                        break;
                    case "MaxNumber":
                        MaxNumber = int.Parse(xa.value);
                        break;
                    case "Tags":
                        Tags = xa.value;
                        break;
                    case "AllowedForHorde":
                        AllowedForHorde = bool.Parse(xa.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "Building " + ID);
                        break;
                }
            }
            // Translation keys default to "BD " + ID, using the ID read from the attributes above.
            if (translationTag == null)
                translationTag = "BD " + ID;
            // Child elements are read after the attributes, so ID is already known when errors are
            // reported for them.
            XmlHelper.ReadXmlElements(xr, ReadBuildingElements);
        }

        /// <summary>
        /// Returns true for the element kinds it reads and false for any other.
        /// </summary>
        private bool ReadBuildingElements(IXMLNode node)
        {
            bool rtn = false;
            switch (node.value)
            {
                case "Model":
                    ReadModel(node);
                    rtn = true;
                    break;
                case "VirtualBuilding":
                    ReadVirtualBuilding(node);
                    rtn = true;
                    break;
                case "Requirements":
                    Requirements.ReadXMLElement(node);
                    rtn = true;
                    break;
                case "StaticRequirements":
                    StaticRequirements.ReadXMLElement(node);
                    rtn = true;
                    break;
                case "Capability":
                    Capabilities.AddCapability(node, CapabilityType.SuitableFor.Building);
                    rtn = true;
                    break;
                case "Construction":
                    ReadConstruction(node);
                    rtn = true;
                    break;
            }
            return rtn;
        }

        private void ReadConstruction(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Cost":
                        ConstructionCost = int.Parse(xa.value);
                        break;
                    case "SackValue":
                        SackValue = int.Parse(xa.value);
                        break;
                    case "MinTurns":
                        MinTurns = int.Parse(xa.value);
                        break;
                    case "Upkeep":
                        Upkeep = int.Parse(xa.value);
                        break;
                    case "CardIcon":
                        CardIconName = xa.value;
                        break;
                    case "CardMinorIcon":
                        CardMinorIconName = xa.value;
                        break;
                    case "Military":
                        IsMilitary = bool.Parse(xa.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "Building/Construction " + ID);
                        break;
                }
            }
        }

        private void ReadModel(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "SlotSize":
                        SlotSize = int.Parse(xa.value);
                        break;
                    case "TempleSlot":
                        TempleSlot = bool.Parse(xa.value);
                        break;
                    case "PalaceSlot":
                        PalaceSlot = bool.Parse(xa.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "Building/Model" + ID);
                        break;
                }
            }
            foreach (IXMLNode node in xr.Children)
            {
                switch (node.value)
                {
                    case "Prefab":
                        ReadPrefabs(node);
                        break;
                    case "ShorePlacement":
                        ReadShorePlacement(node);
                        break;
                    case "Placement":
                        ReadPlacement(node);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(node, "BuildingType/Model");
                        break;
                }
            }
            // Any Model element marks the type as a real building. A VirtualBuilding element read
            // before it has its type reset to None, though its Level stays.
            VirtualBuilding = VirtualBuildingType.None;
        }

        private bool ReadPrefabs(IXMLNode xr)
        {
            bool rtn = false;
            string name = null;
            ArchitecturalStyle ar = null;
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Name":
                        name = xa.value;
                        rtn = true;
                        break;
                    case "Style":
                        ar = ArchitecturalStyle.IDToStyle(xa.value);
                        if (ar == null)
                            XmlErrorHelper.UnknownReference(xa.value, "Architectural Style", ID);
                        else
                            rtn = true;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "Building/Model/Prefab " + ID);
                        break;
                }
            }
            // An entry is added when a Name or a known Style was read. An unknown Style is
            // reported; if a Name was given, the entry is stored with a null style and becomes a
            // fallback in GetPrefab.
            if (rtn)
                modelNames.Add(new Pair<string, ArchitecturalStyle>(name, ar));
            return rtn;
        }

        private bool ReadShorePlacement(IXMLNode xr)
        {
            bool rtn = false;
            // Shore placement is set even with no attributes; the result is true only if Parameter
            // or FixedHeight was read.
            Placement = PlacementType.Shore;
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Parameter":
                        PlacementParameter = XmlHelper.ParseFloat(xa.value);
                        rtn = true;
                        break;
                    case "FixedHeight":
                        PlacementHeight = XmlHelper.ParseFloat(xa.value);
                        rtn = true;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "Building/Model/ExternalPlacement " + ID);
                        break;
                }
            }
            return rtn;
        }

        private bool ReadPlacement(IXMLNode xr)
        {
            Placement = PlacementType.PlacementDot;
            // Components are 0 to 255 in XML and scaled to 0 to 1; any not given stay at white's
            // 1. Example: R="128" gives r of about 0.502.
            Color c = Color.white;
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "R":
                        c.r = XmlHelper.ParseFloat(xa.value)/255;
                        break;
                    case "G":
                        c.g = XmlHelper.ParseFloat(xa.value)/255;
                        break;
                    case "B":
                        c.b = XmlHelper.ParseFloat(xa.value)/255;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "Building Type Placement " + ID);
                        break;
                }
            }
            PlacementColor = c;
            return true;
        }

        private void ReadVirtualBuilding(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Type":
                        // Enum.Parse throws on a name that is not a VirtualBuildingType member.
                        VirtualBuilding = (VirtualBuildingType) Enum.Parse(typeof (VirtualBuildingType), xa.value);
                        break;
                    case "Level":
                        // GetVirtualType matches on this level, and ReadDataFromResource does not
                        // overwrite it for virtual buildings.
                        BuildingLevel = int.Parse(xa.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "Building/VirtualBuilding" + ID);
                        break;
                }
            }
        }

        #endregion
    }
}
