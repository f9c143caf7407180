using System;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// Everything needed to start a new game, chosen on the faction select screen (and in
    /// multiplayer sent from the host to every player, who all build the same game from it): a
    /// scenario, or a custom game on a generated map (size, climate set, style and seed) or on the
    /// map already loaded ("Custom"), with the factions included, the player's own faction, the
    /// difficulty and the turn limit.
    /// </summary>
    [Serializable]
    public class GameSetupData
    {
        public const string CustomMap = "Custom";

        public string ScenarioName;
        public DifficultyLevel Difficulty;
        public int TurnLimit;
        public int StartingEra { get; set; }
        public string PlayerFactionID { get; set; }
        public List<string> IncludedFactionIDs { get; set; }
        public string MapSizeID;
        public string ClimateSetID;
        public string MapStyleID;
        public int Seed;
        /// <summary>The human players of a multiplayer game and the faction each plays.</summary>
        public List<PlayerContactInfo> ContactDetails = new List<PlayerContactInfo>();
        public List<string> ContactFactionIDs = new List<string>();
        /// <summary>The seed of GameController.GameRandom in a multiplayer game, drawn by the host, so every player draws the same.</summary>
        public int GameRandomSeed;
        /// <summary>In a multiplayer custom game on a map of the host's own (a file or a workshop item), the map (SMap.CompressMap), which the others may not have.</summary>
        public byte[] CompressedMap;

        private GameSetupData(DifficultyLevel difficulty, int turns)
        {
            Difficulty = difficulty;
            TurnLimit = turns;
            IncludedFactionIDs = new List<string>();
        }

        public static GameSetupData CreateForScenario(string scenarioName, DifficultyLevel difficulty, int turns)
        {
            return new GameSetupData(difficulty, turns) { ScenarioName = scenarioName };
        }

        public static GameSetupData CreateForCustomGame(DifficultyLevel difficulty, int turns)
        {
            return new GameSetupData(difficulty, turns);
        }

        public void SetMapConstructionData(string mapSize, string climateSet, string mapStyle, int seed)
        {
            MapSizeID = mapSize;
            ClimateSetID = climateSet;
            MapStyleID = mapStyle;
            Seed = seed;
        }

        /// <summary>
        /// Builds the world and its players from this setup; the game is then ready to begin.
        /// </summary>
        public void SetupGame()
        {
            if (ContactDetails.Count > 0)
                GameController.GameRandom = new Cydato.FastRandom(GameRandomSeed);
            if (ScenarioName != null)
                SetupScenario();
            else
                SetupCustom();

            GameData.Current.DifficultyLevel = Difficulty;
            GameData.Current.TurnLimit = TurnLimit;

            for (int i = 0; i < ContactDetails.Count && i < ContactFactionIDs.Count; ++i)
            {
                Player p = Player.Players.Find(x => x.Faction.ID == ContactFactionIDs[i]);
                if (p == null)
                    continue;
                p.IsHuman = true;
                p.IsLocal = ContactDetails[i].IsLocalPlayer();
                p.ContactDetails = ContactDetails[i];
                ContactDetails[i].PlayerIndex = p.Index;
            }
        }

        private void SetupScenario()
        {
            Scenario scen = Scenario.Current;
            // The faction select screen names the scenario by its display name, as GameData does.
            if (scen == null || scen.Name != ScenarioName)
                scen = Scenario.LoadFromSimpleName(ScenarioName);
            scen.LoadMap();
            GameWorldController.InitOnScenarioAndMapLoaded(SeasonType.Spring, LocalFactionID(), Difficulty);
        }

        /// <summary>
        /// The faction of this machine's player: in a multiplayer game the one its member chose, as
        /// PlayerFactionID is the host's.
        /// </summary>
        private string LocalFactionID()
        {
            int i = PlayerContactInfo.FindLocalPlayerIdx(ContactDetails);
            return i >= 0 && i < ContactFactionIDs.Count ? ContactFactionIDs[i] : PlayerFactionID;
        }

        private void SetupCustom()
        {
            if (MapSizeID != CustomMap)
            {
                MapGenerationData.MapSize size = MapGenerationData.StandardMapSizes.Find(x => x.ID == MapSizeID);
                MapGenerationData.ClimateSet climates = MapGenerationData.ClimateSets.Find(x => x.ID == ClimateSetID);
                MapGenerationData.MapType style = MapGenerationData.MapTypes.Find(x => x.ID == MapStyleID);
                SMap map = MapGenerator.GenerateMap(size.Width, size.Height, climates, style, Seed, false).Map;
                if (SMap.Current != null)
                    SMap.Current.Dispose();
                SMap.SetCurrent(map);
            }

            GameController.ResetForNewGame();
            GameWorldController.InitForNewMap(SeasonType.Spring);
            GameData.CreateForCustom();
            GameData.Current.StartingEra = StartingEra;
            GameWorldController.ClearForNewGame();
            // the map's resources, drawn as a scenario's random resources are
            MapResourceInstance.GenerateRandom();

            foreach (string id in IncludedFactionIDs)
            {
                Faction baseFaction = Faction.GetFromID(id);
                if (baseFaction == null)
                {
                    MyDebug.Error("Setup", "Unknown faction " + id);
                    continue;
                }
                Faction f = new Faction(baseFaction, id);
                f.StartingEra = StartingEra;
                Scenario.CreatePlayerForFaction(f).SetActive();
            }
            // With none of the factions known no players are made, and no game begins.
            if (Player.Players.Count == 0)
                return;
            Scenario.EnsurePeasantRebelAndBanditFactions(StartingEra);
            foreach (Player p in Player.Players)
                p.InitAferAllPlayersCreated();
            // As in a scenario: with fog of war off, every player knows every other from the start.
            if (!PlayerSettings.Instance.fogOfWar)
                foreach (Player p in Player.Players)
                    p.Relations.MakeAllPlayersKnown();
            PlaceStarts();

            Player human = Player.Players.Find(x => x.Faction.ID == LocalFactionID()) ?? Player.Players.Find(x => IncludedFactionIDs.Contains(x.Faction.ID));
            human.IsHuman = true;

            GameWorldController.InitForNewGame();
            MapEncounterInstance.GenerateRandom();
            GameWorldController.PointCameraAtHomePositionForPlayer(human, true);
        }

        /// <summary>
        /// The generated map holds no starts: each included faction gets a settlement of the
        /// lowest type on the best site of a block of the map for farmers, or for herders (as the
        /// custom map screen counts the map's places for players), a good one where there is one,
        /// as far as can be from the others already placed (the first drawn from the seed), with
        /// 20 people (as a town placed in the editor) and one combat unit in it.
        /// </summary>
        private void PlaceStarts()
        {
            Random rand = new Random(Seed);
            SMap map = SMap.Current;
            BitArray allowed = SettlementMapHelper.GetLocationsAllowedByTerrain(map);
            foreach (Player p in Player.Players.FindAll(x => IncludedFactionIDs.Contains(x.Faction.ID)))
            {
                bool herders = !p.Capabilities.Has(CapabilityType.Agriculture) && p.Capabilities.Has(CapabilityType.Pastoralism);
                List<SPos> sites = SettlementMapHelper.GetBestLocationInEachBlock(allowed, map, 4, herders).FindAll(s => SettlementHelper.CanFoundSettlement(p, s));
                List<SPos> good = sites.FindAll(s => SettlementMapHelper.ScoreLocation(s, map, herders) >= 10);
                if (good.Count > 0)
                    sites = good;
                if (sites.Count == 0)
                {
                    MyDebug.Error("Setup", "No site for " + p.Faction.ID);
                    continue;
                }
                SPos home = sites[rand.Next(sites.Count)];
                int best = -1;
                foreach (SPos s in sites)
                {
                    int d = int.MaxValue;
                    foreach (Settlement set in Settlement.Settlements)
                        d = Math.Min(d, s.Distance(set.Square));
                    if (Settlement.Settlements.Count > 0 && d > best)
                    {
                        best = d;
                        home = s;
                    }
                }
                SettlementMapHelper.RemoveLocationsCloseToExisting(allowed, map, new List<SPos> { home });
                p.Faction.Settlements.Add(new Faction.FacSettlement { Hex = home, Population = 20 });
                foreach (UnitType ut in UnitType.Types.Values)
                    if (!ut.NonCombat && !ut.IsNaval && GameHelper.EraAndUnitSetSuitable(ut, p))
                    {
                        Faction.Force force = new Faction.Force { Hex = home };
                        force.Units.Add(new Faction.Unit { TypeName = ut.ID });
                        p.Faction.Forces.Add(force);
                        break;
                    }
                // As in a scenario's starts: the faction leader leads the first unit and, with the
                // royal court, two courtiers wait at court for an office.
                string family, given;
                if (p.Faction.Forces.Count > 0)
                {
                    CharacterHelper.GetUnusedRandomName(p, out family, out given, false);
                    p.Faction.Forces[0].Units[0].Leader = new Faction.LeaderData { FirstName = given, LastName = family, FactionLeader = true };
                }
                for (int i = 0; i < 2 && GameData.Current.UseRoyalCourt; i++)
                {
                    CharacterHelper.GetUnusedRandomName(p, out family, out given, false);
                    p.Faction.CourtCharacters.Add(new Faction.FacCourtCharacter { FirstName = family, LastName = given, Role = CourtCharacter.CharacterRole.Courtier,
                        AgeInYears = 30 + 5 * i, PortraitType = GraphicsHelpers.PortraitType.General, PortraitIndex = i + 1 });
                }
                Scenario.CreateItemsForPlayer(p);
            }
            foreach (Settlement set in Settlement.Settlements)
            {
                set.PopManager.UpdateFoodProductionHexes();
                set.TradeManager.CheckNewOutgoingRoutes();
            }
            UnrestManager.UpdateAll();
        }
    }
}
