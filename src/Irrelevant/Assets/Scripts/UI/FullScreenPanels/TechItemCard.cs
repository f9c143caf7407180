/*
 * A pooled technology card. Init loads the template, the atlas and the card width once, and it
 * must run before Allocate because the constructor clones that template. Allocate reuses a
 * released card or builds one and clears its selection; UpdateForItem then sets the technology,
 * the colours and the current mark. Release hides the card and returns it to the pool. Clicks on
 * the background reach TechScreen.SelectItem only while the tech screen is current.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// A technology card: name and icon, greyed when it cannot be researched, marked when it is
    /// being researched (current) or selected. Cards are cloned from a template and pooled;
    /// clicking one on the tech screen selects it there.
    /// </summary>
    internal class TechItemCard
    {
        private const string TemplatePath = "UI/Panels/UI_FullScreenTech_Template/Panel_TechCardTemplate";

        public const int CardDepth = 10;
        /// <summary>
        /// The template background's width, or 100 when that sprite is missing or has zero width.
        /// </summary>
        public static float CardWidth { get; private set; }
        public static UIAtlas Atlas { get; private set; }

        private static GameObject template;
        private static readonly List<TechItemCard> freeList = new List<TechItemCard>();

        public readonly GameObject gameObject;
        private readonly UILabel nameLabel;
        private readonly UISprite icon;
        private readonly UISprite background;
        private readonly UISprite selectedSprite;
        private readonly UISprite currentSprite;

        public Technology Item { get; private set; }
        public bool ForeignItem { get; private set; }
        public bool Available { get; private set; }
        public bool Current { get; private set; }
        public bool Selected { get; private set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        /// <summary>
        /// Loads the card template once.
        /// </summary>
        public static void Init()
        {
            if (template != null)
                return;
            GameObject panel = CreateHUD.LoadTemplatePanel(TemplatePath);
            // The template is a child of the loaded template panel and is cloned by the
            // constructor.
            template = ObjectHelper.GetChildByName(panel, "Tech Card");
            Atlas = AtlasAndFontHelper.GetAtlas("Atlas01_Ref");
            UISprite bg = ObjectHelper.GetComponentInChild<UISprite>(template, "Sprite (Background)");
            // For example, a background 120 wide gives CardWidth 120; a missing one gives 100.
            CardWidth = bg != null && bg.width > 0 ? bg.width : 100f;
        }

        private TechItemCard(GameObject parent)
        {
            gameObject = NGUITools.AddChild(parent, template);
            nameLabel = ObjectHelper.GetComponentInChild<UILabel>(gameObject, "Label (Name)");
            icon = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "Sprite (Icon)");
            background = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "Sprite (Background)");
            selectedSprite = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "Sprite (Selected)");
            currentSprite = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "Sprite (Current)");
            // Only the background sprite's object is listened to, so clicks elsewhere on the card
            // are not routed here.
            EventListenerEx.Get(background.gameObject).onClick += ClickHandler;
        }

        public static TechItemCard Allocate(GameObject parent)
        {
            TechItemCard card;
            if (freeList.Count > 0)
            {
                card = freeList[freeList.Count - 1];
                freeList.RemoveAt(freeList.Count - 1);
                // A pooled card may come from another parent, so it is moved under the new one.
                card.gameObject.transform.parent = parent.transform;
            }
            else
            {
                card = new TechItemCard(parent);
            }
            NGUITools.SetActive(card.gameObject, true);
            // Allocation clears only the selection; Current and the item data stay until
            // UpdateForItem sets them.
            card.Select(false);
            return card;
        }

        public void Release()
        {
            NGUITools.SetActive(gameObject, false);
            freeList.Add(this);
        }

        public void UpdateForItem(Technology item, bool foreignItem, bool available)
        {
            // This overload always clears the current mark.
            UpdateForItem(item, foreignItem, available, false);
        }

        public void UpdateForItem(Technology item, bool foreignItem, bool available, bool current)
        {
            Item = item;
            ForeignItem = foreignItem;
            Available = available;
            nameLabel.text = item.ScreenName;
            icon.spriteName = item.IconName;
            // Unavailable cards are tinted grey; available ones keep their colours.
            Color c = available ? Color.white : Color.gray;
            icon.color = c;
            // A foreign card's background is its branch fill multiplied by that tint: for Thought,
            // (0.45, 0.3, 0.6) stays as is when available and becomes (0.225, 0.15, 0.3) when
            // greyed. Own cards get plain white or grey.
            background.color = foreignItem ? UISettings.GetFillColorTechForBranch(item.TechBranch) * c : c;
            SetCurrent(current);
        }

        public void SetCurrent(bool current)
        {
            Current = current;
            currentSprite.enabled = current;
        }

        public void Select(bool select)
        {
            Selected = select;
            selectedSprite.enabled = select;
        }

        private void ClickHandler(GameObject go)
        {
            // Clicks are ignored unless the tech screen is current.
            if (UIManager.CurrentScreen == UIManager.Screen.Tech)
                TechScreen.SelectItem(this);
        }
    }
}
