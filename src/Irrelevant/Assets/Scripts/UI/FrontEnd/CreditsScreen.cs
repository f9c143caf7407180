/*
 * Builds the credits panel on the first Open and switches to the credits screen. From then on,
 * visibility follows UIManager's screen changes rather than Open or the back button. The back
 * button plays a sound and opens the main menu.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The credits, shown when the main menu has been left idle; a click goes back to the menu.
    /// </summary>
    internal static class CreditsScreen
    {
        private static bool initialized;
        /// <summary>
        /// Tracks whether the credits screen is current; updated on every screen change.
        /// </summary>
        private static bool open;
        private static GameObject panel;

        public static void Open()
        {
            if (!initialized)
            {
                panel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FrontEnd/Panel_CenterFE_Credits", CreateHUD.anchor_CC);
                ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (Credits)").text = TextManager.Translate("FE Credits");
                EventListenerEx.Get(ObjectHelper.GetChildByName(panel, "Image Button Back")).onClick += BackHandler;
                // Subscribed once, together with the panel load, so the handler is never added
                // twice.
                UIManager.ScreenOpening += UIManager_ScreenOpening;
                initialized = true;
            }
            // Skips the change when the credits are already showing.
            if (!open)
                UIManager.ChangeScreen(UIManager.Screen.FE_Credits);
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            // Every screen change hides the panel unless the credits are the next screen.
            open = next == UIManager.Screen.FE_Credits;
            NGUITools.SetActive(panel, open);
            if (open)
                FECommon.EnablePanels(true);
        }

        private static void BackHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            MainMenu.Open();
        }
    }
}
