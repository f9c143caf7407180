/*
 * Provides the shared frame around the game's full-screen panels (edicts, tech, diplomacy,
 * negotiation, charts, finance, player summary and royal court), plus leader portraits and
 * background pictures. Start counts the leader portrait files on disk, subscribes to
 * UIManager.ScreenOpening, starts each screen and registers an Esc hotkey handler. The frame
 * prefabs are loaded lazily by Initialize the first time a picture is set or a common full screen
 * opens. When one of those screens opens, the map display is turned off and the frame panels are
 * enabled. Leaving for any other screen disables the panels again. Closing goes back through
 * OneTimeNextScreen, then FinalReturnScreen, then Game or ScenarioEditor.
 */
using System;
using System.IO;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Custom.NGUI;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
	class FullScreenCommon
	{
		/// <summary>
		/// Used by the next ReturnToPreviousScreen call only if it differs from the current screen,
		/// and reset to None after every return.
		/// </summary>
		public static UIManager.Screen OneTimeNextScreen = UIManager.Screen.None;
		/// <summary>
		/// Recorded by SetReturnToGameOrSettlement, and used by ReturnToPreviousScreen when no
		/// one-time screen applies.
		/// </summary>
		public static UIManager.Screen FinalReturnScreen = UIManager.Screen.None;

		//Panels
		static bool initialized;
		/// <summary>
		/// True while the frame panels are shown. Switching between two common full screens keeps
		/// it true, so the map is disabled only once.
		/// </summary>
		static bool open;

		static GameObject bottomBorderPanel;
		static GameObject topBorderPanel;

		static GameObject backgroundPanel;
		static GameObject backToGamePanel;
		static GameObject topLeftPanel;
		static GameObject topRightPanel;
		static GameObject bgPicturePanel;
		static GameObject centerEffectsPanel;
		static GameObject centerDecorativePanel;
		static GameObject notificationPanel;

		static GameObject characterPanel;

		/// <summary>
		/// Points at one of the four era panels below. It stays null until SetDiplomacyBackground
		/// first runs, which is why EnablePanels checks it before use.
		/// </summary>
		static GameObject negotiationBackgroundPanel;
		static GameObject basicBackgroundPanel;
		static GameObject standardBackgroundPanel;
		static GameObject grandBackgroundPanel;
		static GameObject nomadBackgroundPanel;

		//Diplomacy Textures		
		static int numHeads;
		/// <summary>
		/// Set by CountHeadsAndBodies and used as the modulus in SetHeadAndBody, so at least one
		/// head and one body file must exist before portraits are set.
		/// </summary>
		static int numBodies;
		static string bodyPath;
		static string headPath;
		/// <summary>
		/// The last path loaded into each texture, so asking for the same portrait again skips a
		/// reload.
		/// </summary>
		static string currentHeadFile;
		static string currentBodyFile;

		// other controls
		static UITexture bodyTexture;
		static UITexture headTexture;
		static UIButton backToGameButton;
		static UIButton helpButton;
		static UIButton pauseMenuButton;
		static UIToggle advisorButton;
		static UISprite speechBubble;
		static UITexture backgroundPic;
		/// <summary>
		/// Shared by both the standard and the diplomacy picture setters. Switching between them
		/// reloads the picture, while repeating the same one does not.
		/// </summary>
		static string currentBackgroundPicPath;
		static string backgroundPicturePath;
		static string diplomacyPicturePath;
		public enum PictureType { Friendly, Neutral, Hostile }

		public FullScreenCommon()
		{
		}
		/// <summary>
		/// Portrait counts come first because SetHeadAndBody depends on them. The ScreenOpening
		/// subscription is made before the individual screens start.
		/// </summary>
		public static void Start()
		{
			CountHeadsAndBodies();
			LinkToEvents();

			RoyalCourtScreen.Start();
			EdictScreen.Start();
			TechScreen.Start();
			DiplomacyScreen.Start();
			NegotiationScreen.Start();
			ChartScreen.Start();
			FinanceScreen.Start();
			PlayerSummaryScreen.Start();
			VictoryDefeatScreen.Start();

			InputManager.RegisterForHotKeyEvents(EscKeyHandler, 50);
		}

		/// <summary>
		/// VictoryDefeat is not in this list, so opening it counts as leaving the frame;
		/// UIManager_ScreenOpening then keeps the map hidden for it.
		/// </summary>
		public static bool IsCommonFullScreen(UIManager.Screen sc)
		{
			if (sc == UIManager.Screen.Edicts
				|| sc == UIManager.Screen.Tech
				|| sc == UIManager.Screen.Diplomacy
				|| sc == UIManager.Screen.Negotiation
				|| sc == UIManager.Screen.PlayerSummary
				|| sc == UIManager.Screen.Charts
				|| sc == UIManager.Screen.Finance
				|| sc == UIManager.Screen.RoyalCourt)
				return true;
			else
				return false;
		}
		/// <summary>
		/// Initialize must run first because backgroundPic only exists after FindComponents. The
		/// path comparison avoids reloading a picture that is already set.
		/// </summary>
		public static void SetBackgroundPicture(string picName)
		{
			if (!initialized)
				Initialize();

			string path = UIHelper.GetWWWFilePath(backgroundPicturePath, picName, ".png");
			
			if ( path == currentBackgroundPicPath)
				return;

			currentBackgroundPicPath = path;
			UIHelper.LoadTextureInBackground(path, backgroundPic, true);
		}

		/// <summary>
		/// The checks run in order, so Pastoralism wins over era: a Grand-era player with
		/// Pastoralism gets the Nomad picture. With no current player, the standard picture is
		/// used.
		/// </summary>
		public static void SetStandardBackgroundPicture()
		{
			if (GameController.CurrentPlayer == null) 
			{
				SetBackgroundPicture("OE_BGScreen_Standard_Wide_01");
			}
			else if (GameController.CurrentPlayer.Capabilities.Has(CapabilityType.Pastoralism)) 
			{
				SetBackgroundPicture("OE_BGScreen_Nomad_Wide_01");
			}
			else if (GameController.CurrentPlayer.CurrentEra == Era.Primitive) 
			{
				SetBackgroundPicture("OE_BGScreen_Basic_Wide_01");
			}
			else if (GameController.CurrentPlayer.CurrentEra == Era.Grand) 
			{
				SetBackgroundPicture("OE_BGScreen_Grand_Wide_01");
			}
			else
			{
				SetBackgroundPicture("OE_BGScreen_Standard_Wide_01");
			}
		}

		public static void SetDiplomacyBackgroundPicture(string picName)
		{
			if (!initialized)
				Initialize();

			string path = UIHelper.GetWWWFilePath(diplomacyPicturePath, picName, ".png");
			
			if ( path == currentBackgroundPicPath)
				return;

			currentBackgroundPicPath = path;
			UIHelper.LoadTextureInBackground(path, backgroundPic, true);
		}
		/// <summary>
		/// backgroundPlayer must not be null. The picture call runs before the panel assignment, so
		/// Initialize has already loaded the four era panels. Any era other than Primitive or
		/// Standard falls to Grand. A previously shown era panel is not hidden here; EnablePanels
		/// hides all four on close.
		/// </summary>
		public static void SetDiplomacyBackground(Player backgroundPlayer)
		{
			if (backgroundPlayer.Capabilities.Has(CapabilityType.Pastoralism))
			{
				SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Nomad_01");
				negotiationBackgroundPanel = nomadBackgroundPanel;
			}
			
			else if (backgroundPlayer.CurrentEra == Era.Primitive)
			{
				SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Basic_01");
				negotiationBackgroundPanel = basicBackgroundPanel;
			}
			
			else if (backgroundPlayer.CurrentEra == Era.Standard)
			{
				SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Standard_01");
				negotiationBackgroundPanel = standardBackgroundPanel;
			}
			else
			{
				SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Grand_01");
				negotiationBackgroundPanel = grandBackgroundPanel;
			}
			
			NGUITools.SetActive(negotiationBackgroundPanel, true);
		}
		
		/// <summary>
		/// Adding 1 matches file numbering that starts at 01. For example, with 5 heads and
		/// player.Index 7, the result is 1 + 7 % 5 = 3, which loads Leader_Head_03. This method
		/// does not call Initialize, so the character textures must already exist.
		/// </summary>
		internal static void SetHeadAndBody(Player player, PictureType attitude)
		{
			int headIndex = 1 + player.Index % numHeads;
			LoadHead(headIndex, attitude);

			int BodyIndex = 1 + player.Index % numBodies;
			LoadBody(BodyIndex, attitude);
		}

		internal static void EnableCloseButton (bool state)
		{
			NGUITools.SetActive(backToGamePanel, state);
		}
		/// <summary>
		/// The labels are looked up by child name on each call. EnablePanels hides this panel again
		/// every time it runs.
		/// </summary>
		internal static void ShowNotificationPanel(string header, string msg)
		{
			NGUITools.SetActive(notificationPanel, true);
			notificationPanel.GetComponent<UIPanel>().depth = 10;	//Critical display, this panel needs to be shown above other NGUI elements

			UILabel textLabel = notificationPanel.GetComponentInChild<UILabel>("Label (NotifyText)", true);
			textLabel.text = msg;

			UILabel headerLabel = notificationPanel.GetComponentInChild<UILabel>("Label (HeaderText)", true);
			headerLabel.text = header;
		}
		/// <summary>
		/// From any other screen the previous value is kept, so the last game-level screen stays
		/// the return target.
		/// </summary>
		internal static void SetReturnToGameOrSettlement()
		{
			//only if player is in game and not in a sub screen can he return to the game, otherwise he returns to the true return screen
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement || UIManager.CurrentScreen == UIManager.Screen.ScenarioEditor)
			{
				FinalReturnScreen = UIManager.CurrentScreen;
			}
		}

		//=================================================================================================
		// Panel Lifetime
		//=================================================================================================
		public static void Close()
		{
			// The sound is played by the callers, not here.
			ReturnToPreviousScreen();
		}

		//=================================================================================================
		// Initialize
		//=================================================================================================

		static void Initialize()
		{
			// The order matters. Components are searched inside the loaded prefabs, and handlers
			// are attached to the buttons that FindComponents found. The flag is set last.
			LoadPanelPrefabs();
			FindComponents();
			SetEventHandlers();
			SetFolderPath();

			initialized = true;
		}

		static void LoadPanelPrefabs()
		{
			string borderPath = "UI/Panels/UI_FullScreenHud/Panel_BottomBorder";  //This is bottom side, because I use center-aligned anchor for improved scaling handling
			// Each prefab is attached with its own screen anchor; the anchor constants come from
			// CreateHUD.
			bottomBorderPanel = CreateHUD.LoadAndAttachPanel(borderPath, CreateHUD.anchor_BC);
			// there is a top border panel, but it is off-screen by default and will be placed onscreen automatically should the player display happen to be smaller than the standard resolution.

			string bgPicPath = "UI/Panels/UI_FullScreenHud/Panel_CenterBG";
			bgPicturePanel = CreateHUD.LoadAndAttachPanel(bgPicPath, CreateHUD.anchor_CC);

			string mainPanelPath = "UI/Panels/UI_FullScreenHud/Panel_OuterPanel";
			backgroundPanel = CreateHUD.LoadAndAttachPanel(mainPanelPath, CreateHUD.anchor_CC);
			
			string exitButtonPanelPath = "UI/Panels/UI_FullScreenHud/Panel_RightBacktoGame";
			backToGamePanel = CreateHUD.LoadAndAttachPanel(exitButtonPanelPath, CreateHUD.anchor_BR);

			borderPath = "UI/Panels/UI_FullScreenHud/Panel_TopBorder";
			topBorderPanel = CreateHUD.LoadAndAttachPanel(borderPath, CreateHUD.anchor_TC);

			string hudLeftPath = "UI/Panels/UI_FullScreenHud/Panel_HudLeftCorner";
			topLeftPanel = CreateHUD.LoadAndAttachPanel(hudLeftPath, CreateHUD.anchor_TL);

			string hudRightPath = "UI/Panels/UI_FullScreenHud/Panel_HudRightCorner";
			topRightPanel = CreateHUD.LoadAndAttachPanel(hudRightPath, CreateHUD.anchor_TR);

			string centerPanelPath = "UI/Panels/UI_FullScreenHud/Panel_CenterEffects";
			centerEffectsPanel = CreateHUD.LoadAndAttachPanel(centerPanelPath, CreateHUD.anchor_CC);
			
			string decorativePath = "UI/Panels/UI_FullScreenHud/Panel_CenterExtensionPanel";
			centerDecorativePanel = CreateHUD.LoadAndAttachPanel(decorativePath, CreateHUD.anchor_CC);

			string notifyPath = "UI/Panels/UI_FullScreenHud/Panel_CenterNotifyText";
			notificationPanel = CreateHUD.LoadAndAttachPanel(notifyPath, CreateHUD.anchor_CC);

			//Loaded from different file
			string NegotiationBgPath = "UI/Panels/UI_FullScreenDiplomacyTrade";
			// These four panels and the character panel are picked by child name from a single
			// prefab path rather than loaded as separate prefabs.
			basicBackgroundPanel = CreateHUD.LoadAndAttachPanel(NegotiationBgPath, "Panel_BGBasic", CreateHUD.anchor_CC);
			standardBackgroundPanel = CreateHUD.LoadAndAttachPanel(NegotiationBgPath, "Panel_BGStandard", CreateHUD.anchor_CC);
			grandBackgroundPanel = CreateHUD.LoadAndAttachPanel(NegotiationBgPath, "Panel_BGGrand", CreateHUD.anchor_CC);
			nomadBackgroundPanel = CreateHUD.LoadAndAttachPanel(NegotiationBgPath, "Panel_BGNomad", CreateHUD.anchor_CC);

			//This Panel has increased depth, so it is visible above the background picture
			characterPanel = CreateHUD.LoadAndAttachPanel(NegotiationBgPath, "Panel_CharacterHighRes", CreateHUD.anchor_CC);
		}

		static void FindComponents()
		{
			// The child names must match the prefab hierarchy exactly.
			backToGameButton = backToGamePanel.GetComponentInChild<UIButton>("Image Button Tick", true);
			helpButton =  topRightPanel.GetComponentInChild<UIButton>("Image Button Info", true);
			pauseMenuButton = topRightPanel.GetComponentInChild<UIButton>("Image Button Pause", true);
			advisorButton = topLeftPanel.GetComponentInChild<UIToggle>("Checkbox Button Map", true);
			speechBubble = topLeftPanel.GetComponentInChild<UISprite>("Dummy_SpeachBubble", true);
			backgroundPic = bgPicturePanel.GetComponentInChild<UITexture>("Texture (BGImagePosition)", true);

			//This panel has raised depth, so its on display above the background picture
			bodyTexture = characterPanel.GetComponentInChild<UITexture>("Texture_BGBody", true);
			headTexture = characterPanel.GetComponentInChild<UITexture>("Texture_BGHead", true);
		}

		static void SetEventHandlers()
		{
			// All three handlers ignore clicks while a screen change is in progress.
			EventListenerEx.Get(backToGameButton.gameObject).onClick += ExitButtonHandler;
			EventListenerEx.Get(pauseMenuButton.gameObject).onClick += PauseButtonHandler;
			EventListenerEx.Get(helpButton.gameObject).onClick += HelpButtonHandler;


			helpButton.gameObject.AddSimpleToolTipToObject("TT Help");
			pauseMenuButton.gameObject.AddSimpleToolTipToObject("TT Pause Menu");
			backToGameButton.gameObject.AddSimpleToolTipToObject("TT Return to Map");
		}

		/********************************************/
		/* Files                                    */
		/********************************************/
		static void CountHeadsAndBodies()
		{
			// Reset first, so the counts reflect only files found on this call.
			numHeads = 0;
			numBodies = 0;
			string streamingAssetsPath = PathConfigManager.StreamingAssetsFolder;

			string DiplomacyResourcesPath = Path.Combine(streamingAssetsPath, "Diplomacy");
			bodyPath = Path.Combine(DiplomacyResourcesPath, Path.Combine("Character_Bodies", "Low_Resolution"));
			headPath = Path.Combine(DiplomacyResourcesPath, Path.Combine("Character_Heads", "Low_Resolution"));

			// Probes Leader_Body_01_Friendly.png, then _02, and so on, stopping at the first
			// missing file. For example, if 01, 02 and 03 exist but 04 is missing, numBodies is 3.
			// Files after a gap are never counted. Only the Friendly files are probed; LoadBody
			// builds Neutral and Hostile names for the same indices without checking them.
			int counter = 1;
			while (true)
			{
				string file = "Leader_Body_" + counter.ToString("D2") + "_Friendly";
				// The name has no extension yet, so ChangeExtension simply appends ".png".
				file = Path.ChangeExtension(file, "png");
				string fullPath = Path.Combine(bodyPath, file);
				if (!File.Exists(fullPath))
					break;
				numBodies = counter;
				counter++;
			}
			counter = 1;
			while (true)
			{
				// The head probe uses the same _Friendly_Mid suffix that LoadHead builds, so
				// counted indices match loadable names.
				string file = "Leader_Head_" + counter.ToString("D2") + "_Friendly_Mid";
				file = Path.ChangeExtension(file, "png");
				string fullPath = Path.Combine(headPath, file);
				if (!File.Exists(fullPath))
					break;
				numHeads = counter;
                counter++;
			}

		}

		/// <summary>
		/// head files available in 3 variations: Friendly, Neutral, Hostile. The Attitude variable selects the correct file
		/// </summary>
		/// <param name="index"></param>
		/// <param name="attitude"></param>
		static void LoadHead(int index, PictureType attitude)
		{
			// Any attitude other than Friendly or Neutral falls to the Hostile file. The formatted
			// index is at least two digits, for example 3 becomes "03".
			string filename = "Leader_Head_" + index.ToString("D2");
			if (attitude == PictureType.Friendly)
			{
				filename += "_Friendly_Mid";
			}
			else if (attitude == PictureType.Neutral)
			{
				filename += "_Neutral_Mid";
			}
			else
			{
				filename += "_Hostile_Mid";
			}

			// If the path matches the last one loaded, the method returns without starting another
			// background load.
			string fullPath = UIHelper.GetWWWFilePath(headPath, filename, ".png");
			if (fullPath == currentHeadFile)
				return;

			currentHeadFile = fullPath;
			UIHelper.LoadTextureInBackground( fullPath, headTexture, true );
        }

		/// <summary>
		/// body files available in 3 variations: Friendly, Neutral, Hostile. The Attitude variable selects the correct file
		/// </summary>
		/// <param name="index"></param>
		/// <param name="attitude"></param>
		static void LoadBody(int index, PictureType attitude)
		{
			// Same scheme as LoadHead, but the body names have no _Mid suffix.
			string filename = "Leader_Body_" + index.ToString("D2");
			
			if (attitude == PictureType.Friendly)
			{
				filename += "_Friendly";
			}
			else if (attitude == PictureType.Neutral)
			{
				filename += "_Neutral";
			}
			else
			{
				filename += "_Hostile";
			}

			// The cache is separate from the head cache, so head and body reload independently.
			string fullPath = UIHelper.GetWWWFilePath(bodyPath, filename, ".png");
			if (fullPath == currentBodyFile)
				return;

			currentBodyFile = fullPath;
			UIHelper.LoadTextureInBackground( fullPath, bodyTexture, true );
		}

		//=================================================================================================
		// Common Handlers
		//=================================================================================================

		static void ExitButtonHandler(GameObject go)
		{
			// CurrentScreen equals NextScreen only when no screen change is in progress, so clicks
			// during a transition are ignored.
			if (UIManager.CurrentScreen == UIManager.NextScreen)
			{
				Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("DefaultClosePanel");
				Close();
			}
		}

		static void PauseButtonHandler(GameObject go)
		{
			if (UIManager.CurrentScreen == UIManager.NextScreen)
			{
				PauseMenu.Open();
			}
		}

		static void HelpButtonHandler(GameObject go)
		{
			if (UIManager.CurrentScreen == UIManager.NextScreen)
			{
				HelpScreen.Open();
			}
		}
		//=================================================================================================
		// UI Manager Event Handlers
		//=================================================================================================

		static void UIManager_ScreenOpening(UIManager.Screen next)
		{
			//=======================================================
			// Opening Full screens
			//=======================================================
			if (IsCommonFullScreen(UIManager.NextScreen))
			{
				//Close mainScreen
				if (!open)
				{
					// Runs only on entry from a non-full screen. The test uses
					// UIManager.NextScreen, while the panels are toggled for the passed screen.
					if (!initialized)
						Initialize();
					UIManager.MapDisplayEnabled = false;

					open = true;
				}

				//Trigger states
				EnablePanels(next, true);
			}
			//=======================================================
			// Closing Full screens
			//=======================================================
			else
			{
				// Teardown runs once on leaving. For VictoryDefeat the map display stays off.
				if (open)
				{
					EnablePanels(next, false);
					if(next != UIManager.Screen.VictoryDefeat)
						UIManager.MapDisplayEnabled = true;

					open = false;
				}
			}
		}
		public static void LinkToEvents()
		{
			// Must run before any common screen opens, or the frame panels never switch on.
			UIManager.ScreenOpening += UIManager_ScreenOpening;
		}

		static void EnablePanels(UIManager.Screen next, bool toggle)
		{
			// The notification panel is always hidden here, whether panels are being shown or
			// hidden.
			NGUITools.SetActive(bottomBorderPanel, toggle);
			NGUITools.SetActive(topBorderPanel, toggle);
			NGUITools.SetActive(topLeftPanel, toggle);
			NGUITools.SetActive(topRightPanel, toggle);

			NGUITools.SetActive(backToGamePanel, toggle);
			NGUITools.SetActive(centerEffectsPanel, toggle);
			NGUITools.SetActive(bgPicturePanel, toggle);
			NGUITools.SetActive(notificationPanel, false);


			// These three screens use the character panel instead of the outer background and
			// decorative panels. On screens shorter than 900 pixels, the royal court drops the top
			// border and keeps the top-right corner.
			if (next == UIManager.Screen.Negotiation || next == UIManager.Screen.PlayerSummary || next == UIManager.Screen.RoyalCourt)
			{
				NGUITools.SetActive(backgroundPanel, false);
				ShowDecorativePanel(false);
				NGUITools.SetActive(characterPanel, toggle);

				// When royal court screen maximized, disable topBorderPanel and activate topRightPanel
				if (next == UIManager.Screen.RoyalCourt)
					if (UnityEngine.Screen.height < 900)
				{ // and it's below the minimum vertical res requirement for the panel above the topBorderPanel.
					NGUITools.SetActive(topBorderPanel, false);
					NGUITools.SetActive(topRightPanel, toggle);
				}
			}
			else
			{
				// Every other screen, including the non-common target when closing, shows the
				// outer background and hides any era panel and the character panel.
				NGUITools.SetActive(backgroundPanel, toggle);
				ShowDecorativePanel(toggle);
				if (negotiationBackgroundPanel != null)
					NGUITools.SetActive(negotiationBackgroundPanel, false);
				NGUITools.SetActive(characterPanel, false);
			}

		    if (toggle==false)
		    {
			    // On close, all four era panels are hidden, including ones SetDiplomacyBackground
			    // turned on.
			    NGUITools.SetActive(basicBackgroundPanel, false);
			    NGUITools.SetActive(standardBackgroundPanel, false);
			    NGUITools.SetActive(grandBackgroundPanel, false);
			    NGUITools.SetActive(nomadBackgroundPanel, false);

		    }
		}

		static void ShowDecorativePanel(bool toggle)
		{
			// The decorative panel is shown only when requested and QualityManager.TallScreen is
			// true; otherwise it is hidden.
			if (toggle && QualityManager.TallScreen)
				NGUITools.SetActive(centerDecorativePanel, true);
			else
				NGUITools.SetActive(centerDecorativePanel, false);
		}

		//=================================================================================================
		// Common Functions
		//=================================================================================================
		static void SetFolderPath()
		{
			// Builds the folders as StreamingAssets/Background_Screens/Low_Resolution and
			// StreamingAssets/Diplomacy/Backgrounds/Low_Resolution.
			string streamingAssetsPath = PathConfigManager.StreamingAssetsFolder;

			backgroundPicturePath = Path.Combine(streamingAssetsPath, "Background_Screens");
			backgroundPicturePath = Path.Combine(backgroundPicturePath, "Low_Resolution");

			diplomacyPicturePath = Path.Combine(streamingAssetsPath, "Diplomacy");
			diplomacyPicturePath = Path.Combine(diplomacyPicturePath, "Backgrounds");
			diplomacyPicturePath = Path.Combine(diplomacyPicturePath, "Low_Resolution");
		}

		static void ReturnToPreviousScreen()
		{

			// A one-time screen equal to the current screen is treated as unset. For example,
			// OneTimeNextScreen = Diplomacy while on Negotiation goes to Diplomacy. With it unset,
			// FinalReturnScreen is used, or Game or ScenarioEditor if that is None too.
			if (OneTimeNextScreen == UIManager.CurrentScreen || OneTimeNextScreen == UIManager.Screen.None)
			{
				if (FinalReturnScreen == UIManager.Screen.None)
				{
					if (GameController.InGame)
						UIManager.ChangeScreen(UIManager.Screen.Game);
					else
						UIManager.ChangeScreen(UIManager.Screen.ScenarioEditor);
				}
				else
				{
					UIManager.ChangeScreen(FinalReturnScreen);
				}
			}
			else 
			{
				UIManager.ChangeScreen(OneTimeNextScreen);
			}

			// Cleared on every path, so a one-time target applies to a single return only.
			OneTimeNextScreen = UIManager.Screen.None;

		}

		static bool EscKeyHandler()
		{
			// only close if open. Don't want to close and open other screen when still animating from one to another
			if (open && backToGameButton.gameObject.activeInHierarchy && UIManager.CurrentScreen == UIManager.NextScreen)
			{
				Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("DefaultClosePanel");
				ReturnToPreviousScreen();
				return true;
			}
			return false;
		}
	}

}
