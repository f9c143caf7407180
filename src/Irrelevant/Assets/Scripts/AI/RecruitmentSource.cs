/*
 * Snapshot, per settlement, of what the AI can recruit this turn: usable unit types, recruitment
 * hexes with free stack slots, remaining population and per-pool counts. InitForPlayerTurn
 * rebuilds the static Sources list for one player; planners then check CanRecruitAt and
 * AnyAvailable, call ReserveUnit to take capacity and CancelReservation to give it back. Any naval
 * hex is appended after the land hexes and recorded by index.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.AI
{
    class RecruitmentSource
    {
        public Settlement Settlement;
        public SPos Hex;
        /// <summary>
        /// Parallel lists: PositionsFreeAtLocations[i] holds the free slots at
        /// AvailableLocations[i].
        /// </summary>
        public List<SPos> AvailableLocations;
        public List<int> PositionsFreeAtLocations;
        public List<UnitType> AvailableTypes;
        public int TotalRecruitPositions;
        /// <summary>
        /// Index of the naval hex in AvailableLocations, or -1 when there is none.
        /// </summary>
        public int NavalRecruitmentLocationIndex = -1;
        int popLeft;
        /// <summary>
        /// Remaining recruits per pool, indexed by RecruitmentPool.Index.
        /// </summary>
        int[] poolNumbers;


        private RecruitmentSource(Settlement set)
        {
            Init(set);
        }

        /// <summary>
        /// Shared by every planner and cleared on each InitForPlayerTurn, so entries belong to one
        /// player's turn only.
        /// </summary>
        public static List<RecruitmentSource> Sources = new List<RecruitmentSource>();

        public static void InitForPlayerTurn(AIPlayer aiPlayer)
        {
            Sources.Clear();
            // Settlements in turmoil, or with no usable types or positions, are left out.
            foreach (Settlement set in Settlement.OfPlayer(aiPlayer.Player))
            {
                if (set.TurmoilTurnsLeft > 0) { continue; }
                RecruitmentSource rs = new RecruitmentSource(set);
                if (rs.AvailableTypes.Count > 0 && rs.TotalRecruitPositions > 0)
                {
                    Sources.Add(rs);
                }
            }
        }

        public bool NavalAvailable
        {
            get
            {
                return (NavalRecruitmentLocationIndex != -1);
            }
        }

        public SPos NavalRecruitmentHex
        {
            get
            {
                return AvailableLocations[NavalRecruitmentLocationIndex];
            }
        }
        
        /// <summary>
        /// Naval units take 4/MaxUnitsInStack slots, e.g. 2 slots when at most 2 fit a stack; the
        /// asserts check only that one slot is free.
        /// </summary>
        public void ReserveUnit(int typeIndex, int locIndex)
        {
            UnitType ut = AvailableTypes[typeIndex];
            MyDebug.Assert(PositionsFreeAtLocations[locIndex] > 0, "AI", "Reserving unit for production at full position");
            MyDebug.Assert(popLeft >= ut.PopulationCost, "AI", "Reserving unit for production without sufficient population");
            MyDebug.Assert(poolNumbers[ut.RecruitmentPool.Index] > 0, "AI", "Reserving unit for production with empty pool");

            int numSlots = 1;
            if (ut.IsNaval)
            {
                numSlots = 4 / ut.MaxUnitsInStack;
            }


            PositionsFreeAtLocations[locIndex] -= numSlots;
            TotalRecruitPositions -= numSlots;            
            popLeft -= ut.PopulationCost;
            poolNumbers[ut.RecruitmentPool.Index]--;
        }

        /// <summary>
        /// Exact inverse of ReserveUnit; it must get the same type and location indexes.
        /// </summary>
        public void CancelReservation(int typeIndex, int locIndex)
        {
            UnitType ut = AvailableTypes[typeIndex];
            int numSlots = 1;
            if (ut.IsNaval)
            {
                numSlots = 4 / ut.MaxUnitsInStack;
            }
            PositionsFreeAtLocations[locIndex] += numSlots;
            TotalRecruitPositions += numSlots;
            popLeft += ut.PopulationCost;
            poolNumbers[ut.RecruitmentPool.Index]++;
        }

        /// <summary>
        /// Naval units go only to the naval hex and need their full slot count; land units are
        /// refused there and on terrain with cost -1 or crossing-only.
        /// </summary>
        internal bool CanRecruitAt(int typeIndex, int locationIndex)
        {
            if (PositionsFreeAtLocations[locationIndex] == 0)
            {
                return false;
            }
            SPos site = AvailableLocations[locationIndex];
            UnitType ut = AvailableTypes[typeIndex];
            if (ut.IsNaval)
            {
                if (locationIndex != NavalRecruitmentLocationIndex) { return false; }
                int numSlots = 4 / ut.MaxUnitsInStack;
                if (PositionsFreeAtLocations[locationIndex] < numSlots) { return false; }
            }
            else
            {
                if (locationIndex == NavalRecruitmentLocationIndex)
                {
                    return false;
                }
                int tt = SMap.Current.GetTerrain(site).MoveClassIndex;
                MovementRules.MovementClass mClass = ut.MoveClass;
                if (mClass.TerrainCosts[tt] == -1 || mClass.CrossingOnly[tt])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks pool and population only, not free positions.
        /// </summary>
        public bool AnyAvailable(int unitTypeIndex)
        {
            UnitType ut = AvailableTypes[unitTypeIndex];
            if (poolNumbers[ut.RecruitmentPool.Index] == 0) { return false; }
            if (ut.PopulationCost > popLeft) { return false; }
            return true;
        }

        

        /// <summary>
        /// Types are filtered by population, by FoundSettlement for bandit and noble-rebel owners,
        /// and by pools that would join nearby rebels.
        /// </summary>
        private void Init(Settlement set)
        {
            Settlement = set;
            Hex = set.Square;
            Player player = set.Owner;
            popLeft = set.PopManager.TotalPopulation;

            this.poolNumbers = set.PopManager.GetAvailableInRecruitmentPools();

            AvailableTypes = SettlementHelper.GetUnitTypesAvailable(set, this.poolNumbers);    
            AvailableTypes.RemoveAll(x => (x.PopulationCost > popLeft));
            if(player.Faction.IsBandit || player.Faction.IsNobleRebel)
            {
                AvailableTypes.RemoveAll(x => x.Capabilities.Has(CapabilityType.FoundSettlement));
            }

            AICommonAnalysis.ThreatData data = AICommonAnalysis.GetThreatToSettlement(set);
            if (data != null)
            {
                if (data.CloseThreats.Exists(x => x.Player.Faction.IsPeasantRebel))
                {
                    AvailableTypes.RemoveAll(x => x.RecruitmentPool.WillJoinPeasentRebels);
                }
                if (data.DistantThreats.Exists(x => (x.Player.Faction.RebellionAgainst == player.Faction)))
                {
                    AvailableTypes.RemoveAll(x => x.RecruitmentPool.WillJoinNobleRebels);
                }
            }

            bool navalUnitsAvailable = AvailableTypes.Exists(x => x.IsNaval);

            

            var recruitHexes = set.SettlementDescription.RecruitmentLocations;

            // Capacity allows for one extra naval hex.
            int numRecruitLocs = recruitHexes.Count;
            if(navalUnitsAvailable)
            {
                numRecruitLocs += 1;
            }

            AvailableLocations = new List<SPos>(numRecruitLocs);
            PositionsFreeAtLocations = new List<int>(numRecruitLocs);
            TotalRecruitPositions = 0;

            foreach (var reHex in recruitHexes)
            {
                SPos pos = reHex.GetPosition(set.Square);
                // The settlement's own hex uses the garrison check; other hexes use the general
                // recruit-at check.
                if (pos == set.Square)
                {
                    if (!SettlementHelper.CanRecruitIntoGarrison(set))
                    {
                        continue;
                    }
                }
                else
                {
                    if (!SettlementHelper.CanRecruitAt(player, pos, false))
                    {
                        continue;
                    }
                }
                AvailableLocations.Add(pos);
                UnitStack st = UnitStack.Map.GetFirst(pos);
                // An empty hex offers 8 slots; an occupied one offers its limit minus its current
                // units.
                int availSpace = st==null?8:st.GetMaxUnitsAllowed() - st.NumUnits;
                PositionsFreeAtLocations.Add(availSpace);
                TotalRecruitPositions += availSpace;
            }
            if (navalUnitsAvailable)
            {
                SPos recHex = SettlementHelper.FindNavalRecruitmentPosition(set);
                // X of -1 means no naval hex was found.
                if (recHex.X != -1)
                {
                    SPos recPos = recHex;
                    NavalRecruitmentLocationIndex = AvailableLocations.Count;
                    AvailableLocations.Add(recPos);
                    UnitStack st = UnitStack.Map.GetFirst(recPos);
                    int availSpace = 0;
                    // An occupied naval hex is usable only for this player's naval stack, capped
                    // by the smallest MaxUnitsInStack present; e.g. limits 4 and 3 with 2 units
                    // gives 1. An empty naval hex gives 4.
                    if (st != null)
                    {
                        if (st.Player == player && st.IsNaval)
                        {
                            availSpace = 8;
                            foreach (GameUnit un in st.Units)
                            {
                                if (availSpace > un.UnitType.MaxUnitsInStack)
                                {
                                    availSpace = un.UnitType.MaxUnitsInStack;
                                }
                            }
                            availSpace -= st.NumUnits;
                        }
                    }
                    else
                    {
                        availSpace = 4;
                    }
                    PositionsFreeAtLocations.Add(availSpace);
                    TotalRecruitPositions += availSpace;
                }
            }
        }
    }
}
