using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Builds the plain settlement-screen panels in code: a hidden panel under an anchor, its
    /// labels, and labelled buttons whose clicks reach a handler.
    /// </summary>
    internal static class CityPanelParts
    {
        public static GameObject CreatePanel(string name, GameObject anchor)
        {
            GameObject panel = NGUITools.AddChild(anchor);
            panel.name = name;
            NGUITools.SetActive(panel, false);
            return panel;
        }

        public static UILabel AddLabel(GameObject parent, string name)
        {
            UILabel label = NGUITools.AddChild<UILabel>(parent);
            label.name = name;
            return label;
        }

        public static GameObject AddButton(GameObject parent, string name, string text, UIEventListener.VoidDelegate handler)
        {
            UILabel label = AddLabel(parent, name);
            label.text = text;
            label.gameObject.AddComponent<BoxCollider>();
            EventListenerEx.Get(label.gameObject).onClick += handler;
            return label.gameObject;
        }
    }
}
