using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.Settings;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.CoreGame.Players;


namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Modal window for a general event message, or for a technology discovery with its tech card.
    /// The view button jumps to the map location or to the tech screen.
    /// </summary>
    class EventMessagePanel : EventMessageBase
    {
        //private static
        private static EventMessagePanel Instance;
        //instance
        protected UILabel descriptionLabel;
        protected UILabel headingLabelAlt;
        protected UILabel locationLabel;
        protected UIButton viewButton;

        protected UISprite techCardPos;
        protected SPos? location;
        protected Technology TechItem;
        TechItemCard techCardObject;
        
        private EventMessagePanel()
            : base()
        {
            SetFolderPath();
            string resource = "UI/Panels/UI_Notifications/Panel_CenterNotificationEvent";

            eventPanel = CreateHUD.LoadAndAttachPanel(resource, CreateHUD.anchor_CC);

            InitCommonItems();

            descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Notification");
            headingLabelAlt = eventPanel.GetComponentInChild<UILabel>("Label NotificationHeader(Location)");
            locationLabel = eventPanel.GetComponentInChild<UILabel>("Label Location");
            techCardPos = eventPanel.GetComponentInChild<UISprite>("Sprite (TechCardPosition)");
            viewButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperView");

            viewButton.gameObject.Get().onClick += ViewButtonHandler;
            viewButton.gameObject.AddSimpleToolTipToObject("TT ViewEvent");

            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start()
        {
            Instance = new EventMessagePanel();
        }

        public static void Open(string picName, string title, string text)
        {
            Open(picName, title, text, null);
        }

        /// <summary>
        /// Instance must already exist. Unlike the encounter panel, Start is not called here.
        /// </summary>
        public static void Open(string picName, string title, string text, SPos? pos)
        {
            Instance.InstanceOpen(picName, title, text, null, pos);
        }

        public static void Open(string picName, string title, string text, string locationName, SPos? pos)
        {
            Instance.InstanceOpen(picName, title, text, locationName, pos);
        }

        public static void OpenForTechItem(Technology item)
        {
            Instance.InstanceOpenForTech(item);
        }

        public static bool IsOpen()
        {
            if(Instance == null)
                return false;

            return Instance.isOpen;
        }

        private static void Close()
        {
            Instance.InstanceClose();
            TriggerHelper.MessageClosed();
            ListDisplay.ShowNextAutoShowMessage();
        }
        
        /// <summary>
        /// A location name switches to the alternate heading label and hides the standard title.
        /// </summary>
        void InstanceOpen(string picName, string title, string text, string locationName, SPos? pos)
        {
            // TechItem is cleared so the view button does not act on an earlier technology.
            location = pos;
            TechItem = null;
            descriptionLabel.text = text;

            if (locationName != null)
            {
                headingLabelAlt.text = title;
                locationLabel.text = locationName;
                NGUITools.SetActive(locationLabel.gameObject, true);
                NGUITools.SetActive(headingLabelAlt.gameObject, true);
                NGUITools.SetActive(titleLabel.gameObject, false);
            }
            else
            {
                NGUITools.SetActive(locationLabel.gameObject, false);
                NGUITools.SetActive(headingLabelAlt.gameObject, false);
                NGUITools.SetActive(titleLabel.gameObject, true);
            }

            InstanceOpen(picName, title);

            // Hides any tech card left over from an earlier technology message.
            if (techCardObject != null)
                NGUITools.SetActive(techCardObject.gameObject, false);
        }

        void InstanceOpenForTech(Technology item)
        {
            string title = item.ScreenName;
            string pic;

            // Any branch other than Craft, Knowledge or Power uses the Thought picture.
            if (item.TechBranch == Technology.Branch.Craft)
                pic = "OE_Event_TechCraft_01";
            else if (item.TechBranch == Technology.Branch.Knowledge)
                pic = "OE_Event_TechKnowledge_01";
            else if (item.TechBranch == Technology.Branch.Power)
                pic = "OE_Event_TechPower_01";
            else
                pic = "OE_Event_TechThought_01";
 
            InstanceOpen(pic, title);
            // Set after the base open, since that call does not use or clear it.
            TechItem = item;

            string effectsStr = TechHelper.GetEffectsStringForNotification(GameController.CurrentPlayer, item);
            string descStr = effectsStr + item.Description;

            descriptionLabel.text = descStr;
            NGUITools.SetActive(titleLabel.gameObject, true);
            NGUITools.SetActive(locationLabel.gameObject, false);
            NGUITools.SetActive(headingLabelAlt.gameObject, false);

            location = null;

            // The card is created once and placed at the placeholder's position, then reused for
            // later technologies.
            if(techCardObject == null)
            {
                TechItemCard.Init();
                techCardObject = TechItemCard.Allocate(techCardPos.transform.parent.gameObject);
                techCardObject.transform.localPosition = techCardPos.transform.localPosition;
            }

            NGUITools.SetActive(techCardObject.gameObject, true);
            techCardObject.UpdateForItem(item, false, true);
        }

        /// <summary>
        /// Does nothing when there is neither a location nor a technology. A technology takes
        /// priority over a location.
        /// </summary>
        void ViewButtonHandler(GameObject go)
        {
            if(location == null && TechItem == null)
                return;

            InstanceClose();
            Sound2D.PlayUI("DefaultClosePanel");

            if(TechItem != null)
            {
                TechScreen.Open(TechItem.TechBranch);
            }
            else if(UIManager.CurrentScreen == UIManager.Screen.Game)
            {
                var pos = SMap.SquareCenterToWorld(location.Value);
                // Uses the terrain height so the camera looks at the ground surface at that point,
                // not at height zero.
                pos.y = HeightMapManager.GetApparentHeightAtPoint(pos.x,pos.z);
                UIHelper.LookAt(pos, 300);
            }
        }
    }
}
