/*
 * Modal window for news about another faction, built on the shared notification panel. Start
 * creates the single instance hidden; Open stores the faction and position, fills the texts and
 * shows the window with the given picture and title.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Modal window for news about another faction: picture, title, text, the place, and the
    /// faction it is about.
    /// </summary>
    internal class FactionNewsPanel : EventMessageBase
    {
        private static FactionNewsPanel Instance;
        private UILabel descriptionLabel;
        private UILabel locationLabel;

        /// <summary>
        /// Faction and Position are set only by Open and remain after the window closes.
        /// </summary>
        public static Player Faction { get; private set; }
        public static SPos Position { get; private set; }

        private FactionNewsPanel()
        {
            SetFolderPath();
            eventPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_Notifications/Panel_CenterNotificationEvent", CreateHUD.anchor_CC);
            InitCommonItems();
            descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Notification");
            locationLabel = eventPanel.GetComponentInChild<UILabel>("Label Location");
            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start()
        {
            Instance = new FactionNewsPanel();
        }

        public static void Open(string picName, string title, string text, string locationName, SPos pos, Player player)
        {
            Faction = player;
            Position = pos;
            Instance.descriptionLabel.text = text;
            // The panel may lack a location label; in that case the location name is not shown.
            if (Instance.locationLabel != null)
                Instance.locationLabel.text = locationName;
            // The picture name is passed on to the shared open logic with the title.
            Instance.InstanceOpen(picName, title);
        }
    }
}
