using System;
using System.Collections.Generic;
using System.Globalization;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FrontEnd;

namespace Irrelevant.Assets.Scripts.Multiplayer
{
    /// <summary>
    /// The game's view of the one lobby the local player is in, over the active backend's lobby
    /// interface. The host's game settings are kept here and written to the lobby data once the
    /// lobby exists; the backend reports back through the ServiceCallback methods.
    /// </summary>
    static class GameLobby
    {
        /// <summary>
        /// One member of the current lobby, with the faction it asked for (null for none yet).
        /// </summary>
        public class LobbyPlayer
        {
            public UserID ID;
            public string Name;
            public string FactionID;
        }

        public static bool InLobby;
        public static bool IsHost;
        public static LobbyID CurrentLobbyID;
        public static UserID LobbyHostID;
        public static int MaxTotalPlayers;
        public static string ScenarioName;
        /// <summary>The era a custom game starts in, as the host set it.</summary>
        public static int Era;
        /// <summary>The host's DLC string; null until a lobby's data has been read.</summary>
        public static string HostDLC;
        public static List<Faction> BaseFactionSet = new List<Faction>();
        public static List<LobbyPlayer> JoinedPlayers = new List<LobbyPlayer>();
        /// <summary>The lobbies of the last list the backend sent.</summary>
        public static List<LobbyID> FoundLobbies = new List<LobbyID>();
        /// <summary>Lobby chat as shown, "name: text", oldest first.</summary>
        public static List<string> ChatLog = new List<string>();

        const string HostKey = "Host";
        const string NameKey = "Name";
        const string DLCKey = "DLC";
        const string GameStartedKey = "GameStarted";
        const string FactionKey = "Faction";

        static Action<bool> lobbyCreatedCallback;
        static Action<bool> lobbyJoinedCallback;
        /// <summary>Lobby data the host has set, written again whenever a lobby is created.</summary>
        static readonly Dictionary<string, string> hostData = new Dictionary<string, string>();

        static ILobbyInterface Lobbies { get { return BackEndManager.GetLobbyInterface(); } }

        /// <summary>
        /// Asks the backend for a lobby hosted by the local player; callback gets the outcome. The
        /// settings set right after this call go to the lobby once it exists.
        /// </summary>
        public static void AttemptToCreateLobby(int maxPlayers, string name, Action<bool> callback)
        {
            if (Lobbies == null)
            {
                callback(false);
                return;
            }
            LeaveLobby();
            hostData.Clear();
            IsHost = true;
            MaxTotalPlayers = maxPlayers;
            ScenarioName = name;
            HostDLC = AppController.GetOwnedDLCString();
            lobbyCreatedCallback = callback;
            SetData(NameKey, name);
            SetData(DLCKey, HostDLC);
            SetData(GameStartedKey, "false");
            Lobbies.CreateLobby(maxPlayers);
        }

        /// <summary>
        /// Asks the backend to let the local player into a lobby; callback gets the outcome.
        /// </summary>
        public static void AttemptToJoinLobby(LobbyID lobby, Action<bool> callback)
        {
            LeaveLobby();
            lobbyJoinedCallback = callback;
            Lobbies.JoinLobby(lobby);
        }

        public static void LeaveLobby()
        {
            if (InLobby && Lobbies != null)
            {
                Lobbies.LeaveLobby(CurrentLobbyID);
            }
            InLobby = false;
            IsHost = false;
            CurrentLobbyID = new LobbyID();
            LobbyHostID = new UserID();
            HostDLC = null;
            JoinedPlayers.Clear();
            ChatLog.Clear();
        }

        public static void SetCommonGameParameters(DifficultyLevel difficulty, int maxTurns, bool culturalVictory, float researchRate)
        {
            SetData("Difficulty", difficulty.ToString());
            SetData("Turns", maxTurns.ToString(CultureInfo.InvariantCulture));
            SetData("CulturalVictory", culturalVictory.ToString());
            SetData("ResearchRate", researchRate.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// For a custom game the factions on offer are the base factions of the era that the host's
        /// DLC allows; those the host marked present on the faction screen take part, played by
        /// the computer where no player claims them.
        /// </summary>
        public static void SetFactionSelectionData(int era, bool randomFactions)
        {
            Era = era;
            SetData("Era", era.ToString(CultureInfo.InvariantCulture));
            SetData("RandomFactions", randomFactions.ToString());
            SetData("Factions", string.Join(",", FactionSelectScreen.GetFactionIDsSelectedToBePresent().ToArray()));
            BaseFactionSet = Faction.GetBaseFactionsAvailableFoEra(era, HostDLC);
        }

        /// <summary>
        /// The game has begun: the lobby is no longer listed, and the backend is told.
        /// </summary>
        public static void OnGameBegun()
        {
            SetData(GameStartedKey, "true");
            if (Lobbies != null)
                Lobbies.OnGameBegun();
        }

        public static void SendChatMessage(string msg)
        {
            if (InLobby && msg.Length > 0)
                Lobbies.SendLobbyChatMsg(CurrentLobbyID, msg);
        }

        public static void SetHostSuppliedMapData(string mapName, int width, int height)
        {
            SetData("Map", mapName);
            SetData("MapWidth", width.ToString(CultureInfo.InvariantCulture));
            SetData("MapHeight", height.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetMapConstructionData(string mapSize, string climateSet, string mapStyle, int seed)
        {
            SetData("MapSize", mapSize);
            SetData("ClimateSet", climateSet);
            SetData("MapStyle", mapStyle);
            SetData("MapSeed", seed.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A scenario game offers the current scenario's factions.
        /// </summary>
        public static void SetScenarioData(FileLocation location, ulong workshopID)
        {
            SetData("ScenarioLocation", location.ToString());
            SetData("WorkshopID", workshopID.ToString(CultureInfo.InvariantCulture));
            if (Scenario.Current != null)
            {
                SetData("Scenario", Scenario.Current.ID);
                BaseFactionSet = new List<Faction>(Scenario.Current.Factions);
            }
        }

        /// <summary>
        /// A resumed game offers the factions of its surviving players, rebels and bandits aside.
        /// </summary>
        public static void SetDataFromSavedGame(SavedGame sg)
        {
            SetData("SavedGame", "true");
            SetData("Scenario", sg.GameData.ScenarioName);
            SetData("Difficulty", sg.GameData.DifficultyLevel.ToString());
            BaseFactionSet = new List<Faction>();
            foreach (Player player in sg.Players)
            {
                Faction fac = Player.GetFactionFromSavedGame(sg, player);
                if (!player.Eliminated && !fac.IsRebelOrBandit)
                {
                    BaseFactionSet.Add(fac);
                }
            }
            SetData("Era", sg.GameData.StartingEra.ToString(CultureInfo.InvariantCulture));
            SetData("Turns", sg.GameData.TurnLimit.ToString(CultureInfo.InvariantCulture));
            SetData("Factions", string.Join(",", BaseFactionSet.ConvertAll(x => x.ID).ToArray()));
        }

        public static void RequestFactionIndex(int index)
        {
            RequestFactionID(BaseFactionSet[index].ID);
        }

        /// <summary>
        /// Asks for a faction through the local player's member data, unless another member holds it.
        /// </summary>
        public static void RequestFactionID(string factionID)
        {
            if (!InLobby || JoinedPlayers.Exists(x => x.FactionID == factionID && !BackEndManager.IsLocalPlayer(x.ID)))
            {
                return;
            }
            Lobbies.SetLobbyMemberData(CurrentLobbyID, FactionKey, factionID);
            LobbyPlayer local = JoinedPlayers.Find(x => BackEndManager.IsLocalPlayer(x.ID));
            if (local != null)
            {
                local.FactionID = factionID;
            }
        }

        static void SetData(string key, string value)
        {
            hostData[key] = value;
            if (InLobby && IsHost)
            {
                Lobbies.SetLobbyData(CurrentLobbyID, key, value);
            }
        }

        /// <summary>
        /// Reads the members and the host's settings from the backend.
        /// </summary>
        static void Refresh()
        {
            ILobbyInterface lobbies = Lobbies;
            UserID host;
            if (lobbies.TryParseUserID(lobbies.GetLobbyData(CurrentLobbyID, HostKey), out host))
            {
                LobbyHostID = host;
            }
            MaxTotalPlayers = lobbies.GetLobbyMemberLimit(CurrentLobbyID);
            ScenarioName = lobbies.GetLobbyData(CurrentLobbyID, NameKey);
            HostDLC = lobbies.GetLobbyData(CurrentLobbyID, DLCKey);
            int era;
            if (!IsHost && int.TryParse(lobbies.GetLobbyData(CurrentLobbyID, "Era"), NumberStyles.Integer, CultureInfo.InvariantCulture, out era))
            {
                Era = era;
                BaseFactionSet = FactionsOffered();
            }

            JoinedPlayers.Clear();
            int count = lobbies.GetNumLobbyMembers(CurrentLobbyID);
            for (int i = 0; i < count; i++)
            {
                UserID id = lobbies.GetLobbyMemberByIndex(CurrentLobbyID, i);
                string faction = lobbies.GetLobbyMemberData(CurrentLobbyID, id, FactionKey);
                JoinedPlayers.Add(new LobbyPlayer
                {
                    ID = id,
                    Name = BackEndManager.GetCensoredText(lobbies.GetLobbyMemberData(CurrentLobbyID, id, NameKey)),
                    FactionID = string.IsNullOrEmpty(faction) ? null : faction
                });
            }
            // The members may message each other from now on (-1: a game that is pending); the host
            // too once it has left, as it does when the game begins, before its start arrives.
            List<UserID> senders = JoinedPlayers.ConvertAll(x => x.ID);
            if (!senders.Contains(LobbyHostID))
            {
                senders.Add(LobbyHostID);
            }
            P2PManager.Init();
            P2PManager.InitForGame(-1, senders);
            UpdateLobbyScreen();
        }

        /// <summary>
        /// A joiner's factions to choose from: those of the lobby's scenario (made current, as the
        /// faction screen shows it), or for a custom game the base factions of the host's era and DLC;
        /// for a resumed game, of the saved game's scenario, only those the host listed.
        /// </summary>
        static List<Faction> FactionsOffered()
        {
            bool saved = Lobbies.GetLobbyData(CurrentLobbyID, "SavedGame") == "true";
            string scenario = saved ? Lobbies.GetLobbyData(CurrentLobbyID, "Scenario") : ScenarioName;
            List<Faction> offered;
            if (string.IsNullOrEmpty(scenario) || scenario == GameSetupData.CustomMap)
            {
                offered = Faction.GetBaseFactionsAvailableFoEra(Era, HostDLC);
            }
            else
            {
                if (Scenario.Current == null || Scenario.Current.ID != scenario)
                {
                    Scenario.Current = Scenario.LoadFromSimpleName(scenario);
                }
                offered = Scenario.Current == null ? new List<Faction>() : new List<Faction>(Scenario.Current.Factions);
            }
            if (saved)
            {
                List<string> ids = new List<string>(Lobbies.GetLobbyData(CurrentLobbyID, "Factions").Split(','));
                offered = offered.FindAll(x => ids.Contains(x.ID));
            }
            return offered;
        }

        /// <summary>
        /// The lobby screen, while it is the screen shown or coming, lists the members and chat.
        /// </summary>
        static void UpdateLobbyScreen()
        {
            if (UIManager.NextScreen == UIManager.Screen.FE_MPLobbyScreen)
                MPLobbyScreen.UpdatePlayers();
        }

        #region Backend callbacks

        public static void ServiceCallbackLobbyCreated(LobbyID id)
        {
            CurrentLobbyID = id;
            InLobby = true;
            IsHost = true;
            LobbyHostID = BackEndManager.GetLocalPlayerID();
            hostData[HostKey] = Lobbies.UserIDToString(LobbyHostID);
            foreach (KeyValuePair<string, string> pair in hostData)
            {
                Lobbies.SetLobbyData(id, pair.Key, pair.Value);
            }
            if (lobbyCreatedCallback != null)
            {
                lobbyCreatedCallback(true);
                lobbyCreatedCallback = null;
            }
        }

        public static void ServiceCallbackLobbyCreateFailed()
        {
            IsHost = false;
            if (lobbyCreatedCallback != null)
            {
                lobbyCreatedCallback(false);
                lobbyCreatedCallback = null;
            }
        }

        /// <summary>
        /// The local player is in the lobby, whether it created or joined it.
        /// </summary>
        public static void ServiceCallbackEnterLobby(LobbyID id)
        {
            CurrentLobbyID = id;
            InLobby = true;
            Lobbies.SetLobbyMemberData(id, NameKey, BackEndManager.GetPersonalName());
            Refresh();
            JoinFinished(true);
        }

        public static void ServiceCallbackEnterLobbyFailed()
        {
            MyDebug.Error("MP", "Failed to enter lobby");
            InLobby = false;
            CurrentLobbyID = new LobbyID();
            JoinFinished(false);
        }

        static void JoinFinished(bool joined)
        {
            Action<bool> callback = lobbyJoinedCallback;
            lobbyJoinedCallback = null;
            if (callback != null)
            {
                callback(joined);
            }
        }

        public static void ServiceCallbackNewLobbyListReceived(List<LobbyID> lobbies)
        {
            FoundLobbies = new List<LobbyID>(lobbies);
            if (UIManager.NextScreen == UIManager.Screen.FE_MPGameList)
                MPGameListScreen.ShowGames();
        }

        public static void ServiceCallbackLobbyDataUpdated()
        {
            if (InLobby)
            {
                Refresh();
            }
        }

        public static void ServiceCallbackChatMessageReceived(UserID sender, string msg)
        {
            LobbyPlayer player = JoinedPlayers.Find(x => x.ID == sender);
            string name = player != null ? player.Name : Lobbies.UserIDToString(sender);
            ChatLog.Add(name + ": " + BackEndManager.GetCensoredText(msg));
            UpdateLobbyScreen();
        }

        public static void ServiceCallbackPlayerJoinedLobby(UserID player)
        {
            ServiceCallbackLobbyDataUpdated();
        }

        public static void ServiceCallbackPlayerLeftLobby(UserID player)
        {
            PlayerGone(player);
        }

        public static void ServiceCallbackPlayerDisconnected(UserID player)
        {
            PlayerGone(player);
        }

        public static void ServiceCallbackPlayerKicked(UserID player)
        {
            PlayerGone(player);
        }

        public static void ServiceCallbackPlayerBanned(UserID player)
        {
            PlayerGone(player);
        }

        /// <summary>
        /// A lobby whose host has gone is left, unless the host went because the game began: the
        /// joiner then waits there for the host's start.
        /// </summary>
        static void PlayerGone(UserID player)
        {
            JoinedPlayers.RemoveAll(x => x.ID == player);
            UpdateLobbyScreen();
            if (!IsHost && player == LobbyHostID && Lobbies.GetLobbyData(CurrentLobbyID, GameStartedKey) != "true")
            {
                LeaveLobby();
            }
        }

        #endregion
    }
}
