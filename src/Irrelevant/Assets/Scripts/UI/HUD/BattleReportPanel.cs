/*
 * Modal battle report built on the shared notification panel. Start creates the single instance
 * and loads the panel hidden; Open keeps the report, fills the text and shows the window. The text
 * lists the outcome, then each side's stacks with a line per unit. The view button closes the
 * window and, on the game screen, points the camera at the battle square.
 */
using System.Text;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Modal window reporting a battle: who won, and each side's factions with their units'
    /// soldiers lost and kills. The view button closes it and moves the camera to the battle.
    /// </summary>
    internal class BattleReportPanel : EventMessageBase
    {
        /// <summary>
        /// Created by Start; Open uses it, so Start must run first.
        /// </summary>
        private static BattleReportPanel Instance;
        private UILabel descriptionLabel;

        /// <summary>
        /// Kept so the view button can read the battle square after Open returns.
        /// </summary>
        public static BattleReportData Report { get; private set; }

        private BattleReportPanel()
        {
            eventPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_Notifications/Panel_CenterNotificationEvent", CreateHUD.anchor_CC);
            InitCommonItems();
            descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Notification");
            eventPanel.GetComponentInChild<UIButton>("Image Button PaperView").gameObject.Get().onClick += ViewButtonHandler;
            // The panel starts hidden until Open.
            NGUITools.SetActive(eventPanel, false);
        }

        void ViewButtonHandler(UnityEngine.GameObject go)
        {
            InstanceClose();
            Sound2D.PlayUI("DefaultClosePanel");
            // The camera moves only when the game screen is current; otherwise the window just
            // closes.
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
            {
                var pos = SMap.SquareCenterToWorld(Report.Square);
                // The height is taken from the height map so the camera target sits on the terrain
                // surface.
                pos.y = HeightMapManager.GetApparentHeightAtPoint(pos.x, pos.z);
                UIHelper.LookAt(pos, 300);
            }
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
            // Attacker victory is checked first; when neither side won, the undecided text is
            // used.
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
                sb.AppendLine(stack.Name);
                foreach (var u in stack.Units)
                    sb.AppendFormat(TextManager.Translate("UI Battle Unit Losses"), UnitType.GetFromID(u.UnitTypeID).ScreenName, u.Losses, u.StartingSoldiers, u.Kills).AppendLine();
            }
        }
    }
}
