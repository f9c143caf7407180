/*
 * Runs the scenario editor's top strip: a horizontal scroll panel with one icon per non-eliminated
 * player, buttons to add a faction or open its settings, and three mode tabs. Show builds
 * everything once on first use, then re-pairs icons with players each time it opens. Icons are
 * pooled in factionIcons: this code only hides spare icons and never destroys them, and AddFaction
 * or SetFactionSymbols reuse them later. Clicks on an icon go through private static handlers to
 * ScenarioEditor. A right-click deletes a faction only after a yes/no box, and the pending player
 * is kept in playerToDelete until the answer comes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UnityUtils;
using DataManager = Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.UI.Editors
{
    /// <summary>
    /// All state is static, so there is one strip shared by every Show call, and icons and handlers
    /// persist between openings.
    /// </summary>
    class SEFactionSelector
    {
        /// <summary>
        /// The hide button
        /// </summary>
        private static GameObject hideButton;
        /// <summary>
        /// The faction selection button
        /// </summary>
        private static GameObject addFactionButton;
        /// <summary>
        /// The faction details button
        /// </summary>
        private static GameObject factionDetailsButton;
        /// <summary>
        /// The faction logo drag panel
        /// </summary>
        private static GameObject factionScollPanel;

        /// <summary>
        /// Position of first faction icon on the dragpanel
        /// </summary>
        private static Vector3 firstFactionPos;

        /// <summary>
        /// Offset between each faction icon and the next
        /// </summary>
        private static int factionOffset;
        /// <summary>
        /// The instruction label
        /// </summary>
        private static UILabel instructionLabel;
        /// <summary>
        /// The faction icons
        /// </summary>
        private static List<FactionDisplay> factionIcons = new List<FactionDisplay>();

        /// <summary>
        /// The settlement tab
        /// </summary>
        private static UITabBase settlementTab;
        /// <summary>
        /// The army tab
        /// </summary>
        private static UITabBase armyTab;
        /// <summary>
        /// The resource tab
        /// </summary>
        private static UITabBase resourceTab;

        /// <summary>
        /// The mode tabs
        /// </summary>
        private static TabSet modeTabs;

        /// <summary>
        /// The faction to be deleted
        /// </summary>
        private static Player playerToDelete;
        /// <summary>
        /// The initialized
        /// </summary>

        private static bool initialized;
        /// <summary>
        /// The scenario edit HUD
        /// </summary>
        private static GameObject mainPanel;
        /// <summary>
        /// The faction symbol template
        /// </summary>
        private static GameObject factionSymbolTemplate;

        /// <summary>
        /// The currently selected faction icon
        /// </summary>
        private static FactionDisplay selected;

        /// <summary>
        /// Show or hide the HUD
        /// </summary>
        /// <param name="show">Show</param>
        public static void Show(bool show)
        {
            // Initialize runs only on the first Show(true), so AddFaction, SelectPlayer,
            // UpdateSymbol and ClearModeIcons expect that call to have happened, because they use
            // fields it fills.
            if (show && !initialized)
            {
                Initialize();
            }

            // Hiding only deactivates the panel; icons, their players and the selection stay as
            // they are.
            NGUITools.SetActive(mainPanel, show);
            if (show)
            {
                // Players may have been added or eliminated while the panel was hidden, so the
                // pairing is rebuilt. SetFaction already clears each icon's highlight, and setting
                // selected to null keeps the field in step with that.
                SetFactionSymbols();
                selected = null;
            }
        }

        /// <summary>
        /// Adds a faction to the Faction Selection
        /// </summary>
        /// <param name="p"></param>
        public static void AddFaction(Player p)
        {
            // Is there a spare, hidden icon
            FactionDisplay fd = factionIcons.Find(x => !x.IsActive);

            // The first hidden icon keeps its old x slot, so a reused icon can appear between
            // visible ones. For example, with icons 0 to 3 and icon 1 hidden, the new player shows
            // in slot 1.
            if (fd != null)
            {
                fd.SetActive(true);
                fd.SetFaction(p);
            }
            else
            {
                // Otherwise add a new icon
                FactionDisplay newFI = AddNewFactionIcon();
                newFI.SetFaction(p);
                newFI.SetActive(true);
            }
        }

        /// <summary>
        /// Unlike a mouse click, this only highlights the icon and scrolls to it; ScenarioEditor is
        /// not told about a faction change. It does nothing if no icon holds p or it is already
        /// selected.
        /// </summary>
        public static void SelectPlayer(Player p)
        {
            FactionDisplay fd = factionIcons.Find(x => x.Faction == p);

            if (fd != null && fd != selected)
            {
                SelectFaction(fd);
                NGUIUtils.PositionScrollViewToMakeVisubleHoriz(factionScollPanel.GetComponent<UIScrollView>(), fd.Widget);
            }
        }

        /// <summary>
        /// SetFaction always clears the highlight, so an icon that was selected is highlighted
        /// again; selected still points to the same icon.
        /// </summary>
        public static void UpdateSymbol(Player p)
        {
            FactionDisplay fd = factionIcons.Find(x => x.Faction == p);
            if (fd != null)
            {
                bool wasSelected = fd.Selected;
                fd.SetFaction(p);
                if (wasSelected)
                {
                    fd.Select(wasSelected);
                }
            }
        }

        /// <summary>
        /// With no active tab, ModeTabChangedHandler, if ActiveChanged is raised, matches none of
        /// the three tabs and sets no mode.
        /// </summary>
        public static void ClearModeIcons()
        {
            modeTabs.SetActiveTab(null);
        }

        #region Private members

        /// <summary>
        /// Order matters: LoadPrefabs sets mainPanel, which FindComponents searches, and
        /// AddToolTips needs the buttons, tabs and label that FindComponents found.
        /// </summary>
        private static void Initialize()
        {
            LoadPrefabs();
            FindComponents();
            AddToolTips();
            initialized = true;
        }

        private static void FindComponents()
        {
            // Buttons
            hideButton = mainPanel.GetChildByName("Image Button Tab Top", true);
            addFactionButton = mainPanel.GetChildByName("Image Button Add Player", true);
            factionDetailsButton = mainPanel.GetChildByName("Image Button Player Settings", true);

            // Mode tabs
            settlementTab = mainPanel.GetComponentInChild<UIColorTab>("Tab_Cities", true);
            armyTab = mainPanel.GetComponentInChild<UIColorTab>("Tab_Units", true);
            resourceTab = mainPanel.GetComponentInChild<UIColorTab>("Tab_Events", true);

            // The tab set and its ActiveChanged subscription are created once, thanks to the
            // initialized guard in Show.
            modeTabs = new TabSet();
            modeTabs.AddTab(armyTab, null);
            modeTabs.AddTab(resourceTab, null);
            modeTabs.AddTab(settlementTab, null);
            modeTabs.ActiveChanged += ModeTabChangedHandler;

            // Faction logo scroll panel
            factionScollPanel = mainPanel.GetChildByName("Scroll Panel", true);
            // The placeholder sprite gives the slot layout: icons are spaced by its width, so with
            // width 64 and x 10 the third icon sits at x = 10 + 2*64 = 138.
            UISprite p1 = factionScollPanel.GetComponentInChild<UISprite>("FactionPosition01", true);
            firstFactionPos = p1.transform.localPosition;
            factionOffset = p1.width;

            // Instruction Label
            instructionLabel = factionScollPanel.GetComponentInChild<UILabel>("Instruction Label", true);

            // to preserve the translation text for the next scenario editor start, we temporarily unparent the instructionLabel and reparent it again after deleting all children
            // destroying the faction symbol prefabs in the Galaxy Editor and re-entering leads to a freeze/crash
            Transform oldParent = instructionLabel.transform.parent;
            instructionLabel.transform.parent = null;
            // This also removes the FactionPosition01 placeholder, which is why its position and
            // width are read first.
            factionScollPanel.DestroyAllChildren();
            instructionLabel.transform.parent = oldParent;

            // Set up buttons
            UIEventListener.Get(addFactionButton.gameObject).onClick += AddFactionButtonClickHandler;
            UIEventListener.Get(factionDetailsButton.gameObject).onClick += FactionDetailsButtonClickHandler;
            UIEventListener.Get(hideButton).onClick += CommonHandlers.PanelSliderClicked;
        }

        /// <summary>
        /// Loads the prefabs.
        /// </summary>
        private static void LoadPrefabs()
        {
            string prefab = "UI/Panels/UI_ScenarioEditor";
            mainPanel = CreateHUD.LoadAndAttachPanel(prefab, "Panel_TopFactionSelection", CreateHUD.anchor_TC);
            GameObject fcpPrefab = CreateHUD.LoadTemplatePanel("UI/Panels/UI_FactionSymbol_Template/Panel_FactionSymbolMP");
            // This child of the template panel is the object cloned for each icon in
            // AddNewFactionIcon.
            factionSymbolTemplate = fcpPrefab.GetChildByName("Dummy FactionSymbol_MP", true);
        }

        private static void AddToolTips()
        {
            addFactionButton.AddSimpleToolTipToObject("TT SE Add Faction Button");
            factionDetailsButton.AddSimpleToolTipToObject("TT SE Faction Settings Button");
            UIEventListener.Get(hideButton).onTooltip += CommonHandlers.PanelSliderTTHandler;

            settlementTab.gameObject.AddHeaderToolTipToObject("TT SE Settlement Mode Tab");
            armyTab.gameObject.AddHeaderToolTipToObject("TT SE Army Mode Tab");
            resourceTab.gameObject.AddHeaderToolTipToObject("TT SE Resource Mode Tab");

            // The instruction text is translated once, at initialization.
            instructionLabel.text = DataManager.TextManager.Translate("UI SE Add Player Instructions");
        }

        private static void OnFactionRightClicked(FactionDisplay fd)
        {
            Sound.Sound2D.PlayUI("DefaultButton");
            // A right-click does not change the selection; it only starts the delete confirmation.
            RemoveFaction(fd);
        }

        private static void OnFactionClicked(FactionDisplay fd)
        {
            Sound.Sound2D.PlayUI("DefaultButton");
            SelectFaction(fd);

            // ScenarioEditor is notified only when the clicked faction differs from
            // GameController.CurrentPlayer, so clicking the current player only updates the
            // highlight.
            if (GameController.CurrentPlayer != fd.Faction)
            {
                ScenarioEditor.OnSelectedFactionChanged(fd.Faction);
            }
        }

        private static void OnFactionDoubleClicked(FactionDisplay fd)
        {
            // Opens the same details view as the faction settings button.
            ScenarioEditor.OpenFactionDetails();
        }

        #region <----- button handlers ----->

        private static void AddFactionButtonClickHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("DefaultTab");
            ScenarioEditor.AddNewFaction();
        }

        private static void FactionDetailsButtonClickHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("DefaultTab");
            ScenarioEditor.OpenFactionDetails();
        }

        /// <summary>
        /// Handles the ActiveChanged event of the TabSet.
        /// </summary>        
        private static void ModeTabChangedHandler()
        {
            // If the active tab is none of the three, no mode is set.
            if (modeTabs.ActiveTab == settlementTab)
            {
                ScenarioEditor.SetMode(ScenarioEditor.EditMode.Settlement);
            }
            else if (modeTabs.ActiveTab == armyTab)
            {
                ScenarioEditor.SetMode(ScenarioEditor.EditMode.Army);
            }
            else if (modeTabs.ActiveTab == resourceTab)
            {
                ScenarioEditor.SetMode(ScenarioEditor.EditMode.Resource);
            }
        }
        #endregion
        #region <----- Faction icons ----->

        private static void RemoveFaction(FactionDisplay fd)
        {
            // The player is stored for DeleteFactionConfirmationHandler. A second right-click
            // before the box is answered replaces it, so the later icon's player is the one
            // deleted.
            playerToDelete = fd.Faction;
            ConfirmationBox.OpenSmallYesNo(
                DataManager.TextManager.Translate("UI SE Delete Faction Title"),
                DataManager.TextManager.Translate("UI SE Delete Faction Msg"),
                DeleteFactionConfirmationHandler);
        }

        private static void DeleteFactionConfirmationHandler(bool ok)
        {
            if (ok)
            {
                Sound.Sound2D.PlayUI("CancelMove");
                // Deletion is passed to ScenarioEditor with the player's Faction member; the icon
                // itself is not changed here.
                ScenarioEditor.DeleteFaction(playerToDelete.Faction);
            }
        }



        /// <summary>
        /// Select a faction icon
        /// </summary>
        /// <param name="fd"></param>
        private static void SelectFaction(FactionDisplay fd)
        {
            // Deselect the previous selection
            if (selected != null)
            {
                selected.Select(false);
            }
            // Passing null clears the selection after removing the old highlight.
            selected = fd;
            // Select the current selection
            if (fd != null)
            {
                fd.Select(true);
            }
        }

        /// <summary>
        /// Sets the faction symbols.
        /// </summary>
        private static void SetFactionSymbols()
        {
            // Pair up existing faction icons with players
            int i = 0;
            // i counts only players that are not eliminated, so icons stay packed. With players A,
            // B (eliminated) and C, icon 0 shows A and icon 1 shows C.
            foreach (Player p in Player.Players)
            {
                if (p.Eliminated)
                {
                    continue;
                }

                if (i >= factionIcons.Count)
                {
                    // AddNewFactionIcon appends to factionIcons, so factionIcons[i] is the icon
                    // just made when the list was one short.
                    FactionDisplay newFI = AddNewFactionIcon();
                }

                factionIcons[i].SetFaction(p);
                factionIcons[i].SetActive(true);
                ++i;
            }
            // hide spare icons
            while (i < factionIcons.Count)
            {
                // Icons beyond the live player count are hidden but stay in the list for reuse.
                factionIcons[i++].SetActive(false);
            }
        }

        /// <summary>
        /// Deselect all faction icons
        /// </summary>
        private static void DeselectAll()
        {
            foreach (FactionDisplay fd in factionIcons)
            {
                fd.Select(false);
            }
            selected = null;
        }

        /// <summary>
        /// Add a new faction icon to the scroll panel
        /// </summary>
        /// <returns>The new icon</returns>
        private static FactionDisplay AddNewFactionIcon()
        {
            // The constructor clones the template under the scroll panel and wires its mouse
            // handlers.
            FactionDisplay newFI = new FactionDisplay(factionScollPanel, factionSymbolTemplate);

            Vector3 pos = firstFactionPos;
            // Stagger along x
            pos.x += factionIcons.Count * factionOffset;
            newFI.SetPosition(pos);

            factionIcons.Add(newFI);
            return newFI;
        }

        #endregion

        #endregion

        /// <summary>
        /// Wraps one cloned icon: the player it shows, its child widgets, and the Selected and
        /// IsActive flags the outer class checks.
        /// </summary>
        private class FactionDisplay
        {
            public Player Faction; // political details          
            private GameObject gameObject; // the icon on the scroll panel       
            private UITexture factionSymbol; // Players icon
            private UISprite factionBackground; // Players colour
            private GameObject turnDoneSprite; // show when turn done
            private GameObject selectedSprite; // show if selected

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="parent">Where to add it</param>
            /// <param name="template">The prefab</param>
            public FactionDisplay(GameObject parent, GameObject template)
            {
                gameObject = NGUITools.AddChild(parent, template);
                GetComponents();
                UIScrollView scroller = parent.GetComponent<UIScrollView>();
                if (scroller != null)
                {
                    // Lets a drag that starts on an icon scroll the panel instead of being taken
                    // by the icon.
                    gameObject.MakeDragPanel(scroller);
                }
            }

            public bool Selected { get; private set; }

            public bool IsActive { get; private set; }

            public UIWidget Widget { get; private set; }

            /// <summary>
            /// Sets the faction.
            /// </summary>
            /// <param name="p">Player to get the colours from</param>
            public void SetFaction(Player p)
            {
                // Setting a player always clears the highlight; callers that want it kept, such as
                // UpdateSymbol, select it again.
                Faction = p;
                Select(false);
                SymbolSet fss = p.SymbolSet;
                // The symbol texture is tinted with the secondary colour and the background with
                // the primary colour.
                factionSymbol.mainTexture = fss.BannerSymbol;
                factionSymbol.color = fss.SecondaryColorUI;
                factionBackground.color = fss.PrimaryColorUI;
            }

            /// <summary>
            /// Select this faction icon
            /// </summary>
            /// <param name="selected"></param>
            public void Select(bool selected)
            {
                // Selected mirrors the highlight sprite, so the two must only be changed together
                // through this method.
                NGUITools.SetActive(selectedSprite, selected);
                Selected = selected;
            }

            /// <summary>
            /// Sets the position.
            /// </summary>
            /// <param name="pos">The pos.</param>
            public void SetPosition(Vector3 pos)
            {
                gameObject.transform.localPosition = pos;
            }

            public void SetActive(bool active)
            {
                NGUITools.SetActive(gameObject, active);
                // IsActive is what AddFaction uses to find a hidden icon to reuse.
                IsActive = active;
            }

            private void GetComponents()
            {
                factionSymbol = gameObject.GetComponentInChild<UITexture>("Texture_FactionSymbol", false);
                factionBackground = gameObject.GetComponentInChild<UISprite>("Sprite_FactionColorBG", false); ;
                turnDoneSprite = gameObject.GetChildByName("Sprite_Timer", false);
                selectedSprite = gameObject.GetChildByName("Sprite_Select", false);

                // Listeners are added once per icon, in the constructor; later SetFaction calls
                // reuse them without adding more.
                UIEventListener.Get(gameObject).onClick += ClickHandler;
                UIEventListener.Get(gameObject).onDoubleClick += DoubleClickHandler;
                UIEventListener.Get(gameObject).onTooltip += TooltipHandler;
                // The turn-done marker is hidden at creation; nothing else here shows it.
                turnDoneSprite.SetActive(false);
                // SelectPlayer uses the background widget to scroll the icon into view.
                Widget = factionBackground;
            }

            private void ClickHandler(GameObject go)
            {
                // A right button released this frame counts as a right-click; any other click
                // counts as a left-click.
                if (Input.GetMouseButtonUp(1))
                {
                    OnFactionRightClicked(this);
                }
                else
                {
                    OnFactionClicked(this);
                }
            }

            private void DoubleClickHandler(GameObject go)
            {
                OnFactionDoubleClicked(this);
            }

            private void TooltipHandler(GameObject go, bool show)
            {
                if (!show)
                {
                    OETooltip.Hide();
                    return;
                }

                // The tooltip has the screen name only when ContactDetails exists, then the
                // faction short name in brackets coloured with the primary colour, then a
                // translated hint line.
                string text = string.Empty;
                if (Faction.ContactDetails != null)
                {
                    text += Faction.ContactDetails.ScreenName + "\n";
                }
                text += "(" + GameTextHelper.WrapTextInColor(Faction.Faction.ShortName, Faction.SymbolSet.PrimaryColor) + ")\n";
                text += DataManager.TextManager.Translate("TT SE HUD Faction");
                OETooltip.ShowText(text);
            }
        }
    }
}
