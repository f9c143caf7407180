using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A slot of a settlement model where a building stands. Level is the largest building size
    /// it takes; an empty slot shows one of the Replacements, and a smaller building leaves room
    /// that a filler covers: Fillers[0] for one size too small, Fillers[1] for two.
    /// </summary>
    public class BuildingSlotProxy : GeneralProxy
    {
        public int Level = 1;
        public bool SpecialPalace;
        public bool SpecialTemple;
        public List<string> Fillers = new List<string>();

        protected override bool ReadAttribute(XMLAttribute a)
        {
            switch (a.name)
            {
                case "Level": Level = int.Parse(a.value); return true;
                case "SpecialPalace": SpecialPalace = bool.Parse(a.value); return true;
                case "SpecialTemple": SpecialTemple = bool.Parse(a.value); return true;
                case "Fillers": Fillers = SplitList(a.value); return true;
            }
            return base.ReadAttribute(a);
        }

        /// <summary>
        /// The filler for a building sizeDifference (negative) smaller than the slot; null when
        /// none is given.
        /// </summary>
        public GameObject GetFillerPrefab(ArchitecturalStyle arch, int sizeDifference)
        {
            int i = -sizeDifference - 1;
            if (i < 0 || i >= Fillers.Count)
                return null;
            return Resources.Load(Fillers[i].Replace("{Style}", arch.ID), typeof(GameObject)) as GameObject;
        }
    }
}
