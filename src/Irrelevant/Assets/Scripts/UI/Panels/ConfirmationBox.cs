/*
 * Shows one of six prefab confirmation boxes at a time and routes the answer back through a stored
 * callback. The variants are small and large yes/no, OK, small and large yes/no with a
 * don't-show-again toggle, and a cancel box that doubles as a button-less temporary message. The
 * prefabs are loaded and their buttons wired on the first open call. OpenPanel blocks input, dims
 * the screen, fills the header and message labels and sets the open flag; ClosePanel lifts the
 * block, undims, hides the panel and clears the flag. Each open call stores its callback before
 * checking the flag, so a call made while a box is showing replaces the stored callback of its
 * kind but shows nothing.
 */
using UnityEngine;

using Custom.NGUI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
	public class ConfirmationBox : MonoBehaviour
	{
		/// <summary>
		/// Receives true from the tick and false from the cross; a dimmer click closes the box
		/// without calling it.
		/// </summary>
		public delegate void YesNoDelegate(bool ok);
		/// <summary>
		/// ok is false for both the cross and the view button. dontShowAgain is the toggle state
		/// from the last click during this opening. showLocation is true only from the view button
		/// on the large variant.
		/// </summary>
		public delegate void YesNoDontShowDelegate(bool ok, bool dontShowAgain, bool showLocation);
		
		static bool initialized;
		/// <summary>
		/// One flag for all six panels, so at most one box shows at a time; set in OpenPanel and
		/// cleared in ClosePanel.
		/// </summary>
		static bool open;
		
		static GameObject yesNoPanelSmall;
		static GameObject yesNoPanelLarge;
		static GameObject okPanel;
		
		static GameObject yesNoDontShowPanel;
		static GameObject yesNoDontShowPanelLarge;
		
		static GameObject cancelBoxPanel;
		
		/// <summary>
		/// ClosePanel uses it to hide the right panel and to decide whether to pop the OK box's
		/// Escape handler. DontShowButtonHandler uses it to read the toggle on the visible variant.
		/// </summary>
		static GameObject currentActivePanel;
		
		static YesNoDelegate yesNoHandler;
		/// <summary>
		/// Shared by the OK box and the cancel box; the temporary message box sets it to null.
		/// </summary>
		static System.Action okHandler;
		
		static YesNoDontShowDelegate yesNoDontShowHandler;
		
		/// <summary>
		/// Reset to false by OpenPanelDS and updated on each toggle click, so a choice never
		/// carries over from an earlier opening.
		/// </summary>
		static bool lastDontShowBoxValue;
		
		public static void OpenSmallYesNo(string translatedTitle, string translatedMessage, YesNoDelegate callBack)
		{
			if (!initialized)
				Initialize();
			
			yesNoHandler = callBack;
			
			if (!open)
				OpenPanel(yesNoPanelSmall, translatedTitle, translatedMessage);
		}
		
		public static void OpenLargeYesNo(string translatedTitle, string translatedMessage, YesNoDelegate callBack)
		{
			if (!initialized)
				Initialize();
			
			yesNoHandler = callBack;
			
			if (!open)
				OpenPanel(yesNoPanelLarge, translatedTitle, translatedMessage);
		}
		
		public static void OpenOk(string translatedTitle, string translatedMessage, System.Action callBack)
		{
			if (!initialized)
				Initialize();
			
			okHandler = callBack;
			
			if (!open)
			{
				OpenPanel(okPanel, translatedTitle, translatedMessage);
				// Only the OK box pushes an Escape handler; ClosePanel pops it however the box closes.
				InputManager.AddModalKeyHandler(new UIHelper.EscapeKeyHandler(CloseOkPanel));
			}
		}
		
		public static void OpenSmallYesNoDontShow(string translatedTitle, string translatedMessage, YesNoDontShowDelegate callBack)
		{
			if (!initialized)
				Initialize();
			
			yesNoDontShowHandler = callBack;
			
			if (!open)
				OpenPanelDS(yesNoDontShowPanel, translatedTitle, translatedMessage);
		}
		
		public static void OpenLargeYesNoDontShow(string translatedTitle, string translatedMessage, YesNoDontShowDelegate callBack)
		{
			if (!initialized)
				Initialize();
			
			yesNoDontShowHandler = callBack;
			
			if (!open)
				OpenPanelDS(yesNoDontShowPanelLarge, translatedTitle, translatedMessage);
		}
		
		public static void OpenCancelBox(string translatedTitle, string translatedMessage, System.Action callBack)
		{
			if (!initialized)
				Initialize();
			
			okHandler = callBack;
			
			if (!open)
			{
				// The temporary message box hides this button, so it is switched back on before
				// the cancel box is shown.
				GameObject cancelButtonObject = cancelBoxPanel.GetChildByName("Image Button Cancel", true);
				NGUITools.SetActive(cancelButtonObject, true);
				
				OpenPanel(cancelBoxPanel, translatedTitle, translatedMessage);
			}
		}
		
		public static void OpenTempMessageBox(string translatedTitle, string translatedMessage)
		{
			if (!initialized)
				Initialize();
			
			// No button is shown, so no callback runs. The box closes through CloseTempMessageBox,
			// CloseCancelBox or a dimmer click.
			okHandler = null;
			
			if (!open)
			{
				OpenPanel(cancelBoxPanel, translatedTitle, translatedMessage);
				GameObject cancelButtonObject = cancelBoxPanel.GetChildByName("Image Button Cancel", true);
				// Hidden after OpenPanel has activated the panel, leaving a message with no
				// button.
				NGUITools.SetActive(cancelButtonObject, false);
			}
		}
		
		/// <summary>
		/// Closes whichever box is currently active, as ClosePanel does.
		/// </summary>
		public static void CloseCancelBox()
		{
			// Has no open check of its own; ClosePanel does nothing when no box is open.
			ClosePanel();
		}
		
		public static void CloseTempMessageBox()
		{
			if (open)
			{
				ClosePanel();
			}
		}
		
		
		static void Initialize()
		{
			// Loading comes first because AddEventHandlers looks up buttons inside the loaded
			// panels.
			LoadPrefabPanels();
			AddEventHandlers();
			
			initialized = true;
		}
		
		static void LoadPrefabPanels()
		{
			const string smallYesNoPanelName = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOption";
			const string largeYesNoPanelName = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOptionLrg";
			const string okPanelName = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOK";
			const string yesNoDontShowName = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOptionDontShow";
			const string yesNoDontShowLargeName = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOptionLrgDontShow";
			const string cancelBoxName = "UI/Panels/UI_ConfirmationBox/Panel_CancelBox";
			yesNoPanelSmall = CreateHUD.LoadAndAttachPanel(smallYesNoPanelName, CreateHUD.anchor_CC);
			yesNoPanelLarge = CreateHUD.LoadAndAttachPanel(largeYesNoPanelName, CreateHUD.anchor_CC);
			okPanel = CreateHUD.LoadAndAttachPanel(okPanelName, CreateHUD.anchor_CC);
			yesNoDontShowPanel = CreateHUD.LoadAndAttachPanel(yesNoDontShowName, CreateHUD.anchor_CC);
			yesNoDontShowPanelLarge = CreateHUD.LoadAndAttachPanel(yesNoDontShowLargeName, CreateHUD.anchor_CC);
			cancelBoxPanel = CreateHUD.LoadAndAttachPanel(cancelBoxName, CreateHUD.anchor_CC);
		}
		
		static void AddEventHandlers()
		{
			// The small and large yes/no panels share child names and handlers. The OK tick and
			// the cancel box's button both go to OkButtonHandler.
			UIButton yesOnSmallButton = yesNoPanelSmall.GetComponentInChild<UIButton>("Image Button PaperTick", true);
			EventListenerEx.Get(yesOnSmallButton.gameObject).onClick += YesButtonHandler;
			
			UIButton noOnSmallButton = yesNoPanelSmall.GetComponentInChild<UIButton>("Image Button PaperCross", true);
			EventListenerEx.Get(noOnSmallButton.gameObject).onClick += NoButtonHandler;
			
			UIButton yesOnLargeButton = yesNoPanelLarge.GetComponentInChild<UIButton>("Image Button PaperTick", true);
			EventListenerEx.Get(yesOnLargeButton.gameObject).onClick += YesButtonHandler;
			
			UIButton noOnLargeButton = yesNoPanelLarge.GetComponentInChild<UIButton>("Image Button PaperCross", true);
			EventListenerEx.Get(noOnLargeButton.gameObject).onClick += NoButtonHandler;
			
			UIButton okButton = okPanel.GetComponentInChild<UIButton>("Image Button PaperTick", true);
			EventListenerEx.Get(okButton.gameObject).onClick += OkButtonHandler;
			
			UIButton yesOnSmallDSButton = yesNoDontShowPanel.GetComponentInChild<UIButton>("Image Button PaperTick", true);
			EventListenerEx.Get(yesOnSmallDSButton.gameObject).onClick += YesDontShowButtonHandler;
			
			UIButton noOnSmallDSButton = yesNoDontShowPanel.GetComponentInChild<UIButton>("Image Button PaperCross", true);
			EventListenerEx.Get(noOnSmallDSButton.gameObject).onClick += NoDontShowButtonHandler;
			
			UIToggle dontShowAgainSmallButton = yesNoDontShowPanel.GetComponentInChild<UIToggle>("Toggle DontShowAgain", true);
			// Each click on either toggle copies its current value into lastDontShowBoxValue.
			EventListenerEx.Get(dontShowAgainSmallButton.gameObject).onClick += DontShowButtonHandler;
			
			UIButton yesOnLargeDSButton = yesNoDontShowPanelLarge.GetComponentInChild<UIButton>("Image Button PaperTick", true);
			EventListenerEx.Get(yesOnLargeDSButton.gameObject).onClick += YesDontShowButtonHandler;
			
			UIButton noOnLargeDSButton = yesNoDontShowPanelLarge.GetComponentInChild<UIButton>("Image Button PaperCross", true);
			EventListenerEx.Get(noOnLargeDSButton.gameObject).onClick += NoDontShowButtonHandler;
			
			UIToggle dontShowAgainLargeButton = yesNoDontShowPanelLarge.GetComponentInChild<UIToggle>("Toggle DontShowAgain", true);
			EventListenerEx.Get(dontShowAgainLargeButton.gameObject).onClick += DontShowButtonHandler;
			
			// Only the large don't-show variant has this view button.
			UIButton eyeLargeButton = yesNoDontShowPanelLarge.GetComponentInChild<UIButton>("Image Button PaperView", true);
			EventListenerEx.Get(eyeLargeButton.gameObject).onClick += EyeDontShowButtonHandler;
			
			UILabel smallDontShowLabel = yesNoDontShowPanel.GetComponentInChild<UILabel>("Label (DontShowAgain)", true);
			// The label is translated once at load time, not on each opening.
			smallDontShowLabel.text = TextManager.Translate("UI Dont show again");
			
			UILabel largeDontShowLabel = yesNoDontShowPanelLarge.GetComponentInChild<UILabel>("Label (DontShowAgain)", true);
			largeDontShowLabel.text = TextManager.Translate("UI Dont show again");
			
			UIButton acceptCancelBoxButton = cancelBoxPanel.GetComponentInChild<UIButton>("Image Button Cancel", true);
			EventListenerEx.Get(acceptCancelBoxButton.gameObject).onClick += OkButtonHandler;
		}
		
		static void YesButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			// Closing first clears open, so yesNoHandler can open another box from inside the
			// callback. In the reverse order, the new open call would find open still true and
			// show nothing.
			ClosePanel();
			yesNoHandler(true);
		}
		
		static void YesDontShowButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			ClosePanel();
			// Passes the value captured by the last toggle click, or false if the toggle was not
			// clicked during this opening.
			yesNoDontShowHandler(true, lastDontShowBoxValue, false);
		}
		
		static void NoButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("Cancel");
			ClosePanel();
			yesNoHandler(false);
		}
		
		static void NoDontShowButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("Cancel");
			ClosePanel();
			yesNoDontShowHandler(false, lastDontShowBoxValue, false);
		}
		
		static void OkButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			ClosePanel();
			// okHandler may be null, for example after OpenTempMessageBox.
			if (okHandler != null)
				okHandler();
		}
		
		static void DontShowButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			// The small and large variants each have their own toggle with the same name, so the
			// value is read from the panel now showing.
			UIToggle dontShowAgainButton = currentActivePanel.GetComponentInChild<UIToggle>("Toggle DontShowAgain", true);
			lastDontShowBoxValue = dontShowAgainButton.value;
		}

		static void EyeDontShowButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("Cancel");
			ClosePanel();
			// Reports a refusal with showLocation set, so the callback can tell the view button
			// from the cross.
			yesNoDontShowHandler(false, lastDontShowBoxValue, true);
		}

		
		static void OpenPanel(GameObject activePanel, string translatedTitle, string translatedMessage)
		{
			// Input stays blocked until ClosePanel.
			InputManager.BlockAllInput(true);
			// A dimmer click closes the box through ClosePanel alone, so no callback runs on that
			// path.
			ModalDimmer.Dim(ClosePanel);
			
			currentActivePanel = activePanel;
			NGUITools.SetActive(activePanel, true);

			// Allow the scroll view to reset to the top if necessary
			UIScrollView sv = activePanel.GetComponentInChildren<UIScrollView>();
			// Every panel prefab must contain a UIScrollView; otherwise sv is null here.
			sv.ResetPosition();
			sv.InvalidateBounds();
			
			UILabel titleLabel = activePanel.GetComponentInChild<UILabel>("Label ConfirmationHeader", true);
			titleLabel.text = translatedTitle;
			
			UILabel messageLabel = activePanel.GetComponentInChild<UILabel>("Label Confirm", true);
			messageLabel.text = translatedMessage;
			
			open = true;
		}
		
		static void OpenPanelDS(GameObject activePanel, string translatedTitle, string translatedMessage)
		{
			OpenPanel(activePanel, translatedTitle, translatedMessage);
			// Runs after OpenPanel on every don't-show opening, so a panel that is shown again
			// starts with the toggle off.
			lastDontShowBoxValue = false;
			
			UIToggle dontShowAgainButton = activePanel.GetComponentInChild<UIToggle>("Toggle DontShowAgain", true);
			dontShowAgainButton.value = false;
		}
		
		static void ClosePanel()
		{
			// Guarded so that a close call with no box open never pops a handler, undims or
			// unblocks input a second time.
			if (open)
			{
				if (currentActivePanel == okPanel)
					InputManager.PopModalKeyHandler();
				InputManager.BlockAllInput(false);
				ModalDimmer.UnDim();
				NGUITools.SetActive(currentActivePanel, false);
				open = false;
			}
		}
		
		/// <summary>
		/// Escape on the OK box: the same steps as its tick.
		/// </summary>
		static void CloseOkPanel()
		{
			ClosePanel();
		}
	}
}
