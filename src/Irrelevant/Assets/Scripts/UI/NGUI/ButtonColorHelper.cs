using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    /// <summary>
    /// Shows a button as enabled or disabled by colour alone, leaving its collider and state as
    /// they are: GrabColors keeps the widgets' own colours, SetColors(false) greys them.
    /// </summary>
    public class ButtonColorHelper : MonoBehaviour
    {
        public Color DisabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        private readonly List<KeyValuePair<UIWidget, Color>> colors = new List<KeyValuePair<UIWidget, Color>>();

        public bool DisabledColorsActive { get; private set; }

        /// <summary>
        /// Records the colours of the widgets on the button and below it.
        /// </summary>
        public void GrabColors()
        {
            colors.Clear();
            List<GameObject> objects = ObjectHelper.GetListOfChildren(gameObject, true);
            objects.Insert(0, gameObject);
            foreach (GameObject go in objects)
            {
                UIWidget w = go.GetComponent<UIWidget>();
                if (w != null)
                    colors.Add(new KeyValuePair<UIWidget, Color>(w, w.color));
            }
        }

        public void SetColors(bool enabledColors)
        {
            DisabledColorsActive = !enabledColors;
            foreach (var pair in colors)
                pair.Key.color = enabledColors ? pair.Value : pair.Value * DisabledColor;
        }
    }
}
