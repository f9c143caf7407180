/*
 * Drives the heads-up panel that shows the chosen unit stack as a row of unit cards, with split
 * tabs, formation row bars and command buttons, and turns clicks, drags and hot keys into game
 * orders. Everything is static: Start builds the NGUI objects once, OpenForStack sets CurrentStack
 * and calls Update, Update lays out fixed pools of eight cards, tabs and bars from left to right,
 * and Close hides them and clears CurrentStack. ActiveSplit picks the tab being worked on, with -1
 * meaning the root stack, and selection, popups and button states all follow from it. Handlers
 * issue Orders calls and then redraw through Update, UpdateActiveButtons or ListDisplay.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using UnityEngine;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.UI;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
	/// <summary>
	/// Static panel controller. Start must run before OpenForStack, and OpenForStack must set
	/// CurrentStack before Update, the handlers or the hot keys touch it, since most members read
	/// CurrentStack without a null check.
	/// </summary>
	internal class StackDisplay
	{
		#region Event
        /// <summary>
        /// Raised after the user picks a tab, after a split's move is cancelled (which returns to
        /// the root tab) and after a disband, so listeners can redraw for the new ActiveSplit.
        /// Update itself never raises it.
        /// </summary>
        public static event Action ActiveSplitChanged;
        #endregion

        #region Properties
	    /// <summary>
	    /// Count of selected cards, kept in step by Select and reset by DeselectAll.
	    /// SetAutoExplore, CanAutoExplore and UpdateLeaderDisplay branch on whether it is zero.
	    /// </summary>
	    public static int NumSelectedUnits
	    {
	        get { return numSelectedUnits; }
	    }

        /// <summary>
        /// The stack shown by the panel; null until OpenForStack and again after Close.
        /// </summary>
        public static UnitStack CurrentStack { get; private set; }
        /// <summary>
        /// Index into CurrentStack.Splits of the tab being worked on, or -1 for the root stack.
        /// Split tab objects are stored one place higher, so split x uses splitTabs[x + 1].
        /// </summary>
        public static int ActiveSplit { get; private set; }
		#endregion

        #region Handcrafted methods
        /// <summary>
        /// Builds the panel and registers for hot keys; the initialized flag makes repeated calls
        /// do nothing, so the prefabs are loaded and the hot key consumer registered only once.
        /// </summary>
        public static void Start()
        {
            if (initialized)
            {
                return;
            }

            LoadPanelPrefabs();

            // The HotKeyAdaptor constructor registers itself with InputManager, so keeping the
            // instance is all that is needed to receive keys.
            hotKeyAdaptor = new HotKeyAdaptor();

            initialized = true;
        }

        /// <summary>
        /// Shows the panel for a stack. It hides the stats display and the unit details popup,
        /// clears the old selection while the old cards are still bound, resets ActiveSplit to the
        /// root tab and then redraws through Update.
        /// </summary>
        public static void OpenForStack(UnitStack st)
		{
            CreateHUD.ShowStatsDisplay(false);
            UnitDetailsPopup.Close(true);

            // Done before CurrentStack changes so the old stack's avatars are also deselected.
            DeselectAll();

            ActiveSplit = -1;

            CurrentStack = st;

            NGUITools.SetActive(stackButtonsPanel, true);
            NGUITools.SetActive(cardHolder, true);

            // AllowMoveAll lets the stack be edited even when it belongs to another player; the
            // same test gates dragging and the buttons.
            bool canMove = CurrentStack.Player == GameController.CurrentPlayer || PlayerSettings.Instance.AllowMoveAll;
            // Popups are kept open only when the panel was already open for a movable stack with
            // units, so a user can keep a formation or plan popup open while switching stacks. A
            // one-unit stack with the formation popup open also resets, because
            // UpdateActiveButtons disables the formation button for a single unit.
            if (isOpen == false || st.NumUnits == 0 || (st.NumUnits == 1 && formationDisplayOpen) || canMove == false)
            {
                // If units are selected, don't reset popups in case they want to select formation etc.
                ResetPopups();
            }

            // Set after the popup check, which needs to know whether the panel was open before
            // this call.
            isOpen = true;

            Update();
		}

        /// <summary>
        /// Redraws the panel for the current tab without changing it.
        /// </summary>
        public static void Update()
        {
            Update(ActiveSplit);
        }

        /// <summary>
        /// Rebuilds the whole card row for CurrentStack with newActiveSplit as the active tab. It
        /// remembers the selection, resets every pooled card, tab and bar, then places the root
        /// stack's cards followed by each split's tab and cards from left to right, restores the
        /// old selection on the new cards, and finally moves the sticky toggle, greys inactive
        /// tabs, sizes the drop area and refreshes buttons and the leader display.
        /// </summary>
        public static void Update(int newActiveSplit)
        {
            // Captured before DeselectAll so units that are still on screen can be reselected
            // after the cards are rebound, possibly to different card slots.
            var prevSelected = GetSelectedUnits();
            DeselectAll();

            if (newActiveSplit != ActiveSplit)
            {
                ActiveSplit = newActiveSplit;
            }

            UnitStack st = CurrentStack;

            ResetUnitCards();
            ResetSplitTabs();
            ResetFormationLines();
            int numUloDisplayed = 0;

            // One entry per root unit index, so indices stay aligned with the root formation's
            // positions that SetCards looks up through GetUnitAtPos.
            var units = new List<GameUnit>(st.NumUnits);

            for (int i = 0; i < st.NumUnits; ++i)
            {
                GameUnit gu = st.GetUnit(i);

                // Units that belong to a split are drawn under that split's tab instead, so in the
                // root list they become null placeholders; SetCards skips nulls but the list keeps
                // its length.
                foreach (StackSplit ssp in st.Splits)
                {
                    if (ssp.Units.Contains(gu))
                    {
                        gu = null;
                        break;
                    }
                }

                units.Add(gu);
                if (gu != null)
                {
                    ++numUloDisplayed;
                }
            }

            // If there is both a root stack and at least one split,
            // then include a tab to select the root stack
		    if (st.NumUnits != 0 && st.Splits.Count > 0)
            {
                // Tab 0 sits where the root cards begin; nextCardXPos at this point was set by
                // ResetUnitCards to the left edge of the row.
                SetSplitTab(-1, nextCardXPos);
            }

            UnitStackFormation ho = st.Formation;

            // Root cards carry split -1 as their UserData, which SetCardsForActiveTab and the drag
            // adaptor compare with ActiveSplit.
            SetCards(units, ho, -1);

            for (int x = 0; x < st.Splits.Count; ++x)
            {
                // Each split's tab is placed at the x where its first card will go, because
                // SetUnitCardData advances nextCardXPos after every card.
                SetSplitTab(x, nextCardXPos);

                StackSplit ssp = st.Splits[x];
                SetCards(ssp.Units, ssp.Formation, x);
            }

            // Reselect any units that were selected before
            foreach (GameUnit unit in prevSelected)
            {
                // Array.Find returns null when the unit has no card any more, for example after it
                // left the stack, so such units simply stay unselected.
                var card = Array.Find(unitCards, x => x.Unit == unit);
                if (card != null)
                {
                    Select(card, true);
                }
            }

            // Counts carriers and embarked units alike, as each gets its own card.
            int uCardsToDisplay = CountUnitCardsToDisplay();

            // The sticky selection toggle is shown only when there are at least two cards to
            // choose between.
            if (uCardsToDisplay > 1)
            {
                float xOff = stickySelectionOffsetOriginal.x;
                // Half the distance from the first card to the last; with three cards of width w
                // this is w, so the toggle moves out by one card width away from the centre, on
                // whichever side its original offset lies.
                int cOffset = uCardsToDisplay == 1 ? 0 : (uCardsToDisplay - 1) * UnitCardHelper.CardWidth / 2;
                if (stickySelectionOffsetOriginal.x < 0)
                {
                    xOff -= cOffset;
                }
                else
                {
                    xOff += cOffset;
                }
                // The current offset is also kept because PopupUnits changes only its y and
                // reapplies it.
                stickySelectionOffsetCurrent.x = xOff;
                stickySelectionButton.transform.localPosition = stickySelectionOffsetCurrent;

                NGUITools.SetActive(stickySelectionButton.gameObject, true);
            }
            else
            {
                NGUITools.SetActive(stickySelectionButton.gameObject, false);
            }

            // Runs after the cards are bound and the selection restored, so greying and drag
            // rights match the active tab.
            SetCardsForActiveTab();

            SizeDnDPanel();
            UpdateActiveButtons();
            UpdateLeaderDisplay();
        }

	    /// <summary>
	    /// Counts the cards the current stack needs: one per unit in CurrentStack.Units plus one
	    /// per embarked unit. For example three units, one of them carrying two others, give five
	    /// cards.
	    /// </summary>
	    private static int CountUnitCardsToDisplay()
	    {
	        int cardCount = 0;

            foreach (var unit in CurrentStack.Units)
            {
                ++cardCount;
                cardCount += unit.NumEmbarkedUnits;
            }

            return cardCount;
	    }

        /// <summary>
        /// Hides the panel and all cards, restores the stats display and clears CurrentStack. It
        /// does nothing if the panel is not open, so repeated calls are harmless.
        /// </summary>
        public static void Close()
        {
            if (isOpen)
            {
                NGUITools.SetActive(stackButtonsPanel, false);
                NGUITools.SetActive(cardHolder, false);
                // Done while CurrentStack and the card bindings are still set so the 3D avatars
                // are deselected too.
                DeselectAll();

                foreach (GameObject go in cardDummies)
                {
                    EnableCard(go, false);
                }

                CreateHUD.ShowStatsDisplay(true);
                UnitDetailsPopup.Close(true);
                isOpen = false;
                CurrentStack = null;
            }
        }

        /// <summary>
        /// Changes one card's selection and its avatar's. The counter is changed only when the
        /// state actually flips, so selecting an already selected card twice does not count it
        /// twice.
        /// </summary>
        public static void Select(UnitCard uc, bool select)
        {
            if (select)
            {
                if (uc.Selected == false)
                {
                    ++numSelectedUnits;
                }
            }
            else
            {
                if (uc.Selected)
                {
                    --numSelectedUnits;
                }
            }

            uc.Select(select);
            if (uc.Unit.Avatar != null)
            {
                uc.Unit.Avatar.Select(select);
            }
        }

        /// <summary>
        /// Selects by unit rather than card; units without a card in the current layout are
        /// ignored.
        /// </summary>
        public static void Select(GameUnit gu, bool select)
        {
            var uc = Array.Find(unitCards, x => x.Unit == gu);
            if (uc != null)
            {
                Select(uc, select);
            }
        }

        /// <summary>
        /// Lets clicks outside the panel, such as on the map, behave like a click on the unit's
        /// card; ignored when the unit has no card.
        /// </summary>
        public static void UnitClicked(GameUnit gu, bool ctrlKeyDown)
        {
            var uc = Array.Find(unitCards, x => x.Unit == gu);
            if (uc != null)
            {
                uc_Clicked(uc, ctrlKeyDown);
            }
        }

        /// <summary>
        /// Clears every card, including unbound ones, and resets the counter directly rather than
        /// decrementing per card.
        /// </summary>
        public static void DeselectAll()
        {
            foreach (UnitCard uc in unitCards)
            {
                uc.Select(false);

                // Unbound cards have a null Unit after ResetUnitCards, so the unit is checked
                // before its avatar.
                if (uc.Unit != null && uc.Unit.Avatar != null)
                {
                    uc.Unit.Avatar.Select(false);
                }
            }

            numSelectedUnits = 0;
        }

        /// <summary>
        /// A unit counts as selected only if it is in the stack currently shown and its card is
        /// selected; any unit of another stack gives false.
        /// </summary>
        public static bool IsSelected(GameUnit gu)
        {
            if (CurrentStack == null || CurrentStack != gu.Stack)
            {
                return false;
            }

            foreach (UnitCard uc in unitCards)
            {
                if (uc.Selected && uc.Unit == gu)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the selection from the cards, so it only returns units that are bound to a card in
        /// the current layout.
        /// </summary>
        public static List<GameUnit> GetSelectedUnits()
        {
            List<GameUnit> sel = new List<GameUnit>();

            foreach (UnitCard uc in unitCards)
            {
                if (uc.Selected && uc.Unit != null)
                {
                    sel.Add(uc.Unit);
                }
            }

            return sel;
        }

        /// <summary>
        /// The units an order should apply to: the selected units if any, otherwise every unit of
        /// the active tab. For the root tab that is NonSplittingUnits, so units moving off in
        /// splits are left out. The fallback returns a new list, not the stack's own.
        /// </summary>
        public static List<GameUnit> GetSelectedSplitOrStackUnits()
        {
            var units = GetSelectedUnits();
            if (units.Count == 0)
            {
                if (ActiveSplit == -1)
                {
                    units = new List<GameUnit>(CurrentStack.NonSplittingUnits);
                }
                else
                {
                    units = new List<GameUnit>(CurrentStack.Splits[ActiveSplit].Units);
                }
            }
            return units;
        }

        /// <summary>
        /// Same selection as GetSelectedUnits, as UniqueID values for calls to Orders.
        /// </summary>
        public static List<int> GetSelectedUnitIDs()
        {
            var us = GetSelectedUnits();
            var res = new List<int>(us.Count);
            foreach (GameUnit un in us)
            {
                res.Add(un.UniqueID);
            }
            return res;
        }

        /// <summary>
        /// IDs for the selected units or, when none are selected, for the whole active tab.
        /// </summary>
        public static List<int> GetSelectedSplitOrStackUnitIDs()
        {
            var us = GetSelectedSplitOrStackUnits();
            var res = new List<int>(us.Count);
            foreach (GameUnit un in us)
            {
                res.Add(un.UniqueID);
            }
            return res;
        }

	    /// <summary>
	    /// State of the sticky selection toggle; when on, clicking a card adds it to the selection
	    /// instead of replacing it.
	    /// </summary>
	    public static bool StickySelection()
	    {
	        return stickySelectionButton.value;
	    }

        /// <summary>
        /// Loads the button panel and the card template and creates every pooled object. The order
        /// matters: LinkUpButtons must fill the button fields before AddTooltips uses
        /// settlementButton, and the template sprites are identified before the card, tab and bar
        /// pools are cloned from cardHolder.
        /// </summary>
        private static void LoadPanelPrefabs()
        {
            string pName = "UI/Panels/UI_StackButtons/Panel_UnitStackButtons";
            stackButtonsPanel = CreateHUD.LoadAndAttachPanel(pName, CreateHUD.anchor_BC);

            formationPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider Formation");
            facingPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider Facing");
            battlePlanPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider BattlePlan");
            commandPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider Command");

            pName = "UI/Panels/UI_UnitStack/Panel_UnitCardTemplate";
            var pSource = Resources.Load(pName) as GameObject;
            // Only asserts; the following lines still use pSource.
            MyDebug.Assert(pSource != null, "UI", "Unable to load " + pName);
            cardHolder = NGUITools.AddChild(CreateHUD.anchor_BC, pSource);
            NGUITools.SetLayer(cardHolder, CreateHUD.layer2D_UI);

            // The card holder stays hidden until OpenForStack activates it.
            NGUITools.SetActive(cardHolder, false);

            LinkUpButtons();

            // The template's own sprites are switched off so only the cloned cards, tabs and bars
            // show; the template serves as a source of elements.
            var uis = cardHolder.GetComponentsInChildren<UISprite>(true);
            foreach (UISprite u in uis)
            {
                u.enabled = false;
            }

            UnitCardHelper.IdentifyCardTemplateElements(cardHolder);
            // A second template is loaded only so UnitCardHelper can find the elements of the
            // small card style.
            GameObject pt = CreateHUD.LoadTemplatePanel("UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentTemplate");
            UnitCardHelper.IdentifySmallCardTemplateElements(pt);

            CreateUnitCardDummies();
            CreateSplitTabDummies();
            CreateRowBarDummies();
            CreateDnDPanel();
            AddTooltips();
        }

	    /// <summary>
	    /// Attaches tooltips to the panel buttons and popups. Fixed text goes through OETooltip;
	    /// the settlement, battle plan and command buttons get handlers because their text depends
	    /// on the current stack.
	    /// </summary>
	    private static void AddTooltips()
	    {
            OETooltip.AddHKToolTipToChild(stackButtonsPanel, "Image Button Formation", "TT Change Formation", "HPText Keyname Ctrl 1 - 4");
            OETooltip.AddHKToolTipToChild(stackButtonsPanel, "Image Button Facing", "TT Change Facing", "HPText Keyname Comma and Period");
            OETooltip.AddHKToolTipToChild(stackButtonsPanel, "Image Button Battle Plan", "TT Battle Plan", "HPText Keyname Number Keys");
            OETooltip.AddHKToolTipToChild(stackButtonsPanel, "Image Button Cancel", "TT Cancel Move", "HPText Keyname Backspace");
            // Needs settlementButton, which LinkUpButtons assigns.
            UIEventListener.Get(settlementButton.gameObject).onTooltip += SettlementButtonTTHandler;
            OETooltip.AddSimpleToolTipToButton(stackButtonsPanel, "Image Button Command", "TT Special Commands");
	        OETooltip.AddSimpleToolTipToToggle(stackButtonsPanel, "Checkbox Sticky Selection", "TT Sticky Selection Off", "TT Sticky Selection On");

            OETooltip.AddSimpleToolTipToButton(facingPopUp, "FacingLeft60", "TT Rotate Left");
            OETooltip.AddSimpleToolTipToButton(facingPopUp, "FacingRight60", "TT Rotate Right");
            OETooltip.AddSimpleToolTipToButton(facingPopUp, "Facing180", "TT About Face");

            OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation1", "TT Formation 1 Line");
            OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation2", "TT Formation 2 Lines");
            OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation3", "TT Formation 3 Lines");
            OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation4", "TT Formation 4 Lines");

            // Every button in the battle plan popup shares one handler, which picks the text by
            // button name.
            var topButtons = battlePlanPopUp.GetComponentsInChildren<UIButton>(true);
            foreach (UIButton button in topButtons)
            {
                EventListenerEx.Get(button.gameObject).onTooltip += BattlePlanToolTipHandler;
            }

            OETooltip.AddHKToolTipToChild(commandPopUp, "Disband", "TT Disband", "HPText Keyname Delete");
            GameObject explore = ObjectHelper.GetChildByName(commandPopUp, "Explore");
            EventListenerEx.Get(explore).onTooltip += CommandButtonTTHandler;

            GameObject sleep = ObjectHelper.GetChildByName(commandPopUp, "Sleep");
            EventListenerEx.Get(sleep).onTooltip += CommandButtonTTHandler;

            GameObject recruit = ObjectHelper.GetChildByName(commandPopUp, "Recruit");
            EventListenerEx.Get(recruit).onTooltip += CommandButtonTTHandler;
        }

        /// <summary>
        /// Adds the drop target that lets cards be reordered by dragging. It starts eight cards
        /// wide, and SizeDnDPanel resizes its width on each Update.
        /// </summary>
        private static void CreateDnDPanel()
        {
            DragDropContainer cardHolderContainer = NGUITools.AddChild<DragDropContainer>(cardHolder);
            cardHolderContainer.Adaptor = new DnDAdaptor();

            BoxCollider boxColliderCards = cardHolderContainer.gameObject.AddComponent<BoxCollider>();
            boxColliderCards.size = new Vector3(UnitCardHelper.CardWidth * 8, UnitCardHelper.CardHeight, 1);
            boxColliderCards.center = new Vector3(0, UnitCardHelper.CardOffset.y, 0);

            UIWidget cardHolderWidget = cardHolderContainer.gameObject.AddComponent<UIWidget>();
            // Negative depth keeps this invisible widget behind the cards.
            cardHolderWidget.depth = -1;
        }

	    /// <summary>
	    /// Matches the drop area width to the card row: zero width for fewer than two cards, so
	    /// there is nothing to reorder, otherwise one card wider than the row. For four cards of
	    /// width w it becomes 5w.
	    /// </summary>
	    private static void SizeDnDPanel()
        {
            DragDropContainer cardHolderContainer = cardHolder.GetComponentInChildren<DragDropContainer>();
            BoxCollider boxColliderCards = cardHolderContainer.GetComponent<BoxCollider>();
            Vector3 size = boxColliderCards.size;
            var cardCount = CountUnitCardsToDisplay();

            if (cardCount < 2)
            {
                size.x = 0;
            }
            else
            {
                size.x = (cardCount + 1)* UnitCardHelper.CardWidth;
            }

            boxColliderCards.size = size;
	    }

        /// <summary>
        /// Hooks every button in the panel to ButtonHandler and stores the named ones in fields;
        /// popup buttons each get their popup's handler. It also stores the sticky toggle, its
        /// original position and its object for later moves.
        /// </summary>
        private static void LinkUpButtons()
        {
            var cs = stackButtonsPanel.GetComponentsInChildren<UIButton>(true);

            foreach (UIButton ui in cs)
            {
                EventListenerEx.Get(ui.gameObject).onClick += ButtonHandler;

                // Buttons whose names are not listed still route to ButtonHandler, which ignores
                // names it does not know.
                switch (ui.name)
                {
                    case "Image Button Settlement":
                        settlementButton = ui;
                        break;
                    case "Image Button Formation":
                        formationButton = ui;
                        break;
                    case "Image Button Facing":
                        facingButton = ui;
                        break;
                    case "Image Button Battle Plan":
                        battlePlanButton = ui;
                        break;
                    case "Image Button Cancel":
                        cancelMoveButton = ui;
                        break;
                    case "Image Button Command":
                        commanandButton = ui;
                        break;
                }
            }

            // ButtonColorHelper is how the settlement button shows and reports its disabled look
            // while still receiving clicks.
            settlementButton.gameObject.AddComponent<ButtonColorHelper>();

            var fs = formationPopUp.GetComponentsInChildren<UIButton>(true);

            foreach (UIButton ui in fs)
            {
                EventListenerEx.Get(ui.gameObject).onClick += FormationButtonHandler;
            }

            var bf = facingPopUp.GetComponentsInChildren<UIButton>(true);

            foreach (UIButton ui in bf)
            {
                EventListenerEx.Get(ui.gameObject).onClick += FacingButtonHandler;
            }

            var bp = battlePlanPopUp.GetComponentsInChildren<UIButton>(true);

            foreach (UIButton ui in bp)
            {
                EventListenerEx.Get(ui.gameObject).onClick += BattlePlanButtonHandler;
            }

            var us = commandPopUp.GetComponentsInChildren<UIButton>(true);

            foreach (UIButton ui in us)
            {
                EventListenerEx.Get(ui.gameObject).onClick += CommandButtonHandler;
            }

            var go = ObjectHelper.GetChildByName(stackButtonsPanel, "Checkbox Sticky Selection");
	        stickySelectionButton = go.GetComponent<UIToggle>();
	        // The original offset is the base from which Update and PopupUnits compute the current
	        // one.
	        stickySelectionOffsetOriginal = stickySelectionButton.transform.localPosition;
	        stickySelectionOffsetCurrent = stickySelectionOffsetOriginal;
            stickySelectionObject = go;
	        go.SetActive(true);
            CommonHandlers.AddToggleHandler(stackButtonsPanel, "Checkbox Sticky Selection", CommonHandlers.ToggleClicked);
        }

        /// <summary>
        /// Creates the fixed pool of eight cards; cardDummies and unitCards share indices, so slot
        /// i in one always matches slot i in the other. SetUnitCardData fills them in order, so one
        /// layout can show at most eight cards, embarked units included.
        /// </summary>
        private static void CreateUnitCardDummies()
        {
            for (int i = 0; i < 8; i++)
            {
                GameObject tile = NGUITools.AddChild(cardHolder);
                tile.name = "Unit Card " + i;
                tile.transform.localPosition = UnitCardHelper.CardOffset;

                var bc = tile.AddComponent<BoxCollider>();
                // A zero-depth collider sized to one card receives the card's clicks.
                bc.size = new Vector3(UnitCardHelper.CardWidth, UnitCardHelper.CardHeight, 0);

                UnitCard uc = tile.AddComponent<UnitCard>();
                unitCards[i] = uc;
                uc.Clicked += uc_Clicked;
                uc.RightClicked += uc_RightClicked;
                uc.DoubleClicked += uc_DoubleClicked;

                UnitCardHelper.AddCardSprites(tile, false);

                cardDummies[i] = tile;
            }
        }

        /// <summary>
        /// Click on a card. A selected card is deselected; otherwise the new card is added to the
        /// selection when Ctrl is held or sticky selection is on, or replaces the selection when
        /// not. The leader display then follows the new selection.
        /// </summary>
        private static void uc_Clicked(UnitCard uc, bool ctrlKeyDown)
        {
            Sound2D.PlayUI("UnitTileSelect");
            bool stickySelection = ctrlKeyDown || StickySelection();
            if (uc.Selected)
            {
                Select(uc, false);
            }
            else
            {
                if (stickySelection == false)
                {
                    DeselectAll();
                }
                Select(uc, true);
            }
            UpdateLeaderDisplay();
        }

        /// <summary>
        /// Right click toggles the details popup for the card's unit, or switches it to this unit
        /// if it is showing another one. Ignored while the card is being dragged.
        /// </summary>
        private static void uc_RightClicked(UnitCard uc, bool ctrlKeyDown)
        {
            if (uc.DragInProgress)
            {
                return;
            }

            if (UnitDetailsPopup.IsOpen && UnitDetailsPopup.OpenForUnit == uc.Unit)
            {
                UnitDetailsPopup.Close(false);
            }
            else
            {
                if (UnitDetailsPopup.IsOpen)
                {
                    Sound2D.PlayUI("UnitTileSelect");
                }
                UnitDetailsPopup.Open(uc.Unit);
            }
        }

        /// <summary>
        /// Double click toggles the details popup like right click, but closes it with true and
        /// plays no sound.
        /// </summary>
        private static void uc_DoubleClicked(UnitCard uc, bool ctrlKeyDown)
        {
            if (uc.DragInProgress)
            {
                return;
            }

            if (UnitDetailsPopup.IsOpen && UnitDetailsPopup.OpenForUnit == uc.Unit)
            {
                UnitDetailsPopup.Close(true);
            }
            else
            {
                UnitDetailsPopup.Open(uc.Unit);
            }
        }

        private static void EnableCard(GameObject obj, bool toggle)
        {
            obj.EnableObjectAndSprites(toggle);
        }

        /// <summary>
        /// Places the cards for one list of units, the root stack or one split, laid out row by row
        /// in the given formation. Each row first gets a row bar as wide as its cards, then its
        /// cards; an embarked unit gets a card right after its carrier. split is stored on each
        /// card as UserData.
        /// </summary>
        private static void SetCards(List<GameUnit> units, UnitStackFormation formation, int split)
        {
            // Runs even for an empty list so any card left in the tab bar by a drag is put back.
            EnsureUnitCardsAttached();

            if (units.Count == 0)
            {
                return;
            }

            for (int ro = 0; ro < formation.NumRows; ++ro)
            {
                // Work out the total number of units in the line so we can be work
                // out if this unit is centred or not with the scale on the row line
                int uInLine = 0;
                // First pass only counts cards for the row, carriers plus embarked units, so the
                // row bar can be sized before any card moves nextCardXPos.
                for (int co = 0; co < formation.unitsPerLine[ro]; ++co)
                {
                    int x = formation.GetUnitAtPos(ro, co);
                    GameUnit gu = units[x];
                    if (gu != null)
                    {
                        ++uInLine;
                        uInLine += gu.NumEmbarkedUnits;
                    }
                }

                if (uInLine > 0)
                {
                    // The bar starts at the current nextCardXPos, which is where the row's first
                    // card will be placed.
                    CreateRowLine(ro, uInLine, nextCardXPos);
                }

                // Second pass places the cards in formation column order; null placeholders for
                // split units take no space.
                for (int co = 0; co < formation.unitsPerLine[ro]; ++co)
                {
                    int x = formation.GetUnitAtPos(ro, co);
                    GameUnit gu = units[x];

                    if (gu == null)
                    {
                        continue;
                    }

                    SetUnitCardData(split, gu);
                    if (gu.NumEmbarkedUnits > 0)
                    {
                        foreach (GameUnit eu in gu.EmbarkedUnits)
                        {
                            SetUnitCardData(split, eu);
                        }
                    }
                }
			}
        }

	    /// <summary>
	    /// Puts back any card that drag and drop left parented elsewhere, resetting its scale and
	    /// letting the card fix its own state.
	    /// </summary>
	    private static void EnsureUnitCardsAttached()
	    {
            // Ensures the cards are attached to the card holder.
            // Drag and drop by mouse is able to detach the cards and leave them in the tab bar.
            for (int i = 0; i < cardDummies.Length; ++i)
            {
                if (cardDummies[i].transform.parent != cardHolder.transform)
                {
                    cardDummies[i].transform.parent = cardHolder.transform;
                    cardDummies[i].transform.localScale = Vector3.one;
                    unitCards[i].FixupAfterDrag();
                }
            }
        }

        /// <summary>
        /// Binds the next free pooled card to a unit, places it at nextCardXPos and advances both
        /// the slot index and the x position by one card width. Each call uses up one of the eight
        /// slots.
        /// </summary>
        private static void SetUnitCardData(int split, GameUnit gu)
        {
            EnableCard(cardDummies[nextCardIndex], true);
            UnitCardHelper.CustomizeCard(cardDummies[nextCardIndex], gu);
            cardDummies[nextCardIndex].transform.localPosition = new Vector3(nextCardXPos, 0, 0) + UnitCardHelper.CardOffset;
            UnitCard uCard = unitCards[nextCardIndex];
            uCard.Unit = gu;
            uCard.UserData = split;
            // Initial drag right; SetCardsForActiveTab later also requires the card to be on the
            // active tab.
            uCard.CanDrag = CurrentStack.Player == GameController.CurrentPlayer || PlayerSettings.Instance.AllowMoveAll;
            // Marks a unit that is embarked on another unit; an ID of zero or less means it is not
            // embarked.
            if (gu.EmbarkedOnUnitID > 0)
            {
                UnitCardHelper.ShowEmbarked(cardDummies[nextCardIndex], true);
            }

            // Replenishment is shown only for the current player's own stacks; other stacks get
            // indicator value 0.
            if (CurrentStack.Player == GameController.CurrentPlayer)
            {
                int inLoc = StackHelper.UnitCanReplenishInLocation(gu);
                UnitCardHelper.SetReplenishmentIndicator(cardDummies[nextCardIndex], inLoc);
            }
            else
            {
                UnitCardHelper.SetReplenishmentIndicator(cardDummies[nextCardIndex], 0);
            }

            nextCardIndex++;
            nextCardXPos += UnitCardHelper.CardWidth;
        }

        /// <summary>
        /// Hides and unbinds every card and sets the starting x so the row is centred on zero. With
        /// three cards of width w the first card goes at -w, then 0 and w; integer division applies
        /// for even counts.
        /// </summary>
        private static void ResetUnitCards()
        {
            nextCardXPos = -((CountUnitCardsToDisplay() - 1) * UnitCardHelper.CardWidth / 2);
            nextCardIndex = 0;

            for (var i = 0; i < cardDummies.Length; ++i)
            {
                EnableCard(cardDummies[i], false);
                unitCards[i].Unit = null;
            }
        }

        /// <summary>
        /// Creates eight tab buttons from the card holder's template button; slot 0 is the root
        /// stack and slots 1 to 7 are splits 0 to 6.
        /// </summary>
        private static void CreateSplitTabDummies()
        {
            splitTabTemplate = ObjectHelper.GetChildByName(cardHolder, "Image Button");
            splitPos = splitTabTemplate.transform.localPosition;

            splitTabs = new GameObject[8];
            for (int i = 0; i < splitTabs.Length; ++i)
            {
                // Dummy cards are children of Card Holder
                GameObject tile = NGUITools.AddChild(cardHolder, splitTabTemplate);
                // Subtracting the template position makes each tab's local position relative to
                // it; SetSplitTab adds splitPos back with the card x.
                tile.transform.localPosition -= splitPos;
                tile.SetActive(false);

                splitTabs[i] = tile;

                EventListenerEx.Get(tile).onClick += SplitTabHandler;
                OETooltip.AddSimpleToolTipToObject(tile, "TT Split Tab");
            }
        }

        /// <summary>
        /// Shows the tab for a split, -1 being the root, at the given card x, shifted by the
        /// template position. Sprites are enabled because the template's sprites were switched off.
        /// </summary>
        private static void SetSplitTab(int split, float xPos)
        {
            int sp = split + 1;
            splitTabs[sp].transform.localPosition = splitPos + new Vector3(xPos, 0, 0);
            splitTabs[sp].SetActive(true);
            var cs = splitTabs[sp].GetComponentsInChildren<UISprite>();
            foreach (UISprite sprite in cs)
            {
                sprite.enabled = true;
            }
        }

        private static void ResetSplitTabs()
        {
            for (int i = 0; i < splitTabs.Length; ++i)
            {
                splitTabs[i].SetActive(false);
            }
        }

        /// <summary>
        /// Finds which tab was clicked; the tab index minus one is the split, so tab 0 selects the
        /// root stack. Clicks on objects that are not tabs are ignored.
        /// </summary>
        private static void SplitTabHandler(GameObject go)
        {
            int s = -1;
            for (int i = 0; i < splitTabs.Length; ++i)
            {
                if (go == splitTabs[i])
                {
                    s = i;
                    break;
                }
            }
            if (s != -1)
            {
                Sound2D.PlayUI("DefaultTab");
                SetActiveTab(s - 1);
                if (ActiveSplitChanged != null)
                {
                    ActiveSplitChanged();
                }
                UpdateLeaderDisplay();
            }
        }

        /// <summary>
        /// Changes the active tab without a full rebuild: clears the selection, regreys cards and
        /// refreshes buttons. Choosing the tab already active does nothing.
        /// </summary>
        private static void SetActiveTab(int newActive)
        {
            if (ActiveSplit != newActive)
            {
                ActiveSplit = newActive;
                DeselectAll();
                SetCardsForActiveTab();
                UpdateActiveButtons();
            }
        }

        /// <summary>
        /// Only cards of the active tab can be dragged, and only when the stack is movable; cards
        /// of other tabs are greyed. Hidden cards are skipped.
        /// </summary>
        private static void SetCardsForActiveTab()
        {
            bool canMove = PlayerSettings.Instance.AllowMoveAll || CurrentStack.Player == GameController.CurrentPlayer;

            for (int i = 0; i < unitCards.Length; ++i)
            {
                if (unitCards[i].gameObject.activeInHierarchy)
                {
                    unitCards[i].CanDrag = (unitCards[i].UserData == ActiveSplit) && canMove;
                    unitCards[i].Greyed = !(unitCards[i].UserData == ActiveSplit);
                }
            }
        }

        /// <summary>
        /// Creates a pool of eight row bar sprites, hidden until CreateRowLine takes them in order.
        /// </summary>
        private static void CreateRowBarDummies()
        {
            rowBars = new UISprite[8];

            for (int i = 0; i < rowBars.Length; ++i)
            {
                UISprite rb = UnitCardHelper.AddFormationTemplate(cardHolder, "Row Bar " + i);
                GameObject go = rb.gameObject;
                go.transform.localPosition = UnitCardHelper.CardOffset;
                go.SetActive(false);

                rowBars[i] = rb;
            }
        }

        /// <summary>
        /// Shows the next free row bar under a formation row of unitsInLine cards starting at xPos.
        /// The sprite is picked by card count, counts outside 2 to 8 keep the one-card sprite, and
        /// the colour is picked for rows 0 to 3; other rows keep whatever colour the bar had.
        /// </summary>
        private static void CreateRowLine(int row, int unitsInLine, float xPos)
        {
            UISprite rb = rowBars[nextRowLineIndex++];
            rb.enabled = true;
            NGUITools.SetActive(rb.gameObject, true);

            string spName = "G_Stack_Line1_01";
            switch (unitsInLine)
            {
                case 2:
                    spName = "G_Stack_Line2_01";
                    break;
                case 3:
                    spName = "G_Stack_Line3_01";
                    break;
                case 4:
                    spName = "G_Stack_Line4_01";
                    break;
                case 5:
                    spName = "G_Stack_Line5_01";
                    break;
                case 6:
                    spName = "G_Stack_Line6_01";
                    break;
                case 7:
                    spName = "G_Stack_Line7_01";
                    break;
                case 8:
                    spName = "G_Stack_Line8_01";
                    break;
            }

            rb.spriteName = spName;

            switch (row)
            {
                case 0:
                    rb.color = UISettings.Instance.colorFLine1;
                    break;
                case 1:
                    rb.color = UISettings.Instance.colorFLine2;
                    break;
                case 2:
                    rb.color = UISettings.Instance.colorFLine3;
                    break;
                case 3:
                    rb.color = UISettings.Instance.colorFLine4;
                    break;
            }

            // The bar is exactly as wide as its cards, so five cards give 5 card widths.
            int newWidth = unitsInLine * UnitCardHelper.CardWidth;
            rb.width = newWidth;

            Vector3 packedPos = UnitCardHelper.RowBarOffset;
            packedPos.x += xPos;

            rb.transform.localPosition = packedPos;
        }

        /// <summary>
        /// Hides all row bars and restarts the pool so the next Update hands them out from slot 0
        /// again.
        /// </summary>
        private static void ResetFormationLines()
        {
            foreach (UISprite rb in rowBars)
            {
                rb.enabled = false;
                NGUITools.SetActive(rb.gameObject, false);
            }
            nextRowLineIndex = 0;
        }

        /// <summary>
        /// Routes clicks on the main panel buttons by object name. The four popup buttons toggle
        /// their popup; cancel, settlement and command buttons run their command.
        /// </summary>
        private static void ButtonHandler(GameObject go)
        {
            switch (go.name)
            {
                case "Image Button Formation":
                    OpenFormationMenu(!formationDisplayOpen, true);
                    if (formationDisplayOpen)
                    {
                        Sound2D.PlayUI("DefaultClosePanel");
                    }
                    else
                    {
                        Sound2D.PlayUI("DefaultOpenPanel");
                    }
                    break;

                case "Image Button Facing":
                    OpenFacingMenu(!facingDisplayOpen, true);
                    if (facingDisplayOpen)
                    {
                        Sound2D.PlayUI("DefaultClosePanel");
                    }
                    else
                    {
                        Sound2D.PlayUI("DefaultOpenPanel");
                    }
                    break;

                case "Image Button Battle Plan":
                    OpenBattlePlanMenu(!battlePlanDisplayOpen, true);
                    if (battlePlanDisplayOpen)
                    {
                        Sound2D.PlayUI("DefaultClosePanel");
                    }
                    else
                    {
                        Sound2D.PlayUI("DefaultOpenPanel");
                    }
                    break;

                case "Image Button Cancel":
                    CommandCancelMove();
                    break;

                case "Image Button Settlement":
                    var bc = settlementButton.GetComponent<ButtonColorHelper>();
                    // The settlement button stays clickable but shows disabled colours when
                    // founding is not possible, so the click is ignored in that state and the
                    // tooltip gives the reason.
                    if (!bc.DisabledColorsActive)
                    {
                        CommandFoundSettlement();
                    }
                    break;

                case "Image Button Command":
                    OpenCommandMenu(!commandDisplayOpen, true);
                    if (commandDisplayOpen)
                    {
                        Sound2D.PlayUI("DefaultClosePanel");
                    }
                    else
                    {
                        Sound2D.PlayUI("DefaultOpenPanel");
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets each button's enabled state for CurrentStack and the active tab. Everything is off
        /// for an empty stack or for another player's stack unless AllowMoveAll is set.
        /// </summary>
        private static void UpdateActiveButtons()
        {
            if (CurrentStack.NumUnits == 0)
            {
                SetAllButtonStates(false);
                return;
            }

            if (CurrentStack.Player != GameController.CurrentPlayer && !PlayerSettings.Instance.AllowMoveAll)
            {
                SetAllButtonStates(false);
                return;
            }

            bool foundEnabled = false;
            // Founding is allowed only if the location allows it and at least one unit on the
            // active tab can found a settlement; the result sets only the button's colours.
            if (SettlementHelper.CanFoundSettlement(CurrentStack.Player, CurrentStack.LastMapPos))
            {
                IEnumerable<GameUnit> units;
                if (ActiveSplit == -1)
                {
                    units = CurrentStack.Units;
                }
                else
                {
                    units = CurrentStack.Splits[ActiveSplit].Units;
                }
                foreach (GameUnit gu in units)
                {
                    if (gu.UnitType.Has(CapabilityType.FoundSettlement))
                    {
                        foundEnabled = true;
                    }
                }
            }

            // A formation needs at least two units on the active tab.
            bool formationEnabled = ActiveSplit == -1 ? CurrentStack.NumUnits > 1 : CurrentStack.Splits[ActiveSplit].NumUnits > 1;
            // Cancel is on when the tab has a path. The root tab also counts auto explore and
            // sleep, and a split counts its own AutoExpore, since CancelMove clears those too.
            bool cancelEnabled = ActiveSplit == -1 ? CurrentStack.HexPath != null : CurrentStack.Splits[ActiveSplit].HexPath != null;
            if (ActiveSplit == -1)
            {
                cancelEnabled |= CurrentStack.AutoExplore || CurrentStack.Sleep;
            }
            else
            {
                cancelEnabled |= CurrentStack.Splits[ActiveSplit].AutoExpore;
            }

            settlementButton.SetButtonState(true);
            ButtonColorHelper cClr = settlementButton.GetComponent<ButtonColorHelper>();
            cClr.SetColors(foundEnabled);
            formationButton.SetButtonState(formationEnabled);
            cancelMoveButton.SetButtonState(cancelEnabled);
            // Always enabled; the entries inside the command popup show their own state through
            // UpdateCommandButtonStates.
            commanandButton.SetButtonState(true);

            // These ones aren't done per-split
            battlePlanButton.SetButtonState(true);
            facingButton.SetButtonState(true);

            UpdateCommandButtonStates();
        }

        private static void SetAllButtonStates(bool toggle)
        {
            settlementButton.SetButtonState(toggle);
            facingButton.SetButtonState(toggle);
            battlePlanButton.SetButtonState(toggle);
            formationButton.SetButtonState(toggle);
            cancelMoveButton.SetButtonState(toggle);
            commanandButton.SetButtonState(toggle);
        }

        /// <summary>
        /// Closes every popup at once without animation: each tween is set forward, rewound to its
        /// start and disabled, and its open flag cleared. The cards are lowered too if they were
        /// raised.
        /// </summary>
        private static void ResetPopups()
        {
            TweenPosition tp = formationPopUp.GetComponent<TweenPosition>();
            tp.Play(true);
            tp.ResetToBeginning();
            tp.enabled = false;
            formationDisplayOpen = false;

            tp = facingPopUp.GetComponent<TweenPosition>();
            tp.Play(true);
            tp.ResetToBeginning();
            tp.enabled = false;
            facingDisplayOpen = false;

            tp = battlePlanPopUp.GetComponent<TweenPosition>();
            tp.Play(true);
            tp.ResetToBeginning();
            tp.enabled = false;
            battlePlanDisplayOpen = false;

            tp = commandPopUp.GetComponent<TweenPosition>();
            tp.Play(true);
            tp.ResetToBeginning();
            tp.enabled = false;
            commandDisplayOpen = false;

            if (unitsPoppedUp)
            {
                PopupUnits(false, false);
            }
        }

        /// <summary>
        /// Tooltip for the settlement button. When founding is blocked it says either that the
        /// active tab has no settler or, if one exists, the reason from SettlementHelper; otherwise
        /// it shows the plain founding text.
        /// </summary>
        private static void SettlementButtonTTHandler(GameObject go, bool show)
        {
            if (show == false)
            {
                OETooltip.Hide();
                return;
            }

            string st;

            var bc = settlementButton.GetComponent<ButtonColorHelper>();
            if (bc.DisabledColorsActive)
            {
                var units = ActiveSplit == -1 ? CurrentStack.Units : CurrentStack.Splits[ActiveSplit].Units;
                bool canSettl = units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement));
                if (!canSettl)
                {
                    st = "TT Cant Settle No Settler";
                }
                else
                {
                    st = SettlementHelper.ReasonCantFoundSettlement(CurrentStack.Player, CurrentStack.LastMapPos);
                }
            }
            else
            {
                st = "TT Found Settlement";
            }

            OETooltip.ShowText(TextManager.Translate(st));
        }

        /// <summary>
        /// Opens or closes the formation popup. Opening raises the cards and closes any other open
        /// popup; closing lowers the cards. With playAnim false only the flags and card position
        /// change and the popup's tween is not played.
        /// </summary>
        private static void OpenFormationMenu(bool toggle, bool playAnim)
        {
            if (toggle)
            {
                if (!unitsPoppedUp)
                {
                    PopupUnits(true, playAnim);
                }

                formationDisplayOpen = true;
                ClosePopUpsExcept(formationPopUp, playAnim);
            }
            else
            {
                formationDisplayOpen = false;
                if (unitsPoppedUp)
                {
                    PopupUnits(false, playAnim);
                }
            }
            if (playAnim)
            {
                TweenPosition tp = formationPopUp.GetComponent<TweenPosition>();
                tp.Play(toggle);
            }
        }

        /// <summary>
        /// Maps a formation popup button name to a formation. The exit button only closes the
        /// popup, and unknown names do nothing.
        /// </summary>
        private static void FormationButtonHandler(GameObject go)
        {
            UnitStackFormation.Formation f;
            switch (go.name)
            {
                case "Formation1":
                    f = UnitStackFormation.Formation.OneLine;
                    break;
                case "Formation2":
                    f = UnitStackFormation.Formation.TwoLines;
                    break;
                case "Formation3":
                    f = UnitStackFormation.Formation.ThreeLines;
                    break;
                case "Formation4":
                    f = UnitStackFormation.Formation.FourLines;
                    break;
                case "Image Button PopFormation5":
                    f = UnitStackFormation.Formation.Circle;
                    break;
                case "Exit Button":
                    OpenFormationMenu(false, true);
                    Sound2D.PlayUI("DefaultClosePanel");
                    return;
                default:
                    return;
            }
            SetFormation(f);
        }

        /// <summary>
        /// Issues a formation order for the active tab only when it differs from the desired
        /// formation, then rebuilds the cards because the rows change. Picking the current
        /// formation plays the sound and nothing else.
        /// </summary>
        private static void SetFormation(UnitStackFormation.Formation newFormation)
        {
            Sound2D.PlayUI("DefaultButton");
            bool updateReqd = false;
            if (ActiveSplit == -1)
            {
                if (CurrentStack.Formation.DesiredFormation != newFormation)
                {
                    updateReqd = true;
                    Orders.SetFormation(CurrentStack.Player, CurrentStack.LastMapPos, CurrentStack.NonSplittingUnits, newFormation);
                }
            }
            else
            {
                if (CurrentStack.Splits[ActiveSplit].Formation.DesiredFormation != newFormation)
                {
                    StackSplit ssp = CurrentStack.Splits[ActiveSplit];
                    Orders.SetFormation(CurrentStack.Player, CurrentStack.LastMapPos, ssp.Units, newFormation);
                    updateReqd = true;
                }
            }
            if (updateReqd)
            {
                Update();
            }
        }

        /// <summary>
        /// Opens or closes the facing popup, raising or lowering the cards and closing other popups
        /// as OpenFormationMenu does.
        /// </summary>
        private static void OpenFacingMenu(bool toggle, bool playAnim)
        {
            if (toggle)
            {
                if (!unitsPoppedUp)
                {
                    PopupUnits(true, playAnim);
                }

                facingDisplayOpen = true;
                ClosePopUpsExcept(facingPopUp, playAnim);
            }
            else
            {
                facingDisplayOpen = false;
                if (unitsPoppedUp)
                {
                    PopupUnits(false, playAnim);
                }
            }
            if (playAnim)
            {
                TweenPosition tp = facingPopUp.GetComponent<TweenPosition>();
                tp.Play(toggle);
            }
        }

        /// <summary>
        /// Maps a facing button name to a turn in degrees, negative for left; unknown names do
        /// nothing and the exit button closes the popup.
        /// </summary>
        private static void FacingButtonHandler(GameObject go)
        {
            float delta = 0;
            switch (go.name)
            {
                case "Facing180":
                    delta = 180;
                    break;
                case "FacingLeft60":
                    delta = -60;
                    break;
                case "Image Button PopFacingLeft120":
                    delta = -120;
                    break;
                case "FacingRight60":
                    delta = 60;
                    break;
                case "Image Button PopRight120":
                    delta = 120;
                    break;
                case "Exit Button":
                    OpenFacingMenu(false, true);
                    Sound2D.PlayUI("DefaultClosePanel");
                    return;
                default:
                    return;
            }

            ChangeFacing(delta);
        }

        /// <summary>
        /// Turns the active tab by facingChange degrees. A root stack with no path changes its
        /// facing now; with a path it changes the facing at the end of the path and redraws the
        /// path marker with it. A split always changes its target facing and redraws its own path.
        /// </summary>
        private static void ChangeFacing(float facingChange)
        {
            Sound2D.PlayUI("DefaultButton");
            if (ActiveSplit == -1)
            {
                if (CurrentStack.HexPath == null)
                {
                    float f = GameUtils.AdjustFacing(CurrentStack.Facing, facingChange);
                    Orders.ChangeFacing(CurrentStack.Player, CurrentStack.LastMapPos, CurrentStack.NonSplittingUnits, f);
                }
                else
                {
                    float f = GameUtils.AdjustFacing(CurrentStack.TargetFacing, facingChange);
                    Orders.ChangeTargetFacing(CurrentStack.Player, CurrentStack.LastMapPos, CurrentStack.NonSplittingUnits, f);
                    MarkerManager.ShowPath(CurrentStack.HexPath, CurrentStack.NextTurnStartStep, CurrentStack.UniqueID, true, f);
                }
            }
            else
            {
                StackSplit ssp = CurrentStack.Splits[ActiveSplit];
                float f = GameUtils.AdjustFacing(ssp.TargetFacing, facingChange);
                Orders.ChangeTargetFacing(CurrentStack.Player, CurrentStack.LastMapPos, ssp.Units, f);
                MarkerManager.ShowPath(ssp.HexPath, ssp.NextTurnStartStep, ssp.UniqueID, true, f);
            }
        }

        private static void OpenBattlePlanMenu(bool toggle, bool playAnim)
        {
            if (toggle)
            {
                if (!unitsPoppedUp)
                {
                    PopupUnits(true, playAnim);
                }

                battlePlanDisplayOpen = true;
                ClosePopUpsExcept(battlePlanPopUp, playAnim);
            }
            else
            {
                battlePlanDisplayOpen = false;
                if (unitsPoppedUp)
                {
                    PopupUnits(false, playAnim);
                }
            }
            if (playAnim)
            {
                TweenPosition tp = battlePlanPopUp.GetComponent<TweenPosition>();
                tp.Play(toggle);
            }
        }

        /// <summary>
        /// Raises the card holder and the sticky toggle by 44 units while a popup is open, or puts
        /// them back. With animation the cards rise in 0.2 seconds and fall in 0.3; without it they
        /// are moved at once.
        /// </summary>
        private static void PopupUnits(bool popUp, bool playAnim)
        {
            if (playAnim)
            {
                if (popUp)
                {
                    TweenPosition.Begin(cardHolder, 0.2f, new Vector3(0, 44));
                    // Only y changes; the x set by Update is kept.
                    stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y + 44;
                    TweenPosition.Begin(stickySelectionObject, 0.2f, stickySelectionOffsetCurrent);
                }
                else
                {
                    TweenPosition.Begin(cardHolder, 0.3f, new Vector3(0, 0));
                    stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y;
                    TweenPosition.Begin(stickySelectionObject, 0.2f, stickySelectionOffsetCurrent);
                }
            }
            else
            {
                Vector3 pos = cardHolder.transform.localPosition;
                if (popUp)
                {
                    pos.y = 44;
                }
                else
                {
                    pos.y = 0;
                }
                cardHolder.transform.localPosition = pos;
                if (popUp)
                {
                    stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y + 44;
                }
                else
                {
                    stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y;
                }
                stickySelectionObject.transform.localPosition = stickySelectionOffsetCurrent;
            }

            // Recorded last so the Open menu methods and ResetPopups know whether to lower the
            // cards later.
            unitsPoppedUp = popUp;
        }

        /// <summary>
        /// Maps a battle plan button name to a plan; the exit button closes the popup and unknown
        /// names do nothing.
        /// </summary>
        private static void BattlePlanButtonHandler(GameObject go)
        {
            UnitBattlePlan bp = UnitBattlePlan.Num;
            switch (go.name)
            {
                case "Ambush Button":
                    bp = UnitBattlePlan.Ambush;
                    break;
                case "Attack Button":
                    bp = UnitBattlePlan.Attack;
                    break;
                case "Charge Button":
                    bp = UnitBattlePlan.Charge;
                    break;
                case "Defend Button":
                    bp = UnitBattlePlan.Defend;
                    break;
                case "Harrass Button":
                    bp = UnitBattlePlan.Harass;
                    break;
                case "Outflank Button":
                    bp = UnitBattlePlan.Outflank;
                    break;
                case "Reserve Button":
                    bp = UnitBattlePlan.Reserve;
                    break;
                case "Withdraw Button":
                    bp = UnitBattlePlan.Withdraw;
                    break;
                case "Exit Button":
                    OpenBattlePlanMenu(false, true);
                    Sound2D.PlayUI("DefaultClosePanel");
                    return;
                default:
                    return;
            }

            SetBattlePlan(bp);
        }

        /// <summary>
        /// Sets the battle plan for the selected units, or for the whole active tab when none are
        /// selected, then redraws every bound card so the plan shown on them updates.
        /// </summary>
        private static void SetBattlePlan(UnitBattlePlan newBattlePlan)
        {
            Sound2D.PlayUI("DefaultButton");
            var units = GetSelectedSplitOrStackUnits();
            Orders.SetBattlePlan(CurrentStack.Player, CurrentStack.LastMapPos, units, newBattlePlan);
            foreach (UnitCard uc in unitCards)
            {
                if (uc != null && uc.Unit != null)
                {
                    UnitCardHelper.CustomizeCard(uc.gameObject, uc.Unit);
                }
            }
        }

        /// <summary>
        /// Tooltip for a battle plan button: translated text with its hot key added to the heading,
        /// then one line each for the plan's attack and defence modifiers for the stack owner's
        /// capabilities. A modifier of exactly 1 adds no line; above 1 it is worded as a bonus,
        /// below 1 as a penalty.
        /// </summary>
        private static void BattlePlanToolTipHandler(GameObject go, bool show)
        {
            if (!show)
            {
                OETooltip.Hide();
                return;
            }

            string tOut = null;
            string hotKey = null;
            UnitBattlePlan bp = UnitBattlePlan.Num;
            switch (go.name)
            {
                case "Ambush Button":
                    tOut = "TT BP Ambush New";
                    bp = UnitBattlePlan.Ambush;
                    hotKey = "(5)";
                    break;
                case "Attack Button":
                    tOut = "TT BP Attack New";
                    bp = UnitBattlePlan.Attack;
                    hotKey = "(1)";
                    break;
                case "Charge Button":
                    tOut = "TT BP Charge New";
                    bp = UnitBattlePlan.Charge;
                    hotKey = "(2)";
                    break;
                case "Defend Button":
                    tOut = "TT BP Defend New";
                    bp = UnitBattlePlan.Defend;
                    hotKey = "(6)";
                    break;
                case "Harrass Button":
                    tOut = "TT BP Harass New";
                    bp = UnitBattlePlan.Harass;
                    hotKey = "(3)";
                    break;
                case "Outflank Button":
                    tOut = "TT BP Outflank New";
                    bp = UnitBattlePlan.Outflank;
                    hotKey = "(4)";
                    break;
                case "Reserve Button":
                    tOut = "TT BP Support New";
                    bp = UnitBattlePlan.Reserve;
                    hotKey = "(7)";
                    break;
                case "Withdraw Button":
                    tOut = "TT BP Withdraw New";
                    bp = UnitBattlePlan.Withdraw;
                    hotKey = "(8)";
                    break;
            }

            if (tOut != null)
            {
                tOut = TextManager.Translate(tOut);
                // The hot key is inserted before the first line break so it ends up on the heading
                // line that ShowFirstLineAsHeading emphasises.
                int locOfFullStop = tOut.IndexOf('\n');
                tOut = tOut.Insert(locOfFullStop, ' ' + hotKey);
                float attMod = CombatRules.GetBattlePlanAttackModifier(bp, CurrentStack.Player.Capabilities);
                if (attMod != 1)
                {
                    string attOut = attMod > 1 ? "TT BP Attack Bonus" : "TT BP Attack Penalty";
                    attOut = TextManager.TranslateFormatted(attOut, GameTextHelper.GetModifierAsPercentage(attMod));
                    tOut += '\n' + attOut;
                }
                float defMod = CombatRules.GetBattlePlanDefenseModifier(bp, CurrentStack.Player.Capabilities);
                if (defMod != 1)
                {
                    string defOut = defMod > 1 ? "TT BP Defense Bonus" : "TT BP Defense Penalty";
                    defOut = TextManager.TranslateFormatted(defOut, GameTextHelper.GetModifierAsPercentage(defMod));
                    tOut += '\n' + defOut;
                }

                OETooltip.ShowFirstLineAsHeading(tOut);
            }
        }

        /// <summary>
        /// Opens or closes the command popup like the other menus, but refreshes the command
        /// entries before showing them.
        /// </summary>
        private static void OpenCommandMenu(bool toggle, bool playAnim)
        {
            if (toggle)
            {
                if (!unitsPoppedUp)
                {
                    PopupUnits(true, playAnim);
                }

                commandDisplayOpen = true;
                UpdateCommandButtonStates();
                ClosePopUpsExcept(commandPopUp, playAnim);
            }
            else
            {
                commandDisplayOpen = false;
                if (unitsPoppedUp)
                {
                    PopupUnits(false, playAnim);
                }
            }
            if (playAnim)
            {
                TweenPosition tp = commandPopUp.GetComponent<TweenPosition>();
                tp.Play(toggle);
            }
        }

        /// <summary>
        /// Closes every open popup except the given one and clears its flag; with playAnim false
        /// the flags change but no tween is played.
        /// </summary>
        private static void ClosePopUpsExcept(GameObject exceptPopUp, bool playAnim)
        {
            if (exceptPopUp != formationPopUp)
            {
                if (formationDisplayOpen)
                {
                    if (playAnim)
                    {
                        TweenPosition tp = formationPopUp.GetComponent<TweenPosition>();
                        tp.Play(false);
                    }
                    formationDisplayOpen = false;
                }
            }

            if (exceptPopUp != battlePlanPopUp)
            {
                if (battlePlanDisplayOpen)
                {
                    if (playAnim)
                    {
                        TweenPosition tp = battlePlanPopUp.GetComponent<TweenPosition>();
                        tp.Play(false);
                    }
                    battlePlanDisplayOpen = false;
                }
            }

            if (exceptPopUp != facingPopUp)
            {
                if (facingDisplayOpen)
                {
                    if (playAnim)
                    {
                        TweenPosition tp = facingPopUp.GetComponent<TweenPosition>();
                        tp.Play(false);
                    }
                    facingDisplayOpen = false;
                }
            }

            if (exceptPopUp != commandPopUp)
            {
                if (commandDisplayOpen)
                {
                    if (playAnim)
                    {
                        TweenPosition tp = commandPopUp.GetComponent<TweenPosition>();
                        tp.Play(false);
                    }
                    commandDisplayOpen = false;
                }
            }
        }

        /// <summary>
        /// Routes command popup clicks by name; the exit button closes the popup.
        /// </summary>
        private static void CommandButtonHandler(GameObject go)
        {
            switch (go.name)
            {
                case "Disband":
                    CommandDisband();
                    break;
                case "Explore":
                    CommandAutoExplore();
                    break;
                case "Sleep":
                    CommandSleep();
                    break;
                case "Recruit":
                    CommandRecruit();
                    break;
                case "Exit Button":
                    OpenCommandMenu(false, true);
                    Sound2D.PlayUI("DefaultClosePanel");
                    return;
                default:
                    return;
            }

        }

        /// <summary>
        /// Toggles sleep directly on the stack rather than through Orders, then refreshes the stack
        /// list entry and the cancel button.
        /// </summary>
        private static void CommandSleep()
        {
            Sound2D.PlayUI("DefaultButton");
            CurrentStack.Sleep = !CurrentStack.Sleep;
            ListDisplay.UpdateStack(CurrentStack);
            UpdateActiveButtons();
        }

        private static void CommandDisband()
        {
            Sound2D.PlayUI("DefaultButton");
            DisbandUnits();
        }

        private static void CommandAutoExplore()
        {
            Sound2D.PlayUI("DefaultButton");
            SetAutoExplore();
            UpdateActiveButtons();
        }

        /// <summary>
        /// Opens recruitment for the settlement controlling the stack's tile; does nothing unless
        /// CanRecruit allows it.
        /// </summary>
        private static void CommandRecruit()
        {
            if (CanRecruit())
            {
                Sound2D.PlayUI("DefaultButton");
                Recruitment.OpenForExternalRecruitment(ControlMap.ControllingSettlement(CurrentStack.LastMapPos), CurrentStack);
            }
        }

        /// <summary>
        /// Recruiting needs a shown stack that belongs to the current player and a location the
        /// stack can recruit at.
        /// </summary>
        private static bool CanRecruit()
        {
            if (CurrentStack == null || CurrentStack.Player != GameController.CurrentPlayer)
            {
                return false;
            }
            return CurrentStack.CanRecruitAtCurrentLocation();
        }

        /// <summary>
        /// Tooltips for the command entries: explore and sleep show either the start or the cancel
        /// text depending on state, and recruit shows whether direct recruiting is possible here.
        /// </summary>
        private static void CommandButtonTTHandler(GameObject go, bool show)
        {
            if (!show)
            {
                OETooltip.Hide();
                return;
            }
            if (go.name == "Explore")
            {
                string st = CanAutoExplore() ? "TT Auto Explore" : "TT Cancel Auto Explore";
                st = ToolTipHelper.TranslateTextAndAddHK(st, "HPText Keyname Ctrl X");
                OETooltip.ShowFirstLineAsHeading(st);
            }else if (go.name == "Sleep")
            {
                string st = CurrentStack.Sleep ? "TT Cancel Sleep" : "TT Sleep";
                st = ToolTipHelper.TranslateTextAndAddHK(st, "HPText Keyname Ctrl Z");
                OETooltip.ShowFirstLineAsHeading(st);
            }else if(go.name == "Recruit")
            {
                string st = CurrentStack.CanRecruitAtCurrentLocation() ? "TT Direct Stack Recruit" : "TT Cant Direct Stack recruit";
                OETooltip.ShowFirstLineAsHeading(TextManager.Translate(st) + " (R)");
            }
        }

        /// <summary>
        /// Toggles auto explore for the active tab. On the root tab it acts only when no cards are
        /// selected: it stops exploring by cancelling orders, turning explore off and clearing
        /// sleep, or starts it if ExplorationHelper finds a target. On a split a running explore is
        /// stopped through CancelMove. A failed target search plays the fail sound and issues no
        /// order.
        /// </summary>
        private static void SetAutoExplore()
        {
            Player p = CurrentStack.Player;
            SPos loc = CurrentStack.LastMapPos;

            if (ActiveSplit == -1)
            {
                if (numSelectedUnits == 0)
                {
                    // Units that are selected are either the stack just created by a split operation or 
                    // the root stack
                    var ids = GetSelectedSplitOrStackUnitIDs();
                    if (CurrentStack.AutoExplore)
                    {
                        Orders.CancelOrders(p, loc); // Cancel move
                        Orders.SetAutoExplore(p, loc, ids, false);
                        StackUIManager.UpdatePathDisplay(CurrentStack, true);
                        // Sleep is cleared both on the stack and through Orders.
                        CurrentStack.Sleep = false;
                        Orders.SetSleep(p, loc, false); // Cancel sleep too
                    }
                    else if (ExplorationHelper.SetAutoExploreTargetsForStack(CurrentStack))
                    {
                        // Target found - continue
                        Orders.SetAutoExplore(p, loc, ids, true);
                        StackUIManager.UpdatePathDisplay(CurrentStack, true);
                    }
                    else
                    {
                        Sound2D.PlayUI("MoveFail");
                    }
                }
            }
            else
            {
                var ids = GetSelectedSplitOrStackUnitIDs();
                StackSplit ssp = CurrentStack.Splits[ActiveSplit];
                if (ssp.AutoExpore)
                {
                    // CancelMove also returns the panel to the root tab and raises
                    // ActiveSplitChanged.
                    CancelMove();
                }
                else if (ExplorationHelper.SetAutoExploreTargetsForSplit(CurrentStack, ssp))
                {
                    // Target found - continue
                    Orders.SetAutoExplore(p, loc, ids, true);
                    StackUIManager.UpdatePathDisplay(ssp, true);
                }
                else
                {
                    Sound2D.PlayUI("MoveFail");
                }
            }
            ListDisplay.UpdateStack(CurrentStack);
        }

        /// <summary>
        /// Keeps the explore and sleep entries clickable and shows their cross sprite when a click
        /// would cancel: for explore when CanAutoExplore is false, for sleep when the stack is
        /// already asleep.
        /// </summary>
        private static void UpdateCommandButtonStates()
        {
            var btn = commandPopUp.GetComponentInChild<UIButton>("Explore");
            GameObject cross = btn.gameObject.GetChildByName("Sprite (Cancel)");
            bool enabled = CanAutoExplore();
            btn.isEnabled = true;
            NGUITools.SetActive(cross, !enabled);

            btn = commandPopUp.GetComponentInChild<UIButton>("Sleep");
            cross = btn.gameObject.GetChildByName("Sprite (Cancel)");
            btn.isEnabled = true;
            NGUITools.SetActive(cross, CurrentStack.Sleep);
        }

        /// <summary>
        /// False only when no cards are selected and the active tab is already exploring, meaning
        /// the next explore command cancels instead of starting.
        /// </summary>
        private static bool CanAutoExplore()
        {
            if (numSelectedUnits == 0)
            {
                if (ActiveSplit == -1)
                {
                    if (CurrentStack.AutoExplore)
                    {
                        return false;
                    }
                }
                else
                {
                    StackSplit ssp = CurrentStack.Splits[ActiveSplit];
                    if (ssp.AutoExpore)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Founds a settlement with the active tab's units. The stack is deselected and the UI told
        /// it will be removed before the order is issued, then the new settlement's garrison is
        /// selected and the lists, stats, achievement and resource markers are updated.
        /// </summary>
        private static void CommandFoundSettlement()
        {
            StackUIManager.DeselectStack(false);
            StackUIManager.StackWillBeRemoved(CurrentStack);

            Sound2D.PlayUI("FoundSettlement");
            // Captured first so the new settlement can be looked up at the same tile afterwards.
            SPos loc = CurrentStack.LastMapPos;
            Orders.FoundSettlement(CurrentStack.Player, CurrentStack.LastMapPos, ActiveSplit);
            Settlement newSettlement = Settlement.GetSettlementAt(loc);
            ListDisplay.UpdateSettlements();
            ListDisplay.UpdateStacks();
            StackUIManager.SelectStack(newSettlement.GarrisonStack);
            GameController.CurrentPlayer.Stats.AddToValue(StatsRecorder.Stat.SettlementsFounded, 1);
            Achievement.OnFoundedSettlement();
            UIHelper.ShowSpriteMarkersForResources();
        }

        /// <summary>
        /// Cancels the active tab's move and refreshes its entry in the stack list.
        /// </summary>
        private static void CommandCancelMove()
        {
            CancelMove();
            ListDisplay.UpdateStack(CurrentStack);
            Sound2D.PlayUI("CancelMove");
        }

        /// <summary>
        /// Clears path, orders, auto explore and sleep for the active tab. For the root tab orders
        /// are cancelled for the whole stack; for a split only for its units (or the selected
        /// ones), after which the panel returns to the root tab and ActiveSplitChanged is raised.
        /// </summary>
        private static void CancelMove()
        {
            var ids = GetSelectedSplitOrStackUnitIDs();
            if (ActiveSplit == -1)
            {
                MarkerManager.ClearPath(CurrentStack.UniqueID);
                Orders.CancelOrders(CurrentStack.Player, CurrentStack);
                Orders.SetAutoExplore(CurrentStack.Player, CurrentStack.LastMapPos, ids, false);
                Orders.SetSleep(CurrentStack.Player, CurrentStack.LastMapPos, false);
                Update();
            }
            else
            {
                MarkerManager.ClearPath(CurrentStack.Splits[ActiveSplit].UniqueID);
                Orders.CancelOrders(CurrentStack.Player, CurrentStack.LastMapPos, ids);
                Orders.SetAutoExplore(CurrentStack.Player, CurrentStack.LastMapPos, ids, false);
                Orders.SetSleep(CurrentStack.Player, CurrentStack.LastMapPos, false);
                ActiveSplit = -1;
                Update();
                if (ActiveSplitChanged != null)
                {
                    ActiveSplitChanged();
                }
            }
        }

        /// <summary>
        /// In the editor units are removed at once. In the game, units that include a leader cannot
        /// be disbanded and a message says so; otherwise a confirmation box lists what disbanding
        /// will do and calls DisbandUnitsHandler with the answer.
        /// </summary>
        private static void DisbandUnits()
        {
            if (GameController.InEditor)
            {
                Sound2D.PlayUI("DisbandUnits");
                DisbandImmediate();
            }
            else
            {
                var units = GetSelectedSplitOrStackUnits();

                string tleDisband = TextManager.Translate("UI Disband Units");

                if (units.Exists(x => x.HasLeader))
                {
                    ConfirmationBox.OpenOk(tleDisband, TextManager.Translate("UI Cant Disband Leader"), null);
                    return;
                }

                string mesDisband = GetDisbandingUnitsText(units);
                ConfirmationBox.OpenLargeYesNo(tleDisband, mesDisband, DisbandUnitsHandler);
            }
        }

        /// <summary>
        /// Runs only if the user confirms the disband.
        /// </summary>
        private static void DisbandUnitsHandler(bool ok)
        {
            if (!ok)
            {
                return;
            }

            Sound2D.PlayUI("DisbandUnits");
            DisbandImmediate();
        }

        /// <summary>
        /// Disbands the selected units or the whole active tab and repairs the panel. In the editor
        /// the units are removed from the faction at once; in the game a disband order is queued.
        /// The controlling settlement, the units, the position and the active split's UniqueID are
        /// all captured before anything changes, because removal can shift split indices or remove
        /// the stack.
        /// </summary>
        private static void DisbandImmediate()
        {
            Settlement st = ControlMap.ControllingSettlement(CurrentStack.LastMapPos);
            var units = GetSelectedSplitOrStackUnits();
            SPos mapPos = CurrentStack.LastMapPos;

            DeselectAll();

            UnitStack uSt = CurrentStack;
            int sId = ActiveSplit;
            // A split's UniqueID is kept so it can be found again later even if its index changes;
            // 0 stands for the root tab.
            int activeSplitID = ActiveSplit == -1 ? 0 : uSt.Splits[ActiveSplit].UniqueID;

            bool updateLeader = false;

            if (GameController.InEditor)
            {
                foreach (GameUnit gu in units)
                {
		            gu.Stack.Player.Faction.RemoveUnit(gu);

                    Leader ld = null;
                    if (gu.HasLeader)
                    {
                        ld = Leader.GetLeader(gu);
                    }

                    // If the leader shown in the leader display belongs to a disbanded unit, the
                    // display is refreshed at the end.
                    if (LeaderDisplay.CurrentLeader == ld)
                    {
                        updateLeader = true;
                    }

                    StackHelper.DisbandUnit(gu, false);
                }

                StackHelper.AdjustStackAfterUnitsRemoved(uSt);

                // A garrison stack is rearranged even with no units left.
                if (uSt.NumUnits > 0 || uSt.InGarrison)
                {
                    uSt.ArrangeUnits();
                    uSt.UpdateAvatar();
                }

                ScenarioEditor.NoteDataChanged();
            }
            else
            {
                Orders.AddDisbandUnitsOrder(CurrentStack.Player, CurrentStack.LastMapPos, units); // Register disbanding for next turn
            }

            // No stack left at the tile means every unit went, so the panel closes.
            if (UnitStack.GetStackAt(mapPos) == null)
            {
                // Units all disbanded so remove from game
                if (GameController.InEditor)
                {
                    uSt.Player.Faction.RemoveStack(uSt);
                }
                ListDisplay.UpdateStacks();
                Close();
            }
            else
            {
                // The root stack has no units left, so the panel falls back to the root tab and
                // redraws the path display.
                if (uSt.NumUnits == 0)
                {
                    // We had some disbanding back to a split, but we've now disbanded all of hem
                    StackUIManager.UpdatePathDisplay(uSt, true);
                    sId = -1;
                }
                else if (ActiveSplit != -1)
                {
                    // If we've select to disband an entire split, then find the split with the same id, otherwise
                    // we either get 'index out of range' because it's an empty split
                    sId = uSt.Splits.FindIndex(x => x.UniqueID == activeSplitID);
                }

                // sId is -1 for the root tab, or the active split's new index; FindIndex gives -1
                // if that split no longer exists, which also selects the root tab.
                Update(sId);
                if (ActiveSplitChanged != null)
                {
                    ActiveSplitChanged();
                }
                ListDisplay.UpdateStack(uSt); // Also updates panel since content has changed
                if (updateLeader)
                {
                    Leader ld = Leader.StackLeader(CurrentStack, ActiveSplit);
                    if (ld != null)
                    {
                        LeaderDisplay.Open(ld);
                    }else
                    {
                        LeaderDisplay.Close();
                    }
                }
            }
            // Unrest in the settlement that controlled the tile depends on the armies there, so it
            // is recomputed after disbanding.
            if (st != null)
            {
                st.Unrest.UpdateForArmies();
            }
            CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
        }

        /// <summary>
        /// Builds the confirmation message for disbanding. Each unit gets a code: -1 permanent, 0
        /// cancels recruitment, a positive number of turns before it can be recruited again, and -2
        /// when a non-zero code is replaced because the unit adds population. If all codes match
        /// one summary sentence is used; otherwise units are grouped by type and code, sorted by
        /// code, and listed under section headings.
        /// </summary>
        private static string GetDisbandingUnitsText(List<GameUnit> unitsToDisband)
        {
            System.Text.StringBuilder mesDisband = new System.Text.StringBuilder();
            int[] reuseTimes = new int[unitsToDisband.Count];
            for (int i = 0; i < unitsToDisband.Count; ++i)
            {
                reuseTimes[i] = StackHelper.GetTurnUntilMayBeRecruitedAgain(unitsToDisband[i]);
            }

            for (int i = 0; i < unitsToDisband.Count; ++i)
            {
                if (reuseTimes[i] != 0 && StackHelper.DisbandedUnitCanAddPopulation(unitsToDisband[i]))
                {
                    reuseTimes[i] = -2;
                }
            }

            // An empty list fails this test and builds an empty grouped message.
            if (reuseTimes.Length > 0 && Array.TrueForAll(reuseTimes, x => x == reuseTimes[0]))
            {
                // They're all the same
                if (reuseTimes[0] == -1)
                {
                    // -1 = permanent disband
                    if (unitsToDisband.Exists(x => x.UnitType.RecruitmentPool.DisbandedUnitsReturn))
                    {
                        mesDisband.Append(TextManager.Translate("UI Disbanded Away"));
                    }
                    else
                    {
                        mesDisband.Append(TextManager.Translate("UI All Disbanded"));
                    }
                }
                else if (reuseTimes[0] == -2)
                {
                    // -2 = increases population
                    mesDisband.Append(TextManager.Translate("UI All Add Population"));
                }
                else if (reuseTimes[0] == 0)
                {
                    // 0 = no disbanding
                    mesDisband.Append(TextManager.Translate("UI All Cancel Recruitment"));
                }
                else
                {
                    string mesDis = TextManager.Translate("UI All Available For Reuse");
                    // The shared turn count is filled into the translated text.
                    mesDis = string.Format(mesDis, reuseTimes[0]);
                    mesDisband.Append(mesDis);
                }
            }
            else
            {
                // They're not all the same
		        List<Pair<UnitType, int>> ujs = new List<Pair<UnitType, int>>();
                for (int j = 0; j < unitsToDisband.Count; ++j)
                {
                    ujs.Add(new Pair<UnitType, int>(unitsToDisband[j].UnitType, reuseTimes[j]));
                }
                // Groups pairs with equal type and code, so two units of one type with codes 3 and
                // 3 form one group of count 2.
                var groups = Utils.Group(ujs, (x, y) => x.first == y.first && x.second == y.second);

                // Ascending code order puts -2, -1 and 0 before positive turn counts, so each
                // heading is written once as its codes start.
                groups.Sort((x, y) => x[0].second < y[0].second ? -1 : (x[0].second == y[0].second ? 0 : 1));

                int tPrev = int.MinValue;
                for (int j = 0; j < groups.Count; ++j)
                {
                    int t = groups[j][0].second;
                    // A heading is written only when the code changes. For positive codes it is
                    // written only if the previous group's code was negative or there was none
                    // yet, so one reuse heading covers all the turn counts. Example: groups with
                    // codes -1 and 3 give the permanent heading and one line, then the reuse
                    // heading and a line with count, type and 3 turns.
                    if (t != tPrev)
                    {
                        if (t == -2)
                        {
                            mesDisband.AppendLine(TextManager.Translate("UI Units Add Population"));
                        }
                        else if (t == -1)
                        {
                            mesDisband.AppendLine(TextManager.Translate("UI Units Permenantly Disbanded"));
                        }
                        else if (t == 0)
                        {
                            mesDisband.AppendLine(TextManager.Translate("UI Recruitment Cancelled"));
                        }
                        else if (tPrev < 0)
                        {
                            mesDisband.AppendLine(TextManager.Translate("UI Units For Reuse"));
                        }
                    }
                    tPrev = t;
                    string uti = GameTextHelper.AddUnitColor(groups[j][0].first.ScreenName);
                    // Codes of zero or less use the count-and-type line; positive codes also show
                    // the number of turns.
                    if (t <= 0)
                    {
                        string mesDis = TextManager.Translate("UI Disbanded Unit Type");
                        mesDisband.AppendLine(string.Format(mesDis, groups[j].Count, uti));
                    }
                    else
                    {
                        string mesDis = TextManager.Translate("UI Disbanded Time Type");
                        mesDisband.AppendLine(string.Format(mesDis, groups[j].Count, uti, t));
                    }
                }
            }
            return mesDisband.ToString();
        }

        /// <summary>
        /// Finds the card a dragged card would be dropped onto: the first other card, in slot order
        /// over the stack's unit count, whose x plus half a card width lies right of the dragged
        /// card's x. If none qualifies the last card is returned so a card pushed past the end
        /// lands beside it, unless the dragged card is itself the last one, which gives null.
        /// </summary>
        private static UnitCard GetDropTarget(UnitCard ct)
        {
            float x = ct.transform.localPosition.x;
            for (int i = 0; i < CurrentStack.NumUnits; ++i)
            {
                if (unitCards[i] == ct)
                {
                    continue;
                }
                if (x < unitCards[i].transform.localPosition.x + UnitCardHelper.CardWidth / 2)
                {
                    return unitCards[i];
                }
            }

            int lastId = CurrentStack.NumUnits - 1;
            if (unitCards[lastId] != ct)
            {
                // The card to be moved is at the end and is being pushed further right 
                // The final card will appear to flip without this
                return unitCards[lastId];
            }

            return null;
        }

        /// <summary>
        /// Shows the leader of the active tab when nothing is selected, otherwise the leader among
        /// the selected cards' units; closes the leader display when there is none.
        /// </summary>
        private static void UpdateLeaderDisplay()
        {
            Leader ld = null;
            if (numSelectedUnits == 0)
            {
                ld = Leader.StackLeader(CurrentStack, ActiveSplit);
            }
            else
            {
                List<GameUnit> gus = new List<GameUnit>();
                foreach (UnitCard uc in unitCards)
                {
                    if (uc.enabled && uc.Selected)
                    {
                        gus.Add(uc.Unit);
                    }
                }

                ld = Leader.StackLeader(CurrentStack, gus);
            }

            if (ld != null)
            {
                LeaderDisplay.Open(ld);
            }
            else
            {
                LeaderDisplay.Close();
            }
        }

        /// <summary>
        /// Drop target for reordering cards inside the card holder.
        /// </summary>
        private class DnDAdaptor : IDragDropAdaptor
        {
            /// <summary>
            /// Accepts only unit cards that have a drop target in the same tab, so a card cannot be
            /// dragged into another split.
            /// </summary>
            public bool CanAccept(Component ct)
            {
                if (!(ct is UnitCard))
                {
                    return false;
                }

                var c = ct as UnitCard;
                UnitCard trg = GetDropTarget(c);
                if (trg == null)
                {
                    return false;
                }

                if (trg.UserData != c.UserData)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Puts the dropped card back under the card holder, finds the target's row and column
            /// in the formation of the tab the target belongs to, and moves the unit there.
            /// Dropping right of the target moves it one column further, so a target at column 2
            /// gives column 3.
            /// </summary>
            public void Drop(Component ct)
            {
                Transform t = ct.transform;
                var dg = ct as UnitCard;
                t.parent = cardHolder.transform;
                Vector3 pos = t.localPosition;
                // z is reset so the card sits on the same plane as the rest after the drag.
                pos.z = 0;
                t.localPosition = pos;
                UnitCard trg = GetDropTarget(dg);

                int r, c;
                if (trg.UserData == -1)
                {
                    int i1 = CurrentStack.GetUnitIndex(trg.Unit);
                    r = CurrentStack.Formation.GetRow(i1);
                    c = CurrentStack.Formation.GetColumn(i1);
                }
                else
                {
                    StackSplit sp = CurrentStack.Splits[trg.UserData];
                    int i2 = sp.GetUnitIndex(trg.Unit);
                    r = sp.Formation.GetRow(i2);
                    c = sp.Formation.GetColumn(i2);
                }

                int i = c;

                if (dg.transform.localPosition.x > trg.transform.localPosition.x)
                {
                    ++i;
                }

                Orders.SetPositionInFormation(CurrentStack.Player, CurrentStack.LastMapPos, dg.Unit, r, i);

                // Rebuilds the cards from the new formation, which also puts the dragged card back
                // into its slot position.
                Update(); // Update LHS of screen
            }
        }

        /// <summary>
        /// Hot key consumer for the panel, registered with InputManager on construction.
        /// </summary>
        private class HotKeyAdaptor : InputManager.IHotKeyConsumer
        {
            public HotKeyAdaptor()
            {
                InputManager.RegisterForHotKeyEvents(this, 50);
            }

            /// <summary>
            /// Returns false, leaving the key to other consumers, unless the panel is open for a
            /// stack and, in a game, it is the player turn, the game screen is both current and
            /// next, and the stack is movable; in the editor the editor screen must be both current
            /// and next. Handled keys set formation, battle plan, facing by 60 degrees, cancel,
            /// explore, sleep, disband or recruit.
            /// </summary>
            public bool OnKey(HotKey.HotKeyCommand command, bool down)
            {
                if (CurrentStack == null || !isOpen)
                {
                    return false;
                }

                if (GameController.InGame)
                {
                    if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
                    {
                        return false;
                    }
                    if (UIManager.CurrentScreen != UIManager.Screen.Game || UIManager.NextScreen != UIManager.Screen.Game)
                    {
                        return false;
                    }

                    if (!PlayerSettings.Instance.AllowMoveAll && CurrentStack.Player != GameController.CurrentPlayer)
                    {
                        return false;
                    }
                }
                else if (GameController.InEditor)
                {
                    if (UIManager.CurrentScreen != UIManager.Screen.ScenarioEditor || UIManager.NextScreen != UIManager.Screen.ScenarioEditor)
                    {
                        return false;
                    }
                }

                bool handled = false;
                switch (command)
                {
                    case HotKey.HotKeyCommand.BattleFormation1:
                        SetFormation(UnitStackFormation.Formation.OneLine);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattleFormation2:
                        SetFormation(UnitStackFormation.Formation.TwoLines);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattleFormation3:
                        SetFormation(UnitStackFormation.Formation.ThreeLines);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattleFormation4:
                        SetFormation(UnitStackFormation.Formation.FourLines);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan1:
                        SetBattlePlan(UnitBattlePlan.Attack);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan2:
                        SetBattlePlan(UnitBattlePlan.Charge);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan3:
                        SetBattlePlan(UnitBattlePlan.Harass);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan4:
                        SetBattlePlan(UnitBattlePlan.Outflank);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan5:
                        SetBattlePlan(UnitBattlePlan.Ambush);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan6:
                        SetBattlePlan(UnitBattlePlan.Defend);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan7:
                        SetBattlePlan(UnitBattlePlan.Reserve);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.BattlePlan8:
                        SetBattlePlan(UnitBattlePlan.Withdraw);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.NextItem:
                        ChangeFacing(60);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.PreviousItem:
                        ChangeFacing(-60);
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.CancelOrders:
                        CommandCancelMove();
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.UnitAutoExplore:
                        CommandAutoExplore();
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.UnitSleep:
                        CommandSleep();
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.UnitDisband:
                        CommandDisband();
                        handled = true;
                        break;
                    case HotKey.HotKeyCommand.Recruit:
                        CommandRecruit();
                        handled = true;
                        break;
                }

                return handled;
            }
        }
        #endregion

		#region Fields
        /// <summary>
        /// Guards Start so its objects are created once.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// X for the next card placed; reset by ResetUnitCards to centre the row and advanced one
        /// card width per card.
        /// </summary>
        private static int nextCardXPos;
		/// <summary>
		/// Next free slot in cardDummies and unitCards during a layout.
		/// </summary>
		private static int nextCardIndex;

        /// <summary>
        /// True between OpenForStack and Close; the hot keys and OpenForStack read it.
        /// </summary>
        private static bool isOpen;
        /// <summary>
        /// Must match the number of cards whose Selected is true; only Select and DeselectAll
        /// change it.
        /// </summary>
        private static int numSelectedUnits = 0;
        /// <summary>
        /// Open flags of the four popups; at most one is set after any Open menu call, because
        /// opening one closes the others.
        /// </summary>
        private static bool formationDisplayOpen = false;
        private static bool facingDisplayOpen = false;
        private static bool battlePlanDisplayOpen = false;
        private static bool commandDisplayOpen = false;
        private static HotKeyAdaptor hotKeyAdaptor;

        // Panel
        private static GameObject stackButtonsPanel;
        /// <summary>
        /// Parent of the cards, tabs, row bars and drop area; PopupUnits moves it up and down.
        /// </summary>
        private static GameObject cardHolder;
        private static GameObject facingPopUp;
        private static GameObject formationPopUp;
        private static GameObject battlePlanPopUp;
        private static GameObject commandPopUp;

        // Card dummies
        private static GameObject[] cardDummies = new GameObject[8];
        /// <summary>
        /// Parallel to cardDummies: unitCards[i] is the UnitCard component on cardDummies[i].
        /// </summary>
        private static UnitCard[] unitCards = new UnitCard[8];

        // Row bar dummies
        private static UISprite[] rowBars;
        /// <summary>
        /// Next free row bar during a layout; reset by ResetFormationLines.
        /// </summary>
        private static int nextRowLineIndex;

        // Split dummies
        private static GameObject splitTabTemplate;
        /// <summary>
        /// Eight tabs; slot 0 is the root stack and slot x + 1 is split x.
        /// </summary>
        private static GameObject[] splitTabs;
        /// <summary>
        /// Position of the template tab, added back when a tab is placed.
        /// </summary>
        private static Vector3 splitPos;

        // Buttons
        private static UIToggle stickySelectionButton;
	    /// <summary>
	    /// Where the sticky toggle sits in the prefab; the current offset is derived from it by
	    /// Update and PopupUnits.
	    /// </summary>
	    private static Vector3 stickySelectionOffsetOriginal;
	    private static Vector3 stickySelectionOffsetCurrent;
        private static GameObject stickySelectionObject;

        private static UIButton settlementButton;
        private static UIButton formationButton;
        private static UIButton facingButton;
        private static UIButton battlePlanButton;
        private static UIButton cancelMoveButton;
        private static UIButton commanandButton;

        /// <summary>
        /// True while the cards are raised for an open popup.
        /// </summary>
        private static bool unitsPoppedUp = false;
        #endregion
    }
}
