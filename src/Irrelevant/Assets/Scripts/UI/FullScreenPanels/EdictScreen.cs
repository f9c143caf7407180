/*
 * Runs the full-screen edict screen as a set of static methods over shared static fields. Start
 * only subscribes to UIManager.ScreenOpening. The first switch to the Edicts screen loads the
 * panel prefabs, finds the widgets, translates the labels and wires the handlers; every opening
 * then rebuilds the issued and available lists from pooled EdictItem widgets. Selecting an item
 * fills the title, description, cost, upkeep and effects list, and shows either the Issue or the
 * Cancel button. Issuing or cancelling goes through Orders during a game, or edits the starting
 * edicts outside one, and then OnIssuedEdictsChanged deselects and rebuilds both lists.
 */
#region Using Statements

using System.Collections.Generic;
using System;
using Cydato;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

#endregion

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    static class EdictScreen
    {
        #region Instance Variables

        /// <summary>
        /// The highlighted item, or null when nothing is selected. Whether it sits in
        /// availableItems or issuedItems decides which button is shown, whether cost is visible and
        /// which turn the temporary effects count from.
        /// </summary>
        private static EdictItem selectedEdict;

        /// <summary>
        /// Set at the end of Initialize, so prefabs are loaded and widgets found only on the first
        /// opening of the screen.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// True from an Edicts opening until the next screen transition; Open uses it to skip
        /// re-entry, and UIManager_ScreenOpening uses it to clean up only a screen that was shown.
        /// </summary>
        private static bool open;
        private static GameObject titlePanel;
        private static GameObject centerPanel;
        /// <summary>
        /// Holds both buttons and the cost and upkeep widgets; it is hidden whenever no edict is
        /// selected.
        /// </summary>
        private static GameObject issuePanel;
        private static GameObject descriptionPanel;
        private static GameObject effectsPanel;
        private static GameObject availablePanel;
        private static GameObject issuedPanel;
        private static UIButton issueButton;
        private static UIButton cancelButton;

        private static UILabel edictTitle;
        private static UILabel edictDescription;

        /// <summary>
        /// Slot of the first list item and the step to the next, measured from two placeholder
        /// buttons; item k sits at initial + k * offset. Example: placeholders at (0,100,0) and
        /// (0,60,0) give an offset of (0,-40,0), so the third item lands at (0,20,0).
        /// </summary>
        private static Vector3 availableInitialPos,
            availableOffset;

        private static Vector3 issuedInitialPos,
            issuedOffset;

        /// <summary>
        /// Cached translation used as the title whenever no edict is selected.
        /// </summary>
        private static string nothingSelectedTitleText;

        private static UILabel edictCost;
        private static UILabel edictUpkeep;
        private static UISprite edictCostSprite;

        /// <summary>
        /// Builds the scrolling effects text; it is cleared and refilled on every selection change.
        /// </summary>
        private static EffectsListPanel effectsListPanel;

        /// <summary>
        /// Widgets currently on screen for each list. They are returned through EdictItem.Release
        /// in ClearEdicts, and membership is how the handlers tell an issued selection from an
        /// available one.
        /// </summary>
        private static List<EdictItem> issuedItems = new List<EdictItem>();
        private static List<EdictItem> availableItems = new List<EdictItem>();

        #endregion

        #region Start And Entry Points

        /// <summary>
        /// Only subscribes; all UI building happens lazily when the Edicts screen opens, so this
        /// must run before the first switch to that screen.
        /// </summary>
        public static void Start()
        {
            // Link to UIManager events
            LinkToEvents();
        }

        public static void Open()
        {
            // Re-opening an already open screen would otherwise close the stack and leader
            // displays again for nothing.
            if (open)
            {
                return;
            }

            // The screen itself is built in UIManager_ScreenOpening when UIManager raises
            // ScreenOpening for this change.
            UIManager.ChangeScreen(UIManager.Screen.Edicts);
            StackDisplay.Close();
            LeaderDisplay.Close();
        }
        
        /// <summary>
        /// Does nothing when ei is already selected. Otherwise it clears the old item's highlight,
        /// highlights the new one and refreshes the text. SetTextForEdict reads selectedEdict, so
        /// the assignment must come before that call; passing null deselects and shows the
        /// nothing-selected text.
        /// </summary>
        public static void EdictSelected(EdictItem ei)
        {
            // Deselect currently selected edict
            if (selectedEdict != ei)
            {
                if (selectedEdict != null)
                {
                    selectedEdict.IsSelected = false;
                }

                // Change selected edict
                selectedEdict = ei;
                if (selectedEdict != null)
                {
                    selectedEdict.IsSelected = true;
                }

                SetTextForEdict(ei);
            }
        }

        #endregion

        #region Event Registration Methods

        /// <summary>
        /// Each call adds one more subscription, so Start is expected to run only once.
        /// </summary>
        private static void LinkToEvents()
        {
            // Link to Fullscreen event
            UIManager.ScreenOpening += new UIManager.Transition(UIManager_ScreenOpening);
        }

        #endregion

        #region Initialization Methods

        /// <summary>
        /// The order matters: FindComponents searches the panels that LoadPrefabPanels creates, and
        /// TranslateText and AddEventHandlers use the widgets FindComponents stores.
        /// </summary>
        private static void Initialize()
        {
            LoadPrefabPanels();

            FindComponents();

            TranslateText();

            AddEventHandlers();

            EdictItem.LoadTemplate();

            initialized = true;
        }

        private static void LoadPrefabPanels()
        {
            // Title Panel
            string titlePanelName = "UI/Panels/UI_FullScreenEdicts/Panel_TopTitleEdicts";
            // The title panel attaches to anchor_TC; the center and issue panels below both attach
            // to anchor_CC.
            titlePanel = CreateHUD.LoadAndAttachPanel(titlePanelName, CreateHUD.anchor_TC);

            // Create the Center Panel
            string centerPanelName = "UI/Panels/UI_FullScreenEdicts/Panel_CenterEdictsBG";
            centerPanel = CreateHUD.LoadAndAttachPanel(centerPanelName, CreateHUD.anchor_CC);

            // Create the Issue Panel
            string issuePanelName = "UI/Panels/UI_FullScreenEdicts/Panel_EdictIssueButton";
            issuePanel = CreateHUD.LoadAndAttachPanel(issuePanelName, CreateHUD.anchor_CC);
        }

        private static void FindComponents()
        {
            // find and set up the component parts of the Issue Panel
            issueButton = issuePanel.GetComponentInChild<UIButton>("Image Button IssueEdict", true);
            // The helper is added here so that SetTextForEdict can later fetch it with
            // GetComponent and call SetColors with the item's enabled state.
            var chC = issueButton.gameObject.AddComponent<ButtonColorHelper>();
            chC.GrabColors();
            cancelButton = issuePanel.GetComponentInChild<UIButton>("Image Button CancelEdict", true);
            var chC2 = cancelButton.gameObject.AddComponent<ButtonColorHelper>();
            chC2.GrabColors();

            descriptionPanel = centerPanel.GetChildByName("Description Scroll Panel", true);
            effectsPanel = centerPanel.GetChildByName("Effects Scroll Panel", true);
            availablePanel = centerPanel.GetChildByName("Available Scroll Panel", true);
            issuedPanel = centerPanel.GetChildByName("Issued Scroll Panel", true);

            edictTitle = descriptionPanel.GetComponentInChild<UILabel>("Label (Edict Name)", true);
            edictDescription = descriptionPanel.GetComponentInChild<UILabel>("Label (Edicts Description)", true);

            // Edict cost/upkeep components
            edictCost = issuePanel.GetComponentInChild<UILabel>("Label (Cost)", true);
            edictUpkeep = issuePanel.GetComponentInChild<UILabel>("Label (Upkeep)", true);
            edictCostSprite = issuePanel.GetComponentInChild<UISprite>("Sprite (Gold)", true);

            // Retreive the initial list positions
            var availableButton1 = availablePanel.gameObject.GetChildByName("Button_PositionAvailable_01", true);
            var availableButton2 = availablePanel.gameObject.GetChildByName("Button_PositionAvailable_02", true);
            availableInitialPos = availableButton1.transform.localPosition;
            availableOffset = availableButton2.transform.localPosition - availableInitialPos;
            availableButton1.SetActive(false);
            availableButton2.SetActive(false);

            var issuedButton1 = issuedPanel.gameObject.GetChildByName("Button_PositionIssued_01", true);
            var issuedButton2 = issuedPanel.gameObject.GetChildByName("Button_PositionIssued_02", true);
            issuedInitialPos = issuedButton1.transform.localPosition;
            issuedOffset = issuedButton2.transform.localPosition - issuedInitialPos;
            issuedButton1.SetActive(false);
            issuedButton2.SetActive(false);

            CreateEffectsPanel();
        }

        /// <summary>
        /// Measures the line layout from the template labels and builds the EffectsListPanel.
        /// spacingY is the vertical gap from a label to its text. spacingY2 is the gap from that
        /// text to the next label plus the text height. Example: label y=0, text y=-20, second
        /// label y=-50, text height 18 gives spacingY -20 and spacingY2 -30 + 18 = -12.
        /// </summary>
        private static void CreateEffectsPanel()
        {
            var header = effectsPanel.GetChildByName("Label (Effects Title)", true);
            var label = effectsPanel.GetChildByName("Label (Effects Label Line 1)", true);
            var text = effectsPanel.GetChildByName("Label (Effects Line 1)", true);
            var label2 = effectsPanel.GetChildByName("Label (Effects Label Line 2)", true);

            // Retrieve spacings from the panel
            Vector3 spacingXY = label.transform.localPosition;
            float spacingY = text.transform.localPosition.y - spacingXY.y;
            float spacingY2 = label2.transform.localPosition.y - text.transform.localPosition.y;
            spacingY2 += text.GetComponent<UILabel>().height;

            // Remove the existing children
            label.transform.parent = null;
            text.transform.parent = null;
            UnityEngine.Object.Destroy(label2);
            UnityEngine.Object.Destroy(effectsPanel.GetChildByName("Label (Effects Line 2)", true));

            // Init list
            effectsListPanel = new EffectsListPanel(effectsPanel, header, label, text);

            effectsListPanel.SetSpacings(spacingXY, spacingY, spacingY2);
        }

        /// <summary>
        /// The static labels are translated once during Initialize; only the nothing-selected title
        /// is kept for later reuse.
        /// </summary>
        private static void TranslateText()
        {
            UILabel editslab = titlePanel.GetComponentInChild<UILabel>("Label (Imperial Edicts)", true);
            editslab.text = TextManager.Translate("UI Imperial Edicts");

            UILabel issuelab = issuePanel.GetComponentInChild<UILabel>("Label (Issue Edict)", true);
            issuelab.text = TextManager.Translate("UI Issue Edict");

            UILabel cancellab = issuePanel.GetComponentInChild<UILabel>("Label (Cancel Edict)", true);
            cancellab.text = TextManager.Translate("UI Cancel Edict");

            var availablelab = centerPanel.GetComponentInChild<UILabel>("Label (Available Edicts)", true);
            availablelab.text = TextManager.Translate("UI Available Edicts");

            var issuedlab = centerPanel.GetComponentInChild<UILabel>("Label (Issued Edicts)", true);
            issuedlab.text = TextManager.Translate("UI Issued Edicts");

            nothingSelectedTitleText = TextManager.Translate("UI About Edicts");
        }

        /// <summary>
        /// Colliders are added because NGUI delivers hover events, and so tooltips, only to objects
        /// that have one.
        /// </summary>
        private static void AddEventHandlers()
        {
            // Issue Button handlers
            EventListenerEx.Get(issueButton.gameObject).onClick += IssueButtonHandler;
            // Plus ToolTip
            EventListenerEx.Get(issueButton.gameObject).onTooltip += IssueButtonTTHandler;
            // Cancel Button handlers
            EventListenerEx.Get(cancelButton.gameObject).onClick += CancelButtonHandler;
            // Plus ToolTip
            EventListenerEx.Get(cancelButton.gameObject).onTooltip += CancelButtonTTHandler;

            // Add colliders
            edictCost.gameObject.AddCollider();
            edictCost.AddSimpleToolTipToLabel("TT Cost To Issue");

            edictUpkeep.gameObject.AddCollider();
            edictUpkeep.AddSimpleToolTipToLabel("TT Cost Per Turn");

            // Add tooltips on Cost icon and upkeep icon
            var costIcon = issuePanel.GetChildByName("Sprite (Gold)");
            costIcon.AddCollider();
            costIcon.AddSimpleToolTipToObject("TT Cost To Issue");

            var upkeepIcon = issuePanel.GetChildByName("Sprite (Upkeep)");
            upkeepIcon.AddCollider();
            upkeepIcon.AddSimpleToolTipToObject("TT Cost Per Turn");
        }

        #endregion

        #region Private Methods

        // Edict Panel Methods

        // Called when the fullscreen panel is transitioned
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            // Opening Edicts: initialise once, rebuild the lists, clear the selection and show the
            // panels. Any other screen while this one is open: hide the panels and release every
            // list item. Transitions while closed are ignored.
            if (next == UIManager.Screen.Edicts)
            {
                if (!initialized)
                {
                    Initialize();
                }

                // The lists are empty here because the previous close ran ClearEdicts.
                CreateEdictLists();
                // Reset before SetTextForEdict(null), which branches on selectedEdict, so the
                // issue panel is hidden and the effects list is cleared.
                selectedEdict = null;
                SetTextForEdict(null);

                // enable panels
                EnablePanels(true);
                SetNothingSelectedText();

                // Update background picture
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Edicts_01");

                open = true;
            }
            else if (open)
            {
                EnablePanels(false);
                ClearEdicts();
                open = false;
            }
        }

        private static void SetNothingSelectedText()
        {
            string desc;

            // Priority order: a player who already issued an edict this turn sees that message
            // even if the faction has NoEdicts; the generic prompt appears only when neither
            // applies.
            if (GameController.CurrentPlayer.Edicts.IssuedEdictThisTurn)
            {
                var alreadyIssuedText = TextManager.Translate("UI Edict already issued");
                desc = alreadyIssuedText;
            }
            else if (GameController.CurrentPlayer.Faction.Rules.NoEdicts)
            {
                var cannotBeIssued = TextManager.Translate("UI Cannot Issue Edicts");
                desc = cannotBeIssued;
            }
            else
            {
                var nothingSelected = TextManager.Translate("UI No Edict Selected");
                desc = nothingSelected;
            }

            edictTitle.text = nothingSelectedTitleText;
            edictDescription.text = desc;
        }

        private static void IssueButtonHandler(GameObject go)
        {
            // Ignores clicks when nothing is selected, when the item is disabled, or when the
            // selection comes from the issued list.
            if (selectedEdict == null || !selectedEdict.IsEnabled || !availableItems.Contains(selectedEdict))
            {
                return;
            }

            if (GameController.InGame)
            {
                // Edicts that may be cancelled are issued at once; the others open a yes/no box,
                // and IssueConfirmationHandler issues only on yes.
                if (selectedEdict.Edict.MayBeCancellled)
                {
                    IssueEdict();
                }
                else
                {
                    ConfirmationBox.OpenSmallYesNo(selectedEdict.Edict.ScreenName,
                        TextManager.Translate("EDM Issue Confirmation Text"), IssueConfirmationHandler);
                }
            }
            else
            {
                // Issue edict at start of game
                GameController.CurrentPlayer.Edicts.AddStartingEdict(selectedEdict.Edict);
                GameController.CurrentPlayer.Faction.AddStartingEdict(selectedEdict.Edict);

                // Cancel other edicts
                foreach (var cancelledEdictID in selectedEdict.Edict.CancelsEdicts)
                {
                    var cancelledEdict = Edict.GetFromID(cancelledEdictID);
                    GameController.CurrentPlayer.Edicts.RemoveStartingEdict(cancelledEdict);
                    GameController.CurrentPlayer.Faction.RemoveStartingEdict(cancelledEdict);
                }

                OnIssuedEdictsChanged();
            }
        }

        private static void IssueConfirmationHandler(bool confirmed)
        {
            if (confirmed)
            {
                IssueEdict();
            }
        }

        private static void CancelButtonHandler(GameObject go)
        {
            // Same guard as issuing, but the selection must come from the issued list.
            if (selectedEdict == null || !selectedEdict.IsEnabled || !issuedItems.Contains(selectedEdict))
            {
                return;
            }

            if (GameController.InGame)
            {
                // Cancelling on the very turn the edict was issued happens without confirmation;
                // later cancellations ask first through CancelConfirmationHandler.
                if (GameController.CurrentPlayer.Edicts.GetTurnIssued(selectedEdict.Edict) == GameController.CurrentTurn)
                {
                    CancelEdict();
                }
                else
                {
                    ConfirmationBox.OpenSmallYesNo(selectedEdict.Edict.ScreenName,
                        TextManager.Translate("EDM Cancel Confirmation Text"), CancelConfirmationHandler);
                }
            }
            else
            {
                // Cancel edict at start of game
                GameController.CurrentPlayer.Edicts.RemoveStartingEdict(selectedEdict.Edict);
                GameController.CurrentPlayer.Faction.RemoveStartingEdict(selectedEdict.Edict);

                // Cancel edicts that have issued edict as a requirement
                var removedEdicts = new List<Edict>();
                foreach(var e in GameController.CurrentPlayer.Edicts.IssuedEdicts)
                {
                    foreach(var r in e.Requirements)
                    {
                        if(r is RequireEdict && ((r as RequireEdict).Item) == selectedEdict.Edict)
                        {

                            removedEdicts.Add(e);
                        }
                    }
                }

                foreach(var e1 in removedEdicts)
                {
                    GameController.CurrentPlayer.Edicts.RemoveStartingEdict(e1);
                    GameController.CurrentPlayer.Faction.RemoveStartingEdict(e1);
                }

                OnIssuedEdictsChanged();
            }
        }

        private static void CancelConfirmationHandler(bool confirmed)
        {
            if (confirmed)
            {
                CancelEdict();
            }
        }

        /// <summary>
        /// Reads selectedEdict for the order and the achievement before OnIssuedEdictsChanged,
        /// which resets selectedEdict to null, so that call must stay last.
        /// </summary>
        private static void IssueEdict()
        {
            Sound2D.PlayUI("IssueEdict");
            Orders.IssueEdict(GameController.CurrentPlayer, selectedEdict.Edict);

            Achievement.OnPlayerIssuesEdict(selectedEdict.Edict);

            OnIssuedEdictsChanged();
        }

        private static void CancelEdict()
        {
            Sound2D.PlayUI("CancelEdict");
            Orders.CancelEdict(GameController.CurrentPlayer, selectedEdict.Edict);
            OnIssuedEdictsChanged();
        }

        /// <summary>
        /// Deselects first, so the released item loses its highlight and the nothing-selected text
        /// appears. It then releases and rebuilds both lists, because issuing or cancelling moves
        /// edicts between them and changes their enabled states.
        /// </summary>
        private static void OnIssuedEdictsChanged()
        {
            // update stats display (since gold has changed)
            CreateHUD.UpdateFactionStatsDisplay(GameController.CurrentPlayer);

            // update panels
            // deselect any selected edicts
            EdictSelected(null);
            ClearEdicts();
            CreateEdictLists();

            // Unrest might have changed so we have to update settlements
            UIHelper.UpdateAllPlayerSettlementsUnrestDisplay();
        }

        private static void IssueButtonTTHandler(GameObject go, bool show)
        {
            if (show)
            {
                string tooltip;
                // Safe to read selectedEdict here because the issue panel, and so this button, is
                // active only while an edict is selected.
                if (selectedEdict.IsEnabled)
                {
                    tooltip = "TT Issue Edict";
                }
                else
                {
                    tooltip = GetReasonEdictCantBeIssued(selectedEdict.Edict);

                    // With no specific reason, the tooltip falls back to the already-issued
                    // message when that applies, and otherwise to the cannot-afford message.
                    if (tooltip == null)
                    {
                        if (GameController.CurrentPlayer.Edicts.IssuedEdictThisTurn)
                        {
                            tooltip = "TT Edict Already Issued";
                        }
                        else
                        {
                            tooltip = "TT Edict Cant Afford";
                        }
                    }
                }

                OETooltip.ShowText(TextManager.Translate(tooltip));
            }
            else
            {
                OETooltip.Hide();
            }
        }

        private static string GetReasonEdictCantBeIssued(Edict ed)
        {
            return null;
        }

        private static void CancelButtonTTHandler(GameObject go, bool show)
        {
            if (show)
            {
                string tooltip;
                // Issued items are disabled when CanCancel rejects them outside the editor, which
                // is when the cannot-cancel tooltip appears.
                if (selectedEdict.IsEnabled)
                {
                    tooltip = "TT Cancel Edict";
                }
                else
                {
                    tooltip = "TT Cant Cancel Edict";
                }

                OETooltip.ShowText(TextManager.Translate(tooltip));
            }
            else
            {
                OETooltip.Hide();
            }
        }
        /// <summary>
        /// Creates the issued and available edict lists
        /// </summary>
        private static void CreateEdictLists()
        {
            CreateIssuedEdictsList();
            CreateAvailableEdictsList();
        }

        /// <summary>
        /// Hands each widget back through EdictItem.Release and then empties both lists, so the
        /// next build starts from nothing.
        /// </summary>
        private static void ClearEdicts()
        {
            foreach (var item in issuedItems)
            {
                EdictItem.Release(item);
            }

            foreach (var item in availableItems)
            {
                EdictItem.Release(item);
            }

            issuedItems.Clear();
            availableItems.Clear();
        }

        private static void CreateIssuedEdictsList()
        {
            // Clear here only drops references without releasing them, so each caller runs
            // ClearEdicts first; both shown callers do (on close, and in OnIssuedEdictsChanged).
            issuedItems.Clear();

            var el = GameController.CurrentPlayer.Edicts.IssuedEdicts;

            var v = issuedInitialPos;
            // Rows follow the order of IssuedEdicts and step down from issuedInitialPos by
            // issuedOffset for each row.
            foreach (var keyedEdict in el)
            {
                var edictItem = EdictItem.Allocate(issuedPanel.gameObject, keyedEdict, v);
                issuedItems.Add(edictItem);

                // disable if can't cancel
                edictItem.IsEnabled = GameController.InEditor || GameController.CurrentPlayer.Edicts.CanCancel(keyedEdict);

                // next position
                v += issuedOffset;
            }
        }

        private static void CreateAvailableEdictsList()
        {
            availableItems.Clear();

            // Factions with NoEdicts get an empty available list, so there is nothing to select
            // and issue.
            if (GameController.CurrentPlayer.Faction.Rules.NoEdicts)
            {
                return;
            }

            var el = GameController.CurrentPlayer.Edicts.GetAvailableEdicts(false);

            // Sorted by Area and then by Index (see EdictSorter), so the displayed order does not
            // depend on the order GetAvailableEdicts returns.
            el.Sort(EdictSorter);

            var v = availableInitialPos;
            foreach (var keyedEdict in el)
            {
                var edictItem = EdictItem.Allocate(availablePanel.gameObject, keyedEdict, v);

                if (GameController.InGame)
                {
                    // Checks in priority order: already issued this turn, then cost above zero
                    // that the player cannot afford, then unmet requirements. An edict with a cost
                    // of zero or less skips the affordability check.
                    if (GameController.CurrentPlayer.Edicts.IssuedEdictThisTurn)
                    {
                        edictItem.IsEnabled = false;
                    }
                    else if (keyedEdict.Cost > 0 && !GameController.CurrentPlayer.CanAfford(keyedEdict.Cost))
                    {
                        // Cant afford
                        edictItem.IsEnabled = false;
                    }
                    else if (!keyedEdict.Requirements.Met(GameController.CurrentPlayer))
                    {
                        // currently not available
                        edictItem.IsEnabled = false;
                    }
                    else
                    {
                        edictItem.IsEnabled = true;
                    }
                }
                else
                {
                    // Outside a game every available edict is selectable, so starting edicts can
                    // be chosen freely.
                    edictItem.IsEnabled = true;
                }

                availableItems.Add(edictItem);

                // next position
                v += availableOffset;
            }
        }

        /// <summary>
        /// Orders by Area first and breaks ties by Index. Example: (Area 1, Index 5) comes before
        /// (Area 2, Index 0), and (Area 1, Index 2) comes before (Area 1, Index 5); 0 is returned
        /// only when both Area and Index match.
        /// </summary>
        private static int EdictSorter(Edict x, Edict y)
        {
            if (x.Area == y.Area)
            {
                return x.Index < y.Index ? -1 : x.Index > y.Index ? 1 : 0;
            }

            return x.Area < y.Area ? -1 : 1;
        }

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(titlePanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);

            // The issue panel is hidden both on opening and on closing; SetTextForEdict shows it
            // once an edict is selected.
            NGUITools.SetActive(issuePanel, false);
        }

        private static void SetTextForEdict(EdictItem ei)
        {
            descriptionPanel.GetComponent<UIScrollView>().ResetPosition();

            // Branches on selectedEdict rather than ei; every shown caller sets selectedEdict to
            // ei beforehand, so the two match.
            if (selectedEdict != null)
            {
                effectsListPanel.SetHeaderText(TextManager.Translate("UI Effects Header"));
                edictDescription.text = ei.Edict.Description;
                edictTitle.text = ei.Edict.ScreenName;

                // show issue panel
                NGUITools.SetActive(issuePanel, true);
                // An item from the available list gets the Issue button; anything else is treated
                // as issued and gets the Cancel button.
                if (availableItems.Contains(ei))
                {
                    NGUITools.SetActive(issueButton.gameObject, true);
                    NGUITools.SetActive(cancelButton.gameObject, false);
                    var chC = issueButton.gameObject.GetComponent<ButtonColorHelper>();
                    chC.SetColors(ei.IsEnabled);
                }
                else
                {
                    NGUITools.SetActive(cancelButton.gameObject, true);
                    // The disabled look comes from the ButtonColorHelper colours, while
                    // CancelButtonHandler enforces it through its IsEnabled check.
                    cancelButton.isEnabled = true; // make sure it is enabled
                    NGUITools.SetActive(issueButton.gameObject, false);
                    var chC = cancelButton.gameObject.GetComponent<ButtonColorHelper>();
                    chC.SetColors(ei.IsEnabled);
                }
            }
            else
            {
                SetNothingSelectedText();
                effectsListPanel.SetHeaderText(string.Empty);

                NGUITools.SetActive(issuePanel, false);
            }

            descriptionPanel.GetComponent<UIScrollView>().ResetPosition();
            // Rebuilds the cost, upkeep and effects content for the new selection, or clears it
            // when nothing is selected.
            SetEffectsText();
        }

        private static void CreateUnlockedEdictsDescription()
        {
            if (selectedEdict == null)
            {
                return;
            }

            // Collects every edict that has a RequireEdict on the selected edict with RequireTrue
            // set, whose static requirements are met and whose other requirements, ignoring
            // RequireEdict ones, are met now. In other words, edicts that the selected one would
            // unlock for the current player.
            var unlockedList = new List<Edict>();
            foreach (var edict in Edict.Edicts)
            {
                if (edict.Requirements.Exists(
                    x =>
                    {
                        var value = true;
                        return (x is RequireEdict && (x as RequireEdict).Item == selectedEdict.Edict &&
                                (x as RequireEdict).RequireTrue == value);
                    }) && edict.StaticRequirements.Met(GameController.CurrentPlayer) &&
                    edict.Requirements.MetExcluding(GameController.CurrentPlayer, typeof(RequireEdict)))
                {
                    unlockedList.Add(edict);
                }
            }

            if (unlockedList.Count > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Unlocked Edicts Header"));

                string unlocked = null;
                // Names are joined with newlines into a single list item, with no trailing
                // newline.
                for (var i = 0; i < unlockedList.Count; i++)
                {
                    if (i == 0)
                    {
                        unlocked = unlockedList[i].ScreenName;
                    }
                    else
                    {
                        unlocked = unlocked + "\n" + unlockedList[i].ScreenName;
                    }
                }

                effectsListPanel.AddItem(unlocked);
            }
        }

        private static void CreateCancelledEdictsDescription()
        {
            if (selectedEdict == null)
            {
                return;
            }

            // No header is added when the edict cancels nothing.
            if (selectedEdict.Edict.CancelsEdicts.Count == 0)
            {
                return;
            }

            effectsListPanel.AddHeader(TextManager.Translate("UI Cancels Edicts Header"));

            string cancels = null;
            for (var i = 0; i < selectedEdict.Edict.CancelsEdicts.Count; i++)
            {
                // Each entry is an ID that must be resolved through Edict.GetFromID to get a
                // display name.
                var cancelledEdict = Edict.GetFromID(selectedEdict.Edict.CancelsEdicts[i]);
                if (i == 0)
                {
                    cancels = cancelledEdict.ScreenName;
                }
                else
                {
                    cancels = cancels + "\n" + cancelledEdict.ScreenName;
                }
            }

            effectsListPanel.AddItem(cancels);
        }

        /// <summary>
        /// Lists only permanent effects (Turns of 0) that are not of type NONE, one per line, as
        /// name and then value. NGUI colour tags make the value red for negative effects and green
        /// otherwise, and "[-]" ends the colour. Per-turn effects get a localized suffix.
        /// </summary>
        private static void CreateConstantEffectsDescription()
        {
            if (selectedEdict == null)
            {
                return;
            }

            var sb = new System.Text.StringBuilder();
            foreach (var effect in selectedEdict.Edict.Effects)
            {
                if (effect.Turns != 0)
                {
                    continue;
                }

                if (effect.EffectType == Edict.EffectType.NONE)
                {
                    continue;
                }

                // A newline is added only between entries, so the text has no leading or trailing
                // blank line.
                if (sb.Length != 0)
                {
                    sb.AppendLine();
                }

                sb.Append(effect.ScreenName);
                sb.Append(" ");

                if (effect.NegativeEffect)
                {
                    sb.Append("[FF0000]");
                }
                else
                {
                    sb.Append("[00FF00]");
                }

                sb.Append(effect.GetFormattedValue(GameController.CurrentPlayer, selectedEdict.Edict));
                sb.Append("[-]");

                if (effect.PerTurn)
                {
                    sb.Append(" " + StringDB.LOC[24]);
                }
            }

            // The header is added only when at least one effect was written, which keeps empty
            // sections out of the list.
            if (sb.Length > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Permanent Effects Header"));
                effectsListPanel.AddItem(sb.ToString());
            }
        }

        /// <summary>
        /// turn is the turn the edict was issued. For an edict not yet issued, SetEffectsText
        /// passes the current turn, so turnsIssued is 0 and full durations are shown.
        /// </summary>
        private static void CreateTemporaryEffectsDescription(int turn)
        {
            if (selectedEdict == null)
            {
                return;
            }

            var turnsIssued = GameController.CurrentTurn - turn;

            var sb = new System.Text.StringBuilder();
            foreach (var effect in selectedEdict.Edict.Effects)
            {
                if (effect.Turns == 0)
                {
                    continue;
                }

                if (effect.EffectType == Edict.EffectType.NONE)
                {
                    continue;
                }

                // Remaining duration. Example: Turns 5, issued on turn 10, current turn 12 gives 5
                // - 2 = 3, formatted through LOC[23]. A result of 1 uses LOC[22] instead, and a
                // result of 0 or less (current turn 15) skips the effect.
                var effectDuration = effect.Turns - turnsIssued;
                if (effectDuration <= 0)
                {
                    continue;
                }

                if (sb.Length != 0)
                {
                    sb.AppendLine();
                }

                sb.Append(effect.ScreenName);
                sb.Append(" ");
                if (effect.NegativeEffect)
                {
                    sb.Append("[FF0000]");
                }
                else
                {
                    sb.Append("[00FF00]");
                }

                sb.Append(effect.GetFormattedValue(GameController.CurrentPlayer, selectedEdict.Edict));

                sb.Append("[-] ");

                if (effectDuration == 1)
                {
                    sb.Append(StringDB.LOC[22]);
                }
                else
                {
                    sb.Append(String.Format(StringDB.LOC[23], effectDuration));
                }
            }

            if (sb.Length > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Temporary Effects Header"));
                effectsListPanel.AddItem(sb.ToString());
            }
        }
        
        private static void CreateCancellationEffectsDescription()
        {
            if (selectedEdict == null)
            {
                return;
            }

            var player = GameController.CurrentPlayer;
            // True when the selected edict comes from the issued list; the remaining-turns and
            // penalty notes below depend on it.
            var can = issuedItems.Contains(selectedEdict);
            var edict = selectedEdict.Edict;

            var sb = new System.Text.StringBuilder();
            // Unlike the permanent and temporary lists, cancellation effects are not filtered by
            // type, and a duration suffix is added only when their Turns is positive.
            foreach (var effect in edict.CancelEffects)
            {
                if (sb.Length != 0)
                {
                    sb.AppendLine();
                }

                var turns = effect.Turns;

                sb.Append(effect.ScreenName);
                sb.Append(" ");
                if (effect.NegativeEffect)
                {
                    sb.Append("[FF0000]");
                }
                else
                {
                    sb.Append("[00FF00]");
                }

                sb.Append(effect.GetFormattedValue(GameController.CurrentPlayer, edict));

                sb.Append("[-] ");

                if (turns > 0)
                {
                    if (turns == 1)
                    {
                        sb.Append(StringDB.LOC[22]);
                    }
                    else
                    {
                        sb.Append(String.Format(StringDB.LOC[23], turns));
                    }
                }
            }

            // Exactly one closing note is chosen, in this priority: cannot be cancelled at all; a
            // repeating edict (NumTurns above 0); an issued edict that CanCancel rejects; an
            // issued edict cancelled on its issue turn, which carries no penalty.
            if (!selectedEdict.Edict.MayBeCancellled && edict.NumTurns == 0)
            {
                sb.Append(TextManager.Translate("UI Edict can not be cancelled"));
            }
            else if (edict.NumTurns > 0)
            {
                if (can)
                {
                    // Turns left before a repeating edict can be cancelled. Example: issued on
                    // turn 4 with NumTurns 6 at current turn 7 gives 4 + 6 - 7 = 3.
                    var turns = (player.Edicts.GetTurnIssued(edict) + edict.NumTurns) - GameController.CurrentTurn;
                    sb.Append(TextManager.TranslateFormatted("UI Cannot cancel repeating", turns));
                }
                else
                {
                    sb.Append(TextManager.TranslateFormatted("UI Repeating Edict Turns", edict.NumTurns));
                }
            }
            else if (can && !player.Edicts.CanCancel(selectedEdict.Edict))
            {
                if (sb.Length != 0)
                {
                    sb.AppendLine();
                }

                sb.Append(TextManager.Translate("UI Edict has dependents"));

                // list the issued edicts that require this edict; they must be cancelled first
                foreach (var edict1 in player.Edicts.IssuedEdicts)
                {
                    if (edict1.Requirements.Exists(x => (x is RequireEdict && (x as RequireEdict).Item == selectedEdict.Edict)))
                    {
                        sb.AppendLine();
                        sb.Append(edict1.ScreenName);
                    }
                }
            }
            else if (can && GameController.CurrentTurn == GameController.CurrentPlayer.Edicts.GetTurnIssued(selectedEdict.Edict))
            {
                if (sb.Length != 0)
                {
                    sb.AppendLine();
                }

                sb.Append(TextManager.Translate("UI Can Cancel No Penalty"));
            }

            if (sb.Length > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Cancellation Effects Header"));
                effectsListPanel.AddItem(sb.ToString());
            }
        }

        private static void SetCostText(bool show)
        {
            // The cost label and gold sprite are hidden for issued edicts, and text is written
            // only while they are shown.
            NGUITools.SetActive(edictCost.gameObject, show);
            NGUITools.SetActive(edictCostSprite.gameObject, show);

            if (!show)
            {
                return;
            }

            if (selectedEdict == null)
            {
                edictCost.text = string.Empty;
            }
            else
            {
                edictCost.text = selectedEdict.Edict.Cost.ToString();
            }
        }

        private static void SetUpkeepText()
        {
            // Upkeep is shown for both issued and available edicts, and is blank when nothing is
            // selected.
            if (selectedEdict == null)
            {
                edictUpkeep.text = string.Empty;
            }
            else
            {
                edictUpkeep.text = selectedEdict.Edict.Upkeep.ToString();
            }
        }

        private static void SetEffectsText()
        {
            // Decides whether cost is shown and which turn the temporary effects count from.
            var issued = selectedEdict != null && issuedItems.Contains(selectedEdict);

            SetUpkeepText();

            if (issued)
            {
                SetCostText(false);
            }
            else
            {
                SetCostText(true);
            }

            // Cleared first, so each selection rebuilds the list from scratch. With nothing
            // selected, every Create method returns early and the list stays empty.
            effectsListPanel.Clear();

            if (issued)
            {
                // Counting from the turn of issue lets temporary effects show their remaining
                // duration.
                CreateTemporaryEffectsDescription(GameController.CurrentPlayer.Edicts.GetTurnIssued(selectedEdict.Edict));
            }
            else
            {
                CreateTemporaryEffectsDescription(GameController.CurrentTurn);
            }

            // Sections appear in this order: temporary, permanent, unlocked, cancelled and
            // cancellation effects. Each adds a header only when it has content.
            CreateConstantEffectsDescription();
            CreateUnlockedEdictsDescription();
            CreateCancelledEdictsDescription();
            CreateCancellationEffectsDescription();
            // Called once after all sections are added, so the list lays itself out with
            // everything in place.
            effectsListPanel.FinishContentUpdate();
        }

        #endregion       
    }
}
