/*
 * Tracks every resource placed on the hex map: each instance ties one resource type to one hex and
 * may be owned by a settlement. The static Resources list, the per-hex Map and the ambient-set
 * dictionary keyed by hex hash code are changed together by Add, RemoveAt, ClearForNewMap and
 * LoadGame, so any new way in must touch all three. GenerateRandom fills the map from per-terrain
 * chances and never places a generated resource next to another resource. Ownership moves through
 * Claim and ReleaseClaim, CanClaimAdjacent decides contests between settlements, and the owner is
 * saved as an ID and found again on load.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;

using Irrelevant.Assets.Scripts.EnvironmentInfo;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Debugging;
using Cydato;

namespace Irrelevant.Assets.Scripts.CoreGame
{

    public class MapResourceInstance
    {
    
        private MapResourceInstance() { }
        /// <summary>
        /// Only stores the pair; it is Add that also registers the instance in Resources, Map and
        /// the ambient dictionary.
        /// </summary>
        private MapResourceInstance(SPos pos, MapResource res)
        {
            Hex = pos;
            Resource = res;
        }

        public SPos Hex;
        public MapResource Resource;

        /// <summary>
        /// Every live instance; GenerateRandom, ReleaseAllClaims and saving walk this list, while
        /// lookups by hex go through Map.
        /// </summary>
        public static List<MapResourceInstance> Resources = new List<MapResourceInstance>();

        /// <summary>
        /// Per-hex index over the same instances, used by RemoveAt and GetResourceInHex, so it has
        /// to stay in step with Resources.
        /// </summary>
        public static SingleOccupationMap<MapResourceInstance> Map = new SingleOccupationMap<MapResourceInstance>();

        // *********
        // Ambient Item Ownerships
        // *********
        private static Dictionary<int, AmbientSet> ambientSetsForResources = new Dictionary<int, AmbientSet>();


        // *********
        // Resource Ownership and Claim Options
        // ********
        [NonSerialized] private Settlements.Settlement _OwningSettlement=null;
        private int _owningSettlementID=-1; // Hack for serialization, kept in step with the owning settlement

        /// <summary>
        /// Only the private setter writes the ID alongside the reference, with -1 for no owner;
        /// LoadGame uses that ID to find the settlement again.
        /// </summary>
        public Settlement OwningSettlement
        {
            get
            {
                return _OwningSettlement;
            }
            private set
            {
                this._OwningSettlement = value;
                if (value != null)
                    this._owningSettlementID = _OwningSettlement.UniqueID;
                else this._owningSettlementID = -1;
            }
        }

        public void Claim(Settlement s)
        {
            // The previous owner's territory is told through ResourceClaimedByOther while
            // OwningSettlement still names it, before the new owner replaces it.
            if (OwningSettlement != null)
            {
                OwningSettlement.Territory.ResourceClaimedByOther(this);
            }
            OwningSettlement = s;
        }

        public void ReleaseClaim(Settlement s)
        {
            MyDebug.Assert(OwningSettlement == s, "Settlements", "Releasing a resource not claimed " + s.Name + " " + this.Resource.ID);
            OwningSettlement = null;
        }

        public static void ReleaseAllClaims(Settlement s)
        {
            // Checks every instance and releases only those owned by s; resources of other
            // settlements are left alone.
            foreach (MapResourceInstance mr in MapResourceInstance.Resources)
            {
                if (mr.OwningSettlement == s)
                    mr.ReleaseClaim(s);
            }
        }

        // Can the given settlement take this resource from its current owner? It wins with more adjacent territory, or with a higher level settlement on a tie
        public bool CanClaimAdjacent(Settlement s)
        {
            // An unowned resource can be taken by any settlement.
            if (OwningSettlement == null)
                return true;

            // do not contest ourselves.
            if (OwningSettlement.Territory.hexes.Contains(Hex))
                return false;

            // Counts of territory hexes next to this resource, for the owner and the challenger.
            // Example: owner 2 and challenger 3 returns true; 2 and 2 falls through to settlement
            // level, and equal levels as well leave the current owner in place.
            int my_count = OwningSettlement.Territory.CountAdjacentTerritoryHexes(Hex);
            int offer_count = s.Territory.CountAdjacentTerritoryHexes(Hex);

            // offer claim has more territory.
            if (offer_count > my_count)
                return true;

            // I have more territory
            if (my_count > offer_count)
                return false;

            // Offer settlement level is higher
            if (s.SettlementDescription.Level > OwningSettlement.SettlementDescription.Level)
                return true;

            return false;
        }

        // ********
        // Editor functions
        // ********

        public static MapResourceInstance Add(SPos pos, MapResource res)
        {
            // The duplicate check searches the list, not Map, for a resource already in pos.
            MyDebug.Assert(!Resources.Exists((MapResourceInstance x) => (x.Hex == pos)), "Terrain", "Adding map resource in hex that already has one");
            MapResourceInstance mr = new MapResourceInstance(pos, res);
            Resources.Add(mr);
            // Map and the ambient dictionary are filled here together with the list; RemoveAt and
            // ClearForNewMap undo the same three.
            Map.AddItem(mr, pos);
            AddToAmbientSet(pos, res);
            return mr;
        }

        public static void RemoveAt(SPos pos)
        {
            // Finds the instance through Map; a hex with no resource makes the call do nothing.
            MapResourceInstance mr = Map.Get(pos);
            if (mr != null)
            {
                Map.RemoveItem(mr, pos);
                Resources.Remove(mr);

                if (mr.Resource.AmbientItemSet != null)
                {
                    // The ambient dictionary is keyed by the hex's hash code, the same key
                    // AddToAmbientSet and GetAmbientSetForHex use.
                    int key = pos.GetHashCode();
                    ambientSetsForResources.Remove(key);
                }
            }
        }

        public static void ClearForNewMap()
        {
            Resources.Clear();
            // The per-hex index is reset for the current map, while the list and dictionary are
            // simply emptied.
            Map.InitForNewMap();
            ambientSetsForResources.Clear();
        }

        // ********
        // Access functions
        // ********
        public static AmbientSet GetAmbientSetForHex(SPos hex)
        {
            AmbientSet ans;
            // Returns null both for a hex with no resource and for a resource that has no ambient
            // set.
            if (ambientSetsForResources.TryGetValue(hex.GetHashCode(), out ans))
                return ans;
            else
                return null;
        }

        public static MapResourceInstance GetResourceInHex(SPos hex)
        {
            return Map.Get(hex);
        }

        //********
        // Generation
        //********
        public static void GenerateRandom()
        {
            // First find the possible resources for each terrain type
            List<Pair<MapResource, float>>[] possibleResources = GetPossibleResourcesPerTerrainType();

            // Seeded with one draw from the game's random source, so that draw fixes the whole
            // placement sequence.
            System.Random resourceRand = new System.Random((int)GameController.GameRandom.Next());

            // Keep track of squares we have used for resources, or added and reserved
            SMap map = SMap.Current;
            // One bit per hex, indexed Y * Width + X, marking hexes that hold a resource or touch
            // one.
            BitArray territoryCheck = new BitArray(map.Width * map.Height);

            // Fill in squares with resources already added
            foreach (MapResourceInstance mr in MapResourceInstance.Resources)
            {
                // Existing resources and their neighbours are reserved first, so nothing generated
                // lands beside them.
                territoryCheck[mr.Hex.Y * map.Width + mr.Hex.X] = true;
                foreach (SPos pos in mr.Hex.Neighbours(map.Width, map.Height))
                    territoryCheck[pos.Y * map.Width + pos.X] = true;
            }

            // Now, go through the map and for each gridpoint that does not already have a resource,
            // and is not adjacent to one, generate a resource based on the probabilities specified in the xml
            for (int i = 0; i < map.Width; ++i)
            {
                // Hexes are visited with x outer and y inner; since a placement reserves its
                // neighbours, this order decides which of two nearby hexes gets a resource.
                for (int j = 0; j < map.Height; ++j)
                {
                    SPos pos = new SPos(i, j);
                    if (territoryCheck[pos.Y * map.Width + pos.X]) // occupied this already, move on
                        continue;

                    TerrainType tt = map.GetTerrain(i, j);
                    // Terrain with no entry in the table gets no resource and draws no random
                    // number.
                    if(possibleResources[tt.Index] != null)
                    {
                        bool placed = MaybeAddResource(i, j, possibleResources[tt.Index], resourceRand);
                        // Reserving the neighbours keeps any two generated resources from being
                        // adjacent.
                        if (placed)
                        {
                            // Only reserve the adjacent squares if we actually place something
                            foreach (SPos n in pos.Neighbours(map.Width, map.Height))
                                territoryCheck[n.Y * map.Width + n.X] = true;
                        }
                    }
                }
            }
        }


        internal static void SaveGame(SavedGame sg)
        {
            // Hands over the live list itself; owners travel only as _owningSettlementID, because
            // _OwningSettlement is marked NonSerialized.
            sg.MapResources = Resources;
        }
        internal static bool LoadGame(SavedGame sg)
        {
            // Adopts the saved list as Resources, then rebuilds Map from it, since SaveGame stores
            // only the list.
            Resources = sg.MapResources;
            Map.InitForNewMap();

            foreach (MapResourceInstance mr in Resources)
            {
                // The owner reference is found again by matching the stored ID against the loaded
                // settlements.
                if(mr._owningSettlementID != -1)
                    mr._OwningSettlement = sg.Settlements.Find(x => x.UniqueID == mr._owningSettlementID);
                else mr.OwningSettlement = null;
                // Ambient entries and Map are rebuilt the same way Add builds them.
                AddToAmbientSet(mr.Hex, mr.Resource);
                Map.AddItem(mr, mr.Hex);
            }

            return true;
        }

        private static void AddToAmbientSet(SPos pos, MapResource res)
        {
            // Resources without an ambient set get no dictionary entry.
            if (res.AmbientItemSet != null)
            {
                AmbientSet ambientSet = AmbientSet.GetFromID(res.AmbientItemSet);
                if (ambientSet == null)
                    MyDebug.Error("Terrain", "Unknown ambient set for resource " + res.ID + " " + res.AmbientItemSet);

                int key = pos.GetHashCode();
                // Dictionary.Add throws when the key is already present, so each hex can be
                // registered only once.
                ambientSetsForResources.Add(key, ambientSet);
            }
        }

        private static bool MaybeAddResource(int x, int y, List<Pair<MapResource, float>> possibleResources, System.Random rand)
        {
            foreach (var res in possibleResources)
            {
                // Resources tied to a placement-dot colour qualify only where the terrain's
                // heightmap has a dot of that colour at this hex; otherwise the candidate is
                // skipped without drawing a number.
                if (res.first.PLacementDotColor.HasValue)
                {
                    TerrainType tt = SMap.Current.GetTerrain(x, y);
                    if (!EnvironmentPosManager.HasHeightmapPlacementDot(tt.ExternalPlacementMapName, res.first.PLacementDotColor.Value, new SPos(x, y), tt.HeightmapIndex))
                        continue;
                }
                

                // Store results in a local variable so that the random number is always consumed, otherwise
                // && in the if will not consume the random number if the first is false
                double rv = rand.NextDouble();
                // Candidates are tried in list order and the first successful roll wins. Example:
                // with (A, 0.1) then (B, 0.2), a draw of 0.15 misses A and a fresh draw is made
                // for B, so B's real chance is 0.9 x 0.2 = 0.18.
                if (rv < res.second)
                {
                    MapResourceInstance.Add(new SPos(x, y), res.first);
                    return true;
                }
            }
            return false;
        }

        private static List<Pair<MapResource, float>>[] GetPossibleResourcesPerTerrainType()
        {
            // Indexed by TerrainType.Index; a slot stays null when no resource can appear on that
            // terrain, which GenerateRandom checks for.
            List<Pair<MapResource, float>>[] possibleResources = new List<Pair<MapResource, float>>[TerrainType.AllTypes.Count];

            foreach (MapResource mr in MapResource.Resources)
            {
                foreach (MapResource.PlacementData pd in mr.Placements)
                {
                    // An empty climate name applies the placement to that terrain in every
                    // climate.
                    if (string.IsNullOrEmpty(pd.ClimateName))
                    {
                        foreach (ClimateType ct in ClimateType.Types)
                        {
                            TerrainType tt = TerrainType.GetTerrainTypeFromID(pd.TerrainName, ct.ID);
                            if (tt == null)
                            {
                                MyDebug.Error("Terrain", "Generating Resources. Unknown terrain type and climate " + pd.TerrainName + " " + pd.ClimateName);
                                continue;
                            }

                            var list = possibleResources[tt.Index];
                            if (list == null)
                            {
                                list = new List<Pair<MapResource, float>>();
                                possibleResources[tt.Index] = list;
                            }

                            // If a resource lists the same terrain twice, only the first chance is
                            // kept.
                            if (!list.Exists(x=>x.first == mr))
                                list.Add(new Pair<MapResource, float>(mr, pd.Chance));
                        }
                    }
                    else
                    {
                        TerrainType tt = TerrainType.GetTerrainTypeFromID(pd.TerrainName, pd.ClimateName);
                        if (tt == null)
                        {
                            MyDebug.Error("Terrain", "Generating Resources. Unknown terrain type and climate " + pd.TerrainName + " " + pd.ClimateName);
                            continue;
                        }

                        var list = possibleResources[tt.Index];
                        if (list == null)
                        {
                            list = new List<Pair<MapResource, float>>();
                            possibleResources[tt.Index] = list;
                        }
                        if (!list.Exists(x=>x.first == mr))
                            list.Add(new Pair<MapResource, float>(mr, pd.Chance));

                    }
                }
            }

            return possibleResources;
        }
    
    }
}
