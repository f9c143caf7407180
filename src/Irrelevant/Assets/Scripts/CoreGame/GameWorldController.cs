/*
 * Acts as the static hub of the strategy map: it sets up and resets map, game and per-game
 * systems, drives per-frame and per-turn updates, and holds world state that lasts across turns.
 * Terrain edits go through TerrainChanged, which turns a changed area into hex positions and
 * invalidates the height cache entry and map patch at each one so they are redrawn. Permanent
 * terrain improvements and turn-limited terrain changes live in two static lists. These lists are
 * saved, restored on load with their terrain indices translated, and cleared for each new game. It
 * also tracks the season, the map display mode, hexes under improvement and a lock-guarded
 * occupancy map. LoadGame and InitOnScenarioAndMapLoaded both run InitForNewMap, then
 * ClearForNewGame, then game or scenario loading, then InitForNewGame, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Irrelevant.Assets.Scripts.Environment;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.GraphicsHelpers.TerrainUshader;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    static class GameWorldController
    {
        /// <summary>
        /// Holds every improvement made through ImplementTerrainImprovement, in creation order.
        /// Each entry keeps the old and new terrain, so RemoveTerrainImprovements and
        /// GetOriginalTerrain can restore the type that was there before. LoadGame replaces this
        /// list with the saved one, or with a new empty list when the save has none.
        /// </summary>
        public static List<TerrainImprovement> TerrainImprovements = new List<TerrainImprovement>();
        /// <summary>
        /// Cached in Init from the main camera and null until then, which is why ChangeSeason
        /// checks it before setting the season's colour ramp.
        /// </summary>
        static BloomAndColorCorrection m_colorCorrectionFx = null;

        /// <summary>
        /// Read by Update every frame to push that season's lighting globals, and advanced by
        /// MoveSeasonForward.
        /// </summary>
        public static SeasonType CurrentSeason = SeasonType.Spring;

        /// <summary>
        /// Any mode other than Normal stops ChangeSeason from applying season data;
        /// SetMapDisplayMode applies it again on return to Normal.
        /// </summary>
        public static MapDisplayMode CurrentMapDisplayMode = MapDisplayMode.Normal;

        /// <summary>
        /// Converts a rectangle to integer hex positions by floor-dividing x by 64 and y by
        /// 55.425625, then invalidates every position in the inclusive range. For example, xMin 130
        /// and xMax 200 give columns 2 through 3. Unlike the integer overload, it does no clamping,
        /// so the caller's rectangle alone decides the range.
        /// </summary>
        public static void TerrainChanged(Rect area)
        {
            int xStart = Mathf.FloorToInt((area.xMin / 64f));
            int yStart = Mathf.FloorToInt((area.yMin / 55.425625f));

            int xEnd = Mathf.FloorToInt((area.xMax / 64f));
            int yEnd = Mathf.FloorToInt((area.yMax / 55.425625f));

            for (int y = yStart; y <= yEnd; y++)
            {
                for (int x = xStart; x <= xEnd; x++)
                {
                    SPos pos = new SPos(x, y);
                    // Both the height cache entry and the patch at each position are invalidated,
                    // the same pair of calls the integer overload makes.
                    HeightMapManager.InvalidateCache(pos);
                    MapPatch patch = MapPatch.GetPatch(pos);
                    MyDebug.Assert(patch != null, "Attempt to invalidate Null patch");
                    patch.Invalidate();
                }
            }
        }

        /// <summary>
        /// Grows the hex rectangle by one on every side and clamps it to SMap.Current. It then
        /// snaps each bound down to a multiple of 4 and invalidates every position between the
        /// snapped bounds.
        /// </summary>
        public static void TerrainChanged(Cydato.Rectangle area)
        {
            // The extra hex on each side is clamped to 0 and to Width-1 or Height-1 of the current
            // map, so the loops never leave the map.
            int bottom = Math.Max(0, area.Y - 1);
            int top = Math.Min(SMap.Current.Height - 1, area.Bottom + 1);
            int left = Math.Max(0, area.X - 1);
            int right = Math.Min(SMap.Current.Width - 1, area.Right + 1);

            // Integer division snaps each bound down: left 9 becomes 8 and right 14 becomes 12.
            // The loops below still step by one, so every position from the snapped low bound to
            // the snapped high bound is visited.
            bottom = (bottom / 4) * 4;
            top = (top / 4) * 4;
            left = (left / 4) * 4;
            right = (right / 4) * 4;

            for (int y = bottom; y <= top; y ++)
            {
                for (int x = left; x <= right; x ++)
                {
                    SPos pos = new SPos(x, y);
                    HeightMapManager.InvalidateCache(pos);
                    MapPatch patch = MapPatch.GetPatch(pos);
                    MyDebug.Assert(patch != null, "Attempt to invalidate Null patch");
                    patch.Invalidate();
                }
            }
        }

        /// <summary>
        /// Builds the 3×3 block around one hex, trimmed at the map edges, and passes it to the
        /// rectangle overload, which adds its own one-hex margin. For s at (0,5) on a large map,
        /// the block is x 0..1 and y 4..6, giving width 2 and height 3.
        /// </summary>
        public static void TerrainChanged(SPos s)
        {
            int xmin = s.X;
            int xmax = s.X;
            int ymin = s.Y;
            int ymax = s.Y;
            if (xmin > 0)
            {
                xmin--;
            }
            if (xmax < SMap.Current.Width - 1)
            {
                xmax++;
            }
            if (ymin > 0)
            {
                ymin--;
            }
            if (ymax < SMap.Current.Height - 1)
            {
                ymax++;
            }
            int w = xmax - xmin + 1;
            int h = ymax - ymin + 1;
            TerrainChanged(new Cydato.Rectangle(xmin, ymin, w, h));
        }

        /// <summary>
        /// Like the single-hex overload, but covers a square of radius+1 around center, clamped
        /// with SMap.CurWidth and CurHeight. For center (10,10) and radius 2, the block is 7..13 on
        /// both axes, giving width and height 7. The rectangle overload then adds one more hex on
        /// each side.
        /// </summary>
        public static void TerrainChanged(SPos center, int radius)
        {
            int xmin = center.X - radius - 1;
            int xmax = center.X + radius + 1;
            int ymin = center.Y - radius - 1;
            int ymax = center.Y + radius + 1;
            if (xmin < 0)
            {
                xmin = 0;
            }
            if (xmax > SMap.CurWidth - 1)
            {
                xmax = SMap.CurWidth - 1;
            }
            if (ymin < 0)
            {
                ymin = 0;
            }
            if (ymax > SMap.CurHeight - 1)
            {
                ymax = SMap.CurHeight - 1;
            }
            int w = xmax - xmin + 1;
            int h = ymax - ymin + 1;
            TerrainChanged(new Cydato.Rectangle(xmin, ymin, w, h));
        }

        /// <summary>
        /// Registers the mesh, then redraws a region larger than its bounds: 24 more on each side
        /// in x and 20.784609 more on each side in y, since the width and height grow by twice
        /// those amounts. The float overload of TerrainChanged turns that region into hex
        /// positions.
        /// </summary>
        internal static void AddEmbeddedMesh(EmbeddedMesh em)
        {
            EmbeddedMesh.AddEmbeddedMesh(em);
            Rect bounds = em.Bounds;
            Rect area = new Rect(bounds.xMin - 24f,
                                 bounds.yMin - 20.784609f,
                                 bounds.width + 48f,
                                 bounds.height + 41.569218f);
            TerrainChanged(area);
        }

        /// <summary>
        /// Mirror of AddEmbeddedMesh: it unregisters the mesh first, then invalidates the same
        /// enlarged region that AddEmbeddedMesh used.
        /// </summary>
        internal static void RemoveEmbeddedMesh(EmbeddedMesh em)
        {
            EmbeddedMesh.RemoveEmbeddedMesh(em);
            Rect bounds = em.Bounds;
            Rect area = new Rect(bounds.xMin - 24f,
                                 bounds.yMin - 20.784609f,
                                 bounds.width + 48f,
                                 bounds.height + 41.569218f);
            TerrainChanged(area);
        }

        /// <summary>
        /// Records the improvement together with the terrain type present before it, so removal can
        /// restore that type. The map is rewritten and redrawn only when the new type differs.
        /// Roads are also added to RoadNetwork, and the environment mask is refreshed for the hex
        /// and for every neighbour that already has a road.
        /// </summary>
        public static void ImplementTerrainImprovement(Player p, SPos pos, TerrainImprovement.Type impType, TerrainType newTT)
        {
            TerrainType oldTT = SMap.Current.GetTerrain(pos);
            TerrainImprovement newImp = new TerrainImprovement(p, impType, pos, oldTT, newTT);
            TerrainImprovements.Add(newImp);

            if (newTT != oldTT)
            {
                SMap.Current.SetTerrain(pos.X, pos.Y, newTT.Index);
                TerrainChanged(pos);
            }

            if (impType == TerrainImprovement.Type.Road)
            {
                RoadNetwork.AddRoad(pos);

                // This mask update runs after AddRoad, so the network already holds the new road
                // when the mask is recomputed.
                EnvironmentItemMask.UpdateMaskForHex(pos); 

                foreach (SPos neighbour in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
                {
                    if (RoadNetwork.Map[neighbour])
                    {
                        EnvironmentItemMask.UpdateMaskForHex(neighbour);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the first road record at pos if one exists, but destroys the road in RoadNetwork
        /// either way. Patches are queued with InvalidateDelayed rather than going through the
        /// immediate TerrainChanged path used when a road is added. Only neighbours that still have
        /// roads get their mask and patch refreshed.
        /// </summary>
        public static void RemoveRoad(SPos pos)
        {
            TerrainImprovement old = TerrainImprovements.Find(x => x.Pos == pos && x.ImprovementType == TerrainImprovement.Type.Road);
            if (old != null)
            {
                TerrainImprovements.Remove(old);
            }

            RoadNetwork.DestroyRoad(pos);
            EnvironmentItemMask.UpdateMaskForHex(pos);

            MapPatch.InvalidateDelayed(pos);
            foreach (SPos neighbour in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (RoadNetwork.Map[neighbour])
                {
                    EnvironmentItemMask.UpdateMaskForHex(neighbour);
                    MapPatch.InvalidateDelayed(neighbour);
                }
            }
        }

        /// <summary>
        /// Undoes one kind of improvement at a hex; a missing record logs an error and changes
        /// nothing. Clearing and Whole restore the terrain saved when the improvement was made,
        /// while any other type, such as Road, leaves the terrain as it is. Every matching record
        /// at the hex is removed, not only the first one found.
        /// </summary>
        public static void RemoveTerrainImprovements(SPos pos, TerrainImprovement.Type impType)
        {
            TerrainImprovement improvement = TerrainImprovements.Find(x => (x.ImprovementType == impType) && (x.Pos == pos));

            if (improvement == null)
            {
                MyDebug.Error("Terrain", "Attempting to remove terrain improvement that doesn't exist at " + pos.ToString());
                return;
            }

            TerrainType termainType = null;
            if (impType == TerrainImprovement.Type.Clearing)
            {
                termainType = improvement.OldType;
            }
            else if (impType == TerrainImprovement.Type.Whole)
            {
                termainType = improvement.OldType;
            }

            if (termainType != null)
            {
                SMap.Current.SetTerrain(pos.X, pos.Y, termainType.Index);
            }

            TerrainImprovements.RemoveAll(x => (x.Pos == pos) && (x.ImprovementType == impType));
            TerrainChanged(pos);

            // Temporary changes at this hex are discarded, so a later revert in
            // UpdateTemporaryTerrainChanges cannot overwrite the terrain just restored.
            temporaryTerrainChanges.RemoveAll(x => x.Position == pos);
        }

        #region TerrainUnderImprovement

        /// <summary>
        /// Keyed by SPos.GetHashCode rather than by the SPos itself, with the position stored as
        /// the value. Lookups and removal both go through the same hash.
        /// </summary>
        static Dictionary<int, SPos> hexesUnderImprovement = new Dictionary<int, SPos>();

        public static bool IsUnderImprovement(SPos hex)
        {
            int hash = hex.GetHashCode();
            return hexesUnderImprovement.ContainsKey(hash);
        }

        /// <summary>
        /// A toggle of true adds the hex once and ignores repeats. A toggle of false removes it,
        /// and removing a hex that is absent does nothing.
        /// </summary>
        public static void MarkHexUnderImprovement(SPos hex, bool toggle)
        {
            int hash = hex.GetHashCode();
            if (toggle)
            {
                if (!hexesUnderImprovement.ContainsKey(hash))
                {
                    hexesUnderImprovement.Add(hash, hex);
                }
            }
            else
            {
                hexesUnderImprovement.Remove(hash);
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the environment mask for every recorded road and its road neighbours. LoadGame
        /// calls it after restoring TerrainImprovements, since the roads then come from the saved
        /// list rather than from ImplementTerrainImprovement calls.
        /// </summary>
        private static void BuildEnvironmentMask()
        {
            foreach (TerrainImprovement terr in TerrainImprovements)
            {
                if (terr.ImprovementType == TerrainImprovement.Type.Road)
                {
                    EnvironmentItemMask.UpdateMaskForHex(terr.Pos); 

                    foreach (SPos neighbour in terr.Pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
                    {
                        if (RoadNetwork.Map[neighbour])
                        {
                            EnvironmentItemMask.UpdateMaskForHex(neighbour);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the season and pushes it to the systems that depend on it: season data (only in
        /// Normal display mode), all map patches, seasonal materials, the environment, embedded
        /// meshes and, once Init has cached it, the colour-correction ramp. SeasonData.Items is
        /// indexed by the enum's integer value, so its order must match SeasonType.
        /// </summary>
        public static void ChangeSeason(SeasonType newSeason)
        {
            CurrentSeason = newSeason;

            if (CurrentMapDisplayMode == MapDisplayMode.Normal)
            {
                SeasonData.Items[(int)newSeason].SetData();
            }

            MapPatch.InvalidateAll();

            SeasonalMaterial.ChangeSeasonAll(newSeason);
            EnvironmentManager.SetSeason(newSeason);
            EmbeddedMesh.ChangeSeasonAll(newSeason);
            if (null != m_colorCorrectionFx)
            {
                m_colorCorrectionFx.textureRamp = SeasonData.Items[(int)newSeason].ColorCorrectionTexture;
            }
        }

        /// <summary>
        /// Without a cycle, the season steps through the enum in order and wraps to Spring when it
        /// reaches SeasonType.Any. With a cycle string, the season comes from the character at
        /// CurrentTurn modulo the cycle length, so it follows the turn number rather than the
        /// previous season. For cycle "PSFW" on turn 6, the index is 2, which gives 'F' and so
        /// Autumn.
        /// </summary>
        internal static void MoveSeasonForward()
        {
            if (GameData.Current.SeasonalCycle == null)
            {
                //No cycle specified - just loop all seasons
                SeasonType newSeason = CurrentSeason;
                newSeason++;
                if (newSeason == SeasonType.Any)
                {
                    newSeason = SeasonType.Spring;
                }

                ChangeSeason(newSeason);
            }
            else
            {
                //Cycle specified - override current season
                int cycleLength = GameData.Current.SeasonalCycle.Length;
                int index = GameController.CurrentTurn % cycleLength;
                SeasonType newSeason = GetSeasonFromCycle(GameData.Current.SeasonalCycle, index);
                ChangeSeason(newSeason);
            }
        }

        /// <summary>
        /// Reads one character at index and upper-cases it, so the cycle is case-insensitive. P
        /// gives Spring, S Summer, both F and A Autumn, and W Winter; any other character falls
        /// back to Spring. Substring throws ArgumentOutOfRangeException when index is outside the
        /// string.
        /// </summary>
        public static SeasonType GetSeasonFromCycle(string cycle, int index)
        {
            string c = cycle.Substring(index, 1).ToUpper();

            switch (c)
            {
                case "P": return SeasonType.Spring;
                case "S": return SeasonType.Summer;
                case "F": return SeasonType.Autumn;
                case "A": return SeasonType.Autumn;
                case "W": return SeasonType.Winter;

                default: return SeasonType.Spring;
            }
        }

        /// <summary>
        /// Rebuilds every map patch and regenerates the map border so they are redrawn under the
        /// new cloud setting.
        /// </summary>
        public static void ShowCloudsChanged()
        {
            MapPatch.InvalidateAll();
            MapBorder.Regenerate();
        }

        /// <summary>
        /// Clouds need fog of war, the cloud-layer setting and an active game all at once. If any
        /// of the three is false, this returns false, so clouds are never shown outside a game.
        /// </summary>
        public static bool ShouldShowClouds()
        {
            if (!PlayerSettings.FogOfWar)
            {
                return false;
            }

            if (!PlayerSettings.ShowCloudLayer)
            {
                return false;
            }

            if (!GameController.InGame)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike TerrainChanged, this clears the whole height cache and every patch and
        /// regenerates the border. It then reruns the avatar and sprite-marker visibility checks.
        /// </summary>
        public static void FogOfWarChanged()
        {
            HeightMapManager.InvalidateCache();
            MapPatch.InvalidateAll();
            MapBorder.Regenerate();
            VisibilityHelper.CheckAvatarsForPlayerTurn();
            VisibilityHelper.ShowSpriteMarkersForPlayer();
        }

        /// <summary>
        /// Same as ShouldShowClouds without the cloud-layer setting: fog of war is shown only when
        /// it is enabled and a game is running.
        /// </summary>
        public static bool ShouldShowFogOfWar()
        {
            if (!PlayerSettings.FogOfWar)
            {
                return false;
            }

            if (!GameController.InGame)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asking for the current mode returns at once. The mode field is assigned before
        /// ChangeSeason runs, so on a switch to Normal the season data is applied again, followed
        /// by the terrain settings and full-screen effects. Any other mode rebuilds all patches,
        /// dims the scene light to intensity 0.2 and mid grey, sets the global shader float
        /// _distanceFadeMax to 0, and turns full-screen effects off.
        /// </summary>
        public static void SetMapDisplayMode(MapDisplayMode newMode)
        {
            if (newMode == CurrentMapDisplayMode)
            {
                return;
            }

            CurrentMapDisplayMode = newMode;

            if (newMode == MapDisplayMode.Normal)
            {
                ChangeSeason(CurrentSeason);
                TerrainGlobalSettings.Instance.SetAll();
                GameWorldController.EnableFullScreenEffects(true);
            }
            else
            {
                MapPatch.InvalidateAll();
                // The light is looked up by object name on each switch and read through the legacy
                // GameObject.light accessor.
                GameObject go = GameObject.Find("Directional light");
                Light light = go.light;

                light.intensity = 0.2f;
                light.color = new Color(0.5f, 0.5f, 0.5f);
                
                Shader.SetGlobalFloat("_distanceFadeMax", 0);
                GameWorldController.EnableFullScreenEffects(false);
            }
        }

        /// <summary>
        /// Looks up the BloomAndColorCorrection on CameraController's object on every call, rather
        /// than using the component cached in Init. A missing component trips the assert and is
        /// then skipped.
        /// </summary>
        public static void EnableFullScreenEffects(bool toggle)
        {
            //Color correction
            BloomAndColorCorrection bc = CameraController.Instance.gameObject.GetComponent<BloomAndColorCorrection>();

            MyDebug.Assert(bc != null, "Terrain", "Color Correction Effect not found");

            if (bc != null)
            {
                bc.enabled = toggle;
            }
        }

        /// <summary>
        /// Every read and write of occupiedHexes goes through this lock. C# locks are re-entrant on
        /// the same thread, so InitOccupiedHexes can call MarkHexOccupied while already holding it.
        /// </summary>
        static object occupiedHexLock = new object();
        /// <summary>
        /// Occupancy per hex, sized for the map by InitOccupiedHexesForMap. Entries are only ever
        /// set to true here, and ClearOccupiedHexes clears them all at once.
        /// </summary>
        static HexMovement.PresenceMap occupiedHexes = new HexMovement.PresenceMap();

        public static void InitOccupiedHexesForMap()
        {
            lock (occupiedHexLock)
            {
                occupiedHexes.InitForNewMap();
            }
        }

        public static void ClearOccupiedHexes()
        {
            lock (occupiedHexLock)
            {
                occupiedHexes.Clear();
            }
        }

        /// <summary>
        /// Rebuilds occupancy from scratch: every stack with an avatar marks its last map position.
        /// For the execution phase, stacks with a HexPath also mark every hex of their TurnPath,
        /// whether or not they have an avatar. A stack with a HexPath but no TurnPath marks only
        /// its position.
        /// </summary>
        public static void InitOccupiedHexes(bool forExecutionPhase)
        {
            ClearOccupiedHexes();
            lock (occupiedHexLock)
            {
                foreach (UnitStack s in UnitStack.Stacks)
                {
                    if (s.Avatar != null)
                    {
                        MarkHexOccupied(s.LastMapPos);
                    }

                    if (forExecutionPhase)
                    {
                        if (s.HexPath != null)
                        {
                            if (s.TurnPath == null)
                            {
                                continue;
                            }

                            foreach (SPos p in s.TurnPath)
                            {
                                MarkHexOccupied(p);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the hex as occupied and queues a delayed patch rebuild for it. No call here
        /// unmarks a single hex.
        /// </summary>
        public static void MarkHexOccupied(SPos p)
        {
            lock (occupiedHexLock)
            {
                occupiedHexes[p] = true;
                MapPatch.InvalidateDelayed(p);
            }
        }

        /// <summary>
        /// Positions off SMap.Current return false before the presence map is indexed.
        /// </summary>
        public static bool HexIsOccupied(SPos p)
        {
            lock (occupiedHexLock)
            {
                if (!SMap.Current.OnMap(p))
                {
                    return false;
                }

                if (occupiedHexes[p])
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Accumulated in Update from real frame time, including while paused, and carried through
        /// SaveGame and LoadGame.
        /// </summary>
        public static float EllapsedGameTime = 0;

        #region Temporary Terrain Changes

        /// <summary>
        /// Temporary change to the terrain grid
        /// </summary>
        public class TemporaryTerrainChange
        {
            public SPos Position;
            /// <summary>
            /// Index into TerrainType.AllTypes that is written back to the map once RevertTurn is
            /// reached; ConvertSavedTerrainIndices rewrites it on load.
            /// </summary>
            public int RevertToIndex;
            /// <summary>
            /// Index of the terrain present when the change was made; GetOriginalTerrain reads it.
            /// </summary>
            public int OriginalTypeIndex;
            /// <summary>
            /// First turn on which UpdateTemporaryTerrainChanges reverts this change.
            /// </summary>
            public int RevertTurn;

            /// <summary>
            /// changeTo is the revert target, not the type being applied.
            /// MakeTemporaryTerrainChange passes the type to return to here, while the new type
            /// goes straight onto the map.
            /// </summary>
            public TemporaryTerrainChange(SPos pos, TerrainType current, TerrainType changeTo, int turn)
            {
                Position = pos;
                RevertToIndex = changeTo.Index;
                RevertTurn = turn;
                OriginalTypeIndex = current.Index;
            }

            private TemporaryTerrainChange()
            {
                //for xml serializer
            }
        };

        /// <summary>
        /// Find returns the first entry for a hex, but a hex can hold more than one entry when an
        /// earlier change reverts later than a newer one.
        /// </summary>
        public static List<TemporaryTerrainChange> temporaryTerrainChanges = new List<TemporaryTerrainChange>();

        /// <summary>
        /// Applies every change whose RevertTurn has arrived, then removes those same entries. The
        /// removal runs after the loop because changing a List inside foreach throws
        /// InvalidOperationException. A change with RevertTurn 5 reverts on the first call where
        /// CurrentTurn is 5 or more. If two due entries share a hex, the later one in the list
        /// wins.
        /// </summary>
        private static void UpdateTemporaryTerrainChanges()
        {
            foreach (TemporaryTerrainChange change in temporaryTerrainChanges)
            {
                if (change.RevertTurn <= GameController.CurrentTurn)
                {
                    SMap.Current.SetTerrain(change.Position.X, change.Position.Y, change.RevertToIndex);
                    TerrainChanged(change.Position);
                }
            }

            temporaryTerrainChanges.RemoveAll(x => x.RevertTurn <= GameController.CurrentTurn);
        }

        /// <summary>
        /// Applies newType now and records what to return to at revertTurn. An existing change at
        /// the hex is replaced only if it reverts no later than the new one, and its revert target
        /// then carries over, so chained changes still end at the first pre-change terrain. For
        /// example, a hex changed to Mud with a revert to Grass at turn 8, then changed to Ice with
        /// revertTurn 10, reverts straight to Grass at turn 10.
        /// </summary>
        public static void MakeTemporaryTerrainChange(SPos pos, TerrainType newType, int revertTurn, bool revertToUnmodifiedType)
        {
            TemporaryTerrainChange old = temporaryTerrainChanges.Find(x => x.Position == pos);

            // An existing change that reverts later than revertTurn is left in place, and the new
            // entry is added beside it.
            if (old != null && old.RevertTurn <= revertTurn)
            {
                temporaryTerrainChanges.Remove(old);
            }

            TerrainType originalType;

            if (!revertToUnmodifiedType)
            {
                if (old != null && old.RevertTurn <= revertTurn)
                {
                    //Already been modified - go back to last change
                    originalType = TerrainType.AllTypes[old.RevertToIndex];
                }
                else
                {
                    //Not been modified - go back to last saved
                    originalType = SMap.Current.GetTerrain(pos);
                }
            }
            else
            {
                //Go back to unchanged - ignore any previous modification (note we don't remove the old
                //modifications so that clearing/improving/roads revert properly)
                originalType = GetOriginalTerrain(pos);


                // A Clearing record replaces the unmodified type with the cleared terrain, so the
                // revert keeps the clearing.
                TerrainImprovement imp = TerrainImprovements.Find(x => (x.Pos == pos) && 
                                                                       (x.ImprovementType == TerrainImprovement.Type.Clearing));

                if (imp != null)
                {
                    //Can't remove native - because user may want to remove it later
                    originalType = imp.NewType;
                }
            }

            // The type present now, including any earlier temporary change, is stored as the new
            // entry's OriginalTypeIndex.
            TerrainType currentType = SMap.Current.GetTerrain(pos);

            temporaryTerrainChanges.Add(new TemporaryTerrainChange(pos, currentType, originalType, revertTurn));

            //Now do the change
            SMap.Current.SetTerrain(pos.X, pos.Y, newType.Index);
            TerrainChanged(pos);
        }

        /// <summary>
        /// Returns the original unmodified terrain type for a given pos
        /// </summary>
        private static TerrainType GetOriginalTerrain(SPos pos)
        {
            // Checks in order: the first improvement record at the hex of any type, then the first
            // temporary change there, then the map as it is now. When called from
            // MakeTemporaryTerrainChange, a replaced temporary entry has already been removed, so
            // only the entries still in the list are seen.
            TerrainImprovement imp = TerrainImprovements.Find(x => x.Pos == pos);

            if (imp != null)
            {
                return imp.OldType;
            }

            TemporaryTerrainChange old = temporaryTerrainChanges.Find(x => x.Position == pos);

            if (old != null)
            {
                return TerrainType.AllTypes[old.OriginalTypeIndex];
            }

            return SMap.Current.GetTerrain(pos);
        }

        /// <summary>
        /// True while any temporary change for the hex is still waiting to revert.
        /// </summary>
        public static bool TerrainIsTemporarilyChanged(SPos pos)
        {
            return temporaryTerrainChanges.Exists(x => x.Position == pos);
        }

        #endregion

        #region Save / load game

        /// <summary>
        /// Stores the season, elapsed time and both terrain lists on the save. Their terrain
        /// indices are translated by ConvertSavedTerrainIndices when the save is loaded.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.CurrentSeason = CurrentSeason;
            sg.EllapsedGameTime = EllapsedGameTime;
            sg.TerrainImprovements = TerrainImprovements;
            sg.TemporaryTerrainChanges = temporaryTerrainChanges;
        }

        /// <summary>
        /// Restores a save in a fixed order. The saved map becomes current before InitForNewMap
        /// reads SMap.Current. ClearForNewGame empties both terrain lists, so the saved lists must
        /// be assigned after it. Missing lists become empty ones, indices are translated, and the
        /// environment mask is rebuilt from the roads. The method always returns true.
        /// </summary>
        public static bool LoadGame(SavedGame sg)
        {
            SMap.SetCurrent(sg.StrategyMap);

            GameController.ResetForNewGame();

            GameWorldController.InitForNewMap(sg.CurrentSeason);
            GameWorldController.ClearForNewGame();
            sg.LoadGameState();

            GameController.LoadGame(sg);
            GameWorldController.InitForNewGame();

            EllapsedGameTime = sg.EllapsedGameTime;
            TerrainImprovements = sg.TerrainImprovements;
            if (TerrainImprovements == null)
            {
                TerrainImprovements = new List<TerrainImprovement>();
            }
            temporaryTerrainChanges = sg.TemporaryTerrainChanges;
            if (temporaryTerrainChanges == null)
            {
                temporaryTerrainChanges = new List<TemporaryTerrainChange>();
            }

            ConvertSavedTerrainIndices(sg);

            BuildEnvironmentMask();
            return true;
        }

        /// <summary>
        /// Turns indices stored in the save into current ones. The save's table maps each saved
        /// index to a TerrainType, whose ID is then looked up again with that hex's climate to pick
        /// the type for that ID and climate. For example, a saved index 3 with table[3] = 7 reads
        /// AllTypes[7], then resolves that type's ID under the hex's climate. Indices are rewritten
        /// in place, so this must run only once per load.
        /// </summary>
        private static void ConvertSavedTerrainIndices(SavedGame sg)
        {
            //First build a translation table
            SMap.MapSaveHelper helper = sg.StrategyMap.Helper;
            int[] translationTable = helper.GetTerrainTranslationTable();

            foreach (TerrainImprovement impr in TerrainImprovements)
            {
                ClimateType ct = sg.StrategyMap.GetClimate(impr.Pos);

                TerrainType oldTT = TerrainType.AllTypes[translationTable[impr._oldTypeIndex]];
                impr._oldTypeIndex = TerrainType.GetTerrainTypeFromID(oldTT.ID, ct.ID).Index;

                TerrainType newTT = TerrainType.AllTypes[translationTable[impr._newTypeIndex]];
                impr._newTypeIndex = TerrainType.GetTerrainTypeFromID(newTT.ID, ct.ID).Index;
            }

            foreach (TemporaryTerrainChange change in temporaryTerrainChanges)
            {
                ClimateType ct = sg.StrategyMap.GetClimate(change.Position);

                TerrainType oldTT = TerrainType.AllTypes[translationTable[change.OriginalTypeIndex]];
                change.OriginalTypeIndex = TerrainType.GetTerrainTypeFromID(oldTT.ID, ct.ID).Index;

                TerrainType revertTT = TerrainType.AllTypes[translationTable[change.RevertToIndex]];
                change.RevertToIndex = TerrainType.GetTerrainTypeFromID(revertTT.ID, ct.ID).Index;
            }
        }

        #endregion

        /// <summary>
        /// This does everything required on a new game being started
        /// </summary>
        public static void InitOnScenarioAndMapLoaded(SeasonType startSeason, string playerFactionID, DifficultyLevel difficulty, bool forEditor = false)
        {
            // Sets up a new game from Scenario.Current in the same order as LoadGame: reset, map
            // setup, game data and difficulty, clear, then scenario objects, resources and
            // factions, and finally InitForNewGame. With forEditor set, random encounters are
            // skipped, and the flag is also passed to resource and faction creation.
            Scenario scen = Scenario.Current;

            GameController.ResetForNewGame();

            GameWorldController.InitForNewMap(startSeason);
            GameData.SetCurrentFromScenario(scen);
            GameData.Current.DifficultyLevel = difficulty;
            GameWorldController.ClearForNewGame();

            Irrelevant.Assets.Scripts.UI.ObjectEditor.CreateScenarioObjects(scen);

            scen.CreateResources(forEditor);

            Scenario.CreateAllFactions(scen, !forEditor);

            // The player whose faction matches playerFactionID becomes human; if none matches, the
            // first player is used instead.
            int playerIndex = Player.Players.FindIndex(x => x.Faction.ID == playerFactionID);
            if (playerIndex == -1)
            {
                playerIndex = 0;
            }
            Player.Players[playerIndex].IsHuman = true;

            GameWorldController.InitForNewGame();

            if (!forEditor)
            {
                MapEncounterInstance.GenerateRandom();
            }

            // Without a stored camera target, the camera goes to the human player's home position.
            // Otherwise it looks at the scenario's target square from the stored facing and
            // distance.
            if (scen.CameraLookAt == null)
            {
                GameWorldController.PointCameraAtHomePositionForPlayer(Player.Players[playerIndex], true);
            }
            else
            {
                Vector3 lookAt = SMap.SquareCenterToWorld(scen.CameraLookAt.TargetSquare);
                Vector2 facing = GameUtils.FacingToVec2(scen.CameraLookAt.Facing);
                CameraController.Instance.LookAt(lookAt, new Vector3(facing.x, 0, facing.y), scen.CameraLookAt.Distance, true);
            }
            
            if (Scenario.Current.ScriptFileName != null)
            {
                ScriptManager.LoadScript(Scenario.Current.ScriptFileName);
            }
        }

        /// <summary>
        /// Sets up shared rendering and terrain systems. The MapViewer created here is the one
        /// LateUpdate drives, and the colour-correction component cached here is the one
        /// ChangeSeason updates. GameController.SetInGame is called here, and both ShouldShow
        /// checks require it.
        /// </summary>
        public static void Init()
        {
            MapViewer viewer = new MapViewer();
            MapViewer.current = viewer;

            m_colorCorrectionFx = Camera.main.GetComponent<BloomAndColorCorrection>();

            MapPatch.SetGridEnabled(PlayerSettings.Instance.showHexGrid);
            MapPatch.SetBordersEnabled(true);
            MapPatch.SetRoadsEnabled(true);
            MapPatch.SetTradeRoutesEnabled(true);

            EnvironmentManager.Init(Camera.main);

            TerrainGlobalSettings s = TerrainGlobalSettings.Instance;

            // Height map scale, water level and default land height come from the shared
            // TerrainGlobalSettings instance.
            HeightMapManager.Init(s.HeightMapScale, s.WaterLevel, s.DefaultLandHeight);
            AmbientManager.Init();
            TMatManager.Init();
            PatchBufferManager.Init();
            GameController.SetInGame();

            ShaderHelper.Init();
        }

        /// <summary>
        /// This happens for a new game or when we load from a save file
        /// </summary>
        public static void InitForNewMap(SeasonType startSeason)
        {
            // Shared by new games and loads; it reads SMap.Current, so the caller sets the map
            // first. Embedded meshes are cleared, the start season is applied and occupancy is
            // sized for the map. Patch, border, movement, mask, resource, encounter and AI map
            // data are then rebuilt before the camera is told about the map.
            EmbeddedMesh.ClearAll();

            SMap map = SMap.Current;

            GameWorldController.ChangeSeason(startSeason);

            GameWorldController.InitOccupiedHexesForMap();

            HeightMapManager.SetMap(map);

            MapPatch.InitForMap(map);
            MapBorder.InitForMap(map);

            HexMovePath.InitForNewMap(map);

            EnvironmentItemMask.InitForNewMap();

            MapResourceInstance.ClearForNewMap();
            MapEncounterInstance.ClearForNewMap();

            //Pathfinding stuff for AI
            TerrainAnalysis.AnalysizeMap();
            AICommonAnalysis.CreateStaticMapData(SMap.Current);

            CameraController.Instance.OnNewMap();
        }

        //This is for starting a new game, or loading a previous game
        public static void ClearForNewGame()
        {
            // Resets per-game static state across scripting, missions, this class's terrain lists,
            // embedded meshes, soldier models, animation, trade, roads, projectiles, characters,
            // markers, sound, names, banners, cities and reputation. LoadGame assigns its saved
            // terrain lists only after this has run.
            ScriptManager.ClearForNewGame();
            PlayerMission.ClearForNewGame();

            TerrainImprovements.Clear();
            temporaryTerrainChanges.Clear();

            EmbeddedMesh.ClearAll();

            SoldierModelManager.InitForGame();
            AnimationManager.InitForGame();
            StackUIManager.InitForNewGame();
            ControlMap.InitForNewGame();
            TradeManager.ClearForNewGame();
            TradeRoute.ClearForNewGame();
            RoadNetwork.ClearForNewGame();
            ProjectileManager.ClearForNewGame();
            Leader.ClearForNewGame();
            CourtCharacter.ClearForNewGame();
            ReserveCharacterManager.ClearForNewGame();

            SpriteMarkerManager.RemoveAll();
            MarkerManager.ClearAllPaths();

            SoundHelper.ClearForNewGame();
            NameSet.ClearAll();

            Banners.ClearForNewGame();
            CityCommon.ClearForNewGame();
            GlobalReputation.ClearForNewGame();
        }

        public static void InitForNewGame()
        {
            // Runs after players exist, whether they were created from a scenario or loaded from a
            // save.
            SoldierSpriteManager.InitForGame();
        }

        internal static void OnNumberOFPlayersChanged()
        {
            // The sprite manager is told first, then every player, then court characters.
            SoldierSpriteManager.OnNumberOfPlayersChanged();
            foreach (Player p in Player.Players)
            {
                p.OnPlayerAdded();
            }
            CourtCharacter.OnPlayerAdded();
        }

        public static void Update(float deltaRealTime)
        {
            // Grows even while paused, since this runs before any pause check.
            EllapsedGameTime += deltaRealTime;

            EnvironmentManager.Update();
            AmbientManager.Update(deltaRealTime);

            StackAvatar.UpdateAllViews(deltaRealTime);
            SettlementAvatar.UpdateAllViews(deltaRealTime);
            ExtBuildingAvatar.UpdateAllViews(deltaRealTime);

            SoldierModelManager.Update();
            SoldierSpriteManager.Update(deltaRealTime);

            // Projectiles are advanced only while the game is not paused. Animations are started
            // with a zero time step when paused, so they get no time advance.
            if (!GameController.IsPaused)
            {
                ProjectileManager.GraphicalUpdate(deltaRealTime);
            }

            CloudLayerHelper.Update(Camera.main, deltaRealTime);
            MarkerManager.Update(deltaRealTime);
            OneShotEffectManager.Update();
            SoundHelper.UpdateDynamicSounds();

            // The current season's lighting globals are pushed to shaders every frame.
            SeasonData.Items[(int)GameWorldController.CurrentSeason].SetShaderLightingGlobals();

            if (GameController.IsPaused)
            {
                AnimationManager.BeginUpdateAnimations(0);
            }
            else
            {
                AnimationManager.BeginUpdateAnimations(deltaRealTime);
            }
        }

        public static void LateUpdate()
        {
            // Refreshes the MapViewer created in Init, then sets the global shader properties.
            MapViewer.current.UpdateView();
            ShaderHelper.SetGlobalShaderProperties();
        }

        public static void UpdateForNewTurn()
        {
            // Reverts every temporary terrain change whose revert turn has arrived.
            UpdateTemporaryTerrainChanges();
        }

        /// <summary>
        /// Will point the camera at the capital, or if the player has no capital, at the
        /// stack of his highest ranked leader or else at one of his armies
        /// </summary>
        public static void PointCameraAtHomePositionForPlayer(Player p, bool instant)
        {
            // The target stays Vector3.zero if the player has no capital, no leader stack and no
            // stacks at all. The foreach takes only the first stack from UnitStack.OfPlayer. The
            // camera then faces Vector3.forward at distance 300.
            Vector3 target = Vector3.zero;

            if (p.Capital != null)
            {
                target = p.Capital.WorldPos;
            }
            else
            {
                Leader highestLeader = Leader.GetHighestRankedLeader(p);
                if (highestLeader != null && highestLeader.BodyguardUnit.Stack != null)
                {
                    target = highestLeader.BodyguardUnit.Stack.WorldPos;
                }
                else
                {
                    foreach (UnitStack s in UnitStack.OfPlayer(p))
                    {
                        target = s.WorldPos;
                        break;
                    }
                }
            }

            CameraController.Instance.LookAt(target, Vector3.forward, 300, instant);
        }

    }
}
