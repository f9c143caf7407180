/*
 * Keeps the ambient set ID read from the Set attribute, and on each PickRandom call looks that set
 * up again by ID to draw one of its items with the caller's random source.
 */
using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A place for an ambient creature, one of those of the named ambient set.
    /// </summary>
    public class AmbientProxy : ProxyDescription
    {
        public string Set;

        protected override bool ReadAttribute(XMLAttribute a)
        {
            // Only Set is read here; any other attribute returns false without reaching the base
            // class.
            if (a.name != "Set")
                return false;
            Set = a.value;
            return true;
        }

        public AmbientItem PickRandom(FastRandom rand)
        {
            AmbientSet set = AmbientSet.GetFromID(Set);
            // Null when the ID names no set or the set has no items.
            if (set == null || set.Items.Count == 0)
                return null;
            return set.Items[rand.Range(set.Items.Count)];
        }
    }
}
