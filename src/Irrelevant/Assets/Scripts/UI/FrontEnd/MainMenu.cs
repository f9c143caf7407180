/*
 * Runs the front end's main menu from static state: Init loads the panels and button references
 * once, and they are then shown or hidden as UIManager reports screen changes. Open initializes
 * lazily and asks UIManager to switch to FE_MainMenu. The ScreenOpening handler then shows the
 * panels, refreshes which buttons are usable, starts the menu music and starts a credits timer.
 * Each button handler plays a cue, stops that timer and hands off to another screen or loader.
 * Button availability depends on multiplayer settings, the autosave file and the saved games on
 * disk.
 */
using System.IO;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The instance constructor does nothing, because every member is static.
    /// </summary>
    internal class MainMenu
    {
        /// <summary>
        /// Set by Init and checked by Open, so prefabs are loaded and handlers attached only once.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// True while the main menu panels are showing; it keeps the screen-change handler from
        /// repeating its setup.
        /// </summary>
        private static bool open = false;

        //panels
        private static GameObject bottomButtonPanel;
        private static GameObject centerPanel;
        private static GameObject bottomTextPanel;
        private static GameObject legalPanel;
        private static GameObject safeGamingPanel;

        //buttons
        private static UIButton singlePlayerButton;
        private static UIButton multiPlayerButton;
        private static UIButton continueButton;
        private static UIButton quitButton;
        private static UIButton loadButton;
        private static UIButton optionsButton;

        /// <summary>
        /// Handle of the TestRunCredits coroutine, which each button handler stops so the credits
        /// timer ends as soon as the user picks something.
        /// </summary>
        private static Coroutine creditsCoroutine;

        /// <summary>
        /// Prefab label colours, kept so EnableButtons can restore labels it greyed out earlier.
        /// </summary>
        private static Color continueButtonTextColor;
        private static Color mpButtonTextColor;
        private static Color loadButtonTextColor;

        public MainMenu()
        {
        }

        /// <summary>
        /// Safe to call repeatedly: Init runs only the first time, and no screen change is
        /// requested while the menu is already open.
        /// </summary>
        public static void Open()
        {
            if (!initialized)
            {
                Init();
            }
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
            }
        }

        //setup
        public static void Init()
        {
            // The order matters, because components are looked up inside the loaded panels and the
            // handlers are attached to those components. The connection-state subscription lets
            // the multiplayer button follow connection changes.
            LoadPrefabs();
            InitComponents();
            LinkToEvents();
            BackEndManager.OnlineConnectionStateChanged += OnOnlineConnectionChanged;
            initialized = true;
        }

        private static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        /// <summary>
        /// All five panels load here. The logo variant depends on AppController.UseChineseLogo, and
        /// the safe gaming panel is loaded in every build but only shown when EnablePanels allows
        /// it.
        /// </summary>
        private static void LoadPrefabs()
        {
            //load button panel
            var panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_BottomFE_Buttons";
            bottomButtonPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_CC);

            //Load Center Panel
            panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo";
            if (AppController.UseChineseLogo())
            {
                panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo_Chinese";
            }
            centerPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_CC);

            //Load bottom text panel
            panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_BottomFE_Text";
            bottomTextPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_BR);

            //Load legal panel
            panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_BottomFE_CenterLegal";
            legalPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_BC);

            //Load Chinese Safe Gaming panel
            panelPrefabName = "UI/Panels/UI_FrontEnd/Panel_BottomLeft_SafeGaming";
            safeGamingPanel = CreateHUD.LoadAndAttachPanel(panelPrefabName, CreateHUD.anchor_BL);
        }

        private static void InitComponents()
        {
            //panel buttons
            singlePlayerButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Single Player");
            // Child names must match the prefab exactly, including the 'Muliplayer' spelling.
            multiPlayerButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Muliplayer");
            continueButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Continue");
            quitButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Quit");
            loadButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Load");
            optionsButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Options");

            NGUIUtils.TranslateLabel(bottomButtonPanel, "Label (Single Player)", "FE Single Player");
            NGUIUtils.TranslateLabel(bottomButtonPanel, "Label (Multiplayer)", "FE Multiplayer");
            NGUIUtils.TranslateLabel(bottomButtonPanel, "Label (Continue Campaign)", "FE Continue");
            NGUIUtils.TranslateLabel(bottomButtonPanel, "Label (Quit)", "FE Quit");
            NGUIUtils.TranslateLabel(bottomButtonPanel, "Label (Load)", "FE Load");
            NGUIUtils.TranslateLabel(bottomButtonPanel, "Label (Options)", "FE Options");
            NGUIUtils.TranslateLabel(legalPanel, "Label legal", "Legal Front End Text");

            //Bottom Text
            UILabel legalLabel = ObjectHelper.GetComponentInChild<UILabel>(bottomTextPanel, "Label");
            // The bottom-right label shows AppController.buildIDString, or is blank when
            // ChineseGovernmentReviewVersion is set.
            if (AppController.Instance.ChineseGovernmentReviewVersion)
            {
                legalLabel.text = string.Empty;
            }
            else
            {
                legalLabel.text = AppController.buildIDString;
            }

            UILabel continueButtonText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Continue Campaign)");
            continueButtonTextColor = continueButtonText.color;

            UILabel multiPlayerText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Multiplayer)");
            mpButtonTextColor = multiPlayerText.color;

            UILabel loadButtonText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Load)");
            loadButtonTextColor = loadButtonText.color;

            //links button clicks
            EventListenerEx.Get(singlePlayerButton.gameObject).onClick +=  SinglePlayerButtonHandler;
            EventListenerEx.Get(multiPlayerButton.gameObject).onClick +=  MultplayerButtonHandler;
            EventListenerEx.Get(continueButton.gameObject).onClick +=  ContinueButtonHandler;
            EventListenerEx.Get(quitButton.gameObject).onClick +=  QuitButtonHandler;
            EventListenerEx.Get(loadButton.gameObject).onClick +=  LoadButtonHandler;
            EventListenerEx.Get(optionsButton.gameObject).onClick +=  OptionButtonHandler;
        }

        //link to broadcasts
        private static void OnOnlineConnectionChanged()
        {
            // Refreshes buttons only when the main menu is both the current and the next screen,
            // and returns if either one is another screen.
            if (UIManager.CurrentScreen != UIManager.Screen.FE_MainMenu || UIManager.NextScreen != UIManager.Screen.FE_MainMenu)
            {
                return;
            }
            EnableButtons();
        }

        //event handlers
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            // Setup runs once per opening: panels, button states, music (started only if it is not
            // already playing), a tweener reset two frames later and, unless the review flag is
            // set, the credits timer.
            if (next == UIManager.Screen.FE_MainMenu)
            {
                if (!open)
                {
                    EnablePanels(true);
                    EnableButtons();
                    UIManager.MapDisplayEnabled = false;
                    SoundManager.StartSetIfNotPlaying("OpenningMenu", string.Empty, playNow: true);
                    UIHelper.RunCoroutine(ResetButtonAnims());
                    open = true;

                    if (!AppController.Instance.ChineseGovernmentReviewVersion)
                    {
                        //try to make our credits run 
                        creditsCoroutine = UIHelper.RunCoroutine(TestRunCredits());
                    }
                }
            }
            else
            {
                if (open)
                {
                    EnablePanels(false);
                    open = false;
                }
            }
        }

        private static void SinglePlayerButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            UIHelper.StopCoroutine(creditsCoroutine);
            GameTypeSelectionScreen.Open(false);
        }

        private static void QuitButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            UIHelper.StopCoroutine(creditsCoroutine);
            // AppController's quit housekeeping runs before Application.Quit.
            AppController.DoQuitHousekeeping();
            Application.Quit();
        }

        private static void OptionButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            UIHelper.StopCoroutine(creditsCoroutine);

            // When the map editor is off, Options opens settings directly. Otherwise it opens
            // OptionMenuScreen, whose list starts with Settings and Map Editor.
            if (!AppController.MapEditorEnabled())
            {
                SettingsScreen.OpenFromFrontEnd();
            }
            else
            {
                OptionMenuScreen.Open();
            }
        }

        private static void ContinueButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("EndTurn");
            UIHelper.StopCoroutine(creditsCoroutine);

            string autosaveFilePath = PathConfigManager.AutosaveFilePath;
            // The autosave is checked again at click time, since the file could have gone after
            // EnableButtons ran. If it is missing, the click only plays the sound.
            if (File.Exists(autosaveFilePath))
            {
                LoadingTransitionPanel.LoadGame(PathConfigManager.AutosaveFilePath);
            }
        }

        private static void LoadButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            UIHelper.StopCoroutine(creditsCoroutine);
            // The picker lists oesave files from the save folder, and the chosen name comes back
            // through LoadGameCallback.
            FileSelectionPanel.OpenForLoad(PathConfigManager.SaveGameFolder, "oesave", LoadGameCallback);
        }

        private static void MultplayerButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            UIHelper.StopCoroutine(creditsCoroutine);
            MPGameListScreen.Open();
        }


        //activation fucnctions
        private static void EnablePanels(bool toggle)
        {
            FECommon.EnablePanels(toggle);

            NGUITools.SetActive(bottomButtonPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(bottomTextPanel, toggle);
            NGUITools.SetActive(legalPanel, toggle);

            if (AppController.IsPRCVersion())
            {
                NGUITools.SetActive(safeGamingPanel, toggle);
            }
            else
            {
                NGUITools.SetActive(safeGamingPanel, false);
            }

            GameObject goBetaNoticePanel = ObjectHelper.GetChildByName(CreateHUD.uiRoot, "Beta Notice", true);
            if (goBetaNoticePanel != null)
            {
                NGUITools.SetActive(goBetaNoticePanel, toggle);
            }
        }

        private static void EnableButtons()
        {
            // Three cases. If multiplayer is enabled and available, the button is live in its
            // normal colour. If it is disabled, the button and label are hidden entirely. If it is
            // enabled but unavailable, both stay visible but are greyed and unclickable.
            if (AppController.MPEnabled() && BackEndManager.IsMultiplayerAvailable())
            {
                multiPlayerButton.isEnabled = true;
                UILabel multiPlayerText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Multiplayer)");
                multiPlayerText.color = mpButtonTextColor;
            }
            else if(!AppController.MPEnabled())
            {
                //Not enabled. Turn this off, don't grey it out.
                NGUITools.SetActive(multiPlayerButton.gameObject, false);

                UILabel multiPlayerText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Multiplayer)");
                NGUITools.SetActive(multiPlayerText.gameObject, false);                
            }
            else
            {
                multiPlayerButton.isEnabled = false;
                UILabel multiPlayerText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Multiplayer)");
                multiPlayerText.color = Color.gray;
            }

            // Continue is usable only if the autosave file exists.
            bool enabled = File.Exists(PathConfigManager.AutosaveFilePath);
            continueButton.isEnabled = enabled;
            UILabel buttonText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel,"Label (Continue Campaign)");
                 buttonText.color = enabled ? continueButtonTextColor : Color.gray;

            // Load is usable when the save folder holds at least one *.oesave file; with none, it
            // greys out.
            enabled = Directory.GetFiles(PathConfigManager.SaveGameFolder, "*.oesave").Length > 0;
            loadButton.isEnabled = enabled;
            UILabel loadButtonText = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Load)");
            loadButtonText.color = enabled ? loadButtonTextColor : Color.gray;
        }

        private static void LoadGameCallback(string fileName, string folderName)
        {
            // A null file name returns without loading. Otherwise the name is joined to the save
            // folder with Path.Combine, so 'a.oesave' becomes SaveGameFolder/a.oesave.
            if (fileName == null)
            {
                return;
            }

            string loadFilePath = Path.Combine(PathConfigManager.SaveGameFolder, fileName);
            LoadingTransitionPanel.LoadGame(loadFilePath);
        }

        //button anim hack
        private static System.Collections.IEnumerator ResetButtonAnims()
        {
            // The button tweeners are reset only after two frames have finished rendering.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            ResetButtonAnim(singlePlayerButton);
            ResetButtonAnim(multiPlayerButton);
            ResetButtonAnim(continueButton);
            ResetButtonAnim(quitButton);
            ResetButtonAnim(loadButton);
            ResetButtonAnim(optionsButton);
        }

        private static void ResetButtonAnim(UIButton b)
        {
            // A button with no UITweener on itself or a child is skipped.
            UITweener animScript = ObjectHelper.GetComponentInObjectOrChild<UITweener>(b.gameObject);
            if (animScript != null)
            {
                    // Playing forward, then rewinding and disabling, leaves the tween at its first
                    // pose and not running.
                    animScript.PlayForward();
                    animScript.ResetToBeginning();
                    animScript.enabled = false;
            }

        }

        private static System.Collections.IEnumerator TestRunCredits()
        {
            // Real time since startup is used, so the 30 seconds are not affected by
            // Time.timeScale.
            float startTime = Time.realtimeSinceStartup;
            yield return null;
            while (true)
            {
                // The loop ends once the main menu is neither the current nor the next screen, so
                // credits do not open after the user has left.
                if(UIManager.CurrentScreen != UIManager.Screen.FE_MainMenu
                    && UIManager.NextScreen != UIManager.Screen.FE_MainMenu)
                {
                    break;
                }

                // For example, if the menu opened at 100.0 seconds, the first frame past 130.0
                // with the menu still current or pending opens the credits and ends the loop.
                if(Time.realtimeSinceStartup - startTime > 30.0f)
                {
                    CreditsScreen.Open();
                    break;
                }

                yield return null;
            }
        }

    }
}
