/*
 * Builds and runs a settings screen with audio, video and game tabs that can be opened from the
 * front-end menu or from inside a running game. On first open, Init loads the panel prefabs, finds
 * the widgets inside them, fills the drop-downs, sets starting values, wires the handlers and
 * translates the labels. The openedFromFrontEnd flag, set by whichever Open method runs, chooses
 * which frame of panels is shown and where many edits go: front-end edits become PlayerPrefs
 * defaults, while in-game edits to match rules go to GameData.Current. The front-end path opens
 * through UIManager.ChangeScreen and the ScreenOpening event, while the in-game path shows itself
 * directly as a modal with a dimmer and a pushed key handler. Handlers apply each change as soon
 * as a widget reports it, and BeginClosing saves PlayerPrefs on the way out.
 */
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
	static class SettingsScreen
	{
		/// <summary>
		/// Set once by Init; both Open methods check it so prefabs are loaded and handlers attached
		/// only on the first open.
		/// </summary>
		static bool initialized = false;
		/// <summary>
		/// True while the panels are shown; it stops a second open from re-enabling them and tells
		/// UIManager_ScreenOpening whether there is anything to hide.
		/// </summary>
		static bool open = false;
		/// <summary>
		/// Set by BeginClosing and cleared on each open; the Back button and the front-end branch
		/// of the pause hotkey ignore input while it is set, so GoBack is not started twice.
		/// </summary>
		static bool closing = false;
		/// <summary>
		/// Routing flag read by most handlers: true sends edits to stored defaults, false to the
		/// running game's GameData.Current.
		/// </summary>
		static bool openedFromFrontEnd = false;

		/// <summary>
		/// The three content panels are shared by both frames; EnablePanels hides all three and the
		/// tab handlers turn one back on.
		/// </summary>
		static GameObject audioSettingsPanel = null;
		static GameObject videoSettingsPanel = null;
		static GameObject gameSettingsPanel = null;

		/// <summary>
		/// Pieces of the front-end frame, shown and hidden together by EnablePanels when
		/// openedFromFrontEnd is true.
		/// </summary>
		static GameObject FE_TitlePanel = null;
		static GameObject FE_ButtonPanel = null;
		
		/// <summary>
		/// FE_CenterPanel holds the front-end tabs; Game_CenterPanel holds the in-game tabs and the
		/// exit, accept and defaults buttons.
		/// </summary>
		static GameObject FE_CenterPanel = null;
		static GameObject Game_CenterPanel = null;

		static UIButton feAcceptButton = null;
		static UIButton feBackButton = null;
		static UIButton feDefaultsButton = null;
		static UIButton gameCloseButton = null;
		static UIButton gameAcceptButton = null;
		static UIButton gameDefaultsButton = null;

		/// <summary>
		/// One TabSet per frame, each with its own remembered active tab, so each path reopens on
		/// the tab last used on that path.
		/// </summary>
		static TabSet feTabs = null;
		static TabSet gameTabs = null;

		static UITabBase feActiveTab = null;
		static UITabBase gameActiveTab = null;

		static UITabBase feAudioTab = null;
		static UITabBase feVideoTab = null;
		static UITabBase feGameTab = null;

		static UITabBase gameAudioTab = null;
		static UITabBase gameVideoTab = null;
		static UITabBase gameGameTab = null;

		static UIToggle gridToggle;
		static UIToggle altSymbolsToggle;
		static UIToggle culturalVictoryToggle;
		static UIToggle keepHeightToggle;

		static UIPopupList difficultyLevelList;
		static UIPopupList languageList;

		static UIInput gameTurnsInput;
		static UIInput researchRateInput;

		static UIButton incTurnsButton;
		static UIButton decTurnsButton;
		static UIButton incResearchRateButton;
		static UIButton decResearchRateButton;
		
		static UISlider scrollRateSlider;

		static UILabel altSymbolsLabel;
		static UILabel languageLabel;

		static GameObject researchSpinnerObj;
		static GameObject gameTurnsSpinnerObj;

		static UISlider masterVolumeSlider;
		static UISlider musicVolumeSlider;
		static UISlider fxVolumeSlider;
		static UISlider uiVolumeSlider;

		static UIToggle muteToggle;
		
		static UIPopupList graphicsQualityList;
		static UIPopupList screenResolutionList;
		static UIToggle windowedToggle;
		static UIToggle grassToggle;
		static UISlider whiteLevelSlider;

		/// <summary>
		/// Parallel arrays: languageNames[i] is the display name for languageCodes[i].
		/// LanguageChangedHandler and ActivateGameSettingsPanel convert between them by index, so
		/// new entries must go in matching positions in both.
		/// </summary>
		static string[] languageNames = { "English", "简体中文", "Deutsch", "Francais", "русский", "polski"};
		static string[] languageCodes = { "en", "sc", "de", "fr", "ru", "pl" };
		
		/// <summary>
		/// Does not show anything itself: it sets the flag and asks UIManager to change screen, and
		/// the panels appear when UIManager_ScreenOpening sees FE_Settings. The flag has to be set
		/// before ChangeScreen because that handler reads it.
		/// </summary>
		public static void OpenFromFrontEnd()
		{
			if (!initialized)
				Init();

			if (!open)
			{
				openedFromFrontEnd = true;
				UIManager.ChangeScreen(UIManager.Screen.FE_Settings);
			}
		}

		/// <summary>
		/// Shows the screen as an overlay without a screen change: pushes a KeyHandler so the pause
		/// key closes it, dims the background with ClosePanel as the dimmer's callback, and enables
		/// Game_CenterPanel. The first open selects the audio tab; later opens re-show the panel
		/// for the tab remembered in gameActiveTab.
		/// </summary>
		public static void OpenFromGame()
		{
			if (!initialized)
				Init();

			if (!open)
			{
				// Must be cleared before EnablePanels, which picks the in-game frame and the
				// visible controls from this flag.
				openedFromFrontEnd = false;
				InputManager.AddModalKeyHandler(new KeyHandler());
				ModalDimmer.Dim(ClosePanel);
				EnablePanels(true, UIManager.Screen.Game);
				open = true;
				closing = false;
				if (gameActiveTab == null)
				{
					gameTabs.SetActiveTab(gameAudioTab);
				}
				else
				{
					ActivatePanelForTab(gameActiveTab);
				}
			}
		}

		#region Initialization

		/// <summary>
		/// LoadPrefabs must run before InitComponents, because every widget lookup searches inside
		/// the loaded panels; initialized is set last.
		/// </summary>
		private static void Init()
		{
			LoadPrefabs();

			InitComponents();

			LinkToEvents();

			initialized = true;
		}

		private static void LinkToEvents()
		{
			// The class is static and nothing removes this subscription, so it stays attached for
			// the rest of the run.
			UIManager.ScreenOpening += new UIManager.Transition(UIManager_ScreenOpening);
		}

		private static void LoadPrefabs()
		{
			// All seven panels are loaded by name from this one resource path, each attached with
			// its own anchor.
			string filename = "UI/Panels/UI_Settings";
			FE_CenterPanel = CreateHUD.LoadAndAttachPanel(filename, "Panel_SettingsMenuFE", CreateHUD.anchor_CC);
			FE_ButtonPanel = CreateHUD.LoadAndAttachPanel(filename, "Panel_SettingsButtonsFE", CreateHUD.anchor_BR);
			FE_TitlePanel = CreateHUD.LoadAndAttachPanel(filename, "Panel_SettingsTitleFE", CreateHUD.anchor_TC);
			Game_CenterPanel = CreateHUD.LoadAndAttachPanel(filename, "Panel_SettingsMenu", CreateHUD.anchor_CC);
			videoSettingsPanel = CreateHUD.LoadAndAttachPanel(filename, "Panel_SettingsVideo", CreateHUD.anchor_CC);
			audioSettingsPanel = CreateHUD.LoadAndAttachPanel(filename, "Panel_SettingsAudio", CreateHUD.anchor_CC);
			gameSettingsPanel = CreateHUD.LoadAndAttachPanel(filename, "Panel_SettingsGame", CreateHUD.anchor_CC);
		}

		private static void InitComponents()
		{
			// Lookups go by child name under a given parent. The same names occur under several
			// parents, for example "Image Button Accept" in both button panels, so the parent
			// passed decides which widget is found.
			feBackButton = ObjectHelper.GetComponentInChild<UIButton>(FE_ButtonPanel, "Image Button Back", true);
			feAcceptButton = ObjectHelper.GetComponentInChild<UIButton>(FE_ButtonPanel, "Image Button Accept", true);
			feDefaultsButton = ObjectHelper.GetComponentInChild<UIButton>(FE_ButtonPanel, "Image Button Defaults", true);
			gameCloseButton = ObjectHelper.GetComponentInChild<UIButton>(Game_CenterPanel, "Button Exit", true);
			gameAcceptButton = ObjectHelper.GetComponentInChild<UIButton>(Game_CenterPanel, "Image Button Accept", true);
			gameDefaultsButton = ObjectHelper.GetComponentInChild<UIButton>(Game_CenterPanel, "Image Button Defaults", true);

			gridToggle = ObjectHelper.GetComponentInChild<UIToggle>(gameSettingsPanel, "Toggle HexGrid", true);

			// Both spinners contain children with the same names, so each spinner object is found
			// first and its input field and arrow buttons are then searched inside it.
			gameTurnsSpinnerObj = ObjectHelper.GetChildByName(gameSettingsPanel, "Spinner Game Turns", true);
			gameTurnsInput = ObjectHelper.GetComponentInChild<UIInput>(gameTurnsSpinnerObj, "NumberField_Misc", true);
			incTurnsButton = ObjectHelper.GetComponentInChild<UIButton>(gameTurnsSpinnerObj, "Sprite (Increase)", true);
			decTurnsButton = ObjectHelper.GetComponentInChild<UIButton>(gameTurnsSpinnerObj, "Sprite (Decrease)", true);

			scrollRateSlider = ObjectHelper.GetComponentInChild<UISlider>(gameSettingsPanel, "Slider ScrollSpeed", true);
			altSymbolsToggle = ObjectHelper.GetComponentInChild<UIToggle>(gameSettingsPanel, "Toggle FactionSymbols", true);
			altSymbolsLabel = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (FactionSymbols)", true);
			languageLabel = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (Language)", true);

			difficultyLevelList = ObjectHelper.GetComponentInChild<UIPopupList>(gameSettingsPanel, "Drop Down AILevel", true);
			languageList = ObjectHelper.GetComponentInChild<UIPopupList>(gameSettingsPanel, "Drop Down Language", true);

			culturalVictoryToggle = ObjectHelper.GetComponentInChild<UIToggle>(gameSettingsPanel, "Toggle Cultural Victory", true);

			researchSpinnerObj = ObjectHelper.GetChildByName(gameSettingsPanel, "Spinner Research", true);
			researchRateInput = ObjectHelper.GetComponentInChild<UIInput>(researchSpinnerObj, "NumberField_Misc", true);
			incResearchRateButton = ObjectHelper.GetComponentInChild<UIButton>(researchSpinnerObj, "Sprite (Increase)", true);
			decResearchRateButton = ObjectHelper.GetComponentInChild<UIButton>(researchSpinnerObj, "Sprite (Decrease)", true);

			keepHeightToggle = ObjectHelper.GetComponentInChild<UIToggle>(gameSettingsPanel, "Toggle Keep Height", true);

			masterVolumeSlider = ObjectHelper.GetComponentInChild<UISlider>(audioSettingsPanel, "Slider MasterVolume", true);
			musicVolumeSlider = ObjectHelper.GetComponentInChild<UISlider>(audioSettingsPanel, "Slider Music Volume", true);
			fxVolumeSlider = ObjectHelper.GetComponentInChild<UISlider>(audioSettingsPanel, "Slider SFX Volume", true);
			uiVolumeSlider = ObjectHelper.GetComponentInChild<UISlider>(audioSettingsPanel, "Slider UI Volume", true);

			muteToggle = ObjectHelper.GetComponentInChild<UIToggle>(audioSettingsPanel, "Toggle Mute", true);

			graphicsQualityList = ObjectHelper.GetComponentInChild<UIPopupList>(videoSettingsPanel, "Drop Down Rendering", true);
			screenResolutionList = ObjectHelper.GetComponentInChild<UIPopupList>(videoSettingsPanel, "Drop Down Resolution", true);
			windowedToggle = ObjectHelper.GetComponentInChild<UIToggle>(videoSettingsPanel, "Toggle Windowed", true);

			grassToggle = ObjectHelper.GetComponentInChild<UIToggle>(videoSettingsPanel, "Toggle Shadows", true);
			whiteLevelSlider = ObjectHelper.GetComponentInChild<UISlider>(videoSettingsPanel, "Slider White Fade Level", true);
			
			// CreateTabSet must come before TranslateText, which reads the tab objects.
			// SetInitialValues runs before LinkUpControls, so assigning the starting values cannot
			// reach the save handlers, which are not attached yet.
			CreateTabSet();

			FillDropsDowns();

			SetInitialValues();

			LinkUpControls();

			TranslateText();

			AddToolTips();
		}

		/// <summary>
		/// Covers the audio, scroll-rate and video widgets only; game-tab widgets are reloaded each
		/// time that tab opens in ActivateGameSettingsPanel, and the mute toggle is refreshed in
		/// ActivateAudioSettingsPanel.
		/// </summary>
		static void SetInitialValues()
		{
			masterVolumeSlider.value = PlayerSettings.Instance.MasterVolume;
			musicVolumeSlider.value = PlayerSettings.Instance.MusicVolume;
			uiVolumeSlider.value = PlayerSettings.Instance.UIVolume;
			fxVolumeSlider.value = PlayerSettings.Instance.SFXVolume;
			muteToggle.value = false;

			scrollRateSlider.value = PlayerSettings.Instance.KeyScrollRate;

			// The windowed toggle is the inverse of Screen.fullScreen, and ScreenResChangeHandler
			// inverts it back when applying.
			windowedToggle.value = !Screen.fullScreen;
			grassToggle.value = PlayerSettings.Instance.ShowGrass;
			whiteLevelSlider.value = PlayerSettings.Instance.WhiteFadeLevelModifier;
		}

		/// <summary>
		/// Fills the difficulty, language, resolution and quality lists and preselects the current
		/// resolution and quality.
		/// </summary>
		static void FillDropsDowns()
		{
			GameTextHelper.PopulateDifficultyPopup(difficultyLevelList);

			languageList.items.Clear();

			// Only enabled languages are listed, so a position in languageList.items need not
			// match the same position in languageNames; the handlers match by name instead.
			for (int i = 0; i < languageCodes.Length; ++i)
			{
				if (AppController.LanguageEnabled(languageCodes[i]))
				{
					languageList.items.Add(languageNames[i]);
				}
			}

			// matched stays -1 unless a listed mode's text equals curRes.
			screenResolutionList.Clear();
			int matched = -1;
			string curRes = ResToString(Screen.currentResolution);

			// In windowed mode Unity's currentResolution reports the desktop mode, so the window's
			// own size is used instead; a 1280 by 720 window gives "1280 x 720".
			if (!Screen.fullScreen)
			{
				Resolution r = new Resolution();
				r.width = Screen.width;
				r.height = Screen.height;
				r.refreshRate = Screen.currentResolution.refreshRate;
				curRes = ResToString(r);
			}

			Resolution[] resolutions = Screen.resolutions;

			foreach (Resolution r in resolutions)
			{
				// Modes narrower than 1024 or shorter than 768 are not offered; 800 x 600 is
				// skipped.
				if (r.width < 1024 || r.height < 768)
					continue;

				string resString = ResToString(r);
				screenResolutionList.AddItem(resString);
				// ResToString omits the refresh rate, so modes of one size at different rates each
				// add the same text, and matched ends on the last of them.
				if (curRes == resString)
				{
					matched = screenResolutionList.items.Count - 1;
				}
			}

			// With no match the list keeps whatever value it already had.
			if (matched != -1)
			{
				screenResolutionList.value = screenResolutionList.items[matched];
			}

			graphicsQualityList.Clear();

			// Item positions follow the enum from Fastest to Fantastic. QualityChangedHandler casts
			// the selected index back to QualityLevel, so both rely on that order starting at
			// zero.
			int selected = 0;
			for (QualityManager.QualityLevel curLevel = QualityManager.QualityLevel.Fastest;
				curLevel <= QualityManager.QualityLevel.Fantastic; curLevel++)
			{
				if (curLevel == QualityManager.CurrentLevel)
				{
					selected = (int)curLevel;
				}
				// The translation key is built from the enum name, giving "Quality " followed by
				// the level name.
				graphicsQualityList.AddItem(TextManager.Translate("Quality " + curLevel));
			}

			// selected stays 0 if the current level is outside the Fastest to Fantastic range, so
			// the first item is shown.
			graphicsQualityList.value = graphicsQualityList.items[selected];
		}

		/// <summary>
		/// Tabs are added in audio, video, game order to each set; the ActiveChanged handlers
		/// record the new tab and switch the content panel.
		/// </summary>
		static void CreateTabSet()
		{
			feTabs = new TabSet();
			feTabs.ActiveChanged += feTabs_ActiveChanged;
			feActiveTab = null;

			feAudioTab = ObjectHelper.GetComponentInChild<UIColorTab>(FE_CenterPanel, "Tab Audio", true);
			feVideoTab = ObjectHelper.GetComponentInChild<UIColorTab>(FE_CenterPanel, "Tab Video", true);
			feGameTab = ObjectHelper.GetComponentInChild<UIColorTab>(FE_CenterPanel, "Tab Game", true);

			feTabs.AddTab(feAudioTab, null);
			feTabs.AddTab(feVideoTab, null);
			feTabs.AddTab(feGameTab, null);

			gameTabs = new TabSet();
			gameTabs.ActiveChanged += gameTabs_ActiveChanged;
			gameActiveTab = null;

			gameAudioTab = ObjectHelper.GetComponentInChild<UIColorTab>(Game_CenterPanel, "Tab Audio", true);
			gameVideoTab = ObjectHelper.GetComponentInChild<UIColorTab>(Game_CenterPanel, "Tab Video", true);
			gameGameTab = ObjectHelper.GetComponentInChild<UIColorTab>(Game_CenterPanel, "Tab Game", true);

			gameTabs.AddTab(gameAudioTab, null);
			gameTabs.AddTab(gameVideoTab, null);
			gameTabs.AddTab(gameGameTab, null);

		}

		static void AddToolTips()
		{

		}

		/// <summary>
		/// Replaces prefab label text with translated strings once, during Init. Named labels are
		/// looked up by child name, while the tab and button captions are taken as the UILabel
		/// found under that tab or button. A later language change does not re-run this;
		/// LanguageChangedHandler shows a warning instead.
		/// </summary>
		static void TranslateText()
		{
			UILabel label;

			label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (Game Turns)", true);
			label.text = TextManager.Translate("UI Settings Game Turns");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (AILevel)", true);
			label.text = TextManager.Translate("UI Settings AI Level");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (HexGrid)", true);
			label.text = TextManager.Translate("UI Settings Hex Grid");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (ScrollSpeed)", true);
			label.text = TextManager.Translate("UI Settings Scroll Rate");
			// These two labels are cached in fields because EnablePanels also shows and hides
			// them.
			altSymbolsLabel.text = TextManager.Translate("UI Alternate Banner Symbols");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (Research Rate)", true);
			label.text = TextManager.Translate("UI Tech Rate");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (Cultural Victory)", true);
			label.text = TextManager.Translate("UI Allow Cultural Victory");
			languageLabel.text = TextManager.Translate("UI Language");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (Keep Height)", true);
			label.text = TextManager.Translate("UI Keep Height On Zoom");

			label = ObjectHelper.GetComponentInChild<UILabel>(audioSettingsPanel, "Label (Master volume)", true);
			label.text = TextManager.Translate("UI Settings Master Volume");
			label = ObjectHelper.GetComponentInChild<UILabel>(audioSettingsPanel, "Label (Music volume)", true);
			label.text = TextManager.Translate("UI Settings Music Volume");
			label = ObjectHelper.GetComponentInChild<UILabel>(audioSettingsPanel, "Label (SFX volume)", true);
			label.text = TextManager.Translate("UI Settings FX Volume");
			label = ObjectHelper.GetComponentInChild<UILabel>(audioSettingsPanel, "Label (UI volume)", true);
			label.text = TextManager.Translate("UI Settings UI Volume");
			label = ObjectHelper.GetComponentInChild<UILabel>(audioSettingsPanel, "Label (Mute)", true);
			label.text = TextManager.Translate("UI Settings Mute");
			
			label = ObjectHelper.GetComponentInChild<UILabel>(videoSettingsPanel, "Label (Rendering)", true);
			label.text = TextManager.Translate("UI Settings Graphics Quality");
			label = ObjectHelper.GetComponentInChild<UILabel>(videoSettingsPanel, "Label (Resolution)", true);
			label.text = TextManager.Translate("UI Settings Screen Resolution");
			label = ObjectHelper.GetComponentInChild<UILabel>(videoSettingsPanel, "Label (Windowed)", true);
			label.text = TextManager.Translate("UI Settings Windowed");
			label = ObjectHelper.GetComponentInChild<UILabel>(videoSettingsPanel, "Label (Shadows)", true);
			label.text = TextManager.Translate("UI Settings Grass");
			label = ObjectHelper.GetComponentInChild<UILabel>(videoSettingsPanel, "Label (White Fade)", true);
			label.text = TextManager.Translate("UI Settings White Fade Level");
						
			label = ObjectHelper.GetComponentInChild<UILabel>(Game_CenterPanel, "Label Title", true);
			label.text = TextManager.Translate("UI Settings Title");

			label = ObjectHelper.GetComponentInChild<UILabel>(gameAudioTab.gameObject, true);
			label.text = TextManager.Translate("UI Settings Audio Tab");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameVideoTab.gameObject, true);
			label.text = TextManager.Translate("UI Settings Video Tab");
			label = ObjectHelper.GetComponentInChild<UILabel>(gameGameTab.gameObject, true);
			label.text = TextManager.Translate("UI Settings Game Settings Tab");

			label = ObjectHelper.GetComponentInChild<UILabel>(gameAcceptButton.gameObject, true);
			label.text = TextManager.Translate("UI Settings OK");

			label = ObjectHelper.GetComponentInChild<UILabel>(FE_TitlePanel, "Label (Selected)", true);
			label.text = TextManager.Translate("UI Settings Title");

			label = ObjectHelper.GetComponentInChild<UILabel>(feBackButton.gameObject, true);
			label.text = TextManager.Translate("UI Settings Back Button");

			label = ObjectHelper.GetComponentInChild<UILabel>(feAudioTab.gameObject, true);
			label.text = TextManager.Translate("UI Settings Audio Tab");
			label = ObjectHelper.GetComponentInChild<UILabel>(feVideoTab.gameObject, true);
			label.text = TextManager.Translate("UI Settings Video Tab");
			label = ObjectHelper.GetComponentInChild<UILabel>(feGameTab.gameObject, true);
			label.text = TextManager.Translate("UI Settings Game Settings Tab");

		}

		/// <summary>
		/// Buttons get click callbacks that receive the clicked GameObject; toggles, sliders and
		/// lists get onChange EventDelegates with no arguments, so those handlers read the new
		/// value from the cached widget fields.
		/// </summary>
		static void LinkUpControls()
		{
			UIEventListener.Get(feBackButton.gameObject).onClick += BackButtonHandler;
			UIEventListener.Get(gameCloseButton.gameObject).onClick += CloseButtonHandler;
			// The in-game accept and exit buttons both close the overlay; neither undoes edits,
			// which were applied as they happened.
			UIEventListener.Get(gameAcceptButton.gameObject).onClick += CloseButtonHandler;

			EventListenerEx.Get(incTurnsButton.gameObject).onClick += IncreaseTurnsHandler;
			EventListenerEx.Get(decTurnsButton.gameObject).onClick += DecreaseTurnsHandler;

			difficultyLevelList.onChange.Add(new EventDelegate(DifficultyLevelChanged));

			gridToggle.onChange.Add(new EventDelegate(GridToggleChangeHandler));
			altSymbolsToggle.onChange.Add(new EventDelegate(AltSymbolsToggleChangeHandler));
			scrollRateSlider.onChange.Add(new EventDelegate(ScrollRateChangeHandler));
			culturalVictoryToggle.onChange.Add(new EventDelegate(AllowCVToggleChangeHandler));

			EventListenerEx.Get(incResearchRateButton.gameObject).onClick += IncreaseResearchRateHandler;
			EventListenerEx.Get(decResearchRateButton.gameObject).onClick += DecreaseResearchRateHandler;

			languageList.onChange.Add(new EventDelegate(LanguageChangedHandler));
			keepHeightToggle.onChange.Add(new EventDelegate(KeepHeightChangedHandler));

			// One delegate serves both widgets, so changing the resolution or the windowed toggle
			// re-applies the combined size and mode.
			EventDelegate screenResHandler = new EventDelegate(ScreenResChangeHandler);
			screenResolutionList.onChange.Add(screenResHandler);
			windowedToggle.onChange.Add(screenResHandler);

			graphicsQualityList.onChange.Add(new EventDelegate(QualityChangedHandler));
			grassToggle.onChange.Add(new EventDelegate(GrassChangedHandler));
			whiteLevelSlider.onChange.Add(new EventDelegate(WhiteLevelChangeHandler));

			masterVolumeSlider.onChange.Add(new EventDelegate(MasterVolumeChangeHandler));
			fxVolumeSlider.onChange.Add(new EventDelegate(FXVolumeChangeHandler));
			musicVolumeSlider.onChange.Add(new EventDelegate(MusicVolumeChangeHandler));
			uiVolumeSlider.onChange.Add(new EventDelegate(UIVolumeChangeHandler));

			muteToggle.onChange.Add(new EventDelegate(MuteToggleChangeHandler));
			
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Runs on every UIManager screen change. Entering FE_Settings shows the panels if they are
		/// not open; moving to any other screen hides them if they are open.
		/// </summary>
		static void UIManager_ScreenOpening(UIManager.Screen next)
		{
			if (next == UIManager.Screen.FE_Settings)
			{
				if (!open)
				{
					EnablePanels(true, next);
					open = true;
					closing = false;
					if (openedFromFrontEnd)
					{
						// On the first front-end open the video tab is chosen, unlike the in-game
						// path, which starts on the audio tab.
						if (feActiveTab == null)
						{
							feTabs.SetActiveTab(feVideoTab);
						}
						else
						{
							ActivatePanelForTab(feActiveTab);
						}
					}
				}
			}
			else
			{
				if (open)
				{
					EnablePanels(false, next);
					open = false;
				}
			}
		}

		/// <summary>
		/// The closing guard drops repeated clicks after GoBack has started the screen change.
		/// </summary>
		static void BackButtonHandler(GameObject go)
		{
			if (closing)
				return;

			Sound2D.PlayUI("DefaultButton");
			GoBack();
		}

		static void CloseButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			ClosePanel();
		}

		/// <summary>
		/// Recording the tab before activating its panel lets the next front-end open restore it.
		/// </summary>
		static void feTabs_ActiveChanged()
		{
			feActiveTab = feTabs.ActiveTab;
			ActivatePanelForTab(feActiveTab);
		}

		/// <summary>
		/// Same as the front-end version, but for the in-game tab set and its own remembered tab.
		/// </summary>
		static void gameTabs_ActiveChanged()
		{
			gameActiveTab = gameTabs.ActiveTab;
			ActivatePanelForTab(gameActiveTab);
		}

		/// <summary>
		/// Turns the list text back into a Resolution and applies it together with the windowed
		/// toggle, returning early if nothing differs. For example, at 1920 x 1080 fullscreen,
		/// ticking windowed makes fullScreen false, so SetResolution(1920, 1080, false, rate) runs.
		/// </summary>
		static void ScreenResChangeHandler()
		{
			Resolution res;
			// StringToRes returns the first mode with that width and height, so the refresh rate
			// comes from the first listed mode of that size.
			if(!StringToRes(screenResolutionList.value, out res)) return;
			bool fullScreen = !windowedToggle.value;

			Resolution current = Screen.currentResolution;
			if (current.width == res.width &&
				current.height == res.height &&
				current.refreshRate == res.refreshRate &&
				Screen.fullScreen == fullScreen)
				return;

			Sound2D.PlayUI("DefaultButton");

			Screen.SetResolution(res.width, res.height, fullScreen, res.refreshRate);
			// After a mode change the UI resolution check and UI scale are updated for the new
			// height, and the soldier sprite manager is notified.
			QualityManager.CheckUIRes(res.width, res.height);
			UIManager.SetUIScaleForScreenSize(res.height);

			SoldierSpriteManager.OnTexturesPossiblyLost();
		}

		/// <summary>
		/// The item's position is cast straight to QualityLevel, relying on the order built in
		/// FillDropsDowns. An index of -1 keeps the current level, so nothing is applied. Any
		/// exception thrown while applying is caught and ignored.
		/// </summary>
		static void QualityChangedHandler()
		{
			string qualityString = graphicsQualityList.value;
			try
			{
				QualityManager.QualityLevel q = QualityManager.CurrentLevel;
				int index = graphicsQualityList.items.IndexOf(graphicsQualityList.value);
				if (index != -1)
				{
					q = (QualityManager.QualityLevel)index;

				}
				Sound2D.PlayUI("DefaultButton");
				if (q != QualityManager.CurrentLevel)
				{
					// openedFromFrontEnd is passed on, so QualityManager knows whether a game is
					// running.
					QualityManager.SetNewQuality(q, openedFromFrontEnd);
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Stored as a default and in PlayerSettings on both paths; on the in-game path all map
		/// patches are also invalidated.
		/// </summary>
		static void GrassChangedHandler()
		{
			PlayerPrefs.SetInt("DefaultShowGrass", grassToggle.value ? 1 : 0);
			PlayerSettings.Instance.ShowGrass = grassToggle.value;

			if (!openedFromFrontEnd)
				MapPatch.InvalidateAll();
		}

		static void WhiteLevelChangeHandler()
		{
			PlayerPrefs.SetFloat("WhiteFadeLevelModifier", whiteLevelSlider.value);
			PlayerSettings.Instance.WhiteFadeLevelModifier = whiteLevelSlider.value;
		}

		/// <summary>
		/// Master and music changes notify SoundManager; the FX and UI handlers below only store
		/// the value.
		/// </summary>
		static void MasterVolumeChangeHandler()
		{
			PlayerPrefs.SetFloat("SoundMasterVolume", masterVolumeSlider.value);
			PlayerSettings.Instance.MasterVolume = masterVolumeSlider.value;
			SoundManager.MasterVolumeChanged();
		}

		static void FXVolumeChangeHandler()
		{
			PlayerPrefs.SetFloat("SoundFXVolume", fxVolumeSlider.value);
			PlayerSettings.Instance.SFXVolume = fxVolumeSlider.value;
		}

		static void MusicVolumeChangeHandler()
		{
			PlayerPrefs.SetFloat("SoundMusicVolume", musicVolumeSlider.value);
			PlayerSettings.Instance.MusicVolume = musicVolumeSlider.value;
			SoundManager.MusicVolumeChanged();
		}

		static void UIVolumeChangeHandler()
		{
			PlayerPrefs.SetFloat("SoundUIVolume", uiVolumeSlider.value);
			PlayerSettings.Instance.UIVolume = uiVolumeSlider.value;
		}

		/// <summary>
		/// Mute is not written to PlayerPrefs; the toggle is refreshed from SoundManager.Muted
		/// whenever the audio tab opens.
		/// </summary>
		static void MuteToggleChangeHandler()
		{
			SoundManager.Mute(muteToggle.value);
		}

		/// <summary>
		/// The list position is cast to DifficultyLevel, so the popup must list levels in enum
		/// order starting at zero; that order comes from GameTextHelper.PopulateDifficultyPopup.
		/// </summary>
		static void DifficultyLevelChanged()
		{
			Sound2D.PlayUI("DefaultButton");
			int index = difficultyLevelList.items.IndexOf(difficultyLevelList.value);
			if (index != -1)
			{
				if (!openedFromFrontEnd)
				{
					GameData.Current.DifficultyLevel = (DifficultyLevel)index;
				}
				else
				{
					PlayerPrefs.SetInt("DefaultDifficulty", index);
				}
			}
		}

		/// <summary>
		/// The value is stored on both paths, but the live map grid is switched only on the in-game
		/// path.
		/// </summary>
		static void GridToggleChangeHandler()
		{
			PlayerSettings.SetStoreShowGridValue(gridToggle.value);
			if(!openedFromFrontEnd)
				MapPatch.SetGridEnabled(gridToggle.value);
		}

		/// <summary>
		/// In-game edits change only the running game's rule; front-end edits change the stored
		/// default and PlayerSettings.
		/// </summary>
		static void AllowCVToggleChangeHandler()
		{
			if(!openedFromFrontEnd)
				GameData.Current.CanWinByCulturalVictory = culturalVictoryToggle.value;
			else
			{
				PlayerPrefs.SetInt("DefaultAllowCulturalVictory", culturalVictoryToggle.value ? 1 : 0);
				PlayerSettings.Instance.AllowCulturalVictory = culturalVictoryToggle.value;
			}
		}

		static void AltSymbolsToggleChangeHandler()
		{
			PlayerPrefs.SetInt("DefaultUseAltBannerSymbols", altSymbolsToggle.value ? 1 : 0);
			PlayerSettings.Instance.UseAltBannerSymbols = altSymbolsToggle.value;
		}

		static void KeepHeightChangedHandler()
		{
			PlayerPrefs.SetInt("DefaultKeepHeightOnZoom", keepHeightToggle.value ? 1 : 0);
			PlayerSettings.Instance.KeepHeightOnZoon = keepHeightToggle.value;
		}

		/// <summary>
		/// Reads the label, adds 50 and caps at 9999; text that does not parse resets to 500.
		/// Example: 9980 becomes 10030 and is capped to 9999.
		/// </summary>
		static void IncreaseTurnsHandler(GameObject go)
		{
			Sound2D.PlayUI("SpinnerIncrease");
			int turns = 0;
			UILabel label = gameTurnsInput.GetComponent<UILabel>();
			if (int.TryParse(label.text, out turns))
			{
				turns += 50;
				if (turns > 9999)
					turns = 9999;
			}
			else
			{
				turns = 500;
			}
			label.text = turns.ToString();
			TurnLimitChanged(turns);

		}

		/// <summary>
		/// Subtracts 50 with a floor of 0, so 30 becomes 0; text that does not parse resets to 500.
		/// </summary>
		static void DecreaseTurnsHandler(GameObject go)
		{
			Sound2D.PlayUI("SpinnerDecrease");
			UILabel label = gameTurnsInput.GetComponent<UILabel>();
			int turns = 0;
			if (int.TryParse(label.text, out turns))
			{
				turns -= 50;
				if (turns < 0)
					turns = 0;
			}
			else
			{
				turns = 500;
			}
			label.text = turns.ToString();
			TurnLimitChanged(turns);
		}

		/// <summary>
		/// The front-end path writes only a PlayerPrefs default, which ActivateGameSettingsPanel
		/// reads back; the in-game path changes the running game.
		/// </summary>
		static void TurnLimitChanged(int turns)
		{
			if (openedFromFrontEnd)
			{
				PlayerPrefs.SetInt("DefaultTurnLimit", turns);
			}
			else
			{
				GameData.Current.TurnLimit = turns;
			}
		}

		static void ScrollRateChangeHandler()
		{
			PlayerPrefs.SetFloat("KeyScrollRate", scrollRateSlider.value);
			PlayerSettings.Instance.KeyScrollRate = scrollRateSlider.value;
		}

		/// <summary>
		/// Strips the "%" suffix, then steps by 5 below 50 and by 10 from 50 up, capped at 9999;
		/// text that does not parse resets to 100. Example: "45%" becomes "50%" and passes 0.5, and
		/// "50%" becomes "60%".
		/// </summary>
		static void IncreaseResearchRateHandler(GameObject go)
		{
			Sound2D.PlayUI("SpinnerIncrease");
			int rate = 0;
			UILabel label = researchRateInput.GetComponent<UILabel>();
			string text = label.text;
			int percent = text.IndexOf("%");
			if (percent != -1)
			{
				text = text.Substring(0, percent);
			}
			if (int.TryParse(text, out rate))
			{
				if (rate >= 50)
				{
					rate += 10;
				}
				else
				{
					rate += 5;
				}
				if (rate > 9999)
					rate = 9999;
			}
			else
			{
				rate = 100;
			}

			label.text = rate.ToString() + "%";
			ResearchRateChanged(rate / 100f);
		}

		/// <summary>
		/// Steps down by 5 at or below 50 and by 10 above 50, with a floor of 5. Example: "60%"
		/// becomes "50%", "50%" becomes "45%", and "5%" drops to 0 and is raised back to 5.
		/// </summary>
		static void DecreaseResearchRateHandler(GameObject go)
		{
			Sound2D.PlayUI("SpinnerDecrease");
			int rate = 0;
			UILabel label = researchRateInput.GetComponent<UILabel>();
			string text = label.text;
			int percent = text.IndexOf("%");
			if (percent != -1)
			{
				text = text.Substring(0, percent);
			}
			if (int.TryParse(text, out rate))
			{
				if (rate <= 50)
				{
					rate -= 5;
				}
				else
				{
					rate -= 10;
				}
				if (rate < 5)
					rate = 5;
			}
			else
			{
				rate = 100;
			}
			label.text = rate.ToString() + "%";
			ResearchRateChanged(rate / 100f);
		}

		/// <summary>
		/// newRate is a fraction: a label of "150%" arrives as 1.5.
		/// </summary>
		static void ResearchRateChanged(float newRate)
		{
			if (openedFromFrontEnd)
			{
				PlayerPrefs.SetFloat("DefaultResearchRate", newRate);
				PlayerSettings.Instance.DefaultResearchRate = newRate;
			}
			else
			{
				GameData.Current.ResearchRate = newRate;
			}
		}

		/// <summary>
		/// Maps the chosen display name back to a code through the full languageNames array, not
		/// the filtered list. Only the PlayerPrefs "LanguageCode" key is written; PlayerSettings
		/// and on-screen text are left unchanged, and an OK box titled with the language name shows
		/// the translated warning.
		/// </summary>
		static void LanguageChangedHandler()
		{
			int index = System.Array.IndexOf(languageNames, languageList.value);
			if (index == -1) return;

			var code = languageCodes[index];
			if (code == string.Empty)
				return;

			// The stored code is lowercased before comparing, so a stored "EN" matches "en" and no
			// warning is shown.
			if (code != PlayerSettings.Instance.LanguageCode.ToLower())
			{
				Sound2D.PlayUI("DefaultButton");
				PlayerPrefs.SetString("LanguageCode", code);
				ConfirmationBox.OpenOk(languageList.value, TextManager.Translate("UI Language Warning"), null);
			}
		}
		#endregion

		#region Switching between Panels

		/// <summary>
		/// toggle true shows the current frame and false hides it. FECommon panels follow the
		/// toggle, except when hiding on the way to FE_MainMenu, where they are left up. Each call
		/// also hides all three content panels, so a tab activation must follow a show.
		/// </summary>
		static void EnablePanels(bool toggle, UIManager.Screen next)
		{
			if (openedFromFrontEnd)
			{
				if (toggle || next != UIManager.Screen.FE_MainMenu)
				{
					FECommon.EnablePanels(toggle);
				}
			}

			if (openedFromFrontEnd)
			{
				NGUITools.SetActive(FE_TitlePanel, toggle);
				NGUITools.SetActive(FE_ButtonPanel, toggle);
				NGUITools.SetActive(FE_CenterPanel, toggle);
			}
			else
			{
				NGUITools.SetActive(Game_CenterPanel, toggle);
			}

			NGUITools.SetActive(audioSettingsPanel, false);
			NGUITools.SetActive(videoSettingsPanel, false);
			NGUITools.SetActive(gameSettingsPanel, false);

			// The alternate symbols and language controls are visible only when opened from the
			// front end.
			NGUITools.SetActive(altSymbolsToggle.gameObject, openedFromFrontEnd);
			NGUITools.SetActive(altSymbolsLabel.gameObject, openedFromFrontEnd);
			NGUITools.SetActive(languageList.gameObject, openedFromFrontEnd);
			NGUITools.SetActive(languageLabel.gameObject, openedFromFrontEnd);

			// True from the front end or in a single-player game; in a multiplayer game the
			// match-rule controls and their labels are hidden.
			bool inGame = openedFromFrontEnd || !GameController.IsMultiPlayer;
			NGUITools.SetActive(difficultyLevelList.gameObject, inGame);
			NGUITools.SetActive(researchSpinnerObj.gameObject, inGame);
			NGUITools.SetActive(culturalVictoryToggle.gameObject, inGame);
			NGUITools.SetActive(gameTurnsSpinnerObj.gameObject, inGame);
			NGUITools.SetActive(ObjectHelper.GetChildByName(gameSettingsPanel, "Label (Game Turns)", true), inGame);
			NGUITools.SetActive(ObjectHelper.GetChildByName(gameSettingsPanel, "Label (AILevel)", true), inGame);
			NGUITools.SetActive(ObjectHelper.GetChildByName(gameSettingsPanel, "Label (Research Rate)", true), inGame);
			NGUITools.SetActive(ObjectHelper.GetChildByName(gameSettingsPanel, "Label (Cultural Victory)", true), inGame);

			// When multiplayer is disabled, the language code is "sc" and
			// AppController.TextAvailable returns false, the keep-height and white-fade controls
			// and their labels are hidden.
			if (!AppController.MPEnabled() &&
				PlayerSettings.Instance.LanguageCode == "sc" &&
				!AppController.TextAvailable(new DateTime(2017, 10, 9)))
			{
				NGUITools.SetActive(keepHeightToggle.gameObject, false);
				UILabel label = ObjectHelper.GetComponentInChild<UILabel>(gameSettingsPanel, "Label (Keep Height)", true);
				NGUITools.SetActive(label.gameObject, false);

				NGUITools.SetActive(whiteLevelSlider.gameObject, false);
				UILabel label2 = ObjectHelper.GetComponentInChild<UILabel>(videoSettingsPanel, "Label (White Fade)", true);
				NGUITools.SetActive(label2.gameObject, false);				
			}

		}

		/// <summary>
		/// Besides switching panels, this refreshes the mute toggle from SoundManager, because the
		/// mute state is not kept in settings.
		/// </summary>
		static void ActivateAudioSettingsPanel()
		{
			NGUITools.SetActive(audioSettingsPanel, true);
			NGUITools.SetActive(videoSettingsPanel, false);
			NGUITools.SetActive(gameSettingsPanel, false);
			muteToggle.value = SoundManager.Muted;
		}

		static void ActivateVideoSettingsPanel()
		{
			NGUITools.SetActive(audioSettingsPanel, false);
			NGUITools.SetActive(videoSettingsPanel, true);
			NGUITools.SetActive(gameSettingsPanel, false);
		}

		/// <summary>
		/// Reloads every game-tab widget from its source each time the tab opens. The front end
		/// reads PlayerPrefs or PlayerSettings, with 300 turns and
		/// AppController.DefaultDifficultyLevel used when no key exists; the in-game path reads
		/// GameData.Current. A stored research rate of 1.5 shows as "150%".
		/// </summary>
		static void ActivateGameSettingsPanel()
		{
			gridToggle.value = PlayerSettings.Instance.showHexGrid;
			altSymbolsToggle.value = PlayerSettings.Instance.UseAltBannerSymbols;
			keepHeightToggle.value = PlayerSettings.Instance.KeepHeightOnZoon;

			if (openedFromFrontEnd)
			{

				if (PlayerPrefs.HasKey("DefaultTurnLimit"))
				{
					gameTurnsInput.value = PlayerPrefs.GetInt("DefaultTurnLimit").ToString();
				}
				else
				{
					gameTurnsInput.value = "300";
				}

				if (PlayerPrefs.HasKey("DefaultDifficulty"))
				{
					// The stored difficulty is used directly as a position in the popup items, the
					// same position DifficultyLevelChanged saved.
					difficultyLevelList.value = (string)difficultyLevelList.items[PlayerPrefs.GetInt("DefaultDifficulty")];
				}
				else
				{
					difficultyLevelList.value = (string)difficultyLevelList.items[AppController.DefaultDifficultyLevel];
				}
				culturalVictoryToggle.value = PlayerSettings.Instance.AllowCulturalVictory;

				UILabel label = researchRateInput.label;
				label.text = (PlayerSettings.Instance.DefaultResearchRate * 100f).ToString() + "%";
			}
			else
			{
				difficultyLevelList.value = (string)difficultyLevelList.items[(int)GameData.Current.DifficultyLevel];
				gameTurnsInput.value = GameData.Current.TurnLimit.ToString();
				culturalVictoryToggle.value = GameData.Current.CanWinByCulturalVictory;
				UILabel label = researchRateInput.label;
				label.text = (GameData.Current.ResearchRate*100f).ToString() + "%";
			}
			// Refreshes the input's displayed label after its value was set on either branch.
			gameTurnsInput.UpdateLabel();

			// A code missing from languageCodes falls back to position 0; the name is then looked
			// up in the filtered list.
			string currCode = PlayerSettings.Instance.LanguageCode.ToLower();
			int langIndex = System.Array.IndexOf(languageCodes, currCode);
			if (langIndex == -1) langIndex = 0;
			string lang = languageNames[langIndex];
			languageList.value = (string)languageList.items[languageList.items.IndexOf(lang)];

			NGUITools.SetActive(audioSettingsPanel, false);
			NGUITools.SetActive(videoSettingsPanel, false);
			NGUITools.SetActive(gameSettingsPanel, true);
		}

		/// <summary>
		/// Both tab sets map onto the same three content panels; a null or unknown tab does
		/// nothing.
		/// </summary>
		static void ActivatePanelForTab(UITabBase tab)
		{
			if (tab == feAudioTab)
			{
				ActivateAudioSettingsPanel();
			}
			else if (tab == feVideoTab)
			{
				ActivateVideoSettingsPanel();
			}
			else if (tab == feGameTab)
			{
				ActivateGameSettingsPanel();
			}
			else if (tab == gameAudioTab)
			{
				ActivateAudioSettingsPanel();
			}
			else if (tab == gameVideoTab)
			{
				ActivateVideoSettingsPanel();
			}
			else if (tab == gameGameTab)
			{
				ActivateGameSettingsPanel();
			}
		}

		/// <summary>
		/// Closes the in-game overlay by undoing OpenFromGame: hides the panels, pops the key
		/// handler and removes the dimmer. It runs from the exit and accept buttons, the pause key
		/// and the dimmer's callback.
		/// </summary>
		static void ClosePanel()
		{
			BeginClosing();

			EnablePanels(false, UIManager.CurrentScreen);

			InputManager.PopModalKeyHandler();
			ModalDimmer.UnDim();

			open = false;
		}

		/// <summary>
		/// Closes the front-end path; the screen change raises ScreenOpening, whose handler hides
		/// the panels and clears open.
		/// </summary>
		static void GoBack()
		{
			BeginClosing();
			UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
		}

		/// <summary>
		/// PlayerPrefs.Save writes the keys the handlers set to disk, so they persist if the game
		/// exits without saving them.
		/// </summary>
		static void BeginClosing()
		{
			PlayerPrefs.Save();
			closing = true;
		}
		#endregion

		#region Private Class
		/// <summary>
		/// Pushed by OpenFromGame so the pause key closes the settings; on the front-end branch the
		/// closing flag stops GoBack from running twice.
		/// </summary>
		class KeyHandler : InputManager.IHotKeyConsumer
		{
#region IHotKeyConsumer Members

			public bool OnKey(HotKey.HotKeyCommand command, bool down)
			{
				if (command == HotKey.HotKeyCommand.PauseMenu)
				{
					if (openedFromFrontEnd)
					{
						if (!closing)
						{
							Sound2D.PlayUI("DefaultClosePanel");
							GoBack();
						}
					}
					else
					{
						Sound2D.PlayUI("DefaultClosePanel");
						ClosePanel();
					}
					// Returning true marks the pause command as handled; other commands return
					// false and pass on.
					return true;
				}
				return false;
			}

#endregion
		}

		#endregion
		#region Helpers

		/// <summary>
		/// Width and height only, for example "1920 x 1080"; the refresh rate is left out, so modes
		/// that differ only in rate give the same text.
		/// </summary>
		static string ResToString(Resolution r)
		{
			return r.width.ToString() + " x " + r.height.ToString();
		}

		/// <summary>
		/// Inverse of ResToString, searching Screen.resolutions and returning the first mode whose
		/// text matches. With no match, result is a default Resolution and the method returns
		/// false, so ScreenResChangeHandler does nothing.
		/// </summary>
		static bool StringToRes(string s, out Resolution	result)
		{
			foreach (Resolution r in Screen.resolutions)
			{
				if (ResToString(r) == s)
				{
					result = r;
					return true;
				}
			}
			result = new Resolution();
			return false;
		}
		#endregion
	}
}
