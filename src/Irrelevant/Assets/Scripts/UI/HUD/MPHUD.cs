using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Multiplayer;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// The multiplayer part of the HUD: which players have finished their turn, the time left
    /// in the turn (the turn ends itself when it runs out), and the chat received.
    /// </summary>
    internal static class MPHUD
    {
        private static readonly HashSet<int> finishedPlayers = new HashSet<int>();
        private static readonly List<ChatMessage> chat = new List<ChatMessage>();

        public static bool Visible { get; private set; }
        public static float TurnTimeLeft { get; private set; }

        public static IList<ChatMessage> Chat
        {
            get { return chat; }
        }

        public static bool HasFinishedTurn(int playerIndex)
        {
            return finishedPlayers.Contains(playerIndex);
        }

        public static void CLearForNewGame()
        {
            finishedPlayers.Clear();
            chat.Clear();
            Visible = false;
        }

        public static void Show(bool show)
        {
            Visible = show;
        }

        public static void StartTurn()
        {
            finishedPlayers.Clear();
            TurnTimeLeft = GameData.Current != null ? GameData.Current.MPTurnTime : 0;
        }

        public static void OnPlayerTurnFinished(int playerIndex)
        {
            finishedPlayers.Add(playerIndex);
        }

        public static void ChatMessageReceived(ChatMessage message)
        {
            chat.Add(message);
        }

        /// <summary>
        /// Counts the turn time down; at zero the local player's turn ends.
        /// </summary>
        public static void Update()
        {
            if (TurnTimeLeft <= 0 || GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
                return;
            TurnTimeLeft -= Time.deltaTime;
            if (TurnTimeLeft <= 0)
            {
                TurnTimeLeft = 0;
                GameController.EndPlayerTurn();
            }
        }
    }
}
