/*
 * Captures the sprites and labels of a card template once, then copies them into each new card. It
 * fills a card for either a building or a terrain improvement. IdentifyCardTemplateElements must
 * run before AddCardSprites, which copies the captured parts. Customize finds the copies by the
 * short names that AddCardSprites gives them, so the two must stay in step. The card size comes
 * from the template's base sprite.
 */
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Builds and fills the improvement cards from the construction template: its base sprite
    /// (which gives the card size), icon, selection outline, progress bar and labels.
    /// </summary>
    internal static class ImprovementCardHelper
    {
        public static float CardWidth { get; private set; }
        public static float CardHeight { get; private set; }

        private static UISprite baseTemplate;
        private static UISprite iconTemplate;
        private static UISprite selectedTemplate;
        private static UISprite progressTemplate;
        private static UILabel nameTemplate;
        private static UILabel turnsTemplate;

        /// <summary>
        /// Captures the template's parts by their names.
        /// </summary>
        public static void IdentifyCardTemplateElements(GameObject template)
        {
            baseTemplate = ObjectHelper.GetComponentInChild<UISprite>(template, "Sprite (CardBase)");
            iconTemplate = ObjectHelper.GetComponentInChild<UISprite>(template, "Sprite (Icon)");
            selectedTemplate = ObjectHelper.GetComponentInChild<UISprite>(template, "Sprite (Selected)");
            progressTemplate = ObjectHelper.GetComponentInChild<UISprite>(template, "Sprite (Progress)");
            nameTemplate = ObjectHelper.GetComponentInChild<UILabel>(template, "Label (Name)");
            turnsTemplate = ObjectHelper.GetComponentInChild<UILabel>(template, "Label (Turns)");
            CardWidth = baseTemplate.width;
            CardHeight = baseTemplate.height;
        }

        public static void AddCardSprites(GameObject card, int depth, bool enable)
        {
            // The array order sets the draw order below: when a depth is given, later parts draw
            // above earlier ones.
            UIWidget[] parts =
            {
                NGUIUtils.AddCardItem(card, baseTemplate, "Base"),
                NGUIUtils.AddCardItem(card, iconTemplate, "Icon"),
                NGUIUtils.AddCardItem(card, selectedTemplate, "Selected"),
                NGUIUtils.AddCardItem(card, progressTemplate, "Progress"),
                NGUIUtils.AddCardLabel(card, nameTemplate, "Name"),
                NGUIUtils.AddCardLabel(card, turnsTemplate, "Turns"),
            };
            for (int i = 0; i < parts.Length; ++i)
            {
                // With depth 10 the parts get 10 to 15, base lowest and turns label highest; a
                // negative depth keeps whatever depths the copies already have.
                if (depth >= 0)
                    parts[i].depth = depth + i;
                // Cards can be built hidden and enabled later.
                parts[i].enabled = enable;
            }
        }

        public static void CustomizeCard(GameObject card, BuildingType bt, ImprovementCard.Status status, int turns, float progress, bool small)
        {
            Customize(card, bt.ScreenName, bt.CardIconName, status, turns, progress);
        }

        public static void CustomizeCard(GameObject card, TerrainType.ImprovementPotential improvement, ImprovementCard.Status status, int turns, float progress, bool small)
        {
            // The icon name is built from the improvement type, so Road gives
            // "G_Icon_Improvement_Road". The display name comes from the text key "Improvement "
            // plus the ID.
            Customize(card, TextManager.Translate("Improvement " + improvement.ID), "G_Icon_Improvement_" + improvement.ImprovementType, status, turns, progress);
        }

        private static void Customize(GameObject card, string name, string icon, ImprovementCard.Status status, int turns, float progress)
        {
            ObjectHelper.GetComponentInChild<UILabel>(card, "Name", false).text = name;
            ObjectHelper.GetComponentInChild<UISprite>(card, "Icon", false).spriteName = icon;
            // Turns and progress apply only to work in hand, so they are hidden for any other
            // status.
            bool underway = status == ImprovementCard.Status.Building || status == ImprovementCard.Status.Halted;
            UILabel turnsLabel = ObjectHelper.GetComponentInChild<UILabel>(card, "Turns", false);
            turnsLabel.enabled = underway;
            // The text is set even when hidden, so it is current once the label is shown.
            turnsLabel.text = turns.ToString();
            UISprite bar = ObjectHelper.GetComponentInChild<UISprite>(card, "Progress", false);
            bar.enabled = underway;
            // Progress is clamped to 0..1: 1.3 fills the bar and -0.2 empties it.
            bar.fillAmount = Mathf.Clamp01(progress);
            // A halted card is greyed. Any other status sets the base back to white, so a reused
            // card loses an earlier grey.
            ObjectHelper.GetComponentInChild<UISprite>(card, "Base", false).color =
                status == ImprovementCard.Status.Halted ? Color.gray : Color.white;
        }
    }
}
