using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    /// <summary>
    /// A tab of a TabSet: it is active or not, may be disabled, and carries a label.
    /// </summary>
    public class UITabBase : MonoBehaviour
    {
        public bool isEnabled = true;

        private bool active;

        public bool Active
        {
            get { return active; }
            set
            {
                active = value;
                OnActiveChanged();
            }
        }

        /// <summary>
        /// Shows the tab's state; a plain tab only keeps it.
        /// </summary>
        protected virtual void OnActiveChanged()
        {
        }

        public void SetLabelText(string text)
        {
            UILabel label = ObjectHelper.GetComponentInObjectOrChild<UILabel>(gameObject);
            if (label != null)
                label.text = text;
        }
    }
}
