/*
 * Reads settlement kinds and architectural styles from XML/SettlementDescriptions into the static
 * Models table keyed by ID. Each description is built by its constructor from a Settlement
 * element's attributes and child elements. Its model prefab is loaded lazily, the first time any
 * item or proxy list is asked for. The prefab's top-level children are then sorted once into
 * placeholder references, simple items and compound items. Proxy getters filter the placeholders
 * by description type into a new list on every call, while item getters return the cached lists.
 * FindFromID finds nothing before ReadData.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Models
{
    /// <summary>
    /// A kind of settlement (town, city...): the hexes it covers, its gates, recruitment places,
    /// the base it stands on, and its model, whose placeholder objects name its building slots,
    /// walls, banners and the like. Read from Resources/XML/SettlementDescriptions.
    /// </summary>
    public class SettlementDescription : SerializeByID
    {
        /// <summary>
        /// The levelled ground under a settlement, in world units.
        /// </summary>
        public class BaseSpec
        {
            public float Width;
            public float Depth;
            public float Height;
        }

        /// <summary>
        /// A gate: the hex just inside and the hex just outside, as offsets from the settlement's
        /// square, and per wall level where it stands and which way it faces.
        /// </summary>
        public class Gate
        {
            /// <summary>
            /// These are hex offsets from the settlement's square, read from InX, InY, OutX and
            /// OutY; each is 0 when missing.
            /// </summary>
            public int InsideXOffset, InsideYOffset, OutsideXOffset, OutsideYOffset;
            /// <summary>
            /// Holds one entry per wall level; reading fills every level with the same position and
            /// normal.
            /// </summary>
            public Vector3[] WorldPos = new Vector3[MaxWallLevels];
            public Vector3[] OutwardNormal = new Vector3[MaxWallLevels];

            public SPos GetOutsidePosition(SPos square)
            {
                return square.GetOffsetPosition(OutsideXOffset, OutsideYOffset);
            }
        }

        /// <summary>
        /// A place near the settlement where recruits appear.
        /// </summary>
        public class RecruitmentLocation
        {
            public int XOffset, YOffset;
            public string ScreenName;

            public SPos GetPosition(SPos square)
            {
                return square.GetOffsetPosition(XOffset, YOffset);
            }
        }

        /// <summary>
        /// Sizes the per-level gate arrays, so wall levels index them from 0 to 3.
        /// </summary>
        public const int MaxWallLevels = 4;

        public static Dictionary<string, SettlementDescription> Models = new Dictionary<string, SettlementDescription>();

        public string ScreenName;
        public int Level;
        public string NextLevelName;
        public int NumSlotBuildingsAllowed;
        public string ModelName;
        public List<SPos> CoveredHexes = new List<SPos>();
        public List<Gate> Gates = new List<Gate>();
        public List<RecruitmentLocation> RecruitmentLocations = new List<RecruitmentLocation>();
        /// <summary>
        /// Holds one base per wall level in file order; flat bases and moat bases are kept apart
        /// because they are looked up differently.
        /// </summary>
        List<BaseSpec> flatBases = new List<BaseSpec>();
        List<BaseSpec> moatBases = new List<BaseSpec>();

        /// <summary>
        /// These stay null until LoadModel runs; a non-null proxies list marks that it has run.
        /// </summary>
        List<GameObject> simpleItems, compoundItems;
        List<ProxyRef> proxies;

        SettlementDescription(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "ID": ID = a.value; break;
                    // Level and Slots use int.Parse, so a value that is not a number throws out of
                    // the constructor.
                    case "Level": Level = int.Parse(a.value); break;
                    case "NextLevel": NextLevelName = a.value; break;
                    case "Slots": NumSlotBuildingsAllowed = int.Parse(a.value); break;
                    case "Model": ModelName = a.value; break;
                    // The message includes the ID only if the ID attribute came earlier in the
                    // element.
                    default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription " + ID); break;
                }
            }
            // Child elements are read after the attributes; ReadElement reports which element
            // names it handles.
            XmlHelper.ReadXmlElements(xr, ReadElement);
            // Once any Hex is given, the settlement's own square is covered only if a Hex lists
            // offset 0,0; with no Hex it covers that square alone.
            if (CoveredHexes.Count == 0) CoveredHexes.Add(new SPos(0, 0));
            // The translation key is "SET " plus the ID; for example, ID "Town" gives "SET Town".
            ScreenName = TextManager.Translate("SET " + ID);
        }

        /// <summary>
        /// A missing attribute reads as 0, while a value that is present but not a number throws.
        /// </summary>
        static int Int(IXMLNode node, string name)
        {
            string s = node.GetAttributeValue(name);
            return s == null ? 0 : int.Parse(s);
        }

        static float Float(IXMLNode node, string name)
        {
            string s = node.GetAttributeValue(name);
            return s == null ? 0 : XmlHelper.ParseFloat(s);
        }

        bool ReadElement(IXMLNode node)
        {
            switch (node.value) {
                case "Hex":
                    // Hexes are offsets from the settlement's square, kept in file order; a Hex
                    // with no X and Y adds offset 0,0.
                    CoveredHexes.Add(new SPos(Int(node, "X"), Int(node, "Y")));
                    return true;
                case "Gate":
                    Gate g = new Gate {
                        InsideXOffset = Int(node, "InX"), InsideYOffset = Int(node, "InY"),
                        OutsideXOffset = Int(node, "OutX"), OutsideYOffset = Int(node, "OutY"),
                    };
                    // Normal and position both lie in the ground plane with Y fixed at 0; for
                    // example, NX=1 with NZ missing gives (1,0,0).
                    Vector3 normal = new Vector3(Float(node, "NX"), 0, Float(node, "NZ"));
                    Vector3 pos = new Vector3(Float(node, "PX"), 0, Float(node, "PZ"));
                    // The same values go into every wall level slot.
                    for (int i = 0; i < MaxWallLevels; i++) {
                        g.OutwardNormal[i] = normal;
                        g.WorldPos[i] = pos;
                    }
                    Gates.Add(g);
                    return true;
                case "Recruit":
                    RecruitmentLocations.Add(new RecruitmentLocation {
                        XOffset = Int(node, "X"), YOffset = Int(node, "Y"),
                        ScreenName = TextManager.Translate(node.GetAttributeValue("Name") ?? "Recruit"),
                    });
                    return true;
                case "FlatBase":
                case "MoatBase":
                    BaseSpec b = new BaseSpec { Width = Float(node, "Width"), Depth = Float(node, "Depth"), Height = Float(node, "Height") };
                    (node.value == "FlatBase" ? flatBases : moatBases).Add(b);
                    return true;
            }
            // Returning false leaves any other child element unhandled here.
            return false;
        }

        public static void ReadData()
        {
            // Registers this type's name and FindFromID with the SerializeByID base before any
            // model is read.
            SetSerializtionData(typeof(SettlementDescription), "SettlementDescription", FindFromID);
            Models.Clear();
            // The architectural styles that settlements and buildings are drawn in are read here too.
            XmlHelper.ReadXmlResource("XML/SettlementDescriptions", node => {
                if (node.value == "ArchitecturalStyle") {
                    // The style's constructor is called for its effect; nothing here keeps a
                    // reference to the object.
                    new ArchitecturalStyle(node);
                    return true;
                }
                if (node.value != "Settlement") return false;
                SettlementDescription sd = new SettlementDescription(node);
                // A later Settlement with the same ID replaces the earlier one.
                Models[sd.ID] = sd;
                return true;
            });
        }

        public static SettlementDescription FindFromID(string id)
        {
            SettlementDescription sd;
            // A null id becomes an empty key so TryGetValue does not throw; any ID not in the
            // table gives null.
            Models.TryGetValue(id ?? string.Empty, out sd);
            return sd;
        }

        /// <summary>
        /// The flat base for a wall level; a level beyond those given uses the last.
        /// </summary>
        public BaseSpec GetFlatBase(int wallLevel)
        {
            if (flatBases.Count == 0) return null;
            // With three flat bases, levels 0, 1 and 2 each get their own base, and level 5 gets
            // the third.
            return flatBases[Math.Min(wallLevel, flatBases.Count - 1)];
        }

        /// <summary>
        /// The base with a moat for a wall level; null where no moat is allowed.
        /// </summary>
        public BaseSpec GetMoatBase(int wallLevel)
        {
            // With two moat bases, level 1 gets the second and level 2 gets null, unlike the
            // clamping used for flat bases.
            return wallLevel < moatBases.Count ? moatBases[wallLevel] : null;
        }

        #region model

        /// <summary>
        /// Sorts the model's objects once: placeholders (by their description), and the other
        /// top objects as simple (no placeholder below) or compound.
        /// </summary>
        void LoadModel()
        {
            // The body runs only once per description; later calls return at once.
            if (proxies != null) return;
            proxies = new List<ProxyRef>();
            simpleItems = new List<GameObject>();
            compoundItems = new List<GameObject>();
            // If there is no ModelName or the prefab fails to load, all three lists stay empty but
            // non-null, so every getter still works.
            GameObject model = ModelName == null ? null : Resources.Load(ModelName, typeof(GameObject)) as GameObject;
            if (model == null) return;
            foreach (Transform t in model.transform) {
                // Only top-level children are checked as placeholders; one whose name matches a
                // placeholder description becomes a ProxyRef.
                ProxyDescription pd = ProxyDescription.GetProxyDescription(t.name);
                if (pd != null)
                    proxies.Add(new ProxyRef(pd, t.gameObject));
                else if (FindProxies(t))
                    compoundItems.Add(t.gameObject);
                else
                    simpleItems.Add(t.gameObject);
            }
        }

        /// <summary>
        /// Searches the whole subtree depth-first and stops at the first descendant whose name
        /// matches a placeholder description.
        /// </summary>
        static bool FindProxies(Transform parent)
        {
            foreach (Transform t in parent)
                if (ProxyDescription.GetProxyDescription(t.name) != null || FindProxies(t))
                    return true;
            return false;
        }

        List<ProxyRef> GetProxies(Func<ProxyDescription, bool> kind)
        {
            LoadModel();
            // FindAll builds a new list on each call, so callers may change it without touching
            // the cached proxies.
            return proxies.FindAll(x => kind(x.Description));
        }

        /// <summary>
        /// These return the cached lists themselves, so any change made to them is seen by every
        /// later caller.
        /// </summary>
        public List<GameObject> GetSimpleItems() { LoadModel(); return simpleItems; }
        public List<GameObject> GetCompoundItems() { LoadModel(); return compoundItems; }
        public List<ProxyRef> GetSlotProxies() { return GetProxies(x => x is BuildingSlotProxy); }
        /// <summary>
        /// Any building slot that is also a GeneralProxy is left out here, so slots come only from
        /// GetSlotProxies.
        /// </summary>
        public List<ProxyRef> GetGeneralProxies() { return GetProxies(x => x is GeneralProxy && !(x is BuildingSlotProxy)); }
        public List<ProxyRef> GetWallProxies(int level) { return GetProxies(x => x is WallProxy); }
        public List<ProxyRef> GetBannerProxies() { return GetProxies(x => x is BannerProxy); }
        public List<ProxyRef> GetSmokeProxies() { return GetProxies(x => x is ParticleProxy); }
        public List<ProxyRef> GetBridgeProxies() { return GetProxies(x => x is BridgeProxy); }
        public List<ProxyRef> GetTreeProxies() { return GetProxies(x => x is EnvironmentProxy); }
        public List<ProxyRef> GetAmbientProxies() { return GetProxies(x => x is AmbientProxy); }
        public List<ProxyRef> GetPositionProxies() { return GetProxies(x => x is PositionProxy); }

        public int GetPalaceSlotIndex()
        {
            // Gives the index among slot proxies in model order, or -1 when no slot is marked as
            // the palace. The cast holds because GetSlotProxies keeps only BuildingSlotProxy
            // descriptions.
            return GetSlotProxies().FindIndex(x => ((BuildingSlotProxy)x.Description).SpecialPalace);
        }

        public int GetTempleSlotIndex()
        {
            // Gives -1 when no slot is marked as the temple.
            return GetSlotProxies().FindIndex(x => ((BuildingSlotProxy)x.Description).SpecialTemple);
        }

        #endregion
    }
}
