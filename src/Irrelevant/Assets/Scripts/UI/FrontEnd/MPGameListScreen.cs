using System.Collections.Generic;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The list of multiplayer games to join, as the backend last reported them: one row a game,
    /// games already started left out. From here the player refreshes the list, selects a row and
    /// joins that game, hosts a new one (through the game type screen) or goes back to the main menu.
    /// </summary>
    internal static class MPGameListScreen
    {
        private static bool initialized;
        private static bool open;
        private static GameObject panel;
        private static UILabel listLabel;
        private static GameObject rowTemplate;
        private static readonly List<GameObject> rows = new List<GameObject>();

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
            rowTemplate = ObjectHelper.GetChildByName(panel, "Button Game");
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
            {
                lobbies.AddEqualStringFiliter("GameStarted", "false");
                lobbies.RequestLobbyList();
            }
            ShowGames();
        }

        /// <summary>
        /// Shows the games the backend last reported, a row each with its name and players; the list
        /// asked for arrives in a later frame.
        /// </summary>
        public static void ShowGames()
        {
            ILobbyInterface lobbies = BackEndManager.GetLobbyInterface();
            listLabel.text = GameLobby.FoundLobbies.Count == 0 ? TextManager.Translate("MP No Games Found") : string.Empty;
            foreach (GameObject row in rows)
                Object.Destroy(row);
            rows.Clear();
            for (int i = 0; i < GameLobby.FoundLobbies.Count; i++)
            {
                LobbyID id = GameLobby.FoundLobbies[i];
                GameObject row = NGUITools.AddChild(rowTemplate.transform.parent.gameObject, rowTemplate);
                NGUITools.SetActive(row, true);
                ObjectHelper.GetComponentInChild<UILabel>(row, "Label (Game)").text = lobbies.GetLobbyData(id, "Name")
                    + " (" + lobbies.GetNumLobbyMembers(id) + "/" + lobbies.GetLobbyMemberLimit(id) + ")";
                int index = i;
                EventListenerEx.Get(row).onClick += go => Select(index);
                rows.Add(row);
            }
            Select(SelectedIndex < rows.Count ? SelectedIndex : -1);
        }

        /// <summary>
        /// Marks the row of the game that Join joins.
        /// </summary>
        private static void Select(int index)
        {
            SelectedIndex = index;
            for (int i = 0; i < rows.Count; i++)
                rows[i].GetComponent<UIToggle>().value = i == index;
        }

        /// <summary>
        /// Joins the selected game; the lobby screen opens once the backend has let the player in,
        /// else the player is told that the game could not be joined.
        /// </summary>
        public static void JoinSelected()
        {
            if (BackEndManager.GetLobbyInterface() == null || SelectedIndex < 0 || SelectedIndex >= GameLobby.FoundLobbies.Count)
                return;
            Sound2D.PlayUI("DefaultButton");
            GameLobby.AttemptToJoinLobby(GameLobby.FoundLobbies[SelectedIndex], joined =>
            {
                if (joined)
                    MPLobbyScreen.Open(false);
                else
                    ConfirmationBox.OpenOk(TextManager.Translate("MP Failed To Join Game"), string.Empty, null);
            });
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
