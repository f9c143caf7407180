using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    /// <summary>
    /// A tab that shows its state by colouring its background sprite and label.
    /// </summary>
    public class UIColorTab : UITabBase
    {
        public Color activeColor = Color.white;
        public Color inactiveColor = Color.gray;

        protected override void OnActiveChanged()
        {
            Color c = Active ? activeColor : inactiveColor;
            UISprite sprite = ObjectHelper.GetComponentInObjectOrChild<UISprite>(gameObject);
            if (sprite != null)
                sprite.color = c;
            UILabel label = ObjectHelper.GetComponentInObjectOrChild<UILabel>(gameObject);
            if (label != null)
                label.color = c;
        }
    }
}
