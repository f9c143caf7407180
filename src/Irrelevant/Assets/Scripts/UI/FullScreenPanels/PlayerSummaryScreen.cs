/*
 * Builds and runs a full-screen summary for the current player with four tabbed panels: faction
 * details, victory progress, an itemized list of authority and culture sources, and automation
 * switches. Start subscribes to UIManager.ScreenOpening. The first time the PlayerSummary screen
 * opens, Initialize loads the prefab panels, caches their child widgets, fills translated captions
 * and wires handlers; later openings only enable the panels and refresh the active tab. All state
 * is static and shared, so widgets cached once are reused on every later opening. Both tab changes
 * and reopenings go through UpdateTabData, which rebuilds the selected panel from
 * GameController.CurrentPlayer, and automation toggles send an order back only when a value
 * differs from the player's stored settings.
 */
using System;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    static class PlayerSummaryScreen
    {
        /// <summary>
        /// Number of victory kinds. It sizes the victory widget arrays, which are indexed by
        /// casting UI.VictoryTypes values, so each value used as an index must be below this count.
        /// </summary>
        private const int NUM_VICTORY_AREAS = 4;

        /// <summary>
        /// Raised while SetAutomationTabData writes toggle values, so the onChange handlers ignore
        /// changes made by code rather than by the player.
        /// </summary>
        private static bool initializingControlValues = false;
        /// <summary>
        /// Set at the end of Initialize. UIManager_ScreenOpening checks it so that panels are
        /// loaded and handlers wired only on the first opening.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// True from the PlayerSummary screen opening until another screen opens. Open skips
        /// ChangeScreen while it is set, and UIManager_ScreenOpening hides the panels only when it
        /// was set.
        /// </summary>
        private static bool open = false;

        // Panel
        private static GameObject topPanel;
        private static GameObject bottomPanel;
        private static GameObject playerInfoPanel;
        private static GameObject influencePanel;
        private static GameObject victoryPanel;
        private static GameObject automationPanel;
        private static GameObject statusPanel;

        // Tabs
        private static TabSet tabs;
        private static UITabBase playerTab;
        private static UITabBase victoryTab;
        private static UITabBase influenceTab;
        private static UITabBase automationTab;

        // Player tab
        private static GameObject descriptionScrollPanel;
        private static GameObject advantagesScrollPanel;
        private static UILabel descriptionLabel;
        private static UILabel factionNameLabel;
        /// <summary>
        /// Room for 20 advantage labels. GetPlayerInfoComponents looks up six of them by name, and
        /// SetFactionAdvantage rejects any index at or past the array length.
        /// </summary>
        private static UILabel[] factionFeaturesLabel = new UILabel[20];
        private static UISprite factionSymbolBG;
        private static UITexture factionSymbol;
        /// <summary>
        /// Faction last drawn on the player tab. SetPlayerTabData returns early when the current
        /// faction compares equal to it, which skips the whole redraw.
        /// </summary>
        private static Faction lastFactionShown;

        // Influence tab
        private static GameObject influenceTextScrollPanel;
        private static GameObject authorityScrollPanel;
        private static GameObject cultureScrollPanel;
        private static UILabel influenceText;
        private static UILabel authorityPointsLabel;
        private static UILabel culturePointsLabel;
        /// <summary>
        /// Detached, inactive first rows of each list, one for the caption and one for the number.
        /// AddInfluenceItem clones them for every generated row.
        /// </summary>
        private static GameObject authorityItemTemplate;  // Labels
        private static GameObject authorityNumberTemplate; // Numbers
        private static GameObject cultureItemTemplate;
        private static GameObject cultureNumberTemplate;
        /// <summary>
        /// Positions of the first design-time rows. Every rebuild starts placing rows here.
        /// </summary>
        private static Vector3 authorityItemFirstPos;
        private static Vector3 authorityNumberItemFirstPos;
        private static Vector3 cultureItemFirstPos;
        private static Vector3 cultureNumberItemFirstPos;
        /// <summary>
        /// Vertical step between generated rows, taken from the gap between the first two
        /// design-time rows. For example, rows at y 0 and y -24 give -24, so each new row sits 24
        /// units lower than the one before.
        /// </summary>
        private static float cultureItemOffset;
        private static float authorityItemOffset;
        private static UIToggle authorityToggle;
        private static UIToggle cultureToggle;
        /// <summary>
        /// Running positions for the next row of each list. SetInfluenceItems resets them to the
        /// first positions, and AddInfluenceItem advances them by the list's offset after placing
        /// each row.
        /// </summary>
        private static Vector3 cultureItemNextLabelPos;      // Match to next available row
        private static Vector3 cultureItemNextNumberPos;      // Match to next available row
        private static Vector3 authorityItemNextLabelPos;    // Match to next available row
        private static Vector3 authorityItemNextNumberPos;    // Match to next available row

        // Automation tab
        private static UIToggle autoTechToggle;
        private static UIToggle autoNewSettlementsToggle;
        private static UIToggle autoFarmingToggle;

        // Victory tab
        private static GameObject victoryTextScrollPanel;
        private static UILabel[] victoryRankLabel = new UILabel[NUM_VICTORY_AREAS];
        private static UILabel[] victoryPercentLabel = new UILabel[NUM_VICTORY_AREAS];
        private static UILabel victoryDescriptionText;
        private static UISprite[] victoryFillSprites = new UISprite[NUM_VICTORY_AREAS];
        private static UIToggle[] victoryToggles = new UIToggle[NUM_VICTORY_AREAS];

        
        /// <summary>
        /// Must be called before the screen can show anything, because initialization and enabling
        /// happen only in the ScreenOpening handler it subscribes. Each call adds another
        /// subscription.
        /// </summary>
        public static void Start()
        {
            LinkToEvents();
        }

        /// <summary>
        /// Asks UIManager to switch to the PlayerSummary screen and closes the stack and leader
        /// displays. The panels themselves are enabled in UIManager_ScreenOpening. Calling this
        /// while the screen is already open does nothing.
        /// </summary>
        public static void Open()
        {
            if (!PlayerSummaryScreen.open)
            {
                UIManager.ChangeScreen(UIManager.Screen.PlayerSummary);
                StackDisplay.Close();
                LeaderDisplay.Close();
            }
        }

        public static void LinkToEvents()
        {
            UIManager.ScreenOpening += new UIManager.Transition(UIManager_ScreenOpening);
        }

        /// <summary>
        /// Runs once, on the first opening, and the order of calls matters. The panels must be
        /// loaded before FindComponents searches them, and TranslateText and AddEventHandlers use
        /// the tabs, labels and toggles that FindComponents caches. The flag is set last.
        /// </summary>
        private static void Initialize()
        {
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();
            initialized = true;
        }

        /// <summary>
        /// Instantiates each prefab panel and attaches it to a HUD anchor: the title at top center
        /// and the rest at bottom center. The fields keep these instances for all later lookups and
        /// toggling.
        /// </summary>
        private static void LoadPrefabPanels()
        {
            string panelName = "UI/Panels/UI_FullScreenStatus/Panel_TopTitleStatus";
            topPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_TC);

            panelName = "UI/Panels/UI_FullScreenStatus/Panel_BottomStatusBG";
            bottomPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BC);

            panelName = "UI/Panels/UI_FullScreenStatus/Panel_BottomStatusPlayer";
            playerInfoPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BC);

            panelName = "UI/Panels/UI_FullScreenStatus/Panel_BottomStatusInfluence";
            influencePanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BC);

            panelName = "UI/Panels/UI_FullScreenStatus/Panel_BottomStatusVictory";
            victoryPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BC);

            panelName = "UI/Panels/UI_FullScreenStatus/Panel_BottomStatusAutomation";
            automationPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BC);

            panelName = "UI/Panels/UI_FullScreenStatus/Panel_BottomStatusStatus";
            statusPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BC);
        }

        /// <summary>
        /// Caches the tab set and the widgets of each tab panel. Every lookup assumes the named
        /// children exist in the prefabs loaded just before.
        /// </summary>
        private static void FindComponents()
        {
            // Tabs
            CreateTabSet();
            
            GetPlayerInfoComponents();
            GetInfluenceComponents();
            GetVictoryComponents();
            GetAutomationComponents();
        }

        private static void GetPlayerInfoComponents()
        {
            // Player info
            advantagesScrollPanel = playerInfoPanel.GetChildByName("Advantages Scroll Panel", true);
            descriptionScrollPanel = playerInfoPanel.GetChildByName("Description Scroll Panel", true);
            factionSymbolBG = playerInfoPanel.GetComponentInChild<UISprite>("Sprite Faction Symbol BG", true);
            factionSymbol = playerInfoPanel.GetComponentInChild<UITexture>("Texture FactionSymbolPosition", true);
            descriptionLabel = descriptionScrollPanel.GetComponentInChild<UILabel>(true);
            factionNameLabel = playerInfoPanel.GetComponentInChild<UILabel>("Label (FactionName)", true);

            // The six advantage slots in the prefab, looked up by name into the first six array
            // entries.
            factionFeaturesLabel[0] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 01", true);
            factionFeaturesLabel[1] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 02", true);
            factionFeaturesLabel[2] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 03", true);
            factionFeaturesLabel[3] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 04", true);
            factionFeaturesLabel[4] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 05", true);
            factionFeaturesLabel[5] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 06", true);

            NGUIUtils.FillLabelArray(factionFeaturesLabel);
        }

        /// <summary>
        /// Caches the influence widgets and turns the two sample rows in each factor list into
        /// clone templates and spacing values.
        /// </summary>
        private static void GetInfluenceComponents()
        {
            influenceTextScrollPanel = influencePanel.GetChildByName("Description Scroll Panel", true);
            influenceText = influenceTextScrollPanel.GetComponentInChild<UILabel>(false);
            authorityPointsLabel = influencePanel.GetComponentInChild<UILabel>("Label (AuthorityPoints)", true);
            culturePointsLabel = influencePanel.GetComponentInChild<UILabel>("Label (CulturePoints)", true);
            authorityScrollPanel = influencePanel.GetChildByName("Authority Factors Scroll Panel", true);
            cultureScrollPanel = influencePanel.GetChildByName("Culture Factors Scroll Panel", true);

            // The two design-time authority rows serve only as samples. The first row's position
            // and the gap to the second are recorded, the first row is kept as a template, and the
            // second is destroyed.
            GameObject authorityItem01 = authorityScrollPanel.GetChildByName("Label (AuthorityFactor01)");
            GameObject authorityItem02 = authorityScrollPanel.GetChildByName("Label (AuthorityFactor02)");
            authorityItemFirstPos = authorityItem01.transform.localPosition;
            // Offset is the second row's y minus the first's, so it is negative when the second
            // row sits lower.
            authorityItemOffset = authorityItem02.transform.localPosition.y - authorityItemFirstPos.y;
            authorityItemTemplate = authorityItem01;
            // Detaching the template from the scroll panel and hiding it keeps it out of the
            // visible list. It also keeps it out of reach of DestroyAllChildren in
            // SetInfluenceItems, which clears the panel before every rebuild.
            authorityItem01.transform.parent = null;
            NGUITools.SetActive(authorityItem01, false);
            // Unity's Destroy takes effect at the end of the frame. The second row was needed only
            // for its position, which has already been read above.
            UnityEngine.Object.Destroy(authorityItem02);

            GameObject cultureItem01 = cultureScrollPanel.GetChildByName("Label (CultureFactor01)");
            GameObject cultureItem02 = cultureScrollPanel.GetChildByName("Label (CultureFactor02)");
            cultureItemFirstPos = cultureItem01.transform.localPosition;
            cultureItemOffset = cultureItem02.transform.localPosition.y - cultureItemFirstPos.y;
            cultureItemTemplate = cultureItem01;
            cultureItem01.transform.parent = null;
            NGUITools.SetActive(cultureItem01, false);
            UnityEngine.Object.Destroy(cultureItem02);

            // Number columns record only their first position. AddInfluenceItem steps them by the
            // matching caption offset, so each number stays on the same row as its caption.
            GameObject authorityNumber01 = authorityScrollPanel.GetChildByName("Label (AuthorityPoints01)");
            GameObject authorityNumber02 = authorityScrollPanel.GetChildByName("Label (AuthorityPoints02)");
            authorityNumberItemFirstPos = authorityNumber01.transform.localPosition;
            authorityNumberTemplate = authorityNumber01;
            authorityNumber01.transform.parent = null;
            NGUITools.SetActive(authorityNumber01, false);
            UnityEngine.Object.Destroy(authorityNumber02);

            GameObject cultureNumber01 = cultureScrollPanel.GetChildByName("Label (CulturePoints01)");
            GameObject cultureNumber02 = cultureScrollPanel.GetChildByName("Label (CulturePoints02)");
            cultureNumberItemFirstPos = cultureNumber01.transform.localPosition;
            cultureNumberTemplate = cultureNumber01;
            cultureNumber01.transform.parent = null;
            NGUITools.SetActive(cultureNumber01, false);
            UnityEngine.Object.Destroy(cultureNumber02);

            authorityToggle = influencePanel.GetComponentInChild<UIToggle>("Toggle Authority", true);
            cultureToggle = influencePanel.GetComponentInChild<UIToggle>("Toggle Culture", true);
        }

        /// <summary>
        /// Each widget is stored at the index of its UI.VictoryTypes value, so SetVictoryTabData
        /// and UpdateVictoryText can address a victory kind by casting the enum.
        /// </summary>
        private static void GetVictoryComponents()
        {
            victoryTextScrollPanel = victoryPanel.GetChildByName("Description Scroll Panel", true);
            victoryDescriptionText = victoryTextScrollPanel.GetComponentInChild<UILabel>(false);
            victoryRankLabel[(int)UI.VictoryTypes.Conquest] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest Rank)", true);
            victoryPercentLabel[(int)UI.VictoryTypes.Conquest] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest Turns)", true);
            victoryRankLabel[(int)UI.VictoryTypes.Culture] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory Rank)", true);
            victoryPercentLabel[(int)UI.VictoryTypes.Culture] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory Turns)", true);
            victoryRankLabel[(int)UI.VictoryTypes.Points] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory Rank)", true);
            victoryPercentLabel[(int)UI.VictoryTypes.Points] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory Turns)", true);
            victoryRankLabel[(int)UI.VictoryTypes.SOH] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven Rank)", true);
            victoryPercentLabel[(int)UI.VictoryTypes.SOH] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven Turns)", true);

            victoryFillSprites[(int)UI.VictoryTypes.Conquest] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory Conquest Image)", true);
            victoryFillSprites[(int)UI.VictoryTypes.Culture] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory Culture Image)", true);
            victoryFillSprites[(int)UI.VictoryTypes.Points] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory Points Image)", true);
            victoryFillSprites[(int)UI.VictoryTypes.SOH] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory SOH Image)", true);

            victoryToggles[(int)UI.VictoryTypes.Conquest] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory Conquest", true);
            victoryToggles[(int)UI.VictoryTypes.Culture] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory Culture", true);
            victoryToggles[(int)UI.VictoryTypes.Points] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory Points", true);
            victoryToggles[(int)UI.VictoryTypes.SOH] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory SOH", true);
        }

        private static void GetAutomationComponents()
        {
            // Toggles
            autoTechToggle = automationPanel.GetComponentInChild<UIToggle>("Toggle Tech", true);
            autoNewSettlementsToggle = automationPanel.GetComponentInChild<UIToggle>("Toggle Settlements", true);
            autoFarmingToggle = automationPanel.GetComponentInChild<UIToggle>("Toggle Farming", true);
        }

        /// <summary>
        /// Fills static captions once with translated text. influenceText gets an initial value
        /// here; UpdateInfluenceText replaces it whenever the influence tab is filled or an
        /// influence toggle is clicked.
        /// </summary>
        private static void TranslateText()
        {
            // Top
            UILabel label = topPanel.GetComponentInChild<UILabel>(true);
            label.text = TextManager.Translate("UI Status Screen Title");

            // Tabs
            label = playerTab.gameObject.GetComponentInChild<UILabel>(false);
            label.text = TextManager.Translate("Status Tab Player Info");
            label = victoryTab.gameObject.GetComponentInChild<UILabel>(false);
            label.text = TextManager.Translate("Status Tab Victory");
            label = influenceTab.gameObject.GetComponentInChild<UILabel>(false);
            label.text = TextManager.Translate("Status Tab Influence");
            label = automationTab.gameObject.GetComponentInChild<UILabel>(false);
            label.text = TextManager.Translate("Status Tab Automation");

            // Influence
            label = influencePanel.GetComponentInChild<UILabel>("Label (Authority)", true);
            label.text = TextManager.Translate("UI Influence Authority");
            label = influencePanel.GetComponentInChild<UILabel>("Label (Culture)", true);
            label.text = TextManager.Translate("UI Influence Culture");
            influenceText.text = TextManager.Translate("UI Influence Authority");

            // Victory Panel
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest)", true);
            label.text = TextManager.Translate("UI Status Conquest Victory Name");
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest Text)", true);
            label.text = TextManager.Translate("UI Status Conquest Victory Stat Text");
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory)", true);
            label.text = TextManager.Translate("UI Status Culture Victory Name");
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory Text)", true);
            label.text = TextManager.Translate("UI Status Culture Victory Stat Text");
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory)", true);
            label.text = TextManager.Translate("UI Status Points Victory Name");
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory Text)", true);
            label.text = TextManager.Translate("UI Status Points Victory Stat Text");
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven)", true);
            label.text = TextManager.Translate("UI Status SOH Victory Name");
            label = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven Text)", true);
            label.text = TextManager.Translate("UI Status SOH Victory Stat Text");

            // Automation panel
            label = automationPanel.GetComponentInChild<UILabel>("Label (AutoSettlements)", true);
            label.text = TextManager.Translate("UI Automation New Settlements");
            label = automationPanel.GetComponentInChild<UILabel>("Label (AutoTech)", true);
            label.text = TextManager.Translate("UI Automation Technology");
            label = automationPanel.GetComponentInChild<UILabel>("Label (AutoFarming)", true);
            label.text = TextManager.Translate("UI Automation Farming");
        }

        /// <summary>
        /// Subscribes to ActiveChanged before adding the tabs, then adds the four bottom-panel tabs
        /// in the order player, victory, influence, automation.
        /// </summary>
        private static void CreateTabSet()
        {
            tabs = new TabSet();
            tabs.ActiveChanged += new System.Action(tabs_ActiveChanged);

            playerTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab PlayerInfo", true);
            victoryTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab Victory", true);
            influenceTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab Influence", true);
            automationTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab Automation", true);

            tabs.AddTab(playerTab);
            tabs.AddTab(victoryTab);
            tabs.AddTab(influenceTab);
            tabs.AddTab(automationTab);
        }


        /// <summary>
        /// Influence and victory toggles use click events only to refresh the description text.
        /// Automation toggles use onChange, whose handlers check initializingControlValues and the
        /// stored settings before acting.
        /// </summary>
        private static void AddEventHandlers()
        {
            UIEventListener.Get(authorityToggle.gameObject).onClick += new UIEventListener.VoidDelegate(InfluencePanelToggleHandler);
            UIEventListener.Get(cultureToggle.gameObject).onClick += new UIEventListener.VoidDelegate(InfluencePanelToggleHandler);

            // All four victory toggles share one click handler, which reads their values to choose
            // the text.
            foreach (UIToggle toggle in victoryToggles)
                UIEventListener.Get(toggle.gameObject).onClick += new UIEventListener.VoidDelegate(VictoryPanelToggleHandler);


            autoTechToggle.onChange.Add(new EventDelegate(AutoTechChangeHandler));
            autoNewSettlementsToggle.onChange.Add(new EventDelegate(AutoSettlementChangeHandler));
            autoFarmingToggle.onChange.Add(new EventDelegate(AutoFarmingChangeHandler));
        }


        /// <summary>
        /// Handles every screen change. On the first PlayerSummary opening it initializes; every
        /// such opening then sets the background and portrait for the current player and enables
        /// the panels. Any other screen hides the panels, but only if this screen was open, because
        /// before the first opening the panel fields are still unset.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.PlayerSummary)
            {
                if (!initialized)
                    Initialize();

                // Set on every opening, since the current player can differ between openings.
                FullScreenCommon.SetDiplomacyBackground(GameController.CurrentPlayer);
                FullScreenCommon.SetHeadAndBody(GameController.CurrentPlayer, FullScreenCommon.PictureType.Friendly);
                EnablePanels(true);
                open = true;
            }
            else if (open)
            {
                EnablePanels(false);
                open = false;
            }
        }

        /// <summary>
        /// Shows the newly active tab's panel and hides the others. With no active tab, all four
        /// panels are hidden and no data is filled.
        /// </summary>
        private static void tabs_ActiveChanged()
        {
            UITabBase tab = tabs.ActiveTab;

            ActivateTabPanel(tab);
            if (tab != null)
            {
                UpdateTabData();
            }
        }

        /// <summary>
        /// Rebuilds the active tab's panel from the current player's state. It runs on every tab
        /// change and every reopening, so each fill method must give the same result when run
        /// repeatedly.
        /// </summary>
        private static void UpdateTabData()
        {
            UITabBase tab = tabs.ActiveTab;
            if (tab == playerTab)
                SetPlayerTabData();
            else if (tab == victoryTab)
                SetVictoryTabData();
            else if (tab == influenceTab)
                SetInfluenceTabData();
            else if (tab == automationTab)
                SetAutomationTabData();
        }

        /// <summary>
        /// Passing null hides all four tab panels. The top, bottom and status panels are not
        /// touched here.
        /// </summary>
        private static void ActivateTabPanel(UITabBase toActivate)
        {
            NGUITools.SetActive(playerInfoPanel, playerTab == toActivate);
            NGUITools.SetActive(victoryPanel, victoryTab == toActivate);
            NGUITools.SetActive(influencePanel, influenceTab == toActivate);
            NGUITools.SetActive(automationPanel, automationTab == toActivate);
        }


        private static void SetStatusTabData()
        {
        }

        /// <summary>
        /// Writes the two totals and the description text, then rebuilds the factor rows. The
        /// factor scroll views are reset both before and after the rows are rebuilt.
        /// </summary>
        private static void SetInfluenceTabData()
        {
            authorityPointsLabel.text = GameController.CurrentPlayer.GetAuthority().ToString();
            culturePointsLabel.text = GameController.CurrentPlayer.GetCulture().ToString();
            UpdateInfluenceText();
            authorityScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            cultureScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            // Rows are rebuilt from scratch on every visit to the tab rather than updated in
            // place.
            SetInfluenceItems();
            authorityScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            cultureScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Clears both factor lists and rebuilds them in a fixed order. The order is: faction
        /// capabilities, player capabilities, leader, royal mother, succession crisis, diplomatic
        /// modifiers, technologies, issued edicts, cancelled edicts, then offices and advisors. A
        /// row with isCulture false goes to the authority list; a row with isCulture true goes to
        /// the culture list.
        /// </summary>
        private static void SetInfluenceItems()
        {
            authorityScrollPanel.DestroyAllChildren();
            cultureScrollPanel.DestroyAllChildren();
            // Placement restarts at the first row because the old rows have just been destroyed.
            cultureItemNextLabelPos = cultureItemFirstPos;
            cultureItemNextNumberPos = cultureNumberItemFirstPos;
            authorityItemNextLabelPos = authorityItemFirstPos;
            authorityItemNextNumberPos = authorityNumberItemFirstPos;

            Player player = GameController.CurrentPlayer;
            // From the faction, Authority and Culture capabilities get generic captions, while
            // PuppetEmperor and ImperialJadeSeal use their own translated capability name as
            // authority rows. Other capabilities add nothing.
            foreach (Capability cap in player.Faction.Capabilities)
            {
                if (cap.Ability == CapabilityType.Authority)
                    AddInfluenceItem(false, TextManager.Translate("UI Auth Faction Advantage"), cap.Level);
                else if (cap.Ability == CapabilityType.Culture)
                    AddInfluenceItem(true, TextManager.Translate("UI Culture Faction Advantage"), cap.Level);
                else if (cap.Ability == CapabilityType.PuppetEmperor || cap.Ability == CapabilityType.ImperialJadeSeal)
                    AddInfluenceItem(false, TextManager.Translate("CAP " + cap.Ability.ID), cap.Level);
            }

            // From the player's own capabilities, only the two imperial capabilities are listed,
            // both as authority rows.
            foreach (Capability cap in player.Capabilities)
            {
                if (cap.Ability == CapabilityType.PuppetEmperor || cap.Ability == CapabilityType.ImperialJadeSeal)
                    AddInfluenceItem(false, TextManager.Translate("CAP " + cap.Ability.ID), cap.Level);
            }

            // The leader row is added whenever a faction leader exists, showing that leader's
            // authority even when it is zero.
            Leader leader = Leader.GetFactionLeader(player);
            if (leader != null)
            {
                AddInfluenceItem(false, TextManager.Translate("UI Auth Leader"), leader.Authority);
            }

            // Requires a leader because the mother is found through the leader's court character.
            // The row also needs the royal court rule and a nonzero authority value.
            if (GameData.Current.UseRoyalCourt && leader != null)
            {
                CourtCharacter mother = leader.CourtCharacter.GetMother();
                if (mother != null && mother.Authority != 0)
                {
                    AddInfluenceItem(false, TextManager.Translate("UI Influence Royal Mother"), mother.Authority);
                }
            }

            // Added when the succession crisis value is nonzero, and that value is shown as it is.
            if (player.SuccessionCrisis != 0)
            {
                AddInfluenceItem(false, TextManager.Translate("UI Auth Succession"), player.SuccessionCrisis);
            }

            AddDiplomaticAuthorityModifiers();

            // Each technology can add several rows, one for each Authority or Culture capability.
            // Each row is captioned with the translated prefix, a colon and the technology's name.
            string techText = TextManager.Translate("UI Influence Tech") + " : ";
            foreach (TechManager.InventionRecord invention in player.TechManager.Tech)
            {
                Technology t = invention.Item;
                foreach (Capability cap in t.Capabilities)
                {
                    if (cap.Ability == CapabilityType.Authority)
                        AddInfluenceItem(false, techText + t.ScreenName, cap.Level);
                    else if (cap.Ability == CapabilityType.Culture)
                        AddInfluenceItem(true, techText + t.ScreenName, cap.Level);
                }
            }

            // Edict effect values are cast to int, so fractions are truncated toward zero; for
            // example, 2.7 shows as 2.
            string edictText = TextManager.Translate("UI Influence Edict") + " : ";
            foreach (Edict edict in player.Edicts.IssuedEdicts)
            {
                foreach (Edict.Effect e in edict.Effects)
                {
                    if (e.EffectType == EdictEffectType.Authority)
                        AddInfluenceItem(false, edictText + edict.ScreenName, (int)e.Value);
                    else if (e.EffectType == EdictEffectType.Culture)
                        AddInfluenceItem(true, edictText + edict.ScreenName, (int)e.Value);

                }
            }

            // Cancelled-edict totals are fetched once for each effect type and listed only when
            // nonzero.
            float cancelledEdictEffect = player.Edicts.GetCancelledEdictEffect(EdictEffectType.Authority);
            if (cancelledEdictEffect != 0)
            {
                AddInfluenceItem(false, TextManager.Translate("UI Influence Cancelled Edict"), (int)cancelledEdictEffect);
            }

            cancelledEdictEffect = player.Edicts.GetCancelledEdictEffect(EdictEffectType.Culture);
            if (cancelledEdictEffect != 0)
            {
                AddInfluenceItem(true, TextManager.Translate("UI Influence Cancelled Edict"), (int)cancelledEdictEffect);
            }

            if (GameData.Current.UseRoyalCourt)
            {
                // Read only under the royal court rule, and listed only when the value is still
                // positive after truncation to int.
                int advisorMod = (int)player.GovernmentEffects.Effects[(int)OfficeEffectType.Authority];
                if (advisorMod > 0)
                {
                    AddInfluenceItem(false, TextManager.Translate("UI Influence Offices and Advisors"), advisorMod);
                }
            }
        }

        /// <summary>
        /// Adds at most one penalty row and one tiered bonus row to the authority list.
        /// </summary>
        private static void AddDiplomaticAuthorityModifiers()
        {
            PlayerRelations relations = GameController.CurrentPlayer.Relations;
            int numRecognizing = relations.NumRecognizingUsAsEmperor;
            // A vassal gets the vassal penalty, and a player who recognizes another emperor gets
            // that penalty instead. In both cases the count used for the bonus becomes the number
            // of direct or indirect vassals rather than recognizers. The overlord check takes
            // precedence when both indices are set.
            if (relations.OverlordIndex != -1)
            {
                AddInfluenceItem(false, TextManager.Translate("UI Vassal Authority Penalty"), -GeneralRules.VassalAuthorityPenalty);
                numRecognizing = relations.GetNumDirectOrIndirectVassals();
            }
            else if (relations.RecognizedEmperorIndex != -1)
            {
                AddInfluenceItem(false, TextManager.Translate("UI Other Emperor Authority Penalty"), -GeneralRules.RecognizeOtherEmperorPenalty);
                numRecognizing = relations.GetNumDirectOrIndirectVassals(); //force our vassals to reflect our actual overlord
            }

            // Tiers are checked from the highest down, so only the best one applies. With 6
            // recognizers and no overlord the 5-recognizer bonus is added; with 0, none is added.
            // The else branch uses the same rule values under vassal captions.
            if (relations.RecognizedEmperorIndex == -1 && relations.OverlordIndex == -1)
            {
                if (numRecognizing >= 8)
                    AddInfluenceItem(false, TextManager.Translate("UI 8 Recognizers Authority Bonus"), GeneralRules.AuthorityBonus8Recognizers);
                else if (numRecognizing >= 5)
                    AddInfluenceItem(false, TextManager.Translate("UI 5 Recognizers Authority Bonus"), GeneralRules.AuthorityBonus5Recognizers);
                else if (numRecognizing >= 3)
                    AddInfluenceItem(false, TextManager.Translate("UI 3 Recognizers Authority Bonus"), GeneralRules.AuthorityBonus3Recognizers);
                else if (numRecognizing >= 1)
                    AddInfluenceItem(false, TextManager.Translate("UI 1 Recognizer Authority Bonus"), GeneralRules.AuthorityBonus1Recognizer);
            }
            else
            {
                if (numRecognizing >= 8)
                    AddInfluenceItem(false, TextManager.Translate("UI 8 Vassals Authority Bonus"), GeneralRules.AuthorityBonus8Recognizers);
                else if (numRecognizing >= 5)
                    AddInfluenceItem(false, TextManager.Translate("UI 5 Vassals Authority Bonus"), GeneralRules.AuthorityBonus5Recognizers);
                else if (numRecognizing >= 3)
                    AddInfluenceItem(false, TextManager.Translate("UI 3 Vassals Authority Bonus"), GeneralRules.AuthorityBonus3Recognizers);
                else if (numRecognizing >= 1)
                    AddInfluenceItem(false, TextManager.Translate("UI 1 Vassal Authority Bonus"), GeneralRules.AuthorityBonus1Recognizer);
            }
        }

        /// <summary>
        /// Creates one row: it clones a caption and a number into the chosen list, places them at
        /// that list's running positions, then advances both positions by the list's offset. The
        /// number is written with int.ToString, so negative values such as penalties keep their
        /// minus sign.
        /// </summary>
        private static void AddInfluenceItem(bool isCulture, string text, int number)
        {
            GameObject itemLabel = null;
            GameObject itemNumber = null;
            if (isCulture)
            {
                // NGUITools.AddChild instantiates the template under the scroll panel. The clone
                // starts inactive like its template, which is why it is activated before its text
                // is set.
                itemLabel = NGUITools.AddChild(cultureScrollPanel, cultureItemTemplate);
                itemLabel.transform.localPosition = cultureItemNextLabelPos;
                cultureItemNextLabelPos.y += cultureItemOffset;

                itemNumber = NGUITools.AddChild(cultureScrollPanel, cultureNumberTemplate);
                itemNumber.transform.localPosition = cultureItemNextNumberPos;
                cultureItemNextNumberPos.y += cultureItemOffset;
            }
            else
            {
                itemLabel = NGUITools.AddChild(authorityScrollPanel, authorityItemTemplate);
                itemLabel.transform.localPosition = authorityItemNextLabelPos;
                authorityItemNextLabelPos.y += authorityItemOffset;

                itemNumber = NGUITools.AddChild(authorityScrollPanel, authorityNumberTemplate);
                itemNumber.transform.localPosition = authorityItemNextNumberPos;
                authorityItemNextNumberPos.y += authorityItemOffset;
            }
            NGUITools.SetActive(itemLabel, true);
            NGUITools.SetActive(itemNumber, true);
            itemLabel.GetComponent<UILabel>().text = text;
            itemNumber.GetComponent<UILabel>().text = number.ToString();
        }


        /// <summary>
        /// Sets the toggles from the player's settings with initializingControlValues raised. This
        /// makes the onChange handlers return early instead of issuing orders for values that
        /// already match.
        /// </summary>
        private static void SetAutomationTabData()
        {
            AutomationSettings settings = GameController.CurrentPlayer.Automation;
            initializingControlValues = true;
            autoTechToggle.value = settings.ManageTech;
            autoNewSettlementsToggle.value = settings.AutomanageNewSettlements;
            autoFarmingToggle.value = settings.ManageFarming;
            initializingControlValues = false;
        }

        /// <summary>
        /// Refreshes the description text, updates the counters through the static
        /// VPCounter.Update, then fills the rank, progress label and fill bar for each victory
        /// kind. A kind that is disabled by game settings gets blank labels and an empty bar.
        /// </summary>
        private static void SetVictoryTabData()
        {
            UpdateVictoryText();

            VPCounter.Update();
            VPCounter vpCounter = GameController.CurrentPlayer.VPCounter;

            if (GameData.Current.CanWinByDomination)
            {
                // Progress is scaled so that the required percentage reads as 100, and integer
                // division truncates. For example, 30 against a required 60 gives 50, shown as 50%
                // with a half-filled bar.
                int percent = (vpCounter.ConquestVictoryPercent * 100) / GeneralRules.ConquestVictoryPercentRequired;

                victoryRankLabel[(int)UI.VictoryTypes.Conquest].text = TextManager.GetOrdinalNumber(vpCounter.ConquestRank);
                victoryPercentLabel[(int)UI.VictoryTypes.Conquest].text = percent.ToString() + "%";
                // The bar uses the truncated percent divided by 100, so it moves in whole-percent
                // steps, and progress beyond the requirement gives a value above 1.
                victoryFillSprites[(int)UI.VictoryTypes.Conquest].fillAmount = percent / 100f;
            }
            else
            {
                victoryRankLabel[(int)UI.VictoryTypes.Conquest].text = string.Empty;
                victoryPercentLabel[(int)UI.VictoryTypes.Conquest].text = string.Empty;
                victoryFillSprites[(int)UI.VictoryTypes.Conquest].fillAmount = 0;
            }

            // Same pattern as conquest, measured against the required son-of-heaven percentage.
            if (GameData.Current.CanWinBySOH)
            {
                int percent = (vpCounter.SOHVictoryPercent * 100) / GeneralRules.SOHVictoryPercentRequired;

                victoryRankLabel[(int)UI.VictoryTypes.SOH].text = TextManager.GetOrdinalNumber(vpCounter.SOHRank);
                victoryPercentLabel[(int)UI.VictoryTypes.SOH].text = percent.ToString() + "%";
                victoryFillSprites[(int)UI.VictoryTypes.SOH].fillAmount = percent / 100f;
            }
            else
            {
                victoryRankLabel[(int)UI.VictoryTypes.SOH].text = string.Empty;
                victoryPercentLabel[(int)UI.VictoryTypes.SOH].text = string.Empty;
                victoryFillSprites[(int)UI.VictoryTypes.SOH].fillAmount = 0;
            }

            if (GameController.CultureVictoryAllowed())
            {
                // Culture progress is measured against a per-player points target; for example,
                // 120 points against a target of 400 gives 30%.
                int vpToWin = VPCounter.GetCulturePointsToWin(GameController.CurrentPlayer);
                int percent = (vpCounter.CultureVPS * 100) / vpToWin;

                victoryRankLabel[(int)UI.VictoryTypes.Culture].text = TextManager.GetOrdinalNumber(vpCounter.CultureRank);
                victoryPercentLabel[(int)UI.VictoryTypes.Culture].text = percent.ToString() + "%";
                victoryFillSprites[(int)UI.VictoryTypes.Culture].fillAmount = percent / 100f;

            }
            else
            {
                victoryRankLabel[(int)UI.VictoryTypes.Culture].text = string.Empty;
                victoryPercentLabel[(int)UI.VictoryTypes.Culture].text = string.Empty;
                victoryFillSprites[(int)UI.VictoryTypes.Culture].fillAmount = 0;
            }
            // A turn limit of zero or above 9999 is treated as having no points victory.
            if (GameData.Current.TurnLimit == 0 || GameData.Current.TurnLimit > 9999)
            {
                victoryRankLabel[(int)UI.VictoryTypes.Points].text = string.Empty;
                victoryPercentLabel[(int)UI.VictoryTypes.Points].text = string.Empty;
                victoryFillSprites[(int)UI.VictoryTypes.Points].fillAmount = 0;
            }
            else
            {
                // Here the label shows turns left instead of a percent, and the bar fills with
                // elapsed turns. For example, a limit of 300 at turn 120 shows 180 with a 0.4
                // fill.
                int turnsLeft = GameData.Current.TurnLimit - GameController.CurrentTurn;
                float barFactor = (float)GameController.CurrentTurn / (float)GameData.Current.TurnLimit;

                victoryRankLabel[(int)UI.VictoryTypes.Points].text = TextManager.GetOrdinalNumber(vpCounter.GloryRank);
                victoryPercentLabel[(int)UI.VictoryTypes.Points].text = turnsLeft.ToString();
                victoryFillSprites[(int)UI.VictoryTypes.Points].fillAmount = barFactor;
            }

        }


        /// <summary>
        /// Fills the faction banner, name, description and advantage list. Colors come from the
        /// faction's color set, and the alternate banner is used only when the player setting asks
        /// for it and the faction has a non-empty alternate symbol name.
        /// </summary>
        private static void SetPlayerTabData()
        {
            Faction faction = GameController.CurrentPlayer.Faction;
            // Compared with ==, so the player tab is redrawn only when the current player's
            // faction changes.
            if (lastFactionShown == faction)
                return;

            lastFactionShown = faction;
            factionSymbolBG.color = SymbolSet.GetPrimaryColorUI(faction.ColorSetIndex);
            factionSymbol.color = SymbolSet.GetSecondaryColorUI(faction.ColorSetIndex);

            if (PlayerSettings.Instance.UseAltBannerSymbols && !string.IsNullOrEmpty(faction.AltSymbolName))
                factionSymbol.mainTexture = SymbolSet.GetBannerTexture(faction.AltSymbolName);
            else
                factionSymbol.mainTexture = SymbolSet.GetBannerTexture(faction.SymbolName);

            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            factionNameLabel.text = faction.FullName;
            descriptionLabel.text = faction.Description;

            ShowFactionAdvantages(faction);

            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Ignores changes written by SetAutomationTabData. It sends an automation order and plays
        /// a click only when the toggle disagrees with the stored setting, so a toggle that already
        /// matches issues no order.
        /// </summary>
        private static void AutoTechChangeHandler()
        {
            if (initializingControlValues)
                return;

            AutomationSettings settings = GameController.CurrentPlayer.Automation;
            if (settings.ManageTech != autoTechToggle.value)
            {
                Orders.OrderPlayerAutomation(GameController.CurrentPlayer, 3, autoTechToggle.value);
                Sound2D.PlayUI("DefaultButton");
            }
        }

        /// <summary>
        /// Same pattern as AutoTechChangeHandler, applied to new-settlement management.
        /// </summary>
        private static void AutoSettlementChangeHandler()
        {
            if (initializingControlValues)
                return;

            AutomationSettings settings = GameController.CurrentPlayer.Automation;
            if (settings.AutomanageNewSettlements != autoNewSettlementsToggle.value)
            {
                Orders.OrderPlayerAutomation(GameController.CurrentPlayer, 0, autoNewSettlementsToggle.value);
                Sound2D.PlayUI("DefaultButton");
            }
        }

        /// <summary>
        /// Same pattern as AutoTechChangeHandler, applied to farming management.
        /// </summary>
        private static void AutoFarmingChangeHandler()
        {
            if (initializingControlValues)
                return;

            AutomationSettings settings = GameController.CurrentPlayer.Automation;
            if (settings.ManageFarming != autoFarmingToggle.value)
            {
                Orders.OrderPlayerAutomation(GameController.CurrentPlayer, 2, autoFarmingToggle.value);
                Sound2D.PlayUI("DefaultButton");
            }
        }

        /// <summary>
        /// Hides every slot, then fills slots in sequence: one per faction capability, followed by
        /// one line for each of four specific tags the faction has, in a fixed order.
        /// </summary>
        private static void ShowFactionAdvantages(Faction f)
        {
            ClearFactionAdvantages();
            int count = 0;
            foreach (Capability cap in f.Capabilities)
            {
                SetFactionAdvantage(count++, cap);
            }

            if (f.Tags.ContainsKey("Farmers"))
                SetFactionAdvantage(count++, TextManager.Translate("TAG Farmers"));
            if (f.Tags.ContainsKey("Herders"))
                SetFactionAdvantage(count++, TextManager.Translate("TAG Herders"));
            if (f.Tags.ContainsKey("Nestorian Christian"))
                SetFactionAdvantage(count++, TextManager.Translate("UI Faction Tag Christian"));
            if (f.Tags.ContainsKey("Islamic"))
                SetFactionAdvantage(count++, TextManager.Translate("UI Faction Tag Muslim"));
        }

        /// <summary>
        /// Shows the slot with a bullet prefix. For an index past the last array slot it logs an
        /// error and drops the text instead of throwing.
        /// </summary>
        private static void SetFactionAdvantage(int index, string text)
        {
            if (index >= factionFeaturesLabel.Length)
            {
                MyDebug.Error("UI", "Too many faction advantages");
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
        /// Deactivates every slot in the array before ShowFactionAdvantages fills from index 0.
        /// </summary>
        private static void ClearFactionAdvantages()
        {
            for (int i = 0; i < factionFeaturesLabel.Length; i++)
                NGUITools.SetActive(factionFeaturesLabel[i].gameObject, false);
        }

        /// <summary>
        /// Runs when either influence toggle is clicked. UpdateInfluenceText reads the authority
        /// toggle to decide which description to show.
        /// </summary>
        private static void InfluencePanelToggleHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultTab");
            UpdateInfluenceText();
        }

        private static void VictoryPanelToggleHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultTab");
            UpdateVictoryText();
        }

        /// <summary>
        /// Hiding turns off the top and bottom panels and all four tab panels. Showing with no
        /// active tab selects the player tab and leaves showing and filling it to
        /// tabs_ActiveChanged. With a tab already active, it shows and refreshes that tab directly.
        /// </summary>
        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(bottomPanel, toggle);
            if (!toggle)
                ActivateTabPanel(null);
            else if (tabs.ActiveTab == null)
                tabs.SetActiveTab(playerTab);
            else
            {
                ActivateTabPanel(tabs.ActiveTab);
                UpdateTabData();
            }
        }

        /// <summary>
        /// The authority toggle decides the text. In any other case, including both toggles off, it
        /// shows the culture description followed by the trade benefit line.
        /// </summary>
        private static void UpdateInfluenceText()
        {
            influenceTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            if (authorityToggle.value)
            {
                influenceText.text = TextManager.Translate("UI Authority Description");
            }
            else
            {
                float tradeBonus = 50f;
                // tradeBonus is a local constant passed as the argument of the formatted
                // translation.
                influenceText.text = TextManager.Translate("UI Culture Description") + "\n\n" + TextManager.TranslateFormatted("UI Culture Trade Benefit", tradeBonus);
            }
            influenceTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Toggles are checked in the order conquest, culture, points, son of heaven, and the first
        /// one that is on decides the text. If none is on, the text is left as it was.
        /// </summary>
        private static void UpdateVictoryText()
        {
            victoryTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            if (victoryToggles[(int)UI.VictoryTypes.Conquest].value)
            {
                if (GameData.Current.CanWinByDomination)
                {
                    string key = TextManager.Translate("UI Conquest Victory Text");
                    // The translated text is used as a format string, with the required conquest
                    // percentage as its first argument.
                    victoryDescriptionText.text = string.Format(key, GeneralRules.ConquestVictoryPercentRequired);
                }
                else
                    victoryDescriptionText.text = TextManager.Translate("UI VC Unavailable");
            }
            else if (victoryToggles[(int)UI.VictoryTypes.Culture].value)
            {
                if (GameController.CultureVictoryAllowed())
                {
                    string key = TextManager.Translate("UI Culture Victory Text");
                    // Turns the margin multiplier into a percentage lead; for example, a margin of
                    // 1.5 gives 150 - 100 = 50.
                    int percentOverOpponent = (int)(GeneralRules.CultureVictoryMargin * 100) - 100;
                    victoryDescriptionText.text = string.Format(key, GeneralRules.CultureVPSRequired, percentOverOpponent);
                }
                else victoryDescriptionText.text = TextManager.Translate("UI VC Unavailable");
            }
            else if (victoryToggles[(int)UI.VictoryTypes.Points].value)
            {
                if (GameData.Current.TurnLimit == 0 || GameData.Current.TurnLimit > 9999) // Victory condition disabled, no seeking glory
                    victoryDescriptionText.text = TextManager.Translate("UI No Points Victory Text");
                else
                {
                    string key = TextManager.Translate("UI Glory Victory Text");
                    victoryDescriptionText.text = key;
                }
            }
            else if (victoryToggles[(int)UI.VictoryTypes.SOH].value)
            {
                if (GameData.Current.CanWinBySOH)
                {
                    string key = TextManager.Translate("UI SOH Victory Text");
                    victoryDescriptionText.text = string.Format(key, GeneralRules.SOHVictoryPercentRequired);
                }
                else
                    victoryDescriptionText.text = TextManager.Translate("UI VC Unavailable");
            }
            victoryTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }
    }
}
