/*
 * Builds and maintains the HUD list rows that show each of the current player's settlements. Init
 * must run first: it loads the row template from a panel and adds colliders to the template's
 * child widgets, so that every row cloned from it inherits them. CreateList fills a list with one
 * row per settlement, taking rows from a static pool that Release pushes onto, or building new
 * ones, and then has Update copy the settlement's state into sprite names, visibility and colors.
 * Clicks, double clicks, tooltips and hover on the background and the child widgets feed back into
 * settlement selection, the city view and the tooltip. Three pieces of static state are shared by
 * all rows: the template, the free-row pool, and the one row whose child colliders are switched
 * on.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.Models;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// One row of the settlement list. Its widgets are looked up by child name on a clone of the
    /// static template, so the names used here must match the template panel.
    /// </summary>
    internal class SettlementItem : ListItem
    {
        /// <summary>
        /// The row whose child colliders HoverHandler most recently switched on. Before it switches
        /// on another row's colliders, it switches these off again.
        /// </summary>
        private static SettlementItem lastItemThatHadCollidersActivated;

        // Helper objects
        private UISprite popIcon;
        private UISprite popArrowIcon;
        private UISprite farmIcon;
        private UISprite clearingIcon;
        private UISprite roadIcon;
        private UISprite buildingIcon;
        private UISprite siegeIcon;
        private UISprite warningIcon;
        private UISprite capitalBorder;
        private UISprite categorySprite;
        private UISprite statusGradient;
        private UILabel nameLabel;
        private UILabel populationLabel;
        private UISprite settlerAvailable;
        private UISprite leftUpdgradeWarning;
        private UISprite rightUpgradeWarning;
        private UISprite canUpgradeIndicator;

        /// <summary>
        /// Set by Init and cloned by the constructor. Init must have run before CreateList builds
        /// any new row.
        /// </summary>
        private static GameObject template;

        // The settlement that this ListItem represents
        public Settlement Settlement;

        /// <summary>
        /// Clones the template under parent, finds the widgets by child name, and wires the event
        /// handlers. It is private, so new rows come only from CreateList when the pool is empty.
        /// </summary>
        private SettlementItem(GameObject parent)
        {
            var container = NGUITools.AddChild(parent, template);
            // The clone is activated explicitly, whatever the active state of the template object
            // it was copied from.
            NGUITools.SetActive(container, true);

            gameObject = container;
            BackgroundSprite = ObjectHelper.GetComponentInChild<UISprite>(container, "ButtonBG");
            selectedSprite = ObjectHelper.GetComponentInChild<UISprite>(container, "ButtonSelected");
            icon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (CityType)");
            popIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon Population)");
            popArrowIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon PopulationArrow)");
            siegeIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon StatusSiege)");
            farmIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon StatusImprovement)");
            buildingIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon StatusBuilding)");
            warningIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon StatusWarning)");
            clearingIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon StatusClearing)");
            roadIcon = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon StatusRoad)");
            categorySprite = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Category Gradient)");
            statusGradient = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Status Gradient)");
            capitalBorder = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (Icon Capital)");
            settlerAvailable = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (SettlerAvailable)");
            leftUpdgradeWarning = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (UpgradeArrowLeft)");
            rightUpgradeWarning = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (UpgradeArrowRight)");
            canUpgradeIndicator = ObjectHelper.GetComponentInChild<UISprite>(container, "Sprite (UpgradeArrowSimple)");
            nameLabel = ObjectHelper.GetComponentInChild<UILabel>(container, "Label (Settlement Name)");
            populationLabel = ObjectHelper.GetComponentInChild<UILabel>(container, "Label (Population)");

            // These five objects are forced active here. From then on, Update shows or hides them
            // only through each sprite's enabled flag, and the tooltip code reads that flag
            // through isActiveAndEnabled.
            NGUITools.SetActive(capitalBorder.gameObject, true);
            NGUITools.SetActive(settlerAvailable.gameObject, true);
            NGUITools.SetActive(canUpgradeIndicator.gameObject, true);
            NGUITools.SetActive(leftUpdgradeWarning.gameObject, true);
            NGUITools.SetActive(rightUpgradeWarning.gameObject, true);

            // Only the background gets the hover handler. The child widgets get click,
            // double-click and tooltip, so hovering the row is tracked through the background
            // alone.
            EventListenerEx.Get(BackgroundSprite.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(BackgroundSprite.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(BackgroundSprite.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(BackgroundSprite.gameObject).onHover += HoverHandler;
            
            EventListenerEx.Get(icon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(popIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(popArrowIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(populationLabel.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(farmIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(buildingIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(warningIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(clearingIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(roadIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(settlerAvailable.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(leftUpdgradeWarning.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(rightUpgradeWarning.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(canUpgradeIndicator.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(siegeIcon.gameObject).onClick += ClickHandler;

            EventListenerEx.Get(icon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(popIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(popArrowIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(populationLabel.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(farmIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(buildingIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(warningIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(clearingIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(roadIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(settlerAvailable.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(leftUpdgradeWarning.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(rightUpgradeWarning.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(canUpgradeIndicator.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(siegeIcon.gameObject).onDoubleClick += DoubleClickHandler;

            EventListenerEx.Get(icon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(popIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(popArrowIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(populationLabel.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(farmIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(buildingIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(warningIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(clearingIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(roadIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(settlerAvailable.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(leftUpdgradeWarning.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(rightUpgradeWarning.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(canUpgradeIndicator.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(siegeIcon.gameObject).onTooltip += ToolTipHandler;

            // AddColliders gave the template's name label a collider, and this removes it from
            // each clone. The label then has no collider and no handlers. Unity's Object.Destroy
            // takes effect at the end of the frame, not at once.
            var labelCollider = nameLabel.GetComponent<BoxCollider>();
            Object.Destroy(labelCollider);
        }

        /// <summary>
        /// Pool of released rows. Release appends to it and CreateList takes from its end, so the
        /// most recently released row is reused first.
        /// </summary>
        private static List<SettlementItem> freeList = new List<SettlementItem>();

        // Load the ListItem template
        public static void Init()
        {
            // The template is a child of the loaded panel. AddColliders then changes that
            // template, so it must run before the first clone is made.
            var panel = CreateHUD.LoadTemplatePanel("UI/Panels/UI_ListPanelTemplate/Panel_ListViewTemplateCities");
            template = ObjectHelper.GetChildByName(panel, "Dummy_ListViewTemplateCities");

            AddColliders();
        }

        /// <summary>
        /// Returns one row per settlement of the current player, reparenting pooled rows under
        /// container or building new ones there. If the player has no settlements, the list is
        /// empty and the pool is untouched.
        /// </summary>
        public static List<ListItem> CreateList(GameObject container)
        {
            var list = new List<ListItem>();

            foreach (var settlement in Settlement.OfPlayer(GameController.CurrentPlayer))
            {
                SettlementItem settlementItem = null;
                if (freeList.Count > 0)
                {
                    // Removing the last element means List.RemoveAt does not have to shift the
                    // other entries.
                    var i = freeList.Count - 1;
                    settlementItem = freeList[i];
                    freeList.RemoveAt(i);

                    settlementItem.gameObject.transform.parent = container.transform;
                    NGUITools.SetActive(settlementItem.gameObject, true);
                }
                else
                {
                    settlementItem = new SettlementItem(container);
                }
                // Selection is cleared before Update runs, because Update copies Selected into
                // selectedSprite.enabled. This keeps a pooled row from showing the selection it
                // had before.
                settlementItem.Select(false);
                settlementItem.Update(settlement);

                list.Add(settlementItem);
            }
            // SortList has an empty body, so the rows keep the order in which Settlement.OfPlayer
            // enumerated them.
            SortList(list);
            return list;
        }

        /// <summary>
        /// Takes the list by reference and has no statements, so it leaves both the items and their
        /// order unchanged.
        /// </summary>
        public static void SortList(List<ListItem> items)
        {
        }

        /// <summary>
        /// Rewrites every indicator from set. Each flag is assigned in both its true and false
        /// cases, so a reused row keeps nothing from the settlement it showed before. It also
        /// stores set, which the event handlers later read.
        /// </summary>
        public void Update(Settlement set)
        {
            // Store settlement
            Settlement = set;

            // Update text
            nameLabel.text = set.Name;

            // Update selection status
            selectedSprite.enabled = Selected;

            // Update settlement type icon
            string spriteName;
            // Picks the icon from the level. Level 0 gives the town icon, with a separate icon for
            // horde settlements. Level 1 gives the city icon, and any other level gives the
            // large-city icon.
            if (set.SettlementDescription.Level == 0)
            {
                spriteName = set.IsHordeSettlement ? "G_Icon_List_Town_Mongol_01" : "G_Icon_List_Town_01";
            }
            else if (set.SettlementDescription.Level == 1)
            {
                spriteName = "G_Icon_List_City_01";
            }
            else
            {
                spriteName = "G_Icon_List_CityLarge_01";
            }

            icon.SetSpritePerfectly(spriteName);

            // Capital icon on single cities
            capitalBorder.enabled = set.Owner.Capital == set;

            // Update population
            populationLabel.text = set.PopManager.TotalPopulation.ToString();

            // Update population growth 
            var projectedPopulationGrowth = set.PopManager.GetProjectedGrowthRate();
            // Growth thresholds for the arrow. A rate below -0.02 shows decrease, a rate from
            // -0.02 up to below 0.02 shows steady, and 0.02 or more shows increase. For example,
            // -0.02 is steady and 0.02 is increase.
            string growthSprite;
            if (projectedPopulationGrowth < -0.02f)
            {
                growthSprite = "G_Icon_List_PopDecrease_01";
            }
            else if (projectedPopulationGrowth < 0.02f)
            {
                growthSprite = "G_Icon_List_PopSteady_01";
            }
            else
            {
                growthSprite = "G_Icon_List_PopIncrease_01";
            }
            popArrowIcon.SetSpritePerfectly(growthSprite);

            // Update "Building" icon
            var building = set.InternalBuildQueue.Items.Count > 0 || set.ExternalBuildQueue.Items.Count > 0;
            // Shown when either the internal or the external build queue has at least one item.
            buildingIcon.enabled = building;

            // Update Farm icon
            var farming = set.FarmImprovementQueue.Items.Count > 0;
            farmIcon.enabled = farming;

            // Update Road icon
            var road = set.RoadImprovementQueue.Items.Count > 0;
            roadIcon.enabled = road;

            // Update Clearing icon
            var clearing = set.ClearanceImprovementQueue.Items.Count > 0;
            clearingIcon.enabled = clearing;

            // Update unrest icon
            var reallyUnhappy = set.Unrest.IsNobleRevoltDanger() || set.Unrest.IsPeasantRevoltDanger();
            var kindaUnhappy = set.Unrest.AnyNobleEffects() || set.Unrest.AnyPeasantEffects();

            // The warning icon appears for revolt danger or for any noble or peasant unrest
            // effect. The same two flags feed the status gradient below.
            if (reallyUnhappy || kindaUnhappy)
            {
                warningIcon.enabled = true;
            }
            else
            {
                warningIcon.enabled = false;
            }

            // Update siege icon
            siegeIcon.enabled = SettlementHelper.TestEnemyInTerritory(set);

            // Update category
            var level = set.SettlementDescription.Level;
            // Only level 2 maps to the large color and level 1 to the medium color. Every other
            // level, including 0, gets the small color.
            var colorFromStyleSheet = level == 2
                ? UISettings.Instance.ListSettlementLarge : level == 1
                    ? UISettings.Instance.ListSettlementMedium
                        : UISettings.Instance.ListSettlementSmall;
            categorySprite.color = colorFromStyleSheet;

            // Update status gradient
            var dangerous = false;
            var warning = false;
            if (projectedPopulationGrowth < -0.2f)
            {
                dangerous = true;
            }
            else if (projectedPopulationGrowth < 0.0f)
            {
                warning = true;
            }
            // Revolt danger raises danger and any unrest effect raises warning, whatever the
            // growth rate. For example, growth of +0.1 with revolt danger still gives danger.
            if (reallyUnhappy)
            {
                dangerous = true;
            }
            if (kindaUnhappy)
            {
                warning = true;
            }

            // Danger takes precedence over warning. When neither flag is set, the gradient is
            // hidden, not recolored.
            if (dangerous)
            {
                statusGradient.color = UISettings.Instance.ListSettlementDanger;
                statusGradient.enabled = true;
            }
            else if (warning)
            {
                statusGradient.color = UISettings.Instance.ListSettlementWarning;
                statusGradient.enabled = true;
            }
            else
            {
                statusGradient.enabled = false;
            }

            // Update "settler available" icon
            var settlerAvailable = set.PopManager.TestCivilianRecPoolNotEmpty();
            // The local variable has the same name as the field, so the field is reached through
            // this.
            this.settlerAvailable.enabled = settlerAvailable;

            // Update upgradable indicator
            var canUpgrade = ConstructionHelper.SettlementCanUpgrade(set);
            var overcrowded = set.PopManager.WarnOfOvercrowding;
            var noSpace = set.GetNumFreeSlots() == 0;

            // Three outcomes. If the settlement can upgrade and has no free slot or is
            // overcrowded, both side arrows show. If it can upgrade with neither problem, only the
            // simple indicator shows. If it cannot upgrade, all three are hidden.
            leftUpdgradeWarning.enabled = canUpgrade && (noSpace || overcrowded);
            rightUpgradeWarning.enabled = canUpgrade && (noSpace || overcrowded);
            canUpgradeIndicator.enabled = canUpgrade && !(noSpace || overcrowded);
        }
        /// <summary>
        /// Hides the row and returns it to the pool. It stays under its old parent until CreateList
        /// reparents it on reuse.
        /// </summary>
        public override void Release()
        {
            NGUITools.SetActive(gameObject, false);
            freeList.Add(this);
        }
        /// <summary>
        /// Runs once from Init, on the template. It adds colliders to the fifteen named children so
        /// that every clone has them.
        /// </summary>
        private static void AddColliders()
        {
            UISprite bg = ObjectHelper.GetComponentInChild<UISprite>(template, "ButtonBG");
            // The background's depth drops by one, which places it further below the child widgets
            // in NGUI's depth order.
            bg.depth = bg.depth - 1;

            GameObject go1 = ObjectHelper.GetChildByName(template, "Sprite (CityType)");
            NGUIUtils.AddCollider(go1, false);

            GameObject go2 = ObjectHelper.GetChildByName(template, "Sprite (Icon Population)");
            NGUIUtils.AddCollider(go2, false);

            GameObject go3 = ObjectHelper.GetChildByName(template, "Sprite (Icon PopulationArrow)");
            NGUIUtils.AddCollider(go3, false);

            GameObject go4 = ObjectHelper.GetChildByName(template, "Label (Population)");
            NGUIUtils.AddCollider(go4, false);

            GameObject go5 = ObjectHelper.GetChildByName(template, "Sprite (Icon StatusImprovement)");
            NGUIUtils.AddCollider(go5, false);

            GameObject go6 = ObjectHelper.GetChildByName(template, "Sprite (Icon StatusBuilding)");
            NGUIUtils.AddCollider(go6, false);

            GameObject go7 = ObjectHelper.GetChildByName(template, "Sprite (Icon StatusWarning)");
            NGUIUtils.AddCollider(go7, false);

            GameObject go8 = ObjectHelper.GetChildByName(template, "Sprite (Icon StatusClearing)");
            NGUIUtils.AddCollider(go8, false);

            GameObject go9 = ObjectHelper.GetChildByName(template, "Sprite (Icon StatusRoad)");
            NGUIUtils.AddCollider(go9, false);

            GameObject go10 = ObjectHelper.GetChildByName(template, "Sprite (Icon StatusSiege)");
            NGUIUtils.AddCollider(go10, false);

            GameObject go11 = ObjectHelper.GetChildByName(template, "Sprite (SettlerAvailable)");
            NGUIUtils.AddCollider(go11, false);

            GameObject go12 = ObjectHelper.GetChildByName(template, "Sprite (UpgradeArrowLeft)");
            NGUIUtils.AddCollider(go12, false);

            GameObject go13 = ObjectHelper.GetChildByName(template, "Sprite (UpgradeArrowRight)");
            NGUIUtils.AddCollider(go13, false);

            GameObject go14 = ObjectHelper.GetChildByName(template, "Sprite (UpgradeArrowSimple)");
            NGUIUtils.AddCollider(go14, false);

            // This label's collider is destroyed again on every clone by the constructor.
            GameObject go15 = ObjectHelper.GetChildByName(template, "Label (Settlement Name)");
            NGUIUtils.AddCollider(go15, false);
        }

        /// <summary>
        /// Turns the colliders of the row's direct children on or off, skipping the background and
        /// any child without a Collider. Deeper descendants are not visited.
        /// </summary>
        private void SetSubObjectCollidersActive(bool enable)
        {
            var nbChildren = gameObject.transform.childCount;
            for (var i = 0; i < nbChildren; ++i)
            {
                var transform = gameObject.transform.GetChild(i);
                if (transform.gameObject == BackgroundSprite.gameObject)
                {
                    continue;
                }
                var collider = transform.GetComponent<Collider>();
                if (collider == null)
                {
                    continue;
                }
                collider.enabled = enable;
            }
        }

        /// <summary>
        /// The go argument is not used. On the game and scenario-editor screens, a right button
        /// released this frame opens the city view. Any other click selects the settlement, plays
        /// the button sound and moves the view to it. On the settlement screen, a click plays the
        /// sound and opens the city view. On any other screen nothing happens.
        /// </summary>
        private void ClickHandler(GameObject go)
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game ||
                UIManager.CurrentScreen == UIManager.Screen.ScenarioEditor )
            {
                if (Input.GetMouseButtonUp(1)) // Right clicked
                {
                    CityCommon.OpenForSettlement(Settlement);
                    return;
                }

                ListDisplay.SelectSettlement(Settlement);
                Sound2D.PlayUI("DefaultButton");
                UIHelper.LookAt(Settlement.WorldPos);
            }
            else if (UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                Sound2D.PlayUI("DefaultButton");
                CityCommon.OpenForSettlement(Settlement);
            }
            
        }

        /// <summary>
        /// Opens the city view, but only on the game and scenario-editor screens. On the settlement
        /// screen, the single-click handler already opens it.
        /// </summary>
        private void DoubleClickHandler(GameObject go)
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game ||
                UIManager.CurrentScreen == UIManager.Screen.ScenarioEditor)
            {
                CityCommon.OpenForSettlement(Settlement);
            }
        }

        /// <summary>
        /// Hides the tooltip when show is false. Otherwise it builds text according to which widget
        /// raised the event. The background, and any widget matched by no branch, gets the status
        /// summary in the final branch.
        /// </summary>
        private void ToolTipHandler(GameObject go, bool show)
        {
            if (!show)
            {
                OETooltip.Hide();
                return;
            }

            string text;
            if (go == icon.gameObject || go == siegeIcon.gameObject || go == canUpgradeIndicator.gameObject ||
                go == leftUpdgradeWarning.gameObject || go == rightUpgradeWarning.gameObject)
            {
                // The first facility whose type is the city-level virtual building supplies the
                // tooltip heading.
                var baseBuilding = Settlement.Facilities.Find(x => x.Type.VirtualBuilding == BuildingType.VirtualBuildingType.CityLevel);

                // The heading is followed by the slot buildings in use and the number allowed at
                // this settlement's level.
                text = baseBuilding.Type.ScreenName + "\n" + TextManager.TranslateFormatted("TT List City Icon", Settlement.NumSlotBuildings, Settlement.SettlementDescription.NumSlotBuildingsAllowed);

                var numDamagedBuildings = 0;
                foreach (var building in Settlement.Facilities)
                {
                    // Counts damaged buildings, leaving out virtual building types and buildings
                    // that have an ExtBuilding.
                    if (building.IsDamaged && building.ExtBuilding == null && !building.Type.IsVirtualBuilding)
                    {
                        numDamagedBuildings++;
                    }
                }

                if( numDamagedBuildings > 0)
                {
                    text = text + "\n" + TextManager.TranslateFormatted("TT List Damaged Buildings", numDamagedBuildings);
                }

                // Damaged walls and damaged gates are added into one count.
                var numDamagedWalls = Settlement.GetNumWallsDamaged(WallProxy.WallPieceType.Wall) + Settlement.GetNumWallsDamaged(WallProxy.WallPieceType.Gate);
                if (numDamagedWalls > 0)
                {
                    text = text + "\n" + TextManager.TranslateFormatted("TT List Damaged Walls", numDamagedWalls);
                }

                // The capital is compared against the current player here, while Update compares
                // against the settlement's owner.
                if (GameController.CurrentPlayer.Capital == Settlement)
                {
                    text = text + "\n" + TextManager.Translate("TT List Capital");
                }

                // Reads the flags that the last Update set instead of recomputing them. When both
                // problems apply, overcrowding is checked first, so only the overcrowding line
                // appears.
                if(canUpgradeIndicator.isActiveAndEnabled)
                {
                    text = text + "\n" + TextManager.Translate("TT Settlement May Upgrade");
                }
                else if(leftUpdgradeWarning.isActiveAndEnabled)
                {
                    if (Settlement.PopManager.WarnOfOvercrowding)
                    {
                        text = text + "\n" + TextManager.Translate("TT Settlement Overcrowded");
                    }
                    else if (Settlement.GetNumFreeSlots() == 0)
                    {
                        text = text + "\n" + TextManager.Translate("TT No Building Space");
                    }
                }

                if(siegeIcon.isActiveAndEnabled)
                {
                    text = text + "\n" + TextManager.Translate("TT Enemy In Territory");
                }
            }
            else if (go == populationLabel.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Population", Settlement.PopManager.TotalPopulation, Settlement.PopManager.MaxPopulation);
            }
            else if( go == settlerAvailable.gameObject)
            {
                text = TextManager.Translate("TT Settler Available");
            }
            else if (go == popArrowIcon.gameObject || go == popIcon.gameObject)
            {
                // The population icon and the arrow share this tooltip. A note is appended when
                // the settler sprite is currently shown.
                text = TextManager.TranslateFormatted("TT List Growth", Settlement.PopManager.GetProjectedGrowthRate());
                if(settlerAvailable.isActiveAndEnabled)
                {
                    text = text + "\n\n" + TextManager.Translate("TT Settler Available Indicator");
                }
            }
            else if (go == farmIcon.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Farms", Settlement.FarmImprovementQueue.Items.Count);
            }
            else if (go == buildingIcon.gameObject)
            {
                // Lists the internal queue, then the external queue, each by its first item and
                // the count of items after it. For example, 3 internal and 1 external items give
                // "Internal 2" with the first name and 2, a newline, then "External 1". The
                // newline is added only if internal text already exists.
                text = string.Empty;
                var iCount = Settlement.InternalBuildQueue.Items.Count;
                var eCount = Settlement.ExternalBuildQueue.Items.Count;
                if (iCount > 0)
                {
                    if (iCount == 1)
                    {
                        text = TextManager.TranslateFormatted("TT List Building Internal 1", Settlement.InternalBuildQueue.Items[0].Building.ScreenName);
                    }
                    else
                    {
                        text = TextManager.TranslateFormatted("TT List Building Internal 2", Settlement.InternalBuildQueue.Items[0].Building.ScreenName, iCount - 1);
                    }
                }
                if (eCount > 0)
                {
                    if (text != string.Empty) { text += "\n"; }
                    if (eCount == 1)
                    {
                        text += TextManager.TranslateFormatted("TT List Building External 1", Settlement.ExternalBuildQueue.Items[0].Building.ScreenName);
                    }
                    else
                    {
                        text += TextManager.TranslateFormatted("TT List Building External 2", Settlement.ExternalBuildQueue.Items[0].Building.ScreenName, eCount - 1);
                    }
                }
            }
            else if (go == roadIcon.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Roads", Settlement.RoadImprovementQueue.Items.Count);
            }
            else if (go == clearingIcon.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Clearing", Settlement.ClearanceImprovementQueue.Items.Count);
            }
            else if (go == warningIcon.gameObject)
            {
                // One noble line and one peasant line at most. Within each group, revolt danger
                // replaces the high-unrest text, and a newline goes between the two lines only
                // when both are present.
                text = string.Empty;
                if (Settlement.Unrest.IsNobleRevoltDanger())
                {
                    text += TextManager.Translate("TT List Warning Noble Revolt");
                }
                else if( Settlement.Unrest.AnyNobleEffects())
                {
                    text += TextManager.Translate("TT List Warning High Noble Unrest");
                }

                var REALLYPEASANTUNHAPPY = Settlement.Unrest.IsPeasantRevoltDanger();
                var kindaPeasantUnhappy = Settlement.Unrest.AnyPeasantEffects();
                if (REALLYPEASANTUNHAPPY || kindaPeasantUnhappy)
                {
                    if (text != string.Empty) { text += "\n"; }
                    if (REALLYPEASANTUNHAPPY)
                    {
                        text += TextManager.Translate("TT List Warning Peasant Revolt");
                    }
                    else if (kindaPeasantUnhappy)
                    {
                        text += TextManager.Translate("TT List Warning High Peasant Unrest");
                    }
                }
            }
            else
            {
                // Status summary using the same -0.2 and 0 growth thresholds as the gradient,
                // followed by noble and peasant lines, each on its own line. For example, growth
                // of -0.3 with no unrest gives only the danger line. If nothing applies, the
                // normal-status text is shown.
                text = string.Empty;
                var projectedPopulationGrowth = Settlement.PopManager.GetProjectedGrowthRate();
                if (projectedPopulationGrowth < -0.2f)
                {
                    text = TextManager.Translate("TT Lists Danger Falling Population");
                }
                else if (projectedPopulationGrowth < 0.0f)
                {
                    text = TextManager.Translate("TT Lists Warning Falling Population");
                }

                var REALLYNOBLEUNHAPPY = Settlement.Unrest.IsNobleRevoltDanger();
                var kindaNobleUnhappy = Settlement.Unrest.AnyNobleEffects();
                if (REALLYNOBLEUNHAPPY || kindaNobleUnhappy)
                {
                    if (text != string.Empty) { text += "\n"; }
                    if (REALLYNOBLEUNHAPPY)
                    {
                        text += TextManager.Translate("TT List Warning Noble Revolt");
                    }
                    else if (kindaNobleUnhappy)
                    {
                        text += TextManager.Translate("TT List Warning High Noble Unrest");
                    }
                }

                var REALLYPEASANTUNHAPPY = Settlement.Unrest.IsPeasantRevoltDanger();
                var kindaPeasantUnhappy = Settlement.Unrest.AnyPeasantEffects();
                if (REALLYPEASANTUNHAPPY || kindaPeasantUnhappy)
                {
                    if (text != string.Empty) { text += "\n"; }
                    if(REALLYPEASANTUNHAPPY)
                    {
                        text += TextManager.Translate("TT List Warning Peasant Revolt");
                    }
                    else if( kindaPeasantUnhappy)
                    {
                        text += TextManager.Translate("TT List Warning High Peasant Unrest");
                    }
                }

                if (text == string.Empty)
                {
                    text = TextManager.Translate("TT List Settlement Normal");
                }
            }

            // Every branch assigns text, so a tooltip is always shown here, although it can be
            // empty in the building branch when both queues are empty.
            OETooltip.ShowText(text);
        }

        /// <summary>
        /// Only the background raises this, so go's parent is the row root. When the pointer enters
        /// a row, any other row's child colliders are switched off and this row's are switched on.
        /// Leaving does nothing, so colliders stay on until another row is entered. Entering the
        /// same row again skips both steps.
        /// </summary>
        void HoverHandler(GameObject go, bool over)
        {
            if (over)
            {
                var needsSwitch = lastItemThatHadCollidersActivated != null &&
                    go.transform.parent.gameObject != lastItemThatHadCollidersActivated.gameObject;
                if (needsSwitch)
                {
                    lastItemThatHadCollidersActivated.SetSubObjectCollidersActive(false);
                    lastItemThatHadCollidersActivated = null;
                }
                // only activate when the colliders are not yet active
                if (lastItemThatHadCollidersActivated == null || go.transform.parent.gameObject != lastItemThatHadCollidersActivated.gameObject)
                {
                    SetSubObjectCollidersActive(true);
                    lastItemThatHadCollidersActivated = this;
                }
            }
        }
    }
}
