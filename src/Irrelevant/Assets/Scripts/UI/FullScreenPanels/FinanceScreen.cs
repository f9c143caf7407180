/*
 * Drives the full-screen finance view: lazily built NGUI panels that list income and expense rows
 * for the selected tab, with a projected net and treasury. Start subscribes to
 * UIManager.ScreenOpening, and Open requests the Finance screen. The handler builds the panels on
 * first use, enables them, fills the list and loads the autospend slider. It disables them when
 * another screen opens while this one is shown. Tab changes refill the list through SetItems, and
 * slider moves issue an auto-spending order unless the code itself is setting the value.
 */
namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    using System.Collections.Generic;

    using Irrelevant.Assets.Scripts.CoreGame;
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
    using Irrelevant.Assets.Scripts.Data_Management;
    using Irrelevant.Assets.Scripts.UI.NGUI;
    using Irrelevant.Assets.Scripts.UnityUtils;

    using Custom.NGUI;

    using UnityEngine;

    internal static class FinanceScreen
    {
        /// <summary>
        /// Set once Initialize has loaded and wired the panels; later openings reuse them.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// True while the finance panels are shown. Open uses it to skip a repeat switch, and the
        /// screen handler disables panels only when this is set.
        /// </summary>
        private static bool open;
        /// <summary>
        /// Raised only while code assigns the slider value, so AutoSpendingSliderChangeHandler
        /// sends no order for that change.
        /// </summary>
        private static bool initializingControlValues;
        private static GameObject topPanel;
        private static GameObject centerPanel;
        private static GameObject autospendPanel;
        private static GameObject headerTemplate;
        private static GameObject itemTemplate;
        private static GameObject itemScrollPanel;
        private static UILabel incomeAmount;
        private static UILabel treasuryAmount;
        private static UISlider autoManageSpendingSlider;
        private static UITable listTable;
        private static TabSet tabs;
        private static UITabBase thisTurnTab;
        private static UITabBase lastTurnTab;
        private static UITabBase wholeGameTab;
        /// <summary>
        /// The tab whose data is listed. It is null until tabs_ActiveChanged first runs, and the
        /// screen handler uses that null to choose the initial tab.
        /// </summary>
        private static UITabBase activeTab;

        /// <summary>
        /// Reused section headers, allocated on the first SetItems call and kept afterwards; only
        /// their child rows are released and reallocated.
        /// </summary>
        private static FinanceScreenListItem incomeHeader;
        private static FinanceScreenListItem expensesHeader;

        /// <summary>
        /// Without this subscription UIManager_ScreenOpening never runs, so the screen would never
        /// initialize or fill.
        /// </summary>
        public static void Start()
        {
            LinkToEvents();
        }

        public static void Open()
        {
            // When the screen is already open nothing happens, including the HUD displays staying
            // as they are.
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.Finance);

                HUD.StackDisplay.Close();
                HUD.LeaderDisplay.Close();
            }
        }

        /// <summary>
        /// Each call adds another subscription, so calling it again after Start makes the handler
        /// run more than once per screen change.
        /// </summary>
        public static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        // -- FullScreen Panel Stuff --

        #region NGUI Full Screen Panel

        private static void Initialize()
        {
            // The order matters: FindComponents searches the loaded panels, TranslateText uses the
            // tabs found by CreateTabSet, and AddEventHandlers needs the slider.
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();

            initialized = true;
        }

        private static void LoadPrefabPanels()
        {
            var assetName = "UI/Panels/UI_FullScreenFinance/Panel_TopTitleFinance";
            // Three panels are attached at top, bottom and center anchors; the center one holds
            // the tabs, the totals and the scrolling list.
            topPanel = CreateHUD.LoadAndAttachPanel(assetName, CreateHUD.anchor_TC);

            assetName = "UI/Panels/UI_FullScreenFinance/Panel_BottomAutoSpend";
            autospendPanel = CreateHUD.LoadAndAttachPanel(assetName, CreateHUD.anchor_BC);

            // Load Center panels
            assetName = "UI/Panels/UI_FullScreenFinance/Panel_CenterFinanceMain";
            centerPanel = CreateHUD.LoadAndAttachPanel(assetName, CreateHUD.anchor_CC);

            // Load templates
            assetName = "UI/Panels/UI_FullScreenFinance_Template/Panel_FinanceTopSegment";
            // Templates are loaded separately, and only the named child is kept as the source for
            // header and row clones.
            var template = CreateHUD.LoadTemplatePanel(assetName);
            headerTemplate = ObjectHelper.GetChildByName(template, "Dummy DetailsTopSegment", true);

            assetName = "UI/Panels/UI_FullScreenFinance_Template/Panel_FinanceBottomSegment";
            var template2 = CreateHUD.LoadTemplatePanel(assetName);
            itemTemplate = ObjectHelper.GetChildByName(template2, "Dummy DetailsBottomSegment", true);
        }

        private static void FindComponents()
        {
            CreateTabSet();
            itemScrollPanel = ObjectHelper.GetChildByName(centerPanel, "Item Scroll Panel", true);
            // Destroys whatever sits directly under the scroll panel before any rows are placed
            // there.
            ClearItemPanel(true);
            listTable = ObjectHelper.GetComponentInChild<UITable>(itemScrollPanel, "Table", true);

            // If no child named Table with a UITable is found, one is added in code as a single
            // downward column kept within the panel.
            if (listTable == null)
            {
                listTable = NGUITools.AddChild<UITable>(itemScrollPanel);
                listTable.columns = 1;
                listTable.direction = UITable.Direction.Down;
                listTable.keepWithinPanel = true;
            }

            incomeAmount = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Income_Amount)", true);
            treasuryAmount = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Projected_Treasury_Amount)", true);
            autoManageSpendingSlider = ObjectHelper.GetComponentInChild<UISlider>(autospendPanel, "Sprite (Balance)", true);

            OETooltip.AddSimpleToolTipToObject(autoManageSpendingSlider.gameObject, "TT Autospend Slider");
        }

        private static void TranslateText()
        {
            var label = ObjectHelper.GetComponentInChild<UILabel>(topPanel, "Label (Finance)", true);
            label.text = TextManager.Translate("UI Finance Screen Title");

            label = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Income)", true);
            label.text = TextManager.Translate("UI Projected Income");

            label = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Projected_Treasury)", true);
            label.text = TextManager.Translate("UI Projected Treasury");

            label = ObjectHelper.GetComponentInChild<UILabel>(thisTurnTab.gameObject, "Label (CurrentTurn)", false);
            label.text = TextManager.Translate("UI Finance This Turn");

            label = ObjectHelper.GetComponentInChild<UILabel>(lastTurnTab.gameObject, "Label (NextTurn)", false);
            label.text = TextManager.Translate("UI Finance Last Turn");

            label = ObjectHelper.GetComponentInChild<UILabel>(wholeGameTab.gameObject, "Label (Total)", false);
            label.text = TextManager.Translate("UI Finance Whole Game");

            label = ObjectHelper.GetComponentInChild<UILabel>(autospendPanel, "Label (None)", true);
            label.text = TextManager.Translate("UI Autospend Minimum");

            label = ObjectHelper.GetComponentInChild<UILabel>(autospendPanel, "Label (All)", true);
            label.text = TextManager.Translate("UI Autospend Maximum");

            label = ObjectHelper.GetComponentInChild<UILabel>(autospendPanel, "Label (Automate)", true);
            label.text = TextManager.Translate("UI Autospend Slider Label");
        }

        private static void CreateTabSet()
        {
            // A fresh TabSet whose ActiveChanged handler is the path by which choosing a tab
            // refills the list.
            tabs = new TabSet();
            tabs.ActiveChanged += tabs_ActiveChanged;
            activeTab = null;

            thisTurnTab = ObjectHelper.GetComponentInChild<UIColorTab>(centerPanel, "Tab CurrentTurn", true);
            lastTurnTab = ObjectHelper.GetComponentInChild<UIColorTab>(centerPanel, "Tab NextTurn", true);
            wholeGameTab = ObjectHelper.GetComponentInChild<UIColorTab>(centerPanel, "Tab Total", true);

            // The list contents are not tied to the tabs here; SetItems chooses data by comparing
            // activeTab with these three fields.
            tabs.AddTab(thisTurnTab, null);
            tabs.AddTab(lastTurnTab, null);
            tabs.AddTab(wholeGameTab, null);
        }

        private static void AddEventHandlers()
        {
            autoManageSpendingSlider.onChange.Add(new EventDelegate(AutoSpendingSliderChangeHandler));
        }

        /// <summary>
        /// Runs on every screen change with the screen being opened, whether or not it is Finance.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.Finance)
            {
                // Initialize logic.
                if (!initialized)
                {
                    // Runs once, on the first Finance opening.
                    Initialize();
                }

                // Activate this screens prefab and associated components
                EnablePanels(true);

                // Setup dynamic parts of the panel.
                if (activeTab == null)
                {
                    // activeTab is assigned only in tabs_ActiveChanged, so the list for this first
                    // tab is filled through that handler.
                    tabs.SetActiveTab(thisTurnTab);
                }
                else
                {
                    // Later openings refill the tab already chosen, so the figures follow the
                    // current player state.
                    SetItems();
                }

                // set the autospending slider value
                initializingControlValues = true;
                // The flag around this assignment keeps the slider's onChange from sending the
                // loaded value back as a new order.
                autoManageSpendingSlider.value = GameController.CurrentPlayer.Automation.AutomanageSpending;
                initializingControlValues = false;

                // Set the background picture
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Financial_01");

                open = true;
            }
            else if (open)
            {
                // Disable this screens prefab and associated components
                EnablePanels(false);

                // Leaving the screen only hides the panels; activeTab and the headers persist for
                // the next opening.
                open = false;
            }
        }

        private static void tabs_ActiveChanged()
        {
            // Keeps activeTab in step with the TabSet before refilling, since SetItems picks its
            // data by comparing it.
            activeTab = tabs.ActiveTab;
            SetItems();
        }

        private static void AutoSpendingSliderChangeHandler()
        {
            if (initializingControlValues)
            {
                return;
            }

            // The slider value reaches the player as an auto-spending order; it is not written to
            // the player here.
            Orders.OrderPlayerAutoSpending(GameController.CurrentPlayer, autoManageSpendingSlider.value);
        }

        #endregion

    // -- Related to displayed parts of finance planner --

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(autospendPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
        }

        private static void SetItems()
        {
            // Releases only the rows; the two headers stay allocated.
            ReleaseItems();
            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            var player = GameController.CurrentPlayer;

            // Income for this turn plus diplomacy payments owed to the player. It is built for
            // every tab, because the totals below always use it.
            var myIncomeSummary = new IncomeSummary(player.IncomeThisTurn);
            myIncomeSummary.Add(IncomeSummary.Source.Diplomacy, player.Relations.GetTotalPaymentsOwedToUs());
            // Last turn and whole game use stored summaries; any other tab, including this turn,
            // gets a projection.
            if (activeTab == lastTurnTab)
            {
                // On turn 1 there is no previous turn, so both sections are filled from newly
                // created, empty summaries.
                if (GameController.CurrentTurn == 1)
                {
                    // No finance for last turn.
                    SetItems(new IncomeSummary(), new ExpenseSummary());
                }
                else
                {
                    SetItems(player.IncomeLastTurn, player.ExpensesLastTurn);
                }
            }
            else if (activeTab == wholeGameTab)
            {
                SetItems(player.IncomeInWholeGame, player.ExpensesInWholeGame);
            }
            else
            {
                // This turn's expenses start from those already recorded and add upkeep, edicts
                // and regular diplomatic payments. Court and corruption are added only when the
                // royal court is used.
                var expensesThisTurn = new ExpenseSummary(player.ExpensesThisTurn);
                int totalLandUpkeep, totalNavalUpkeep;
                player.GetArmyUpkeep(out totalLandUpkeep, out totalNavalUpkeep, true);
                expensesThisTurn.Add(ExpenseSummary.Category.ArmyUpkeep, totalLandUpkeep);
                expensesThisTurn.Add(ExpenseSummary.Category.NavalUpkeep, totalNavalUpkeep);
                expensesThisTurn.Add(ExpenseSummary.Category.FacilitiesUpkeep, player.GetBuildingsUpkeep());
                expensesThisTurn.Add(ExpenseSummary.Category.Edicts, player.Edicts.GetCostOfEdicts());
                expensesThisTurn.Add(ExpenseSummary.Category.Diplomacy, player.Relations.GetTotalRegularPaymentsWeOwe());
                if (GameData.Current.UseRoyalCourt)
                {
                    var courtUpkeep = CharacterHelper.GetCourtUpkeep(player);
                    expensesThisTurn.Add(ExpenseSummary.Category.Court, courtUpkeep);
                    var corruptCost = player.GovernmentEffects.GetTotalCorruptionCost();
                    expensesThisTurn.Add(ExpenseSummary.Category.Corruption, corruptCost);
                }

                SetItems(myIncomeSummary, expensesThisTurn);
            }

            // The rows are laid out after all are allocated, and the scroll view is reset again
            // now that the content has changed.
            listTable.Reposition();

            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            // The projected totals do not depend on the selected tab: they always use this turn's
            // income summary and the current upkeep figures.
            int income = myIncomeSummary.Total;
            int totalUnitUprkeep, totalShips;
            // Army upkeep here is the return value of a call with false as the last argument; its
            // out values are unused.
            int autoDecidedExpense = player.GetArmyUpkeep(out totalUnitUprkeep, out totalShips, false);
            int expenses = player.GetBuildingsUpkeep()
                            + autoDecidedExpense
                            + player.Edicts.GetCostOfEdicts()
                            + player.Relations.GetTotalRegularPaymentsWeOwe();
            if (GameData.Current.UseRoyalCourt)
            {
                expenses += CharacterHelper.GetCourtUpkeep(player);
                expenses += player.GovernmentEffects.GetTotalCorruptionCost();
            }

            // Example: income 120, expenses 80 and Money 500 give net 40 and treasury 540; a
            // negative net lowers the shown treasury.
            int net = income - expenses;
            int treasury = player.Money + net;

            // Update total finance display
            treasuryAmount.text = treasury.ToString();
            // The income label shows the net result, not the gross income.
            incomeAmount.text = net.ToString();
        }

        private static void SetItems(IncomeSummary incomeSummary, ExpenseSummary expenseSummary)
        {
            // Each header is created once and reused; each call only updates its title and total.
            if (incomeHeader == null)
            {
                incomeHeader = FinanceScreenListItem.Allocate(headerTemplate, listTable);
            }

            incomeHeader.SetItemDetails(TextManager.Translate("UI Finance Income"), incomeSummary.Total);

            if (expensesHeader == null)
            {
                expensesHeader = FinanceScreenListItem.Allocate(headerTemplate, listTable);
            }

            expensesHeader.SetItemDetails(TextManager.Translate("UI Finance Expenses"), expenseSummary.Total);

            // Every category row is added even when its amount is zero, so the income section
            // always has nine rows.
            AddItem(incomeHeader, "UI Finance Agriculture", incomeSummary.GetTotal(IncomeSummary.Source.Agriculture));
            AddItem(incomeHeader, "UI Finance Other Tax", incomeSummary.GetTotal(IncomeSummary.Source.Tax));
            AddItem(incomeHeader, "UI Finance Trade", incomeSummary.GetTotal(IncomeSummary.Source.Trade));
            AddItem(incomeHeader, "UI Finance Resources", incomeSummary.GetTotal(IncomeSummary.Source.Resources));
            AddItem(incomeHeader, "UI Finance Mining", incomeSummary.GetTotal(IncomeSummary.Source.Mining));
            AddItem(incomeHeader, "UI Finance Diplomacy Income", incomeSummary.GetTotal(IncomeSummary.Source.Diplomacy));
            AddItem(incomeHeader, "UI Finance Loot", incomeSummary.GetTotal(IncomeSummary.Source.Loot));
            AddItem(incomeHeader, "UI Finance Personal", incomeSummary.GetTotal(IncomeSummary.Source.Basic));
            // Unknown and Starting income share one row, summed.
            AddItem(incomeHeader, "UI Finance Misc Income", incomeSummary.GetTotal(IncomeSummary.Source.Unknown) + incomeSummary.GetTotal(IncomeSummary.Source.Starting));
            // The expense section has nine rows, or eleven when the royal court adds its court and
            // corruption rows.
            AddItem(expensesHeader, "UI Finance Army Upkeep", expenseSummary.GetTotal(ExpenseSummary.Category.ArmyUpkeep));
            AddItem(expensesHeader, "UI Finance Naval Upkeep", expenseSummary.GetTotal(ExpenseSummary.Category.NavalUpkeep));
            AddItem(expensesHeader, "UI Finance Building Upkeep", expenseSummary.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep));
            AddItem(expensesHeader, "UI Finance Edicts", expenseSummary.GetTotal(ExpenseSummary.Category.Edicts));
            AddItem(expensesHeader, "UI Finance Recruitment", expenseSummary.GetTotal(ExpenseSummary.Category.LandUnitProduction));
            AddItem(expensesHeader, "UI Finance Naval Construction", expenseSummary.GetTotal(ExpenseSummary.Category.NavalProduction));
            AddItem(expensesHeader, "UI Finance Construction", expenseSummary.GetTotal(ExpenseSummary.Category.Construction));
            AddItem(expensesHeader, "UI Finance Diplomacy Expenses", expenseSummary.GetTotal(ExpenseSummary.Category.Diplomacy));
            if (GameData.Current.UseRoyalCourt)
            {
                AddItem(expensesHeader, "UI Finance Court Upkeep", expenseSummary.GetTotal(ExpenseSummary.Category.Court));
                AddItem(expensesHeader, "UI Finance Corruption", expenseSummary.GetTotal(ExpenseSummary.Category.Corruption));
            }

            AddItem(expensesHeader, "UI Finance Misc Expenses", expenseSummary.GetTotal(ExpenseSummary.Category.Unknown));
        }

        private static void AddItem(FinanceScreenListItem header, string untranslatedLabel, int amount)
        {
            // A new row is allocated on every call and attached under its header; the next
            // SetItems frees it through ReleaseItems and ReleaseChildren.
            FinanceScreenListItem item = FinanceScreenListItem.Allocate(itemTemplate, listTable);
            item.SetItemDetails(TextManager.Translate(untranslatedLabel), amount);
            header.AddItem(item);
        }

        /// <summary>
        /// Clears all items directly in the panel.
        /// </summary>
        /// <param name="destroyClearedItems">if set to <c>true</c> destroy cleared items anyway.</param>
        private static void ClearItemPanel(bool destroyClearedItems)
        {
            List<GameObject> itemsToClear = new List<GameObject>();

            // Collect all children to move them later.
            // This must be stored in a seperate list in order to call GameObject.destroy without causing
            // collection modified exceptions.
            foreach (Transform panelPosition in itemScrollPanel.transform)
            {
                itemsToClear.Add(panelPosition.gameObject);
            }

            // Move them out of the scroll panel
            foreach (var item in itemsToClear)
            {
                // Destroy takes effect only at the end of the frame, so detaching first removes
                // the child from the panel at once in both branches.
                item.SetActive(false);
                item.transform.parent = null;

                if (destroyClearedItems)
                {
                    GameObject.Destroy(item);
                }
                else
                {
                    NGUITools.SetActive(item, false);
                }
            }
        }

        private static void ReleaseItems()
        {
            if (incomeHeader == null)
            {
                // Not created yet.
                return;
            }

            // Checking only incomeHeader is enough, because both headers are allocated together in
            // the same SetItems call.
            incomeHeader.ReleaseChildren();
            expensesHeader.ReleaseChildren();
        }

        /// <summary>
        /// The row or header type for this screen: an ExpandableListItem with a name label and an
        /// amount label.
        /// </summary>
        private class FinanceScreenListItem : ExpandableListItem
        {
            private UILabel nameLabel;
            private UILabel amountLabel;

            /// <summary>
            /// Cached, so every Allocate passes the same delegate instance to AllocateInternal.
            /// </summary>
            private static CreateScriptDelegate createScript = null;

            public static new FinanceScreenListItem Allocate(GameObject template, UITable table)
            {
                if (createScript == null)
                {
                    createScript = CreateScript;
                }

                // The as cast yields null if AllocateInternal returns an item of another type.
                return AllocateInternal(template, table, createScript) as FinanceScreenListItem;
            }

            public void SetItemDetails(string labelText, int amount)
            {
                nameLabel.text = labelText;
                // The amount is shown as a plain integer from ToString, with no added formatting.
                amountLabel.text = amount.ToString();
            }

            protected override void InitComponents()
            {
                base.InitComponents();
            }

            protected override void FindComponents()
            {
                base.FindComponents();
                // Runs after the base lookup; both child names must exist in the header and row
                // templates.
                this.nameLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Label Text", true);
                this.amountLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Label Financial", true);
            }

            private static ExpandableListItem CreateScript(GameObject go)
            {
                // Passed to AllocateInternal as the way to attach this component to a new clone.
                return go.AddComponent<FinanceScreenListItem>();
            }
        }
    }
}
