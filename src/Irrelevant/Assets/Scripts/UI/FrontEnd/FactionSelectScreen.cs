/*
 * Runs the front-end screen where the player picks a faction, using static state and UI references
 * that every method shares. Open (a scenario file), OpenForCustom (a generated map) and
 * OpenForMPFactionSelect (picking inside a lobby) set the mode flags, the faction list and the
 * blocked IDs, then request the screen change. The UIManager.ScreenOpening handler then builds the
 * list rows, selects a faction and applies the default game values. Each selection refreshes the
 * symbol, the description, the advantages, the map markers and whether Play is allowed. Play
 * either hands the chosen ID back to the lobby, creates a multiplayer lobby, or switches to the
 * game screen, whose leaving path calls BeginGame to build a GameSetupData.
 */
using System.IO;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    using System;
    using System.Collections.Generic;

    using UnityEngine;

    using Irrelevant.Assets.Scripts.BackendService;
    using Irrelevant.Assets.Scripts.CoreGame;
    using Irrelevant.Assets.Scripts.CoreGame.Rules;
    using Irrelevant.Assets.Scripts.CoreTypes;
    using Irrelevant.Assets.Scripts.Data_Management;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.Multiplayer;
    using Irrelevant.Assets.Scripts.Sound;
    using Irrelevant.Assets.Scripts.UI.NGUI;
    using Irrelevant.Assets.Scripts.UI.Panels;
    using Irrelevant.Assets.Scripts.Terrain;
    using Irrelevant.Assets.Scripts.UnityUtils;
    using Custom.NGUI;
    using Cydato;

    public class FactionSelectScreen
    {
        /// <summary>
        /// Set by Init once prefabs, components and the screen event are in place; each Open
        /// variant checks it and calls Init before first use.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// True from the ScreenOpening handler building the screen until the handler for another
        /// screen tears it down; while it is true, the Open variants do nothing.
        /// </summary>
        private static bool open = false;

        /// <summary>
        /// Set by BeginClosing and cleared when the screen is rebuilt; the Play and Back handlers
        /// return early while it is set, so a second click during the screen change cannot act
        /// twice.
        /// </summary>
        private static bool closing = false;

        /// <summary>
        /// Read when another screen opens: only when it is true does leaving call BeginGame. It is
        /// set only by the single-player start, and every other exit path clears it.
        /// </summary>
        private static bool startingGame = false;

        /// <summary>
        /// Root panels loaded in LoadPrefabs and shown or hidden together by EnablePanels.
        /// </summary>
        private static GameObject bottomButtonPanel;

        private static GameObject centerPanel;

        private static GameObject factionSymbolPanel;

        private static GameObject topPanel;

        private static GameObject factionMapPanel;

        private static UIButton playButton;

        private static UIButton backButton;

        private static GameObject factionScrollPanel;

        private static GameObject descriptionScrollPanel;

        private static GameObject advantagesScrollPanel;

        /// <summary>
        /// Table that holds the FactionListItem rows; built with one downward column when the
        /// center prefab has none.
        /// </summary>
        private static UITable listTable;

        private static UILabel descriptionLabel;

        private static UILabel selectedFactionLabel;

        /// <summary>
        /// Holds translated strings, so GetSelectedDifficulty maps the chosen text back to a
        /// DifficultyLevel by comparing it with translations.
        /// </summary>
        private static UIPopupList difficultyPopup;

        private static UISprite selectedFactionBG;

        private static UITexture selectedFactionSymbol;

        private static UITexture customGameMapCover;

        private static StandardIntSpinner maxTurnsSpinner;

        private static GameObject eraDummy;

        private static GameObject randomFactionsDummy;

        private static UIPopupList eraPopup;

        private static UIToggle randomFactionsToggle;

        private static UITexture factionMapTexture;

        private static UITexture factionMapTextureDimmed;

        private static UITexture factionFlavorElement;

        private static UITexture factionFlavorElementDimmed;

        private static UILabel lockedFactionLabel;

        /// <summary>
        /// Twenty fixed slots for advantage lines; SetFactionAdvantage drops any line whose index
        /// is 20 or more and logs an error.
        /// </summary>
        private static UILabel[] factionFeaturesLabel = new UILabel[20];

        /// <summary>
        /// Cloned for every list row through FactionListItem.Allocate.
        /// </summary>
        private static GameObject factionTemplate;

        /// <summary>
        /// Cloned for scenario position markers only when the free pool is empty.
        /// </summary>
        private static GameObject positionMarkerTemplate;

        private static GameObject selectedFactionTemplate;

        /// <summary>
        /// Rows in the order they were added, which follows gameFactionList minus the skipped
        /// factions; cleared by ReleaseItems.
        /// </summary>
        private static List<FactionListItem> factionItems = new List<FactionListItem>();

        /// <summary>
        /// Null means a custom game; many branches below use this as the switch between scenario
        /// and custom behaviour.
        /// </summary>
        private static Scenario currentScenario;

        /// <summary>
        /// Directory of the loaded scenario, or empty for Resource scenarios; passed to
        /// GetFactionSelectionImageFilePath for the map background.
        /// </summary>
        private static string scenarioFolder;

        /// <summary>
        /// Zero unless the scenario came from the Workshop; handed to the lobby with the scenario
        /// location.
        /// </summary>
        private static ulong workshopID;

        private static FileLocation scenarioLocation;

        /// <summary>
        /// Kept across openings so the last choice is preselected; when no row has this ID,
        /// SetSelectedAfterItemReset falls back to the first row and adopts its ID.
        /// </summary>
        private static string playerFactionID;

        private static FactionListItem selectedItem;

        /// <summary>
        /// Multiplayer host flow: Play creates a lobby instead of starting a game.
        /// </summary>
        private static bool openedForMP = false;

        /// <summary>
        /// Lobby flow: Play only returns the chosen faction ID to MPLobbyScreen, and lock checks
        /// are bypassed.
        /// </summary>
        private static bool factionSelectOnly = false;

        /// <summary>
        /// Source list for the rows: the scenario's factions, Faction.BaseFactions, or the list
        /// given by the lobby.
        /// </summary>
        private static List<Faction> gameFactionList;

        /// <summary>
        /// Era index used to filter the base factions; EraPopupHandler compares the popup index
        /// with it to detect a real change.
        /// </summary>
        private static int CurrentEra;

        /// <summary>
        /// IDs left out of the list. In lobby mode this refers to the list passed in, so entries
        /// added by SetBlockedCustomFactions also appear in the caller's list.
        /// </summary>
        private static List<string> blockedFactionIDs = null;

        /// <summary>
        /// Indexed like currentScenario.Factions, with a null slot for each faction without a
        /// marker; FactionLocationClickHandler depends on that index match.
        /// </summary>
        private static GameObject[] perFactionPositionMarkers;

        /// <summary>
        /// Deactivated markers that CreateFactionPositionMarkers reuses before it instantiates new
        /// ones.
        /// </summary>
        private static List<GameObject> freeFactionPositionMarkers = new List<GameObject>();

        /// <summary>
        /// Together with the Y value, the top-left corner of the map texture in panel-local space;
        /// marker X is added and marker Y subtracted, because local y grows upward.
        /// </summary>
        private static float factionPositionXStart;

        private static float factionPositionYStart;

        private static GameObject selectedFactionMarker;

        /// <summary>
        /// False for custom games, which makes SetFactionMapItems show the custom-game cover over
        /// the map.
        /// </summary>
        private static bool locationMapActive = false;

        /// <summary>
        /// Scenario entry point: loads the named scenario from the given location, records its
        /// folder and Workshop ID, and changes screen. When loading fails, it logs, plays the
        /// cancel sound and returns without changing screen.
        /// </summary>
        public static void Open(string scenarioName, bool multiplayer, FileLocation location)
        {
            if (!initialized)
            {
                Init();
            }

            if (!open)
            {
                factionSelectOnly = false;

                openedForMP = multiplayer;
                locationMapActive = true;
                scenarioLocation = location;

                // The result decides between the folder lookup below and the failure exit further
                // down.
                currentScenario = Scenario.LoadAndMakeCurrent(scenarioName, location);
                if (currentScenario != null)
                {
                    scenarioFolder = Path.GetDirectoryName(Scenario.CurrentPath);
                }
                // Resource scenarios get an empty folder even when Scenario.CurrentPath yielded a
                // directory.
                if (location == FileLocation.Resource)
                {
                    scenarioFolder = string.Empty;
                }

                // For Workshop scenarios, scenarioName is the file path that the Workshop
                // interface maps to an ID.
                if (location == FileLocation.Workshop)
                {
                    workshopID = BackEndManager.GetWorkshopInterface().GetIDOfFilePath(scenarioName);
                }
                else
                {
                    workshopID = 0;
                }

                if (currentScenario == null)
                {
                    MyDebug.Error("Progress", "Failed to load scenario" + scenarioName);
                    Debug.LogError("Failded to load scenario " + scenarioName);
                    Sound2D.PlayUI("Cancel");
                    return;
                }

                // Scenario factions are not filtered by era or DLC, so the blocked list starts
                // empty.
                gameFactionList = currentScenario.Factions;

                blockedFactionIDs = new List<string>();

                // ChangeScreen raises ScreenOpening, whose handler builds the screen from the
                // state set above, so that state must be set before this call.
                UIManager.ChangeScreen(UIManager.Screen.FE_FactionSelect);
            }
        }

        /// <summary>
        /// Custom-game entry point: rows come from the base factions, filtered by the era popup and
        /// the owned DLC (the host's DLC when multiplayer).
        /// </summary>
        public static void OpenForCustom(bool multiplayer)
        {
            if (!initialized)
            {
                Init();
            }

            if (!open)
            {
                factionSelectOnly = false;

                openedForMP = multiplayer;
                locationMapActive = false;

                currentScenario = null;
                gameFactionList = Faction.BaseFactions;

                blockedFactionIDs = new List<string>();

                // Read before the blocking step, because SetBlockedCustomFactions filters by
                // CurrentEra.
                CurrentEra = GetStartingEra();

                SetBlockedCustomFactions(multiplayer);

                UIManager.ChangeScreen(UIManager.Screen.FE_FactionSelect);
            }
        }

        /// <summary>
        /// Lobby entry point: uses Scenario.Current or a custom list, the caller's disallowed IDs
        /// and the host's era, and sets lobby mode so Play only returns an ID.
        /// </summary>
        public static void OpenForMPFactionSelect(bool useCurrentScenario, List<Faction> facs, List<string> disallowedIDs, int era)
        {
            if (!initialized)
            {
                Init();
            }

            if (!open)
            {
                factionSelectOnly = true;

                if (useCurrentScenario)
                {
                    currentScenario = Scenario.Current;
                    locationMapActive = true;
                }
                else
                {
                    currentScenario = null;
                    locationMapActive = false;
                }

                gameFactionList = facs;

                blockedFactionIDs = disallowedIDs;

                CurrentEra = era;

                // Only custom lists get the era and DLC filter; passing true makes it prefer the
                // host's DLC.
                if (currentScenario == null)
                {
                    SetBlockedCustomFactions(true);
                }

                // Cleared so that no row from an earlier opening counts as selected before the
                // rows are rebuilt.
                selectedItem = null;

                UIManager.ChangeScreen(UIManager.Screen.FE_FactionSelect);
            }
        }

        /// <summary>
        /// Walks the rows in list order and collects the IDs whose present toggle is on; returns an
        /// empty list when there are no rows.
        /// </summary>
        public static List<string> GetFactionIDsSelectedToBePresent()
        {
            List<string> ofaction = new List<string>();

            foreach (FactionListItem it in factionItems)
            {
                if (it.IsPresent)
                {
                    ofaction.Add(it.faction.ID);
                }
            }

            return ofaction;
        }

        /// <summary>
        /// Index of the popup's current text within its items: with items A, B, C and value B the
        /// era is 1. A value not found in the items (-1) maps to era 0.
        /// </summary>
        public static int GetStartingEra()
        {
            int selIndex = eraPopup.items.IndexOf(eraPopup.value);
            if (selIndex == -1)
            {
                selIndex = 0;
            }
            return selIndex;
        }

        /// <summary>
        /// A single-player scenario never uses random factions, whatever the toggle shows; custom
        /// games and every multiplayer opening follow the toggle.
        /// </summary>
        public static bool UseRandomFactions()
        {
            if (currentScenario != null && !openedForMP)
            {
                return false;
            }

            return randomFactionsToggle.value;
        }

        /// <summary>
        /// LoadPrefabs must come first, because InitComponents looks up children of the panels it
        /// attaches.
        /// </summary>
        public static void Init()
        {
            LoadPrefabs();
            InitComponents();
            LinkToEvents();

            initialized = true;
        }

        /// <summary>
        /// One subscription for the lifetime of the program; the handler itself checks which screen
        /// is opening.
        /// </summary>
        private static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        /// <summary>
        /// Attaches the five screen panels at their anchors. Each template panel is loaded only to
        /// keep one child for later cloning.
        /// </summary>
        private static void LoadPrefabs()
        {
            // Bottom button panel
            string buttonPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_BottomButtons";
            bottomButtonPanel = CreateHUD.LoadAndAttachPanel(buttonPath, CreateHUD.anchor_BR);

            // Center panel
            string menuPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterFactionSelect";
            centerPanel = CreateHUD.LoadAndAttachPanel(menuPath, CreateHUD.anchor_CC);

            // Faction Symbol Panel
            string symbolPanel = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterFactionSymbol";
            factionSymbolPanel = CreateHUD.LoadAndAttachPanel(symbolPanel, CreateHUD.anchor_CC);

            // Top panel
            string titlePath = "UI/Panels/UI_FrontEndFactionSelect/Panel_TopFactionSelectTitle";
            topPanel = CreateHUD.LoadAndAttachPanel(titlePath, CreateHUD.anchor_TC);

            // Faction position Map Panel
            string factionMapPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterFactionPosition";
            factionMapPanel = CreateHUD.LoadAndAttachPanel(factionMapPath, CreateHUD.anchor_CC);

            //Faction Template Object
            string factionTemplatePath = "UI/Panels/UI_FrontEndFactionSelect_Template/Panel_CenterFactionSelect_Template";
            GameObject factionTemplatePanel = CreateHUD.LoadTemplatePanel(factionTemplatePath);
            factionTemplate = factionTemplatePanel.GetChildByName("Dummy_CenterFactionSelect", true);

            //Faction Position Marker template
            string factionMarkerPath = "UI/Panels/UI_FactionSymbol_Template/Panel_FactionPositionMarker";
            GameObject factionMarkerPanel = CreateHUD.LoadTemplatePanel(factionMarkerPath);
            positionMarkerTemplate = factionMarkerPanel.GetChildByName("Sprite (PositionMarker)", true);

            //Selected Faction Position Marker Template
            string selectedMarkerPath = "UI/Panels/UI_FactionSymbol_Template/Panel_FactionSymbolPosition";
            GameObject selectedMarkerPanel = CreateHUD.LoadTemplatePanel(selectedMarkerPath);
            selectedFactionTemplate = selectedMarkerPanel.GetChildByName("Dummy FactionSymbolPosition", true);
        }

        /// <summary>
        /// Finds the widgets by child name, sets the static texts and popups, computes the marker
        /// origin and hooks the button events.
        /// </summary>
        private static void InitComponents()
        {
            playButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button PlayGame", true);
            backButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button Back", true);


            factionScrollPanel = centerPanel.GetChildByName("Faction Scroll Panel", true);
            descriptionScrollPanel = centerPanel.GetChildByName("Description Scroll Panel", true);
            advantagesScrollPanel = centerPanel.GetChildByName("Advantages Scroll Panel", true);

            listTable = factionScrollPanel.GetComponentInChild<UITable>("Table", true);
            // Falls back to a fresh one-column, downward table when the prefab has none.
            if (listTable == null)
            {
                listTable = NGUITools.AddChild<UITable>(factionScrollPanel);
                listTable.columns = 1;
                listTable.direction = UITable.Direction.Down;
                listTable.keepWithinPanel = true;
            }

            selectedFactionBG = factionSymbolPanel.GetComponentInChild<UISprite>("Sprite Faction Symbol BG", true);
            selectedFactionSymbol = factionSymbolPanel.GetComponentInChild<UITexture>("Texture FactionSymbolPosition", true);

            descriptionLabel = descriptionScrollPanel.GetComponentInChild<UILabel>("Label (Description)", true);
            selectedFactionLabel = centerPanel.GetComponentInChild<UILabel>("Label (SelectedFactionName)", true);

            // Six labels are found by name, then FillLabelArray runs over the array;
            // ClearFactionAdvantages and SetFactionAdvantage later touch slots up to index 19, so
            // they need each used slot to hold a label.
            factionFeaturesLabel[0] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 01", true);
            factionFeaturesLabel[1] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 02", true);
            factionFeaturesLabel[2] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 03", true);
            factionFeaturesLabel[3] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 04", true);
            factionFeaturesLabel[4] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 05", true);
            factionFeaturesLabel[5] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 06", true);

            factionFeaturesLabel.FillLabelArray();

            difficultyPopup = centerPanel.GetComponentInChild<UIPopupList>("Drop Down Difficulty", true);
            eraDummy = centerPanel.GetChildByName("Dummy_Start", true);
            eraPopup = eraDummy.GetComponentInChild<UIPopupList>("Drop Down Start", true);

            randomFactionsDummy = centerPanel.GetChildByName("Dummy_Random", true);

            randomFactionsToggle = randomFactionsDummy.GetComponentInChild<UIToggle>("Toggle Random", false);

            // Wraps the turn-count controls under the center panel; SetGameValues gives it its
            // range and value on each opening.
            maxTurnsSpinner = new StandardIntSpinner(centerPanel, null);

            factionMapTexture = factionMapPanel.GetComponentInChild<UITexture>("Texture MapBG", true);
            factionMapTextureDimmed = factionMapPanel.GetComponentInChild<UITexture>("Texture MapBG_Dimmed", true);
            factionFlavorElement = factionMapPanel.GetComponentInChild<UITexture>("Texture FactionElementPosition", true);
            factionFlavorElementDimmed = factionMapPanel.GetComponentInChild<UITexture>("Texture FactionElementPosition_Dimmed", true);
            lockedFactionLabel = factionMapPanel.GetComponentInChild<UILabel>("Label (LockText)", true);
            customGameMapCover = factionMapPanel.GetComponentInChild<UITexture>("Texture CustomGameBG", true);

           
            UILabel titleLabel = topPanel.GetComponentInChild<UILabel>("Label (SelectedFactionName)", true);
            titleLabel.text = TextManager.Translate("UI Select Faction");


            centerPanel.GetComponentInChild<UILabel>("Label (Turns)", true).text = TextManager.Translate("UI Game Length");

            backButton.gameObject.GetComponentInChild<UILabel>(false).text = TextManager.Translate("FE Back");

            UILabel difficultyLabel = centerPanel.GetComponentInChild<UILabel>("Label (Difficulty)", true);
            difficultyLabel.text = TextManager.Translate("UI Game Difficulty");
            // Difficulty is later set by item index in SetGameValues, so the popup's item order
            // must match the difficulty numbering.
            GameTextHelper.PopulateDifficultyPopup(difficultyPopup);

            GameTextHelper.PopulateEraPopup(eraPopup);
            eraDummy.GetComponentInChild<UILabel>("Label (Start)", false).text = TextManager.Translate("UI FE Era");

            randomFactionsDummy.GetComponentInChild<UILabel>("Label (Random)", false).text = TextManager.Translate("UI FE Random Factions");

            //CalcFactionSymbolPositional Offsets;
            UITexture factionMap = factionMapPanel.GetComponentInChild<UITexture>("Texture MapBG", true);
            // Computed once: a map at local (0, 0) that is 800 by 600 gives an origin of (-400,
            // 300). Width and height are integers, so an odd width such as 801 halves to 400.
            Vector3 mapCenter = factionMap.transform.localPosition;
            factionPositionXStart = mapCenter.x - (factionMap.width / 2);
            factionPositionYStart = mapCenter.y + (factionMap.height / 2);

            // A single marker shows the selected faction; SetSelectedFactionMarker moves and
            // recolours it.
            selectedFactionMarker = NGUITools.AddChild(factionMapPanel, selectedFactionTemplate);

            //ButtonEvents
            EventListenerEx.Get(playButton.gameObject).onClick += PlayButtonHandler;
            EventListenerEx.Get(backButton.gameObject).onClick += BackButtonHandler;
            EventListenerEx.Get(randomFactionsToggle.gameObject).onClick += RandomToggleHandler;
            // Era changes arrive through onChange, and EraPopupHandler ignores calls where the
            // index has not changed.
            eraPopup.onChange.Add(new EventDelegate(EraPopupHandler));
        }

        /// <summary>
        /// Builds the screen when it opens and tears it down when any other screen opens; the open
        /// flag keeps each side from running twice.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.FE_FactionSelect)
            {
                if (!open)
                {
                    // Null only before the first opening; later openings keep the previous choice.
                    if (playerFactionID == null)
                    {
                        playerFactionID = GetFirstFactionOfScenario().ID;
                    }

                    // Order matters: rows must exist before SetSelectedAfterItemReset picks one,
                    // and SetButtonsAndControls runs first so the row setup sees the final modes.
                    EnablePanels(true, next);
                    LoadScenarioMap();
                    SetButtonsAndControls();
                    SetItems();
                    SetSelectedAfterItemReset();

                    open = true;
                    closing = false;

                    // Applied last, after open is set, so the lobby or saved defaults replace
                    // whatever the previous opening left.
                    SetGameValues();
                }
            }
            else
            {
                if (open)
                {
                    EnablePanels(false, next);
                    // Only the single-player Play path sets startingGame, so Back and the lobby
                    // exits just hide the panels.
                    if (startingGame)
                    {
                        BeginGame();
                    }

                    open = false;
                }
            }
        }

        /// <summary>
        /// Picks the row matching playerFactionID, or the first row and adopts its ID; requires at
        /// least one row. selectedItem is nulled first, because the old row was released by
        /// SetItems and must not be deselected.
        /// </summary>
        private static void SetSelectedAfterItemReset()
        {
            FactionListItem start = factionItems.Find(x => x.faction.ID == playerFactionID);
            if (start == null)
            {
                start = factionItems[0];
                playerFactionID = start.faction.ID;
            }
            selectedItem = null;
            SelectFaction(start);
            // Scrolls the list so the chosen row's background is in view.
            NGUIUtils.PositionScrollViewToMakeVisuble(factionScrollPanel.GetComponent<UIScrollView>(), start.templateBackground);
        }

        /// <summary>
        /// Returns the first faction whose ID is not blocked, or the first faction when every one
        /// is blocked. Rebels and factions humans cannot play are not checked here;
        /// SetSelectedAfterItemReset corrects that by falling back to the first row.
        /// </summary>
        private static Faction GetFirstFactionOfScenario()
        {
            for (int i = 0; i < gameFactionList.Count; i++)
            {
                if (!blockedFactionIDs.Contains(gameFactionList[i].ID))
                {
                    return gameFactionList[i];
                }
            }
            return gameFactionList[0];
        }

        private static void SetGameValues()
        {
            // Picking a faction in a lobby shows the host's game length and difficulty, which stay.
            if (factionSelectOnly)
            {
                int lobbyTurns = MPLobbyScreen.LobbyTurns();
                maxTurnsSpinner.SetParameters(lobbyTurns, lobbyTurns, 0, lobbyTurns);
                difficultyPopup.value = difficultyPopup.items[(int)MPLobbyScreen.LobbyDifficulty()];
                return;
            }
            // Outside a lobby the game length is the saved "DefaultTurnLimit" or 300, and the
            // spinner gets 0, 9950 and 50 with that value.
            int turns = 300;
            if (PlayerPrefs.HasKey("DefaultTurnLimit"))
            {
                turns = PlayerPrefs.GetInt("DefaultTurnLimit");
            }
            maxTurnsSpinner.SetParameters(0, 9950, 50, turns);

            // The saved "DefaultDifficulty" overrides AppController's default and is used directly
            // as an index into the popup items.
            int diff = AppController.DefaultDifficultyLevel;
            if (PlayerPrefs.HasKey("DefaultDifficulty"))
            {
                diff = PlayerPrefs.GetInt("DefaultDifficulty");
            }
            difficultyPopup.value = difficultyPopup.items[diff];
        }

        /// <summary>
        /// Ignores clicks while closing or when nothing is selected, and plays a fail sound for a
        /// locked faction; otherwise it routes by mode: lobby pick, single-player start or lobby
        /// creation.
        /// </summary>
        private static void PlayButtonHandler(GameObject go)
        {
            if (closing) { return; }
            if (selectedItem == null) { return; }

            if (!PlayerCanSelect(selectedItem.faction))
            {
                Sound2D.PlayUI("MoveFail");
                return;
            }

            Sound2D.PlayUI("EndTurn");

            if (factionSelectOnly)
            {
                ExitFactionSelected();
            }
            else if (!openedForMP)
            {
                BeginSinglePlayerGame();
            }
            else
            {
                BeginMultiplayerGame();
            }
        }

        /// <summary>
        /// The ID is read before BeginClosing, because BeginClosing calls SelectFaction(null) and
        /// clears selectedItem. startingGame is cleared so that leaving the screen does not start a
        /// game.
        /// </summary>
        private static void ExitFactionSelected()
        {
            startingGame = false;
            int index = GetIndexOfSelectedFactionInFactionList();
            string id = selectedItem.faction.ID;
            BeginClosing();
            MPLobbyScreen.ReturnWithFactionSelected(id);
        }

        /// <summary>
        /// Shows a cancellable wait box and asks GameLobby to create a lobby; BeginMPGameHandler
        /// receives the result. The game parameters are sent right after the request.
        /// </summary>
        private static void BeginMultiplayerGame()
        {
            ConfirmationBox.OpenCancelBox(TextManager.Translate("MP Creating Game"), TextManager.Translate("MP Please Wait"), CancelStartMPGame);

            //tell the back end about the lobby
            int maxPlayers = 0;
            // A scenario lobby allows one player per row; a custom lobby allows one per present
            // row, so 8 rows with 5 present give 5.
            string scenarioName = "Custom";
            if (currentScenario != null)
            {
                maxPlayers = factionItems.Count;
                scenarioName = currentScenario.ID;
            }
            else
            {
                maxPlayers = Utils.Count(factionItems, x => x.IsPresent);
            }

            GameLobby.AttemptToCreateLobby(maxPlayers, scenarioName, BeginMPGameHandler);

            //send the game setup parameters to other players.
            DifficultyLevel diff = GetSelectedDifficulty();
            int turns = maxTurnsSpinner.CurrentValue;
            GameLobby.SetCommonGameParameters(diff, turns, PlayerSettings.Instance.AllowCulturalVictory, PlayerSettings.Instance.DefaultResearchRate);
            GameLobby.SetFactionSelectionData(GetStartingEra(), UseRandomFactions());

            if (currentScenario == null)
            {
                if (GameLobby.IsHost)
                {
                    if (CustomMapScreen.UsingCustomMap)
                    {
                        // A host on a custom map sends the map's name and dimensions, which
                        // replace the generation parameters.
                        GameLobby.SetHostSuppliedMapData(SMap.Current.Name, SMap.CurWidth, SMap.CurHeight);
                    }
                    else
                    {
                        string size = CustomMapScreen.GetSelectedMapSize().ID;
                        string style = CustomMapScreen.GetSelectedMapStyle().ID;
                        string cset = CustomMapScreen.GetSelectedClimateSet().ID;
                        int seed = CustomMapScreen.GetRandomSeedValue();
                        // A seed of 0 is replaced by a random one, so every player builds the map
                        // from the same nonzero value.
                        if (seed == 0)
                        {
                            seed = (int) GameController.GameRandom.Next();
                        }
                        GameLobby.SetMapConstructionData(size, cset, style, seed);
                    }
                }
                // Custom games report a Resource location and Workshop ID 0, because there is no
                // scenario file to fetch.
                GameLobby.SetScenarioData(FileLocation.Resource, 0);
            }
            else
            {
                GameLobby.SetScenarioData(scenarioLocation, workshopID);
            }
            
        }

        /// <summary>
        /// startingGame must be true before ChangeScreen, because the ScreenOpening handler checks
        /// it while leaving and then calls BeginGame.
        /// </summary>
        private static void BeginSinglePlayerGame()
        {
            startingGame = true;
            BeginClosing();
            UIManager.ChangeScreen(UIManager.Screen.Game);
        }

        /// <summary>
        /// Lobby creation callback. On success it reads the faction ID before BeginClosing clears
        /// the selection, requests that faction unless factions are random, and opens the lobby
        /// screen. On failure it shows an OK box and leaves this screen open and usable.
        /// </summary>
        private static void BeginMPGameHandler(bool succeeded)
        {
            ConfirmationBox.CloseCancelBox();
            if (succeeded)
            {
                startingGame = false;
                string facid = selectedItem.faction.ID;
                BeginClosing();
                if (!UseRandomFactions())
                {
                    GameLobby.RequestFactionID(facid);
                }
                MPLobbyScreen.Open(true);
            }
            else
            {
                ConfirmationBox.OpenOk(TextManager.Translate("MP Failed To Create Game"), string.Empty, null);
            }
            
        }

        /// <summary>
        /// Only dismisses the wait box.
        /// </summary>
        private static void CancelStartMPGame()
        {
            ConfirmationBox.CloseCancelBox();
        }

        /// <summary>
        /// Rows are released before the main menu opens; the next opening rebuilds them in
        /// SetItems.
        /// </summary>
        private static void BackButtonHandler(GameObject go)
        {
            if (closing) { return; }
            Sound2D.PlayUI("Cancel");
            startingGame = false;
            BeginClosing();
            ReleaseItems();
            UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
        }

        /// <summary>
        /// A marker's index in perFactionPositionMarkers equals its faction's index in
        /// currentScenario.Factions. A faction with no row (blocked, rebel or unplayable) still
        /// plays the click sound but selects nothing.
        /// </summary>
        private static void FactionLocationClickHandler(GameObject go)
        {
            for (int i = 0; i < perFactionPositionMarkers.Length; i++)
            {
                if (perFactionPositionMarkers[i] == go)
                {
                    Sound2D.PlayUI("DefaultButton");
                    Faction f = currentScenario.Factions[i];
                    FactionListItem item = factionItems.Find(x => x.faction.ID == f.ID);
                    if (item != null)
                    {
                        SelectFaction(item);
                    }
                    break;
                }
            }
        }

        private static void RandomToggleHandler(GameObject go)
        {
        }

        /// <summary>
        /// Only a real index change rebuilds anything: the blocked list is recomputed for the new
        /// era with the same DLC rule as the opening, then the rows and the selection are rebuilt.
        /// </summary>
        private static void EraPopupHandler()
        {
            if (GetStartingEra() != CurrentEra)
            {
                CurrentEra = GetStartingEra();
                blockedFactionIDs.Clear();
                SetBlockedCustomFactions(openedForMP);
                SetItems();
                SetSelectedAfterItemReset();
            }
        }

        private static void EnablePanels(bool toggle, UIManager.Screen next)
        {
            //This is done for buttons and background skips, because FrontEnd elements might be off.
            if (toggle || startingGame)
            {
                // The shared front-end panels are always switched on when opening, but switched
                // off on leaving only when a game is starting; the lobby and main-menu exits leave
                // them as they are.
                FECommon.EnablePanels(toggle);
            }
            
            NGUITools.SetActive(bottomButtonPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
            // The symbol panel stays hidden whether the screen is opening or closing.
            NGUITools.SetActive(factionSymbolPanel, false);
            NGUITools.SetActive(factionMapPanel, toggle);
            NGUITools.SetActive(topPanel, toggle);
        }

        /// <summary>
        /// Sets the Play label and which optional controls appear for the current mode.
        /// </summary>
        private static void SetButtonsAndControls()
        {
            //playButton
            string playText = TextManager.Translate(openedForMP || factionSelectOnly ? "UI MP Select Button" : "FE Play");
            playButton.gameObject.GetComponentInChild<UILabel>(false).text = playText;
            
            //backButton
            bool enableBack = !openedForMP && !factionSelectOnly;
            NGUITools.SetActive(backButton.gameObject, enableBack);

            //startDummy
            bool anpassung = AppController.TextAvailable(new DateTime(2018, 3, 8)) && !factionSelectOnly;
            bool enableEra = anpassung && currentScenario == null;
            NGUITools.SetActive(eraDummy, enableEra);

            //setting random
            bool r = anpassung && (currentScenario == null || openedForMP);
            NGUITools.SetActive(randomFactionsDummy, r);
            
        }

        /// <summary>
        /// Rebuilds the rows from gameFactionList, skipping bandits, rebels, blocked IDs and
        /// factions humans cannot play. The first maxPlayers rows start present: with 7 eligible
        /// factions and a limit of 4, rows 1 to 4 are on and the rest off.
        /// </summary>
        private static void SetItems()
        {
            ReleaseItems();
            //List the factions and add them to the table
            factionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            int maxPlayers = GetMaxPlayers();

            for (int i = 0; i < gameFactionList.Count; i++)
            {
                Faction f = gameFactionList[i];
                if (f.IsBandit || f.IsPeasantRebel || f.IsNobleRebel)
                {
                    continue;
                }
                if (blockedFactionIDs.Contains(f.ID))
                {
                    continue;
                }
                if (!f.PlayableByHuman())
                {
                    continue;
                }

                FactionListItem item = FactionListItem.Allocate(factionTemplate, listTable);
                bool locked = !PlayerCanSelect(f);
                // In a scenario the limit is the scenario's full faction count, so every row
                // starts present.
                bool ispresent = factionItems.Count < maxPlayers;
                item.SetItemDetails(f, true, ispresent, locked);
                // The present toggle is visible only for custom games, and the human toggle stays
                // hidden; this overrides the visibility set just above.
                item.SetWidgetsToSHow(currentScenario == null, false);
                factionItems.Add(item);
            }
            listTable.Reposition();
            factionScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            // Markers are rebuilt with the rows, so an era change or a reopening refreshes both.
            CreateFactionPositionMarkers();
        }

        /// <summary>
        /// Custom games keep the texture already in place; a scenario's selection image loads in
        /// the background into factionMapTexture.
        /// </summary>
        private static void LoadScenarioMap()
        {
            if (currentScenario == null)
            {
                return;
            }

            string backgroundPath = currentScenario.GetFactionSelectionImageFilePath(scenarioFolder);
            string wwwBackgroundPath = UIHelper.GetWWWFilePath(backgroundPath);
            UIHelper.LoadTextureInBackground(wwwBackgroundPath, factionMapTexture, true);
        }

        /// <summary>
        /// Lobby mode uses the lobby's total player count, a scenario its full faction count, and a
        /// custom game the selected map size's maximum.
        /// </summary>
        private static int GetMaxPlayers()
        {
            if (factionSelectOnly)
            {
                return GameLobby.MaxTotalPlayers;
            }

            if (currentScenario != null)
            {
                return currentScenario.Factions.Count;
            }

            return CustomMapScreen.GetSelectedMapSize().MaxPlayers;
        }

        /// <summary>
        /// Returns -1 when nothing is selected, and also when the selected faction is not in
        /// gameFactionList.
        /// </summary>
        private static int GetIndexOfSelectedFactionInFactionList()
        {
            if (selectedItem == null)
            {
                return -1;
            }
            return gameFactionList.IndexOf(selectedItem.faction);
        }

        /// <summary>
        /// Returns every marker to the pool, then for a scenario places one per faction that shows
        /// a marker, at the origin plus MarkerX and minus MarkerY.
        /// </summary>
        private static void CreateFactionPositionMarkers()
        {
            //Clear old markers
            if (perFactionPositionMarkers != null)
            {
                for (int i = 0; i < perFactionPositionMarkers.Length; i++)
                {
                    GameObject mark = perFactionPositionMarkers[i];
                    if (mark == null)
                    {
                        continue;
                    }
                    NGUITools.SetActive(mark, false);
                    freeFactionPositionMarkers.Add(mark);
                    perFactionPositionMarkers[i] = null;
                }
            }

            if (currentScenario == null)
            {//custom game, nothing to show
                return;
            }

            // Sized to the full faction list so each index lines up with currentScenario.Factions.
            perFactionPositionMarkers = new GameObject[currentScenario.Factions.Count];

            //Create any new markers;
            for (int i = 0; i < currentScenario.Factions.Count; i++)
            {
                Faction f = currentScenario.Factions[i];
                if (!f.Selection.ShowPositionMarker)
                {
                    continue;
                }
                GameObject mark;
                if (freeFactionPositionMarkers.Count > 0)
                {
                    // Takes from the end of the pool, so RemoveAt does not shift any elements.
                    int index = freeFactionPositionMarkers.Count - 1;
                    mark = freeFactionPositionMarkers[index];
                    freeFactionPositionMarkers.RemoveAt(index);
                    NGUITools.SetActive(mark, true);
                }
                else
                {
                    mark = NGUITools.AddChild(factionMapPanel, positionMarkerTemplate);
                    // Only new markers get a collider sized to the sprite and the click handler;
                    // pooled ones already have both, so the handler is never added twice.
                    mark.AddComponent<BoxCollider>();
                    mark.GetComponent<UISprite>().ResizeCollider();
                    UIEventListener.Get(mark).onClick += FactionLocationClickHandler;
                }
                // With origin (-400, 300) and a marker at (100, 50), the marker lands at (-300,
                // 250).
                Vector3 position = new Vector3(factionPositionXStart + f.Selection.MarkerX, factionPositionYStart - f.Selection.MarkerY, 0);
                mark.transform.localPosition = position;

                perFactionPositionMarkers[i] = mark;
            }
        }

        /// <summary>
        /// Hides the selection marker when there is no faction or it shows no marker; otherwise it
        /// places the marker at the same spot as the faction's position marker and paints it in the
        /// faction's colours and banner.
        /// </summary>
        private static void SetSelectedFactionMarker(Faction f)
        {
            if (f == null || (!f.Selection.ShowPositionMarker))
            {
                NGUITools.SetActive(selectedFactionMarker, false);
                return;
            }

            Vector3 position = new Vector3(factionPositionXStart + f.Selection.MarkerX, factionPositionYStart - f.Selection.MarkerY, 0);
            selectedFactionMarker.transform.localPosition = position;
            NGUITools.SetActive(selectedFactionMarker, true);

            Color colorPri = SymbolSet.GetPrimaryColorUI(f.ColorSetIndex);
            Color colorSec = SymbolSet.GetSecondaryColorUI(f.ColorSetIndex);
            string symbolName = f.SymbolName;
            // The alternate banner is used only when the setting is on and the faction has a
            // non-empty alternate name.
            if (PlayerSettings.Instance.UseAltBannerSymbols && !string.IsNullOrEmpty(f.AltSymbolName))
            {
                symbolName = f.AltSymbolName;
            }
            Texture2D symbol = SymbolSet.GetBannerTexture(symbolName);

            UISprite back = selectedFactionMarker.GetComponentInChild<UISprite>("Sprite (FactionColor)", true);
            back.color = colorPri;

            UITexture shape = selectedFactionMarker.GetComponentInChild<UITexture>("Texture (FactionSymbol)", true);
            shape.mainTexture = symbol;
            shape.color = colorSec;

        }

        /// <summary>
        /// Checks in order: AlwaysOpen factions, then any lobby or multiplayer opening, then the
        /// all-unlocked setting. After those, only a LockedTurns faction can still pass.
        /// </summary>
        private static bool PlayerCanSelect(Faction f)
        {
            if (f.Selection.Selection == Faction.SelectionInfo.SelectionType.AlwaysOpen)
            {
                return true;
            }

            //Unlocks in multiplayer or scenario selection.
            if (openedForMP || factionSelectOnly)
            {
                return true;
            }

            if (PlayerSettings.Instance.AllFactionsUnlocked)
            {//Player has set to always select.
                return true;
            }

            if (f.Selection.Selection == Faction.SelectionInfo.SelectionType.LockedTurns)
            {
                // A missing "MaxTurnReached" key counts as 0 turns, so a LockedTurns faction
                // unlocks only once that saved count reaches GeneralRules.TurnsToUnlockFaction.
                int turnsDone = 0;
                if (PlayerPrefs.HasKey("MaxTurnReached"))
                {
                    turnsDone = PlayerPrefs.GetInt("MaxTurnReached");
                }

                if (turnsDone >= GeneralRules.TurnsToUnlockFaction)
                {
                    return true;
                }
            }

            // Every other selection type stays locked in single-player.
            return false;
        }

        /// <summary>
        /// Deselects the old row, then fills the name, description, symbol, advantages and map from
        /// the new faction and recomputes Play. Null clears all of these and disables Play;
        /// playerFactionID changes only for a non-null row.
        /// </summary>
        private static void SelectFaction(FactionListItem newItem)
        {
            if (selectedItem != null)
            {
                selectedItem.SetSelected(false);
            }
            
            selectedItem = newItem;
            
            if (newItem == null)
            {
                selectedFactionLabel.text = string.Empty;
                descriptionLabel.text = string.Empty;
                NGUITools.SetActive(selectedFactionBG.gameObject, false);
                NGUITools.SetActive(selectedFactionSymbol.gameObject, false);
                
                ClearFactionAdvantages();
                selectedFactionBG.color = Color.black;
                selectedFactionSymbol.color = Color.black;
                selectedFactionSymbol.mainTexture = null;
                SetFactionMapItems(null, false);
                CheckMayStartGame();
                playButton.isEnabled = false;
                return;
            }
            

            Faction f = newItem.faction;

            
            selectedFactionBG.color = SymbolSet.GetPrimaryColorUI(f.ColorSetIndex);
            // Primary colour for the background, secondary for the symbol, both from the faction's
            // colour set index.
            selectedFactionSymbol.color = SymbolSet.GetSecondaryColorUI(f.ColorSetIndex);
            
            //The actual useAltColours preferences will be set at start
            string symbolName = f.SymbolName;
            if (PlayerSettings.Instance.UseAltBannerSymbols && !string.IsNullOrEmpty(f.AltSymbolName))
            {
                symbolName = f.AltSymbolName;
            }
            selectedFactionSymbol.mainTexture = SymbolSet.GetBannerTexture(symbolName);
            
            NGUITools.SetActive(selectedFactionBG.gameObject, true);
            NGUITools.SetActive(selectedFactionSymbol.gameObject, true);
            
            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            
            selectedFactionLabel.text = f.FullName;
            
            descriptionLabel.text = f.Description;
            ShowFactionAdvantages(f);
            
            newItem.SetSelected(true);
            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            // The row's Locked flag picks the dimmed map and flavour textures.
            SetFactionMapItems(newItem.faction, newItem.Locked);
            CheckMayStartGame();
            // Stored so the choice survives reopening and is what BeginGame uses as the player
            // faction.
            playerFactionID = newItem.faction.ID;
        }

        /// <summary>
        /// Present toggles can push a custom game past its player limit or deselect the chosen
        /// faction, so Play is re-evaluated.
        /// </summary>
        private static void FactionPresentChanged(FactionListItem changedItem)
        {
            CheckMayStartGame();
        }

        /// <summary>
        /// Enables Play and sets the warning label; the reasons are checked in order: locked, then
        /// not present, then too many present factions. Lobby mode enables Play whenever a row is
        /// selected.
        /// </summary>
        private static void CheckMayStartGame()
        {
            if (selectedItem == null)
            {
                playButton.isEnabled = false;
                NGUITools.SetActive(lockedFactionLabel.gameObject, false);
                return;
            }

            if ((factionSelectOnly))
            {
                playButton.isEnabled = true; //already checked enough, trust them.
                NGUITools.SetActive(lockedFactionLabel.gameObject, false);
                return;
            }

            bool check = true;
            string message = null;

            if (selectedItem.Locked)
            {
                check = false;
                //get locking reason
                Faction f = selectedItem.faction;
                if (f.Selection.Selection == Faction.SelectionInfo.SelectionType.LockedTurns)
                {
                    // A LockedTurns faction shows the turn requirement; any other locked type is
                    // reported as AI-only.
                    message = TextManager.TranslateFormatted("FE Locked Turns", GeneralRules.TurnsToUnlockFaction);
                }
                else
                {
                    message = TextManager.Translate("FE AI Only");
                }
            }
            else if (!selectedItem.IsPresent)
            {
                check = false;
                message = TextManager.Translate("FE Must Select Faction");
            }
            else if (!NumFactionsOk())
            {
                check = false;
                int max = GetMaxPlayers();
                message = TextManager.TranslateFormatted("FE Too Many Factions", max);
            }

            playButton.isEnabled = check;

            if (message != null)
            {
                lockedFactionLabel.text = message;
                NGUITools.SetActive(lockedFactionLabel.gameObject, true);
            }
            else
            {
                NGUITools.SetActive(lockedFactionLabel.gameObject, false);
            }
        }
        /// <summary>
        /// Scenarios always pass. A custom game fails when the present rows outnumber
        /// GetMaxPlayers: 6 present against a map maximum of 5 gives false.
        /// </summary>
        private static bool NumFactionsOk()
        {
            if (currentScenario != null)
            {
                return true;
            }

            int total = 0;
            foreach(FactionListItem it in factionItems)
            {
                if (it.IsPresent)
                {
                    total++;
                }
            }

            int max = GetMaxPlayers();
            return total <= max;
        }


        /// <summary>
        /// Shows the custom cover when there is no location map, then chooses the normal or dimmed
        /// map and flavour textures from locked. Null shows the plain map and hides the flavour and
        /// selection marker.
        /// </summary>
        private static void SetFactionMapItems(Faction f, bool locked)
        {
            NGUITools.SetActive(customGameMapCover.gameObject, !locationMapActive);

            if (f == null)
            {
                NGUITools.SetActive(factionMapTexture.gameObject, true);
                NGUITools.SetActive(factionMapTextureDimmed.gameObject, false);
                NGUITools.SetActive(factionFlavorElement.gameObject, false);
                NGUITools.SetActive(factionFlavorElementDimmed.gameObject, false);
                SetSelectedFactionMarker(null);
                return;
            }

            NGUITools.SetActive(factionMapTexture.gameObject, !locked);
            NGUITools.SetActive(factionMapTextureDimmed.gameObject, locked);
            NGUITools.SetActive(factionFlavorElement.gameObject, !locked);
            NGUITools.SetActive(factionFlavorElementDimmed.gameObject, locked);

            SetSelectedFactionMarker(f);

            //load files
            if (!string.IsNullOrEmpty(f.Selection.SelectionFlavorImage))
            {
                // The flavour image is read from StreamingAssets under FrontEnd/Low_Resolution as
                // a .png named by the faction, and loads in the background into whichever texture
                // is visible.
                string streaming = PathConfigManager.StreamingAssetsFolder;
                string write = Path.Combine(streaming, "FrontEnd");
                write = Path.Combine(write, "Low_Resolution");
                string flavorImage = UIHelper.GetWWWFilePath(write, f.Selection.SelectionFlavorImage, ".png");
                if (!locked)
                {
                    UIHelper.LoadTextureInBackground(flavorImage, factionFlavorElement, true);
                }
                else
                {
                    UIHelper.LoadTextureInBackground(flavorImage, factionFlavorElementDimmed, true);
                }
            }
            else
            {
                // A faction without a flavour image hides both flavour textures, undoing the
                // activation above.
                NGUITools.SetActive(factionFlavorElement.gameObject, false);
                NGUITools.SetActive(factionFlavorElementDimmed.gameObject, false);
            }
        }

        /// <summary>
        /// Writes advantage lines into consecutive slots: the optional settlement summary,
        /// capabilities, the farming tag line, the religion lines, then special units. Each line
        /// takes the next index through count++.
        /// </summary>
        private static void ShowFactionAdvantages(Faction f)
        {
            ClearFactionAdvantages();
            int count = 0;

            if (currentScenario != null && currentScenario.ShowFactionStats)
            {
                // Sums the settlement populations: three settlements with 2, 4 and 1 give the
                // values 3 and 7 to the summary text.
                int pop = 0;
                foreach (Faction.FacSettlement fs in f.Settlements)
                {
                    pop += fs.Population;
                }

                SetFactionAdvantage(count++, TextManager.TranslateFormatted("UI Faction Settlement Data", f.Settlements.Count, pop));
            }

            foreach (Capability cp in f.Capabilities)
            {
                SetFactionAdvantage(count++, cp);
            }

            // Farmers and Herders together share one line; either one alone gets its own line.
            if (f.Tags.ContainsKey("Farmers"))
            {
                if (f.Tags.ContainsKey("Herders"))
                {
                    SetFactionAdvantage(count++, TextManager.Translate("TAG Herders and Farmers"));
                }
                else
                {
                    SetFactionAdvantage(count++, TextManager.Translate("TAG Farmers"));
                }
            }
            else if (f.Tags.ContainsKey("Herders"))
            {
                SetFactionAdvantage(count++, TextManager.Translate("TAG Herders"));
            }

            if (f.Tags.ContainsKey("Nestorian Christian"))
            {
                SetFactionAdvantage(count++, TextManager.Translate("UI Faction Tag Christian"));
            }

            if (f.Tags.ContainsKey("Islamic"))
            {
                SetFactionAdvantage(count++, TextManager.Translate("UI Faction Tag Muslim"));
            }

            List<UnitType> unitTypes = UnitType.GetFactionSpecificUnits(f);
            foreach (UnitType ut in unitTypes)
            {
                SetFactionAdvantage(count++, TextManager.TranslateFormatted("UI Faction Special Unit", ut.ScreenName));
            }
        }

        /// <summary>
        /// Turns on the slot and prefixes the text with a bullet; an index of 20 or more logs and
        /// is dropped, so later lines are lost silently.
        /// </summary>
        private static void SetFactionAdvantage(int index, string text)
        {
            if (index >= factionFeaturesLabel.Length)
            {
                MyDebug.Error("UI", "Too many faction features to show");
                return;
            }

            NGUITools.SetActive(factionFeaturesLabel[index].gameObject, true);
            factionFeaturesLabel[index].text = "• " + text;
        }

        private static void SetFactionAdvantage(int index, Capability cp)
        {
            SetFactionAdvantage(index, cp.Description);
        }

        /// <summary>
        /// Hides every slot so that a faction with fewer lines leaves no stale lines from the last
        /// one.
        /// </summary>
        private static void ClearFactionAdvantages()
        {
            for (int i = 0; i < factionFeaturesLabel.Length; i++)
            {
                NGUITools.SetActive(factionFeaturesLabel[i].gameObject, false);
            }
        }

        /// <summary>
        /// Returns every row under the table to the ExpandableListItem pool and forgets them;
        /// selectedItem may still refer to a released row afterwards.
        /// </summary>
        private static void ReleaseItems()
        {
            ExpandableListItem.ReleaseItems(listTable.gameObject);
            factionItems.Clear();
        }

        /// <summary>
        /// Component on each cloned row that holds its faction and its widgets. As a nested class
        /// it reads the screen's static state, such as factionSelectOnly, currentScenario and
        /// factionScrollPanel, directly.
        /// </summary>
        class FactionListItem : ExpandableListItem
        {
            public Faction faction;
            //the template has the symbol set;
            private UILabel factionNameLabel;
            private UISprite bgColorSprite;
            private UISprite selectedOutline;
            private UISprite selectedSymbolOutline;
            public UISprite templateBackground;
            private UISprite lockedSprite;
            private UISprite browseGradient;
            private UITexture factionSymbol;
            private UISprite dimmedSprite;
            private UIToggle humanToggle;
            private UIToggle playerPresentToggle;

            /// <summary>
            /// Set from PlayerCanSelect when the row is built; read by CheckMayStartGame and for
            /// the dimmed map.
            /// </summary>
            public bool Locked;

            /// <summary>
            /// Reads the toggle's value whether or not the toggle is currently shown.
            /// </summary>
            public bool IsPresent
            {
                get
                {
                    return playerPresentToggle.value;
                }
            }

            /// <summary>
            /// Cached on the first Allocate so later calls pass the same delegate.
            /// </summary>
            private static CreateScriptDelegate createScript = null;

            /// <summary>
            /// Gets a pooled or newly cloned row under the table, with CreateScript attaching the
            /// component; the as cast yields null if the item is of another type.
            /// </summary>
            public static FactionListItem Allocate(GameObject template, UITable table)
            {
                if (createScript == null)
                {
                    createScript = CreateScript;
                }

                return ExpandableListItem.AllocateInternal(template, table, createScript) as FactionListItem;
            }

            /// <summary>
            /// Fills the name, colours and banner. In lobby mode it hides both toggles and the lock
            /// icon and leaves the toggle values untouched; otherwise it writes both values and
            /// shows the lock icon for locked factions.
            /// </summary>
            public void SetItemDetails(Faction f, bool isHuman, bool isPresent, bool isLocked)
            {
                faction = f;
                Locked = isLocked;
                factionNameLabel.text = f.FullName;

                bgColorSprite.color = SymbolSet.GetPrimaryColorUI(f.ColorSetIndex);
                factionSymbol.color = SymbolSet.GetSecondaryColorUI(f.ColorSetIndex);
                
                //The actual useAltColours preferences will be set at start
                string symbolName = f.SymbolName;
                if (PlayerSettings.Instance.UseAltBannerSymbols && !string.IsNullOrEmpty(f.AltSymbolName))
                {
                    symbolName = f.AltSymbolName;
                }
                factionSymbol.mainTexture = SymbolSet.GetBannerTexture(symbolName);

                if (factionSelectOnly)
                {
                    NGUITools.SetActive(humanToggle.gameObject, false);
                    NGUITools.SetActive(playerPresentToggle.gameObject, false);
                    NGUITools.SetActive(lockedSprite.gameObject, false);
                }
                else
                {
                    NGUITools.SetActive(humanToggle.gameObject, true);
                    NGUITools.SetActive(playerPresentToggle.gameObject, (FactionSelectScreen.currentScenario == null));
                    NGUITools.SetActive(lockedSprite.gameObject, isLocked);

                    humanToggle.value = isHuman;
                    playerPresentToggle.value = isPresent;
                }

                NGUITools.SetActive(selectedOutline.gameObject, false);
                NGUITools.SetActive(selectedSymbolOutline.gameObject, false);
                // Every refill starts unselected; SelectFaction marks the chosen row afterwards.
                SetSelected(false);
            }

            /// <summary>
            /// Selection swaps the browse gradient for the dimmed overlay.
            /// </summary>
            public void SetSelected(bool state)
            {
                NGUITools.SetActive(browseGradient.gameObject, state);
                NGUITools.SetActive(dimmedSprite.gameObject, !state);
            }

            /// <summary>
            /// Called after SetItemDetails and overrides its toggle visibility; the parameters
            /// control visibility, not the toggle values.
            /// </summary>
            public void SetWidgetsToSHow(bool isPresent, bool isHuman)
            {
                if (factionSelectOnly)
                {
                    NGUITools.SetActive(playerPresentToggle.gameObject, false);
                    NGUITools.SetActive(humanToggle.gameObject, false);
                    return;
                }

                NGUITools.SetActive(playerPresentToggle.gameObject, isPresent);
                NGUITools.SetActive(humanToggle.gameObject, isHuman);
            }

            protected override void InitComponents()
            {
                base.InitComponents();
            }

            /// <summary>
            /// Looks up the row's widgets by child name and starts both toggles hidden and off. It
            /// lets dragging a row scroll the list and hooks clicks on the background and present
            /// toggle, plus tooltips.
            /// </summary>
            protected override void FindComponents()
            {
                base.FindComponents();

                factionNameLabel = GameObject.GetComponentInChild<UILabel>("Label (Faction Name)", true);
                bgColorSprite = GameObject.GetComponentInChild<UISprite>("Sprite_FactionColorBG", false);
                selectedOutline = GameObject.GetComponentInChild<UISprite>("FactionSelect_Outline", false);
                selectedSymbolOutline = GameObject.GetComponentInChild<UISprite>("FactionSelect_Shape", false);
                browseGradient = GameObject.GetComponentInChild<UISprite>("Sprite_BrowseGradient", false);
                templateBackground = GameObject.GetComponentInChild<UISprite>("Sprite_TemplateBG", false);
                factionSymbol = GameObject.GetComponentInChild<UITexture>("Texture_FactionSymbol", false);
                humanToggle = GameObject.GetComponentInChild<UIToggle>("Sprite_PlayerType", false);
                playerPresentToggle = GameObject.GetComponentInChild<UIToggle>("Sprite_PlayerStatus", false);
                lockedSprite = GameObject.GetComponentInChild<UISprite>("Sprite_FactionLocked", false);
                dimmedSprite = GameObject.GetComponentInChild<UISprite>("Sprite_FactionColor_Dimmed", false);


                NGUITools.SetActive(playerPresentToggle.gameObject, false);
                NGUITools.SetActive(humanToggle.gameObject, false);
                playerPresentToggle.startsActive = false;
                humanToggle.startsActive = false;
                playerPresentToggle.value = false;
                humanToggle.value = false;

                UIScrollView scroll = factionScrollPanel.GetComponent<UIScrollView>();
                if (scroll != null)
                {
                    UIDragScrollView drag = templateBackground.gameObject.AddComponent<UIDragScrollView>();
                    drag.scrollView = scroll;
                }
                
                EventListenerEx.Get(templateBackground.gameObject).onClick += BackgroundClickHandler;
                EventListenerEx.Get(playerPresentToggle.gameObject).onClick += PlayerPresentClickHandler;
                OETooltip.AddSimpleToolTipToObject(playerPresentToggle.gameObject, "TT Faction Present");

                // The collider lets the locked icon receive hover for its tooltip.
                lockedSprite.gameObject.AddCollider(false);
                OETooltip.AddSimpleToolTipToObject(lockedSprite.gameObject, "TT Faction Locked");
            }

            #region EventHandlers

            private void AIToggleChangeHandler()
            {
                Sound2D.PlayUI("DefaultButton");
                SetHumanControl(faction.ID, humanToggle.value);
                SetItemDetails(faction, humanToggle.value, true, false);

                if (humanToggle.value && (this != FactionSelectScreen.selectedItem))
                {
                    FactionSelectScreen.SelectFaction(this);
                }
            }
            
            private void BackgroundClickHandler(GameObject go)
            {
                Sound2D.PlayUI("DefaultButton");
                // Clicking anywhere on the row background selects it, even a locked row; Play then
                // refuses it.
                FactionSelectScreen.SelectFaction(this);
            }

            private void PlayerPresentClickHandler(GameObject go)
            {
                Sound2D.PlayUI("DefaultButton"); 
                // The toggle's value has already changed by the time this runs, so the check sees
                // the new state.
                FactionSelectScreen.FactionPresentChanged(this);
            }

            private void HumanToggleToolTipHandler(GameObject go, bool show)
            {
                if (show)
                {
                    string meldung = humanToggle.value ? "FE Human Control" : "FE AI Control";
                    meldung = TextManager.Translate(meldung);
                    OETooltip.ShowText(meldung);
                }
                else
                {
                    OETooltip.Hide();
                }
            }

            #endregion EventHandlers

            private static ExpandableListItem CreateScript(GameObject go)
            {
                return go.AddComponent<FactionListItem>();
            }
        }

        /// <summary>
        /// Only a true value changes the player faction; false leaves the current one in place.
        /// </summary>
        private static void SetHumanControl(string factionID, bool isHuman)
        {
            if (isHuman)
            {
                playerFactionID = factionID;
            }
        }

        /// <summary>
        /// Runs while leaving the screen when startingGame is set. It builds a scenario or custom
        /// setup with the chosen difficulty and turns, sets the player faction, runs SetupGame
        /// before GameController.BeginGame, and then releases the rows.
        /// </summary>
        private static void BeginGame()
        {
            DifficultyLevel diff = GetSelectedDifficulty();
            int turns = maxTurnsSpinner.CurrentValue;

            GameSetupData setup;
            if (currentScenario != null)
            {
                setup = GameSetupData.CreateForScenario(currentScenario.Name, diff, turns);
                //scenario included factions will be set by default;
            }
            else
            {
                setup = GameSetupData.CreateForCustomGame(diff, turns);

                setup.StartingEra = GetStartingEra();

                // A generated map takes the size, climate set, style and seed from the custom map
                // screen, with a seed of 0 replaced by a random value; an existing custom map is
                // named "Custom" with no other data.
                if (!CustomMapScreen.UsingCustomMap)
                {
                    string size = CustomMapScreen.GetSelectedMapSize().ID;
                    string style = CustomMapScreen.GetSelectedMapStyle().ID;
                    string cset = CustomMapScreen.GetSelectedClimateSet().ID;
                    int seed = CustomMapScreen.GetRandomSeedValue();
                    if (seed == 0)
                    {
                        seed = (int) GameController.GameRandom.Next();
                    }

                    setup.SetMapConstructionData(size, cset, style, seed);
                }
                else
                {
                    setup.SetMapConstructionData("Custom", null, null, 0);
                }

                List<string> includedIDs = new List<string>();
                // Without random factions the present rows are included in list order; otherwise
                // GetRandomFactionsToInclude chooses them.
                if (!UseRandomFactions())
                {
                    foreach (FactionListItem it in factionItems)
                    {
                        if (it.IsPresent)
                        {
                            includedIDs.Add(it.faction.ID);
                        }
                    }
                }
                else
                {
                    includedIDs = GetRandomFactionsToInclude();
                }

                setup.IncludedFactionIDs = includedIDs;
            }
            
            setup.PlayerFactionID = playerFactionID;

            setup.SetupGame();

            GameController.BeginGame();

            // Safe here because the included IDs were already copied out of the rows.
            ReleaseItems();

            UIManager.MapDisplayEnabled = true;

            CreateHUD.EnableElementsForScreen(UIManager.Screen.Game);
        }

        /// <summary>
        /// Keeps as many factions as there are present rows, with the player faction first and the
        /// rest drawn at random from every row without repeats. With 6 rows and 4 present, the
        /// player plus 3 of the other 5 are chosen.
        /// </summary>
        private static List<string> GetRandomFactionsToInclude()
        {
            List<string> ids = new List<string>();
            int max = 0;
            List<string> possibles = new List<string>();
            foreach(FactionListItem it in factionItems)
            {
                if (it.IsPresent)
                {
                    max++;
                }
                possibles.Add(it.faction.ID);
            }

            ids.Add(playerFactionID);
            // If the player ID is not among the rows, Remove changes nothing and all rows stay
            // candidates.
            possibles.Remove(playerFactionID);
            max--;

            while (max > 0 && possibles.Count > 0)
            {
                
                // Draws an index with RangeEx(0, Count), taking 0 directly when only one candidate
                // remains; removing the pick prevents duplicates.
                int pick = possibles.Count == 1 ? 0 : GameController.GameRandom.RangeEx(0, possibles.Count);
                ids.Add(possibles[pick]);
                possibles.RemoveAt(pick);
                max--;
            }

            return ids;
        }

        /// <summary>
        /// Clearing the selection also disables Play, and closing blocks the Play and Back handlers
        /// until the next opening.
        /// </summary>
        private static void BeginClosing()
        {
            SelectFaction(null);
            
            closing = true;
        }

        /// <summary>
        /// Compares the popup's text with each translated difficulty name; an unmatched value logs
        /// an error and falls back to Normal.
        /// </summary>
        private static DifficultyLevel GetSelectedDifficulty()
        {
            string selectedItem = difficultyPopup.value;
            if (selectedItem == TextManager.Translate("AI Difficulty Easy"))
            {
                return DifficultyLevel.Easy;
            }
            else if (selectedItem == TextManager.Translate("AI Difficulty Normal"))
            {
                return DifficultyLevel.Normal;
            }
            else if (selectedItem == TextManager.Translate("AI Difficulty Hard"))
            {
                return DifficultyLevel.Hard;
            }
            else if (selectedItem == TextManager.Translate("AI Difficulty Very Hard"))
            {
                return DifficultyLevel.VeryHard;
            }

            MyDebug.Error("Progress", "Unknown difficulty level in faction selection screen");
            return DifficultyLevel.Normal;
        }

        /// <summary>
        /// Blocks every faction in gameFactionList that is not in the base factions allowed for
        /// CurrentEra and the DLC string. IDs already blocked are skipped, so none is added twice.
        /// </summary>
        private static void SetBlockedCustomFactions(bool forMP)
        {
            //get the dlc string
            string dlcString = null;
            if (forMP)
            {//use the host's DLC
                // In multiplayer the host's DLC is used when known, otherwise the local owned DLC.
                dlcString = GameLobby.HostDLC != null ? GameLobby.HostDLC : AppController.GetOwnedDLCString();
            }
            else
            {
                dlcString = AppController.GetOwnedDLCString();
            }

            //get the allowed factions
            List<Faction> allowed = Faction.GetBaseFactionsAvailableFoEra(CurrentEra, dlcString);

            //Block items not in the list
            foreach (Faction f in gameFactionList)
            {
                if (blockedFactionIDs.Contains(f.ID))
                {
                    continue;
                }

                if (!allowed.Contains(f))
                {
                    blockedFactionIDs.Add(f.ID);
                }
            }

        }
    }
}
