using UnityEngine;

namespace Custom.NGUI
{
    /// <summary>
    /// Tints the widget it sits on while its button is disabled, and restores the widget's own
    /// colour when the button is enabled again.
    /// </summary>
    internal class TintOnButtonDisabled : MonoBehaviour
    {
        public Color disabledTint = new Color(0.5f, 0.5f, 0.5f, 1f);

        private bool disabled;
        private Color enabledColor;

        public void SetState(bool enabled)
        {
            UIWidget w = GetComponent<UIWidget>();
            if (w == null || enabled == !disabled)
                return;
            if (!enabled)
            {
                enabledColor = w.color;
                w.color = enabledColor * disabledTint;
            }
            else
            {
                w.color = enabledColor;
            }
            disabled = !enabled;
        }
    }
}
