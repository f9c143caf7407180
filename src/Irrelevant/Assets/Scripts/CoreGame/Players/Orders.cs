/*
 * Collects player and AI commands as serializable Orders records in a static queue, then replays
 * them through a handler chosen by order type. Each static factory packs its arguments into shared
 * fields: hexes, the index, int, float and string parameters, a unit ID list, a path or a
 * negotiation. It then passes the record to HandleNewOrder, which appends it to localOrders and,
 * depending on the static currentMode, may also run it at once or copy it into tempOrders.
 * ExecuteAll later runs every queued order not already executed locally. In LAN games it first
 * rewrites clashing or stale accepted negotiations and moves delayed ones to the end in a fixed
 * order. SaveGame and LoadGame carry both lists and the mode through saved games.
 */
#region

using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

#endregion

namespace Irrelevant.Assets.Scripts.CoreGame.Players {
    /// <summary>
    ///     Encapsulates player input
    /// </summary>
    [Serializable]
    internal class Orders {
        /// <summary>
        /// Set by HandleNewOrder to localOrders.Count just before the append, so it holds the
        /// order's zero-based position at the time it was issued. Later removals,
        /// IncludeRemoteOrders appends and MoveDelayedNegotiationOrdersToEnd reordering do not
        /// update it.
        /// </summary>
        private int
            orderIndex;

        /// <summary>
        /// Chooses which private handler Execute calls. It can change after creation:
        /// ConvertConflictingOrInvalidNegotiations and ExecuteNegotiation rewrite Negotiation
        /// orders to ConflictedNegotiation or InvalidNegotiation. Such orders then only post
        /// messages, and every scan that filters on Type.Negotiation skips them.
        /// </summary>
        private Type orderTtype;
        /// <summary>
        /// Index into Player.Players of the issuing player. It is resolved again at execution time
        /// through GetPlayer or a direct Player.Players lookup. GetPlayerOrders and
        /// RemovePlayerOrdersFromList filter on it, and the handlers that change settlements
        /// compare it with the settlement's current owner.
        /// </summary>
        private int
            playerIndex;

        /// <summary>
        /// Target hex whose meaning depends on the type. It can be a recruit placement, building or
        /// improvement site, queued item position, disembark destination, embark target stack, or
        /// war location. For DeclareWar the value (-1,-1) means no location. For CancelQueuedItem,
        /// a value equal to the settlement square selects the internal queue.
        /// </summary>
        private SPos actionHex;
        /// <summary>
        /// Settlement location. GetSettlement resolves it to a Settlement at execution time and
        /// returns null, after logging, when nothing is there.
        /// </summary>
        private SPos cityHex;
        /// <summary>
        /// Hex of the acting stack, resolved by GetStack. DestroyBuilding reuses it for the square
        /// of the building to remove, and CheatAddUnit for the hex where the unit is created.
        /// </summary>
        private SPos stackHex;

        /// <summary>
        /// Facing for move, attack and facing orders, and the spending value for PlayerAutomation
        /// field 1. AllyRequest and CeaseAttackVassalRequest store agreement here as 1 or 0, and
        /// their handlers test it with floatParam &gt; 0.
        /// </summary>
        private float floatParam = 0f;
        /// <summary>
        /// Overloaded index. It can be a unit, building or improvement type index, an internal
        /// queue index, an improvement type for cancels, a unit or character UniqueID, a target
        /// player index, or an automation field. For Negotiation orders it is 0 when the order was
        /// executed locally and 1 when delayed.
        /// </summary>
        private int indexParam;
        /// <summary>
        /// Overloaded integer. It can be a recruitment pool index, a Response.ResponseType, a bool
        /// stored as 1/0, an enum value, a packed formation slot (row*16+col), a court character
        /// ID, a move target index, a captured-city action, or a money amount.
        /// </summary>
        private int intParam;
        /// <summary>
        /// Holds a technology, edict or court office ID, or the new city name for RenameCity.
        /// </summary>
        private string stringParam;

        /// <summary>
        /// Movement path for MoveStack, MoveToAttack and MoveNewUnits. LoadGame calls OnGameLoaded
        /// on its MoveCaps for every order that has one.
        /// </summary>
        private HexMovePath path;

        /// <summary>
        /// For most stack orders this holds unit UniqueIDs. For MoveNewUnits it holds the hash
        /// codes of unit type ID strings, because units recruited this turn are matched by type
        /// rather than by identity. A null list, allowed for CancelOrders and SetAutoExplore, means
        /// the whole stack.
        /// </summary>
        private List<int> unitIDsOrTypeHashes;

        /// <summary>
        /// Set to true by HandleNewOrder after the order runs immediately. ExecuteAll skips such
        /// orders so they do not run twice, and RemoveLocallyExecutedOrdersFromList drops them from
        /// a list. IncludeRemoteOrders clears the flag on incoming orders.
        /// </summary>
        private bool executedLocally;

        /// <summary>
        /// Set only by AddNegotiationOrder. The Negotiation handler, the conflict checks and
        /// ExistsUnresolvedOffer read it without a null check, so any order still typed Negotiation
        /// must carry one.
        /// </summary>
        private Negotiation negotiation;

        /// <summary>
        /// Behaviour of HandleNewOrder. Queue only appends to localOrders. ExecuteAndQueue also
        /// runs the order at once unless told not to. CopyToTemp appends it and also adds it to
        /// tempOrders, without running it.
        /// </summary>
        public enum Action {
                Queue,
                ExecuteAndQueue,
                CopyToTemp
        }

        /// <summary>
        /// Static state shared by every player and every Orders instance. localOrders is the
        /// working queue that ExecuteAll walks; tempOrders is the side copy filled in CopyToTemp
        /// mode. Both lists are replaced wholesale by LoadGame.
        /// </summary>
        private static List<Orders> localOrders = new List<Orders>(), tempOrders = new List<Orders>();

        /// <summary>
        /// Starts as Queue and stays at whatever value was last set by SetImmediateOrderMode,
        /// SetTempCopyOrderMode or LoadGame; no method here sets it back to Queue.
        /// </summary>
        private static Action currentMode = Action.Queue;

        // For deserialization - don't use
        private Orders() { }

        /// <summary>
        /// Minimal form used by most factories, which then fill the remaining fields through object
        /// initializers. Fields left unset keep their defaults, for example zero for indexParam and
        /// intParam and a null unit list.
        /// </summary>
        public Orders(Type type, Player p)
        {
            orderTtype = type;
            playerIndex = p.Index;
        }

        /// <summary>
        /// Used by Recruit: pos becomes actionHex, index is the unit type index, settlementPos the
        /// settlement square, and param the recruitment pool index in intParam.
        /// </summary>
        public Orders(Type type, Player p, SPos pos, int index, SPos settlementPos, int param)
        {
            orderTtype = type;
            playerIndex = p.Index;
            actionHex = pos;
            indexParam = index;
            cityHex = settlementPos;
            intParam = param;
        }

        /// <summary>
        /// Used by ImproveHex, where index is the position in
        /// TerrainType.ImprovementPotential.ImprovementsList and pos the hex to improve.
        /// </summary>
        public Orders(Type type, Player p, SPos pos, int index, SPos settlementPos)
        {
            orderTtype = type;
            playerIndex = p.Index;
            actionHex = pos;
            indexParam = index;
            cityHex = settlementPos;
        }

        /// <summary>
        /// Index-plus-settlement form used for building, queue-cancel, destroy and cheat building
        /// orders; actionHex is left at its default unless the caller sets it afterwards.
        /// </summary>
        public Orders(Type type, Player p, int index, SPos settlementPos)
        {
            orderTtype = type;
            playerIndex = p.Index;
            indexParam = index;
            cityHex = settlementPos;
        }

        /// <summary>
        /// Settlement-only form used by city orders whose extra data, if any, is set afterwards
        /// through intParam, indexParam or stringParam.
        /// </summary>
        public Orders(Type type, Player p, SPos settlementPos)
        {
            orderTtype = type;
            playerIndex = p.Index;
            cityHex = settlementPos;
        }

        /// <summary>
        /// Stores the character's UniqueID in intParam. The court handlers look it up again with
        /// CourtCharacter.FindFromID when the order runs, so the character may have died or left by
        /// then.
        /// </summary>
        public Orders(Type type, Player p, CourtCharacter cc)
        {
            orderTtype = type;
            playerIndex = p.Index;
            intParam = cc.UniqueID;
        }

        /// <summary>
        /// Empties only localOrders. tempOrders and currentMode are left as they are, so a copy
        /// started with SetTempCopyOrderMode survives this call.
        /// </summary>
        public static void ClearOrders()
        {
            localOrders.Clear();
        }

        /// <summary>
        ///     This will execute all stored orders
        /// </summary>
        public static void ExecuteAll()
        {
            // The two LAN steps must run in this order. The conversion step can rewrite
            // Negotiation orders to other types. MoveDelayedNegotiationOrdersToEnd gathers only
            // orders still typed Negotiation, so converted orders stay where they were in the
            // queue and only untouched delayed acceptances are moved.
            if (GameController.MultiplayerType == GameController.GameType.LAN) {
                // When playing LAN games negotiations will arrive to some players
                // executed already. This is because these orders are delayed which
                // means they can get executed locally once the proposer has accepted.
                // Normally this is helpful as it avoids delays, however sometimes we 
                // accept a negotiation that conflicts with the proposer's order stream

                // We fix this by converting conflicing delayed negotiations into rejected
                // ones of a different type, and don't carry out changes to war/peace/ownership
                // of cities at the time they are accepted, only when they are later executed
                ConvertConflictingOrInvalidNegotiations();

                // Moves negotiation orders to the end so that they are always
                // executed in the same order. This is needed for multiplayer where
                // they are delayed and not executed at the time the AI accepts the
                // offer
                MoveDelayedNegotiationOrdersToEnd();
            }

            // Runs in list order and does not clear the list afterwards, so calling ExecuteAll
            // twice without ClearOrders would repeat the orders. Execute catches every exception
            // from a handler, so one failing order does not stop the rest.
            foreach (Orders ord in localOrders) {
                // Don't execute orders that have already been carried out locally
                if (!ord.executedLocally) {
                    ord.Execute();
                }
            }
            
        }


        // Call this to set the order mode to immediately execute and enqueue
        public static void SetImmediateOrderMode()
        {
            // While this mode is active, HandleNewOrder asserts that the issuing player is a local
            // human before running the order immediately.
            currentMode = Action.ExecuteAndQueue;
        }


        // As well as queueing and executing orders, this adds them to a list that can be sent to another player
        public static void SetTempCopyOrderMode()
        {
            // Clearing first means tempOrders ends up holding only the orders issued after this
            // call. The clearing has to happen before the mode switch takes effect for new orders.
            tempOrders.Clear();
            currentMode = Action.CopyToTemp;
        }

        /// <summary>
        ///     Gets the list of orders for a player
        /// </summary>
        public static List<Orders> GetPlayerOrders(int playerIndex)
        {
            // Returns a new list in queue order. It holds the same Orders objects as localOrders,
            // so changing an entry changes the queued order too.
            List<Orders> playerOrders = new List<Orders>();
            foreach (Orders ord in localOrders)
                if (ord.playerIndex == playerIndex)
                    playerOrders.Add( ord );
            return playerOrders;
        }

        /// <summary>
        ///     Include the list of orders from another player
        ///     Must be in the queue in a multiplayer game
        /// </summary>
        public static void IncludeRemoteOrders(List<Orders> remoteOrders)
        {
            // Appends directly without HandleNewOrder. Remote orders therefore get no new
            // orderIndex, are never copied to tempOrders and never run immediately. Resetting the
            // flag makes sure ExecuteAll runs them even if the sender had already run them
            // locally.
            foreach (Orders ord in remoteOrders) {
                ord.executedLocally = false;
                localOrders.Add( ord );
            }
        }

        // Remove from queue so we don't execute multiple times
        public static void RemoveLocallyExecutedOrdersFromList(List<Orders> orderList)
        {
            // Works on whatever list is passed in, not on localOrders unless that list is given.
            orderList.RemoveAll( x => x.executedLocally );
        }

        /// <summary>
        ///     Remove orders from a player from the supplied sorted list
        /// </summary>
        /// <param name="orderList">List to remove orders from</param>
        /// <param name="playerIdx">Index of player who's orders to delete</param>
        public static void RemovePlayerOrdersFromList(List<Orders> orderList, int playerIdx)
        {
            // Removes every order whose playerIndex matches, whatever its type.
            orderList.RemoveAll( x => x.playerIndex == playerIdx );
        }

        /// <summary>
        ///     Returns true if any unresolved deals from the proposer to the listener
        ///     are waiting to be processed, in which case makng another offer
        ///     will intuitively reject them.
        /// </summary>
        /// <param name="p1">Proposer</param>
        /// <param name="p2">Listener</param>
        /// <returns>True if an unresolved offer exists</returns>
        public static bool ExistsUnresolvedOffer(Player p1, Player p2)
        {
            // Only orders still typed Negotiation and issued by p1 are considered, and p2 may be
            // either party to the deal. For example, an accepted offer from player 1 to player 3
            // makes ExistsUnresolvedOffer(player1, player3) true. A declined one, or one already
            // converted to ConflictedNegotiation, does not.
            foreach (Orders ord in localOrders) {
                if (ord.orderTtype != Type.Negotiation)
                    continue;

                if (ord.playerIndex != p1.Index)
                    continue;

                if (ord.negotiation.Listener != p2 && ord.negotiation.Proposer != p2)
                    continue;

                // intParam holds the listener's response cast to int by AddNegotiationOrder. Only
                // Counter and Accept count as unresolved; any other response falls through and the
                // scan continues.
                switch ((Response.ResponseType)ord.intParam) {
                    case Response.ResponseType.Counter:
                    case Response.ResponseType.Accept:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        ///     Order to recruit new unit in settlement
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="selected">Settlement to recruit unit in</param>
        /// <param name="ut">Type of unit to be recruited</param>
        /// <param name="pos">Position to place the recruited unit if there's room on the map, temporary otherwise</param>
        /// <param name="recPoolIndex">Index in the settlement recruitment pool or Settlement.NOT_IN_POOL_INDEX</param>
        public static void Recruit(Player p, Settlement selected, UnitType ut, SPos pos, int recPoolIndex)
        {
            // Field mapping read back by ExecuteRecruitUnit: actionHex is the placement hex,
            // indexParam the unit type index, cityHex the settlement square, and intParam the pool
            // index.
            Orders ord = new Orders(Type.RecruitUnit, p, pos, ut.Index, selected.Square, recPoolIndex);
            HandleNewOrder( ord );
        }

        /// <summary>
        ///     Order to queue building in settlement's internal production queue
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="set">Settlement to queue building in</param>
        /// <param name="bt">Type of building to be queued</param>
        public static void QueueBuilding(Player p, Settlement set, BuildingType bt)
        {
            // The building type is stored by index and resolved again with
            // BuildingType.GetFromIndex when the order runs.
            Orders ord = new Orders(Type.QueueInternalBuilding, p, bt.Index, set.Square);
            HandleNewOrder( ord );
        }

        /// <summary>
        ///     Order to cancel an item queued for production in a settlement
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="set">Settlement to cancel item in</param>
        /// <param name="item">Index of item to cancel</param>
        public static void CancelQueuedItem(Player p, Settlement set, BuildingQueue.QueueItem item)
        {
            // Two encodings share one order type. A queue item whose ImprovementType is Num lives
            // in the internal build queue. Any other type is an improvement, identified by its
            // type and hex.
            Orders ord = null;
            if (item.ImprovementType == TerrainImprovement.Type.Num) {
                // The internal item is identified by its index at issue time.
                // ExecuteCancelQueuedItem reads Items[indexParam] directly, so the queue must not
                // be reordered between issue and execution.
                int ind = set.InternalBuildQueue.Items.IndexOf( item );
                // An item not in the internal queue is only logged and no order is issued.
                if (ind == -1) {
                    MyDebug.Error( "Orders", "Attempting to remove an item not in build queue at " + set.Name );
                    return;
                }

                ord = new Orders(Type.CancelQueuedItem, p, ind, set.Square);
                // Setting actionHex to the settlement square is what tells ExecuteCancelQueuedItem
                // to use the internal queue rather than an improvement queue.
                ord.actionHex = set.Square;
            } else {
                // The improvement type enum is stored as an int in indexParam, and the item's own
                // hex goes into actionHex so the executor can find it by position.
                ord = new Orders(Type.CancelQueuedItem, p, (int)item.ImprovementType, set.Square);
                ord.actionHex = item.Pos;
            }
            HandleNewOrder(ord);
        }

        /// <summary>
        ///     Order to queue external building in settlement's production queue
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="set">Settlement to queue building in</param>
        /// <param name="bt">Type of building to be queued</param>
        /// <param name="hex">Position in which the building is to be placed</param>
        public static void QueueExternalBuilding(Player p, Settlement set, BuildingType bt, SPos hex)
        {
            // The initializer runs after the constructor, so actionHex here is the placement hex
            // for the external building.
            Orders ord = new Orders(Type.QueueExternalBuilding, p, bt.Index, set.Square) {
                actionHex = hex
            };
            HandleNewOrder( ord );
        }

        /// <summary>
        ///     Order to improve a hex
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="improvPos">Position of the hex to improve</param>
        /// <param name="imp">Type of improvement to build</param>
        /// <param name="set">Settlement id</param>
        internal static void ImproveHex(Player p, SPos improvPos, TerrainType.ImprovementPotential imp, Settlement set)
        {
            // imp.Index must be a valid position in ImprovementsList. ExecuteImproveHex
            // range-checks it and throws otherwise.
            Orders ord = new Orders(Type.ImproveHex, p, improvPos, imp.Index, set.Square);
            HandleNewOrder( ord );
        }

        /// <summary>
        ///     Order to found a settlement in the stack at the supplied position
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="stackPos">Position of the stack where founding is to occur</param>
        /// <param name="split">If we should split the stack (should be used based on player input)</param>
        internal static void FoundSettlement(Player p, SPos stackPos, int split = -1)
        {
            // Find calling unit
            UnitStack st = UnitStack.GetStackAt(stackPos);
            // The founding unit is chosen when the order is issued, and only its UniqueID is
            // stored. Execution then uses that same unit, or logs an error if it is no longer in
            // the stack.
            GameUnit u = SettlementHelper.GetBestUnitToFoundSettlement(st, split);
            // stackHex holds the stack position; no cityHex is set, because the settlement does
            // not exist yet.
            HandleNewOrder( new Orders(Type.FoundSettlement, p) { indexParam = u.UniqueID, stackHex = stackPos } );
        }

        internal static void MoveStack(Player p, SPos stackPos, List<int> unitIDs, HexMovePath path, float facing)
        {
            // A path that starts and ends on the same hex is only logged; the order is still
            // queued.
            if (path.Start == path.End)
                MyDebug.Error( "AI", "AI moving stack to own hex " + stackPos );
            // The ID list is copied into a new List, so later changes to the caller's list do not
            // affect the queued order.
            HandleNewOrder( new Orders(Type.MoveStack, p) {
                unitIDsOrTypeHashes = new List<int>( unitIDs ), stackHex = stackPos, floatParam = facing, path = new HexMovePath( path )
            } );
        }

        internal static void MoveStackToAttack(Player p, SPos stackPos, List<int> unitIDs, HexMovePath path,
            float facing)
        {
            if (path.Start == path.End)
                MyDebug.Error( "AI", "AI moving stack to own hex " + stackPos );
            // Packed exactly like MoveStack. ExecuteAttack looks up the target stack at path.End
            // only when the order runs, and falls back to a plain move if nothing is there.
            HandleNewOrder( new Orders(Type.MoveToAttack, p) {
                unitIDsOrTypeHashes = new List<int>( unitIDs ), stackHex = stackPos, floatParam = facing, path = new HexMovePath( path )
            } );
        }

        internal static void MoveNewUnitStack(Player p, SPos stackPos, List<int> unitTypeHashes, HexMovePath path,
            float facing)
        {
            if (path.Start == path.End)
                MyDebug.Error( "AI", "AI moving stack to own hex " + stackPos );
            // Checks for an earlier MoveNewUnits order whose stackHex equals this path's start. A
            // duplicate is only logged; the new order is still queued.
            if (
                localOrders.Exists(
                    x => x.orderTtype == Type.MoveNewUnits && x.stackHex == path.Start ) ) {
                MyDebug.Error( "Orders", "Multiple orders to move new units issued for hex " + path.Start );
            }
            // Stores type hashes rather than unit IDs. ExecuteMoveNewUnits matches each hash to a
            // unit of that type recruited this turn.
            HandleNewOrder( new Orders(Type.MoveNewUnits, p) {
                unitIDsOrTypeHashes = new List<int>( unitTypeHashes ), stackHex = stackPos, floatParam = facing, path = new HexMovePath( path )
            } );
        }

        internal static void CancelOrders(Player p, UnitStack st)
        {
            // Resolves the stack to its LastMapPos at issue time.
            CancelOrders( p, st.LastMapPos );
        }

        internal static void CancelOrders(Player p, SPos stackPos)
        {
            // No unit list is set, so it stays null. ExecuteCancelOrders then cancels the whole
            // stack's move but does not call CancelAllSplits.
            HandleNewOrder( new Orders(Type.CancelOrders, p) { stackHex = stackPos } );
        }

        internal static void CancelOrders(Player p, SPos stackPos, List<int> unitIDs)
        {
            // With a list whose count equals the stack's unit count, the executor cancels the
            // whole stack and also its splits. A shorter list cancels only that subset.
            HandleNewOrder( new Orders( Type.CancelOrders, p) { stackHex = stackPos, unitIDsOrTypeHashes = new List<int>( unitIDs )} );
        }

        /// <summary>
        ///     Order to start a research technology
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="tech">Technology to research</param>
        internal static void BeginTechResearch(Player p, Technology tech)
        {
            // Only the technology ID string is stored. An ID that no longer resolves makes the
            // order do nothing.
            HandleNewOrder( new Orders( Type.StartTech, p) { stringParam = tech.ID } );
        }

        /// <summary>
        ///     Issue an edict
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="ed">Edict to issue</param>
        internal static void IssueEdict(Player p, Edict ed)
        {
            // The edict is resolved by ID when the order runs; unknown IDs are ignored silently.
            HandleNewOrder( new Orders(Type.IssueEdict, p) { stringParam = ed.ID } );
        }

        /// <summary>
        ///     Cancel an edict
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="ed">Edict to cancel</param>
        internal static void CancelEdict(Player p, Edict ed)
        {
            // Mirrors IssueEdict and also drops unknown edict IDs silently.
            HandleNewOrder( new Orders(Type.CancelEdict, p) { stringParam = ed.ID } );
        }

        /// <summary>
        ///     Normally orders are executed immediately and locally. In a multiplayer game
        ///     this cannot be allowed as it would result in out of order execution that would
        ///     lead to a hash mismatch.
        /// </summary>
        /// <param name="player">Player issuing the order</param>
        /// <param name="neg">Negotiation</param>
        /// <param name="response">Listener's response</param>
        /// <param name="executeLocally">
        ///     True if to be handled directly
        ///     False if to send to other player
        /// </param>
        internal static void AddNegotiationOrder(Player player, Negotiation neg, Response.ResponseType response,
            bool executeLocally)
        {
            // indexParam records how the order was handled: 0 means executed locally, 1 means
            // delayed. MoveDelayedNegotiationOrdersToEnd moves only the 1s, and ExecuteNegotiation
            // revalidates the deal only for the 1s.
            Orders ord = new Orders(Type.Negotiation, player) {
                negotiation = neg, intParam = (int)response, indexParam = executeLocally ? 0 : 1
            };
            // A delayed negotiation is not run immediately even in ExecuteAndQueue mode. Its
            // executedLocally flag stays false, so ExecuteAll still runs it later.
            HandleNewOrder( ord, !executeLocally );
        }

        internal static void AddDisbandUnitsOrder(Player player, SPos pos, List<GameUnit> units)
        {
            // Unit IDs are collected in the order given. ExecuteDisbandUnits disbands whichever of
            // them are still in the stack at stackHex.
            Orders ord = new Orders( Type.DisbandUnits, player );

            ord.stackHex = pos;
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void AddDestroyBuildingsOrder(Player player, Settlement set, Facility f)
        {
            // stackHex tells the executor which kind of building this is. The external building's
            // square means an external facility, and the settlement square means an internal one
            // found by type index.
            Orders ord = new Orders(Type.DestroyBuilding, player, f.Type.Index, set.Square);
            if (f.ExtBuilding != null)
                ord.stackHex = f.ExtBuilding.Square;
            else
                ord.stackHex = set.Square;

            HandleNewOrder( ord );
        }

        /// <summary>
        ///     Order to change the auto explore status of a stack. If a subset of units are specified, only they will change
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="stackPos">Position of the stack</param>
        /// <param name="unitIDs">If null all units in the stack get altered, otherwise only these</param>
        /// <param name="state">Turn auto explore on or off</param>
        internal static void SetAutoExplore(Player p, SPos stackPos, List<int> unitIDs, bool state)
        {
            // A null unit list is kept as null, meaning the whole stack. A non-null list is
            // copied. The bool is stored as 1 or 0 in intParam.
            HandleNewOrder( new Orders(Type.SetAutoExplore, p) {
                unitIDsOrTypeHashes = unitIDs == null ? null : new List<int>( unitIDs ), stackHex = stackPos, intParam = state ? 1 : 0
            } );
        }

        /// <summary>
        ///     Order to change the sleep status of a stack
        /// </summary>
        /// <param name="p">Player</param>
        /// <param name="stackPos">Position of the stack</param>
        /// <param name="state">Turn sleep on or off</param>
        internal static void SetSleep(Player p, SPos stackPos, bool state)
        {
            // Applies to the whole stack only; no unit list is stored.
            HandleNewOrder( new Orders(Type.SetSleep, p) {
                stackHex = stackPos, intParam = state ? 1 : 0
            } );
        }

        internal static void ChangeFacing(Player p, SPos pos, List<GameUnit> units, float facing)
        {
            // Units are stored by UniqueID. The executor changes facing only when these units do
            // not match an existing split.
            Orders ord = new Orders(Type.ChangeFacing, p);

            ord.stackHex = pos;
            ord.floatParam = facing;
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void ChangeTargetFacing(Player p, SPos pos, List<GameUnit> units, float facing)
        {
            // Same packing as ChangeFacing, but the executor sets the target facing on either the
            // matching split or the stack.
            Orders ord = new Orders(Type.ChangeTargetFacing, p);

            ord.stackHex = pos;
            ord.floatParam = facing;
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void SetFormation(Player p, SPos stackPos, List<GameUnit> units, UnitStackFormation.Formation f)
        {
            // The formation enum is stored as an int and cast back when the order runs.
            Orders ord = new Orders(Type.SetFormation, p);

            ord.stackHex = stackPos;
            ord.intParam = (int)f;
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void SetBattlePlan(Player p, SPos stackPos, List<GameUnit> units, UnitBattlePlan plan)
        {
            Orders ord = new Orders(Type.SetBattlePlan, p);

            ord.stackHex = stackPos;
            // The plan is narrowed to a byte before it is stored. The executor casts intParam to
            // byte and then back to UnitBattlePlan.
            ord.intParam = (byte)plan;
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void SetPositionInFormation(Player p, SPos stackPos, GameUnit unit, int newRow, int newCol)
        {
            // Row and column are packed as row*16+col; the executor unpacks them with >>4 and &15.
            // For example, row 2, column 5 gives 37, which unpacks to 37>>4 = 2 and 37&15 = 5.
            // This works while the column stays in 0..15 and the row is not negative.
            HandleNewOrder( new Orders( Type.ChangePositionInFormation, p) {
                stackHex = stackPos, indexParam = unit.UniqueID, intParam = newRow * 16 + newCol
            } );
        }

        internal static void OrderMakeFormationPositionPreference(UnitStack st, List<GameUnit> units)
        {
            // The stack's owner is used as the issuing player and its LastMapPos as the stack hex.
            Orders ord = new Orders( Type.MakeFormationPositionPreference, st.Player );
            ord.stackHex = st.LastMapPos;
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void OrderDisembark(UnitStack st, List<GameUnit> units, SPos targetPos)
        {
            // stackHex is the carrying stack and actionHex the hex to land on. The IDs are matched
            // against units carried by the stack's units, not against the stack's own units.
            Orders ord = new Orders( Type.Disembark, st.Player ) { stackHex = st.LastMapPos, actionHex = targetPos };
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void OrderEmbark(UnitStack sourceStack, List<GameUnit> movingUnits, UnitStack targetStack)
        {
            // actionHex holds the target stack's position. ExecuteEmbark looks that stack up again
            // when the order runs.
            Orders ord = new Orders(Type.Embark, sourceStack.Player ) {
                stackHex = sourceStack.LastMapPos, actionHex = targetStack.LastMapPos
            };
            ord.unitIDsOrTypeHashes = new List<int>();
            movingUnits.ForEach(
                delegate(GameUnit x) { ord.unitIDsOrTypeHashes.Add( x.UniqueID ); } );

            HandleNewOrder( ord );
        }

        internal static void OrderAcceptEncounter(Player p, SPos hex)
        {
            // Only the hex is stored; the executor finds the stack's leader and the encounter in
            // that hex itself.
            Orders ord = new Orders(Type.AcceptEncounter, p) { stackHex = hex };
            HandleNewOrder( ord );
        }

        internal static void OrderDeclareWar(Player declarer, Player target, SPos? pos,
            WarRecord.Reason cause)
        {
            Orders ord;
            // indexParam holds the target player index and intParam the war reason.
            // ExecuteDeclareWar treats the position as absent if either coordinate of actionHex is
            // -1.
            ord = new Orders( Type.DeclareWar, declarer );
            ord.indexParam = target.Index;
            ord.intParam = (int)cause;

            // Encode position as -1 if this is to happen without a military action 
            // (eg if this is for an alliance etc.)
            if (pos.HasValue)
                ord.actionHex = pos.Value;
            else
                ord.actionHex = new SPos(-1, -1);

            HandleNewOrder( ord );
        }

        internal static void OrderHandleCapturedCity(Settlement set, int action)
        {
            // The settlement's current owner becomes the issuer. The executor treats action 0 as
            // occupy, 1 as sack and 2 as destroy; other values do nothing.
            Orders ord = new Orders( Type.HandleCapturedCity, set.Owner, set.Square ) { intParam = action };
            HandleNewOrder( ord );
        }

        internal static void OrderRenameCity(Settlement set, string newName)
        {
            // The new name travels in stringParam and is applied only if the issuer still owns the
            // settlement.
            Orders ord = new Orders( Type.RenameCity, set.Owner, set.Square ) { stringParam = newName };
            HandleNewOrder( ord );
        }

        internal static void OrderDisbandCity(Settlement set)
        {
            // Uses the current owner as issuer; ExecuteDisbandCity checks ownership again before
            // disbanding.
            Orders ord = new Orders(Type.DisbandCity, set.Owner, set.Square);
            HandleNewOrder( ord );
        }

        internal static void OrderCityAutomanage(Settlement set, AutoManageSetting newSetting)
        {
            // The setting enum is stored as an int and cast back to AutoManageSetting when the
            // order runs.
            Orders ord = new Orders( Type.SetCityAutomanage, set.Owner, set.Square ) { intParam = (int)newSetting };
            HandleNewOrder( ord );
        }

        internal static void OrderPlayerAutomation(Player p, int field, bool val)
        {
            // ExecutePlayerAutomation reads the field number as 0 for new settlements, 2 for
            // farming and 3 for tech, with the bool in intParam. Field 1 reads floatParam, which
            // this method leaves at 0.
            Orders ord = new Orders( Type.PlayerAutomation, p ) { indexParam = field, intParam = val ? 1 : 0 };
            HandleNewOrder( ord );
        }

        internal static void OrderPlayerAutoSpending(Player p, float val)
        {
            // Field 1 is the spending setting, so the value goes in floatParam instead of
            // intParam.
            Orders ord = new Orders( Type.PlayerAutomation, p ) { indexParam = 1, floatParam = val };
            HandleNewOrder( ord );
        }

        public static void OrderAllyRequest(Player player, Player target, Player ally, bool agreed)
        {
            // indexParam holds the player the request is about, intParam the ally, and floatParam
            // 1 or 0 for agreement. If agreed, the issuer declares war on that player and the ally
            // links the war record. If not, the ally records that the alliance was not honoured.
            Orders ord = new Orders( Type.AllyRequest, player ) {
                indexParam = target.Index, intParam = ally.Index, floatParam = agreed ? 1 : 0
            };
            HandleNewOrder( ord );
        }

        public static void OrderCeaseAttackVassalRequest(Player player, Player vassal, Player overlord, bool agreed)
        {
            // indexParam is the vassal, intParam the overlord, and floatParam 1 or 0 for
            // agreement. If agreed, the issuer makes peace with the vassal. If refused, the
            // overlord declares war on the issuer.
            Orders ord = new Orders( Type.CeaseAttackVassalRequest, player ) {
                indexParam = vassal.Index, intParam = overlord.Index, floatParam = agreed ? 1 : 0
            };
            HandleNewOrder( ord );
        }

        /// <summary>
        ///     Move item in build queue
        /// </summary>
        /// <param name="set">Settlement</param>
        /// <param name="startIndex">Index of item to move</param>
        /// <param name="newIndex">Where to insert it into queue</param>
        public static void OrderMoveItemInBuildQueue(Settlement set, int startIndex, int newIndex)
        {
            // Both values are positions in the internal build queue, taken at issue time. The
            // executor reads Items[startIndex] and moves it to newIndex.
            Orders ord = new Orders( Type.MoveItemInBuildQueue, set.Owner, set.Square ) {
                indexParam = startIndex, intParam = newIndex
            };
            HandleNewOrder( ord );
        }

        public static void ConvertToHorde(Settlement set)
        {
            // ExecuteConvertToHorde acts only if the issuer still owns the settlement when the
            // order runs.
            Orders ord = new Orders(Type.ConvertToHorde, set.Owner, set.Square);
            HandleNewOrder( ord );
        }

        public static void ConvertToSettlement(Settlement set)
        {
            // The reverse of ConvertToHorde, with the same ownership check at execution.
            Orders ord = new Orders(Type.ConvertToSettlement, set.Owner, set.Square);
            HandleNewOrder( ord );
        }

        public static void AppointHeir(Player p, CourtCharacter cc)
        {
            // The executor appoints the character only if it still belongs to the issuing player.
            Orders ord = new Orders(Type.AppointHeir, p, cc);
            HandleNewOrder( ord );
        }

        public static void AppointToOffice(Player p, CourtCharacter cc, CourtOffice office)
        {
            // The office ID goes in stringParam. Both the character and the office are looked up
            // again when the order runs.
            Orders ord = new Orders( Type.AppointToOffice, p, cc ){ stringParam = office.ID };
            HandleNewOrder( ord );
        }

        public static void AppointConcubine(Player p, CourtCharacter cc)
        {
            Orders ord = new Orders(Type.AppointConcubine, p, cc);
            HandleNewOrder( ord );
        }

        public static void MarryCharacters(Player p, CourtCharacter cc1, CourtCharacter cc2)
        {
            // cc1's ID goes in intParam (through the constructor) and cc2's in indexParam. The
            // marriage happens only if both still belong to the issuer.
            Orders ord = new Orders( Type.Marry, p, cc1 ){ indexParam = cc2.UniqueID };
            HandleNewOrder( ord );
        }

        public static void ExecuteCharacter(Player p, CourtCharacter cc)
        {
            // Stored as a character ID. ExecuteExecuteCharacter acts only on a character owned by
            // the issuer.
            Orders ord = new Orders(Type.ExecuteCharacter, p, cc);
            HandleNewOrder( ord );
        }

        public static void DismissCharacter(Player p, CourtCharacter cc)
        {
            // The executor checks that the character belongs to the issuing player before
            // dismissing it.
            Orders ord = new Orders(Type.DismissCharacter, p, cc);
            HandleNewOrder( ord );
        }

        public static void TakeIntoService(Player p, CourtCharacter cc)
        {
            // The executor requires the character to belong to the issuer and to still be alive.
            Orders ord = new Orders(Type.TakeIntoService, p, cc);
            HandleNewOrder( ord );
        }

        public static void GenerateWifeCandidate(Player p, CourtCharacter cc)
        {
            // The executor brings the number of suitable marriage candidates up to 3 by generating
            // the missing ones.
            Orders ord = new Orders(Type.GenerateWifeCandidate, p, cc);
            HandleNewOrder( ord );
        }

        public static void GenerateConcubineCandidate(Player p, CourtCharacter cc)
        {
            // Same as GenerateWifeCandidate, using concubine candidates and concubine generation.
            Orders ord = new Orders(Type.GenerateConcubineCandidate, p, cc);
            HandleNewOrder( ord );
        }

        public static void MPCheatOrderAddUnit(Player p, UnitType ut, SPos pos)
        {
            // stackHex is the hex where the unit is created, and indexParam the unit type index.
            Orders ord = new Orders(Type.CheatAddUnit, p) { stackHex = pos, indexParam = ut.Index };
            HandleNewOrder( ord );
        }

        public static void MPCheatOrderAddBuilding(Player p, Settlement set, BuildingType bt)
        {
            // ExecuteCheatAddBuilding adds the building only if the settlement has room for it.
            Orders ord = new Orders(Type.CheatAddBuilding, p, bt.Index, set.Square);
            HandleNewOrder( ord );
        }

        public static void MPCheatOrderAddExtBuilding(Player p, Settlement set, BuildingType bt, SPos hex)
        {
            // actionHex is the placement hex passed to AddExternalBuilding.
            Orders ord = new Orders(Type.CheatAddExternalBuilding, p, bt.Index, set.Square){ actionHex = hex };
            HandleNewOrder( ord );
        }

        internal static void MPCheatOrderAddTech(Player p, Technology tech)
        {
            // The technology is added through TechManager.AddTechnology rather than set as the
            // active research.
            Orders ord = new Orders(Type.CheatAddTech, p) { stringParam = tech.ID };
            HandleNewOrder( ord );
        }

        /// <summary>
        ///     Cheat order to add money
        /// </summary>
        /// <param name="amount">How much to add, can be negative or positive</param>
        internal static void MPCheatOrderAddMoney(Player p, int amount)
        {
            // The amount is applied as signed money through AddMoney, with
            // IncomeSummary.Source.Unknown as the source.
            Orders ord = new Orders(Type.CheatAddMoney, p) { intParam = amount };
            HandleNewOrder( ord );
        }

        public static void SaveGame(SavedGame sg)
        {
            // Assigns references to the live lists, so the saved game object shares them with the
            // queue until it is serialized.
            sg.LocalOrders = localOrders;
            sg.TempOrders = tempOrders;
            sg.OrderAction = currentMode;
        }

        // Rebuild lists when loading game
        public static bool LoadGame(SavedGame sg)
        {
            // Replaces the static lists and mode with the saved ones. Any orders queued before the
            // load are dropped.
            localOrders = sg.LocalOrders;
            tempOrders = sg.TempOrders;
            currentMode = sg.OrderAction;

            // Paths in both lists get OnGameLoaded called on their MoveCaps after deserialization;
            // orders without a path are skipped. The method always returns true.
            foreach (Orders ord in localOrders)
                if (ord.path != null)
                    ord.path.MoveCaps.OnGameLoaded(); 

            foreach (Orders ord in tempOrders)
                if (ord.path != null)
                    ord.path.MoveCaps.OnGameLoaded(); 

            return true;
        }

        private void Execute()
        {
            // Exceptions from any handler are caught here, including the
            // ArgumentOutOfRangeException thrown by GetStack, GetPlayer and the type lookups. They
            // are logged to both the Unity console and MyDebug and not rethrown, so ExecuteAll and
            // HandleNewOrder continue.
            try {
                // Every Type value needs a case here. A value without one reaches the default
                // branch, which only logs an error.
                switch (orderTtype) {
                    case Type.RecruitUnit:
                        ExecuteRecruitUnit();
                        break;
                    case Type.QueueInternalBuilding:
                        ExecuteQueueBuilding();
                        break;
                    case Type.QueueExternalBuilding:
                        ExecuteQueueExternalBuilding();
                        break;
                    case Type.ImproveHex:
                        ExecuteImproveHex();
                        break;
                    case Type.FoundSettlement:
                        ExecuteFoundSettlement();
                        break;
                    case Type.MoveStack:
                        ExecuteMoveStack();
                        break;
                    case Type.MoveNewUnits:
                        ExecuteMoveNewUnits();
                        break;
                    case Type.CancelOrders:
                        ExecuteCancelOrders();
                        break;
                    case Type.StartTech:
                        ExecuteStartTech();
                        break;
                    case Type.IssueEdict:
                        ExecuteIssueEdict();
                        break;
                    case Type.DisbandUnits:
                        ExecuteDisbandUnits();
                        break;
                    case Type.DestroyBuilding:
                        ExecuteDestroyBuilding();
                        break;
                    case Type.MoveToAttack:
                        ExecuteAttack();
                        break;
                    case Type.SetSleep:
                        ExecuteSleep();
                        break;
                    case Type.SetAutoExplore:
                        ExecuteSetAutoExplore();
                        break;
                    case Type.ChangeFacing:
                        ExecuteChangeFacing();
                        break;
                    case Type.Embark:
                        ExecuteEmbark();
                        break;
                    case Type.Disembark:
                        ExecuteDisembark();
                        break;
                    case Type.AcceptEncounter:
                        ExecuteAcceptEncounter();
                        break;
                    case Type.CancelQueuedItem:
                        ExecuteCancelQueuedItem();
                        break;
                    case Type.DeclareWar:
                        ExecuteDeclareWar();
                        break;
                    case Type.HandleCapturedCity:
                        ExecuteHandleCapturedCity();
                        break;
                    case Type.RenameCity:
                        ExecuteRenameCity();
                        break;
                    case Type.DisbandCity:
                        ExecuteDisbandCity();
                        break;
                    case Type.SetCityAutomanage:
                        ExecuteSetAutomanage();
                        break;
                    case Type.CancelEdict:
                        ExecuteCancelEdict();
                        break;
                    case Type.ChangePositionInFormation:
                        ExecuteChangePositionInFormation();
                        break;
                    case Type.SetFormation:
                        ExecuteSetFormation();
                        break;
                    case Type.SetBattlePlan:
                        ExecuteSetBattlePlan();
                        break;
                    case Type.ChangeTargetFacing:
                        ExecuteChangeTargetFacing();
                        break;
                    case Type.Negotiation:
                        ExecuteNegotiation();
                        break;
                    case Type.PlayerAutomation:
                        ExecutePlayerAutomation();
                        break;
                    case Type.CheatAddUnit:
                        ExecuteCheatAddUnit();
                        break;
                    case Type.CheatAddBuilding:
                        ExecuteCheatAddBuilding();
                        break;
                    case Type.CheatAddExternalBuilding:
                        ExecuteCheatAddExternalBuilding();
                        break;
                    case Type.CheatAddMoney:
                        ExecuteCheatAddMoney();
                        break;
                    case Type.CheatAddTech:
                        ExecuteCheatAddTech();
                        break;
                    case Type.AllyRequest:
                        ExecuteAllyRequest();
                        break;
                    case Type.CeaseAttackVassalRequest:
                        ExecuteCeaseAttackVassalRequest();
                        break;
                    case Type.InvalidNegotiation:
                        ExecuteInvalidNegotiation();
                        break;
                    case Type.ConflictedNegotiation:
                        ExecuteConflictedNegotiation();
                        break;
                    case Type.MoveItemInBuildQueue:
                        ExecuteMoveItemInBuildQueue();
                        break;
                    case Type.MakeFormationPositionPreference:
                        ExecuteMakeFormationPositionPreference();
                        break;
                    case Type.ConvertToHorde:
                        ExecuteConvertToHorde();
                        break;
                    case Type.ConvertToSettlement:
                        ExecuteConvertToSettlement();
                        break;
                    case Type.AppointHeir:
                        ExecuteAppointHeir();
                        break;
                    case Type.AppointToOffice:
                        ExecuteAppointToOffice();
                        break;
                    case Type.AppointConcubine:
                        ExecuteAppointConcubine();
                        break;
                    case Type.Marry:
                        ExecuteMarry();
                        break;
                    case Type.ExecuteCharacter:
                        ExecuteExecuteCharacter();
                        break;
                    case Type.DismissCharacter:
                        ExecuteDismissCharacter();
                        break;
                    case Type.TakeIntoService:
                        ExecuteTakeIntoService();
                        break;
                    case Type.GenerateWifeCandidate:
                        ExecuteGenerteWifeCandidate();
                        break;
                    case Type.GenerateConcubineCandidate:
                        ExecuteGenerteConcubineCandidate();
                        break;
                    default:
                        MyDebug.Error( "Orders", "Unknown order type " + ToString() );
                        break;
                }
            } catch (Exception ex) {
                UnityEngine.Debug.LogError( "Exception processing order " + ToString() + "\n" + ex );
                MyDebug.Error(
                    "Orders", "Exception processing order " + ToString() + "\n" + ex );
            }
        }


        /// <summary>
        /// GetSettlement returns null after logging when no settlement is at cityHex, and the order
        /// is dropped. Unlike most settlement handlers here, this one does not compare the owner
        /// with the issuer.
        /// </summary>
        private void ExecuteRecruitUnit()
        {
            Settlement set = GetSettlement();
            if (set == null)
                return;

            UnitType ut = UnitType.GetFromIndex( indexParam );
            // An unknown type index is logged and then thrown; Execute catches the exception.
            if (ut == null) {
                MyDebug.Error( "Orders", "Invalid unit type index " + indexParam );
                throw new ArgumentOutOfRangeException();
            }

            // intParam is the recruitment pool index stored by Recruit, and actionHex the
            // placement hex.
            SettlementHelper.RecruitUnit(set, GetPlayer(), actionHex, ut, intParam);

            // The leader check runs after recruitment, so a leader unit is still recruited and the
            // case is only logged.
            if (ut.CardClass == UnitType.UnitCardClass.Leader)
                MyDebug.Error( "Orders", "Leader unit recruited at " + set.Name + " " + ut.ID );
        }


        private void ExecuteQueueBuilding()
        {
            Settlement set = GetSettlement();
            // The ownership check drops the order silently if the settlement changed hands between
            // issue and execution.
            if (set == null || set.Owner.Index != playerIndex)
                return;

            BuildingType bt = BuildingType.GetFromIndex( indexParam );
            if (bt == null) {
                MyDebug.Error( "Orders", "Invalid building type index " + indexParam );
                throw new ArgumentOutOfRangeException();
            }

            // The building type index was validated above, so AddToQueue always receives a
            // non-null type.
            set.InternalBuildQueue.AddToQueue( bt );
        }


        private void ExecuteQueueExternalBuilding()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            BuildingType bt = BuildingType.GetFromIndex( indexParam );
            // The building goes into the external queue at actionHex, the hex chosen when the
            // order was issued.
            set.ExternalBuildQueue.AddToQueue( bt, actionHex );
        }


        private void ExecuteImproveHex()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            // The range check covers both negative values and values past the end of
            // ImprovementsList.
            if (indexParam < 0 || indexParam >= TerrainType.ImprovementPotential.ImprovementsList.Count) {
                MyDebug.Error( "Orders", "Invalid improvement type index " + indexParam );
                throw new ArgumentOutOfRangeException();
            }

            TerrainType.ImprovementPotential imp = TerrainType.ImprovementPotential.ImprovementsList[indexParam];
            // The improvement's type chooses one of four settlement queues, and each item is keyed
            // by actionHex. Types outside these four are logged and nothing is queued.
            switch (imp.ImprovementType) {
                case TerrainImprovement.Type.Farm:
                    set.FarmImprovementQueue.AddToQueue( imp, actionHex );
                    break;
                case TerrainImprovement.Type.Clearing:
                    set.ClearanceImprovementQueue.AddToQueue( imp, actionHex );
                    break;
                case TerrainImprovement.Type.Building:
                    set.ExternalBuildQueue.AddToQueue( imp, actionHex );
                    break;
                case TerrainImprovement.Type.Road:
                    set.RoadImprovementQueue.AddToQueue( imp, actionHex );
                    break;
                default:
                    MyDebug.Error( "Orders", "Unhandled improvement type " + imp.ImprovementType );
                    break;
            }
        }

        private void ExecuteCancelQueuedItem()
        {
            Settlement set = GetSettlement();
            if (set == null)
                return;

            // The settlement square in actionHex marks an internal build queue item, as encoded by
            // CancelQueuedItem.
            if (actionHex == set.Square) {
                // indexParam is the item's index at issue time. An index that is now out of range
                // throws, and Execute catches it.
                BuildingQueue.QueueItem item = set.InternalBuildQueue.Items[indexParam];
                set.InternalBuildQueue.Remove( item, true );
            } else {
                BuildingQueue q = null;
                // indexParam holds a TerrainImprovement.Type cast to int, which selects the same
                // queue ImproveHex used.
                switch ((TerrainImprovement.Type)indexParam) {
                    case TerrainImprovement.Type.Farm:
                        q = set.FarmImprovementQueue;
                        break;
                    case TerrainImprovement.Type.Clearing:
                        q = set.ClearanceImprovementQueue;
                        break;
                    case TerrainImprovement.Type.Building:
                        q = set.ExternalBuildQueue;
                        break;
                    case TerrainImprovement.Type.Road:
                        q = set.RoadImprovementQueue;
                        break;
                    default:
                        MyDebug.Error( "Orders", "Attempting to cancel unhandled improvement type " );
                        return;
                }

                // The item is found by its hex. If no item matches any more, nothing is removed
                // and no error is logged.
                BuildingQueue.QueueItem item = q.Items.Find( x => x.Pos == actionHex );
                if (item != null)
                    q.Remove( item, true );
            }
        }

        private void ExecuteFoundSettlement()
        {
            // Just in case
            if (SettlementHelper.CanFoundSettlement( GetPlayer(), stackHex ) ) {
                // Founding is checked again at execution time, and the stack is fetched only after
                // that check passes. If the check fails, nothing happens and nothing is logged.
                UnitStack st = GetStack();
                // indexParam is the UniqueID of the unit chosen by FoundSettlement when the order
                // was issued.
                GameUnit u = st.Units.Find( x => x.UniqueID == indexParam );
                if (u == null)
                    MyDebug.Error( "Orders", "No settler found attempting to found settlement " + st.ToString() );
                else
                    SettlementHelper.FoundSettlement( st, u);
            }
        }

        private void ExecuteMoveStack()
        {
            UnitStack st = GetStack();
            // A null split means the stored IDs cover the whole stack, or no list was given, so
            // the whole stack moves.
            StackSplit split = GetSplitToMove( st );
            if (split != null)
                split.OrderMove( path, floatParam );
            else
                st.OrderMove( path, floatParam );
        }

        private void ExecuteMoveNewUnits()
        {
            UnitStack st = GetStack();

            // Each stored hash claims the first unit in the stack that has that type, was
            // recruited this turn and is not already claimed. For example, hashes [h, h] against
            // three such units of type h pick the first two. A hash with no match is logged and
            // skipped.
            List<GameUnit> units = new List<GameUnit>( unitIDsOrTypeHashes.Count );
            for (int i = 0; i < unitIDsOrTypeHashes.Count; ++i) {
                bool found = false;
                for (int j = 0; j < st.Units.Count; ++j) {
                    GameUnit u = st.Units[j];
                    if (u.UnitType.ID.GetHashCode() == unitIDsOrTypeHashes[i] && u.TurnRecruited == GameController.CurrentTurn &&
                        !units.Contains( u )) {
                        units.Add( u );
                        found = true;
                        break;
                    }
                }
                if (!found) MyDebug.Error( "Orders", "New unit not found in stack " + unitIDsOrTypeHashes[i] );
            }

            // If PrepareToOrderSubset returns null, the move is given to the whole stack instead.
            StackSplit split = st.PrepareToOrderSubset( units );
            if (split != null)
                split.OrderMove( path, floatParam );
            else
                st.OrderMove( path, floatParam );
        }

        private void ExecuteCancelOrders()
        {
            UnitStack st = GetStack();

            // Whether the whole stack is meant is decided by comparing counts, not by checking
            // that each ID is in the stack.
            if (unitIDsOrTypeHashes == null || unitIDsOrTypeHashes.Count == st.NumUnits) {
                // Cancel whole stack
                st.CancelMove();

                if (unitIDsOrTypeHashes != null)
                    st.CancelAllSplits();   // Handles civilians that may be grouped seperately to crd
            } else {
                // Cancel subset
                List<GameUnit> units = GetUnitsFromIDs( st );
                StackSplit split = GetSplitRepresentingUnits( st, units );
                if (split != null) {
                    int ind = st.Splits.IndexOf( split );
                    st.CancelSplit( ind );
                } else {
                    // Make a list of the remaining units
                    List<GameUnit> remunits = new List<GameUnit>(st.Units);
                    foreach (var u in units)
                        remunits.Remove(u);

                    // New civilian and screened units have their movement destroyed on creation, so do not attempt to regroup these
                    bool newCivOrScreenUnits = GetPlayer().IsAI && !remunits.Exists(x => x.TurnRecruited != GameController.CurrentTurn);
                    
                    // Order the remaining units to move again
                    if (remunits.Count > 0 && !newCivOrScreenUnits) {
                        StackSplit s1 = st.PrepareToOrderSubset( remunits );
                        // CopyOrdersFrom must run before st.CancelMove below, otherwise the
                        // stack's orders would already be gone when the remaining units copy them.
                        if (s1 != null)
                            s1.CopyOrdersFrom(st);
                    }

                    // Cancel the whole stack
                    st.CancelMove();
                }
            }
        }


        private void ExecuteStartTech()
        {
            // An unknown technology ID ends the order silently.
            Technology tip = Technology.GetItem(stringParam);
            if (tip == null) return;

            Player p = GetPlayer();
            // The technology becomes the player's active research item through TechManager.
            p.TechManager.MakeActiveResearchItem( tip );
        }


        private void ExecuteIssueEdict()
        {
            Edict ed = Edict.GetFromID(stringParam);
            if (ed == null) 
                return;

            Player p = GetPlayer();
            // The edict is issued on the issuing player's own edict set.
            p.Edicts.IssueEdict( ed );
        }


        private void ExecuteCancelEdict()
        {
            Edict ed = Edict.GetFromID( stringParam );
            if (ed == null)
                return;

            Player p = GetPlayer();
            // Cancels the edict on the issuing player's edict set.
            p.Edicts.CancelEdict( ed );
        }


        private void ExecuteDisbandUnits()
        {
            UnitStack st = GetStack();
            // Only IDs still found in the stack are disbanded; the missing ones are logged by
            // GetUnitsFromIDs.
            List<GameUnit> units = GetUnitsFromIDs( st );

            foreach (GameUnit u in units) {
                StackHelper.DisbandUnit( u, true );
            }
            // The stack is adjusted once, after all units are gone. It is only rearranged and
            // redrawn if it still has units or is a garrison.
            StackHelper.AdjustStackAfterUnitsRemoved( st );
            if (st.NumUnits > 0 || st.InGarrison) {
                st.ArrangeUnits();
                st.UpdateAvatar();
            }
        }


        private void ExecuteDestroyBuilding()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            // When stackHex equals the settlement square, the first facility whose type index
            // matches indexParam is destroyed.
            if (stackHex == set.Square) {
                Facility f = set.Facilities.Find( x => x.Type.Index == indexParam );
                if (f != null) {
                    set.DestroyBuilding( f );
                }
                else {
                    MyDebug.Error("Orders", "Ordering destruction of a building that doesn't exist at " + set.Name +
                                            " index " + intParam);
                }
            }
            else {
                // Otherwise the facility whose external building sits on stackHex is chosen.
                Facility f = set.Facilities.Find( x => x.ExtBuilding != null && x.ExtBuilding.Square == stackHex );
                if (f != null) {
                    set.DestroyBuilding( f );
                } else {
                    MyDebug.Error( "Orders", "Ordering destruction of external building that doesn't exist at " + set.Name + 
                        " at " + stackHex );
                }
            }
        }


        private void ExecuteAcceptEncounter()
        {
            UnitStack st = GetStack();
            // GetStack throws rather than returning null. The order needs both a stack leader and
            // an encounter in the stack's hex, and logs and stops if either is missing.
            if (st != null) {
                Leader l = Leader.StackLeader( st );
                if (l == null) {
                    MyDebug.Error("Orders", "Attempting to accept encounter without a leader at " + st.LastMapPos);
                    return;
                }

                MapEncounterInstance enc = MapEncounterInstance.GetEncounterInHex(st.LastMapPos);
                if (enc == null) {
                    MyDebug.Error("Orders", "Attempting to accept encounter, but none exists at " + st.LastMapPos);
                    return;
                }

                enc.AcceptOffer(l);
                // The money display is refreshed only when the stack belongs to the current
                // player.
                if (st.Player == GameController.CurrentPlayer)
                    CreateHUD.UpdateMoneyDisplay(st.Player);
            }
        }


        private void ExecuteDisembark()
        {
            UnitStack st = GetStack();
            List<GameUnit> units = new List<GameUnit>();
            // The stored IDs are looked for among the units carried by each unit in the stack. IDs
            // not found are left out without logging.
            foreach(GameUnit u in st.Units)
            {
                if(u.NumEmbarkedUnits > 0)
                {
                    foreach(GameUnit e in u.EmbarkedUnits)
                    {
                        if(unitIDsOrTypeHashes.Contains(e.UniqueID))
                            units.Add(e);

                    }
                }
            }

            // actionHex is the landing hex chosen when the order was issued.
            NavalHelper.DisembarkUnits( st, units, actionHex );
        }


        private void ExecuteEmbark()
        {
            UnitStack st = GetStack();
            List<GameUnit> units = GetUnitsFromIDs(st);
            // The target stack is looked up at actionHex, the position recorded for it by
            // OrderEmbark.
            UnitStack targetStack = UnitStack.GetStackAt(actionHex);
            NavalHelper.Embark(st, units, targetStack);
        }


        private void ExecuteSetAutoExplore()
        {
            UnitStack st = GetStack();
            // Only 1 turns auto explore on; any other value turns it off.
            bool state = intParam == 1 ? true : false;

            if (unitIDsOrTypeHashes == null || unitIDsOrTypeHashes.Count == st.NumUnits) {
                // Whole stack
                st.AutoExplore = state;
            } else {
                // Sub set
                List<GameUnit> units = GetUnitsFromIDs( st );

                // See if we have a valid split already, in which case just change it
                StackSplit split = GetSplitRepresentingUnits( st, units );
                // If a split already holds exactly these units, only its flag changes and no units
                // are regrouped.
                if (split != null) {
                    split.AutoExpore = state;
                } else {
                    List<GameUnit> splitUnits = new List<GameUnit>();
                    // Only units whose current group disagrees with the new state are collected.
                    // For example, with the stack set to off and two core units ordered on, both
                    // are split out and switched on; units already in agreement stay where they
                    // are.
                    foreach (GameUnit u in units) {
                        StackSplit us = GetSplitForUnit( st, u );
                        // Unit is in heart of stack
                        if (us == null) {
                            // Only requires a change if new state is inconsistent with stack
                            if (state != st.AutoExplore)
                                splitUnits.Add( u );
                        } else if (us.AutoExpore != state) {
                            // Unit is in a split but requires a change to group it with others
                            splitUnits.Add( u );
                        }
                    }

                    if (splitUnits.Count > 0) {
                        // If PrepareToOrderSubset returns null, no split is created and the units
                        // keep their previous state.
                        StackSplit s1 = st.PrepareToOrderSubset( splitUnits );
                        if (s1 != null)
                            s1.AutoExpore = state;
                    }
                }
            }
        }


        private void ExecuteSleep()
        {
            UnitStack st = GetStack();
            // Applies to the whole stack regardless of any unit list.
            st.Sleep = intParam == 1 ? true : false;
        }


        private void ExecuteChangeFacing()
        {
            UnitStack st = GetStack();
            List<GameUnit> units = GetUnitsFromIDs(st);

            // The facing is set on the stack and units are repositioned only when the listed units
            // do not form an existing split. When they do match a split, this handler changes
            // nothing.
            StackSplit split = GetSplitRepresentingUnits(st, units);
            if (split == null) {
                st.Facing = floatParam;
                st.PlaceUnitsInCurrentFormation();
            }
        }

        private void ExecuteChangeTargetFacing()
        {
            UnitStack st = GetStack();
            List<GameUnit> units = GetUnitsFromIDs(st);

            StackSplit split = GetSplitRepresentingUnits(st, units);
            // The target facing goes on the matching split if there is one, otherwise on the
            // stack.
            if (split == null)
                st.TargetFacing = floatParam;
            else
                split.TargetFacing = floatParam;
        }

        private void ExecuteSetFormation()
        {
            UnitStack st = GetStack();
            List<GameUnit> units = GetUnitsFromIDs(st);

            StackSplit split = GetSplitRepresentingUnits(st, units);
            // For a split, the split is rearranged first and then the stack, so both layouts
            // reflect the new formation.
            if (split == null) {
                st.Formation.DesiredFormation = (UnitStackFormation.Formation)intParam;
                st.ArrangeUnits();
            } else {
                split.Formation.DesiredFormation = (UnitStackFormation.Formation)intParam;
                split.ArrangeUnits();
                st.ArrangeUnits();
            }
        }

        private void ExecuteChangePositionInFormation()
        {
            UnitStack st = GetStack();
            // These lines undo the row*16+col packing from SetPositionInFormation.
            int row = intParam >> 4;
            int col = intParam & 15;
            GameUnit u = st.Units.Find(x => x.UniqueID == indexParam);

            // The unit's stored preference is updated as well as its current slot, so later
            // rearrangements keep the new position.
            u.PreferredFormationRow = (byte)row;
            u.PreferredFormationPos = (byte)col;
            st.MoveUnitInFormation( u, row, col );
        }

        private void ExecuteMakeFormationPositionPreference()
        {
            UnitStack st = GetStack();
            List<GameUnit> units = GetUnitsFromIDs(st);

            foreach (GameUnit u in units) {
                // A value of 0x80 in either preference field causes that field to be filled from
                // the unit's current slot. Fields already set are left alone.
                if (u.PreferredFormationPos == 0x80 || u.PreferredFormationRow == 0x80) {
                    UnitStackFormation f = null;
                    List<GameUnit> l = null;
                    // The slot is read from the stack's formation when the unit is among the
                    // non-splitting units. Otherwise it comes from the formation of the split
                    // containing it, and its list index converts to a row and column.
                    if (st.NonSplittingUnits.Contains( u )) {
                        f = st.Formation;
                        l = st.NonSplittingUnits;
                    } else {
                        List<GameUnit> l1 = new List<GameUnit> { u };
                        StackSplit s1 = st.GetSplitContainingUnits( l1 );
                        f = s1.Formation;
                        l = s1.Units;
                    }

                    int ind = l.IndexOf( u );
                    if (u.PreferredFormationRow == 0x80)
                        u.PreferredFormationRow = (byte)f.GetRow( ind );
                    if (u.PreferredFormationPos == 0x80)
                        u.PreferredFormationPos = (byte)f.GetColumn( ind );
                }
            }
        }

        private void ExecuteSetBattlePlan()
        {
            UnitStack st = GetStack();
            List<GameUnit> units = GetUnitsFromIDs(st);

            // Every listed unit still in the stack gets the plan, decoded through a byte cast.
            foreach (GameUnit u in units)
                u.BattlePlan = (UnitBattlePlan)((byte)intParam);
        }


        private void ExecuteAttack()
        {
            UnitStack st = GetStack();
            // The target is looked up at the path's end when the order runs. If nothing is there,
            // the same path and units are used for a plain move.
            UnitStack target = UnitStack.GetStackAt(path.End);
            if (target == null) {
                ExecuteMoveStack();
                return;
            }

            // The move-or-split choice matches ExecuteMoveStack, and the attack goes to the split
            // when the IDs name only part of the stack.
            StackSplit split = GetSplitToMove( st );
            if (split != null)
                split.Attack( path, floatParam, target, true );
            else
                st.Attack( path, floatParam, target, true ); 
        }

        private void ExecuteDeclareWar()
        {
            Player declarer = GetPlayer();
            // indexParam is used directly as an index into Player.Players.
            Player target = Player.Players[indexParam];

            SPos? pos = null;
            // This decodes the (-1,-1) marker written by OrderDeclareWar; a -1 in either
            // coordinate means no location is passed.
            if (actionHex.X != -1 && actionHex.Y != -1)
                pos = actionHex;

            declarer.Relations.DeclareWar( target, pos,
                (WarRecord.Reason)intParam );
        }

        private void ExecuteHandleCapturedCity()
        {
            Settlement set = GetSettlement();
            // The settlement must still be owned by the issuer, who became its owner on capture.
            if (set == null || set.Owner.Index != playerIndex) return;

            int action = intParam;
            // Occupy
            if (action == 0) {
                SettlementHelper.OccupySettlementCaptureChoice( set );
            } else if (action == 1) { // Sacked
                SettlementHelper.SackSettlement( set, set.GarrisonStack );
            } else if (action == 2) { // Destroyed
                SettlementHelper.AttemptDestroySettlement( set, set.GarrisonStack );
            }
        }


        private void ExecuteRenameCity()
        {
            Settlement set = GetSettlement();
            // The ownership check means a rename arriving after the city changed hands has no
            // effect.
            if (set == null || set.Owner.Index != playerIndex) return;

            set.Name = stringParam;
        }


        private void ExecuteDisbandCity()
        {
            Settlement set = GetSettlement();
            // Disbanding goes through SettlementHelper once ownership is confirmed.
            if (set == null || set.Owner.Index != playerIndex) return;

            SettlementHelper.DisbandSettlement( set );
        }

        private void ExecuteSetAutomanage()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex) return;

            // The stored int is cast back to AutoManageSetting.
            set.AutoManagement = (AutoManageSetting)intParam;
        }


        private void ExecuteNegotiation()
        {
            // The two factions are shown as having made contact before the response is handled,
            // whatever that response is.
            DipHelper.ShowContacted( negotiation.Proposer, negotiation.Listener );

            Response.ResponseType response = (Response.ResponseType)intParam;

            // A counter leaves the negotiation open and only queues an offer message for the
            // listener. A decline queues a refusal for a human proposer and concludes the deal as
            // rejected. Any other response only marks contact.
            if (response == Response.ResponseType.Counter) {
                // Queue up a message to the original player about the counter
                if ( negotiation.Listener.IsHuman || GameData.Current.MPHiddenHumans) {
                    DiplomaticOfferMessage m = new DiplomaticOfferMessage( negotiation.Proposer, negotiation );
                    negotiation.Listener.AddMessage( m );
                }
            } else if (response == Response.ResponseType.Decline) {

                // Queue up a refusal to accept message
                if (negotiation.Proposer.IsHuman)
                    if (negotiation.Listener.IsHuman || GameData.Current.MPHiddenHumans) {
                        string speech = DipSpeech.DeclineOffer( negotiation.Listener, negotiation );
                        Response r = new Response( Response.ResponseType.Decline, speech );
                        DiplomaticResponseMessage m = new DiplomaticResponseMessage( negotiation.Listener, negotiation, r );
                        negotiation.Proposer.AddMessage( m );
                    }

                negotiation.Conclude( false );
            } else if (response == Response.ResponseType.Accept) {

                // Offer is supposedly accepted, but check to see if the
                // Proposer has created an invalid deal with another AI
                // in the meantime
                // Only necessary in MP as execution delayed
                if (indexParam == 1) {
                    // Only delayed acceptances (indexParam 1) are checked again, because the
                    // deal's items may have changed since it was accepted.
                    if (!NegotiationStillValid( negotiation )) {
                        // Rewriting the type makes later scans, such as ExistsUnresolvedOffer,
                        // stop treating the order as a live negotiation. The deal is not
                        // concluded.
                        orderTtype = Type.InvalidNegotiation;
                        ExecuteInvalidNegotiation();
                        return;
                    }
                }

                // Queue up an acceptance message
                if (negotiation.Proposer.IsHuman)
                    if (negotiation.Listener.IsHuman || GameData.Current.MPHiddenHumans) {
                        string speech = DipSpeech.AcceptOffer( negotiation.Listener, negotiation );
                        Response r = new Response( Response.ResponseType.Accept, speech );
                        DiplomaticResponseMessage m = new DiplomaticResponseMessage( negotiation.Listener, negotiation, r );
                        negotiation.Proposer.AddMessage( m );
                    }

                // The deal is concluded as accepted only after the acceptance message is queued.
                negotiation.Conclude( true );
            }
        }

        private void ExecutePlayerAutomation()
        {
            // Reads Player.Players directly by index, without the range check in GetPlayer.
            Player p = Player.Players[playerIndex];

            // Any non-zero intParam counts as true.
            bool val = intParam == 0 ? false : true;

            // Fields 0, 2 and 3 set bool flags and field 1 sets the spending value from
            // floatParam. Any other field number does nothing.
            if (indexParam == 0)
                p.Automation.AutomanageNewSettlements = val;
            else if (indexParam == 1)
                p.Automation.AutomanageSpending = floatParam;
            else if(indexParam == 2)
                p.Automation.ManageFarming = val;
            else if (indexParam == 3)
                p.Automation.ManageTech = val;
        }

        private void ExecuteAllyRequest()
        {
            Player player = GetPlayer();
            Player p = Player.Players[indexParam];
            Player ally = Player.Players[intParam];
            // When agreed, the issuer goes to war with the target for the defensive alliance, and
            // the ally links its war record. In both branches the ally's AI relations are told the
            // outcome.
            if (floatParam > 0) {
                player.Relations.DeclareWar( p, null, WarRecord.Reason.DefensiveAlliance );
                ally.Relations.LinkAllyWarRecord( player, p );
                ally.AIPlayer.AIRelations.DefensiveAllianceHonoured( player, p );
            } else {
                ally.Relations.DefensiveAllianceNotHonored(player);
                ally.AIPlayer.AIRelations.DefensiveAllianceNotHonoured( player, p );
            }
        }

        private void ExecuteCeaseAttackVassalRequest()
        {
            Player player = GetPlayer();
            Player p = Player.Players[indexParam];
            Player overlord = Player.Players[intParam];
            // When agreed, the issuer makes peace with the vassal.
            if (floatParam > 0) {
                player.Relations.SetAtPeace( p, true );
            } else {
                WarRecord record = p.Relations.GetWarRecord(player);
                // When refused, the overlord declares war on the issuer. The vassal's war record
                // with the issuer, read after that declaration, is then tied to the overlord's
                // record, if the vassal has one.
                overlord.Relations.DeclareWar(player, null, WarRecord.Reason.DefensiveAlliance);
                WarRecord sec = p.Relations.GetWarRecord(player);
                WarRecord vassalRecord = overlord.Relations.GetWarRecord(player);
                if(sec != null)
                    sec.SetPrimaryWar(vassalRecord);
            }
        }

        private void ExecuteConflictedNegotiation()
        {
            // Each human party is told the deal conflicted, naming the other party. The deal
            // itself is never concluded.
            if (negotiation.Proposer.IsHuman) {
                FactionNewsMessage message = new FactionNewsMessage(
                                        TextManager.Translate("DP Negotiaiton Conflicted Title"),
                                        TextManager.Translate("DP Negotiation Conflicted Msg"),
                                        negotiation.Listener );
                negotiation.Proposer.AddMessage( message );
            }
            if (negotiation.Listener.IsHuman) {
                FactionNewsMessage message = new FactionNewsMessage(
                                    TextManager.Translate("DP Negotiaiton Conflicted Title"),
                                    TextManager.Translate("DP Negotiation Conflicted Msg"),
                                    negotiation.Proposer );
                negotiation.Listener.AddMessage( message );
            }
        }

        private void ExecuteInvalidNegotiation()
        {
            // Mirrors the conflicted case with the invalid title and message; the deal is not
            // concluded.
            if (negotiation.Proposer.IsHuman) {
                FactionNewsMessage message = new FactionNewsMessage(
                                        TextManager.Translate("DP Negotiaiton Invalid Title"),
                                        TextManager.Translate("DP Negotiation Invalid Msg"),
                                        negotiation.Listener);
                negotiation.Proposer.AddMessage( message );
            }
            if (negotiation.Listener.IsHuman) {
                FactionNewsMessage message = new FactionNewsMessage(
                                        TextManager.Translate("DP Negotiaiton Invalid Title"),
                                        TextManager.Translate("DP Negotiation Invalid Msg"),
                                        negotiation.Proposer);
                negotiation.Listener.AddMessage( message );
            }
        }

        private void ExecuteMoveItemInBuildQueue()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            BuildingQueue q = set.InternalBuildQueue;
            // indexParam is the item's index at issue time; an out-of-range index throws and is
            // caught by Execute.
            BuildingQueue.QueueItem item = q.Items[indexParam];
            // intParam is the new position passed to MoveItem.
            q.MoveItem(item, intParam, true);
        }

        private void ExecuteConvertToHorde()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            // The settlement is converted to a horde form only after the ownership check.
            HordeSettlement.ConvertToHordeSettlement( set );
        }

        private void ExecuteConvertToSettlement()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            // Reverses ConvertToHorde, with the same ownership check.
            HordeSettlement.ConvertToFixedSettlement( set );
        }

        private void ExecuteAppointHeir()
        {
            // The character is looked up by the ID in intParam. A missing character is logged, and
            // one owned by another player is ignored silently.
            CourtCharacter heir = CourtCharacter.FindFromID(intParam, true);
            if (heir != null) {
                if (heir.Player == GetPlayer())
                    CharacterHelper.AppointNewHeir(heir, true);
            } else {
                MyDebug.Error("Orders", "Unable to find court character ID " + intParam);
            }
        }

        private void ExecuteAppointToOffice()
        {
            // The character and the office must both resolve, and the character must belong to the
            // issuer.
            CourtCharacter cc = CourtCharacter.FindFromID(intParam, true);
            if (cc == null) {
                MyDebug.Error( "Orders", "Unable to find court character " + intParam );
                return;
            }

            CourtOffice office = CourtOffice.GetFromID( stringParam );
            if (office == null) {
                MyDebug.Error( "Orders", "Unable to find office " + stringParam );
                return;
            }

            if (cc.Player == GetPlayer()) {
                CharacterHelper.AssignToOffice( cc, office, true );
            }
        }

        private void ExecuteAppointConcubine()
        {
            // Follows the same lookup and ownership rule as AppointHeir.
            CourtCharacter cons = CourtCharacter.FindFromID(intParam, true);
            if (cons != null) {
                if (cons.Player == GetPlayer())
                    CharacterHelper.AppointAsConcubine(cons, true);
            } else {
                MyDebug.Error("Orders", "Unable to find court character to be concubine " + intParam);
            }
        }

        private void ExecuteMarry()
        {
            CourtCharacter cc = CourtCharacter.FindFromID(intParam, true);
            if (cc == null) {
                MyDebug.Error("Orders", "Unable to find court character " + intParam);
                return;

            }

            // The second character's ID comes from indexParam. The marriage needs both characters
            // to belong to the issuer.
            CourtCharacter wife = CourtCharacter.FindFromID(indexParam, true);
            if (wife == null) {
                MyDebug.Error( "Orders", "Unable to find court character " + indexParam );
                return;
            }

            if (cc.Player == GetPlayer() && wife.Player == GetPlayer()) 
                CharacterHelper.Marry( cc, wife, true );
        }

        private void ExecuteExecuteCharacter()
        {
            // Follows the same lookup and ownership rule as the other court handlers.
            CourtCharacter heir = CourtCharacter.FindFromID(intParam, true);
            if (heir != null) {
                if (heir.Player == GetPlayer())
                    CharacterHelper.ExecuteCharacter(heir, true);
            } else {
                MyDebug.Error( "Orders", "Unable to find court character to execute " + intParam );
            }
        }

        private void ExecuteDismissCharacter()
        {
            // A character owned by another player is ignored without a log entry.
            CourtCharacter cc = CourtCharacter.FindFromID(intParam, true);
            if (cc != null) {
                if (cc.Player == GetPlayer())
                    CharacterHelper.DismissCharacter(cc, true);
            } else {
                MyDebug.Error( "Orders", "Unable to find court character to dismiss " + intParam );
            }
        }

        private void ExecuteTakeIntoService()
        {
            CourtCharacter cc = CourtCharacter.FindFromID(intParam, true);
            if (cc != null) {
                // The character must also still be alive, and the issuing player takes it into
                // service.
                if (cc.Player == GetPlayer() && cc.IsAlive)
                    CharacterHelper.TakeIntoService(GetPlayer(), cc, true);
            } else {
                MyDebug.Error( "Orders", "Unable to find court character to dismiss " + intParam );
            }

        }

        private void ExecuteGenerteWifeCandidate()
        {
            CourtCharacter cc = CourtCharacter.FindFromID( intParam, true );
            if(cc != null) {
                var suitableCharactersToMarry = new List<CourtCharacter>();
                var possibleCharactersToMarry = new List<CourtCharacter>();
                // Asks for up to 3 suitable candidates and generates only the shortfall. For
                // example, 1 suitable candidate means 2 new ones are generated. This handler does
                // not check ownership.
                CharacterHelper.GetMarriageCandidates(cc, suitableCharactersToMarry, possibleCharactersToMarry, 3);
                if(suitableCharactersToMarry.Count < 3) {
                    var numNewCandidatesNeeded = 3 - suitableCharactersToMarry.Count;
                    CharacterHelper.GenerateMarriageCandidates( cc, numNewCandidatesNeeded );
                }
            } else {
                MyDebug.Error( "Orders", "Unable to find court character for wife candidate " + intParam );
            }
        }

        private void ExecuteGenerteConcubineCandidate()
        {
            CourtCharacter cc = CourtCharacter.FindFromID( intParam, true );
            if(cc != null) {
                var suitableCharactersToMarry = new List<CourtCharacter>();
                var possibleCharactersToMarry = new List<CourtCharacter>();
                // Same shortfall rule as the wife candidates, using the concubine lists and
                // generator.
                CharacterHelper.GetConcubineCandidates(cc, suitableCharactersToMarry, possibleCharactersToMarry, 3);
                if(suitableCharactersToMarry.Count < 3) {
                    var numNewCandidatesNeeded = 3 - suitableCharactersToMarry.Count;
                    CharacterHelper.GenerateConcubineCandidates( cc, numNewCandidatesNeeded );
                }
            } else {
                MyDebug.Error( "Orders", "Unable to find court character for wife candidate " + intParam );
            }
        }

        private void ExecuteCheatAddTech()
        {
            // An unknown technology ID ends the order silently.
            Technology tip = Technology.GetItem(stringParam);
            if (tip == null) return;

            Player p = GetPlayer();
            p.TechManager.AddTechnology( tip, TechManager.InventionRecord.InventionMethod.Start );
        }

        private void ExecuteCheatAddMoney()
        {
            // Reads Player.Players directly by index; a negative amount reduces money.
            Player.Players[playerIndex].AddMoney( IncomeSummary.Source.Unknown, intParam);
        }

        private void ExecuteCheatAddExternalBuilding()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            // The building type is passed as resolved, at the hex stored in actionHex.
            BuildingType bt = BuildingType.GetFromIndex( indexParam );
            set.AddExternalBuilding( bt, actionHex );
        }

        private void ExecuteCheatAddBuilding()
        {
            Settlement set = GetSettlement();
            if (set == null || set.Owner.Index != playerIndex)
                return;

            BuildingType bt = BuildingType.GetFromIndex( indexParam );
            if (bt == null) {
                MyDebug.Error( "Orders", "Invalid building type index " + indexParam );
                throw new ArgumentOutOfRangeException();
            }

            // The building is added only if the settlement has space for it, and building effects
            // on unrest are updated right after.
            if (set.HasSpaceForBuilding( bt, false )) {
                set.AddBuilding( bt );
                set.Unrest.UpdateBuildingEffects();
            }
        }

        private void ExecuteCheatAddUnit()
        {
            UnitType ut = UnitType.GetFromIndex( indexParam );
            if (ut == null) {
                MyDebug.Error( "Orders", "Invalid unit type index " + indexParam );
                throw new ArgumentOutOfRangeException();
            }

            // The unit is created at stackHex for the issuing player.
            StackHelper.CreateUnit( Player.Players[playerIndex], stackHex, ut );
        }

        // We call exec here so it will get added to the queue of orders to be sent to other players at end of player turn,
        // otherwise it wouldn't occur in MP
        private static void HandleNewOrder(Orders ord, bool preventLocalExecution = false)
        {
            // Every order goes into localOrders in every mode, and orderIndex records its position
            // there.
            ord.orderIndex = localOrders.Count;
            localOrders.Add( ord );

            if (currentMode == Action.ExecuteAndQueue) {
                Player p = Player.Players[ord.playerIndex];
                // This mode expects only a local human to issue orders; a failed assertion is
                // reported through MyDebug.Assert.
                MyDebug.Assert(p.IsHuman && p.IsLocal, "Orders", "Issued queue and execute for non local human");

                if (!preventLocalExecution) {
                    // The flag is set after Execute returns. Execute swallows exceptions, so an
                    // order whose handler failed is still marked as executed and ExecuteAll will
                    // not retry it.
                    ord.Execute();
                    ord.executedLocally = true; // Mark as such to avoid duplicating orders in multiplayer - need to do this here so MP code can see it
                }
            } else if (currentMode == Action.CopyToTemp) {
                // In copy mode the order is also added to tempOrders and does not run here.
                tempOrders.Add( ord );
            }
        }

        public override string ToString()
        {
            // Builds a log label from the faction short name, a hex, indexParam and cityHex. It is
            // used in error messages from Execute and GetStack.
            string plirr = Player.Players[playerIndex].Faction.ShortName;
            string altHex = actionHex.ToString();
            // These three types keep their main position in stackHex rather than actionHex, so
            // that hex is shown instead.
            if (orderTtype == Type.FoundSettlement || orderTtype == Type.MoveStack || orderTtype == Type.CancelOrders)
                altHex = stackHex.ToString();
            string res = orderTtype.ToString() + " " + plirr + " Hex " + altHex + " Index " + indexParam +
                         " aux hex " + cityHex;
            return res;
        }

        private Settlement GetSettlement()
        {
            // Returns null after logging when no settlement exists, and every caller checks for
            // null.
            Settlement set = Settlement.GetSettlementAt( cityHex );
            if (set == null) {
                MyDebug.Error( "Orders", "Settlement not found at " + cityHex.ToString() );
            }
            return set;
        }

        /// <summary>
        ///     Find the stack to which an order applies. May not exist if stack
        ///     was destroyed.
        /// </summary>
        /// <returns>The stack associated with this order; throws if it no longer exists</returns>
        private UnitStack GetStack()
        {
            // Throws when no stack is found, so handlers that use GetStack need no null check.
            // When several stacks share the hex, the one from GetStackAt is returned after
            // logging.
            UnitStack st = UnitStack.GetStackAt( stackHex );
            if (st == null) {
                MyDebug.Error( "Orders", "Stack not found at " + stackHex.ToString() );
                throw new ArgumentOutOfRangeException();
            }
            if (UnitStack.Map.GetNumberAt( stackHex ) > 1)
                MyDebug.Error( "Orders", "Multiple stacks in order hex\n" + ToString() );
            return st;
        }

        private Player GetPlayer()
        {
            // Both bounds are checked, and an invalid index is logged and thrown.
            if (playerIndex >= Player.Players.Count || playerIndex < 0) {
                MyDebug.Error( "Orders", "Invalid Player Index " + playerIndex );
                throw new ArgumentOutOfRangeException();
            }
            return Player.Players[playerIndex];
        }

        private List<GameUnit> GetUnitsFromIDs(UnitStack st)
        {
            // unitIDsOrTypeHashes must not be null here. Units come back in the order of the IDs,
            // and missing IDs are logged and skipped, so the result can be shorter than the ID
            // list.
            List<GameUnit> units = new List<GameUnit>( unitIDsOrTypeHashes.Count );
            for (int i = 0; i < unitIDsOrTypeHashes.Count; ++i) {
                GameUnit u = st.Units.Find( x => x.UniqueID == unitIDsOrTypeHashes[i] );
                if (u != null)
                    units.Add( u );
                else
                    MyDebug.Error( "Orders", "Unit ordered to move, but not in stack " + unitIDsOrTypeHashes[i] );
            }
            return units;
        }

        private StackSplit GetSplitToMove(UnitStack st)
        {
            // Decides by count alone. A null list, or one as long as the stack, means the whole
            // stack and returns null.
            if (unitIDsOrTypeHashes == null || unitIDsOrTypeHashes.Count == st.NumUnits)
                return null;

            List<GameUnit> units = GetUnitsFromIDs( st );
            // PrepareToOrderSubset builds or reuses a split for the listed units; a null result
            // makes callers order the whole stack.
            return st.PrepareToOrderSubset( units );
        }

        private StackSplit GetSplitRepresentingUnits(UnitStack st, List<GameUnit> units)
        {
            // Matches the first split with the same unit count that contains every listed unit.
            // Returns null when the units are not exactly one existing split.
            foreach (StackSplit split in st.Splits) {
                StackSplit sp = split;
                if (sp.NumUnits != units.Count)
                    continue;
                if (units.Exists( x => !sp.Units.Contains( x ) ))
                    continue;
                return split;
            }
            return null;
        }

        private StackSplit GetSplitForUnit(UnitStack st, GameUnit gu)
        {
            // Returns null when the unit is in the main body of the stack rather than in a split.
            return st.Splits.Find( x => x.Units.Contains( gu ) );
        }

        /// <summary>
        ///     Makes delayed orders to accept "the same negotiation" mutually invalid
        ///     whenever there is a conflict.
        /// </summary>
        private static void ConvertConflictingOrInvalidNegotiations()
        {
            // Pairs are checked for i < j. A pair with a conflict is marked as
            // ConflictedNegotiation, and the inner loop stops for the first order. For example, if
            // A conflicts with B in A, B, C, then B and C are never compared with A again, and C
            // is compared with B only if B is still a Negotiation.
            List<Orders> orders = FindAllAcceptedDelayedNegotiations();

            for (int i = 0; i < orders.Count - 1; ++i) {
                Orders firstOrd = orders[i];
                // Orders already turned into ConflictedNegotiation by an earlier pair are skipped
                // on both sides.
                if (firstOrd.orderTtype != Type.Negotiation)
                    continue;

                for (int j = i + 1; j < orders.Count; ++j) {
                    Orders secondOrd = orders[j];
                    if (secondOrd.orderTtype != Type.Negotiation)
                        continue;

                    Negotiation firstNeg = firstOrd.negotiation;
                    Negotiation secondNeg = secondOrd.negotiation;

                    // Negotiations actually involve the same faction pairs?
                    if (firstNeg.Proposer != secondNeg.Proposer &&
                        firstNeg.Proposer != secondNeg.Listener &&
                        firstNeg.Listener != secondNeg.Proposer &&
                        firstNeg.Listener != secondNeg.Listener)
                        continue;

                    if (TestIfNegotiationsConflict( firstOrd, secondOrd ))
                        break;
                }
            }

            // Mark as invalid any individual negotiations that have become invalid
            foreach (Orders o in orders) {
                if (o.orderTtype == Type.Negotiation) {
                    foreach (NegotiationItem item in o.negotiation.ItemsDemanded) {
                        if (!item.StillValid()) {
                            o.orderTtype = Type.InvalidNegotiation;
                        }
                    }
                    foreach (NegotiationItem item in o.negotiation.ItemsOffered) {
                        if (!item.StillValid()) {
                            o.orderTtype = Type.InvalidNegotiation;
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Check if all demand items in a negotiation are still valid for the
        ///     proposer and listener
        /// </summary>
        /// <param name="neg">Negotiation to test</param>
        /// <returns>True if still valid</returns>
        private bool NegotiationStillValid(Negotiation neg)
        {
            // When at war the negotiation must contain a peace offer
            if (neg.Proposer.Relations.AtWar( neg.Listener )) {
                if (!neg.OfferExists( x => x is NegotiationMakePeace )) {
                    return false;
                }
            }

            // Every demanded and every offered item must still be valid, and the first failure
            // returns false.
            foreach (NegotiationItem item in neg.ItemsDemanded) {
                if (!item.StillValid()) {
                    return false;
                }
            }

            foreach (NegotiationItem item in neg.ItemsOffered) {
                if (!item.StillValid()) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     Tests for conflicts between the two supplied negotiations. If a conflict
        ///     is found the negotiations are mutually invalidated.
        /// </summary>
        /// <param name="firstOrd">First negotiation</param>
        /// <param name="secondOrd">Second negotiation</param>
        /// <returns>True if a conflict was found</returns>
        private static bool TestIfNegotiationsConflict(Orders firstOrd, Orders secondOrd)
        {
            // Only the first matching shared-faction case is tested. Offered lists go with a
            // proposer and demanded lists with a listener. For example, if the first deal's
            // proposer is the second deal's listener, the first deal's offered items are compared
            // with the second's demanded items.
            bool foundConflict = false;

            Negotiation firstNeg = firstOrd.negotiation;
            Negotiation secondNeg = secondOrd.negotiation;


            // Checks the two negotiations for conflicts
            if (firstNeg.Proposer == secondNeg.Proposer) {
                foundConflict = TestItemsConflict( firstNeg.ItemsOffered, secondNeg.ItemsOffered );
            } else if (firstNeg.Proposer == secondNeg.Listener) {
                foundConflict = TestItemsConflict( firstNeg.ItemsOffered, secondNeg.ItemsDemanded );
            } else if (firstNeg.Listener == secondNeg.Proposer) {
                foundConflict = TestItemsConflict( firstNeg.ItemsDemanded, secondNeg.ItemsOffered );
            } else if (firstNeg.Listener == secondNeg.Listener) {
                foundConflict = TestItemsConflict( firstNeg.ItemsDemanded, secondNeg.ItemsDemanded );
            }

            // Mark both as invalid
            if (foundConflict) {
                // Conflicted
                firstOrd.orderTtype = Type.ConflictedNegotiation;
                // Both orders are marked, so ExecuteConflictedNegotiation informs the humans in
                // each deal.
                secondOrd.orderTtype = Type.ConflictedNegotiation;
            }

            return foundConflict;
        }

        /// <summary>
        ///     Tests if the two supplied lists of items have conflicting items
        /// </summary>
        private static bool TestItemsConflict(IEnumerable<NegotiationItem> list1, IEnumerable<NegotiationItem> list2)
        {
            // Returns true on the first item in list1 that conflicts with list2, and false when
            // list1 is empty.
            foreach (NegotiationItem item in list1) {
                if (item.ConflictsWith( list2 )) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        ///     Returns a list of all accepted negotiations that are delayed
        ///     and must be queued in MP
        /// </summary>
        /// <returns>List of orders containing the requested negotaitions</returns>
        private static List<Orders> FindAllAcceptedDelayedNegotiations()
        {
            // Collects Negotiation orders that involve at least one human party and carry an
            // Accept response. Both locally executed and delayed ones are included.
            List<Orders> negOrds = new List<Orders>();
            foreach (Orders order in localOrders) {
                if (order.orderTtype != Type.Negotiation)
                    continue;

                // Only concerned with human negotiation conclusions
                if (!order.negotiation.Proposer.IsHuman && !order.negotiation.Listener.IsHuman)
                    continue;

                Response.ResponseType rt = (Response.ResponseType)order.intParam;
                if (rt != Response.ResponseType.Accept)
                    continue;
                negOrds.Add( order );
            }
            return negOrds;
        }

        /// <summary>
        ///     Moves executed=agreed negotiation orders where such execution was happens after the
        ///     order has been transmitted to the other AI, to the end of the order list
        /// </summary>
        private static void MoveDelayedNegotiationOrdersToEnd()
        {
            // Removing indexParam 0 leaves only delayed acceptances. These are removed from
            // localOrders and appended at the end in sorted order.
            List<Orders> negOrds = FindAllAcceptedDelayedNegotiations();

            // Remove all orders where the negotiation has been executed
            negOrds.RemoveAll(x => x.indexParam == 0);

            // Nothing to do
            if (negOrds.Count == 0)
                return;

            // Sort list to guarantee same order on all computers
            negOrds.Sort( SortNegotiationOrders );

            // Remove the offending orders and move them to the end
            foreach (Orders ne in negOrds)
                localOrders.Remove( ne );
            localOrders.AddRange( negOrds );
        }

        /// <summary>
        ///     Orders two negotiation orders consitently by the index of the
        ///     players involved in them. The proposer is checked first, followed
        ///     by the listener.
        /// </summary>
        /// <param name="ord1">First negotiation order </param>
        /// <param name="ord2">Second negotiation order </param>
        /// <returns>-1: first preceed second, 1: second preceeds first, 0: same</returns>
        private static int SortNegotiationOrders(Orders ord1, Orders ord2)
        {
            // Compares proposer index first, then listener index. For example, proposer 2 with
            // listener 5 sorts after proposer 2 with listener 3, returning 1. An order with a null
            // negotiation compares as equal to anything.
            Negotiation n1 = ord1.negotiation;
            Negotiation n2 = ord2.negotiation;
            if (n1 == null || n2 == null)
                return 0;
            if (n1.Proposer.Index < n2.Proposer.Index)
                return -1;
            if (n1.Proposer.Index > n2.Proposer.Index)
                return 1;
            if (n1.Listener.Index < n2.Listener.Index)
                return -1;
            if (n1.Listener.Index > n2.Listener.Index)
                return 1;
            return 0;
        }

        #region Nested type: Type

        /// <summary>
        /// Each value is handled by its own case in Execute. InvalidNegotiation and
        /// ConflictedNegotiation are never created by a factory; they only appear when a
        /// Negotiation order is rewritten.
        /// </summary>
        public enum Type {
                RecruitUnit,
                QueueInternalBuilding,
                ImproveHex,
                MoveStack,
                CancelOrders,
                FoundSettlement,
                StartTech,
                IssueEdict,
                QueueExternalBuilding,
                MoveNewUnits,
                DisbandUnits,
                DestroyBuilding,
                MoveToAttack,
                SetSleep,
                SetAutoExplore,
                ChangeFacing,
                Embark,
                Disembark,
                AcceptEncounter,
                CancelQueuedItem,
                DeclareWar,
                HandleCapturedCity,
                RenameCity,
                DisbandCity,
                SetCityAutomanage,
                CancelEdict,
                SetBattlePlan,
                SetFormation,
                ChangePositionInFormation,
                ChangeTargetFacing,
                Negotiation,
                PlayerAutomation,
                CheatAddUnit,
                CheatAddBuilding,
                CheatAddExternalBuilding,
                CheatAddMoney,
                CheatAddTech,
                AllyRequest,
                CeaseAttackVassalRequest,
                InvalidNegotiation,
                ConflictedNegotiation,
                MoveItemInBuildQueue,
                MakeFormationPositionPreference,
                ConvertToHorde,
                ConvertToSettlement,
                AppointHeir,
                AppointToOffice,
                AppointConcubine,
                Marry,
                ExecuteCharacter,
                DismissCharacter,
                TakeIntoService,
                GenerateWifeCandidate,
                GenerateConcubineCandidate
        }

        #endregion
    }
}
