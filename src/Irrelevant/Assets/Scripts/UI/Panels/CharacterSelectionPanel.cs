/*
 * Drives one reusable candidate-selection dialog. Open stores the caller's lists and callback,
 * fills the labels, lays out the portraits and then shows the panel. Every way out ends in Close,
 * which hides the panel, undims and pops the key handler that Open pushed. The callback always
 * runs before Close, while the panel is still active. Candidate i is placed on placeholder slot i,
 * so the index a select button reports is also the index into the list passed to Open. Portraits
 * stay allocated after closing and are returned to the pool at the start of the next opening.
 */
using System;
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
	/// <summary>
	/// Static modal that shows up to three candidate portraits with optional sponsors and reports
	/// the picked slot index (0-2), or -1 when closed through the close button, the dimmer or the
	/// pause key. The UI is built once on first Open and reused afterwards.
	/// </summary>
	static class CharacterSelectionPanel
	{
		/// <summary>
		/// Set only after Initialize finishes, so the prefab is loaded once and the click and
		/// screen-opening handlers are subscribed once; a second subscription would deliver each
		/// event twice.
		/// </summary>
		static bool initialized;
		static GameObject centerPanel;
		static UILabel titleLabel;
		static UILabel descriptionLabel;
		static UILabel costLabel;
		static UILabel upkeepLabel;
		static UISprite costSprite;
		static UISprite upkeepSprite;
		static UILabel[] recommendLabel = new UILabel[3];
		static UILabel[] sponsorNameLabel = new UILabel[3];
		static UISprite[] portraitPosSprite = new UISprite[3];
		static UISprite[] sponsorPosSprite = new UISprite[3];
		static UIButton[] selectButtons = new UIButton[3];
		static UIButton closeButton;
		static UIScrollView scrollView;

		// Character information for the allocated portraits
		static List<CourtCharacter> selectableCharacters;
		static List<CourtCharacter> sponsors;
		/// <summary>
		/// Holds candidate and sponsor portraits together, so one ReleasePortraits call returns
		/// both kinds to CourtPortraitItem.
		/// </summary>
		static List<CourtPortraitItem> allocatedPortraits = new List<CourtPortraitItem>();

		/// <summary>
		/// Replaced on every Open; a null value is allowed and is checked before each call.
		/// </summary>
		static Action<int> CloseHandler;

		public static void Open(List<CourtCharacter> chars, List<CourtCharacter> spons, string title, string text, System.Action<int> handler, int cost = 0, int upkeep = 0)
		{
			if (!initialized)
				Initialize();

			// Pushed once per Open and popped once in Close, so the two calls stay paired.
			InputManager.AddModalKeyHandler(new UIHelper.HotKeyAdaptor(KeyHandler));
			// A click on the dimmer counts as closing without a choice and reports -1.
			ModalDimmer.Dim(CloseWithoutSelecting);

			selectableCharacters = chars;
			sponsors = spons;
			CloseHandler = handler;

			// With the default arguments both labels read "0".
			costLabel.text		= cost.ToString();
			upkeepLabel.text	= upkeep.ToString();
			descriptionLabel.text = text;
			titleLabel.text		= title;
			// Runs after the lists are stored, because SetCharacterData reads selectableCharacters
			// and sponsors from the static fields.
			SetCharacterData();
			NGUITools.SetActive(centerPanel, true);
		}
		static void Initialize()
		{
			const string centerPanelName = "UI/Panels/UI_Notifications/Panel_Character_Recommendation";
			// The placeholder sprites found below serve as position markers for portraits and as
			// art for empty slots.
			centerPanel = CreateHUD.LoadAndAttachPanel(centerPanelName, CreateHUD.anchor_CC);

			titleLabel			= centerPanel.GetComponentInChild<UILabel>("Label Title", true);
			descriptionLabel	= centerPanel.GetComponentInChild<UILabel>("Label Notification", true);
			costLabel			= centerPanel.GetComponentInChild<UILabel>("Label Cost", true);
			upkeepLabel			= centerPanel.GetComponentInChild<UILabel>("Label Upkeep", true);
			recommendLabel[0]	= centerPanel.GetComponentInChild<UILabel>("Label Recommend 1", true);
			recommendLabel[1]	= centerPanel.GetComponentInChild<UILabel>("Label Recommend 2", true);
			recommendLabel[2]	= centerPanel.GetComponentInChild<UILabel>("Label Recommend 3", true);
			sponsorNameLabel[0]	= centerPanel.GetComponentInChild<UILabel>("Label Sponsor Name 1", true);
			sponsorNameLabel[1]	= centerPanel.GetComponentInChild<UILabel>("Label Sponsor Name 2", true);
			sponsorNameLabel[2]	= centerPanel.GetComponentInChild<UILabel>("Label Sponsor Name 3", true);
			costSprite			= centerPanel.GetComponentInChild<UISprite>("Sprite Cost", true);
			upkeepSprite		= centerPanel.GetComponentInChild<UISprite>("Sprite Upkeep", true);

			portraitPosSprite[0] = centerPanel.GetComponentInChild<UISprite>("Sprite Recommended Char 1", true);
			portraitPosSprite[1] = centerPanel.GetComponentInChild<UISprite>("Sprite Recommended Char 2", true);
			portraitPosSprite[2] = centerPanel.GetComponentInChild<UISprite>("Sprite Recommended Char 3", true);
			
			sponsorPosSprite[0] = centerPanel.GetComponentInChild<UISprite>("Sprite Sponsor 1", true);
			sponsorPosSprite[1] = centerPanel.GetComponentInChild<UISprite>("Sprite Sponsor 2", true);
			sponsorPosSprite[2] = centerPanel.GetComponentInChild<UISprite>("Sprite Sponsor 3", true);

			closeButton = centerPanel.GetComponentInChild<UIButton>("Image Button Close", true);
			selectButtons[0] = centerPanel.GetComponentInChild<UIButton>("Image Button PaperTick1", true);
			selectButtons[1] = centerPanel.GetComponentInChild<UIButton>("Image Button PaperTick2", true);
			selectButtons[2] = centerPanel.GetComponentInChild<UIButton>("Image Button PaperTick3", true);
			scrollView = centerPanel.GetComponentInChild<UIScrollView>(true);

			EventListenerEx.Get(closeButton.gameObject).onClick += CloseButtonHandler;
			EventListenerEx.Get(selectButtons[0].gameObject).onClick += SelectButtonHandler;
			EventListenerEx.Get(selectButtons[1].gameObject).onClick += SelectButtonHandler;
			EventListenerEx.Get(selectButtons[2].gameObject).onClick += SelectButtonHandler;

			closeButton.gameObject.AddSimpleToolTipToObject("TT Close Without Choosing");
			selectButtons[0].gameObject.AddSimpleToolTipToObject("TT Select Character");

			// Closes the panel when another screen opens, releasing the dimmer and the modal key
			// handler.
			UIManager.ScreenOpening += UIManager_ScreenOpening;

			// Kept hidden until Open activates it.
			NGUITools.SetActive(centerPanel, false);
			initialized = true;
		}
		/// <summary>
		/// Sets the character data for presentation.
		/// </summary>
		static void SetCharacterData()
		{
			// Returns the previous opening's portraits before new ones are allocated; without this
			// they would stay allocated on the panel.
			ReleasePortraits();

			// Set candidate portraits
			for (int i = 0; i < selectableCharacters.Count; i++)
			{
				// The candidate list must hold at most three entries, one per slot. Each portrait
				// takes its placeholder's local position, and the placeholder is then hidden. For
				// example, two candidates fill slots 0 and 1, and the next loop shows slot 2's
				// placeholder and hides its select button.
				var alloc = CourtPortraitItem.Allocate(centerPanel, selectableCharacters[i], true, portraitPosSprite[i].transform.localPosition);
				allocatedPortraits.Add(alloc);
				NGUITools.SetActive(portraitPosSprite[i].gameObject, false);
				NGUITools.SetActive(selectButtons[i].gameObject, true);
			}
			// deactivate remaining portraits
			for (int i = selectableCharacters.Count; i < portraitPosSprite.Length; i++)
			{
				NGUITools.SetActive(portraitPosSprite[i].gameObject, true);
				NGUITools.SetActive(selectButtons[i].gameObject, false);
			}

			// Set any sponsor portraits
			for (int i = 0; i < sponsorPosSprite.Length; i++)
			{
				// The sponsor list may be shorter than three or hold nulls. With sponsors [A,
				// null], slot 0 shows A with its name and recommend label, while slots 1 and 2
				// show the empty placeholder with both labels hidden.
				if (i < sponsors.Count && sponsors[i] != null)
				{
					CourtPortraitItem s = CourtPortraitItem.Allocate(centerPanel, sponsors[i], false, sponsorPosSprite[i].transform.localPosition);
					allocatedPortraits.Add(s);
					NGUITools.SetActive(sponsorPosSprite[i].gameObject, false);

					NGUITools.SetActive(recommendLabel[i].gameObject, true);
					sponsorNameLabel[i].text = sponsors[i].Name;
					NGUITools.SetActive(sponsorNameLabel[i].gameObject, true);
				}
				else
				{
					// show the empty sponsor placeholder
					NGUITools.SetActive(sponsorPosSprite[i].gameObject, true);

					// deactivate labels
					NGUITools.SetActive(recommendLabel[i].gameObject, false);
					NGUITools.SetActive(sponsorNameLabel[i].gameObject, false);
				}
			}
		}
		static void ReleasePortraits()
		{
			foreach (CourtPortraitItem item in allocatedPortraits)
				CourtPortraitItem.Release(item);
			allocatedPortraits.Clear();
		}
		/// <summary>
		/// Returns true to consume PauseMenu after closing with -1; any other command is reported
		/// as not handled.
		/// </summary>
		static bool KeyHandler(HotKey.HotKeyCommand command, bool down)
		{
			if (command == HotKey.HotKeyCommand.PauseMenu)
			{
				Sound2D.PlayUI("DefaultClosePanel");
				CloseWithoutSelecting();
				return true;
			}
			return false;
		}
		static void CloseWithoutSelecting()
		{
			// Called before Close, so the dimmer is still up and the panel still active while the
			// callback runs.
			if (CloseHandler != null)
				CloseHandler(-1);
			Close();
		}
		static void Close()
		{
			NGUITools.SetActive(centerPanel, false);
			ModalDimmer.UnDim();
			InputManager.PopModalKeyHandler();
		}
		/// <summary>
		/// The close button reports -1 to CloseHandler, the same as the dimmer and pause-key
		/// paths.
		/// </summary>
		static void CloseButtonHandler(GameObject go)
		{
			// The sound plays after the callback here, the reverse of the pause-key path.
			CloseWithoutSelecting();
			Sound2D.PlayUI("DefaultClosePanel");
		}
		static void SelectButtonHandler(GameObject go)
		{
			// Matches the clicked object against the three buttons; i is both the slot and the
			// index into the list given to Open.
			for (int i = 0; i < selectButtons.Length; ++i)
			{
				if (selectButtons[i].gameObject == go)
				{
					Sound2D.PlayUI("Diplomatic Offer Accepted");
					
					// a null handler just means there is nothing to do. Get back to the HUD.
					if (CloseHandler != null)
						CloseHandler(i);
					Close();
				}
			}
		}
		/// <summary>
		/// Only an active panel reports -1. A hidden panel just gets SetActive(false) again, and no
		/// callback is sent.
		/// </summary>
		static void UIManager_ScreenOpening(UIManager.Screen next)
		{
			if (centerPanel.activeSelf)
				CloseWithoutSelecting();
			else
				NGUITools.SetActive(centerPanel, false);
		}
	}
}
