using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// A faction's emblem (background in the primary colour, banner symbol in the secondary
    /// colour) cloned from a template, with a highlight showing the relationship to the viewing
    /// player and a tooltip naming the faction.
    /// </summary>
    internal static class FactionSymbolTemplate
    {
        private const string TemplatePath = "UI/Panels/UI_FactionSymbol_Template/Panel_FactionSymbolTemplate";
        public const float LargeScale = 1.5f;

        private static GameObject template;
        private static readonly Dictionary<GameObject, Player> tooltipPlayers = new Dictionary<GameObject, Player>();

        public static void LoadTemplate()
        {
            GameObject panel = CreateHUD.LoadTemplatePanel(TemplatePath);
            template = ObjectHelper.GetChildByName(panel, "Faction Symbol");
        }

        public static GameObject Create(GameObject parent, Vector3 pos)
        {
            return Create(parent, pos, false);
        }

        public static GameObject Create(GameObject parent, Vector3 pos, bool large)
        {
            GameObject symbol = NGUITools.AddChild(parent, template);
            symbol.transform.localPosition = pos;
            if (large)
                symbol.transform.localScale = new Vector3(LargeScale, LargeScale, 1f);
            NGUITools.SetActive(symbol, true);
            EventListenerEx.Get(symbol).onTooltip += TooltipHandler;
            return symbol;
        }

        public static void CustomizeLarge(GameObject symbol, SymbolSet set, bool isOwnFaction)
        {
            ObjectHelper.GetComponentInChild<UISprite>(symbol, "Sprite (Background)").color = set.PrimaryColorUI;
            UITexture tex = ObjectHelper.GetComponentInChild<UITexture>(symbol, "Texture (Symbol)");
            tex.mainTexture = set.BannerSymbol;
            tex.color = set.SecondaryColorUI;
        }

        /// <summary>
        /// Shows the highlight in the colour of the relationship between the two players: red
        /// at war, green at peace, neutral otherwise; hidden for the viewer's own faction.
        /// </summary>
        public static void EnableRelationshipHighlight(GameObject symbol, Player player, Player viewer, bool enable)
        {
            UISprite highlight = ObjectHelper.GetComponentInChild<UISprite>(symbol, "Sprite (Highlight)");
            bool show = enable && player != viewer;
            highlight.enabled = show;
            if (!show)
                return;
            if (viewer.Relations.AtWar(player))
                highlight.color = UISettings.Instance.TextColor_Enemy;
            else if (viewer.Relations.AtPeace(player))
                highlight.color = UISettings.Instance.ListMessageMission;
            else
                highlight.color = UISettings.Instance.ListMessageDefault;
        }

        public static void SetStandardTooltip(GameObject symbol, Player player)
        {
            tooltipPlayers[symbol] = player;
        }

        private static void TooltipHandler(GameObject go, bool show)
        {
            Player p;
            if (!show || !tooltipPlayers.TryGetValue(go, out p))
                OETooltip.Hide();
            else
                OETooltip.ShowText(p.Faction.FullName);
        }
    }
}
