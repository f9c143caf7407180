/*
 * A draggable HUD card for one game unit. It sets the sprite of its "Base" child from its
 * selected, greyed, pressed and small state, and raises click, right-click and double-click events
 * with Ctrl as the modifier. When released, it hands itself to the topmost DragDropContainer that
 * accepts it, then to a fallback receiver, or else snaps back to where the drag began. Child
 * objects forward drag and press input through the Receive methods, and the tooltip handlers
 * format the unit's experience, replenishment, armor and strength details.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Sound;

namespace Irrelevant.Assets.Scripts.UI.HUD {
	internal class UnitCard : UIDragDropItem, IDraggableByChild {
		#region Internal types
		/// <summary>
		/// Handlers receive the card and whether Ctrl was held when the input arrived.
		/// </summary>
		public delegate void CardAction(UnitCard uc, bool modifier);

		#endregion Internal types
		#region Constructors (internal, private, public)
		public UnitCard() {
		}

		#endregion Constructors (internal, private, public)
		#region Fields
		public string Tooltip;
		/// <summary>
		/// Called on a drop when no container under the pointer accepts the card; when it is null,
		/// the card snaps back.
		/// </summary>
		public CardAction DefaultDropReceiver;
		private Vector3 mDragStartPos;
		/// <summary>
		/// Set by Init; selects the recruitment-icon sprite set instead of the stack-card set.
		/// </summary>
		private bool smallCard;
		private bool _greyed;
		protected static string selectedBase = "G_Stack_CardBase_01_Select";
		protected static string selectedGreyedBase = "G_Stack_CardBase_01_SelectGrey";
		protected static string normalBase = "G_Stack_CardBase_01";
		protected static string normalGreyedBase = "G_Stack_CardBase_01_NoSelect";
		protected static string pressedBase = "G_Stack_CardBase_01_Pressed";
		protected static string smallSelectedBase = "G_RecruitmentIcon_Base_01_Select";
		protected static string smallSelectedGreyedBase = "G_RecruitmentIcon_Base_01_DisabledSelect";
		protected static string smallNormalBase = "G_RecruitmentIcon_Base_01";
		protected static string smallNormalGreyedBase = "G_RecruitmentIcon_Base_01_Disabled";
		protected static string smallPressedBase = "G_RecruitmentIcon_Base_01_Pressed";
		#endregion Fields

		#region Events
		public event CardAction Clicked;
		public event CardAction RightClicked;
		public event CardAction DoubleClicked;
		#endregion Events

		#region Public methods
		/// <summary>
		/// Set only by Select, which also refreshes the sprite, because GetBaseSpriteName reads it.
		/// </summary>
		public bool Selected { get; private set; }

		public GameUnit Unit { get; set; }

		public int UserData { get; set; }

		/// <summary>
		/// Maps onto the base drag item's interactable flag, which OnDragDropStart checks before
		/// any drag begins.
		/// </summary>
		public bool CanDrag {
			get {	return interactable;	}
			set { interactable = value;		}
		}

		public bool DragInProgress {
			get {	return mDragging;	}
		}

		public bool Greyed {
			get { return _greyed; }
			set {
				// Assigning the current value skips the child lookup and sprite update.
				if(value != _greyed) {
					_greyed = value;
					UpdateBackground();
				}
			}
		}

		public void Select(bool toggle) {
			// Selected and Greyed combine here, e.g. Select(true) on a greyed small card shows
			// smallSelectedGreyedBase.
			var item = ObjectHelper.GetChildByName(gameObject, "Base", false);
			var bg = item.GetComponent<UISprite>();

			Selected = toggle;
			bg.spriteName = GetBaseSpriteName();
		}

		/// <summary>
		/// smallCard defaults to false, so Init must run before the sprite set matters; it always
		/// shows the unpressed sprite.
		/// </summary>
		public void Init(bool small) {
			smallCard = small;
			SetBaseSprite(false);
		}

		/// <summary>
		/// Restores the parent and the local position recorded in OnDragDropStart.
		/// </summary>
		public void ReparentDraggedCard() {
			mTrans.parent = mParent;
			mTrans.localPosition = mDragStartPos;
		}

		/// <summary>
		/// Re-enables the button, or failing that a collider, plus any scroll-view drag component,
		/// so the card takes input again after a release.
		/// </summary>
		public void FixupAfterDrag() {
			if(mButton != null) { mButton.isEnabled = true; } 
			else if(mCollider != null) { mCollider.enabled = true; } 
			else if(mCollider2D != null) { mCollider2D.enabled = true; }
			if(mCollider != null) {	mCollider.enabled = true;	}
			if(mDragScrollView != null) {	mDragScrollView.enabled = true;	}
		}

		#endregion Public methods

		#region Private methods
		private void OnClick() {
			bool modifier = InputManager.CtrlKeyPressed();
			// Right click raises only RightClicked, never Clicked.
			if(UICamera.currentTouchID == -2) { // right click
				if(RightClicked != null) RightClicked(this, modifier);
				return;
			}
			if(Clicked != null) Clicked(this, modifier);
		}

		private void OnDoubleClick() {
			bool modifier = InputManager.CtrlKeyPressed();
			// NGUI reports the left mouse button as touch ID -1; other buttons never raise
			// DoubleClicked.
			if(UICamera.currentTouchID == -1) {
				if(DoubleClicked != null) DoubleClicked(this, modifier);
			}
		}

		/// <summary>
		/// Explicit Tooltip text takes priority over the unit tooltip; leaving the card clears it
		/// by showing null text.
		/// </summary>
		protected virtual void OnTooltip(bool over) {
			if(!over) { Custom.NGUI.OETooltip.ShowText(null); return; }
			if(Tooltip != null) { Custom.NGUI.OETooltip.ShowText(Tooltip); return; }
			if(Unit != null) { Custom.NGUI.OETooltip.Show(Unit); }
		}

		/// <summary>
		/// These Receive methods let a child object that implements the drag-by-child pattern pass
		/// its input through to this card.
		/// </summary>
		public void ReceiveDragStart() {
			OnDragStart();
		}

		public void ReceiveOnDrag(Vector2 delta) {
			OnDrag(delta);
		}

		public void ReceiveDragEnd() {
			OnDragEnd();
		}

		//This is for the press to send it up to the scroll view
		public void ReceiveOnPressed(bool isPressed) {
			OnPress(isPressed);
		}
		
		protected override void OnDragDropStart() {
			if(CanDrag) {
				mDragStartPos = mTrans.localPosition; //Make sure to record it in case drop fails
				base.OnDragDropStart();
			}
		}
		
		/// <summary>
		/// The surface argument is not used; the target is resolved from the last touch position.
		/// </summary>
		protected override void OnDragDropRelease(GameObject surface) {
			Drop();
			FixupAfterDrag();
		}
		
		private void Drop() {
			DragDropContainer container = DragDropContainer.GetTopmostContainer(UICamera.lastTouchPosition);
			bool attemptValidTransfer = false;
			if(container != null) {
				attemptValidTransfer = container.CanAccept(this);
			}
			// An accepting container gets the card with the drop sound. Otherwise the fallback
			// receiver gets it with modifier false. With neither, it snaps back with the fail
			// sound.
			if(attemptValidTransfer) {
				container.Drop(this); //Reparenting will be left to the dropped object
				Sound2D.PlayUI("UnitTileDrop");
			} else if(DefaultDropReceiver != null) {
				DefaultDropReceiver(this, false);
				Sound2D.PlayUI("UnitTileDrop");
			} else {
				ReparentDraggedCard(); //No valid object - Set it back in its place
				Sound2D.PlayUI("UnitTileDropFail");
			}
			// Runs after any of the three outcomes, since the card may have changed parent.
			NGUITools.MarkParentAsChanged(gameObject);
		}

		/// <summary>
		/// Caches the transform so the drag code and ReparentDraggedCard can use mTrans.
		/// </summary>
		private void Awake() { mTrans = transform; }

		private void SetBaseSprite(bool isPressed) {
			var item = ObjectHelper.GetChildByName(gameObject, "Base", false);
			var bg = item.GetComponent<UISprite>();

			if(isPressed) {	bg.spriteName = GetPressedSpriteName(); }
			else { bg.spriteName = GetBaseSpriteName(); }
		}

		private void UpdateBackground() {
			var item = ObjectHelper.GetChildByName(gameObject, "Base", false);
			var bg = item.GetComponent<UISprite>();
			bg.spriteName = GetBaseSpriteName();
		}

		/// <summary>
		/// Selected chooses select or normal, Greyed chooses the greyed variant, and smallCard
		/// chooses the recruitment set, e.g. selected, not greyed and small gives
		/// smallSelectedBase.
		/// </summary>
		protected virtual string GetBaseSpriteName() {
			if(Selected) {
				return Greyed ? (smallCard ? smallSelectedGreyedBase : selectedGreyedBase) : (smallCard ? smallSelectedBase : selectedBase);
			} else {
				return Greyed	? (smallCard ? smallNormalGreyedBase : normalGreyedBase) : (smallCard ? smallNormalBase : normalBase);
			}
		}

		/// <summary>
		/// The pressed sprite has no greyed or selected variant.
		/// </summary>
		protected virtual string GetPressedSpriteName() {
			return smallCard ? smallPressedBase : pressedBase;
		}

		public void ExperienceTTHandler(GameObject go, bool show) {
			if(Unit == null) return;
			byte xpLevel = Unit.ExperienceLevel;
			if(xpLevel == 0) return;  //we suppress it in this case, UI creator thinks it is redundant
			if(!show) { Custom.NGUI.OETooltip.Hide(); return; }
			// Converts the kill-chance multiplier to a percentage bonus, e.g. a factor of 1.15
			// gives 15.
			float meleeMod = (CombatRules.KillChanceAdjustmentForExperienceDifference(xpLevel) - 1f) * 100f;
			string xpText = TextManager.TranslateFormatted("TT Unit Experience Icon", meleeMod);
			// Units with missiles get the two-value text, which replaces the melee-only text.
			if(Unit.UnitType.HasMissiles) {
				float rangedMod = (CombatRules.MissileKillChanceAdjustmentForExperienceDifference(xpLevel) - 1f) * 100f;
				xpText = TextManager.TranslateFormatted("TT Unit Experience Icon 2", meleeMod, rangedMod);
			}
			Custom.NGUI.OETooltip.ShowText(xpText);
		}

		public void ReplenishmentTTHandler(GameObject go, bool show) {
			if(Unit == null) return;
			if(!show) { Custom.NGUI.OETooltip.Hide(); return; }
			
			string text;
			// 0 selects the no-replenishment text, 1 the delayed text, and any other value the ok
			// text.
			int reside = StackHelper.UnitCanReplenishInLocation(Unit);
			if(reside == 0) {
				text = TextManager.Translate("TT Unit Card No Replenishment");
			} else if(reside == 1) {
				text = TextManager.Translate("TT Unit Card Delayed Replenishment");
			} else {
				text = TextManager.Translate("TT Unit Card Replenishment Ok");
			}

			Custom.NGUI.OETooltip.ShowText(text);
		}

		public void ArmorTTHandler(GameObject go, bool show) {
			if(Unit == null) return;
			if(!show) { Custom.NGUI.OETooltip.Hide(); return; }
			string text;
			// The same text is shown for every non-null unit.
			text = TextManager.Translate("TT Unit Card Upgraded Armor");
			Custom.NGUI.OETooltip.ShowText(text);
		}

		public void BarsTTHandler(GameObject go, bool show) {
			if(Unit == null) return;
			if(!show) { Custom.NGUI.OETooltip.Hide(); return; }
			string t1, t2;
			// The first line shows live against full-strength element counts; the second scales
			// efficiency to a percentage, e.g. 0.8 shows as 80.
			t1 = TextManager.TranslateFormatted("TT Unit Card Numbers Men", Unit.NumLiveElements, Unit.NumElementsFullStrength);
			t2 = TextManager.TranslateFormatted("TT Unit Card Efficiency", (Unit.CurrentEfficiency * 100f));
			Custom.NGUI.OETooltip.ShowText(t1 + "\n" + t2);
		}
		#endregion Private methods
	}
}
