/*
 * Builds front-end submenus of up to six labelled buttons and a back button, where each button
 * slot is tied to a FrontEndMenuAction entry. FrontEndOptionBase loads its panel prefabs and wires
 * the button handlers once, in its constructor. After that it shows or hides those panels whenever
 * UIManager announces a screen change, and it lays out the labels from menuActions each time its
 * own screen opens. Subclasses fill menuActions before switching to their screen, and they receive
 * a chosen entry through HandleMenuAction; clicks on unused or disabled slots are dropped here.
 */
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{    
    /// <summary>
    /// One submenu entry. A disabled entry is still shown, with a grey label, but ignores clicks.
    /// </summary>
    internal class FrontEndMenuAction
    {
        //top to bottom
        public enum Item
        {
            Settings,
            MapEditor,
            ScenarioEditor,
            NewScenario,
            LoadScenario
        }
        public Item Action;
        public string Text;
        public string Tooltip;
        public bool Enabled;

        public FrontEndMenuAction(Item ac, string text, string tt, bool enabled = true)
        {
            Action = ac;
            Text = text;
            Tooltip = tt;
            Enabled = enabled;
        }
    }

    internal abstract class FrontEndOptionBase
    {
        protected UIManager.Screen thisScreen;
        /// <summary>
        /// True while this screen is showing. It keeps the screen-change handler from re-enabling
        /// panels or laying out buttons twice, and subclasses check it before rebuilding
        /// menuActions.
        /// </summary>
        protected bool open = false;
        private GameObject centerPanel;
        private GameObject menuPanel;
        private GameObject bottomButtonPanel;
        private UIButton backButton;
        /// <summary>
        /// Six slots, matching the 'Image Button1' to 'Image Button6' children looked up in
        /// InitComponents; menuActions must never hold more entries than this.
        /// </summary>
        private UIButton[] menuButtons = new UIButton[6];
        private UILabel[] menuLabels = new UILabel[6];
        /// <summary>
        /// Colour of the prefab's first label, used to restore enabled entries in slots that an
        /// earlier layout turned grey.
        /// </summary>
        private Color menuLabelColor;
        protected List<FrontEndMenuAction> menuActions = new List<FrontEndMenuAction>();

        /// <summary>
        /// Prefabs must load before InitComponents, which searches inside them. The ScreenOpening
        /// subscription is not removed anywhere here, so the instance keeps reacting to screen
        /// changes.
        /// </summary>
        public FrontEndOptionBase(UIManager.Screen screen)
        {
            thisScreen = screen;
            LoadPrefabs();
            InitComponents();
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        protected void LoadPrefabs()
        {
            var panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_BottomFE_ButtonsSinglePlayer";
            menuPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_CC);

            panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo";
            if (AppController.UseChineseLogo())
            {
                panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo_Chinese";
            }
            centerPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_CC);

            panelPrefabName = "UI/Panels/UI_FrontEndFactionSelect/Panel_BottomButtons";
            bottomButtonPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_BR);
        }

        protected void InitComponents()
        {
            menuButtons[0] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button1");
            menuButtons[1] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button2");
            menuButtons[2] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button3");
            menuButtons[3] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button4");
            menuButtons[4] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button5");
            menuButtons[5] = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button6");

            //back button
            backButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button PlayGame");
            // The prefab's 'Image Button PlayGame' serves as this menu's back button and is
            // relabelled below, while its own 'Image Button Back' is hidden.
            UIButton bb2 = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Back");
            NGUITools.SetActive(bb2.gameObject, false);

            //button labels
            menuLabels[0] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label1");
            menuLabels[1] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label2");
            menuLabels[2] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label3");
            menuLabels[3] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label4");
            menuLabels[4] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label5");
            menuLabels[5] = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label6");
            menuLabelColor = menuLabels[0].color;

            ObjectHelper.GetComponentInChild<UILabel>(backButton.gameObject, false).text = TextManager.Translate("FE Back");

            //add handlers
            for (int i = 0; i < menuButtons.Length; i++)
            {
                // Every slot gets the same two handlers, and each handler finds its slot again by
                // matching the clicked object against menuButtons.
                EventListenerEx.Get(menuButtons[i].gameObject).onClick +=  MenuButtonHandler;
                EventListenerEx.Get(menuButtons[i].gameObject).onHover +=  MenuButtonTTHandler;
                menuLabels[i].gameObject.AddComponent<ButtonColorHelper>();
            }

            EventListenerEx.Get(backButton.gameObject).onClick +=  BackButtonHandler;
        }

        /// <summary>
        /// Fills slots from the top in list order and hides the rest. For example, three entries
        /// fill slots 0 to 2 and hide slots 3 to 5.
        /// </summary>
        protected void SetLabelButtons()
        {
            for (int i = 0; i < menuActions.Count; i++)
            {
                menuLabels[i].text = menuActions[i].Text;
                NGUITools.SetActive(menuButtons[i].gameObject, true);
                NGUITools.SetActive(menuLabels[i].gameObject, true);
                menuLabels[i].color = menuActions[i].Enabled ? menuLabelColor : Color.gray;
            }

            for (int i = menuActions.Count; i < menuButtons.Length; i++)
            {
                NGUITools.SetActive(menuButtons[i].gameObject, false);
                NGUITools.SetActive(menuLabels[i].gameObject, false);
            }
        }

        protected virtual void BackButtonHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("Cancel");
            UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
        }

        private void MenuButtonHandler(GameObject go)
        {
            // Maps the clicked object back to its slot index, or -1 if it is not a menu button.
            // With three actions, a click on 'Image Button5' gives 4, which is past the list and
            // is ignored.
            int target = System.Array.FindIndex(menuButtons, x => x.gameObject == go);            
            if (target == -1 || target >= menuActions.Count)
            {
                return;
            }
            else if (!menuActions[target].Enabled)
            {
                return;
            }
            else
            {
                HandleMenuAction(menuActions[target].Action);
            }
        }

        /// <summary>
        /// Leaving a button hides any tooltip, and entering one shows that slot's tooltip, using
        /// the same slot lookup as clicks.
        /// </summary>
        private void MenuButtonTTHandler(GameObject go, bool show)
        {
            if (!show)
            {
                OETooltip.Hide();
                return;
            }

            int target = System.Array.FindIndex(menuButtons, x => x.gameObject == go);
            if (target == -1 || target >= menuActions.Count)
            {
                return;
            }

            OETooltip.ShowText(menuActions[target].Tooltip);
        }

        /// <summary>
        /// Called only for an enabled entry in a used slot.
        /// </summary>
        protected abstract void HandleMenuAction(FrontEndMenuAction.Item menuItem);

        #region event handlers
        /// <summary>
        /// Map display goes back on only when the next screen is the map editor; leaving for any
        /// other screen keeps it off.
        /// </summary>
        private void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == thisScreen)
            {
                if (!open)
                {
                    EnablePanels(true);
                    Irrelevant.Assets.Scripts.UI.UIManager.MapDisplayEnabled = false;
                    SetLabelButtons();
                    open = true;
                }
            }
            else
            {
                if (open)
                {
                    EnablePanels(false);
                    open = false;

                    if (next == UIManager.Screen.MapEditor)
                    {
                        UIManager.MapDisplayEnabled = true;
                    }
                }
            }
        }
        #endregion

        private void EnablePanels(bool toggle)
        {
            // When hiding on the way to the main menu, the shared FECommon panels are left alone,
            // because MainMenu's EnablePanels turns them on there.
            if (toggle || UIManager.NextScreen != UIManager.Screen.FE_MainMenu)
            {
                FECommon.EnablePanels(toggle);
            }

            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(menuPanel, toggle);
            NGUITools.SetActive(bottomButtonPanel, toggle);
        }
    }
}
