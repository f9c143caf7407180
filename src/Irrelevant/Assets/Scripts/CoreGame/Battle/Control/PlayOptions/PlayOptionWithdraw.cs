/*
 * Handles units whose plan is to withdraw. CanAssignUnit admits only mobile units on that plan
 * that are not in combat, and every admitted unit scores a flat 100. If the battle is more than
 * half over, OrderUnits sends all units off the field. Otherwise it marches the idle units of each
 * unit stack to a line near the edge of the battle area, in the direction of that stack's retreat
 * square. The play may always proceed and reports no failure amount.
 */
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public class PlayOptionWithdraw : PlayOption
    {

        public PlayOptionWithdraw() : base(PlayType.Withdraw)
        {

        }

        internal override void OrderUnits()
        {
            if (this.AssignedUnits.Count == 0)
                return;

            // All assigned units are taken to share one battle, so the first unit's controller
            // supplies it.
            BattleInstance bi = AssignedUnits[0].Controller.Battle;

            // More than half over counts as a rout: Withdraw is called on every unit, with no
            // formation kept.
            bool attackerOver = (bi.ProportionOver > 0.5f);
            if (attackerOver)
            {
                //if we're defeated enough, we just flee
                foreach (BattleUnit bu in this.AssignedUnits)
                {
                    bu.Unit.Withdraw();
                }

            }
            else
            {
                //if the battle is in balance, we do fighting retreats
                List<UnitStack> stackList = new List<UnitStack>();
                // The deepest formation among all assigned units sets the look-ahead distance for
                // every stack.
                float maxDepth = 0;
                foreach (BattleUnit bu in this.AssignedUnits)
                {
                    if (!stackList.Contains(bu.Unit.Stack))
                        stackList.Add(bu.Unit.Stack);
                    if (bu.Unit.FormationDepth > maxDepth)
                        maxDepth = bu.Unit.FormationDepth;
                }
                foreach (UnitStack es in stackList)
                {
                    UnityEngine.Vector2 retreatDir;

                    SPos targetSPos;
                    if (!es.GetRetreatHex(out targetSPos))
                    {
                        continue; //nowhere to retreat
                    }
                    // The retreat direction runs from the stack's position toward the centre of
                    // its retreat square.
                    retreatDir = SMap.SquareCenterToWorld(targetSPos).ToPos2() -es.WorldPos2;
                    if (retreatDir.sqrMagnitude == 0)
                        continue; //we're *in* our preferred retreat hex
                    retreatDir.Normalize();

                    UnityEngine.Vector2 start_pos2 = es.WorldPos2;
                    UnityEngine.Vector2 breachEndPos = start_pos2;
                    // Steps the end point 5 units at a time along the retreat direction until a
                    // point 10 + maxDepth further on falls outside the battle area. Example: with
                    // maxDepth 6 the look-ahead is 16 units; if it already leaves the area at the
                    // start, the line forms at the stack's own position.
                    while (true)
                    {
                        UnityEngine.Vector2 key_pos2 = breachEndPos + retreatDir * (10f + maxDepth);
                        SPos keyPosSPos = SMap.WorldToSquare(key_pos2.x, key_pos2.y);
                        if (!bi.Includes(keyPosSPos))
                            break;
                        breachEndPos += retreatDir * 5f;
                    }

                    // Units face opposite to the retreat direction, back toward the field.
                    float exitWorldFacing = GameUtils.Vec2ToFacing(retreatDir);
                    exitWorldFacing = GameUtils.ReverseFacing(exitWorldFacing);
                    // Perpendicular to the retreat direction; used to lay the units of a stack
                    // side by side.
                    UnityEngine.Vector2 exitSideMove = new UnityEngine.Vector2(retreatDir.y, -retreatDir.x);

                    foreach (BattleUnit bu in this.AssignedUnits)
                    {
                        if (bu.Unit.Stack != es)
                            continue; //only process our current married stack
                        if (bu.Unit.CurrentAction != UnitControl.UnitAction.Idle)
                            continue; //this guy is engaged
                        bu.OrderMoveIfNotCurrentDestination(breachEndPos, exitWorldFacing, 5f, 5);
                        // The next unit starts one unit past this unit's formation width; a
                        // skipped non-idle unit leaves no gap.
                        breachEndPos += exitSideMove * (bu.Unit.FormationWidth + 1f);
                    }
                }

            }
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            this.AssignedUnits.Add(bu);
            bu.AssignedTo = this;
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            // Rejects units that are not on the withdraw plan, are in combat, are static in battle
            // or are inside a settlement.
            if (bu.CurrentPlan != UnitBattlePlan.Withdraw || bu.Unit.AnyInCombat)
            {
                return false;
            }

            if (bu.Unit.UnitType.IsStaticInBattle) //CORE-ARTILLERY
            {
                return false;
            }

            //CORE-NAVAL-DONE
            if(bu.Unit.InsideSettlement) //cannot withdraw ships that are docked
            {
                return false;
            }
            return true;
        }


        internal override float GetValueToAssign(BattleUnit u)
        {
            return 100f; //any unit in withdraw plan should be assigned if do not have other better options
        }

        internal override bool MayProceed()
        {
            return true;
        }

        internal override float FailAmount()
        {
            return 0;
        }
    }

}
