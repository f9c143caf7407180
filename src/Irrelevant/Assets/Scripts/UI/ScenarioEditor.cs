using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Cydato;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// The scenario editor: a scenario opened on a map (new) or loaded (existing), whose
    /// factions, settlements, armies and resources are placed on the map. The faction chosen in
    /// the selector is the current player; the diplomacy and faction-details dialogs are drawn
    /// over the map while open. A tap on the map places for that faction what the mode tab places.
    /// Changes are noted until the scenario is saved; exiting with changes unsaved asks first.
    /// </summary>
    internal class ScenarioEditor : EditorBase, InputManager.ITapEventConsumer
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
        private List<Pair<string, Action>> fileMenuItems;
        // the file of a user's or workshop map that a new scenario is on, copied beside the scenario when it is saved
        private static string mapFilePath;
        private static MapResource chosenResource;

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
            // a built-in map is named as a resource, a user's map by its file (beside the scenario)
            scen.MapFileName = mapFolder.StartsWith("@") ? Path.GetFileNameWithoutExtension(mapFileName) : mapFileName;
            mapFilePath = mapFolder.StartsWith("@") ? null : Path.Combine(mapFolder, mapFileName);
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
            mapFilePath = null;
            GameWorldController.InitOnScenarioAndMapLoaded(SeasonType.Spring, null, DifficultyLevel.Normal, true);
            Open();
        }

        private static void Open()
        {
            if (instance == null)
            {
                instance = GetEditorObject().AddComponent<ScenarioEditor>();
                instance.fileMenuItems = new List<Pair<string, Action>> {
                    new Pair<string, Action>(TextManager.Translate("Save Scenario"), instance.Save),
                    new Pair<string, Action>(TextManager.Translate("Exit Editor"), instance.CloseWithSavedCheck),
                };
                instance.uiAreas.Add(new Rect(10, 10, menuButtonWidth + 10, 30 * instance.fileMenuItems.Count + 27));
                instance.uiAreas.Add(new Rect(10, 30 * instance.fileMenuItems.Count + 47, menuButtonWidth + 10, 30 * MapResource.Resources.Count + 27));
            }
            instance.enabled = true;
            instance.Reset();
            InputManager.RegisterUnityGUIArea(instance, instance.uiAreas[0]);
            InputManager.RegisterForTapEvents(instance, 30);
            EnterEditor();
            CentreCameraToMap();
            UIHelper.ShowSpriteMarkersForResources();
            Active = true;
            DataChanged = false;
            openDialog = Dialog.None;
            SetMode(EditMode.Settlement);
            chosenResource = MapResource.Resources.FirstOrDefault();
            // showing it gives each player an icon
            SEFactionSelector.Show(true);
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
            InputManager.UnregisterAll(instance);
            ExitEditor();
            // the scenario's stacks, towns and markers, with their banners and the selected army's display, go with the editor
            StackUIManager.SelectStack(null);
            GameController.ResetForEditor();
            GameWorldController.ClearForNewGame();
            MainMenu.Open();
        }

        private void CloseWithSavedCheck()
        {
            if (!DataChanged)
            {
                Close();
                return;
            }
            dialogOpen = true;
            GUIHelper.YesNoConfirmationBox(TextManager.Translate("UI ME Unsaved Warning"), ok => { dialogOpen = false; if (ok) Close(); });
        }

        private void Save()
        {
            dialogOpen = true;
            FileSelectionPanel.OpenForSave(PathConfigManager.DefaultScenarioFolder, "xml", SaveCallback, Scenario.Current.ID);
        }

        private void SaveCallback(string fileName, string folderName)
        {
            dialogOpen = false;
            if (fileName == null)
                return;
            // Scenario.LoadMap looks for a user's map beside the scenario: one from elsewhere (the workshop) is copied there
            string besideMap = Path.Combine(folderName, Scenario.Current.MapFileName);
            if (mapFilePath != null && Path.GetFullPath(mapFilePath) != Path.GetFullPath(besideMap))
                File.Copy(mapFilePath, besideMap, true);
            if (Scenario.Current.Save(Path.Combine(folderName, fileName)))
                DataChanged = false;
        }

        /// <summary>
        /// A town's screen opens on a tap on the town (its name, recruits and improvements are chosen there), and in
        /// the army mode an army of the selected faction is selected (its display recruits the kinds chosen there).
        /// Elsewhere, for the selected faction: a town where it may found one, a unit of its first combat land type
        /// (a new army), or the resource chosen in the resource list.
        /// </summary>
        bool InputManager.ITapEventConsumer.OnTap(int numDown, int button, Vector2 fingerPos)
        {
            if (numDown != 1 || (button != 0 && button != -1) || dialogOpen || openDialog != Dialog.None)
                return false;
            Player owner = GameController.CurrentPlayer;
            SPos square = UIHelper.FindSelectedSquare(fingerPos);
            if (owner == null || !SMap.Current.OnMap(square))
                return false;
            if (Settlement.GetSettlementAt(square) != null)
                UIActions.AttemptToOpenSettlement(Settlement.GetSettlementAt(square));
            else if (Mode == EditMode.Settlement && SettlementHelper.CanFoundSettlement(owner, square))
            {
                Settlement set = new Faction.FacSettlement { Hex = square, Population = 20 }.Create(owner);
                // the counter restarts at the number of towns loaded: the default name is one that no town has
                while (Settlement.Settlements.Exists(x => x != set && x.Name == set.Name))
                    set.Name = set.SettlementDescription.ScreenName + " " + ++Settlement.totalSettlementsCreated;
                if (owner.Capital == null)
                    owner.ChangeCapital(set);
                SettlementHelper.CreateAvatarIfVisible(set);
                Scenario.Current.AddSettlement(owner, square, set);
                NoteDataChanged();
            }
            else if (Mode == EditMode.Army && UnitStack.GetStackAt(square) != null && UnitStack.GetStackAt(square).Player == owner)
                StackUIManager.SelectStack(UnitStack.GetStackAt(square));
            else if (Mode == EditMode.Army)
            {
                UnitType ut = UnitType.Types.Values.FirstOrDefault(t => !t.NonCombat && !t.IsNaval && GameHelper.EraAndUnitSetSuitable(t, owner));
                if (ut != null)
                    AddUnit(owner, null, ut, square);
            }
            else if (Mode == EditMode.Resource && MapResourceInstance.GetResourceInHex(square) == null && chosenResource != null)
            {
                MapResourceInstance.Add(square, chosenResource);
                Scenario.Current.AddMapResource(chosenResource, square);
                UIHelper.ShowSpriteMarkersForResources();
                NoteDataChanged();
            }
            return true;
        }

        public static void NoteDataChanged()
        {
            DataChanged = true;
            // a town's screen changes the town at once (its buildings, its improvements): the scenario keeps it as it is
            foreach (Settlement set in Settlement.Settlements)
                Scenario.Current.AddSettlement(set.Owner, set.Square, set);
        }

        /// <summary>
        /// The resource mode shows the list of resources to choose from.
        /// </summary>
        public static void SetMode(EditMode mode)
        {
            Mode = mode;
            if (mode == EditMode.Resource)
                InputManager.RegisterUnityGUIArea(instance, instance.uiAreas[1]);
            else
                InputManager.ReleaseUnityGUIArea(instance, instance.uiAreas[1]);
        }

        public static void OnSelectedFactionChanged(Player p)
        {
            GameController.SetUIPlayer(p);
            // the HUD shows the selected faction's money and symbol: with none (the last one deleted), it goes
            CreateHUD.ShowUI(p != null);
            SEFactionSelector.SelectPlayer(p);
            if (openDialog == Dialog.Diplomacy)
                SEDiplomacyPanel.Open(p);
        }

        /// <summary>
        /// Adds the first base faction that a player may play and that is not yet in the scenario, and selects it.
        /// </summary>
        public static void AddNewFaction()
        {
            Faction baseFaction = Faction.BaseFactions.Find(f => f.PlayableByHuman() && !Player.Players.Exists(p => p.Faction.ID == f.ID));
            if (baseFaction == null)
                return;
            Player player = Scenario.CreatePlayerForFaction(new Faction(baseFaction, baseFaction.ID));
            player.SetActive();
            player.InitAferAllPlayersCreated();
            // the players before it size their relations to the new count
            GameWorldController.OnNumberOFPlayersChanged();
            Scenario.Current.AddFaction(player);
            SEFactionSelector.AddFaction(player);
            OnSelectedFactionChanged(player);
            NoteDataChanged();
        }

        /// <summary>
        /// Removes the faction, with its towns, its stacks and its icon, from the scenario. A player's Index is its place
        /// in Player.Players, so the players left are built again from the scenario, as opening it builds them, on a
        /// world cleared as leaving the editor clears it; those that had an icon keep it.
        /// </summary>
        public static void DeleteFaction(Faction faction)
        {
            List<string> shown = Player.Players.FindAll(p => !p.Eliminated).ConvertAll(p => p.Faction.ID);
            string currentID = GameController.CurrentPlayer != null ? GameController.CurrentPlayer.Faction.ID : null;
            // the towns placed later keep on counting from it, so that none takes a default name a town has had
            int settlementsCreated = Settlement.totalSettlementsCreated;
            Scenario.Current.RemoveFaction(faction);
            StackUIManager.SelectStack(null);
            GameController.ResetForEditor();
            GameWorldController.ClearForNewGame();
            Scenario.CreateAllFactions(Scenario.Current, false);
            Settlement.totalSettlementsCreated = settlementsCreated;
            foreach (Player p in Player.Players.FindAll(x => shown.Contains(x.Faction.ID)))
                p.SetActive();
            GameWorldController.FogOfWarChanged();
            UIHelper.ShowSpriteMarkersForResources();
            SEFactionSelector.ClearModeIcons();
            // the row is rebuilt from the players, none of its icons selected
            SEFactionSelector.Show(true);
            Player current = Player.Players.Find(p => p.Faction.ID == currentID && !p.Eliminated);
            OnSelectedFactionChanged(current ?? Player.Players.Find(p => !p.Eliminated));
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

        private void DoResourceList()
        {
            SetGuiStyles();
            Rect area = uiAreas[1];
            GUI.Box(area, TextManager.Translate("UI SE Resources"));
            for (int i = 0; i < MapResource.Resources.Count; i++)
            {
                MapResource mr = MapResource.Resources[i];
                if (GUI.Button(new Rect(area.x + 5, area.y + 30 + 30 * i, menuButtonWidth, 25), mr.ScreenName, mr == chosenResource ? selectedButtonStyle : normalButtonStyle))
                    chosenResource = mr;
            }
        }

        void OnGUI()
        {
            if (!Active || UIManager.CurrentScreen != UIManager.Screen.ScenarioEditor)
                return;
            GUIHelper.OnGUI();
            if (openDialog == Dialog.None)
            {
                if (!dialogOpen)
                    DoMenu(0, TextManager.Translate("File Actions"), fileMenuItems);
                if (!dialogOpen && Mode == EditMode.Resource)
                    DoResourceList();
                return;
            }
            Rect area = new Rect(Screen.width / 2 - 300, Screen.height / 2 - 250, 600, 500);
            bool done = openDialog == Dialog.Diplomacy ? SEDiplomacyPanel.Display(area) : CharacterEditorPanel.Display(area);
            if (done)
                openDialog = Dialog.None;
        }
    }
}
