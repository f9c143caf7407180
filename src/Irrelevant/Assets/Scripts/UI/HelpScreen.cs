using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// The help window: one help page at a time (the first by default), with its title and
    /// text, and a list of the pages to go to. Escape or its close button closes it.
    /// </summary>
    internal static class HelpScreen
    {
        private const string PanelPath = "UI/Panels/UI_Help/Panel_CenterHelp";

        private static GameObject panel;
        private static UILabel titleLabel;
        private static UILabel textLabel;
        private static InputManager.IHotKeyConsumer keyHandler;

        public static bool IsOpen { get; private set; }
        public static HelpPage CurrentPage { get; private set; }

        public static void Start()
        {
            panel = CreateHUD.LoadAndAttachPanel(PanelPath, CreateHUD.anchor_CC);
            titleLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label Title");
            textLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label Text");
            GameObject close = ObjectHelper.GetChildByName(panel, "Image Button Close");
            EventListenerEx.Get(close).onClick += go => Close();

            // The page list: one entry a page, showing its title; a click goes to that page.
            GameObject pageList = ObjectHelper.GetChildByName(panel, "Grid Pages");
            foreach (HelpPage page in HelpPage.Pages)
            {
                string pageID = page.ID;
                UILabel entry = NGUITools.AddChild<UILabel>(pageList);
                entry.gameObject.name = "Page " + pageID;
                entry.text = TextManager.Translate(page.Title);
                entry.gameObject.AddComponent<BoxCollider>();
                EventListenerEx.Get(entry.gameObject).onClick += go => Open(pageID);
            }
        }

        public static void Open()
        {
            Open(HelpPage.Pages.Count > 0 ? HelpPage.Pages[0].ID : null);
        }

        /// <summary>
        /// Opens at the page with the ID; an unknown ID opens the first page.
        /// </summary>
        public static void Open(string pageID)
        {
            HelpPage page = pageID == null ? null : HelpPage.Get(pageID);
            if (page == null && HelpPage.Pages.Count > 0)
                page = HelpPage.Pages[0];
            CurrentPage = page;
            titleLabel.text = page == null ? string.Empty : TextManager.Translate(page.Title);
            textLabel.text = page == null ? string.Empty : TextManager.Translate(page.Text);
            if (!IsOpen)
                InputManager.AddModalKeyHandler(keyHandler = new UIHelper.EscapeKeyHandler(Close));
            NGUITools.SetActive(panel, true);
            IsOpen = true;
        }

        public static void Close()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            NGUITools.SetActive(panel, false);
            InputManager.RemoveModalKeyHandler(keyHandler);
        }
    }
}
