/*
 * Offers a shoot-at-structure play to the battle AI. CanAssignUnit filters which units may take
 * the play, GetValueToAssign scores each candidate, and AssignUnit links the unit back to this
 * play. OrderUnits then gives each assigned unit a firing position index and issues ShootAtTarget.
 * Indices 0 to 2 are firing positions, and 3 is a resting position kept for units that are static
 * in battle. The bookkeeping used to share out positions is static, so every instance uses the
 * same copy, and it is rebuilt at the start of each multi-unit OrderUnits call.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public class PlayOptionShootStructure : PlayOption
    {
        /// <summary>
        /// Structure that every assigned unit is ordered to shoot at; it also feeds the ammo
        /// choice, the range checks and the distance and breach scoring.
        /// </summary>
        public BattleStructureTarget TargetStructure;
        public PlayOptionShootStructure(BattleStructureTarget target) : base(PlayType.Shoot)
        {
            this.TargetStructure = target;
        }
        /// <summary>
        /// Count of firing slots; the index equal to this value is the resting slot, which lies
        /// outside the slots tracked in firingPositionsUsed.
        /// </summary>
        private const int NumFiringPositions = 3;

        /// <summary>
        /// Scratch flags shared by all instances, one per firing slot; they only mean something
        /// inside a single OrderUnits call.
        /// </summary>
        static bool[] firingPositionsUsed = new bool[NumFiringPositions];
        /// <summary>
        /// Scratch list of mobile units whose current slot was already claimed earlier in the same
        /// pass.
        /// </summary>
        static List<BattleUnit> needToChangePosition = new List<BattleUnit>();
        
        internal override void OrderUnits()
        {
            if (this.AssignedUnits.Count == 1)
            {
                if (this.AssignedUnits[0].Unit.UnitType.IsStaticInBattle) //CORE-ARTILLERY
                {
                    this.AssignedUnits[0].ActionPositionIndex= NumFiringPositions; //resting position
                }
                else
                {
                    // A lone mobile unit takes slot 0, and no slot tracking is done.
                    this.AssignedUnits[0].ActionPositionIndex = 0;
                }
            }
            else
            {
                //more than one unit, try to distribute them among target positions
                //or if artillery move substitute to resting position if no other position is available
                for (int index = 0; index < firingPositionsUsed.Length; index++)
                {
                    firingPositionsUsed[index] = false;//in our logic we might not need them all, but all available positions need to be 'cleared'
                }
                needToChangePosition.Clear();

                // The first pass keeps each mobile unit's existing slot where it is free, so units
                // that already hold distinct slots do not shuffle; an index of 3 or more is folded
                // to 0 first.
                for (int i = 0; i < AssignedUnits.Count; i++)
                {
                    BattleUnit bu = AssignedUnits[i];
                    if (bu.Unit.UnitType.IsStaticInBattle) //CORE-ARTILLERY
                    {
                        bu.ActionPositionIndex = NumFiringPositions;//resting position
                    }
                    else
                    {
                        if (bu.ActionPositionIndex >= NumFiringPositions)
                        {
                            bu.ActionPositionIndex = 0;
                        }
                        // The first unit seen claims a slot; later units with the same index wait
                        // for the second pass.
                        if (firingPositionsUsed[bu.ActionPositionIndex])
                        {
                            //already occupied , do not  change value yet
                            needToChangePosition.Add(bu);
                        }
                        else
                        {
                            firingPositionsUsed[bu.ActionPositionIndex] = true;
                        }
                    }
                }
                if (needToChangePosition.Count > 0)
                {
                    // The second pass gives each waiting unit the lowest free slot. Example: three
                    // mobile units all at index 0 end with 0, 1 and 2; a fourth finds no free slot
                    // and keeps index 0, sharing it.
                    foreach (BattleUnit bu in needToChangePosition)
                    {
                        for (int i = 0; i < NumFiringPositions; i++)
                        {
                            if (!firingPositionsUsed[i])
                            {
                                firingPositionsUsed[i] = true;//found a free position
                                bu.ActionPositionIndex = i;
                                break;
                            }
                        }
                    }
                }
            }
            foreach (BattleUnit bu in this.AssignedUnits)
            {
                // Runs on every assigned unit, static ones included, after all indices are
                // settled, so each shot uses the unit's final slot.
                bu.ShootAtTarget(this.TargetStructure, bu.ActionPositionIndex);
            }
        }
        internal override void AssignUnit(BattleUnit bu)
        {
            this.AssignedUnits.Add(bu);
            bu.AssignedTo = this;
        }

        /// <summary>
        /// Scores a candidate unit for this play; 0 means do not assign.
        /// </summary>
        internal override float GetValueToAssign(BattleUnit bu)
        {
            if (this.Cancelled)
            {
                return 0.0f;
            }

            // Worked score during a settlement attack: a wall gives 200 + 200 = 400 before
            // distance, a gate 300, and any other structure 200, or 250 when a breach lies within
            // 20 units. Outside a settlement attack the base is 20.
            float value = 200f;

            if (bu.Controller.Battle.IsAttackOnSettlement)
            {
                if (this.TargetStructure.TargetObject.IsWall)
                {
                    value += 200f;
                }
                else if (this.TargetStructure.TargetObject.IsGate)
                {
                    value += 100f;
                }
                else
                {
                    //check breaches
                    foreach (BuildingCollisionObject bco in bu.Controller.Battle.Defences.breaches)
                    {
                        float dist = (bco.Pos2 - this.TargetStructure.WorldPos2).magnitude;
                        if (dist < 20)
                        {
                            value += 50;
                            break;//no need to check more
                        }
                    }
                }
            }
            else
            {
                
                //attacking a defence so lower priority for assigning shoot option unit
                value = 20f;
            }

            // Once four units hold this play, any further candidate scores 0; this cap is checked
            // before the distance and bonus multipliers.
            if(AssignedUnits.Count>3)
            {
                return 0.0f;
            }
			
			Vector2 v = this.TargetStructure.WorldPos2 - bu.Unit.WorldPos2;
			float d = v.magnitude;
			value = ModifyPriorityForDistance(value, d, 0.7f, 20.0f);
			
            // The bonuses stack: a unit already aiming at this structure, joining a play that
            // others hold, gets 1.5 × 2 = 3 times the distance-adjusted value.
            if (bu.TargetStructure == TargetStructure)
                value *= 1.5f; //prefer wanting to shoot at the same as target shooting at//

            if (AssignedUnits.Count > 0)
                value *= 2f; // prefer wanting to shoot at something another of our units is shooting at

            return value;
        }

        /// <summary>
        /// Rejects, in this order: cancelled plays; units off the soldier grid, without missiles,
        /// in combat or with zero range; and units for which ChooseAmmo finds no projectile for
        /// this structure's hit points and burnability.
        /// </summary>
        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (this.Cancelled)
                return false;

            GameUnit gu = bu.Unit;
            if (!gu.OnSoldierGrid)
                return false;

            UnitType ut = gu.UnitType;
            if (!ut.HasMissiles)
            {
                return false;
            }

            if (gu.AnyInCombat)
                return false;

            if (bu.MaxShootingRange == 0)
                return false;

            ProjectileType pt =
                ProjectileManager.ChooseAmmo(gu.OwningPlayer, ut.FirstShootingElement.Projectile, this.TargetStructure.InitialHitPoints,
                                              this.TargetStructure.Burnable);
            if (pt == null)
                return false;

            //for artillery
            if (ut.IsStaticInBattle)
            {
                // Static units cannot move, so the target must already be within range and inside
                // the chosen ammo's firing arc, measured from the unit's facing.
                float dist = (bu.Unit.WorldPos2 - this.TargetStructure.WorldPos2).magnitude;
                if(dist>bu.MaxShootingRange)
                    return false;
                if (!BattleUtils.PointInFiringArc(this.TargetStructure.WorldPos, gu.WorldPos2, gu.Facing, pt.HalfFiringArcDegrees))
                    return false;
            }

            //CORE-NAVAL
            //for naval
            if (ut.IsNaval)
            {
                // Naval units get only the range check, not the arc test.
                float dist = (bu.Unit.WorldPos2 - this.TargetStructure.WorldPos2).magnitude;
                if(dist>bu.MaxShootingRange)
                    return false;
            }

            return true;
        }

        internal override bool MayProceed()
        {
            // The play can go ahead as soon as it holds one unit.
            if (AssignedUnits.Count < 1)
                return false;
            return true;
        }

        internal override float FailAmount()
        {
            return 1.0f; //if we fail, the unit will be turned to regroup
        }
        public override string ToString()
        {
            return "Shoot " + TargetStructure.TargetName;
        }
    }
}
