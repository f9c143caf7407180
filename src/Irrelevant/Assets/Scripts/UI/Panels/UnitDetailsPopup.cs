/*
 * Shows one shared popup with a unit type's name, description, recruitment cost and upkeep, and
 * resizes it to fit. The first Open loads the panel, finds its child widgets and records their
 * starting heights and positions. Every later layout is worked out as offsets from those recorded
 * values, so Initialize must run once before any sizing. Each Open re-attaches the shared
 * UnitDetailsPanel at the recorded attach point and measures the wrapped description. It then
 * moves the panel, background, lower area and close button by the height differences. Close hides
 * the panel and detaches the details panel, and the close button hides the panel directly.
 */
#region Using

using System;

using UnityEngine;

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;

#endregion

namespace Irrelevant.Assets.Scripts.UI.Panels
{
	static class UnitDetailsPopup
	{
		/// <summary>
		/// Set only by the GameUnit overload of Open. The UnitType overload clears it to null, so
		/// it names a unit only when the popup was opened for a specific unit.
		/// </summary>
		public static GameUnit OpenForUnit;
		public static bool IsOpen = false;
		static bool initialized = false;
		static GameObject mainPanel;
		static GameObject lowerAreaHolder;
		static UILabel descriptionLabel;
		static UILabel nameLabel;
		static UILabel costLabel;
		static UILabel upkeepLabel;
		static UISprite bgSprite;
		static UISprite infoPanelPositionSprite;
		static GameObject closeButton;
		static Vector3 detailsPanelAttachPoint;

		/// <summary>
		/// Baselines captured once in Initialize from the panel as loaded. Open computes each new
		/// size and position as a difference from these, so they must not change after
		/// initialization.
		/// </summary>
		static float originalLowerAreaYPos;
		static float originalCloseButtonYPos;
		static int originalBackgroundHeight;
		static int originalDetailsHeight;
		static int originalDescriptionHeight;

		public static void Open(GameUnit gu)
		{
			Open(gu.UnitType);
			// Assigned after the call because Open(UnitType) resets OpenForUnit to null; swapping
			// these lines would leave it null.
			OpenForUnit = gu;
		}

		public static void Open(UnitType ut)
		{
			if (!initialized)
				Initialize();

			OpenForUnit = null;
			// Opening while already open skips the activation and the sound but still refreshes
			// all text and layout for the new type.
			if (!IsOpen)
			{
				IsOpen = true;
				NGUITools.SetActive(mainPanel, true);
				Sound2D.PlayUI("DefaultOpenPanel");
			}

			nameLabel.text = ut.ScreenName;
			descriptionLabel.text = ut.Description;

			costLabel.text = ut.RecruitmentCost.ToString();
			upkeepLabel.text = ut.UpkeepCost.ToString();

			int detailsHeight = UnitDetailsPanel.GetHeightForType(ut, false);
			UnitDetailsPanel.Attach(mainPanel, detailsPanelAttachPoint, detailsHeight, false);
			UnitDetailsPanel.SetDetailsForType(ut, false);

			descriptionLabel.UpdateNGUIText();
			// UpdateNGUIText loads the label's font settings into NGUIText's shared state. Raising
			// regionHeight lets WrapText keep every line, so the measured height covers the full
			// description rather than the label's current box.
			NGUIText.regionHeight = 9999;
			string t;
			NGUIText.WrapText(ut.Description, out t);
			Vector2 descriptionSize = NGUIText.CalculatePrintedSize(t);

			int descHeight = (int)descriptionSize.y;

			// Worked example: an original description height of 60, a measured height of 80 and a
			// details height of 150 give heightChange 20 and total 170. With an original
			// background of 400 and original details of 100, the background becomes 470, the lower
			// area moves down 50 from its original Y and the close button moves down 20.
			int heightChange = descHeight - originalDescriptionHeight;
			int total = detailsHeight + heightChange;

			ObjectHelper.SetLocalY(mainPanel.transform, (float)total);
			bgSprite.height = originalBackgroundHeight + total - originalDetailsHeight;
			ObjectHelper.SetLocalY(lowerAreaHolder.transform, originalLowerAreaYPos - detailsHeight + originalDetailsHeight);
			ObjectHelper.SetLocalY(closeButton.transform, originalCloseButtonYPos - heightChange);
			infoPanelPositionSprite.height = detailsHeight;
		}

		/// <summary>
		/// quiet defaults to true, so only callers passing false hear the close sound. Calling this
		/// while closed does nothing.
		/// </summary>
		public static void Close(bool quiet = true)
		{
			if (IsOpen)
			{
				NGUITools.SetActive(mainPanel, false);
				UnitDetailsPanel.Detach();
				IsOpen = false;

				if (!quiet)
				{
					Sound2D.PlayUI("DefaultClosePanel");
				}
			}
		}

		static void Initialize()
		{
			mainPanel = CreateHUD.LoadAndAttachPanel("UI/Panels/UI_UnitRecruitment_Template/Panel_BottomUnitDetailsPopup", CreateHUD.anchor_BC);
			descriptionLabel = ObjectHelper.GetComponentInChild<UILabel>(mainPanel, "Label Unit Description", true);
			nameLabel = ObjectHelper.GetComponentInChild<UILabel>(mainPanel, "Label Unit Type", true);
			costLabel = ObjectHelper.GetComponentInChild<UILabel>(mainPanel, "Label Cost", true);
			upkeepLabel = ObjectHelper.GetComponentInChild<UILabel>(mainPanel, "Label Upkeep", true);
			bgSprite = ObjectHelper.GetComponentInChild<UISprite>(mainPanel, "SlicedSprite (UnitDetailsBG)", true);
			closeButton = ObjectHelper.GetChildByName(mainPanel, "Button Exit", true);
			lowerAreaHolder = ObjectHelper.GetChildByName(mainPanel, "LowerAreaObjectHolder", true);

			UIEventListener.Get(closeButton).onClick += CloseButtonHandler;

			GameObject costIcon = ObjectHelper.GetChildByName(mainPanel, "Sprite (Icon Cost)", true);
			NGUIUtils.AddCollider(costIcon, false);
			Custom.NGUI.OETooltip.AddSimpleHeadedToolTipToObject(costIcon, "TT Cost To Recruit");

			GameObject upkeepIcon = ObjectHelper.GetChildByName(mainPanel, "Sprite (Icon Upkeep)", true);
			NGUIUtils.AddCollider(upkeepIcon, false);
			Custom.NGUI.OETooltip.AddSimpleHeadedToolTipToObject(upkeepIcon, "TT Upkeep");

			infoPanelPositionSprite = ObjectHelper.GetComponentInChild<UISprite>(mainPanel, "SlicedSprite (Stat Panel Position)", true);

			// These values must be read before any Open runs, because Open overwrites
			// bgSprite.height and infoPanelPositionSprite.height and repositions the lower area
			// and the close button.
			originalBackgroundHeight = bgSprite.height;
			originalDetailsHeight = infoPanelPositionSprite.height;
			originalLowerAreaYPos = lowerAreaHolder.transform.localPosition.y;
			detailsPanelAttachPoint = infoPanelPositionSprite.transform.localPosition;
			originalDescriptionHeight = descriptionLabel.height;
			originalCloseButtonYPos = closeButton.transform.localPosition.y;

			initialized = true;
		}

		static void CloseButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultClosePanel");
			IsOpen = false;
			NGUITools.SetActive(mainPanel, false);
		}


	} // class
} // namespace
