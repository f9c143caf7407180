/*
 * Lists the factions the current player can talk to and opens a negotiation when one is clicked.
 * It is driven by UIManager's ScreenOpening event: Start subscribes, Open only asks UIManager to
 * change screen, and the handler builds the panels on first use, rebuilds the rows and shows them.
 * Any other screen opening hides the panels if they are shown. Rows are clones of a hidden
 * template, and the rows list and Listed are kept in step, so a clicked row's index picks its
 * faction.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// The diplomacy screen: one row per faction the player can talk to (DipHelper.CanTalkTo),
    /// with its standing (war or peace); clicking a row opens the negotiation with that faction.
    /// </summary>
    internal static class DiplomacyScreen
    {
        /// <summary>
        /// Set once by Initialize, so the panels are loaded on the first opening only.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// True while the panels are shown; Open uses it to skip a redundant ChangeScreen, and the
        /// handler uses it to hide the panels only once.
        /// </summary>
        private static bool open;
        private static GameObject topPanel;
        private static GameObject centerPanel;
        private static GameObject rowTemplate;
        /// <summary>
        /// The row clones now shown, at the same index as their faction in Listed.
        /// </summary>
        private static readonly List<GameObject> rows = new List<GameObject>();

        /// <summary>The factions listed, in row order.</summary>
        public static readonly List<Player> Listed = new List<Player>();

        /// <summary>
        /// The panels are built and shown only in the ScreenOpening handler, so Open has no visible
        /// effect here until Start has run.
        /// </summary>
        public static void Start()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        public static void Open()
        {
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.Diplomacy);
                HUD.StackDisplay.Close();
                HUD.LeaderDisplay.Close();
            }
        }

        private static void Initialize()
        {
            topPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FullScreenDiplomacy/Panel_TopTitleDiplomacy", CreateHUD.anchor_TC);
            centerPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FullScreenDiplomacy/Panel_CenterDiplomacy", CreateHUD.anchor_CC);
            ObjectHelper.GetComponentInChild<UILabel>(topPanel, "Label (Diplomacy)").text = TextManager.Translate("UI Diplomacy");
            rowTemplate = ObjectHelper.GetChildByName(centerPanel, "Faction Row");
            // The template is kept hidden so it never shows as a row itself; FillRows activates
            // each clone.
            NGUITools.SetActive(rowTemplate, false);
            initialized = true;
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.Diplomacy)
            {
                if (!initialized)
                    Initialize();
                // Rows are rebuilt on every opening, so names and war or peace labels reflect the
                // state at that moment.
                FillRows();
                FullScreenCommon.SetStandardBackgroundPicture();
                EnablePanels(true);
                open = true;
            }
            else if (open)
            {
                // Reached only when leaving this screen while it is open; other screen changes
                // leave it untouched.
                EnablePanels(false);
                open = false;
            }
        }

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
        }

        private static void FillRows()
        {
            // Old clones are destroyed and both lists cleared before refilling, which keeps
            // rows[i] and Listed[i] paired.
            foreach (GameObject row in rows)
                Object.Destroy(row);
            rows.Clear();
            Listed.Clear();
            Player me = GameController.CurrentPlayer;
            foreach (Player p in Player.Players)
            {
                // Skips the current player, eliminated players and those DipHelper.CanTalkTo
                // rejects.
                if (p == me || p.Eliminated || !DipHelper.CanTalkTo(me, p))
                    continue;
                // Each clone becomes a sibling of the template, under the template's parent.
                GameObject row = NGUITools.AddChild(rowTemplate.transform.parent.gameObject, rowTemplate);
                NGUITools.SetActive(row, true);
                // Listed.Count is read before the Add below, so the first row is "Faction Row 0",
                // matching its index.
                row.name = "Faction Row " + Listed.Count;
                ObjectHelper.GetComponentInChild<UILabel>(row, "Label (Name)").text = p.Faction.FullName;
                ObjectHelper.GetComponentInChild<UILabel>(row, "Label (Relation)").text =
                    TextManager.Translate(me.Relations.AtWar(p) ? "UI Diplomacy War" : "UI Diplomacy Peace");
                EventListenerEx.Get(row).onClick += RowClicked;
                rows.Add(row);
                Listed.Add(p);
            }
        }

        private static void RowClicked(GameObject row)
        {
            // The row's position in rows is the index of its faction in Listed; a row not in the
            // list gives -1 and is ignored.
            int i = rows.IndexOf(row);
            if (i < 0)
                return;
            Sound.Sound2D.PlayUI("DefaultButton");
            NegotiationScreen.OpenForPlayerAINegotiation(Listed[i]);
        }
    }
}
