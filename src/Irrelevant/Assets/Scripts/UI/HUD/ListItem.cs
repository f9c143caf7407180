using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// One row of the HUD list: its object, background, type icon and selection sprite.
    /// </summary>
    internal abstract class ListItem
    {
        public GameObject gameObject;
        protected UISprite BackgroundSprite;
        protected UISprite selectedSprite;
        protected UISprite icon;

        public bool Selected { get; private set; }

        public void Select(bool selected)
        {
            Selected = selected;
            if (selectedSprite != null)
                selectedSprite.enabled = selected;
        }

        /// <summary>
        /// Hides the row; a pooled row goes back to its pool.
        /// </summary>
        public virtual void Release()
        {
            NGUITools.SetActive(gameObject, false);
        }
    }
}
