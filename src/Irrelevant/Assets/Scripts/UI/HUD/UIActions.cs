/*
 * Static helpers that decide whether the current player may open a settlement or give orders to a
 * stack, open the settlement screen with the right sound and history behaviour, and return to the
 * main menu with an optional autosave. AttemptToOpenSettlement relies on CanOpen for its
 * permission check.
 */
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.UI.HUD {

	internal static class UIActions {
		#region Internal static methods
		/// <summary>
		/// Does nothing and returns false when CanOpen rejects the settlement; otherwise it clears
		/// the stack selection and opens the city view.
		/// </summary>
		internal static bool AttemptToOpenSettlement(Settlement set) {
			if(CanOpen(set)) {
				StackUIManager.SelectStack(null);
				if(UIManager.CurrentScreen == UIManager.Screen.Settlement) {
					Sound2D.PlayUI("DefaultTab");
				} else {
					Sound2D.PlayUI("OpenSettlementScreen");
				}
				// History is recorded only when arriving from another screen, so moving between
				// settlements while already on the settlement screen adds no entry and plays the
				// tab sound instead.
				bool doHistory = UIManager.CurrentScreen != UIManager.Screen.Settlement;
				CityCommon.OpenForSettlement(set, doHistory);
				return true;
			}
			return false;
		}

		#endregion Internal static methods
		#region Public static methods
		/// <summary>
		/// Clears the stack selection and the leader display before the main menu opens; the
		/// autosave also requires being in game during the player turn.
		/// </summary>
		public static void ForceQuitToMainMenu(bool doAutoSave) {
			StackUIManager.SelectStack(null);
			LeaderDisplay.Close();
			FrontEnd.MainMenu.Open();
			if(doAutoSave && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && GameController.InGame) {
				//must be careful if we get to where we start the game at start of game phase, this is my
				// best guess that the game session is running
				SaveHelper.DoAutosave();
			}
		}

		/// <summary>
		/// Null never opens; the AllowMoveAll setting or editor mode skips the ownership check.
		/// </summary>
		public static bool CanOpen(Settlement set) {
			if(set == null) { return false; }
			if(PlayerSettings.Instance.AllowMoveAll) { return true; }
			if(GameController.InEditor) { return true; }
			return set.Owner == GameController.CurrentPlayer;
		}

		/// <summary>
		/// Unlike CanOpen, editor mode gives no bypass, and being outside a game rules out orders
		/// even with AllowMoveAll.
		/// </summary>
		public static bool CanOrder(CoreGame.UnitStack st) {
			if(st == null || st.NumUnits == 0) { return false; }  //not sure if second woud happen
			if(!GameController.InGame) { return false; }
			if(PlayerSettings.Instance.AllowMoveAll) { return true; }
			return st.Player == GameController.CurrentPlayer;
		}

		#endregion Public static methods
	}
}
