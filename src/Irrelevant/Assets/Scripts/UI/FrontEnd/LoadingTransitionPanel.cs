/*
 * Shows a loading screen and loads a saved game. Single-player saves resume straight into play,
 * while multiplayer saves become a resumed-game lobby. LoadGame only stores the path and the flag,
 * then switches to FE_Loading. The ScreenOpening handler shows the panels, and the load itself
 * waits for ScreenOpened, so the loading panel is up first. For multiplayer, ResumeMPGame asks for
 * a lobby and keeps the save in savedMPGame until the lobby callback consumes it.
 */
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd {
    class LoadingTransitionPanel {
        #region Fields
        static bool initialized;
        static bool open;
        static bool openedForMP;

        static string gameToLoadPath;
        /// <summary>
        /// Holds the save between ResumeMPGame and the lobby callback, and is cleared only after a
        /// lobby is created.
        /// </summary>
        static SavedGame savedMPGame;

        static GameObject loadingPanel;
        static GameObject logoPanel;
        #endregion

        #region Methods
        /// <summary>
        /// Only ensures that the panels exist and the screen events are subscribed.
        /// </summary>
        public static void OpenScenario(string scenarioName) {
            if (!initialized) {
                Initialize();
            }
        }
        public static void LoadGame(string filepath, bool multiplayer = false) {
            if (!initialized) {
                Initialize();
            }
            // Calls made while the loading screen is already open are ignored.
            if (!open) {
                gameToLoadPath = filepath;
                openedForMP = multiplayer;

                UIManager.ChangeScreen(UIManager.Screen.FE_Loading);
            }
        }

        static void Initialize() {
            string path = "UI/Panels/UI_FrontEnd/Panel_Loading";
            loadingPanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

            string logoPath = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo";
            if (AppController.UseChineseLogo()) {
                logoPath = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo_Chinese";
            }
            logoPanel = CreateHUD.LoadAndAttachPanel(logoPath, CreateHUD.anchor_CC);

            var lbl = ObjectHelper.GetComponentInChild<UILabel>(loadingPanel, "Label (Loading)");
            lbl.text = TextManager.Translate("FE LOADING") + "...";

            // ScreenOpening toggles the panels, and ScreenOpened performs the actual load once the
            // screen is up.
            UIManager.ScreenOpening += UIManager_ScreenOpening;
            UIManager.ScreenOpened += UIManager_ScreenOpened;

            initialized = true;
        }
        #endregion

        #region Events
        static void UIManager_ScreenOpening(UIManager.Screen next) {
            if (next == UIManager.Screen.FE_Loading) {
                if (!open) {
                    EnablePanels(true);

                    UIManager.MapDisplayEnabled = false;

                    open = true;
                }
            }
            else if (open) {
                EnablePanels(false);

                open = false;

                // On leaving, single-player gets the map display back, while multiplayer keeps it
                // off.
                if (openedForMP) {
                    UIManager.MapDisplayEnabled = false;
                }
                else {
                    UIManager.MapDisplayEnabled = true;
                }
            }
        }
        static void UIManager_ScreenOpened(UIManager.Screen next) {
            if (next == UIManager.Screen.FE_Loading && open) {
                var sg = SaveHelper.LoadGame(gameToLoadPath);
                // A save that fails to load (null) sends the player back to the main menu.
                if (sg != null) {
                    if (openedForMP) {
                        ResumeMPGame(sg);
                    }
                    else {
                        // A multiplayer save loaded for single-player is converted first.
                        if (sg.GameType != GameController.GameType.SinglePlayer) {
                            SaveHelper.ConvertMPGameToSP(sg);
                        }

                        GameWorldController.LoadGame(sg);

                        // The saved camera pose is restored before the game resumes.
                        CameraController.Instance.MoveInstant(sg.CameraPosition, sg.CameraRotation.eulerAngles);

                        GameController.ResumeGame();

                        UIManager.ChangeScreen(UIManager.Screen.Game);
                        // Single-player play starts with the map shown.
                        UIManager.MapDisplayEnabled = true;


                        SoundManager.StartSetIfNotPlaying("Ambient", GameController.CurrentPlayer.Faction.MusicSet, true, false);
                    }
                }
                else {
                    UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
                }
            }
        }
        #endregion

        #region Helpers
        static void ResumeMPGame(SavedGame sg) {
            savedMPGame = sg;
            // Custom games skip the scenario step. Built-in scenarios load by simple name, and
            // others by path and location. If no scenario becomes current, the player goes back to
            // the multiplayer game type menu.
            if (!sg.GameData.IsCustomGame) {
                if (sg.GameData.ScenarioLocation == FileLocation.Resource) {
                    Scenario.Current = Scenario.LoadFromSimpleName(sg.GameData.ScenarioName);
                }
                else {
                    Scenario.LoadAndMakeCurrent(sg.GameData.ScenarioPath, sg.GameData.ScenarioLocation);
                }
                if (Scenario.Current == null) {
                    MyDebug.Error("Progress", "Failed to load scenario" + sg.GameData.ScenarioName);
                    Debug.LogError("Failded to load scenario " + Multiplayer.GameLobby.ScenarioName);
                    Sound2D.PlayUI("Cancel");
                    GameTypeSelectionScreen.Open(true);
                    return;
                }
            }

            // Only surviving, non-rebel, non-bandit players take lobby seats. For example, four
            // players with one eliminated and one rebel faction give 2. Contact details are fixed
            // up for each surviving player before the faction check.
            int numPlayers = 0;
            foreach (var player in sg.Players) {
                if (player.Eliminated) {
                    continue;
                }

                if (player.ContactDetails != null) {
                    player.ContactDetails.FixupServiceID();
                }

                Faction fac = Player.GetFactionFromSavedGame(sg, player);
                if (fac.IsRebelOrBandit) {
                    continue;
                }
                numPlayers++;
            }

            string lobbyName = sg.GameData.ScenarioName + " - " + TextManager.Translate("UI MP Tag Resumed Game");
            GameLobby.AttemptToCreateLobby(numPlayers, lobbyName, LobbyCreatedHandler);
        }
        static void LobbyCreatedHandler(bool succeeded) {
            if (succeeded) {
                GameLobby.SetDataFromSavedGame(savedMPGame);

                // The player's own seat is chosen first, otherwise the first surviving player who
                // is not rebel or bandit.
                Player chosenPlayer = savedMPGame.Players.Find(x => x.ContactDetails != null && x.ContactDetails.IsLocalPlayer());
                if (chosenPlayer == null) {
                    chosenPlayer = savedMPGame.Players.Find(x => !x.Eliminated && !Player.GetFactionFromSavedGame(savedMPGame, x).IsRebelOrBandit);
                }

                Faction chosenFaction = Player.GetFactionFromSavedGame(savedMPGame, chosenPlayer);

                int factionIndex = GameLobby.BaseFactionSet.FindIndex(x => x.ID == chosenFaction.ID);

                MPLobbyScreen.OpenForLoadedGame(savedMPGame);

                // A faction index is requested only if the chosen faction appears in the lobby's
                // base faction set.
                if (factionIndex != -1) {
                    GameLobby.RequestFactionIndex(factionIndex);
                }

                savedMPGame = null;
            }
            else {
                // On failure, an OK box is shown and savedMPGame is left as it is.
                ConfirmationBox.OpenOk(TextManager.Translate("MP Failed To Create Game"), string.Empty, null);
            }
        }

        /// <summary>
        /// The shared front-end panels are toggled together with the loading and logo panels.
        /// </summary>
        static void EnablePanels(bool toggle) {
            FECommon.EnablePanels(toggle);
            NGUITools.SetActive(loadingPanel, toggle);
            NGUITools.SetActive(logoPanel, toggle);
        }
        #endregion
    }
}
