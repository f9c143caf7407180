using System;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    //===================================================================================
    // An actual stack object that exists in the game world.
    //===================================================================================
    [Serializable]
    public class UnitStack
    {
        // A player's faction. Stacks never change owners during a game, although units
        // may transfer between stacks. And when a settlement is captured, its garrison
        // stack becomes the victor's stack.
        public readonly Player Player;

        public readonly int UniqueID;
        public readonly int TurnCreated;

        public enum StackOrder: int {
            Stand,
            Move,
            Attack,
            Flee
        }

        // Global access to all stacks.
        public static List<UnitStack> Stacks = new List<UnitStack>();

        // Squares occupied by stacks.
        public static readonly SparseOccupationMap<UnitStack> Map = new SparseOccupationMap<UnitStack>();

        // Source of unique IDs for older save game versions.
        private static int nextTag = 0;

        // Garrisons of captured settlements are destroyed after everyone has
        // moved.
        private static List<UnitStack> ToDestroyAfterUpdate = new List<UnitStack>();


        // ====================================================================
        // Public methods.

        public UnitStack(Player p, SPos pos, Settlement settlement,
            bool isNaval) {
            Player = p;
            IsNaval = isNaval;
            NextMapPos = pos;
            _LastMapPos = pos;
            WorldPos = GetWorldPos(pos);
            InGarrison = (settlement != null);
            Settlement = settlement;

            if (GameData.Current.SaveGameVersion >= 2) {
                UniqueID = p.GetUniqueItemID();
            } else {
                UniqueID = nextTag++;
            }

            TurnCreated = GameController.CurrentTurn;

            Stacks.Add(this);
            Map.AddItem(this, pos);
            Order = StackOrder.Stand;
            // The starting facing comes from the hex column: X % 6 gives 0 to 5, so the facing is
            // 30, 90, ... or 330 degrees.
            Facing = LastMapPos.X % 6 * 60 + 30;
            UpdateUnitBounds();
        }

        // Constructor for creating from a stack split.
        public UnitStack(StackSplit sp) {
            UnitStack orig = sp.Parent;

            Player = orig.Player;
            IsNaval = orig.IsNaval;
            NextMapPos = orig.LastMapPos;
            _LastMapPos = orig.LastMapPos;
            // The split copy is added to the occupation map directly. It starts on the parent's
            // hex, so the LastMapPos setter (which moves map entries) is not involved.
            Map.AddItem(this, _LastMapPos);
            WorldPos = GetWorldPos(LastMapPos);
            Facing = orig.Facing;

            Settlement = null;
            InGarrison = false;

            if (GameData.Current.SaveGameVersion >= 2) {
                UniqueID = Player.GetUniqueItemID();
            } else {
                UniqueID = nextTag++;
            }

            TurnCreated = GameController.CurrentTurn;

            CopyOrderFromSplit(sp);
            foreach (GameUnit gu in sp.Units) {
                AddUnit(gu);
            }

            // Built here because AddUnit clears moveCaps for every added unit.
            moveCaps = new HexMoveCaps(Units);

            Formation = sp.Formation;
            UpdateUnitBounds();
            Stacks.Add(this);
        }

        // A completely broken stack for loading from another source.
        private UnitStack() { }

        // Once a stack is destroyed it can no longer be used.
        public void Destroy() {
            Destroyed = true;
            Stacks.Remove(this);

            if (Map.Contains(this, LastMapPos)) {
                Map.RemoveItem(this, LastMapPos);
            }

            if (Avatar != null) {
                StackAvatar.Release(Avatar);
                Avatar = null;
            }
        }

        // These positions are integer stack squares.
        public SPos NextMapPos;

        private SPos _LastMapPos;
        public SPos LastMapPos
        {
            get { return _LastMapPos; }
            set
            {
                // An unchanged value does nothing. Otherwise the map would lose the entry and
                // re-add it, which is wasteful.
                if (_LastMapPos != value) {
                    if (InGarrison) {
                        MyDebug.Error("Units", "Stack in garrision moving " +
                            Settlement.ToString());
                    }

                    // Move the stack occupation map reference too.
                    Map.RemoveItem(this, _LastMapPos);
                    // The map entry must move before the field changes, because RemoveItem looks
                    // the stack up at its old position.
                    Map.AddItem(this, value);

                    _LastMapPos = value;
                }
            }
        }

        // The facing is updated to match the direction of movement.
        public float Facing;

        // The world position can be computed from the MapPos, but is stored in
        // here for convenience.
        public Vector3 WorldPos;
        public Vector2 WorldPos2
        {
            get { return new Vector2(WorldPos.x, WorldPos.z); }
        }

        // Some units are in garrisons in settlements.
        public bool InGarrison;

        // This is the settlement the unit is in , and null if it is an army strack.
        public Settlement Settlement;

        public bool IsNaval { get; private set; }

        // Whether the stack has been put to sleep.
        public bool Sleep;

        public int NumUnits
        {
            get { return Units.Count; }
        }

        public bool IsFull
        {
            get { return Units.Count >= GetMaxUnitsAllowed(); }
        }

        // Stacks reference their avatars for graphics.
        [NonSerialized]
        private StackAvatar _Avatar;
        public  StackAvatar Avatar
        {
            get { return _Avatar; }
            private set { _Avatar = value; }
        }

        // One way to tell if a unit is still moving.
        public bool UnfinishedMoves { get; private set; }

        // Destination for any movement.
        public SPos DestinationSquare
        {
            get {
                if (HexPath != null) {
                    return HexPath.End;
                }
                return LastMapPos;
            }
        }

        public HexMovePath HexPath { get; private set; }

        // The number of exit hexes that have already been used when following
        // 'path'. This is the same whether mid-turn or not.
        public int NextTurnStartStep {
            get { return nextTurnStartStep; }
        }

        // A bit of a hack so stacks behind those fighting at max movement,
        // don't reach battles they were never going to reach.
        public bool BlockedFromAllMovementLastTurn { get; private set; }

        // Picks a direction for when a stack stops moving.
        public float TargetFacing { get; set; }

        // Tracks what the stack is doing...
        // ... move follows 'path' and ends where it ends.
        // ... attack follows 'path', then ends by attacking 'target' if it ends next to it.
        // ... flee heads to the retreat hex, ignores 'target', and ends standing.
        // ... stand does nothing.
        public StackOrder Order { get; private set; }

        // The target's ID is kept so the reference can be restored after loading.
        [NonSerialized]
        private UnitStack _TargetStack;
        private int _targetStackID = -1;
        public UnitStack TargetStack
        {
            get { return _TargetStack; }
            private set {
                _TargetStack = value;
                // The ID is kept in step with the reference because only the ID is saved. LoadGame
                // rebuilds the reference from it, and -1 means no target.
                _targetStackID = (value != null) ? value.UniqueID : -1;
            }
        }

        // If set, then the targetting can use up turns of movement, so long as
        // there is any movement available.
        public bool TrackTarget { get; private set; }

        // Each formation always has a random order,
        // but it is recorded to make it reproducable for different members.
        public UnitStackFormation Formation = new UnitStackFormation();

        // Set this to true to recompute unit formation after automated
        // movements (e.g. battle retreats) where the stack remains in its
        // current hex.
        private bool mustRearrange = false;

        // The lists of units.
        // ... the stack head is the largest unit, and units behind it are equal
        // or smaller.
        // ... reordering may occur (to match ruels).
        public OrderedList<GameUnit> Units = new OrderedList<GameUnit>();

        // is the same as units.
        // ... if any are split off, their splits are phantoms, and are stored
        // separately.
        public OrderedList<GameUnit> NonSplittingUnits = new OrderedList<GameUnit>();

        ///
        // move related

        // Permits logical animation of the stack.
        private PositionAnimator positionAnimator = new PositionAnimator();

        // When you move into a hex, you 'claim' it. Other stacks need to know if
        // they can move into hexes you are still in. This keeps track of your
        // reserved hexes.
        private List<SPos> claimedHexes = new List<SPos>();

        // Allows stacks to wait as long as needed for hexes to clear.
        public bool CurrentlyWaitingForHex
        {
            get { return waitCount > 0; }
            // Assigning true resets the counter to 1 and false clears it. The true value is
            // overwritten by the callers that also set the 5-step countdown.
            private set { waitCount = value ? 1 : 0; }
        }
        [NonSerialized]
        private int waitCount = 0;

        // Performance tweak now.
        // If true then units will be animated with their element avatars while
        // moving. This compromises battle order setups however.
        public bool ForceUseElements { get; set; }

        // Per turn path.
        // ... null when doing using the remaining items in HexPath.path.
        // ... NextTurnStartStep is used to record the positon in the full path.
        public List<SPos> TurnPath;

        // The number of path steps used up at the start of the next turn.
        private int nextTurnStartStep = 0;

        // The next index into the TurnPath array to test.
        private int turnPathPos = 0;

        private HexMoveCaps moveCaps;
        public HexMoveCaps MoveCaps
        {
            get {
                if (moveCaps == null) {
                    moveCaps = new HexMoveCaps(Units);
                }
                return moveCaps;
            }
        }

        ///
        // Drawn battle related

        // True if in a drawn battle...
        [NonSerialized]
        private bool inDrawnBattle = false;

        ///
        // Battle. Note that a very few stacks remain in skirmish battles.

        public bool UnderBattleController { get; private set; }
        public BattleInstance CurrentBattle { get; private set; }

        ///
        // Mid movement special control.
        // Used for settlement entry and exit. Leaving a settlement means you appear
        // outside the settlement before you reach it. Entering a city means that
        // your units appear to penetrate the walls when they actually do.
        [NonSerialized]
        private StackMoveController specialController = null;

        // The hex chosen to retreat to, once computed.
        [NonSerialized]
        private SPos? retreatHex;

        // Records if this stack was involved in any battle, whether it fled
        // or exterminated its foes, or whether it was busy defending a
        // settlement and drew a battle.
        // Used to designate meaning for stack moving stages.
        public bool BeenInBattle { get; private set; }

        // Records losing a battle. If found at the end of a battle then these
        // units always use up their movement. Such units only fight badly
        // outnumbered in settlements, but never fight with units of
        // higher efficiency (troop class) in the field. The cost is not
        // being able to retreat (as has always been the case).
        public bool LostAnyBattles { get; private set; }

        // Important for when a unit is destroyed mid move.
        // Setting to false, allows us to stop processing a destroyed unit for
        // another turn while we wait for UI and battle screens to present.
        public bool Destroyed { get; private set; }

        public void AddUnit(GameUnit gu) {
            if (Units.Contains(gu)) {
                MyDebug.Error("Units", "Adding unit to stack that already " +
                    "contains it at " + LastMapPos);
            }
            MyDebug.Assert(Units.Count < GetMaxUnitsAllowed(),
                "Adding unit to full stack at " + LastMapPos);

            gu.Stack = this;

            Units.Add(gu);
            NonSplittingUnits.Add(gu);
            // This clears the cache; MoveCaps rebuilds it on next access from the current units.
            moveCaps = null;

            if (InGarrison) {
                gu.Hidden = true;
            }

            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        public void RemoveUnit(GameUnit gu, bool updateAvatar, bool isSplitting=false) {
            MyDebug.Assert(Units.Contains(gu), "Removing unit from stack that doesn't contain it at " + LastMapPos);
            Units.Remove(gu);
            NonSplittingUnits.Remove(gu);

            // Find any splits included, and dump them.
            if (!isSplitting) {
                foreach (StackSplit sp in Splits) {
                    if (sp.Units.Contains(gu)) {
                        sp.Units.Remove(gu);
                        // An emptied split is not rearranged. Callers remove empty splits
                        // separately.
                        if (sp.Units.Count != 0) {
                            sp.ArrangeUnits();
                        }
                        break;
                    }
                }
            }

            gu.ReleaseAvatar();
            gu.Stack = null;
            moveCaps = null;
            if (updateAvatar && Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        public GameUnit GetUnit(int index) {
            return Units[index];
        }

        public int GetUnitIndex(GameUnit gu) {
            return Units.IndexOf(gu);
        }

        //==========================================================================
        // Unit formation.

        public Bounds UnitBounds = new Bounds(Vector3.zero, Vector3.zero);

        // Requires that WorldPos and facing are correct!
        public void ArrangeUnits() {
            // Split units are added to the formation after the main stack's units, so the main
            // stack keeps the front positions.
            if (Splits.Count != 0) {
                // Create the list of units that form of splits.
                OrderedList<GameUnit> split_units = GetListOfSplittingUnits();

                // Arrange the main stack.
                Formation.SetFormationPositions(Units, NonSplittingUnits,
                    WorldPos, Facing);

                // Add on the split units.
                Formation.AddUnitsToFormation(Units, split_units, WorldPos, Facing);
            } else {
                Formation.SetFormationPositions(Units, Units, WorldPos, Facing);
            }

            PlaceUnitsInCurrentFormation();
        }

        public void PlaceUnitsInCurrentFormation() {
            // Get the positions list.
            GameUnit.Position[] positions = Formation.GetUnitPositions(Units, WorldPos,
                Facing, false);

            // Move all the units into position.
            for (int i = 0; i < Units.Count; ++i) {
                Units[i].SetStandardFormation();
                Units[i].SetPositionImmediate(positions[i]);
            }

            UpdateUnitBounds();
        }

        public OrderedList<GameUnit> GetListOfSplittingUnits() {
            OrderedList<GameUnit> using_units = new OrderedList<GameUnit>();

            // Create a list of those aloud to split.
            foreach (StackSplit p in Splits) {
                using_units.AddRange(p.Units);
            }

            return using_units;
        }

        // CRITICAL: Allows main stack formation movements for splits, and vice
        //  versa. but just the same as arrange units. does not overwrite the
        // current facing.
        // Must use row orders consistent with units.
        public void MoveUnitInFormation(GameUnit unit, int newRow, int newPosInLine) {
            // If unit is in the main stack...
            Formation.SetFormationPositions(Units, NonSplittingUnits, WorldPos, Facing);
            if (NonSplittingUnits.Contains(unit)) {
                // Do the move...
                int unitIndex = Units.IndexOf(unit);
                Formation.MoveUnitInFormation(unitIndex, newRow, newPosInLine, Units);
            }
            // If unit is in a split...
            else {
                // Do the move to the initial thing...
                foreach (StackSplit sp in Splits) {
                    if (sp.Units.Contains(unit)) {
                        int unitIndex = sp.Units.IndexOf(unit);
                        sp.Formation.MoveUnitInFormation(unitIndex, newRow, newPosInLine, sp.Units);
                        break;
                    }
                }
            }

            // Find all the splits, add them to the main formation, update the positions,
            // rince and repeat.
            if (Splits.Count != 0) {
                // Create the list of units that form of splits.
                OrderedList<GameUnit> split_units = GetListOfSplittingUnits();

                // Add on the split units.
                Formation.AddUnitsToFormation(Units, split_units, WorldPos, Facing);
            }
            PlaceUnitsInCurrentFormation();
        }

        //==========================================================================

        // Called by units when their strength changes between turns.
        // This is a graphics only thing.
        public void NotifyStrengthChanged(GameUnit gu) {
            // Just an avatar thing...
            if (Avatar != null) {
                Avatar.SetBannerStrength();
            }
        }

        public bool Exists(System.Func<GameUnit, bool> fn) {
            for (int i = 0; i < Units.Count; ++i) {
                if (fn(Units[i])) {
                    return true;
                }
            }
            return false;
        }

        public void UnitBecameVisible(GameUnit gu) {
            if (Avatar == null) {
                StackHelper.CreateAvatarIfVisible(this);
                if (Avatar == null) {
                    return;
                }
            }

            Avatar.UnitVisibilityChanged(gu);
        }

        // If all units are in the split, then null is returned. This allows
        // rearrangements and the like.
        public StackSplit PrepareToOrderSubset(List<GameUnit> splittingUnits) {
            // Test if this actually is a subset and fake it. This allows rearrangements
            // and the like.
            StackSplit result = GetSplitContainingUnits(splittingUnits);
            if (result != null) {
                return result;
            }

            foreach (GameUnit gu in splittingUnits) {
                NonSplittingUnits.Remove(gu);
            }
            // If every unit is splitting off, no split is needed. The whole stack takes the order,
            // and the units are put back below.
            bool createSplit = (NonSplittingUnits.Count != 0);

            // We may remove nonsplitting units from existing splits, or add splitting
            // units to existing splits. When this happens we need to rearrange those
            // splits.
            List<StackSplit> split_splits = new List<StackSplit>();
            foreach (GameUnit gu in splittingUnits) {
                foreach (StackSplit sp in Splits) {
                    if (sp.Units.Contains(gu) && !split_splits.Contains(sp)) {
                        split_splits.Add(sp);
                    }
                    // A unit can belong to only one split. Taking it out of all of them before a
                    // new split forms keeps that true.
                    sp.RemoveUnit(gu);
                }
            }
            // Splits emptied by the removal above are discarded. Only the non-empty ones are
            // re-formed.
            Splits.RemoveAll(x => x.Units.Count == 0);
            foreach (StackSplit sp in split_splits) {
                if (sp.Units.Count != 0) {
                    sp.ArrangeUnits();
                }
            }

            if (createSplit) {
                int splitID;
                if (GameData.Current.SaveGameVersion >= 2) {
                    splitID = Player.GetUniqueItemID();
                } else {
                    splitID = nextTag++;
                }

                StackSplit newSplit = new StackSplit(this, splitID, splittingUnits);
                Splits.Add(newSplit);
                return newSplit;
            }

            // No need for a new stack, we are using them all...
            foreach (GameUnit gu in splittingUnits) {
                NonSplittingUnits.Add(gu);
            }
            return null;
        }

        public StackSplit GetSplitContainingUnits(List<GameUnit> testUnits) {
            // Test for being the same stack as an existing split.
            foreach (StackSplit sp in Splits) {
                // A different count rules out a match at once. Equal counts plus containment of
                // every unit means the same set.
                if (sp.Units.Count != testUnits.Count) {
                    continue;
                }

                bool sameStack = true;
                foreach (GameUnit gu in testUnits) {
                    if (!sp.Units.Contains(gu)) {
                        sameStack = false;
                        break;
                    }
                }

                // The units presented fake a split here, and do not increase
                // split count.
                if (sameStack) {
                    return sp;
                }
            }

            return null;
        }

        // List of Splits that have been ordered, and are allowed to do their own
        // thing with the Squares indicated. They must at least get as far as the main
        // stack for splitting to make sense. The sgtack must still call Update()
        // just to maintain the lastMapPos, and to nothing else.
        public List<StackSplit> Splits = new List<StackSplit>();

        public void MakeStacksFromSplits() {
            // Make real units for everything in the splits.
            foreach (StackSplit sp in Splits) {
                foreach (GameUnit gu in sp.Units) {
                    // The split's units must leave this stack before the new stack adds them, or
                    // AddUnit would flag a duplicate. isSplitting keeps the split's own list whole
                    // while it is read.
                    RemoveUnit(gu, false, true);
                }
                UnitStack splitStack = new UnitStack(sp);
                splitStack.UpdateUnitBounds();
                if (Avatar != null) {
                    splitStack.CreateAvatar();
                }
            }

            // Destroy the splits.
            Splits.Clear();

            // If the main stack is left with nothing, it cancels any move.
            if (Units.Count == 0) {
                // An emptied stack keeps no order that could move it.
                CancelMove();
            }

            if (InGarrison) {
                ArrangeUnits();
            } else {
                // Field stacks re-form at the start of next turn's movement instead of jumping
                // into place now.
                mustRearrange = true;
            }
            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        public void MakeStackToLeaveGarrison() {
            // The leaving stack is a new field stack on the same hex. The old stack stays behind
            // as the garrison, now empty.
            UnitStack moved = new UnitStack(Player, LastMapPos, null, false);

            // Only a copy of the list, because we will be removing them.
            List<GameUnit> copy_list = new List<GameUnit>(Units);
            foreach (GameUnit gu in copy_list) {
                RemoveUnit(gu, false);
                moved.AddUnit(gu);
            }

            CopyOrders(this, moved);
            moved.moveCaps = new HexMoveCaps(moved.Units);
            // The moving stack takes the formation object, and the garrison gets a fresh one so
            // the two never share it.
            moved.Formation = this.Formation;
            Formation = new UnitStackFormation();
            moved.UpdateUnitBounds();

            // Cancelling the move forces a rearrangement on this stack
            // of all its units (but not on the moved one).
            CancelMove();
            
            // We chose to cancel the move so the unmoved unit would hop back
            // into a sensible formation, but we don't want the findStackFormation
            // method to use an obviously bad cache that looks close but
            // isn't.
            // Since Formation might be a reference to moved.Formation, we
            // update this second.
            Formation.NumRows = 0;

            if (Avatar != null) {
                Avatar.OnStackChanged();
                moved.CreateAvatar();
            }
        }

        public bool IsLeavingGarrison() {
            if (InGarrison && HexPath != null && NonSplittingUnits.Count > 0) {
                return true;
            }
            return false;
        }

        public void AttemptToAdvanceStackLeavingSettlement() {
            // Test that not under another constraint.
            int backStep = nextTurnStartStep;
            SPos backPos = LastMapPos;
            List<SPos> nextPath = HexPath.GetPath(int.MaxValue, ref backStep,
                ref backPos);
            if (nextPath.Count == 0) {
                MyDebug.Error("Units", "Attempting to advance stack with invalid " +
                    "move path " + this.ToString());
                return;
            }

            // Walk along the path until we find the first hex outside the
            // settlement.
            SPos backSquare = LastMapPos;
            SPos forwardSquare = nextPath[0];
            int stepsToTake = 0;
            // This counts how many path steps are still inside the settlement before the first
            // outside hex.
            while (Settlement.Map[forwardSquare]) {
                backSquare = forwardSquare;
                stepsToTake++;

                // A path that never leaves the settlement cannot be advanced, so the order is
                // dropped.
                if (stepsToTake >= nextPath.Count) {
                    Settlement set = Settlement.Map.Get(LastMapPos);
                    MyDebug.Error("Units", "Unable to find hex outside " +
                        this.ToString() + " at " + set.ToString() + " level " +
                        set.SettlementDescription.Level);
                    CancelMove();
                    return;
                }

                forwardSquare = nextPath[stepsToTake];
            }

            // Check for not being adjacent to enemy units.
            // Note that stacks cannot exit a settlement and move while there are
            // enemy units nearby.
            // Stacks can move towards an enemy and attack it still.
            bool canExitThisTurn = true;
            // Any stack on the exit hex blocks the exit, whatever its allegiance.
            if (UnitStack.Map[forwardSquare]) {
                canExitThisTurn = false; // This covers same dipl status as us both.
            } else {
                foreach (SPos item_pos in forwardSquare.Neighbours(
                            SMap.CurWidth, SMap.CurHeight)) {
                    if (UnitStack.Map[item_pos]) {
                        UnitStack item = UnitStack.Map.GetFirst(item_pos);
                        if (item.Player != Player &&
                            !DipHelper.IsAlly(Player, item.Player)) {
                            canExitThisTurn = false;
                            break;
                        }
                    }
                }
            }

            if (canExitThisTurn) {
                TeleportStack(forwardSquare);
                // The hexes inside the settlement plus the exit hex all count as steps taken. For
                // example, 2 inner hexes give 3.
                nextTurnStartStep += stepsToTake + 1;
                foreach (GameUnit gu in Units) {
                    gu.Hidden = false;
                }
                ArrangeUnits();

                if (Avatar != null) {
                    Avatar.OnStackChanged();
                }
            } else if (backSquare != LastMapPos) {
                // When blocked, the stack still moves to the last hex inside the settlement, as
                // far as it can go this turn.
                TeleportStack(backSquare);
                nextTurnStartStep += stepsToTake;
            }
        }

        public void Merge(UnitStack other) {
            if (!CanAddUnits(other.Units)) {
                MyDebug.Error("Units", "Attempting a merge with too many units at " +
                    LastMapPos + " " + this.ToString() + " with " + other.ToString());
                return;
            }

            // First, if the orders to the stacks differ (because split found new
            // enemies or the like), we have to create a split to contain the moving
            // units - but only if the order can be met to, or there is another order.
            bool createSplit = true;
            // A merged stack with no path has no order of its own to keep, so its units simply
            // join.
            if (other.HexPath == null) {
                // Created when on top of each other.
                createSplit = false;
            } else if (other.Order == Order) {
                if (Order == StackOrder.Attack) {
                    if (other.TargetStack == TargetStack &&
                        TrackTarget == other.TrackTarget) {
                        createSplit = false;
                    }
                } else if (Order == StackOrder.Move) {
                    if (DestinationSquare == other.DestinationSquare) {
                        createSplit = false;
                    }
                } else {
                    createSplit = false;
                }
            }
            if (createSplit) {
                int splitID;
                if (GameData.Current.SaveGameVersion >= 2) {
                    splitID = Player.GetUniqueItemID();
                } else {
                    splitID = nextTag++;
                }

                StackSplit split = new StackSplit(other, this, splitID);
                Splits.Add(split);
            }

            // Copy the units to us, then destroy the other stack.
            List<GameUnit> copy_list = new List<GameUnit>(other.Units);
            foreach (GameUnit gu in copy_list) {
                other.RemoveUnit(gu, false);
                AddUnit(gu);

                // Units that arrived with a different order stay out of the main stack's set,
                // leaving them in the new split.
                if (createSplit) {
                    NonSplittingUnits.Remove(gu);
                }
            }
            // If this stack only held units that are now in the split, the split is promoted so
            // the main stack is not empty.
            if (NonSplittingUnits.Count == 0) {
                MakeFirstSplitMainStack();
            }

            // For aesthetics.
            ArrangeUnits();

            // Release resources.
            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        public void CancelSplit(int splitIndex) {
            StackSplit sp = Splits[splitIndex];

            // Add units back to main formation, while retaining the formation
            // based on the main stack.
            foreach (GameUnit gu in sp.Units) {
                NonSplittingUnits.Add(gu);
            }

            // To ensure the arrangement, allow all units to rearrange themselves
            // if the cost is ok.
            Splits.Remove(sp);
            moveCaps = null;
            ArrangeUnits();
            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        public void CancelAllSplits() {
            // Add units back to main formation, while retaining the formation
            // based on the main stack.
            foreach (StackSplit sp in Splits) {
                foreach (GameUnit gu in sp.Units) {
                    NonSplittingUnits.Add(gu);
                }
            }

            // To ensure the arrangement, allow all units to rearrange themselves
            // if the cost is ok.
            Splits.Clear();
            moveCaps = null;
            ArrangeUnits();
            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        public void MakeFirstSplitMainStack() {
            if (Splits.Count == 0) {
                MyDebug.Error("Units", "Attempt to promote split when none exists");
                return;
            }
            if (NonSplittingUnits.Count != 0) {
                MyDebug.Error("Units", "Attempt to promote split when main stack " +
                    "not empty");
                return;
            }

            // Copy the state of the split to the main stack.
            StackSplit sp = Splits[0];
            CopyOrderFromSplit(sp);
            Formation = sp.Formation;

            // If split has no move order, it requires at least an existing move order.
            CancelSplit(0);
        }

        public void PutIntoGarrison(UnitStack garrisonStack) {
            List<GameUnit> copy_list = new List<GameUnit>(Units);
            foreach (GameUnit gu in copy_list) {
                RemoveUnit(gu, false);
                garrisonStack.AddUnit(gu);
            }
            Destroy();

            garrisonStack.ArrangeUnits();
        }

        public void MakeIntoGarrisionStack(Settlement set) {
            InGarrison = true;
            Settlement = set;

            foreach (GameUnit gu in Units) {
                gu.Hidden = true;
                if (gu.Avatar != null) {
                    gu.ReleaseAvatar();
                }
            }

            if (Avatar != null) {
                ReleaseAvatar();
                CreateAvatar();
            }
        }

        // Units can be recruited straight into a stack, land or naval, standing on a square that
        // one of its own settlements controls, or a settlement whose owner has granted it
        // recruitment rights, while that settlement may recruit.
        public bool CanRecruitAtCurrentLocation() {
            Settlement set = ControlMap.ControllingSettlement(LastMapPos);
            return set != null && (set.Owner == Player || set.Owner.Relations.HasGrantedRecruitmentRights(Player, set)) && set.CanRecruit(Player);
        }

        public bool CanAddUnit(GameUnit gu) {
            return CanAddUnit(gu.UnitType);
        }

        public bool CanAddUnit(UnitType ut) {
            if (IsNaval != ut.IsNaval) {
                return false;
            }

            // Both the new unit type's own limit and the tightest limit of the current units
            // apply.
            if (NumUnits + 1 > ut.MaxUnitsInStack) {
                return false;
            }

            if (NumUnits + 1 > GetMaxUnitsAllowed()) {
                return false;
            }

            return true;
        }

        public bool CanAddUnits(List<GameUnit> unitsToAdd) {
            int maxPossible = GetMaxUnitsAllowed();
            foreach (GameUnit gu in unitsToAdd) {
                // The limit for the merged stack is the smallest MaxUnitsInStack among present and
                // incoming units.
                if (gu.UnitType.MaxUnitsInStack < maxPossible) {
                    maxPossible = gu.UnitType.MaxUnitsInStack;
                }
            }
            return Units.Count + unitsToAdd.Count <= maxPossible;
        }

        public int GetMaxUnitsAllowed() {
            // Stack is empty, so we can add either a unit of either type.
            if (NumUnits == 0) {
                // An empty stack allows the general cap: 8 for land stacks, 4 for naval ones.
                return IsNaval ? MaxPossibleNavalUnitsPerStack
                               : MaxPossibleUnitsPerStack;
            }

            int maxPossible = int.MaxValue;
            foreach (GameUnit gu in Units) {
                if (gu.UnitType.MaxUnitsInStack < maxPossible) {
                    maxPossible = gu.UnitType.MaxUnitsInStack;
                }
            }
            return maxPossible;
        }

        public const int MaxPossibleUnitsPerStack = 8;
        public const int MaxPossibleNavalUnitsPerStack = 4;
        /// <summary>
        /// The most units that may stand in one hex, whatever the stacks (HexAccessManager).
        /// </summary>
        public const int maxUnitsPerHex = MaxPossibleUnitsPerStack;

        // Get the number of element sprites needed to display a stack.
        public int GetRequiredSpriteCount() {
            int result = 0;
            foreach (GameUnit gu in Units) {
                result += gu.NumElementsFullStrength;
            }
            return result;
        }

        public void CreateAvatar() {
            if (Avatar == null) {
                Avatar = StackAvatar.Allocate(this);
            }
        }

        public void ReleaseAvatar() {
            if (Avatar != null) {
                StackAvatar.Release(Avatar);
                Avatar = null;
            }
        }

        public void UpdateAvatar() {
            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        public void OrderMove(HexMovePath mp, float facing) {
            // A path that starts and ends on the current hex is refused, and the stack is left
            // standing.
            if (mp.Start == mp.End) {
                MyDebug.Error("HexMovement", "Attempt to move stack to own hex " +
                    this.ToString());
                CancelMove();
                return;
            }
            HexPath = mp;
            BlockedFromAllMovementLastTurn = false;
            TargetFacing = facing;
            nextTurnStartStep = 0;
            UnfinishedMoves = true;
            Order = StackOrder.Move;
            TargetStack = null;
        }

        public void Attack(HexMovePath mp, float facing, UnitStack target, bool track) {
            if (mp.Start == mp.End) {
                MyDebug.Error("HexMovement", "Attempt to move stack to own hex " +
                    this.ToString());
                CancelMove();
                return;
            }

            HexPath = mp;
            BlockedFromAllMovementLastTurn = false;
            TargetFacing = facing;
            nextTurnStartStep = 0;
            UnfinishedMoves = true;
            Order = StackOrder.Attack;
            TargetStack = target;
            TrackTarget = track;
        }

        public void CancelMove() {
            HexPath = null;
            UnfinishedMoves = false;
            Order = StackOrder.Stand;
            TargetStack = null;
            nextTurnStartStep = 0;
            TurnPath = null;
            AutoExplore = false;
        }

        // =====================================================================
        // UPDATING STAGES
        // =====================================================================

        public void GraphicUpdate(float deltaTime) {
            if (Destroyed) {
                return;
            }

            foreach (GameUnit gu in Units) {
                gu.GraphicUpdate(deltaTime);
            }
        }

        // Advances the stack's movement by one logical step.
        public void LogicUpdate(float deltaTime) {
            if (Destroyed) {
                if (UnfinishedMoves) {
                    MyDebug.Error("Units", "Destroyed stack has unfinished moves " +
                        this.ToString());
                    UnfinishedMoves = false;
                }
                return;
            }

            // Settlement entry and exit animations.
            if (specialController != null) {
                bool controllerDone = specialController.Update(deltaTime);
                if (controllerDone) {
                    CityEntryController entry = specialController as CityEntryController;
                    if (entry != null && LastMapPos == entry.TargetHex) {
                        CheckCityCapture();
                    }
                    specialController = null;
                }
            }

            // Units with elements decide for themselves when they have stopped.
            bool hasElements = Units.Count > 0 && Units[0].Elements != null;
            if (hasElements) {
                bool anyMoving = false;
                foreach (GameUnit gu in Units) {
                    gu.LogicUpdate(deltaTime);
                    if (gu.StillMovingLogically) {
                        anyMoving = true;
                    }
                }
                // With element avatars, the stack counts as moving until every unit stops
                // logically. A special controller keeps it unfinished regardless.
                UnfinishedMoves = anyMoving;
                if (specialController != null) {
                    UnfinishedMoves = true;
                }
            } else if (specialController == null) {
                UnfinishedMoves = false;
            }

            // Move the stack position itself.
            if (!positionAnimator.DoneLogical) {
                bool animationDone = positionAnimator.UpdateLogical(deltaTime);
                Vector2 logicalPos = positionAnimator.LogicalPos;
                WorldPos = new Vector3(logicalPos.x, 0.0f, logicalPos.y);
                WorldPos.y = HeightMapManager.GetTrueHeightAtPoint(WorldPos.x, WorldPos.z);

                SPos currentSquare = SMap.WorldToSquare(logicalPos.x, logicalPos.y);
                // The two ID sources must not be mixed within one save version. Only saves of
                // version 2 or later use per-player item IDs.
                if (currentSquare != LastMapPos && currentSquare == NextMapPos &&
                        Order != StackOrder.Flee && !UnderBattleController) {
                    if (GameController.CurrentPhase ==
                            GameController.GamePhase.OrderExecution) {
                        // The hex being left is released only during execution. In other phases no
                        // claims are held.
                        ReleaseClaimedHex(LastMapPos);
                    }
                    LastMapPos = currentSquare;
                    MovedThisTurn = true;
                }

                if (Avatar != null) {
                    UpdateUnitBounds();
                    Avatar.SetWorldPosition(WorldPos);
                }

                if (!animationDone) {
                    UnfinishedMoves = true;
                } else if (!hasElements) {
                    // Stacks with no element avatars place their units immediately once the
                    // animation ends.
                    ArrangeUnits();
                    if (specialController != null) {
                        specialController.FinaliseForNoElements();
                        if (specialController is CityEntryController) {
                            CheckCityCapture();
                        }
                        specialController = null;
                    }
                } else {
                    UpdateUnitBounds();
                }
            }

            // Once settled, decide on the next hex.
            if (!UnfinishedMoves && !UnderBattleController) {
                if (TurnPath != null) {
                    if (turnPathPos < TurnPath.Count) {
                        if (CurrentlyWaitingForHex) {
                            waitCount--;
                            if (waitCount == 0) {
                                // While waiting, the entry test is retried only every 5th logic
                                // step; waitCount counts down to the next attempt.
                                waitCount = 5;
                                AttemptToEnterNextHex();
                            }
                        } else {
                            AttemptToEnterNextHex();
                        }
                    } else {
                        FinishMoveForTurn();
                    }
                } else if (Order == StackOrder.Flee) {
                    if (specialController != null) {
                        MyDebug.Error("Stacks", "Stack made to flee while still under " +
                            "special controller");
                        specialController = null;
                    }
                    foreach (GameUnit gu in Units) {
                        gu.ResetFormation();
                    }
                    FormUpAt(LastMapPos, Facing);
                    Order = StackOrder.Stand;
                    UnfinishedMoves = true;
                }
            }
        }

        // =====================================================================
        // PER-TURN UPDATE LOGIC.
        // =====================================================================

        // Each turn end, before movement starts this stack is told so.
        // GameUnits will already be told, depleting their movements.
        public void PrepareForTurnMovement() {
            MovedThisTurn = false;

            // Destroyed is reset each turn. It only holds off processing until the screens for
            // this turn are done.
            Destroyed = false;
            inDrawnBattle = LostAnyBattles = BeenInBattle = false;

            if (Units.Count == 0 && HexPath != null) {
                CancelMove();
            }

            PrepareForMovement();

            // A stack found off its path loses the order instead of following a broken path.
            if (!CheckOnPath()) {
                CancelMove();
            }

            if (HexPath != null && nextTurnStartStep < HexPath.Steps.Count) {
                SPos pos = LastMapPos;
                // 5040 is the movement budget passed to GetPath for one turn. It is doubled after
                // a turn in which the stack was blocked from all movement.
                int movesPerTurn = 5040;
                if (BlockedFromAllMovementLastTurn) {
                    movesPerTurn *= 2;
                }
                // GetPath advances nextTurnStartStep and pos past the steps it returns, so the
                // full path remembers how far this turn's slice reaches.
                TurnPath = HexPath.GetPath(movesPerTurn, ref nextTurnStartStep, ref pos);
                turnPathPos = 0;
                BlockedFromAllMovementLastTurn = false;
            } else if (mustRearrange && !InGarrison) {
                // A stack with any unit that is static in battle snaps its formation into place
                // instead of walking there.
                bool instantRearrange = Units.Exists(x => x.UnitType.IsStaticInBattle);
                RearrangeFormation(instantRearrange);
            }
            mustRearrange = false;
        }

        // Signalling the end of the executing stage.
        public void ExecutionPhaseComplete() {
            // If it didn't move anywhere, it will regain some efficiency.
            if (!MovedThisTurn) {
                float rate = StackHelper.GetEfficiencyRecoveryRate(this);

                foreach (GameUnit gu in Units) {
                    // Battling units that lose their morale don't have a chance to
                    // recover.
                    if (gu.WholeTurnBattleData == null ||
                            !gu.WholeTurnBattleData.LostReadinessInBattle) {
                        gu.AddEfficiency(rate);
                    }
                }

                // Standing still with a path and no battle means the stack was blocked. The next
                // turn gets double movement.
                if (!BeenInBattle) {
                    if (HexPath != null) {
                        BlockedFromAllMovementLastTurn = true;
                    }
                }
            }

            // If we did not reach the destination set, we didn't in fact get as far
            // as we thought.
            if (TurnPath != null && turnPathPos < TurnPath.Count) {
                // A partly used turn path hands back its unvisited steps. For example, with 6
                // steps in TurnPath and turnPathPos at 4, nextTurnStartStep drops by 2, so next
                // turn resumes at the first hex not reached.
                nextTurnStartStep -= TurnPath.Count - turnPathPos;
                ValidatePositionOnPath();
            }
            TurnPath = null;

            // Finish off on battles.
            CurrentlyWaitingForHex = false;
            UnderBattleController = false;
            CurrentBattle = null;

            // Do recovery and clean up.
            if (BeenInBattle && NumUnits > 0) {
                // Do element recovery in the friendly lands.
                float recoveryRate = Player.Capabilities.Level(
                    CapabilityType.BattleHealing) * 0.01f;
                // Losers recover nothing. Otherwise BattleHealing gives one percent per level, for
                // example level 5 gives 0.05.
                if (LostAnyBattles) {
                    recoveryRate = 0.0f;
                }

                List<GameUnit> destroyed = null;
                foreach (GameUnit gu in Units) {
                    bool hasLeader = gu.HasLeader;

                    // Return the value on here will release the
                    // elements, but not the formation.
                    bool recovered = gu.RecoverElements(recoveryRate);

                    // Only units with a leader are checked here for having no elements left of the
                    // first shape.
                    if (hasLeader && gu.ElementCounts[0] == 0) {
                        // If there are no elements left, then this
                        // unit is destroyed and release to the void.
                        if (destroyed == null) {
                            destroyed = new List<GameUnit>();
                        }
                        destroyed.Add(gu);
                    } else {
                        if (gu.LostElementSinceReform || recovered) {
                            gu.ResetFormation();
                        }
                    }
                }

                // Units are removed after the loop so the Units list is not changed while it is
                // being walked.
                if (destroyed != null) {
                    foreach (GameUnit gu in destroyed) {
                        RemoveUnit(gu, true);
                        if (gu.UnitType.Has(CapabilityType.TravellingHorde)) {
                            HordeSettlement.OnDestroyed(gu);
                        }
                    }
                }

                ArrangeUnits();
                UpdateAvatar();
            }

            StackHelper.RevertToOriginalUnitTypes(this);

            // Hack to fix the nasty problem of units that are alive not showing up
            // in garrisons. We hide them anyway.
            foreach (GameUnit gu in Units) {
                if (InGarrison) {
                    if (!gu.Hidden || gu.Elements != null) {
                        gu.Hidden = true;
                        gu.ReleaseElements();
                        gu.ReleaseAvatar();
                        if (Avatar != null) {
                            Avatar.UnitVisibilityChanged(gu);
                        }
                    }
                } else {
                    // Units outside a garrison and off settlement hexes are made visible again.
                    if (gu.Hidden && !Settlement.Map[LastMapPos]) {
                        gu.Hidden = false;
                        if (Avatar != null) {
                            Avatar.UnitVisibilityChanged(gu);
                        }
                    }
                }
            }

            // Clean
            foreach (GameUnit gu in Units) {
                gu.WholeTurnBattleData = null;
            }
        }

        public void PrepareElementsForExecution() {
            // The player may have select that all stacks have elements forced to
            // be created, or elements forced to be destroyed. This changes the
            // mode as appropriate.
            bool forcedMode = true;
            bool hasAny = false;
            foreach (GameUnit gu in Units) {
                if (gu.Elements == null) {
                    forcedMode = false;
                } else {
                    hasAny = true;
                }
            }
            // Elements are dropped when the stack has no unit avatars to show them. They are built
            // when forced mode is on but some unit lacks them.
            if (hasAny && !ForceUseElements) {
                if (Avatar == null || !Avatar.UnitAvatarsCreated) {
                    DestroyElements();
                    hasAny = false;
                }
            } else if (!forcedMode && ForceUseElements) {
                CreateElements();
                hasAny = true;
            }

            // In MP, we check that all elements starting in the right place.
            if (ForceUseElements && GameController.IsMultiPlayer && hasAny) {
                PrepareForMPExecutionPhase();
            }
        }

        // Simple getter to make us part of the commands system.
        public SPos GetHexThisTurn(int hexIndex) {
            return TurnPath[hexIndex];
        }

        // The final hex in this turn's path, or the current hex if none remains.
        public SPos FinalHexThisTurn() {
            if (TurnPath == null) {
                return LastMapPos;
            }
            return TurnPath[TurnPath.Count - 1];
        }

        public int NumHexesToMoveThisTurn() {
            if (TurnPath == null) {
                return 0;
            }
            return TurnPath.Count;
        }

        public bool HasMoreHexesToMove() {
            return TurnPath != null && turnPathPos < TurnPath.Count;
        }

        public SPos NextHexInTurnPath() {
            if (TurnPath != null && turnPathPos < TurnPath.Count) {
                return TurnPath[turnPathPos];
            }
            return LastMapPos;
        }

        // Used to allow features like intercepts. When a drawn battle occurs,
        // a check is made to see if a stack was not actually increasing the
        // range of the pos to test. If this was the case, the stack was originally
        // moving away from the main battle, overtook it, then decided to stop or
        // turn around.
        public bool IsMovingAwayFrom(SPos pos) {
            if (!HasMoreHexesToMove()) {
                return false;
            }

            SPos nextPos = NextMapPos;
            if (NextMapPos == LastMapPos) {
                nextPos = NextHexInTurnPath();
            }
            if (nextPos == pos) {
                return false;
            }

            // A next hex next to the point cannot be moving away, however the distances compare.
            if (nextPos.IsAdjacent(pos)) {
                return false;
            }

            if (CurrentlyWaitingForHex) {
                // Can't tell while waiting for a hex to clear.
                return false;
            }

            int lastDist = pos.Distance(LastMapPos);
            return pos.Distance(nextPos) > lastDist;
        }

        public bool IsMovingTowards(SPos pos) {
            if (!HasMoreHexesToMove()) {
                return false;
            }

            SPos nextPos = NextMapPos;
            if (NextMapPos == LastMapPos) {
                nextPos = NextHexInTurnPath();
            }
            if (nextPos == pos) {
                return false;
            }
            if (CurrentlyWaitingForHex) {
                return false;
            }

            int lastDist = pos.Distance(LastMapPos);
            return pos.Distance(nextPos) < lastDist;
        }

        // Stacks can see this many extra hexes with time/improvements.
        public int GetVisionRadius() {
            return MovementRules.DefaultStackVisionRadius;
        }

        // Used to move to anotehr hex not adjacent (like for battles).
        public void TeleportStack(SPos newPos) {
            LastMapPos = newPos;
            NextMapPos = newPos;
            WorldPos = GetWorldPos(newPos);
            if (Avatar != null) {
                UpdateUnitBounds();
                Avatar.SetWorldPosition(WorldPos);
            }
        }

        // Used to ceased scout orders.
        public bool MovedThisTurn;
        public bool AutoExplore = false;

        // Logic to see if a unit has intention to attack.
        // ====================================================================
        public bool AnyHaveOffensiveBattlePlans() {
            foreach (GameUnit gu in Units) {
                if (gu.UnitType.NonCombat) {
                    continue;
                }

                UnitBattlePlan p = gu.BattlePlan;
                if (p == UnitBattlePlan.Charge || p == UnitBattlePlan.Attack ||
                        p == UnitBattlePlan.Harass || p == UnitBattlePlan.Outflank) {
                    return true;
                }
            }
            return false;
        }

        // One combat unit is required to declare an attack.
        // ====================================================================
        public bool CanInitiateCombat() {
            if (inDrawnBattle) {
                return false;
            }

            foreach (GameUnit gu in Units) {
                if (!gu.UnitType.NonCombat) {
                    return true;
                }
            }
            return false;
        }

        public bool HasLeader() {
            foreach (GameUnit gu in Units) {
                if (gu.HasLeader) {
                    return true;
                }

                if (gu.NumEmbarkedUnits > 0) {
                    if (gu.EmbarkedUnits.Exists(x => x.HasLeader)) {
                        return true;
                    }
                }
            }

            return false;
        }

        // Call if unit capabilities change during battle. E.g. due to capbility
        // stealing aka hero assassination.
        public void ResetMoveCaps() {
            moveCaps = null;
        }

        public override string ToString() {
            return "Stack " + UniqueID + " " + Player.Faction.FullName +
                " Units " + Units.Count;
        }

        // Checksum of the stack's units and position, for multiplayer sync checks.
        public uint GetCRC() {
            CRC32 crc = new CRC32();
            foreach (GameUnit gu in Units) {
                crc.Include(gu.UniqueID);
                for (int shape = 0; shape < gu.ElementCounts.Length; ++shape) {
                    crc.Include(gu.LiveElementCounts[shape]);
                }
            }
            crc.Include(LastMapPos.X);
            crc.Include(LastMapPos.Y);
            return crc.CRC;
        }

        public static UnitStack GetStackAt(SPos square) {
            return Map.GetFirst(square);
        }

        public static Vector3 GetWorldPos(SPos p) {
            Vector2 pos2 = GetWorldPos2(p);
            Vector3 result = new Vector3(pos2.x, 0.0f, pos2.y);
            result.y = HeightMapManager.GetTrueHeightAtPoint(result.x, result.z);
            return result;
        }

        // Stacks next to a level 0 settlement are pushed slightly away from it.
        public static Vector2 GetWorldPos2(SPos p) {
            Vector2 result = SMap.SquareCenterToWorld2(p);
            // A hex owned by a settlement that is one hex from a level 0 settlement's centre is
            // shifted 10 world units away from that centre.
            if (ControlMap.OwnerIndex(p) != -1) {
                Settlement set = ControlMap.ControllingSettlement(p);
                if (p.Distance(set.Square) == 1 && set.SettlementDescription.Level == 0) {
                    Vector2 away = result - set.WorldPos2;
                    away.Normalize();
                    result += 10.0f * away;
                }
            }
            return result;
        }

        // Merges friendly stacks that share a hex, preferring garrisons and
        // stationary or larger stacks as the ones that remain.
        public static void MergeStacksInSameHex() {
            Dictionary<int, UnitStack> byHex = new Dictionary<int, UnitStack>();
            List<UnitStack> mergedAway = new List<UnitStack>();
            foreach (UnitStack st in Stacks) {
                // Hexes are grouped by hash code, so two different hexes with the same hash would
                // be treated as one.
                int key = st.LastMapPos.GetHashCode();
                if (byHex.ContainsKey(key)) {
                    UnitStack existing = byHex[key];
                    if (existing.Player != st.Player) {
                        // A garrison with an enemy stack on top is expected.
                        if (!existing.InGarrison && !st.InGarrison) {
                            MyDebug.Error("Units", "Enemy stacks occupying same hex at " +
                                st.LastMapPos + " " + st + " " + existing);
                        }
                    } else {
                        UnitStack keep = existing;
                        UnitStack merged = st;
                        // A garrison always survives a merge. Otherwise a standing stack is
                        // preferred, then the one with more units.
                        if (st.InGarrison) {
                            keep = st;
                            merged = existing;
                        } else if (existing.InGarrison) {
                            keep = existing;
                            merged = st;
                        } else if (existing.HexPath != null) {
                            if (st.HexPath == null || st.NumUnits > existing.NumUnits) {
                                keep = st;
                                merged = existing;
                            }
                        } else if (st.HexPath == null && st.NumUnits > existing.NumUnits) {
                            keep = st;
                            merged = existing;
                        }

                        keep.Merge(merged);
                        if (merged.NumUnits == 0) {
                            mergedAway.Add(merged);
                        }
                        if (keep != existing) {
                            byHex[key] = keep;
                        }
                    }
                } else {
                    byHex.Add(key, st);
                }
            }

            // Merged stacks are destroyed after the loop because Destroy removes them from Stacks,
            // which is being walked.
            foreach (UnitStack st in mergedAway) {
                st.Destroy();
            }
        }

        public static IEnumerable<UnitStack> OfPlayer(Player p) {
            foreach (UnitStack st in Stacks) {
                if (st.Player == p) {
                    yield return st;
                }
            }
        }

        public static void ClearForNewGame() {
            List<UnitStack> allStacks = new List<UnitStack>(Stacks);
            foreach (UnitStack st in allStacks) {
                List<GameUnit> units = new List<GameUnit>(st.Units);
                foreach (GameUnit gu in units) {
                    if (gu.Elements != null) {
                        gu.ReleaseElements();
                    }
                    st.RemoveUnit(gu, false);
                }
                st.Destroy();
            }
            Map.InitForNewMap();
        }

        public static void AllStacksClaimStartHex() {
            foreach (UnitStack st in Stacks) {
                st.ClaimHex(st.LastMapPos);
            }
        }

        public static void DoLogicUpdateForAll(float logicalStepTime) {
            foreach (UnitStack st in Stacks) {
                st.LogicUpdate(logicalStepTime);
            }

            // Captured garrisons are destroyed only after every stack has updated, so Stacks is
            // never changed during the loop.
            if (ToDestroyAfterUpdate.Count != 0) {
                foreach (UnitStack st in ToDestroyAfterUpdate) {
                    st.Destroy();
                }
                ToDestroyAfterUpdate.Clear();
            }
        }

        // Orders stacks by creation turn, then by ID, so every client processes
        // them in the same order.
        public static void MakeStacksConsistentlyOrdered() {
            Comparison<UnitStack> byCreation = (x, y) => {
                if (x.TurnCreated < y.TurnCreated) {
                    return -1;
                }
                if (x.TurnCreated > y.TurnCreated) {
                    return 1;
                }
                if (x.UniqueID < y.UniqueID) {
                    return -1;
                }
                if (x.UniqueID > y.UniqueID) {
                    return 1;
                }
                return 0;
            };
            // The order is by turn created and then UniqueID, and insertion sort keeps an already
            // sorted list cheap to check.
            Cydato.Utils.InsertionSort<UnitStack>(Stacks, byCreation);
        }

        public static void SaveGame(SavedGame sg) {
            sg.UnitStacks = Stacks;
            sg.UnitStacksNextTag = nextTag;
        }

        public static bool LoadGame(SavedGame sg) {
            Stacks = sg.UnitStacks;
            nextTag = sg.UnitStacksNextTag;

            foreach (UnitStack st in Stacks) {
                // Reconnect garrisons, or release stacks no longer in their settlement.
                if (st.Settlement != null) {
                    // A saved garrison is reconnected only if it still stands on its settlement's
                    // square; otherwise it becomes a field stack.
                    if (st.LastMapPos == st.Settlement.Square) {
                        st.Settlement.GarrisonStack = st;
                    } else {
                        st.InGarrison = false;
                        st.Settlement = null;
                        foreach (GameUnit gu in st.Units) {
                            gu.Hidden = false;
                        }
                    }
                }

                Map.AddItem(st, st.LastMapPos);

                if (st._targetStackID != -1) {
                    // Targets are found by ID among the loaded stacks. A missing ID leaves the
                    // target null.
                    st._TargetStack = Stacks.Find(x => x.UniqueID == st._targetStackID);
                } else {
                    st._TargetStack = null;
                }

                if (st.moveCaps != null) {
                    st.moveCaps.OnGameLoaded();
                }
                if (st.HexPath != null) {
                    st.HexPath.MoveCaps.OnGameLoaded();
                }
                foreach (StackSplit sp in st.Splits) {
                    sp.OnLoadGame();
                }
                foreach (GameUnit gu in st.Units) {
                    gu.OnLoadGame();
                }
                st.ArrangeUnits();
            }

            // Every settlement must have a garrison stack, even if empty.
            foreach (Settlement set in Settlement.Settlements) {
                if (set.GarrisonStack == null) {
                    UnitStack garrison = new UnitStack(set.Owner, set.Square, set, false);
                    set.GarrisonStack = garrison;
                }
            }
            return true;
        }

        public void StartMovingIntoHex(SPos nextHex) {
            SPos pos = TakeHexEntryAction(nextHex, HexAccessManager.EnterHexTestResult.Enter);
            if (pos != nextHex) {
                MyDebug.Error("HexMovement", "Error forcing move to next hex " + this.ToString() + " to " + nextHex);
            }
        }

        public bool WaitingStackClearToAdvance() {
            if (TurnPath == null) {
                return false;
            }
            SPos nextSq = TurnPath[turnPathPos];
            HexAccessManager.EnterHexTestResult action =
                HexAccessManager.CanEnterHex(this, LastMapPos, nextSq);
            return action == HexAccessManager.EnterHexTestResult.Enter;
        }

        internal void JoinedBattle(BattleInstance battleInstance) {
            if (CurrentBattle != null) {
                MyDebug.Error("Stacks", "Stack joined a battle when already in one " +
                    battleInstance);
            }
            if (specialController != null) {
                MyDebug.Error("Stacks", "Stack joined a battle while still under special " +
                    "controller " + this.ToString());
            }

            UnderBattleController = true;
            CurrentBattle = battleInstance;
            BeenInBattle = true;
            specialController = null;
            retreatHex = null;

            // A stack caught mid-step between hexes drops the hex it was heading for. It keeps
            // only its current hex and animates back to that hex's centre.
            if (NextMapPos != LastMapPos) {
                ReleaseAllClaimedHexes();
                ClaimHex(LastMapPos);
                NextMapPos = LastMapPos;
                // This steps back so the hex abandoned on joining the battle is retried after it.
                if (turnPathPos > 0) {
                    turnPathPos--;
                }

                // Continue the remainder of the hex move.
                StartPositionAnimator(WorldPos2, GetWorldPos2(LastMapPos));
            }

            // Inside a settlement we have to hide the avatars to allow battle
            // generation.
            if (Settlement.Map[LastMapPos]) {
                foreach (GameUnit gu in Units) {
                    if (!gu.Hidden) {
                        gu.ReleaseAvatar();
                        gu.Hidden = true;

                        // To keep real positions constant, gotta copy this across.
                        if (gu.Elements != null) {
                            gu.SetPositionImmediate(new GameUnit.Position(gu.WorldPos2,
                                gu.Facing));
                        }
                    }
                }
            }

            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        // Finds (once per battle) the hex this stack would retreat to, and claims
        // it. Garrisons cannot retreat. Returns false if there is no retreat hex.
        internal bool GetRetreatHex(out SPos hex) {
            if (InGarrison) {
                hex = new SPos(-1, -1);
                return false;
            }

            // The retreat hex is computed once per battle and claimed at once so no other stack
            // takes it. (-1, -1) records that none exists.
            if (!retreatHex.HasValue) {
                // A stack standing on a settlement hex retreats to the settlement's centre square.
                if (Settlement.Map[LastMapPos]) {
                    // Retreat into the settlement itself.
                    Settlement set = Settlement.Map.Get(LastMapPos);
                    retreatHex = set.Square;
                } else if (TurnPath != null) {
                    SPos pos;
                    if (FindRetreatHexOnMovePath(out pos)) {
                        retreatHex = pos;
                    } else {
                        retreatHex = GetStaticStackRetreatHex();
                    }
                } else {
                    retreatHex = GetStaticStackRetreatHex();
                }

                if (retreatHex.Value.X != -1) {
                    NextMapPos = retreatHex.Value;
                    ClaimHex(retreatHex.Value);
                }
            }

            hex = retreatHex.Value;
            if (hex.X == -1) {
                return false;
            }
            return true;
        }
        
        // Used to get the world position for a unit of this stack in its
        // formation at the retreat hex.
        internal GameUnit.Position GetRetreatPos(GameUnit gu) {
            SPos hex;
            if (!GetRetreatHex(out hex)) {
                return new GameUnit.Position(gu.WorldPos, gu.Facing);
            }

            Vector3 retreatPos = GetWorldPos(hex);
            
            // Avoid odd rotations in UI tab when giving the battle order screen: 
            // Use same logic as when ordering normal unit routs, see HexRoutController constructor.
            float exitDir = GameUtils.GetNearestHex2HexFacing(GameUtils.Vec2ToFacing(GetWorldPos2(LastMapPos) - GameUtils.ToPos2(retreatPos)));
            
            // The retreat formation faces away from the current hex toward the retreat hex,
            // snapped to a hex direction.
            Formation.SetFormationPositions(Units, Units, retreatPos, exitDir);

            GameUnit.Position[] positions = Formation.GetUnitPositions(Units,
                retreatPos, exitDir, false);
            
            int index = Units.IndexOf(gu);
            MyDebug.Assert(index != -1, "Units", "Trying to get retreat pos from " +
                "wrong unit stack");
            return positions[index];
        }
        
        internal void PostBattle(bool winner, bool loser) {
            // Allow diplomacy to update itself.
            Player.Relations.StackWasInBattle(this, CurrentBattle, winner, loser);

            // True if no unit is left that stayed in the fight with unbroken
            // morale and live elements.
            bool inBattleEndedByRetreat = !Units.Exists(x => !x.FledBattle &&
                x.Morale != MoraleRules.MoraleState.Broken && x.NumLiveElements > 0);

            // Must record it so we don't regain morale next turn.
            // Critical for reinforcements that lose, and so that
            // giving up on later turns is consistent.
            if (loser) {
                LostAnyBattles = true;
            }

            // If a drawn battle...
            if (!loser && !winner) {
                if (CurrentBattle.Settlement != null) {
                    // Only mark for the unit attacked, which is the battle's
                    // primary.
                    if (CurrentBattle.Attackers.Primary == Player) {
                        inDrawnBattle = true;
                    }
                } else {
                    inDrawnBattle = true;
                }
            }

            bool mayMoveAfterBattle = MayContinueMovingAfterBattle(winner, loser);


            // Losers without anywhere to go are destroyed.
            if (loser) {
                // The retreat hex is looked up before deciding on destruction. A loser in the
                // field with no retreat hex is wiped out.
                if (!retreatHex.HasValue && !InGarrison) {
                    SPos unusedHex;
                    GetRetreatHex(out unusedHex);
                }
                if (InGarrison || Settlement.Map[LastMapPos]) {
                    if (CurrentBattle.SettlementFell ||
                            CurrentBattle.IsAttackOnSettlement) {
                        // This is a standard state change on settlement fall.
                        DestroyAllUnits();
                    }
                } else if (!retreatHex.HasValue || retreatHex.Value.X == -1) {
                    DestroyAllUnits();
                }
            }

            // Battle over, do post-battle.
            PostBattleDealWithUnits(winner, loser);

            // Check to see if we should continue the move after winning the battle.
            SPos seedPoint = CurrentBattle.SeedPoint;

            // May not continue the attack if attacked a settlement.
            Settlement settlement = CurrentBattle.Settlement;
            
            // Check if destroyed. This stack is only in play if within
            // a settlement (and if defending).
            bool isDestroyed = !Units.Exists(x => x.NumLiveElements > 0);

            if (winner || (!loser && !inBattleEndedByRetreat)) {
                if (isDestroyed && !InGarrison) {
                    OnDestroyedInCombat();
                } else {
                    ReleaseAllClaimedHexes();
                    ClaimHex(LastMapPos);
                    NextMapPos = LastMapPos;
                    retreatHex = null;

                    bool canContinue = false;
                    // mayMoveAfterBattle handles auto-move after an attack,
                    // but we need to address the path if already under move orders.
                    if (winner && HasMoreHexesToMove()) {
                        // The stack may go on only if its next path hex is the battle's seed hex,
                        // and never when the battle was over a settlement.
                        if (TurnPath[turnPathPos] == seedPoint) {
                            // We can continue as we are following the move path that
                            // we started which is connected to the original battle.
                            canContinue = true;
                        }
                        if (settlement != null) {
                            // Don't just blunder on because of a path, we must test
                            // for the settlement hex.
                            canContinue = false;
                        }
                    }

                    if (canContinue) {
                        if (TestCanEnterNextHexUnopposed()) {
                            AttemptToEnterNextHex();
                        } else {
                            canContinue = false;
                        }
                    }

                    if (!canContinue) {
                        FormUpAt(LastMapPos, Facing);
                    }

                    if (!mayMoveAfterBattle) {
                        FinishMoveForTurn();
                    }
                }
            } else {
                // We retreated. Start animating.
                // Release any claimed hex we retain.
                ReleaseClaimedHex(LastMapPos);

                if (!isDestroyed) {
                    if (retreatHex.HasValue && retreatHex.Value.X != -1) {
                        LastMapPos = retreatHex.Value;

                        // May have forced releases if we were moving and set LastMapPos.
                        if (claimedHexes.Count > 1) {
                            ReleaseAllClaimedHexes();
                            ClaimHex(LastMapPos);
                        }
                        if (!claimedHexes.Contains(LastMapPos)) {
                            // Fix further problems...
                            if (!Settlement.Map[LastMapPos]) {
                                MyDebug.Error("Units", "Stack not claiming retreat " +
                                    "position " + this.ToString() + " " +
                                    LastMapPos);
                            }
                            ClaimHex(LastMapPos);
                        }

                        retreatHex = null;
                        TurnPath = null;
                        HexPath = null;
                        Order = StackOrder.Flee;
                        TargetStack = null;
                        CurrentlyWaitingForHex = false;
                        UnfinishedMoves = true;

                        Vector3 oldPos = WorldPos;
                        StartPositionAnimator(WorldPos2, GetWorldPos2(LastMapPos));
                        WorldPos = GetWorldPos(LastMapPos);
                        // Always set facing to retreat move, as we arrive there.
                        float newFacing = GameUtils.Vec3ToFacing(oldPos - WorldPos);
                        // Units face back along the line they came, snapped to the nearest hex
                        // direction.
                        Facing = TargetFacing = GameUtils.GetNearestHex2HexFacing(newFacing);
                    } else {
                        // No retreat hex. Stacks in settlements stay put and keep
                        // their hex.
                        if (!InGarrison && !Settlement.Map[LastMapPos]) {
                            MyDebug.Error("Battle", "Battle has no retreat hex, but " +
                                "is not destroyed");
                            retreatHex = null;
                            TurnPath = null;
                            HexPath = null;
                            Order = StackOrder.Stand;
                            TargetStack = null;
                            CurrentlyWaitingForHex = false;
                            UnfinishedMoves = true;
                        } else {
                            ClaimHex(LastMapPos);
                        }
                    }
                } else {
                    OnDestroyedInCombat();
                }
            }

            CurrentBattle = null;
            
            UnderBattleController = false;
            if (Avatar != null) {
                Avatar.OnStackChanged();
            }
        }

        // Does cleanup after being entirely destroyed in combat.
        // Can occur with battle losses, or being trapped in a falling settlement.
        private void OnDestroyedInCombat() {
            // This is similar to MakeIntoGarrisonStack() in that we
            // drop avatars, move about and the like.
            TurnPath = null;
            HexPath = null;
            Order = StackOrder.Stand;
            TargetStack = null;
            CurrentlyWaitingForHex = false;
            UnfinishedMoves = false;
            Destroyed = true;
            ReleaseAllClaimedHexes();
            NextMapPos = LastMapPos;

            // Whether garrison or not doesn't matter too much.
            if (!InGarrison) {
                // A destroyed garrison stays on the occupation map; a field stack is taken off it.
                Map.RemoveItem(this, LastMapPos);
            }

            if (Avatar != null) {
                if (InGarrison) {
                    // Hide the garrison container now stack is destroyed.
                    Settlement.Avatar.ShowTab(false);
                }
                ReleaseAvatar();
            }
        }

        internal bool CanBeAttacked() {
            if (Order == StackOrder.Flee) {
                return false;
            }

            // Units crossing walls can't be intercepted.
            if (specialController != null) {
                return false;
            }

            return true;
        }

        // Before we do a full path move, we can't just rearrnage the units,
        // we have to move them to the current hex.
        public void PrepareForFullPathMovement() {
            PrepareForMovement();

            if (HexPath != null && nextTurnStartStep < HexPath.Steps.Count) {
                SPos pos = this.LastMapPos;
                TurnPath = HexPath.GetPath(int.MaxValue, ref nextTurnStartStep, ref pos);
                turnPathPos = 0;
                SetNextTargetFromTurnPath();
            } else if (mustRearrange) {
                // If for some reason we get stuck mid-move but still need to rearrange.
                bool instantRearrange = Units.Exists(x => x.UnitType.IsStaticInBattle);
                RearrangeFormation(instantRearrange);
            }
            mustRearrange = false;
        }
        
        // Used to mark a stack as invisible during the execution phase, yet still
        // show it during movements. Goes with other settings in formation.
        // Such stacks can be avoided during the move, but will appear during
        // battles. If no battle occurs, you don't notice.
        public bool IsConcealedInAmbush() {
            if (Units.Count == 0) {
                return false;
            }
            
            // Can't be in a city, and the terrain must allow concealment.
            if (Settlement.Map[LastMapPos]) {
                return false;
            }
            if (!SMap.Current.GetTerrain(LastMapPos).CanConceal) {
                return false;
            }
            
            // Can't just be passing through.
            if (DestinationSquare != LastMapPos) {
                return false;
            }
            
            // Must be all ambushing. We don't want ambushes and non-ambushes
            // sharing formations.
            if (Units.Exists(x => x.BattlePlan != UnitBattlePlan.Ambush)) {
                return false;
            }

            return true;
        }


        // ############################################################################
        // ############################################################################
        // Private implementation.

        private void UpdateUnitBounds() {
            UnitBounds.center = WorldPos;
            UnitBounds.size = Vector3.zero;
            foreach (GameUnit gu in Units) {
                if (gu.Hidden || !gu.HasSoldierAvatars) {
                    continue;
                }

                UnitBounds.Encapsulate(gu.Bounds);
            }
            if (UnitBounds.size == Vector3.zero) {
                UnitBounds.size = new Vector3(32,0,32);
            }
        }

        private void PrepareForMovement() {
            UnfinishedMoves = (Units.Count > 0);
            CurrentlyWaitingForHex = false;
            claimedHexes.Clear();
            specialController = null;

            // Make sure all the units are in the right unit types
            // before starting processing.
            StackHelper.SubstituteUnitsBeforeUnitExecution(this);

            // We need artillery to aim at the defenders, not just face the attackers,
            // since the formation rarely changes before battle, and GameUnits never
            // update yet.
            if (Units.Exists(x => x.UnitType.Category == UnitType.UnitCategory.Artillery)) {
                if (!InGarrison) {
                    if (StackHelper.ExpectSettlementBattle(this) || HexPath == null) {
                        List<Settlement> nearbySettlements =
                            Settlement.Map.GetAllInRange(LastMapPos, 2);
                        Settlement targetSet = nearbySettlements.Find(
                            x => DipHelper.CanFight(Player, x.Owner));
                        if (targetSet != null) {
                            Vector2 vec = targetSet.WorldPos2 - WorldPos2;
                            float targFace = GameUtils.Vec2ToFacing(vec);
                            // DeltaAngle returns at most 180, so this test always passes and
                            // artillery always turns to face an enemy settlement within 2 hexes.
                            if (Mathf.DeltaAngle(targFace, Facing) < 180.0f) {
                                Facing = targFace;
                                ArrangeUnits();
                            }
                        }
                    }
                }
            }
        }
        
        // Sets nextHex and NextTargetFacing.
        private void SetNextTargetFromTurnPath() {
            if (turnPathPos >= TurnPath.Count) {
                MyDebug.Error("Hex Movement", "turn path pos out of range " +
                    turnPathPos + " from " + TurnPath.Count);
            }

            SPos nextHex = TurnPath[turnPathPos];
            turnPathPos++;

            // When the turn path is used up the target facing is applied.
            float facing = TargetFacing;
            // Only the final hex uses the ordered facing. The hexes before it face along the
            // direction of travel.
            if (nextHex != HexPath.End) {
                facing = LastMapPos.FacingToNeighbour(nextHex);
            }

            SetNextTargetHex(nextHex, facing);
        }

        // Sets up all movement and related
        private void SetNextTargetHex(SPos targetHex, float facing) {
            // Add special logic for entering settlements.
            if (Settlement.Map[targetHex]) {
                // The stack is already inside the settlement, having stopped at its border, so no
                // entry animation is started.
                if (Settlement.Map[LastMapPos]) {
                    // Presumably we got here after exiting a city this turn and
                    // had to stop moving at the city border.
                    // Do nothing...
                } else {
                    specialController = new CityEntryController(this, targetHex,
                        Units);
                }
            } else if (Settlement.Map[LastMapPos] && !Settlement.Map[targetHex]) {
                Formation.SetFormationPositions(Units, Units,
                    GetWorldPos(targetHex), facing);
                GameUnit.Position[] finalPositions = Formation.GetUnitPositions(Units,
                    GetWorldPos(targetHex), facing, false);
                List<GameUnit.Position> posList =
                    new List<GameUnit.Position>(finalPositions);
                specialController = new CityExitController(
                    this, targetHex, Units, posList);
            } else {
                CheckAnyUnitsHidden();
                if (specialController != null) {
                    MyDebug.Error("Stacks", "Stack moving to new hex while still under " +
                        "special controller " + this.ToString());
                }
                specialController = null;

                if (IsNaval) {
                    OrderNavalUnitsToMove(targetHex, facing);
                } else {
                    FormUpAt(targetHex, facing);
                }
            }

            UnfinishedMoves = true;

            // Allow the main stack animation to proceed.
            Vector2 end = GetWorldPos2(targetHex);
            StartPositionAnimator(WorldPos2, end);
        }

        private void FormUpAt(SPos targetHex, float facing) {
            foreach (GameUnit gu in Units) {
                gu.SetStandardFormation();
            }

            // Compute destination world positions for the whole formation once.
            Formation.SetFormationPositions(Units, Units,
                GetWorldPos(targetHex), facing);
            GameUnit.Position[] targetFormationPositions =
                Formation.GetUnitPositions(Units, GetWorldPos(targetHex), facing, false);

            // Order units to move.
            for (int i = 0; i < Units.Count; ++i) {
                GameUnit gu = Units[i];

                if (gu.UnitType.IsStaticInBattle) {
                    continue;
                }

                GameUnit.Position pos = targetFormationPositions[i];

                // During a battle, units follow way points around the battle.
                if (CurrentBattle != null) {
                    List<GameUnit.Position> wayPoints =
                        Pathing.GetWayPoints(CurrentBattle, gu.WorldPos2, pos);
                    gu.SetDestination(wayPoints[0]);
                    for (int j = 1; j < wayPoints.Count; ++j) {
                        gu.SetNextDestination(wayPoints[j]);
                    }
                } else {
                    gu.SetDestination(pos);
                }
            }
        }

        // Ordering is similar to land units, but ship elements are not placed in
        // standard formation.
        private void OrderNavalUnitsToMove(SPos targetHex, float facing) {
            foreach (GameUnit gu in Units) {
                gu.SetStandardFormation();
            }

            // Compute the initial formation in the target hex and facing.
            Formation.SetFormationPositions(Units, Units,
                GetWorldPos(targetHex), facing);

            // Now use that formation in combination with the facing and start/end hex
            // to create movements for each unit...
            List<GameUnit.Position>[] wayPoints =
                Formation.GetFormationNavalWaypoints(Units, LastMapPos,
                    targetHex, facing);
            for (int i = 0; i < Units.Count; ++i) {
                GameUnit gu = Units[i];

                // Do not reposition units in battles!
                if (gu.UnitType.IsStaticInBattle) {
                    continue;
                }

                List<GameUnit.Position> positions = wayPoints[i];
                gu.SetDestination(positions[0]);
                for (int j = 1; j < positions.Count; ++j) {
                    gu.SetNextDestination(positions[j]);
                }
            }
        }

        private void StartPositionAnimator(Vector2 start, Vector2 end) {
            // This is the standard animation speed.
            // Being more than one or two turns out of sync creates a skip to
            // catch up which is undesirable.
            const float StackEntryAnimateSpeed = 3;

            // Time is distance over speed 3. For example, a 60-unit step takes 20 time units.
            float time = (end - start).magnitude / StackEntryAnimateSpeed;
            positionAnimator.BeginMove(start, end, time);
        }

        // Rearranges the units into the formation at the current position,
        // either immediately or by moving them there.
        private void RearrangeFormation(bool immediate) {
            Formation.SetFormationPositions(Units, Units, WorldPos, Facing);
            GameUnit.Position[] positions = Formation.GetUnitPositions(Units,
                WorldPos, Facing, false);
            if (immediate) {
                for (int i = 0; i < Units.Count; ++i) {
                    Units[i].SetPositionImmediate(positions[i]);
                }
            } else {
                for (int i = 0; i < Units.Count; ++i) {
                    Units[i].SetDestination(positions[i]);
                }
            }
            UnfinishedMoves = true;
        }

        private void CheckCityCapture() {
            // This uses NextMapPos, the hex being entered, which the entry controller has now
            // reached.
            if (!Settlement.Map[NextMapPos]) { return; }

            // ASSERT(entering city)
            Settlement set = Settlement.Map.Get(NextMapPos);
            if (set.Owner == Player) { return; }

            // ASSERT(successful attack)
            // remove old garrison
            if (Map.Contains(set.GarrisonStack, set.GarrisonStack.LastMapPos)) {
                Map.RemoveItem(set.GarrisonStack, set.GarrisonStack.LastMapPos);
            }
            set.GarrisonStack.ReleaseAllClaimedHexes();
            ToDestroyAfterUpdate.Add(set.GarrisonStack);
            set.GarrisonStack = null;
            if (set.Avatar != null) {
                set.Avatar.ShowTab(false);
            }

            // move units in
            ReleaseAllClaimedHexes();
            TeleportStack(set.Square);
            // The stack is placed on the settlement square, and the pending animation is dropped
            // so it cannot pull the stack back.
            positionAnimator.Clear();
            ClaimHex(set.Square);
            set.ChangeOwnerInExecutionPhase(this);
            InGarrison = true;
            Settlement = set;

            // Do not exit city, stand there and defend.
            CancelMove();
        }

        private void FinishMoveForTurn() {
            if (TurnPath == null) {
                return;
            }

            if (turnPathPos < TurnPath.Count) {
                // The same rollback as at turn end. Steps fetched for this turn but never entered
                // are returned to the path so the next turn starts from the hex actually reached.
                nextTurnStartStep -= TurnPath.Count - turnPathPos;
                ValidatePositionOnPath();
                // Having entered no hex at all, and not because of a battle, counts as blocked.
                // PrepareForTurnMovement then doubles the next turn's movement allowance.
                if (turnPathPos == 0 && !BeenInBattle) {
                    BlockedFromAllMovementLastTurn = true;
                }
            }

            TurnPath = null;

            // The order ends when every path step is used. A partial turn keeps the path for the
            // next turn.
            if (nextTurnStartStep >= HexPath.Steps.Count) {
                HexPath = null;
                Order = StackOrder.Stand;
            }
        }

        private void AttemptToEnterNextHex() {
            // In the player turn, the next hex is set up without any access or claim tests. Other
            // non-execution phases do nothing.
            if (GameController.CurrentPhase != GameController.GamePhase.OrderExecution) {
                if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn) {
                    return;
                }
                SetNextTargetFromTurnPath();
                UnfinishedMoves = true;
                return;
            }

            SPos nextSq = TurnPath[turnPathPos];
            HexAccessManager.EnterHexTestResult action = HexAccessManager.CanEnterHex(
                this, LastMapPos, nextSq);

            // If we are entering an enemy settlement and it has other units still
            // inside, we have to test not into the settlements hex, but
            // into the hex that we cross into when entering the settlement proper.
            if (action == HexAccessManager.EnterHexTestResult.Enter) {
                if (Settlement.Map[nextSq]) {
                    Settlement set = Settlement.Map.Get(nextSq);
                    if (nextSq != set.Square) {
                        // An outer settlement hex as the last step can never lead on to the
                        // centre, so the stack stops instead.
                        if (turnPathPos >= TurnPath.Count - 1) {
                            // Something wrong. We can't ever exit into this
                            // settlement.
                            action = HexAccessManager.EnterHexTestResult.Stop;
                        } else {
                            // We have to test the actual entry hex.
                            SPos nextNextSq = TurnPath[turnPathPos + 1];
                            if (nextNextSq == set.Square) {
                                HexAccessManager.EnterHexTestResult r =
                                    HexAccessManager.CanEnterHex(this,
                                        nextSq, nextNextSq);
                                if (r == HexAccessManager.EnterHexTestResult.Stop ||
                                    r == HexAccessManager.EnterHexTestResult.Wait) {
                                    action = r;
                                } else if (r == HexAccessManager.EnterHexTestResult.
                                        Enter) {
                                    // We now have to claim the settlement hex
                                    // otherwise it will be incorrectly marked as
                                    // closed when testing stacks in the field.
                                    ClaimHex(nextNextSq);
                                } else if (r == HexAccessManager.EnterHexTestResult.
                                        MustPassThrough) {
                                    // Return a wait, it'll be resolved in a later
                                    // iteration.
                                    action = HexAccessManager.EnterHexTestResult.Wait;
                                } else {
                                    action = HexAccessManager.EnterHexTestResult.Stop;
                                }
                            }
                        }
                    }
                }
            } else if (action == HexAccessManager.EnterHexTestResult.MustPassThrough) {
                // We are on the border of an enemy settlement and trying to exit before
                // the city is cleared. If the enemy stack sits on an outside hex we
                // claim up to that hex as if we have passed straight through, otherwise
                // we wait.
                List<SPos> deferredClaims = new List<SPos>();

                // The first hex is claimed later, together with any pass-through hexes, and only
                // once a hex the stack may really stop in is found. If none is found, nothing is
                // claimed and the action stays Stop.
                deferredClaims.Add(nextSq);
                int i = turnPathPos + 1;
                SPos lastHex = nextSq;
                // This is the default when the path runs out before any enterable hex is found.
                action = HexAccessManager.EnterHexTestResult.Stop;

                while (i < TurnPath.Count) {
                    SPos hex = TurnPath[i++];
                    HexAccessManager.EnterHexTestResult passResult =
                        HexAccessManager.CanEnterHex(this, lastHex, hex);
                    if (passResult != HexAccessManager.EnterHexTestResult.Enter) {
                        if (passResult == HexAccessManager.EnterHexTestResult.
                                MustPassThrough) {
                            deferredClaims.Add(hex);
                            continue;
                        }
                        if (passResult == HexAccessManager.EnterHexTestResult.Wait) {
                            action = HexAccessManager.EnterHexTestResult.Wait;
                        } else {
                            action = HexAccessManager.EnterHexTestResult.Stop;
                        }
                        break;
                    }

                    // If any of the target hexes is an enemy settlement, we are just
                    // going to stop there anyway. No need to claim anything else.
                    if (Settlement.Map[hex]) {
                        Settlement hexSet = Settlement.Map.Get(hex);
                        if (hexSet.Owner != Player) {
                            action = HexAccessManager.EnterHexTestResult.Stop;
                            break;
                        }
                        else {
                            // An own settlement's outer hexes are passed through. Only its centre
                            // square ends the search and triggers the claims.
                            if (hexSet.Square != hex) {
                                deferredClaims.Add(hex);
                                continue;
                            }
                        }
                    }

                    // Otherwise, we claim all hexes inside and outside and continue 
                    // this turn.
                    foreach (SPos claim in deferredClaims) {
                        ClaimHex(claim);
                    }
                    ClaimHex(hex);
                    action = HexAccessManager.EnterHexTestResult.Enter;
                    break;
                }
            }
            // Regardless
            nextSq = TakeHexEntryAction(nextSq, action);
        }

        private bool TestCanEnterNextHexUnopposed() {
            SPos nextSq = TurnPath[turnPathPos];
            HexAccessManager.EnterHexTestResult action =
                HexAccessManager.CanEnterHex(this, LastMapPos, nextSq);

            if (action == HexAccessManager.EnterHexTestResult.Enter) {
                if (Settlement.Map[nextSq]) {
                    Settlement set = Settlement.Map.Get(nextSq);
                    if (nextSq != set.Square) {
                        if (turnPathPos >= TurnPath.Count - 1) {
                            return false;
                        } else {
                            SPos nextNextSq = TurnPath[turnPathPos + 1];
                            if (nextNextSq == set.Square) {
                                // Because the battle just ended, we don't need
                                // to test for claims.
                                HexAccessManager.EnterHexTestResult r =
                                    HexAccessManager.CanEnterHex(this, nextSq,
                                        nextNextSq);
                                if (r != HexAccessManager.EnterHexTestResult.Enter) {
                                    return false;
                                }
                            }
                        }
                    }
                }
                return true; // explicit, all other cases return false.
            }

            return false;
        }

        private SPos TakeHexEntryAction(SPos nextHex,
                HexAccessManager.EnterHexTestResult action) {
            switch (action) {
                case HexAccessManager.EnterHexTestResult.Enter:
                    ClearWaiting(nextHex);
                    ClaimHex(nextHex);
                    NextMapPos = nextHex;
                    SetNextTargetFromTurnPath();
                    UnfinishedMoves = true;
                    break;

                case HexAccessManager.EnterHexTestResult.Wait:
                    if (!CurrentlyWaitingForHex) {
                        CurrentlyWaitingForHex = true;
                        // waitCount = 5 both marks the stack as waiting and sets the countdown
                        // before the next try. WaitForHex is registered only once per wait.
                        waitCount = 5;
                        HexAccessManager.WaitForHex(this, LastMapPos, nextHex);
                    }
                    UnfinishedMoves = true;
                    break;

                case HexAccessManager.EnterHexTestResult.Stop:
                    ClearWaiting(nextHex);
                    FinishMoveForTurn();
                    break;

                case HexAccessManager.EnterHexTestResult.EnteredBattleHex:
                case HexAccessManager.EnterHexTestResult.Fight:
                    // Battles that are not quick battles need element avatars. A stack without
                    // forced elements stops short instead.
                    if (!ForceUseElements) {
                        BattleInstance bi =
                            BattleManager.GetBattleContainingHex(nextHex);
                        if (bi != null && !bi.IsQuickBattle) {
                            MyDebug.Error("Battles",
                                "Stack without forced elements entering battle at " +
                                nextHex);
                            FinishMoveForTurn();
                            break;
                        }
                    }

                    bool actionOk =
                        BattleManager.StackEntersBattle(this, LastMapPos, nextHex);
                    if (actionOk) {
                        ClearWaiting(nextHex);
                    } else {
                        if (!CurrentlyWaitingForHex) {
                            CurrentlyWaitingForHex = true;
                            waitCount = 5;
                            HexAccessManager.WaitForHex(this, LastMapPos, nextHex);
                        }
                        UnfinishedMoves = true;
                    }
                    break;
            }

            return nextHex;
        }

        private void ClearWaiting(SPos nextHex) {
            if (CurrentlyWaitingForHex) {
                CurrentlyWaitingForHex = false;
                // This is not called when we go back to the player track.
                if (GameController.CurrentPhase ==
                        GameController.GamePhase.OrderExecution) {
                    HexAccessManager.ClearWaitingForHex(this, nextHex);
                }
            }
        }

        // ====================================================================
        //
        private void ClaimHex(SPos hex) {
            // Each hex is claimed only once; ReleaseClaimedHex relies on a single list entry.
            if (!claimedHexes.Contains(hex)) {
                HexAccessManager.ClaimHex(this, hex);
                claimedHexes.Add(hex);
            }
        }

        private void ReleaseClaimedHex(SPos hex) {
            HexAccessManager.ReleaseHex(this, hex);
            claimedHexes.Remove(hex);
        }

        private void ReleaseAllClaimedHexes() {
            foreach (SPos s in claimedHexes) {
                HexAccessManager.ReleaseHex(this, s);
            }
            claimedHexes.Clear();
        }

        // ====================================================================

        private void CreateElements() {
            foreach (GameUnit gu in Units) {
                if (gu.Elements == null) {
                    gu.CreateElements();
                }
            }
        }

        private void DestroyElements() {
            foreach (GameUnit gu in Units) {
                if (gu.Elements != null) {
                    gu.ReleaseElements();
                }
            }
        }

        private bool ValidatePositionOnPath() {
            if (HexPath == null) {
                return true;
            }
            if (NextMapPos == HexPath.Start) {
                if (nextTurnStartStep != 0) {
                    MyDebug.Error("HexMovement",
                        "Stack at start of path but nextTurnStartStep non zero " + this); // for debug
                    return false;
                }
                return true;
            }

            // Walk the whole path from its start to find where we are on it.
            SPos pathWalk = HexPath.Start;
            int startStep = 0;
            List<SPos> path = HexPath.GetPath(int.MaxValue, ref startStep,
                ref pathWalk);

            int stepsFound = -1;
            for (int i = 0; i < path.Count; ++i) {
                if (path[i] == NextMapPos) {
                    // nextTurnStartStep counts steps taken, so the hex at index i corresponds to i
                    // + 1 used steps.
                    stepsFound = i + 1;
                    break;
                }
            }
            if (stepsFound == -1) {
                MyDebug.Error("HexMovement", "Stack not on move path " + this +
                    " Moving " + HexPath.Start + " to " + HexPath.End); // for debug
                return false;
            }
            if (stepsFound != nextTurnStartStep) {
                MyDebug.Error("HexMovement", "Incorrect move step " + this +
                    "Found " + nextTurnStartStep + " Expected " + stepsFound); // for debug
                return false;
            }

            return true;
        }

        // Checks that the stack is where its move path says it should be.
        private bool CheckOnPath() {
            if (HexPath == null) {
                return true;
            }

            if (LastMapPos == HexPath.Start && nextTurnStartStep == 0) {
                return true;
            }

            // Compute the path taken if this unit started at the HexMoves
            // start square.
            int backStep = 0;
            SPos backPos = HexPath.Start;
            List<SPos> nextPath = HexPath.GetPath(int.MaxValue, ref backStep, ref backPos);

            int index = nextPath.IndexOf(LastMapPos);
            if (index == -1) {
                MyDebug.Error("HexMovement", this.ToString() + " not on path");
                return false;
            }

            // The stack is expected at the hex one step before nextTurnStartStep. When that fails,
            // the checks below tell an overshoot apart from a real mismatch.
            if (index != nextTurnStartStep - 1) {
                if (nextPath.Count < nextTurnStartStep - 2) {
                    MyDebug.Error("HexMovement", this.ToString() + " beyond path endh");
                    return false;
                }

                // Special case in battles where a stack has moved into the hex
                // it will use this turn, but not claimed it yet.
                if (nextTurnStartStep != 0 && nextPath[nextTurnStartStep - 1] !=
                        LastMapPos) {
                    MyDebug.Error("HexMovement", this.ToString() +
                        " at unexpected position on path");
                    return false;
                }
            }
            return true;
        }

        private SPos GetStaticStackRetreatHex() {
            // Plan
            // Expand from our position.
            // Choose the first hex that meets the cost.
            int width = SMap.Current.Width;
            int height = SMap.Current.Height;
            int maxCheck = 5;

            List<SPos> endHexes = new List<SPos>();
            List<SPos> testHexes = new List<SPos>();
            endHexes.Add(LastMapPos);
            testHexes.Add(LastMapPos);
            // This searches outward at most 5 rings. It expands only through hexes the stack can
            // enter and only across valid land and water crossings.
            for (int checkCount = 0; endHexes.Count != 0 && checkCount < maxCheck;
                    ++checkCount) {
                List<SPos> walk = new List<SPos>(endHexes);
                foreach (SPos sq in walk) {
                    bool wasLand = SMap.Current.GetTerrain(sq).CanUseToCross;
                    bool wasWater = SMap.Current.GetTerrain(sq).IsWater;
                    foreach (SPos adjSq in sq.Neighbours(width, height)) {
                        if (testHexes.Contains(adjSq)) {
                            continue;
                        }

                        if (IsValidRetreatPos(adjSq)) {
                            if (adjSq == LastMapPos) {
                                MyDebug.Error("Units", "Static stack retreating to " +
                                    "current position " + this.ToString());
                            }
                            return adjSq;
                        }

                        if (MoveCaps.CanEnter(adjSq)) {
                            bool newHexIsCrossable = true;
                            if (wasWater) {
                                newHexIsCrossable =
                                    SMap.Current.GetTerrain(adjSq).CanUseToCross;
                            } else if (SMap.Current.GetTerrain(adjSq).IsWater) {
                                newHexIsCrossable = wasLand;
                            }

                            if (newHexIsCrossable) {
                                endHexes.Add(adjSq);
                            }
                         }

                        testHexes.Add(adjSq);
                    }
                }
            }

            return new SPos(-1, -1);
        }

        private bool FindRetreatHexOnMovePath(out SPos rPos) {
            rPos = new SPos(-1, -1);
            for (int i = turnPathPos - 1; i >= 0; --i) {
                if (IsValidRetreatPos(TurnPath[i])) {
                    rPos = TurnPath[i];
                    if (rPos == LastMapPos) {
                        MyDebug.Error("Units", "Stack retreating to current position " +
                            "on turn path " + this.ToString());
                    }
                    return true;
                }
            }
            return false;
        }

        private bool IsValidRetreatPos(SPos sPos) {
            if (!MoveCaps.CanEndIn(sPos)) {
                return false;
            }
            // A retreat hex must be no closer to the battle's seed hex than to the stack's own
            // hex.
            if (HexMovePath.DistanceInSquares(CurrentBattle.SeedPoint, sPos) <
                    HexMovePath.DistanceInSquares(LastMapPos, sPos)) {
                return false;
            }

            if (HexAccessManager.IsClaimedByAny(sPos)) {
                return false;
            }
            if (CurrentBattle.Includes(sPos) ||
                    CurrentBattle.IsAdjacent(sPos)) {
                return false;
            }
            foreach (BattleInstance bi in BattleManager.CurrentBattles) {
                if (bi == CurrentBattle || bi.Over) {
                    continue;
                }
                if (bi.Includes(sPos)) {
                    return false;
                }
                if (bi.IsAdjacent(sPos)) {
                    return false;
                }
            }
            if (Settlement.Map[sPos]) {
                return false;
            }
            foreach (SPos nb in sPos.Neighbours(SMap.CurWidth, SMap.CurHeight)) {
                if (Settlement.Map[nb]) {
                    // Not next to an allied player's settlement.
                    Settlement set = Settlement.Map.Get(nb);
                    // Hexes next to an allied player's settlement are excluded, but hexes next to
                    // the stack's own settlements are not.
                    if (set.Owner != Player && DipHelper.IsAlly(Player, set.Owner)) {
                        return false;
                    }
                }
            }

            return true;
        }

        private void DestroyAllUnits() {
            foreach (GameUnit gu in Units) {
                // Only battles with live element avatars that are not quick battles animate
                // deaths. Otherwise elements are removed by count.
                if (gu.Elements != null && !CurrentBattle.IsQuickBattle) {
                    foreach (ElementController ec in gu.LiveElements()) {
                        ec.BeginDyingImmediately(gu.WorldPos, true);
                    }
                }
                else {
                    for (int shape = 0; shape < gu.ElementCounts.Length; shape++) {
                        int elementsLeft = gu.LiveElementCounts[shape];
                        for (int i = 0; i < elementsLeft; i++) {
                            gu.KillElementQB(shape);
                        }
                    }
                }
            }
        }

        private void PostBattleDealWithUnits(bool winner, bool loser) {
            List<GameUnit> deadUnits = new List<GameUnit>();
            foreach (GameUnit gu in Units) {
                try {
                    gu.PostBattle(CurrentBattle, winner);
                    if (gu.NumLiveElements == 0) {
                        deadUnits.Add(gu);
                    }
                }
                catch (Exception ex) {
                    MyDebug.Error("Battle", "Exception in unit post battle " + ex);
                    deadUnits.Add(gu);
                }
            }

            // Must be done after to avoid element list dictionary issues etc.
            foreach (GameUnit gu in deadUnits) {
                Leader leader = Leader.GetLeader(gu);
                if (leader != null) {
                    // A leader is captured only when a defending loser in a settlement fight is on
                    // a settlement hex the attacker did not already own.
                    bool captured = loser && (CurrentBattle.Settlement != null) &&
                        !CurrentBattle.AttackerOwnsSettlement &&
                        Settlement.Map[LastMapPos];
                    Player targetPlayer;
                    if (CurrentBattle.Attackers.Players.Contains(Player)) {
                        targetPlayer = CurrentBattle.Defenders.Primary;
                    } else {
                        targetPlayer = CurrentBattle.Attackers.Primary;
                    }
                    StackHelper.KillOrCaptureLeader(gu, targetPlayer, captured);
                }
                RemoveUnit(gu, false);
                if (gu.UnitType.Has(CapabilityType.TravellingHorde)) {
                    HordeSettlement.OnDestroyed(gu);
                }
            }

            if (!loser) {
                foreach (GameUnit gu in Units) {
                    if (gu.LostElementSinceReform) {
                        gu.ResetFormation();
                    }
                }
            }
        }

        private bool MayContinueMovingAfterBattle(bool winner, bool loser) {
            if (loser) {
                return false;
            }

            if (!HasMoreHexesToMove()) {
                return false;
            }

            if (winner) {
                return true;
            }

            SPos nextHex = NextHexInTurnPath();
            // After a draw, the stack never drives into the battle's seed hex.
            if (nextHex == CurrentBattle.SeedPoint) {
                return false;
            }

            // Drawn battle: don't drive on into enemies in the field next to
            // the next hex.
            List<UnitStack> stacksNearNext =
                HexAccessManager.StacksInOrAdjacent(nextHex);
            if (stacksNearNext != null) {
                if (stacksNearNext.Exists(
                        x => DipHelper.CanFight(Player, x.Player) &&
                            !Settlement.Map[x.LastMapPos])) {
                    return false;
                }
            }

            return true;
        }

        private static void CopyOrders(UnitStack source, UnitStack target) {
            target.Facing = source.Facing;
            target.Order = source.Order;
            target.TargetStack = source.TargetStack;
            target.TrackTarget = source.TrackTarget;
            target.HexPath = source.HexPath;
            target.BlockedFromAllMovementLastTurn = source.BlockedFromAllMovementLastTurn;
            target.TargetFacing = source.TargetFacing;
            target.nextTurnStartStep = source.nextTurnStartStep;
        }

        private void CopyOrderFromSplit(StackSplit sp) {
            // Copy order from split stack.
            Order = sp.Order;
            TargetStack = sp.TargetStack;
            TrackTarget = sp.TrackTarget;
            HexPath = sp.HexPath;
            BlockedFromAllMovementLastTurn = sp.blockedFromAllMovementLastTurn;
            nextTurnStartStep = sp.NextTurnStartStep;
            TargetFacing = sp.TargetFacing;
        }

        // Used by MP,tests element positions on a non-movng stack at turn end.
        private void PrepareForMPExecutionPhase() {
            if (NumUnits == 0) {
                return;
            }

            // It is assumed in cases of mixed modes that units using system elements,
            // use standard formation.
            if (!ForceUseElements) {
                return;
            }
            if (!Units.Exists(x => x.Elements != null)) {
                return; // Completely virtual. No positions to maintain then.
            }

            // Compute the standard facing formation...
            Formation.SetFormationPositions(Units, Units, WorldPos, Facing);
            GameUnit.Position[] positions = Formation.GetUnitPositions(Units, WorldPos,
                Facing, false);
            
            for (int i = 0; i < Units.Count; ++i) {
                GameUnit gu = Units[i];
                if (gu.Elements != null) {
                    if (!gu.CheckAllElementsInPositon(positions[i])) {
                        gu.SetPositionImmediate(positions[i]);
                        gu.PrepareForMPExecutionPhase();
                    } else {
                        gu.PrepareForMPExecutionPhase();
                    }
                }
            }
        }

        public static void CheckOverStacking() {
            foreach (UnitStack st in Stacks) {
                if (st.InGarrison && st.LastMapPos != st.Settlement.Square) {
                    MyDebug.Error("Units", "Garrison not in settlement " + st + " " +
                        st.Settlement);
                }

                // Hexes shared by several stacks must hold only one player's stacks, and no more
                // units in total than the smallest limit among them.
                if (st.NumUnits == 0 || Map.GetNumberAt(st.LastMapPos) == 1) {
                    continue;
                }

                // There is another stack, test if we overstacked
                List<UnitStack> walk = Map.GetListOfAll(st.LastMapPos);
                walk.Remove(st);

                UnitStack enemy = walk.Find(
                    x => x.Player != st.Player && x.NumUnits > 0);
                if (enemy != null) {
                    MyDebug.Error("Units", "Enemy stacks in same hex " + st + " and " + enemy);
                    continue;
                }

                int numAllUnits = st.NumUnits;
                int maxAllowed = st.GetMaxUnitsAllowed();
                foreach (UnitStack otherSt in walk) {
                    numAllUnits += otherSt.NumUnits;
                    if (otherSt.GetMaxUnitsAllowed() < maxAllowed) {
                        maxAllowed = otherSt.GetMaxUnitsAllowed();
                    }
                }

                if (numAllUnits > maxAllowed) {
                    MyDebug.Error("Units", "Too many units in hex of stack " + st);
                }
            }
        }

        public void CheckAnyUnitsHidden() {
        }
    }
}
