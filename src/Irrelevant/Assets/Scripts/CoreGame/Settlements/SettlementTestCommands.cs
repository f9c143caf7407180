/*
 * Registers debugging console commands that change the selected settlement: its buildings,
 * population, local unrest, rebellions, bandits, destruction, repair and terror level. Every
 * handler takes the argument text and returns a bool. On false, msg says why and nothing has been
 * changed; on true, msg holds a confirmation. The target comes from GetSelectedSettlement, which
 * reads UI state. Most handlers end by refreshing the settlement screen when it is open, the list
 * display, or both, so the shown figures follow the change.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {
    public static class SettlementTestCommands {
        /// <summary>
        /// Each entry pairs a command name and its help text with the handler the console calls for
        /// it.
        /// </summary>
        public static void RegisterCommands() {
            CommandManager.AddCommand("AddBuilding", "Add a building to the selected settlement\nUsage AddBuilding BuildingType", CmdAddBuilding);
            CommandManager.AddCommand("DestroyBuilding", "Destroy a building in the selected settlement\nUsage DestroyBuilding BuildingType", CmdDestroyBuilding);
            CommandManager.AddCommand("UpgradeBuilding", "Upgrade a building in the selected settlement\nUsage UpgradeBuilding BuildingType", CmdUpgradeBuilding);
            CommandManager.AddCommand("SetPopulation", "Set the population of selected settlement\nUsageSetPopulation value", CmdSetPopulation);
            CommandManager.AddCommand("SetNobleLocalUnrest", "Set noble local unrest in the selected settlement\nUsage SetNobleLocalUnrest value", CmdSetNobleLocalUnrest);
            CommandManager.AddCommand("SetPeasantLocalUnrest", "Set peasant local unrest in the selected settlement\nUsage SetPeasantLocalUnrest value", CmdSetPeasantLocalUnrest);
            CommandManager.AddCommand("ForceNobleRebellion", "Force nobles in selected settlement to rebel\nUsage ForceNobleRebellion", CmdForceNobleRebellion);
            CommandManager.AddCommand("ForcePeasantRebellion", "Force peasants in selected settlement to rebel\nUsage ForcePeasantRebellion", CmdForcePeasantRebellion);
            CommandManager.AddCommand("CreateBandits", "Create a new stack of bandits near the selected settlement\nUsage CreateBandits", CmdCreateBandits);
            CommandManager.AddCommand("DestroySettlement", "Destroy the selected settlement\nUsage DestroySettlement", CmdDestroySettlement);
            CommandManager.AddCommand("AddPop", "Add population to the selected settlement\nUsage AddPop NumberToAdd", CmdAddPopulation);
            CommandManager.AddCommand("RepairSettlement", "Repairs the walls and buildings in a selected settlement\nUsage Repair", CmdRepair);

			CommandManager.AddCommand("SetTerrorLevel", "Sets the terror level to the given number", CmdSetTerrorLevel);
        }

        /// <summary>
        /// Checks run in order: building ID, then selection, then a free slot. The building is
        /// added only when all three pass, and UpdateBuildingEffects on the settlement's Unrest
        /// follows at once, as in the other building commands.
        /// </summary>
        private static bool CmdAddBuilding(string args, out string msg) {
            // The whole argument string is taken as the building ID, and a null result is reported
            // as an unknown type.
            BuildingType bt = BuildingType.IDToType(args);

            if (bt == null) {
                msg = "Unknown building type";
                return false;
            }

            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
                msg = "Need to select a settlement";
                return false;
            }

            if (!sel.HasSpaceForBuilding(bt, false)) {
                msg = "No suitable slot free";
                return false;
            }

            sel.AddBuilding(bt);
            sel.Unrest.UpdateBuildingEffects();

            if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
	            CityCommon.UpdateDetails();
            }
            ListDisplay.UpdateMessagesIfPlayerTurn();

            msg = bt.ID + " Added";
            return true;
        }

        private static bool CmdDestroyBuilding(string args, out string msg) {
            BuildingType bt = BuildingType.IDToType(args);

            if (bt == null) {
                msg = "Unknown building type";
                return false;
            }

            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
                msg = "Need to select a settlement";
                return false;
            }

            // Only the first facility whose Type matches is destroyed; others of the same type
            // stay.
            Facility f = sel.Facilities.Find(x => x.Type == bt);
            if (f == null) {
                msg = "Settlement has no such building";
                return false;
            }

            sel.DestroyBuilding(f);
            sel.Unrest.UpdateBuildingEffects();

	        if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
		        CityCommon.UpdateDetails();
	        }
	        ListDisplay.UpdateMessagesIfPlayerTurn();

            msg = bt.ID + " destroyed";
            return true;
        }

        private static bool CmdUpgradeBuilding(string args, out string msg) {
            BuildingType bt = BuildingType.IDToType(args);

            if (bt == null) {
                msg = "Unknown building type";
                return false;
            }

            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
                msg = "Need to select a settlement";
                return false;
            }

            // Same flow as CmdAddBuilding, but the slot test is CanPlaceUpgrade and the change is
            // UpgradeBuilding.
            if (!sel.CanPlaceUpgrade(bt)) {
                msg = "Nothing suitable to upgrade or slot too small";
                return false;
            }

            sel.UpgradeBuilding(bt);
            sel.Unrest.UpdateBuildingEffects();

            if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
                CityCommon.UpdateDetails();
            }
            ListDisplay.UpdateMessagesIfPlayerTurn();

            msg = bt.ID + " Added as upgrade";
            return true;
        }

        /// <summary>
        /// Sets an absolute total by adding its difference from the current total, which is
        /// negative when lowering. Only the upper bound is clamped: with MaxPopulation 50, a total
        /// of 20 and args 80, the value becomes 50 and 30 is added.
        /// </summary>
        private static bool CmdSetPopulation(string args, out string msg) {
            int newPopulation;

            if (!CommandManager.TryReadInt(ref args, out newPopulation)) {
                msg = "Invalid population number";
                return false;
            }

            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
                msg = "Need to select a settlement";
                return false;
            }

            PopulationManager popMan = sel.PopManager;
            if (newPopulation > popMan.MaxPopulation) {
                newPopulation = popMan.MaxPopulation;
            }

            int difference = newPopulation - popMan.TotalPopulation;
            popMan.AddPopulation(difference);
            sel.Unrest.UpdateForPopulation();
            sel.Unrest.UpdateForFood();

            if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
                CityCommon.UpdateDetails();
            }
            ListDisplay.UpdateSettlement(sel);

            // Reports the total read back after the change rather than the requested number.
            msg = "Population set to " + sel.PopManager.TotalPopulation;
            return true;
        }

        /// <summary>
        /// The parsed value goes to SetNobleLocalUnrest as given. Then the city screen, if open,
        /// and this settlement's list entry are refreshed.
        /// </summary>
        private static bool CmdSetNobleLocalUnrest(string args, out string msg) {
            int value;

            if (!CommandManager.TryReadInt(ref args, out value)) {
	            msg = "Invalid untest number";
                return false;
            }

            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
                msg = "Need to select a settlement";
                return false;
            }

            UnrestManager unrest = sel.Unrest;
            unrest.SetNobleLocalUnrest(value);

            if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
                CityCommon.UpdateDetails();
            }
			ListDisplay.UpdateSettlement(sel);

            msg = "Noble unrest set to " + value;
            return true;
        }

        /// <summary>
        /// Same flow as the noble version, but the only refresh is the settlement screen when it is
        /// open.
        /// </summary>
        private static bool CmdSetPeasantLocalUnrest(string args, out string msg) {
            int value;
            if (!CommandManager.TryReadInt(ref args, out value)) {
	            msg = "Invalid untest number";
                return false;
            }

	        Settlement sel = GetSelectedSettlement();
	        if (sel == null) {
		        msg = "Need to select a settlement";
		        return false;
	        }
	        else {
	            UnrestManager unrest = sel.Unrest;
	            unrest.SetPeasantLocalUnrest(value);

	            if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
	                CityCommon.UpdateDetails();
	            }

	            msg = "Peasant unrest set to " + value;
	            return true;
	        }
        }

        private static bool CmdForceNobleRebellion(string args, out string msg) {
            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
	            msg = "Need to select a settlement";
                return false;
            }

            // Refused when SettlementCanRebel says no, when the owner's faction is already noble
            // rebels, or when it is bandits; the peasant command mirrors this with the
            // peasant-rebel flag.
            if (!RebellionHelper.SettlementCanRebel(sel) || sel.Owner.Faction.IsNobleRebel || sel.Owner.Faction.IsBandit) {
                msg = "Settlement cannot rebel";
                return false;
            }

            RebellionHelper.StartNewNobleRebellion(sel);
            ListDisplay.UpdateMessagesIfPlayerTurn();

            msg = "Noble Rebellion Begun";
            return true;
        }

        private static bool CmdForcePeasantRebellion(string args, out string msg) {
            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
	            msg = "Need to select a settlement";
                return false;
            }

            if (!RebellionHelper.SettlementCanRebel(sel) || sel.Owner.Faction.IsPeasantRebel || sel.Owner.Faction.IsBandit) {
                msg = "Settlement cannot rebel";
                return false;
            }

            RebellionHelper.StartNewPeasantRebellion(sel);
            ListDisplay.UpdateMessagesIfPlayerTurn();

            msg = "Peasant Rebellion Begun";
            return true;
        }

        /// <summary>
        /// No rebellion checks here; bandits are created for any selected settlement.
        /// </summary>
        private static bool CmdCreateBandits(string args, out string msg) {
            Settlement sel = GetSelectedSettlement();
	        if (sel == null) {
		        msg = "Need to select a settlement";
		        return false;
	        }
	        else {
                RebellionHelper.CreateBandits(sel);
                ListDisplay.UpdateMessagesIfPlayerTurn();

                msg = "Bandits Created";
                return true;
	        }
        }

        private static bool CmdDestroySettlement(string args, out string msg) {
            Settlement sel = GetSelectedSettlement();

	        if (sel == null) {
		        msg = "Need to select a settlement";
		        return false;
	        }
	        else {
		        // The message reads Name from the reference held from before DestroySettlement
		        // ran. The whole settlement list is refreshed, not one entry.
		        SettlementHelper.DestroySettlement(sel);
                ListDisplay.UpdateSettlements();

                msg = sel.Name + " Destroyed";
                return true;
            }
        }

        /// <summary>
        /// args is an amount to add, not a total, and is not clamped here. Unlike CmdSetPopulation,
        /// this also calls UpdateFoodProductionHexes, before the unrest refresh.
        /// </summary>
        private static bool CmdAddPopulation(string args, out string msg) {
            int newPopulation;
            if (!CommandManager.TryReadInt(ref args, out newPopulation)) {
                msg = "Invalid population number";
                return false;
            }
            else {
                Settlement sel = GetSelectedSettlement();
                if (sel == null) {
                    msg = "Need to select a settlement";
                    return false;
                }
                else {
                    int previousPop = sel.PopManager.TotalPopulation;
                    sel.PopManager.AddPopulation(newPopulation);
                    sel.PopManager.UpdateFoodProductionHexes();
                    sel.Unrest.UpdateForPopulation();
                    sel.Unrest.UpdateForFood();

                    if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
                        CityCommon.UpdateDetails();
                    }
                    ListDisplay.UpdateMessagesIfPlayerTurn();
                    // The change is measured from the totals before and after, so the message
                    // shows what AddPopulation applied; with 20 before and 30 after, it says 10
                    // whatever was asked.
                    int change = sel.PopManager.TotalPopulation - previousPop;

                    msg = change.ToString() + " population added";
                    return true;
                }
            }
        }

        /// <summary>
        /// Only RepairAll is called; no screen or list refresh follows.
        /// </summary>
        private static bool CmdRepair(string args, out string msg) {
            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
                msg = "Need to select a settlement";
                return false;
            }
            else {
                sel.RepairAll();

                msg = "Settlement Repaired";
                return true;
            }

        }

        /// <summary>
        /// Same checks as CmdAddBuilding, but the building is requested through
        /// Orders.MPCheatOrderAddBuilding for GameController.CurrentPlayer instead of being added
        /// directly, and no unrest update is made here.
        /// </summary>
        private static bool CmdMPAddBuilding(string args, out string msg) {
            BuildingType bt = BuildingType.IDToType(args);

            if (bt == null) {
                msg = "Unknown building type";
                return false;
            }

            Settlement sel = GetSelectedSettlement();
            if (sel == null) {
                msg = "Need to select a settlement";
                return false;
            }

            if (!sel.HasSpaceForBuilding(bt, false)) {
                msg = "No suitable slot free";
                return false;
            }

            Orders.MPCheatOrderAddBuilding(GameController.CurrentPlayer, sel, bt);

            if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
                CityCommon.UpdateDetails();
            }
            ListDisplay.UpdateMessagesIfPlayerTurn();

            msg = bt.ID + " Added";
            return true;
        }


		/// <summary>
		/// Unlike the other numeric commands, this looks up the settlement first and reads the
		/// number with int.TryParse on the trimmed args.
		/// </summary>
		private static bool CmdSetTerrorLevel(string args, out string msg) {
			Settlement sel = GetSelectedSettlement();
			if (sel == null) {
				msg = "No settlement selected";
				return false;
			}

			int newLevel;
			if (!int.TryParse(args.Trim(), out newLevel)) {
				msg = "Must give level 1 to 4";
				return false;
			}
			// Starts the first newLevel terror effects in enum order, passing i + 2 as the last
			// argument; for 3 that means effects 0, 1 and 2 with 2, 3 and 4. Zero or a negative
			// number starts none.
			for (int i = 0; i < newLevel; ++i)
				sel.TerrorTracker.StartTerrorEffect(sel, (TerrorTracker.TerrorEffects)i, i + 2);
			// The garrison avatar, when there is one, gets the level the tracker computes, not
			// newLevel.
			if (sel.GarrisonStack.Avatar != null)
				sel.GarrisonStack.Avatar.SetTerrorLevel(sel.TerrorTracker.GetTerrorLevel());

			msg = "Terror level set to " + newLevel;
			return true;
		}

        /// <summary>
        /// Uses the settlement on the settlement screen if that screen is showing. Otherwise it
        /// takes the selected stack's Settlement as is, with no fallback to the list. With no stack
        /// selected, it takes the last entry in Settlement.Settlements, or null when the list is
        /// empty.
        /// </summary>
        private static Settlement GetSelectedSettlement() {
            return UIManager.CurrentScreen == UIManager.Screen.Settlement 
				? CityCommon.CurrentSettlement 
				: (StackUIManager.SelectedStack != null ? StackUIManager.SelectedStack.Settlement : (
	                Settlement.Settlements.Count == 0 ? null : Settlement.Settlements[Settlement.Settlements.Count-1])
	            );
		}
    }
}
