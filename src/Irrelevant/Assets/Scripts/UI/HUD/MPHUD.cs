using System.Collections.Generic;
using System.Text;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Multiplayer;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// The multiplayer part of the HUD: which players have finished their turn, the time left
    /// in the turn (the turn ends itself when it runs out), the chat received and the errors of
    /// the multiplayer code. The chat field sends to everyone, or to the one player chosen in the
    /// drop-down.
    /// </summary>
    internal static class MPHUD
    {
        private const string ViewPath = "UI/Panels/UI_GameHud/Panel_MPHud";

        private static readonly HashSet<int> finishedPlayers = new HashSet<int>();
        private static readonly List<string> lines = new List<string>();

        private static GameObject panel;
        private static UILabel playersLabel;
        private static UILabel timerLabel;
        private static UILabel chatLabel;
        private static UIInput chatInput;
        private static UIPopupList recipientList;
        private static int shownSeconds = -1;

        public static bool Visible { get; private set; }
        public static float TurnTimeLeft { get; private set; }

        public static void CLearForNewGame()
        {
            finishedPlayers.Clear();
            lines.Clear();
            Show(false);
        }

        /// <summary>
        /// Shows the view (loaded on first use) with the players of the game in the drop-down; shown
        /// again when a player has left.
        /// </summary>
        public static void Show(bool show)
        {
            Visible = show;
            if (show && panel == null)
                Init();
            if (panel == null)
                return;
            NGUITools.SetActive(panel, show);
            if (!show)
                return;
            recipientList.Clear();
            recipientList.AddItem(TextManager.Translate("UI MP Chat All"));
            foreach (Player p in Player.Players)
                if (p.ContactDetails != null && !p.ContactDetails.QuitOrDropped && p.Index != NetworkGameHelper.LocalPlayerIndex)
                    recipientList.AddItem(PlayerName(p));
            recipientList.value = recipientList.items[0];
            Refresh();
        }

        private static void Init()
        {
            panel = CreateHUD.LoadAndAttachPanel(ViewPath, CreateHUD.anchor_TC);
            playersLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (MP Players)");
            timerLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (MP Timer)");
            chatLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (MP Chat)");
            recipientList = ObjectHelper.GetComponentInChild<UIPopupList>(panel, "Drop Down MP Chat To");
            chatInput = ObjectHelper.GetComponentInChild<UIInput>(panel, "Input (MP Chat)");
            chatInput.onSubmit.Add(new EventDelegate(SendChat));
            UIEventListener.Get(ObjectHelper.GetChildByName(panel, "Image Button MP Send")).onClick += go => SendChat();
        }

        public static void StartTurn()
        {
            if (Visible != GameController.IsMultiPlayer)
                Show(GameController.IsMultiPlayer);
            finishedPlayers.Clear();
            TurnTimeLeft = GameData.Current != null ? GameData.Current.MPTurnTime : 0;
            Refresh();
        }

        public static void OnPlayerTurnFinished(int playerIndex)
        {
            finishedPlayers.Add(playerIndex);
            Refresh();
        }

        public static void ChatMessageReceived(ChatMessage message)
        {
            Player sender = message.SenderIdx >= 0 && message.SenderIdx < Player.Players.Count ? Player.Players[message.SenderIdx] : null;
            string from = sender != null ? PlayerName(sender) : "";
            if (!message.IsPublic)
                from += " (" + TextManager.Translate("UI MP Chat Private") + ")";
            AddLine(from + ": " + message.Text);
        }

        /// <summary>
        /// An error of the multiplayer code, shown to the player among the chat lines.
        /// </summary>
        public static void ShowError(string msg)
        {
            AddLine(TextManager.Translate("UI MP Error") + ": " + msg);
        }

        /// <summary>
        /// Counts the turn time down; at zero the local player's turn ends.
        /// </summary>
        public static void Update()
        {
            if (TurnTimeLeft <= 0 || GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
                return;
            TurnTimeLeft -= Time.deltaTime;
            if ((int)TurnTimeLeft != shownSeconds)
                Refresh();
            if (TurnTimeLeft <= 0)
            {
                TurnTimeLeft = 0;
                GameController.EndPlayerTurn();
            }
        }

        /// <summary>
        /// Sends the text of the chat field to the player chosen, or to all, and shows it here too.
        /// </summary>
        private static void SendChat()
        {
            string text = chatInput.value.Trim();
            if (text.Length == 0)
                return;
            Player to = Player.Players.Find(x => x.ContactDetails != null && PlayerName(x) == recipientList.value);
            ChatMessage sent;
            if (to == null)
            {
                NetworkGameHelper.SendPublicChat(text);
                sent = new ChatMessage(NetworkGameHelper.LocalPlayerIndex, text);
            }
            else
            {
                List<int> recipients = new List<int> { to.Index };
                NetworkGameHelper.SendPrivateChat(text, recipients);
                sent = new ChatMessage(NetworkGameHelper.LocalPlayerIndex, text, recipients);
            }
            chatInput.value = "";
            ChatMessageReceived(sent);
        }

        private static string PlayerName(Player p)
        {
            return p.ContactDetails.ScreenName + " (" + p.Faction.ShortName + ")";
        }

        private static void AddLine(string line)
        {
            lines.Add(line);
            if (lines.Count > 8)
                lines.RemoveAt(0);
            Refresh();
        }

        /// <summary>
        /// One line per human player still in the game, finished or still playing, the time left and the last lines of chat.
        /// </summary>
        private static void Refresh()
        {
            if (panel == null || !Visible)
                return;
            StringBuilder sb = new StringBuilder();
            foreach (Player p in Player.Players)
                if (p.ContactDetails != null && !p.ContactDetails.QuitOrDropped)
                    sb.AppendLine(PlayerName(p) + ": " + TextManager.Translate(finishedPlayers.Contains(p.Index) ? "UI MP Turn Finished" : "UI MP Turn Playing"));
            playersLabel.text = sb.ToString();
            shownSeconds = (int)TurnTimeLeft;
            timerLabel.text = TextManager.Translate("UI MP Turn Time") + " " + shownSeconds / 60 + ":" + (shownSeconds % 60).ToString("00");
            chatLabel.text = string.Join("\n", lines);
        }
    }
}
