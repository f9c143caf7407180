/*
 * Static helpers that carry out settlement rules on the shared game state: where a settlement may
 * be founded, founding and placing one, capture, peaceful handover, destruction and disbanding,
 * recruitment, sacking, and the geometry around a settlement's covered hexes. They work directly
 * on global registries such as SMap.Current, ControlMap, Settlement.Map, UnitStack.Map and
 * Player.Players rather than on passed-in state. Founding runs CanFoundSettlement, then
 * FoundSettlement, which calls PlaceSettlementAt to build the settlement, its territory and its
 * cleared land before population and the garrison are added. CheckCityCaptures moves stacks off or
 * into settlements and hands conquered ones to CaptureSettlement. The player's capture choice then
 * ends in OccupySettlementCaptureChoice, SackSettlement or AttemptDestroySettlement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    static class SettlementHelper
    {
        /// <summary>
        /// Why recruitment at a hex or into a garrison is refused; None means it is allowed, and
        /// the two GetRecruitmentBlockedReason overloads return these values.
        /// </summary>
        public enum RecruitmentBlockedReason
        {
            None,
            OffMap,
            OwnStack,
            OtherPlayerStack,
            EnemyAdjacent,
            /// <summary>
            /// Returned only by the settlement overload, when TotallySurrounded finds every gate
            /// blocked.
            /// </summary>
            EnemyAdjacentAllGates
        }

        /// <summary>
        /// Cached recruitment pool whose IsNaval flag is set; FindNavalRecruitmentPosition looks it
        /// up on first use and reuses it afterwards.
        /// </summary>
        static Rules.SettlementRules.RecruitmentPool navalRecruitmentPool;

        /// <summary>
        /// True exactly when ReasonCantFoundSettlement finds no blocking reason, so both always
        /// agree.
        /// </summary>
        public static bool CanFoundSettlement(Player player, SPos pos, Settlement toIgnore = null)
        {
            return ReasonCantFoundSettlement(player, pos, toIgnore) == null;
        }

        /// <summary>
        /// Returns a translation key naming the first failed check, or null when founding is
        /// allowed. The checks run in a fixed order: map edge, the hex's terrain, every neighbour's
        /// terrain, foreign stacks on or next to the hex, an existing settlement, territory
        /// ownership, external buildings within two hexes, settlement spacing and, in LAN games,
        /// other players' settlers. toIgnore exempts one settlement's territory and its own entry
        /// in the spacing check. It does not exempt an existing settlement on the hex itself.
        /// </summary>
        public static string ReasonCantFoundSettlement(Player player, SPos pos, Settlement toIgnore = null)
        {
            var sm = SMap.Current;
            if (!SettlementPositionClearsMapEdge(pos, sm))
            {
                return "TT Cant Settle Map Edge";
            }
            var tt = sm.GetTerrain(pos);
            if (!tt.AllowSettlement)
            {
                return "TT Cant Settle Unsuitable Terrain";
            }
            // Every neighbour must allow an adjacent settlement, so a single unsuitable
            // neighbouring hex blocks founding.
            foreach (var n in pos.Neighbours(sm.Width, sm.Height))
            {
                var ntt = sm.GetTerrain(n);
                if (!ntt.AllowAdjacentSettlement)
                {
                    return "TT Cant Settle Adjacent Terrain";
                }
            }
            // Any stack of another player blocks, allied or not, because only the owner is
            // compared. A stack on the hex itself gets the same key as one next to it.
            var us = UnitStack.GetStackAt(pos);
            if (us != null && us.Player != player)
            {
                return "TT Cant Settle Adjacent Enemy";
            }
            foreach (var n in pos.Neighbours(sm.Width, sm.Height))
            {
                var us2 = UnitStack.GetStackAt(n);
                if (us2 != null && us2.Player != player)
                {
                    return "TT Cant Settle Adjacent Enemy";
                }
            }

            // -1 also stands for "no controlling settlement" in ControlMap, so with no toIgnore
            // only uncontrolled hexes pass the checks below.
            int toIgnoreID = -1;
            if (toIgnore != null)
            {
                toIgnoreID = toIgnore.UniqueID;
            }

            if (Settlement.GetSettlementAt(pos) != null)
            {
                return "TT Cant Settle Adjacent City";
            }
            var cpid = ControlMap.SettlementID(pos);
            if (cpid != -1 && cpid != toIgnoreID)
            {
                return "TT Cant Settle Others Territory";
            }
            // Territory of other settlements and external buildings anywhere within radius 2 block
            // founding, not only on the chosen hex.
            var hws = pos.GetHexesWithin(2, sm.Width, sm.Height);
            foreach (var h in hws)
            {
                var cid = ControlMap.SettlementID(h);
                if (cid != -1 && cid != toIgnoreID)
                {
                    return "TT Cant Settle Adjacent City";
                }
                if (Settlement.ExternalBuildingMap[h])
                {
                    return "TT Cant Settle External Building";
                }
            }
            // InRange is a cheap existence test. The list of nearby settlements is only built when
            // toIgnore is set and something is in range, so that the ignored settlement alone does
            // not block.
            if (Settlement.Map.InRange(pos, SettlementRules.MinSettlementSeparation - 1))
            {
                //May contain settlement belonging to you - done this way for speed when there are no settlements near.
                if (toIgnore == null)
                {
                    return "TT Cant Settle Adjacent City";
                }
                var sets = Settlement.Map.GetAllInRange(pos, SettlementRules.MinSettlementSeparation - 1);
                if (sets.Exists(x => x != toIgnore))
                {
                    return "TT Cant Settle Adjacent City";
                }
            }
            if (GameController.MultiplayerType == GameController.GameType.LAN)
            {
                // disallow settling if another settler is close by - this is a cheat that allows multiple foundings per turn
                var unstacks = UnitStack.Map.GetAllInRange(pos, 4);
                // Blocks when a stack of another player within 4 hexes holds any unit whose type
                // can found settlements.
                if (unstacks.Exists(x => x.Player != player && x.Units.Exists(y => y.UnitType.Has(CapabilityType.FoundSettlement))))
                {
                    return "TT Cant Settle Other Settler Close";
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps a band MinDistanceFromMapEdge wide free on every side. For example, with d = 3 on
        /// a 40-wide map, X must lie between 3 and 36 inclusive (40 - 1 - 3 = 36).
        /// </summary>
        public static bool SettlementPositionClearsMapEdge(SPos pos, SMap sm)
        {
            int d = SettlementRules.MinDistanceFromMapEdge;
            if (pos.X < d || pos.Y < d || pos.X > sm.Width - 1 - d || pos.Y > sm.Height - 1 - d)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a settler unit into a new settlement at the stack's last map position. It returns
        /// null and logs an error when settler is null. The caller is expected to have checked
        /// CanFoundSettlement already, because no position checks are made here. For a horde
        /// settlement the settler is left in the stack and the stack is not garrisoned, and the
        /// horde population rule replaces the settler's population cost.
        /// </summary>
        public static Settlement FoundSettlement(UnitStack st, GameUnit settler, bool asHordeSettlement = false)
        {
            if (settler == null)
            {
                MyDebug.Error("Settlements", "Attempting to found a settlement without a settler " + st + " at " + st.LastMapPos);
                return null;
            }
            SettlementDescription sd = null;
            // Takes the first description with Level 0 in the model collection's enumeration
            // order. If none exists, the assert reports it and sd stays null.
            foreach (SettlementDescription sd2 in SettlementDescription.Models.Values)
            {
                if (sd2.Level == 0)
                {
                    sd = sd2;
                    break;
                }
            }
            MyDebug.Assert(sd != null, "Settlements", "No settlement description found for culture");
            var set = PlaceSettlementAt(sd, st.LastMapPos, st.Player);

            var name = NameSet.GetName(st.Player.Faction.NameSetName);
            if (name == null)
            {
                // Fallback name when the faction's name set yields none: "New Town " followed by
                // the number of settlements whose Founder is this player.
                var all = Settlement.Settlements.Count(x => x.Founder == st.Player);
                name = "New Town " + all;
            }
            set.Name = name;
            int popCost = settler.UnitType.PopulationCost;
            // Full population cost if at least half the elements are alive, otherwise half of it,
            // rounded down. Example: popCost 4 and full strength 10 gives 4 with 5 or more live
            // elements and 2 with 4 or fewer. The half uses integer division, so with full
            // strength 9 the threshold is 4.
            int startingPop = settler.NumLiveElements >= settler.NumElementsFullStrength / 2 ? popCost : popCost / 2;
            if (asHordeSettlement)
            {
                startingPop = HordeSettlement.GetHordePopulation(settler);
            }

            set.PopManager.AddPopulation(startingPop);

            // Pastoral players also gain flocks in proportion to the starting population; see
            // FlocksPerSettlerPop.
            if (st.Player.Capabilities.Has(CapabilityType.Pastoralism))
            {
                int extraFlocks = FlocksPerSettlerPop(st.Player, startingPop);
                set.PopManager.AddFlocks(extraFlocks);
            }

            if (!asHordeSettlement)
            {
                // The settler is used up: its elements are released and it leaves the stack before
                // the remaining units enter the new garrison.
                settler.ReleaseElements();
                st.RemoveUnit(settler, false, false);
            }

            if (!asHordeSettlement)
            {
                st.PutIntoGarrison(set.GarrisonStack);
            }
            // The first settlement of a player without a capital becomes the capital.
            if (st.Player.Capital == null)
            {
                st.Player.ChangeCapital(set);
            }
            set.Unrest.UpdateAfterFounding();
            if (set.Owner.IsHuman && set.Owner.Automation.AutomanageNewSettlements)
            {
                set.AutoManagement = AutoManageSetting.Growth;
            }
            MapEncounterInstance.RemoveEncountersNearNewCity(set.Square);
            CreateAvatarIfVisible(set);
            return set;
        }

        /// <summary>
        /// Picks the founding-capable unit with the most live elements, from the whole stack when
        /// split is -1 or from st.Splits[split] otherwise. Ties keep the first one found. A unit
        /// with zero live elements is never chosen, because the comparison is strictly greater than
        /// a start value of 0. Returns null when no unit qualifies.
        /// </summary>
        public static GameUnit GetBestUnitToFoundSettlement(UnitStack st, int split)
        {
            GameUnit best = null;
            int bestStrength = 0;
            IEnumerable<GameUnit> units;
            if(split == -1)
            {
                units = st.Units;
            }
            else
            {
                units = st.Splits[split].Units;
            }
            foreach (GameUnit gu in units)
            {
                if (!gu.UnitType.Has(CapabilityType.FoundSettlement))
                {
                    continue;
                }
                int strength = gu.NumLiveElements;
                if (strength > bestStrength)
                {
                    bestStrength = strength;
                    best = gu;
                }
            }
            return best;
        }

        /// <summary>
        /// Creates the settlement and sets up everything that depends on its position. The order
        /// matters: the CityLevel virtual building is added first, then territory is claimed, then
        /// land next to it is cleared, and only then are food hexes, labour and incoming trade
        /// routes worked out over that territory. FoundSettlement adds population afterwards.
        /// </summary>
        public static Settlement PlaceSettlementAt(SettlementDescription sd, SPos pos, Player owner)
        {
            var set = new Settlement(sd, pos, owner, owner.Faction.Architecture);

            if (owner.Capabilities.Has(CapabilityType.RoofTiles))
            {
                set.VisualCapabilities.Add(new Capability(CapabilityType.RoofTiles, 1));
            }
            // Every settlement carries a virtual building for its level. The sacking and
            // destruction code skips virtual buildings, so this one is never damaged or looted.
            var bt = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.CityLevel, sd.Level);
            set.AddBuilding(bt);

            SetInitialTerritory(set);
            ClearLandAroundSettlement(set);

            set.PopManager.UpdateFoodProductionHexes();
            set.PopManager.AllocateLabour();
            TradeManager.CheckNewIncomingLandRoutes(set);

            set.Unrest.SetNewHomeBonus(SettlementRules.UnrestFoundationBonus);

            return set;
        }

        /// <summary>
        /// Claims the centre hex and every still-unclaimed hex within radius r. r is
        /// NewSettlementTerriotirySize for level 0 settlements and one more for higher levels.
        /// Hexes already controlled by another settlement keep their owner.
        /// </summary>
        public static void SetInitialTerritory(Settlement set)
        {
            int r = set.SettlementDescription.Level == 0 ? SettlementRules.NewSettlementTerriotirySize : SettlementRules.NewSettlementTerriotirySize + 1;
            set.Territory.Add(set.Square);
            var p = set.Square;
            foreach (var h in p.GetHexesWithin(r, SMap.Current.Width, SMap.Current.Height))
            {
                if (ControlMap.SettlementID(h) == -1)
                {
                    set.Territory.Add(h);
                }
            }
        }

        /// <summary>
        /// Adds a Clearing improvement to each hex that touches the settlement's covered hexes,
        /// belongs to this settlement in ControlMap and has terrain offering a Clearing.
        /// PlaceSettlementAt calls it after SetInitialTerritory, so newly claimed hexes can
        /// qualify.
        /// </summary>
        public static void ClearLandAroundSettlement(Settlement set)
        {
            //Intended to replace removing storms with clearing
            var ch = set.GetCoveredHexes();
            var ah = SPos.GetAdjacentHexes(ch, SMap.CurWidth, SMap.CurHeight);
            foreach (var p in ah)
            {
                if (ControlMap.SettlementID(p) == set.UniqueID)
                {
                    var tt = SMap.Current.GetTerrain(p);
                    var ti = tt.AllowedImprovements.Find(x => x.ImprovementType == TerrainImprovement.Type.Clearing);
                    if (ti != null)
                    {
                        set.AddExternalImprovement(p, ti);
                        GameWorldController.MarkHexUnderImprovement(p, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs each settlement's own capture check first and then sorts every non-garrisoned stack
        /// standing on a settlement. A foreign stack on the centre square captures it. A foreign
        /// stack elsewhere on the settlement is displaced, and a stack of the owner is garrisoned
        /// or moved off. The lists are built before anything moves.
        /// </summary>
        public static void CheckCityCaptures()
        {
            foreach (var set in Settlement.Settlements)
            {
                set.CheckCaptured();
            }
            var capturing = new List<UnitStack>();
            var displaced = new List<UnitStack>();
            foreach (var st in UnitStack.Stacks)
            {
                if (st.InGarrison)
                {
                    continue;
                }
                var set = Settlement.GetSettlementAt(st.LastMapPos);
                if (set == null)
                {
                    continue;
                }
                if (set.Owner != st.Player)
                {
                    if (st.LastMapPos == set.Square)
                    {
                        capturing.Add(st);
                    }
                    else
                    {
                        displaced.Add(st);
                    }
                }
                else
                {
                    displaced.Add(st);
                }
            }
            foreach (var st in capturing)
            {
                var set = Settlement.GetSettlementAt(st.LastMapPos);
                // Ownership is read again because an earlier capture in this loop may already have
                // handed the settlement to this stack's player. A second stack of the same player
                // then joins the garrison instead of capturing a second time.
                if (set.Owner != st.Player)
                {
                    CaptureSettlement(set, st);
                }
                else
                {
                    AddToGarrisonOrMove(st);
                }
            }
            foreach (var st in displaced)
            {
                var set = Settlement.GetSettlementAt(st.LastMapPos);
                // The owner is rechecked here too, since a capture in the loop above may have made
                // a displaced stack's player the owner.
                if (set.Owner != st.Player)
                {
                    MoveStackOffOfSettlement(st);
                }
                else
                {
                    AddToGarrisonOrMove(st);
                }
            }
        }

        /// <summary>
        /// After a settlement grows to cover more hexes, every non-garrisoned stack on any covered
        /// hex is moved to a free hex nearby. UnitStack.Map[p] is tested first so that GetAll only
        /// runs on occupied hexes.
        /// </summary>
        public static void AdjustStacksAfterSettlementExpansion(Settlement set)
        {
            var ch = set.GetCoveredHexes();
            foreach (var p in ch)
            {
                if (!UnitStack.Map[p])
                {
                    continue;
                }
                var stacks = UnitStack.Map.GetAll(p);
                foreach (var st in stacks)
                {
                    if (st.InGarrison)
                    {
                        continue;
                    }
                    MoveStackOffOfSettlement(st);
                }
            }
        }

        /// <summary>
        /// Garrisons the stack only if it was holding still or heading into this settlement and the
        /// garrison can take all its units. In every other case MoveStackOffOfSettlement is used.
        /// </summary>
        static void AddToGarrisonOrMove(UnitStack st)
        {
            var set = Settlement.GetSettlementAt(st.LastMapPos);
            //If the stack was just holding position, or moving into the settlement 
            //put it into the garrison. Otherwise move it out.
            if (st.DestinationSquare == st.LastMapPos || st.DestinationSquare == set.Square || st.HexPath.Start == set.Square)
            {
                if (set.GarrisonStack != null && set.GarrisonStack.CanAddUnits(st.Units))
                {
                    st.PutIntoGarrison(set.GarrisonStack);
                    return;
                }
            }
            //If the stack is not holding still, or there is not room in the garrison - move it out.
            MoveStackOffOfSettlement(st);
        }

        /// <summary>
        /// Searches outward one ring of hexes at a time for at most 10 rings, taking the first hex
        /// that has no settlement and no stack and where the stack's movement caps allow it to end.
        /// If nothing is found, or the map yields no more adjacent hexes, the stack stays where it
        /// is. After teleporting, hidden units are revealed and any pending move is re-planned.
        /// </summary>
        static void MoveStackOffOfSettlement(UnitStack st)
        {
            var pos = new SPos(-1, -1);
            int tried = 0;
            var checkList = new List<SPos>();
            checkList.Add(st.LastMapPos);

            bool found = false;
            while (tried < 10 && !found)
            {
                var newCheckList = SPos.GetAdjacentHexes(checkList, SMap.CurWidth, SMap.CurHeight);
                if (newCheckList.Count == 0)
                {
                    break;
                }
                foreach (var p in newCheckList)
                {
                    if (Settlement.Map[p])
                    {
                        continue;
                    }
                    if (UnitStack.Map[p])
                    {
                        continue;
                    }
                    if (!st.MoveCaps.CanEndIn(p))
                    {
                        continue;
                    }
                    pos = p;
                    found = true;
                    break;
                }
                tried++;
                checkList = newCheckList;
            }
            if (!found)
            {
                return;
            }

            st.TeleportStack(pos);
            foreach (var u in st.Units)
            {
                if (u.Hidden)
                {
                    u.Hidden = false;
                    if (st.Avatar != null)
                    {
                        st.Avatar.UnitVisibilityChanged(u);
                    }
                }
            }
            st.ArrangeUnits();
            if (st.HexPath != null)
            {
                // A move that ends on the new position is cancelled. Otherwise a fresh path to the
                // old destination is planned from the new hex, and the move is cancelled when no
                // path exists.
                if (st.DestinationSquare == st.LastMapPos)
                {
                    st.CancelMove();
                }
                else
                {
                    var res = HexMovePath.MovementRestriction.None;
                    var path = HexMovePath.GetPath(st.LastMapPos, st.DestinationSquare, st.Player, st.MoveCaps, res, int.MaxValue);
                    if (path != null)
                    {
                        st.OrderMove(path, path.FinalStepFacing());
                    }
                    else
                    {
                        st.CancelMove();
                    }
                }
            }
        }

        /// <summary>
        /// Hands the settlement to the capturing stack's player and garrisons the stack in it.
        /// TurmoilTurnsLeft is set to 9999 with CaptureAction Undecided, so turmoil lasts until a
        /// capture choice sets a finite count: OccupySettlementCaptureChoice, SackSettlement or
        /// AttemptDestroySettlement. hadCapital is read before ChangeOwner, because the capital
        /// comparison is against the old owner.
        /// </summary>
        public static void CaptureSettlement(Settlement set, UnitStack st)
        {
            var oldOwner = set.Owner;
            bool hadCapital = oldOwner.Capital == set;

            set.ChangeOwner(st.Player);

            st.PutIntoGarrison(set.GarrisonStack);

            set.Unrest.SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);
            set.CaptureAction = SettlementCaptureAction.Undecided;
            set.TurmoilTurnsLeft = 9999;
            if (hadCapital)
            {
                //Captured agents become prisoners if the capital falls
                if (GameData.Current.UseRoyalCourt)
                {
                    CharacterHelper.CapturePrisonersWhenTakingCapital(st.Player, oldOwner);
                }
                oldOwner.FindNewCapital();
            }
            // Runs after FindNewCapital so that the old owner's activity check sees the state left
            // by the capture.
            oldOwner.CheckStillActive();
            // The loser for the war records is looked up by PreviousOwnerIndex, not taken from
            // oldOwner. Each side's record is updated only if a war record exists between them.
            var takenFrom = Player.Players[set.PreviousOwnerIndex];
            var wr1 = set.Owner.Relations.GetWarRecord(takenFrom);
            if (wr1 != null)
            {
                wr1.ColoniesTakenIDs.Add(set.UniqueID);
                wr1.TurnLastColonyTaken = GameController.CurrentTurn;
            }
            var wr2 = takenFrom.Relations.GetWarRecord(set.Owner);
            if (wr2 != null)
            {
                wr2.OwnColoniesTakenIDs.Add(set.UniqueID);
                wr2.TurnLastColonyLost = GameController.CurrentTurn;
            }

            // Only one message is sent. A human losing player is told of the loss, and only if the
            // loser is not human does a human capturer get the capture message.
            if (takenFrom.IsHuman)
            {
                var name = TextManager.Translate("EV City Lost Msg Name");
                var title = TextManager.Translate("EV City Lost Title");
                var msg = TextManager.Translate("EV City Lost Msg");
                var dmb = new DisaasterMessageBase(name, set.Square, title, msg, "OE_Event_CityLost_01");
                takenFrom.AddMessage(dmb);
            }
            else if (st.Player.IsHuman)
            {
                var msg = new CityCapturedEventMessage(set.Square);
                st.Player.AddMessage(msg);
            }

            if (st.Player.Capabilities.Has(CapabilityType.CaptureTech))
            {
                var tech = st.Player.TechManager.AttemptToCaptureTech(oldOwner);
            }
        }

        /// <summary>
        /// Removes the settlement from play and leaves its garrison units as a free stack on the
        /// centre square. The claimed-resource list and garrison units are copied before the
        /// garrison stack is destroyed and set.Destroy runs, because both calls clear what the
        /// copies are taken from. Those resources are then offered to neighbouring settlements.
        /// </summary>
        public static void DestroySettlement(Settlement set)
        {
            var oldOwner = set.Owner;
            //The order below is important because we need all the stats 
            //to be updated before the player-dead check.
            var takenFrom = Player.Players[set.PreviousOwnerIndex];
            // wr2 is the current owner's record against the previous owner and wr1 the reverse, so
            // the destroyer is credited with an enemy colony destroyed and the previous owner with
            // one of its own lost.
            var wr2 = set.Owner.Relations.GetWarRecord(takenFrom);
            if (wr2 != null)
            {
                wr2.NumEnemyColoniesDestroyed = wr2.NumEnemyColoniesDestroyed + 1;
            }
            var wr1 = takenFrom.Relations.GetWarRecord(set.Owner);
            if (wr1 != null)
            {
                wr1.OwnNumColoniesDestroyed = wr1.OwnNumColoniesDestroyed + 1;
            }

            var claimedResources = new List<MapResourceInstance>(set.Territory.ClaimedResources);
            var gus = new List<GameUnit>(set.GarrisonStack.Units);
            StackHelper.RemoveUnitsAndDestroyStack(set.GarrisonStack);//Sets the garrison to null.
            set.Destroy();

            if (gus.Count > 0)
            {
                StackHelper.CreateStack(gus, oldOwner, set.Square);
            }
            // Compared by reference after Destroy, so the capital pointer has to be read before
            // anything else replaces it.
            if (oldOwner.Capital == set)
            {
                oldOwner.FindNewCapital();
            }
            if (oldOwner == GameController.CurrentPlayer &&
                GameController.CurrentPhase == GameController.GamePhase.PlayerTurn)
            {
                ListDisplay.UpdateSettlements();
            }
            ReallocteResources(claimedResources);
            //Note - if the settlement is transfered (for example when a settlerstack becomes surrounded)
            //then OnDestroyed callbacks defined on stuff in the arch set are not called.
            if (set.IsHordeSettlement)
            {
                HordeSettlement.OnDestroyed(set);
            }
        }

        /// <summary>
        /// For each released resource, walks its hex's neighbours and gives it to the first
        /// controlling settlement that may claim it. Once a resource is claimed the scan moves to
        /// the next resource. A resource no neighbour can claim stays unclaimed.
        /// </summary>
        public static void ReallocteResources(List<MapResourceInstance> claimedResources)
        {
            foreach (var mri in claimedResources)
            {
                foreach (SPos pos in mri.Hex.Neighbours(SMap.Current.Width, SMap.Current.Height))
                {
                    Settlement onIt = ControlMap.ControllingSettlement(pos);
                    if (onIt != null && mri.CanClaimAdjacent(onIt))
                    {
                        onIt.Territory.ClaimResource(mri);
                        UIHelper.ShowSpriteMarkersForResources();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a settlement back into settler units for its owner. The settler type, the settler
        /// count (which needs the garrison), the square and the ID are all read before
        /// DestroySettlement removes the settlement. DestroySettlement may already have placed the
        /// former garrison as a stack on the square, so the settlers join that stack when it
        /// exists. No settlers are made when the owner has no eligible settler type.
        /// </summary>
        public static void DisbandSettlement(Settlement set)
        {
            var oldOwner = set.Owner;
            var settlerType = FindSettlerTypeForPlayer(oldOwner);
            int numSettlers = NumSettlersFromDisbandingSettlement(set);
            var p = set.Square;
            var setID = set.UniqueID;
            DestroySettlement(set);
            if (settlerType != null)
            {
                UnitStack st = UnitStack.GetStackAt(p);
                if (st == null)
                {
                    st = new UnitStack(oldOwner, p, null, false);
                }
                for (int i = 0; i < numSettlers; i++)
                {
                    // Each settler is created with the destroyed settlement's ID as its origin.
                    var gu = new GameUnit(oldOwner, settlerType, p, setID);
                    st.AddUnit(gu);
                }
                st.ArrangeUnits();
                if (st.Avatar == null && VisibilityHelper.GetVisibilityForHex(p) >= VisibilityHelper.VisibilityLevel.PartlyVisible)
                {
                    st.CreateAvatar();
                }
            }
        }

        /// <summary>
        /// One settler per DefaultPopPerSettlerWhenDisbanding population, at least one, at most
        /// DefaultNumSettlersFromDisbanding, then cut to the room left in the garrison. Example:
        /// population 9, 4 per settler and a limit of 3 gives 2; with 7 units already in a garrison
        /// of 8 the result drops to 1.
        /// </summary>
        public static int NumSettlersFromDisbandingSettlement(Settlement set)
        {
            int popPerSettler = SettlementRules.DefaultPopPerSettlerWhenDisbanding;
            int limit = SettlementRules.DefaultNumSettlersFromDisbanding;

            int numSettlers = set.PopManager.TotalPopulation / popPerSettler;
            if (numSettlers == 0)
            {
                numSettlers = 1;
            }
            if (numSettlers > limit)
            {
                numSettlers = limit;
            }
            if (set.GarrisonStack.NumUnits + numSettlers > set.GarrisonStack.GetMaxUnitsAllowed())
            {
                numSettlers = set.GarrisonStack.GetMaxUnitsAllowed() - set.GarrisonStack.NumUnits;
            }
            return numSettlers;
        }

        /// <summary>
        /// Transfers the settlement together with its garrison units. The units are first taken out
        /// of the garrison so that ChangeControlPeacefully sees an empty stack and does not march
        /// them outside. Each unit is then given to newOwner and added back to set.GarrisonStack as
        /// it is after the transfer.
        /// </summary>
        internal static void TakeOverSettlementAndGarrison(Settlement set, Player newOwner)
        {
            var guCopy = new List<GameUnit>(set.GarrisonStack.Units);
            foreach (var gu in guCopy)
            {
                set.GarrisonStack.RemoveUnit(gu, false, false);
            }
            ChangeControlPeacefully(set, newOwner);
            foreach (var gu in guCopy)
            {
                StackHelper.ChangeUnitControl(gu, newOwner);
                set.GarrisonStack.AddUnit(gu);
            }
            set.GarrisonStack.ArrangeUnits();
            set.GarrisonStack.UpdateAvatar();
        }

        /// <summary>
        /// Peaceful transfer. Any remaining garrison units are moved to the nearest free hex
        /// outside, and the old garrison stack is destroyed and nulled. The new owner learns the
        /// area within the vision radius and around each territory hex. Unlike capture, the result
        /// is Resolved with TurmoilTurnsLeft 0, so no capture choice follows.
        /// </summary>
        internal static void ChangeControlPeacefully(Settlement set, Player newOwner)
        {
            var oldOwner = set.Owner;
            //Move the garrison out
            if (set.GarrisonStack.NumUnits != 0)
            {
                MoveUnitsInStackToNearestLocationOutside(set.GarrisonStack);
            }
            set.GarrisonStack.Destroy();
            set.GarrisonStack = null;

            newOwner.Knowledge.SetExploredRegion(set.Square, SettlementRules.SettlementVisionRadius);
            foreach (var p in set.Territory.hexes)
            {
                newOwner.Knowledge.SetExploredRegion(p, 1);
            }
            set.ChangeOwner(newOwner);
            set.Unrest.SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);
            set.CaptureAction = SettlementCaptureAction.Resolved;
            set.TerrorTracker.Surrendered = false;
            set.TurmoilTurnsLeft = 0;

            // Terrain is redrawn only when the viewing player gains or loses the settlement, since
            // visibility changes only for them.
            if (newOwner == GameController.CurrentPlayer ||
                oldOwner == GameController.CurrentPlayer)
            {
                GameWorldController.TerrainChanged(set.Square, SettlementRules.SettlementVisionRadius);
            }
            if (oldOwner == GameController.CurrentPlayer &&
                GameController.CurrentPhase == GameController.GamePhase.PlayerTurn)
            {
                ListDisplay.UpdateSettlements();
            }
            if (newOwner.Capital == null)
            {
                newOwner.ChangeCapital(set);
            }
        }

        /// <summary>
        /// Empties the stack, reveals the units, then searches rings of increasing range around the
        /// stack's position. It takes the first hex that has no settlement and no stack and where
        /// the combined movement caps of all the units allow them to end, and creates one new stack
        /// there for the old stack's player. The loop keeps widening the range until such a hex is
        /// found.
        /// </summary>
        static void MoveUnitsInStackToNearestLocationOutside(UnitStack garrisonStack)
        {
            var guCopy = new List<GameUnit>(garrisonStack.Units);
            foreach (var u in guCopy)
            {
                garrisonStack.RemoveUnit(u, false, false);
                u.Hidden = false;
            }
            garrisonStack.ArrangeUnits();
            var ms = new HexMoveCaps(guCopy);

            var overallClosestPos = new SPos(-1, -1);
            bool found = false;
            int range = 1;
            while (!found)
            {
                var ch = garrisonStack.LastMapPos.GetHexesAtRange(range, SMap.CurWidth, SMap.CurHeight);
                foreach (var p in ch)
                {
                    if (Settlement.Map[p])
                    {
                        continue;
                    }
                    if (UnitStack.Map[p])
                    {
                        continue;
                    }
                    if (!ms.CanEndIn(p))
                    {
                        continue;
                    }
                    overallClosestPos = p;
                    found = true;
                    break;
                }
                range++;
            }
            StackHelper.CreateStack(guCopy, garrisonStack.Player, overallClosestPos);
        }

        /// <summary>
        /// Returns the settlement's farm hexes minus those within one hex of another player's stack
        /// whose countryside the owner may loot, and minus hexes whose terrain is temporarily
        /// changed. The rest are sorted with FoodSupplyHex.RankForFarming.
        /// </summary>
        public static List<FoodSupplyHex> GetRankedFarmableHexes(Settlement set)
        {
            var candidates = new List<FoodSupplyHex>();
            foreach (var pos in set.FarmImprovements)
            {
                // don't build farms in hexes near enemy units that we can plunder,
                if (UnitStack.Map.ExistsInRange(pos, 1, x => x.Player != set.Owner && DipHelper.CanLootCountryside(set.Owner, x.Player)))
                {
                    continue;
                }
                if (GameWorldController.TerrainIsTemporarilyChanged(pos))
                {
                    continue;
                }
                candidates.Add(new FoodSupplyHex(pos));
            }
            candidates.Sort((x, y) => FoodSupplyHex.RankForFarming(x, y));
            return candidates;
        }

        /// <summary>
        /// Territory hexes with non-zero grazing that are not farms and not next to a lootable
        /// foreign stack, sorted with FoodSupplyHex.RankForGrazing. Farm hexes are excluded so that
        /// farming and grazing lists do not overlap.
        /// </summary>
        internal static List<FoodSupplyHex> GetRankedGrazableHexes(Settlement set)
        {
            var candidates = new List<FoodSupplyHex>();
            foreach (var pos in set.Territory.hexes)
            {
                var tt = SMap.Current.GetTerrain(pos);
                if (tt.Grazing == 0)
                {
                    continue;
                }
                // don't build farms in hexes near enemy units that we can plunder,
                if (UnitStack.Map.ExistsInRange(pos, 1, x => x.Player != set.Owner && DipHelper.CanLootCountryside(set.Owner, x.Player)))
                {
                    continue;
                }
                if (set.FarmImprovements.Contains(pos))
                {
                    continue;
                }
                candidates.Add(new FoodSupplyHex(pos));
            }
            candidates.Sort((x, y) => FoodSupplyHex.RankForGrazing(x, y));
            return candidates;
        }

        /// <summary>
        /// Counts existing farms plus each queued improvement whose position is not already a farm.
        /// Example: 3 farms and a queue of 2 items, one on an existing farm, gives 4.
        /// </summary>
        internal static int CountFarmHexesExistingOrUnderConstruction(Settlement set)
        {
            int existingAndPlanned = set.FarmImprovements.Count;
            foreach (var qi in set.FarmImprovementQueue.Items)
            {
                if (!set.FarmImprovements.Contains(qi.Pos))
                {
                    existingAndPlanned += 1;
                }
            }
            return existingAndPlanned;
        }

        public static List<UnitType> GetUnitTypesAvailable(Settlement set)
        {
            var poolNumbers = set.PopManager.GetUnitsInRecruitmentPools();
            return GetUnitTypesAvailable(set, poolNumbers);
        }

        /// <summary>
        /// Unit types the settlement can recruit now. The type needs a recruitment pool, a non-zero
        /// entry in poolNumbers for that pool, a suitable era and unit set, the owner's static
        /// requirements, and requirements met at the settlement's square. Passing null for
        /// poolNumbers skips the pool count check. poolNumbers is indexed by the pool's position in
        /// SettlementRules.RecruitmentPools.
        /// </summary>
        public static List<UnitType> GetUnitTypesAvailable(Settlement set, int[] poolNumbers)
        {
            var rps = SettlementRules.RecruitmentPools;
            List<UnitType> types = new List<UnitType>();
            foreach (UnitType ut in UnitType.Types.Values)
            {
                if (ut.RecruitmentPool == null)
                {
                    continue;
                }

                var recPoolIndex = rps.IndexOf(ut.RecruitmentPool);
                if (poolNumbers != null && poolNumbers[recPoolIndex] == 0)
                {
                    continue;
                }
                if (!GameHelper.EraAndUnitSetSuitable(ut, set.Owner))
                {
                    continue;
                }

                if (!ut.StaticRequirements.Met(set.Owner))
                {
                    continue;
                }
                if (!ut.Requirements.Met(set.Square, set.Owner))
                {
                    continue;
                }
                types.Add(ut);
            }
            return types;
        }

        /// <summary>
        /// Unit types not recruitable now that adding building type bt would unlock. By default a
        /// type qualifies when its pool is stocked or bt provides the pool's capability, and its
        /// only failed requirement is a RequireBuilding that must be true and that bt matches. With
        /// includeContributing the pool test is skipped. A type then also qualifies when several
        /// requirements fail, all of them RequireBuilding, and bt matches at least one.
        /// </summary>
        public static List<UnitType> GetUnitTypesIfBuildingAdded(Settlement set, BuildingType bt, bool includeContributing)
        {
            var poolNumbers = set.PopManager.GetUnitsInRecruitmentPools();
            List<UnitType> types = new List<UnitType>();
            foreach (UnitType ut in UnitType.Types.Values)
            {
                if (ut.RecruitmentPool == null)
                {
                    continue;
                }
                if (!GameHelper.EraAndUnitSetSuitable(ut, set.Owner))
                {
                    continue;
                }
                if (!ut.StaticRequirements.Met(set.Owner))
                {
                    continue;
                }
                if (!includeContributing && poolNumbers[ut.RecruitmentPool.Index] == 0 &&
                    !bt.Capabilities.Exists((x) => x.Ability == ut.RecruitmentPool.Capability))
                {
                    // A tribal pool that is empty can still pass through the pool flagged
                    // SplitWithTribal, if that pool is stocked or bt provides its capability.
                    if (ut.RecruitmentPool.IsTribal)
                    {
                        var splitPool = SettlementRules.RecruitmentPools.Find(x => x.SplitWithTribal);
                        if (splitPool == null)
                        {
                            continue;
                        }
                        if (poolNumbers[splitPool.Index] == 0 && !bt.Capabilities.Exists((x) => x.Ability == splitPool.Capability))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }
                // Types already recruitable are left out: the list only holds what bt newly
                // enables.
                if (ut.Requirements.Met(set.Square, set.Owner))
                {
                    continue;
                }
                var failed = ut.Requirements.FailedRequirements(set.Square, set.Owner, set);
                if (failed.Count == 1)
                {
                    var fr = failed[0];
                    var br = fr as RequireBuilding;
                    if (br != null && br.RequireTrue && br.WouldMatch(bt))
                    {
                        types.Add(ut);
                    }
                }
                else if (includeContributing)
                {
                    //Not likely to be used - needs to be generalized if we find a use case.
                    //Test that all the failed conditions are covered by the building type.
                    bool allFailedMatch = true;
                    bool oneMatches = false;
                    foreach (var r in failed)
                    {
                        var br = r as RequireBuilding;
                        if (br != null)
                        {
                            if (br.RequireTrue && br.WouldMatch(bt))
                            {
                                oneMatches = true;
                            }
                        }
                        else
                        {
                            allFailedMatch = false;
                        }
                    }
                    if (oneMatches && allFailedMatch)
                    {
                        types.Add(ut);
                    }
                }
            }
            return types;
        }

        /// <summary>
        /// Returns the first unit type, in UnitType.Types enumeration order, that has a recruitment
        /// pool, suits the player's era and unit set, can found settlements and meets both sets of
        /// requirements. Returns null when none does.
        /// </summary>
        public static UnitType FindSettlerTypeForPlayer(Player player)
        {
            foreach (UnitType ut in UnitType.Types.Values)
            {
                if (ut.RecruitmentPool == null)
                {
                    continue;
                }
                if (!GameHelper.EraAndUnitSetSuitable(ut, player))
                {
                    continue;
                }
                if (!ut.Has(CapabilityType.FoundSettlement))
                {
                    continue;
                }
                if (!ut.StaticRequirements.Met(player))
                {
                    continue;
                }
                if (!ut.Requirements.Met(player))
                {
                    continue;
                }
                return ut;
            }
            return null;
        }

        /// <summary>
        /// Building types whose single failed requirement is a RequireBuilding that addedType
        /// matches. Types already buildable or failing on other grounds are left out.
        /// </summary>
        public static List<BuildingType> GetBuildingTypesIfBuildingAdded(Settlement set, BuildingType addedType)
        {
            List<BuildingType> types = new List<BuildingType>();
            foreach (BuildingType bt in BuildingType.Types.Values)
            {
                if (!bt.StaticRequirements.Met(set.Owner))
                {
                    continue;
                }
                if (bt.Requirements.Met(set.Square, set.Owner))
                {
                    continue;
                }

                var failed = bt.Requirements.FailedRequirements(set.Square, set.Owner, set);
                if (failed.Count == 1)
                {
                    var fr = failed[0];
                    var br = fr as RequireBuilding;
                    if (br != null && br.WouldMatch(addedType))
                    {
                        types.Add(bt);
                    }
                }
            }
            return types;
        }

        /// <summary>
        /// Creates the unit, charges its cost to the naval or land production category, and pays
        /// that cost to the settlement's owner when another player recruits there. Government
        /// effects record the difference between the modified and base cost. The settlement then
        /// loses the unit's population and matching flocks, and the given pool loses a point.
        /// CancelRecruitment reverses these steps.
        /// </summary>
        public static void RecruitUnit(Settlement set, Player p, SPos pos, UnitType ut, int recPoolIndex)
        {
            StackHelper.CreateUnit(p, pos, ut, set.UniqueID);
            int cost = GetRecruitmentCost(set, p, ut);
            if (ut.IsNaval)
            {
                p.SpendMoney(ExpenseSummary.Category.NavalProduction, cost);
            }
            else
            {
                p.SpendMoney(ExpenseSummary.Category.LandUnitProduction, cost);
            }
            //If you are recruiting in a city of a vassal (I think you aren't able to).
            if (p != set.Owner)
            {
                set.Owner.AddMoney(IncomeSummary.Source.Unknown, cost);
            }

            if (p.GovernmentEffects != null)
            {
                int costWithGovExpenseModifier = p.GovernmentEffects.GetModifiedRecruitmentCost(cost);
                int difference = costWithGovExpenseModifier - cost;
                p.GovernmentEffects.RecordCost(BudgetSource.RecruitmentCost, difference);
            }

            // reduce population for new unit
            if (ut.PopulationCost > 0)
            {
                set.PopManager.RemovePopulationForUnit(ut.PopulationCost);
                set.PopManager.RemoveFlocks(FlocksPerSettlerPop(p, ut.PopulationCost));
            }

            // reduce one of the pool units points (so we can't recruit this unit again for a few turn - a cost is paid)
            set.PopManager.UsePoolPoint(recPoolIndex);
            set.Unrest.UnitRecruited(recPoolIndex);
        }

        /// <summary>
        /// Base cost, except that a player other than the owner pays at least twice the upkeep.
        /// Example: cost 10 and upkeep 8 gives 16 for a non-owner and 10 for the owner.
        /// </summary>
        public static int GetRecruitmentCost(Settlement set, Player p, UnitType ut)
        {
            int cost = ut.RecruitmentCost;
            if (p != set.Owner)
            {
                if (cost < 2 * ut.UpkeepCost)
                {
                    cost = 2 * ut.UpkeepCost;
                }
            }
            return cost;
        }

        /// <summary>
        /// Mirrors RecruitUnit with negated amounts and a refund in place of the recorded
        /// government cost. It also refreshes food and population unrest after restoring
        /// population. The pool index comes from the unit type's own pool, not from a passed index.
        /// It does not remove the created unit.
        /// </summary>
        public static void CancelRecruitment(Settlement set, Player p, UnitType ut)
        {
            int cost = GetRecruitmentCost(set, p, ut);
            if (ut.IsNaval)
            {
                p.SpendMoney(ExpenseSummary.Category.NavalProduction, -cost);
            }
            else
            {
                p.SpendMoney(ExpenseSummary.Category.LandUnitProduction, -cost);
            }
            //If you are recruiting in a city of a vassal (I think you aren't able to).
            if (p != set.Owner)
            {
                set.Owner.AddMoney(IncomeSummary.Source.Unknown, -cost);
            }
            if (p.GovernmentEffects != null)
            {
                int costWithGovExpenseModifier = p.GovernmentEffects.GetModifiedRecruitmentCost(cost);
                int difference = costWithGovExpenseModifier - cost;
                p.GovernmentEffects.RefundCost(BudgetSource.RecruitmentCost, difference);
            }
            if (ut.PopulationCost > 0)
            {
                set.PopManager.UndoRecruitment(ut.PopulationCost);
                set.PopManager.AddFlocks(FlocksPerSettlerPop(set.Owner, ut.PopulationCost));
                set.Unrest.UpdateForFood();
                set.Unrest.UpdateForPopulation();
            }
            set.PopManager.CancelPoolPoint(ut.RecruitmentPool.Index);
            set.Unrest.CancelUnitRecruited(ut.RecruitmentPool.Index);
        }

        public static bool CanRecruitAt(Player p, SPos pos, bool naval)
        {
            return GetRecruitmentBlockedReason(p, pos, naval) == RecruitmentBlockedReason.None;
        }

        /// <summary>
        /// A stack on the hex blocks when it belongs to a player at war (reported as
        /// EnemyAdjacent), to any other player, or to this player and is full. Then any
        /// neighbouring stack of a player at war blocks, but only if its naval flag matches the
        /// kind being recruited.
        /// </summary>
        public static RecruitmentBlockedReason GetRecruitmentBlockedReason(Player p, SPos pos, bool naval)
        {
            if (!SMap.Current.OnMap(pos))
            {
                return RecruitmentBlockedReason.OffMap;
            }
            var us = UnitStack.GetStackAt(pos);
            if (us != null)
            {
                if (us.Player != p)
                {
                    if (DipHelper.AtWar(us.Player, p))
                    {
                        return RecruitmentBlockedReason.EnemyAdjacent;
                    }
                    else
                    {
                        return RecruitmentBlockedReason.OtherPlayerStack;
                    }
                }
                if (us.IsFull)
                {
                    return RecruitmentBlockedReason.OwnStack;
                }
            }
            foreach (var n in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                var nst = UnitStack.GetStackAt(n);
                if (nst != null && nst.IsNaval == naval && DipHelper.AtWar(nst.Player, p))
                {
                    return RecruitmentBlockedReason.EnemyAdjacent;
                }
            }
            return RecruitmentBlockedReason.None;
        }

        public static bool CanRecruitIntoGarrison(Settlement set)
        {
            return GetRecruitmentBlockedReason(set) == RecruitmentBlockedReason.None;
        }

        /// <summary>
        /// A missing garrison is logged and treated like a full one, so recruitment into it is
        /// refused.
        /// </summary>
        public static RecruitmentBlockedReason GetRecruitmentBlockedReason(Settlement set)
        {
            if (set.GarrisonStack == null)
            {
                MyDebug.Error("Settlements", "Settlement has no garrison " + set);
                return RecruitmentBlockedReason.OwnStack;
            }
            if (set.GarrisonStack.IsFull)
            {
                return RecruitmentBlockedReason.OwnStack;
            }
            if (TotallySurrounded(set))
            {
                return RecruitmentBlockedReason.EnemyAdjacentAllGates;
            }
            return RecruitmentBlockedReason.None;
        }
        /// <summary>
        /// A gate counts as blocked when a stack of a player at war with the owner stands on its
        /// outside hex or a non-naval one stands next to that hex. The result is true only when
        /// every gate is blocked. A description with no gates therefore counts as totally
        /// surrounded.
        /// </summary>
        public static bool TotallySurrounded(Settlement set)
        {
            foreach (var gate in set.SettlementDescription.Gates)
            {
                var p = set.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);

                bool clear = false;
                var us = UnitStack.GetStackAt(p);
                if (us != null && DipHelper.AtWar(us.Player, set.Owner))
                {
                    clear = true;
                }
                if (!clear)
                {
                    foreach (var n in p.Neighbours(SMap.CurWidth, SMap.CurHeight))
                    {
                        var nst = UnitStack.GetStackAt(n);
                        if (nst != null && !nst.IsNaval && DipHelper.AtWar(nst.Player, set.Owner))
                        {
                            clear = true;
                            break;
                        }
                    }
                }
                if (!clear)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the outside hex of the gate closest to hex, keeping the first gate on ties, or
        /// (-1, -1) when the description has no gates.
        /// </summary>
        public static SPos FindNearestOutsideGatePos(Settlement set, SPos hex)
        {
            var pos = new SPos(-1, -1);
            int dist = int.MaxValue;
            foreach (var gate in set.SettlementDescription.Gates)
            {
                var p = set.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
                int d = p.Distance(hex);
                if (d < dist)
                {
                    dist = d;
                    pos = p;
                }
            }
            return pos;
        }

        /// <summary>
        /// Loot scales with the share of required men present, capped at the full amount, and then
        /// applies the booty multiplier and the looting bonus percentage. Example: potential 300,
        /// 200 men needed, 100 present gives 150; a multiplier of 1.5 gives 225, and a LootingBonus
        /// level of 20 adds 45 for 270. A stack with no men gets nothing.
        /// </summary>
        public static int GetPotentialLootFromSacking(Settlement set, UnitStack st)
        {
            int loot = GetPotentialLootFromSacking(set);
            int menNeeded = GetMenNeededToSack(set);
            int men = StackHelper.GetTotalMen(st);
            if (men == 0)
            {
                return 0;
            }
            if (men > menNeeded)
            {
                men = menNeeded;
            }
            int lootGot = (loot * men) / menNeeded;
            // A multiplier of 0 is treated as unset rather than as zero loot.
            if (st.Player.Edicts.BootyMultiplier != 0)
            {
                lootGot = (int)(lootGot * st.Player.Edicts.BootyMultiplier);
            }
            if (st.Player.Capabilities.Has(CapabilityType.LootingBonus))
            {
                int l = st.Player.Capabilities.Level(CapabilityType.LootingBonus);
                lootGot += (int)(lootGot * l / 100.0f);
            }
            return lootGot;
        }

        /// <summary>
        /// Preview only: runs the sack damage roll without applying it, seeded from the
        /// settlement's ID as in SackSettlement.
        /// </summary>
        public static int GetBuildingsDamagedFromSacking(Settlement set, UnitStack st)
        {
            return DamageBuildingsInSack(set, st, false);
        }

        /// <summary>
        /// Men times the kill rate per soldier, capped at a proportion of the population and
        /// truncated. Example: 200 men at 0.1 gives 20; with population 50 and a cap of 0.25 the
        /// cap of 12.5 applies, returning 12.
        /// </summary>
        public static int GetPopulationKilledFromSacking(Settlement set, UnitStack st)
        {
            int men = StackHelper.GetTotalMen(st);
            float pop = men * SettlementRules.PopKilledPerSoldierSacking;
            float max = set.PopManager.TotalPopulation * SettlementRules.MaxProportionKilledInSack;
            if (pop > max)
            {
                pop = max;
            }
            return (int)pop;
        }

        /// <summary>
        /// One turn when the stack has at least the men needed, otherwise menNeeded divided by men
        /// through Utils.DivideRoundingUp. A stack with no men returns 999999. Because
        /// GetMenNeededToDestroy caps the requirement at the population, an empty settlement needs
        /// 0 men and takes one turn.
        /// </summary>
        public static int GetTurnsToDestroy(Settlement set, UnitStack st)
        {
            int menNeeded = GetMenNeededToDestroy(set);
            int men = StackHelper.GetTotalMen(st);
            if (men == 0)
            {
                return 999999;
            }
            else if (men >= menNeeded)
            {
                return 1;
            }
            return Utils.DivideRoundingUp(menNeeded, men);
        }

        /// <summary>
        /// Loot is computed first, because it depends on the population and undamaged buildings
        /// that the later steps reduce. Flocks drop by the same count as population. Building
        /// damage uses the same seeded roll that GetBuildingsDamagedFromSacking previews. The sack
        /// resolves the capture choice and sets a fixed turmoil length.
        /// </summary>
        public static void SackSettlement(Settlement set, UnitStack st)
        {
            int loot = GetPotentialLootFromSacking(set, st);
            st.Player.AddMoney(IncomeSummary.Source.Loot, loot);
            int popKilled = GetPopulationKilledFromSacking(set, st);
            set.PopManager.RemovePopulation(popKilled);
            set.PopManager.RemoveFlocks(popKilled);
            UpdateWarRecordsForPopulationKilled(set, popKilled);
            st.Player.Stats.AddToValue(StatsRecorder.Stat.EnemyCiviliansKilled, popKilled);
            DamageBuildingsInSack(set, st, true);
            set.CaptureAction = SettlementCaptureAction.Resolved;
            set.TurmoilTurnsLeft = SettlementRules.TurnsTurmoilFromSacking;
            set.TerrorTracker.Surrendered = false;
            set.Unrest.UpdateForPopulation();
            set.Unrest.UpdateBuildingEffects();
        }

        /// <summary>
        /// Destroys the settlement in one go when GetTurnsToDestroy gives 1 and returns true. The
        /// population is read before DestroySettlement so that war records and stats get the full
        /// count. Otherwise it applies one turn of partial destruction, marks the settlement
        /// StartDestroying with destruction turmoil, and returns false.
        /// </summary>
        public static bool AttemptDestroySettlement(Settlement set, UnitStack st)
        {
            int turns = GetTurnsToDestroy(set, st);
            if (turns == 1)
            {
                // With terror tactics, a settlement that had surrendered clears destruction terror
                // and one that had not spreads it, before it is destroyed.
                if (st.Player.Capabilities.Has(CapabilityType.TerrorTactics))
                {
                    if (set.TerrorTracker.Surrendered)
                    {
                        TerrorTracker.ClearDestructionTerror(set, st.Player);
                    }
                    else
                    {
                        TerrorTracker.SpreadDestructionTerror(set, st.Player);
                    }
                }
                int tp = set.PopManager.TotalPopulation;
                PlayerMission.OnDestoyedSettlement(set, Player.Players[set.PreviousOwnerIndex]);
                DestroySettlement(set);
                UpdateWarRecordsForPopulationKilled(set, tp);
                st.Player.Stats.AddToValue(StatsRecorder.Stat.EnemyCiviliansKilled, tp);
                return true;
            }
            
            int men = StackHelper.GetTotalMen(st);
           
            // At least one inhabitant dies, but never the last: the count is clamped to population
            // minus 1. Example: 30 men at 5 men per population kills 6, but with population 4 only
            // 3 die. A population of 1 loses nobody.
            int popKilled = (int)(men / SettlementRules.MenNeededToDestroyPerPopulation);
            if (popKilled < 1)
            {
                popKilled = 1;
            }
            if (popKilled >= set.PopManager.TotalPopulation)
            {
                popKilled = set.PopManager.TotalPopulation - 1;
            }
            set.PopManager.RemovePopulation(popKilled);
            set.PopManager.RemoveFlocks(popKilled);
            UpdateWarRecordsForPopulationKilled(set, popKilled);
            st.Player.Stats.AddToValue(StatsRecorder.Stat.EnemyCiviliansKilled, popKilled);

            // Internal, non-virtual buildings are counted first because the per-building damage
            // chance divides the stack's overall chance among them.
            int damagableBuildings = 0;
            var facsCopy = new List<Facility>(set.Facilities);
            foreach (var f in facsCopy)
            {
                if (f.ExtBuilding != null)
                {
                    continue;
                }
                if (f.Type.IsVirtualBuilding)
                {
                    continue;
                }
                damagableBuildings += 1;
            }
            if (damagableBuildings > 0)
            {
                var rand = new FastRandom(st.UniqueID);
                // Each eligible building is destroyed with chance men / MenNeededToDestroyBuilding
                // / buildings. Example: 20 men, 10 needed per building and 4 buildings gives 0.5
                // each.
                float damageChance = men / SettlementRules.MenNeededToDestroyBuilding;
                damageChance /= damagableBuildings;
                foreach (var f in facsCopy)
                {
                    if (f.ExtBuilding != null)
                    {
                        continue;
                    }
                    if (f.Type.IsVirtualBuilding)
                    {
                        continue;
                    }
                    if (rand.NextFloat() < damageChance)
                    {
                        set.DestroyBuilding(f);
                    }
                }
            }
            set.Unrest.UpdateForPopulation();
            set.Unrest.UpdateBuildingEffects();
            set.CaptureAction = SettlementCaptureAction.StartDestroying;
            set.TurmoilTurnsLeft = SettlementRules.TurnsTurmoilFromDestruction;
            return false;
        }

        /// <summary>
        /// Ends the capture choice by occupying: Resolved, occupation turmoil, surrender flag
        /// cleared.
        /// </summary>
        public static void OccupySettlementCaptureChoice(Settlement set)
        {
            set.CaptureAction = SettlementCaptureAction.Resolved;
            set.TurmoilTurnsLeft = SettlementRules.TurnsTurmoilFromOccupation;
            set.TerrorTracker.Surrendered = false;
        }

        /// <summary>
        /// Rolls damage for each undamaged, internal, non-virtual building and returns how many
        /// were hit. Each chance is the men-to-needed ratio, capped at 1, times the rule rate for
        /// valuable (SackValue above 0) or worthless buildings. With applyDamage false nothing
        /// changes, which is how the preview works.
        /// </summary>
        static int DamageBuildingsInSack(Settlement set, UnitStack st, bool applyDamage)
        {
            var rand = new FastRandom(set.UniqueID);
            int buildingsDamaged = 0;
            int menNeeded = GetMenNeededToSack(set);
            int men = StackHelper.GetTotalMen(st);

            //Men needed can be lower than the men in the stack - 
            //in that case there will be no extra bonus after the required damage to buildings is reached.
            float portion = (float)men / (float)menNeeded;
            if (portion > 1.0f)
            {
                portion = 1.0f;
            }
            var facsCopy = new List<Facility>(set.Facilities);
            foreach (var f in facsCopy)
            {
                if (f.Type.IsVirtualBuilding)
                {
                    continue;
                }
                if (f.IsDamaged)
                {
                    continue;
                }
                if (f.ExtBuilding != null)
                {
                    continue;
                }
                var damageChance = portion;
                if (f.Type.SackValue > 0)
                {
                    damageChance *= SettlementRules.ValuableBuildingSackDamageChance;
                }
                else
                {
                    damageChance *= SettlementRules.WorthlessBuildingSackDamageChance;
                }
                if (rand.NextFloat() < damageChance)
                {
                    buildingsDamaged += 1;
                    if (applyDamage)
                    {
                        set.DamageBuilding(f);
                    }
                }
            }
            return buildingsDamaged;
        }

        /// <summary>
        /// Rolls a fixed damage chance for each undamaged, non-virtual building, and for external
        /// ones only when includeExternal is set. It returns the buildings hit and damages them
        /// only when applyDamage is set. The seed adds the current turn to the settlement ID, so
        /// rolls differ from turn to turn.
        /// </summary>
        public static List<Facility> FaciltiesDamagedWithDamageChance(Settlement set, float damageChance,
            bool includeExternal, bool applyDamage)
        {
            var rand = new FastRandom(set.UniqueID + GameController.CurrentTurn);
            var damaged = new List<Facility>();
            var facsCopy = new List<Facility>(set.Facilities);
            foreach (var f in facsCopy)
            {
                if (f.Type.IsVirtualBuilding)
                {
                    continue;
                }
                if (f.IsDamaged)
                {
                    continue;
                }
                if (!includeExternal && f.ExtBuilding != null)
                {
                    continue;
                }
                if (rand.NextFloat() < damageChance)
                {
                    damaged.Add(f);
                    if (applyDamage)
                    {
                        set.DamageBuilding(f);
                    }
                }
            }
            return damaged;
        }

        /// <summary>
        /// Men per internal, non-virtual building plus men per population, truncated and at least
        /// 1. The floor of 1 keeps the divisions in the loot and damage calculations from dividing
        /// by zero.
        /// </summary>
        static int GetMenNeededToSack(Settlement set)
        {
            int damageableBuildings = 0;
            foreach (var f in set.Facilities)
            {
                if (f.Type.IsVirtualBuilding)
                {
                    continue;
                }
                // don't damage external buildings
                if (f.ExtBuilding != null)
                {
                    continue;
                }
                damageableBuildings += 1;
            }
            var menNeeded = damageableBuildings * SettlementRules.MenNeededToSackBuilding;
            menNeeded += set.PopManager.TotalPopulation * SettlementRules.MenNeededToSackPerPopulation;
            int men = (int)menNeeded;
            if (men < 1)
            {
                men = 1;
            }
            return men;
        }

        /// <summary>
        /// Sum of SackValue over undamaged internal, non-virtual buildings plus population times
        /// loot per population. Already damaged buildings yield nothing.
        /// </summary>
        static int GetPotentialLootFromSacking(Settlement set)
        {
            int lootFromBuildings = 0;
            foreach (var f in set.Facilities)
            {
                if (f.Type.IsVirtualBuilding)
                {
                    continue;
                }
                if (f.ExtBuilding != null)
                {
                    continue;
                }
                if (f.IsDamaged)
                {
                    continue;
                }
                lootFromBuildings += f.Type.SackValue;
            }
            int lootFromPopulation = set.PopManager.TotalPopulation *
                SettlementRules.SackLootPerPopulation;

            return lootFromPopulation + lootFromBuildings;
        }

        /// <summary>
        /// Like GetMenNeededToSack but with destruction rates, at least 1 and then capped at the
        /// current population. Because the cap comes second, a population of 0 gives 0.
        /// </summary>
        static int GetMenNeededToDestroy(Settlement set)
        {
            int damageableBuildings = 0;
            foreach (var f in set.Facilities)
            {
                if (f.Type.IsVirtualBuilding)
                {
                    continue;
                }
                if (f.ExtBuilding != null)
                {
                    continue;
                }
                damageableBuildings += 1;
            }
            var menNeeded = damageableBuildings * SettlementRules.MenNeededToDestroyBuilding;
            menNeeded += set.PopManager.TotalPopulation * SettlementRules.MenNeededToDestroyPerPopulation;
            int men = (int)menNeeded;
            if (men < 1)
            {
                men = 1;
            }
            if (men > set.PopManager.TotalPopulation)
            {
                men = set.PopManager.TotalPopulation;
            }
            return men;
        }

        /// <summary>
        /// Credits the current owner's record against the previous owner with enemy population
        /// destroyed and debits the reverse record. A side is skipped when no war record exists.
        /// </summary>
        static void UpdateWarRecordsForPopulationKilled(Settlement set, int killed)
        {
            var oldOwner = Player.Players[set.PreviousOwnerIndex];
            var wr1 = set.Owner.Relations.GetWarRecord(oldOwner);
            if (wr1 != null)
            {
                wr1.EnemyPopulationDestroyed += killed;
            }

            var wr2 = oldOwner.Relations.GetWarRecord(set.Owner);
            if (wr2 != null)
            {
                wr2.OwnPopulationDestroyed += killed;
            }
        }

        /// <summary>
        /// Applies the roof tile level to every settlement of the player.
        /// </summary>
        internal static void ConvertAllToRoofTiles(Player player, int level)
        {
            foreach (var set in Settlement.OfPlayer(player))
            {
                set.SetRoofTiles(level);
            }
        }

        /// <summary>
        /// Applies the wall tech level to every settlement of the player.
        /// </summary>
        internal static void ConvertAllToWallTechLevel(Player player, int level)
        {
            foreach (var set in Settlement.OfPlayer(player))
            {
                set.SetWallTechLevel(level);
            }
        }

        /// <summary>
        /// Before an effect eer is added, removes existing effects of the same type, smallest
        /// Parameter first, until the total plus eer.Parameter fits maxAllowed or none are left.
        /// Example: existing 3 and 5, new 4, max 10: 12 is over, so 3 is removed, and 9 fits.
        /// Returns whether anything was removed. eer itself is not added here.
        /// </summary>
        internal static bool RemoveEventEffectsIfTooHigh(Settlement set, EventEffectRecord eer, float maxAllowed)
        {
            //Used to prevent enemy city unrest being too much
            bool removed = false;
            float current = GetTotalOfEffects(set, eer.Effect);
            if (current > 0)
            {
                var eers = set.EventEffects.FindAll(x => x.Effect == eer.Effect);
                while (current + eer.Parameter > maxAllowed)
                {
                    var remove = eers.FindBestMin(x => x.Parameter);
                    if (remove != null)
                    {
                        set.EventEffects.Remove(remove);
                        eers.Remove(remove);
                        current -= remove.Parameter;
                        removed = true;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Sums the Parameter of every event effect of the given type on the settlement; 0 when
        /// none.
        /// </summary>
        internal static float GetTotalOfEffects(Settlement set, EventEffectType eventEffectType)
        {
            //Used to prevent enemy city unrest being too much
            float tot = 0.0f;
            foreach (var eer in set.EventEffects)
            {
                if (eer.Effect == eventEffectType)
                {
                    tot += eer.Parameter;
                }
            }
            return tot;
        }

        /// <summary>
        /// Creates the settlement's avatar only when there is a current player, no avatar exists
        /// yet, and the square is explored by that player or fog of war is off.
        /// </summary>
        public static void CreateAvatarIfVisible(Settlement set)
        {
            if (GameController.CurrentPlayer == null)
            {
                return;
            }
            if (set.Avatar == null)
            {
                if (GameController.CurrentPlayer.Knowledge.Explored(set.Square) ||
                    !PlayerSettings.FogOfWar)
                {
                    set.CreateAvatar();
                }
            }
        }

        /// <summary>
        /// Same visibility rule for an external building, but without a check for an existing
        /// avatar.
        /// </summary>
        public static void CreateAvatarIfVisible(ExternalBuilding eb)
        {
            if (GameController.CurrentPlayer == null)
            {
                return;
            }
            if (GameController.CurrentPlayer.Knowledge.Explored(eb.Square) ||
                    !PlayerSettings.FogOfWar)
            {
                eb.CreateAvatar();
            }
        }

        /// <summary>
        /// Hexes outside the settlement whose distance to some covered hex is at most range. The
        /// search area is radius 1 + range around the centre, so covered hexes more than one hex
        /// from the centre are not fully searched around. Example: range 1 returns the ring
        /// touching the settlement's footprint.
        /// </summary>
        internal static List<SPos> GetHexesWithin(Settlement set, int range)
        {
            var covered = set.GetCoveredHexes();
            var inRange = new List<SPos>();

            foreach (var h in set.Square.GetHexesWithin(1 + range, SMap.CurWidth, SMap.CurHeight))
            {
                if (covered.Contains(h))
                {
                    continue;
                }
                if (covered.Exists(x => x.Distance(h) <= range))
                {
                    inRange.Add(h);
                }
            }
            return inRange;
        }

        /// <summary>
        /// Hexes whose nearest covered hex is exactly range away: some covered hex is at that
        /// distance and none is closer.
        /// </summary>
        internal static List<SPos> GetHexesAtRange(Settlement set, int range)
        {
            var covered = set.GetCoveredHexes();
            var atRange = new List<SPos>();

            foreach (var h in set.Square.GetHexesWithin(1 + range, SMap.CurWidth, SMap.CurHeight))
            {
                if (covered.Contains(h))
                {
                    continue;
                }
                if (covered.Exists(x => x.Distance(h) == range) &&
                    !covered.Exists(x => x.Distance(h) < range))
                {
                    atRange.Add(h);
                }
            }
            return atRange;
        }

        /// <summary>
        /// Smallest distance from pos to any covered hex, so a hex inside the settlement gives 0.
        /// Returns int.MaxValue when no hexes are covered.
        /// </summary>
        internal static int DistanceToSettlement(Settlement set, SPos pos)
        {
            int shortestDist = int.MaxValue;
            var covered = set.GetCoveredHexes();
            for (int i = 0; i < covered.Count; i++)
            {
                if (pos.Distance(covered[i]) < shortestDist)
                {
                    shortestDist = pos.Distance(covered[i]);
                }
            }
            return shortestDist;
        }

        /// <summary>
        /// Zero without pastoralism, otherwise settlerPop divided by FoodPerFlock, rounded down.
        /// Example: 5 population at 2 per flock gives 2 flocks. Founding, recruitment and
        /// cancellation all use it so that flocks move with population.
        /// </summary>
        internal static int FlocksPerSettlerPop(Player p, int settlerPop)
        {
            //for extra flocks need: pastoralism - city to have sufficient goats around, not extra necessary.
            if (!p.Capabilities.Has(CapabilityType.Pastoralism))
            {
                return 0;
            }
            int flocks = Mathf.FloorToInt(settlerPop / SettlementRules.FoodPerFlock);
            return flocks;
        }

        /// <summary>
        /// Sums TotalPopulation over all settlements of the player; 0 when it has none.
        /// </summary>
        internal static int GetTotalPopulation(Player p)
        {
            int tot = 0;
            foreach (var set in Settlement.OfPlayer(p))
            {
                tot += set.PopManager.TotalPopulation;
            }
            return tot;
        }

        /// <summary>
        /// True when the settlement has no walls or damaged wall sections, or any unit in the stack
        /// can breach the walls with burning gates allowed. With testDismounted, each unit's
        /// dismounted type is tried as well.
        /// </summary>
        internal static bool CanAttackSettlement(Settlement set, UnitStack st, bool testDismounted = false)
        {
            if (set.WallLevel == 0)
            {
                return true;
            }
            if (set.DamagedWallSections.Count > 0)
            {
                return true;
            }
            foreach (var u in st.Units)
            {
                if (CanBreachWalls(set, u.UnitType, u.ControllingPlayer, true))
                {
                    return true;
                }
                if (testDismounted && u.UnitType.DismountedUnitType != null)
                {
                    if (CanBreachWalls(set, u.UnitType.DismountedUnitType, u.ControllingPlayer, true))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool CanBreachWalls(Settlement set, GameUnit gu, bool includeBurningGate = false)
        {
            return CanBreachWalls(set, gu.UnitType, gu.ControllingPlayer, includeBurningGate);
        }

        /// <summary>
        /// A unit type breaches only through an ammo choice the attacker has the technology for.
        /// That choice must do fire damage when burning gates count, do fire damage against wall
        /// level 1, or do building damage with MaxHPCanDamage at least the wall's hit points. Units
        /// without missiles fail unless the settlement has no walls.
        /// </summary>
        internal static bool CanBreachWalls(Settlement set, UnitType ut, Player attacker, bool includeBurningGate)
        {
            if (set.WallLevel == 0)
            {
                return true;
            }
            if (!ut.HasMissiles)
            {
                return false;
            }
            foreach (var ele in ut.Elements)
            {
                if (ele.Projectile == null)
                {
                    continue;
                }
                foreach (var pt in ele.Projectile.AmmoChoices)
                {
                    if (!string.IsNullOrEmpty(pt.RequiredTechName))
                    {
                        if (!attacker.TechManager.HasTechnology(Technology.GetItem(pt.RequiredTechName)))
                        {
                            continue;
                        }
                    }
                    if (pt.FireDamage > 0 && includeBurningGate)
                    {
                        return true;
                    }
                    if (pt.FireDamage > 0 && set.WallLevel == 1)
                    {
                        return true;
                    }
                    //Fireball wood cannon otherwise can't capture from wood walls!
                    if (pt.BuildingDamage > 0 && pt.MaxHPCanDamage >= set.WallHitPoints)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when some stack within the settlement's CityMaxRange stands on a hex this
        /// settlement controls and belongs to a player that is not the owner, not an ally, and has
        /// no turns of peace left to keep.
        /// </summary>
        public static bool TestEnemyInTerritory(Settlement set)
        {
            int range = set.Capabilities.Level(CapabilityType.CityMaxRange);
            var nearby = UnitStack.Map.GetAllInRange(set.Square, range);
            foreach (var st in nearby)
            {
                if (st.Player == set.Owner)
                {
                    continue;
                }
                if (ControlMap.ControllingSettlement(st.LastMapPos) != set)
                {
                    continue;
                }
                if (DipHelper.IsAlly(st.Player, set.Owner))
                {
                    continue;
                }
                if (st.Player.Relations.TurnsToKeepPeace(set.Owner) != 0)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the hex where new ships of this settlement appear, or (-1, -1) when it has no
        /// facility with the naval pool's capability.
        /// </summary>
        public static SPos FindNavalRecruitmentPosition(Settlement set)
        {
            if (navalRecruitmentPool == null)
            {
                navalRecruitmentPool = SettlementRules.RecruitmentPools.Find(x => x.IsNaval);
            }
            var fac = set.Facilities.Find(x => x.Type.Has(navalRecruitmentPool.Capability));
            if (fac != null)
            {
                // The naval facility is taken to sit outside the town, in an external building
                // beside a port's water. New ships appear on that water.
                return fac.ExtBuilding.Square.Neighbours(SMap.CurWidth, SMap.CurHeight).Find(n => SMap.Current.GetTerrain(n).AllowAdjacentPort);
            }
            return new SPos(-1, -1);
        }

        /// <summary>
        /// For each settlement not in turmoil, tries to pay for the head item of the internal queue
        /// and then of the external queue. It warns the owner whenever a head item is still unpaid
        /// after the attempt. Only head items are paid; later items wait their turn.
        /// </summary>
        public static void AttempToPayForQueuedItems()
        {
            foreach (var set in Settlement.Settlements)
            {
                if (set.TurmoilTurnsLeft > 0)
                {
                    continue;
                }
                var iq = set.InternalBuildQueue;
                if (iq.Items.Count > 0 && !iq.Items[0].PaidFor)
                {
                    iq.PayForHeadItem();
                    if (!iq.Items[0].PaidFor)
                    {
                        InformPlayerOfStalledQueueItem(set, iq);
                    }
                }
                var eq = set.ExternalBuildQueue;
                if (eq.Items.Count > 0 && !eq.Items[0].PaidFor)
                {
                    eq.PayForHeadItem();
                    if (!eq.Items[0].PaidFor)
                    {
                        InformPlayerOfStalledQueueItem(set, eq);
                    }
                }
            }
        }

        /// <summary>
        /// Warns only human owners. A queued building gets a construction message, and an
        /// improvement gets an improvement progress message for its hex.
        /// </summary>
        static void InformPlayerOfStalledQueueItem(Settlement set, Irrelevant.Assets.Scripts.CoreGame.Settlements.BuildingQueue bq)
        {
            if (set.Owner.IsHuman)
            {
                var qi = bq.Items[0];
                if (bq.Items[0].Building != null)
                {
                    var ev = new ConstructionCompleteMessage(set,
                        bq.Items[0].Building,
                        TextManager.Translate("Imp Building Stalled"),
                        TextManager.Translate("Imp Stalled Money Message"));
                    set.Owner.AddMessage(ev);
                }
                else
                {
                    var ev = new ImprovementProgressMessage(set, qi.ImprovementType,
                        qi.Pos,
                        TextManager.Translate("Imp Stalled Title"),
                        TextManager.Translate("Imp Stalled Money Message"));
                    set.Owner.AddMessage(ev);
                }
            }
        }

        /// <summary>
        /// Nearest settlement on an explored square, using hex distance to pos. Equal distances go
        /// to the larger population. Returns null when the player has explored none.
        /// </summary>
        public static Settlement GetNearestKnownSettlement(Player p, SPos pos)
        {
            Settlement nearest = null;
            int nearestDist = int.MaxValue;
            foreach (var set in Settlement.Settlements)
            {
                if (!p.Knowledge.Explored(set.Square))
                {
                    continue;
                }
                int dist = set.Square.Distance(pos);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = set;
                }
                //Prefer bigger in tiebreak.
                else if (dist == nearestDist && set.PopManager.TotalPopulation > nearest.PopManager.TotalPopulation)
                {
                    nearestDist = dist;
                    nearest = set;
                }
            }
            return nearest;
        }
    }
}
