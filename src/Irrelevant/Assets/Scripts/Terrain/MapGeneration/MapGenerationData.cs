/*
 * Holds the map sizes, climate sets and map types offered for generated maps, read from
 * XML/MapGeneration into three static lists kept in file order. ReadData clears the lists and
 * sends each top-level element to ReadTopLevelElement, which picks a reader by element name.
 * Climate sets and map types name climates and terrains by ID and resolve them while reading.
 * ClimateType.Types and TerrainType.DefaultTypes must therefore be filled first. An ID that is not
 * found is reported, and its entry is left out or left null.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    /// <summary>
    /// The choices for a generated map, read from XML/MapGeneration after the terrain types: the
    /// standard sizes, the climate sets (which climates the map runs through from north to
    /// south) and the map types (how much of the map is sea, hills, mountains and forest, and the
    /// terrain each of those is).
    /// </summary>
    public static class MapGenerationData
    {
        public class MapSize
        {
            /// <summary>
            /// All four values are set once by the constructor and come from attributes that must
            /// be present.
            /// </summary>
            public readonly string ID;
            public readonly int Width;
            public readonly int Height;
            public readonly int MaxPlayers;

            public MapSize(string id, int width, int height, int maxPlayers)
            {
                ID = id;
                Width = width;
                Height = height;
                MaxPlayers = maxPlayers;
            }
        }

        public class ClimateSet
        {
            public string ID;
            public string PictureName;
            public int MinMapArea;
            /// <summary>
            /// The climates from the north edge of the map to the south, each an equal band.
            /// </summary>
            public List<ClimateType> Climates = new List<ClimateType>();

            public string ScreenName
            {
                // Translated on every read, using the key "FE Climate " plus the ID.
                get { return TextManager.Translate("FE Climate " + ID); }
            }
        }

        public class MapType
        {
            public string ID;
            public string PictureName;
            /// <summary>
            /// Shares of the map, by height, that lie under water, below hills and below
            /// mountains; ForestShare is the share of the remaining lowland under forest.
            /// </summary>
            public float WaterShare = 0.3f;
            /// <summary>
            /// These defaults apply when an attribute is missing; a map type with only an ID keeps
            /// 0.3, 0.75, 0.9 and 0.25.
            /// </summary>
            public float HillLevel = 0.75f;
            public float MountainLevel = 0.9f;
            public float ForestShare = 0.25f;
            /// <summary>
            /// Each of these stays null when its attribute is missing or names an unknown terrain
            /// type.
            /// </summary>
            public TerrainType Sea, Coast, Land, Hills, Mountains, Forest;
        }

        /// <summary>
        /// Entries keep file order, so the first MapSize element is at index 0.
        /// </summary>
        public static List<MapSize> StandardMapSizes = new List<MapSize>();
        public static List<ClimateSet> ClimateSets = new List<ClimateSet>();
        public static List<MapType> MapTypes = new List<MapType>();

        public static void ReadData()
        {
            StandardMapSizes.Clear();
            ClimateSets.Clear();
            MapTypes.Clear();
            XmlHelper.ReadXmlResource("XML/MapGeneration", ReadTopLevelElement);
        }

        private static bool ReadTopLevelElement(IXMLNode node)
        {
            switch (node.value)
            {
                case "MapSize":
                    // All four attributes are required; if Width, Height or MaxPlayers is missing,
                    // int.Parse gets null and throws.
                    StandardMapSizes.Add(new MapSize(node.GetAttributeValue("ID"), int.Parse(node.GetAttributeValue("Width")),
                        int.Parse(node.GetAttributeValue("Height")), int.Parse(node.GetAttributeValue("MaxPlayers"))));
                    return true;
                case "ClimateSet":
                    ClimateSets.Add(ReadClimateSet(node));
                    return true;
                case "MapType":
                    MapTypes.Add(ReadMapType(node));
                    return true;
            }
            // Other element names are left unhandled.
            return false;
        }

        private static ClimateSet ReadClimateSet(IXMLNode node)
        {
            ClimateSet set = new ClimateSet();
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "ID": set.ID = a.value; break;
                    case "Picture": set.PictureName = a.value; break;
                    case "MinMapArea": set.MinMapArea = int.Parse(a.value); break;
                    case "Climates":
                        foreach (string id in a.value.Split(','))
                        {
                            // Each ID is trimmed before the lookup, so "A, B" finds both "A" and
                            // "B".
                            ClimateType ct = ClimateType.Types.Find(x => x.ID == id.Trim());
                            // An unknown climate is reported and skipped, so the set has fewer
                            // bands than were named, while the rest keep their order.
                            if (ct == null)
                                XmlErrorHelper.UnknownReference(id, "Climate", set.ID);
                            else
                                set.Climates.Add(ct);
                        }
                        break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapGeneration/ClimateSet"); break;
                }
            }
            return set;
        }

        private static MapType ReadMapType(IXMLNode node)
        {
            MapType mt = new MapType();
            // Attributes are read in order, so an unknown terrain is reported with the ID read so
            // far, which is null if ID comes later.
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "ID": mt.ID = a.value; break;
                    case "Picture": mt.PictureName = a.value; break;
                    case "WaterShare": mt.WaterShare = XmlHelper.ParseFloat(a.value); break;
                    case "HillLevel": mt.HillLevel = XmlHelper.ParseFloat(a.value); break;
                    case "MountainLevel": mt.MountainLevel = XmlHelper.ParseFloat(a.value); break;
                    case "ForestShare": mt.ForestShare = XmlHelper.ParseFloat(a.value); break;
                    case "Sea": mt.Sea = GetTerrain(a.value, mt.ID); break;
                    case "Coast": mt.Coast = GetTerrain(a.value, mt.ID); break;
                    case "Land": mt.Land = GetTerrain(a.value, mt.ID); break;
                    case "Hills": mt.Hills = GetTerrain(a.value, mt.ID); break;
                    case "Mountains": mt.Mountains = GetTerrain(a.value, mt.ID); break;
                    case "Forest": mt.Forest = GetTerrain(a.value, mt.ID); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapGeneration/MapType"); break;
                }
            }
            return mt;
        }

        private static TerrainType GetTerrain(string id, string user)
        {
            // Looks only in TerrainType.DefaultTypes, matching the exact ID; an unknown ID is
            // reported and gives null.
            TerrainType tt = TerrainType.DefaultTypes.Find(x => x.ID == id);
            if (tt == null)
                XmlErrorHelper.UnknownReference(id, "Terrain Type", user);
            return tt;
        }
    }
}
