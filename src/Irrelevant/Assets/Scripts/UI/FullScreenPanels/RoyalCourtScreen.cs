/*
 * Shows the current player's court offices and a warning for each unmanaged budget with
 * corruption, and lets the player appoint office holders. Like the other full screens, it is
 * driven by UIManager's ScreenOpening event: Start subscribes, the panels and item templates are
 * loaded on the first opening, and every opening rebuilds the items. Selecting an office opens a
 * character picker; a pick issues an appointment order and rebuilds the items. One office and one
 * warning may be selected at a time, tracked by SelectedOffice and SelectedWarning.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// The royal court: one item per office of the player (its holder, effects, efficiency and
    /// corruption) and one warning per budget of the government. One office and one warning may
    /// be selected.
    /// </summary>
    internal static class RoyalCourtScreen
    {
        /// <summary>
        /// Horizontal step between items: item n sits at x = n * 120, so the third item is at 240.
        /// </summary>
        private const float ItemSpacing = 120f;

        private static bool initialized;
        private static bool open;
        private static GameObject topPanel;
        private static GameObject centerPanel;
        private static GameObject officeHolder;
        private static GameObject warningHolder;

        public static readonly List<CourtOfficeItem> OfficeItems = new List<CourtOfficeItem>();
        public static readonly List<OfficeWarningItem> WarningItems = new List<OfficeWarningItem>();
        /// <summary>
        /// Both selections are cleared whenever the items are rebuilt.
        /// </summary>
        public static CourtOfficeItem SelectedOffice { get; private set; }
        public static OfficeWarningItem SelectedWarning { get; private set; }

        public static void Start()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        public static void Open()
        {
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.RoyalCourt);
                HUD.StackDisplay.Close();
                HUD.LeaderDisplay.Close();
            }
        }

        private static void Initialize()
        {
            topPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FullScreenRoyalCourt/Panel_TopTitleRoyalCourt", CreateHUD.anchor_TC);
            centerPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FullScreenRoyalCourt/Panel_CenterRoyalCourt", CreateHUD.anchor_CC);
            ObjectHelper.GetComponentInChild<UILabel>(topPanel, "Label (RoyalCourt)").text = TextManager.Translate("UI Royal Court");
            officeHolder = ObjectHelper.GetChildByName(centerPanel, "Offices");
            warningHolder = ObjectHelper.GetChildByName(centerPanel, "Warnings");
            // Item templates are loaded together with the panels, before FillItems first creates
            // items.
            CourtOfficeItem.LoadTemplates();
            OfficeWarningItem.LoadTemplates();
            initialized = true;
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.RoyalCourt)
            {
                if (!initialized)
                    Initialize();
                // Items are rebuilt for the current player on every opening.
                FillItems(GameController.CurrentPlayer);
                FullScreenCommon.SetStandardBackgroundPicture();
                EnablePanels(true);
                open = true;
            }
            else if (open)
            {
                EnablePanels(false);
                open = false;
            }
        }

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
        }

        private static void FillItems(Player player)
        {
            // Old items are destroyed and the selections cleared before refilling, so no selection
            // refers to a destroyed item.
            foreach (CourtOfficeItem item in OfficeItems)
                Object.Destroy(item.gameObject);
            foreach (OfficeWarningItem item in WarningItems)
                Object.Destroy(item.gameObject);
            OfficeItems.Clear();
            WarningItems.Clear();
            SelectedOffice = null;
            SelectedWarning = null;

            foreach (OfficeInstance office in player.Offices)
            {
                // Position comes from the count before Add, so offices are laid out left to right
                // from x = 0.
                CourtOfficeItem item = CourtOfficeItem.Create(officeHolder, new Vector3(OfficeItems.Count * ItemSpacing, 0, 0));
                item.SetOffice(office);
                item.SetCharacter(office.OfficeHolder);
                OfficeItems.Add(item);
            }
            // A warning for each budget where corruption grows, as no office manages it
            foreach (OfficeEffectsManager.Budget budget in player.GovernmentEffects.Budgets.FindAll(b => b.CorruptionLevel > 0 && b.ManagingOffice == null))
            {
                // Warnings use the same spacing from x = 0 under their own holder.
                OfficeWarningItem item = OfficeWarningItem.Create(warningHolder, new Vector3(WarningItems.Count * ItemSpacing, 0, 0));
                item.SetEffect(budget);
                WarningItems.Add(item);
            }
        }

        public static void OnOfficeSelected(CourtOfficeItem item)
        {
            // Deselects the previous office so only one is marked.
            if (SelectedOffice != null)
                SelectedOffice.IsSelected = false;
            SelectedOffice = item;
            item.IsSelected = true;
            // The picker offers up to three characters who may hold the office; the one picked is
            // appointed by order, as the computer players appoint theirs.
            Player player = GameController.CurrentPlayer;
            string reason;
            // Keeps the player's characters whose assignment check passes; the reason for a
            // rejection is discarded.
            List<CourtCharacter> chars = CourtCharacter.OfPlayer(player).FindAll(cc => CharacterHelper.CanBeAssignedToOffice(item.OfficeInstance.Office, cc, out reason));
            // Caps the list at three: with five candidates, RemoveRange(3, 2) keeps the first
            // three in list order.
            if (chars.Count > 3)
                chars.RemoveRange(3, chars.Count - 3);
            // The callback receives the picked index into chars; a negative index means nothing
            // was picked.
            Irrelevant.Assets.Scripts.UI.Panels.CharacterSelectionPanel.Open(chars, new List<CourtCharacter>(), item.OfficeInstance.Office.ScreenName, string.Empty, i =>
            {
                if (i < 0)
                    return;
                // The closure captures the capped list, so i indexes the same characters the
                // picker showed.
                Orders.AppointToOffice(player, chars[i], item.OfficeInstance.Office);
                // Rebuilding destroys the item passed in and clears the office selection.
                FillItems(player);
            });
        }

        public static void OnWarningItemSelected(OfficeWarningItem item)
        {
            // The warning selection is independent of the office selection.
            if (SelectedWarning != null)
                SelectedWarning.IsSelected = false;
            SelectedWarning = item;
            item.IsSelected = true;
        }
    }
}
