/*
 * Builds the panel and its single label on the first Open and reuses them afterwards; each Open
 * rewrites the whole text and shows the panel, and Close only hides it.
 */
using System.Text;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// The advanced details of an external building chosen in the improvement mode: its cost,
    /// upkeep and capabilities, and why the settlement cannot build it now, placed below the
    /// building's panel.
    /// </summary>
    internal static class ExternalBuildingDetailsPanel
    {
        private static GameObject panel;
        private static UILabel textLabel;

        public static BuildingType Building { get; private set; }

        public static void Open(Vector3 pos, Settlement set, BuildingType bt)
        {
            // Created once, so a Close before any Open finds no panel and does nothing.
            if (panel == null)
            {
                panel = CityPanelParts.CreatePanel("External Building Details", CreateHUD.anchor_BC);
                textLabel = CityPanelParts.AddLabel(panel, "Label (Details)");
            }
            // Close does not clear this, so it keeps the last opened building after the panel
            // hides.
            Building = bt;
            panel.transform.localPosition = pos;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(bt.ScreenName);
            // Cost and upkeep share one line, e.g. a cost of 120 and upkeep of 5 read "120 / 5".
            sb.AppendLine(bt.ConstructionCost + " / " + bt.Upkeep);
            foreach (Capability cap in bt.Capabilities)
                sb.AppendLine(cap.Description);
            // Reasons are listed only when the check fails, asked with the same arguments as the
            // check.
            if (!ConstructionHelper.CanExternalBeConstructed(bt, set, true))
                foreach (string reason in ConstructionHelper.GetResaonsExternalBuildingCantBeConstructed(bt, set, true))
                    sb.AppendLine(reason);
            textLabel.text = sb.ToString();
            NGUITools.SetActive(panel, true);
        }

        public static void Close()
        {
            if (panel != null)
                NGUITools.SetActive(panel, false);
        }
    }
}
