/*
 * Lets the player select a unit stack on the map and turns a tap on a target hex into a move,
 * attack, embark or disembark order. SelectStack and DeselectStack keep the shared selectedStack
 * field, the map markers, the stack display and the list panel in step. AttemptToSelectTarget
 * takes a target through several stages in turn: settlement redirect, embark/disembark check, path
 * search, diplomacy confirmation, then the order and a follow-up notice. When a confirmation
 * dialog is needed, the path and target are parked in static fields and the dialog's callback
 * handler finishes the move later. All target methods read selectedStack, so a stack must be
 * selected before they are called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using static Irrelevant.Assets.Scripts.CoreGame.Players.Orders;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine.EventSystems;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// All members are static, so there is a single selection and a single pending confirmation
    /// shared across the whole game.
    /// </summary>
    internal class StackUIManager
    {
        // Uses:
        //   Select individually to move
        //   click on empty terrain for movement
        //   click on enemy for attack
        //   click on terrain with defending enemy for attack
        //   click on city with just garrison
        //   click on city with undefended enemy units outside --> should attack?
        //   click on embark icon

        private static HexMovePath tempMovePath;
        /// <summary>
        /// tempMovePath and tempTarget are written by GetConfirmationIfNeeded just before a dialog
        /// opens, and read by whichever handler the dialog calls back. The handlers set
        /// tempMovePath back to null, but tempTarget keeps its last value.
        /// </summary>
        private static SPos tempTarget;
        /// <summary>
        /// Null means nothing is selected. Many methods below dereference it without checking, so
        /// they rely on a stack being selected first.
        /// </summary>
        private static UnitStack selectedStack = null;
        public static UnitStack SelectedStack
        {
            get { return selectedStack; }
        }

        /// <summary>
        /// Clear the selected stack
        /// </summary>
        public static void InitForNewGame()
        {
           
                // No selection
                selectedStack = null;

                // Taps on the map select stacks and order them
                InputManager.RegisterForTapEvents(MapTapHandler.Instance, 10);
        }
        
        /// <summary>
        /// Remove the selection, and deselect any selectedStack
        /// </summary>
        public static void DeselectStack(bool closeStackDisplay = true)
        {
            // Does nothing when no stack is selected, so callers can call it without checking
            // first.
            if (selectedStack != null)
            {
               
                    // Hide marker
                    if (selectedStack.Avatar != null)
                    {
                        // The avatar can be null, for example for a stack in garrison, so the
                        // highlight is only switched off when there is one.
                        selectedStack.Avatar.ShowSelected(false);
                    }

                    // Hides the ring shown by SelectStack, whatever radius it was drawn with.
                    MarkerManager.HideSelectionMarker();
                
                // Clears the sprite markers drawn for the split that is active in the stack
                // display, matching the ShowSpriteMarkersForStack call in SelectStack.
                UIHelper.ClearSpriteMarkersForStack(selectedStack, StackDisplay.ActiveSplit);

                // Hide path
                if (ShowPathForStack(selectedStack))
                {
                    // Paths are redrawn as inactive rather than cleared, so the orders of the
                    // stack and its splits stay visible on the map after deselection.
                    UpdatePathDisplay(selectedStack, false);
                    foreach (StackSplit split in selectedStack.Splits)
                    {
                        UpdatePathDisplay(split, false);
                    }
                }

                // Deselect in list panel
                ListDisplay.SelectStack(null);

                // A garrisoned stack was also shown as a settlement selection in the list panel,
                // so that selection is cleared as well.
                if (selectedStack.InGarrison)
                {
                    ListDisplay.SelectSettlement(null);
                }
                
                // Cleared before StackDisplay.Close, which checks whether a stack is still
                // selected.
                selectedStack = null;



                // SelectStack passes false when it is about to reopen the display for a different
                // stack, so the display is not closed and reopened.
                if (closeStackDisplay)
                {
                    // After deselecting, since it checks to see if a stack is selected
                    StackDisplay.Close();
                }
            }
        }

        /// <summary>
        /// Passing null deselects the stack and closes the display. Passing the stack that is
        /// already selected skips the deselect and reapplies the markers and displays.
        /// </summary>
        public static void SelectStack(UnitStack newStack)
        {
            // Unselect anything already selected
            if (selectedStack != null && selectedStack != newStack)
            {
                // The display is kept open here. If no new stack follows, nothing below reopens
                // it, so it is closed explicitly.
                DeselectStack(false);
                if (newStack == null)
                {
                    // Don't close if selecting new stack
                    StackDisplay.Close();
                }
            }

            // Update selection
            selectedStack = newStack;

            // Update display
            if (newStack != null)
            {
                // Marker
                    int radius = 0;
                    // A stack standing on a settlement gets a selection ring sized from the
                    // settlement level: a level 2 settlement gives radius 3. Elsewhere the radius
                    // stays 0.
                    Settlement settlement = Settlement.Map.Get(newStack.LastMapPos);
                    if (settlement != null)
                    {
                        radius = settlement.SettlementDescription.Level + 1;
                    }

                    // The ring is placed at LastMapPos, the stack's recorded map position.
                    MarkerManager.ShowSelectionMarker(newStack.LastMapPos, radius, MarkerManager.MarkerStyle.Selection);
                

                // Unit visual
                if (newStack.Avatar != null)
                {
                    // Highlights the stack's model. Garrisoned stacks with no avatar get only the
                    // ring.
                    newStack.Avatar.ShowSelected(true);
                }

                // Stack display
                StackDisplay.OpenForStack(newStack);

                // Show sprite markers and path arrows?
                if (ShowPathForStack(newStack))
                {
                    // Only the stack's own path is drawn active. Every split path is drawn
                    // inactive, so the main order stands out.
                    if (newStack.HexPath != null)
                    {
                        UpdatePathDisplay(newStack, true);
                    }

                    foreach (StackSplit split in newStack.Splits)
                    {
                        UpdatePathDisplay(split, false);
                    }

                    // Marks the units for the active split, or for the whole stack when
                    // ActiveSplit is -1.
                    UIHelper.ShowSpriteMarkersForStack(newStack, StackDisplay.ActiveSplit);
                }

                // Extra selection for units in your turn
                if (newStack.Player == GameController.CurrentPlayer)
                {
                    // Select on the list panel
                    ListDisplay.SelectStack(newStack);

                    // Mirrors DeselectStack, which clears the settlement selection for garrisoned
                    // stacks.
                    if (newStack.InGarrison)
                    {
                        ListDisplay.SelectSettlement(newStack.Settlement);
                    }

                    // Raises the selection trigger only for stacks of the player whose turn it is.
                    // Viewing other players' stacks does not raise it.
                    TriggerHelper.StackSelectedTrigger(newStack);
                }
            }
        }

        /// <summary>
        /// With the AllowMoveAll player setting, paths and markers are shown for every stack.
        /// Otherwise only for stacks of the current player.
        /// </summary>
        public static bool ShowPathForStack(UnitStack newStack)
        {
            if (PlayerSettings.Instance.AllowMoveAll)
            {
                return true;
            }

            return newStack.Player == GameController.CurrentPlayer;
        }

        #region Update Display of Selection and Paths
        /// <summary>
        /// Update the display of the stack's path
        /// </summary>
        /// <param name="st"></param>
        /// <param name="active"></param>
        public static void UpdatePathDisplay(UnitStack st, bool active)
        {
            // The stack's UniqueID keys the path marker, so a later ShowPath or ClearPath with the
            // same id replaces this drawing. A null path clears any path previously drawn for this
            // stack.
            HexMovePath path = st.HexPath;
            if (path == null)
            {
                MarkerManager.ClearPath(st.UniqueID);
                return;
            }

            path = st.HexPath;
            int id = st.UniqueID;

            // NextTurnStartStep and TargetFacing are passed through, so the marker can split the
            // path by turn and show the facing at the end.
            MarkerManager.ShowPath(path, st.NextTurnStartStep, id, active, st.TargetFacing);
        }

        /// <summary>
        /// Same as the stack version. A split has its own UniqueID, so its path marker is kept
        /// separately from the parent stack's.
        /// </summary>
        public static void UpdatePathDisplay(StackSplit sp, bool active)
        {
            HexMovePath path = sp.HexPath;
            if (path == null)
            {
                MarkerManager.ClearPath(sp.UniqueID);
                return;
            }

            int id = sp.UniqueID;

            MarkerManager.ShowPath(path, sp.NextTurnStartStep, id, active, sp.TargetFacing);
        }

        /// <summary>
        /// Clears every path marker keyed by the stack or one of its splits, so no arrows are left
        /// behind when the stack goes.
        /// </summary>
        public static void StackWillBeRemoved(UnitStack st)
        {
            MarkerManager.ClearPath(st.UniqueID);
            foreach (StackSplit split in st.Splits)
            {
                MarkerManager.ClearPath(split.UniqueID);
            }
        }
        #endregion

        #region Moving and attacking
        /// <summary>
        /// Runs the whole order pipeline for one tap. It needs a selected stack, and stops at the
        /// first stage that handles the tap.
        /// </summary>
        public static void AttemptToSelectTarget(SPos target)
        {
            // clear selected
            MarkerManager.ClearPath(-1);

            // Any hex of a settlement is redirected to the settlement's Square, so paths, stack
            // lookups and diplomacy checks all use that one position.
            if (Settlement.Map[target])
            {
                target = Settlement.Map.Get(target).Square;
            }

            // When the tap is an embark or disembark, that method has already given the order or
            // the failure feedback, so normal movement is skipped.
            if (AttemptEmbarkDisembarkMove(target))
            {
                return;
            }
            // Holding either Shift key adds the new leg onto the end of the current path instead
            // of replacing it.
            bool appendPath = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            HexMovePath movePath = CreatePath(target, appendPath);
            if (movePath == null)
            {
                // No route or an invalid end hex: the player gets the failed marker, a trigger and
                // a sound, and no order is sent.
                MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);

                TriggerHelper.MoveFailedTrigger(selectedStack, target);

                Sound2D.PlayUI("MoveFail");
            }
            else
            {
                // True means a dialog is now open. The move then waits for its callback handler,
                // which uses tempMovePath and tempTarget.
                if (!GetConfirmationIfNeeded(target, movePath))
                {
                    OrderMove(movePath, target);
                    ShowNotifiactionAfterOrder(target);
                }
            }
        }

        /// <summary>
        /// Called with the id of a split that may no longer exist. A live split has its path
        /// redrawn as inactive; an unknown id just has its marker cleared.
        /// </summary>
        public static void SetSplitPathInactiveOrDelete(UnitStack st, int splitID)
        {
            StackSplit sp = st.Splits.Find(x => x.UniqueID == splitID);

            if (sp != null)
            {
                UpdatePathDisplay(sp, false);
            }
            else
            {
                MarkerManager.ClearPath(splitID);
            }
        }

        /// <summary>
        /// Returns null when the movers cannot end on the target or no route is found. It reads the
        /// selected stack and the stack display's selection, so it needs a selected stack.
        /// </summary>
        public static HexMovePath CreatePath(SPos target, bool appendToCurrent)
        {
            // Get what units are moving
            HexMoveCaps moveCaps;
            HexMovePath curPath = selectedStack.HexPath;

            // With no units picked individually, the whole stack moves (ActiveSplit -1) or the
            // active split does, and that mover's path is the one appended to. With picked units,
            // the move caps come from those units, but curPath stays the stack's own path.
            if (StackDisplay.NumSelectedUnits == 0)
            {
                if (StackDisplay.ActiveSplit == -1)
                {
                    moveCaps = selectedStack.MoveCaps;
                }
                else
                {
                    moveCaps = selectedStack.Splits[StackDisplay.ActiveSplit].MoveCaps;
                    curPath = selectedStack.Splits[StackDisplay.ActiveSplit].HexPath;
                }
            }
            else
            {
                List<GameUnit> selectedUnits = StackDisplay.GetSelectedUnits();
                moveCaps = new HexMoveCaps(selectedUnits);
            }

            // CanEndIn is checked first, so an end hex the movers cannot stop on fails without a
            // path search.
            if (!moveCaps.CanEndIn(target))
            {
                return null;
            }
            // Get path
            HexMovePath.MovementRestriction restriction = HexMovePath.MovementRestriction.None;

            HexMovePath movePath = null;
            // Appending starts the search at the current path's End. If that leg is not found, the
            // result is null and the move fails as a whole; the old path is not kept as the
            // result.
            if (appendToCurrent && curPath != null)
            {
                // Append to end of current path
                movePath = HexMovePath.GetPath(curPath.End, target, selectedStack.Player, moveCaps, restriction, int.MaxValue);
                if (movePath != null)
                {
                    movePath = HexMovePath.Combine(curPath, movePath);
                }
            }
            else
            {
                // Start new path from current position
                movePath = HexMovePath.GetPath(selectedStack.LastMapPos, target, selectedStack.Player, moveCaps, restriction, int.MaxValue);
            }

            // The path comes back with no order sent. AttemptToSelectTarget decides whether a
            // confirmation is needed first.
            return movePath;
        }

        /// <summary>
        /// Check to see if we are moving into danger (enemies) and warn the player if required.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="movePath"></param>
        /// <returns></returns>
        static bool GetConfirmationIfNeeded(SPos target, HexMovePath movePath)
        {
            // Returns false when the move can be ordered at once: no stack at the target, a
            // garrison, own units, or already at war. Otherwise it opens a dialog and returns
            // true. The branches are tested in order and the first match picks the dialog.
            if (!UnitStack.Map[target])
            {
                return false;
            }

            UnitStack targetStack = UnitStack.Map.GetFirst(target);
            // A garrisoned stack has no avatar. Entering its hex does not ask for confirmation
            // here.
            if (targetStack != null && targetStack.Avatar == null)
            {
                // It is in garrison -no avatar
                return false;
            }

            Player targetStackPlayer = targetStack.Player;
            Player selectedStackPlayer = SelectedStack.Player;
            // Moving onto one's own stack is a merge or a plain move, with no diplomacy involved.
            if (targetStack.Player == selectedStackPlayer)
            {
                return false;
            }

            // Already at war: the attack goes ahead without a dialog.
            if (selectedStackPlayer.Relations.AtWar(targetStackPlayer))
            {
                return false; // no notification, because we are at war
            }

            // Saved only on the paths that open a dialog, for its callback handler to read.
            tempMovePath = movePath;
            tempTarget = target;

            // Faction rules that forbid attacking come first and override every diplomacy case
            // below. The OK box always ends in the failed-move handler.
            if (targetStackPlayer.Faction.Rules.CannotBeAttacked || selectedStackPlayer.Faction.Rules.NoAttacking)
            {
                ConfirmationBox.OpenOk(TextManager.Translate("UI Attack Not Allowed Title"), TextManager.Translate("UI Cannot Attack"), ConfirmMoveFailedHandler);
            }
            else if (targetStackPlayer.Relations.IsDirectOrIndirectOverlordOf(selectedStackPlayer))
            {
                // attack rebellion
                ConfirmationBox.OpenSmallYesNo(TextManager.Translate("UI Want to rebel title"), TextManager.Translate("UI Want to rebel text"), RebellionTestHandler);
            }
            else if (selectedStackPlayer.Relations.IsDirectOrIndirectOverlordOf(targetStackPlayer))
            {
                // Overlords may not attack their vassals
                ConfirmationBox.OpenOk(TextManager.Translate("UI Attack Not Allowed Title"), TextManager.Translate("UI Cannot attack vassal text"), ConfirmMoveFailedHandler);
            }
            else if (selectedStackPlayer.Relations.VassalPreventedFromAttacking(targetStackPlayer))
            {
                // Vassal restrictions against this target give an OK box only, so the move is
                // refused.
                ConfirmationBox.OpenOk(TextManager.Translate("UI Attack Not Allowed Title"), TextManager.Translate("UI Vassal cannot attack"), ConfirmMoveFailedHandler);
            }
            else if (!DipHelper.CanFight(selectedStackPlayer, targetStackPlayer, targetStack.LastMapPos) && DipHelper.GetHighestOverlordHaveNAPactWith(selectedStackPlayer, targetStackPlayer) != null)
            {
                // Used when a non-aggression pact with an overlord of the target stops the fight.
                // Confirming declares war on that overlord, not on the target's player.
                string title = TextManager.Translate("UI Declare War On Overlord");
                ConfirmationBox.OpenLargeYesNo(title, TextManager.Translate("UI Declare war with Overlord NA Pact"), ConfirmAttacTargetOverlordkHandler);
            }
            else
            {
                // confirm war
                // attack war (It is either yours or you can do limited attack)
                if (ControlMap.OwnerIndex(target) == selectedStackPlayer.Index && DipHelper.CanFight(selectedStackPlayer, targetStackPlayer, target))
                {
                    // Limited attack in own territory - no confirmation needed
                    return false;
                }

                // attacking?
                string title = TextManager.Translate("UI Declare War");
                // All three texts lead to the same handler. Only the wording changes, depending on
                // whether peace must still be kept and whether that comes from a pact.
                if (selectedStackPlayer.Relations.TurnsToKeepPeace(targetStackPlayer) > 0)
                {
                    if (selectedStackPlayer.Relations.HasNonAggressionPact(targetStackPlayer))
                    {
                        ConfirmationBox.OpenSmallYesNo(title, TextManager.Translate("UI Declare war with NA Pact"), ConfirmAttackHandler);
                    }
                    else
                    {
                        ConfirmationBox.OpenSmallYesNo(title, TextManager.Translate("UI Declare war with recent peace"), ConfirmAttackHandler);
                    }
                }
                else
                {
                    ConfirmationBox.OpenSmallYesNo(title, TextManager.Translate("UI Declare war text"), ConfirmAttackHandler);
                }
            }

            // A dialog is open. The caller must not order the move now.
            return true;
        }

        /// <summary>
        /// Runs after a move has been ordered and only gives feedback: each box opened here has a
        /// null callback, and no order is changed.
        /// </summary>
        private static void ShowNotifiactionAfterOrder(SPos target)
        {
            if (!UnitStack.Map[target])
            {
                return;
            }

            UnitStack targetStackTo = UnitStack.Map.GetFirst(target);
            Player targetPlayerTo = targetStackTo.Player;
            Player player = SelectedStack.Player;

            if (targetStackTo.Player == player)
            {
                return;
            }

            // The same conditions under which GetConfirmationIfNeeded skipped the dialog for a
            // limited attack inside the player's own territory, so the player is told about it
            // now.
            if (
                    !player.Relations.AtWar(targetPlayerTo)                            
                    && ControlMap.OwnerIndex(target) == player.Index                   
                    && DipHelper.CanFight(player, targetPlayerTo, target))             
            {
                string limitedAttackTitle = TextManager.Translate("UI Limited Attack");
                string limitedAttackText = TextManager.Translate("UI Notify attack  in own territory");
                ConfirmationBox.OpenOk(limitedAttackTitle, limitedAttackText,null);           
            }                                                                   
            else 
            {
                // The wall and assault warnings below apply only to a settlement target whose
                // owner the player is already at war with.
                if (Settlement.Map[target])
                {
                    Settlement targetSettlement = Settlement.Map.Get(target);

                    if (player.Relations.AtWar(targetPlayerTo))
                    {
                        // only check breach if there are still uncrumbled walls!!
                        if (targetSettlement.WallLevel > 1 && targetSettlement.GetNumWallsDamaged() == 0)
                        {
                            // Each artillery unit is tested with the projectile of its first
                            // element. bruch is set when the best anti-building ammo's
                            // MaxHPCanDamage reaches WallHitPoints: for example, 400 against 350
                            // sets it, but 300 does not. fire is set when any fire-damage ammo is
                            // available.
                            if (SelectedStack.Units.Exists(x => x.UnitType.Category == UnitType.UnitCategory.Artillery))
                            {
                                bool bruch = false;
                                bool fire = false;

                                foreach (GameUnit u in SelectedStack.Units)
                                {
                                    if (u.UnitType.Category == UnitType.UnitCategory.Artillery)
                                    {
                                        if (u.UnitType.Elements[0].Projectile != null)
                                        {
                                            ProjectileType bestProjectile = ProjectileManager.ChooseBestAmmoAgainstBuildings(SelectedStack.Player, u.UnitType.Elements[0].Projectile);
                                            if (bestProjectile != null && bestProjectile.MaxHPCanDamage >= targetSettlement.WallHitPoints)
                                            {
                                                bruch = true;
                                            }

                                            ProjectileType fireProjectile = ProjectileManager.ChooseBestAmmoForFireDamage(SelectedStack.Player, u.UnitType.Elements[0].Projectile);
                                            if (fireProjectile != null)
                                            {
                                                fire = true;
                                            }
                                        }
                                    }
                                }

                                // When no artillery can breach and the text is available, the
                                // player is told, with an extra line if fire ammo exists. The
                                // return then skips the assault check. When TextAvailable is
                                // false, the assault check below still runs.
                                if (!bruch)
                                {
                                    if (AppController.TextAvailable(new DateTime(2017, 10, 9)))
                                    {
                                        string title = TextManager.Translate("UI Cant BreachWalls Title");
                                        string text = TextManager.Translate("UI Cant BreachWalls Msg");
                                        if (fire)
                                        {
                                            text += "\n" + TextManager.Translate("UI Cant BreachWalls Msg2");
                                        }
                                        ConfirmationBox.OpenOk(title, text, null);
                                        return;
                                    }
                                }
                            }
                        }

                        // The assault warning appears only when neither the selected stack nor any
                        // helper found by TestAnyStacksCanHelpAssaultingSettlement can attack the
                        // settlement.
                        if (!SettlementHelper.CanAttackSettlement(targetSettlement, SelectedStack, true))
                        {
                            if (!TestAnyStacksCanHelpAssaultingSettlement(targetSettlement, selectedStack))
                            {
                                string title = TextManager.Translate("UI Cant Assault Title");
                                string text = TextManager.Translate("UI Cant Assault Msg");
                                ConfirmationBox.OpenOk(title, text, null);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebelling comes before any war declaration. The overlord is read before
        /// RebelAgainstOverlord runs and is used after it.
        /// </summary>
        static void RebellionTestHandler(bool confirmed)
        {
            if (confirmed)
            {
                PlayerRelations relations = SelectedStack.Player.Relations;
                Player overlord = relations.GetOverlord();
                relations.RebelAgainstOverlord();

                UnitStack targetStack = UnitStack.GetStackAt(tempTarget);

                // Target not owned by the overlord: war is declared on the target's player, and
                // also on the overlord unless already at war. Target owned by the overlord: one
                // declaration is made, with the VassalRebellion reason.
                if (overlord != targetStack.Player)
                {
                    Orders.OrderDeclareWar(SelectedStack.Player, targetStack.Player, tempTarget, WarRecord.Reason.Attack);

                    if (!DipHelper.AtWar(selectedStack.Player, overlord))
                    {
                        Orders.OrderDeclareWar(SelectedStack.Player, overlord, tempTarget, WarRecord.Reason.VassalRebellion);
                    }
                }
                else
                {
                    Orders.OrderDeclareWar(SelectedStack.Player, overlord, tempTarget, WarRecord.Reason.VassalRebellion);
                }

                // The parked path is ordered only after the declarations, so the move is ordered
                // with the wars already declared.
                OrderMove(tempMovePath, tempTarget);
                ShowNotifiactionAfterOrder(tempTarget);
            }
            else
            {
                MarkerManager.ShowFailedMarker(tempTarget, MarkerManager.MarkerStyle.Selection);

                Sound2D.PlayUI("MoveFail");
            }

            // tempMovePath is cleared whether or not the player confirmed.
            tempMovePath = null;
        }

        /// <summary>
        /// On confirm, war is declared on the player owning the first stack at the target, then the
        /// parked move is ordered. On cancel, only the failed-move feedback is given.
        /// </summary>
        static void ConfirmAttackHandler(bool confirmed)
        {
            if (confirmed)
            {
                UnitStack targetStack = UnitStack.Map.GetFirst(tempTarget);
                Orders.OrderDeclareWar(SelectedStack.Player, targetStack.Player, targetStack.LastMapPos, WarRecord.Reason.Attack);
                
                OrderMove(tempMovePath, tempTarget);
                ShowNotifiactionAfterOrder(tempTarget);
            }
            else
            {
                MarkerManager.ShowFailedMarker(tempTarget, MarkerManager.MarkerStyle.Selection);

                Sound2D.PlayUI("MoveFail");
            }

            tempMovePath = null;
        }

        /// <summary>
        /// Unlike the other handlers, the move is ordered even when the player declines. Confirming
        /// only adds a war declaration with the AttackOnIntruder reason.
        /// </summary>
        static void ConfirmAttackInOwnTerritoryHandler(bool confirmed)
        {
            if (confirmed)
            {
                UnitStack targetStack = UnitStack.Map.GetFirst(tempTarget);
                Orders.OrderDeclareWar(SelectedStack.Player, targetStack.Player, targetStack.LastMapPos, WarRecord.Reason.AttackOnIntruder);
            }
            OrderMove(tempMovePath, tempTarget);
            ShowNotifiactionAfterOrder(tempTarget);

            tempMovePath = null;
        }

        /// <summary>
        /// Callback for OK boxes, which carry no choice, so it always ends as a failed move.
        /// </summary>
        static void ConfirmMoveFailedHandler()
        {
            MarkerManager.ShowFailedMarker(tempTarget, MarkerManager.MarkerStyle.Selection);

            Sound2D.PlayUI("MoveFail");

            tempMovePath = null;
        }
        /// <summary>
        /// War goes to the highest overlord of the target that the player has a non-aggression pact
        /// with, matching the test that opened this dialog.
        /// </summary>
        static void ConfirmAttacTargetOverlordkHandler(bool confirmed)
        {
            if (confirmed)
            {
                UnitStack targetStack = UnitStack.Map.GetFirst(tempTarget);
                Player targetOverlord = DipHelper.GetHighestOverlordHaveNAPactWith(selectedStack.Player, targetStack.Player);
                Orders.OrderDeclareWar(SelectedStack.Player, targetOverlord, targetStack.LastMapPos, WarRecord.Reason.Attack);

                OrderMove(tempMovePath, tempTarget);
                ShowNotifiactionAfterOrder(tempTarget);
            }
            else
            {
                MarkerManager.ShowFailedMarker(tempTarget, MarkerManager.MarkerStyle.Selection);

                Sound2D.PlayUI("MoveFail");
            }

            tempMovePath = null;
        }

        /// <summary>
        /// Takes the movers from the display's selected units, split or whole stack. It orders
        /// them, then reopens the display at the split now holding those units and draws that
        /// mover's path as active.
        /// </summary>
        static void OrderMove(HexMovePath movePath, SPos target)
        {
            // ORDER MOVE - decided what units to move and issue order
            List<GameUnit> movingUnits = new List<GameUnit>();
            
                movingUnits.AddRange(StackDisplay.GetSelectedSplitOrStackUnits());
            

            // Deselect
            if (StackDisplay.NumSelectedUnits > 0)
            {
                // The units have already been copied out, so the display selection can be cleared
                // before the order changes the stack.
                StackDisplay.DeselectAll();
            }

            int oldSplitIndex = StackDisplay.ActiveSplit;
            // ActiveSplit -1 stands for the whole stack, whose UniqueID is used; otherwise the
            // active split's id is taken.
            int oldSplitId = oldSplitIndex == -1 ? selectedStack.UniqueID : selectedStack.Splits[oldSplitIndex].UniqueID;
            bool stackRemains = selectedStack.Units.Exists(x => !movingUnits.Contains(x));

            OrderMove(selectedStack, movingUnits, movePath, target);

            // After the order, the movers may form a split of the stack. A null result gives index
            // -1, and the whole stack's path is shown instead.
            StackSplit sp = selectedStack.GetSplitContainingUnits(movingUnits);
            int splitIndex = sp == null ? -1 : selectedStack.Splits.IndexOf(sp);
            StackDisplay.Update(splitIndex);

            // display movement paths
            if (splitIndex != -1)
            {
                UpdatePathDisplay(sp, true);
            }
            else
            {
                UpdatePathDisplay(selectedStack, true);
            }
        }

        /// <summary>
        /// Sends the engine orders for moving some or all units of stackToMove. It is also used by
        /// DisEmbarkUnits for the newly landed stack, which need not be the selected one.
        /// </summary>
        static void OrderMove(UnitStack stackToMove, List<GameUnit> movingUnits, HexMovePath movePath, SPos target)
        {
            bool movingSelectedStack = stackToMove == selectedStack;
            // True when at least one unit stays behind, meaning the order divides the stack rather
            // than moving all of it.
            bool stackRemains = stackToMove.Units.Exists(x => !movingUnits.Contains(x));

            float startFacing;
            // Both facings come from the path: startFacing for a stack moving as a whole,
            // finalFacing for where the movers end.
            float finalFacing = GetFinalFacingForMove(stackToMove, movePath, out startFacing);

            List<int> movingIds = new List<int>(movingUnits.Count);
            foreach (GameUnit gu in movingUnits)
            {
                movingIds.Add(gu.UniqueID);
            }

            // Send order to engine
            UnitStack targetStack = UnitStack.GetStackAt(target);
            // A garrisoned target has no avatar and counts as no target stack, so entering it uses
            // a plain move.
            if (targetStack != null && targetStack.Avatar == null)
            {
                // It is in garrison -no avatar
                targetStack = null;
            }

            // The order type depends only on whether another player's visible stack is at the
            // target. The follow-up orders are the same in both branches.
            if (targetStack == null || targetStack.Player == stackToMove.Player)
            {
                Orders.MoveStack(stackToMove.Player, stackToMove.LastMapPos, movingIds, movePath, finalFacing);
                // When the whole stack leaves, it is turned to startFacing and woken. When part
                // stays, the remainder keeps its facing and sleep state. Auto-explore is always
                // switched off for the moving units.
                if (!stackRemains)
                {
                    // Need to pass the new facing with updating the neighbours
                    Orders.ChangeFacing(stackToMove.Player, stackToMove.LastMapPos, stackToMove.Units, startFacing);
                }
                Orders.SetAutoExplore(stackToMove.Player, stackToMove.LastMapPos, movingIds, false);

                if (!stackRemains)
                {
                    Orders.SetSleep(stackToMove.Player, stackToMove.LastMapPos, false);
                }
            }
            else
            {
                Orders.MoveStackToAttack(stackToMove.Player, stackToMove.LastMapPos, movingIds, movePath, finalFacing);
                if (!stackRemains)
                {
                    // Need to pass the new facing with updating the neighbours
                    Orders.ChangeFacing(stackToMove.Player, stackToMove.LastMapPos, stackToMove.Units, startFacing);
                }

                Orders.SetAutoExplore(stackToMove.Player, stackToMove.LastMapPos, movingIds, false);

                if (!stackRemains)
                {
                    Orders.SetSleep(stackToMove.Player, stackToMove.LastMapPos, false);
                }
            }

            // record resulting stack change
            if (stackRemains)
            {
                // Record in history that the stack is no longer together
                stackToMove.ArrangeUnits();
            }

            // Update displays
            UpdatePathDisplay(stackToMove, false);
            // ArrangeUnits can leave splits with no units. Their markers are cleared by id, and
            // the remaining splits are redrawn as inactive.
            if (stackRemains)
            {
                foreach (StackSplit split in stackToMove.Splits)
                {
                    // Arrange units has now removed this split
                    if (split.NumUnits == 0)
                    {
                        MarkerManager.ClearPath(split.UniqueID);
                    }
                    else
                    {
                        UpdatePathDisplay(split, false);
                    }
                }
            }

            // Show confirmation
            Sound2D.PlayUI("MoveConfirm");
            // The success marker goes on the tapped target, which may differ from a settlement's
            // Square only if the caller did not redirect it.
            MarkerManager.ShowSuccessMarker(target, MarkerManager.MarkerStyle.Selection);
            TriggerHelper.MoveOrderedTrigger(stackToMove, target);
            // Refreshes the list panel, since the stack's units or orders have changed.
            ListDisplay.UpdateStack(stackToMove);
        }

        /// <summary>
        /// From the list GetPath returns, [P0 … Pn-1], finalFacing points from P(n-2) to End and
        /// startFacing from Start to P0. For example, [A, B, C] gives B→End and Start→A. With fewer
        /// than two entries, finalFacing uses Start→End. With none, startFacing falls back to the
        /// stack's current facing.
        /// </summary>
        static float GetFinalFacingForMove(UnitStack stackToMove, HexMovePath movePath, out float startFacing)
        {
            int movePointsUsed = 0;
            SPos reference = movePath.Start;
            List<SPos> pathIncludingStart = movePath.GetPath(int.MaxValue, ref movePointsUsed, ref reference);
            SPos previousStep = pathIncludingStart.Count > 1 ? pathIncludingStart[pathIncludingStart.Count - 2] : movePath.Start;
            float finalFacing = previousStep.FacingToNeighbour(movePath.End);
            startFacing = pathIncludingStart.Count > 0 ? movePath.Start.FacingToNeighbour(pathIncludingStart[0]) : stackToMove.Facing;
            return finalFacing;
        }

        /// <summary>
        /// Returns true when the tap was consumed, either by an order or by failure feedback, so
        /// AttemptToSelectTarget stops. False lets normal path movement run.
        /// </summary>
        static bool AttemptEmbarkDisembarkMove(SPos target)
        {
            List<GameUnit> movingUnits = GetMovingUnits();

            UnitStack destinationStack = UnitStack.GetStackAt(target);
            // Embark case: a land stack taps an adjacent naval stack of the same player.
            if (destinationStack != null && destinationStack.IsNaval && destinationStack.Player == selectedStack.Player && !selectedStack.IsNaval)
            {
                // A ship that is not adjacent is not boarded. Returning false lets a normal move
                // toward it be planned instead.
                if (selectedStack.LastMapPos.IsAdjacent(destinationStack.LastMapPos))
                {
                    if (NavalHelper.CanEmbark(SelectedStack, movingUnits, destinationStack))
                    {
                        // When every unit boards, the old stack is left empty, so the selection
                        // moves to the ship.
                        bool allUnitsMove = movingUnits.Count == selectedStack.NumUnits;
                        Orders.OrderEmbark(selectedStack, movingUnits, destinationStack);

                        TriggerHelper.UnitsEmbarked(destinationStack);

                        if (allUnitsMove)
                        {
                            // Select new stack.
                            // Because selected stack is now empty
                            SelectStack(destinationStack);
                            StackDisplay.OpenForStack(destinationStack);
                        }
                        else
                        {
                            // Update the stack display - units are removed.
                            StackDisplay.OpenForStack(SelectedStack);
                            ListDisplay.UpdateStack(selectedStack);
                            ListDisplay.UpdateStack(destinationStack);
                        }

                        Sound2D.PlayUI("MoveConfirm");
                        MarkerManager.ShowSuccessMarker(target, MarkerManager.MarkerStyle.Selection);
                    }
                    else
                    {
                        MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);

                        TriggerHelper.MoveFailedTrigger(selectedStack, target);

                        Sound2D.PlayUI("MoveFail");
                    }

                    // whatever they want it is - don't want to do normal movement order
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Used if we are a naval unit and want to move into land
                if (SelectedStack.IsNaval && !SMap.Current.GetTerrain(target).IsWater)
                {
                    // Set when the picked units mix naval and land units, which means the stack is
                    // split.
                    bool initialStackRemains = false;
                    if (StackDisplay.NumSelectedUnits != 0)
                    {
                        // Have selected some units
                        if (!movingUnits.Exists(x => !x.UnitType.IsNaval))
                        {
                            // Only naval units are selected - nothing can land
                            return false;
                        }
                        // Check whether there are land and sea units in the original list - this means that the stack is split  
                        initialStackRemains = movingUnits.Exists(x => x.UnitType.IsNaval) && movingUnits.Exists(x => !x.UnitType.IsNaval);
                    }
                    else
                    {
                        // All units are moving - include any embarked units too
                        List<GameUnit> movingEmbarkedUnits = new List<GameUnit>();
                        // With nothing picked, the movers are the naval units plus everything
                        // embarked on them. The naval units are then removed below, leaving only
                        // the embarked land units.
                        foreach (GameUnit u in movingUnits)
                        {
                            if (u.NumEmbarkedUnits > 0)
                            {
                                movingEmbarkedUnits.AddRange(u.EmbarkedUnits);
                            }
                        }

                        // With nothing embarked, a tap on land is treated as an ordinary move
                        // order.
                        if (movingEmbarkedUnits.Count == 0)
                        {
                            // No land units are embarked on the naval units - just accept regular move orders
                            return false;
                        }
                        movingUnits.AddRange(movingEmbarkedUnits);
                    }

                    // remove any naval units from disembarking on land - the land units in it may disembark there.
                    movingUnits.RemoveAll(x => x.UnitType.IsNaval);
                    // An X of -1 marks that no landing hex was found.
                    SPos landingPos = GetLandingPosition(movingUnits, target);
                    if (landingPos.X == -1)
                    {
                        MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);

                        TriggerHelper.MoveFailedTrigger(selectedStack, target);

                        Sound2D.PlayUI("MoveFail");
                    }
                    else
                    {
                        if (initialStackRemains)
                        {
                            return true;
                        }

                        DisEmbarkUnits(movingUnits, landingPos, target);
                    }

                    // whatever they want it is - don't want to do normal movement order
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the landing hex, or (-1, -1) when none is found. An adjacent target can only be
        /// landed on directly; it is never reached through another neighbour.
        /// </summary>
        static SPos GetLandingPosition(List<GameUnit> movingUnits, SPos target)
        {
            SPos landingPos = new SPos(-1, -1);
            if (target.IsAdjacent(selectedStack.LastMapPos))
            {
                if (NavalHelper.CanDisembarkAt(SelectedStack, movingUnits, target))
                {
                    return target;
                }

                return landingPos;
            }

            HexMoveCaps moveCaps = new HexMoveCaps(movingUnits);
            HexMovePath.MovementRestriction restriction = HexMovePath.MovementRestriction.None;
            SPos bestLandingPos = landingPos;
            int bestTime = int.MaxValue;
            HexMovePath landingToTargetPath;
            // Each neighbour of the ship where the units may disembark is tried, and the best time
            // so far is passed as the last argument. For example, a neighbour reaching the target
            // in 5 is replaced by a later one returning a path of time 3.
            foreach (SPos neighbour in selectedStack.LastMapPos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (NavalHelper.CanDisembarkAt(SelectedStack, movingUnits, neighbour))
                {
                    landingToTargetPath = HexMovePath.GetPath(neighbour, target, selectedStack.Player, moveCaps, restriction, bestTime);
                    if (landingToTargetPath != null)
                    {
                        bestLandingPos = neighbour;
                        bestTime = landingToTargetPath.GetTime();
                    }
                }
            }

            return bestLandingPos;
        }

        /// <summary>
        /// The disembark is ordered first. When the target lies beyond the landing hex, a new path
        /// is then ordered for the stack found at that hex.
        /// </summary>
        static void DisEmbarkUnits(List<GameUnit> movingUnits, SPos landingPos, SPos target)
        {
            Orders.OrderDisembark(selectedStack, movingUnits, landingPos);

            Sound2D.PlayUI("MoveConfirm");
            MarkerManager.ShowSuccessMarker(target, MarkerManager.MarkerStyle.Selection);

            StackDisplay.OpenForStack(selectedStack);

            if (target != landingPos)
            {
                // The landed stack is looked up after the disembark order, at landingPos.
                UnitStack landedStack = UnitStack.GetStackAt(landingPos);
                HexMoveCaps caps = new HexMoveCaps(movingUnits);
                HexMovePath.MovementRestriction restriction = HexMovePath.MovementRestriction.None;
                HexMovePath path = HexMovePath.GetPath(landingPos, target, selectedStack.Player, caps, restriction, int.MaxValue);
                if (path == null)
                {
                    // A failed re-path is logged and reported as a failed move. The disembark
                    // already ordered stays in place.
                    MyDebug.Error("Units", "Failed to recreate path when disembarking");
                    MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);

                    TriggerHelper.MoveFailedTrigger(selectedStack, target);

                    Sound2D.PlayUI("MoveFail");
                    return;
                }
                OrderMove(landedStack, movingUnits, path, target);
            }
        }

        /// <summary>
        /// Returns new lists, so the AddRange and RemoveAll calls in AttemptEmbarkDisembarkMove do
        /// not change the stack's, split's or display's own lists.
        /// </summary>
        static List<GameUnit> GetMovingUnits()
        {
            // DECIDE WHAT UNITS ARE MOVING
            List<GameUnit> movingUnits;
            if (StackDisplay.NumSelectedUnits == 0)
            {
                // to be decided by the order
                if (StackDisplay.ActiveSplit == -1)
                {
                    movingUnits = new List<GameUnit>(selectedStack.Units);
                }
                else
                {
                    movingUnits = new List<GameUnit>(selectedStack.Splits[StackDisplay.ActiveSplit].Units);
                }
            }
            else
            {
                // manual
                movingUnits = new List<GameUnit>(StackDisplay.GetSelectedUnits());
            }
            return movingUnits;
        }
        #endregion

        /// <summary>
        /// Looks for another stack that can take part in the assault. The selected stack is
        /// skipped. Another player's stack counts only if it is not the owner's, is at war with the
        /// owner, and can fight alongside the selected stack's player.
        /// </summary>
        static bool TestAnyStacksCanHelpAssaultingSettlement(Settlement settlement, UnitStack selectedStack)
        {
            foreach (UnitStack stack in UnitStack.Stacks)
            {
                if (stack == selectedStack)
                {
                    continue;
                }

                if (stack.Player != selectedStack.Player)
                {
                    if (stack.Player == settlement.Owner)
                    {
                        continue;
                    }

                    if (!stack.Player.Relations.AtWar(settlement.Owner))
                    {
                        continue;
                    }

                    if (!DipHelper.CanFightTogether(stack.Player, selectedStack.Player))
                    {
                        continue;
                    }
                }

                // A stack that cannot attack this settlement is skipped, wherever it stands.
                if (!SettlementHelper.CanAttackSettlement(settlement, stack, true))
                {
                    continue;
                }

                // A stack already heading for the settlement's Square counts as help, even from
                // far away.
                if (stack.DestinationSquare == settlement.Square)
                {
                    // This stack will help
                    return true;
                }

                if (stack.HexPath != null)
                {
                    // moving elsewhere - will not help
                    continue;
                }

                // A stack with no path counts as help when within 1 of the settlement. It also
                // counts when within 2 and adjacent to the selected stack: for example, distance 2
                // next to the selected stack counts, but distance 3 does not.
                int distance = SettlementHelper.DistanceToSettlement(settlement, stack.LastMapPos);

                if (distance <= 1)
                {
                    // stopped next to settlement, will help
                    return true;
                }

                if (stack.LastMapPos.IsAdjacent(selectedStack.LastMapPos))
                {
                    // stacked next to the selected stack and close to the settlement, will help
                    if (distance <= 2)
                    {
                        return true;
                    }
                }
            }
            // No qualifying stack was found, so the caller shows the assault warning.
            return false;
        }
    }
}
