/*
 * Keeps a group of a parent stack's units apart with its own order (stand, move or attack), path,
 * facing and target until orders run. A split is built either from units picked out of the parent,
 * starting at Stand with the parent's facing, or from another stack that joins the parent, copying
 * its units, formation and orders. OrderMove and Attack set the order state, and a path that ends
 * on its own hex falls back to Stand. Only the target's ID goes into a save, so OnLoadGame must
 * run after loading to restore the target reference and the path's move data.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    //===================================================================================
    // Part of a stack that has been given its own order. Until the orders are carried out it
    // stays with its parent stack (its units are still in the parent's Units); at execution
    // the parent makes a real stack from it (UnitStack(StackSplit)), which takes over the
    // order kept here.
    //===================================================================================
    [Serializable]
    public class StackSplit
    {
        public readonly UnitStack Parent;
        public readonly int UniqueID;
        public OrderedList<GameUnit> Units = new OrderedList<GameUnit>();
        public UnitStackFormation Formation = new UnitStackFormation();

        public UnitStack.StackOrder Order { get; private set; }
        public HexMovePath HexPath { get; private set; }
        public bool TrackTarget { get; private set; }
        public float TargetFacing { get; set; }
        public bool AutoExpore { get; set; }
        public bool blockedFromAllMovementLastTurn;
        /// <summary>
        /// Reset to 0 by every new order or cancel; a joining stack brings its own value through
        /// CopyOrdersFrom.
        /// </summary>
        private int nextTurnStartStep;

        // Only the target's ID is saved; OnLoadGame restores the reference.
        [NonSerialized]
        private UnitStack targetStack;
        /// <summary>
        /// -1 means no target; the TargetStack setter keeps this in step with the reference.
        /// </summary>
        private int targetStackID = -1;

        /// <summary>
        /// Built on demand from Units and not saved, so the first read after a load or a removal
        /// builds it anew.
        /// </summary>
        [NonSerialized]
        private HexMoveCaps moveCaps;

        // For a saved game: its fields are read back.
        private StackSplit()
        {
        }

        // A split of some of the parent's own units.
        public StackSplit(UnitStack parent, int splitID, List<GameUnit> units)
        {
            Parent = parent;
            UniqueID = splitID;
            foreach (GameUnit gu in units)
                Units.Add(gu);
            // A freshly picked split waits in place, facing the way the parent faces, until it is
            // given an order.
            Order = UnitStack.StackOrder.Stand;
            TargetFacing = parent.Facing;
            ArrangeUnits();
        }

        // A stack that joins the parent but keeps its own, different, order.
        public StackSplit(UnitStack other, UnitStack parent, int splitID)
        {
            Parent = parent;
            UniqueID = splitID;
            foreach (GameUnit gu in other.Units)
                Units.Add(gu);
            // Taking the joining stack's formation and whole order state lets it carry on with the
            // order it had before joining.
            Formation = other.Formation;
            CopyOrdersFrom(other);
            AutoExpore = other.AutoExplore;
        }

        public UnitStack TargetStack
        {
            get { return targetStack; }
            private set
            {
                targetStack = value;
                targetStackID = value != null ? value.UniqueID : -1;
            }
        }

        public int NumUnits
        {
            get { return Units.Count; }
        }

        public int NextTurnStartStep
        {
            get { return nextTurnStartStep; }
        }

        public SPos DestinationSquare
        {
            // Without a path the split stays where the parent last stood.
            get { return HexPath != null ? HexPath.End : Parent.LastMapPos; }
        }

        public HexMoveCaps MoveCaps
        {
            get
            {
                if (moveCaps == null)
                    moveCaps = new HexMoveCaps(Units);
                return moveCaps;
            }
        }

        public int GetUnitIndex(GameUnit gu)
        {
            return Units.IndexOf(gu);
        }

        public void RemoveUnit(GameUnit gu)
        {
            // The cached caps are dropped only when a unit was really removed, so a missing unit
            // leaves them as they are.
            if (Units.Remove(gu))
                moveCaps = null;
        }

        /// <summary>
        /// Places the split's units in its own formation at the parent's position.
        /// </summary>
        public void ArrangeUnits()
        {
            Formation.SetFormationPositions(Units, Units, Parent.WorldPos, Parent.Facing);
        }

        public void OrderMove(HexMovePath mp, float facing)
        {
            // A path whose start and end are the same hex is logged as an error and the split is
            // set back to Stand through CancelMove.
            if (mp.Start == mp.End)
            {
                MyDebug.Error("HexMovement", "Attempt to move split to own hex " + Parent);
                CancelMove();
                return;
            }
            HexPath = mp;
            blockedFromAllMovementLastTurn = false;
            TargetFacing = facing;
            // A new path is always followed from its first step.
            nextTurnStartStep = 0;
            Order = UnitStack.StackOrder.Move;
            // A plain move drops any attack target.
            TargetStack = null;
        }

        public void Attack(HexMovePath mp, float facing, UnitStack target, bool track)
        {
            if (mp.Start == mp.End)
            {
                MyDebug.Error("HexMovement", "Attempt to move split to own hex " + Parent);
                CancelMove();
                return;
            }
            HexPath = mp;
            blockedFromAllMovementLastTurn = false;
            TargetFacing = facing;
            nextTurnStartStep = 0;
            Order = UnitStack.StackOrder.Attack;
            TargetStack = target;
            TrackTarget = track;
        }

        private void CancelMove()
        {
            HexPath = null;
            Order = UnitStack.StackOrder.Stand;
            TargetStack = null;
            nextTurnStartStep = 0;
            // Cancelling also stops automatic exploring.
            AutoExpore = false;
        }

        public void CopyOrdersFrom(UnitStack st)
        {
            Order = st.Order;
            TargetStack = st.TargetStack;
            TrackTarget = st.TrackTarget;
            HexPath = st.HexPath;
            blockedFromAllMovementLastTurn = st.BlockedFromAllMovementLastTurn;
            TargetFacing = st.TargetFacing;
            nextTurnStartStep = st.NextTurnStartStep;
        }

        public void OnLoadGame()
        {
            // The target is found again by its saved UniqueID among all stacks; the path's move
            // caps are then told the game has loaded.
            targetStack = targetStackID >= 0 ? UnitStack.Stacks.Find(x => x.UniqueID == targetStackID) : null;
            if (HexPath != null)
                HexPath.MoveCaps.OnGameLoaded();
        }
    }
}
