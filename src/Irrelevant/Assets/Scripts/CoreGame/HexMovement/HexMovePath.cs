/*
 * Finds and stores unit movement routes on an offset hex grid where diagonal steps are legal only
 * from rows of the right parity. A route is kept as a start, an end and a list of Dir8 steps, and
 * every position along it is rebuilt by replaying those steps from the start through
 * StepFromPosition. The static GetPath first tries a greedy straight walk for short trips between
 * non-settlement hexes and falls back to A* when that fails. GetRoadPath and
 * GetRoadConstructionPath instead use a second A* variant that adds a per-step PathHexOk test.
 * Both A* searches share static state (the map, a closed-node array with a generation tag, and
 * Stats), so InitForNewMap must run for a map before any search on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement {
    /// <summary>
    /// Steps hold the route, but Start and End are stored on their own, so code that edits Steps
    /// must keep End matched to where the steps lead, as Combine and GetReversePath do by hand.
    /// </summary>
    [Serializable()]
    public class HexMovePath {
        /// <summary>
        /// Extra per-step rule for CreathSpecialPathAStar, called with the hex being left and the
        /// hex being entered; returning false drops that neighbour from the search.
        /// </summary>
        private delegate bool PathHexOk(SPos fromHex, SPos toHex);

        /// <summary>
        /// Running totals that both A* searches add to after every run, with times in milliseconds
        /// from Environment.TickCount and nodes counted as each is queued; InitForNewMap replaces
        /// the instance with a fresh one.
        /// </summary>
        [Serializable()]
        public class Stats {
            /// <summary>
            /// Summed over every A* run; the normal and the special search both add into these
            /// AStar fields.
            /// </summary>
            public int totalAStarTime = 0;
            /// <summary>
            /// Longest single run seen so far.
            /// </summary>
            public int maxAStarTime = 0;
            /// <summary>
            /// Nodes queued, counting the start node, so even a search that stops at once adds 1.
            /// </summary>
            public int totalAStarNodes = 0;
            public int maxAStarNodesOpened = 0;
            /// <summary>
            /// Number of A* runs, whether or not a route was found.
            /// </summary>
            public int totalAStarSegments = 0;

            public int totalWHStarTime = 0;
            public int maxWHStarTime = 0;
            public int totalWHStarNodes = 0;
            public int maxWHStarNodesOpened = 0;
            public int totalWHStarSegments = 0;
            public int whPathsFound = 0;

            /// <summary>
            /// Counted only when GetSimplePath reaches end in full; walks cut short by maxTime or
            /// rejected along the way do not count.
            /// </summary>
            public int totalPlainPathSegments = 0;

            public int teleportPathsFound = 0;
        }

        private SPos _start;

        /// <summary>
        /// Not derived from the steps; copy, combine and reverse set it explicitly.
        /// </summary>
        private SPos _end;

        /// <summary>
        /// Index of the Player the path was made for, or -1 when no player was given.
        /// </summary>
        public int PlayerIndex = 0;

        /// <summary>
        /// Supplies the per-hex travel times that GetTime and the timed GetPath walk sum.
        /// </summary>
        private HexMoveCaps _moveCaps = null;

        /// <summary>
        /// Treated as bit flags: the searches test AllowUnexplored with a bitwise and.
        /// </summary>
        public enum MovementRestriction : int {
            None = 0,
            AllowUnexplored = 1
        }

        /// <summary>
        /// With AllowUnexplored set, searches may enter hexes the player has not explored.
        /// </summary>
        private MovementRestriction _restrictions;

        /// <summary>
        /// One entry per move; Steps[i] must be applied to the hex reached after the first i steps,
        /// since diagonal moves are valid only from rows of the right parity.
        /// </summary>
        private List<Dir8> _steps;

        private bool _isSimple = false;

        #region Construction

        /// <summary>
        /// Starts with no steps; callers fill Steps afterwards, as GetMovePath and GetSimplePath
        /// do. The capacity dx + dy is only a starting size for the list and never limits it.
        /// </summary>
        internal HexMovePath(SPos start, SPos end, Player p, HexMoveCaps caps, MovementRestriction mre)
        {
            _start = start;
            _end = end;
            if (p != null) {
                PlayerIndex = p.Index;
            } else {
                PlayerIndex = -1;
            }
            _moveCaps = caps;
            _restrictions = mre;

            var dx = Math.Abs(start.X - end.X);
            var dy = Math.Abs(start.Y - end.Y);
            _steps = new List<Dir8>(dx + dy);
        }

        /// <summary>
        /// Gives the copy its own step list and a new HexMoveCaps built from the other's, so
        /// Combine and GetReversePath can change the copy's Steps without touching the source path.
        /// </summary>
        internal HexMovePath(HexMovePath other)
        {
            _start = other._start;
            _end = other._end;
            PlayerIndex = other.PlayerIndex;
            _moveCaps = new HexMoveCaps(other._moveCaps);
            _restrictions = other._restrictions;
            _isSimple = other._isSimple;
            _steps = new List<Dir8>(other._steps);

            RoadPath = other.RoadPath;
        }

        // Used for serialisation
        private HexMovePath() { }

        #endregion

        #region Public interface
        public SPos Start
        {
            get { return _start; }
        }

        public SPos End
        {
            get { return _end; }
        }

        public HexMoveCaps MoveCaps
        {
            get { return _moveCaps; }
            set { _moveCaps = value; }
        }

        public MovementRestriction Restrictions
        {
            get { return _restrictions; }
        }

        /// <summary>
        /// Returns the live list, not a copy: adding or changing entries changes this path.
        /// </summary>
        public List<Dir8> Steps
        {
            get { return _steps; }
        }

        public bool IsSimple
        {
            get { return _isSimple; }
        }

        /// <summary>
        /// Set true by GetRoadPath; Combine keeps it only when both halves are road paths.
        /// </summary>
        public bool RoadPath { get; private set; }

        /// <summary>
        /// pos must be the hex reached before step n, or the parity checks in StepFromPosition can
        /// fire; an n outside 0..Steps.Count-1 throws from the list indexer.
        /// </summary>
        public SPos GetNextSquare(SPos pos, int n)
        {
            return StepFromPosition(pos, Steps[n]);
        }
        #endregion

        #region Global pathfinding

        /// <summary>
        /// Accepts a step only if the hex being entered is marked in RoadNetwork.Map; the hex being
        /// left is not checked.
        /// </summary>
        private static PathHexOk roadPathDelegate = delegate(SPos from, SPos to) {
            return RoadNetwork.Map[to];
        };

        // determine if it is legal for a road to be built to "to" from "from"
        // it is legal as long as any of the neigbour squares (not including "from") doesn't have a road on it
        // also, it always allows the one that has a road on it. This means that we might reach a road
        // only through one square of road.
        private static PathHexOk roadConstructionPathDelegate = delegate(SPos from, SPos to) {
            // it is ok to run on a road tho
            if (RoadNetwork.Map[to]) {
                return true;
            }

            // you can swim (or fly:)) over water, but not build a road
            if (!SMap.Current.GetTerrain(to).AllowRoad) {
                return false;
            }

            // it is ok to step to a square that is next to a road, but we cannot be next to any more roads
            if (!RoadNetwork.AdjacentRoadsAllowRoad(to, from)) {
                return false;
            }

            return true;
        };
        #endregion

        #region Important API functions
        /// <summary>
        /// Passes int.MaxValue as the time budget so the walk normally runs to the last step; the
        /// returned list excludes Start and is empty for a path with no steps.
        /// </summary>
        public List<SPos> GetPath()
        {
            int initialPlace = 0;
            SPos start = Start;
            return GetPath(int.MaxValue, ref initialPlace, ref start);
        }

        /// <summary>
        /// The same list with Start put first, so a path of k steps gives k + 1 positions.
        /// </summary>
        public List<SPos> GetPathIncludingStart()
        {
            int initialPlace = 0;
            SPos start = Start;
            var ret = GetPath(int.MaxValue, ref initialPlace, ref start);
            ret.Insert(0, Start);
            return ret;
        }

        /// <summary>
        /// Replays the first targetStep steps from Start; 0 gives Start, and a value above
        /// Steps.Count throws from the list indexer.
        /// </summary>
        public SPos GetPositionAtStep(int targetStep)
        {
            var curPos = Start;
            for (int i = 0; i < targetStep; ++i) {
                curPos = GetNextSquare(curPos, i);
            }
            return curPos;
        }

        // Starting at step and pos, return the part of this path that we can finish in speed, return the last square we can get to
        public List<SPos> GetPath(int time, ref int step, ref SPos start)
        {
            // step and start are ref parameters: on return they hold the index of the first step
            // not taken and the hex reached, so a caller can resume the walk later with a new
            // budget. Example: time 5 with step times 2, 2, 3 takes two steps (5 - 2 - 2 = 1),
            // stops because 3 > 1, leaves step at 2 and returns the two hexes reached.
            List<SPos> ret = new List<SPos>();
            while (time >= 0 && step < Steps.Count) {
                SPos nextPos = GetNextSquare(start, step);
                int timeNeeded = MoveCaps.GetTime(start, nextPos);
                if (time >= timeNeeded) {
                    time -= timeNeeded;
                    start = nextPos;
                    step++;
                    ret.Add(nextPos);
                } else {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Sums caps.GetTime over each step replayed from Start; a path with no steps costs 0.
        /// </summary>
        public int GetTime()
        {
            var p = Start;
            var time = 0;
            for (int i = 0; i < Steps.Count; ++i) {
                var n = GetNextSquare(p, i);
                time += _moveCaps.GetTime(p, n);
                p = n;
            }
            return time;
        }

        /// <summary>
        /// Rebuilds the hex before End by applying the reverse of the last step to End, then turns
        /// the End-minus-previous vector into a facing through GameUtils.Vec2ToFacing. Example: a
        /// final East step reverses to West, giving the vector (1, 0). A path with no steps returns
        /// 0.
        /// </summary>
        public float FinalStepFacing()
        {
            if (Steps.Count == 0) {
                return 0;
            }
            var finalStep = Steps[Steps.Count - 1];
            var reversedStep = GetReverseDirection(finalStep);
            var penultimatePos = StepFromPosition(End, reversedStep);

            Vector2 vec = new Vector2(End.X - penultimatePos.X, End.Y - penultimatePos.Y);
            return GameUtils.Vec2ToFacing(vec);
        }
        #endregion

        #region Utility functions

        /// <summary>
        /// Requires firstSegment.End to equal secondSegment.Start, checked only through
        /// MyDebug.Assert. The result takes its caps, player and restrictions from the first
        /// segment and ignores the second's.
        /// </summary>
        public static HexMovePath Combine(HexMovePath firstSegment, HexMovePath secondSegment)
        {
            MyDebug.Assert(firstSegment.End == secondSegment.Start, "PathFinding", "Combining two paths that don't join");

            HexMovePath result = new HexMovePath(firstSegment);
            for (int i = 0; i < secondSegment.Steps.Count; ++i) {
                result.Steps.Add(secondSegment.Steps[i]);
            }
            // Start stays that of the first segment; only End moves to the second segment's end.
            result._end = secondSegment.End;
            result.RoadPath = firstSegment.RoadPath && secondSegment.RoadPath;
            return result;
        }

        public static HexMovePath GetReversePath(HexMovePath forwardPath)
        {
            // Each step direction is swapped for its opposite, and the order of steps is reversed.
            HexMovePath reversePath = new HexMovePath(forwardPath);
            // Player, caps, restrictions and RoadPath carry over from the forward path through the
            // copy constructor.
            reversePath._end = forwardPath._start;
            reversePath._start = forwardPath._end;
            for (int i = 0; i < reversePath.Steps.Count; ++i) {
                reversePath.Steps[i] = GetReverseDirection(reversePath.Steps[i]);
            }
            // Example: [East, NorthEast] from (0,1) runs (0,1) to (1,1) to (2,2); the reverse
            // [SouthWest, West] from (2,2) runs back through (1,1) to (0,1), and each diagonal
            // still leaves from a row of the parity it needs.
            reversePath.Steps.Reverse();
            return reversePath;
        }

        /// <summary>
        /// Tries GetSimplePath only when end lies within caps.HexesPerTurn of start and neither end
        /// is a settlement hex; if that gives null, runs the normal A* and turns its node chain
        /// into steps. Returns null when neither finds a route.
        /// </summary>
        public static HexMovePath GetPath(SPos start, SPos end, Player p, HexMoveCaps caps, MovementRestriction mre, int maxTime = int.MaxValue)
        {
            HexMovePath ret = null;
            if (start.Distance(end) <= caps.HexesPerTurn && !Settlement.Map[start] && !Settlement.Map[end]) {
                ret = GetSimplePath(start, end, p, caps, mre, maxTime);
            }
            if (ret == null) {
                var path = CreathPathNormalAStar(start, end, p, caps, mre, maxTime);
                if (path != null) {
                    ret = new HexMovePath(start, end, p, caps, mre);
                    ret = path.GetMovePath(ret);
                }
            } else {
                // A simple path cut short by maxTime still holds the step that went over, so its
                // total exceeds maxTime and the call returns null here without trying A*.
                if (maxTime != Int32.MaxValue && ret.GetTime() > maxTime) {
                    return null;
                }
                // GetSimplePath builds its path with no player and no restrictions, so both are
                // filled in here. A null p gives PlayerIndex -1; p must be non-null for the explored
                // check inside GetSimplePath.
                ret.PlayerIndex = p != null ? p.Index : -1;
                ret._restrictions = mre;
            }
            return ret;
        }

        /// <summary>
        /// Uses the special A* with roadPathDelegate, so each step that enters a non-settlement hex
        /// must enter a road hex; the result is flagged RoadPath. Returns null when no such route
        /// fits maxTime.
        /// </summary>
        public static HexMovePath GetRoadPath(SPos start, SPos end, Player p, HexMoveCaps caps, MovementRestriction mre, int maxTime)
        {
            HexMovePath ret = null;

            var path = CreathSpecialPathAStar(start, end, p, caps, mre, maxTime, roadPathDelegate);
            if (path != null) {
                ret = new HexMovePath(start, end, p, caps, mre);
                ret = path.GetMovePath(ret);
                ret.RoadPath = true;
            }
            return ret;
        }

        /// <summary>
        /// Same search with roadConstructionPathDelegate; RoadPath is left false on the result.
        /// </summary>
        public static HexMovePath GetRoadConstructionPath(SPos start, SPos end, Player p, HexMoveCaps caps, MovementRestriction mre, int maxTime)
        {
            HexMovePath ret = null;

            var path = CreathSpecialPathAStar(start, end, p, caps, mre, maxTime, roadConstructionPathDelegate);
            if (path != null) {
                ret = new HexMovePath(start, end, p, caps, mre);
                ret = path.GetMovePath(ret);
            }
            return ret;
        }

        /// <summary>
        /// Maps each direction to its opposite; None or any other value gives None.
        /// </summary>
        public static Dir8 GetReverseDirection(Dir8 m)
        {
            switch (m) {
                case Dir8.East:
                    return Dir8.West;
                case Dir8.West:
                    return Dir8.East;
                case Dir8.North:
                    return Dir8.South;
                case Dir8.South:
                    return Dir8.North;
                case Dir8.SouthEast:
                    return Dir8.NorthWest;
                case Dir8.NorthWest:
                    return Dir8.SouthEast;
                case Dir8.SouthWest:
                    return Dir8.NorthEast;
                case Dir8.NorthEast:
                    return Dir8.SouthWest;
                default:
                    return Dir8.None;
            }
        }

        /// <summary>
        /// Applies one move to pos. Straight moves are valid from any row, but NorthEast and
        /// SouthEast are valid only from odd rows and NorthWest and SouthWest only from even rows;
        /// a move from the wrong row is reported through MyDebug and the shifted position is still
        /// returned.
        /// </summary>
        private static SPos StepFromPosition(SPos pos, Dir8 mv)
        {
            switch (mv) {
                case Dir8.East:
                    return new SPos(pos.X + 1, pos.Y);
                case Dir8.West:
                    return new SPos(pos.X - 1, pos.Y);
                case Dir8.South:
                    return new SPos(pos.X, pos.Y - 1);
                case Dir8.North:
                    // North is +Y and South is -Y throughout this class.
                    return new SPos(pos.X, pos.Y + 1);
                case Dir8.NorthEast:
                    if (!Utils.IsOdd(pos.Y)) {
                        MyDebug.Error("Hex Movement", "Attemting an illegal move");
                    }
                    return new SPos(pos.X + 1, pos.Y + 1);
                case Dir8.NorthWest:
                    MyDebug.Assert(Utils.IsEven(pos.Y), "Hex Movement", "Attemting an illegal move");
                    return new SPos(pos.X - 1, pos.Y + 1);
                case Dir8.SouthEast:
                    MyDebug.Assert(Utils.IsOdd(pos.Y), "Hex Movement", "Attemting an illegal move");
                    return new SPos(pos.X + 1, pos.Y - 1);
                case Dir8.SouthWest:
                    MyDebug.Assert(Utils.IsEven(pos.Y), "Hex Movement", "Attemting an illegal move");
                    return new SPos(pos.X - 1, pos.Y - 1);
                case Dir8.None:
                    return pos;
            }
            MyDebug.Assert(false, "Hex Movement", "Unknown step direction");
            return pos;
        }
        #endregion

        #region pathfinding
        internal static float TimeNeeded(SPos pos, Dir8 step, HexMoveCaps caps)
        {
            return 1f;
        }

        /// <summary>
        /// Greedy walk: at each hex it takes the single step DirectionToMoveIn picks toward end,
        /// with no search and no backtracking, and gives up with null on the first blocked step.
        /// </summary>
        private static HexMovePath GetSimplePath(SPos start, SPos end, Player player, HexMoveCaps caps, MovementRestriction mre, int maxTime)
        {
            float timeSpent = 0;
            HexMovePath ret = new HexMovePath(start, end, null, caps, MovementRestriction.None);
            SPos p = start;
            // When start equals end the loop never runs and an empty path is returned.
            while (p != end) {
                Dir8 move = DirectionToMoveIn(p, end);

                if (move == Dir8.None) {
                    return null;
                }
                // Unexplored hexes are checked on the next hex; settlement hexes only on the current
                // hex, so end is never checked for a settlement. The earlier settlement test in
                // GetPath already rules out end.
                if ((mre & MovementRestriction.AllowUnexplored) == 0 && !player.Knowledge.Explored(StepFromPosition(p, move))) {
                    return null;
                }
                if (Settlement.Map[p]) {
                    return null;
                }
                ret.Steps.Add(move);
                SPos next = StepFromPosition(p, move);
                int timeNeeded = caps.GetTime(p, next);
                // A negative time or one above caps.GoodGoingTime fails the whole simple walk,
                // which sends GetPath on to A*.
                if (timeNeeded < 0 || timeNeeded > caps.GoodGoingTime) {
                    return null;
                }
                // With a real maxTime the walk stops right after the step that pushes the total
                // over it and returns that partial path, whose End is still the requested end;
                // GetPath then rejects it by its time.
                if (maxTime != Int32.MaxValue) {
                    timeSpent += timeNeeded;
                    if (timeSpent > maxTime) {
                        return ret;
                    }
                }
                p = next;
            }
            stats.totalPlainPathSegments++;
            return ret;
        }

        // A* priority queue
        // A* requires to take the node with minimal F = g + h
        public class AStarPath : IEnumerable {

            private SPos _lastStep;
            private AStarPath previousSteps = null;
            private int _totalCost;
            public enum StepType { 
                Normal,
            };
            private StepType _type;
            private AStarPath _nextInQueue;
            /// <summary>
            /// Set by Enqueue, or directly by the search for the first node of an empty queue;
            /// Enqueue compares against it on every insert.
            /// </summary>
            private int _priorityInQueue;

            /// <summary>
            /// Start node: no previous node, cost 0 and queue priority 0.
            /// </summary>
            public AStarPath(SPos p) : this(p, null, 0, StepType.Normal) { }

            private AStarPath(SPos p, AStarPath prev, int totalCost, StepType type)
            {
                _lastStep = p;
                previousSteps = prev;
                _totalCost = totalCost;
                _type = type;
            }

            /// <summary>
            /// Counts nodes back to the start including both ends, so it is one more than the
            /// number of moves; the start node alone gives 1.
            /// </summary>
            public int NumSteps
            {
                get {
                    int count = 1;
                    for (AStarPath p = previousSteps; p != null; p = p.previousSteps) {
                        count++;
                    }
                    return count;
                }
            }

            /// <summary>
            /// Returns a new node and leaves this one unchanged, so several branches can share it
            /// as their prefix.
            /// </summary>
            public AStarPath AddStep(SPos p, int cost)
            {
                return new AStarPath(p, this, _totalCost + cost, StepType.Normal);
            }
            public AStarPath AddStep(SPos p, int cost, StepType type)
            {
                return new AStarPath(p, this, _totalCost + cost, type);
            }

            /// <summary>
            /// Yields hexes from this node back to the start, the reverse of travel order.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                AStarPath current = this;
                while (current != null) {
                    yield return current.LastStep;
                    current = current.previousSteps;
                }
            }

            /// <summary>
            /// Walks back to the start, turning each pair of consecutive hexes into a Dir8 through
            /// DxDyToMove, then reverses the list into travel order and appends it to p's Steps. p
            /// is changed in place and returned.
            /// </summary>
            public HexMovePath GetMovePath(HexMovePath p)
            {
                List<Dir8> steps = new List<Dir8>();
                SPos current = LastStep;
                for (AStarPath prev = previousSteps; prev != null; prev = prev.previousSteps) {
                    SPos other = prev.LastStep;
                    int dx = current.X - other.X;
                    int dy = current.Y - other.Y;
                    steps.Add(DxDyToMove(dx, dy));
                    current = other;
                }
                steps.Reverse();
                p.Steps.AddRange(steps);
                return p;
            }

            /// <summary>
            /// Inserts newPath in front of the first node whose priority is equal or higher, so
            /// among equal priorities the newest comes out first. Returns the queue head: newPath
            /// when it goes before this node, otherwise this node. Example: queue 3, 5, 5 with a
            /// new 5 becomes 3, new 5, 5, 5.
            /// </summary>
            public AStarPath Enqueue(AStarPath newPath, int priority)
            {
                newPath._priorityInQueue = priority;
                AStarPath before = null;
                AStarPath upto = this;
                while (true) {
                    if (priority <= upto._priorityInQueue) {
                        if (before == null) {
                            newPath._nextInQueue = upto;
                            return newPath;
                        }
                        before._nextInQueue = newPath;
                        newPath._nextInQueue = upto;
                        return this;
                    }
                    before = upto;
                    upto = upto._nextInQueue;
                    // Reached the tail: every queued priority was lower, so newPath is appended
                    // last.
                    if (upto == null) {
                        before._nextInQueue = newPath;
                        return this;
                    }
                }
            }

            public SPos LastStep
            {
                get { return _lastStep; }
            }

            /// <summary>
            /// For the start node, which has no previous node, this gives its own hex.
            /// </summary>
            public SPos PenultimateStep
            {
                get { return previousSteps == null ? _lastStep : previousSteps.LastStep; }
            }

            public int TotalCost
            {
                get { return _totalCost; }
            }

            public StepType Type
            {
                get { return _type; }
            }

            public AStarPath NextInQueue
            {
                get { return _nextInQueue; }
            }

            public int PriorityInQueue
            {
                get { return _priorityInQueue; }
                set { _priorityInQueue = value; }
            }
        };

        /// <summary>
        /// A* from start to dest over the current map. A hex may be queued many times; later copies
        /// are dropped when popped because the hex is already closed. Returns the node that reached
        /// dest, or null when no route fits maxTime or start and dest lie in different move areas.
        /// </summary>
        private static AStarPath CreathPathNormalAStar(
            SPos start, SPos dest, Player player,
            HexMoveCaps caps, MovementRestriction mre, int maxTime)
        {
            int width = sMap.Width;
            int height = sMap.Height;
            int msBefore = System.Environment.TickCount;
            int nodesOpened = 1;

            bool allowUnexplored = ((mre & MovementRestriction.AllowUnexplored) == MovementRestriction.AllowUnexplored);

            // Becomes true once GetMoveArea has shown start and dest share an area, so that
            // comparison is made at most once per search.
            bool existanceCheck = false;

            // Looked up once here; settlement hexes that belong to neither of these two are never
            // entered.
            Settlement startSettlement = null;
            Settlement destSettlement = null;
            if (Settlement.Map[start]) {
                startSettlement = Settlement.Map.Get(start);
            }
            if (Settlement.Map[dest]) {
                destSettlement = Settlement.Map.Get(dest);
            }

            // existence check - huge optimisation that should only take 1 - 2% of CPU
            if (!existanceCheck) {
                // skip this check if the path is short
                if (Math.Abs(start.X - dest.X) > 12 || Math.Abs(start.Y - dest.Y) > 12) {
                    // Far-apart ends compare move areas at once, and different areas return null
                    // before any node is expanded.
                    if (caps.GetMoveArea(start, player) != caps.GetMoveArea(dest, player)) {
                        return null;
                    }
                    existanceCheck = true;
                }
            }

            AStarPath end = null;
            AStarPath best = null;

            // The queue starts holding only the start node.
            AStarPath openNodes = new AStarPath(start);
            AStarPath queue = openNodes;
            while (queue != null) {
                best = queue;
                queue = queue.NextInQueue;
                // closedNodes holds the tag of the search that closed each hex, so hexes closed by
                // earlier searches carry older tags and count as open without clearing the array;
                // a match means this hex was already expanded in this search.
                if (closedNodes[best.LastStep.X, best.LastStep.Y] == closedTag) {
                    continue;
                }
                // dest is recognised only when popped from the queue, not when queued, so nodes
                // with lower priority are expanded first.
                if (best.LastStep == dest) {
                    end = best;
                    break;
                }
                closedNodes[best.LastStep.X, best.LastStep.Y] = closedTag;
                SPos prev = best.LastStep;
                SPos penult = best.PenultimateStep;
                foreach (SPos neigh in prev.Neighbours(width, height)) {
                    // Skips stepping straight back; that hex was closed before this node was made.
                    if (neigh == penult) {
                        continue;
                    }

                    // do not visit unexplored squares
                    if (!allowUnexplored && !player.Knowledge.Explored(neigh)) {
                        continue;
                    }


                    // -------------------------------------------------------------------------------
                    // logic for entering / exiting settlements
                    // -------------------------------------------------------------------------------

                    // we should only need to consider movements if either the next position, or this position
                    // is a city
                    if (Settlement.Map[neigh]) {
                        // if we aren't near our target, and don't want to take a trip to somewhere, then skip
                        if (startSettlement == null && destSettlement == null) {
                            continue;
                        }

                        // find the city that claims this square
                        Settlement neigbourSettlement = ControlMap.ControllingSettlement(neigh);

                        // if claimed by a city that we aren't interested in, skip
                        if (neigbourSettlement != startSettlement && neigbourSettlement != destSettlement) {
                            continue;
                        }

                        // if we are not stepping from another city
                        if (!Settlement.Map[prev]) {
                            // only destination allowed
                            if (neigbourSettlement != destSettlement) {
                                continue;
                            }

                            // need to make sure that the direction is correct
                            if (!(neigbourSettlement.CanEnterFrom(prev, neigh))) {
                                continue;
                            }
                        }
                    } else if (Settlement.Map[prev]) {
                        // only go if we're exiting from the starting settlement in the right direction
                        if (startSettlement == null || !(startSettlement.CanExitFrom(prev, neigh))) {
                            continue;
                        }
                    }

                    // Reached only for steps the settlement rules allow: ordinary hex to ordinary
                    // hex, into the destination settlement where CanEnterFrom accepts, out of the
                    // start settlement where CanExitFrom accepts, or between hexes of the start or
                    // destination settlement.
                    int moveHexCost = caps.GetTime(prev, neigh);
                    // can't cross this hex!
                    if (moveHexCost == -1) {
                        continue;
                    }
                    AStarPath neighnode = best.AddStep(
                        neigh, moveHexCost);

                    // score = cost of path + H(path leading from LastStep)
                    var priority = neighnode.TotalCost + AStarEstimate(neigh, dest, caps);
                    // Nodes whose cost plus estimate exceeds maxTime are dropped rather than
                    // queued; with maxTime int.MaxValue nothing is dropped.
                    if (priority <= maxTime) {
                        // An empty queue takes the node as its head directly, so its priority must
                        // be set here because Enqueue reads it on later inserts.
                        if (queue == null) { // first
                            queue = neighnode;
                            neighnode.PriorityInQueue = neighnode.TotalCost + AStarEstimate(neigh, dest, caps);
                        } else {
                            queue = queue.Enqueue(neighnode, neighnode.TotalCost + AStarEstimate(neigh, dest, caps));
                        }
                        nodesOpened++;
                    }
                }
                // On a short trip, after more than 1000 queued nodes the move areas are compared
                // once; a mismatch abandons the search with end still null.
                if (!existanceCheck && nodesOpened > 1000) {
                    if (caps.GetMoveArea(start, player) != caps.GetMoveArea(dest, player)) {
                        break;
                    }
                    existanceCheck = true;
                }
            }
            // Advances the generation tag so the next search sees every hex as open; when the byte
            // wraps from 255 to 0 the array is cleared and the tag restarts at 1, since 0 is what
            // a never-closed cell holds.
            closedTag++;
            if (closedTag == 0) {
                ResetClosedNodes();
            }

            // Elapsed milliseconds feed the shared A* totals in stats.
            int msElapsed = System.Environment.TickCount - msBefore;
            stats.totalAStarTime += msElapsed;
            if (msElapsed > stats.maxAStarTime) {
                stats.maxAStarTime = msElapsed;
            }
            stats.totalAStarNodes += nodesOpened;
            if (nodesOpened > stats.maxAStarNodesOpened) {
                stats.maxAStarNodesOpened = nodesOpened;
            }
            stats.totalAStarSegments++;

            return end;
        }

        // A* used for some special pathfinding
        private static AStarPath CreathSpecialPathAStar(
            SPos start, SPos dest, Player player,
            HexMoveCaps caps, MovementRestriction mre, int maxTime, PathHexOk pathTest)
        {
            // Same search as CreathPathNormalAStar, except pathTest must also accept each step
            // that enters a non-settlement hex, whether from an ordinary hex or when leaving the
            // start settlement; steps into settlement hexes skip pathTest.
            int width = sMap.Width;
            int height = sMap.Height;
            int msBefore = System.Environment.TickCount;
            int nodesOpened = 1;

            bool allowUnexplored = ((mre & MovementRestriction.AllowUnexplored) == MovementRestriction.AllowUnexplored);


            bool existanceCheck = false;

            Settlement startSettlement = null;
            Settlement destSettlement = null;
            if (Settlement.Map[start]) {
                startSettlement = Settlement.Map.Get(start);
            }
            if (Settlement.Map[dest]) {
                destSettlement = Settlement.Map.Get(dest);
            }

            // existence check - huge optimisation that should only take 1 - 2% of CPU
            if (!existanceCheck) {
                // skip this check if the path is short
                if (Math.Abs(start.X - dest.X) > 12 || Math.Abs(start.Y - dest.Y) > 12) {
                    if (caps.GetMoveArea(start, player) != caps.GetMoveArea(dest, player)) {
                        return null;
                    }
                    existanceCheck = true;
                }
            }

            AStarPath end = null;
            AStarPath best = null;

            AStarPath openNodes = new AStarPath(start);
            AStarPath queue = openNodes;
            while (queue != null) {
                best = queue;
                queue = queue.NextInQueue;
                if (closedNodes[best.LastStep.X, best.LastStep.Y] == closedTag) {
                    continue;
                }
                if (best.LastStep == dest) {
                    end = best;
                    break;
                }
                closedNodes[best.LastStep.X, best.LastStep.Y] = closedTag;
                SPos prev = best.LastStep;
                SPos penult = best.PenultimateStep;
                foreach (SPos neigh in prev.Neighbours(width, height)) {

                    if (neigh == penult) {
                        continue;
                    }

                    // do not visit unexplored squares
                    if (!allowUnexplored && !player.Knowledge.Explored(neigh)) {
                        continue;
                    }


                    // -------------------------------------------------------------------------------
                    // logic for entering / exiting settlements
                    // -------------------------------------------------------------------------------

                    // we should only need to consider movements if either the next position, or this position
                    // is a city
                    if (Settlement.Map[neigh]) {
                        // if we aren't near our target, and don't want to take a trip to somewhere, then skip
                        if (startSettlement == null && destSettlement == null) {
                            continue;
                        }

                        // find the city that claims this square
                        Settlement neigbourSettlement = ControlMap.ControllingSettlement(neigh);

                        // if claimed by a city that we aren't interested in, skip
                        if (neigbourSettlement != startSettlement && neigbourSettlement != destSettlement) {
                            continue;
                        }

                        // if we are not stepping from another city
                        if (!Settlement.Map[prev]) {
                            // only destination allowed
                            if (neigbourSettlement != destSettlement) {
                                continue;
                            }

                            // need to make sure that the direction is correct
                            if (!(neigbourSettlement.CanEnterFrom(prev, neigh))) {
                                continue;
                            }
                        }
                    } else if (Settlement.Map[prev]) {
                        // only go if we're exiting from the starting settlement in the right direction
                        if (startSettlement == null || !(startSettlement.CanExitFrom(prev, neigh))) {
                            continue;
                        }

                        // Leaving the start settlement must also pass pathTest for the hex
                        // entered.
                        if (!pathTest(prev, neigh)) {
                            continue;
                        }
                    } else {
                        if (!pathTest(prev, neigh)) {
                            continue;
                        }
                    }

                    // move is allowed, account for that
                    int moveHexCost = caps.GetTime(prev, neigh);
                    if (moveHexCost == -1) {
                        continue;
                    }

                    int h = AStarEstimate(neigh, dest, caps);
                    AStarPath neighnode = best.AddStep(
                        neigh, moveHexCost);
                    if (neighnode.TotalCost + h <= maxTime) {
                        if (queue == null) { // first
                            queue = neighnode;
                            neighnode.PriorityInQueue = neighnode.TotalCost + h;
                        } else {
                            queue = queue.Enqueue(neighnode, neighnode.TotalCost + h);
                        }
                        nodesOpened++;
                    }
                }
                if (!existanceCheck && nodesOpened > 1000) {
                    if (caps.GetMoveArea(start, player) != caps.GetMoveArea(dest, player)) {
                        break;
                    }
                    existanceCheck = true;
                }
            }
            closedTag++;
            if (closedTag == 0) {
                ResetClosedNodes();
            }

            int msElapsed = System.Environment.TickCount - msBefore;
            stats.totalAStarTime += msElapsed;
            if (msElapsed > stats.maxAStarTime) {
                stats.maxAStarTime = msElapsed;
            }
            stats.totalAStarNodes += nodesOpened;
            if (nodesOpened > stats.maxAStarNodesOpened) {
                stats.maxAStarNodesOpened = nodesOpened;
            }
            stats.totalAStarSegments++;

            return end;
        }

        /// <summary>
        /// Shared by every search in the process; InitForNewMap replaces it.
        /// </summary>
        public static Stats stats = new Stats();

        /// <summary>
        /// Must run before any A* search on a map: it sizes closedNodes to the map, starts the tag
        /// at 1 so the freshly zeroed cells read as open, and resets stats.
        /// </summary>
        public static void InitForNewMap(SMap map)
        {
            sMap = map;
            closedNodes = new byte[sMap.Width, sMap.Height];
            closedTag = 1;
            stats = new Stats();
        }

        /// <summary>
        /// Gives the width and height for the searches and for ResetClosedNodes.
        /// </summary>
        private static SMap sMap = null;

        // manhattan distance, as if it was a distance dictated only by Dir4
        public static int DistanceInSquares(SPos p1, SPos p2)
        {
            // Each two rows of vertical travel can also cover one column, so dx drops by dy/2; an
            // odd dy may cover one more column depending on the starting row's parity and the side
            // the target lies on, and dx never goes below 0.
            int dx = Math.Abs(p2.X - p1.X);
            int dy = Math.Abs(p2.Y - p1.Y);

            dx -= (dy / 2);
            // Example: (0,1) to (2,2) gives dx 2 and dy 1; the start row is odd and the target
            // lies east, so dx becomes 1 and the result is 2 (NorthEast, then East).
            if ((dy & 1) == 1) {
                if ((p1.Y & 1) == 1) {
                    // odd row
                    if (p2.X > p1.X) {
                        dx--;
                    }
                } else {
                    // even row
                    if (p2.X < p1.X) {
                        dx--;
                    }

                }

            }
            if (dx < 0) {
                dx = 0;
            }
            return dx + dy;
        }

        /// <summary>
        /// Per-hex tag of the search that last closed it, indexed [X, Y].
        /// </summary>
        private static byte[,] closedNodes = null;
        private static byte closedTag = 1;

        /// <summary>
        /// Clears every cell so no stale tag can equal a reused tag value after the wrap.
        /// </summary>
        private static void ResetClosedNodes()
        {
            for (int z = 0; z < sMap.Width; z++) {
                for (int i = 0; i < sMap.Height; i++) {
                    closedNodes[z, i] = 0;
                }
            }
            closedTag = 1;
        }

        /// <summary>
        /// Hex count times caps.RoadTime per hex; the estimate stays below the true cost only while
        /// no real step costs less than RoadTime.
        /// </summary>
        private static int AStarEstimate(SPos n, SPos dest, HexMoveCaps caps)
        {
            return DistanceInSquares(n, dest) * caps.RoadTime;
        }

        private static AStarPath DequeueBest(List<Pair<AStarPath, float>> open)
        {
            Pair<AStarPath, float> best = AIUtils.FindBestMin(open, delegate(Pair<AStarPath, float> x) { return x.second; });
            open.Remove(best);
            return best.first;
        }
        #endregion

        #region DirectionCalculation
        /// <summary>
        /// Picks East or West when the column gap is more than twice the row gap, and North or
        /// South when the row gap is more than twice the column gap. Otherwise it picks a diagonal
        /// and turns any diagonal that is illegal from the current row (eastward from even rows,
        /// westward from odd rows) into plain North or South.
        /// </summary>
        private static Dir8 DirectionToMoveIn(SPos start, SPos end)
        {
            int dx = end.X - start.X;
            int dy = end.Y - start.Y;
            if (Math.Abs(dx) > Math.Abs(dy * 2)) {
                return dx > 0 ? Dir8.East : Dir8.West;
            }
            if (Math.Abs(dy) > Math.Abs(dx * 2)) {
                return dy > 0 ? Dir8.North : Dir8.South;
            }
            // After this both are -1, 0 or 1, so in the branches below |dx| > |dy| never holds and
            // a rejected diagonal always becomes pure North or South.
            dx = dx != 0 ? (dx > 0 ? 1 : -1) : 0;
            dy = dy != 0 ? (dy > 0 ? 1 : -1) : 0;
            // Example: from (2,2) to (4,3), dx 2 and dy 1 fail both straight tests, giving the
            // diagonal (1,1), and the even row turns it into North to (2,3); from that odd row the
            // gap (2,0) then gives East twice.
            if ((start.Y & 1) == 0) {
                if (Math.Abs(dy) > 0 && dx > 0) {
                    if (Math.Abs(dx) > Math.Abs(dy)) {
                        dy = 0;
                    } else {
                        dx = 0;
                    }
                }
            } else if (Math.Abs(dy) > 0 && dx < 0 && Math.Abs(dy) > 0 && dx < 0) {
                if (Math.Abs(dx) > Math.Abs(dy)) {
                    dy = 0;
                } else {
                    dx = 0;
                }
            }
            return DxDyToMove(dx, dy);
        }

        /// <summary>
        /// Uses only the signs of dx and dy; (0, 0) gives None.
        /// </summary>
        private static Dir8 DxDyToMove(int dx, int dy)
        {
            if (dx == 0) {
                return dy > 0 ? Dir8.North : dy < 0 ? Dir8.South : Dir8.None;
            }
            if (dx > 0) {
                return dy > 0 ? Dir8.NorthEast : dy < 0 ? Dir8.SouthEast : Dir8.East;
            }
            return dy > 0 ? Dir8.NorthWest : dy < 0 ? Dir8.SouthWest : Dir8.West;
        }
        #endregion

    }
}
