using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// What a placeholder object in a building or settlement model stands for: a banner, smoke, a
    /// bridge, trees, creatures, a building slot or a choice of models. Placeholders are found by
    /// their object name; the descriptions are read from XML/Proxies, one element per kind, with
    /// the placeholder's name in Name.
    /// </summary>
    public abstract class ProxyDescription
    {
        private static Dictionary<string, ProxyDescription> descriptions;

        /// <summary>
        /// The name of the placeholder objects that this describes.
        /// </summary>
        public string PrefabName;

        /// <summary>
        /// The description of the placeholder with this name, or null for an ordinary object.
        /// </summary>
        public static ProxyDescription GetProxyDescription(string name)
        {
            if (descriptions == null)
            {
                descriptions = new Dictionary<string, ProxyDescription>();
                XmlHelper.ReadXmlResource("XML/Proxies", ReadTopLevelElement);
            }
            ProxyDescription pd;
            descriptions.TryGetValue(name, out pd);
            return pd;
        }

        private static bool ReadTopLevelElement(IXMLNode node)
        {
            ProxyDescription pd;
            switch (node.value)
            {
                case "Banner": pd = new BannerProxy(); break;
                case "Particle": pd = new ParticleProxy(); break;
                case "Position": pd = new PositionProxy(); break;
                case "Bridge": pd = new BridgeProxy(); break;
                case "Environment": pd = new EnvironmentProxy(); break;
                case "Ambient": pd = new AmbientProxy(); break;
                case "General": pd = new GeneralProxy(); break;
                case "BuildingSlot": pd = new BuildingSlotProxy(); break;
                case "Wall": pd = new Models.WallProxy(); break;
                default: return false;
            }
            foreach (XMLAttribute a in node.Attributes)
            {
                if (a.name == "Name")
                    pd.PrefabName = a.value;
                else if (!pd.ReadAttribute(a))
                    XmlErrorHelper.UnexpectedAttribute(a, "Proxies/" + node.value);
            }
            descriptions[pd.PrefabName] = pd;
            return true;
        }

        /// <summary>
        /// Reads one attribute of the kind's own; false when the kind has no such attribute.
        /// </summary>
        protected abstract bool ReadAttribute(XMLAttribute a);

        protected static List<string> SplitList(string value)
        {
            List<string> list = new List<string>();
            foreach (string s in value.Split(','))
            {
                if (s.Trim().Length > 0)
                    list.Add(s.Trim());
            }
            return list;
        }
    }
}
