using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// The HUD list of the current player's settlements, stacks and messages. Messages are kept
    /// in priority order (highest first); one of each kind may be selected, and the message
    /// panels step through the messages from the selected one.
    /// </summary>
    internal static class ListDisplay
    {
        private static GameObject panel;
        private static GameObject settlementContainer;
        private static List<ListItem> settlementItems = new List<ListItem>();
        private static GameObject messageContainer;
        private static readonly List<MessageItem> messageItems = new List<MessageItem>();
        private static readonly List<UnitStack> stacks = new List<UnitStack>();
        private static readonly List<EventMessage> messages = new List<EventMessage>();
        private static readonly HashSet<EventMessage> autoShown = new HashSet<EventMessage>();
        private static bool active;

        public static EventMessage SelectedMessage { get; private set; }
        public static Settlement SelectedSettlement { get; private set; }
        public static UnitStack SelectedStack { get; private set; }

        public static void Start()
        {
            panel = NGUITools.AddChild(CreateHUD.anchor_ML);
            panel.name = "List Display";
            settlementContainer = NGUITools.AddChild(panel);
            settlementContainer.name = "Settlements";
            SettlementItem.Init();
            messageContainer = NGUITools.AddChild(panel);
            messageContainer.name = "Messages";
            MessageItem.Init();
        }

        public static void SetActive(bool show)
        {
            active = show;
            if (panel != null)
                NGUITools.SetActive(panel, show);
        }

        /// <summary>
        /// The list is shown on the map screens only.
        /// </summary>
        public static void EnableForScreen(UIManager.Screen next)
        {
            SetActive(next == UIManager.Screen.Game || next == UIManager.Screen.Settlement);
        }

        #region Settlements
        public static void UpdateSettlements()
        {
            foreach (ListItem item in settlementItems)
                item.Release();
            settlementItems = settlementContainer == null || GameController.CurrentPlayer == null
                ? new List<ListItem>()
                : SettlementItem.CreateList(settlementContainer);
            SelectSettlement(SelectedSettlement);
        }

        public static void UpdateSettlement(Settlement s)
        {
            foreach (ListItem item in settlementItems)
            {
                SettlementItem si = item as SettlementItem;
                if (si != null && si.Settlement == s)
                {
                    si.Update(s);
                    return;
                }
            }
        }

        public static void SelectSettlement(Settlement s)
        {
            SelectedSettlement = s;
            foreach (ListItem item in settlementItems)
                item.Select(s != null && ((SettlementItem)item).Settlement == s);
        }
        #endregion

        #region Stacks
        public static void UpdateStacks()
        {
            stacks.Clear();
            if (GameController.CurrentPlayer != null)
                stacks.AddRange(UnitStack.OfPlayer(GameController.CurrentPlayer));
            if (SelectedStack != null && !stacks.Contains(SelectedStack))
                SelectedStack = null;
        }

        /// <summary>
        /// Adds or drops one stack of the current player as it now stands.
        /// </summary>
        public static void UpdateStack(UnitStack stack)
        {
            if (stack == null)
                return;
            bool listed = GameController.CurrentPlayer != null && stack.Player == GameController.CurrentPlayer
                && UnitStack.Stacks.Contains(stack);
            if (listed && !stacks.Contains(stack))
                stacks.Add(stack);
            else if (!listed)
                stacks.Remove(stack);
        }

        public static void SelectStack(UnitStack stack)
        {
            SelectedStack = stack;
        }
        #endregion

        #region Messages
        private static void SortMessages()
        {
            // Stable: equal priorities keep their arrival order.
            List<EventMessage> sorted = new List<EventMessage>(messages);
            messages.Clear();
            for (int i = 0; i < sorted.Count; ++i)
            {
                int at = messages.FindIndex(m => m.Priority < sorted[i].Priority);
                if (at < 0)
                    messages.Add(sorted[i]);
                else
                    messages.Insert(at, sorted[i]);
            }
            DrawMessages();
        }

        /// <summary>
        /// A row for each message, in the list's order.
        /// </summary>
        private static void DrawMessages()
        {
            foreach (MessageItem item in messageItems)
                item.Release();
            messageItems.Clear();
            if (messageContainer == null)
                return;
            foreach (EventMessage mes in messages)
            {
                MessageItem item = new MessageItem(messageContainer, mes);
                item.Select(mes == SelectedMessage);
                messageItems.Add(item);
            }
        }

        public static void UpdateMessages()
        {
            messages.Clear();
            if (GameController.CurrentPlayer != null)
                messages.AddRange(GameController.CurrentPlayer.Messages);
            SortMessages();
            if (!messages.Contains(SelectedMessage))
                SelectedMessage = null;
        }

        public static void UpdateMessagesIfPlayerTurn()
        {
            if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn)
                UpdateMessages();
        }

        public static void AddMessage(EventMessage mes)
        {
            if (messages.Contains(mes))
                return;
            messages.Add(mes);
            SortMessages();
        }

        public static void RemoveMessage(EventMessage mes)
        {
            messages.Remove(mes);
            autoShown.Remove(mes);
            if (SelectedMessage == mes)
                SelectedMessage = null;
            DrawMessages();
        }

        public static void ClearMessages()
        {
            messages.Clear();
            autoShown.Clear();
            SelectedMessage = null;
            DrawMessages();
        }

        public static void SelectMessage(EventMessage mes)
        {
            SelectedMessage = mes;
            foreach (MessageItem item in messageItems)
                item.Select(item.Message == mes);
        }

        public static bool IsNextMessageAvailable()
        {
            return messages.IndexOf(SelectedMessage) < messages.Count - 1;
        }

        public static bool IsPreviousMessageAvailable()
        {
            return messages.IndexOf(SelectedMessage) > 0;
        }

        public static void ShowNextMessage()
        {
            int i = messages.IndexOf(SelectedMessage) + 1;
            if (i < messages.Count)
                ShowMessage(messages[i]);
        }

        public static void ShowPreviousMessage()
        {
            int i = messages.IndexOf(SelectedMessage) - 1;
            if (i >= 0)
                ShowMessage(messages[i]);
        }

        private static void ShowMessage(EventMessage mes)
        {
            autoShown.Add(mes);
            SelectMessage(mes);
            mes.Display();
        }

        /// <summary>
        /// Shows the first auto-show message not yet shown this turn, unless a modal window (such
        /// as the message shown at the turn's start) is open: its close asks again. While a screen
        /// change still runs, the message waits for the game screen's opening (as the turn's first
        /// message does). Returns whether one was shown.
        /// </summary>
        public static bool ShowNextAutoShowMessage()
        {
            EventMessage mes = messages.Find(m => m.AutoShow && !autoShown.Contains(m));
            if (mes == null || ModalDimmer.Dimmed)
                return false;
            if (UIManager.CurrentScreen == UIManager.Screen.Transition)
            {
                UIManager.ScreenOpened -= ShowNextAutoShowMessageOnceOpened;
                UIManager.ScreenOpened += ShowNextAutoShowMessageOnceOpened;
                return false;
            }
            ShowMessage(mes);
            return true;
        }

        private static void ShowNextAutoShowMessageOnceOpened(UIManager.Screen screen)
        {
            UIManager.ScreenOpened -= ShowNextAutoShowMessageOnceOpened;
            if (screen == UIManager.Screen.Game)
                ShowNextAutoShowMessage();
        }

        /// <summary>
        /// Opens the list and shows the first message, if there is one and the game screen is
        /// the one shown: no window opens under another screen, as a loaded game's loading screen.
        /// While the change to the game screen still runs, the message waits for its end (a
        /// message's screen opened meanwhile would return to the change, not to the game).
        /// </summary>
        public static void ShowMessagesIfAny()
        {
            if (messages.Count == 0 || UIManager.NextScreen != UIManager.Screen.Game)
                return;
            if (UIManager.CurrentScreen != UIManager.Screen.Game)
            {
                UIManager.ScreenOpened -= ShowMessagesOnceOpened;
                UIManager.ScreenOpened += ShowMessagesOnceOpened;
                return;
            }
            SetActive(true);
            ShowMessage(messages[0]);
        }

        private static void ShowMessagesOnceOpened(UIManager.Screen screen)
        {
            UIManager.ScreenOpened -= ShowMessagesOnceOpened;
            ShowMessagesIfAny();
        }
        #endregion
    }
}
