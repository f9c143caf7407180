/*
 * Loads every game data table once, before a game starts, in a fixed order that keeps loaders
 * after the ones they depend on, and lists the built-in map names. LoadDataPreGameStart guards
 * itself with a static flag, so calls from the different game start paths do nothing after the
 * first full run. GetBuiltInMapNames adds downloadable-content maps only when AppController
 * reports that content as owned.
 */
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Data_Management {
    static class DataHelper {

        /// <summary>
        /// Set only after the final loading step returns and never cleared here, so the loaded data
        /// stays in place for later calls.
        /// </summary>
        static bool preGameDataLoaded = false;

        /*
		 * In single-player games, the first call to StartGame() will call this function.
		 * In multi-player games, the first call to HostGame() and JoinGame() will call this function.
		 * In all games, the first call to ContinueLastSinglePlayerGame() or ContinueLastLANGame()
		 * will call this function.
		 */
        public static void LoadDataPreGameStart() {

            // If any loader throws (TextManager.LoadAllText does when a text asset is missing),
            // the flag stays false and the next call restarts the whole sequence from the text
            // load.
            if (!preGameDataLoaded) {
                // Load text
                TextManager.LoadAllText();

                // Load other database files
                GeneralRules.ReadData();
                SymbolSet.LoadData();
                EnvironmentItemType.ReadData();
                AnimationManager.ReadData();
                AnimSet.LoadData();
                MapResource.LoadData();
                ResourceTradeNetwork.Initialize();
                Technology.LoadData();
                CourtOffice.LoadData();
                Edict.LoadData();
                ProjectileType.LoadData();
                SoldierModel.ReadData();
                UnitType.ReadData();
                AmbientSet.ReadData();
                TerrainType.ReadData();
                TerrainAnalysis.AnalysizeTerrainTypes();
                MapGenerationData.ReadData();  // depends on TerrainType, e.g. for water type
                SettlementDescription.ReadData();
                BuildingType.ReadData();
                RandomEvent.ReadData();
                NameSet.LoadData();
                Faction.ReadData();
                EnvironmentPosManager.Load();
                Advisor.ReadData(false);
                HelpPage.ReadData(false);
                SoundManager.LoadData();
                SoundManager.Initialize();
                PortraitCache.Init();
                AIStrategy.ReadData();
                MapEncounter.LoadData();        // depends on Unit Type, Building Type
                Capability.TestNamesAndDescriptions();

                // Runs only after every table above has been read.
                Requirement.FindDataReferences();

                UnitType.OnAllDataLoaded();

                // depends on MapResource, BuildingType, UnitType:
                SoldierModel.CalculateModelData();

                // Advice history is read only when the player setting asks for it, and only after
                // Advisor.ReadData has loaded the advisor data.
                if (PlayerSettings.Instance.LoadAdviceHistory) {
                    Advisor.LoadAdviceHistory();
                }

                preGameDataLoaded = true;

            }

        }

        /// <summary>
        /// Returns a new list on each call: the two base maps always come first, then each owned
        /// DLC map in a fixed order. With both DLCs owned the list has four entries; with none it
        /// has two.
        /// </summary>
        public static List<string> GetBuiltInMapNames() {
            List<string> mapNames = new List<string>();

            mapNames.Add("@Maps/ChinaPro");

            mapNames.Add("@Maps/Warring States");

            if (AppController.HasDLC("Genghis")) {
                mapNames.Add("@Maps/Genghis Map");
            }
            if (AppController.HasDLC("Three Kingdoms")) {
                mapNames.Add("@Maps/Three Kingdoms 189");
            }

            return mapNames;
        }

    }
}
