/*
 * Shows and hides the in-game pause panel through static state shared by every call. The first
 * Open builds the panel from a prefab, finds its buttons and attaches click handlers. Each later
 * Open reuses that panel, pushes an escape handler and a dimmer, and sets Save and Load by game
 * phase, network mode and existing save files. ClosePanel undoes each of those steps. Every button
 * handler plays a click sound and closes the panel before opening the next screen.
 */
using System.IO;
using GameObject = UnityEngine.GameObject;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
	public class PauseMenu
	{
		// Prefabs
		private static bool initialized = false;
		private static GameObject pausePanel;
		private static UIButton loadButton;
		private static UIButton saveButton;
		private static UIButton settingsButton;
		private static UIButton quitButton;
		private static UIButton returnButton;

        //interface for HotKeyManager
        private static KeyHandler keyHandler = new KeyHandler();

        /// <summary>
        /// Guards ClosePanel, so the modal key handler pushed in OpenPanel is popped at most once
        /// per open.
        /// </summary>
        public static bool IsOpen { get; private set; }

		//Call this to activate pauseMenu
		public static void Open()
		{
			Sound2D.PlayUI("DefaultOpenPanel");
			
			// initialize pausePanel and children.
			if (!initialized)
			{
				Initialize();
			}

			//display the pausemenu and begin to handle inputs
			OpenPanel();
		}

		public static void Close()
		{
			if (IsOpen)
			{
				ClosePanel();
			}
		}
		
		private static void OpenPanel()
		{
            // The handler pushed here is the one popped in ClosePanel, so every push must be
            // matched by exactly one close.
            InputManager.AddModalKeyHandler(new UIHelper.EscapeKeyHandler(ClosePanel));

            // Clicking the dimmer goes through Close, which does nothing if the panel is already
            // hidden.
            ModalDimmer.Dim(Close);
			NGUITools.SetActive(pausePanel, true);

		    // Outside the player's turn both Save and Load are disabled. In the player's turn Save
		    // is on, and Load depends on the checks below.
		    if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
		    {
                //disable saving when not in player turn
                saveButton.isEnabled = false;
		        loadButton.isEnabled = false;
		    }
		    else
		    {
                // to be safe, make sure the save button is enabled
                saveButton.isEnabled = true;

                //load button shouldn't be enabled in LAN mode
                if (GameController.MultiplayerType == GameController.GameType.LAN)
                {
                    loadButton.isEnabled = false;
                }
                else //only enable the load button if there are load files available
                {
                    // Only files with the oesave extension count, so an empty save folder leaves
                    // Load disabled.
                    bool enableLoadButton = Directory.GetFiles(PathConfigManager.SaveGameFolder, "*.oesave").Length > 0;
                    loadButton.isEnabled = enableLoadButton;
                }
		    }


            // Set before the help screen is closed, once the buttons reflect the current phase.
            IsOpen = true;

            //also close the help screen if it is open
			if (HelpScreen.IsOpen)
				HelpScreen.Close();
		}

		private static void ClosePanel()
		{
            if (!IsOpen)
                return;

            // Undo in reverse of OpenPanel: pop the key handler, remove the dimmer, then hide the
            // panel.
            InputManager.PopModalKeyHandler();
            ModalDimmer.UnDim();

		    NGUITools.SetActive(pausePanel, false);
		    IsOpen = false;

            //reset the save button
            saveButton.isEnabled = GameController.CurrentPhase == GameController.GamePhase.PlayerTurn;
		}

		
				
		private static void Initialize()
		{
			LoadPrefabPanels();
			AddEventHandlers();
			
			initialized = true;
		}
		
		
		private static void LoadPrefabPanels()
		{
			const string prefabPath = "UI/Panels/UI_PauseMenu/Panel_PauseMenu";
			
			pausePanel = CreateHUD.LoadAndAttachPanel(prefabPath, CreateHUD.anchor_CC);
			pausePanel.GetComponent<UIPanel>().depth = 189;
			
			// Buttons are found by the names of child objects in the prefab, so renaming a child
			// there breaks the lookup.
			loadButton = ObjectHelper.GetComponentInChild<UIButton>(pausePanel, "Image Button Load", true);
			saveButton = ObjectHelper.GetComponentInChild<UIButton>(pausePanel, "Image Button Save", true);
			settingsButton = ObjectHelper.GetComponentInChild<UIButton>(pausePanel, "Image Button Settings", true);
			quitButton = ObjectHelper.GetComponentInChild<UIButton>(pausePanel, "Image Button Quit", true);
			returnButton = ObjectHelper.GetComponentInChild<UIButton>(pausePanel, "Image Button ContinueGame", true);

            UILabel titleLabel = ObjectHelper.GetComponentInChild<UILabel>(pausePanel, "Label Title", true);
            // Labels are translated once, during initialization, and are not refreshed on later
            // opens.
            titleLabel.text = TextManager.Translate("PM Paused");

            ObjectHelper.GetComponentInChild<UILabel>(loadButton.gameObject, "Label Load", false).text =  TextManager.Translate("PM Load");
            ObjectHelper.GetComponentInChild<UILabel>(saveButton.gameObject, "Label Save", false).text =  TextManager.Translate("PM Save");
            ObjectHelper.GetComponentInChild<UILabel>(settingsButton.gameObject, "Label Settings", false).text =  TextManager.Translate("PM Settings");
            ObjectHelper.GetComponentInChild<UILabel>(quitButton.gameObject, "Label Quit", false).text =  TextManager.Translate("PM Quit");
            ObjectHelper.GetComponentInChild<UILabel>(returnButton.gameObject, "Label ContinueGame", false).text =  TextManager.Translate("PM Continue");

        }
		
		private static void AddEventHandlers()
		{
			// Subscribed only once because Initialize runs once, and a second run would fire each
			// handler twice.
			EventListenerEx.Get( loadButton.gameObject).onClick += LoadButtonHandler;
			EventListenerEx.Get( saveButton.gameObject).onClick += SaveButtonHandler;
			EventListenerEx.Get( settingsButton.gameObject).onClick += SettingsButtonHandler;
			EventListenerEx.Get( quitButton.gameObject).onClick += QuitButtonHandler;
			EventListenerEx.Get( returnButton.gameObject).onClick += ContinueButtonHandler;
		}
		
		// When Load button is clicked, call OpenForLoad.
		// When file is selected, call LoadGameCallBack.
		private static void LoadButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");

			// Closing first pops this panel's key handler and removes the dimmer before the file
			// picker opens.
			ClosePanel();
            FileSelectionPanel.OpenForLoad(PathConfigManager.SaveGameFolder, "oesave", UIManager.LoadGameCallBack);
		}

	    // When Save button is clicked, open the file picker and save.
		private static void SaveButtonHandler(GameObject go)
	    {
            Sound2D.PlayUI("DefaultButton");
            ClosePanel();
            
            SaveHelper.OpenFilePickerAndSave();
	    }
		
		
		// When Settings button is clicked, open Settings panel.
		private static void SettingsButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");

			ClosePanel();
            SettingsScreen.OpenFromGame();
		}
		
		private static void QuitButtonHandler(GameObject go)
		{
		    Sound2D.PlayUI("DefaultButton");

		    ClosePanel();

            string confirmQuestion_title = TextManager.Translate("UI Confirm Quit Game Title");
            string confirmQuestion_msg = TextManager.Translate("UI Confirm Quit Game Msg");
            // The panel is already closed, so answering No returns to the game with no menu shown.
            ConfirmationBox.OpenSmallYesNo(confirmQuestion_title, confirmQuestion_msg, QuitConfirmationHandler);
		}

	    private static void ContinueButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");

			ClosePanel();
		}

	    private static void QuitConfirmationHandler(bool quit)
	    {
	        if (quit)
	        {
	            // In a LAN game the network helper is told about the quit before the forced return
	            // to the main menu.
	            if (GameController.MultiplayerType == GameController.GameType.LAN)
	            {
	                NetworkGameHelper.OnPlayerQuitGame();
	            }

	            UIActions.ForceQuitToMainMenu(true);
	        }
	    }

        /// <summary>
        /// Handles hot keys for the pause menu by closing the panel when the PauseMenu command
        /// arrives.
        /// </summary>
        private class KeyHandler : InputManager.IHotKeyConsumer
        {

            /// <summary>
            /// Returns true only for the PauseMenu command, which marks it as consumed, and false
            /// for every other command. It reacts whatever the value of down.
            /// </summary>
            public bool OnKey(HotKey.HotKeyCommand command, bool down)
            {
                if (command == HotKey.HotKeyCommand.PauseMenu)
                {
                    Sound2D.PlayUI("DefaultClosePanel");
                    PauseMenu.ClosePanel();
                    return true;
                }
                return false;
            }

        }
		
	}
}
