/*
 * A static modal notification panel that shows one leader or court character beside a title and
 * body text. Start loads the panel prefab once, caches its widgets by child name, wires the click,
 * tooltip and screen-change handlers, then hides it, so it has to run before either Open overload.
 * Each Open copies the character's data into shared static fields, pushes a modal key handler and
 * dims the screen, and SetLeaderDisplayData then renders from those fields; the tooltip handlers
 * read the same fields later. Close reverses visibility, dimmer and key handler, and the buttons
 * and hotkeys go through it before handing control back to ListDisplay.
 */
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.UI.HUD
{
	static class LeaderMessagePanel
	{
	/// <summary>
	/// Panel root, null until Start runs; every other method dereferences it or widgets found under
	/// it.
	/// </summary>
	static	GameObject eventPanel;
	static UILabel titleLabel;
	static UILabel descriptionLabel;
	static UIButton closeButton;
	static UIButton viewButton;
	static UIButton nextMessageButton;
	static UIButton previousMessageButton;
	static UILabel authorityValueLabel;
	static UILabel battlesValueLabel;
	static UILabel authorityLabel;
	static UISprite authoritySprite;
	static UISprite authorityBGSprite;

	//LEADER DATA
	static UISprite[] virtueIndicators = new UISprite[5];
	/// <summary>
	/// Five pips each for energy and virtue; SetLeaderDisplayData lights the first N, where N is
	/// the stat, so a stat of 5 or more lights all five and 0 or below lights none.
	/// </summary>
	static UISprite[] energyIndicators = new UISprite[5];
	static UILabel nameLabel;
	static UITexture portrait;
	static UIButton leaderButton;
	static UISprite normalDivider;
	static UISprite leaderDivider;
	static UISprite heirDivider;
	
	/// <summary>
	/// Snapshot filled by either Open overload; SetLeaderDisplayData and the tooltip handlers read
	/// these fields, so the int stats shown are the values copied at open time.
	/// </summary>
	static Leader CurrentLeader;
	static CourtCharacter CourtCharacter;
	/// <summary>
	/// An X of -1 marks a character with no map square; ViewButtonHandler skips the camera move in
	/// that case.
	/// </summary>
	static SPos LeaderPosition;
	static bool isFactionLeader;
	static bool isFactionHeir;
	static Leader.DeathType causeOfDeath;
	static int virtue;
	static int energy;
	static int authority;
	static int battlesFought;
	static int battlesWon;
	static int portraitIndex;
	static PortraitType portraitType;
	static PortraitSet portraitSet;
	static string name;
	static Leader.Age age;
	static Player player; //Gives us the successioncrisis

		public static void Start()
		{
			string fileName = "UI/Panels/UI_Notifications/Panel_CenterNotificationLeader";
		
			eventPanel = CreateHUD.LoadAndAttachPanel(fileName, CreateHUD.anchor_CC);

			titleLabel = eventPanel.GetComponentInChild<UILabel>("Label NotificationHeader");
			descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Notification");

			authorityValueLabel = eventPanel.GetComponentInChild<UILabel>("Label Authority");	
			battlesValueLabel = eventPanel.GetComponentInChild<UILabel>("Label Battle Score");	
			authoritySprite = eventPanel.GetComponentInChild<UISprite>("Sprite (Authority)");	
			authorityBGSprite = eventPanel.GetComponentInChild<UISprite>("Sprite (BGAuthority)");	
			closeButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperTick");
			viewButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperView");
			nextMessageButton = eventPanel.GetComponentInChild<UIButton>("Button Message Next");
			previousMessageButton = eventPanel.GetComponentInChild<UIButton>("Button Message Previous");
		
			nameLabel = eventPanel.GetComponentInChild<UILabel>("Label Leader");
			portrait = eventPanel.GetComponentInChild<UITexture>("Texture (Portrait)");
			leaderButton = eventPanel.GetComponentInChild<UIButton>("Image Button LargeCircle");
			
			energyIndicators[0] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 1)");
			energyIndicators[1] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 2)");
			energyIndicators[2] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 3)");
			energyIndicators[3] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 4)");
			energyIndicators[4] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 5)");
			
			virtueIndicators[0] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 1)");
			virtueIndicators[1] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 2)");
			virtueIndicators[2] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 3)");
			virtueIndicators[3] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 4)");
			virtueIndicators[4] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 5)");

			normalDivider = eventPanel.GetComponentInChild<UISprite>("Sprite (Divider)");
			heirDivider = eventPanel.GetComponentInChild<UISprite>("Sprite (HeirColorBG)");
			leaderDivider = eventPanel.GetComponentInChild<UISprite>("Sprite (LeaderColorBG)");
			
			// Close and view buttons are wired here; next and previous are wired below with hotkey
			// hints, and the authority and battle captions are translated once since they never
			// change.
			EventListenerEx.Get(closeButton.gameObject).onClick += CloseButtonHandler;
			EventListenerEx.Get(viewButton.gameObject).onClick += ViewButtonHandler;

			OETooltip.AddSimpleToolTipToObject(closeButton.gameObject, "TT CloseEvent");
			OETooltip.AddSimpleToolTipToObject(viewButton.gameObject, "TT ViewEvent");
			OETooltip.AddTooltipHandler(eventPanel, "Widget Energy TT Area", EnergyTTHandler);
			OETooltip.AddTooltipHandler(eventPanel, "Widget Virtue TT Area", VirtueTTHandler);
			OETooltip.AddTooltipHandler(eventPanel, "Authority TT Area", AuthorityTTHandler);

			EventListenerEx.Get(nextMessageButton.gameObject).onClick += NextMessageButtonHandler;
			EventListenerEx.Get(previousMessageButton.gameObject).onClick += PreviousMessageButtonHandler;

			OETooltip.AddSimpleToolTipToObjectWithHK(nextMessageButton.gameObject, "TT Next Message", "HPText Keyname Comma and Period");
			OETooltip.AddSimpleToolTipToObjectWithHK(previousMessageButton.gameObject, "TT Previous Message", "HPText Keyname Comma and Period");

			OETooltip.AddTooltipHandler(eventPanel, "Battles TT Area", BattleRecordTTHandler);
			
			// Subscribed once, so every screen change reaches UIManager_ScreenOpening even while
			// the panel is hidden.
			UIManager.ScreenOpening += UIManager_ScreenOpening;

			authorityLabel = eventPanel.GetComponentInChild<UILabel>("Label Authority Label");
			authorityLabel.text = TextManager.Translate("LMP Authority");

			UILabel battlesLabel = eventPanel.GetComponentInChild<UILabel>("Label Battle Label");
			battlesLabel.text = TextManager.Translate("LMP Battles Won");

			// The panel starts hidden; only the Open overloads make it visible.
			NGUITools.SetActive(eventPanel, false);
		}

		/// <summary>
	/// Leader object
	/// </summary>
	/// <param name="title">Text for panel title</param>
	/// <param name="text">Text for Notification Body</param>
		public static void Open(Leader ldr, SPos lastPosition, string title, string text)
		{
			// Each Open pushes one key handler and Close pops one, so they must stay paired; Close
			// is also handed to the dimmer as its callback.
			InputManager.AddModalKeyHandler(new UIHelper.HotKeyAdaptor(KeyHandler));

			ModalDimmer.Dim(Close);

			// Values come from the map leader itself, including its own battle record, last square
			// from the caller and age from GetAge.
			CurrentLeader = ldr;
			CourtCharacter = ldr.CourtCharacter;
			LeaderPosition = lastPosition;
			isFactionLeader = ldr.IsFactionLeader;
			isFactionHeir = ldr.IsFactionHeir;
			causeOfDeath = ldr.CauseOfDeath;
			virtue = ldr.Virtue;
			energy = ldr.Energy;
			authority = ldr.Authority;
			battlesFought = ldr.BattlesFought;
			battlesWon = ldr.BattlesWon;
			portraitIndex = ldr.PortraitIndex;
			portraitType = ldr.PortraitType;
			portraitSet = ldr.PortraitSet;
			name = ldr.Name;
			age = ldr.GetAge();
			player = ldr.Player;

			descriptionLabel.text = text;
			titleLabel.text = title;

			SetLeaderDisplayData();
			nextMessageButton.isEnabled = ListDisplay.IsNextMessageAvailable();
			previousMessageButton.isEnabled = ListDisplay.IsPreviousMessageAvailable();
			NGUITools.SetActive(eventPanel, true);
		}
		
		/// <summary>
		/// Optimized for viewing CourtCharacter data when player just clicks the leaders portrait
		/// </summary>
		/// <param name="cc">Court character.</param>
		/// <param name="title">Title.</param>
		/// <param name="text">Text.</param>
		public static void Open(CourtCharacter cc, string title, string text)
		{
			InputManager.AddModalKeyHandler(new UIHelper.HotKeyAdaptor(KeyHandler));
			
			ModalDimmer.Dim(Close);

			// MapLeader can be null for a character not on the map; then the position becomes
			// (-1,-1) and the battle record 0/0.
			CurrentLeader = cc.MapLeader;
			CourtCharacter = cc;
			if(CurrentLeader==null){
				LeaderPosition = new SPos(-1,-1);
			}else{LeaderPosition = CurrentLeader.Square;}
			 
			// Any role other than FactionLeader or FactionHeir gets the normal divider and no
			// authority widgets.
			isFactionLeader = cc.Role == CourtCharacter.CharacterRole.FactionLeader;
			isFactionHeir = cc.Role == CourtCharacter.CharacterRole.FactionHeir;
			causeOfDeath = cc.CauseOfDeath;
			virtue = cc.Virtue;
			energy = cc.Energy;
			authority = cc.Authority;
			if (CurrentLeader!=null){
				battlesFought = CurrentLeader.BattlesFought;
				battlesWon = CurrentLeader.BattlesWon;
			}else{battlesFought = battlesWon = 0;}
			
			portraitIndex = cc.PortraitIndex;
			portraitType = cc.PortraitType;
			portraitSet = cc.PortraitSet;
			name = cc.Name;
			// Age is derived from years through GetPortraitAge so the portrait lookup gets the
			// same kind of value as the other overload.
			age = Leader.GetPortraitAge(cc.AgeInYears);
			player = cc.Player;
			
			descriptionLabel.text = text;
			titleLabel.text = title;
			
			SetLeaderDisplayData();
			
			nextMessageButton.isEnabled = ListDisplay.IsNextMessageAvailable();
			previousMessageButton.isEnabled = ListDisplay.IsPreviousMessageAvailable();
			NGUITools.SetActive(eventPanel, true);
		}


		/// <summary>
		/// Hides the panel, undims and pops the key handler, but does not touch ListDisplay; each
		/// caller decides whether to advance to another message.
		/// </summary>
		static void Close()
		{
			NGUITools.SetActive(eventPanel, false);
			
			ModalDimmer.UnDim();
			
			InputManager.PopModalKeyHandler();
		}

		static void SetLeaderDisplayData()
		{
			nameLabel.text = name;
			NGUITools.SetActive(leaderButton.gameObject, true);

			// The texture widget is resized to the portrait's own pixel size after the lookup.
			portrait.mainTexture = PortraitCache.GetPortrait(portraitIndex, age, portraitSet, portraitType);
			portrait.width = portrait.mainTexture.width; 
			portrait.height = portrait.mainTexture.height;

			for (int i = 0; i < virtueIndicators.Length; i++)
			{
				// With virtue 3, indices 0, 1 and 2 are enabled and 3 and 4 disabled.
				virtueIndicators[i].enabled = (i < virtue);
			}

			for (int i = 0; i < energyIndicators.Length; i++)
			{
				energyIndicators[i].enabled = (i < energy);
			}

			// Any cause of death other than None counts as dead.
			bool isDead = (causeOfDeath != Leader.DeathType.None);
			bool showAuthority = isFactionHeir || isFactionLeader;

			leaderDivider.gameObject.SetActive(isFactionLeader);
			heirDivider.gameObject.SetActive(isFactionHeir);
			normalDivider.gameObject.SetActive(!isFactionHeir && !isFactionLeader);
			// A living faction leader shows authority plus the player's SuccessionCrisis, e.g.
			// authority 5 with SuccessionCrisis -2 shows 3; heirs and dead leaders show the raw
			// value.
			int authorityForDisplay = authority;
			if (isFactionLeader && !isDead)
				authorityForDisplay += player.SuccessionCrisis;
			authorityValueLabel.text = authorityForDisplay.ToString();

			// The value label is filled for everyone but shown only for leaders and heirs.
			NGUITools.SetActive(authorityValueLabel.gameObject, showAuthority );
			NGUITools.SetActive(authorityLabel.gameObject, showAuthority );
			NGUITools.SetActive(authoritySprite.gameObject, showAuthority );

			// Only the background sprite is null-checked; the other authority widgets are used
			// unguarded.
			if (authorityBGSprite != null) NGUITools.SetActive(authorityBGSprite.gameObject, showAuthority);

			// Record is written wins first, e.g. 4 won of 7 fought gives "4/7".
			string battleRecord = battlesWon.ToString() + "/" + battlesFought.ToString();
			battlesValueLabel.text =  battleRecord;
		}

		/// <summary>
		/// A true state shows the heading tooltip for the copied stat and false clears it; energy
		/// and virtue clear with ShowText(null), authority and battles with Hide.
		/// </summary>
		static void EnergyTTHandler(GameObject go, bool state)
		{
			if (state)
			{
				OETooltip.ShowFirstLineAsHeading(ToolTipHelper.GetEnergyToolTip(energy));
			}
			else
			{
				OETooltip.ShowText(null);
			}
		}

		static void VirtueTTHandler(GameObject go, bool state)
		{
			if (state)
			{
				OETooltip.ShowFirstLineAsHeading(ToolTipHelper.GetVirtueToolTip(virtue));
			}
			else
			{
				OETooltip.ShowText(null);
			}
		}

		static void AuthorityTTHandler(GameObject go, bool state)
		{
			// Hovering for a character that is neither leader nor heir hides the tooltip, matching
			// the hidden authority widgets.
			if (state && (isFactionHeir || isFactionLeader))
			{
				string authorityTip = isFactionLeader ? "TT Leader Authority" : "TT Heir Authority";
				authorityTip = TextManager.Translate(authorityTip);
				OETooltip.ShowFirstLineAsHeading(authorityTip);
			}
			else
			{
				OETooltip.Hide();
			}
		}

		static void BattleRecordTTHandler(GameObject go, bool state)
		{
			if (state)
			{
				string battleText = TextManager.TranslateFormatted("TT Battle Record", battlesWon, battlesFought);
				OETooltip.ShowFirstLineAsHeading(battleText);
			}
			else
			{
				OETooltip.Hide();
			}
		}

		/// <summary>
		/// After closing, the next queued auto-show message is requested, so dismissing continues
		/// through the queue.
		/// </summary>
		static void CloseButtonHandler(GameObject go)
		{
			Close();
			Sound2D.PlayUI("DefaultClosePanel");
			ListDisplay.ShowNextAutoShowMessage();
		}

		/// <summary>
		/// Viewing closes without advancing ListDisplay and moves the camera only on the game
		/// screen and only when a map square is known.
		/// </summary>
		static void ViewButtonHandler(GameObject go)
		{
			Close();
			
			Sound2D.PlayUI("DefaultClosePanel");
			
			if (UIManager.CurrentScreen == UIManager.Screen.Game && LeaderPosition.X != -1)
			{
				Vector3 targetPosition = SMap.SquareCenterToWorld(LeaderPosition);
				
				// The square centre's height is replaced by the apparent terrain height so the
				// camera aims at the visible surface.
				targetPosition.y = HeightMapManager.GetApparentHeightAtPoint(targetPosition.x, targetPosition.z);
				
				UIHelper.LookAt(targetPosition, 200f);
			}
		}

		/// <summary>
		/// Switching screens closes the panel if it is open, releasing the dimmer and key handler.
		/// </summary>
		static void UIManager_ScreenOpening(UIManager.Screen next)
		{
			// An open panel goes through Close to release dimmer and key handler; a hidden one
			// holds neither, so it is only set inactive.
			if (eventPanel.activeSelf)
				Close();
			else
				NGUITools.SetActive(eventPanel, false);
		}

		static void NextMessageButtonHandler(GameObject go)
		{
			ShowNextMessage();
		}

		static void PreviousMessageButtonHandler( GameObject go)
		{
			ShowPreviousMessage();
		}

		/// <summary>
		/// Close runs first so the dimmer and key handler are released before ListDisplay shows the
		/// next message, which may open this panel again and push fresh ones.
		/// </summary>
		static void ShowNextMessage()
		{
			Close();
			
			Sound2D.PlayUI("DefaultButton");
			
			ListDisplay.ShowNextMessage();
		}

		static void ShowPreviousMessage()
		{
			Close();
			
			Sound2D.PlayUI("DefaultButton");
			
			ListDisplay.ShowPreviousMessage();
		}

		/// <summary>
		/// Returns true when the command was handled; next and previous act only if their button
		/// was enabled at open time, otherwise they fall through to false, and PauseMenu behaves
		/// like the close button.
		/// </summary>
		static bool KeyHandler(HotKey.HotKeyCommand command, bool down)
		{
			if (command == HotKey.HotKeyCommand.NextItem)
			{
				if (nextMessageButton.isEnabled)
				{
					ShowNextMessage();
					return true;
				}
			}
			else if (command == HotKey.HotKeyCommand.PreviousItem)
			{
				if (previousMessageButton.isEnabled)
				{
					ShowPreviousMessage();
					return true;				
				}
			}
			else if (command == HotKey.HotKeyCommand.PauseMenu)
			{
				Sound2D.PlayUI("DefaultClosePanel");
				
				Close();
				ListDisplay.ShowNextAutoShowMessage();
				return true;			
			}
			
			return false;
		}	
	}
}
