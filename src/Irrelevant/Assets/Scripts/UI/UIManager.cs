/*
 * Central UI controller that tracks the shown and pending screen, runs a full-screen black fade
 * between screens, handles global hot keys and shows map tooltips when the mouse rests.
 * ChangeScreen stores NextScreen, raises ScreenClosing, sets CurrentScreen to Transition and fades
 * to black. Once that fade ends, Update raises ScreenOpening and fades back in, and after the
 * fade-in it sets CurrentScreen and raises ScreenOpened. Without a fade, the last steps run at
 * once in the same order. Init must run before any fade, because it creates the fader texture that
 * BeginFade uses.
 */
namespace Irrelevant.Assets.Scripts.UI
{
    using Custom.NGUI;
    using HelpAndAdvice;
    using HUD;
    using BattleHUD;
    using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
    using Data_Management;
    using Debugging;
    using FrontEnd;
    using Irrelevant.Assets.Scripts.Terrain;
    using Panels;
    using CoreGame;
    using CoreGame.Serialization;
    using Sound;
    using System.IO;
    using UnityEngine;

    internal class UIManager : MonoBehaviour, InputManager.IHotKeyConsumer
    {
        /// <summary>
        /// Set only by the first Awake; any later instance neither replaces it nor registers for
        /// hot keys.
        /// </summary>
        public static UIManager Instance = null;
        public static bool FadeActive;
        /// <summary>
        /// Equals NextScreen when no change is pending; during a faded change it holds Transition
        /// until the fade-in has finished.
        /// </summary>
        public static Screen CurrentScreen;
        public static Screen NextScreen;
        public static bool BannersHidden;
        /// <summary>
        /// Flipped by the ToggleUI hot key; while true, map tooltips are also suppressed.
        /// </summary>
        public static bool UIHidden;
        private static bool _mapDisplayEnabled;
        private static Camera mainCamera;
        /// <summary>
        /// Cursor position from the previous frame, compared each frame to tell whether the mouse
        /// has stopped.
        /// </summary>
        private Vector3 oldMousePosition = Vector3.zero;
        private Vector3 toolTipPos = Vector3.zero;
        private bool toolTipActive;
        /// <summary>
        /// Seconds left before a tooltip is shown; zero means the countdown has not started.
        /// </summary>
        private float countdownToShow;
        private static UITexture fader;
        private static float fadeDeltaTime;
        /// <summary>
        /// Duration of the running fade; Update reuses it so the fade-in lasts as long as the
        /// fade-out.
        /// </summary>
        private static float fadeTime;
        /// <summary>
        /// Still describes the last fade after it ends, so Update can tell whether the black
        /// fade-out or the fade-in just finished.
        /// </summary>
        private static bool fadeOut;
        public static event Transition ScreenClosing;

        public static event Transition ScreenOpening;

        public static event Transition ScreenOpened;

        /// <summary>
        /// Returns true when the key counts as handled, which most commands do even when the
        /// current screen blocks their effect. SaveGame, MaxSpeed during order execution, PauseMenu
        /// outside the game, the screen shortcuts and unlisted commands can return false.
        /// </summary>
        bool InputManager.IHotKeyConsumer.OnKey(HotKey.HotKeyCommand command, bool down)
        {
            switch (command)
            {
                case HotKey.HotKeyCommand.ToggleGrid:
                    if ((CurrentScreen == Screen.Game) || (CurrentScreen == Screen.OrderExecution) || (CurrentScreen == Screen.MapEditor) || (CurrentScreen == Screen.ScenarioEditor))
                    {
                        // The setting is flipped and stored first, then the stored value is
                        // applied to the map grid so both stay in step.
                        PlayerSettings.SetStoreShowGridValue(!PlayerSettings.Instance.showHexGrid);
                        MapPatch.SetGridEnabled(PlayerSettings.Instance.showHexGrid);
                    }
                    return true;

                case HotKey.HotKeyCommand.ToggleBanner:
                    if ((CurrentScreen == Screen.Game) || (CurrentScreen == Screen.ScenarioEditor))
                    {
                        BannersHidden = !BannersHidden;
                        UIHelper.ShowAllFieldStackBanners(!BannersHidden);
                        UIHelper.ShowAllSettlementTabsAndBanners(!BannersHidden);
                        UIHelper.ShowAllUnitBanners(!BannersHidden);
                    }
                    return true;

                case HotKey.HotKeyCommand.ToggleUI:
                    if (CurrentScreen == Screen.Game)
                    {
                        UIHidden = !UIHidden;
                        CreateHUD.ShowUI(!UIHidden);
                        ExecutionPhaseHUD.ShowUI(!UIHidden);
                        // The FPS counter is found by a scene search on each toggle; if none
                        // exists it is skipped.
                        HUDFPS component = FindObjectOfType(typeof(HUDFPS)) as HUDFPS;
                        if (component != null)
                        {
                            component.gameObject.SetActive(!UIHidden);
                        }
                    }
                    return true;

                case HotKey.HotKeyCommand.EndTurn:
                    // Ending a turn is only attempted during the player's own turn while a game is
                    // running.
                    if ((CurrentScreen == Screen.Game) && ((GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) && GameController.InGame))
                    {
                        UIHelper.AttemptToEndPlayerTurn(0);
                    }
                    return true;

                case HotKey.HotKeyCommand.Mute:
                    SoundManager.Mute(!SoundManager.Muted);
                    return true;

                case HotKey.HotKeyCommand.Pause:
                    GameController.SetPaused(!GameController.IsPaused);
                    return true;

                case HotKey.HotKeyCommand.ShowHelp:
                    HelpScreen.Open();
                    return true;

                case HotKey.HotKeyCommand.FirstDebugCommand:
                    // Acts as a toggle for the object editor.
                    if (ObjectEditor.Active)
                    {
                        ObjectEditor.Close();
                        return true;
                    }
                    ObjectEditor.Open();
                    return true;

                case HotKey.HotKeyCommand.BattleDebugWindow:
                    BattleDebugWindow.Toggle();
                    return true;

                case HotKey.HotKeyCommand.LoadGame:
                    if ((GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) && !VictoryDefeatScreen.Active)
                    {
                        // Allowed only in the player turn and with no victory or defeat screen;
                        // the chosen file is passed to LoadGameCallBack.
                        FileSelectionPanel.OpenForLoad(PathConfigManager.SaveGameFolder, "oesave", new FileSelectionPanel.FileSelectedDelegate(UIManager.LoadGameCallBack));
                    }
                    return true;

                case HotKey.HotKeyCommand.SaveGame:
                    // When saving is not allowed the key is reported as unhandled rather than
                    // swallowed.
                    if ((GameController.CurrentPhase != GameController.GamePhase.PlayerTurn) || VictoryDefeatScreen.Active)
                    {
                        return false;
                    }
                    SaveHelper.OpenFilePickerAndSave();
                    return true;

                case HotKey.HotKeyCommand.MaxSpeed:
                    // Outside order execution this key only closes the advisor speech window;
                    // during order execution it is reported as unhandled.
                    if (CurrentScreen != Screen.OrderExecution)
                    {
                        if (AdvisorControl.SpeechWindowVisible)
                        {
                            AdvisorControl.HideSpeechWindow();
                        }
                        return true;
                    }
                    return false;

                case HotKey.HotKeyCommand.PauseMenu:
                    if (CurrentScreen == Screen.Game)
                    {
                        PauseMenu.Open();
                        return true;
                    }
                    return false;

                case HotKey.HotKeyCommand.DiplomacyScreen:
                    // In an editor the key never goes through AttemptHotKeyScreenChange; it opens
                    // the scenario editor's diplomacy window only when that editor is shown and no
                    // screen change is pending.
                    if (GameController.InEditor)
                    {
                        if ((CurrentScreen == Screen.ScenarioEditor) && (NextScreen == Screen.ScenarioEditor))
                        {
                            ScenarioEditor.OpenDiplomacyWindow();
                        }
                        return true;
                    }
                    return this.AttemptHotKeyScreenChange(Screen.Diplomacy);

                case HotKey.HotKeyCommand.TechScreen:
                    return this.AttemptHotKeyScreenChange(Screen.Tech);

                case HotKey.HotKeyCommand.EdictsScreen:
                    return this.AttemptHotKeyScreenChange(Screen.Edicts);

                case HotKey.HotKeyCommand.StatsScreen:
                    return this.AttemptHotKeyScreenChange(Screen.Charts);

                case HotKey.HotKeyCommand.FinanceScreen:
                    return this.AttemptHotKeyScreenChange(Screen.Finance);

                case HotKey.HotKeyCommand.PlayerScreen:
                    return this.AttemptHotKeyScreenChange(Screen.PlayerSummary);

                case HotKey.HotKeyCommand.RoyalCourtScreen:
                    return this.AttemptHotKeyScreenChange(Screen.RoyalCourt);
            }

            return false;
        }

        /// <summary>
        /// The setter only calls EnableMapDisplay when the value changes, so assigning the same
        /// value leaves the camera and stack display alone.
        /// </summary>
        public static bool MapDisplayEnabled
        {
            get
            {
                return _mapDisplayEnabled;
            }

            set
            {
                if (value != _mapDisplayEnabled)
                {
                    EnableMapDisplay(value);
                }
            }
        }

        public static void Init()
        {
            CreateFadeObject();
        }

        /// <summary>
        /// Fading to black starts from transparent and fading in starts from opaque. The fader and
        /// its collider are resized to the current window on every call so it covers the whole
        /// screen even after a resize.
        /// </summary>
        public static void BeginFade(bool fadeToBlack, float time)
        {
            FadeActive = true;
            fadeTime = time;
            fadeDeltaTime = 0f;
            fadeOut = fadeToBlack;
            NGUITools.SetActive(fader.gameObject, true);
            if (fadeOut)
            {
                fader.alpha = 0f;
            }
            else
            {
                fader.alpha = 1f;
            }
            int width = UnityEngine.Screen.width;
            int height = UnityEngine.Screen.height;
            fader.width = width;
            fader.height = height;
            fader.ResizeCollider();
        }

        public static void ChangeScreen(Screen newScreen)
        {
            ChangeScreen(newScreen, true);
        }

        public static void ChangeScreen(Screen newScreen, bool useFade)
        {
            // A request for Transition is logged as an error but still applied.
            if (newScreen == Screen.Transition)
            {
                MyDebug.Error("UI", "Attempting to change to transition screen");
            }
            NextScreen = newScreen;
            // ScreenClosing fires after NextScreen is set but before CurrentScreen changes, so
            // handlers still see the old screen.
            if (ScreenClosing != null)
            {
                ScreenClosing(newScreen);
            }
            if (useFade)
            {
                float time;
                // Changes into or out of the settlement screen use 0.3 s for each half of the
                // fade; all others use 0.5 s, so about one second in total.
                if ((newScreen == Screen.Settlement) || (CurrentScreen == Screen.Settlement))
                {
                    time = 0.3f;
                }
                else
                {
                    time = 0.5f;
                }
                // Setting Transition makes CurrentScreen differ from NextScreen, which is what
                // Update waits on once the fade-out ends.
                CurrentScreen = Screen.Transition;
                BeginFade(true, time);
            }
            else
            {
                if (ScreenOpening != null)
                {
                    ScreenOpening(NextScreen);
                }
                CurrentScreen = NextScreen;
                if (ScreenOpened != null)
                {
                    ScreenOpened(NextScreen);
                }
            }
        }

        public static void SetUIScaleForScreenSize(int newHeight)
        {
            if (CreateHUD.uiRoot == null)
            {
                CreateHUD.uiRoot = GameObject.Find("UI Root (2D)");
            }
            MyDebug.Assert(CreateHUD.uiRoot != null, "UI", "Unable to find UIRoot");
        }

        /// <summary>
        /// A null file name means the selection was cancelled and nothing happens. Otherwise the
        /// selected stack and leader display are closed before loading from the save folder.
        /// </summary>
        public static void LoadGameCallBack(string fileName, string folderName)
        {
            if (fileName != null)
            {
                StackUIManager.DeselectStack(true);
                LeaderDisplay.Close();
                string path = Path.Combine(PathConfigManager.SaveGameFolder, fileName);
                LoadingTransitionPanel.LoadGame(path, false);
            }
        }

        /// <summary>
        /// Relies on the enum order: front-end screens lie from FE_MainMenu up to but not including
        /// None. True only while the map display is off and either the shown or the pending screen
        /// is in that range; for example, Game with FE_MainMenu pending and the map off gives true.
        /// </summary>
        public static bool InFrontEnd()
        {
            return (!MapDisplayEnabled && (((CurrentScreen >= Screen.FE_MainMenu) && (CurrentScreen < Screen.None)) || ((NextScreen >= Screen.FE_MainMenu) && (NextScreen < Screen.None))));
        }

        /// <summary>
        /// Both screens start as None so no change is pending. Hot keys are registered with
        /// priority 50.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                CurrentScreen = Screen.None;
                NextScreen = Screen.None;
                _mapDisplayEnabled = true;
                InputManager.RegisterForHotKeyEvents(this, 50);
            }
        }

        private void Update()
        {
            // The fade is advanced first, so a fade that ends this frame is acted on in the same
            // frame below.
            this.UpdateFade();
            Advisor.Update(Time.deltaTime);
            if ((CurrentScreen != NextScreen) && !FadeActive)
            {
                // After the fade-out the screen is still black, so ScreenOpening runs hidden and a
                // fade-in of equal length starts. BeginFade sets fadeOut to false, so when that
                // fade ends the else branch commits the new screen.
                if (fadeOut)
                {
                    if (ScreenOpening != null)
                    {
                        ScreenOpening(NextScreen);
                    }
                    BeginFade(false, fadeTime);
                }
                else
                {
                    CurrentScreen = NextScreen;
                    if (ScreenOpened != null)
                    {
                        ScreenOpened(NextScreen);
                    }
                }
            }
            this.UpdateToolTip();
        }

        /// <summary>
        /// Builds a black 2x2 texture on its own panel at depth 0xc7 under the centre anchor, with
        /// a box collider. It starts transparent and inactive until BeginFade shows it.
        /// </summary>
        private static void CreateFadeObject()
        {
            Material material = new Material(Shader.Find("Unlit/Transparent Colored"));
            material.color = Color.black;
            GameObject go = NGUITools.AddChild(CreateHUD.anchor_CC);
            go.name = "Fader";
            UIPanel panel = go.AddComponent<UIPanel>();
            panel.depth = 0xc7;
            fader = NGUITools.AddWidget<UITexture>(go);
            fader.material = material;
            fader.mainTexture = new Texture2D(2, 2);
            fader.color = Color.black;
            fader.alpha = 0f;
            panel.AddWidget(fader);
            fader.transform.localScale = new Vector3(1f, 1f, 1f);
            fader.transform.localPosition = new Vector3(0f, 0f, 0f);
            fader.gameObject.AddComponent<BoxCollider>();
            NGUITools.SetActive(fader.gameObject, false);
        }

        /// <summary>
        /// Progress is elapsed time over fadeTime, clamped to 1; for a fade-in it is inverted. For
        /// example, with fadeTime 0.5 after 0.25 s the alpha is 0.5 either way. A finished fade-in
        /// hides the fader, but a finished fade-out leaves it black for the fade-in.
        /// </summary>
        private void UpdateFade()
        {
            if (FadeActive)
            {
                float alpha;
                fadeDeltaTime += Time.deltaTime;
                alpha = fadeDeltaTime / fadeTime;
                if (alpha > 1f)
                {
                    alpha = 1f;
                }
                if (alpha == 1f)
                {
                    FadeActive = false;
                    if (!fadeOut)
                    {
                        NGUITools.SetActive(fader.gameObject, false);
                    }
                }
                if (!fadeOut)
                {
                    alpha = 1f - alpha;
                }
                fader.alpha = alpha;
            }
        }

        /// <summary>
        /// Returns true whenever full-screen menus may be opened, even if nothing opens because
        /// that screen is already shown, a change is pending, or the royal court is off. The sound
        /// and return target are set before the screen opens.
        /// </summary>
        private bool AttemptHotKeyScreenChange(Screen changeTo)
        {
            bool buttonsUsable = false;
            if ((UIHelper.CanOpenFullScreenMenu() && !VictoryDefeatScreen.Active) && CreateHUD.ScreenButtonsActive())
            {
                buttonsUsable = true;
                if ((CurrentScreen == NextScreen) && (CurrentScreen != changeTo))
                {
                    Sound2D.PlayUI("DefaultOpenPanel");
                    FullScreenCommon.SetReturnToGameOrSettlement();


                    if (changeTo == Screen.Diplomacy)
                        DiplomacyScreen.Open();
                    else if (changeTo == Screen.Tech)
                        TechScreen.Open();
                    else if (changeTo == Screen.Edicts)
                        EdictScreen.Open();
                    else if (changeTo == Screen.Finance)
                        FinanceScreen.Open();
                    else if (changeTo == Screen.PlayerSummary)
                        PlayerSummaryScreen.Open();
                    else if (changeTo == Screen.Charts)
                        ChartScreen.Open();
                    else if (changeTo == Screen.RoyalCourt && GameData.Current.UseRoyalCourt)
                        RoyalCourtScreen.Open();
                }
            }
            return buttonsUsable;
        }

        /// <summary>
        /// Camera.main is cached on first use, because the camera object is then deactivated and a
        /// lookup might no longer find it. Re-enabling reopens the stack display for any selected
        /// stack.
        /// </summary>
        private static void EnableMapDisplay(bool toggle)
        {
            if (mainCamera == null)
            {


                mainCamera = Camera.main;
            }
            if (toggle)
            {
                mainCamera.gameObject.SetActive(true);
                if (StackUIManager.SelectedStack != null)
                {
                    StackDisplay.OpenForStack(StackUIManager.SelectedStack);
                }
            }
            else
            {
                mainCamera.gameObject.SetActive(false);
            }
            _mapDisplayEnabled = toggle;
        }

        /// <summary>
        /// Skipped for touch input. A tooltip appears once the cursor has stayed still for 0.3 s
        /// with no mouse button held and not over UI. It hides when a button is held or the cursor
        /// moves more than a thirtieth of the screen height from where it appeared; at 1080 pixels
        /// that is 36, compared squared as 1296.
        /// </summary>
        private void UpdateToolTip()
        {
            if (!_mapDisplayEnabled || UIHidden)
            {
                if (toolTipActive)
                {
                    this.HideMapItemToolTip();
                }
            }
            else if (!InputManager.IsTouchControlled)
            {
                Vector3 mousePosition = Input.mousePosition;
                bool buttonHeld = Input.GetMouseButton(0) || (Input.GetMouseButton(1) || Input.GetMouseButton(2));
                float magnitude = (mousePosition - this.oldMousePosition).magnitude;
                this.oldMousePosition = mousePosition;
                if (this.toolTipActive)
                {
                    int hideDistance = UnityEngine.Screen.height / 30;
                    float sqrMagnitude = (this.toolTipPos - mousePosition).sqrMagnitude;
                    if (buttonHeld || (sqrMagnitude > (hideDistance * hideDistance)))
                    {
                        this.HideMapItemToolTip();
                    }
                }
                else if (!buttonHeld && (!UICamera.isOverUI && (magnitude == 0f)))
                {
                    // Zero means not started, so the first still frame starts the countdown
                    // instead of subtracting from it.
                    if (this.countdownToShow == 0f)
                    {
                        this.countdownToShow = 0.3f;
                    }
                    else
                    {
                        this.countdownToShow -= Time.deltaTime;
                        if (this.countdownToShow <= 0f)
                        {
                            // If nothing is shown, the countdown stays below zero, so each further
                            // still frame tries again.
                            this.toolTipActive = ToolTipHelper.ShowMapItemToolTip(Input.mousePosition);
                            if (this.toolTipActive)
                            {
                                this.toolTipPos = mousePosition;
                            }
                        }
                    }
                }
                else
                {
                    // Movement, a held button or a cursor over UI restarts the wait.
                    this.countdownToShow = 0f;
                }
            }
        }

        private void HideMapItemToolTip()
        {
            // Resetting the countdown makes a new tooltip wait the full delay again.
            OETooltip.Hide();
            this.toolTipActive = false;
            this.countdownToShow = 0f;
        }

        /// <summary>
        /// Order matters: InFrontEnd treats FE_MainMenu up to None as the front end, so new
        /// front-end screens must stay in that range. None and Transition are not real screens;
        /// they mark no screen yet and a fade in progress.
        /// </summary>
        public enum Screen
        {
            Game,
            Settlement,
            WaitForOtherPlayers,
            AIThinking,
            OrderExecution,
            Edicts,
            Tech,
            Diplomacy,
            Finance,
            PlayerSummary,
            Charts,
            Negotiation,
            RoyalCourt,
            MapEditor,
            ScenarioEditor,
            VictoryDefeat,
            FE_MainMenu,
            FE_FactionSelect,
            FE_GameTypeSelect,
            FE_CustomMapSetup,
            FE_MPGameList,
            FE_MPLobbyScreen,
            FE_Settings,
            FE_Credits,
            FE_PublisherVideo,
            FE_Loading,
            FE_Options,
            FE_ScenarioEntry,
            None,
            Transition
        }

        /// <summary>
        /// Receives the screen being changed to, not the one being left.
        /// </summary>
        public delegate void Transition(UIManager.Screen next);
    }
}
