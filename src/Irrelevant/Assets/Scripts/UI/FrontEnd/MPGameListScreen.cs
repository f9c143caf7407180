using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The list of multiplayer games to join, as the backend last reported them. From here the
    /// player refreshes the list, joins the selected game, hosts a new one (through the game
    /// type screen) or goes back to the main menu.
    /// </summary>
    internal static class MPGameListScreen
    {
        private static bool initialized;
        private static bool open;
        private static GameObject panel;
        private static UILabel listLabel;

        public static int SelectedIndex { get; set; }

        public static void Open()
        {
            if (!initialized)
                Init();
            SelectedIndex = -1;
            Refresh();
            if (!open)
                UIManager.ChangeScreen(UIManager.Screen.FE_MPGameList);
        }

        private static void Init()
        {
            panel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FrontEndMP/Panel_CenterMPGameList", CreateHUD.anchor_CC);
            listLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (Games)");
            EventListenerEx.Get(ObjectHelper.GetChildByName(panel, "Image Button Refresh")).onClick += go => Refresh();
            EventListenerEx.Get(ObjectHelper.GetChildByName(panel, "Image Button Join")).onClick += go => JoinSelected();
            EventListenerEx.Get(ObjectHelper.GetChildByName(panel, "Image Button Host")).onClick += go => Host();
            EventListenerEx.Get(ObjectHelper.GetChildByName(panel, "Image Button Back")).onClick += go => Back();
            UIManager.ScreenOpening += UIManager_ScreenOpening;
            initialized = true;
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            open = next == UIManager.Screen.FE_MPGameList;
            NGUITools.SetActive(panel, open);
            if (open)
                FECommon.EnablePanels(true);
        }

        /// <summary>
        /// Asks the backend for the games on offer and shows those already known.
        /// </summary>
        public static void Refresh()
        {
            ILobbyInterface lobbies = BackEndManager.GetLobbyInterface();
            if (lobbies != null)
                lobbies.RequestLobbyList();
            ShowGames();
        }

        /// <summary>
        /// Shows the games the backend last reported; the list asked for arrives in a later frame.
        /// </summary>
        public static void ShowGames()
        {
            listLabel.text = GameLobby.FoundLobbies.Count == 0
                ? TextManager.Translate("MP No Games Found")
                : string.Join("\n", GameLobby.FoundLobbies.ConvertAll(x => x.ToString()).ToArray());
        }

        public static void JoinSelected()
        {
            ILobbyInterface lobbies = BackEndManager.GetLobbyInterface();
            if (lobbies == null || SelectedIndex < 0 || SelectedIndex >= GameLobby.FoundLobbies.Count)
                return;
            Sound2D.PlayUI("DefaultButton");
            lobbies.JoinLobby(GameLobby.FoundLobbies[SelectedIndex]);
            MPLobbyScreen.Open(false);
        }

        private static void Host()
        {
            Sound2D.PlayUI("DefaultButton");
            GameTypeSelectionScreen.Open(true);
        }

        private static void Back()
        {
            Sound2D.PlayUI("DefaultButton");
            MainMenu.Open();
        }
    }
}
