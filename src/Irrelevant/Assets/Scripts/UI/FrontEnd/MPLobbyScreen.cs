using System.Collections.Generic;
using System.Text;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The lobby of a multiplayer game: its players with the factions they chose, and the chat.
    /// A player picks a faction on the faction screen and comes back; the host starts the game,
    /// sending the setup to the others, who then build the same game (or load the same save): the
    /// lobby's scenario, or a custom game on the map loaded, with the factions chosen.
    /// </summary>
    internal static class MPLobbyScreen
    {
        private static bool initialized;
        private static bool open;
        private static GameObject panel;
        private static UILabel playersLabel;
        private static GameObject startButton;

        public static bool IsHost { get; private set; }
        public static SavedGame LoadedGame { get; private set; }

        public static void Open(bool isHost)
        {
            if (!initialized)
                Init();
            IsHost = isHost;
            LoadedGame = null;
            Show();
        }

        public static void OpenForLoadedGame(SavedGame sg)
        {
            if (!initialized)
                Init();
            IsHost = true;
            LoadedGame = sg;
            Show();
        }

        private static void Show()
        {
            NGUITools.SetActive(startButton, IsHost);
            UpdatePlayers();
            if (!open)
                UIManager.ChangeScreen(UIManager.Screen.FE_MPLobbyScreen);
        }

        private static void Init()
        {
            panel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_FrontEndMP/Panel_CenterMPLobby", CreateHUD.anchor_CC);
            playersLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (Players)");
            startButton = ObjectHelper.GetChildByName(panel, "Image Button Start");
            EventListenerEx.Get(startButton).onClick += go => HostStartGame();
            EventListenerEx.Get(ObjectHelper.GetChildByName(panel, "Image Button Faction")).onClick += go => ChooseFaction();
            EventListenerEx.Get(ObjectHelper.GetChildByName(panel, "Image Button Back")).onClick += go => Leave();
            UIManager.ScreenOpening += UIManager_ScreenOpening;
            initialized = true;
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            open = next == UIManager.Screen.FE_MPLobbyScreen;
            NGUITools.SetActive(panel, open);
            if (open)
                FECommon.EnablePanels(true);
        }

        /// <summary>
        /// One line per player in the lobby, with the faction chosen, then the chat.
        /// </summary>
        public static void UpdatePlayers()
        {
            StringBuilder sb = new StringBuilder();
            foreach (GameLobby.LobbyPlayer p in GameLobby.JoinedPlayers)
                sb.AppendLine(p.Name + ": " + (p.FactionID ?? TextManager.Translate("MP No Faction")));
            foreach (string line in GameLobby.ChatLog)
                sb.AppendLine(line);
            playersLabel.text = sb.ToString();
        }

        private static void ChooseFaction()
        {
            Sound2D.PlayUI("DefaultButton");
            List<string> taken = new List<string>();
            foreach (GameLobby.LobbyPlayer p in GameLobby.JoinedPlayers)
            {
                if (p.FactionID != null && !BackEndManager.IsLocalPlayer(p.ID))
                    taken.Add(p.FactionID);
            }
            FactionSelectScreen.OpenForMPFactionSelect(GameLobby.ScenarioName != GameSetupData.CustomMap,
                GameLobby.BaseFactionSet, taken, GameData.Current != null ? GameData.Current.StartingEra : 0);
        }

        public static void ReturnWithFactionSelected(string factionID)
        {
            GameLobby.RequestFactionID(factionID);
            Show();
        }

        /// <summary>
        /// The host starts: everyone in the lobby becomes a human player of the faction chosen;
        /// the setup (or the saved game) goes to the others and the host begins.
        /// </summary>
        public static void HostStartGame()
        {
            if (!IsHost)
                return;
            Sound2D.PlayUI("DefaultButton");
            GameController.MultiplayerType = GameController.GameType.LAN;
            if (LoadedGame != null)
            {
                // A saved faction chosen in the lobby is that member's; the others are the computer's.
                foreach (CoreGame.Players.Player p in LoadedGame.Players)
                {
                    string id = CoreGame.Players.Player.GetFactionFromSavedGame(LoadedGame, p).ID;
                    GameLobby.LobbyPlayer member = GameLobby.JoinedPlayers.Find(x => x.FactionID == id);
                    p.IsHuman = member != null;
                    p.IsLocal = member == null || BackEndManager.IsLocalPlayer(member.ID);
                    p.ContactDetails = member != null ? new PlayerContactInfo(member.Name, member.ID) : null;
                }
                NetworkGameHelper.InitForGame(LoadedGame);
                NetworkGameHelper.HostSendLoadGame(LoadedGame);
                JoinerCloseAndBegin(LoadedGame);
                return;
            }
            bool custom = string.IsNullOrEmpty(GameLobby.ScenarioName) || GameLobby.ScenarioName == GameSetupData.CustomMap;
            GameSetupData gsd = custom
                ? GameSetupData.CreateForCustomGame(CoreGame.Rules.DifficultyLevel.Normal, 0)
                : GameSetupData.CreateForScenario(GameLobby.ScenarioName, CoreGame.Rules.DifficultyLevel.Normal, 0);
            // A random map is made from the size, climates, style and seed the host set in the
            // lobby; without them the host's current map is played.
            ILobbyInterface lobbies = BackEndManager.GetLobbyInterface();
            string mapSize = lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "MapSize");
            if (custom && !string.IsNullOrEmpty(mapSize))
                gsd.SetMapConstructionData(mapSize, lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "ClimateSet"),
                    lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "MapStyle"), int.Parse(lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "MapSeed")));
            else if (custom)
                gsd.SetMapConstructionData(GameSetupData.CustomMap, null, null, 0);
            foreach (GameLobby.LobbyPlayer p in GameLobby.JoinedPlayers)
            {
                if (p.FactionID == null)
                    continue;
                gsd.ContactDetails.Add(new PlayerContactInfo(p.Name, p.ID));
                gsd.ContactFactionIDs.Add(p.FactionID);
                gsd.IncludedFactionIDs.Add(p.FactionID);
                if (BackEndManager.IsLocalPlayer(p.ID))
                    gsd.PlayerFactionID = p.FactionID;
            }
            NetworkGameHelper.HostSendStartGame(gsd);
            Begin(gsd);
        }

        public static void JoinerCloseAndBegin(GameSetupData gsd)
        {
            GameController.MultiplayerType = GameController.GameType.LAN;
            Begin(gsd);
        }

        private static void Begin(GameSetupData gsd)
        {
            gsd.SetupGame();
            // Setting up a game resets it to single player.
            GameController.MultiplayerType = GameController.GameType.LAN;
            NetworkGameHelper.InitForGame();
            GameController.BeginGame();
            UIManager.MapDisplayEnabled = true;
            UIManager.ChangeScreen(UIManager.Screen.Game);
        }

        /// <summary>
        /// A joiner has the host's saved game, already set up for this machine: play it.
        /// </summary>
        public static void JoinerCloseAndBegin(SavedGame sg)
        {
            GameWorldController.LoadGame(sg);
            GameController.ResumeGame();
            GameWorldController.PointCameraAtHomePositionForPlayer(GameController.CurrentPlayer, true);
            GameController.MultiplayerType = GameController.GameType.LAN;
            UIManager.MapDisplayEnabled = true;
            NetworkGameHelper.PlayerReadyToBeginLoadedGame();
            UIManager.ChangeScreen(UIManager.Screen.Game);
        }

        private static void Leave()
        {
            Sound2D.PlayUI("DefaultButton");
            GameLobby.LeaveLobby();
            MPGameListScreen.Open();
        }
    }
}
