/*
 * Loads the terrain catalogue from the XML/Terrain resource and answers lookups on it. ReadData
 * resets every static table and registers the road improvement. It then reads each TerrainType
 * element as a base type and sets Climate elements aside. Only after all bases are in does it read
 * the climates, whose variants copy a base and are appended after the bases. Each terrain's
 * Improvement children become ImprovementPotential entries in a shared list, which also resolves
 * them from saves by ID, and ReadData must run before any lookup.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A kind of terrain, read from XML/Terrain. The base types come first in AllTypes, so a base
    /// type's Index is also its place in DefaultTypes; the climate variants follow them (see
    /// ClimateType.TerrainTypes). SMap keeps the AllTypes index of each hex.
    /// </summary>
    public class TerrainType
    {
        /// <summary>
        /// Parsed by member name from the ResolutionHint attribute, so renaming a member breaks
        /// data that uses the old name; Normal is used when the attribute is absent.
        /// </summary>
        public enum ResHint
        {
            Low,
            Normal,
            High,
            VeryHigh,
            Terrace
        }

        /// <summary>
        /// One way that a settlement can change a terrain (a farm, a clearing, a road), read from
        /// an Improvement element of the terrain. A save refers to it by its ID.
        /// </summary>
        public class ImprovementPotential : SerializeByID
        {
            /// <summary>
            /// Every improvement that was read; Index is the place in this list, which orders send.
            /// </summary>
            public static List<ImprovementPotential> ImprovementsList = new List<ImprovementPotential>();

            /// <summary>
            /// The road that any terrain allowing roads takes; it leaves the terrain as it is.
            /// </summary>
            public static ImprovementPotential RoadImprovement;

            /// <summary>
            /// Set once in the constructor from the list's size, so it equals the entry's place in
            /// ImprovementsList until the list is cleared.
            /// </summary>
            public int Index;
            public TerrainImprovement.Type ImprovementType;
            /// <summary>
            /// Used when the XML gives no Labour attribute.
            /// </summary>
            public float Labour = 4;
            public Requirements Requirements = new Requirements();
            /// <summary>
            /// Base type ID of the terrain that the improvement turns a hex into; null when the
            /// element has no NewType, and then GetNewType returns its argument unchanged.
            /// </summary>
            private string newTypeID;

            /// <summary>
            /// Registers the entry in ImprovementsList as it is built, so every improvement gets a
            /// distinct Index, including the road and those whose ID Read later replaces. The
            /// serialization lookup takes the first entry with a matching ID, so two improvements
            /// with the same ID both load as the first.
            /// </summary>
            internal ImprovementPotential(string id, TerrainImprovement.Type type)
            {
                ID = id;
                ImprovementType = type;
                Index = ImprovementsList.Count;
                ImprovementsList.Add(this);
                SetSerializtionData(typeof(ImprovementPotential), "ImprovementPotential", x => ImprovementsList.Find(ip => ip.ID == x));
            }

            /// <summary>
            /// The terrain that tt becomes, in tt's climate; tt itself where nothing changes.
            /// </summary>
            public TerrainType GetNewType(TerrainType tt)
            {
                if (newTypeID == null)
                    return tt;
                // Resolved at call time rather than in Read, so NewType may name a base type that
                // appears later in the XML. Only base types are searched, and the result is then
                // mapped into tt's climate.
                TerrainType newBase = DefaultTypes.Find(x => x.ID == newTypeID);
                // An unknown NewType leaves the terrain unchanged rather than failing.
                if (newBase == null)
                    return tt;
                // Example: for a variant in climate C and a target base at index 5, the result is
                // C.TerrainTypes[5]; for a base type it is the target base itself.
                return tt.Climate != null ? tt.Climate.TerrainTypes[newBase.Index] : newBase;
            }

            /// <summary>
            /// Attributes override the ID and type given to the constructor. An unknown Type name
            /// makes Enum.Parse throw, and unknown attributes go to XmlErrorHelper.
            /// </summary>
            internal void Read(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes)
                {
                    switch (a.name)
                    {
                        case "ID":
                            ID = a.value;
                            break;
                        case "Type":
                            ImprovementType = (TerrainImprovement.Type)System.Enum.Parse(typeof(TerrainImprovement.Type), a.value);
                            break;
                        case "NewType":
                            newTypeID = a.value;
                            break;
                        case "Labour":
                            Labour = XmlHelper.ParseFloat(a.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "Terrain/Improvement");
                            break;
                    }
                }
                // Only Requirements children are consumed, and each one is merged into the same
                // Requirements object; the callback returns false for any other element.
                XmlHelper.ReadXmlElements(node, delegate(IXMLNode el)
                {
                    if (el.value != "Requirements")
                        return false;
                    Requirements.ReadXMLElement(el);
                    return true;
                });
            }
        }

        /// <summary>
        /// Every type, bases first and then climate variants; a type's Index is its place here.
        /// </summary>
        public static List<TerrainType> AllTypes = new List<TerrainType>();
        /// <summary>
        /// Base types only, in XML order, so their positions match their Index values.
        /// </summary>
        public static List<TerrainType> DefaultTypes = new List<TerrainType>();
        /// <summary>
        /// Heightmap resources; HeightmapIndex points in here, and "" (a flat hex) is entry 0.
        /// </summary>
        public static List<string> HeightmapNames = new List<string>();
        /// <summary>
        /// Distinct coastmap names in first-seen order; a type does not store which one it uses.
        /// </summary>
        public static List<string> CoastmapNames = new List<string>();
        /// <summary>
        /// First base type marked OffMap, or null when none is; set at the end of ReadData.
        /// </summary>
        public static TerrainType OffMapTT;
        /// <summary>
        /// The first type with ID Unexplored, or null when the XML has none.
        /// </summary>
        public static TerrainType UnexploredTT;

        public string ID;
        public int Index;
        /// <summary>
        /// The base type of a climate variant; null for a base type.
        /// </summary>
        public TerrainType BaseType;
        /// <summary>
        /// The climate of a variant; null for a base type.
        /// </summary>
        public ClimateType Climate;
        public int MapColor;
        public bool OffMap;
        public bool IsWater;
        public bool IsRiver;
        public bool IsFarmland;
        public bool IsIrrigationSource;
        public bool IsInitiallyFarmableWithAgriculture;
        public bool AllowSettlement;
        /// <summary>
        /// This default of true, like the one for AllowInEditor, applies to base types; a variant
        /// takes its base's value, except AllowInEditor, which CopyFrom clears.
        /// </summary>
        public bool AllowAdjacentSettlement = true;
        public bool AllowAdjacentPort;
        public bool AllowRoad;
        public bool AllowInEditor = true;
        public bool CanConceal;
        public bool CanUseToCross;
        public float FoodProduction1;
        public float FoodProduction2;
        public int Grazing;
        public MovementRules.TerrainMovementClass MoveClass;
        /// <summary>
        /// Copy of MoveClass.Index, set only when the MoveClass attribute resolves.
        /// </summary>
        public int MoveClassIndex;
        /// <summary>
        /// Index into HeightmapNames; 0 when the XML gives no Heightmap.
        /// </summary>
        public int HeightmapIndex;
        public float HeightmapOffset;
        public int OverlayOrder;
        public ResHint ResolutionHint = ResHint.Normal;
        public string ExternalPlacementMapName;
        public List<ImprovementPotential> AllowedImprovements = new List<ImprovementPotential>();

        public string ScreenName
        {
            // Uses the base type's ID, so every climate variant shows the same name as its base.
            get { return TextManager.Translate("TT " + (BaseType ?? this).ID); }
        }

        public override string ToString()
        {
            return ID;
        }

        /// <summary>
        /// The type with this ID, base types first; null when there is none.
        /// </summary>
        public static TerrainType GetTerrainTypeFromID(string id)
        {
            // Variants take their base's ID unless they set their own, and bases come first in
            // AllTypes, so a shared ID returns the base type.
            return AllTypes.Find(x => x.ID == id);
        }

        /// <summary>
        /// The variant of the type with this ID in the named climate; the type itself when the
        /// climate is unknown.
        /// </summary>
        public static TerrainType GetTerrainTypeFromID(string id, string climateID)
        {
            TerrainType tt = GetTerrainTypeFromID(id);
            if (tt == null)
                return null;
            // A variant is mapped back to its base first, so that the climate table can be indexed
            // by the base's Index.
            TerrainType baseType = tt.BaseType ?? tt;
            ClimateType ct = ClimateType.Types.Find(x => x.ID == climateID);
            // Example: for a base at index 3 and a known climate, the result is that climate's
            // TerrainTypes[3]; an unknown climate ID returns the type found by ID, which may
            // itself be a variant.
            return ct != null ? ct.TerrainTypes[baseType.Index] : tt;
        }

        public static void ReadData()
        {
            AllTypes.Clear();
            DefaultTypes.Clear();
            ClimateType.Types.Clear();
            ImprovementPotential.ImprovementsList.Clear();
            HeightmapNames.Clear();
            // Entry 0 is added before any type is read, so a type without a Heightmap attribute
            // points at it.
            HeightmapNames.Add("");
            CoastmapNames.Clear();
            // Created after the improvement list is cleared, so the road always has Index 0. It is
            // also created before any terrain is read, so Read can attach it to road-allowing
            // types.
            ImprovementPotential.RoadImprovement = new ImprovementPotential("Road", TerrainImprovement.Type.Road);

            // Climate elements are only collected during the XML pass.
            climateNodes.Clear();
            XmlHelper.ReadXmlResource("XML/Terrain", ReadTopLevelElement);
            // Variants are read after every base type, so that base types keep the first indices.
            foreach (IXMLNode node in climateNodes)
                new ClimateType().Read(node);

            // Looked up after all reading, when both tables are complete.
            OffMapTT = DefaultTypes.Find(x => x.OffMap);
            UnexploredTT = GetTerrainTypeFromID("Unexplored");
        }

        /// <summary>
        /// Climate elements held back from the XML pass until every base type has been read;
        /// cleared at the start of each ReadData.
        /// </summary>
        private static List<IXMLNode> climateNodes = new List<IXMLNode>();

        /// <summary>
        /// Returns true for the elements it handles. A base type is added to DefaultTypes right
        /// after Read has appended it to AllTypes, which keeps both lists in the same order.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node)
        {
            switch (node.value)
            {
                case "TerrainType":
                    TerrainType tt = new TerrainType();
                    tt.Read(node, null);
                    DefaultTypes.Add(tt);
                    return true;
                case "Climate":
                    climateNodes.Add(node);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a base type, or with a base a climate variant that starts as a copy of it.
        /// </summary>
        internal void Read(IXMLNode node, TerrainType baseType)
        {
            // A variant copies everything from its base first, so its attributes only override
            // what differs. Its ID defaults to the base's, which keeps ID lookups resolving to the
            // base.
            if (baseType != null)
            {
                CopyFrom(baseType);
                BaseType = baseType;
                ID = baseType.ID;
            }
            // Index is taken before attributes are read; for a base type read in the XML pass it
            // equals its later place in DefaultTypes.
            Index = AllTypes.Count;
            AllTypes.Add(this);

            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "ID": ID = a.value; break;
                    // Accepted without effect here; the base is passed in by the caller.
                    case "Base": break;
                    // Read as hexadecimal: "FF8000" gives 16744448.
                    case "MapColor": MapColor = System.Convert.ToInt32(a.value, 16); break;
                    // bool.Parse accepts only true or false, in any letter case, and throws
                    // otherwise.
                    case "OffMap": OffMap = bool.Parse(a.value); break;
                    case "Water": IsWater = bool.Parse(a.value); break;
                    case "River": IsRiver = bool.Parse(a.value); break;
                    case "Farmland": IsFarmland = bool.Parse(a.value); break;
                    case "IrrigationSource": IsIrrigationSource = bool.Parse(a.value); break;
                    case "FarmableWithAgriculture": IsInitiallyFarmableWithAgriculture = bool.Parse(a.value); break;
                    case "AllowSettlement": AllowSettlement = bool.Parse(a.value); break;
                    case "AllowAdjacentSettlement": AllowAdjacentSettlement = bool.Parse(a.value); break;
                    case "AllowAdjacentPort": AllowAdjacentPort = bool.Parse(a.value); break;
                    case "AllowRoad": AllowRoad = bool.Parse(a.value); break;
                    case "AllowInEditor": AllowInEditor = bool.Parse(a.value); break;
                    case "CanConceal": CanConceal = bool.Parse(a.value); break;
                    case "CanUseToCross": CanUseToCross = bool.Parse(a.value); break;
                    case "Food1": FoodProduction1 = XmlHelper.ParseFloat(a.value); break;
                    case "Food2": FoodProduction2 = XmlHelper.ParseFloat(a.value); break;
                    case "Grazing": Grazing = int.Parse(a.value); break;
                    // An unknown class is reported and leaves MoveClass null. MoveClassIndex then
                    // keeps its earlier value, which is the base's for a variant and 0 otherwise.
                    case "MoveClass":
                        MoveClass = MovementRules.GetTerrainClass(a.value);
                        if (MoveClass == null)
                            XmlErrorHelper.UnknownReference(a.value, "Terrain Class", ID);
                        else
                            MoveClassIndex = MoveClass.Index;
                        break;
                    case "Heightmap":
                        // Names are shared. When HeightmapNames holds two entries, a new name is
                        // appended and gets index 2, while a name already present reuses its
                        // index.
                        HeightmapIndex = HeightmapNames.IndexOf(a.value);
                        if (HeightmapIndex == -1)
                        {
                            HeightmapIndex = HeightmapNames.Count;
                            HeightmapNames.Add(a.value);
                        }
                        break;
                    case "Coastmap":
                        // Only recorded in the shared list; duplicates are skipped.
                        if (!CoastmapNames.Contains(a.value))
                            CoastmapNames.Add(a.value);
                        break;
                    case "HeightOffset": HeightmapOffset = XmlHelper.ParseFloat(a.value); break;
                    case "OverlayOrder": OverlayOrder = int.Parse(a.value); break;
                    case "ResolutionHint": ResolutionHint = (ResHint)System.Enum.Parse(typeof(ResHint), a.value); break;
                    case "PlacementMap": ExternalPlacementMapName = a.value; break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Terrain/TerrainType");
                        break;
                }
            }
            // Done after all attributes, so an AllowRoad attribute anywhere on the element counts.
            // The Contains check stops a variant from getting a second road entry in the list
            // copied from its base.
            if (AllowRoad && !AllowedImprovements.Contains(ImprovementPotential.RoadImprovement))
                AllowedImprovements.Add(ImprovementPotential.RoadImprovement);

            XmlHelper.ReadXmlElements(node, delegate(IXMLNode el)
            {
                if (el.value != "Improvement")
                    return false;
                // Each Improvement child starts with the terrain's ID and the Farm type, and its
                // own attributes may replace both. It is registered in ImprovementsList on
                // construction, and a variant's improvements are appended to those copied from its
                // base.
                ImprovementPotential ip = new ImprovementPotential(ID, TerrainImprovement.Type.Farm);
                ip.Read(el);
                AllowedImprovements.Add(ip);
                return true;
            });
        }

        /// <summary>
        /// Copies every rule field but not ID, Index, BaseType or Climate, which Read sets.
        /// </summary>
        private void CopyFrom(TerrainType o)
        {
            MapColor = o.MapColor;
            OffMap = o.OffMap;
            IsWater = o.IsWater;
            IsRiver = o.IsRiver;
            IsFarmland = o.IsFarmland;
            IsIrrigationSource = o.IsIrrigationSource;
            IsInitiallyFarmableWithAgriculture = o.IsInitiallyFarmableWithAgriculture;
            AllowSettlement = o.AllowSettlement;
            AllowAdjacentSettlement = o.AllowAdjacentSettlement;
            AllowAdjacentPort = o.AllowAdjacentPort;
            AllowRoad = o.AllowRoad;
            // Variants are hidden from the editor unless their own AllowInEditor attribute says
            // otherwise.
            AllowInEditor = false;
            CanConceal = o.CanConceal;
            CanUseToCross = o.CanUseToCross;
            FoodProduction1 = o.FoodProduction1;
            FoodProduction2 = o.FoodProduction2;
            Grazing = o.Grazing;
            MoveClass = o.MoveClass;
            MoveClassIndex = o.MoveClassIndex;
            HeightmapIndex = o.HeightmapIndex;
            HeightmapOffset = o.HeightmapOffset;
            OverlayOrder = o.OverlayOrder;
            ResolutionHint = o.ResolutionHint;
            ExternalPlacementMapName = o.ExternalPlacementMapName;
            // A new list, so improvements added to a variant do not appear on its base; the
            // ImprovementPotential entries themselves are shared.
            AllowedImprovements = new List<ImprovementPotential>(o.AllowedImprovements);
        }
    }
}
