using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control
{
    /// <summary>
    /// Units of one side that stand close together and act as one body: where the body is, which
    /// way it faces and what it is doing as a whole.
    /// </summary>
    public class BattleGroup
    {
        public enum BGAction { Waiting, LiningUp, AdvancingToShoot, Shooting, AdvancingToCombat, Fighting, Retreating }

        /// <summary>Units closer than this to a group's edge are counted part of it.</summary>
        const float JoinDistance = 60f;

        /// <summary>An enemy this close to the group's edge releases it to attack, lined up or not.</summary>
        const float ReleaseDistance = 50f;

        static int nextID;

        public readonly int UniqueID;
        public readonly List<BattleUnit> Units;
        public readonly BattleInstance Battle;
        public Vector2 Center;
        public float Radius;
        public float Facing;
        public BGAction CurrentAction;

        public BattleGroup(List<BattleUnit> units, BattleInstance battle)
        {
            UniqueID = nextID++;
            Units = new List<BattleUnit>(units);
            Battle = battle;
            foreach (BattleUnit bu in Units)
            {
                // A unit new to the battle: the plans that hold a line line up first, a charge goes at once.
                if (bu.BattleGroup == null)
                {
                    UnitBattlePlan plan = bu.CurrentPlan;
                    bu.NeedToLineUp = (plan == UnitBattlePlan.Attack || plan == UnitBattlePlan.Defend || plan == UnitBattlePlan.Reserve)
                        && !bu.Unit.UnitType.IsStaticInBattle && !bu.Unit.UnitType.IsNaval;
                    bu.ReleasedToAttack = plan == UnitBattlePlan.Charge;
                }
                bu.BattleGroup = this;
            }
            UpdateShape();
        }

        /// <summary>
        /// The units that must line up take as their place in the line where their last move ends
        /// (where they stand when they have none). Once all stand there (or are no longer heading
        /// there), an enemy comes within reach or a tenth of the battle has gone, the whole group
        /// is released to attack.
        /// </summary>
        public void LineUp(List<BattleUnit> enemies)
        {
            if (Units.TrueForAll(x => x.ReleasedToAttack))
                return;
            float nearestDist = float.MaxValue;
            foreach (BattleUnit e in enemies)
            {
                if (!e.Unit.Hidden && e.Unit.NumLiveElements > 0)
                    nearestDist = Mathf.Min(nearestDist, (e.Unit.WorldPos2 - Center).magnitude);
            }
            List<BattleUnit> lining = Units.FindAll(x => x.NeedToLineUp);
            foreach (BattleUnit bu in lining)
            {
                if (bu.PositionInLine == null)
                    bu.PositionInLine = bu.Unit.GetFinalDestination() ?? new GameUnit.Position(bu.Unit.WorldPos2, bu.Unit.Facing);
            }
            bool inLine = lining.TrueForAll(x => x.IsInLinePosition() || !x.IsMovingToLineUpPosition());
            if (inLine || nearestDist - Radius < ReleaseDistance || Battle.ProportionOver > 0.1f)
            {
                foreach (BattleUnit bu in Units)
                {
                    bu.NeedToLineUp = false;
                    bu.ReleasedToAttack = true;
                }
            }
        }

        /// <summary>Distance from the group's edge to the unit, 0 when it is inside.</summary>
        public float Distance(BattleUnit bu)
        {
            return Mathf.Max(0f, (bu.Unit.WorldPos2 - Center).magnitude - Radius);
        }

        /// <summary>
        /// Drops units that are gone, merges groups that have come together, splits off units that
        /// have wandered away, then works out each group's shape and action.
        /// </summary>
        public static void UpdateGroups(List<BattleGroup> groups)
        {
            List<BattleUnit> strays = new List<BattleUnit>();
            foreach (BattleGroup g in groups)
            {
                g.Units.RemoveAll(x => x.Unit.NumLiveElements == 0);
                g.UpdateShape();
                foreach (BattleUnit bu in g.Units)
                {
                    if (g.Units.Count > 1 && g.Distance(bu) > JoinDistance)
                        strays.Add(bu);
                }
                g.Units.RemoveAll(strays.Contains);
            }
            groups.RemoveAll(x => x.Units.Count == 0);
            foreach (BattleUnit bu in strays)
                groups.Add(new BattleGroup(new List<BattleUnit> { bu }, bu.BattleGroup.Battle));

            for (int i = 0; i < groups.Count; i++)
            {
                groups[i].UpdateShape();
                for (int j = groups.Count - 1; j > i; j--)
                {
                    BattleGroup other = groups[j];
                    other.UpdateShape();
                    if ((other.Center - groups[i].Center).magnitude <= groups[i].Radius + other.Radius + JoinDistance)
                    {
                        foreach (BattleUnit bu in other.Units)
                        {
                            bu.BattleGroup = groups[i];
                            groups[i].Units.Add(bu);
                        }
                        groups.RemoveAt(j);
                        groups[i].UpdateShape();
                    }
                }
                groups[i].UpdateAction();
            }
        }

        void UpdateShape()
        {
            if (Units.Count == 0)
                return;
            Vector2 sum = Vector2.zero;
            Vector2 dir = Vector2.zero;
            foreach (BattleUnit bu in Units)
            {
                sum += bu.Unit.WorldPos2;
                dir += GameUtils.FacingToVec2(bu.Unit.Facing);
            }
            Center = sum / Units.Count;
            Facing = dir.sqrMagnitude > 0.0001f ? GameUtils.Vec2ToFacing(dir) : Units[0].Unit.Facing;
            Radius = 0f;
            foreach (BattleUnit bu in Units)
                Radius = Mathf.Max(Radius, (bu.Unit.WorldPos2 - Center).magnitude + bu.Unit.FormationWidth / 2f);
        }

        /// <summary>The group does what most of it is busy with: fighting first, then shooting, moving, lining up.</summary>
        void UpdateAction()
        {
            int fighting = 0, shooting = 0, moving = 0, fleeing = 0, liningUp = 0;
            foreach (BattleUnit bu in Units)
            {
                if (bu.Unit.AnyInCombat)
                    fighting++;
                else if (bu.Unit.CurrentAction == UnitControl.UnitAction.Flee)
                    fleeing++;
                else if (bu.Unit.CurrentAction == UnitControl.UnitAction.Shoot)
                    shooting++;
                else if (bu.NeedToLineUp && bu.IsMovingToLineUpPosition())
                    liningUp++;
                else if (bu.Unit.CurrentAction != UnitControl.UnitAction.Idle)
                    moving++;
            }
            if (fighting > 0)
                CurrentAction = BGAction.Fighting;
            else if (fleeing * 2 > Units.Count)
                CurrentAction = BGAction.Retreating;
            else if (shooting > 0)
                CurrentAction = BGAction.Shooting;
            else if (liningUp > 0)
                CurrentAction = BGAction.LiningUp;
            else if (moving > 0)
                CurrentAction = Units.Exists(x => x.AssignedTo is PlayOptions.PlayOptionShoot) ? BGAction.AdvancingToShoot : BGAction.AdvancingToCombat;
            else
                CurrentAction = BGAction.Waiting;
        }
    }
}
