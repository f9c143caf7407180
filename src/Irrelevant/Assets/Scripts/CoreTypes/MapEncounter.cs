using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// A kind of encounter a leader may find on the map (ruins, a tribe...): what it asks of the
    /// leader (CostItems) and what it gives (EffectItems). Read from Resources/XML/MapEncounters,
    /// after unit and building types, which items may name.
    /// </summary>
    public class MapEncounter : SerializeByID
    {
        public enum RewardType { Money, UnitsJoinArmy, Population, Technology, Experience }

        public enum CostType { Money, Population, Units }

        /// <summary>
        /// One reward or cost: its kind, amount, and the unit type, tech or other item it names.
        /// </summary>
        public class Item<T>
        {
            public T type;
            public int value;
            public string param;
        }

        public static List<MapEncounter> Encounters = new List<MapEncounter>();

        public string ScreenName;
        public string Description;
        public string ToolTipText;
        public string RewardNotAvailableText;
        public string EventIconName;
        public string PictureName;
        public string PortraitName;
        public string SpriteMarkerName;
        /// <summary>
        /// A leader who finds it must take it; otherwise he may pass it by.
        /// </summary>
        public bool MustAccept;
        /// <summary>
        /// Turns the encounter stays on the map after a visit.
        /// </summary>
        public int TurnsToPersistAfterVisit;
        public float Chance;
        public List<Item<RewardType>> EffectItems = new List<Item<RewardType>>();
        public List<Item<CostType>> CostItems = new List<Item<CostType>>();

        MapEncounter(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "ID": ID = a.value; break;
                    case "Chance": Chance = XmlHelper.ParseFloat(a.value); break;
                    case "EventIcon": EventIconName = a.value; break;
                    case "Picture": PictureName = a.value; break;
                    case "Portrait": PortraitName = a.value; break;
                    case "Marker": SpriteMarkerName = a.value; break;
                    case "MustAccept": MustAccept = bool.Parse(a.value); break;
                    case "PersistTurns": TurnsToPersistAfterVisit = int.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapEncounter " + ID); break;
                }
            }
            XmlHelper.ReadXmlElements(xr, node => {
                switch (node.value) {
                    case "Reward": EffectItems.Add(ReadItem<RewardType>(node)); return true;
                    case "Cost": CostItems.Add(ReadItem<CostType>(node)); return true;
                }
                return false;
            });
            ScreenName = TextManager.Translate("ENC " + ID);
            Description = TextManager.Translate("ENC " + ID + " Desc");
            ToolTipText = TextManager.Translate("ENC " + ID + " TT");
            RewardNotAvailableText = TextManager.Translate("ENC " + ID + " No Reward");
        }

        Item<T> ReadItem<T>(IXMLNode node) where T : struct
        {
            var item = new Item<T> {
                type = (T)Enum.Parse(typeof(T), node.GetAttributeValue("Type")),
                value = int.Parse(node.GetAttributeValue("Value") ?? "0"),
                param = node.GetAttributeValue("Param"),
            };
            bool unit = item.type.Equals(RewardType.UnitsJoinArmy) || item.type.Equals(CostType.Units);
            if (unit && UnitType.GetFromID(item.param) == null)
                XmlErrorHelper.UnknownReference(item.param, "UnitType", "MapEncounter " + ID);
            if (item.type.Equals(RewardType.Technology) && Technology.GetItem(item.param) == null)
                XmlErrorHelper.UnknownReference(item.param, "Technology", "MapEncounter " + ID);
            return item;
        }

        public static void LoadData()
        {
            SetSerializtionData(typeof(MapEncounter), "MapEncounter", GetFromID);
            Encounters.Clear();
            XmlHelper.ReadXmlResource("XML/MapEncounters", node => {
                if (node.value != "Encounter") return false;
                Encounters.Add(new MapEncounter(node));
                return true;
            });
        }

        public static MapEncounter GetFromID(string id)
        {
            return Encounters.Find(x => x.ID == id);
        }
    }
}
