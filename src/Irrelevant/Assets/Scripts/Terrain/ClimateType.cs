using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A climate of the map, read from the Climate elements of XML/Terrain. Each hex has one (SMap
    /// keeps its index); TerrainTypes gives, for each base terrain's index, the type that the
    /// terrain takes in this climate: a Variant element, or else the base type itself.
    /// </summary>
    public class ClimateType
    {
        public static List<ClimateType> Types = new List<ClimateType>();

        public string ID;
        public int Index;
        public int MapColor;
        public List<TerrainType> TerrainTypes = new List<TerrainType>();

        public string ScreenName
        {
            get { return TextManager.Translate("CT " + ID); }
        }

        public override string ToString()
        {
            return ID;
        }

        internal void Read(IXMLNode node)
        {
            Index = Types.Count;
            Types.Add(this);
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "ID":
                        ID = a.value;
                        break;
                    case "MapColor":
                        MapColor = System.Convert.ToInt32(a.value, 16);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Terrain/Climate");
                        break;
                }
            }
            foreach (TerrainType tt in TerrainType.DefaultTypes)
                TerrainTypes.Add(tt);

            XmlHelper.ReadXmlElements(node, delegate(IXMLNode el)
            {
                if (el.value != "Variant")
                    return false;
                TerrainType baseType = TerrainType.DefaultTypes.Find(x => x.ID == el.GetAttributeValue("Base"));
                if (baseType == null)
                {
                    XmlErrorHelper.UnknownReference(el.GetAttributeValue("Base"), "Terrain Type", ID);
                    return false;
                }
                TerrainType variant = new TerrainType();
                variant.Climate = this;
                variant.Read(el, baseType);
                TerrainTypes[baseType.Index] = variant;
                return true;
            });
        }
    }
}
