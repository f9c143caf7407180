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

	static float letterboxStart = -1;
	static bool letterboxShown;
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
	}

	public static void ShowLetterBox(bool show) {
		letterboxShown = show;
		letterboxStart = Time.time;
	}

	/// <summary>
	/// True once the bars have finished closing in.
	/// </summary>
	public static bool LetterboxFinished {
		get { return letterboxShown && Time.time - letterboxStart >= LetterboxTime; }
	}

	/// <summary>
	/// Shows whose turn runs; null hides the name.
	/// </summary>
	public static void ShowPlayerTurn(Player p) {
		TurnPlayer = p;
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
	}
}
