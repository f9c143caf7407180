/*
 * Loads the kinds of map resource from an XML resource and finds them by ID. LoadData registers
 * GetFromID for serialization, clears the shared static Resources list, then builds one
 * MapResource for each Resource element. Each constructor reads its attributes, looks up trade
 * items as soon as it reads them, collects its Placement children, and then fills in the fallback
 * highlight icon and the translated screen name.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// A kind of resource found on the map (grain, horses, silk...): what it is used for, its
    /// value, and on which terrains random maps place it. Read from Resources/XML/MapResources.
    /// </summary>
    public class MapResource : SerializeByID
    {
        public enum Use { Food, Money, Trade, Network, ProductionBoost, HK, Other }

        /// <summary>
        /// A terrain (under a climate, or every climate when none is named) where the resource
        /// may appear, with its chance per square.
        /// </summary>
        public class PlacementData
        {
            public string TerrainName;
            public string ClimateName;
            public float Chance;
        }

        /// <summary>
        /// Shared by every caller and refilled in place by LoadData, so a reload keeps the same
        /// list object.
        /// </summary>
        public static List<MapResource> Resources = new List<MapResource>();

        public string ScreenName;
        public string IconName;
        public string HighlightIconName;
        public Use UseType;
        public int Value;
        public TradeItem TradeItem;
        public TradeItem BoostedTradeItem;
        public string AmbientItemSet;
        public UnityEngine.Color? PLacementDotColor;
        public List<PlacementData> Placements = new List<PlacementData>();

        /// <summary>
        /// Attributes are read in document order, so ID shows up in error messages only when its
        /// attribute came earlier; before that the context reads "MapResource " with no ID.
        /// </summary>
        MapResource(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "ID": ID = a.value; break;
                    // Enum.Parse is case-sensitive here and throws on a name that is not a Use
                    // member.
                    case "Use": UseType = (Use)Enum.Parse(typeof(Use), a.value); break;
                    case "Value": Value = int.Parse(a.value); break;
                    case "Icon": IconName = a.value; break;
                    case "HighlightIcon": HighlightIconName = a.value; break;
                    // Trade items are looked up while the attribute is read, not after all data is
                    // loaded, so TradeItem data must already be there or the reference is reported
                    // and left null.
                    case "TradeItem": TradeItem = FindTradeItem(a.value); break;
                    case "BoostedTradeItem": BoostedTradeItem = FindTradeItem(a.value); break;
                    case "AmbientSet": AmbientItemSet = a.value; break;
                    case "Dot":
                        string[] c = a.value.Split(',');
                        // Expects at least three comma-separated integers from 0 to 255, each
                        // scaled to 0..1; for example "255,128,0" gives (1, 0.502, 0). With fewer
                        // parts this throws an index error, and parts past the third are ignored.
                        PLacementDotColor = new UnityEngine.Color(int.Parse(c[0]) / 255f, int.Parse(c[1]) / 255f, int.Parse(c[2]) / 255f);
                        break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapResource " + ID); break;
                }
            }
            // Only Placement children are taken here; returning false leaves any other element to
            // ReadXmlElements.
            XmlHelper.ReadXmlElements(xr, node => {
                if (node.value != "Placement") return false;
                Placements.Add(new PlacementData {
                    TerrainName = node.GetAttributeValue("Terrain"),
                    ClimateName = node.GetAttributeValue("Climate"),
                    Chance = XmlHelper.ParseFloat(node.GetAttributeValue("Chance") ?? "0"),
                });
                return true;
            });
            // Runs after every attribute has been read, so the fallback applies only when no
            // HighlightIcon attribute was given at all.
            if (HighlightIconName == null) HighlightIconName = IconName;
            ScreenName = TextManager.Translate("MR " + ID);
        }

        /// <summary>
        /// Reports an unknown ID as a data error but still returns null, so loading goes on.
        /// </summary>
        TradeItem FindTradeItem(string id)
        {
            TradeItem ti = TradeItem.GetFromID(id);
            if (ti == null) XmlErrorHelper.UnknownReference(id, "TradeItem", "MapResource " + ID);
            return ti;
        }

        public static void LoadData()
        {
            SetSerializtionData(typeof(MapResource), "MapResource", GetFromID);
            Resources.Clear();
            // Only top-level Resource elements make entries; a MapResource's Index-free position
            // is simply its order in the file.
            XmlHelper.ReadXmlResource("XML/MapResources", node => {
                if (node.value != "Resource") return false;
                Resources.Add(new MapResource(node));
                return true;
            });
        }

        public static MapResource GetFromID(string id)
        {
            // Linear search that returns the first entry with this ID, or null. Duplicate IDs
            // therefore hide the later entries.
            return Resources.Find(x => x.ID == id);
        }
    }
}
