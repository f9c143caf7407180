using System;
using System.Collections.Generic;
using System.Text;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using static Irrelevant.Assets.Scripts.CoreGame.Players.Orders;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Component=UnityEngine.Component;
using Object=UnityEngine.Object;
using Random=UnityEngine.Random;

namespace Irrelevant.Assets.Scripts.UI.City {
	
static class CityCommon
{
	enum LabourUse { Farming, Herding, Building, Military, Unemployed, Num };
	public enum Mode { MapModification, Recruitment, Building, Details, None }

	private static bool initialized = false;

	// gameobject vars
	private static GameObject exitButtonPanel;
	private static GameObject infoPanel;
	private static GameObject namePanel;
	private static GameObject centerDecorativePanel;

	// control vars
	private static UILabel settlementName;
	private static UIButton setLeftButton;
	private static UIButton setRightButton;
	private static UIButton disbandButton;
	private static UIButton automanageLeft;
	private static UIButton automanageRight;
	private static UIButton hordeToTownButton;
	private static UILabel populationLabel;
	private static UILabel growthLabel;
	private static UILabel foodLabel;
	private static UILabel moneyLabel;
	private static UILabel peasantUnrestLabel;
	private static UILabel nobleUnrestLabel;
	private static UILabel siegeTurnsLabel;
	private static UILabel animalsLabel;
	private static UILabel automanageLabel;
	private static UISprite capitalIconLeft;
	private static UISprite capitalIconRight;
	private static GameObject labourAreaCollider;
	private static UIButton recruitButton;
	private static UIButton constructButton;
	private static UIButton moneyButton;
	private static UIButton foodButton;
	private static UIButton populationButton;
	private static UIButton growthButton;
	private static UIButton nobleUnrestButton;
	private static UIButton peasantUnrestButton;
	
	private static List<UISprite> laborUseSprites = new List<UISprite>(100);

	// specific state
	private static float originalSetLeftX;
	private static float originalSetRightX;
	private static float originalNameWidth;
	private static Settlement SettlementFirstOpened;
	private static Vector3 OpeningCameraPos;
	private static Vector3 OpeningCameraAngles;
	private static string originalSettlementName;
	private static HotKeyAdaptor hkAdaptor;
	private static UIManager.Screen returnScreen;

	#region Accessors
	public static Settlement CurrentSettlement { get; set; }
	public static Mode CurrentMode { get; private set; }
	#endregion

	#region Initialisation
	public static void Start() {
		if ( initialized ) return;

		LoadPanelPrefabs();
		LinkToEvents();

		CurrentMode = Mode.None;

		Recruitment.Start();
		InternalBuildings.Start();
		ImprovementTerrain.Start();
		DetailsPanel.Start();
		
		CapturedCityActionPanel.Start();
		
		InputManager.RegisterForHotKeyEvents(new UIHelper.ConditionalEscapeKeyHandler(EscKeyHandler), 50);
		hkAdaptor = new HotKeyAdaptor();

		initialized = true;
	}

	class HotKeyAdaptor : InputManager.IHotKeyConsumer {
		public HotKeyAdaptor() {
			InputManager.RegisterForHotKeyEvents(this, 50);
		}
		public bool OnKey(HotKey.HotKeyCommand command, bool down) {
			// Ignore the hotkey if it is out of date and we have already moved to another settlement screen
			if (CurrentSettlement == null)
				return false;
			if (UIManager.CurrentScreen != UIManager.Screen.Settlement || UIManager.NextScreen != UIManager.Screen.Settlement)
				return false;
			else if ( GameController.InGame ) {
				if ( GameController.CurrentPhase != GameController.GamePhase.PlayerTurn ) return false;
				if ( !PlayerSettings.Instance.AllowMoveAll && CurrentSettlement.Owner != GameController.CurrentPlayer ) return false;
			}

			bool handled = false;
			switch ( command ) {
				case HotKey.HotKeyCommand.Recruit:
					Sound2D.PlayUI("DefaultOpenPanel");
					SwitchMode(Mode.Recruitment);
					handled = true;
					break;

				case HotKey.HotKeyCommand.Construct:
					Sound2D.PlayUI("DefaultOpenPanel");
					SwitchMode(Mode.Building);
					handled = true;
					break;

				case HotKey.HotKeyCommand.PauseMenu: // Escape
					// We can't do this here as we need to handle the escape key WHEN it is up
					// otherwise the keyup event is still received when we come back in here to the settlement
					// screen, which then triggers anything else we might have opened up which was unluckily registered
					// to listen to the HotKeyCommand.PauseMenu key (such as the pause panel)
					// This is now delegated to the hotkey listener EscKeyHandler()
					break;

				case HotKey.HotKeyCommand.PreviousItem:
					if ( setLeftButton.isEnabled ) {
						GotoPreviousSettlement();
						handled = true;
					}
					break;

				case HotKey.HotKeyCommand.NextItem:
					if ( setRightButton.isEnabled ) {
						GotoNextSettlement();
						handled = true;
					}
					break;

				case HotKey.HotKeyCommand.UnitDisband:
					if ( CurrentMode == Mode.MapModification ) {
						handled = ImprovementTerrain.AttemptToDeleteImprovementAtCursor(false);
					}
					break;
			}

			return handled;
		}
	}

	#region calls from Maction

	public static void ClearForNewGame() {
		CurrentSettlement = null;

		CurrentMode = Mode.None;
		ImprovementTerrain.ClearForNewGame();
	}
	#endregion

	#endregion

	#region Module specific functions

	#region Opening the screen for a settlement
	public static void OpenForSettlement(Settlement set) {
		OpenForSettlement(set, true);
	}

	public static void OpenForSettlement(Settlement set, bool forceRecenter) {
		if ( UIManager.CurrentScreen != UIManager.Screen.Settlement )
			returnScreen = UIManager.CurrentScreen;

		// remember where the camera was, so we can return there when the screen closes
		if ( UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.ScenarioEditor ) {
			SettlementFirstOpened = set;
			OpeningCameraPos = CameraController.Instance.transform.position;
			OpeningCameraAngles = CameraController.Instance.transform.eulerAngles;
		}

		Settlement previous = CurrentSettlement;
		CurrentSettlement = set;
		originalSettlementName = set.Name;
		settlementName.GetComponent<UIInput>().value = set.Name;
		settlementName.GetComponent<UIInput>().defaultText = set.Name;

		if ( CurrentMode == Mode.None || UIManager.CurrentScreen != UIManager.Screen.Settlement )
			CurrentMode = Mode.MapModification;

		if ( UIManager.CurrentScreen == UIManager.Screen.Settlement )
			UIHelper.ShowSettlementTabAndBanner(previous, true);

		if ( UIManager.CurrentScreen == UIManager.Screen.Settlement && previous.Square.Distance(set.Square) < 30 ) {
			ScrollToSettlement(!forceRecenter);
		} else {
			UIManager.ChangeScreen(UIManager.Screen.Settlement);
		}

		if ( set.Owner == GameController.CurrentPlayer )
			TriggerHelper.OpenOwnSettlement(set);
	}
	#endregion

	#region Update (huge mess of code with a single aim - update the on screen panel with current settlement state)
	public static void UpdateDetails() {
		Settlement s = CurrentSettlement;

		settlementName.text = s.Name;
		UpdateLeftRightButtons();
		populationLabel.text = s.PopManager.TotalPopulation.ToString();
		growthLabel.text = s.PopManager.GetProjectedGrowthRate().ToString("P1");
		foodLabel.text = s.PopManager.GetProjectedFoodProduction(true).ToString("F2");
		int moneyIncome = s.GetTotalIncome(false);
		moneyLabel.text = moneyIncome.ToString();
		float natives = s.Unrest.NobleUnrest / 100f;
		float peasants = s.Unrest.PeasantUnrest / 100f;
		peasantUnrestLabel.text = peasants.ToString("P0");
		nobleUnrestLabel.text = natives.ToString("P0");
		capitalIconLeft.enabled = s.Owner.Capital == s;
		capitalIconRight.enabled = s.Owner.Capital == s;

		siegeTurnsLabel.text = s.PopManager.FoodStored.ToString();
		animalsLabel.text = s.PopManager.Flocks.ToString();

		UpdateLaborUseSprites();

		if ( CurrentSettlement.IsHordeSettlement ) {
			NGUITools.SetActive(hordeToTownButton.gameObject, true);
			NGUITools.SetActive(disbandButton.gameObject, false);
			var bch = disbandButton.GetComponent<ButtonColorHelper>();
			bch.SetColors(CanConvertHordeToTown());
		} else {
			NGUITools.SetActive(hordeToTownButton.gameObject, false);
			NGUITools.SetActive(disbandButton.gameObject, true);
			var bch = disbandButton.GetComponent<ButtonColorHelper>();
			bch.SetColors(CanDisbandSettlement());
		}

		ListDisplay.UpdateSettlement(s);

		s.UpdateUnrestDisplay();
		CreateHUD.UpdateMoneyDisplay(s.Owner);
	}

	public static void UpdateSettlementAfterLaborChange() {
		Settlement s = CurrentSettlement;
		s.PopManager.AllocateLabour();
		s.Unrest.UpdateForFood();
		s.Unrest.UpdateForLabour();
	}
	#endregion

	#region Callbacks from the function objects that might be in our current mode
	internal static void NameChangeCallback(string newName) {
		if ( newName.Trim().Length == 0 )
			newName = originalSettlementName;

		if ( newName != originalSettlementName ) {
			newName = BackEndManager.GetCensoredText(newName);
			if ( GameController.InGame ) {
				Orders.OrderRenameCity(CurrentSettlement, newName);
			} else {
				CurrentSettlement.Name = newName;
				Scenario.Current.AddSettlement(CurrentSettlement.Owner, CurrentSettlement.Square, CurrentSettlement);
				ScenarioEditor.NoteDataChanged();
			}
			ListDisplay.UpdateSettlement(CurrentSettlement);
		}
	}
	#endregion	
	#region Things which should go into an AddControls chunk somewhere

	internal static void SetAsCloseCenterPanelButton(UIButton eb) {
		EventListenerEx.Get(eb.gameObject).onClick += PanelCloseButtonHandler;

	}

	#endregion

	#endregion

	#region Private functions

	#region functions called on the buttons
	internal static void ChangeAutoManage(bool incValue) {
		Settlement s = CurrentSettlement;
		AutoManageSetting setting = s.AutoManagement;
		if ( incValue == false ) {
			// decrement
			if ( setting == AutoManageSetting.None ) setting = AutoManageSetting.Culture;
			else setting--;
		} else {
			// increment
			setting++;
			if ( setting == AutoManageSetting.Num ) setting = AutoManageSetting.None;
		}
		Orders.OrderCityAutomanage(s, setting);

		SetAutoManageLabel();
	}


	#endregion

	#region Module mechanics
	/// <summary>
	/// A master function, which contains precise instructions to load the relevant prefab from its bundle, attach it
	/// to the correct anchor, and then set its position to be in the middle
	/// </summary>
	static void LoadPanelPrefabs() {
		string pathName = "UI/Panels/UI_Settlement_Management/Panel_RightBacktoGame";
		exitButtonPanel = CreateHUD.LoadAndAttachPanel(pathName, CreateHUD.anchor_BR);

		pathName = "UI/Panels/UI_Settlement_Management/Panel_TopSettlementStats";
		namePanel = CreateHUD.LoadAndAttachPanel(pathName, CreateHUD.anchor_TC);

		pathName = "UI/Panels/UI_Settlement_Management/Panel_BottomSettlementInfo";
		infoPanel = CreateHUD.LoadAndAttachPanel(pathName, CreateHUD.anchor_BC);

		pathName = "UI/Panels/UI_Settlement_Management/Panel_CenterDecorativePanel";
		centerDecorativePanel = CreateHUD.LoadAndAttachPanel(pathName, CreateHUD.anchor_CC);

		FindComponents();
		LinkupControls();
		AddTooltips();
	}

	/// <summary>
	/// Sets the aspects of the UI on or off
	/// </summary>
	/// <param name="toggle">true to show, false to hide</param>
	private static void EnablePanels(bool toggle) {
		NGUITools.SetActive(exitButtonPanel, toggle);
		NGUITools.SetActive(infoPanel, toggle);
		NGUITools.SetActive(namePanel, toggle);
		if ( toggle == false ) NGUITools.SetActive(centerDecorativePanel, false);
	}

	/// <summary>
	/// Sets up a series of references to UI elements, using ObjectHelper (which is based on the unity GameObject.Find based
	/// functions in ways that make it more uniform to use)
	/// </summary>
	private static void FindComponents() {
		GameObject temp = ObjectHelper.GetChildByName(namePanel, "Label SettlementName", true);
		settlementName = temp.GetComponent<UILabel>();
		setLeftButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Image Button SettlementLeft", true); // UI/SettlementScreen/TabPanel/Image Button SetLeft
		setRightButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Image Button SettlementRight", true);

		recruitButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Recruitment", true);
		constructButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Construction", true);

		moneyButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Money", true);
		foodButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Food", true);
		populationButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Population", true);
		growthButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Growth", true);
		nobleUnrestButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button NobleUnrest", true);
		peasantUnrestButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button PeasantUnrest", true);

		originalSetLeftX = setLeftButton.transform.localPosition.x;
		originalSetRightX = setRightButton.transform.localPosition.x;
		originalNameWidth = settlementName.width;

		// UI/SettlementScreen/SettlementInfo/Image Button Relocate
		disbandButton = ObjectHelper.GetComponentInChild<UIButton>(infoPanel, "Image Button Relocate", true);
		var bch = disbandButton.gameObject.AddComponent<ButtonColorHelper>();
		bch.GrabColors();

		// UI/SettlementScreen/SettlementInfo/Image Button ManageLeft
		automanageLeft = ObjectHelper.GetComponentInChild<UIButton>(infoPanel, "Image Button ManageLeft", true);
		automanageRight = ObjectHelper.GetComponentInChild<UIButton>(infoPanel, "Image Button ManageRight", true);
		hordeToTownButton = ObjectHelper.GetComponentInChild<UIButton>(infoPanel, "Image Button Horde To Town", true);
		var bch2 = hordeToTownButton.gameObject.AddComponent<ButtonColorHelper>();
		bch2.GrabColors();

		populationLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Population", true);
		growthLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Growth", true);
		foodLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Food", true);
		moneyLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Money", true);
		peasantUnrestLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Happiness", true);
		nobleUnrestLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Loyalty", true);

		siegeTurnsLabel = ObjectHelper.GetComponentInChild<UILabel>(infoPanel, "Label Siege", true);
		animalsLabel = ObjectHelper.GetComponentInChild<UILabel>(infoPanel, "Label Animals", true);
		automanageLabel = ObjectHelper.GetComponentInChild<UILabel>(infoPanel, "Label Management", true);

		// UI/SettlementScreen/NamePanel/Sprite (CapitalCity) Left/Right
		capitalIconLeft = ObjectHelper.GetComponentInChild<UISprite>(namePanel, "Sprite (CapitalCity) Left", true);
		capitalIconRight = ObjectHelper.GetComponentInChild<UISprite>(namePanel, "Sprite (CapitalCity) Right", true);

		GetLabourUseSprites();
		labourAreaCollider = ObjectHelper.GetChildByName(infoPanel, "Dummy_Farming_Collider", true);
	}

	// get out the labour use sprites in a sorted list
	private static void GetLabourUseSprites() {
		var sprites = infoPanel.GetComponentsInChildren<UISprite>(true);
		foreach ( var sprite in sprites ) {
			if ( sprite.name == "Sprite (Farming Counter)" ) {
				laborUseSprites.Add(sprite);
			}
		}

		laborUseSprites.Sort(((a, b) => {
			if ( a.transform.localPosition.x < b.transform.localPosition.x - 1 ) return -1;
			if ( a.transform.localPosition.x > b.transform.localPosition.x + 1 ) return 1;
			if ( a.transform.localPosition.y < b.transform.localPosition.y ) return -1;
			return 1;
		}));
	}

	/// <summary>
	/// more specialised version of the FindComponents function, this one is concerned primarily with adding elements which were not setup at design time into 
	/// the prefabs, it also helps us to be _really_ organised in how we go about adding our functions to the specific UI items, so that future requirements
	/// for functions on existing buttons are not mistakenly added as a new function which overrides the old one ;-)
	/// </summary>
	private static void LinkupControls() {
#region Panel 1: the 'exit' panel
		// first up, we take care of our function to close the settlement screen
		GameObject tick =  ObjectHelper.GetChildByName(exitButtonPanel, "Image Button Tick", true);
		if ( tick != null )
			EventListenerEx.Get(tick).onClick += ExitButtonHandler;
		else {
#if UNITY_EDITOR
			Debug.LogWarning("Could not find the 'exit' button on the loaded prefab, settlement screen not closable");
#endif
		}
#endregion

#region Panel 2: the 'name' panel
		// now for the SettlementName button with onClick function
		EventListenerEx.Get(setLeftButton.gameObject).onClick += SetLeftButtonHandler;
		EventListenerEx.Get(setRightButton.gameObject).onClick += SetRightButtonHandler;
		UIInput input = settlementName.GetComponent<UIInput>();
		input.label = settlementName;
		var nameListener = settlementName.GetComponent<NameChangeListener>();
		nameListener.input = input;

		// mode buttons
		EventListenerEx.Get(constructButton.gameObject).onClick += ModeButtonHandler;
		EventListenerEx.Get(recruitButton.gameObject).onClick += ModeButtonHandler;
		EventListenerEx.Get(moneyButton.gameObject).onClick += ModeButtonHandler;
		EventListenerEx.Get(foodButton.gameObject).onClick += ModeButtonHandler;
		EventListenerEx.Get(populationButton.gameObject).onClick += ModeButtonHandler;
		EventListenerEx.Get(growthButton.gameObject).onClick += ModeButtonHandler;
		EventListenerEx.Get(nobleUnrestButton.gameObject).onClick += ModeButtonHandler;
		EventListenerEx.Get(peasantUnrestButton.gameObject).onClick += ModeButtonHandler;

		// handle sliding backwards and forwards with the panel 1 slider
		CommonHandlers.AddClickHandler(exitButtonPanel, "Image Button Tab Right", CommonHandlers.PanelSliderClicked);

#endregion

#region Panel 3: the info(bottom) panel

		// automanagement buttons on the info panel		
		EventListenerEx.Get(automanageLeft.gameObject).onClick += AutoManageButtonHandler;
		EventListenerEx.Get(automanageRight.gameObject).onClick += AutoManageButtonHandler;

		// note, these are selectable in all  modes
		EventListenerEx.Get(labourAreaCollider).onClick += ModeButtonHandler;

		// relocate button handler
		EventListenerEx.Get(disbandButton.gameObject).onClick += DisbandButtonHandler;

		// turn horde to town button
		EventListenerEx.Get(hordeToTownButton.gameObject).onClick += HordeToTownButtonHandler;
#endregion
	}

	/// <summary>
	/// Attaches the various tooltips to their respective items
	/// </summary>
	private static void AddTooltips() {

#region Panel 2 tooltips - the name panel
		setLeftButton.gameObject.AddSimpleToolTipToObjectWithHK("TT Previous Settlement", "HPText Keyname Comma and Period");
		setRightButton.gameObject.AddSimpleToolTipToObjectWithHK("TT Next Settlement", "HPText Keyname Comma and Period");

      
		settlementName.gameObject.AddSimpleToolTipToObject("TT Change Name");

      exitButtonPanel.AddHKToolTipToChild("Image Button Tick", "TT Return to Map", "HPText Keyname Esc");

		recruitButton.gameObject.AddSimpleToolTipToObjectWithHK("TT Recruitment", "HPText KeyName R");
		constructButton.gameObject.AddSimpleToolTipToObjectWithHK("TT City Buildings", "HPText KeyName B");

		UIEventListener.Get(disbandButton.gameObject).onTooltip += DisbandButtonTTHandler;
		UIEventListener.Get(hordeToTownButton.gameObject).onTooltip += HordeToTownButtonTTHandler;

		// automanage mechanic tooltips
		automanageLeft.gameObject.AddSimpleToolTipToObject("TT Settlement Change Auto Manage");
		automanageRight.gameObject.AddSimpleToolTipToObject("TT Settlement Change Auto Manage");

		// labels
		populationLabel.AddSimpleToolTipToLabel("TT Settlement Population");
		growthLabel.AddSimpleToolTipToLabel("TT Settlement Growth");
		foodLabel.AddSimpleToolTipToLabel("TT Settlement Food");
		moneyLabel.AddSimpleToolTipToLabel("TT Settlement Income");
		peasantUnrestLabel.AddSimpleToolTipToLabel("TT Settlement Unrest Peasants");
		nobleUnrestLabel.AddSimpleToolTipToLabel("TT Settlement Unrest Nobles");

		animalsLabel.AddSimpleToolTipToLabel("TT Settlement Flocks");

		UIEventListener.Get(siegeTurnsLabel.gameObject).onTooltip += SiegeTurnsTTHandler;
		UIEventListener.Get(automanageLabel.gameObject).onTooltip += AutomanageTTHandler;
			
		// NOTE: The capital icons dont have any tooltips

		// buttons which access the detailsPanel
		moneyButton.gameObject.AddSimpleToolTipToObject("TT Money Details Button");
		growthButton.gameObject.AddSimpleToolTipToObject("TT Growth Details Button");
		foodButton.gameObject.AddSimpleToolTipToObject("TT Food Details Button");
		populationButton.gameObject.AddSimpleToolTipToObject("TT Population Details Button");
		nobleUnrestButton.gameObject.AddSimpleToolTipToObject("TT Noble Unrest Details Button");
		peasantUnrestButton.gameObject.AddSimpleToolTipToObject("TT Peasant Unrest Details Button");

#endregion

#region Panel 3 tooltips - info panel
		EventListenerEx.Get(labourAreaCollider).onTooltip += LabourIconsTTHandler;
#endregion

#region Panel1 tooltips
		OETooltip.AddTooltipHandler(exitButtonPanel, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);
#endregion
	}
	#endregion

	#region Processing functions



	private static void UpdateLeftRightButtons() {
		int numSettlements = 0;
		foreach ( Settlement potEntry in Settlement.Settlements ) {
			if ( potEntry.Owner == CurrentSettlement.Owner ) numSettlements++;
		}

		NGUIUtils.SetButtonState(setLeftButton, numSettlements > 1);
		NGUIUtils.SetButtonState(setRightButton, numSettlements > 1);

		int newNameWidth = settlementName.width;
		if ( newNameWidth > originalNameWidth ) {
			float widthDelta = (newNameWidth - originalNameWidth) * .5f;
			setLeftButton.gameObject.SetLocalX(originalSetLeftX - widthDelta);
			setRightButton.gameObject.SetLocalX(originalSetRightX + widthDelta);
		} else {
			setLeftButton.gameObject.SetLocalX(originalSetLeftX);
			setRightButton.gameObject.SetLocalX(originalSetRightX);
		}
	}
	#endregion

	#region Slotting into events
	/// <summary>
	/// Takes our Settlement module and plugs its functions into various events in the base code, keeping us apprised of
	/// their success and giving us the chance to update our variables, panels, etc in response to game events.
	/// </summary>
	private static void LinkToEvents() {
		UIManager.ScreenOpening += UIManager_ScreenOpening;
		UIManager.ScreenOpened += UIManager_ScreenOpened;
	}

	private static void UIManager_ScreenOpening(UIManager.Screen next) {
		if ( next == UIManager.Screen.Settlement ) {
			EnablePanels(true);
			// do all the initial messing about to allow us to have visibility of the relevant bits of either menu screen or the map.
			SetDisplayForSettlement();
			CameraController.Instance.SetSettlementMode(CurrentSettlement.Square, true, false);
		} else {
			EnablePanels(false);
			ExitMode(CurrentMode);
		}

		if ( CameraController.Instance != null && CameraController.Instance.CurrentMode == CameraController.CameraMode.Settlement && next != UIManager.Screen.Settlement ) {
			CameraController.Instance.SetNormalMode();

			if ( CurrentSettlement == SettlementFirstOpened ) {
				CameraController.Instance.MoveInstant(OpeningCameraPos, OpeningCameraAngles);
			} else if ( PlayerSettings.Instance.KeepHeightOnZoon ) {
				float oldHeight = OpeningCameraPos.y;
				if ( SMap.Current.OnMap(OpeningCameraPos) )
					oldHeight -= HeightMapManager.GetApparentHeightAtPoint(OpeningCameraPos);
				else
					oldHeight -= HeightMapManager.DefaultLandLevel;
				CameraController.Instance.LookAtFromHeight(CurrentSettlement.WorldPos, Vector3.forward, oldHeight, true);
			} else {
				CameraController.Instance.LookAt(CurrentSettlement.WorldPos, CameraController.Instance.gameObject.transform.forward, 400.0f, false);
			}
		}
	}

	private static void UIManager_ScreenOpened(UIManager.Screen next) {
		if ( next == UIManager.Screen.Settlement ) {
			MarkerManager.HideAllHexMarkers();
		}
	}

	#endregion
	#endregion

	#region Callback functions

	#region exit panel callbacks
	private static void ExitButtonHandler(GameObject go) {
		if ( UIManager.CurrentScreen == UIManager.Screen.Settlement ) {
			Sound2D.PlayUI("CloseSettlementScreen");
			CloseScreen();
		}
	}
	#endregion

	#region info panel callbacks
	#endregion
	#region name panel callbacks

	#endregion

	// Helper function to close this settlement screen
	private static void CloseScreen() {
		if ( GameController.InGame ) {
			UIManager.ChangeScreen(UIManager.Screen.Game); // now we go back to the map
		} else {
			UIManager.ChangeScreen(UIManager.Screen.ScenarioEditor);
		}

		// hide panels after screen change so we don't need to keep track of whether the screen is currently up or down
		LeaderDisplay.Close();
		CreateHUD.ShowStatsDisplay(true);
		UIHelper.ShowAllFieldStackBanners(!UIManager.BannersHidden);
		UIHelper.ShowSettlementTabAndBanner(CurrentSettlement, !UIManager.BannersHidden);
		ListDisplay.SelectSettlement(null);
		ListDisplay.UpdateStacks();
		if ( GameController.InGame == false ) {
			ObjectEditor.FinishSettlementEdit(CurrentSettlement);
		}
	}

#region hotkey handlers
	private static bool EscKeyHandler() {
		if ( UIManager.CurrentScreen == UIManager.Screen.Settlement && UIManager.CurrentScreen == UIManager.NextScreen ) {
			if ( CurrentMode == Mode.MapModification || CurrentMode == Mode.None ) {
				Sound2D.PlayUI("DefaultClosePanel");
				CloseScreen();
			} else {
				Sound2D.PlayUI("DefaultClosePanel");
				SwitchMode( Mode.MapModification );
			}
			return true; // so we get first chance over the captured settlement message box
		} else {
			return false;
		}
	}
#endregion
	
	#region bottom panel handlers
	private static void ModeButtonHandler(GameObject go)
	{
		Mode newMode = Mode.None;
		DetailsPanel.DetailSet set = DetailsPanel.DetailSet.Money;

		var widget = go.GetComponent<UIButton>();
		if ( widget == recruitButton ) {
			newMode = Mode.Recruitment;
		} else if ( widget == constructButton ) {
			newMode = Mode.Building;
		} else if ( widget == moneyButton ) {
			newMode = Mode.Details;
			set = DetailsPanel.DetailSet.Money;
		} else if ( widget == foodButton ) {
			newMode = Mode.Details;
			set = DetailsPanel.DetailSet.Food;
		} else if (widget == populationButton || go == labourAreaCollider ) {
			newMode = Mode.Details;
			set = DetailsPanel.DetailSet.Population;
		} else if ( widget == growthButton ) {
			newMode = Mode.Details;
			set = DetailsPanel.DetailSet.Population;
		} else if ( widget == nobleUnrestButton ) {
			newMode = Mode.Details;
			set = DetailsPanel.DetailSet.NobleUnrest;
		} else if ( widget == peasantUnrestButton ) {
			newMode = Mode.Details;
			set = DetailsPanel.DetailSet.PeasantUnrest;
		}
		if ( newMode == Mode.None ||
			(CurrentMode == newMode && newMode != Mode.Details) )
			return;

		Sound2D.PlayUI("DefaultOpenPanel");
		SwitchMode(newMode);
		if ( newMode == Mode.Details ) DetailsPanel.SetPageAndSection(set);
	}

	/// <summary>
	/// / Event Helper - Right Button - change settlements
	/// </summary>
	private static void SetRightButtonHandler(GameObject go) {
		GotoNextSettlement();
	}

	private static void GotoNextSettlement() {
			List<Settlement> settlements = Settlement.Settlements;
			int current = settlements.IndexOf(CurrentSettlement);
			Settlement newSettlement = null;
			for ( int i = current + 1; i < settlements.Count; i++ ) {
				if ( settlements[i].Owner == CurrentSettlement.Owner ) {
					newSettlement = settlements[i];
					break;
				}
			}
			if ( newSettlement == null ) {
				for ( int i = 0; i < current; i++ ) {
					if ( settlements[i].Owner == CurrentSettlement.Owner ) {
						newSettlement = settlements[i];
						break;
					}
				}
			}
			if ( newSettlement != null ) {
				Sound2D.PlayUI("DefaultOpenPanel");
				OpenForSettlement(newSettlement);
			}
	}



	/// <summary>
	/// / Event Helper - Left Button - change settlements
	/// </summary>
	private static void SetLeftButtonHandler(GameObject go) {
		GotoPreviousSettlement();
	}

	private static void GotoPreviousSettlement() {
			List<Settlement> settlements = Settlement.Settlements;
			int current = settlements.IndexOf(CurrentSettlement);
			Settlement newSettlement = null;
			for ( int i = current - 1 ; i >= 0 ; i-- ) {
				if ( settlements[i].Owner == CurrentSettlement.Owner ) {
					newSettlement = settlements[i];
					break;
				}
			}
			if ( newSettlement == null ) {
				for ( int i = settlements.Count - 1; i > current; i-- ) {
					if ( settlements[i].Owner == CurrentSettlement.Owner ) {
						newSettlement = settlements[i];
						break;
					}
				}
			}
			if ( newSettlement != null ) {
				Sound2D.PlayUI("DefaultOpenPanel");
				OpenForSettlement(newSettlement);
			}
	}

	private static void AutoManageButtonHandler(GameObject go) {
		Sound2D.PlayUI("DefaultButton");
		if(go == automanageLeft.gameObject)
			ChangeAutoManage(false);
		else
			ChangeAutoManage(true);
	}

	private static void AutomanageTTHandler(GameObject go, bool show) {
		if ( show == false ) {
			OETooltip.Hide();
		} else {
			string text;
			switch ( CurrentSettlement.AutoManagement ) {
				case AutoManageSetting.None:
					text = "TT AM None";
					break;
				case AutoManageSetting.Culture:
					text = "TT AM Culture";
					break;
				case AutoManageSetting.Defense:
					text = "TT AM Defense";
					break;
				case AutoManageSetting.Growth:
					text = "TT AM Growth";
					break;
				case AutoManageSetting.Income:
					text = "TT AM Income";
					break;
				case AutoManageSetting.Military:
					text = "TT AM Military";
					break;
				default:
					text = "Unknown";
					break;
			}
			text = TextManager.Translate(text);
			if ( CurrentSettlement.AutoManagement != AutoManageSetting.None ) {
				text = text + "\n\n" + TextManager.Translate("TT AM Generic Text");
			}
			OETooltip.ShowText(text);
		}
	}

	private static void SiegeTurnsTTHandler(GameObject go, bool show) {
		if ( show == false ) {
			OETooltip.Hide();
		} else {
			string text = TextManager.Translate("TT Settlement Stored Food");
			if ( CurrentSettlement.PopManager.FoodStored > 0 && CurrentSettlement.PopManager.FoodNeeded > 0 ) {
				float turnsToStarve = CurrentSettlement.PopManager.FoodStored/CurrentSettlement.PopManager.FoodNeeded;
				string formatted = turnsToStarve < 1 ? turnsToStarve.ToString("F1") : turnsToStarve.ToString("F0");
				text = text + "\n" + TextManager.TranslateFormatted("TT Settlement Siege Turns", formatted);
			}
			OETooltip.ShowText(text);
		}
	}

	private static void DisbandButtonTTHandler(GameObject go, bool show) {
		if ( show == false ) {
			OETooltip.Hide();
		} else {
			string text = ReasonCantDisband();
			if ( text == null )
				text = TextManager.Translate("TT Settlement Disband");
			OETooltip.ShowText(text);
		}
	}

	private static void HordeToTownButtonTTHandler(GameObject go, bool show) {
		if ( show == false ) {
			OETooltip.Hide();
		} else {
			string text = TextManager.Translate("TT Convert Horde To Town");
			OETooltip.ShowText(text);
		}
	}

	private static void factionIconTTHandler(GameObject go, bool show) {
		if ( show == true ) {
			string text = CurrentSettlement.Owner.Faction.FullName;
			OETooltip.ShowText(text);
		} else {
			OETooltip.ShowText(null);
		}
	}

	private static void eventIconTTHandler(GameObject go, bool show) {
		if ( show == true ) {
			OETooltip.ShowText("### Unknown Event ###");
		} else {
			OETooltip.ShowText(null);
		}
	}

	private static void PanelCloseButtonHandler(GameObject go) {
		if ( UIManager.CurrentScreen == UIManager.Screen.Settlement ) {
			Sound2D.PlayUI("DefaultButton");
			SwitchMode(Mode.MapModification);
		}
	}
	#endregion

	#region Help panel mouse clicks

    private static void LabourIconsTTHandler(GameObject go, bool show) {
        if (show == true) {
			StringBuilder tt = new StringBuilder();
			short[] labour = CurrentSettlement.PopManager.GetLaborAllocation();
			short farmers = labour[(int)PopulationManager.LabourTask.Farming];
			short herders = labour[(int)PopulationManager.LabourTask.Grazing];
			short soldiers = labour[(int)PopulationManager.LabourTask.MilitaryService];
			short unemployed = labour[(int)PopulationManager.LabourTask.None];
			int builders = labour[(int)PopulationManager.LabourTask.FarmImprovements] +
			               labour[(int)PopulationManager.LabourTask.Clearing] +
			               labour[(int)PopulationManager.LabourTask.InternalConstruction] +
			               labour[(int)PopulationManager.LabourTask.RoadConstruction] +
			               labour[(int)PopulationManager.LabourTask.ExternalConstruction];

			if ( farmers > 0 ) {
				tt.AppendFormat(Irrelevant.Assets.Scripts.Data_Management.TextManager.Translate("TT Labor Farming"), farmers);
			}
			if ( herders > 0 ) {
				if ( tt.Length > 0 ) tt.AppendLine();
				tt.AppendFormat(Irrelevant.Assets.Scripts.Data_Management.TextManager.Translate("TT Labor Herding"), herders);
			}
			if ( soldiers > 0 ) {
				if ( tt.Length > 0 ) tt.AppendLine();
				tt.AppendFormat(Irrelevant.Assets.Scripts.Data_Management.TextManager.Translate("TT Labor Military"), soldiers);
			}
			if ( builders > 0 ) {
				if ( tt.Length > 0 )  tt.AppendLine();
				var str = Irrelevant.Assets.Scripts.Data_Management.TextManager.Translate("TT Labor Building");
				tt.AppendFormat(str, builders);
			}
			if ( unemployed > 0 ) {
				if ( tt.Length > 0 ) tt.AppendLine();
				tt.AppendFormat(Irrelevant.Assets.Scripts.Data_Management.TextManager.Translate("TT Labor Other"), unemployed);
			}

			OETooltip.ShowText(tt.ToString());
		} else {
            OETooltip.ShowText(null);
        }
    }
	#endregion

	#region Help panel bottom panel handlers
	private static void DisbandButtonHandler(GameObject go) {
		if ( !CanDisbandSettlement() ) {
			return;
		}

		Sound2D.PlayUI("DefaultButton");
		var popOutDisbanding = SettlementHelper.NumSettlersFromDisbandingSettlement(CurrentSettlement);

		var title = TextManager.Translate("UI Confirm Disband Settlement Title");
		var msg = TextManager.TranslateFormatted("UI Confirm Disband Settlement Msg", popOutDisbanding);
		ConfirmationBox.OpenLargeYesNo(title, msg, DisbandConfirmationHandler);

	}

	private static void HordeToTownButtonHandler(GameObject go) {
		if ( !CanConvertHordeToTown() ) {
			return;
		}

		Sound2D.PlayUI("DefaultButton");
		var popOutDisbanding = SettlementHelper.NumSettlersFromDisbandingSettlement(CurrentSettlement);

		var title = TextManager.Translate("UI Confirm Convert Settlement Title");
		var msg = TextManager.Translate("UI Confirm Convert Settlement Msg");
		ConfirmationBox.OpenLargeYesNo(title, msg, ConvertToTownConfirmationHandler);
	}

	#endregion

	#endregion

	#region Switching between modes
	private static void SwitchMode(Mode newMode)
	{
		ExitMode(CurrentMode);
		CurrentMode = newMode;
		EnterMode(newMode, false);
	}

	private static void EnterMode(Mode newMode, bool freshOpen) {
		switch ( newMode ) {
			case Mode.Recruitment:
				Recruitment.Open(freshOpen);
				ShowDecorativePanel(true);
				break;
			case Mode.Building:
				InternalBuildings.Open(freshOpen);
				ShowDecorativePanel(true);
				break;
			case Mode.MapModification:
				ImprovementTerrain.Open(freshOpen);
				OpenSpecialMessages();
				ShowDecorativePanel(false);
				break;
			case Mode.Details:
				DetailsPanel.Open(freshOpen);
				ShowDecorativePanel(true);
				break;
		}
	}

	private static void ExitMode(Mode oldMode) {
		switch ( oldMode ) {
			case Mode.Recruitment:
				Recruitment.Close();
				break;
			case Mode.Building:
				InternalBuildings.Close();
				break;
			case Mode.MapModification:
				ImprovementTerrain.Close();
				CloseSpecialMessages();
				break;
			case Mode.Details:
				DetailsPanel.Close();
				break;
		}
	}
	#endregion

	#region Special Messages State
	private static void OpenSpecialMessages() {
		var action = CurrentSettlement.CaptureAction;
		if ( action == SettlementCaptureAction.Undecided ) {
			CapturedCityActionPanel.Open(CurrentSettlement);
		} else if ( action == SettlementCaptureAction.Destroy || action == SettlementCaptureAction.StartDestroying ) {
			string title = TextManager.Translate("CCP Ongoing Destruction Title");
			string msg = TextManager.Translate("CCP Ongoing Destruction");
			int destroyTurns = SettlementHelper.GetTurnsToDestroy(CurrentSettlement, CurrentSettlement.GarrisonStack);
			if ( action == SettlementCaptureAction.StartDestroying ) destroyTurns++;
			string str = string.Format(msg, destroyTurns);
			if ( destroyTurns == 999999 ) {
				str = TextManager.Translate("UI Destruction Stalled");
			}
			ConfirmationBox.OpenOk(title, str, null);
		} else if ( CurrentSettlement.TurmoilTurnsLeft > 0 ) {
			string title = TextManager.Translate("CCP Turmoil Title");
			string msg = TextManager.Translate("CCP Turmoil");
			string str = string.Format(msg, CurrentSettlement.TurmoilTurnsLeft);
			ConfirmationBox.OpenOk(title, str, null);
		} else if ( OfferredInMP() ) {
			string title = TextManager.Translate("CCP Offerred Title");
			string text = TextManager.Translate("CCP Offerred Text");
			ConfirmationBox.OpenOk(title, text, null);
		}
	}

	internal static bool OfferredInMP() {
		if ( GameController.IsMultiPlayer == false ) return false;
		return CurrentSettlement.OfferedInMP;
	}

	private static void CloseSpecialMessages() {
		CapturedCityActionPanel.Close();
	}
	#endregion

	#region Showing/Hiding panel stuff
	private static void ShowDecorativePanel(bool toggle) {
		if (toggle == true && QualityManager.TallScreen) NGUITools.SetActive(centerDecorativePanel, true);
		else NGUITools.SetActive(centerDecorativePanel, false);
	}
	#endregion

	#region Disbanding the currect settlement
	// Determines if the settlement can be disbanded at this time
	private static bool CanDisbandSettlement() {
		string reason = ReasonCantDisband();
		return reason == null;
	}

	private static string ReasonCantDisband() {
		if ( GameController.InEditor ) {
			return TextManager.Translate("DS Cant Disband In Editor");
		}
		var owner = CurrentSettlement.Owner;
        if ((CurrentSettlement == owner.Capital) && !owner.Capabilities.Has(CapabilityType.Nomadism)) {
			return TextManager.Translate("DS Cant Disband Capital");
        }
		if ( CurrentSettlement.PopManager.TotalPopulation > SettlementRules.MaxPopForDisbandedSettlement ) {
			return TextManager.TranslateFormatted("DS Cant Disband Too Large", SettlementRules.MaxPopForDisbandedSettlement);
		}
		if ( CurrentSettlement.TurmoilTurnsLeft > 0 ) {
			return TextManager.Translate("DS Cant Disband If Turmoil");
		}
		if ( OfferredInMP() ) {
			return TextManager.Translate("DS Cant Disband If Offerred");
		}
		if ( SettlementHelper.NumSettlersFromDisbandingSettlement(CurrentSettlement) == 0 ) {
			return TextManager.Translate("DS No Space For Settlers");
		}
		return null;
	}

	private static void DisbandConfirmationHandler(bool confirmed) {
		if ( !confirmed ) {
			return;
		}
		if ( GameController.InGame ) {
			Orders.OrderDisbandCity(CurrentSettlement);
		} else {
			SettlementHelper.DisbandSettlement(CurrentSettlement);
		}
		UIHelper.ShowSpriteMarkersForResources();
		UIManager.ChangeScreen(UIManager.Screen.Game);
	}
	#endregion
	#region Horde to settlement conversion

	private static bool CanConvertHordeToTown() {
		return true;
	}

	private static void ConvertToTownConfirmationHandler(bool confirmed) {
		if ( !confirmed ) {
			return;
		}
		if ( GameController.InGame ) {
			Orders.ConvertToSettlement(CurrentSettlement);
		} else {
			HordeSettlement.ConvertToFixedSettlement(CurrentSettlement);
		}
		UpdateDetails();
		if ( CurrentSettlement.GarrisonStack.Avatar != null ) {
			CurrentSettlement.GarrisonStack.Avatar.Show(false);
		}
		EnterMode(CurrentMode, true);
	}

	#endregion

	#region Leader Panel
	private static void UpdateLeaderDetails() {
		Leader l = Leader.StackLeader(CurrentSettlement.GarrisonStack);
		if ( l != null ) LeaderDisplay.Open(l);
		else LeaderDisplay.Close();
	}
	#endregion

	#region Labour use display
	private static void UpdateLaborUseSprites() {
		// how many is each icon worth as a proportion of the total

		var iconValue = new float[(int) LabourUse.Num];
		var numSprites = new int[(int) LabourUse.Num];
		var ds = CurrentSettlement.PopManager;
		float totalPop = ds.TotalPopulation;
		var labor = ds.GetLaborAllocation();
		iconValue[(int)LabourUse.Farming] = labor[(int)PopulationManager.LabourTask.Farming] / totalPop;
		iconValue[(int)LabourUse.Herding] = labor[(int)PopulationManager.LabourTask.Grazing] / totalPop;
		iconValue[(int)LabourUse.Military] = labor[(int)PopulationManager.LabourTask.MilitaryService] / totalPop;
		int buildingLabour = labor[(int)PopulationManager.LabourTask.ExternalConstruction] +
		                     labor[(int)PopulationManager.LabourTask.Clearing] +
		                     labor[(int)PopulationManager.LabourTask.FarmImprovements] +
		                     labor[(int)PopulationManager.LabourTask.RoadConstruction] +
		                     labor[(int)PopulationManager.LabourTask.InternalConstruction];
		iconValue[(int)LabourUse.Building] = buildingLabour / totalPop;
		iconValue[(int)LabourUse.Unemployed] = labor[(int)PopulationManager.LabourTask.None] / totalPop;


		int totalSprites = 0;
		// start with just a basic round down to get us our significant sprites
		for ( int i = 0; i < iconValue.Length; i++ ) {
			var numForThisIcon = Mathf.FloorToInt(iconValue[i] * laborUseSprites.Count);
			totalSprites += numForThisIcon;
			numSprites[i] = numForThisIcon;
		}
		// then continue allocating until we reach our quorum. This should deal intelligently with less than 1 cases etc
		while ( totalSprites < laborUseSprites.Count ) {
			// Establish the windfall cutoff - find the largest deficit between actual usage and our current state
			int windfallIndex = -1;
			float windfallCutoff = float.MinValue;
			for ( int i = 0; i < iconValue.Length; i++ ) {
				// work out the deficit between actual usage and the sprites allocated so far:
				float windfallOpportunity = iconValue[i] - numSprites[i]/(float)laborUseSprites.Count;
				if ( windfallOpportunity > windfallCutoff ) {
					windfallCutoff = windfallOpportunity;
					windfallIndex = i;
				}
			}
			numSprites[windfallIndex]++;
			totalSprites++;
		}

		// colour the sprites as required
		int current = 0;
		var settings = UISettings.Instance;
		for ( int i = 0; i < iconValue.Length; i++ ) {
			Color c = (i== (int)LabourUse.Farming)  ? settings.LabourUseColour_Farming :
			          (i == (int)LabourUse.Herding)  ? settings.LabourUseColour_Herding :
			          (i == (int)LabourUse.Military)  ? settings.LabourUseColour_Military :
			          (i == (int)LabourUse.Building) ? settings.LabourUseColour_Building :
			          settings.LabourUseColour_Unemployed;
			for ( int j = 0; j < numSprites[i]; j++ ) {
				laborUseSprites[current++].color = c;
			}
		}
	}

	#endregion

	#region Showing the contents of the current settlement (its text panels, its menu, and its knobs)

	static void ScrollToSettlement(bool skipIfOnScreen) {
		SetDisplayForSettlement();
		CameraController.Instance.SetSettlementMode(CurrentSettlement.Square, false, skipIfOnScreen);
	}

	private static void SetDisplayForSettlement() {
		CloseSpecialMessages();
		EnterMode(CurrentMode, true);
		UpdateDetails();
		SetAutoManageLabel();
		UpdateLeaderDetails();
		CreateHUD.ShowStatsDisplay(false);
		UIHelper.ShowAllFieldStackBanners(false);
		UIHelper.ShowSettlementTabAndBanner(CurrentSettlement, false);
		ListDisplay.SelectSettlement(CurrentSettlement);
	}

	private static void SetAutoManageLabel() {
		string tRef = "Unknown";
		switch ( CurrentSettlement.AutoManagement ) {
			case AutoManageSetting.None:
				tRef = "AM None";
				break;
			case AutoManageSetting.Growth:
				tRef = "AM Growth";
				break;
			case AutoManageSetting.Income:
				tRef = "AM Income";
				break;
			case AutoManageSetting.Defense:
				tRef = "AM Defense";
				break;
			case AutoManageSetting.Military:
				tRef = "AM Military";
				break;
			case AutoManageSetting.Culture:
				tRef = "AM Culture";
				break;
			default:
				tRef = "Unknown Automanage type";
				break;
		}
		automanageLabel.text = TextManager.Translate(tRef);
	}
	#endregion
}

}
