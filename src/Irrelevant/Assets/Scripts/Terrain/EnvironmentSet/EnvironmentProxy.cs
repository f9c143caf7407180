using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A place for scenery, such as a tree: one of Items that grows in the hex's climate.
    /// </summary>
    public class EnvironmentProxy : ProxyDescription
    {
        public List<string> Items = new List<string>();

        protected override bool ReadAttribute(XMLAttribute a)
        {
            if (a.name != "Items")
                return false;
            Items = SplitList(a.value);
            return true;
        }

        /// <summary>
        /// One of the items that suit the climate, or null when none does.
        /// </summary>
        public EnvironmentItemType PickRandom(ClimateType ct, FastRandom rand)
        {
            List<EnvironmentItemType> suitable = new List<EnvironmentItemType>();
            foreach (string id in Items)
            {
                EnvironmentItemType it = EnvironmentItemType.GetFromID(id);
                if (it != null && it.SuitsClimate(ct))
                    suitable.Add(it);
            }
            return suitable.Count == 0 ? null : suitable[rand.Range(suitable.Count)];
        }
    }
}
