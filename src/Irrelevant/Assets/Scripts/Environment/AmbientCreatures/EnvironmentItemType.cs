/*
 * Loads scenery item types from XML/EnvironmentItems into a static table keyed by ID, and tells
 * whether a type may appear in a given climate. ReadData clears the table and passes each
 * EnvironmentItem element to ReadTopLevelElement, which fills a type from its attributes.
 * GetFromID and SuitsClimate rely on ReadData having run first.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures
{
    /// <summary>
    /// A kind of scenery item, such as a tree, read from XML/EnvironmentItems: its model, and the
    /// climates it grows in (all when none are named).
    /// </summary>
    public class EnvironmentItemType
    {
        private static Dictionary<string, EnvironmentItemType> types = new Dictionary<string, EnvironmentItemType>();

        public string ID;
        public string Prefab;
        /// <summary>
        /// How far from the camera the item is still shown.
        /// </summary>
        public float ViewDistance = 1000f;
        public List<string> Climates = new List<string>();

        public static EnvironmentItemType GetFromID(string id)
        {
            EnvironmentItemType t;
            types.TryGetValue(id, out t);
            return t;
        }

        public bool SuitsClimate(ClimateType ct)
        {
            // An empty list accepts every climate, even a null one; otherwise a null climate never
            // matches. For example, Climates {"A","B"} accepts a climate whose ID is "B" but
            // rejects one whose ID is "C".
            return Climates.Count == 0 || (ct != null && Climates.Contains(ct.ID));
        }

        public static void ReadData()
        {
            types.Clear();
            XmlHelper.ReadXmlResource("XML/EnvironmentItems", ReadTopLevelElement);
        }

        private static bool ReadTopLevelElement(IXMLNode node)
        {
            if (node.value != "EnvironmentItem")
                return false;
            EnvironmentItemType t = new EnvironmentItemType();
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "ID": t.ID = a.value; break;
                    case "Prefab": t.Prefab = a.value; break;
                    // When the attribute is missing, ViewDistance keeps its default of 1000.
                    case "ViewDistance": t.ViewDistance = XmlHelper.ParseFloat(a.value); break;
                    case "Climates":
                        // A value such as "A, B" is split on commas and trimmed to "A" and "B";
                        // IDs are later compared exactly as written.
                        foreach (string c in a.value.Split(','))
                            t.Climates.Add(c.Trim());
                        break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "EnvironmentItem"); break;
                }
            }
            // The type is stored even if unexpected attributes were reported, and a later type
            // with the same ID replaces it.
            types[t.ID] = t;
            return true;
        }
    }
}
