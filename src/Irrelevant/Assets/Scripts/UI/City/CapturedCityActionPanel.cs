/*
 * Shows a panel that names a captured settlement and offers three buttons. Open stores the
 * settlement and shows the panel, and a button sends the chosen action for that settlement as an
 * order and hides the panel. Start must run once before Open, which writes to the label that Start
 * creates.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Asks what to do with a settlement just captured: occupy it, sack it, or destroy it. The
    /// choice is given as an order and the panel closes.
    /// </summary>
    internal static class CapturedCityActionPanel
    {
        private static GameObject panel;
        private static UILabel textLabel;

        /// <summary>
        /// Kept after Close, so it still names the last settlement offered.
        /// </summary>
        public static Settlement CurrentSettlement { get; private set; }

        public static void Start()
        {
            panel = CityPanelParts.CreatePanel("Captured City Panel", CreateHUD.anchor_CC);
            textLabel = CityPanelParts.AddLabel(panel, "Label (Text)");
            CityPanelParts.AddButton(panel, "Button Occupy", TextManager.Translate("CCP Occupy"), go => Choose(SettlementCaptureAction.Occupy));
            CityPanelParts.AddButton(panel, "Button Sack", TextManager.Translate("CCP Sack"), go => Choose(SettlementCaptureAction.Sack));
            CityPanelParts.AddButton(panel, "Button Destroy", TextManager.Translate("CCP Destroy"), go => Choose(SettlementCaptureAction.Destroy));
        }

        public static void Open(Settlement set)
        {
            CurrentSettlement = set;
            textLabel.text = string.Format(TextManager.Translate("CCP Captured"), set.Name);
            NGUITools.SetActive(panel, true);
        }

        public static void Close()
        {
            // The null check lets Close be called before Start has built the panel.
            if (panel != null)
                NGUITools.SetActive(panel, false);
        }

        public static void Choose(SettlementCaptureAction action)
        {
            Sound2D.PlayUI("DefaultButton");
            // The action is sent as its integer value, so reordering SettlementCaptureAction
            // changes the numbers sent.
            Orders.OrderHandleCapturedCity(CurrentSettlement, (int)action);
            Close();
        }
    }
}
