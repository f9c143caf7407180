using UnityEngine;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Turns taps and clicks on the world map into selections and orders during the player's turn,
    /// while no modal window is open.
    /// A left click or a touch selects the stack (or the garrison of the settlement) under it; with
    /// one of the current player's stacks selected, it orders a move onto empty ground or an
    /// attack on an enemy. A right click orders the move or attack, or opens the settlement when
    /// no stack of the player is selected. Registered by StackUIManager.InitForNewGame.
    /// </summary>
    internal class MapTapHandler : InputManager.ITapEventConsumer
    {
        public static readonly MapTapHandler Instance = new MapTapHandler();

        bool InputManager.ITapEventConsumer.OnTap(int numDown, int button, Vector2 fingerPos)
        {
            if (numDown != 1 || button > 1)
                return false;

            if (UIManager.CurrentScreen != UIManager.Screen.Game || UIManager.NextScreen != UIManager.Screen.Game)
                return false;

            if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn || ModalDimmer.Dimmed)
                return false;

            SPos square = UIHelper.FindSelectedSquare(fingerPos);
            object hit = UIHelper.GetObjectAt(fingerPos);

            UnitStack stack = hit as UnitStack;
            Settlement settlement = hit is SettlementAvatar ? ((SettlementAvatar)hit).Settlement : null;
            if (stack == null && settlement == null)
            {
                if (!SMap.Current.OnMap(square))
                    return false;

                stack = UnitStack.GetStackAt(square);
                if (stack != null && (stack.Avatar == null || !VisibilityHelper.StackVisibleToPlayer(stack)))
                    stack = null;
                settlement = Settlement.Map.Get(square);
            }
            else if (stack != null)
            {
                square = stack.LastMapPos;
            }
            else
            {
                square = settlement.Square;
            }

            UnitStack selected = StackUIManager.SelectedStack;
            bool canOrder = selected != null && selected.NumUnits > 0 && StackUIManager.ShowPathForStack(selected);
            bool own = stack != null ? stack.Player == GameController.CurrentPlayer : settlement != null && settlement.Owner == GameController.CurrentPlayer;

            if (button == 1)
            {
                if (canOrder)
                {
                    StackUIManager.AttemptToSelectTarget(square);
                    return true;
                }

                return settlement != null && UIActions.AttemptToOpenSettlement(settlement);
            }

            // A field stack under the tap: one's own is selected, another player's is attacked
            // when one's own stack is selected, else selected to be looked at; one's own ship
            // beside the selected army takes it aboard.
            if (stack != null)
            {
                if (canOrder && (stack.Player != selected.Player || stack.IsNaval && !selected.IsNaval && selected.LastMapPos.IsAdjacent(square)))
                    StackUIManager.AttemptToSelectTarget(square);
                else if (stack != selected)
                    StackUIManager.SelectStack(stack);
                return true;
            }

            // One's own settlement selects its garrison, and opens once the garrison is selected.
            if (settlement != null && own && !canOrder || settlement != null && own && selected == settlement.GarrisonStack)
            {
                if (settlement.GarrisonStack != null && selected != settlement.GarrisonStack)
                    StackUIManager.SelectStack(settlement.GarrisonStack);
                else
                    UIActions.AttemptToOpenSettlement(settlement);
                return true;
            }

            if (canOrder)
            {
                StackUIManager.AttemptToSelectTarget(square);
                return true;
            }

            StackUIManager.DeselectStack();
            return true;
        }
    }
}
