using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Editors;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// The scenario editor: a scenario opened on a map (new) or loaded (existing), whose
    /// factions, settlements, armies and resources are placed on the map. The faction chosen in
    /// the selector is the current player; the diplomacy and faction-details dialogs are drawn
    /// over the map while open. Changes are noted until the scenario is saved.
    /// </summary>
    internal class ScenarioEditor : EditorBase
    {
        public enum EditMode
        {
            Settlement,
            Army,
            Resource,
        }

        private enum Dialog
        {
            None,
            Diplomacy,
            FactionDetails,
        }

        private static ScenarioEditor instance;
        private static Dialog openDialog;
        private static GUIStyle styleOutlinedBox;
        private static GUIStyle styleNoBackgroundIcon;

        public static EditMode Mode { get; private set; }
        public static bool DataChanged { get; private set; }
        public static bool Active { get; private set; }

        public static GUIStyle StyleOutlinedBox
        {
            get
            {
                if (styleOutlinedBox == null)
                    styleOutlinedBox = new GUIStyle(GUI.skin.box);
                return styleOutlinedBox;
            }
        }

        public static GUIStyle StyleNoBackgroundIcon
        {
            get
            {
                if (styleNoBackgroundIcon == null)
                    styleNoBackgroundIcon = new GUIStyle();
                return styleNoBackgroundIcon;
            }
        }

        /// <summary>
        /// The scenarios that can be opened: the player's own, then the workshop's.
        /// </summary>
        public static List<FileSelectionPanel.FileSection> GetScenariosSectionsForLoading()
        {
            var sections = new List<FileSelectionPanel.FileSection>();
            sections.Add(new FileSelectionPanel.FileSection(PathConfigManager.DefaultScenarioFolder, "xml",
                TextManager.Translate("UI FS User Files"), FileLocation.Local));
            IWorkshopInterface workshop = BackEndManager.GetWorkshopInterface();
            if (workshop != null)
            {
                sections.Add(new FileSelectionPanel.FileSection(workshop.GetSingleFileDownloadedItems("Scenario", "xml"),
                    TextManager.Translate("UI FS Workshop Items"), FileLocation.Workshop));
            }
            return sections;
        }

        /// <summary>
        /// A new scenario, with no factions yet, on the chosen map (a file, or a "@Maps" resource).
        /// </summary>
        public static void OpenForNew(string mapFileName, string mapFolder)
        {
            SMap map;
            if (mapFolder.StartsWith("@"))
                map = SMap.LoadFromBinaryResource(mapFolder.Substring(1) + "/" + Path.GetFileNameWithoutExtension(mapFileName));
            else
                map = new SMap(Path.Combine(mapFolder, mapFileName));
            if (SMap.Current != null)
                SMap.Current.Dispose();
            SMap.SetCurrent(map);

            Scenario scen = new Scenario(Path.GetFileNameWithoutExtension(mapFileName));
            scen.MapFileName = Path.GetFileNameWithoutExtension(mapFileName);
            Scenario.MakeCurrent(scen, null);

            GameController.ResetForEditor();
            GameWorldController.InitForNewMap(SeasonType.Spring);
            GameData.SetCurrentFromScenario(scen);
            GameWorldController.ClearForNewGame();
            GameWorldController.InitForNewGame();
            Open();
        }

        public static void OpenForExisting(string fileName, string folder)
        {
            string path = string.IsNullOrEmpty(folder) ? fileName : Path.Combine(folder, fileName);
            Scenario scen = Scenario.LoadAndMakeCurrent(path, FileSelectionPanel.LastSelectedFileLocation);
            if (scen == null)
            {
                MyDebug.Error("Scenario", "Unable to open scenario " + path);
                return;
            }
            scen.LoadMap();
            GameWorldController.InitOnScenarioAndMapLoaded(SeasonType.Spring, null, DifficultyLevel.Normal, true);
            Open();
        }

        private static void Open()
        {
            if (instance == null)
                instance = GetEditorObject().AddComponent<ScenarioEditor>();
            instance.enabled = true;
            EnterEditor();
            CentreCameraToMap();
            Active = true;
            DataChanged = false;
            openDialog = Dialog.None;
            Mode = EditMode.Settlement;
            SEFactionSelector.Show(true);
            foreach (Player p in Player.Players)
                SEFactionSelector.AddFaction(p);
            if (Player.Players.Count > 0)
                OnSelectedFactionChanged(Player.Players[0]);
            UIManager.MapDisplayEnabled = true;
            UIManager.ChangeScreen(UIManager.Screen.ScenarioEditor);
        }

        public static void Close()
        {
            Active = false;
            openDialog = Dialog.None;
            SEFactionSelector.Show(false);
            if (instance != null)
                instance.enabled = false;
            ExitEditor();
        }

        public static void NoteDataChanged()
        {
            DataChanged = true;
        }

        public static void SetMode(EditMode mode)
        {
            Mode = mode;
        }

        public static void OnSelectedFactionChanged(Player p)
        {
            GameController.SetUIPlayer(p);
            SEFactionSelector.SelectPlayer(p);
            if (openDialog == Dialog.Diplomacy)
                SEDiplomacyPanel.Open(p);
        }

        /// <summary>
        /// Adds the first base faction that is not yet in the scenario and selects it.
        /// </summary>
        public static void AddNewFaction()
        {
            Faction baseFaction = Faction.BaseFactions.Find(f => !Player.Players.Exists(p => p.Faction.ID == f.ID));
            if (baseFaction == null)
                return;
            Player player = Scenario.CreatePlayerForFaction(new Faction(baseFaction, baseFaction.ID));
            player.SetActive();
            player.InitAferAllPlayersCreated();
            Scenario.Current.AddFaction(player);
            SEFactionSelector.AddFaction(player);
            OnSelectedFactionChanged(player);
            NoteDataChanged();
        }

        /// <summary>
        /// Removes the faction, with its stacks, from the scenario.
        /// </summary>
        public static void DeleteFaction(Faction faction)
        {
            Player player = Player.Players.Find(p => p.Faction == faction);
            Scenario.Current.Factions.Remove(faction);
            if (player != null)
            {
                foreach (UnitStack st in UnitStack.Stacks.FindAll(s => s.Player == player))
                    st.Destroy();
                Player.Players.Remove(player);
            }
            SEFactionSelector.ClearModeIcons();
            if (GameController.CurrentPlayer == player)
                OnSelectedFactionChanged(Player.Players.Count > 0 ? Player.Players[0] : null);
            NoteDataChanged();
        }

        public static void AddUnit(Player owner, Settlement set, UnitType ut, SPos hex)
        {
            GameUnit gu = StackHelper.CreateUnit(owner, hex, ut, set != null ? set.UniqueID : -1);
            if (gu == null)
                return;
            Scenario.Current.AddUnit(owner, hex, gu);
            NoteDataChanged();
        }

        public static void RemoveUnit(GameUnit unit)
        {
            unit.OwningPlayer.Faction.RemoveUnit(unit);
            UnitStack st = unit.Stack;
            if (st != null)
            {
                st.RemoveUnit(unit, true);
                if (st.NumUnits == 0 && !st.InGarrison)
                    st.Destroy();
            }
            NoteDataChanged();
        }

        /// <summary>
        /// After the faction's start techs changed: the current player holds again exactly the
        /// faction's capabilities and start techs.
        /// </summary>
        public static void ResetTechAndCapabilitiesForPlayer()
        {
            Player p = GameController.CurrentPlayer;
            p.TechManager.Tech.Clear();
            p.Capabilities.Clear();
            p.Capabilities.AddList(p.Faction.Capabilities);
            foreach (Technology t in p.Faction.GetTechForEra(p, p.Faction.StartingEra))
                p.TechManager.AddTechnology(t, TechManager.InventionRecord.InventionMethod.Start);
            NoteDataChanged();
        }

        public static void OpenDiplomacyWindow()
        {
            if (GameController.CurrentPlayer == null)
                return;
            SEDiplomacyPanel.Open(GameController.CurrentPlayer);
            openDialog = Dialog.Diplomacy;
        }

        /// <summary>
        /// Edits the leader of the current faction, when it has one.
        /// </summary>
        public static void OpenFactionDetails()
        {
            Player p = GameController.CurrentPlayer;
            if (p == null)
                return;
            Leader leader = Leader.GetFactionLeader(p);
            if (leader == null)
                return;
            CharacterEditorPanel.OpenForEdit(leader);
            openDialog = Dialog.FactionDetails;
        }

        public static void ReturnFromMapEditor()
        {
            MapEditor.CloseImmediate();
            CentreCameraToMap();
            UIManager.ChangeScreen(UIManager.Screen.ScenarioEditor);
        }

        void OnGUI()
        {
            if (!Active || openDialog == Dialog.None)
                return;
            Rect area = new Rect(Screen.width / 2 - 300, Screen.height / 2 - 250, 600, 500);
            bool done = openDialog == Dialog.Diplomacy ? SEDiplomacyPanel.Display(area) : CharacterEditorPanel.Display(area);
            if (done)
                openDialog = Dialog.None;
        }
    }
}
