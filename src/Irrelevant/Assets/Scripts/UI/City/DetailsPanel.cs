/*
 * Builds a panel with one tab button per DetailSet value and fills its title and text for
 * CityCommon.CurrentSettlement. Start must run once to create the panel, and Open shows it and
 * refreshes. A tab calls SetPageAndSection, which records the page and refreshes only while the
 * panel is visible. The chosen page stays in CurrentSet between openings.
 */
using System.Text;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// The details mode of the settlement screen: one page of figures at a time (money, food,
    /// population, noble or peasant unrest) for the settlement shown.
    /// </summary>
    internal static class DetailsPanel
    {
        public enum DetailSet
        {
            Money,
            Food,
            Population,
            NobleUnrest,
            PeasantUnrest,
        }

        private static GameObject panel;
        private static UILabel titleLabel;
        private static UILabel textLabel;

        /// <summary>
        /// Starts at Money, the first enum value, until a tab is chosen.
        /// </summary>
        public static DetailSet CurrentSet { get; private set; }

        public static void Start()
        {
            panel = CityPanelParts.CreatePanel("Details Panel", CreateHUD.anchor_CC);
            titleLabel = CityPanelParts.AddLabel(panel, "Label (Title)");
            textLabel = CityPanelParts.AddLabel(panel, "Label (Details)");
            foreach (DetailSet set in System.Enum.GetValues(typeof(DetailSet)))
            {
                // Each button's lambda captures its own copy, so every tab opens its own page
                // whatever the compiler's foreach capture rules.
                DetailSet page = set;
                // Button names and text keys come from the enum names, for example "Tab Food" and
                // "UI Details Food".
                CityPanelParts.AddButton(panel, "Tab " + set, TextManager.Translate("UI Details " + set), go => SetPageAndSection(page));
            }
        }

        public static void Open(bool freshOpen)
        {
            NGUITools.SetActive(panel, true);
            Refresh();
        }

        public static void Close()
        {
            if (panel != null)
                NGUITools.SetActive(panel, false);
        }

        public static void SetPageAndSection(DetailSet set)
        {
            CurrentSet = set;
            // While the panel is hidden, the next Open shows the new page instead.
            if (panel != null && panel.activeSelf)
                Refresh();
        }

        private static void Refresh()
        {
            titleLabel.text = TextManager.Translate("UI Details " + CurrentSet);
            textLabel.text = GetDetailsText(CityCommon.CurrentSettlement, CurrentSet);
        }

        /// <summary>
        /// The figures of one page for the settlement, one per line.
        /// </summary>
        public static string GetDetailsText(Settlement s, DetailSet set)
        {
            StringBuilder sb = new StringBuilder();
            switch (set)
            {
                case DetailSet.Money:
                    sb.AppendLine(TextManager.Translate("UI Finance Agriculture") + " " + s.GetFarmingIncome());
                    // Other tax is the sum of ordinary and special taxes; the trade line below
                    // likewise sums export and internal trade value.
                    sb.AppendLine(TextManager.Translate("UI Finance Other Tax") + " " + (s.GetTaxIncome() + s.GetSpecialTaxes()));
                    sb.AppendLine(TextManager.Translate("UI Finance Mining") + " " + s.GetMineIncome());
                    sb.AppendLine(TextManager.Translate("UI Finance Resources") + " " + s.GetResourceIncome());
                    sb.AppendLine(TextManager.Translate("UI Finance Trade") + " " + (s.TradeManager.GetTotalExportValue() + s.TradeManager.GetInternalTradeValue()));
                    // The last line uses Append, so the text has no trailing line break.
                    sb.Append(TextManager.Translate("UI Finance Income") + " " + s.GetTotalIncome());
                    break;
                case DetailSet.Food:
                    sb.Append(TextManager.Translate("UI Details Farmed Hexes") + " " + s.PopManager.GetFarmedHexes().Count);
                    break;
                case DetailSet.Population:
                    // Shown as current over maximum, for example "120 / 200".
                    sb.Append(s.PopManager.TotalPopulation + " / " + s.PopManager.MaxPopulation);
                    break;
                case DetailSet.NobleUnrest:
                    sb.Append(s.Unrest.NobleUnrest);
                    break;
                case DetailSet.PeasantUnrest:
                    sb.Append(s.Unrest.PeasantUnrest);
                    break;
            }
            return sb.ToString();
        }
    }
}
