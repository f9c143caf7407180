/*
 * Builds and shows the front-end menu where the player picks a campaign, a custom game, a
 * multiplayer save or a user scenario. Open rebuilds the static menuActions list from unlock
 * progress, owned DLC and the scenario files on disk, then switches the screen. When that screen
 * opens, the ScreenOpening handler copies the list into the label and button slots by index.
 * Clicks and tooltips map a button back to its slot index to find the entry. Init has to run
 * first: it loads the panels, finds the widgets inside them and subscribes to UIManager, in that
 * order.
 */
using Custom.NGUI;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd {
    public class GameTypeSelectionScreen {
        #region Fields
        /// <summary>
        /// Set once in Init from the owned-DLC string and never recomputed. It picks the 12-slot
        /// two-column prefab over the 6-slot one and is the only route by which DLC campaigns are
        /// added in Open.
        /// </summary>
        static bool twoColumnLayout;
        static bool initialized;
        /// <summary>
        /// True while this screen's panels are shown. It stops repeated screen events from showing
        /// or hiding twice, and makes Open do nothing while the menu is already up.
        /// </summary>
        static bool open;
        /// <summary>
        /// Flag from the most recent Open. Handlers pass it on to the next screen, and it decides
        /// whether Load Game is added and whether Life of Genghis Khan is left out.
        /// </summary>
        static bool openedForMP;

        static GameObject centerPanel;
        static GameObject menuPanel;
        static GameObject bottomButtonPanel;

        static UIButton[] menuButtons;

        static UIButton backButton;

        static UILabel[] menuLabels;
        /// <summary>
        /// The prefab's own label colour, taken in InitComponents so that enabled entries can get
        /// it back after an earlier gray.
        /// </summary>
        static Color menuLabelColor;

        /// <summary>
        /// One menu entry. Its position in menuActions is the slot index it occupies in menuButtons
        /// and menuLabels.
        /// </summary>
        class MenuAction {
            public enum Item {
                GrandCampaign,
                WarringStatesCampaign,
                CustomGame,
                LoadGame,
                LoadScenario,
                TimeOfTheMongolsCampaign,
                LifeOfGenghisKhanCampaign,
                ThreeKingdomsCampaign,
            };
            public Item Action;
            public string Text;
            public string Tooltip;
            /// <summary>
            /// A disabled entry is drawn gray and ignores clicks, but it still shows its tooltip.
            /// </summary>
            public bool Enabled;

            public MenuAction(Item ac, string text, string tt, bool enabled=true) {
                Action = ac;
                Text = text;
                Tooltip = tt;
                Enabled = enabled;
            }
        };

        /// <summary>
        /// Rebuilt on each Open. A null entry hides its slot. The list may have no more entries
        /// than there are slots (6 or 12), since SetLabelButtons indexes the slot arrays by entry
        /// position.
        /// </summary>
        static List<MenuAction> menuActions = new List<MenuAction>();
        #endregion

        #region Methods
        /// <summary>
        /// When the menu is already open the call does nothing, and openedForMP keeps its earlier
        /// value.
        /// </summary>
        public static void Open(bool multiplayer) {
            if (!initialized) {
                Init();
            }
            if (!open) {
                openedForMP = multiplayer;

                menuActions.Clear();

                menuActions.Add(new MenuAction(MenuAction.Item.GrandCampaign, TextManager.Translate("FE Game Grand Campaign"), TextManager.Translate("Grand Campaign Desc"), true));
                if (AppController.ScenarioEnabled("Warring States 407")) {
                    bool enabled = true;

                    // Unless every faction is unlocked, the campaign is added locked until the
                    // stored best turn reaches TurnsToUnlockCampaign. A missing key counts as turn
                    // 0. For example, with a limit of 50 and a best turn of 30, the entry is gray
                    // and carries the formatted locked tooltip.
                    if (!PlayerSettings.Instance.AllFactionsUnlocked) {
                        int bestTurn = 0;
                        if (PlayerPrefs.HasKey("MaxTurnReached")) {
                            bestTurn = PlayerPrefs.GetInt("MaxTurnReached");
                        }

                        if (bestTurn < Irrelevant.Assets.Scripts.CoreGame.Rules.GeneralRules.TurnsToUnlockCampaign) {
                            enabled = false;
                        }
                    }

                    string tt = enabled ? TextManager.Translate("Warring States 407 Desc") : TextManager.TranslateFormatted("TT FE Campaign Locked", Irrelevant.Assets.Scripts.CoreGame.Rules.GeneralRules.TurnsToUnlockCampaign);

                    menuActions.Add(new MenuAction(MenuAction.Item.WarringStatesCampaign, TextManager.Translate("FE Game Warring States 407"), tt, enabled));
                }

                menuActions.Add(new MenuAction(MenuAction.Item.CustomGame, TextManager.Translate("FE Game Custom Game"), TextManager.Translate("Custom Game Desc"), true));
                // Load Game is offered only in multiplayer. It is enabled only when the LAN save
                // folder holds at least one .oesave file.
                if (openedForMP) {
                    bool enabled = Directory.GetFiles(PathConfigManager.LANSaveGameFolder, "*.oesave").Length > 0;
                    menuActions.Add(new MenuAction(MenuAction.Item.LoadGame, TextManager.Translate("FE Load"), TextManager.Translate("TT MP Load Game Menu"), enabled));
                }

                bool foundScens = false;
                // Any exception while listing the default scenario folder, such as a missing
                // folder, leaves foundScens false.
                try {
                    string[] scens = Directory.GetFiles(PathConfigManager.DefaultScenarioFolder, "*.xml");
                    foundScens = scens.Length > 0;
                }
                catch {

                }

                // Scenario files downloaded through the workshop interface count as found as well,
                // when that interface exists.
                var wi = BackEndManager.GetWorkshopInterface();
                if (wi != null) {
                    var files = wi.GetSingleFileDownloadedItems("Scenario", "xml");
                    if (files.Count > 0) {
                        foundScens = true;
                    }
                }

                // The entry appears if scenarios were found or TextAvailable returns true. In the
                // second case with no files it is added disabled, because Enabled is foundScens.
                // ScenarioEnabled gates it as well.
                if (foundScens || AppController.TextAvailable(new System.DateTime(2017, 12, 19))) {
                    if (AppController.ScenarioEnabled(string.Empty)) {
                        menuActions.Add(new MenuAction(MenuAction.Item.LoadScenario, TextManager.Translate("FE Load User Scenario"), TextManager.Translate("TT MP Load User Scenario"), foundScens));
                    }
                }

                // Padding with nulls up to 6 entries means the DLC campaigns always start at index
                // 6, the seventh slot, however many base entries came before. The nulls hide the
                // unused slots in between. For example, Grand, Warring States and Custom give 3
                // entries, so 3 nulls follow and Three Kingdoms lands at index 6.
                if (twoColumnLayout) {
                    while (menuActions.Count < 6) {
                        menuActions.Add(null);
                    }

                    if (AppController.HasDLC("Three Kingdoms")) {
                        var tt = TextManager.Translate("Three Kingdoms Desc");
                        menuActions.Add(new MenuAction(MenuAction.Item.ThreeKingdomsCampaign, TextManager.Translate("FE Game Three Kingdoms"), tt, true));
                    }
                    if (AppController.HasDLC("Genghis")) {
                        var tt = TextManager.Translate("Time Of The Mongols Desc");
                        menuActions.Add(new MenuAction(MenuAction.Item.TimeOfTheMongolsCampaign, TextManager.Translate("FE Game Time of the Mongols"), tt, true));

                        // Life of Genghis Khan is offered only in single-player.
                        if (!openedForMP) {
                            var tt2 = TextManager.Translate("Life of Genghis Khan Desc");
                            menuActions.Add(new MenuAction(MenuAction.Item.LifeOfGenghisKhanCampaign, TextManager.Translate("FE Game Life of Genghis Khan"), tt2, true));
                        }
                    }
                }

                // Open never touches the widgets itself. The list is copied to them in
                // UIManager_ScreenOpening when FE_GameTypeSelect opens.
                UIManager.ChangeScreen(UIManager.Screen.FE_GameTypeSelect);
            }
        }

        /// <summary>
        /// twoColumnLayout must be set before LoadPrefabs and InitComponents, because both branch
        /// on it. InitComponents searches the panels that LoadPrefabs has just attached, so that
        /// order matters too.
        /// </summary>
        public static void Init() {
            twoColumnLayout = AppController.GetOwnedDLCString().Length > 0;

            LoadPrefabs();
            InitComponents();
            LinkToEvents();

            initialized = true;
        }

        static void LinkToEvents() {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        static void LoadPrefabs() {
            if (twoColumnLayout) {
                string menuPath = "UI/Panels/UI_FrontEnd/Panel_BottomFE_ButtonsSinglePlayer2Columns";
                menuPanel = CreateHUD.LoadAndAttachPanel(menuPath, CreateHUD.anchor_CC);
            }
            else {
                string menuPath = "UI/Panels/UI_FrontEnd/Panel_BottomFE_ButtonsSinglePlayer";
                menuPanel = CreateHUD.LoadAndAttachPanel(menuPath, CreateHUD.anchor_CC);
            }

            string centerPath = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo";
            // A different logo panel is loaded when AppController asks for the Chinese logo.
            if (AppController.UseChineseLogo()) {
                centerPath = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo_Chinese";
            }
            centerPanel = CreateHUD.LoadAndAttachPanel(centerPath, CreateHUD.anchor_CC);

            // The bottom button panel comes from the faction-select folder and is anchored to the
            // bottom right. Its buttons are reassigned in InitComponents.
            string bottomButtonPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_BottomButtons";
            bottomButtonPanel = CreateHUD.LoadAndAttachPanel(bottomButtonPath, CreateHUD.anchor_BR);

        }

        static void InitComponents() {
            if (twoColumnLayout) {
                menuButtons = new UIButton[12];
                menuLabels = new UILabel[12];

                // In the two-column prefab, each button is searched for under its label. "LabelN"
                // is paired with "Image Button N" for N from 1 to 12.
                for (int i = 0; i < menuButtons.Length; i++) {
                    int num = i + 1;
                    string lName = "Label" + num;
                    menuLabels[i] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, lName);


                    string bName = "Image Button" + num;
                    menuButtons[i] = ObjectHelper.GetComponentInChild<UIButton>(menuLabels[i].gameObject, bName);
                }
            }
            else {
                menuButtons = new UIButton[6];
                menuLabels = new UILabel[6];

                menuButtons[0] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button1");
                menuButtons[1] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button2");
                menuButtons[2] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button3");
                menuButtons[3] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button4");
                menuButtons[4] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button5");
                menuButtons[5] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button6");

                menuLabels[0] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label1");
                menuLabels[1] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label2");
                menuLabels[2] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label3");
                menuLabels[3] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label4");
                menuLabels[4] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label5");
                menuLabels[5] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label6");
            }
            // The first label's colour serves as the normal colour for every slot.
            menuLabelColor = menuLabels[0].color;

            // The panel's PlayGame button is relabelled as Back and used as the back button, while
            // the panel's own Back button is hidden.
            backButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button PlayGame");
            ObjectHelper.GetComponentInChild<UILabel>(backButton.gameObject).text = TextManager.Translate("FE Back");
            var backButton2 = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Back");
            NGUITools.SetActive(backButton2.gameObject, false);

            // Every slot gets click and tooltip listeners once, here. The entry a click refers to
            // is looked up at event time, so rebuilding menuActions needs no re-wiring.
            for (int i = 0; i < menuButtons.Length; i++) {
                EventListenerEx.Get(menuButtons[i].gameObject).onClick += MenuButtonHandler;
                EventListenerEx.Get(menuButtons[i].gameObject).onTooltip += MenuButtonTTHandler;

                menuLabels[i].gameObject.AddComponent<ButtonColorHelper>();
            }
            EventListenerEx.Get(backButton.gameObject).onClick += BackButtonHandler;
        }

        /// <summary>
        /// Pushes menuActions into the slots by index. Null entries and every slot past the end of
        /// the list are hidden. Disabled entries are drawn gray and enabled ones get menuLabelColor
        /// back.
        /// </summary>
        static void SetLabelButtons() {
            for (int i = 0; i < menuActions.Count; i++) {
                if (menuActions[i] == null) {
                    NGUITools.SetActive(menuButtons[i].gameObject, false);
                    NGUITools.SetActive(menuLabels[i].gameObject, false);
                    continue;
                }

                menuLabels[i].text = menuActions[i].Text;

                NGUITools.SetActive(menuButtons[i].gameObject, true);
                NGUITools.SetActive(menuLabels[i].gameObject, true);

                menuLabels[i].color = menuActions[i].Enabled ? menuLabelColor : Color.gray;
            }

            for (int i = menuActions.Count; i < menuButtons.Length; i++) {
                NGUITools.SetActive(menuButtons[i].gameObject, false);
                NGUITools.SetActive(menuLabels[i].gameObject, false);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Runs on every screen change. Entering FE_GameTypeSelect shows and fills the panels once,
        /// and entering any other screen while open hides them.
        /// </summary>
        static void UIManager_ScreenOpening(UIManager.Screen next) {
            if (next == UIManager.Screen.FE_GameTypeSelect) {
                if (!open) {
                    EnablePanels(true);

                    // The map display is turned off while this menu is shown.
                    UIManager.MapDisplayEnabled = false;

                    // Slots are refreshed on each opening because Open may have rebuilt the list
                    // since the last time.
                    SetLabelButtons();

                    open = true;
                }
            }
            else if (open) {
                EnablePanels(false);

                open = false;
            }
        }

        static void BackButtonHandler(GameObject go) {
            Sound2D.PlayUI("Cancel");
            UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
        }

        static void MenuButtonHandler(GameObject go) {
            // The clicked object is mapped back to its slot index. An unknown object (-1) or a
            // slot past the end of the list is ignored.
            int selection = Array.FindIndex(menuButtons, x => x.gameObject == go);
            if (selection == -1 || selection >= menuActions.Count) {
                return;
            }

            // Clicking a disabled entry does nothing, and plays no sound.
            if (!menuActions[selection].Enabled) {
                return;
            }

            switch (menuActions[selection].Action) {
                case MenuAction.Item.GrandCampaign:
                    Sound2D.PlayUI("DefaultButton");
                    BeginCampaign("Grand Campaign");
                    break;
                case MenuAction.Item.WarringStatesCampaign:
                    Sound2D.PlayUI("DefaultButton");
                    BeginCampaign("Warring States 407");
                    break;
                case MenuAction.Item.TimeOfTheMongolsCampaign:
                    Sound2D.PlayUI("DefaultButton");
                    BeginCampaign("Time of The Mongols");
                    break;
                case MenuAction.Item.LifeOfGenghisKhanCampaign:
                    Sound2D.PlayUI("DefaultButton");
                    BeginCampaign("Life of Genghis Khan");
                    break;
                case MenuAction.Item.ThreeKingdomsCampaign:
                    Sound2D.PlayUI("DefaultButton");
                    BeginCampaign("Three Kingdoms 189");
                    break;
                case MenuAction.Item.CustomGame:
                    Sound2D.PlayUI("DefaultButton");
                    // The custom game screen receives the same multiplayer flag.
                    CustomMapScreen.Open(openedForMP);
                    break;
                case MenuAction.Item.LoadGame:
                    Sound2D.PlayUI("DefaultButton");
                    LoadMPGameHandler();
                    break;
                case MenuAction.Item.LoadScenario:
                    Sound2D.PlayUI("DefaultButton");
                    LoadScenarioHandler();
                    break;
            }
        }
        /// <summary>
        /// When show is false, the tooltip is hidden whatever the slot. Disabled entries still show
        /// theirs, so the locked-campaign text explains why the entry is gray.
        /// </summary>
        static void MenuButtonTTHandler(GameObject go, bool show) {
            if (!show) {
                OETooltip.Hide();
                return;
            }

            int selection = Array.FindIndex(menuButtons, x => x.gameObject == go);
            if (selection == -1 || selection >= menuActions.Count) {
                return;
            }

            OETooltip.ShowText(menuActions[selection].Tooltip);
        }

        /// <summary>
        /// Campaigns are opened by scenario name from built-in resources, carrying the multiplayer
        /// flag.
        /// </summary>
        static void BeginCampaign(string campaignName) {
            FactionSelectScreen.Open(campaignName, openedForMP, FileLocation.Resource);
        }

        static void LoadMPGameHandler() {
            FileSelectionPanel.OpenForLoad(PathConfigManager.LANSaveGameFolder, "oesave", LoadMPGameCallback);
        }
        /// <summary>
        /// A null fileName means the selection was cancelled. The name is joined to the LAN save
        /// folder and loaded as multiplayer.
        /// </summary>
        static void LoadMPGameCallback(string fileName, string folderName) {
            if (fileName == null) {
                return;
            }

            string filePath = Path.Combine(PathConfigManager.LANSaveGameFolder, fileName);

            LoadingTransitionPanel.LoadGame(filePath, true);
        }


        static void LoadScenarioHandler() {
            var fss = ScenarioEditor.GetScenariosSectionsForLoading();
            FileSelectionPanel.OpenForLoadMultiSet(fss, LoadScenarioCallback);
        }

        /// <summary>
        /// A null fileName means cancel. With no folder, the name is passed as it is. Otherwise it
        /// is joined to the folder. Either way, the file location the selection panel last recorded
        /// goes along with it.
        /// </summary>
        static void LoadScenarioCallback(string fileName, string folderName) {
            if (fileName == null) {
                return;
            }

            if (string.IsNullOrEmpty(folderName)) {
                FactionSelectScreen.Open(fileName, openedForMP, FileSelectionPanel.LastSelectedFileLocation);
            }
            else {
                string filePath = Path.Combine(folderName, fileName);
                FactionSelectScreen.Open(filePath, openedForMP, FileSelectionPanel.LastSelectedFileLocation);
            }
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Opening always shows the shared front-end panels. Closing hides them only when the next
        /// screen is not the main menu, which keeps them up for it. Back to the main menu leaves
        /// them visible, while going to faction select hides them.
        /// </summary>
        static void EnablePanels(bool toggle) {
            if (toggle || UIManager.NextScreen != UIManager.Screen.FE_MainMenu) {
                FECommon.EnablePanels(toggle);
            }

            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(menuPanel, toggle);
            NGUITools.SetActive(bottomButtonPanel, toggle);
        }
        #endregion
    }
}
