namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    using System;
    using System.Collections.Generic;

    using Assets.Scripts.CoreGame;
    using Assets.Scripts.CoreGame.Players;
    using Data_Management;
    using UnityEngine;
    using UnityUtils;

    using Player = Assets.Scripts.CoreGame.Players.Player;
    using Sound2D = Assets.Scripts.Sound.Sound2D;
    using Tech = Assets.Scripts.CoreTypes.Technology;
    using CapabilityType = Assets.Scripts.CoreTypes.CapabilityType;
    using Assets.Scripts.CoreGame.Rules;
    using Link = UI.FullScreenPanels.TechDisplayFormatter.Link;
    using Custom.NGUI;
    using Assets.Scripts.CoreTypes;

    /// <summary>
    /// This class controls the tech screen.
    /// </summary>
    internal static class TechScreen
    {
        #region Constants and Fields

        
        #region Constants

        /// <summary>
        /// The number of items wide the tech screen is.
        /// </summary>
        private const int itemsAcross = 7;

        /// <summary>
        /// The column for foreign items
        /// </summary>
        private const int FOREIGN_COLUMN = 7;
        #endregion

        #region Static Fields
        
        /// <summary>
        /// Maintains a list of all cards that are cuttent displayed.
        /// </summary>
        private static List<TechItemCard> activeCards = new List<TechItemCard>();

        /// <summary>
        /// The link sprites currently in the item panel.
        /// </summary>
        private static List<GameObject> linkSprites = new List<GameObject>();

        /// <summary>
        /// Currently selected card.
        /// </summary>
        private static TechItemCard selectedItem = null;

        /// <summary>
        /// The game object containing the current tech research item labels.
        /// </summary>
        private static UILabel[] activeItemLabels = new UILabel[(int)Technology.Branch.Num];

        /// <summary>
        /// The local position for the current active branch tech research element.
        /// </summary>
        private static Vector3[] activeItemPositions = new Vector3[(int)Technology.Branch.Num];
        
        /// <summary>
        /// The game object containing the current tech research sprites.
        /// </summary>
        private static UISprite[] activeItemSprites = new UISprite[(int)Technology.Branch.Num];
        
        /// <summary>
        /// The game object containing the current tech research turns labels.
        /// </summary>
        private static UILabel[] activeItemsTurns = new UILabel[(int)Technology.Branch.Num];
        
        /// <summary>
        /// The sprites to denote the progress made on current tech.
        /// </summary>
        private static UISprite[] activeFillSprites = new UISprite[(int)Technology.Branch.Num];
        
        /// <summary>
        /// The branch to open.
        /// </summary>
        private static Technology.Branch branchToOpen = Technology.Branch.Num;

        #endregion
        #region Static Fields

        /// <summary>
        /// Indicates if this class has been initialized.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Is the tech tab currently open?
        /// </summary>
        private static bool open;

        /// <summary>
        /// The panel that houses the name of the screen.
        /// </summary>
        private static GameObject topPanel;

        /// <summary>
        /// The panel that houses the current research items.
        /// </summary>
        private static GameObject bottomPanel;

        /// <summary>
        /// The panel that houses the items and descriptions.
        /// </summary>
        private static GameObject centerPanel;

        /// <summary>
        /// The panel that houses the selection button for the current game tech tree.
        /// </summary>
        private static GameObject selectionButtonPanel;

        /// <summary>
        /// The active tech item template.
        /// </summary>
        private static GameObject activeItemTemplate;

        /// <summary>
        /// The template for the era name items.
        /// </summary>
        private static GameObject eraNameTemplate;
        
        /// <summary>
        /// The button used to select techs for research or to add them to the inventory of a new player.
        /// </summary>
        private static UIButton selectionButton;

        /// <summary>
        /// The component that manages which of the four branch tabs is active
        /// </summary>
        private static NGUI.TabSet tabs;

        /// <summary>
        /// The currently active tab
        /// </summary>
        private static NGUI.UITabBase activeTab;

        /// <summary>
        /// The tab for selecting the knowledge branch of techs.
        /// </summary>
        private static NGUI.UITabBase knowledgeTab;

        /// <summary>
        /// The tab for selecting the thought branch of techs.
        /// </summary>
        private static NGUI.UITabBase thoughtTab;

        /// <summary>
        /// The tab for selecting the craft branch of techs.
        /// </summary>
        private static NGUI.UITabBase craftTab;

        /// <summary>
        /// The tab for selecting the power branch of tech.
        /// </summary>
        private static NGUI.UITabBase powerTab;

        /// <summary>
        /// The label showing the bonus of the thought branch.
        /// </summary>
        private static UILabel thoughtBonusLabel;

        /// <summary>
        /// The label showing the bonus of the knowledge branch.
        /// </summary>
        private static UILabel knowledgeBonusLabel;

        /// <summary>
        /// The label showing the bonus of the craft branch.
        /// </summary>
        private static UILabel craftBonusLabel;

        /// <summary>
        /// The label showing the bonus of the power branch.
        /// </summary>
        private static UILabel powerBonusLabel;

        /// <summary>
        /// The UI panel that contains the items
        /// </summary>
        private static GameObject itemScrollPanel;

        /// <summary>
        /// The top left item position.
        /// </summary>
        private static Vector3 topLeftItemPos;

        /// <summary>
        /// The position where foreign items are displayed
        /// </summary>
        private static Vector3 topRightPos;

        /// <summary>
        /// The X spacing between items.
        /// </summary>
        private static float itemSpacingX;

        /// <summary>
        /// The Y spacing between items.
        /// </summary>
        private static float itemSpacingY;

        /// <summary>
        /// The UI panel that contains the displayed items.
        /// </summary>
        private static GameObject descriptionScrollPanel;

        /// <summary>
        /// The label to use for the selected item.
        /// </summary>
        private static UILabel selectedItemTitle;
        
        /// <summary>
        /// The label to use for the description of the selected item.
        /// </summary>
        private static UILabel selectedItemDescription;

        /// <summary>
        /// The label that contains the first line of effects for the selected item.
        /// </summary>
        private static UILabel selectedItemEffects1;

        /// <summary>
        /// The label that contains the second line of effects for the selected item.
        /// </summary>
        private static UILabel selectedItemEffects2;

        /// <summary>
        /// Created to make it easier to work with effect descriptions.
        /// </summary>
        private static EffectsListPanel effectsListPanel;

        /// <summary>
        /// The height of the era separator in pixels when unscaled.
        /// </summary>
        private static float eraSeperatorHeight;

        /// <summary>
        /// The extra verticle spacing to add underneath the item, in pixels when unscaled.
        /// </summary>
        private static float eraVerticalSpacing;

        /// <summary>
        /// The vertical starting position of each era in half rows
        /// </summary>
        private static int[] eraHalfRows;       
        
        /// <summary>
        /// The era name objects
        /// </summary>
        private static GameObject[] eraNameObjects;

        #endregion

        #endregion
        #region Public/Internal Methods
        /// <summary>
        /// Called once when the game first starts
        /// </summary>
        public static void Start()
        {
            LinkToEvents();
        }

        /// <summary>
        /// Opens this screen without specifying a branch to open
        /// </summary>
        public static void Open()
        {
            Open(Tech.Branch.Num);   
        }

        /// <summary>
        /// Opens this screen given a branch to open
        /// </summary>
        public static void Open(Tech.Branch branchToShow)
        {
            if (!open)
            {
                branchToOpen = branchToShow;
                UIManager.ChangeScreen(UIManager.Screen.Tech);
                
                HUD.StackDisplay.Close();
                HUD.LeaderDisplay.Close();
            }
        }

        /// <summary>
        /// Selects the given item card.
        /// </summary>
        public static void SelectItem(TechItemCard tc)
        {
            if (selectedItem != null)
            {
                selectedItem.Select(false);
            }

            selectedItem = tc;
            if (selectedItem != null)
            {
                tc.Select(true);
                Sound2D.PlayUI("TileClick");
            }

            // SelectItem can be called with null: the null checks above let selectedItem become
            // null, but this line then dereferences it, so callers are expected to pass a card.
            bool available = selectedItem.Available && !selectedItem.Current && !selectedItem.ForeignItem;
            SetDetails(selectedItem.Item, available);

            SetSelectionButtonText();
        }

        /// <summary>
        /// Gets the x position in scaled pixels given the offset described
        /// </summary>
        public static float GetXPos(int halfCol, int offset)
        {
            return GetXPos(halfCol, offset, 0);
        }
        
        /// <summary>
        /// Gets the x position in scaled pixels given the offset described
        /// </summary>
        public static float GetXPos(int halfCol, int offset, int connectionPosition)
        {
            // halfCol counts half item spacings, so even values land on a card column and odd
            // values fall between two columns. With itemSpacingX 120 and topLeftItemPos.x 40,
            // halfCol 3 gives 3 * 60 + 40 - 1 = 219.
            float xpos = (halfCol) * itemSpacingX / 2 + topLeftItemPos.x - 1;
            // connectionPosition shifts a link attachment point within a card: -1 and 1 move a
            // quarter of the card width, -2 and 2 move an eighth. Any other value leaves the point
            // at the card centre.
            switch (connectionPosition)
            {
                case -1:
                    xpos -= TechItemCard.CardWidth / 4;
                    break;
                case -2:
                    xpos -= TechItemCard.CardWidth / 8;
                    break;
                case 1:
                    xpos += TechItemCard.CardWidth / 4;
                    break;
                case 2:
                    xpos += TechItemCard.CardWidth / 8;
                    break;
                default:
                    break;
            }

            // Rounding happens before the offset is added, so each offset step is a whole 3 pixels
            // and links between parallel lines stay pixel aligned.
            xpos = Mathf.Round(xpos);
            xpos += 3 * offset;
            return xpos;
        }

        /// <summary>
        /// Gets the y position in scaled pixels given the offset described
        /// </summary>
        public static float GetYPos(int halfRow, int offset)
        {
            // itemSpacingY is measured from the template cards, so it is negative when rows run
            // down the panel, and ypos falls as halfRow rises.
            float ypos = (halfRow) * itemSpacingY / 2 + topLeftItemPos.y;

            // Era 0 has no separator above it, so the loop starts at 1. Every era boundary at or
            // above this half row pushes the position down by one separator height plus the extra
            // spacing.
            for (int i = 1; i < GeneralRules.NumEras; i++)
            {
                // A boundary whose half row is still 0 (an era with no items in this branch)
                // counts for every row, so empty eras still take up separator space.
                if (halfRow >= eraHalfRows[i])
                {
                    ypos -= eraSeperatorHeight + eraVerticalSpacing;
                }
            }

            // Same rounding-then-offset rule as GetXPos, so vertical link offsets are whole
            // multiples of 3 pixels.
            ypos = Mathf.Round(ypos);
            ypos += 3 * offset;
            return ypos;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Use this method to find events that you might want to handle.
        /// </summary>
        public static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private static void Initialize()
        {
            // Order matters here. FindComponents needs the panels loaded first, TranslateText
            // needs the tabs found by FindComponents, and ClearItemPanel(true) destroys the layout
            // marker sprites only after their positions have been read.
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();
            // Passing true destroys the placeholder children that FindComponents used for spacing,
            // so they never show among the real cards.
            ClearItemPanel(true);

            initialized = true;
        }

        /// <summary>
        /// Loads panels from prefab and attaches them to the UI.
        /// </summary>
        private static void LoadPrefabPanels()
        {
            string topName = @"UI/Panels/UI_FullScreenTech/Panel_TopTitleTech";
            topPanel = CreateHUD.LoadAndAttachPanel(topName, CreateHUD.anchor_TC);

            string bottomName = @"UI/Panels/UI_FullScreenTech/Panel_BottomTechSummary";
            bottomPanel = CreateHUD.LoadAndAttachPanel(bottomName, CreateHUD.anchor_BC);
            
            string centerName = @"UI/Panels/UI_FullScreenTech/Panel_CenterTechBG";
            centerPanel = CreateHUD.LoadAndAttachPanel(centerName, CreateHUD.anchor_CC);

            string selectName = @"UI/Panels/UI_FullScreenTech/Panel_TechSelectButton";
            selectionButtonPanel = CreateHUD.LoadAndAttachPanel(selectName, CreateHUD.anchor_CC);
            
            string activeItemName = @"UI/Panels/UI_FullScreenTechSummary_Template/Panel_TechSummaryTemplate";
            GameObject template = CreateHUD.LoadTemplatePanel(activeItemName);
            // Only the child object is kept as a template; copies are made with NGUITools.AddChild
            // in CreateActiveItemIcons.
            activeItemTemplate = ObjectHelper.GetChildByName(template, "Dummy_TechSummaryTemplate", false);

            string eraName = @"UI/Panels/UI_FullScreenTech/Panel_TechEra";
            GameObject tmpl = CreateHUD.LoadTemplatePanel(eraName);
            eraNameTemplate = ObjectHelper.GetChildByName(tmpl, "Dummy_CenterTechEra", false);

            // Card pooling must be set up before SetVisibleItems calls TechItemCard.Allocate.
            TechItemCard.Init();
        }

        /// <summary>
        /// Retrieves references to controls in the panels and attaches event handlers.
        /// </summary>
        private static void FindComponents()
        {
            // The tabs must exist before TranslateText reads their labels and before the bonus
            // labels are looked up.
            CreateTabSet();
            itemScrollPanel = ObjectHelper.GetChildByName(centerPanel, "Item Scroll Panel", true);
            descriptionScrollPanel = ObjectHelper.GetChildByName(centerPanel, "Description Scroll Area", true);
            
            //Calculate the location of the first item as well as the spacing in pixels using those templates.
            Transform firstItemTransform = ObjectHelper.GetTransformByName(
                        itemScrollPanel, "Sprite (TechCardPosition01", true);
            Transform secondItemTransform = ObjectHelper.GetTransformByName(
                        itemScrollPanel, "Sprite (TechCardPosition02", true);
            Transform verticalItemTransform = ObjectHelper.GetTransformByName(
                        itemScrollPanel, "Sprite (TechCardPosition01_Vert01", true);
            Transform itemEightTransform = ObjectHelper.GetTransformByName(
                        itemScrollPanel, "Sprite (TechCardPosition08", true);
            // The layout comes from marker sprites in the prefab, so moving those markers in the
            // prefab changes the grid. Card 1 sets the origin, card 2 sets the column spacing, the
            // vertical marker sets the row spacing, and card 8 sets the foreign column.
            topLeftItemPos = firstItemTransform.localPosition;
            topRightPos = itemEightTransform.localPosition;
            itemSpacingX = secondItemTransform.localPosition.x - topLeftItemPos.x;
            itemSpacingY = verticalItemTransform.localPosition.y - topLeftItemPos.y;
            
            selectedItemTitle = ObjectHelper.GetComponentInChild<UILabel>(
                        descriptionScrollPanel, "Label (Tech Name)", true);
            selectedItemDescription = ObjectHelper.GetComponentInChild<UILabel>(
                        descriptionScrollPanel, "Label (Tech Description)", true);
            selectedItemEffects1 = ObjectHelper.GetComponentInChild<UILabel>(
                        descriptionScrollPanel, "Label (Tech Effect 1)", true);
            selectedItemEffects2 = ObjectHelper.GetComponentInChild<UILabel>(
                        descriptionScrollPanel, "Label (Tech Effect 2)", true);

            // Array indices follow the branch enum values used by CreateActiveItemIcons and
            // UpdateSelectedItems: 0 thought, 1 knowledge, 2 craft, 3 power. This is why the
            // assignments are not in on-screen order.
            activeItemLabels[3] = ObjectHelper.GetComponentInChild<UILabel>(bottomPanel, "Label (Power)", true);
            activeItemLabels[2] = ObjectHelper.GetComponentInChild<UILabel>(bottomPanel, "Label (Craft)", true);
            activeItemLabels[0] = ObjectHelper.GetComponentInChild<UILabel>(bottomPanel, "Label (Thought)", true);
            activeItemLabels[1] = ObjectHelper.GetComponentInChild<UILabel>(bottomPanel, "Label (Knowledge)", true);

            Vector3 powerPos = ObjectHelper.GetTransformByName(
                bottomPanel, "Sprite (SummaryPosition1)", true).localPosition;
            // The on-screen summary slots run right to left against the branch indices: slot 1
            // holds power (3) and slot 4 holds knowledge (1).
            activeItemPositions[3] = powerPos;

            Vector3 craftPos = ObjectHelper.GetTransformByName(
                    bottomPanel, "Sprite (SummaryPosition2)", true).localPosition;
            activeItemPositions[2] = craftPos;

            Vector3 thoughtPos = ObjectHelper.GetTransformByName(
                bottomPanel, "Sprite (SummaryPosition3)", true).localPosition;
            activeItemPositions[0] = thoughtPos;

            Vector3 knowledgePos = ObjectHelper.GetTransformByName(
                bottomPanel, "Sprite (SummaryPosition4)", true).localPosition;
            activeItemPositions[1] = knowledgePos;

            // The markers are hidden once their positions are read; the icons built from the
            // template take their place.
            NGUITools.SetActive(ObjectHelper.GetChildByName(
                bottomPanel, "Sprite (SummaryPosition1)", true), false);
            NGUITools.SetActive(ObjectHelper.GetChildByName(
                bottomPanel, "Sprite (SummaryPosition2)", true), false);
            NGUITools.SetActive(ObjectHelper.GetChildByName(
                bottomPanel, "Sprite (SummaryPosition3)", true), false);
            NGUITools.SetActive(ObjectHelper.GetChildByName(
                bottomPanel, "Sprite (SummaryPosition4)", true), false);

            // This has to run after activeItemPositions is filled, because each icon copies its
            // position from that array.
            CreateActiveItemIcons();

            selectionButton = ObjectHelper.GetComponentInChild<UIButton>(
                                        selectionButtonPanel, "Image Button Select tech", true);
            // ButtonColorHelper's disabled state is what the click and tooltip handlers check, so
            // the button's enabled state lives in this component and not in UIButton.
            selectionButton.gameObject.AddComponent<NGUI.ButtonColorHelper>();
            
            UISprite eraTemplateSprite = ObjectHelper.GetComponentInChild<UISprite>(
                        eraNameTemplate, "SlicedSprite (TechButtonBG)", true);
            // This height, added to eraVerticalSpacing, is the vertical gap GetYPos inserts at
            // each era boundary.
            eraSeperatorHeight = eraTemplateSprite.height;
            eraVerticalSpacing = 16;

            CreateEffectsPanel();
        }

        private static void CreateEffectsPanel()
        {
            GameObject effectScrollPanel = ObjectHelper.GetChildByName(
                                        centerPanel, "Effects Scroll Panel", true);
            GameObject effectHeader = ObjectHelper.GetChildByName(
                                                    centerPanel, "Label (Effects Title)", true);
            GameObject templateHeader = ObjectHelper.GetChildByName(
                                                    effectScrollPanel, "Label (Effects Label Line 1)", true);
            GameObject templateValue = ObjectHelper.GetChildByName(
                                                    effectScrollPanel, "Label (Effects Line 1)", true);
            GameObject extraLine = ObjectHelper.GetChildByName(
                                                    effectScrollPanel, "Label (Effects Label Line 2)", true);
            
            // The spacing between headers and values is measured from the prefab's sample lines,
            // so the effects list follows the prefab layout.
            Vector3 firstHeaderPos = templateHeader.transform.localPosition;
            float firstHeaderToFirstValue = templateValue.transform.localPosition.y
                                                        - firstHeaderPos.y;
            float firstValueToNextHeader = extraLine.transform.localPosition.y
                                                        - templateValue.transform.localPosition.y;

            // Add in the height of the valueLabel because we want the buttons to be placed relative
            // to the BOTTOM of the text, and NGUI places things relative to the top of the object.
            firstValueToNextHeader += templateValue.GetComponent<UILabel>().height;

            // We need the value stuff to be there for spacing, but we don't
            // want them in our hierarchy containing the other stuff.
            templateHeader.transform.parent = null;
            // The two templates are detached rather than destroyed because EffectsListPanel keeps
            // them to clone and to read sizes from. The second sample line and its label are not
            // needed, so they are destroyed.
            templateValue.transform.parent = null;
            UnityEngine.Object.Destroy(extraLine);
            UnityEngine.Object.Destroy(ObjectHelper.GetChildByName(effectScrollPanel, "Label (Effects Line 2)", true));

            // Need to set the initial height at which the description behind the items start.
            effectsListPanel = new EffectsListPanel(
                                    effectScrollPanel, effectHeader, templateHeader, templateValue);
            effectsListPanel.SetSpacings(firstHeaderPos,
                                            firstHeaderToFirstValue, firstValueToNextHeader);
        }

        private static void CreateActiveItemIcons()
        {
            // There are exactly four branches, and index p is cast straight to Tech.Branch to pick
            // the colour. This relies on the enum's first four values being the branches.
            for (int p = 0; p < (int)Tech.Branch.Num; ++p)
            {
                GameObject obj = NGUITools.AddChild(bottomPanel, activeItemTemplate);
                activeItemSprites[p] = ObjectHelper.GetComponentInChild<UISprite>(
                        obj, "Sprite (TechIcon)", true);
                activeItemsTurns[p] = ObjectHelper.GetComponentInChild<UILabel>(
                        obj, "Label (Turns)", true);
                activeFillSprites[p] = ObjectHelper.GetComponentInChild<UISprite>(
                        obj, "Sprite (TechProgressTint)", true);

                obj.transform.localPosition = activeItemPositions[p];
                activeItemSprites[p].color = UISettings.GetIconColorTechForBranch((Tech.Branch)p);
            }
        }

        /// <summary>
        /// Translates any necessary text for display.
        /// </summary>
        private static void TranslateText()
        {
            UILabel tectTitle = ObjectHelper.GetComponentInChild<UILabel>(topPanel, "Label (Technology)", true);
            tectTitle.text = TextManager.Translate("UI Tech Screen Title");

            // This runs during Initialize. In the editor it reads selectedItem, which is still
            // null at this point, so the button shows the add text.
            SetSelectionButtonText();

            UILabel thoughtTabText = ObjectHelper.GetComponentInChild<UILabel>(
                                                    thoughtTab.gameObject, "Label (Thouhgt)", false);
            thoughtTabText.text = TextManager.Translate("Tech Field Thought");
            UILabel knowledgeTabText = ObjectHelper.GetComponentInChild<UILabel>(
                                                    knowledgeTab.gameObject, "Label (Knowledge)", false);
            knowledgeTabText.text = TextManager.Translate("Tech Field Knowledge");
            UILabel craftTabText = ObjectHelper.GetComponentInChild<UILabel>(
                                                    craftTab.gameObject, "Label (Craft)", false);
            craftTabText.text = TextManager.Translate("Tech Field Craft");
            UILabel powerTabText = ObjectHelper.GetComponentInChild<UILabel>(powerTab.gameObject, "Label (Power)", false);
            powerTabText.text = TextManager.Translate("Tech Field Power");
        }

        /// <summary>
        /// Creates the component that controls what tech tab and set of selectable techs is displayed.
        /// </summary>
        private static void CreateTabSet()
        {
            tabs = new NGUI.TabSet();
            // The handler is attached before any tab is active. The first SetActiveTab call
            // therefore runs tabs_ActiveChanged, which loads the items.
            tabs.ActiveChanged += new Action(tabs_ActiveChanged);
            activeTab = null;

            knowledgeTab = ObjectHelper.GetComponentInChild<NGUI.UIColorTab>(
                                                centerPanel, "Tab Knowledge", true);
            thoughtTab = ObjectHelper.GetComponentInChild<NGUI.UIColorTab>(
                                                centerPanel, "Tab Thought", true);
            craftTab = ObjectHelper.GetComponentInChild<NGUI.UIColorTab>(
                                                centerPanel, "Tab Craft", true);
            powerTab = ObjectHelper.GetComponentInChild<NGUI.UIColorTab>(
                                                centerPanel, "Tab Power", true);

            // The order the tabs are added in does not matter to this code, because tabs are
            // always compared by reference and never by index.
            tabs.AddTab(knowledgeTab, null);
            tabs.AddTab(thoughtTab, null);
            tabs.AddTab(craftTab, null);
            tabs.AddTab(powerTab, null);

            thoughtBonusLabel = ObjectHelper.GetComponentInChild<UILabel>(
                                                thoughtTab.gameObject, "Label (Bonus)", false);
            knowledgeBonusLabel = ObjectHelper.GetComponentInChild<UILabel>(
                                                knowledgeTab.gameObject, "Label (Bonus)", false);
            craftBonusLabel = ObjectHelper.GetComponentInChild<UILabel>(
                                                craftTab.gameObject, "Label (Bonus)", false);
            powerBonusLabel = ObjectHelper.GetComponentInChild<UILabel>(
                                                powerTab.gameObject, "Label (Bonus)", false);
        }

        /// <summary>
        /// Attaches the click and tooltip handlers to the selection button.
        /// </summary>
        private static void AddEventHandlers()
        {
            UIEventListener.Get(selectionButton.gameObject).onClick += SelectionButtonHandler;
            UIEventListener.Get(selectionButton.gameObject).onTooltip += SelectionButtonTTHandler;
        }

        /// <summary>
        /// Handles and grants relevant elements of the game state after a selection button has been clicked.
        /// </summary>
        private static void SelectionButtonHandler(GameObject go)
        {
            NGUI.ButtonColorHelper bch = selectionButton.GetComponent<NGUI.ButtonColorHelper>();
            // A click while the button shows its disabled colours does nothing; those colours come
            // from the selectable flag passed to SetDetails.
            if (bch.DisabledColorsActive)
            {
                return;
            }

            if (selectedItem != null)
            {
                // Only one card in the branch is marked as current, so the old mark is cleared
                // before a new one is set.
                TechItemCard current = activeCards.Find((TechItemCard x) => x.Current);

                if (current != null)
                {
                    // Set the card that is currently being researched to no longer current.
                    current.SetCurrent(false);
                }

                Sound2D.PlayUI("DefaultButton");

                // In-game, selection is done via tech order.
                if (GameController.InGame)
                {
                    // BeginTechResearch runs before UpdateSelectedItems so that the bottom summary
                    // reads the new research queue.
                    Orders.BeginTechResearch(GameController.CurrentPlayer, selectedItem.Item);

                    UpdateSelectedItems();
                    // Only the in-game path marks the card as current. In the editor,
                    // UpdateAllItemAvailabilitys below resets every card to not current.
                    selectedItem.SetCurrent(true);
                }
                else // We're in the Officer's Edition pre-game interface.
                {
                    // Faction editor selection of techs mimics effect of an edict.
                    if (GameController.CurrentPlayer.TechManager.HasTechnology(selectedItem.Item))
                    {
                        GameController.CurrentPlayer.Faction.AddLackingTech(selectedItem.Item);
                        ScenarioEditor.ResetTechAndCapabilitiesForPlayer();
                    }
                    else
                    {
                        // The faction record is written as well as the live TechManager, so the
                        // choice is kept in the scenario and not only in this session.
                        GameController.CurrentPlayer.TechManager.AddTechnology(
                                            selectedItem.Item, TechManager.InventionRecord.InventionMethod.Start);
                        GameController.CurrentPlayer.Faction.AddStartTech(selectedItem.Item);
                    }

                    // Adding or removing a tech can change which other items may be toggled, so
                    // every card is checked again.
                    UpdateAllItemAvailabilitys();
                    SetSelectionButtonText();
                }
            }
        }

        private static void SelectionButtonTTHandler(GameObject go, bool show)
        {
            if (!show)
            {
                OETooltip.Hide();
                return;
            }

            string text = null;
            NGUI.ButtonColorHelper bch = selectionButton.GetComponent<NGUI.ButtonColorHelper>();
            if (!bch.DisabledColorsActive)
            {
                // An enabled button in game shows no tooltip; tooltips in game only explain why a
                // button is disabled.
                if (GameController.InGame)
                {
                    return;
                }

                if (selectedItem == null)
                {
                    text = "TT Tech No Item Selected";
                }
                else if (GameController.CurrentPlayer.TechManager.HasTechnology(selectedItem.Item))
                {
                    text = "TT Tech Remove Item";
                }
                else
                {
                    text = "TT Tech Add Item";
                }
            }
            else
            {
                TechManager tm = GameController.CurrentPlayer.TechManager;
                if (selectedItem == null)
                {
                    text = "TT Tech No Item Selected";
                }
                else if (selectedItem.ForeignItem)
                {
                    // The checks run in priority order, so only the first reason that applies is
                    // shown. When none applies, text stays null and nothing is shown.
                    text = "TT Tech Cant Select Foregin Item";
                }
                else if (tm.HasTechnology(selectedItem.Item))
                {
                    text = "TT Tech Already Completed";
                }
                else if (tm.GetCurrentItem(selectedItem.Item.TechBranch) == selectedItem.Item)
                {
                    text = "TT Tech Already Selected";
                }
                else if (GameController.CurrentPlayer.Faction.Rules.NoTechnology)
                {
                    text = "UI Cannot Research";
                }
                else if (!selectedItem.Available)
                {
                    text = "TT Tech Cannot Select";
                }
            }

            if (text != null)
            {
                OETooltip.ShowText(TextManager.Translate(text));
            }
        }

        /// <summary>
        /// Retrieves the new information for all the displayable items.
        /// </summary>
        private static void SetItems()
        {
            // The tab-to-branch mapping must match the one in UIManager_ScreenOpening and
            // AddEraNameItems. Branch.First stands for the thought branch throughout. If no tab is
            // active, nothing is loaded.
            if (activeTab == powerTab)
            {
                SetItems(Tech.Branch.Power);
            }
            else if (activeTab == craftTab)
            {
                SetItems(Tech.Branch.Craft);
            }
            else if (activeTab == thoughtTab)
            {
                SetItems(Tech.Branch.First);
            }
            else if (activeTab == knowledgeTab)
            {
                SetItems(Tech.Branch.Knowledge);
            }
        }
        
        /// <summary>
        /// Retrieves the new information for all the displayable items.
        /// </summary>
        private static void SetItems(Tech.Branch branch)
        {
            // Clear the selection
            selectedItem = null;
            // The selection is dropped before the cards are released, so no card stays referenced
            // as selected once it goes back to the pool.
            SetDetails(null, false);
            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            
            // These steps must run in order. Items are arranged first, then era boundaries are
            // found from their rows, and only then are links built. Links and cards take y
            // positions from GetYPos, which depends on eraHalfRows.
            TechDisplayFormatter tdf = new TechDisplayFormatter(branch, GameController.CurrentPlayer);
            tdf.ArrangeItems();
            FindEraSeparatorPositions(tdf);
            tdf.CreateLinks();
            SetVisibleItems(tdf);
            CreateLinks(tdf);
            AddEraNameItems();
            // The scroll view is reset a second time now that the new content has changed the
            // panel's bounds.
            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            SetSelectionButtonText();
        }
        
        /// <summary>
        /// Adds cards to the item panel.
        /// </summary>
        private static void SetVisibleItems(TechDisplayFormatter tdf)
        {
            // Passing false destroys old links and deactivates and detaches the other old children
            // (era labels) instead of destroying them. Cards then go back to the pool through ClearActiveCards.
            ClearItemPanel(false);
            ClearActiveCards();
            TechManager tm = GameController.CurrentPlayer.TechManager;

            // Iterate through the items, adding cards to the display for each.
            foreach (TechDisplayFormatter.ItemEntry item in tdf.items)
            {
                TechItemCard card = TechItemCard.Allocate(itemScrollPanel);
                // A foreign-column item is never shown as current, even when it matches the
                // current item of the shown branch.
                bool isCurrent = (tm.GetCurrentItem(tdf.TechBranch) == item.item) && !(item.col == FOREIGN_COLUMN);
                bool available = CheckItemAvailable(item.item);
                var itemBranch = item.item.TechBranch;
                bool foreignBranch = (itemBranch != tdf.TechBranch);
                Vector3 pos = topLeftItemPos;

                if (item.col == FOREIGN_COLUMN)
                {
                    pos = topRightPos;
                    // Each grid row spans two half rows, so row * 2 converts a row into GetYPos
                    // units.
                    pos.y = GetYPos(item.row * 2, 0);
                }
                else
                {
                    pos = topLeftItemPos;
                    // Main-grid cards snap to whole columns with no half-column offset; only links
                    // use half columns.
                    pos.x += (itemSpacingX * item.col);
                    pos.y = GetYPos(item.row * 2, 0);
                }

                // Now we know the position of the item.
                card.transform.localPosition = pos;
                card.UpdateForItem(item.item, foreignBranch, available, isCurrent);
                activeCards.Add(card);
            }
        }

        /// <summary>
        /// Determines whether an item's tile should be enabled.
        /// </summary>
        private static bool CheckItemAvailable(Tech tech)
        {
            if (GameController.CurrentPlayer.Faction.Rules.NoTechnology)
            {
                return false;
            }

            bool available;
            TechManager tm = GameController.CurrentPlayer.TechManager;
            if (GameController.InGame)
            {
                available = !tm.HasTechnology(tech)
                            && TechManager.CanBeginResearch(tech, GameController.CurrentPlayer);
            }
            else
            {
                available = tm.HasTechnology(tech)
                            || TechManager.CanBeginResearch(tech, GameController.CurrentPlayer);
            }

            return available;
        }

        /// <summary>
        /// Updates each card to to make sure it shows techs that aren't available as disabled.
        /// </summary>
        private static void UpdateAllItemAvailabilitys()
        {
            for (int i = 0; i < activeCards.Count; ++i)
            {
                TechItemCard tic = activeCards[i];
                // The current flag is always reset to false here. This suits only the editor path,
                // where nothing is being researched.
                tic.UpdateForItem(tic.Item, tic.ForeignItem, CheckItemAvailable(tic.Item), false);
            }
        }

        /// <summary>
        /// Generates links between items to highlight special relationships.
        /// </summary>
        private static void CreateLinks(TechDisplayFormatter tdf)
        {
            foreach (TechDisplayFormatter.ItemEntry item in tdf.items)
            {
                foreach (Link link in item.links)
                {
                    CreateLink(link);
                }
            }
        }

        /// <summary>
        /// Creates a the sprite for a link between two items.
        /// </summary>
        private static void CreateLink(Link link)
        {
            Vector2 start = link.startPos;
            Vector2 end = link.endPos;
            int length;
            if (link.direction == Link.Direction.Vertical)
            {
                // The vertical length adds 2 so the 2-pixel line overlaps the corner where it
                // meets a horizontal line. y falls down the panel, so start.y - end.y is positive.
                // The horizontal length adds 1 for the same overlap.
                length = (int)(start.y + 2 - end.y);
            }
            else
            {
                length = (int)(end.x + 1 - start.x);
            }

            AddLinkSprite(start.x, start.y, length, link.direction);
        }

        /// <summary>
        /// Adds a 2-pixel wide link at the given location.
        /// </summary>
        private static void AddLinkSprite(float x, float y, float length, Link.Direction dir)
        {
            UISprite sprite = NGUITools.AddChild<UISprite>(itemScrollPanel);
            sprite.atlas = TechItemCard.Atlas;
            sprite.spriteName = "Solid White";
            // With a top-left pivot, the sprite grows right and down from the link's start point,
            // which is what the length calculations above assume.
            sprite.pivot = UIWidget.Pivot.TopLeft;
            sprite.transform.localPosition = new Vector3(x, y, 0);

            if (dir == Link.Direction.Vertical)
            {
                sprite.width = 2;
                sprite.height = (int)length;
            }
            else
            {
                sprite.height = 2;
                sprite.width = (int)length;
            }

            // Links are drawn one depth below the cards, so they run under the card sprites.
            sprite.depth = TechItemCard.CardDepth - 1;
            sprite.color = new Color(.4f, .4f, .4f);
            linkSprites.Add(sprite.gameObject);
        }

        /// <summary>
        /// Clears activecards.
        /// </summary>
        private static void ClearActiveCards()
        {
            foreach (TechItemCard card in activeCards)
            {
                card.Release();
            }

            activeCards.Clear();
        }

        /// <summary>
        /// Given a list of tech needed to support those in the current branch, finds their optimum positions.
        /// </summary>
        private static void GetItemPositions(List<Tech> currentBranchItems, List<Tech> neededItems,
                                                out List<Vector3> currentItemPositions, out List<Vector3> neededItemPositions)
        {
            // Start by getting effective positions of needed items.
            List<Tech> highestToLowestNeededItems = new List<Tech>(neededItems);
            // Sort so the highest-leveled techs are on the top.
            highestToLowestNeededItems.Sort(delegate(Tech x, Tech y) 
            { 
                if (x.Level < y.Level)
                    return 1;
                else if (x.Level == y.Level)
                    return 0;
                else
                    return -1;
            });

            neededItemPositions = new List<Vector3>(neededItems.Count);
            for (int i = 0; i < neededItems.Count; ++i)
            {
                Tech item = neededItems[i];

                // Get effective positions.
                int effectivePosition = highestToLowestNeededItems.IndexOf(item);

                // Get the actual position to put the thing at. 
                // Note that the item will be placed just ahead of the only item that actually require it as I
                // don't really have a good way to retrieve information on the specific line that preceded it at
                // this point.
                Vector3 ItemPos = topRightPos;
                // Needed items stack one per row in the foreign column, with the highest level at
                // the top.
                ItemPos.y = GetYPos(effectivePosition * 2, 0);

                // Add this to the list.
                neededItemPositions.Add(ItemPos);
            }


            List<Tech> branchItems = new List<Tech>(currentBranchItems);
            // Now this is easy enough.
            branchItems.Sort(delegate(Tech x, Tech y) 
            {
                if (x.Level < y.Level)
                    return 1;
                else if (x.Level == y.Level)
                    return 0;
                else
                    return -1;
            });

            currentItemPositions = new List<Vector3>(currentBranchItems.Count);
            for (int i = 0; i < currentBranchItems.Count; ++i)
            {
                Tech item = currentBranchItems[i];

                // Get effective positions.
                int effectivePosition = branchItems.IndexOf(item);
                // With 7 items across, effective position 9 maps to column 2 on row 1.
                int col = effectivePosition % itemsAcross;
                int row = effectivePosition / itemsAcross;

                // Get the actual position to put the thing at.
                Vector3 ItemPos = topLeftItemPos;
                ItemPos.y = GetYPos(row * 2, 0);
                ItemPos.x += itemSpacingX * col;

                // Add this to the list.
                currentItemPositions.Add(ItemPos);
            }

            return;
        }
        /// <summary>
        /// Clears the elements from the item panel, deleting them.
        /// </summary>
        private static void ClearItemPanel(bool destroyClearedItems)
        {
            List<GameObject> items = new List<GameObject>();
            // Children are copied into a list first, because reparenting them while iterating the
            // transform would change the collection being iterated.
            foreach (Transform child in itemScrollPanel.transform)
            {
                items.Add(child.gameObject);
            }

            // Remove all from panel.
            foreach (GameObject go in items)
            {
                go.SetActive(false);
                // Detaching right away takes the objects out of the panel at once; Destroy only
                // happens at the end of the frame.
                go.transform.parent = null;
                if (destroyClearedItems)
                {
                    UnityEngine.Object.Destroy(go);
                }
                else if (linkSprites.Remove(go))
                {
                    UnityEngine.Object.Destroy(go);
                }
                else
                {
                    NGUITools.SetActive(go, false);
                }
            }
        }

        /// <summary>
        /// Sets the details control of the last selected item.
        /// </summary>
        private static void SetDetails(Tech item, bool selectable)
        {
            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            effectsListPanel.Clear();

            // If there was no selection
            if (item == null)
            {
                var player = GameController.CurrentPlayer;
                // The null check on player covers the first call during Initialize, which can
                // happen before a player exists.
                if (player != null && player.Faction.Rules.NoTechnology)
                {
                    selectedItemDescription.text = TextManager.Translate("UI Cannot Research");
                }
                else
                {
                    selectedItemDescription.text = String.Empty;
                }
                selectedItemTitle.text = String.Empty;

                selectedItemEffects1.text = String.Empty;
                selectedItemEffects2.text = String.Empty;

                SetSelectionButtonState(false);
                effectsListPanel.SetHeaderText(String.Empty);
            }
            else
            {
                selectedItemTitle.text = item.ScreenName;

                selectedItemEffects1.text = String.Empty;
                selectedItemEffects2.text = String.Empty;
                selectedItemDescription.text = item.Description;

                SetSelectionButtonState(selectable);
                effectsListPanel.SetHeaderText(TextManager.Translate("UI Effects Header"));

                SetEffectsText(item);
            }
            
            effectsListPanel.FinishContentUpdate();
            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        private static void SetSelectionButtonState(bool selectable)
        {
            NGUI.ButtonColorHelper bch = selectionButton.GetComponent<NGUI.ButtonColorHelper>();
            bch.SetColors(selectable);
        }

        /// <summary>
        /// Sets the text that appears in the selection button based upon the current selection.
        /// </summary>
        private static void SetSelectionButtonText()
        {
            UILabel selectionText = ObjectHelper.GetComponentInChild<UILabel>(
                                                selectionButtonPanel, "Label (Select Tech)", true);
            if (GameController.InGame)
            {
                selectionText.text = TextManager.Translate("UI Select Tech");
            }
            else
            {
                if (selectedItem != null
                        && GameController.CurrentPlayer.TechManager.HasTechnology(selectedItem.Item))
                {
                    selectionText.text = TextManager.Translate("UI SE Remove Tech");
                }
                else
                {
                    selectionText.text = TextManager.Translate("UI SE Add Tech");
                }
            }
        }

        /// <summary>
        /// Sets the text for the effects for the selected item.
        /// </summary>
        private static void SetEffectsText(Tech item)
        {
            Player currentPlayer = GameController.CurrentPlayer;

            string capEffects = GameTextHelper.GetCapabilitiesEffectsText(item);
            AddEffectsSection("Tech Effects", capEffects);

            string eventEffects = RandomEvent.GetTechEffectsDescription(item);
            AddEffectsSection("Event Effects", eventEffects);

            string unitsUnlocked, unitsNeeded;
            GameTextHelper.GetUnitsUnlockedText(item, currentPlayer, out unitsUnlocked, out unitsNeeded);
            AddEffectsSection("Tech Enables Unit", unitsUnlocked);
            AddEffectsSection("Tech Needed For Unit", unitsNeeded);

            string ammoUnlocked = GameTextHelper.GetAmmoUnlockedText(item);
            AddEffectsSection("Tech Enables Ammo", ammoUnlocked);

            string buildingsUnlocked, buildingsNeeded;
            GameTextHelper.GetBuildingsUnlockedText(item, currentPlayer, out buildingsUnlocked, out buildingsNeeded);
            AddEffectsSection("Tech Enables Building", buildingsUnlocked);
            AddEffectsSection("Tech Needed For Building", buildingsNeeded);

            string edictsUnlocked, edictsNeeded;
            GameTextHelper.GetEdictsUnlockedText(item, currentPlayer, out edictsUnlocked, out edictsNeeded);
            AddEffectsSection("Tech Enables Edict", edictsUnlocked);
            AddEffectsSection("Tech Needed For Edict", edictsNeeded);

            string impsUnlocked = GameTextHelper.GetImprovementsUnlockedText(item, currentPlayer);
            AddEffectsSection("Tech Enables Improvement", impsUnlocked);
        }

        /// <summary>
        /// Adds an effects section to the effects list panel, using the given untranslated header
        /// key and item text.
        /// </summary>
        private static void AddEffectsSection(string untranslatedHeader, string itemText)
        {
            // Sections with no text are skipped, so an item with no effects shows only the header.
            // itemText must not be null.
            if (itemText.Length > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate(untranslatedHeader));
                effectsListPanel.AddItem(itemText);
            }
        }

        /// <summary>
        /// Updates the flyouts that display the currently researched items.
        /// </summary>
        private static void UpdateSelectedItems()
        {
            TechManager tm = GameController.CurrentPlayer.TechManager;
            for (int i = 0; i < (int)Tech.Branch.Num; ++i)
            {
                // Only the head of each branch's research queue is shown. Research is indexed 0 to
                // 3 in the same branch order as the summary arrays.
                if (tm.Research[i].Count != 0)
                {
                    TechManager.ResearchInstance ri = tm.Research[i][0];
                    activeItemLabels[i].text = ri.Item.ScreenName;
                    activeItemSprites[i].enabled = true;
                    activeItemSprites[i].spriteName = ri.Item.IconName;
                    activeItemsTurns[i].text = tm.GetCurrentTurnsNeeded(ri.Item).ToString();
                    activeFillSprites[i].fillAmount = tm.GetAmountCompleted(ri.Item);
                }
                else
                {
                    activeItemLabels[i].text = String.Empty;
                    activeItemSprites[i].enabled = false;
                    activeItemsTurns[i].text = String.Empty;
                    activeFillSprites[i].fillAmount = 0f;
                }
            }
        }

        /// <summary>
        /// Finds the the half rows in which the tech separators are placed between eras.
        /// </summary>
        /// <param name="tdf">tdf to find positions with</param>
        private static void FindEraSeparatorPositions(TechDisplayFormatter tdf)
        {
            // In this method, we're finding the row in which the components of the current era end.
            if (eraHalfRows == null)
            {
                // The array has one extra slot, so the loop can write eraHalfRows[era + 1] for the
                // last era and AddEraNameItems can read i + 1.
                eraHalfRows = new int[GeneralRules.NumEras + 1];
            }
            
            // Clear all previous values
            for (int i = 0; i < eraHalfRows.Length; ++i)
            {
                eraHalfRows[i] = 0;
            }

            foreach (TechDisplayFormatter.ItemEntry item in tdf.items)
            {
                // Foreign items sit in their own column and do not decide where eras end.
                if (item.col == FOREIGN_COLUMN)
                {
                    continue;
                }
                int era = item.item.Era;
                int nextEra = era + 1;
                // An item on row r ends at half row 2r + 2, so the next era starts below it. The
                // largest end wins, so row 3 in era 0 gives eraHalfRows[1] = 8.
                int halfRow = item.row * 2 + 2;
                if (halfRow > eraHalfRows[nextEra])
                {
                    eraHalfRows[nextEra] = halfRow;
                }
            }
        }

        /// <summary>
        /// Adds the era name items to the panel using the template.
        /// </summary>
        private static void AddEraNameItems()
        {
            // The era objects are made once and reused. ClearItemPanel(false) detaches them on
            // each refresh, so they are reattached below.
            if (eraNameObjects == null)
            {
                eraNameObjects = new GameObject[GeneralRules.NumEras];
                for (int i = 0; i < GeneralRules.NumEras; ++i)
                {
                    eraNameObjects[i] = NGUITools.AddChild(itemScrollPanel, eraNameTemplate);
                }
            }

            for (int i = 0; i < GeneralRules.NumEras; ++i)
            {
                GameObject go = eraNameObjects[i];
                Transform t = go.transform;
                t.parent = itemScrollPanel.transform;
                UILabel label = ObjectHelper.GetComponentInChild<UILabel>(go, "Label (Era)", false);
                string translatedText = TextManager.Translate("ERA Name " + i);
                // Only future eras get a hint: either that an edict can unlock them, or how many
                // more items are needed.
                if (GameController.CurrentPlayer.CurrentEra < i)
                {
                    if (Edict.PlayerCanAdvanceEraWithEdict(GameController.CurrentPlayer, i))
                    {
                        // UI Translation text is "Edict?"
                        translatedText = translatedText + "  " + TextManager.Translate("Tech Issue Edict To Unlock");
                    }
                    else
                    {
                        int numNeeded = Edict.GetNumItemsStillNeededToAdvanceToEra(GameController.CurrentPlayer, i);
                        translatedText = translatedText + "  " + TextManager.TranslateFormatted("Tech Items To Advance", numNeeded);
                    }
                }
                label.text = translatedText;
                Vector3 pos = t.localPosition;
                
                pos.y = GetYPos(eraHalfRows[i], 0);
                // The label is centred on the separator. Half the row spacing is then removed
                // because itemSpacingY is negative, which moves it up half a row above the era's
                // first row.
                pos.y += (eraSeperatorHeight / 2);
                if (i != 0)
                {
                    pos.y += (eraVerticalSpacing / 2);
                }

                pos.y -= (itemSpacingY / 2);

                pos.y = Mathf.Round(pos.y);
                t.localPosition = pos;
                UISprite sprite = ObjectHelper.GetComponentInChild<UISprite>(go, "SlicedSprite (EraGradient)", false);
                Color col = Color.black;
                if (activeTab == powerTab)
                {
                    col = UISettings.GetFillColorTechForBranch(Tech.Branch.Power);
                }
                else if (activeTab == craftTab)
                {
                    col = UISettings.GetFillColorTechForBranch(Tech.Branch.Craft);
                }
                else if (activeTab == knowledgeTab)
                {
                    col = UISettings.GetFillColorTechForBranch(Tech.Branch.Knowledge);
                }
                else if (activeTab == thoughtTab)
                {
                    col = UISettings.GetFillColorTechForBranch(Tech.Branch.First);
                }


                // Gradients for eras the player has not reached are made fully transparent, while
                // their labels stay visible.
                if (i > GameController.CurrentPlayer.CurrentEra)
                {
                    col.a = 0f;
                }

                sprite.color = col;
                // This reads the next era's start. For the last era that is the extra array slot,
                // and an era with no items gives a height of just the spacing or less.
                int numRows = (eraHalfRows[i + 1] - eraHalfRows[i]) / 2;
                float height = numRows * -itemSpacingY + eraVerticalSpacing;
                sprite.height = (int)height;
                sprite.MakePixelPerfect();
                NGUITools.SetActive(go, true);
            }
        }

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(bottomPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(selectionButtonPanel, toggle);
        }

        /// <summary>
        /// Looks over the titles of the tabs and fills their branch bonuses.
        /// </summary>
        private static void SetBranchBonusDetails()
        {
            float[] bonuses = TechHelper.GetTotalRateModifiersFromBuildings(GameController.CurrentPlayer);
            CapabilityList gains = GameController.CurrentPlayer.Capabilities;
            
            int craftBonus = gains.Level(CapabilityType.BoostCraft)
                                - gains.Level(CapabilityType.ReduceCraft)
                                + (int)((bonuses[2] - 1.0f) * 100f);
            if (craftBonus != 0)
            {
                string baseText = craftBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty";
                craftBonusLabel.enabled = true;
                craftBonusLabel.text = String.Format(TextManager.Translate(baseText), craftBonus);
            }
            else
            {
                craftBonusLabel.enabled = false;
            }

            int knowledgeBonus = gains.Level(CapabilityType.BoostKnowledge)
                                - gains.Level(CapabilityType.ReduceKnowledge)
                                - gains.Level(CapabilityType.Primitive)
                                + (int)((bonuses[1] - 1.0f) * 100f);
            if (knowledgeBonus != 0)
            {
                string baseText = knowledgeBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty";
                knowledgeBonusLabel.enabled = true;
                knowledgeBonusLabel.text = String.Format(TextManager.Translate(baseText), knowledgeBonus);
            }
            else
            {
                knowledgeBonusLabel.enabled = false;
            }

            int thoughtBonus = gains.Level(CapabilityType.BoostThought)
                                - gains.Level(CapabilityType.ReduceThought) 
                                - gains.Level(CapabilityType.Primitive)
                                + (int)((bonuses[0] - 1.0f) * 100f);
            if (thoughtBonus != 0)
            {
                string baseText = thoughtBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty";
                thoughtBonusLabel.enabled = true;
                thoughtBonusLabel.text = String.Format(TextManager.Translate(baseText), thoughtBonus);
            }
            else
            {
                thoughtBonusLabel.enabled = false;
            }

            int powerBonus = gains.Level(CapabilityType.BoostPower)
                                - gains.Level(CapabilityType.ReducePower)
                                + (int)((bonuses[3] - 1.0f) * 100f);
            if (powerBonus != 0)
            {
                string baseText = powerBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty";
                powerBonusLabel.enabled = true;
                powerBonusLabel.text = String.Format(TextManager.Translate(baseText), powerBonus);
            }
            else
            {
                powerBonusLabel.enabled = false;
            }
        }
        
        /// <summary>
        /// Sets the background to the active tab
        /// </summary>
        private static void SetBackground()
        {
            if (activeTab == knowledgeTab)
            {
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Knowledge_01");
            }
            else if (activeTab == craftTab)
            {
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Craft_01");
            }
            else if (activeTab == thoughtTab)
            {
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Thought_01");
            }
            else
            {
                // Any tab not matched above, including none, gets the power background.
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Power_01");
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// This method is called before a screen opens.
        /// It checks to see if the screen being switched to
        /// is this one. If it is, some preparation is done
        /// so that it's ready.
        /// </summary>
        /// <param name="next">
        /// The screen which is about to open.
        /// </param>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        { 
            if (next == UIManager.Screen.Tech)
            {
                if (!initialized)
                {
                    Initialize();
                }

                EnablePanels(true);

                // Each opening starts with no selection and fresh bonus and progress displays,
                // because research may have changed while the screen was closed.
                selectedItem = null;
                SetDetails(null, false);
                SetBranchBonusDetails();
                UpdateSelectedItems();
                if (branchToOpen != Tech.Branch.Num)
                {
                    switch (branchToOpen)
                    {
                        case Tech.Branch.Power:        
                            // If the branch is already on the active tab, SetActiveTab may not
                            // raise ActiveChanged. SetItems below reloads the items either way.
                            tabs.SetActiveTab(powerTab);
                            break;
                        case Tech.Branch.Craft:
                            tabs.SetActiveTab(craftTab);
                            break;
                        case Tech.Branch.Knowledge:
                            tabs.SetActiveTab(knowledgeTab);
                            break;
                        case Tech.Branch.First:
                            tabs.SetActiveTab(thoughtTab);
                            break;
                    }
                }
                else if (activeTab == null)
                {
                    // The first opening with no branch requested defaults to the power tab.
                    tabs.SetActiveTab(powerTab);
                }
                else
                {
                    SetBackground();
                }
              
                SetItems();
                SetSelectionButtonText();
                open = true;
            }
            else if (open)
            {
                EnablePanels(false);
                open = false;
            }
        }

        /// <summary>
        /// Fired when the active tab in the tech component changes.
        /// </summary>
        private static void tabs_ActiveChanged()
        {
            // activeTab is updated before SetBackground and SetItems, because both choose their
            // branch from it.
            activeTab = tabs.ActiveTab;
            SetBackground();
            SetItems();
        }

        #endregion
    }
}
