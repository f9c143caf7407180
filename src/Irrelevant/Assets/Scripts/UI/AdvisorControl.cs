using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// The advisor in the top-left HUD corner and his speech bubble. The advisor is there while
    /// the HUD corner shows, its advice checkbox is on and no modal window dims the screen; the
    /// bubble shows one advice item with the environment it was raised for.
    /// </summary>
    internal static class AdvisorControl
    {
        private static GameObject advisorPanel;
        private static TweenPosition slider;
        private static GameObject speechPanel;
        private static UILabel speechTitle;
        private static UILabel speechText;
        private static UIToggle adviceToggle;

        public static AdviceItem CurrentItem { get; private set; }
        public static TriggerEnvironment CurrentEnvironment { get; private set; }
        public static bool SpeechWindowVisible { get; private set; }

        public static bool ControlVisible
        {
            get { return advisorPanel != null && advisorPanel.activeInHierarchy && adviceToggle.value && !ModalDimmer.Dimmed; }
        }

        public static void Start(GameObject panel, TweenPosition panelSlider)
        {
            advisorPanel = panel;
            slider = panelSlider;
            adviceToggle = ObjectHelper.GetComponentInChild<UIToggle>(panel, "Checkbox Button Map");
            adviceToggle.onChange.Add(new EventDelegate(AdviceToggleChanged));
            speechPanel = NGUITools.AddChild(panel);
            speechPanel.name = "Advisor Speech";
            speechTitle = NGUITools.AddChild<UILabel>(speechPanel);
            speechText = NGUITools.AddChild<UILabel>(speechPanel);
            NGUITools.SetActive(speechPanel, false);
        }

        public static void ShowItem(AdviceItem item, TriggerEnvironment env)
        {
            CurrentItem = item;
            CurrentEnvironment = env;
            speechTitle.text = item.Title;
            speechText.text = item.Text;
            NGUITools.SetActive(speechPanel, true);
            SpeechWindowVisible = true;
        }

        public static void HideSpeechWindow()
        {
            if (!SpeechWindowVisible)
                return;
            SpeechWindowVisible = false;
            if (speechPanel != null)
                NGUITools.SetActive(speechPanel, false);
            Advisor.SpeechWindowHidden();
        }

        /// <summary>
        /// The advice checkbox switched off takes the bubble away.
        /// </summary>
        private static void AdviceToggleChanged()
        {
            if (!adviceToggle.value)
                HideSpeechWindow();
        }

        /// <summary>
        /// The last modal window closed: advice waiting in the queue may come again.
        /// </summary>
        public static void ModalFinished()
        {
            if (!SpeechWindowVisible)
                Advisor.SpeechWindowHidden();
        }
    }
}
