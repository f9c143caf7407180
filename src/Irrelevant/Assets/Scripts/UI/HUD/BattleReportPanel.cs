using System.Text;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Modal window reporting a battle: who won, and each side's stacks with their soldiers lost
    /// and kills.
    /// </summary>
    internal class BattleReportPanel : EventMessageBase
    {
        private static BattleReportPanel Instance;
        private UILabel descriptionLabel;

        public static BattleReportData Report { get; private set; }

        private BattleReportPanel()
        {
            eventPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_Notifications/Panel_CenterNotificationEvent", CreateHUD.anchor_CC);
            InitCommonItems();
            descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Notification");
            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start()
        {
            Instance = new BattleReportPanel();
        }

        public static void Open(BattleReportData report)
        {
            Report = report;
            Instance.descriptionLabel.text = GetReportText(report);
            Instance.InstanceOpen(null, report.Name);
        }

        public static string GetReportText(BattleReportData report)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(TextManager.Translate(report.AttackerWon ? "UI Battle Attacker Won" : report.DefenderWon ? "UI Battle Defender Won" : "UI Battle Undecided"));
            AppendSide(sb, "UI Battle Attackers", report.AttackerStacks);
            AppendSide(sb, "UI Battle Defenders", report.DefenderStacks);
            return sb.ToString();
        }

        private static void AppendSide(StringBuilder sb, string heading, System.Collections.Generic.List<BattleReportData.StackData> stacks)
        {
            sb.AppendLine(TextManager.Translate(heading));
            foreach (var stack in stacks)
            {
                int losses = 0, kills = 0;
                foreach (var u in stack.Units)
                {
                    losses += u.Losses;
                    kills += u.Kills;
                }
                sb.AppendLine(stack.Name + ": -" + losses + " / " + kills);
            }
        }
    }
}
