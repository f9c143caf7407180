/*
 * Runs the settlement recruitment screen. It lists the units a settlement can raise, grouped into
 * pool rows, and shows the units already standing where new recruits will appear. It also lets the
 * player recruit, cancel or inspect unit types. All state is static and shared by one component
 * instance. Start must run once before Open or OpenForExternalRecruitment; each open rebuilds the
 * pool rows, picks the target square and refreshes availability, and recruit and cancel then call
 * OpenRecruitmentLocation again to redraw. Selecting a card opens an inline description between
 * rows: CityPanelAnimator reports its reveal progress through PostionPoolsAndDescription and
 * DescriptionPanelClosed, while Update eases the description height toward its target and re-clips
 * it every frame.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

using Custom.NGUI;

using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using static Irrelevant.Assets.Scripts.Models.SettlementDescription;
using Irrelevant.Assets.Scripts.Sound;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Keeps every field static; the single instance made in Start exists so Unity calls Update,
    /// and EnablePanels toggles its enabled flag to stop the per-frame animation while the screen
    /// is closed.
    /// </summary>
    class Recruitment : MonoBehaviour
    {
        //
        // Private members
        //

        private static bool initialized = false;

        #region Hierarchy Switches

        /// <summary>
        /// Component added to CreateHUD.anchor_CC in Start; EnablePanels dereferences it, so
        /// opening or closing before Start has run would fail.
        /// </summary>
        private static Recruitment Instance = null;

        #endregion

        #region GameObjects

        /// <summary>
        /// Holds the exit button, the location label and arrows, the gate message and the eight
        /// slots for existing units; its UIPanel depth is shifted by PromotePanelDepthToModel.
        /// </summary>
        private static UnityEngine.GameObject centralPanel;
        private static UnityEngine.GameObject infoPanel;
        /// <summary>
        /// Page shown by the recruit tab; it contains the scroll panel that every pool row and the
        /// inline description are parented to.
        /// </summary>
        private static UnityEngine.GameObject recruitPanel;

        // Templates
        private static UnityEngine.GameObject rpTemplate;
        /// <summary>
        /// Row templates: rpTemplate builds the smaller rows and rp2Template the larger ones, and a
        /// row's slot count comes from the number of blank slot sprites its template contains.
        /// </summary>
        private static UnityEngine.GameObject rp2Template;
        /// <summary>
        /// Loaded template whose named child becomes iDescriptionAnimator, the inline description
        /// shown beneath the selected pool row.
        /// </summary>
        private static UnityEngine.GameObject iDescriptionTemplate;

        // Objects within components
        private static UnityEngine.GameObject iDescriptionAnimator;
        /// <summary>
        /// Scroll view parenting the pool rows and scrollPanel2; its clip region at load time is
        /// cached in clippedArea and used as the visible window for push-up and clipping maths.
        /// </summary>
        private static UnityEngine.GameObject recruitScrollPanel;
        /// <summary>
        /// Reparented under recruitScrollPanel in FindComponents; its own clip region is rewritten
        /// every frame by SetDescriptionPanelClipArea so the description appears to unroll from the
        /// row above it.
        /// </summary>
        private static UnityEngine.GameObject scrollPanel2;
        private static UnityEngine.GameObject recruitHolder;

        #endregion

        #region Component Script References

        /// <summary>
        /// Animator on the scroll panel; its Open and Close drive the reveal offset and report back
        /// through the two callbacks registered in AddComponents.
        /// </summary>
        private static CityPanelAnimator IDPanelAnimatorInstance;

        private static UILabel recLocationLabel;
        /// <summary>
        /// Shows a translated reason when new units cannot leave the recruitment square; an empty
        /// text means nothing blocks them.
        /// </summary>
        private static UILabel gateMessageLabel;

        /// <summary>
        /// Cycle through the settlement's recruitment locations; both buttons share
        /// ChangeLocationButtonHandler, which tells them apart by the sender object.
        /// </summary>
        private static UIButton changeLocationLeft;
        private static UIButton changeLocationRight;

        #endregion

        #region Constants and Sizing Values

        /// <summary>
        /// Local y of the description border sprite inside its template; subtracting it when
        /// placing the description lines its top up with the bottom of the selected row.
        /// </summary>
        private static float iDescriptionBaseOffset = 0f;
        /// <summary>
        /// Current animated height of the description; Update steps it by 10 toward
        /// IDescriptionTargetHeight.
        /// </summary>
        private static float IDescriptionHeight;
        /// <summary>
        /// Base height for the pool whose description is open: the minimum height plus the extra
        /// text height needed by that pool's longest description.
        /// </summary>
        private static float IDescriptionHeightForPool;
        /// <summary>
        /// Border sprite height captured at load, the floor for IDescriptionHeightForPool.
        /// </summary>
        private static float IDDescriptionMinHeight;
        /// <summary>
        /// Height the animation converges on: the pool height, plus advanceDetailsPanelHeight while
        /// advanced details are open.
        /// </summary>
        private static float IDescriptionTargetHeight;

        /// <summary>
        /// Local y of the first pool row; rows are stacked downward from here by their Size.y.
        /// </summary>
        private static float scrollPanelTop = 240.0f;
        /// <summary>
        /// Last reveal offset passed to PostionPoolsAndDescription; used to detect growth and to
        /// shrink the visible clip.
        /// </summary>
        private static float IDPanelOffset;
        /// <summary>
        /// Local y of the bottom of the row holding the description, which is the description's top
        /// edge.
        /// </summary>
        private static float IDPanelTop; 

        /// <summary>
        /// Scroll panel clip as (centre x, centre y, width, height), read once at load.
        /// </summary>
        private static UnityEngine.Vector4 clippedArea;
        /// <summary>
        /// Square that land units are recruited into; when it equals the settlement square,
        /// recruits go to the garrison.
        /// </summary>
        private static SPos currentRecruitmentHex;
        /// <summary>
        /// Square for naval units; an X of -1 marks that none exists.
        /// </summary>
        private static SPos navalRecruitmentHex;

        #endregion

        #region Data

        /// <summary>
        /// Selected card as an index into activePools, not into SettlementRules.RecruitmentPools,
        /// plus the type slot; both are -1 when nothing is selected.
        /// </summary>
        private static int selectedPoolIndex = -1;
        private static int selectedTypeIndex = -1;

        #endregion

        #region Certain Text Labels

        /// <summary>
        /// Index into the settlement description's RecruitmentLocations; kept between opens so
        /// Open(false) returns to the same location, and it must stay valid for the current
        /// settlement.
        /// </summary>
        private static int recLocationIndex; 

        private static UILabel labelAttack;
        private static UILabel labelArmour;
        private static UILabel labelDefense;
        private static UILabel labelMissile;
        private static UILabel labelMorale;
        private static UILabel labelMovement;
        private static UILabel labelCost;
        private static UILabel labelUpkeep;
        private static UILabel labelDescription;
        private static UILabel labelUnitType;

        /// <summary>
        /// Description label height from the template; shorter descriptions never shrink the panel
        /// below it.
        /// </summary>
        private static int originalDescriptionTextHeight; 
        
        #endregion
        
        #region UI Control

        // Recruit Pool Description

        private static int currentIDescriptionPool;
        /// <summary>
        /// Row (activePools index) and type the description currently shows, -1 when closed;
        /// RecruitButtonHandler acts on these rather than on the selection fields.
        /// </summary>
        private static int currentIDescriptionType;

        /// <summary>
        /// Pending target while the description closes; DescriptionPanelClosed reopens for it, or
        /// hides the panel when it is -1.
        /// </summary>
        private static int nextIDescriptionPool;
        private static int nextIDescriptionType;

        private static UIButton recruitButton;
        private static UIButton advancedDetailsButton; 

        /// <summary>
        /// Gates Update's animation and clipping; set by OpenInlineDescription and cleared when the
        /// panel finishes closing or EnablePanels runs.
        /// </summary>
        private static bool IDActive = false;
        #endregion

        #region Helpers

        private static UISprite IDPanelBorderSprite;
        /// <summary>
        /// Template border height that the pool-specific text growth is added to.
        /// </summary>
        private static int originalIDBorderHeight;

        #endregion

        /// <summary>
        /// Slot counts of the two row templates, taken from the first instance of each;
        /// ClearRecruitmentPools compares NumSlots with smallPoolSize to return a row to the
        /// matching free list.
        /// </summary>
        private static int smallPoolSize;
        private static int largePoolSize;

        /// <summary>
        /// Free lists of hidden rows; rows are reused between opens rather than destroyed.
        /// </summary>
        private static List<RecruitPoolUI> smallPools = new List<RecruitPoolUI>();
        private static List<RecruitPoolUI> largePools = new List<RecruitPoolUI>();
        /// <summary>
        /// Rows on screen, in top-to-bottom order; selection indices, description indices and the
        /// index given to RecruitUnit(int, int) all refer to this list.
        /// </summary>
        private static List<RecruitPoolUI> activePools = new List<RecruitPoolUI>(); 

        /// <summary>
        /// Eight slots for units already in the recruitment square; the array length bounds how
        /// many units ShowExistingUnitsInHex can display.
        /// </summary>
        private static UnitCard[] recruitedUnitCards = new UnitCard[8];
        private static UnityEngine.GameObject[] recruitedCardDummies = new UnityEngine.GameObject[8];
        private static UnityEngine.GameObject[] recruitedBlanks = new UnityEngine.GameObject[8];

        private static TabSet tabs;
        private static UITabBase activeTab = null;
        /// <summary>
        /// Open and OpenForExternalRecruitment restore this tab when it is set, otherwise they
        /// select recruitTab.
        /// </summary>
        private static UITabBase lastActiveTab = null;

        private static UITabBase recruitTab;

        /// <summary>
        /// Whether the shared UnitDetailsPanel hangs below the description; every open resets it to
        /// false.
        /// </summary>
        private static bool advancedDetailsOpen = false;
        /// <summary>
        /// Tallest details height among the open row's types, so switching types within a row does
        /// not resize the panel.
        /// </summary>
        private static int advanceDetailsPanelHeight = 0; 

        // For use when adding to existing stacks
        private static bool openendForStackRecruitment = false;
        /// <summary>
        /// Player who receives recruits and whose money and stacks are checked: the settlement
        /// owner in normal mode, the stack's player in stack mode. When it differs from the owner,
        /// pool counts are halved.
        /// </summary>
        private static Player newUnitOwner; 

        //
        // Initialization 
        //

        public static void Start()
        {
            // Guard makes repeated calls no-ops, so prefabs, card slots and rows are created only
            // once.
            if (initialized)
                return;
            else
            {
                // Order matters: LoadPanelPrefabs finds the controls LinkupControls subscribes to
                // and the holder CreateRecruitedCardDummies fills, InitRecruitmentPools needs the
                // row templates, and AddTooltips needs labels found during loading.
                LoadPanelPrefabs();
                LinkupControls();

                CreateRecruitedCardDummies();

                InitRecruitmentPools();

                CreateTabSet();

                AddTooltips();
  
                // Added last; the component contributes only Update, everything else being static.
                Instance = CreateHUD.anchor_CC.AddComponent<Recruitment>(); 

                initialized = true;
            }
        }

        /// <summary>
        /// Loads the three centre panels under anchor_CC and the three templates, places the tab
        /// pages at z -1 in front of the central panel at 0, then resolves child controls so later
        /// setup steps can rely on them.
        /// </summary>
        private static void LoadPanelPrefabs()
        {
            string centralPanelGrp = "UI/Panels/UI_Settlement_Management/Panel_CenterUnitPanel";
            centralPanel = CreateHUD.LoadAndAttachPanel(centralPanelGrp, CreateHUD.anchor_CC);
            centralPanel.SetLocalZ(0);

            string recruitPanelGrp = "UI/Panels/UI_Settlement_Management/Panel_CenterUnitTabRecruit";
            recruitPanel = CreateHUD.LoadAndAttachPanel(recruitPanelGrp, CreateHUD.anchor_CC);
            recruitPanel.SetLocalZ(-1);

            string infoPanelGrp = "UI/Panels/UI_Settlement_Management/Panel_CenterUnitTabDetails";
            infoPanel = CreateHUD.LoadAndAttachPanel(infoPanelGrp, CreateHUD.anchor_CC);
            infoPanel.SetLocalZ(-1);
  
            // Templates for pooled stuff
            string rpTemplatePanel = "UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentSegment";
            var templatePanel = CreateHUD.LoadTemplatePanel(rpTemplatePanel);
            // Only the named child of each loaded template panel is kept as the row template.
            rpTemplate = templatePanel.GetChildByName("Dummy TopRecruitmentSegment", false);

            string rp2TemplatePanel = "UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentx2Segment";
            var templatePanel2 = CreateHUD.LoadTemplatePanel(rp2TemplatePanel);
            rp2Template = templatePanel2.GetChildByName("Dummy TopRecruitmentx2Segment", false);

            string iDescriptionPanel = "UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentInfoSegment";
            iDescriptionTemplate = CreateHUD.LoadTemplatePanel(iDescriptionPanel);

            // FindComponents must come before AddComponents because the animator is added to the
            // scroll panel it locates.
            FindComponents();
            AddComponents();
            GetSizes(); 
        }

        /// <summary>
        /// Attaches the animator to the scroll panel and registers the reposition callback, which
        /// receives the current reveal offset, and the closed callback.
        /// </summary>
        private static void AddComponents()
        {
            // Panel animators
            var panelController = recruitScrollPanel.AddComponent<CityPanelAnimator>();
            IDPanelAnimatorInstance = panelController;
            panelController.SetCallback(PostionPoolsAndDescription, DescriptionPanelClosed);
        }

        /// <summary>
        /// Shows or hides the central panel and in both cases hides the description, so a reopen
        /// starts with it collapsed; disabling the component stops Update, and clearing the active
        /// tab on close hides the tab page.
        /// </summary>
        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(centralPanel, toggle);
            NGUITools.SetActive(iDescriptionAnimator, false);

            IDActive = false; 

            Instance.enabled = toggle; 

            if (!toggle)
                tabs.SetActiveTab(null);
        }

        /// <summary>
        /// Resolves named children from the loaded prefabs, so the names must match the prefab
        /// hierarchy exactly. It also reparents scrollPanel2 and the description so they scroll
        /// together with the pool rows.
        /// </summary>
        private static void FindComponents()
        {
            var b = centralPanel.GetComponentInChild<UIButton>("Button Exit", true);
            // The shared close behaviour is applied to the exit button, and
            // DirectCloseButtonHandler adds the stack-mode close on top of it.
            CityCommon.SetAsCloseCenterPanelButton(b);

            EventListenerEx.Get(b.gameObject).onClick += new UIEventListener.VoidDelegate(DirectCloseButtonHandler);

            recruitScrollPanel = recruitPanel.GetChildByName("Scroll Panel", true);
            List<GameObject> pools = recruitScrollPanel.GetListOfChildren(false);

            var uiPanel = recruitScrollPanel.GetComponent<UIPanel>();
            // The clip is read once here, so later clip maths assume the scroll panel keeps this
            // size.
            clippedArea = uiPanel.finalClipRegion;

            recruitHolder = centralPanel.GetChildByName("UnitCardHolder", true);

            scrollPanel2 = recruitPanel.GetChildByName("Scroll Panel 2", true);
            // Parenting scrollPanel2 under the scroll view makes the description move with
            // scrolling while keeping a clip panel of its own.
            scrollPanel2.transform.parent = recruitScrollPanel.transform;
            scrollPanel2.transform.localScale = Vector3.one;
            scrollPanel2.SetLocalZ(1); 

            iDescriptionAnimator = iDescriptionTemplate.GetChildByName("Dummy TopRecruitmentInfoSegment", false);
            iDescriptionAnimator.transform.parent = scrollPanel2.transform;
            iDescriptionAnimator.transform.localScale = Vector3.one;

            IDPanelBorderSprite = iDescriptionAnimator.GetComponentInChild<UISprite>("SlicedSprite (G_SlicedScrollPosition)", true);
            originalIDBorderHeight = IDPanelBorderSprite.height;

            // The base offset and all three starting heights come from the border sprite, so the
            // description starts at its template height.
            iDescriptionBaseOffset = IDPanelBorderSprite.transform.localPosition.y;
            IDDescriptionMinHeight = IDPanelBorderSprite.height;
            IDescriptionHeight = IDPanelBorderSprite.height;
            IDescriptionHeightForPool = IDPanelBorderSprite.height;         // Change this when we close it for a given pool

            labelArmour = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Armour", true);
            labelAttack = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Attack", true);
            labelMissile = iDescriptionAnimator.GetComponentInChild<UILabel>("Label MissleStrenght", true);
            labelDefense = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Defense", true);
            labelMorale = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Morale", true);
            labelMovement = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Movement", true);
            labelCost = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Cost", false);
            labelUpkeep = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Upkeep", false);
            labelDescription = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Unit Description", false);
            // Captured before any text is assigned, so growth is measured against the template.
            originalDescriptionTextHeight = labelDescription.height;
            labelUnitType = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Unit Type", false);
            recruitButton = iDescriptionAnimator.GetComponentInChild<UIButton>("Image Button BuildUnit", true);
            advancedDetailsButton = iDescriptionAnimator.GetComponentInChild<UIButton>("Image Button AdvancedDetails", true);

            // Labels get a higher depth than sprites so the text draws over the description
            // background.
            iDescriptionAnimator.SetDepths<UISprite>(6);
            iDescriptionAnimator.SetDepths<UILabel>(7); 

            recLocationLabel = centralPanel.GetComponentInChild<UILabel>("Label RecruitmentLocation", true);
            changeLocationLeft = centralPanel.GetComponentInChild<UIButton>("Image Button CycleRecruitmentLeft", true);
            changeLocationRight = centralPanel.GetComponentInChild<UIButton>("Image Button CycleRecruitmentRight", true);

            gateMessageLabel = centralPanel.GetComponentInChild<UILabel>("Label Gate Blocked", true);

            // The recruit button caption comes from the translation table rather than from the
            // prefab.
            UILabel recruitLabel = recruitButton.gameObject.GetComponentInChild<UILabel>(false);
            recruitLabel.text = TextManager.Translate("UI Recruit");
        }

        private static void GetSizes()
        { }

        /// <summary>
        /// Both arrows share one handler; the recruit and advanced-details buttons act on the
        /// description's current state.
        /// </summary>
        private static void LinkupControls()
        {
            EventListenerEx.Get(changeLocationLeft.gameObject).onClick += new UIEventListener.VoidDelegate(ChangeLocationButtonHandler);
            EventListenerEx.Get(changeLocationRight.gameObject).onClick += new UIEventListener.VoidDelegate(ChangeLocationButtonHandler);

            EventListenerEx.Get(recruitButton.gameObject).onClick += new UIEventListener.VoidDelegate(RecruitButtonHandler);
            EventListenerEx.Get(advancedDetailsButton.gameObject).onClick += new UIEventListener.VoidDelegate(AdvancedDetailsButtonHandler);
        }

        /// <summary>
        /// Colliders are added so the label and icon objects can receive the hover that shows their
        /// tooltip.
        /// </summary>
        private static void AddTooltips()
        {
            changeLocationLeft.gameObject.AddSimpleToolTipToObject("TT Change Recruitment Location");
            changeLocationRight.gameObject.AddSimpleToolTipToObject("TT Change Recruitment Location");

            labelCost.gameObject.AddCollider(false);
            labelCost.AddSimpleToolTipToLabel("TT Cost To Recruit");
            labelUpkeep.gameObject.AddCollider(false);
            labelUpkeep.AddSimpleToolTipToLabel("TT Upkeep");

            var moneyIcon = iDescriptionAnimator.GetChildByName("Sprite (Icon Cost)", false);
            moneyIcon.AddCollider(false);
            moneyIcon.AddSimpleToolTipToObject("TT Cost To Recruit");

            var upkeepIcon = iDescriptionAnimator.GetChildByName("Sprite (Icon Upkeep)", false);
            upkeepIcon.AddCollider(false);
            upkeepIcon.AddSimpleToolTipToObject("TT Upkeep");
        }

        //
        // Open and Close
        //

        public static void Open(bool freshOpen)
        {
            // Normal mode: recruits go to the settlement owner and the location arrows are active.
            openendForStackRecruitment = false;

            newUnitOwner = CityCommon.CurrentSettlement.Owner;
            // Marks the description closed, so the first selection snaps it open instead of first
            // animating a close.
            currentIDescriptionPool = currentIDescriptionType = -1;

            // The naval square must be known before the rows are built, because the availability
            // pass inside OpenRecruitmentLocation reads it.
            FindNavalRecruitmentHex();

            AddRecruitmentPools();

            // A fresh open starts at the first recruitment location; otherwise the stored index is
            // reused.
            if (freshOpen)
                OpenRecruitmentLocation(0);
            else
                OpenRecruitmentLocation(recLocationIndex);

            advancedDetailsOpen = false;

            EnablePanels(true);

            tabs.SetActiveTab(null);
            if (lastActiveTab != null)
                tabs.SetActiveTab(lastActiveTab);
            else
                tabs.SetActiveTab(recruitTab);

            // Arrows are shown in normal mode and hidden in stack mode.
            NGUITools.SetActive(changeLocationLeft.gameObject, true);
            NGUITools.SetActive(changeLocationRight.gameObject, true);
        }

        public static void Close()
        {
            // Undoes the dimming that stack mode adds when it opens.
            ModalDimmer.UnDim();

            // Existing-unit cards are hidden before the panels so none are left showing over the
            // map.
            foreach (var go in recruitedCardDummies)
                go.EnableObjectAndSprites(false);

            EnablePanels(false);
            // The shared UnitDetailsPanel is detached if it still hangs from the description.
            EnsureAdvancedDetailsPanelDetached();

            // Reverses the depth raise from stack mode; the threshold check inside makes this a
            // no-op after a normal open.
            PromotePanelDepthToModel(false);
        }

        /// <summary>
        /// Registers a single tab that pairs the recruit tab button with recruitPanel;
        /// ActiveChanged records the selected tab.
        /// </summary>
        private static void CreateTabSet()
        {
            tabs = new TabSet();

            tabs.ActiveChanged += new Action(tabs_ActiveChanged);

            lastActiveTab = null;
            activeTab = null;

            recruitTab = centralPanel.GetComponentInChild<UIColorTab>("Recruit Tab", true);
            recruitTab.SetLabelText(Cydato.StringDB.LOC[13]);

            tabs.AddTab(recruitTab, recruitPanel);
        }

        /// <summary>
        /// Opens the screen to add units straight into an existing stack at its square, using the
        /// pools of settlement set; the recruiting player is the stack's owner, who may differ from
        /// the settlement's owner.
        /// </summary>
        public static void OpenForExternalRecruitment(Settlement set, UnitStack st)
        {
            openendForStackRecruitment = true; 
            newUnitOwner = st.Player;

            // Sets the shared current settlement, which every helper in this screen reads.
            CityCommon.CurrentSettlement = set;
            // The stack's square replaces the location list; OpenRecruitmentLocation leaves this
            // square unchanged in stack mode.
            currentRecruitmentHex = st.LastMapPos;

            StackDisplay.Close();

            currentIDescriptionPool = currentIDescriptionType = -1;

            // A naval stack receives naval recruits at its own square; for a land stack, -1
            // disables naval recruitment.
            if (st.IsNaval)
                navalRecruitmentHex = st.LastMapPos;
            else
                navalRecruitmentHex = new SPos(-1, -1);

            AddRecruitmentPools();

            OpenRecruitmentLocation(0);

            // Clicking outside the panel closes the recruitment panel as the Exit button does.
            ModalDimmer.Dim(CloseStackRecruitment);
            // Stack mode opens over the map instead of inside the city view, hence the depth raise
            // that Close reverses.
            PromotePanelDepthToModel(true);

            advancedDetailsOpen = false;

            EnablePanels(true);

            tabs.SetActiveTab(null);
            if (lastActiveTab != null)
                tabs.SetActiveTab(lastActiveTab);
            else
                tabs.SetActiveTab(recruitTab);

            // The arrows are hidden because the target square is fixed to the stack.
            NGUITools.SetActive(changeLocationLeft.gameObject, false);
            NGUITools.SetActive(changeLocationRight.gameObject, false);
        }

        /// <summary>
        /// Adds 181 to four panel depths, or subtracts it when toggle is false, and uses 180 as a
        /// threshold so repeated calls change nothing. Example: central depth 5 promotes to 186; a
        /// second promote sees 186 &gt; 180 and returns; a demote returns it to 5; a second demote
        /// sees 5 &lt; 180 and returns.
        /// </summary>
        private static void PromotePanelDepthToModel(bool toggle)
        {
            // Promote slightly above MapTerrian/Units etc. but below HUD
            if (!toggle && centralPanel.GetComponent<UIPanel>().depth < 180)
                return;

            if (toggle && centralPanel.GetComponent<UIPanel>().depth > 180)
                return;

            int depth = 181;
            if (!toggle) depth = -depth;

            centralPanel.GetComponent<UIPanel>().depth += depth;
            recruitPanel.GetComponent<UIPanel>().depth += depth;
            recruitPanel.GetComponentInChild<UIPanel>("Scroll Panel", true).depth += depth;
            recruitPanel.GetComponentInChild<UIPanel>("Scroll Panel 2", true).depth += depth;
        }

        //
        // Sub-Routines 
        //

        private static void SetRecruitmentLocationLabel()
        {
            // Normal mode labels the current location by its screen name from the settlement
            // description; stack mode has no location list, so a fixed translated caption is used.
            if (!openendForStackRecruitment)
            {
                Settlement set = CityCommon.CurrentSettlement;
                RecruitmentLocation loc = set.SettlementDescription.RecruitmentLocations[recLocationIndex];

                string s = Cydato.StringDB.LOC[1] + " : " + loc.ScreenName;
                recLocationLabel.text = s;
            }
            else
            {
                recLocationLabel.text = TextManager.Translate("UI Recruit Label Direct to Stack");
            }
        }

        /// <summary>
        /// Main refresh routine. It stores the location index and, in normal mode, turns that
        /// location into a map square relative to the settlement. It then redraws the label, the
        /// existing units, card availability, the recruit button and the gate message. Recruit and
        /// cancel also call it, so the stored index must stay valid.
        /// </summary>
        private static void OpenRecruitmentLocation(int locationIndex)
        {
            recLocationIndex = locationIndex;

            if (!openendForStackRecruitment)
            {
                Settlement set = CityCommon.CurrentSettlement;
                RecruitmentLocation loc = set.SettlementDescription.RecruitmentLocations[locationIndex];

                // GetPosition turns the location into a map square relative to the settlement
                // square.
                SPos newRecHex = loc.GetPosition(set.Square);
                currentRecruitmentHex = newRecHex;
            }
            else
            {
                SetRecruitmentLocationLabel();
            }

            SetRecruitmentLocationLabel();

            ShowExistingUnitsInHex(currentRecruitmentHex);

            // Availability depends on currentRecruitmentHex, so this must follow the square update
            // above.
            SetAvailableUnitsInPools();

            SetRecruitmentButton();
            // Passes whether a naval row is selected so the blocked-reason check matches the kind
            // of unit.
            SetGateMessage(currentRecruitmentHex, IsNavalPoolSelected());
        }

        /// <summary>
        /// Switches the header between naval and land mode. In naval mode the label names the
        /// facility whose type has the naval pool's capability, the existing units shown are those
        /// at the naval square, and the arrows are disabled because the naval square does not
        /// depend on the location.
        /// </summary>
        private static void SetNavalRecruitment(bool state)
        {
            if (state)
            {
                // Set recruitment hex and naval text
                SettlementRules.RecruitmentPool navalRecPool = SettlementRules.RecruitmentPools.Find(x => x.IsNaval);
                Settlement set = CityCommon.CurrentSettlement;

                Facility fac = set.Facilities.Find(x => x.Type.Has(navalRecPool.Capability));

                recLocationLabel.text = fac.Type.ScreenName;

                SetGateMessage(navalRecruitmentHex, true);

                // Show units in naval square
                ShowExistingUnitsInHex(navalRecruitmentHex);

                changeLocationLeft.isEnabled = false;
                changeLocationRight.isEnabled = false;
            }
            else
            {
                SetRecruitmentLocationLabel();
                SetGateMessage(currentRecruitmentHex, false);

                // Show units in normal recruitment hex
                ShowExistingUnitsInHex(currentRecruitmentHex);

                changeLocationLeft.isEnabled = true;
                changeLocationRight.isEnabled = true;
            }
        }

        /// <summary>
        /// Picks one translation key in priority order: turmoil first, nothing in stack mode, the
        /// all-gates check for garrison recruitment, then the per-square reason. Example: in normal
        /// mode, an outside location next to an enemy with no turmoil gives "UI Gate Blocked
        /// Enemy". Reasons not listed leave the label empty.
        /// </summary>
        private static void SetGateMessage(SPos recHex, bool naval)
        {
            string s = string.Empty;
            Settlement set = CityCommon.CurrentSettlement;
    
            if (set.TurmoilTurnsLeft > 0)
            {
                s = "UI Gate Blocked Turmoil";
            }
            else if (openendForStackRecruitment)
            {
                s = string.Empty;
            }
            else if (recHex == set.Square)
            {
                // Recruiting into the garrison is only reported as blocked here when enemies sit
                // next to every gate.
                SettlementHelper.RecruitmentBlockedReason reason = SettlementHelper.GetRecruitmentBlockedReason(set);

                if (reason == SettlementHelper.RecruitmentBlockedReason.EnemyAdjacentAllGates)
                {
                    s = "UI Enemy Block All Gates";
                }
            }
            else
            {
                // Outside squares are checked for the recruiting player and for the kind of unit,
                // land or naval.
                SettlementHelper.RecruitmentBlockedReason reason = SettlementHelper.GetRecruitmentBlockedReason(newUnitOwner, recHex, naval);

                if (reason == SettlementHelper.RecruitmentBlockedReason.EnemyAdjacent)
                {
                    s = "UI Gate Blocked Enemy";
                }
                else if (reason == SettlementHelper.RecruitmentBlockedReason.OffMap)
                {
                    s = "UI Gate Blocked";
                }
                else if (reason == SettlementHelper.RecruitmentBlockedReason.OtherPlayerStack)
                {
                    s = "UI Gate Blocked";
                }
            }

            // An empty key clears the label; Translate is called only for real keys.
            if (s == string.Empty)
                gateMessageLabel.text = string.Empty;
            else
                gateMessageLabel.text = TextManager.Translate(s);
        }

        /// <summary>
        /// Resets to (-1, -1), then returns early if the rules have no naval pool or the settlement
        /// has no facility with that pool's capability; otherwise SettlementHelper supplies the
        /// naval square.
        /// </summary>
        private static void FindNavalRecruitmentHex()
        {
            navalRecruitmentHex = new SPos(-1, -1);
            SettlementRules.RecruitmentPool navalRecPool = SettlementRules.RecruitmentPools.Find(x => x.IsNaval);
            
            if (navalRecPool == null)
                return;

            Settlement set = CityCommon.CurrentSettlement;
            Facility fac = set.Facilities.Find(x => x.Type.Has(navalRecPool.Capability));

            if (fac == null)
                return;

            SPos navalHex = SettlementHelper.FindNavalRecruitmentPosition(set);
            navalRecruitmentHex = navalHex;
        }

        /// <summary>
        /// Fills the eight slots with the recruiting player's units at the square: the garrison
        /// when it is the settlement square, otherwise the map stack there. A stack owned by
        /// someone else shows nothing. Leftover slots are hidden and their Unit cleared.
        /// </summary>
        private static void ShowExistingUnitsInHex(SPos stackHex)
        {
            Settlement set = CityCommon.CurrentSettlement;

            UnitStack currentStack;

            if (stackHex == set.Square)
                currentStack = set.GarrisonStack;
            else
                currentStack = UnitStack.GetStackAt(stackHex);

            int i = 0;

            if (currentStack != null && currentStack.Player == newUnitOwner)
            {
                // i indexes the eight-slot arrays directly, so this relies on the stack holding no
                // more than eight units.
                foreach (GameUnit unit in currentStack.Units)
                {
                    recruitedCardDummies[i].EnableObjectAndSprites(true);

                    recruitedCardDummies[i].CustomizeCard(unit);

                    UnitCard uc = recruitedUnitCards[i];

                    uc.Unit = unit;

                    // The count returned here drives the card's replenishment indicator.
                    int wounded = StackHelper.UnitCanReplenishInLocation(unit);
                    recruitedCardDummies[i].SetReplenishmentIndicator(wounded);

                    // If we cant change it
                    if (unit.TurnRecruited != GameController.CurrentTurn ||
                        unit.HasLeader)
                    {
                        // Units from earlier turns, or with a leader, cannot be cancelled: greyed
                        // cards ignore right-click and drop-to-cancel, and dragging is disabled.
                        uc.Greyed = true;
                        uc.CanDrag = false;
                    }
                    else
                    {
                        uc.Greyed = false;
                        uc.CanDrag = true;
                    }

                    i++;
                }
            }

            // Hide unused backgrounds
            for (int j = i; j < recruitedCardDummies.Length; j++)
            {
                recruitedCardDummies[j].EnableObjectAndSprites(false);
                recruitedUnitCards[j].Unit = null;
            }
        }

        #region Units in Current Hex

        /// <summary>
        /// Maps the eight position sprites by name to slots 0 to 7, then creates a card at each
        /// position with a full-size collider, card sprites and handlers. Dropping outside the
        /// panel or right-clicking cancels a recruit, and a click shows the type name. All eight
        /// named sprites must exist, since the second loop reads each blank's position.
        /// </summary>
        private static void CreateRecruitedCardDummies()
        {
            foreach (Transform t in recruitHolder.transform)
            {
                switch (t.name)
                {
                    case "Sprite (CardPosition1)":
                        recruitedBlanks[0] = t.gameObject;
                        break;
                    case "Sprite (CardPosition2)":
                        recruitedBlanks[1] = t.gameObject;
                        break;
                    case "Sprite (CardPosition3)":
                        recruitedBlanks[2] = t.gameObject;
                        break;
                    case "Sprite (CardPosition4)":
                        recruitedBlanks[3] = t.gameObject;
                        break;
                    case "Sprite (CardPosition5)":
                        recruitedBlanks[4] = t.gameObject;
                        break;
                    case "Sprite (CardPosition6)":
                        recruitedBlanks[5] = t.gameObject;
                        break;
                    case "Sprite (CardPosition7)":
                        recruitedBlanks[6] = t.gameObject;
                        break;
                    case "Sprite (CardPosition8)":
                        recruitedBlanks[7] = t.gameObject;
                        break;

                }
            }

            for (int i = 0; i < 8; i++)
            {
                UnityEngine.GameObject dummy = recruitHolder.AddChild();
                dummy.name = "Recruited Unit Card " + i; 
                dummy.transform.localPosition = recruitedBlanks[i].transform.localPosition;

                BoxCollider bc = dummy.AddComponent<BoxCollider>();
                bc.size = new Vector3(UnitCardHelper.CardWidth, UnitCardHelper.CardHeight, 0);

                UnitCard uc = dummy.AddComponent<UnitCard>();
                dummy.AddCardSprites(false);
                recruitedCardDummies[i] = dummy;

                uc.Init(false);
                uc.DefaultDropReceiver = DefaultCardDropped;
                uc.RightClicked += uc_RightClicked;
                uc.Clicked += uc_Clicked;
                recruitedUnitCards[i] = uc;
            }
        }

        /// <summary>
        /// pool is an index into activePools.
        /// </summary>
        private static void RecruitUnit(int pool, int typeIndex)
        {
            RecruitPoolUI rp = activePools[pool];
            RecruitUnit(rp, typeIndex);
        }

        /// <summary>
        /// Chooses the naval or land square by unit type. In the editor the unit is placed
        /// directly. In play a recruit order is issued, the row's free count drops by one, and
        /// achievements and unrest are updated. Types costing population also trigger a pool
        /// recount. The money display, existing units, header mode and button are then refreshed.
        /// </summary>
        private static void RecruitUnit(RecruitPoolUI rp, int typeIndex)
        {
            UnitType ut = rp.UnitTypes[typeIndex];

            SPos hex;
            if (ut.IsNaval) hex = navalRecruitmentHex;
            else hex = currentRecruitmentHex; 

            Settlement set = CityCommon.CurrentSettlement;

            if (GameController.InEditor)
            {
                ScenarioEditor.AddUnit(newUnitOwner, set, ut, hex); 
            }
            else
            {
                // The order records the row's PoolIndex, the rules index, not the row's position
                // in activePools.
                Orders.Recruit(newUnitOwner, set, ut, hex, rp.PoolIndex);

                rp.UnitRecruited();

                Achievement.OnPlayerRecruitsUnit(ut); 

                CityCommon.CurrentSettlement.Unrest.UpdateForArmies();

                if (ut.PopulationCost > 0)
                {
                    // Settlement labour is recomputed only in normal mode, where the city view
                    // sits behind this panel.
                    if (!openendForStackRecruitment)
                        CityCommon.UpdateSettlementAfterLaborChange();

                    // The reset rebuilds totals and then subtracts the settlement's points in use,
                    // so the single decrement from UnitRecruited is replaced by the settlement's
                    // own count.
                    ResetUnitsAvailableInPools();
                }
            }

            // In stack mode the stack owner's money is shown; in normal mode the city details and
            // the current player's money are refreshed.
            if (openendForStackRecruitment)
                CreateHUD.UpdateMoneyDisplay(newUnitOwner);
            else
            {
                CityCommon.UpdateDetails();
                CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
            }

            // OpenRecruitmentLocation resets the header to the land location, so
            // SetNavalRecruitment runs afterwards to restore the naval header when a naval type
            // was recruited.
            OpenRecruitmentLocation(recLocationIndex);
            SetNavalRecruitment(ut.IsNaval);
            SetRecruitmentButton();
        }

        /// <summary>
        /// Resets each row's total and free count from GetTotalPoolNumbers using its rules index,
        /// then subtracts points already in use.
        /// </summary>
        private static void ResetUnitsAvailableInPools()
        {
            Settlement set = CityCommon.CurrentSettlement;

            int[] poolNumbers = GetTotalPoolNumbers();

            foreach (RecruitPoolUI rp in activePools)
                rp.ResetTotalsInPool(poolNumbers[rp.PoolIndex]);

            DeductRecruitedUnitsFromPools();
        }

        /// <summary>
        /// Undoes the recruit of the unit on the card. In the editor it removes the unit and closes
        /// the leader display if it showed that unit's leader. In play it issues a disband order
        /// for that single unit at its stack's square, credits a slot back to a row and updates
        /// unrest. Population-costing types also trigger a full pool reset. The display is then
        /// refreshed as in RecruitUnit.
        /// </summary>
        private static void CancelRecruitment(UnitCard uc)
        {
            GameUnit unit = uc.Unit;
            UnitType ut = unit.UnitType;
            UnitStack stack = unit.Stack;
            Player pl = stack.Player;

            List<GameUnit> units = new List<GameUnit>(1);
            units.Add(unit);

            if (GameController.InEditor)
            {
                bool closeLeaderDisplay = false;
                Leader u = null;
                if (unit.HasLeader)
                    u = Leader.GetLeader(unit);

                if (LeaderDisplay.CurrentLeader == u)
                    closeLeaderDisplay = true; 

                ScenarioEditor.RemoveUnit(unit);

                if (closeLeaderDisplay)
                    LeaderDisplay.Close(); 
            }
            else
            {
                Orders.AddDisbandUnitsOrder(pl, stack.LastMapPos, units);

                // Only the first row offering the type is credited; AddRecruitmentPools places
                // each type in the row of its own RecruitmentPool.
                foreach (RecruitPoolUI rp in activePools)
                {
                    if (rp.UnitTypes.Contains(unit.UnitType))
                    {
                        rp.RecruitmentCancelled();
                        break; 
                    }
                }

                CityCommon.CurrentSettlement.Unrest.UpdateForArmies();

                // Population-costing types change pool totals, so totals are rebuilt before the
                // labour update.
                if (ut.PopulationCost != 0)
                {
                    ResetUnitsAvailableInPools();
                    if (!openendForStackRecruitment)
                        CityCommon.UpdateSettlementAfterLaborChange(); 
                }
            }

            if (!openendForStackRecruitment)
                CityCommon.UpdateDetails(); 

            CreateHUD.UpdateMoneyDisplay(pl);
            OpenRecruitmentLocation(recLocationIndex);
            SetNavalRecruitment(IsNavalPoolSelected());
            SetRecruitmentButton();
        }

        #endregion

        #region UI Handlers
        /// <summary>
        /// Does nothing while a naval row is selected. Otherwise steps the location index with
        /// wrap-around: with 3 locations, left from 0 gives 2 and right from 2 gives 0.
        /// </summary>
        private static void ChangeLocationButtonHandler(UnityEngine.GameObject gu)
        {
            if (IsNavalPoolSelected())
                return;

            int startLocationIndex = recLocationIndex;

            List<RecruitmentLocation> locs = CityCommon.CurrentSettlement.SettlementDescription.RecruitmentLocations;

            if (gu == changeLocationLeft.gameObject)
            {
                startLocationIndex--;
                if (startLocationIndex < 0)
                {
                    startLocationIndex = locs.Count - 1;
                }
            }
            else
            {
                startLocationIndex++;
                if (startLocationIndex >= locs.Count)
                {
                    startLocationIndex = 0;
                }
            }

            Sound2D.PlayUI("DefaultButton");
            OpenRecruitmentLocation(startLocationIndex);
        }

        /// <summary>
        /// Acts on the type shown in the description, not on the selection, and only if that type's
        /// card is not greyed.
        /// </summary>
        private static void RecruitButtonHandler(GameObject go)
        {
            if (currentIDescriptionPool == -1)
                return;

            RecruitPoolUI rp = activePools[currentIDescriptionPool];

            if (rp.IsAvailable(currentIDescriptionType))
            {
                Sound2D.PlayUI("DefaultButton");
                RecruitUnit(currentIDescriptionPool, currentIDescriptionType);
            }
        }

        private static void AdvancedDetailsButtonHandler(GameObject go)
        {
            if (!advancedDetailsOpen)
                OpenAdvancedDetails();
            else
                CloseAdvancedDetails();
        }

        /// <summary>
        /// Clicking an existing-unit card puts its type name in the location label until the next
        /// refresh rewrites it.
        /// </summary>
        private static void uc_Clicked(UnitCard uc, bool modifier)
        {
            recLocationLabel.text = uc.Unit.UnitType.ScreenName;
        }

        private static void uc_RightClicked(UnitCard uc, bool modifier)
        {
            if (!uc.Greyed)
            {
                CancelRecruitment(uc);
            }
        }

        /// <summary>
        /// Runs when a recruited-unit card is dropped with no other receiver. The card is
        /// reparented first; then, if it can be cancelled, a ray from the touch position through
        /// the UI camera is tested against the panel background's collider, and a drop outside it
        /// cancels the recruit.
        /// </summary>
        private static void DefaultCardDropped(UnitCard uc, bool modifier)
        {
            uc.ReparentDraggedCard();
            if (!uc.Greyed)
            {
                Vector2 sp = UICamera.currentTouch.pos;
                Ray r = UICamera.currentCamera.ScreenPointToRay(sp);

                GameObject panelSprite = centralPanel.GetChildByName("SlicedSprite (G_SlicedPanelMedium)", true);
                BoxCollider bc = panelSprite.GetComponent<BoxCollider>();
                RaycastHit hit;
                if (!bc.Raycast(r, out hit, float.MaxValue))
                {
                    CancelRecruitment(uc);
                }
            }
        }

        private static void tabs_ActiveChanged()
        {
            activeTab = tabs.ActiveTab;
        }

        /// <summary>
        /// In normal mode this handler does nothing; in stack mode it closes and returns to the
        /// stack display.
        /// </summary>
        private static void DirectCloseButtonHandler(GameObject go)
        {
            if (openendForStackRecruitment)
            {
                Sound2D.PlayUI("DefaultButton");

                CloseStackRecruitment();
            }
        }

        /// <summary>
        /// Also serves as the dimmer's callback. After closing, it reopens the stack display for
        /// the stack now at the recruitment square, or clears the stack selection if there is none
        /// there, for example after every unit was cancelled.
        /// </summary>
        private static void CloseStackRecruitment()
        {
            Close();

            UnitStack st = UnitStack.GetStackAt(currentRecruitmentHex);

            if (st != null)
                StackDisplay.OpenForStack(st);
            else
                StackUIManager.DeselectStack(true); 
        }

        #endregion

        #region Pool handling

        /// <summary>
        /// Creates one row from each template up front to learn their slot counts; both rows wait
        /// on the free lists.
        /// </summary>
        private static void InitRecruitmentPools()
        {
            // small pool
            RecruitPoolUI sp = new RecruitPoolUI(rpTemplate, recruitScrollPanel);
            smallPools.Add(sp);
            smallPoolSize = sp.NumSlots;

            // large pool
            RecruitPoolUI lp = new RecruitPoolUI(rp2Template, recruitScrollPanel);
            largePools.Add(lp);
            largePoolSize = lp.NumSlots;
        }

        /// <summary>
        /// Hides each active row and returns it to the free list that matches its slot count.
        /// </summary>
        private static void ClearRecruitmentPools()
        {
            foreach (RecruitPoolUI s in activePools)
            {
                s.Deactivate();
                if (s.NumSlots == smallPoolSize)
                    smallPools.Add(s);
                else
                    largePools.Add(s);
            }

            activePools.Clear(); 
        }

        /// <summary>
        /// Picks a small row when numSlots fits the small size, otherwise a large one, reusing the
        /// last free row or building a new one. The row is appended to activePools, so call order
        /// sets screen order. Example: with 4-slot small rows, 3 types get a small row and 5 types
        /// a large row.
        /// </summary>
        private static RecruitPoolUI CreateOrAllocatePool(int numSlots)
        {
            RecruitPoolUI ret;

            if (numSlots <= smallPoolSize)
            {
                if (smallPools.Count > 0)
                {
                    ret = smallPools[smallPools.Count - 1];
                    activePools.Add(ret);
                    smallPools.Remove(ret);
                }
                else
                {
                    ret = new RecruitPoolUI(rpTemplate, recruitScrollPanel);
                    activePools.Add(ret);
                }
            }
            else
                if (largePools.Count > 0)
                {
                    ret = largePools[largePools.Count - 1];
                    activePools.Add(ret);
                    largePools.Remove(ret);
                }
                else
                {
                    ret = new RecruitPoolUI(rp2Template, recruitScrollPanel);
                    activePools.Add(ret);
                }

            return ret;
        }

        /// <summary>
        /// Clears rows and selection, and leaves no rows if the current player cannot recruit here.
        /// Otherwise it groups the available types by rules pool and activates a row for each
        /// non-empty pool, stacking them downward. A pool blocked by unrest gets a row with no
        /// cards, a zero count and the reason. Points already in use are then subtracted.
        /// </summary>
        private static void AddRecruitmentPools()
        {
            ClearRecruitmentPools();

            selectedPoolIndex = selectedTypeIndex = -1;

            Player pl = GameController.CurrentPlayer;
            Settlement set = CityCommon.CurrentSettlement;
            if (!set.CanRecruit(pl))
                return;

            List<SettlementRules.RecruitmentPool> rps = SettlementRules.RecruitmentPools;

            List<UnitType>[] pools = new List<UnitType>[rps.Count];
            for (int i = 0; i < rps.Count; i++)
                pools[i] = new List<UnitType>();

            // This gets WYSIWYG but neglects recruit from prefab God mode and scenarios
            int[] poolNumbers = GetTotalPoolNumbers();
            List<UnitType> types = SettlementHelper.GetUnitTypesAvailable(set, poolNumbers);
            foreach (UnitType ut in types)
            {
                // Each type's RecruitmentPool must be one of the rules' pools; this index later
                // becomes the row's PoolIndex.
                int i = rps.IndexOf(ut.RecruitmentPool);
                pools[i].Add(ut);
            }

            float yPos = scrollPanelTop;
            for (int i = 0; i < rps.Count; i++)
            {
                if (pools[i].Count == 0)
                    continue;

                RecruitPoolUI rp = CreateOrAllocatePool(pools[i].Count);

                string recPoolReason;
                if ((recPoolReason = TestPoolUnavailable(rps[i])) != null)
                {
                    rp.Activate(yPos, rps[i].ScreenName, 0, new List<UnitType>(), i);
                    rp.ShowMessage(recPoolReason);
                }
                else
                {
                    rp.Activate(yPos, rps[i].ScreenName, poolNumbers[i], pools[i], i);
                }

                // yPos advances only for rows that are shown, so empty pools leave no gap.
                yPos -= rp.Size.y;
            }

            DeductRecruitedUnitsFromPools();
        }

        /// <summary>
        /// Returns unit counts per rules pool from the settlement's population. When the recruiting
        /// player is not the owner, positive counts are halved with integer division: 5 becomes 2
        /// and 1 becomes 0.
        /// </summary>
        private static int[] GetTotalPoolNumbers()
        {
            Settlement set = CityCommon.CurrentSettlement;

            // Get units in pool
            int[] poolNumbers = set.PopManager.GetUnitsInRecruitmentPools();

            // Account for grant target
            if (newUnitOwner != set.Owner)
            {
                for (int i = 0; i < poolNumbers.Length; i++)
                {
                    if (poolNumbers[i] > 0)
                        poolNumbers[i] = poolNumbers[i] / 2;
                }
            }

            return poolNumbers;
        }

        /// <summary>
        /// Returns a translated reason when unrest blocks a peasant or noble pool, otherwise null;
        /// other pools are not checked here.
        /// </summary>
        private static string TestPoolUnavailable(SettlementRules.RecruitmentPool pool)
        {
            Settlement set = CityCommon.CurrentSettlement;

            if (pool.IsPeasant)
            {
                if (!set.Unrest.CanRecruitPeasants())
                    return TextManager.Translate("RP Peasant Unrest High");
            }
            else if (pool.IsNoble)
            {
                if (!set.Unrest.CanRecruitNobles())
                    return TextManager.Translate("RP Noble Unrest High");
            }

            return null; 
        }

        /// <summary>
        /// For each rules pool that has a row on screen, subtracts the settlement's points in use;
        /// PoolPointsUsed clamps the result at zero.
        /// </summary>
        private static void DeductRecruitedUnitsFromPools()
        {
            Settlement set = CityCommon.CurrentSettlement;
            for (int pi = 0; pi < SettlementRules.RecruitmentPools.Count; pi++)
            {
                RecruitPoolUI rp = activePools.Find(x => x.PoolIndex == pi);
                if (rp == null)
                    continue;

                int used = set.PopManager.GetPoolPointsInUse(pi);
                if (used != 0)
                    rp.PoolPointsUsed(used);
            }
        }

        #endregion

        /// <summary>
        /// Computes placement once for land, using the garrison rule when the square is the
        /// settlement's and the square check otherwise, and once for naval when a naval square
        /// exists. Each row then greys its cards using the availability for its kind and the
        /// recruiting player's money.
        /// </summary>
        private static void SetAvailableUnitsInPools()
        {
            Settlement set = CityCommon.CurrentSettlement;

            bool garrison = (currentRecruitmentHex == set.Square);

            bool availability;
            if (garrison) availability = SettlementHelper.CanRecruitIntoGarrison(set);
            else availability = SettlementHelper.CanRecruitAt(newUnitOwner, currentRecruitmentHex, false);

            bool navalAvailability = false;
            // An X of -1 is the no-naval-square marker set by FindNavalRecruitmentHex or by a land
            // stack.
            if (navalRecruitmentHex.X != -1)
                navalAvailability = SettlementHelper.CanRecruitAt(newUnitOwner, navalRecruitmentHex, true);

            foreach (RecruitPoolUI rp in activePools)
            {
                if (rp.IsNaval)
                    rp.SetAvailableUnits(newUnitOwner.Money, navalAvailability);
                else
                    rp.SetAvailableUnits(newUnitOwner.Money, availability);
            }
        }

        /// <summary>
        /// Main response to a card click. It converts the row to its activePools index, deselects
        /// the previous card, applies toggle to the new one, and stores or clears the selection. It
        /// then opens or closes the description, switches the header, and updates the recruit
        /// button. Clicking the selected card again passes toggle false, which closes everything.
        /// </summary>
        private static void SelectRecruitmentType(RecruitPoolUI pool, int typeIndex, bool toggle)
        {
            int poolIndex = activePools.IndexOf(pool);

            // Deselect old card
            if (selectedPoolIndex != -1)
            {
                var p = activePools[selectedPoolIndex];
                p.SetCardSelected(selectedTypeIndex, false);
            }

            // Select new card
            if (poolIndex != -1)
            {
                activePools[poolIndex].SetCardSelected(typeIndex, toggle);
            }

            // Store selection
            if (toggle && poolIndex != -1)
            {
                selectedPoolIndex = poolIndex;
                selectedTypeIndex = typeIndex;
            }
            else
                selectedPoolIndex = selectedTypeIndex = -1;

            // Manage naval recruitment
            if (selectedPoolIndex != -1)
                OpenInlineDescription(selectedPoolIndex, selectedTypeIndex);
            else
                CloseInlineDescription();

            // Runs after the selection is stored, so IsNavalPoolSelected sees the new state.
            if (IsNavalPoolSelected())
                SetNavalRecruitment(true);
            else
                SetNavalRecruitment(false);

            SetRecruitmentButton();
        }

        private static bool IsNavalPoolSelected()
        {
            return (selectedPoolIndex != -1 && activePools[selectedPoolIndex].IsNaval);
        }

        #region Controls and Animation 

        /// <summary>
        /// If the description is open on another row, it is closed first and reopened through
        /// DescriptionPanelClosed. Otherwise the labels are filled. If the panel was closed, its
        /// height is computed from the row, plus details when open, and snapped to full size. The
        /// animator runs only when the row changes; a new type in the same row just relabels.
        /// </summary>
        private static void OpenInlineDescription(int poolIndex, int typeIndex)
        {
            if (currentIDescriptionPool != poolIndex && currentIDescriptionPool != -1)
            {
                // Need to close the panel first
                ReopenInlineDescription(poolIndex, typeIndex);

                return;
            }

            Sound2D.PlayUI("DefaultOpenPanel");
            int currentOpenPool = currentIDescriptionPool;

            currentIDescriptionPool = poolIndex;
            currentIDescriptionType = typeIndex;

            RecruitPoolUI rpui = activePools[poolIndex];       
            UnitType ut = rpui.UnitTypes[typeIndex];

            // Panel currently not open, snap into position
            SetIDescriptionForUnitType(ut); 
            // A closed panel snaps its current and target heights to the full size, so the
            // animator's reveal, not Update, does the opening.
            if (currentOpenPool == -1)
            {
                SetIDPanelHeightForPool(activePools[currentIDescriptionPool]);
                IDescriptionTargetHeight = IDescriptionHeightForPool;

                if (advancedDetailsOpen)
                { 
                    SetAdvancedDetailsHeightForPool(activePools[poolIndex]);
                    PositionAdvancedDetailsPanel();
                    IDescriptionTargetHeight += advanceDetailsPanelHeight;
                }   

                IDescriptionHeight = IDescriptionTargetHeight; 
            }

            // If we're opening for a different pool, animate. Otherwise, just change size
            if (currentOpenPool != poolIndex)
                IDPanelAnimatorInstance.Open(IDescriptionHeight, 0.25f);

            IDActive = true;
        }

        /// <summary>
        /// Measures each type's description wrapped to the label width with no height limit, takes
        /// the tallest, and floors it at the template text height. The panel and border grow by the
        /// difference. Example: template text 60 and tallest 96 give growth 36, so the pool height
        /// is the minimum plus 36. Measuring the whole row keeps the height steady while switching
        /// types.
        /// </summary>
        private static void SetIDPanelHeightForPool(RecruitPoolUI pool)
        {
            // Get alter the height to the lenght of the description Label
            labelDescription.UpdateNGUIText();
            // A very large region height stops the measurement from being cut off at the label's
            // own height.
            NGUIText.regionHeight = 9999;

            int maxHeight = 0;
            foreach (UnitType ut in pool.UnitTypes)
            {
                string unitDesc = ut.Description;
                string wrappedString;
                NGUIText.WrapText(unitDesc, out wrappedString);
                int printedSize = (int)NGUIText.CalculatePrintedSize(wrappedString).y;

  
                if (printedSize > maxHeight)
                    maxHeight = printedSize;
            }

            if (maxHeight < originalDescriptionTextHeight)
                maxHeight = originalDescriptionTextHeight;

            int growthFromBase = maxHeight - originalDescriptionTextHeight;

            IDescriptionHeightForPool = IDDescriptionMinHeight + growthFromBase;
            IDPanelBorderSprite.height = originalIDBorderHeight + growthFromBase;

            labelDescription.height = maxHeight;
        }


        /// <summary>
        /// Remembers the requested row and type and starts closing; the animator's closed callback
        /// opens them.
        /// </summary>
        private static void ReopenInlineDescription(int poolIndex, int typeIndex)
        {
            nextIDescriptionPool = poolIndex;
            nextIDescriptionType = typeIndex;

            IDPanelAnimatorInstance.Close(IDescriptionHeight);
        }

        /// <summary>
        /// Clears the pending target so the closed callback hides the panel instead of reopening
        /// it.
        /// </summary>
        private static void CloseInlineDescription()
        {
            nextIDescriptionPool = -1;
            nextIDescriptionType = -1;
            IDPanelAnimatorInstance.Close(IDescriptionHeight);
            Sound2D.PlayUI("DefaultClosePanel");
        }

        /// <summary>
        /// Lays out rows downward from scrollPanelTop. After the row holding the description, it
        /// places the description at that row's bottom, shifted by the reveal offset, and pushes
        /// the rows below down by the visible part. Example: 100-high rows from 240, description on
        /// row 0, height 150, offset 50: row 0 at 240, description top 140, row 1 at
        /// 240-100-(150-50)=40.
        /// </summary>
        private static void PostionPoolsAndDescription(float idPanelOffset)
        {
            // Set position of pools
            bool willPushIDOffUp = false; 

            float yPos = scrollPanelTop;

            for (int i = 0; i < activePools.Count; i++)
            {
                activePools[i].RootObject.SetLocalY(yPos);
                yPos -= activePools[i].Size.y;

                if (i == currentIDescriptionPool)
                {
                    float descYPos = yPos + idPanelOffset - iDescriptionBaseOffset;
                    iDescriptionAnimator.SetLocalY(descYPos);

                    // A smaller offset than last time means more of the panel is revealed, which
                    // may require pushing the scroll view up.
                    willPushIDOffUp = IDPanelOffset > idPanelOffset;
                    IDPanelOffset = idPanelOffset;
                    IDPanelTop = yPos;

                    yPos -= IDescriptionHeight - idPanelOffset;
                }
            }

            recruitScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();

            if (willPushIDOffUp)
            {
                TestPushUpScrollPos();
            }
        }

        /// <summary>
        /// Animator callback: marks the description closed, then opens the row queued by
        /// ReopenInlineDescription, or hides the panel and stops Update's work when nothing is
        /// queued.
        /// </summary>
        private static void DescriptionPanelClosed()
        {
            currentIDescriptionPool = currentIDescriptionType = -1;

            if (nextIDescriptionPool != -1)
            {
                // Open for next
                OpenInlineDescription(nextIDescriptionPool, nextIDescriptionType);
            }
            else
            {
                // Close description panel
                NGUITools.SetActive(iDescriptionAnimator, false);
                IDActive = false;
            }
        }

        #endregion

        /// <summary>
        /// Cost is the settlement rule cost for the recruiting player, then modified by office
        /// effects for the current player, the same two steps SetAvailableUnits uses, so the shown
        /// cost matches the affordability check. Stat strings are assigned by fixed positions in
        /// the helper's array.
        /// </summary>
        private static void SetIDescriptionForUnitType(UnitType ut)
        {
            Settlement set = CityCommon.CurrentSettlement;
            int cost = SettlementHelper.GetRecruitmentCost(set, newUnitOwner, ut);
            cost = CoreGame.RoyalCourt.OfficeEffectsManager.GetModifiedRecruitmentCost(cost, GameController.CurrentPlayer);

            labelCost.text = cost.ToString();
            labelUpkeep.text = ut.UpkeepCost.ToString();
            labelUnitType.text = ut.ScreenName;

            labelDescription.text = GameTextHelper.GetExtendedUnitDescription(ut);

            // stats
            string[] stats = GameTextHelper.GetStatsSummaryStrings(ut); 

            labelMorale.text = stats[0];
            labelMovement.text = stats[1];
            labelAttack.text = stats[2];
            labelDefense.text = stats[3];
            labelArmour.text = stats[4];
            labelMissile.text = stats[5]; 

            if (advancedDetailsOpen)
                SetAdvancedDetails(ut); 
        }

        /// <summary>
        /// Leaves the button untouched when nothing is selected; otherwise enables it only if the
        /// selected card is not greyed.
        /// </summary>
        private static void SetRecruitmentButton()
        {
            if (selectedPoolIndex == -1 || selectedTypeIndex == -1)
                return; 

            RecruitPoolUI rp = activePools[selectedPoolIndex];
            recruitButton.SetButtonState(rp.IsAvailable(selectedTypeIndex));
        }

        #region Advanced details

        /// <summary>
        /// Needs a selection, since it indexes activePools with selectedPoolIndex. Sizes the shared
        /// details panel for the row's tallest type, attaches or repositions it under the
        /// description, fills it, and raises the target so Update grows the panel.
        /// </summary>
        private static void OpenAdvancedDetails()
        {
            if (!advancedDetailsOpen)
            {
                RecruitPoolUI rp = activePools[selectedPoolIndex];
                SetAdvancedDetailsHeightForPool(rp); 

                advancedDetailsOpen = true;

                Sound2D.PlayUI("DefaultOpenPanel");

                PositionAdvancedDetailsPanel(); 

                IDescriptionTargetHeight = IDescriptionHeightForPool + advanceDetailsPanelHeight;

                UnitType ut = rp.UnitTypes[selectedTypeIndex];
                SetAdvancedDetails(ut);
            }
        }

        /// <summary>
        /// Only lowers the target height; Update detaches the details panel once the shrinking
        /// height reaches that target.
        /// </summary>
        private static void CloseAdvancedDetails()
        {
            if (advancedDetailsOpen)
            {
                advancedDetailsOpen = false;

                Sound2D.PlayUI("DefaultClosePanel");

                IDescriptionTargetHeight = IDescriptionHeightForPool;
            }
        }

        private static void SetAdvancedDetails(UnitType ut)
        {
            UnitDetailsPanel.SetDetailsForType(ut, true); 
        }

        /// <summary>
        /// Takes the tallest details height across the row's types and applies it to the shared
        /// panel, so its size does not change between types.
        /// </summary>
        private static void SetAdvancedDetailsHeightForPool(RecruitPoolUI pool)
        {
            advanceDetailsPanelHeight = 0; 

            foreach (UnitType ut in pool.UnitTypes)
            {
                int utHeight = UnitDetailsPanel.GetHeightForType(ut, true); 
                if (utHeight > advanceDetailsPanelHeight)
                    advanceDetailsPanelHeight = utHeight; 
            }

            UnitDetailsPanel.SetHeight(advanceDetailsPanelHeight); 
        }

        /// <summary>
        /// Attaches the panel if it is not yet attached to this description; otherwise only moves
        /// it to the current attachment point.
        /// </summary>
        private static void PositionAdvancedDetailsPanel()
        {
            if (!UnitDetailsPanel.IsAttachedTo(iDescriptionAnimator))
                AttachAdvancedDetailsPanel();
            else
                UnitDetailsPanel.AdjustAttachment(GetAdavancedDetailsAttachmentPos()); 
        }

        private static void EnsureAdvancedDetailsPanelDetached()
        {
            // Ensure everything is cool with the unit info panel
            if (UnitDetailsPanel.IsAttachedTo(iDescriptionAnimator))
                UnitDetailsPanel.Detach();
        }

        private static void AttachAdvancedDetailsPanel()
        {
            Vector3 startPos = GetAdavancedDetailsAttachmentPos();

            UnitDetailsPanel.Attach(iDescriptionAnimator, startPos, advanceDetailsPanelHeight, true); 
        } 

        /// <summary>
        /// The attachment point is at the bottom of the pool-height description: base offset 0 and
        /// pool height 180 give y -180.
        /// </summary>
        private static Vector3 GetAdavancedDetailsAttachmentPos()
        {
            float yPos = iDescriptionBaseOffset - IDescriptionHeightForPool;
            Vector3 startPos = new Vector3(0, yPos, 0);

            return startPos; 
        }

        #endregion

        #region Recruitment Pool Class

        /// <summary>
        /// One reusable on-screen row: copies of a template's children, a card over each blank
        /// slot, counter dots for the pool's total and free units, and a next-available hint. Size
        /// is the template background size, used to stack rows.
        /// </summary>
        private class RecruitPoolUI
        {
            public Vector2 Size;
            public GameObject RootObject;
            public readonly int UniqueTag;

            /// <summary>
            /// Index into SettlementRules.RecruitmentPools, distinct from the row's position in
            /// activePools.
            /// </summary>
            public int PoolIndex;
            public List<UnitType> UnitTypes;
            public int NumSlots;
            /// <summary>
            /// Dots are drawn for the first TotalInPool positions and coloured as free for the
            /// first FreeInPool of them.
            /// </summary>
            public int TotalInPool;
            public int FreeInPool;

            /// <summary>
            /// Set when any type in the row is naval; availability for the whole row then uses the
            /// naval square.
            /// </summary>
            public bool IsNaval;

            private GameObject poolNameLabelObject;
            private GameObject messageLabelObject;
            private GameObject backgroundObject;

            private List<GameObject> counterDotObjects = new List<GameObject>();
            private List<GameObject> unitBlankObjects = new List<GameObject>();
            private List<GameObject> unitCardObjects = new List<GameObject>();

            private UILabel poolNameLabel;
            private UILabel messageLabel;

            private UILabel nextAvailableLabel; 

            private List<UISprite> counterDots = new List<UISprite>();
            private List<UISprite> unitBlanks = new List<UISprite>();
            private List<UnitCard> unitCards = new List<UnitCard>();

            private UISprite nextAvailableTurns; 

            private Vector3 bgOffset;

            private const int baseDepth = 10;
            /// <summary>
            /// Counter shared by all rows that supplies UniqueTag.
            /// </summary>
            private static int nextTag = 0;

            /// <summary>
            /// Records the template background's size and position, creates a hidden root under the
            /// parent, and copies parts relative to the background so the background lands at the
            /// root's origin.
            /// </summary>
            public RecruitPoolUI(GameObject template, GameObject parent)
            {
                UniqueTag = nextTag++;

                var bgSprite = template.GetComponentInChild<UISprite>("SlicedSprite (G_SlicedScrollPosition)", false);
                Transform bgTransform = bgSprite.transform;
                Size = new Vector2(bgSprite.width, bgSprite.height);

                bgOffset = bgTransform.localPosition;

                RootObject = NGUITools.AddChild(parent);
                RootObject.name = "Recruitment Pool Root";
                RootObject.SetLocalZ(-2);
     
                CreateParts(template);

                NGUITools.SetActive(RootObject, false);
            }

            /// <summary>
            /// Binds the row to a pool: counts, types, naval flag, name and dots. Slots up to the
            /// type count show a deselected card with no tooltip; the remaining slots show their
            /// blank. Any message is hidden and the row is shown at yPos.
            /// </summary>
            public void Activate(float yPos, string name, int numUnits, List<UnitType> types, int poolIndex)
            {
                PoolIndex = poolIndex;
                TotalInPool = numUnits;
                FreeInPool = numUnits;
                IsNaval = types.Exists(x => x.IsNaval); 

                UnitTypes = types;

                poolNameLabel.text = name;
                SetPoolDots();

                for (int i = 0; i < unitBlankObjects.Count; i++)
                {
                    if (i < types.Count)
                    {
                        unitCardObjects[i].EnableObjectAndSprites(true);
                        unitCardObjects[i].CustomizeCard(types[i]);
                        unitCards[i].Select(false);
                        unitCards[i].Tooltip = null;
                        unitBlanks[i].enabled = false;
  
                    }
                    else
                    {
                        unitCardObjects[i].EnableObjectAndSprites(false);
                        unitBlanks[i].enabled = true; 
                    }
                }

                NGUITools.SetActive(messageLabelObject, false);

                RootObject.SetLocalY(yPos);
                NGUITools.SetActive(RootObject, true);
            }

            public void Deactivate()
            {
                NGUITools.SetActive(RootObject, false);
            }

            /// <summary>
            /// Sets both total and free to newVal; the caller subtracts in-use points afterwards.
            /// </summary>
            public void ResetTotalsInPool(int newVal)
            {
                TotalInPool = FreeInPool = newVal;
                SetPoolDots();
            }

            public void ShowMessage(string msg)
            {
                messageLabel.text = msg;
                NGUITools.SetActive(messageLabelObject, true);
            }

            public void SetCardSelected(int index, bool toggle)
            {
                unitCards[index].Select(toggle);
            }

            public void UnitRecruited()
            {
                MyDebug.Assert(FreeInPool > 0, "UI", "Recruiting unit when no free pool slots"); 

                FreeInPool--;
                SetPoolDots();
            }

            /// <summary>
            /// Removes several slots at once and clamps at zero: 2 free with 3 used leaves 0.
            /// </summary>
            public void PoolPointsUsed(int used)
            {
                FreeInPool -= used;
                if (FreeInPool < 0) FreeInPool = 0;
                SetPoolDots();
            }

            public void RecruitmentCancelled()
            {
                FreeInPool++;
                SetPoolDots();
            }

            /// <summary>
            /// Greys all cards when placement is blocked or no slot is free. Otherwise a card stays
            /// active only if its modified cost fits the money and its population cost is within
            /// the settlement total. Its requirements must also hold at the settlement square for
            /// the owner, and its move class must be able to enter the target terrain: an
            /// int.MaxValue cost or a crossing-only class counts as blocked.
            /// </summary>
            public void SetAvailableUnits(int money, bool spaceAvailable)
            {
                if (!spaceAvailable || FreeInPool == 0)
                {
                    for (int i = 0; i < UnitTypes.Count; i++)
                        unitCards[i].Greyed = true;
                }
                else
                {
                    Settlement set = CityCommon.CurrentSettlement;
                    int totalPopPoints = set.PopManager.TotalPopulation;

                    for (int i = 0; i < UnitTypes.Count; i++)
                    {
                        UnitType ut = UnitTypes[i];
                        int cost = SettlementHelper.GetRecruitmentCost(set, newUnitOwner, ut);
                        cost = CoreGame.RoyalCourt.OfficeEffectsManager.GetModifiedRecruitmentCost(cost, GameController.CurrentPlayer);

                        bool available = cost <= money; 
                        if (available && ut.PopulationCost > totalPopPoints)
                            available = false;
                        if (available && !ut.Requirements.Met(set.Square, set.Owner))
                            available = false;

                        if (available)
                        {
                            // Naval types are tested against the naval square's terrain, others
                            // against the land recruitment square.
                            TerrainType terrain = ut.IsNaval ? SMap.Current.GetTerrain(navalRecruitmentHex) : SMap.Current.GetTerrain(currentRecruitmentHex);

                            if (ut.MoveClass.TerrainCosts[terrain.MoveClassIndex] == int.MaxValue ||
                                ut.MoveClass.CrossingOnly[terrain.MoveClassIndex])
                            {
                                available = false; 
                            }
                        }

                        unitCards[i].Greyed = !available;
                    }
                }
            }

            public bool IsAvailable(int typeIndex)
            {
                return !unitCards[typeIndex].Greyed; 
            }

            /// <summary>
            /// Copies every template child under the root, offset by the background position, and
            /// gives sprites one above base depth. Parts are recognised by name; dots and blanks
            /// are collected in template order, which fixes slot order, and NumSlots counts the
            /// blanks.
            /// </summary>
            private void CreateParts(GameObject template)
            {
                // Initial setup
                foreach (Transform child in template.transform)
                {
                    GameObject copy = NGUITools.AddChild(RootObject, child.gameObject);
                    copy.transform.localPosition = child.gameObject.transform.localPosition - bgOffset;
                    copy.transform.localScale = child.gameObject.transform.localScale;

                    UISprite s = copy.GetComponent<UISprite>();
                    if (s != null)
                        s.depth = baseDepth + 1; 

                    switch (child.name)
                    {
                        case "Label RecruitmentOn":
                            poolNameLabelObject = copy;
                            poolNameLabel = copy.GetComponent<UILabel>();
                            poolNameLabel.depth = baseDepth + 3; 
                            break;
                        case "Message Label":
                            messageLabelObject = copy;
                            messageLabel = copy.GetComponent<UILabel>();
                            break;
                        case "SlicedSprite (G_SlicedScrollPosition)":
                            backgroundObject = copy;
                            // The background sprite is moved down to baseDepth so every other part
                            // draws above it.
                            s.depth = baseDepth; 
                            break;
                        case "Sprite (Icon Counter)":
                            counterDotObjects.Add(copy);
                            counterDots.Add(copy.GetComponent<UISprite>());
                            break;
                        case "Sprite (Icon Recruitment)":
                            unitBlankObjects.Add(copy);
                            unitBlanks.Add(copy.GetComponent<UISprite>()); 
                            break;
                        case "Label Next":
                            nextAvailableLabel = copy.GetComponent<UILabel>();
                            break;
                        case "Sprite (Turns)":
                            nextAvailableTurns = copy.GetComponent<UISprite>();
                            break; 
                    }
                }
                NumSlots = unitBlankObjects.Count;

                CreateUnitCards();
            }

            /// <summary>
            /// Creates one small card at each blank's position, drawn above the blank. A click
            /// selects it, a right-click recruits directly, and dragging is off.
            /// </summary>
            private void CreateUnitCards()
            {
                unitCardObjects = new List<GameObject>(unitBlankObjects.Count);
                unitCards = new List<UnitCard>(unitBlankObjects.Count);

                for (int i = 0; i < unitBlankObjects.Count; i++)
                {
                    GameObject unitCardObject = NGUITools.AddChild(RootObject);
                    unitCardObject.name = "Recruitable Type Card " + i;
                    unitCardObject.transform.localPosition = unitBlankObjects[i].transform.localPosition;
                    BoxCollider bc = unitCardObject.AddComponent<BoxCollider>();
                    bc.size = new Vector3(UnitCardHelper.SmallCardWidth, UnitCardHelper.SmallCardHeight, 0);

                    var uc = unitCardObject.AddComponent<UnitCard>();
                    unitCards.Add(uc);
                    unitCardObject.AddCardSprites(baseDepth + 2, true);

                    uc.Init(true);
                    uc.Clicked += uc_Clicked;
                    uc.RightClicked += uc_RightClicked;
                    uc.CanDrag = false;

                    unitCardObjects.Add(unitCardObject);
                }
            }

            /// <summary>
            /// Shows one dot per unit in TotalInPool, up to the number of dot objects, and colours
            /// each by whether its index is below FreeInPool. For example, total 4 with 1 free
            /// gives one free dot and three used dots. The next-available text appears only when
            /// the pool has units but none free, with the turn count from the settlement
            /// population.
            /// </summary>
            public void SetPoolDots()
            {
                for (int i = 0; i < counterDotObjects.Count; i++)
                {
                    if (i < TotalInPool)
                    {
                        NGUITools.SetActive(counterDotObjects[i], true);
                        if (i < FreeInPool)
                            counterDots[i].color = UISettings.Instance.availabiltyIcon_Ok;
                        else
                            counterDots[i].color = UISettings.Instance.availabiltyIcon_Used;
                    }
                    else
                        NGUITools.SetActive(counterDotObjects[i], false);
                }

                // Set next available label
                if (FreeInPool > 0 || TotalInPool == 0)
                {
                    nextAvailableLabel.enabled = false;
                    nextAvailableTurns.enabled = false;
                }
                else
                {
                    int turns = CityCommon.CurrentSettlement.PopManager.GetTurnsUntilNextPoolUnitAvailableIn(PoolIndex); 
                    nextAvailableLabel.text = TextManager.TranslateFormatted("UI Next Available In", turns);
                    nextAvailableLabel.enabled = true; 
                    nextAvailableTurns.enabled = true;
                }

            }

            /// <summary>
            /// Right-clicking an active type card recruits it without selecting it first.
            /// </summary>
            private void uc_RightClicked(UnitCard uc, bool modifier)
            {
                if (!uc.Greyed)
                {
                    Sound2D.PlayUI("UnitTileSelect");
                    int index = unitCards.IndexOf(uc);
                    RecruitUnit(this, index);
                }
            }

            /// <summary>
            /// Passing the inverse of the card's current state makes a second click on the selected
            /// card deselect it.
            /// </summary>
            private void uc_Clicked(UnitCard uc, bool modifier)
            {
                Sound2D.PlayUI("UnitTileSelect");
                int index = unitCards.IndexOf(uc);
                SelectRecruitmentType(this, index, !uc.Selected);
            }
        }
        #endregion

        /// <summary>
        /// Runs only while the component is enabled; the work is skipped while the scroll panel is
        /// inactive or no description is open.
        /// </summary>
        private void Update()
        {
            if (recruitScrollPanel.activeInHierarchy && IDActive)
            {
                AnimateDescriptionPanelSize();
                SetDescriptionPanelClipArea();
            }
        }

        /// <summary>
        /// Moves the height 10 units per frame toward the target and clamps it so it lands exactly:
        /// from 180 to 245 takes seven frames, the last clamped from 250. Growing re-lays the rows
        /// and may push the scroll view up; shrinking detaches advanced details once the height
        /// settles with details closed.
        /// </summary>
        private void AnimateDescriptionPanelSize()
        {
            float step = 10f;
            if (IDescriptionHeight < IDescriptionTargetHeight)
            {
                IDescriptionHeight += step;
                if (IDescriptionHeight > IDescriptionTargetHeight)
                {
                    IDescriptionHeight = IDescriptionTargetHeight;
                }

                // An offset of 0 means fully revealed; this call also overwrites IDPanelOffset
                // with 0.
                PostionPoolsAndDescription(0f);
                recruitScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();

                TestPushUpScrollPos();
            }
            else
            if (IDescriptionHeight > IDescriptionTargetHeight)
            {
                IDescriptionHeight -= step;
                if (IDescriptionHeight < IDescriptionTargetHeight)
                {
                    IDescriptionHeight = IDescriptionTargetHeight;
                }

                if (!advancedDetailsOpen && IDescriptionHeight == IDescriptionTargetHeight)
                {
                    EnsureAdvancedDetailsPanelDetached();
                }

                PostionPoolsAndDescription(0f);
                recruitScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();
            }
        }

        // If we open at the same time as a scroll, we need to check if the panel needs pushing up 
        private static void TestPushUpScrollPos()
        {
            // posBottom is the description's bottom in scroll-panel space. The compared edge is
            // the cached clip centre y minus half its height, shifted by the current clip offset.
            // Example: centre 0, height 400, offset -100 gives -300; a bottom at -350 moves the
            // view up by 50.
            float posBottom = IDPanelTop - IDescriptionHeight + IDPanelOffset;

            var panel = recruitScrollPanel.GetComponent<UIPanel>();

            // we don't know if the panel position is offset, so use the
            // centre of the clip area for the top
            float clipTop = clippedArea.y - (clippedArea.w / 2) + panel.clipOffset.y;

            if (posBottom < clipTop)
            {
                float diff = clipTop - posBottom;

                var uiPanel = recruitScrollPanel.GetComponent<UIScrollView>();
                uiPanel.MoveRelative(new Vector3(0, diff, 0));
            }
        }

        /// <summary>
        /// Sizes scrollPanel2's clip to the revealed part of the description, height minus offset,
        /// centred below IDPanelTop. If the row's top, adjusted by the scroll panel's local y,
        /// passes the cached clip centre plus half the clip height, the clip is cut by the overhang
        /// and its centre moved down by half of it. Example: height 150, offset 0, top 140 gives a
        /// 150-high clip centred at 65.
        /// </summary>
        private static void SetDescriptionPanelClipArea()
        {
            float clipHeight = IDescriptionHeight - IDPanelOffset;
            if (clipHeight < 0)
                clipHeight = 0;

            float clipCentreY = IDPanelTop - clipHeight / 2;
            float parentPanelYOffset = recruitScrollPanel.transform.localPosition.y;
            float clipBottom = clippedArea.y + clippedArea.w / 2;      // use the centre
            float thisTop = IDPanelTop + parentPanelYOffset;

            if (thisTop > clipBottom)
            {
                // we need to shrink the description panel to fit in the parent clip area
                float diff = thisTop - clipBottom;

                clipHeight -= diff;
                clipCentreY -= diff / 2;

                if (clipHeight < 0)
                    clipHeight = 0;
            }

            // A zero-height clip hides the description entirely instead of leaving an empty clip
            // region active.
            if (clipHeight == 0)
            {
                NGUITools.SetActive(iDescriptionAnimator, false);
            }
            else
            {
                if (!iDescriptionAnimator.activeInHierarchy)
                    NGUITools.SetActive(iDescriptionAnimator, true);

                UIPanel clipPanel = scrollPanel2.GetComponent<UIPanel>();
                Vector4 baseClip = clipPanel.baseClipRegion;

                baseClip.y = clipCentreY;
                baseClip.w = clipHeight;

                clipPanel.baseClipRegion = baseClip;
            }
        }
    }
}
