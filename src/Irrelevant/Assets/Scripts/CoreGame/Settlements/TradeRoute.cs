/*
 * Links a supplying TradeManager to a receiving one along a hex path, and keeps every live route
 * in the static Routes list. Each route's hexes are also indexed into per-map-patch
 * RoutePatchData, so patch display code can draw which routes cross which hexes and in which
 * directions. Any change to a route's path or owner removes its patch entries using the old state
 * and then re-adds them, because removal walks the same hexes and steps that addition used.
 * Whether a route can trade is worked out lazily: CheckOpen runs on the first CanTrade after
 * construction or after MarkUntested. Saving stores the Routes list, and loading rebuilds the
 * non-serialized managers from the stored end positions.
 */
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Markers;
using System.Collections.Generic;
using System;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    public class TradeRoute     
    {
        /// <summary>
        /// Leaves every field at its default and does not add the instance to Routes or to the
        /// patch data.
        /// </summary>
        private TradeRoute() { }

        /// <summary>
        /// Registers itself in Routes and in the patch data, so callers must not add it again. The
        /// path must be non-null, since patch indexing reads its steps.
        /// </summary>
        public TradeRoute(TradeManager source, TradeManager dest, HexMovePath path, bool byWater)
        {
            Source = source;
            Destination = dest;

            // A manager without a settlement takes its end position from the path; one with a
            // settlement uses its own Origin.
            if (source.Settlement==null)
            {
                StartPos = path.Start;
            }
            else
            {
                StartPos = source.Origin;
            }
            if (dest.Settlement == null)
            {
                EndPos = path.End;
            }
            else
            {
                EndPos = dest.Origin;
            }

            Path = path;
            // Index 0 is the start hex, which CheckOpen relies on when it skips settlement ends.
            hexes = path.GetPathIncludingStart();
            IsWaterRoute = byWater;
            // Falls back to the destination's owner when the source has none. Recipient is simply
            // the destination's owner and may be null.
            Owner = source.Owner != null ? source.Owner : dest.Owner;
            Recipient = dest.Owner != null ? dest.Owner : null;
            Routes.Add(this);
            AddToPathPatches(this);
        }

        static TradeRoute()
        {
            // Move classes are looked up by name. If a name is missing, the first land or naval
            // class is used instead.
            MovementClass landTrade = MovementRules.GetMoveClass("Land Trade");
            if (landTrade == null)
            {
                MyDebug.Error("Settlements", "Land Trade movement class not found. Defaulting to first land move class");
                landTrade = MovementRules.MoveClasses.Find(x => ! x.IsNaval);
            }
            landMoveCaps = new HexMoveCaps(landTrade, null);
            MovementClass waterTrade = MovementRules.GetMoveClass("Water Trade");
            if (waterTrade == null)
            {
                MyDebug.Error("Settlements", "Water Trade movement class not found. Defaulting to first naval move class");
                waterTrade = MovementRules.MoveClasses.Find(x => x.IsNaval);
            }
            waterMoveCaps = new HexMoveCaps(waterTrade, null);
        }

        /// <summary>
        /// Empties the registry and the patch index only; managers' route lists are left as they
        /// are.
        /// </summary>
        public static void ClearForNewGame()
        {
            Routes.Clear();
            patchData.Clear();
        }

        public bool IsRoadRoute
        {
            get
            {
                return Path != null ? Path.RoadPath : false;
            }
        }

        public bool IsDomestic
        {
            // Both ends need settlements, so any route with a resource-only end counts as foreign.
            // Two settlements that both have a null owner compare equal and count as domestic.
            get { return Source.Settlement!=null && Destination.Settlement!=null && Source.Settlement.Owner == Destination.Settlement.Owner; }
        }

        // New instance is not initialised
        // This can only be set to true after checking that it can operate. A trade route
        // can go throug hexes that are blocking or become blocked
        public bool IsOpen { get; private set; }

        public IEnumerable<SPos> RouteHexes
        {
            get { return hexes; }
        }

        /// <summary>
        /// Forces the next CanTrade to run CheckOpen again.
        /// </summary>
        public void MarkUntested()
        {
            checkedOpen = false;
            IsOpen = false;
        }

        // List returned is the actual supplied items for a domestic route, all supplied items for foreign routes
        public List<TradeItem> ItemsSupplied
        {
            get { return IsDomestic ? Source.ItemsCurrentlySupplied : Source.ItemsSupplied; }
        }

        public List<TradeItem> ItemsRequired
        {
            get { return Destination.ItemsRequired; }
        }

        public bool CanSupplyAnyItem(List<TradeItem> items)
        {
            // Always checks the full supplied list, even for domestic routes, unlike
            // ItemsSupplied. An empty items list gives false.
            List<TradeItem> suppItems = Source.ItemsSupplied;
            if (suppItems.Count == 0)
            {
                return false;
            }
            foreach (TradeItem t in items)
            {
                if (suppItems.Contains(t))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs CheckOpen at most once until MarkUntested resets the flag.
        /// </summary>
        public bool CanTrade() {
            if (!checkedOpen)
            {
                CheckOpen();
            }
            return IsOpen;
        }

        public float GetDemand(TradeItem item)
        {
            return Destination.GetDemand(item);
        }

        /// <summary>
        /// Only flags the route and detaches it from both managers. It stays in Routes and the
        /// patch data until RemoveDestroyedRoutes runs.
        /// </summary>
        public void Destroy()
        {
            Destroyed = true;
            Destination.RemoveIncomingRoute(this);
            Source.RemoveOutgoingRoute(this);
        }

        

        // Call this to remove destroyed routes
        public static void RemoveDestroyedRoutes()
        {
            // Patch entries are removed first, while the destroyed routes are still reachable
            // through the list.
            foreach (TradeRoute route in Routes) 
            {
                if (route.Destroyed)
                {
                    RemoveFromPathPatches(route);
                }
            }
            Routes.RemoveAll(x => x.Destroyed);
        }

        public void ChangeOwner(Player newOwner)
        {
            // Removal happens before the owner changes, and re-adding after, so the patch data
            // reflects the new owner. Openness is then rechecked against the new Owner, while
            // Recipient is kept.
            RemoveFromPathPatches(this);
            Owner = newOwner;
            CheckOpen();
            AddToPathPatches(this);
        }

        // Path will not include start and end if they have settlements
        public static HexMovePath GetRoutePath(SPos startPos, SPos endPos, int maxDistance, bool waterRoute, Player player,bool testRoadRoute=false)
        {
            // Straight-line hex distance is tested first and rejects the route with null before
            // any pathfinding.
            if (startPos.Distance(endPos) > maxDistance)
            {
                return null; // distance too far
            }

            HexMovePath.MovementRestriction mr = HexMovePath.MovementRestriction.None;

            // The road path is only tried for land routes when asked. It uses simple land caps and
            // the unscaled distance limit. If it fails, the general search below runs.
            if (! waterRoute && testRoadRoute)
            {
                HexMoveCaps caps = HexMoveCaps.SimpleLandCaps;
                HexMovePath path = HexMovePath.GetRoadPath(startPos, endPos, player, caps, mr, maxDistance);
                if (path != null)
                {
                    return path;
                }
            }
            HexMoveCaps moveCaps = waterRoute ? waterMoveCaps : landMoveCaps;
            // total distance for land movement is trade distance * good going time; no mpm over water
            HexMovePath route = HexMovePath.GetPath(startPos, endPos, player, moveCaps, mr, maxDistance * moveCaps.GoodGoingTime);
            return route;
        }

        public static HexMovePath GetRoutePathPart(SPos startPos, SPos endPos, int maxDistance, bool waterRoute, Player player)
        {
            // Same as GetRoutePath without the road attempt.
            return GetRoutePath(startPos, endPos, maxDistance, waterRoute, player);
        }

        public bool IsLengthValid()
        {
            // Compares straight-line distance between the ends, not path length, against the
            // source's limit for the route type.
            if (IsWaterRoute)
            {
                return StartPos.Distance(EndPos) <= Source.WaterTradeDistance;
            }
            else
            {
                return StartPos.Distance(EndPos) <= Source.TradeDistance;
            }
        }

        public override string ToString()
        {
            // Ends without a settlement are shown by their hex position.
            string from = Source.Settlement != null ? Source.Settlement.Name : StartPos.ToString();
            string to = Destination.Settlement != null ? Destination.Settlement.Name : EndPos.ToString();

            string s = from + " to " + to + (Active ? " Active" : string.Empty) + (Destroyed ? " Destroyed" : string.Empty);
            return s;
        }

        // Only used for gui
        public void ChangePath(HexMovePath newPath,bool newIsWater)
        {
            // Patch entries must be removed while Path and hexes still hold the old route.
            // StartPos and EndPos are readonly and stay unchanged.
            RemoveFromPathPatches(this);
            Path = newPath;
            hexes = newPath.GetPathIncludingStart();
            IsWaterRoute = newIsWater;
            AddToPathPatches(this);
        }

        public bool PathIncludesHex(SPos p)
        {
            return hexes.Contains(p);
        }

        // called from RoutePatchData
        public void UpdateDisplayDataForPatch(RoutePatchData patchToUpdate)
        {
            int i = 0;
            int j = 0;

            Dir6 lastDir = Dir6.None;
            SPos lastHex = StartPos;
            List<Dir8> steps = Path.Steps;
            while (i < hexes.Count)
            {
                SPos thisHex = hexes[i++];                    
                SPos patchOfThisHex = MapPatch.SquareToPatchTopLeft(thisHex);
                // Step j leads from hex i to hex i+1. With hexes A, B, C and steps s0, s1: A gets
                // (None, s0), B gets (opposite of s0, s1), and C gets (opposite of s1, None).
                Dir6 nextDir = (j  < steps.Count) ? SPos.Dir8ToDir6(steps[j++], thisHex.Y) : Dir6.None;                
                if (patchOfThisHex == patchToUpdate.PatchPos)
                {
                    patchToUpdate.UpdateDisplayData(this, thisHex, lastDir, nextDir);
                }
                lastDir = SPos.GetOppositeDir(nextDir);
            }
        }

        // Test integrity of the trade routes
        public static void TestIntegrity()
        {
           
            foreach (TradeRoute route in Routes)
            {
                if (route.Destroyed)
                {
                    if (route.Source != null && route.Source.OutgoingRoutes.Contains(route))
                    {
                        MyDebug.Error("Settlements", "Destroyed trade route still in outgoing list " + route.ToString());
                    }

                    if (route.Destination != null && route.Destination.IncomingRoutes.Contains(route))
                    {
                        MyDebug.Error("Settlements", "Destroyed trade route still in incoming  list " + route.ToString());
                    }
                }
                else
                {
                    if (! route.Source.OutgoingRoutes.Contains(route))
                    {
                        MyDebug.Error("Settlements", "Trade route not in outgoing list " + route.ToString());
                    }

                    if (! route.Destination.IncomingRoutes.Contains(route))
                    {
                        MyDebug.Error("Settlements", "Trade route not in incoming list " + route.ToString());
                    }
                }
            }

            foreach (Settlement s in Settlement.Settlements)
            {
                TradeManager tm = s.TradeManager;
                // Each member of a duplicate pair is reported, so one duplicate gives two errors.
                foreach (TradeRoute tr in tm.OutgoingRoutes)
                {
                    if (tm.OutgoingRoutes.Exists(x => x.Destination == tr.Destination && x != tr))
                    {
                        MyDebug.Error("Settlements", "Duplcate outgoing trade route " + tr.ToString());
                    }
                }

                foreach (TradeRoute tr in tm.IncomingRoutes)
                {
                    if (tm.IncomingRoutes.Exists(x => x.Source == tr.Source && x != tr))
                    {
                        MyDebug.Error("Settlements", "Duplcate incoming trade route " + tr.ToString());
                    }
                }
            }
        }

        public static void SaveGame(SavedGame sg)
        {
            // Stores the live list itself rather than a copy.
            sg.TradeRoutes = Routes;
        }

        /// <summary>
        /// Source and Destination are not serialized. They are recovered by matching a settlement
        /// on StartPos or EndPos, or otherwise a map resource in that hex.
        /// </summary>
        public static bool LoadGame(SavedGame sg)
        {
            Routes = sg.TradeRoutes;
            foreach (TradeRoute tr in Routes)
            {
                // Trade manager if there wasn't a settlement
                Settlement sSrc = sg.Settlements.Find(x => x.Square == tr.StartPos);
                if (sSrc != null)
                {
                    tr.Source = sSrc.TradeManager;
                }
                else
                {
                    MapResourceInstance mri = MapResourceInstance.GetResourceInHex(tr.StartPos);
                    if (mri != null)
                    {
                        tr.Source = TradeManager.GetManagerForResource(mri.Resource);
                    }
                }

                Settlement sDst = sg.Settlements.Find(x => x.Square == tr.EndPos);
                if (sDst != null)
                {
                    tr.Destination = sDst.TradeManager;
                }
                else
                {
                    MapResourceInstance mri = MapResourceInstance.GetResourceInHex(tr.EndPos);
                    if (mri != null)
                    {
                        tr.Destination = TradeManager.GetManagerForResource(mri.Resource);
                    }
                }
                // Only routes with both managers resolved are indexed into patches. The rest are
                // flagged and dropped below without touching the patch data.
                if (tr.Source != null && tr.Destination != null)
                {
                    AddToPathPatches(tr);
                }
                else
                {
                    // Race condition - tr not yet in Route list, so we can't call destroy on it               
                    tr.Destroyed = true;
                }
            }

            // We found some destroyed routes
            Routes.RemoveAll(x => x.Destroyed);
            // The result is true even when routes were dropped.
            return true;
        }

        /// <summary>
        /// Keys come from the hash of a patch's top-left hex, so the caller must pass that
        /// position. Returns null for a patch that no route crosses.
        /// </summary>
        public static RoutePatchData GetPatchData(SPos h)
        {
            RoutePatchData data;
            if (patchData.TryGetValue(h.GetHashCode(), out data))
            {
                return data;
            }          
            return null;
        }

        // Add this route to the Path Patches
        private static void AddToPathPatches(TradeRoute route)
        {
            int pathIndex = 0;
            int stepIndex = 0;
            Dir6 lastDir = Dir6.None;
            SPos lastHex = route.StartPos;
            List<Dir8> steps = route.Path.Steps;
            RoutePatchData.HexRouteData prev = null;
            // Patch entries are created on demand. A route is listed once per patch even when many
            // of its hexes fall inside it.
            while (pathIndex < route.hexes.Count)
            {
                SPos thisHex = route.hexes[pathIndex++];
                SPos patchOfThisHex = MapPatch.SquareToPatchTopLeft(thisHex);
                int key = patchOfThisHex.GetHashCode();
                RoutePatchData data;
                if (! patchData.TryGetValue(key,out data))
                {
                    data = new RoutePatchData(patchOfThisHex);
                    patchData.Add(key, data);
                }
                if (! data.RoutesInPatch.Contains(route))
                {
                    data.RoutesInPatch.Add(route);
                }

                Dir6 nextDir = (stepIndex < steps.Count) ? SPos.Dir8ToDir6(steps[stepIndex++], thisHex.Y) : Dir6.None;
                // prev chains each hex's entry to the one before it, including across patch
                // boundaries.
                prev = data.AddRouteToHex(lastHex, thisHex, lastDir, nextDir, route,prev);
                lastDir = SPos.GetOppositeDir(nextDir);                  
            }
        }

        // Remove this route from the Path Patches
        private static void RemoveFromPathPatches(TradeRoute route)
        {
            int pathIndex = 0;
            int stepIndex = 0;
            Dir6 lastDir = Dir6.None;
            SPos lastHex = route.StartPos;
            List<Dir8> steps = route.Path.Steps;
            RoutePatchData.HexRouteData prev = null;
            while (pathIndex < route.hexes.Count)
            {
                SPos thisHex = route.hexes[pathIndex++];
                SPos patchOfThisHex = MapPatch.SquareToPatchTopLeft(thisHex);
                // Each touched map patch is invalidated.
                MapPatch.GetPatch(thisHex).Invalidate();
                int key = patchOfThisHex.GetHashCode();
                RoutePatchData data = patchData[key];
 
                Dir6 nextDir = (stepIndex < steps.Count) ? SPos.Dir8ToDir6(steps[stepIndex++], thisHex.Y) : Dir6.None;
                prev = data.RemoveRouteFromHex(thisHex, lastDir, nextDir, route,prev);
                data.RoutesInPatch.Remove(route);
                // The patch entry is dropped once no hex in it carries any route.
                if (data.HexesWithRoute.Count == 0)
                {
                    patchData.Remove(key);
                }
                lastDir = SPos.GetOppositeDir(nextDir);
            }
        }

        /// <summary>
        /// Only the first unit stack in each hex is considered. Stacks of the owner or the
        /// recipient never block.
        /// </summary>
        private void CheckOpen()
        {
            checkedOpen = true;
            // Fail immediately if a blocking unit is in a route hex. Start and end hex - only defenders matter, not attackers
            bool isOpen = true;
            // We make an exception if one of the ends of the route is a settlement
            // since it might be blockaded by that unit.
            int index = Source.Settlement != null ? 1 : 0;
            // Settlement ends are skipped. For example, with 5 hexes and settlements at both ends,
            // only indices 1 to 3 are tested.
            int endIndex = Destination.Settlement != null ? hexes.Count - 2 : hexes.Count - 1;
            while (index <= endIndex)
            {
                SPos hexPos = hexes[index++];
                if (UnitStack.Map.InHex(hexPos))
                {
                    UnitStack us = UnitStack.Map.GetFirst(hexPos);
                    if (us.Player == Owner || us.Player == Recipient)
                    {
                        continue;
                    }
                    if (Owner == Recipient)
                    {
                        // vassal-trading within own empire (or any trade with self?)
                        if (!DipHelper.CanBlockTrade(us.Player, Owner))
                        {
                            continue;
                        }
                    }
                    else if (Owner == null)
                    {
                        // from native settlement to foreign player
                        if (!DipHelper.CanBlockTrade(us.Player, Recipient))
                        {
                            continue;
                        }
                    }
                    else if (Recipient == null)
                    {
                        // Not sure this is possible
                        if (!DipHelper.CanBlockTrade(us.Player, Owner))
                        {
                            continue;
                        }
                    }
                    else if (!DipHelper.CanBlockTrade(us.Player, Owner) || !DipHelper.CanBlockTrade(us.Player, Recipient))
                    {
                        continue;
                    }
                    isOpen = false;
                    break;
                }
            }
            IsOpen = isOpen;
        }

        public int TradeVolume;

        public Player Owner;
        // Assume there can only be one recipient a time?
        public Player Recipient;

        /// <summary>
        /// Rebuilt by LoadGame from StartPos and EndPos.
        /// </summary>
        [NonSerialized]
        public TradeManager Source, Destination;

        public bool Destroyed { get; private set; } // dont serialze, only set in current session

        /// <summary>
        /// Set only by the constructor. LoadGame uses them as the keys that relink a route to its
        /// managers.
        /// </summary>
        public readonly SPos StartPos, EndPos;
        public bool IsWaterRoute;
        private HexMovePath Path;
        private List<SPos> hexes;

        public bool Active;

        private bool checkedOpen;
        /// <summary>
        /// Keyed by the hash of each patch's top-left hex position.
        /// </summary>
        private static Dictionary<int, RoutePatchData> patchData = new Dictionary<int, RoutePatchData>();
        private static HexMoveCaps waterMoveCaps;
        private static HexMoveCaps landMoveCaps;
        /// <summary>
        /// All routes, including destroyed ones until RemoveDestroyedRoutes runs.
        /// </summary>
        public static List<TradeRoute> Routes = new List<TradeRoute>();
    }
}
