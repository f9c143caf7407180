using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A change that a player made to a hex (GameWorldController.TerrainImprovements, kept in saved
    /// games). The terrain before and after are kept as AllTypes indices, which a load translates.
    /// </summary>
    public class TerrainImprovement
    {
        public enum Type
        {
            Farm,
            Clearing,
            Road,
            Building,
            Whole,
            Num
        }

        public Type ImprovementType;
        public SPos Pos;
        public int _oldTypeIndex;
        public int _newTypeIndex;

        public TerrainImprovement(Player p, Type type, SPos pos, TerrainType oldType, TerrainType newType)
        {
            ImprovementType = type;
            Pos = pos;
            _oldTypeIndex = oldType.Index;
            _newTypeIndex = newType.Index;
        }

        private TerrainImprovement()
        {
            // for the save game serializer
        }

        public TerrainType OldType
        {
            get { return TerrainType.AllTypes[_oldTypeIndex]; }
        }

        public TerrainType NewType
        {
            get { return TerrainType.AllTypes[_newTypeIndex]; }
        }

        /// <summary>
        /// The first improvement of this type that the terrain at pos allows and whose
        /// requirements the player meets there, or null.
        /// </summary>
        public static TerrainType.ImprovementPotential GetImprovementAllowed(SPos pos, Player player, Type type, Settlement set)
        {
            TerrainType tt = SMap.Current.GetTerrain(pos);
            return tt.AllowedImprovements.Find(x => x.ImprovementType == type && x.Requirements.Met(pos, player, set));
        }

        /// <summary>
        /// The hexes within range of centre where the settlement may make an improvement of this
        /// type: its own land, and free hexes next to it that touch no other settlement's land (a
        /// farm there extends the territory), leaving out disallowedHexes and hexes already being
        /// improved.
        /// </summary>
        public static List<Pair<SPos, TerrainType.ImprovementPotential>> GetImprovableHexes(Type type, Player player,
            Settlement set, SPos centre, int range, List<SPos> disallowedHexes)
        {
            List<Pair<SPos, TerrainType.ImprovementPotential>> result = new List<Pair<SPos, TerrainType.ImprovementPotential>>();
            foreach (SPos pos in centre.GetHexesWithin(range, SMap.CurWidth, SMap.CurHeight))
            {
                int owner = ControlMap.SettlementID(pos);
                if (owner != set.UniqueID && !(owner == -1 && set.Territory.adjacentHexes.Contains(pos) && set.Territory.CanUseAdjacentHex(pos)))
                    continue;
                if (disallowedHexes != null && disallowedHexes.Contains(pos))
                    continue;
                if (GameWorldController.IsUnderImprovement(pos))
                    continue;
                TerrainType.ImprovementPotential imp = GetImprovementAllowed(pos, player, type, set);
                if (imp != null)
                    result.Add(new Pair<SPos, TerrainType.ImprovementPotential>(pos, imp));
            }
            return result;
        }
    }
}
