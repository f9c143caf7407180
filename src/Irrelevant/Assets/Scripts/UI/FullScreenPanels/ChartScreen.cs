/*
 * Shows the statistics screen through UIManager. Start subscribes to screen changes, and Open
 * requests the Charts screen. The handler builds the panels on the first opening, rewrites the
 * text each time and hides the panels when another screen opens. Start must run before Open, or
 * the request reaches no handler here.
 */
using System.Text;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// The statistics screen: for each player still in the game, the recorded statistics
    /// (settlements, population, units, soldiers, battles…).
    /// </summary>
    internal static class ChartScreen
    {
        private static bool initialized;
        /// <summary>
        /// True only between the Charts screen opening and the next screen change.
        /// </summary>
        private static bool open;
        private static GameObject topPanel;
        private static GameObject centerPanel;
        private static UILabel chartLabel;

        public static void Start()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        public static void Open()
        {
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.Charts);
                // The stack and leader displays are closed only when the switch actually happens.
                HUD.StackDisplay.Close();
                HUD.LeaderDisplay.Close();
            }
        }

        private static void Initialize()
        {
            topPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FullScreenCharts/Panel_TopTitleCharts", CreateHUD.anchor_TC);
            centerPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FullScreenCharts/Panel_CenterCharts", CreateHUD.anchor_CC);
            ObjectHelper.GetComponentInChild<UILabel>(topPanel, "Label (Charts)").text = TextManager.Translate("UI Charts");
            chartLabel = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Chart)");
            initialized = true;
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.Charts)
            {
                // Panels are loaded on first use, so nothing is built until the charts are first
                // shown.
                if (!initialized)
                    Initialize();
                // Rebuilt at every opening, so the figures are current.
                chartLabel.text = GetChartText();
                FullScreenCommon.SetStandardBackgroundPicture();
                EnablePanels(true);
                open = true;
            }
            else if (open)
            {
                // Reached only when the charts were open, so the panels exist and unrelated screen
                // changes do not toggle them.
                EnablePanels(false);
                open = false;
            }
        }

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
        }

        /// <summary>
        /// One line per player still in the game that may win (not the bandits or rebels): the
        /// name, then each statistic as stored at the start of each turn, oldest first.
        /// </summary>
        public static string GetChartText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Player p in Player.Players)
            {
                // Eliminated players, players without recorded statistics and factions that cannot
                // win are left out.
                if (p.Eliminated || p.Stats == null || p.Faction.Rules.NoVictory)
                    continue;
                sb.Append(p.Faction.FullName);
                // Walks every Stat value below the Num marker, so a new statistic added before Num
                // appears here too.
                for (int s = 0; s < (int)StatsRecorder.Stat.Num; ++s)
                {
                    StatsRecorder.Stat stat = (StatsRecorder.Stat)s;
                    // Each statistic adds two spaces, its translated name, then its history joined
                    // by spaces, as in "  Settlements 1 2 2 3".
                    sb.Append("  ").Append(TextManager.Translate("UI Stat " + stat)).Append(' ').Append(string.Join(" ", p.Stats.GetHistory(stat)));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
