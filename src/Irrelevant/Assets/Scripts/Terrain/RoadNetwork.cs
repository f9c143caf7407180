using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A set of road hexes joined to each other. Map gives the network at each road hex; adding a
    /// road next to several networks joins them, and destroying one may split its network.
    /// </summary>
    public class RoadNetwork
    {
        public static SingleOccupationMap<RoadNetwork> Map = new SingleOccupationMap<RoadNetwork>();
        private static List<RoadNetwork> networks = new List<RoadNetwork>();
        private static int nextID;

        public int ID;
        public List<SPos> Hexes = new List<SPos>();

        public override string ToString()
        {
            return "Road network " + ID;
        }

        public static void ClearForNewGame()
        {
            networks = new List<RoadNetwork>();
            nextID = 0;
            Map = new SingleOccupationMap<RoadNetwork>();
            Map.InitForNewMap();
        }

        public static void SaveGame(SavedGame sg)
        {
            sg.RoadNetworks = networks;
            sg.NextRoadNetworkID = nextID;
        }

        public static void LoadGame(SavedGame sg)
        {
            ClearForNewGame();
            if (sg.RoadNetworks != null)
                networks = sg.RoadNetworks;
            nextID = sg.NextRoadNetworkID;
            foreach (RoadNetwork rn in networks)
            {
                foreach (SPos p in rn.Hexes)
                    Map.AddItem(rn, p);
            }
        }

        private static RoadNetwork Create()
        {
            RoadNetwork rn = new RoadNetwork();
            rn.ID = nextID++;
            networks.Add(rn);
            return rn;
        }

        private void Add(SPos pos)
        {
            Hexes.Add(pos);
            Map.AddItem(this, pos);
        }

        /// <summary>
        /// Puts a road on pos, joining every network next to it into one.
        /// </summary>
        public static void AddRoad(SPos pos)
        {
            if (Map[pos])
                return;
            RoadNetwork joined = null;
            foreach (SPos n in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                RoadNetwork other = Map.Get(n);
                if (other == null || other == joined)
                    continue;
                if (joined == null)
                {
                    joined = other;
                    continue;
                }
                foreach (SPos h in other.Hexes)
                {
                    Map.RemoveItem(other, h);
                    joined.Add(h);
                }
                networks.Remove(other);
            }
            if (joined == null)
                joined = Create();
            joined.Add(pos);
        }

        /// <summary>
        /// Takes the road off pos; the hexes left in its network are regrouped into the networks
        /// that still join up.
        /// </summary>
        public static void DestroyRoad(SPos pos)
        {
            RoadNetwork rn = Map.Get(pos);
            if (rn == null)
                return;
            foreach (SPos h in rn.Hexes)
                Map.RemoveItem(rn, h);
            networks.Remove(rn);
            rn.Hexes.Remove(pos);

            HashSet<SPos> left = new HashSet<SPos>(rn.Hexes);
            bool first = true;
            foreach (SPos start in rn.Hexes)
            {
                if (!left.Remove(start))
                    continue;
                // The first part keeps the old network's ID.
                RoadNetwork part = first ? new RoadNetwork { ID = rn.ID } : Create();
                if (first)
                    networks.Add(part);
                first = false;
                Stack<SPos> open = new Stack<SPos>();
                open.Push(start);
                while (open.Count > 0)
                {
                    SPos h = open.Pop();
                    part.Add(h);
                    foreach (SPos n in h.Neighbours(SMap.CurWidth, SMap.CurHeight))
                    {
                        if (left.Remove(n))
                            open.Push(n);
                    }
                }
            }
        }

        /// <summary>
        /// True when a road on hex would touch no road but the one on from.
        /// </summary>
        public static bool AdjacentRoadsAllowRoad(SPos hex, SPos from)
        {
            foreach (SPos n in hex.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (n != from && Map[n])
                    return false;
            }
            return true;
        }

        public static bool HexAdjacentToAny(SPos hex)
        {
            foreach (SPos n in hex.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (Map[n])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The hexes of the settlement's land where a road may be built now: no road yet, terrain
        /// that allows one, not under the town, and next to a road or to the town itself.
        /// </summary>
        public static List<SPos> GetPossibleRoadHexes(Settlement set, List<SPos> disallowedHexes)
        {
            List<SPos> covered = set.GetCoveredHexes();
            List<SPos> result = new List<SPos>();
            foreach (SPos p in set.Territory.hexes)
                TestRoadHex(set, p, covered, disallowedHexes, result);
            return result;
        }

        private static void TestRoadHex(Settlement set, SPos p, List<SPos> covered, List<SPos> disallowedHexes, List<SPos> result)
        {
            if (Map[p] || covered.Contains(p))
                return;
            if (disallowedHexes != null && disallowedHexes.Contains(p))
                return;
            if (!SMap.Current.GetTerrain(p).AllowRoad)
                return;
            if (HexAdjacentToAny(p) || covered.Exists(x => x.IsAdjacent(p)))
                result.Add(p);
        }
    }
}
