/*
 * Builds and drives the in-game heads-up display on top of NGUI. Init finds the 2D UI root and its
 * camera, creates nine screen-edge anchors, instantiates the HUD panel prefabs under them, caches
 * their labels, wires click and tooltip handlers, and then hands control to UIManager. After that,
 * UIManager's ScreenOpening event sends each screen change to EnableElementsForScreen, which sets
 * the visibility of every HUD panel for that screen. All state is static: the panels and labels
 * cached during Init are shared by the display update methods and the button handlers, so those
 * methods depend on Init having run first.
 */
using System;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Irrelevant.Assets.Scripts.UnityUtils;
using Screen = Irrelevant.Assets.Scripts.UI.UIManager.Screen;

/// <summary>
/// Class that creates the HUD
/// </summary>
class CreateHUD
{
    /// <summary>
    /// Size of the three parallel bookmark arrays below; the bookmark handler maps button names to
    /// indices 0 through 3.
    /// </summary>
    private const int NumBookMarks = 4;
    /// <summary>
    /// Init searches the scene for the root only when this is still null, so a root assigned before
    /// Init is kept.
    /// </summary>
    public static GameObject uiRoot;
    public static GameObject cameraObject;

    // Some common layers
    public static int layer2D_UI;
    /// <summary>
    /// Bit mask for the UI layer, derived in Init as 1 shifted by the layer number; layer 8, for
    /// example, gives 256.
    /// </summary>
    public static int UILayerMask;

    // Anchors
    public static GameObject anchor_BR;
    /// <summary>
    /// Each anchor is an empty NGUI UIAnchor created under the UI camera in Init and pinned to one
    /// screen side or corner; the HUD panels are parented to these.
    /// </summary>
    public static GameObject anchor_TC;
    public static GameObject anchor_TL;
    public static GameObject anchor_TR;
    public static GameObject anchor_MR;
    public static GameObject anchor_ML;
    public static GameObject anchor_CC;
    public static GameObject anchor_BC;
    public static GameObject anchor_BL;

    /// <summary>
    /// The end-turn, top-left and both screen-button panels are instantiated straight from prefabs
    /// and stay active after loading. The others come through LoadAndAttachPanel and start inactive
    /// until EnableElementsForScreen turns them on.
    /// </summary>
    private static GameObject endTurnPanel;
    private static GameObject topLeftPanel;
    private static GameObject topRightPanel;
    private static GameObject screenButtonMenu;
    private static GameObject screenButtonMenu2;
    private static GameObject factionStatsPanel;
    private static GameObject compassPanel;
    /// <summary>
    /// True while the minimap is shown. It is flipped by MinimapButtonHandler and read whenever the
    /// compass and screen-button menus are re-enabled, so the compass and menus stay hidden while
    /// the map is open.
    /// </summary>
    public static bool MiniMapOpen = false;
    private static UILabel moneyLabel;
    private static UILabel profitLabel;
    private static UILabel turnLabel;
    /// <summary>
    /// Colour of the profit label as it came from the prefab, captured in FindComponents so a
    /// profit of zero or more can return to it after a negative turn painted it in the enemy
    /// colour.
    /// </summary>
    private static Color profitLabelDefaultColor;
    private static UILabel authorityLabel;
    private static UILabel cultureLabel;
    private static GameObject compassSpriteObject;
    private static UITexture factionTexture;
    private static UISprite factionBackground;
    /// <summary>
    /// Children of the top-left panel found by name in Init. The content object is moved between
    /// the slider and the full-screen position depending on the screen.
    /// </summary>
    private static GameObject topLeftPanelBG;
    private static GameObject topLeftPanelContent;
    private static GameObject topLeftPanelSlider;
    private static GameObject topLeftFullScreenContentPos;

    /// <summary>
    /// Parallel arrays indexed by bookmark number: a flag for whether a camera view has been
    /// stored, plus the stored camera position and Euler rotation.
    /// </summary>
    private static bool[] bookMarkSet = new bool[NumBookMarks];
    private static Vector3[] bookMarkPos = new Vector3[NumBookMarks];
    private static Vector3[] bookMarkRot = new Vector3[NumBookMarks];


    /// <summary>
    /// One stop shop to load and attach a panel
    /// </summary>
    public static GameObject LoadAndAttachPanel(string name, GameObject anchor)
    {
        // Loads the prefab by its Resources path and instantiates it as a child of the anchor. The
        // copy is moved onto the UI layer and deactivated, so the caller or
        // EnableElementsForScreen decides when it appears. This relies on layer2D_UI, which Init
        // sets.
        GameObject panel = Resources.Load(name) as GameObject;
        MyDebug.Assert(panel != null, "UI", "Unable to load " + name);
        GameObject thePanel = NGUITools.AddChild(anchor, panel);
        NGUITools.SetLayer(thePanel, layer2D_UI);
        NGUITools.SetActive(thePanel, false);
        return thePanel;
    }
    /// <summary>
    /// Joins folder and name with a slash, so ("UI/Panels", "X") loads "UI/Panels/X".
    /// </summary>
    public static GameObject LoadAndAttachPanel(string resourceFolder, string name, GameObject anchor)
    {
        string fullName = resourceFolder + "/" + name;
        return LoadAndAttachPanel(fullName, anchor);
    }

    /// <summary>
    /// Load the change only template (doesn't attach to hierarchy)
    /// </summary>
    public static GameObject LoadTemplatePanel(string name)
    {
        // Unlike LoadAndAttachPanel, the instance gets no parent and stays at the scene root. It
        // is still put on the UI layer and deactivated so it can be cloned or filled in later.
        GameObject panel = Resources.Load(name) as GameObject;
        MyDebug.Assert(panel != null, "UI", "Unable to load " + name);
        GameObject thePanel = UnityEngine.Object.Instantiate(panel) as GameObject;
        NGUITools.SetLayer(thePanel, layer2D_UI);
        NGUITools.SetActive(thePanel, false);
        return thePanel;
    }

    // Some panels have their own initialize function to do special
    // things, but, in general, this function will lay out the basic
    // panels correctly
    // and link the ones with buttons up correctly
    static bool initialized = false;
    /// <summary>
    /// Runs once; the order matters. Anchors must exist before panels are attached, panels before
    /// controls are linked, labels must be cached by FindComponents before AddTooltips adds
    /// colliders to them, and every subsystem is started before UIManager.Init. The final
    /// EnableElementsForScreen(None) then hides all HUD panels until the first real screen opens.
    /// </summary>
    public static void Init()
    {
        // To prevent multiple initializations...
        if (initialized)
            return;

        // First find the uiRoot if it exists already
        if (uiRoot == null)
            uiRoot = GameObject.Find("UI Root (2D)");
        // Every later step hangs objects off uiRoot or its camera, so Init cannot go on without
        // them.
        MyDebug.Assert(uiRoot != null, "UI", "Unable to find UIRoot");

        // Ditto the camera
        UICamera theCamera = uiRoot.GetComponentInChildren<UICamera>();
        // The camera is looked up among the root's children; cameraObject keeps any earlier value
        // when no UICamera is found.
        if (theCamera != null)
            cameraObject = theCamera.gameObject;
        MyDebug.Assert(cameraObject != null, "UI", "Unable to find UICamera");

        // UI Layer
        layer2D_UI = uiRoot.layer;

        // UI Mask (1 << layer)
        UILayerMask = 1 << layer2D_UI;

        // Create anchors
        UIAnchor anchorBR = NGUITools.AddChild<UIAnchor>(cameraObject);
        // The nine blocks below are identical except for name and side: bottom-right, top-centre,
        // top-left, top-right, middle-right, middle-left, centre, bottom-centre and bottom-left.
        anchor_BR = anchorBR.gameObject;
        anchor_BR.name = "Anchor BR";
        anchorBR.side = UIAnchor.Side.BottomRight;

        UIAnchor anchorTC = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_TC = anchorTC.gameObject;
        anchor_TC.name = "Anchor TC";
        anchorTC.side = UIAnchor.Side.Top;

        UIAnchor anchorTL = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_TL = anchorTL.gameObject;
        anchor_TL.name = "Anchor TL";
        anchorTL.side = UIAnchor.Side.TopLeft;

        UIAnchor anchorTR = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_TR = anchorTR.gameObject;
        anchor_TR.name = "Anchor TR";
        anchorTR.side = UIAnchor.Side.TopRight;

        UIAnchor anchorMR = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_MR = anchorMR.gameObject;
        anchor_MR.name = "Anchor MR";
        anchorMR.side = UIAnchor.Side.Right;

        UIAnchor anchorML = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_ML = anchorML.gameObject;
        anchor_ML.name = "Anchor ML";
        anchorML.side = UIAnchor.Side.Left;

        UIAnchor anchorCC = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_CC = anchorCC.gameObject;
        anchor_CC.name = "Anchor CC";
        anchorCC.side = UIAnchor.Side.Center;

        UIAnchor anchorBC = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_BC = anchorBC.gameObject;
        anchor_BC.name = "Anchor BC";
        anchorBC.side = UIAnchor.Side.Bottom;

        UIAnchor anchorBL = NGUITools.AddChild<UIAnchor>(cameraObject);
        anchor_BL = anchorBL.gameObject;
        anchor_BL.name = "Anchor BL";
        anchorBL.side = UIAnchor.Side.BottomLeft;

        // A panel under the centre anchor with a UIDragDropRoot child, which NGUI uses as the
        // parent for items while they are being dragged. Its depth of 300 is higher than the 198
        // given to the tooltip template later.
        UIPanel myPanel = NGUITools.AddChild<UIPanel>(anchor_CC);
        myPanel.depth = 300;
        NGUITools.AddChild<UIDragDropRoot>(myPanel.gameObject);

        string fname_EndTurnPanel = "UI/Panels/UI_GameHud/Panel_RightEndTurn";
        // Loaded directly rather than through LoadAndAttachPanel, so the panel stays active.
        // LinkUpEndTurnPanel then finds its button with a scene-wide GameObject.Find, which only
        // finds active objects.
        GameObject endTurnPanelPrefab = (GameObject)Resources.Load(fname_EndTurnPanel);
        MyDebug.Assert(endTurnPanelPrefab != null, "UI", "Unable to load " + fname_EndTurnPanel);
        endTurnPanel = (GameObject)NGUITools.AddChild(anchor_BR, endTurnPanelPrefab);
        NGUITools.SetLayer(endTurnPanel, layer2D_UI);

        string fname_FactionStatsPanel = "UI/Panels/UI_GameHud/Panel_LeftFactionCircle";
        // The faction stats panel starts inactive; its labels are still found by FindComponents
        // through a name search under the panel.
        factionStatsPanel = LoadAndAttachPanel(fname_FactionStatsPanel, anchor_BL);

        string fname_TopLeftPanel = "UI/Panels/UI_GameHud/Panel_HudLeftCorner";
        GameObject topLeftPanelPrefab = (GameObject)Resources.Load(fname_TopLeftPanel);
        MyDebug.Assert(topLeftPanelPrefab != null, "UI", "Unable to load " + fname_TopLeftPanel);
        // Instantiated active, like the end-turn panel. Its four named children are cached right
        // away because EnableElementsForScreen and ShowUI toggle and reparent them directly.
        topLeftPanel = (GameObject)NGUITools.AddChild(anchor_TL, topLeftPanelPrefab);
        NGUITools.SetLayer(topLeftPanel, layer2D_UI);
        topLeftPanelBG = ObjectHelper.GetChildByName(topLeftPanel, "Hidable Background");
        topLeftPanelContent = ObjectHelper.GetChildByName(topLeftPanel, "Content");
        topLeftPanelSlider = ObjectHelper.GetChildByName(topLeftPanel, "Panel Slider");
        topLeftFullScreenContentPos = ObjectHelper.GetChildByName(topLeftPanel, "Full Screen Position");

        string fname_TopRightPanel = "UI/Panels/UI_GameHud/Panel_HudRightCorner";
        // The top-right and compass panels share the top-right anchor and start inactive.
        topRightPanel = LoadAndAttachPanel(fname_TopRightPanel, anchor_TR);

        string fname_CompassPanel = "UI/Panels/UI_GameHud/Panel_HudCompass";
        compassPanel = LoadAndAttachPanel(fname_CompassPanel, anchor_TR);

        string fname_RightCameraPanel = "UI/Panels/UI_GameHud/Panel_RightCamera";
        GameObject screenButtonPrefab = (GameObject)Resources.Load(fname_RightCameraPanel);
        MyDebug.Assert(screenButtonPrefab != null, "UI", "Unable to load " + fname_RightCameraPanel);
        // First of two screen-button menus on the middle-right anchor. ToggleSreenButtonMenu later
        // keeps at most one of them active.
        screenButtonMenu = (GameObject)NGUITools.AddChild(anchor_MR, screenButtonPrefab);
        NGUITools.SetLayer(screenButtonMenu, layer2D_UI);

        // The path and prefab variables are reused for the second menu variant, the one that also
        // holds the Royal Court button.
        fname_RightCameraPanel = "UI/Panels/UI_GameHud/Panel_RightCamera02";
        screenButtonPrefab = (GameObject)Resources.Load(fname_RightCameraPanel);
        screenButtonMenu2 = (GameObject)NGUITools.AddChild(anchor_MR, screenButtonPrefab);
        NGUITools.SetLayer(screenButtonMenu2, layer2D_UI);

        // Link up the Panel BR and panel TL controls
        LinkUpEndTurnPanel();
        // Handlers are added with +=, so this must run only once; the initialized guard makes sure
        // it does.
        LinkUpControls();

        // Do this now as it is called by the bookmark setup
        FindComponents();

        // Load the appropriate atlasses and fonts
        AtlasAndFontHelper.GetFontsAndAtlases(uiRoot, QualityManager.Use_HD_UI);

        // Load the tool tip template
        LoadToolTipTemplate();

        // Tooltips
        AddTooltips();

        // Add the UI Manager script (now it has all initialized)
        uiRoot.AddComponent<UIManager>();

        // Called whenever a screen is about to open
        UIManager.ScreenOpening += UIManager_ScreenOpening;

        FactionSymbolTemplate.LoadTemplate();
        // The advisor control receives the top-left panel and the position tween on its "Panel
        // Slider" child.
        TweenPosition factionSlider = ObjectHelper.GetComponentInChild<TweenPosition>(topLeftPanel, "Panel Slider");
        AdvisorControl.Start(topLeftPanel, factionSlider);
        ExecutionPhaseHUD.Start();
        StackDisplay.Start();
        CityCommon.Start();
        FullScreenCommon.Start();
        HelpScreen.Start();
        LeaderDisplay.Start();
        ListDisplay.Start();
        EventMessagePanel.Start();
        LeaderMessagePanel.Start();
        BattleReportPanel.Start();
        FactionMessagePanel.Start();
        FactionNewsPanel.Start();
        HintMessagePanel.Start();

        // Now init the UIManager for the first time
        UIManager.Init();

        // Screen.None falls into the no-controls case, so every HUD panel, including the ones
        // loaded active above, is switched off here.
        EnableElementsForScreen(Screen.None);

        // ListDisplay temporarily enabled now in EnableElementsForScreen
        // Hide here for first time
        ListDisplay.SetActive(false);
        // Set only after every step has run, so a later call returns at the top instead of
        // creating a second set of anchors, panels and event subscriptions.
        initialized = true;

    }

    /// <summary>
    /// Update the various displays in the top left of the screen
    /// </summary>
    public static void UpdateMoneyDisplay(Player p)
    {
        // The profit text carries its own sign. 15 shows as " +15" in the default colour, 0 as "
        // +0", and -7 as " -7" in the enemy text colour, because the minus comes from the number
        // itself.
        moneyLabel.text = p.Money.ToString();
        int profit = p.ExpectedProfitPerTurn();
        if (profit >= 0)
        {
            profitLabel.text = " +" + profit.ToString();
            profitLabel.color = profitLabelDefaultColor;
        }
        else
        {
            profitLabel.text = " " + profit;
            profitLabel.color = UISettings.Instance.TextColor_Enemy;
        }
    }
    public static void UpdateTurnDisplay(int turn)
    {
        turnLabel.text = turn.ToString();
    }
    public static void UpdateFactionStatsDisplay(Player p)
    {
        // Besides the two counters, this paints the faction symbol with the player's primary
        // colour as background, the banner texture and the secondary colour as tint.
        authorityLabel.text = p.GetAuthority().ToString();
        cultureLabel.text = p.GetCulture().ToString();
        factionBackground.color = p.SymbolSet.PrimaryColorUI;
        factionTexture.mainTexture = p.SymbolSet.BannerSymbol;
        factionTexture.color = p.SymbolSet.SecondaryColorUI;
        // The era sprite is looked up by name on every call. Era 0 and era 1 each have their own
        // sprite, and any other value, including 2 or higher, falls to the third.
        UISprite era = ObjectHelper.GetComponentInChild<UISprite>(factionStatsPanel, "Sprite (Era)");
        if(p.CurrentEra == 0)
        {
            era.spriteName = "G_ImageHolder_Symbol_Era1_Large_01";
        }
        else if(p.CurrentEra == 1)
        {
            era.spriteName = "G_ImageHolder_Symbol_Large_01";
        }
        else
        {
            era.spriteName = "G_ImageHolder_Symbol_Era3_Large_01";
        }
    }
    /// <summary>
    /// Set when the user clicks the faction stats tab. While it is set, ShowStatsDisplay leaves the
    /// slider where the user put it.
    /// </summary>
    static bool userHidStatsPanel = false;
    public static void ShowStatsDisplay(bool show)
    {
        if (!userHidStatsPanel)
        {
            TweenPosition slider = ObjectHelper.GetComponentInChild<TweenPosition>(factionStatsPanel, "Panel Slider");
            // TweenPosition.Play(true) plays the slide forward and Play(false) plays it in
            // reverse, so show chooses the direction of the slide.
            slider.Play(show);
        }
    }

    /// <summary>
    /// Rotate the compass
    /// </summary>
	public static void UpdateCompass()
    {
        // The compass counter-rotates against the main camera's yaw: a camera turned to 90 degrees
        // gives the compass sprite a z rotation of -90.
        if (compassSpriteObject != null)
        {
            // Rotate compass relative to the camera's rotation.
            float angle = -Camera.main.gameObject.transform.eulerAngles.y;
            compassSpriteObject.transform.eulerAngles = new Vector3(0.0f, 0.0f, angle);
        }
    }

    /// <summary>
    /// Disables HUD. If toggle is true, then enables the appropriate 
    /// HUD elements for the current screen
    /// </summary>
    public static void ShowUI(bool toggle)
    {
        // Showing recomputes visibility from UIManager's current screen instead of restoring the
        // old states, so the result always matches that screen's rules.
        if (toggle)
        {
            EnableElementsForScreen(UIManager.CurrentScreen);
        }
        else
        {
            // Hiding switches off every HUD panel, the top-left background and both screen-button
            // menus, whatever screen is open.
            endTurnPanel.SetActive(false);
            topLeftPanel.SetActive(false);
            topLeftPanelBG.SetActive(false);
            topRightPanel.SetActive(false);
            screenButtonMenu.SetActive(false);
            screenButtonMenu2.SetActive(false);
            factionStatsPanel.SetActive(false);
            compassPanel.SetActive(false);
            ListDisplay.SetActive(false);
        }
    }
	
	/// <summary>
	/// Check whether or not the screen buttons are showing. Needed for a
	/// mobile screen shot so that that button doesn't show up.
	/// </summary>
	public static bool ScreenButtonsActive()
	{
        // Uses the same rule as ToggleSreenButtonMenu: with no current game data or with the Royal
        // Court in use, the second menu is the one that can be visible.
        if(GameData.Current == null || GameData.Current.UseRoyalCourt)
        {
            return screenButtonMenu2.activeInHierarchy;
        }
        else
        {
            return screenButtonMenu.activeInHierarchy;
        }
	}

    /// <summary>
    /// Link up the expected controls to their handlers
    /// </summary>
    private static void LinkUpEndTurnPanel()
    {
        // This is a scene-wide lookup by name, not a search under endTurnPanel. If the button is
        // not found, the end-turn click is silently left unwired.
        GameObject endTurnButton = GameObject.Find("Image Button EndTurn");
        if (endTurnButton != null)
        {
            EventListenerEx.Get(endTurnButton).onClick += EndTurnButtonHandler;
        }
    }

    // This is called only once.
    private static void LinkUpControls()
    {
        // Both menu variants get the same handlers for their shared buttons, so either layout
        // behaves the same; only the second has a Royal Court button.
        AddChildButtonClickHander(screenButtonMenu, "Image Button Diplomacy", DiplomacyButtonHandler);
        AddChildButtonClickHander(screenButtonMenu, "Image Button Tech", TechButtonHandler);
        AddChildButtonClickHander(screenButtonMenu, "Image Button Edicts", EdictButtonHandler);
        AddChildButtonClickHander(screenButtonMenu, "Image Button Finance", FinanceButtonHandler);
        AddChildButtonClickHander(screenButtonMenu, "Image Button Summary", SummaryButtonHandler);
        AddChildButtonClickHander(screenButtonMenu, "Image Button Stats", StatsButtonHandler);

        AddChildButtonClickHander(screenButtonMenu2, "Image Button Royal Court", RoyalCourtButtonHandler);
        AddChildButtonClickHander(screenButtonMenu2, "Image Button Diplomacy", DiplomacyButtonHandler);
        AddChildButtonClickHander(screenButtonMenu2, "Image Button Tech", TechButtonHandler);
        AddChildButtonClickHander(screenButtonMenu2, "Image Button Edicts", EdictButtonHandler);
        AddChildButtonClickHander(screenButtonMenu2, "Image Button Finance", FinanceButtonHandler);
        AddChildButtonClickHander(screenButtonMenu2, "Image Button Summary", SummaryButtonHandler);
        AddChildButtonClickHander(screenButtonMenu2, "Image Button Stats", StatsButtonHandler);

        // Help and Pause
        GameObject infoButton = ObjectHelper.GetChildByName(topRightPanel, "Image Button Info");
        // Help and pause are wired directly, so they work on any screen where the top-right panel
        // is visible.
        EventListenerEx.Get(infoButton).onClick += HelpButtonHandler;

        GameObject pauseButton = ObjectHelper.GetChildByName(topRightPanel, "Image Button Pause");
        EventListenerEx.Get(pauseButton).onClick += PauseButtonHandler;

        // Minimap
        CommonHandlers.AddClickHandler(topRightPanel, "Checkbox Button Map", MinimapButtonHandler);

        // Slider (multiple handlers here...)
        CommonHandlers.AddClickHandler(factionStatsPanel, "Image Button Tab Right", factionStatsPanelHandler);
        CommonHandlers.AddClickHandler(endTurnPanel, "Image Button Tab Right", CommonHandlers.PanelSliderClicked);
        CommonHandlers.AddClickHandler(topRightPanel, "Image Button Tab Left Corner", CommonHandlers.PanelSliderClicked);
        CommonHandlers.AddClickHandler(topLeftPanel, "Image Button Tab Left Corner", CommonHandlers.PanelSliderClicked);
        CommonHandlers.AddClickHandler(screenButtonMenu, "Image Button Tab Right", CommonHandlers.PanelSliderClicked);
        CommonHandlers.AddClickHandler(screenButtonMenu2, "Image Button Tab Right", CommonHandlers.PanelSliderClicked);
    }
    /// <summary>
    /// Finds the named child under the parent and adds the handler to its click event. Each call
    /// adds one more subscription, so calling it twice for the same child would run the handler
    /// twice per click.
    /// </summary>
    private static void AddChildButtonClickHander(GameObject parent, string childName, UIEventListener.VoidDelegate handler)
    {
        GameObject child = ObjectHelper.GetChildByName(parent, childName);
        EventListenerEx.Get(child).onClick += handler;
    }

    /// <summary>
    /// Some initialization
    /// </summary>
	private static void FindComponents()
    {
        // TopLeftPanel:
        moneyLabel = ObjectHelper.GetComponentInChild<UILabel>(topLeftPanel, "Label Money");
        // The default colour is read here, before any update can recolour the label.
        profitLabel = ObjectHelper.GetComponentInChild<UILabel>(topLeftPanel, "Label Profit");
        profitLabelDefaultColor = profitLabel.color;
        turnLabel = ObjectHelper.GetComponentInChild<UILabel>(topLeftPanel, "Label TurnNumber");

        // Compass
        compassSpriteObject = ObjectHelper.GetChildByName(compassPanel, "Sprite (Compass)");

        // Faction Stats Panel
        authorityLabel = ObjectHelper.GetComponentInChild<UILabel>(factionStatsPanel, "Label (Power)");
        // The faction stats labels are found by name under the panel, so renaming a child in the
        // prefab leaves these fields null.
        cultureLabel = ObjectHelper.GetComponentInChild<UILabel>(factionStatsPanel, "Label (Culture)");
        factionTexture = ObjectHelper.GetComponentInChild<UITexture>(factionStatsPanel, "Texture (FactionSymbol)");
        factionBackground = ObjectHelper.GetComponentInChild<UISprite>(factionStatsPanel, "Sprite (FactionSymbolBackground)");
    }

    private static void AddTooltips()
    {
        // Keys such as "TT End Turn" are text identifiers passed to OETooltip, with a second key
        // naming the hotkey to show beside the tip.
        OETooltip.AddTooltipHandler(factionStatsPanel, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);

        OETooltip.AddHKToolTipToChild(endTurnPanel, "Image Button EndTurn", "TT End Turn", "HPText Keyname Enter");
        OETooltip.AddTooltipHandler(endTurnPanel, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);

        OETooltip.AddTooltipHandler(topRightPanel, "Image Button Tab Left Corner", CommonHandlers.PanelSliderTTHandler);
        OETooltip.AddSimpleToolTipToToggle(topRightPanel, "Checkbox Button Map", "TT Show MM", "TT Hide MM");
        OETooltip.AddHKToolTipToChild(topRightPanel, "Image Button Info", "TT Help", "HPText Keyname F1");
        OETooltip.AddHKToolTipToChild(topRightPanel, "Image Button Pause", "TT Pause Menu", "HPText Keyname Esc");

        // Top Left Panel
        moneyLabel.gameObject.AddComponent<BoxCollider>();
        moneyLabel.autoResizeBoxCollider = true;

        profitLabel.gameObject.AddComponent<BoxCollider>();
        profitLabel.autoResizeBoxCollider = true;

        turnLabel.gameObject.AddComponent<BoxCollider>();
        turnLabel.autoResizeBoxCollider = true;
        OETooltip.AddSimpleToolTipToButton(topLeftPanel, "Label Money", "TT Money");
        OETooltip.AddSimpleToolTipToButton(topLeftPanel, "Label Profit", "TT Profit");
        OETooltip.AddSimpleToolTipToButton(topLeftPanel, "Label TurnNumber", "TT Turn");
        OETooltip.AddTooltipHandler(topLeftPanel, "Image Button Tab Left Corner", CommonHandlers.PanelSliderTTHandler);
        // The "Checkbox Button Map" child of the top-left panel gets advice-themed toggle
        // tooltips, with separate texts for the two toggle states.
        OETooltip.AddSimpleToolTipToToggle(topLeftPanel, "Checkbox Button Map", "TT Hide Advice", "TT Show Advice");

        // Faction Stats
        cultureLabel.gameObject.AddComponent<BoxCollider>();
        cultureLabel.autoResizeBoxCollider = true;
        authorityLabel.gameObject.AddComponent<BoxCollider>();
        authorityLabel.autoResizeBoxCollider = true;
        OETooltip.AddSimpleHeadedToolTipToObject(cultureLabel.gameObject, "TT Culture");
        // The authority label gets a custom tooltip handler instead of fixed text, because its
        // tooltip depends on how many settlements the current player has.
        NGUIUtils.AddCollider(authorityLabel.gameObject, false);
        UIEventListener.Get(authorityLabel.gameObject).onTooltip += AuthorityLabelTTHandler;

        // Right Menu
        OETooltip.AddTooltipHandler(screenButtonMenu, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);
        OETooltip.AddHKToolTipToChild(screenButtonMenu, "Image Button Diplomacy", "TT Diplomacy", "HPText KeyName F5");
        OETooltip.AddHKToolTipToChild(screenButtonMenu, "Image Button Tech", "TT Tech", "HPText KeyName F6");
        OETooltip.AddHKToolTipToChild(screenButtonMenu, "Image Button Edicts", "TT Edicts", "HPText KeyName F7");
        OETooltip.AddHKToolTipToChild(screenButtonMenu, "Image Button Finance", "TT Finance", "HPText KeyName F8");
        OETooltip.AddHKToolTipToChild(screenButtonMenu, "Image Button Summary", "TT Player", "HPText KeyName F9");
        OETooltip.AddHKToolTipToChild(screenButtonMenu, "Image Button Stats", "TT Charts", "HPText KeyName F10");

        OETooltip.AddTooltipHandler(screenButtonMenu2, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);
        OETooltip.AddHKToolTipToChild(screenButtonMenu2, "Image Button Diplomacy", "TT Diplomacy", "HPText KeyName F5");
        OETooltip.AddHKToolTipToChild(screenButtonMenu2, "Image Button Tech", "TT Tech", "HPText KeyName F6");
        OETooltip.AddHKToolTipToChild(screenButtonMenu2, "Image Button Edicts", "TT Edicts", "HPText KeyName F7");
        OETooltip.AddHKToolTipToChild(screenButtonMenu2, "Image Button Finance", "TT Finance", "HPText KeyName F8");
        OETooltip.AddHKToolTipToChild(screenButtonMenu2, "Image Button Summary", "TT Player", "HPText KeyName F9");
        OETooltip.AddHKToolTipToChild(screenButtonMenu2, "Image Button Stats", "TT Charts", "HPText KeyName F10");
        // Only the second menu has a Royal Court entry, so this tooltip exists only on that
        // variant.
        OETooltip.AddHKToolTipToChild(screenButtonMenu2, "Image Button Royal Court", "TT Royal Court", "HPText KeyName F3");
    }

    // **
    // Call back handers below
    // **

    private static void CameraBookmarkHandler(GameObject go)
    {
        // Only active for main game
        if (UIManager.CurrentScreen != Screen.Game && UIManager.CurrentScreen != Screen.OrderExecution)
        {
            // Bookmarks work only while the main map is in view, during the player's turn or while
            // orders execute.
            return;
        }

        // Which button was selected?
        int index = -1;
        if (go.name == "Image Button Bookmark1")
        {
            // The button name gives the array index: "Image Button Bookmark3", for example, maps
            // to 2. Any other name leaves without doing anything.
            index = 0;
        }
        else if (go.name == "Image Button Bookmark2")
        {
            index = 1;
        }
        else if (go.name == "Image Button Bookmark3")
        {
            index = 2;
        }
        else if (go.name == "Image Button Bookmark4")
        {
            index = 3;
        }
        else
        {
            return;
        }

        // Are we setting (long press or mouse right click) or just
        // getting the bookmark
        if (UICamera.currentTouchID == -2
            || (UICamera.currentTouchID >= 0 && UICamera.currentTouch.clickTime > 1.0f))
        {

            // Setting...
            Transform t = Camera.main.transform;
            // Only the main camera's pose is stored, position plus rotation as Euler angles, and
            // the flag marks the slot as usable.
            bookMarkPos[index] = t.position;
            bookMarkRot[index] = t.rotation.eulerAngles;
            bookMarkSet[index] = true;
        }
        else
        {
            // Get the camera's controller (we use this to control its
            // position...
            CameraController cc = Camera.main.GetComponent<CameraController>();
            // Recalling needs a CameraController on the main camera; without one the click does
            // nothing, and an empty slot is ignored as well.
            if (cc != null)
            {
                // Only animate if the bookmark is set...
                if (!bookMarkSet[index])
                    return;
                cc.MoveTo(bookMarkPos[index], bookMarkRot[index]);
            }
        }

    }

    private static void EndTurnButtonHandler(GameObject go)
    {
        // Only functional during main game
        if (UIManager.CurrentScreen != Screen.Game || GameController.CurrentPhase != GameController.GamePhase.PlayerTurn || !GameController.InGame)
            return;

        // All three checks above must pass: the game screen is current, it is the player-turn
        // phase, and a game is running.
        UIHelper.AttemptToEndPlayerTurn(0);
    }

    private static void HelpButtonHandler(GameObject go)
    {
        HelpScreen.Open();
    }

    private static void PauseButtonHandler(GameObject go)
    {
        PauseMenu.Open();
    }

    // Called when the UI manager changes to a new screen
    private static void UIManager_ScreenOpening(Screen next)
    {
        // Enable the buttons for this screen (HUD)
        EnableElementsForScreen(next);
    }

    /// <summary>
    /// Some of the elements are dynamically added.
    /// </summary>
    private static void LoadToolTipTemplate()
    {
        // The template is attached to the centre anchor and starts inactive, like every panel
        // loaded this way. It is given the UI camera and started by hand before being activated.
        GameObject template = LoadAndAttachPanel("UI/Panels/UI_ToolTip_Template/Panel_ToolTipDefault", anchor_CC);
        MyDebug.Assert(template != null, "Resources", "Unable to load tooltip template");
        OETooltip tooltip = ObjectHelper.GetComponentInChild<OETooltip>(template, "Dummy ToolTipDefault");
        tooltip.uiCamera = cameraObject.camera;
        tooltip.PublicStart();

        // Make sure it has a low priority
        template.GetComponent<UIPanel>().depth = 198;

        // Make sure it is active (it attached itself to listeners in Start())
        NGUITools.SetActive(template, true);

        // Pre-load the font and atlas for the tool tips to prevent delays
        //
        // Calling ShowText() gets the TextMesh/Material/etc fonts loaded
        // and cached for future uses
        OETooltip.ShowText("dummy");
    }

    /// <summary>
    /// Handle bottom right button calls
    /// </summary>
    private static void RoyalCourtButtonHandler(GameObject go)
    {
        // In the editor the Royal Court button does nothing; outside it, the button follows the
        // same sequence as the other full-screen buttons.
        if (GameController.InEditor)
        {
        }
        else
        {
            // Each full-screen button opens its screen only if UIHelper allows it. It then plays
            // the open sound and records where to return before calling Open.
            bool ok = UIHelper.CanOpenFullScreenMenu();
            if (ok)
            {
                Sound2D.PlayUI("DefaultOpenPanel");
                FullScreenCommon.SetReturnToGameOrSettlement();
                RoyalCourtScreen.Open();
            }
        }
    }
    private static void DiplomacyButtonHandler(GameObject go)
    {
        if (GameController.InEditor)
        {
            // In the editor, the diplomacy window opens only when the scenario editor is both the
            // current and the next screen, so no screen change is pending.
            if (UIManager.CurrentScreen == Screen.ScenarioEditor && UIManager.NextScreen == Screen.ScenarioEditor)
            {
                ScenarioEditor.OpenDiplomacyWindow();
            }
        }
        else
        {
            bool ok = UIHelper.CanOpenFullScreenMenu();
            if (ok)
            {
                Sound2D.PlayUI("DefaultOpenPanel");
                FullScreenCommon.SetReturnToGameOrSettlement();
                DiplomacyScreen.Open();
            }
        }
    }
    private static void TechButtonHandler(GameObject go)
    {
        bool ok = UIHelper.CanOpenFullScreenMenu();
        if (ok)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            FullScreenCommon.SetReturnToGameOrSettlement();
            TechScreen.Open();
        }
    }
    private static void EdictButtonHandler(GameObject go)
    {
        bool ok = UIHelper.CanOpenFullScreenMenu();
        if (ok)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            FullScreenCommon.SetReturnToGameOrSettlement();
            EdictScreen.Open();
        }
    }
    private static void FinanceButtonHandler(GameObject go)
    {
        bool ok = UIHelper.CanOpenFullScreenMenu();
        if (ok)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            FullScreenCommon.SetReturnToGameOrSettlement();
            FinanceScreen.Open();
        }
    }
    private static void SummaryButtonHandler(GameObject go)
    {
        bool ok = UIHelper.CanOpenFullScreenMenu();
        if (ok)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            FullScreenCommon.SetReturnToGameOrSettlement();
            PlayerSummaryScreen.Open();
        }
    }
    private static void StatsButtonHandler(GameObject go)
    {
        bool ok = UIHelper.CanOpenFullScreenMenu();
        if (ok)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            FullScreenCommon.SetReturnToGameOrSettlement();
            ChartScreen.Open();
        }
    }

    public static void MinimapButtonHandler(GameObject go)
    {
        // Just calling NGUITools.SetActive() in a couple of places does
        // not disable the ray cast into the UI so we must be carefull
        // about being open or closed.
        MiniMapOpen = !MiniMapOpen;

        // Each click flips the open flag and plays the slide-in or slide-out sound for the new
        // state.
        if (MiniMapOpen)
        {
            Sound2D.PlayUI("PanelSlideIn");
        }
        else
        {
            Sound2D.PlayUI("PanelSlideOut");
        }

        // The compass is hidden while the minimap is open and shown again when it closes.
        NGUITools.SetActive(compassPanel, !MiniMapOpen);
    }

    private static void factionStatsPanelHandler(GameObject go)
    {
        // Flipping the flag also makes ShowStatsDisplay leave the panel alone until the user
        // clicks the tab again.
        userHidStatsPanel = !userHidStatsPanel;
        CommonHandlers.PanelSliderClicked(go);
    }

    private static void AuthorityLabelTTHandler(GameObject go, bool show)
    {
        if (!show)
        {
            OETooltip.Hide();
        }
        else
        {
            string attr = TextManager.Translate("TT Authority");
            // With three settlements, for example, the tooltip shows the base authority text, a
            // blank line, and the extra text formatted with 3. With zero or one settlement only
            // the base text appears.
            int city = Settlement.NumSettlements(GameController.CurrentPlayer);
            if (city > 1)
            {
                attr += ("\n\n" + TextManager.TranslateFormatted("TT Authority Extra", city));
            }
            OETooltip.ShowFirstLineAsHeading(attr);
        }
    }

    /// <summary>
    /// Turn all the player turn elements on or off
    /// </summary>
    private static void EnablePlayerTurnElements(bool enable)
    {
        // NIS
        if (enable && UIManager.UIHidden)
            return;

        // The early return above applies only when enabling, so while the UI is hidden the
        // elements can still be switched off but are not brought back.
        endTurnPanel.SetActive(enable);
        topLeftPanel.SetActive(enable);
        if (enable)
        {
            // Full-screen screens move the content to the full-screen position, so it is moved
            // back under the slider here; passing false keeps its local offsets relative to the
            // new parent.
            topLeftPanelContent.transform.SetParent(topLeftPanelSlider.transform, false);
        }
        topLeftPanelBG.SetActive(enable);
        topRightPanel.SetActive(enable);
        // The compass and screen menus also stay off while the minimap is open.
        compassPanel.SetActive(enable && !MiniMapOpen);
        factionStatsPanel.SetActive(enable);
        ToggleSreenButtonMenu(enable && !MiniMapOpen);

        // The multiplayer HUD is shown during the player turn only in LAN games.
        MPHUD.Show(enable && GameController.MultiplayerType == GameController.GameType.LAN);
    }

    /// <summary>
    /// Enable the elements appropriate for the passed screen
    /// </summary>
    public static void EnableElementsForScreen(Screen next)
    {
        // Every case sets each panel on or off explicitly, so the result does not depend on the
        // screen that came before.
        switch (next)
        {
            // Player turn elements
            case Screen.Game:
                EnablePlayerTurnElements(true);
                break;

            // BottomRight, TopLeft and TopRight off
            case Screen.WaitForOtherPlayers:
            case Screen.AIThinking:
            case Screen.OrderExecution:
                endTurnPanel.SetActive(false);
                topLeftPanel.SetActive(false);
                topLeftPanelBG.SetActive(false);
                topRightPanel.SetActive(false);
                ToggleSreenButtonMenu(false);
                factionStatsPanel.SetActive(false);
                // During waiting, AI and order phases only the compass can stay up, and the
                // multiplayer HUD shows only while waiting for other players in a LAN game.
                compassPanel.SetActive(!MiniMapOpen);
                MPHUD.Show(next == Screen.WaitForOtherPlayers 
                    && GameController.MultiplayerType == GameController.GameType.LAN);
                break;

            // BottomRight off, TopLeft,TopRight on
            case Screen.Settlement:
                endTurnPanel.SetActive(false);
                topLeftPanel.SetActive(true);
                // The settlement view shows the top-left panel in its normal slider layout, like
                // the player turn, but without the end-turn panel.
                topLeftPanelContent.transform.SetParent(topLeftPanelSlider.transform, false);
                topLeftPanelBG.SetActive(true);
                topRightPanel.SetActive(true);
                ToggleSreenButtonMenu(true);
                factionStatsPanel.SetActive(true);
                compassPanel.SetActive(!MiniMapOpen);

                MPHUD.Show(false);
                break;

            // Full screens
            case Screen.Edicts:
            case Screen.Tech:
            case Screen.Diplomacy:
            case Screen.Finance:
            case Screen.PlayerSummary:
            case Screen.Charts:
            case Screen.Negotiation:
            case Screen.RoyalCourt:
            case Screen.VictoryDefeat:
                endTurnPanel.SetActive(false);
                topLeftPanelBG.SetActive(false);

                // The victory/defeat screen hides the top-left panel. Every other full screen
                // keeps it and moves its content to the full-screen position.
                if (next == Screen.VictoryDefeat)
                    topLeftPanel.SetActive(false);
                else
                {
                    topLeftPanel.SetActive(true);
                    topLeftPanelContent.transform.SetParent(topLeftFullScreenContentPos.transform, false);
                }
                topRightPanel.SetActive(false);
                // The menus are hidden during negotiation, or on any full screen while the
                // victory/defeat screen reports itself active.
                if (next == Screen.Negotiation || VictoryDefeatScreen.Active)
                {
                    ToggleSreenButtonMenu(false);
                }
                else if (next == Screen.RoyalCourt)
                {
                    // For the Royal Court, a width of 1100 shows the menu and 1024 hides it. A
                    // height of 768 then also hides the top-left and top-right panels, while 1080
                    // keeps them as set above.
                    ToggleSreenButtonMenu(UnityEngine.Screen.width > 1024);     // Only on big screens
                    // iPad 1024 x 768
                    if (UnityEngine.Screen.height < 900)
                    {
                        topLeftPanel.SetActive(false);
                        topRightPanel.SetActive(false);
                    }
                }
                else
                {
                    ToggleSreenButtonMenu(true);
                }
                factionStatsPanel.SetActive(false);
                compassPanel.SetActive(false);
                MPHUD.Show(false);
                break;

            // Editor Stuff
            case Screen.ScenarioEditor:
                // The scenario editor shows the money panel, menus, faction stats and compass, but
                // not the end-turn or top-right panels.
                endTurnPanel.SetActive(false);
                topLeftPanel.SetActive(true);
                topLeftPanelBG.SetActive(true);
                topRightPanel.SetActive(false);
                ToggleSreenButtonMenu(true);
                factionStatsPanel.SetActive(true);
                compassPanel.SetActive(true);

                MPHUD.Show(false);
                break;

            // No controls on these
            default:
            // The default label shares this block, so any screen not listed elsewhere gets the
            // no-controls layout.
            case Screen.None:
            case Screen.FE_MainMenu:
            case Screen.FE_GameTypeSelect:
            case Screen.FE_ScenarioEntry:
            case Screen.MapEditor:
            case Screen.FE_CustomMapSetup:
            case Screen.FE_MPGameList:
            case Screen.FE_MPLobbyScreen:
            case Screen.FE_Loading:
            case Screen.FE_Credits:
                endTurnPanel.SetActive(false);
                topLeftPanel.SetActive(false);
                topLeftPanelBG.SetActive(false);
                topRightPanel.SetActive(false);
                ToggleSreenButtonMenu(false);
                factionStatsPanel.SetActive(false);
                // Of the no-controls screens, only the map editor keeps the compass.
                if (next == Screen.MapEditor)
                {
                    compassPanel.SetActive(true);
                }
                else
                {
                    compassPanel.SetActive(false);
                }

                MPHUD.Show(false);
                break;
        }

        // Runs after every case, so ListDisplay can apply its own visibility rules for the screen.
        ListDisplay.EnableForScreen(next);
    }

    static void ToggleSreenButtonMenu(bool state)
    {
        // At most one menu is active: the variant not in use is always forced off, and state
        // applies only to the chosen one. With no game data, the Royal Court variant is chosen.
        if(GameData.Current == null || GameData.Current.UseRoyalCourt)
        {
            screenButtonMenu.SetActive(false);
            screenButtonMenu2.SetActive(state);
        }
        else
        {
            screenButtonMenu.SetActive(state);
            screenButtonMenu2.SetActive(false);
        }
    }
}
