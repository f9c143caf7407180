/*
 * Modal hint window on the shared notification panel: Start creates the single hidden instance,
 * and Open sets the text and shows it with the title and no picture.
 */
namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Modal window for a hint: a title and a text, on the notification panel.
    /// </summary>
    internal class HintMessagePanel : EventMessageBase
    {
        private static HintMessagePanel Instance;
        private UILabel descriptionLabel;

        private HintMessagePanel()
        {
            eventPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_Notifications/Panel_CenterNotificationEvent", CreateHUD.anchor_CC);
            InitCommonItems();
            descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Notification");
            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start()
        {
            Instance = new HintMessagePanel();
        }

        public static void Open(string title, string text)
        {
            // Open relies on Start having created the instance.
            Instance.descriptionLabel.text = text;
            Instance.InstanceOpen(null, title);
        }
    }
}
