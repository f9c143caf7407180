using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using UnityEngine;

/// <summary>
/// The HUD of the order-execution phase: the letterbox bars that close in when the player's
/// turn ends (execution starts once they are in), the name of the player whose turn runs, the
/// battles in progress and the brush-stroke announcements.
/// </summary>
static class ExecutionPhaseHUD {
	/// <summary>Seconds the letterbox bars take to close in.</summary>
	public const float LetterboxTime = 0.5f;
	const string ViewPath = "UI/Panels/UI_GameHud/Panel_ExecutionPhase";

	static float letterboxStart = -1;
	static bool letterboxShown;
	static bool running;
	static GameObject panel;
	static UILabel turnLabel;
	static UILabel announcementLabel;
	static readonly List<BattleInstance> battles = new List<BattleInstance>();

	public static bool UIVisible { get; private set; }
	public static Player TurnPlayer { get; private set; }
	public static string LastAnnouncement { get; private set; }

	public static IList<BattleInstance> Battles {
		get { return battles; }
	}

	public static void Start() {
		UIVisible = true;
		letterboxShown = false;
		battles.Clear();
		running = false;
		TurnPlayer = null;
		LastAnnouncement = null;
		panel = CreateHUD.LoadAndAttachPanel(ViewPath, CreateHUD.anchor_TC);
		turnLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (Turn Player)");
		announcementLabel = ObjectHelper.GetComponentInChild<UILabel>(panel, "Label (Announcement)");
		// UIManager (50) passes MaxSpeed (Space) on only while the orders run: each press turns full speed on or off.
		InputManager.RegisterForHotKeyEvents(new UIHelper.HotKeyAdaptor(OnKey), 40);
	}

	static bool OnKey(HotKey.HotKeyCommand command, bool down) {
		if (command != HotKey.HotKeyCommand.MaxSpeed)
			return false;
		GameController.SetSpeed(GameController.GameSpeed < 1.0f ? 1.0f : 0.0f);
		return true;
	}

	public static void ShowUI(bool show) {
		UIVisible = show;
		Refresh();
	}

	/// <summary>
	/// The view is up from the end of the player's turn until the turn is back, unless the UI is hidden.
	/// </summary>
	static void Refresh() {
		if (panel == null)
			return;
		turnLabel.text = TurnPlayer != null ? TurnPlayer.Faction.ShortName : "";
		announcementLabel.text = LastAnnouncement ?? "";
		NGUITools.SetActive(panel, running && UIVisible);
	}

	public static void ShowLetterBox(bool show) {
		letterboxShown = show;
		letterboxStart = Time.time;
		running = show;
		LastAnnouncement = null;
		Refresh();
	}

	/// <summary>
	/// True once the bars have finished closing in.
	/// </summary>
	public static bool LetterboxFinished {
		get { return letterboxShown && Time.time - letterboxStart >= LetterboxTime; }
	}

	/// <summary>
	/// Shows whose turn runs; null (the computer's turns are over) ends the phase and hides the view.
	/// </summary>
	public static void ShowPlayerTurn(Player p) {
		TurnPlayer = p;
		if (p == null)
			running = false;
		Refresh();
	}

	public static void NotifyBattleStrengthChanged(BattleInstance battle) {
		if (!battles.Contains(battle))
			battles.Add(battle);
	}

	public static void BattleOver(BattleIndicator indicator) {
		battles.Remove(indicator.Battle);
	}

	public static void BrushStrokeAnnouncement(string text) {
		LastAnnouncement = text;
		Refresh();
	}
}
