using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The panels that every front-end screen shares (the background), shown and hidden together
    /// with each screen's own panels.
    /// </summary>
    internal static class FECommon
    {
        private const string BackgroundPanelPath = "UI/Panels/UI_FrontEnd/Panel_FrontEndBG";

        private static GameObject backgroundPanel;

        public static bool PanelsEnabled { get; private set; }

        public static void EnablePanels(bool toggle)
        {
            if (backgroundPanel == null)
                backgroundPanel = CreateHUD.LoadAndAttachPanel(BackgroundPanelPath, CreateHUD.anchor_CC);
            PanelsEnabled = toggle;
            NGUITools.SetActive(backgroundPanel, toggle);
        }
    }
}
