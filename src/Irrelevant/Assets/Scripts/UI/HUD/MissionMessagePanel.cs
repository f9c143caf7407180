using Custom.NGUI;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Mission message panel. This is the message that pops up during a mission to give instructions to the player.
    /// </summary>
    class MissionMessagePanel : EventMessageBase
    {
        #region Fields

        /// <summary>
        /// Created lazily by the first Open call and then reused, so every mission message shares
        /// one panel.
        /// </summary>
        private static MissionMessagePanel Instance;

        protected UILabel descriptionLabel = null;      // The message text

        protected UIButton viewButton = null;           // Button to view the place indicated by the current message (if any)

        protected UIButton centerCloseButton = null;    // Close button displayed when the message has no "location" to indicate

        // If set, the map square the current message indicates
        protected SPos? location = null;

        #endregion

        /// <summary>
        /// Private constructor to force all clients to use the static open/close methods.
        /// </summary>
        MissionMessagePanel()
        {
            SetFolderPath();

            // Load up the panel
            string panelPath = "UI/Panels/UI_Notifications/Panel_CenterNotificationMission";

            eventPanel = CreateHUD.LoadAndAttachPanel(panelPath, CreateHUD.anchor_CC);

            // Initialize common items: closeButton, headButton and picture
            InitCommonItems();

            // Get the other one-off items
            descriptionLabel =      ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Notification", true);
            centerCloseButton =     ObjectHelper.GetComponentInChild<UIButton>(eventPanel, "Image Button PaperTick Center", true);
            viewButton =            ObjectHelper.GetComponentInChild<UIButton>(eventPanel, "Image Button PaperView", true);

            // The panel starts hidden; it becomes visible only through InstanceOpen.
            NGUITools.SetActive(eventPanel, false);

            EventListenerEx.Get(viewButton.gameObject).onClick +=        ViewButtonHandler;
            viewButton.gameObject.AddSimpleToolTipToObject("TT ViewEvent");
            EventListenerEx.Get(centerCloseButton.gameObject).onClick += CloseButtonHandler;
            centerCloseButton.gameObject.AddSimpleToolTipToObject("TT CloseEvent");
            EventListenerEx.Get(closeButton.gameObject).onClick +=       CloseButtonHandler;
        }

        #region Open and close

        public static void Open(string picName, string title, string text)
        {
            // Both Open overloads create the panel on first use, so callers never construct it
            // directly.
            if (Instance == null)
            {
                Instance = new MissionMessagePanel();
            }

            Instance.InstanceOpen(picName, title, text, null);
        }

        public static void Open(string picName, string title, string text, SPos location)
        {
            if (Instance == null)
            {
                Instance = new MissionMessagePanel();
            }

            Instance.InstanceOpen(picName, title, text, location);
        }

        #endregion

        public static bool IsOpen()
        {
            if (Instance == null)
            {
                return false;
            }
            return Instance.isOpen;
        }

        /// <summary>
        /// Assumes Open has already run at least once, since Instance is null before that.
        /// </summary>
        static void Close()
        {
            Instance.InstanceClose();
        }

        /// <summary>
        /// The description is set before the base open so the text is in place when the panel is
        /// shown.
        /// </summary>
        private void InstanceOpen(string pictureName, string title, string text, SPos? pos)
        {
            descriptionLabel.text = text;

            InstanceOpen(pictureName, title);

            // Stored after the base open so ViewButtonHandler reads the location of the message
            // currently shown.
            location = pos;

            // The view button and the corner close button show only when there is a location;
            // otherwise the centred close button replaces both, so exactly one way to close is
            // always offered.
            bool hasLocation = location != null;

            NGUITools.SetActive(viewButton.gameObject,          hasLocation);
            NGUITools.SetActive(closeButton.gameObject,         hasLocation);
            NGUITools.SetActive(centerCloseButton.gameObject,   !hasLocation);
        }

        #region NGUI panel events

        private void CloseButtonHandler(GameObject go)
        {
            base.CloseButtonHandler(go);
        }

        private void ViewButtonHandler(GameObject go)
        {
            // Guards the cast below; with no location the view button is hidden, so this returns
            // only if a click arrives anyway.
            if (location == null)
            {
                return;
            }

            // Closes before moving the camera so the panel is gone while the view pans.
            InstanceClose();

            Sound2D.PlayUI("DefaultClosePanel");

            // The camera only moves on the map screen; on other screens the panel still closes and
            // the next message is still shown.
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
            {
                Vector3 center = SMap.SquareCenterToWorld((SPos)location); // location can't be null because of the test above
                // The height is taken from the terrain at that point so the camera aims at the
                // ground rather than at height zero.
                center.y = HeightMapManager.GetApparentHeightAtPoint(center.x, center.z);
                UIHelper.LookAt(center, 300);
            }

            // Tell the Mission Manager this is closing (Do this after the above, cos the act of closing might cause the next thing to open)
            TriggerHelper.MessageClosed();
            ListDisplay.ShowNextAutoShowMessage();
        }
        #endregion
    }
}
