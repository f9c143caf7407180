using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// The end-of-game screen: the player's victory, another player's victory, or the player's
    /// elimination, with the way it was won. After a victory the player may play on; after an
    /// elimination only the return to the main menu is left.
    /// </summary>
    internal static class VictoryDefeatScreen
    {
        private static bool initialized;
        private static GameObject centerPanel;
        private static UILabel titleLabel;
        private static UILabel textLabel;
        private static GameObject continueButton;

        /// <summary>True from the screen's showing until Continue or Main Menu.</summary>
        public static bool Active { get; private set; }
        public static bool PlayerWon { get; private set; }

        public static void Start()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        private static void Initialize()
        {
            centerPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FullScreenVictory/Panel_CenterVictoryDefeat", CreateHUD.anchor_CC);
            titleLabel = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Title)");
            textLabel = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Text)");
            continueButton = ObjectHelper.GetChildByName(centerPanel, "Image Button Continue");
            EventListenerEx.Get(continueButton).onClick += ContinueHandler;
            EventListenerEx.Get(ObjectHelper.GetChildByName(centerPanel, "Image Button MainMenu")).onClick += MainMenuHandler;
            initialized = true;
        }

        public static void PlayerVictory(VPCounter.VictoryType type)
        {
            Show(true, TextManager.Translate("UI Victory"), TextManager.Translate("UI Victory " + type));
        }

        public static void OtherPlayerVictory(Player winner, VPCounter.VictoryType type)
        {
            Show(false, TextManager.Translate("UI Defeat"),
                winner.Faction.FullName + ": " + TextManager.Translate("UI Victory " + type));
        }

        public static void PlayerEliminated()
        {
            Show(false, TextManager.Translate("UI Defeat"), TextManager.Translate("UI Eliminated"));
        }

        private static void Show(bool won, string title, string text)
        {
            if (!initialized)
                Initialize();
            PlayerWon = won;
            titleLabel.text = title;
            textLabel.text = text;
            NGUITools.SetActive(continueButton, won);
            Sound.Sound2D.PlayUI(won ? "Victory" : "Defeat");
            // A window open at the turn's start (a message) would stay under the screen, dimming it.
            UIHelper.CloseAllModalWindows();
            Active = true;
            UIManager.ChangeScreen(UIManager.Screen.VictoryDefeat);
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (initialized)
                NGUITools.SetActive(centerPanel, next == UIManager.Screen.VictoryDefeat);
        }

        private static void ContinueHandler(GameObject go)
        {
            Active = false;
            UIManager.ChangeScreen(UIManager.Screen.Game);
        }

        /// <summary>
        /// A lost game is not autosaved: Continue then loads the autosave its last turn began with.
        /// </summary>
        private static void MainMenuHandler(GameObject go)
        {
            Active = false;
            HUD.UIActions.ForceQuitToMainMenu(PlayerWon);
        }
    }
}
