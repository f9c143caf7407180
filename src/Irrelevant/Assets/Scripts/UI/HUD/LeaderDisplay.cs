using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// The HUD panel that shows the leader of the selected stack or settlement garrison.
    /// </summary>
    internal static class LeaderDisplay
    {
        private static GameObject panel;
        private static UILabel nameLabel;

        public static Leader CurrentLeader { get; private set; }

        public static void Start()
        {
            panel = NGUITools.AddChild(CreateHUD.anchor_BL);
            panel.name = "Leader Display";
            nameLabel = NGUITools.AddChild<UILabel>(panel);
            nameLabel.name = "Label (Leader Name)";
            NGUITools.SetActive(panel, false);
        }

        public static void Open(Leader leader)
        {
            CurrentLeader = leader;
            UpdateLeaderDisplay();
            if (panel != null)
                NGUITools.SetActive(panel, true);
        }

        /// <summary>
        /// Refreshes the panel from the current leader, after the leader was edited.
        /// </summary>
        public static void UpdateLeaderDisplay()
        {
            if (CurrentLeader != null && nameLabel != null)
                nameLabel.text = CurrentLeader.Name;
        }

        public static void Close()
        {
            CurrentLeader = null;
            if (panel != null)
                NGUITools.SetActive(panel, false);
        }
    }
}
