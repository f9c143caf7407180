using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// Handlers shared by several panels: the tab that slides a panel in and out, and toggles.
    /// </summary>
    public static class CommonHandlers
    {
        /// <summary>Sliders that are slid out (hidden); the others show their panel.</summary>
        private static readonly HashSet<TweenPosition> hiddenSliders = new HashSet<TweenPosition>();

        public static void AddClickHandler(GameObject parent, string childName, UIEventListener.VoidDelegate handler)
        {
            GameObject child = ObjectHelper.GetChildByName(parent, childName);
            if (child != null)
                EventListenerEx.Get(child).onClick += handler;
        }

        public static void AddToggleHandler(GameObject parent, string childName, UIEventListener.VoidDelegate handler)
        {
            AddClickHandler(parent, childName, handler);
        }

        public static void ToggleClicked(GameObject go)
        {
            Sound2D.PlayUI("DefaultToggle");
        }

        /// <summary>
        /// The tween that slides the clicked tab's panel: the nearest one on the tab or above it,
        /// else the "Panel Slider" of the nearest panel that has one.
        /// </summary>
        public static TweenPosition FindSlider(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                TweenPosition tp = t.GetComponent<TweenPosition>();
                if (tp != null)
                    return tp;
            }
            for (Transform t = go.transform.parent; t != null; t = t.parent)
            {
                TweenPosition tp = ObjectHelper.GetComponentInChild<TweenPosition>(t.gameObject, "Panel Slider", true);
                if (tp != null)
                    return tp;
            }
            return null;
        }

        public static bool IsSlidOut(GameObject go)
        {
            TweenPosition tp = FindSlider(go);
            return tp != null && hiddenSliders.Contains(tp);
        }

        /// <summary>
        /// Slides the tab's panel out, or back in when it is out.
        /// </summary>
        public static void PanelSliderClicked(GameObject go)
        {
            TweenPosition tp = FindSlider(go);
            if (tp == null)
                return;
            Sound2D.PlayUI("DefaultButton");
            bool show = hiddenSliders.Contains(tp);
            if (show)
                hiddenSliders.Remove(tp);
            else
                hiddenSliders.Add(tp);
            tp.Play(show);
        }

        public static void PanelSliderTTHandler(GameObject go, bool show)
        {
            if (!show)
                OETooltip.Hide();
            else
                OETooltip.ShowText(TextManager.Translate(IsSlidOut(go) ? "TT Show Panel" : "TT Hide Panel"));
        }
    }
}
