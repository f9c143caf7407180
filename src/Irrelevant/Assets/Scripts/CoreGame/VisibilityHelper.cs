/*
 * Keeps two per-hex bit maps over the current map, one for what the current player sees and one
 * for what any human player sees. The first map decides which avatars exist on screen for
 * settlements, garrisons, external buildings and unit stacks. CheckAvatarsForPlayerTurn rebuilds
 * the current player's map from that player's stacks, settlements and external buildings. It then
 * creates avatars for what is seen and explored, and releases avatars of other players' stacks
 * that are not. Hexes are stored row by row at index X + Y * map width, and both maps are
 * reallocated whenever the hex count changes. PrepVisibilityMapForBattlePrediction must run before
 * IsVisibleToAnyHuman reads the second map.
 */
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Map;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Cydato;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    static class VisibilityHelper
    {
        /// <summary>
        /// GetVisibilityForHex returns only Invisible or Visible; Invisible is 0, so tests such as
        /// &gt; 0 or &gt; Invisible mean the hex is seen this turn.
        /// </summary>
        public enum VisibilityLevel
        {
            Invisible,
            PartlyVisible,
            Visible,
        }

        /// <summary>
        /// Check all visible avatars. Adjust as necessary.
        /// </summary>
        public static void CheckAvatarsForPlayerTurn()
        {
            // Rebuilds the current player's visibility map first, because every
            // GetVisibilityForHex call below reads it.
            InitVisMapForPlayerTurn();

            Player player = GameController.CurrentPlayer;
            // With no current player, knowledge stays null and every hex counts as explored in the
            // checks below.
            PlayerKnowledge knowledge = null;
            if (player != null)
                knowledge = GameController.CurrentPlayer.Knowledge;

            // True when the FogOfWar setting is off; every avatar check below then passes whatever
            // the player has explored or sees, except the ambush rule for stacks.
            bool fog_war = !PlayerSettings.FogOfWar;

            // Check all Settlements
            foreach (Settlement s in Settlement.Settlements)
            {
                VisibilityLevel vl = GetVisibilityForHex(s.Square);

                // A settlement without an avatar gets one once its hex is explored, even if not
                // seen this turn. A settlement that already has an avatar may still lack an avatar
                // for its garrison; that avatar is created here and the settlement's tab is shown.
                if (s.Avatar == null)
                {
                    bool knows = knowledge == null || knowledge.Explored(s.Square);
                    if (fog_war || knows)
                        s.CreateAvatar(); //system has authority to create avatar w/o ExploreSettlement
                }
                else if (s.GarrisonStack != null && s.GarrisonStack.Avatar == null)
                {
                    bool knows = knowledge == null || knowledge.Explored(s.Square);
                    if (fog_war || knows)
                    {
                        s.GarrisonStack.CreateAvatar();
                        s.Avatar.ShowTab( true);
                    }
                }

                if (s.Avatar == null && vl != VisibilityLevel.Invisible)
                {
                    //if this player has explored this spot, build the settlement
                    if (knowledge == null || knowledge.Explored(s.Square))
                    {
                        s.CreateAvatar();
                    }
                }

                foreach (Facility f in s.Facilities)
                {
                    // construct inside place avatar if it doesn't exist already
                    if (f.ExtBuilding != null)
                    {
                        if (f.ExtBuilding.HasAvatar == false)
                        {
                            // External buildings need both conditions: the hex seen this turn (> 0
                            // means not Invisible) and explored. Settlements above need only the
                            // explored test.
                            bool knows = GetVisibilityForHex(f.ExtBuilding.Square) > 0 &&
                                         (knowledge == null || knowledge.Explored(f.ExtBuilding.Square));
                            if (fog_war || knows)
                                f.ExtBuilding.CreateAvatar();
                        }
                    }
                }
            }

            foreach (UnitStack st in UnitStack.Stacks)
            {
                if (!st.InGarrison)
                {
                    VisibilityLevel vl = GetVisibilityForHex(st.LastMapPos);
                    //if in fog of war, don't explore (make visible) if it hasn't been scouted
                    bool knows = (vl > VisibilityLevel.Invisible && (knowledge == null || knowledge.Explored(st.LastMapPos)))|| fog_war;

                    // Another player's stack that stayed still and is concealed in ambush is
                    // hidden unless one of the current player's stacks stands within one hex of
                    // it. This overrides even the fog-of-war-off case.
                    if (st.Player != player && st.MovedThisTurn == false && st.IsConcealedInAmbush())
                    {
                        if (
                                !
                                UnitStack.Map.ExistsInRange(st.LastMapPos, 1,
                                                            (delegate(UnitStack x) { return x.Player == player; })))
                            knows = false;

                    }

                    // Only other players' stack avatars are released; the current player's own
                    // stacks keep theirs.
                    if (st.Avatar != null)
                    {
                        //remove it from the map if invisible according to human player's knowledge
                        if (knows == false && st.Player != player)
                        {
                            st.ReleaseAvatar();
                        }
                    }
                    else
                    {
                        //if the stack is visible, has been seen by the player, and no avatar is constructed
                        //yet, create one here.
                        if (knows)
                        {
                            st.CreateAvatar();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no current player; otherwise shows resource and encounter
        /// markers through UIHelper.
        /// </summary>
        public static void ShowSpriteMarkersForPlayer()
        {
            Player player = GameController.CurrentPlayer;
            if (player == null)
                return;

            UIHelper.ShowSpriteMarkersForResources();
            UIHelper.ShowSpriteMarkersForEncounters();
        }

        /// <summary>
        /// Reads the current player's map filled by InitVisMapForPlayerTurn; off-map positions are
        /// Invisible. Example: on a map 40 hexes wide, hex (3, 2) is bit 3 + 2 * 40 = 83.
        /// </summary>
        public static VisibilityLevel GetVisibilityForHex(SPos p)
        {
            if (SMap.Current.OnMap(p))
            {
                int key = p.X + p.Y*SMap.CurWidth;
                if (partlyVisibleMap[key])
                    return VisibilityLevel.Visible;
                return VisibilityLevel.Invisible;
            }
            return VisibilityLevel.Invisible;
        }

        /// <summary>
        /// Own stacks are always visible. Others follow the same ambush rule as
        /// CheckAvatarsForPlayerTurn but without its MovedThisTurn test. The result reflects the
        /// map left by the last InitVisMapForPlayerTurn.
        /// </summary>
        public static bool StackVisibleToPlayer(UnitStack st)
        {
            if (st.Player == GameController.CurrentPlayer)
                return true;

            VisibilityLevel vl = GetVisibilityForHex(st.LastMapPos);

            if (vl == VisibilityLevel.Invisible)
                return false;

            if (st.IsConcealedInAmbush())
            {
                if (
                        !
                        UnitStack.Map.ExistsInRange(st.LastMapPos, 1,
                                                    (delegate(UnitStack x)
                                                    {
                                                        return x.Player == GameController.CurrentPlayer;
                                                    })))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Recalculate and update the displayed map for the given range around the given hex
        /// this is called from the worldController whenever tiles need to be updated, but the
        /// settlement and unit stack markers are not moved.
        /// (NOT ONLY VISIBILITY)
        /// </summary>
        public static void UpdateMapDisplay(SPos hex, int range)
        {
            GameWorldController.TerrainChanged(hex, range);
            // After terrain in the range is redrawn, every settlement in that range and its
            // garrison stack go through the helpers' CreateAvatarIfVisible; this method releases
            // nothing.
            List<Settlement> settlementsInRange = Settlement.Map.GetAllInRange(hex, range);
            foreach (Settlement settlement in settlementsInRange)
            {
                SettlementHelper.CreateAvatarIfVisible(settlement);
                StackHelper.CreateAvatarIfVisible(settlement.GarrisonStack);
            }
        }

        #region Visibility Maps
        public static object Rules { get; set; }

        /// <summary>
        /// Clears the current player's map, then marks hexes seen by three sources. The player's
        /// stacks outside garrisons mark their scouting range. Settlements mark the settlement
        /// vision distance. Their external buildings mark radius 1.
        /// </summary>
        private static void InitVisMapForPlayerTurn()
        {
            // Must come before SetAll, since it may replace both bit arrays when the map size
            // changed.
            CheckMapSize();
            partlyVisibleMap.SetAll(false);

            foreach (UnitStack st in UnitStack.OfPlayer(GameController.CurrentPlayer))
            {
                if (!st.InGarrison)
                {
                    int scoutRange = StackHelper.GetScountingRange(st);
                    SetFullyVisible(st.LastMapPos, scoutRange);
                }
            }
            foreach (Settlement s in Settlement.OfPlayer(GameController.CurrentPlayer))
            {
                SetFullyVisible(s.Square, GeneralRules.SettlementTotalVisionDistance);
                foreach (Facility f in s.Facilities)
                {
                    if (f.ExtBuilding != null)
                        SetFullyVisible(f.ExtBuilding.Square, 1);
                }
            }
        }

        /// <summary>
        /// Update the vismap if the number of hexes on the map has changed.
        /// </summary>
        private static void CheckMapSize()
        {
            int totalSize = SMap.CurWidth*SMap.CurHeight;
            // Both maps are recreated together with all bits false, so indices X + Y * width stay
            // in range after a resize; an unchanged size keeps the existing arrays.
            if (partlyVisibleMap == null || partlyVisibleMap.Length != totalSize)
            {
                //fow
                partlyVisibleMap = new BitArray(totalSize);
                visibleToAnyHuman = new BitArray(totalSize);
            }
        }

        private static void SetFullyVisible(SPos start, int radius)
        {
            SetFullyVisibleArea(start, radius, partlyVisibleMap);
        }

        private static void SetVisibleToAnyHuman(SPos start, int radius)
        {
            SetFullyVisibleArea(start, radius, visibleToAnyHuman);
        }

        /// <summary>
        /// Marks a hex-shaped area on an offset-row grid. The centre row spans X - radius to X +
        /// radius. Each row further up or down is one hex narrower, trimmed on the right when
        /// stepping from an even row and on the left from an odd one. Example, radius 2 at (5, 4):
        /// row 4 gets columns 3 to 7, rows 3 and 5 get 3 to 6, and rows 2 and 6 get 4 to 6. Columns
        /// off the map are skipped, with no wrap-around.
        /// </summary>
        private static void SetFullyVisibleArea(SPos start, int radius, BitArray map)
        {
            int left = start.X - radius;
            int right = start.X + radius;
            int rowUp = start.Y;

            //Set Start Line
            for (int i = left; i <= right; i++)
            {
                if (i >= 0 && i < SMap.CurWidth)
                {
                    map.Set(i + rowUp*SMap.CurWidth, true);
                }
            }

            int up = rowUp, down = rowUp;
            //Set All Lines Up and Down from start until range is reached
            for (int i = 1; i <= radius; i++)
            {
                // Parity is taken from the row being left, before up is decremented; the upper and
                // lower rows at the same distance share one column span.
                if (Utils.IsEven(up))
                    right--;
                else
                    left++;

                up--;
                down++;

                // Rows above the top or below the bottom are skipped, but the span still shrinks
                // for the next step.
                if (up >= 0)
                {
                    for (int j = left; j <= right; j++)
                    {
                        if (j >= 0 && j < SMap.CurWidth)
                        {
                            map.Set(j + up*SMap.CurWidth, true);
                        }
                    }
                }
                if (down < SMap.CurHeight)
                {
                    for (int j = left; j <= right; j++)
                    {
                        if (j >= 0 && j < SMap.CurWidth)
                        {
                            map.Set(j + down*SMap.CurWidth, true);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Fills the any-human map with what every human player could see, using the stack vision
        /// distance rather than scouting range. Each human stack outside a garrison counts at its
        /// last position and at every position on its TurnPath. Human-owned settlements and their
        /// external buildings are added as well.
        /// </summary>
        public static void PrepVisibilityMapForBattlePrediction()
        {
            CheckMapSize();
            visibleToAnyHuman.SetAll(false);

            foreach (UnitStack st in UnitStack.Stacks)
            {
                if (st.InGarrison == false && st.Player.IsHuman)
                {
                    SetVisibleToAnyHuman(st.LastMapPos, GeneralRules.StackTotalVisionDistance);
                    if (st.TurnPath != null)
                    {
                        foreach (SPos pos in st.TurnPath)
                        {
                            SetVisibleToAnyHuman(pos, GeneralRules.StackTotalVisionDistance);
                        }
                    }
                }
            }

            foreach (Settlement s in Settlement.Settlements)
            {
                if (s.Owner.IsHuman)
                {
                    SetVisibleToAnyHuman(s.Square, GeneralRules.SettlementTotalVisionDistance);
                    foreach (Facility fac in s.Facilities)
                    {
                        if (fac.ExtBuilding != null)
                            SetVisibleToAnyHuman(fac.ExtBuilding.Square, 1);
                    }
                }
            }
        }
        /// <summary>
        /// Current player's visibility, rebuilt each turn by InitVisMapForPlayerTurn; null until
        /// CheckMapSize first runs.
        /// </summary>
        static BitArray partlyVisibleMap;
        /// <summary>
        /// Combined human visibility for battle prediction; allocated and resized together with
        /// partlyVisibleMap.
        /// </summary>
        static BitArray visibleToAnyHuman;

        /// <summary>
        /// Off-map positions give false; on-map results reflect the last
        /// PrepVisibilityMapForBattlePrediction call.
        /// </summary>
        public static bool IsVisibleToAnyHuman(SPos p)
        {
            if (SMap.Current.OnMap(p))
            {
                int key = p.X + p.Y*SMap.CurWidth;
                return visibleToAnyHuman[key];
            }
            return false;
        }
        #endregion
    }

    
}
