/*
 * Loads ambient creature sets from the XML/AmbientSets resource into a static table keyed by ID,
 * and looks them up by that ID. ReadData empties the table and hands each top-level element to
 * ReadTopLevelElement. That method builds one set from an AmbientSet element and its Item
 * children. GetFromID finds nothing until ReadData has run.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures
{
    /// <summary>
    /// A named group of ambient creatures, read from XML/AmbientSets; map resources and
    /// settlement models name the set whose creatures live around them.
    /// </summary>
    public class AmbientSet
    {
        /// <summary>
        /// Shared by every lookup and filled only through ReadData, so a later set with the same ID
        /// replaces an earlier one.
        /// </summary>
        private static Dictionary<string, AmbientSet> sets = new Dictionary<string, AmbientSet>();

        public string ID;
        public List<AmbientItem> Items = new List<AmbientItem>();

        public static AmbientSet GetFromID(string id)
        {
            AmbientSet set;
            // TryGetValue leaves set null for an unknown ID, so callers get null rather than an
            // exception.
            sets.TryGetValue(id, out set);
            return set;
        }

        public static void ReadData()
        {
            // Clearing first lets ReadData run again without keeping sets from an earlier read.
            sets.Clear();
            XmlHelper.ReadXmlResource("XML/AmbientSets", ReadTopLevelElement);
        }

        private static bool ReadTopLevelElement(IXMLNode node)
        {
            // Returning false tells the XML reader that this element was not handled here.
            if (node.value != "AmbientSet")
                return false;
            AmbientSet set = new AmbientSet();
            set.ID = node.GetAttributeValue("ID");
            XmlHelper.ReadXmlElements(node, delegate(IXMLNode el)
            {
                if (el.value != "Item")
                    return false;
                AmbientItem item = new AmbientItem();
                foreach (XMLAttribute a in el.Attributes)
                {
                    switch (a.name)
                    {
                        case "ID": item.ID = a.value; break;
                        case "Prefab": item.Prefab = a.value; break;
                        case "Speed": item.Speed = XmlHelper.ParseFloat(a.value); break;
                        // An unexpected attribute is reported, but the item is still added with
                        // whatever fields were read.
                        default: XmlErrorHelper.UnexpectedAttribute(a, "AmbientSet/Item"); break;
                    }
                }
                set.Items.Add(item);
                return true;
            });
            // The set is stored only after all its items are read, so it is complete once it can
            // be found.
            sets[set.ID] = set;
            return true;
        }
    }
}
