using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The lobby of a multiplayer game: the host's settings, its players with the factions they
    /// chose, and the chat, with a field to type in.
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
        private static UILabel settingsLabel;
        private static UIInput chatInput;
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
            settingsLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (Settings)");
            chatInput = ObjectHelper.GetComponentInChild<UIInput>(panel, "Input Chat");
            chatInput.onSubmit.Add(new EventDelegate(SendChat));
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
        /// The settings the host chose, one line per player in the lobby with the faction chosen,
        /// then the chat.
        /// </summary>
        public static void UpdatePlayers()
        {
            settingsLabel.text = SettingsText();
            StringBuilder sb = new StringBuilder();
            foreach (GameLobby.LobbyPlayer p in GameLobby.JoinedPlayers)
                sb.AppendLine(p.Name + ": " + (p.FactionID ?? TextManager.Translate("MP No Faction")));
            foreach (string line in GameLobby.ChatLog)
                sb.AppendLine(line);
            playersLabel.text = sb.ToString();
        }

        /// <summary>
        /// The game, its era (for a custom game), difficulty and length, as the lobby holds them.
        /// </summary>
        private static string SettingsText()
        {
            if (!GameLobby.InLobby)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(GameLobby.ScenarioName);
            if (GameLobby.ScenarioName == GameSetupData.CustomMap)
                sb.AppendLine(TextManager.Translate("UI FE Era") + ": " + TextManager.Translate("ERA Name " + GameLobby.Era));
            string[] difficulties = { "AI Difficulty Easy", "AI Difficulty Normal", "AI Difficulty Hard", "AI Difficulty Very Hard" };
            sb.AppendLine(TextManager.Translate("UI Game Difficulty") + ": " + TextManager.Translate(difficulties[(int)LobbyDifficulty()]));
            sb.AppendLine(TextManager.Translate("UI Game Length") + ": " + LobbyTurns());
            return sb.ToString();
        }

        internal static DifficultyLevel LobbyDifficulty()
        {
            DifficultyLevel difficulty;
            return Enum.TryParse(BackEndManager.GetLobbyInterface().GetLobbyData(GameLobby.CurrentLobbyID, "Difficulty"), out difficulty) ? difficulty : DifficultyLevel.Normal;
        }

        internal static int LobbyTurns()
        {
            int turns;
            return int.TryParse(BackEndManager.GetLobbyInterface().GetLobbyData(GameLobby.CurrentLobbyID, "Turns"), NumberStyles.Integer, CultureInfo.InvariantCulture, out turns) ? turns : 0;
        }

        /// <summary>
        /// Enter in the chat field sends the line to the lobby and empties the field.
        /// </summary>
        private static void SendChat()
        {
            GameLobby.SendChatMessage(chatInput.value);
            chatInput.value = string.Empty;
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
                GameLobby.BaseFactionSet, taken, GameLobby.Era);
        }

        public static void ReturnWithFactionSelected(string factionID)
        {
            GameLobby.RequestFactionID(factionID);
            Show();
        }

        /// <summary>
        /// The host starts once everyone in the lobby has chosen a faction that no other member holds
        /// (two picks can cross between machines): each becomes a human player of it; the setup (or
        /// the saved game) goes to the others and the host begins.
        /// </summary>
        public static void HostStartGame()
        {
            if (!IsHost || GameLobby.JoinedPlayers.Exists(p => p.FactionID == null || GameLobby.JoinedPlayers.FindAll(q => q.FactionID == p.FactionID).Count > 1))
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
                ? GameSetupData.CreateForCustomGame(LobbyDifficulty(), LobbyTurns())
                : GameSetupData.CreateForScenario(GameLobby.ScenarioName, LobbyDifficulty(), LobbyTurns());
            gsd.StartingEra = GameLobby.Era;
            // A random map is made from the size, climates, style and seed the host set in the
            // lobby; without them the host's current map is played.
            ILobbyInterface lobbies = BackEndManager.GetLobbyInterface();
            string mapSize = lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "MapSize");
            if (custom && !string.IsNullOrEmpty(mapSize))
                gsd.SetMapConstructionData(mapSize, lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "ClimateSet"),
                    lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "MapStyle"), int.Parse(lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "MapSeed")));
            else if (custom)
            {
                gsd.SetMapConstructionData(GameSetupData.CustomMap, null, null, 0);
                // A map of the host's own (his file or a workshop item) goes with the setup; a built-in one (Load Map's
                // game items) each player loads from the resources.
                if (FileSelectionPanel.LastSelectedFileLocation != CoreTypes.FileLocation.Resource)
                    gsd.CompressedMap = SMap.CompressMap(SMap.Current);
            }
            // The factions the host marked present take part, the computer playing those unclaimed.
            foreach (string id in lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "Factions").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                gsd.IncludedFactionIDs.Add(id);
            foreach (GameLobby.LobbyPlayer p in GameLobby.JoinedPlayers)
            {
                gsd.ContactDetails.Add(new PlayerContactInfo(p.Name, p.ID));
                gsd.ContactFactionIDs.Add(p.FactionID);
                if (!gsd.IncludedFactionIDs.Contains(p.FactionID))
                    gsd.IncludedFactionIDs.Add(p.FactionID);
                if (BackEndManager.IsLocalPlayer(p.ID))
                    gsd.PlayerFactionID = p.FactionID;
            }
            NetworkGameHelper.HostSendStartGame(gsd);
            Begin(gsd);
        }

        public static void JoinerCloseAndBegin(GameSetupData gsd)
        {
            // A custom game on the map the host loaded: the joiner plays the host's own map that came with the setup (made
            // current as the host's Load Map does), else loads the map that the lobby names (FactionSelectScreen puts it
            // there), as the host did: a built-in map from the resources, else his own file of that name.
            string map = BackEndManager.GetLobbyInterface().GetLobbyData(GameLobby.CurrentLobbyID, "Map");
            if (gsd.CompressedMap != null)
            {
                if (SMap.Current != null)
                    SMap.Current.Dispose();
                SMap.SetCurrent(SMap.DecompressMap(gsd.CompressedMap));
            }
            else if (gsd.MapSizeID == GameSetupData.CustomMap && !string.IsNullOrEmpty(map))
                CustomMapScreen.LoadMap(map + ".bytes", DataHelper.GetBuiltInMapNames().Contains("@Maps/" + map) ? "@Maps" : PathConfigManager.DefaultMapFolder);
            GameController.MultiplayerType = GameController.GameType.LAN;
            Begin(gsd);
        }

        private static void Begin(GameSetupData gsd)
        {
            gsd.SetupGame();
            // Every machine plays at the host's research rate and cultural victory setting, which the lobby holds,
            // as far as a scenario leaves them to the settings (GameData.SetCurrentFromScenario).
            ILobbyInterface lobbies = BackEndManager.GetLobbyInterface();
            CoreTypes.Scenario scen = GameData.Current.IsCustomGame ? null : CoreTypes.Scenario.Current;
            float rate;
            if ((scen == null || scen.ResearchRate == 1f) && float.TryParse(lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "ResearchRate"), NumberStyles.Float, CultureInfo.InvariantCulture, out rate))
                GameData.Current.ResearchRate = rate;
            bool cultural;
            if (bool.TryParse(lobbies.GetLobbyData(GameLobby.CurrentLobbyID, "CulturalVictory"), out cultural))
                GameData.Current.CanWinByCulturalVictory = cultural && (scen == null || scen.CanWinByCulturalVictory);
            // Setting up a game resets it to single player.
            GameController.MultiplayerType = GameController.GameType.LAN;
            NetworkGameHelper.InitForGame();
            GameLobby.OnGameBegun();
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
            // Play waits until every player has the game (AllPlayersReadyToBegin closes the box).
            string wait = TextManager.Translate("UI MP Waiting For Players");
            ConfirmationBox.OpenTempMessageBox(wait, wait);
            NetworkGameHelper.PlayerReadyToBeginLoadedGame();
            GameLobby.OnGameBegun();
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
