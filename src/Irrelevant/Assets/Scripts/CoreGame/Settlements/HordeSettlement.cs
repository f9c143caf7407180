/*
 * Tracks nomadic horde settlements, each pairing a horde unit with the settlement it founds, and
 * moves them between an on-map (unpacked) state and an off-map (packed) state. The turn helpers
 * drive the cycle: moving unpacked hordes are packed up, stopped packed hordes that are allowed to
 * found are unpacked, and packed hordes with a settlement take attrition. Packed settlements are
 * removed from the map but kept in a static list so they can be placed again with their population
 * and buildings. Object links are not serialized; on save the stored unique IDs go with the lists,
 * and on load the links are found again from those IDs.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    public class HordeSettlement
    {
        /// <summary>
        /// Global registry of every horde record. Lookups match by unit or settlement reference, so
        /// each unit or settlement should appear in at most one record.
        /// </summary>
        public static List<HordeSettlement> HordeSettlements = new List<HordeSettlement>();
        /// <summary>
        /// Settlements taken off the map while their horde travels. Unpack looks them up here, and
        /// LoadGame uses this list to restore links for packed records.
        /// </summary>
        private static List<Settlement> packedSettlements = new List<Settlement>();
        /// <summary>
        /// Player index saved with the record; LoadGame uses it to pick the player whose units are
        /// searched for the horde unit.
        /// </summary>
        public int OwnerIndex;
        public bool PackedUp = true;
        /// <summary>
        /// Unique ID of the settlement, or -1 if none was ever set. Setting the property to null
        /// leaves the old ID in place.
        /// </summary>
        private int settlementID = -1;
        private int hordeUnitID = -1;
        /// <summary>
        /// Set on unpack if a road ran through the hex, so Packup can put the road back once the
        /// settlement leaves.
        /// </summary>
        private bool needToReplaceRoad;

        /// <summary>
        /// Live links are rebuilt from the stored IDs in LoadGame.
        /// </summary>
        [NonSerialized] private Settlement _settlement;
        [NonSerialized] private GameUnit _hordeUnit;
        
        protected HordeSettlement()
        {
        }

        public Settlement Settlement
        {
            get { return _settlement; }
            set
            {
                _settlement = value;
                if (value != null)
                {
                    settlementID = value.UniqueID;
                }
            }
        }

        public GameUnit HordeUnit
        {
            get { return _hordeUnit; }
            set
            {
                _hordeUnit = value;
                if (value != null)
                {
                    hordeUnitID = value.UniqueID;
                }
            }
        }

        /// <summary>
        /// Registers a new travelling horde with no settlement yet, owned by the unit's current
        /// player. A unit without the horde capability only logs an error and is still registered.
        /// </summary>
        public static void Create(GameUnit gu)
        {
            if (!gu.UnitType.Has(CapabilityType.TravellingHorde))
            {
                MyDebug.Error("Settlements", "Creating a horde settlement from a unit that isn't a horde");
            }
            var hordeSet = new HordeSettlement();
            hordeSet.HordeUnit = gu;
            HordeSettlements.Add(hordeSet);
            hordeSet.OwnerIndex = gu.Stack.Player.Index;
        }

        /// <summary>
        /// Called when a settlement is destroyed. The horde unit is taken out of its stack; if
        /// other units remain they are rearranged and any visible avatar is rebuilt to show the new
        /// contents, otherwise the empty stack is destroyed.
        /// </summary>
        public static void OnDestroyed(Settlement set)
        {
            HordeSettlement hordeSettlement = HordeSettlements.Find(x => x.Settlement == set);
            if (hordeSettlement == null)
                return;
            HordeSettlements.Remove(hordeSettlement);
            UnitStack stack = hordeSettlement._hordeUnit.Stack;
            stack.RemoveUnit(hordeSettlement.HordeUnit, true, false);
            if (stack.NumUnits > 0)
            {
                stack.ArrangeUnits();
                if (stack.Avatar != null)
                {
                    stack.ReleaseAvatar();
                    stack.CreateAvatar();
                }
            }
            else
            {
                stack.Destroy();
            }
        }

        /// <summary>
        /// Called when the horde unit dies. The settlement is told, with the packed state passed
        /// along, and its list entry and garrison avatar are refreshed before the record is
        /// dropped.
        /// </summary>
        public static void OnDestroyed(GameUnit gu)
        {
            HordeSettlement record = HordeSettlements.Find(x => x.HordeUnit == gu);
            if (record == null)
                return;
            if (record.Settlement != null)
            {
                record.Settlement.AssociatedHordeDestroyed(record.PackedUp);
                ListDisplay.UpdateSettlement(record.Settlement);
                UnitStack stack = record.Settlement.GarrisonStack;
                if (stack != null && stack.Avatar != null)
                {
                    stack.ReleaseAvatar();
                    stack.CreateAvatar();
                }
            }
            HordeSettlements.Remove(record);
        }

        /// <summary>
        /// Transfers a packed horde to a new owner, along with its settlement if one exists. An
        /// unpacked horde logs an error but is still transferred.
        /// </summary>
        public static void OnChangingSides(GameUnit gu, Player newOwner)
        {
            HordeSettlement record = HordeSettlements.Find(x => x.HordeUnit == gu);
            if (record == null)
                return;
            if (!record.PackedUp)
            {
                MyDebug.Error("Units", "Changing ownership of horde settlement that isn't packed up");
            }

            record.OwnerIndex = newOwner.Index;
            if (record.Settlement != null)
                record.Settlement.ChangeOwner(newOwner, false);
        }

        /// <summary>
        /// Packs up every unpacked horde whose stack has a path set, which is taken to mean it is
        /// moving. Packup does not change HordeSettlements, so the foreach is not disturbed.
        /// </summary>
        public static void RemoveAllMovingHordeSettlements()
        {
            foreach (HordeSettlement record in HordeSettlements)
            {
                if (record.HordeUnit == null || record.HordeUnit.Stack == null)
                {
                    MyDebug.Error("Settlements", "Horde with no unit or stack found ");
                    continue;
                }
                if (record.PackedUp)
                    continue;
                if (record.HordeUnit.Stack.HexPath == null)
                    continue;
                record.Packup();
            }
        }

        /// <summary>
        /// Unpacks each packed horde whose stack has not been in battle and whose last map position
        /// allows founding. Records with no unit are skipped here and then removed after the loop,
        /// because removing from a List during foreach would throw.
        /// </summary>
        public static void CreateStoppedHordeSettlements()
        {
            foreach (HordeSettlement record in HordeSettlements)
            {
                if (!record.PackedUp)
                    continue;
                if (record.HordeUnit == null)
                {
                    MyDebug.Error("Settlements", "Horde settlement without unit found " + (record.Settlement != null ? record.Settlement.Name : string.Empty));
                    continue;
                }
                bool canFound = !record.HordeUnit.Stack.BeenInBattle &&
                                SettlementHelper.CanFoundSettlement(record.HordeUnit.Stack.Player,
                                                                    record.HordeUnit.Stack.LastMapPos, null);
                if (!canFound)
                    continue;
                record.Unpack();
            }
            HordeSettlements.RemoveAll(x => x.HordeUnit == null);
        }

        /// <summary>
        /// Applies attrition only to packed hordes that already own a settlement; a horde that has
        /// never founded one has no population to lose.
        /// </summary>
        public static void DoAttritionForPackedHordes()
        {
            foreach (HordeSettlement record in HordeSettlements)
            {
                if (!record.PackedUp)
                    continue;
                if (record.Settlement == null)
                    continue;
                record.DoAttrition();
            }
        }

        /// <summary>
        /// Folds a horde into an existing settlement. The horde's own settlement is told its horde
        /// is gone before the self-merge check, so merging into its own settlement only sends that
        /// notice and transfers nothing.
        /// </summary>
        public static void MergeIntoSettlement(GameUnit gu, Settlement otherSet)
        {
            HordeSettlement hordeSettlement = HordeSettlements.Find(x => x._hordeUnit == gu);
            if (hordeSettlement == null)
            {
                MyDebug.Error("Settlements", "Can't find horde settlement for horde unit ");
                return;
            }

            if (hordeSettlement.Settlement != null)
                hordeSettlement.Settlement.AssociatedHordeDestroyed(hordeSettlement.PackedUp);
           
            if (otherSet == hordeSettlement.Settlement)
                return;
            
            Settlement set = hordeSettlement.Settlement;
            if (set != null)
            {
                // Population and flocks move across in full. Each real building moves across
                // unless the target already has its base type or an upgrade of it, or has no space
                // for it.
                otherSet.PopManager.AddPopulation(set.PopManager.TotalPopulation);
                otherSet.PopManager.AddFlocks(set.PopManager.Flocks);
                foreach (Facility fac in set.Facilities)
                {
                    if (fac.Type.IsVirtualBuilding)
                        continue;
                    BuildingType bt = fac.Type;
                    // Upgraded buildings are reduced to their base type for the duplicate and
                    // space checks, but the original upgraded type is what gets added.
                    if (bt.BuildingLevel != 0)
                        bt = bt.BaseType;
                    if (otherSet.Facilities.Exists(x => x.Type == bt || x.Type.IsUpgradeTo(bt)))
                        continue;
                    if (!otherSet.HasSpaceForBuilding(bt, true))
                        continue;
                    otherSet.AddBuilding(fac.Type);
                    // If the target had the same building queued, that queue entry is dropped so
                    // it is not built a second time.
                    BuildingQueue.QueueItem qi = otherSet.InternalBuildQueue.Items.Find(x => x.Building == fac.Type);
                    if (qi != null)
                        otherSet.InternalBuildQueue.Remove(qi, false);

                }
            }
            else
            {
                // A horde that never founded a settlement brings the unit type's full population
                // cost. Under pastoralism it also brings flocks: for example, 10 people with 4
                // labour per grazed hex gives floor(2.5) = 2 flocks.
                int numPeople = gu.UnitType.PopulationCost;
                otherSet.PopManager.AddPopulation(numPeople);
                if (otherSet.Owner.Capabilities.Has(CapabilityType.Pastoralism))
                {
                    int numFlocks = Mathf.FloorToInt(numPeople / SettlementRules.LaborNeededPerGrazedHex);
                    otherSet.PopManager.AddFlocks(numFlocks);
                }
            }
            // Labour and unrest are recomputed last so they reflect the added population and
            // buildings.
            otherSet.PopManager.AllocateLabour();
            otherSet.Unrest.UpdateBuildingEffects();
            otherSet.Unrest.UpdateForPopulation();
        }

        /// <summary>
        /// Turns a horde settlement into a permanent one. The flag is cleared before the lookup, so
        /// it is cleared even when no record is found. The horde unit is then removed from the
        /// garrison and the stack is rearranged.
        /// </summary>
        public static void ConvertToFixedSettlement(Settlement set)
        {
            set.IsHordeSettlement = false;
            HordeSettlement record = HordeSettlements.Find(x => x.Settlement == set);
            if (record == null)
            {
                MyDebug.Error("Settlements", "Can't find horde record for settlement " + set.Name);
                return;
            }
            ListDisplay.UpdateSettlement(record.Settlement);
            HordeSettlements.Remove(record);
            UnitStack stack = record.HordeUnit.Stack;
            stack.RemoveUnit(record.HordeUnit, true, false);
            stack.ArrangeUnits();
            if (stack.Avatar != null)
            {
                stack.ReleaseAvatar();
                stack.CreateAvatar();
            }
        }

        /// <summary>
        /// Turns a fixed settlement into an unpacked horde settlement, creating a horde unit in the
        /// settlement square when none is given. Returns false if the checks fail or no unit can be
        /// made.
        /// </summary>
        public static bool ConvertToHordeSettlement(Settlement set, GameUnit gu = null)
        {
            if (!CanConvertToHordeSettlement(set))
                return false;
            if (gu == null)
            {
                UnitType ut = null;
                // Every horde-capable type whose static requirements the owner meets is tested,
                // and the last match in dictionary order is kept.
                foreach (UnitType unitType in UnitType.Types.Values)
                {
                    if (unitType.Has(CapabilityType.TravellingHorde) && 
                        unitType.StaticRequirements.Met(set.Owner))
                            ut = unitType;
                }
                
                if (ut == null)
                {
                    MyDebug.Error("Settlements", "Unable to find horde type unit for player " + set.Owner.Faction.ID);
                    return false;
                }

                gu = StackHelper.CreateUnit(set.Owner, set.Square, ut, set.UniqueID, 1);
                if (gu == null)
                {
                    MyDebug.Error("Settlements", "Unable to create horde unit for settlement " + set.Name);
                    return false;
                }
            }

            // A unit that is already registered reuses its record instead of getting a duplicate.
            HordeSettlement record = HordeSettlements.Find(x => x.HordeUnit == gu);
            if (record == null)
            {
                record = new HordeSettlement();
                record.HordeUnit = gu;
                HordeSettlements.Add(record);
            }

            record.OwnerIndex = gu.Stack.Player.Index;
            record.Settlement = set;
            record.PackedUp = false;
            set.IsHordeSettlement = true;
            // The avatar is rebuilt so the garrison shows the new horde unit.
            if (set.GarrisonStack.Avatar != null)
            {
                set.GarrisonStack.ReleaseAvatar();
                set.GarrisonStack.CreateAvatar();
            }
            // Queues for work outside the town are cleared because a horde cannot keep them.
            // Internal build items not allowed for hordes are collected with FindAll first, so the
            // queue is not changed while it is being searched.
            if (set.FarmImprovementQueue.Items.Count > 0)
                set.FarmImprovementQueue.Clear();
            if (set.ClearanceImprovementQueue.Items.Count > 0)
                set.ClearanceImprovementQueue.Clear();
            if (set.RoadImprovementQueue.Items.Count > 0)
                set.RoadImprovementQueue.Clear();
            if (set.ExternalBuildQueue.Items.Count > 0)
                set.ExternalBuildQueue.Clear();
            if (set.InternalBuildQueue.Items.Exists(x => !x.Building.AllowedForHorde))
            {
                List<BuildingQueue.QueueItem> removedItems = set.InternalBuildQueue.Items.FindAll(x => !x.Building.AllowedForHorde);
                foreach (BuildingQueue.QueueItem qi in removedItems)
                {
                    set.InternalBuildQueue.Remove(qi, true);
                }
            }
            // Farm improvements need no clearing here because the conversion check already
            // requires there to be none.
            set.ClearanceImprovements.Clear();
            set.RoadImprovements.Clear();
            return true;
        }

        public static bool CanConvertToHordeSettlement(Settlement set)
        {
            return ReaonCannotConvertToHordeSettlement(set) == null;
        }

        /// <summary>
        /// Returns the translated reason for the first failed check, or null when conversion is
        /// allowed. The check order decides which message is shown. A garrison of 8 units has no
        /// room to add the horde unit.
        /// </summary>
        public static string ReaonCannotConvertToHordeSettlement(Settlement set)
        {
            if (set.GarrisonStack.NumUnits == 8)
                return TextManager.Translate("UI CC No Room For Horde Unit");
            if (set.PopManager.Flocks == 0)
                return TextManager.Translate("UI CC No Flocks");
            if (set.FarmImprovements.Count != 0)
                return TextManager.Translate("UI CC Farms");
            if (set.Facilities.Exists(x => !x.Type.AllowedForHorde))
                return TextManager.Translate("UI CC Non Horde Buildings");
            if (set.SettlementDescription.Level != 0)
                return TextManager.Translate("UI CC Not Town");
            return null;
        }
        
        /// <summary>
        /// Also resets the name counter, so default horde names start again from 1.
        /// </summary>
        public static void ClearForNewGame()
        {
            HordeSettlements.Clear();
            packedSettlements.Clear();
            numHordesCreated = 0;
        }

        /// <summary>
        /// Builds a tooltip. A horde with no settlement shows unit-based population and the flocks
        /// that population would yield. A settled horde shows its settlement's stats, its
        /// non-virtual buildings and how many buildings are queued. An unknown unit gives an empty
        /// string.
        /// </summary>
        public static string GetToolTipForTravellingHorde(GameUnit gu)
        {
            HordeSettlement record = HordeSettlements.Find(x => x.HordeUnit == gu);
            if (record == null)
                return string.Empty;
            if (record.Settlement == null)
            {
                int pop = GetHordePopulation(gu);
                string tt = TextManager.Translate("TT Unnamed Horde") + "\n"
                            + TextManager.TranslateFormatted("TT Moving Horde Stats", pop,
                                                             SettlementHelper.FlocksPerSettlerPop(gu.Stack.Player, pop));
                return tt;
            }
            else
            {
                Settlement set = record.Settlement;
                string tt = set.Name + "\n" + TextManager.TranslateFormatted("TT Moving Horde Stats", set.PopManager.TotalPopulation, set.PopManager.Flocks);
                foreach (Facility fac in set.Facilities)
                {
                    if (fac.Type.IsVirtualBuilding)
                        continue;
                    tt += "\n" + fac.Type.ScreenName;
                }
                if (set.InternalBuildQueue.Items.Count > 0)
                {
                    tt += "\n" + TextManager.TranslateFormatted("TT Horde Buildings under Construction", set.InternalBuildQueue.Items.Count);
                }
                return tt;
            }
        }

        /// <summary>
        /// Full population cost if more than half the unit's elements are alive, otherwise half,
        /// rounded down by integer division. For example, with 10 elements at full strength and a
        /// cost of 15: 6 alive gives 15, while 5 alive gives 7.
        /// </summary>
        public static int GetHordePopulation(GameUnit gu)
        {
            return gu.NumLiveElements > gu.NumElementsFullStrength / 2 ? gu.UnitType.PopulationCost : gu.UnitType.PopulationCost / 2;
        }

        public static Settlement GetSettlement(GameUnit gu)
        {
            HordeSettlement hordeSet = HordeSettlements.Find(x => x.HordeUnit == gu);
            return hordeSet != null ? hordeSet.Settlement : null;
        }

        /// <summary>
        /// The live list references are stored in the saved game, not copies.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.HordeSettlements = HordeSettlements;
            sg.packedSettlement = packedSettlements;
            sg.numHordesCreated = numHordesCreated;
        }

        /// <summary>
        /// Restores the lists and then rebuilds each record's object links from the stored IDs.
        /// Packed settlements are searched in the packed list because they are off the map;
        /// unpacked ones are searched through Settlement.FindFromID.
        /// </summary>
        public static void LoadGame(SavedGame sg)
        {
            numHordesCreated = sg.numHordesCreated;
            // A save with no horde list starts both lists empty.
            if (sg.HordeSettlements == null)
            {
                HordeSettlements = new List<HordeSettlement>();
                packedSettlements = new List<Settlement>();
            }
            else
            {
                HordeSettlements = sg.HordeSettlements;
                packedSettlements = sg.packedSettlement;
                foreach (HordeSettlement hs in HordeSettlements)
                {
                    if (hs.PackedUp)
                    {
                        // An ID of -1 on a packed record means the horde never founded a
                        // settlement, so there is nothing to resolve.
                        if (hs.settlementID != -1)
                        {
                            hs._settlement = packedSettlements.Find(x => x.UniqueID == hs.settlementID);
                            if (hs._settlement == null)
                            {
                                MyDebug.Error("Serialization", "Packed settlement not found for horde");
                            }
                        }
                    }
                    else
                    {
                        hs._settlement = Settlement.FindFromID(hs.settlementID, false);
                        if (hs._settlement == null)
                        {
                            MyDebug.Error("Serialization", "Settlement not found for horde settlement");
                        }
                    }
                    // The unit is searched for among the saved owner's units, and the packed flag
                    // is passed to that search.
                    hs._hordeUnit = StackHelper.FindUnitByID(Player.Players[hs.OwnerIndex], hs.hordeUnitID, hs.PackedUp);
                    if (hs._hordeUnit == null)
                    {
                        MyDebug.Error("Serialization", "Unable to find unit for horde " + (hs._settlement != null ? hs._settlement.Name : string.Empty));
                    }
                }
            }
            // Each packed settlement gets its own load callback here, after every horde link has
            // been restored.
            foreach (Settlement set in packedSettlements)
            {
                set.OnGameLoaded(sg);
            }
        }

        /// <summary>
        /// Places the horde as a settlement at its stack's last map position. A first stop founds a
        /// new settlement, makes the horde stack its garrison and gives it the next default name. A
        /// later stop takes the packed settlement out of the packed list and rebuilds its
        /// territory, land, food, labour, unrest, trade and visibility.
        /// </summary>
        private void Unpack()
        {
            SPos pos = HordeUnit.Stack.LastMapPos;
            // The road flag is read before founding, so Packup can restore a road that was on this
            // hex.
            needToReplaceRoad = RoadNetwork.Map[pos];
            
            PackedUp = false;

            if (Settlement == null)
            {
                Settlement = SettlementHelper.FoundSettlement(HordeUnit.Stack, HordeUnit, true);
                Settlement.IsHordeSettlement = true;
                MakeHordeStackGarrison();
                Settlement.Name = GetNextHordeName();
            }
            else
            {
                // Put the settlement back on the map and fix some things up that get
                // messed up when a new settlement is created
                packedSettlements.Remove(Settlement);
                Settlement.PlaceOnMap(HordeUnit.Stack.LastMapPos);
                SettlementHelper.SetInitialTerritory(Settlement);
                SettlementHelper.ClearLandAroundSettlement(Settlement);
                Settlement.PopManager.UpdateFoodProductionHexes();
                Settlement.PopManager.AllocateLabour();
                MakeHordeStackGarrison();
                // A player with no capital gets this settlement as the new one.
                if (Settlement.Owner.Capital == null)
                    Settlement.Owner.ChangeCapital(Settlement);
                Settlement.Unrest.UpdateAfterFounding();
                Settlement.TradeManager.CheckNewOutgoingRoutes();
                TradeManager.CheckNewIncomingLandRoutes(Settlement);
                Settlement.TradeManager.OnResourceAcquired();
                MapEncounterInstance.RemoveEncountersNearNewCity(pos);
                SettlementHelper.CreateAvatarIfVisible(Settlement);
                Achievement.OnHordeSettlementMoved(Settlement);
            }
        }

        /// <summary>
        /// Makes the horde's stack the settlement garrison. Any previous garrison stack is
        /// destroyed only after the swap, so the settlement never points at a destroyed stack.
        /// </summary>
        private void MakeHordeStackGarrison()
        {
            UnitStack temp = Settlement.GarrisonStack;
            Settlement.GarrisonStack = HordeUnit.Stack;
            HordeUnit.Stack.MakeIntoGarrisionStack(Settlement);
            if (temp != null)
                temp.Destroy();
        }

        /// <summary>
        /// Takes the settlement off the map and stores it in the packed list, keeping the same
        /// settlement object for the next Unpack.
        /// </summary>
        private void Packup()
        {
            if (PackedUp)
            {
                MyDebug.Error("Settlements", "Attempting to pack up settlement that is already packed up");
                return;
            }
            if (Settlement == null)
            {
                MyDebug.Error("Settlements", "Attempting to pack up horde that doesn't have a settlement");
                return;
            }
            PackedUp = true;

            Player player = Settlement.Owner;
            // Claimed resources and garrison units are copied first, because removing the garrison
            // and the settlement changes the originals.
            List<MapResourceInstance> releasedResources = new List<MapResourceInstance>(Settlement.Territory.ClaimedResources);
            List<GameUnit> revivedUnits = new List<GameUnit>(Settlement.GarrisonStack.Units);
            
            StackHelper.RemoveUnitsAndDestroyStack(Settlement.GarrisonStack);
            Settlement.Remove();
            packedSettlements.Add(Settlement);
            Settlement.GarrisonStack = null;
            
            if (revivedUnits.Count > 0)
            {
                // Units from the garrison list are put into a new stack on the vacated square.
                StackHelper.CreateStack(revivedUnits, player, Settlement.Square, null);
            }
            // Every stack in the horde's hex is unhidden now that no settlement is there.
            var stacksInHex = UnitStack.Map.GetAll(HordeUnit.Stack.LastMapPos);
            foreach (UnitStack stack in stacksInHex)
            {
                StackHelper.UnhideAllUnits(stack);
            }
            // If this was the capital, a new one is chosen. Released resources are then handed out
            // again, and a road is restored if the hex had one before unpacking.
            if (player.Capital == Settlement)
                player.FindNewCapital();
            SettlementHelper.ReallocteResources(releasedResources);
            if (needToReplaceRoad)
            {
                RoadNetwork.AddRoad(Settlement.Square);
            }
        }

        private void DoAttrition()
        {
            if (Settlement == null)
                return;
            // Attrition is worked out from the horde's current position, not from where the
            // settlement last stood.
            Settlement.PopManager.DoPackedHordeAttrition(HordeUnit.Stack.LastMapPos);
        }

        /// <summary>
        /// Counts default names handed out; it is saved and loaded with the game so names keep
        /// counting up across sessions.
        /// </summary>
        private static int numHordesCreated;
        private static string GetNextHordeName()
        {
            numHordesCreated++;
            return TextManager.TranslateFormatted("HS Horde Settlement Default Name", numHordesCreated);
        }
    }
}
