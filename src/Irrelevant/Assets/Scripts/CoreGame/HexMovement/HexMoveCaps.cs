/*
 * Turns a movement class's per-terrain point costs into step times measured against a fixed turn
 * length, and answers movement queries with them. Constructors take one movement class, a list of
 * units or a list of unit types; the list forms keep the slowest cost for each terrain and the
 * largest road modifier. Every constructor then derives the best terrain time and road time, and
 * only after that applies capability-gated impassability. GetTime, CanEnter and CanEndIn read the
 * cost and crossing arrays together with settlement and road maps. Two lazily built static
 * instances serve hex counting and road construction.
 */
using System;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.CoreGame.Players;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement
{
    /// <summary>
    /// Parsed movement capabilities. This emulates MoC move cap rules.
    /// 
    /// Moving points in original MoC were expressed in Sixtieths. The Tooltip in unit info page would say "Road Movement: 1 2/3" which means speed 100 on road and 60 mov points. In this class both terrain and road speed are expressed in sixtieths - so 100 here would be 30 in MoC.
    /// </summary>
    [Serializable]
    public class HexMoveCaps
    {
        /// <summary>
        /// 5040 is divisible by every whole number from 1 to 10, so common MovePoints values give
        /// exact step times.
        /// </summary>
        internal const int OneTurn = 60 * 84;  //to avoid rounding error
        public int GoodGoingTime;  //shortest terrain in turns, expressed in sixtieths (0.25 turns)
        public int RoadTime;       //time needed for roads in turns, expressed in sixtieths (0.25 turns)
        /// <summary>
        /// Indexed by terrain class index, so its length must match TerrainClasses.Count;
        /// OnGameLoaded restores that after loading.
        /// </summary>
        private short[] terrainCosts;    //terrain time cap -> Turns, expressed in sixtieths (0.25 turns), -1 for impassable
        /// <summary>
        /// A true entry marks a crossing-only terrain, which can be passed over but not ended in
        /// (see CanEndIn and GetTime).
        /// </summary>
        private bool[] crossings;    //needs ability to jump
        /// <summary>
        /// Scales step cost on roads in sixtieths: 20 makes a road step one third of the terrain
        /// step.
        /// </summary>
        public int roadSpeedModifier = 20;   //the modifier applied when using roads (when entering). Expressed in 60ths

        /// <summary>
        /// Copies scalars and arrays, so later changes to either instance do not affect the other's
        /// costs.
        /// </summary>
        public HexMoveCaps(HexMoveCaps other)
        {
            GoodGoingTime = other.GoodGoingTime;
            RoadTime = other.RoadTime;
            roadSpeedModifier = other.roadSpeedModifier;
            int count = TerrainClasses.Count;
            terrainCosts = new short[count];
            crossings = new bool[count];
            for (int i = 0; i < other.terrainCosts.Length; i++)
            {
                terrainCosts[i] = other.terrainCosts[i];
                crossings[i] = other.crossings[i];
            }
        }

        public HexMoveCaps(MovementClass mc, CapabilityList caps = null)
        {
            int count = TerrainClasses.Count;
            terrainCosts = new short[count];
            crossings = new bool[count];
            int MovPoints = mc.MovePoints;
            for (int i = 0; i < count; i++)
            {
                short terrainStep;
                int cost = mc.TerrainCosts[i];
                // A cost of -1 means the terrain always takes exactly one whole turn, whatever the
                // unit's points.
                if (cost == -1)
                    terrainStep = OneTurn;
                else if (cost == int.MaxValue)
                {
                    terrainStep = -1;
                }
                else
                {
                    // Example: cost 30 with 60 move points gives 5040 * 30 / 60 = 2520, half a
                    // turn.
                    int _step = OneTurn * cost / MovPoints;
                    terrainStep = (short)_step;
                }
                terrainCosts[i] = terrainStep;
                if (mc.CrossingOnly[i])
                    crossings[i] = true;
            }
            // A RoadSpeedModifier of 1/3 becomes 20, matching the field's default.
            roadSpeedModifier = (int)(mc.RoadSpeedModifier * 60);
            // Runs before capability checks, so GoodGoingTime and RoadTime come from class costs
            // alone.
            CalcGoodGoingAndRoadTime();
            SetCapabilityDependentPassibility(caps);
        }

        /// <summary>
        /// Builds caps for a stack of units that must move together, so the slowest unit sets each
        /// terrain's pace.
        /// </summary>
        public HexMoveCaps(List<GameUnit> units)
        {
            //there must be at least one unit
            roadSpeedModifier = 0;
            int count = TerrainClasses.Count;
            terrainCosts = new short[count];
            crossings = new bool[count];
            foreach (GameUnit unit in units)
            {
                MovementClass mc = unit.UnitType.MoveClass;
                int MovPoints = mc.MovePoints;

                for (int i = 0; i < count; i++)
                {
                    short terrainStep;
                    int cost = mc.TerrainCosts[i];
                    if (cost == -1)
                        terrainStep = OneTurn;
                    else if (cost == int.MaxValue)
                    {
                        terrainStep = -1;
                    }
                    else
                    {
                        int _step = OneTurn * cost / MovPoints;
                        terrainStep = (short)_step;
                    }

                    // Impassable for one unit makes the terrain impassable for the whole group,
                    // and the -1 is never overwritten by later units.
                    if (terrainStep == -1)
                        terrainCosts[i] = terrainStep;
                    else if (terrainCosts[i] != -1 && terrainStep > terrainCosts[i])
                        terrainCosts[i] = terrainStep;

                    if (mc.CrossingOnly[i])
                        crossings[i] = true;
                }

                // The group uses the largest, least favourable road modifier among its units.
                int newRoadMod = (int)(mc.RoadSpeedModifier * 60);
                if (newRoadMod > roadSpeedModifier)
                    roadSpeedModifier = newRoadMod;
            }

            CalcGoodGoingAndRoadTime();
            // Capabilities come from the first unit's controlling player; with no units the error
            // is logged and no capability checks are applied.
            if (units.Count > 0)
                SetCapabilityDependentPassibility(units[0].ControllingPlayer.Capabilities);
            else
                Irrelevant.Assets.Scripts.Debugging.MyDebug.Error("Units", "Calling for move caps with no units");
        }

        /// <summary>
        /// Same merging rules as the unit-list constructor, but capabilities are passed in; null
        /// marks every capability-gated terrain impassable.
        /// </summary>
        public HexMoveCaps(List<Assets.Scripts.CoreTypes.UnitType> unitTypes, CapabilityList caps = null)
        {
            roadSpeedModifier = 0;
            int count = TerrainClasses.Count;
            terrainCosts = new short[count];
            crossings = new bool[count];
            foreach (Assets.Scripts.CoreTypes.UnitType ut in unitTypes)
            {
                MovementClass mc = ut.MoveClass;
                int MovPoints = mc.MovePoints;

                for (int i = 0; i < count; i++)
                {
                    short terrainStep;
                    int cost = mc.TerrainCosts[i];
                    if (cost == -1)
                        terrainStep = OneTurn;
                    else if (cost == int.MaxValue)
                        terrainStep = -1;
                    else
                    {
                        int _step = OneTurn * cost / MovPoints;
                        terrainStep = (short)_step;
                    }

                    if (terrainStep == -1)
                        terrainCosts[i] = terrainStep;
                    else if (terrainCosts[i] != -1 && terrainStep > terrainCosts[i])
                        terrainCosts[i] = terrainStep;

                    if (mc.CrossingOnly[i])
                        crossings[i] = true;
                }

                int newRoadMod = (int)(mc.RoadSpeedModifier * 60);
                if (newRoadMod > roadSpeedModifier)
                    roadSpeedModifier = newRoadMod;
            }

            CalcGoodGoingAndRoadTime();
            SetCapabilityDependentPassibility(caps);
        }

        HexMoveCaps()
        {
        }

        public void OnGameLoaded()
        {
            //terrain type count may change between game versions, so we have to correct the caps that were loaded from the saved game
            int count = TerrainClasses.Count;
            if (terrainCosts.Length != count)
            {
                // Array.Resize keeps existing entries and truncates or zero-fills; added terrains
                // get cost 0 and no crossing flag.
                Array.Resize(ref terrainCosts, count);
                Array.Resize(ref crossings, count);
            }
        }

        void CalcGoodGoingAndRoadTime()
        {
            // Starts at one turn, so GoodGoingTime never exceeds OneTurn even if every terrain is
            // slower or impassable.
            GoodGoingTime = OneTurn;
            for (int i = 0; i < terrainCosts.Length; i++)
            {
                if (terrainCosts[i] != -1 && terrainCosts[i] < GoodGoingTime)
                    GoodGoingTime = terrainCosts[i];
            }

            // Example: GoodGoingTime 2520 and modifier 20 give RoadTime 840.
            RoadTime = GoodGoingTime * roadSpeedModifier / 60;
        }

        public int HexesPerTurn
        {
            // Example: GoodGoingTime 2520 gives 5040 / 2520 = 2 hexes per turn.
            get { return HexMoveCaps.OneTurn / GoodGoingTime; }
        }

        internal int GetMoveArea(SPos start, Player player)
        {
            return 0;
        }

        internal int GetTime(SPos moveFrom, SPos moveTo)
        {
            SMap m = SMap.Current;
            // A step between two settlement hexes costs RoadTime regardless of terrain, crossings
            // or road presence.
            if (Assets.Scripts.CoreGame.Settlements.Settlement.Map[moveFrom] && Assets.Scripts.CoreGame.Settlements.Settlement.Map[moveTo])
            {
                return RoadTime;
            }

            int fromInd = m.GetTerrain(moveFrom).MoveClassIndex;
            int toInd = m.GetTerrain(moveTo).MoveClassIndex;
            // Leaving crossing-only terrain is free, but only onto terrain marked CanUseToCross;
            // otherwise the move is refused with -1.
            if (crossings[fromInd])
            {
                if (m.GetTerrain(moveTo).CanUseToCross)
                    return 0;
                return -1;
            }
            // Entering crossing-only terrain also requires the source hex to be usable for
            // crossing.
            if (crossings[toInd] && !m.GetTerrain(moveFrom).CanUseToCross)
                return -1;

            // The cost depends only on the destination terrain.
            int cost = terrainCosts[toInd];
            if (cost == -1)
                return -1;

            // Using roads
            if (RoadNetwork.Map[moveFrom] && RoadNetwork.Map[moveTo])
            {
                cost = (cost * roadSpeedModifier) / 60;
            }
            return cost;
        }

        public bool CanEnter(SPos p)
        {
            SMap m = SMap.Current;
            int terrainIndex = m.GetTerrain(p).MoveClassIndex;
            // Crossing-only terrain still counts as enterable here; only impassable terrain is
            // refused.
            if (terrainCosts[terrainIndex] == -1)
                return false;
            return true;
        }

        public bool CanEndIn(SPos p)
        {
            SMap m = SMap.Current;
            int terrainIndex = m.GetTerrain(p).MoveClassIndex;
            if (terrainCosts[terrainIndex] == -1)
                return false;

            // Units may pass through crossing-only terrain but cannot stop in it.
            if (crossings[terrainIndex])
                return false;
            return true;
        }

        static HexMoveCaps _simpleLandCaps;
        public static HexMoveCaps SimpleLandCaps
        {
            get
            {
                // Built on first access and reused afterwards.
                if (_simpleLandCaps == null)
                    CreateSimpleCaps();
                return _simpleLandCaps;
            }
        }

        static HexMoveCaps _roadConstructionCaps;
        public static HexMoveCaps RoadConstructionCaps
        {
            get
            {
                if (_roadConstructionCaps == null)
                    CreateRoadConstructionCaps();
                return _roadConstructionCaps;
            }
        }
        /// <summary>
        /// Creates simple land caps where every passable terrain costs a single step.
        /// </summary>
        static void CreateSimpleCaps()
        {
            HexMoveCaps caps = new HexMoveCaps();
            // Each passable hex costs 1, so a summed path cost equals the number of hexes.
            caps.GoodGoingTime = 1;
            caps.RoadTime = 1;
            caps.roadSpeedModifier = 60;
            // for land
            MovementClass mc = MoveClasses.Find((MovementClass x) => { return x.Name == "BaseLand"; });
            int count = TerrainClasses.Count;
            caps.terrainCosts = new short[count];
            caps.crossings = new bool[count];
            for (int i = 0; i < caps.terrainCosts.Length; i++)
            {
                // Passability follows the class named BaseLand; any finite cost, including the -1
                // whole-turn marker, becomes 1.
                caps.terrainCosts[i] = (short)(mc.TerrainCosts[i] != int.MaxValue ? 1 : -1);
                caps.crossings[i] = mc.CrossingOnly[i];
            }
            _simpleLandCaps = caps;
        }
        static void CreateRoadConstructionCaps()
        {
            HexMoveCaps caps = new HexMoveCaps();
            // Land hexes cost 60 and road hexes 54, so a road step is nine tenths of a land step.
            caps.GoodGoingTime = 60;
            caps.RoadTime = 54;
            caps.roadSpeedModifier = 54;
            // for land
            MovementClass mc = MoveClasses.Find((MovementClass x) => { return x.Name == "BaseLand"; });
            int count = TerrainClasses.Count;
            caps.terrainCosts = new short[count];
            caps.crossings = new bool[count];
            for (int i = 0; i < caps.terrainCosts.Length; i++)
            {
                caps.terrainCosts[i] = (short)(mc.TerrainCosts[i] != int.MaxValue ? 60 : -1);
                // Water is set to 120, twice a land hex, even where BaseLand treats it as
                // impassable.
                if (TerrainClasses[i].IsWater)
                    caps.terrainCosts[i] = 120;
                caps.crossings[i] = mc.CrossingOnly[i];
            }
            caps.roadSpeedModifier = 54;
            _roadConstructionCaps = caps;
        }

        /// <summary>
        /// Returns true if any terrain type using this movement class index allows roads, and false
        /// if none do.
        /// </summary>
        static bool CheckMoveTypeAllowsRoads(int moveClassIndex)
        {
            for (int i = 0; i < TerrainType.AllTypes.Count; i++)
            {
                TerrainType tt = TerrainType.AllTypes[i];
                if (tt.MoveClassIndex != moveClassIndex)
                    continue;
                if (tt.AllowRoad)
                    return true;
            }
            return false;
        }

        void SetCapabilityDependentPassibility(CapabilityList caps)
        {
            for (int i = 0; i < TerrainClasses.Count; i++)
            {
                // Terrain with no required capability keeps its class cost; otherwise the cost
                // becomes -1 unless the capability list has it.
                if (TerrainClasses[i].ImpassableWithoutCap != null)
                {
                    if (caps == null || !caps.Has(TerrainClasses[i].ImpassableWithoutCap))
                        terrainCosts[i] = -1;
                }
            }
        }
    }
}
