/*
 * Drives one GameUnit's part in a battle: it keeps that unit's targets, assigned play option,
 * current plan and formation rows, and turns those decisions into move, shoot, evade and charge
 * orders on the unit. Each allocation round, PrepareForOrderAssignment first updates the plan and
 * the strength estimates. It then moves AssignedTo into LastAssignedTo and clears it, so
 * UpdatePlan and AttackBreach can read what the unit was doing before. Most order methods put the
 * unit's elements on the soldier grid, check OKToChangeOrders, and skip re-ordering when the unit
 * is already at or heading to a close-enough spot. Routes come from Pathing.GetWayPoints: the
 * first waypoint replaces the destination and the rest are queued. The private movingToUnfoul flag
 * is set when the unit is sent out of the settlement's bounding area. It blocks attack and
 * structure-shooting moves until PrepareForOrderAssignment sees the unit Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;


namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control {
    /// <summary>
    /// We use an instance of this per GameUnit in a battle...that is to divide a GameUnit up between one or more BGs,
    /// we have one of these per GameUnit per BG.  Since a GameUnit is only in one BG at a time, this isn't really a
    /// problem.
    /// </summary>
    public class BattleUnit {
        public GameUnit Unit;

        public BattlePlayerController Controller;

        /// <summary>
        /// Stack the unit was placed from; its Units list and Formation give FormationRowInStack,
        /// and its CurrentBattle supplies the battle used for pathing.
        /// </summary>
        public UnitStack Stack;
        /// <summary>
        /// Set by SetTargetUnit and by the unit overload of ShootAtTarget, and cleared by the
        /// structure overload, so at most one of TargetUnit and TargetStructure is set after a
        /// shoot order.
        /// </summary>
        public BattleUnit TargetUnit;
        /// <summary>
        /// Set by the structure overload of ShootAtTarget and cleared by the unit overload.
        /// </summary>
        public BattleStructureTarget TargetStructure;
        /// <summary>
        /// Option chosen for this unit in the current allocation round; PrepareForOrderAssignment
        /// nulls it before allocation and keeps the old value in LastAssignedTo.
        /// </summary>
        public PlayOptions.PlayOption AssignedTo;
        public PlayOptions.PlayOption LastAssignedTo;

        /// <summary>
        /// Latched true by UpdatePlan the first time any element is in combat; nothing in this
        /// class resets it.
        /// </summary>
        public bool HasBeenInCombat;

        /// <summary>
        /// Only recalculated when the unit type has missiles, taken from the first live element
        /// that has a projectile; the shooting code works with 90%, 75% and 80% of this range.
        /// </summary>
        public float MaxShootingRange;
        public ProjectileType DefaultAmmo;
        
        /// <summary>
        /// Strength estimates rebuilt by ComputePreAllocationData each round, before play options
        /// are assigned.
        /// </summary>
        public float CombatValue;
        public float DefenseValue;
        public float ShootingValue;
        public float CombatDensity;

        /// <summary>
        /// The current effective battlePlan...this is only changed if we are assigned to an outflanking group and we arrive...
        /// </summary>
        public UnitBattlePlan CurrentPlan; 
        public bool ReleasedToAttack;
        /// <summary>
        /// Set in the constructor when an ambushing unit stands on concealing terrain; UpdatePlan
        /// clears it once the unit has had an earlier assignment.
        /// </summary>
        public bool HidingInAmbush;
        /// <summary>
        /// When set, CanMoveToShoot refuses to move while the battle group is lining up, waiting or
        /// advancing to shoot.
        /// </summary>
        public bool NeedToLineUp;

        /// <summary>
        /// This is where we want to stop when lining up: the destination of our last position segment.
        /// </summary>
        public GameUnit.Position PositionInLine;
        /// <summary>
        /// Dereferenced by CanMoveToShoot whenever NeedToLineUp is true, so it must be assigned
        /// before that flag is set.
        /// </summary>
        public BattleGroup BattleGroup;

        /// <summary>
        /// Row of this unit in its stack's formation, found from its index in Stack.Units; stays 0
        /// when the unit is not in that list.
        /// </summary>
        public int FormationRowInStack;
        public int FormationRowInBattle;

        /// <summary>
        /// Set on the target by SetTargetUnit and ShootAtTarget respectively; this class never
        /// clears them.
        /// </summary>
        public bool TargetedForMelee;
        public bool TargetedForShooting;

        public QuickBattle.QBUnit QBUnit;

        /// <summary>
        /// Chooses which of three shooting spots around a structure to use: 1 and 2 rotate the
        /// approach by +30 and -30 degrees, any other value goes straight out from the structure's
        /// facing.
        /// </summary>
        public int ActionPositionIndex;
        /// <summary>
        /// True while the unit walks out of the settlement bounds; MoveToAttackTarget and the
        /// structure ShootAtTarget do nothing meanwhile.
        /// </summary>
        private bool movingToUnfoul;
        /// <summary>
        /// Progress of a breach assault: AttackBreach and PrepareToAttackBreach reset it to 0, an
        /// approach order sets 1 and fighting at the breach sets 2.
        /// </summary>
        private int ActionStepReached;

        public bool IsRowEndUnit = true;



        /// <summary>
        /// Starts from the unit's own battle plan. Ambush is kept only if the terrain at the
        /// stack's last map position can conceal; otherwise SetAlternativePlanToAmbush picks
        /// another plan.
        /// </summary>
        public BattleUnit(GameUnit gu, UnitStack st, BattlePlayerController ctrlr, bool isAttacker) {
            Unit = gu;
            Stack = st;
            CurrentPlan = gu.BattlePlan;
            if (gu.BattlePlan == UnitBattlePlan.Ambush) {
                if (SMap.Current.GetTerrain(gu.Stack.LastMapPos).CanConceal) {
                    HidingInAmbush = true;
                }
                else {
                    SetAlternativePlanToAmbush();
                }
            }

            // IndexOf returns -1 when the unit is not in the stack's list, and the formation row
            // is then left at its default.
            int index = Stack.Units.IndexOf(gu);
            if (index != -1) {
                FormationRowInStack = Stack.Formation.GetRow(index);
            }
            Controller = ctrlr;
            // The quick-battle proxy is built last, after Controller is set.
            QBUnit = new QuickBattle.QBUnit(this, isAttacker);
        }

        /// <summary>
        /// Order matters: UpdatePlan runs while AssignedTo still holds the previous round's option
        /// and LastAssignedTo the one before, and only then are they shifted and cleared.
        /// </summary>
        public void PrepareForOrderAssignment() {
            UpdatePlan();
            LastAssignedTo = AssignedTo;
            AssignedTo = null;
            ComputePreAllocationData();
            // movingToUnfoul is cleared only once the unit is Idle, so a unit still walking clear
            // of the settlement keeps blocking new attack orders.
            if (Unit.CurrentAction == UnitControl.UnitAction.Idle) {
                movingToUnfoul = false;
            }
        }

        /// <summary>
        /// Averages per-element ratings over the unit type's element list, without weighting by
        /// live counts. Example: skill attack 3 and defence 2, weapon 2 and 1, armour 2, horse
        /// defence 2, shield 1 give attack 3+2+2+1+2+1+1 = 12 and defence 2+1+2+1+1 = 7.
        /// </summary>
        public void ComputePreAllocationData() {
            UnitType ut = Unit.UnitType;

            float combatAttack = 0.0f;
            float combatDefense = 0.0f;
            foreach (UnitType.Element el in ut.Elements) {
                combatAttack += el.CombatSkillClass.Attack + el.CombatSkillClass.Defense +	// Attack Skill
						        el.WeaponClass.Attack + el.WeaponClass.Defense +			// weapon
						        el.ArmorClass.Defense + el.ArmorClass.HorseDefense / 2 +	// Armour
						        el.ShieldClass.Defense;
                combatDefense += el.CombatSkillClass.Defense + el.WeaponClass.Defense +	// Defense Skill
						         el.ArmorClass.Defense + el.ArmorClass.HorseDefense / 2 +	// Armour
						         el.ShieldClass.Defense;
            }

            combatAttack /= ut.Elements.Count;
            combatDefense /= ut.Elements.Count;
            // Ratio of the attacker and defender kill-chance adjustments for the unit's current
            // efficiency; it scales every value below.
            float killAdjust = CombatRules.KillChanceAdjustmentForAttackerEfficiency(Unit.CurrentEfficiency) / CombatRules.KillChanceAdjustmentForDefendererEfficiency(Unit.CurrentEfficiency);

            // With 100 live elements, killAdjust 1 and combatAttack 12: 100 * 12 / 9 = 133.3.
            CombatValue = Unit.NumLiveElements * killAdjust * combatAttack / 9f;
            // DefenseValue uses combatDefense, the average defence sum. With 100 live elements,
            // killAdjust 1 and an average defence sum of 14, 100 * 14 / 7 = 200.
            DefenseValue = Unit.NumLiveElements * killAdjust * combatDefense / 7f;
            // Grows with the square root of live elements: 100 elements give 10 * 12 / 1.2 = 100,
            // and 400 give 200, so four times the men only doubles density.
            CombatDensity = (float)Math.Sqrt(Unit.NumLiveElements) * killAdjust * combatAttack / 1.2f;

            // ShootingValue is reset on every call, but MaxShootingRange and DefaultAmmo are only
            // reassigned for missile units, so other units keep their earlier values.
            ShootingValue = 0.0f;
            if (ut.HasMissiles) {
                MaxShootingRange = 0.0f;
                // Only the first element with live soldiers and a projectile counts, because of
                // the break; its first ammo choice sets range and value. Example: 40 live, hit
                // damage 3, attack bonus 1 give 160, halved to 80 below.
                for (int index = 0; index <Unit.LiveElementCounts.Length; ++index) {
                    if (Unit.LiveElementCounts[index] > 0 && ut.Elements[index].Projectile != null) {
                        DefaultAmmo = ut.Elements[index].Projectile.AmmoChoices[0];
                        MaxShootingRange = DefaultAmmo.MaxRange;
                        ShootingValue += Unit.LiveElementCounts[index] * (DefaultAmmo.HitDamage + ut.Elements[index].Projectile.AttackBonus);
                        break;
                    }
                }
            }
            ShootingValue /= 2.0f;
        }

        /// <summary>
        /// Outflanking becomes Attack when the unit is in combat, when its outflank option reports
        /// arrival, or when it has no assignment and either its previous one was an outflank or the
        /// battle's ProportionOver exceeds 0.1.
        /// </summary>
        public void UpdatePlan() {
            if (Unit.AnyInCombat) {
                HasBeenInCombat = true;
            }

            if (CurrentPlan == UnitBattlePlan.Outflank) {
                if (Unit.AnyInCombat) {
                    CurrentPlan = UnitBattlePlan.Attack;
                }
                else if (AssignedTo != null && AssignedTo is PlayOptions.PlayOptionOutflank) {
                    PlayOptions.PlayOptionOutflank poo = AssignedTo as PlayOptions.PlayOptionOutflank;
                    if (poo.HasArrived(this)) {
                        CurrentPlan = UnitBattlePlan.Attack;
                    }
                }
                else if (AssignedTo == null) {
                    if (LastAssignedTo != null && LastAssignedTo is PlayOptions.PlayOptionOutflank) {
                        CurrentPlan = UnitBattlePlan.Attack;
                    }
                    else if (Stack.CurrentBattle.ProportionOver > 0.1f) {
                        CurrentPlan = UnitBattlePlan.Attack;
                    }
                }
            }

            // An ambush is sprung once any previous assignment exists: evading troops switch to
            // Harass, everyone else to Attack.
            if (HidingInAmbush && LastAssignedTo != null) {
                HidingInAmbush = false;
                if (Unit.UnitType.CanEvade) {
                    CurrentPlan = UnitBattlePlan.Harass;
                }
                else {
                    CurrentPlan = UnitBattlePlan.Attack;
                }
            }

        }

        /// <summary>
        /// Checks run in order, so a unit that can evade gets Harass even if it is also non-combat.
        /// </summary>
        public void SetAlternativePlanToAmbush() {
            if (Unit.UnitType.CanEvade) {
                CurrentPlan = UnitBattlePlan.Harass;
            }
            else if (Unit.UnitType.NonCombat) {
                CurrentPlan = UnitBattlePlan.Withdraw;
            }
            else {
                CurrentPlan = UnitBattlePlan.Reserve;
            }
        }


        /// <summary>
        /// TargetUnit must be set before MoveToAttackTarget, which reads it.
        /// </summary>
        public void SetTargetUnit(BattleUnit b) {
            b.TargetedForMelee = true;
            TargetUnit = b;
            CheckOnSoldierGrid();
            MoveToAttackTarget();
        }

        /// <summary>
        /// Target fields are recorded before OKToChangeOrders, so they hold even when the unit is
        /// busy reforming and gets no new order now.
        /// </summary>
        public void ShootAtTarget(BattleUnit b) {
            b.TargetedForShooting = true;
            TargetUnit = b;
            TargetStructure = null;
            CheckOnSoldierGrid();

            GameUnit tu = b.Unit;
            if (!OKToChangeOrders()) {
                return;
            }

            // For a mobile unit the shot is tried from the current spot, then from its final
            // destination, then against the target's position predicted 10 seconds ahead. If
            // either later check passes, the current movement is kept and the method returns.
            if (!Unit.UnitType.IsStaticInBattle && CanMoveToShoot()) {
                bool outOfRange;
                bool outOfAngle;
                if (!CanShootAtEnemy(Unit.WorldPos2, Unit.Facing, tu.GetTargetPosition(), Unit.UnitType.CanShootBackwards, out outOfRange, out outOfAngle)) {
                    GameUnit.Position gp = Unit.GetFinalDestination();
                    if (gp != null) {
                        if (CanShootAtEnemy(gp.Pos2, gp.Facing, tu.GetTargetPosition(), Unit.UnitType.CanShootBackwards, out outOfRange, out outOfAngle)) {
                            // Wait at current destination
                            return;
                        }
                    }
                    Vector2 predictedTargetPos = GetPredictedEnemyPosition(tu, 10); // WARNING: Magic Number
                    if (CanShootAtEnemy(Unit.WorldPos2, Unit.Facing, predictedTargetPos, Unit.UnitType.CanShootBackwards, out outOfRange, out outOfAngle)) {
                        return;
                    }
                }
                // After a failed check at least one flag is true, and they reflect the last check
                // made; a failed chain therefore always ends in a reposition order here.
                if (outOfRange || outOfAngle) {
                    if (tu.InsideSettlement) {
                        GameUnit.Position newPos = GetBestPositionToShootPointInSettlement(tu.WorldPos2);
                        // Movement is skipped when the final destination is within a tenth of the
                        // range and 10 degrees; a range of 150 gives 15 m.
                        OrderMoveIfNotCurrentDestination(newPos.Pos2, newPos.Facing, MaxShootingRange / 10.0f, 10);
                    }
                    else {
                        GameUnit.Position newPos = GetPositionToShootAt(tu);
                        if (newPos != null) {
                            OrderMoveIfNotCurrentDestination(newPos.Pos2, newPos.Facing, MaxShootingRange / 10.0f, 10);
                        }
                        else {
                            // With no usable firing spot, ships drop their target and halt; land
                            // units turn in place to face the target.
                            if (Unit.UnitType.IsNaval) {
                                Unit.ShootAt(null);
                                StopMoving();
                            }
                            else {
                                Vector2 targetDir = tu.GetTargetPosition() - Unit.WorldPos2;
                                float facing = GameUtils.Vec2ToFacing(targetDir);
                                Unit.ReformAt(new GameUnit.Position(Unit.WorldPos2, facing));
                            }
                        }
                    }
                    return;
                }
            }

            // Reached when the target is in range and arc from the current position, or when the
            // unit may not move to shoot.
            Unit.ShootAt(b.Unit);
        }

        /// <summary>
        /// posIndex chooses the shooting spot through ActionPositionIndex and
        /// GetPositionToShootAtStructure.
        /// </summary>
        public void ShootAtTarget(BattleStructureTarget bst, int posIndex) {
            TargetStructure = bst;
            TargetUnit = null;
            CheckOnSoldierGrid();

            if (!OKToChangeOrders()) {
                return;
            }

            if (movingToUnfoul) return;

            // A unit inside the settlement's bounding area is first sent clear of it, except
            // defenders inside the settlement.
            if (NeedToClearSettlement()) {
                MoveToClearSettlement();
                return;
            }

            // Already shooting at this building, so the current action is left alone.
            if (Unit.CurrentAction == UnitControl.UnitAction.Shoot && Unit.TargetObject == bst.TargetObject) {
                return;
            }

            Vector2 targetPos = GameUtils.ToPos2(bst.WorldPos);
            // The shooter must stand within 45 degrees of the direction facing back into the
            // building's front; rearIssue below tests this.
            float targetFacing = GameUtils.ReverseFacing(bst.TargetObject.Facing);

            GameUnit.Position finalDest = Unit.GetFinalDestination();
            // While the unit is moving, its final destination is judged: within 90% of range, 15
            // degrees of aim and 45 degrees of the front, the move is allowed to finish.
            if (finalDest != null && (Unit.CurrentAction != UnitControl.UnitAction.Idle || Unit.HasMoreActions())) {
                Vector2 posToTarget = targetPos - finalDest.Pos2;
                float futureFacingToTarget = GameUtils.Vec2ToFacing(posToTarget);
                bool facingIssue = Mathf.Abs(Mathf.DeltaAngle(finalDest.Facing, futureFacingToTarget)) > 15.0f;
                bool rangeIssue = posToTarget.magnitude > MaxShootingRange * 0.9f;
                bool rearIssue = Mathf.Abs(Mathf.DeltaAngle(targetFacing, futureFacingToTarget)) > 45.0f;
                if (!rangeIssue && !rearIssue && !facingIssue) {
                    return;
                }
            }
            ActionPositionIndex = posIndex;

            // Ships skip repositioning and fall through to shooting.
            if (Unit.UnitType.IsNaval) {
                // don't do anything
            }
            else if (!Unit.UnitType.IsStaticInBattle) {
                Vector2 targetDir = targetPos - Unit.WorldPos2;
                float facing = GameUtils.Vec2ToFacing(targetDir);
                bool facingIssue = Mathf.Abs(Mathf.DeltaAngle(Unit.Facing, facing)) > 15.0f;
                bool rangeIssue = targetDir.magnitude > MaxShootingRange * 0.9f;
                bool rearIssue = Mathf.Abs(Mathf.DeltaAngle(targetFacing, facing)) > 45.0f;
                // Out of range or off the building's front: walk to the chosen shooting spot, with
                // a tolerance of a twentieth of the range.
                if (rangeIssue || rearIssue) {
                    GameUnit.Position newPos = GetPositionToShootAtStructure(bst, ActionPositionIndex);
                    OrderMoveIfNotCurrentDestination(newPos.Pos2, newPos.Facing, MaxShootingRange / 20.0f, 10);
                    return;
                }
                // Only the aim is off, so the order keeps the current position and changes only
                // the facing.
                if (facingIssue) {
                    Vector2 newPos = Unit.WorldPos2;
                    float newFacing = facing;
                    OrderMoveIfNotCurrentDestination(newPos, newFacing, MaxShootingRange / 20.0f, 10);
                    return;
                }
            }
            // Static units and ships always get here; mobile units only when position and facing
            // are already good.
            Unit.ShootAtBuilding(bst.TargetObject);
        }

        public void Evade(GameUnit.Position target) {
            if (!OKToChangeOrders()) {
                return;
            }

            GameUnit.Position dest = Unit.Destination;
            // Positions are compared exactly, so a destination differing by any amount triggers a
            // new evade order.
            if (dest != null && dest.Pos2 == target.Pos2) {
                return;
            }
            Unit.EvadeTo(target);
        }

        public void AttackBreach(BuildingCollisionObject breach) {

            // Part 1: update ActionStepReached according to what has happened since the last attempt
            PlayOptions.PlayOptionAttackBreach qor = LastAssignedTo as PlayOptions.PlayOptionAttackBreach; // don't use .As here, since speed is important and we know it implements the interface
            // Progress carries over only when last round's option was an attack on this same
            // breach and it reported the breach completed; any other history restarts at 0.
            if (qor != null && qor.Breach == breach && qor.breachCompleted) {	// As we have just attacked this breach
                if (Unit.CurrentAction != UnitControl.UnitAction.Idle || Unit.AnyInCombat) {
                    if (Unit.AnyInCombat) {
                        ActionStepReached = 2;                   // am attacking defenders
                    }
                    Vector2 breachDir = breach.Pos2 - Unit.WorldPos2;
                    // Squared distance 25 means within 5 m of the breach point.
                    if (breachDir.sqrMagnitude < 25.0f) { 	// 5m near breach
                        Controller.Battle.UnitReachedBreach(this, breach.IsGate);
                    }

                    // Starts the current player's faction battle-action music set if it is not
                    // already playing.
                    SoundManager.StartSetIfNotPlaying("BattleAction",
                        GameController.CurrentPlayer.Faction.MusicSet, false, true);
                    return;							    // and that is all for now
                }
            }
            else {
                ActionStepReached = 0;					    // either switching from other attack mode, or retry
            }
            // The grid and order checks come after Part 1, so a unit that is still busy with this
            // assault returns above without being re-ordered.
            CheckOnSoldierGrid();
            if (!OKToChangeOrders()) {
                return;
            }

            // Part 2: if we haven't reached the rally point yet, compute this point

            Vector2 norm = GameUtils.FacingToVec2(breach.Facing); // What we will do here is derived from the facing of the gate: normal points outside the gate
            // All points lie on the breach's outward normal: the rally point is 20 m outside, and
            // the walk target is 3 m plus half the breach width inside, e.g. 6 m for a 6 m wide
            // breach.
            Vector2 gateMidPoint = GameUtils.ToPos2(breach.Pos3);
            Vector2 rallyPoint = gateMidPoint + norm * 20.0f;
            Vector2 updateGateWalk = gateMidPoint - norm * (3.0f + breach.ItemWidth * 0.5f);
            float outsideFacing = GameUtils.ReverseFacing(breach.Facing);
            GameUnit us = Unit;
            // To reach this point with progress above 0, the previous option must be an attack on
            // this breach, so qor is not null here.
            if (ActionStepReached > 0) {
                BattleInstance bi = Controller.Battle;
                // The defenders of the breach belong to whichever side owns the settlement.
                foreach (BattleUnit f in (bi.AttackerOwnsSettlement ? bi.Attackers.BattleUnits() : bi.Defenders.BattleUnits())) {
                    if (f.AssignedTo != null && f.AssignedTo is PlayOptions.PlayOptionDefendBreach) {
                        PlayOptions.PlayOptionDefendBreach d = f.AssignedTo as PlayOptions.PlayOptionDefendBreach; // don't use As since we know it does
                        // Breaches are matched by Index rather than by reference.
                        if (d.Breach.Index == qor.Breach.Index) {
                            // we are attacking the unit assigned to the defence
                            if (us.TargetUnit == f.Unit) {
                                // If the defender is already the target, the unit only resumes
                                // fighting; otherwise it is ordered to charge it.
                                us.PokeCombat();		// No need to move; we are at the breach already
                            }
                            else {
                                us.Charge(f.Unit);
                            }
                            return;
                        }
                    }
                }

                if (Controller.Battle.SettlementHasUnallocatedDefenders() && ActionStepReached == 3) {
                    // We all know that means someone has a PlayOptionDefendBreach, but we can't find it...?
                    // Just a safety catch: if we can see the defender, sure, but why wait around otherwise...
                    var gpos = new GameUnit.Position(rallyPoint, outsideFacing);
                    Unit.SetDestination(gpos);
                    return;
                }
            }

            // Part 3: move towards the breach
            Vector2 gateApproachDistance = us.WorldPos2 - rallyPoint;
            float gateFacingDiff = Mathf.Abs(Mathf.DeltaAngle(us.Facing, outsideFacing));
            if (gateApproachDistance.magnitude < 3.0f && gateFacingDiff < 1.0f) {
                // Stage I
                Vector2 rallyPoint2 = gateMidPoint + norm * 4.0f;
                int width = breach.IsGate ? 4 : 8;
                // The formation is only narrowed, never widened.
                if (Unit.FormationWidth > width) {
                    Unit.ChangeFormation(new GameUnit.Position(rallyPoint2, outsideFacing), width, false);
                }
                us.SetNextDestination(new GameUnit.Position(updateGateWalk, outsideFacing));
                ActionStepReached = 1;
                Controller.Battle.UnitReachedBreach(this, breach.IsGate);
            }
            else {
                // Stage II
                GameUnit.Position gp = new GameUnit.Position(rallyPoint, outsideFacing);
                // Stage II: walk to the rally point, then queue the narrowing and the walk
                // through, so the whole approach is one queued sequence.
                List<GameUnit.Position> path = Pathing.GetWayPoints(Unit.Stack.CurrentBattle, Unit.WorldPos2, gp);
                Unit.SetDestination(path[0]);
                for (int index = 1; index < path.Count; ++index) {
                    Unit.SetNextDestination(path[index]);
                }
                Vector2 roughRallyPoint = gateMidPoint + norm * 4.0f;
                int roughWidth = breach.IsGate ? 4 : 8;
                Unit.ChangeFormation(new GameUnit.Position(roughRallyPoint, outsideFacing), roughWidth, false);
                Unit.SetNextDestination(new GameUnit.Position(updateGateWalk, outsideFacing));
            }
            ActionStepReached = 1;
        }

        /// <summary>
        /// Holds the unit waitDistance outside the breach on its outward normal, facing in, until
        /// it is released to assault.
        /// </summary>
        public void PrepareToAttackBreach(BuildingCollisionObject breach, float waitDistance) {
            CheckOnSoldierGrid();

            ActionStepReached = 0;
            if (!OKToChangeOrders()) {
                return;
            }

            Vector2 norm = GameUtils.FacingToVec2(breach.Facing);
            Vector2 gateMidPoint = GameUtils.ToPos2(breach.Pos3);
            Vector2 waitingSpot = gateMidPoint + norm * waitDistance;
            float outsideFacing = GameUtils.ReverseFacing(breach.Facing);
            // InPosition and IsMovingTo use the default tolerances of 2 m and 5 degrees.
            if (InPosition(waitingSpot, outsideFacing) || IsMovingTo(waitingSpot, outsideFacing)) return;

            // If the unit is already closer to the breach than to the waiting spot, it halts where
            // it is instead of walking back out; the halt happens only while it still has an
            // unreached destination.
            if ((waitingSpot - Unit.WorldPos2).sqrMagnitude > (breach.Pos2 - Unit.WorldPos2).sqrMagnitude) {
                if (Unit.Destination != null && !InPosition(Unit.Destination.Pos2, Unit.Destination.Facing)) StopMoving();
            }
            else if (!IsMovingTo(waitingSpot, outsideFacing)) {
                GameUnit.Position gp = new GameUnit.Position(waitingSpot, outsideFacing);
                List<GameUnit.Position> path = Pathing.GetWayPoints(Unit.Stack.CurrentBattle, Unit.WorldPos2, gp);
                Unit.SetDestination(path[0]);
                for (int index = 1; index < path.Count; ++index) {
                    Unit.SetNextDestination(path[index]);
                }
            }

        }

        /// <summary>
        /// The first call, made while the unit is off the soldier grid, makes a garrison unit
        /// appear directly at its post; later calls only walk it back to the post if it has
        /// drifted.
        /// </summary>
        public void DefendBreach(BuildingCollisionObject breach) {
            Vector2 wp = BreachDefencePlacementPos(breach);
            float facing = breach.Facing;
            GameUnit us = Unit;
            if (!us.OnSoldierGrid) {
                //  just arrived
                // VERY IMPORTANT: check for and possibly add units to garrison!
                us.SetStandardFormation();

                us.Hidden = false;
                us.Stack.UnitBecameVisible(Unit);
                BattleInstance bi = Unit.Stack.CurrentBattle;
                // Garrison bookkeeping is refreshed once the unit is visible and no longer hidden
                // inside the defences.
                bi.Defences.GarrisonUnitsChanged();
                // The position is set before the elements are added to the grid, so they appear at
                // the breach.
                us.SetPositionImmediate(new GameUnit.Position(wp, facing));
                us.ResetElementRandomSeeds();
                us.AddElementsToSoldierGrid();
            }
            else {
                if (!InPosition(wp, facing) && !IsMovingTo(wp, facing)) {
                    GameUnit.Position gp = new GameUnit.Position(wp, facing);
                    us.SetDestination(gp);
                }
            }
        }

        /// <summary>
        /// An Idle or shooting unit is judged by its actual position; a moving one by its current
        /// Destination. With deltaPos 2, a unit 1.5 m away gets no new order.
        /// </summary>
        public void MoveToIfNotThere(Vector2 targetPos, float targetFacing, float deltaPos, float deltaFacing) {
            bool atDestination = false;
            UnitControl.UnitAction currentAction = Unit.CurrentAction;
            if (currentAction == UnitControl.UnitAction.Idle || currentAction == UnitControl.UnitAction.Shoot) {
                if ((Unit.WorldPos2 - targetPos).magnitude <= deltaPos && Mathf.Abs(Mathf.DeltaAngle(Unit.Facing, targetFacing)) <= deltaFacing) {
                    atDestination = true;
                }
            }
            else {
                GameUnit.Position finalDest = Unit.Destination;
                if (finalDest != null) {
                    if ((finalDest.Pos2 - targetPos).magnitude <= deltaPos && Mathf.Abs(Mathf.DeltaAngle(finalDest.Facing, targetFacing)) <= deltaFacing) {
                        atDestination = true;
                    }
                }
            }
            if (!atDestination) {
                GameUnit.Position gp = new GameUnit.Position(targetPos, targetFacing);
                List<GameUnit.Position> path = Pathing.GetWayPoints(Unit.Stack.CurrentBattle, Unit.WorldPos2, gp);
                Unit.SetDestination(path[0]);
                for (int index = 1; index < path.Count; ++index) {
                    Unit.SetNextDestination(path[index]);
                }
            }
        }

        /// <summary>
        /// Replaces any queued path with a point 0.5 m ahead on the current facing, which halts the
        /// unit almost where it stands.
        /// </summary>
        internal void StopMoving() {
            Vector2 forward = GameUtils.FacingToVec2(Unit.Facing);
            Vector2 jitter = Unit.WorldPos2 + forward * 0.5f;
            Unit.SetDestination(new GameUnit.Position(jitter, Unit.Facing));
        }


        /// <summary>
        /// Picks a secondary shooting target for units able to move and shoot. A current secondary
        /// target is kept while it is in range; next comes the main TargetUnit if in range, then
        /// the nearest enemy in range, all measured centre to centre.
        /// </summary>
        public void UpdateMoveAndShoot() {
            if (!Unit.UnitType.CanMoveAndShoot) {
                return;
            }
            if (!Unit.SecondaryActionCurrentlyAllowed()) {
                return;
            }
            if (Unit.SecondaryTarget != null && Unit.SecondaryAction == UnitControl.UnitAction.Shoot) {
                GameUnit tu = Unit.SecondaryTarget;
                Vector2 toTarget = tu.WorldPos2 - Unit.WorldPos2;
                float dist = toTarget.magnitude;
                if (dist <= MaxShootingRange) {
                    return;
                }
            }
            GameUnit closestEnemy = TargetUnit == null ? null : TargetUnit.Unit;
            if (closestEnemy != null) {
                Vector2 toTarget = closestEnemy.WorldPos2 - Unit.WorldPos2;
                float dist = toTarget.magnitude;
                if (dist > MaxShootingRange) {
                    closestEnemy = null;
                }
            }
            if (closestEnemy == null) {
                float minDist = float.MaxValue;
                foreach (BattleUnit tu in Controller.EnemyUnits) {
                    Vector2 toTarget = tu.Unit.WorldPos2 - Unit.WorldPos2;
                    float dist = toTarget.magnitude;
                    if (dist > MaxShootingRange) {
                        continue;
                    }
                    if (dist < minDist || closestEnemy == null) {
                        closestEnemy = tu.Unit;
                        minDist = dist;
                    }
                }
            }
            if (closestEnemy != null) {
                Unit.StartSecondaryAction(UnitControl.UnitAction.Shoot, closestEnemy);
            }
        }


        /// <summary>
        /// Returns the unit's own spot if the target is within 90% of range; otherwise a spot on
        /// the line to the target, 75% of range from it. Example: range 100, target 120 m away, so
        /// the unit moves 45 m forward. Returns null for a spot outside the battle or an
        /// unplaceable ship.
        /// </summary>
        public GameUnit.Position GetPositionToShootAt(GameUnit tu) {
            Vector2 posToTarget = tu.GetTargetPosition() - Unit.WorldPos2;
            float futureFacingToTarget = GameUtils.Vec2ToFacing(posToTarget);

            Vector2 newPos = Unit.WorldPos2;
            bool rangeIssue = posToTarget.magnitude > MaxShootingRange * 0.9f;
            if (rangeIssue) {
                Vector2 move = posToTarget;
                move.Normalize();
                float targetDist = MaxShootingRange * 0.75f; // WARNING: Magic number
                Vector2 tpos = tu.GetTargetPosition();
                newPos = tpos - move * targetDist;

                SPos ts = SMap.WorldToSquare(newPos.x, newPos.y);
                if (!Controller.Battle.Includes(ts)) {
                    // No good possition
                    return null;
                }

                // Clearance from the settlement is the larger of half the width and the depth,
                // plus 3 m: width 20 and depth 4 give 13 m.
                float safetyMargin = Mathf.Max(Unit.FormationWidth / 2.0f, Unit.FormationDepth) + 3.0f; // WARNING: Magic Number
                if (Pathing.PointWithinDistanceOfSettlement(Controller.Battle, newPos, safetyMargin)) {
                    newPos = Pathing.GetClosestSafePointOutside(Controller.Battle, tpos, targetDist, safetyMargin, newPos);
                }
                // The facing is recomputed from the new spot so the unit ends up aiming at the
                // target.
                futureFacingToTarget = GameUtils.Vec2ToFacing(tpos - newPos);
            }
            if (Unit.UnitType.IsNaval && !NavalHelper.CanPlaceShipAt(Unit, newPos, futureFacingToTarget)) {
                return null;
            }

            return new GameUnit.Position(newPos, futureFacingToTarget);
        }

        /// <summary>
        /// Places defenders half the breach width plus 1 m from its midpoint, against the breach
        /// facing; a 6 m breach gives 4 m.
        /// </summary>
        public static Vector2 BreachDefencePlacementPos(BuildingCollisionObject breach) {
            Vector2 basePos = GameUtils.ToPos2(breach.Pos3);

            Vector2 offset = GameUtils.FacingToVec2(breach.Facing);
            offset *= -(breach.ItemWidth * 0.5f + 1.0f);

            basePos.x += offset.x;
            basePos.y += offset.y;
            return basePos;
        }

        /// <summary>
        /// Acts only while the unit is still off the soldier grid. It opens the gate and sets the
        /// formation width to the gate width. The unit appears 5 m inside, walks to 15 m outside,
        /// and then reforms 25 m outside.
        /// </summary>
        public void ExitGate(Vector2 gateWorldPos, float gateFacing, float gateWidth) {
            Vector2 norm = GameUtils.FacingToVec2(gateFacing); // What we will do here is derived from the facing of the gate: normal points outside the gate
            Vector2 setUpPos = gateWorldPos - norm * 5.0f;
            Vector2 previousPos = gateWorldPos + norm * 15.0f;
            Vector2 finalPos = gateWorldPos + norm * 25.0f;
            GameUnit us = Unit;
            if (!us.OnSoldierGrid) {
                us.Stack.CurrentBattle.Defences.OpenGate(gateWorldPos);
                us.Hidden = false;
                us.Stack.UnitBecameVisible(Unit);
                BattleInstance bi = Unit.Stack.CurrentBattle;
                bi.Defences.GarrisonUnitsChanged();
                us.SetNextFormation(gateWidth);
                us.SetPositionImmediate(new GameUnit.Position(setUpPos, gateFacing));
                us.ResetElementRandomSeeds();
                us.AddElementsToSoldierGrid();
                us.SetDestination(new GameUnit.Position(previousPos, gateFacing));
                us.ChangeFormation(new GameUnit.Position(finalPos, gateFacing), 0.0f, false);
            }
        }


        /// <summary>
        /// Treats WorldPos2 as the middle of the front rank. It builds a line along the chosen edge
        /// of the test unit: the front, the rear (one depth back) or a side (half width out),
        /// facing away from that unit. It returns true only when both of this unit's front corners
        /// lie on the outer side, with zero counting as outside; the rear corners are not checked.
        /// </summary>
        public bool EntirelyTosSideOf(BattleUnit testUnit, DirBits side) {
            Vector2 frontLeft, frontRight;
            GetFrontCornerPositions(out frontLeft, out frontRight);

            Vector2 centre = Vector2.zero;
            float facing;
            if (side == DirBits.Front) {
                facing = testUnit.Unit.Facing;
                centre = testUnit.Unit.WorldPos2;
            }
            else if (side == DirBits.Rear) {
                facing = GameUtils.ReverseFacing(testUnit.Unit.Facing);
                centre = testUnit.Unit.WorldPos2 + GameUtils.FacingToVec2(facing) * testUnit.Unit.FormationDepth;
            }
            else {
                int offset = side == DirBits.Left ? -90 : 90;
                facing = GameUtils.AdjustFacing(testUnit.Unit.Facing, offset);
                centre = testUnit.Unit.WorldPos2 + GameUtils.FacingToVec2(facing) * testUnit.Unit.FormationWidth * 0.5f;
            }

            Vector2 testFacingVec = GameUtils.FacingToVec2(facing);

            Vector2 fltest = frontLeft - centre;
            float dot = Vector2.Dot(fltest, testFacingVec);
            if (dot < 0.0f) {
                return false;
            }

            Vector2 frtest = frontRight - centre;
            dot = Vector2.Dot(frtest, testFacingVec);
            if (dot < 0.0f) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// With no line position set, the unit counts as in line; otherwise it must be within 1 m
        /// and 1 degree of it.
        /// </summary>
        public bool IsInLinePosition() {
            if (PositionInLine == null) {
                return true;
            }
            if (((PositionInLine.Pos2 - Unit.WorldPos2).sqrMagnitude > 1.0f)
                || (Mathf.Abs(Mathf.DeltaAngle(PositionInLine.Facing, Unit.Facing)) > 1.0f)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires the final destination to match the line position exactly; having no destination
        /// means not moving there.
        /// </summary>
        public bool IsMovingToLineUpPosition() {
            if (PositionInLine == null) {
                return true;
            }
            GameUnit.Position gp = Unit.GetFinalDestination();
            if (gp == null) {
                return false;
            }
            if ((gp.Pos2 != PositionInLine.Pos2) || (gp.Facing != PositionInLine.Facing)) return false;
            return true;
        }

        /// <summary>
        /// Static units, withdrawing units and units held for a line-up the group is still forming
        /// may not move to shoot.
        /// </summary>
        public bool CanMoveToShoot() {
            if (Unit.UnitType.IsStaticInBattle) return false;

            if (CurrentPlan == UnitBattlePlan.Withdraw) return false;

            if (NeedToLineUp) {
                if (BattleGroup.CurrentAction == BattleGroup.BGAction.LiningUp || BattleGroup.CurrentAction == BattleGroup.BGAction.Waiting  || BattleGroup.CurrentAction == BattleGroup.BGAction.AdvancingToShoot) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ships can always take orders; other units cannot while they need to reform, change
        /// formation, turn about or wheel.
        /// </summary>
        public bool OKToChangeOrders() {
            if (Unit.UnitType.IsNaval) {
                return true;
            }
            if (Unit.NeedsToReform()) {
                return false;
            }
            if (Unit.CurrentAction == UnitControl.UnitAction.ChangeFormation ||
                    Unit.CurrentAction == UnitControl.UnitAction.Turn180 ||
                    Unit.CurrentAction == UnitControl.UnitAction.Wheel) {
                return false;
            }
            return true;
        }

        public override string ToString() {
            return Unit.ToString();
        }


        #region Private

        /// <summary>
        /// Predicts only for advancing, charging, fleeing or running units, using the first live
        /// element's velocity. The prediction is capped at the destination when that is nearer: 2
        /// m/s for 10 seconds gives 20 m, but a destination 12 m away is used instead.
        /// </summary>
        private Vector2 GetPredictedEnemyPosition(GameUnit tu, int secondsAheadToPredict) {
            UnitControl.UnitAction currentAction = tu.CurrentAction;
            if (currentAction == UnitControl.UnitAction.Advance || currentAction == UnitControl.UnitAction.Charge
                    || currentAction == UnitControl.UnitAction.Flee || currentAction == UnitControl.UnitAction.RunTo) {
                ElementControl.ElementController fe = tu.FirstLiveElement();
                Vector2 currVel = fe.Velocity;
                Vector2 predictedPos = tu.WorldPos2 + currVel * secondsAheadToPredict;

                GameUnit.Position goal = tu.Destination;
                if (goal != null) {
                    Vector2 go = predictedPos - tu.WorldPos2;
                    Vector2 gl = goal.Pos2 - tu.WorldPos2;
                    if (go.sqrMagnitude > gl.sqrMagnitude) {
                        predictedPos = goal.Pos2;
                    }
                }

                return predictedPos;
            }
            return tu.WorldPos2;
        }

        /// <summary>
        /// Allowed arc is 15 degrees for land units and 150 for ships, and the range limit is 90%
        /// of the maximum. The backward arc is only tried when the target is in range.
        /// </summary>
        private bool CanShootAtEnemy(Vector2 ourPos, float ourFacing, Vector2 enemyPos, bool canShootBackwards, out bool outOfRange, out bool outOfAngle) {
            float arc = Unit.UnitType.IsNaval ? 150 : 15; // WARNING: Magic Number
            Vector2 posToTarget = enemyPos - ourPos;
            float futureFacingToTarget = GameUtils.Vec2ToFacing(posToTarget);
            outOfAngle = Mathf.Abs(Mathf.DeltaAngle(ourFacing, futureFacingToTarget)) > arc;
            outOfRange = posToTarget.magnitude > MaxShootingRange * 0.9f;
            if (!outOfAngle && !outOfRange) return true;
            if (canShootBackwards && !outOfRange) {
                float backwardsFucing = GameUtils.ReverseFacing(ourFacing);
                outOfAngle = Mathf.Abs(Mathf.DeltaAngle(backwardsFucing, futureFacingToTarget)) > arc;
                if (!outOfAngle) return true;
            }
            return false;
        }

        /// <summary>
        /// Tolerances are compared with the final destination, and only when there is a current
        /// destination; a unit with none is always given the path.
        /// </summary>
        public void OrderMoveIfNotCurrentDestination(Vector2 targetPos2, float targetFacing, float deltaDistance, int deltaFacing) {
            if (Unit.Destination != null) {
                GameUnit.Position finalPos = Unit.GetFinalDestination();
                Vector2 fp2 = finalPos.Pos2;
                bool closeTargetPos = (fp2 - targetPos2).sqrMagnitude <= deltaDistance * deltaDistance;
                bool closeTargetFacing = Mathf.Abs(Mathf.DeltaAngle(finalPos.Facing, targetFacing)) <= deltaFacing;

                if (closeTargetPos && closeTargetFacing) {
                    return;
                }
            }
            GameUnit.Position gp = new GameUnit.Position(targetPos2, targetFacing);
            List<GameUnit.Position> path = Pathing.GetWayPoints(Controller.Battle, Unit.WorldPos2, gp);
            Unit.SetDestination(path[0]);
            for (int index = 1; index < path.Count; index++) {
                Unit.SetNextDestination(path[index]);
            }
        }

        /// <summary>
        /// Acts when Idle (unless it must reform), Advancing, Charging a different unit or
        /// Shooting; any other action is left undisturbed.
        /// </summary>
        private void MoveToAttackTarget() {
            if (movingToUnfoul) return;
            UnitControl.UnitAction currentAction = Unit.CurrentAction;
            if (currentAction == UnitControl.UnitAction.Idle) {
                if (Unit.NeedsToReform()) {
                    return;
                }
            }
            else if (currentAction == UnitControl.UnitAction.Advance) {
                // Nothing to do
            }
            else if (currentAction == UnitControl.UnitAction.Charge) {
                if (Unit.TargetUnit == TargetUnit.Unit) {
                    return;
                }
                // else fall through
            }
            else if (currentAction == UnitControl.UnitAction.Shoot) {
                // fall through
            }
            else {
                return;
            }

            GameUnit tu = TargetUnit.Unit;
            Vector2 enemyPos = tu.GetTargetPosition();
            float enemyFuture = tu.Destination == null ? tu.Facing : tu.Destination.Facing;

            Vector2 dir = enemyPos - Unit.WorldPos2;
            float distance = dir.magnitude;
            // Within 25 m: if the unit is already ordered onto this target, it only pokes combat;
            // otherwise an idle or advancing unit in the front arc charges, and the method stops
            // once the unit is no longer idle.
            if (distance < 25.0f) {
                if (Unit.TargetUnit == TargetUnit.Unit) {	// check in case units have forgotten orders
                    if (!Unit.AnyInCombat) {
                        Unit.PokeCombat();
                    }
                    return;
                }

                if (currentAction == UnitControl.UnitAction.Idle || currentAction == UnitControl.UnitAction.Advance) {
                    if (InPositionToChargeTarget()) {
                        // stop always persists until told otherwise
                        Unit.Charge(TargetUnit.Unit);
                    }
                    if (Unit.CurrentAction != UnitControl.UnitAction.Idle) {
                        return;
                    }
                }
            }

            if (NeedToClearSettlement()) {
                MoveToClearSettlement();
                return;
            }

            bool shouldEvade = false;
            // Was need to evade whenever BGA was melee, approacing at high angle and target not moving
            // Changed to evade whenever facing each other, approacing at high angle and target not moving
            Vector2 ourFacingVec = GameUtils.FacingToVec2(Unit.Facing);
            dir.Normalize();
            // A dot above 0.7 is roughly within 45 degrees. When the target is stationary and both
            // units face each other like this, the approach point is set 20 m in front of the
            // target's future facing, facing back at it.
            if (tu.IsStationary && Vector2.Dot(dir, ourFacingVec) > 0.7f) {
                Vector2 targetFacingVec = GameUtils.FacingToVec2(tu.Facing);
                if (Vector2.Dot(-dir, targetFacingVec) > 0.7f) {
                    shouldEvade = true;
                }
            }

            Vector2 approachPitch;
            float approachFacing;
            if (shouldEvade) {
                // WARNING: Magic Number
                Vector2 enemyFutureFacing = GameUtils.FacingToVec2(enemyFuture);
                approachPitch = enemyPos + enemyFutureFacing * 20;
                approachFacing = GameUtils.ReverseFacing(enemyFuture);
            }
            else {
                // A target inside the settlement bounds is approached directly when the
                // centre-to-target offset points back toward this unit. Otherwise this unit heads
                // for the point where the target would leave the bounds.
                if (TargetUnit.NeedToClearSettlement()) {
                    Vector2 settlementCenter = enemyPos - Controller.Battle.Defences.OuterBoundingArea.center;
                    if (Vector2.Dot(settlementCenter, -dir) > 0.7f) {
                        approachPitch = tu.WorldPos2;
                        approachFacing = GameUtils.Vec2ToFacing(dir);
                    }
                    else {
                        approachPitch = TargetUnit.PositionToUnfoulFromSettlement();
                        Vector2 toApproachPitch = approachPitch - tu.WorldPos2;
                        approachFacing = GameUtils.Vec2ToFacing(toApproachPitch);
                    }
                } else {
                    // WARNING: Magic Number
                    approachPitch = enemyPos - dir * 20;
                    approachFacing = GameUtils.Vec2ToFacing(dir);
                }
            }

            // An approach point too near the settlement is swapped for a safe point outside, 20 m
            // from the enemy, facing it.
            float safetyMargin = Mathf.Max(Unit.FormationWidth / 2.0f, Unit.FormationDepth) + 3.0f; // WARNING: Magic Number
            if (Pathing.PointWithinDistanceOfSettlement(Controller.Battle, approachPitch, safetyMargin)) {
                approachPitch = Pathing.GetClosestSafePointOutside(Controller.Battle, enemyPos, 20, safetyMargin, approachPitch); // WARNING: Magic Number
                approachFacing = GameUtils.Vec2ToFacing(enemyPos - approachPitch);
            }

            // The route is rebuilt if there is no destination, the unit is Idle, or the planned
            // stop is more than 5 m or 15 degrees off.
            if ((Unit.Destination == null) || (currentAction == UnitControl.UnitAction.Idle) || (((approachPitch - Unit.GetFinalDestination().Pos2).magnitude > 5.0f)
                || Mathf.Abs(Mathf.DeltaAngle(Unit.Destination.Facing, approachFacing)) > 15.0f)) {
                // 5m
                GameUnit.Position gp = new GameUnit.Position(approachPitch, approachFacing);
                List<GameUnit.Position> path = Pathing.GetWayPoints(Unit.Stack.CurrentBattle, Unit.WorldPos2, gp);
                Unit.SetDestination(path[0]);
                for (int index = 1; index < path.Count; index++) {
                    Unit.SetNextDestination(path[index]);
                }
            }
        }

        /// <summary>
        /// Passes when the target centre lies within about 45 degrees of the facing, measured from
        /// this unit's centre or from either front corner, so wide units can still charge targets
        /// off their flanks.
        /// </summary>
        private bool InPositionToChargeTarget() {
            float arc = 0.707f;   // 45 degrees will do other than at the corners of the unit, where this fails.
            Vector2 dir = TargetUnit.Unit.WorldPos2 - Unit.WorldPos2;
            Vector2 ourFacingVec = GameUtils.FacingToVec2(Unit.Facing);
            float d = Vector2.Dot(ourFacingVec, dir);
            d /= dir.magnitude;
            if (d > arc) {
                return true;
            }

            Vector2 cornLeft, cornRight;
            GetFrontCornerPositions(out cornLeft, out cornRight);

            Vector2 dir1 = TargetUnit.Unit.WorldPos2 - cornLeft;
            d = Vector2.Dot(ourFacingVec, dir1);
            d /= dir1.magnitude;
            if (d > arc) return true;

            Vector2 dir2 = TargetUnit.Unit.WorldPos2 - cornRight;
            d = Vector2.Dot(ourFacingVec, dir2);
            d /= dir2.magnitude;

            return d > arc;
        }

        /// <summary>
        /// Default tolerance for being at a spot: 2 m and 5 degrees.
        /// </summary>
        private bool InPosition(Vector2 targetPos, float targetFacing) {
            return InPosition(targetPos, targetFacing, 2.0f, 5.0f);
        }

        private bool InPosition(Vector2 targetPos, float targetFacing, float distanceDelta, float facingDelta) {
            if ((Unit.WorldPos2 - targetPos).sqrMagnitude > distanceDelta * distanceDelta) {
                return false;
            }
            if (Mathf.Abs(Mathf.DeltaAngle(Unit.Facing, targetFacing)) > facingDelta) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same 2 m and 5 degree tolerance, but measured on the final queued destination.
        /// </summary>
        private bool IsMovingTo(Vector2 targetPos, float targetFacing) {
            return IsMovingTo(targetPos, targetFacing, 2.0f, 5.0f);
        }

        private bool IsMovingTo(Vector2 targetPos, float targetFacing, float distanceDelta, float facingDelta) {
            GameUnit.Position finalDest = Unit.GetFinalDestination();
            if (finalDest == null) {
                return false;
            }
            if ((finalDest.Pos2 - targetPos).sqrMagnitude > distanceDelta * distanceDelta) {
                return false;
            }
            if (Mathf.Abs(Mathf.DeltaAngle(finalDest.Facing, targetFacing)) > facingDelta) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the direction from the settlement centre to the target by 45 degrees each way. c
        /// and d have length about 0.707, so r = 40 gives spots about 28 m away. Each spot steps
        /// out by about 7 m until it leaves the bounding box, and the nearer one is returned,
        /// facing the target.
        /// </summary>
        private GameUnit.Position GetBestPositionToShootPointInSettlement(Vector2 targetPos) {
            Rect ba = Controller.Battle.Defences.OuterBoundingArea;
            Vector2 offsetTarget = targetPos - ba.center;
            offsetTarget.Normalize();
            Vector2 a = new Vector2(offsetTarget.y, -offsetTarget.x);
            Vector2 c = (offsetTarget + a) * 0.5f;
            Vector2 d = (offsetTarget - a) * 0.5f;
            float r = 40; // WARNING: Magix Number
            if (r > MaxShootingRange * 0.9f) r = MaxShootingRange * 0.9f;
            Vector2 p1 = targetPos + c * r;
            Vector2 p2 = targetPos + d * r;
            while (ba.Contains(p1)) p1 += 10.0f * c; // WARNING: Magic Number
            while (ba.Contains(p2)) p2 += 10.0f * d; // WARNING: Magic Number
            float dp1 = (p1 - Unit.WorldPos2).sqrMagnitude;
            float dp2 = (p2 - Unit.WorldPos2).sqrMagnitude;
            Vector2 a1 = dp1 < dp2 ? p1 : p2;
            float a1ta = GameUtils.Vec2ToFacing(targetPos - a1);
            return new GameUnit.Position(a1, a1ta);
        }

        /// <summary>
        /// Distance is 80% of range capped at 25 m: range 20 gives 16 m and range 100 gives 25 m.
        /// The unit faces back toward the structure.
        /// </summary>
        private GameUnit.Position GetPositionToShootAtStructure(BattleStructureTarget bst, int posIndex) {
            float baseFacing = bst.TargetObject.Facing;
            if (posIndex == 1) {
                baseFacing = GameUtils.AdjustFacing(baseFacing, 30); // WARNING: Magic Numbers
            }
            else if (posIndex == 2) {
                baseFacing = GameUtils.AdjustFacing(baseFacing, -30); // WARNING: Magic Numbers
            }
            float shootDist = MaxShootingRange * 0.8f;
            if (shootDist > 25.0f) shootDist = 25.0f; // WARNING: Magic Number
            Vector2 baseDir = GameUtils.FacingToVec2(baseFacing);
            Vector2 gapos = bst.TargetObject.Pos2 + baseDir * shootDist;
            return new GameUnit.Position(gapos, GameUtils.ReverseFacing(baseFacing));
        }

        /// <summary>
        /// Within the box's x span, the unit goes straight to the nearer y edge plus the clearance;
        /// otherwise it goes to the nearer x edge.
        /// </summary>
        private Vector2 PositionToUnfoulFromSettlement() {
            Vector2 approachPitch;
            Rect ba = Controller.Battle.Defences.OuterBoundingArea;
            Vector2 pos = Unit.WorldPos2;
            float sfc = BattleRules.SettlementFoulingClearence;
            if (pos.x >= ba.xMin && pos.x <= ba.xMax) {
                if (pos.y < ba.center.y) approachPitch = new Vector2(pos.x, ba.yMin - sfc);
                else approachPitch = new Vector2(pos.x, ba.yMax + sfc);
            }
            else if (pos.x < ba.center.x) approachPitch = new Vector2(ba.xMin - sfc, pos.y);
            else approachPitch = new Vector2(ba.xMax + sfc, pos.y);
            return approachPitch;
        }

        /// <summary>
        /// A single direct destination without pathing; movingToUnfoul then blocks re-orders until
        /// the unit is Idle at the next preparation.
        /// </summary>
        private void MoveToClearSettlement() {
            Vector2 approachPitch = PositionToUnfoulFromSettlement();
            float approachFacing = GameUtils.Vec2ToFacing(approachPitch - Unit.WorldPos2);
            Unit.SetDestination(new GameUnit.Position(approachPitch, approachFacing));
            movingToUnfoul = true;
        }

        /// <summary>
        /// False with no settlement, or for a defender inside it; otherwise true when the unit
        /// stands within the defences' outer bounding area.
        /// </summary>
        private bool NeedToClearSettlement() {
            if (Controller.Battle.Settlement == null) {
                return false;
            }
            if (!Controller.IsAttacker && Unit.InsideSettlement) {
                return false;
            }
            return Controller.Battle.Defences.OuterBoundingArea.Contains(Unit.WorldPos2);
        }

        /// <summary>
        /// Makes an off-grid unit visible and puts its elements on the soldier grid before it gets
        /// orders.
        /// </summary>
        private void CheckOnSoldierGrid() {
            if (!Unit.OnSoldierGrid) {
                Unit.Hidden = false;
                Unit.AddElementsToSoldierGrid();
            }
        }

        /// <summary>
        /// Corners lie half the formation width either side of WorldPos2, along the perpendicular
        /// to the facing.
        /// </summary>
        private void GetFrontCornerPositions(out Vector2 leftCorner, out Vector2 rightCorner) {
            Vector2 centre = Unit.WorldPos2;
            Vector2 facing = GameUtils.FacingToVec2(Unit.Facing);
            Vector2 perp = new Vector2(facing.y, -facing.x);
            leftCorner = centre - perp * Unit.FormationWidth * 0.5f;
            rightCorner = centre + perp * Unit.FormationWidth * 0.5f;
        }

        #endregion
    }
}
