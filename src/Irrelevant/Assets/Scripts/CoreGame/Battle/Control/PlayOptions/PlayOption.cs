/*
 * Abstract base for the battle AI's tasks (attack a unit or breach, defend a breach, evade and
 * others), each holding the units given to it. Subclasses decide eligibility in CanAssignUnit and
 * score candidates in GetValueToAssign. AssignUnit appends to AssignedUnits and points the unit's
 * AssignedTo back at the option, and OrderUnits then turns the collected units into concrete
 * orders. MayProceed and FailAmount report whether the option has enough units. The static helpers
 * scale a priority by distance or angle and test whether a map position can be stood on.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Cydato;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public abstract class PlayOption
    {
        public enum PlayType
        {
            AttackUnit = 0,
            Shoot,
            ShootStructure,
            AttackBreach,
            DefendBreach,
            SallyOut,
            Outflank,
            FormUp,
            Evade,
            MoveToAttack,
            Withdraw,

            /// <summary>
            /// Num comes after the last real entry, so its integer value equals the number of play
            /// types before it (11).
            /// </summary>
            Num,
        }

        public PlayType Type;
        public List<BattleUnit> AssignedUnits = new List<BattleUnit>();
        public bool Cancelled;

        public PlayOption(PlayType type)
        {
            Type = type;
        }

        internal abstract void OrderUnits();
        internal abstract void AssignUnit(BattleUnit bu);
        internal abstract bool CanAssignUnit(BattleUnit bu);
        internal abstract float GetValueToAssign(BattleUnit u);
        internal abstract bool MayProceed();
        internal abstract float FailAmount();

        /// <summary>
        /// Only sets the flag and empties the list; units keep their AssignedTo reference. The
        /// breach and attack-unit options test Cancelled in CanAssignUnit or GetValueToAssign, but
        /// the evade option does not.
        /// </summary>
        internal virtual void Cancel()
        {
            Cancelled = true;
            AssignedUnits.Clear();
        }


        public override string ToString()
        {
            return Type.ToString();
        }


        /// <summary>
        /// Scales priority by 1 - p + p * minDist / distance, with distance clamped up to minDist,
        /// so the factor is at most 1 and falls towards 1 - p with range. Example: priority 100, p
        /// 0.5, minDist 40, distance 80 gives 100 * (0.5 + 0.25) = 75. The clamp also keeps a
        /// positive minDist from dividing by zero.
        /// </summary>
        protected static float ModifyPriorityForDistance(float priority, float distance, float distanceProportion, float minDist)
        {
            if (distance < minDist)
            {
                distance = minDist;
            }

            priority *= (1.0f - distanceProportion + distanceProportion * minDist / distance);
            return priority;
        }


        /// <summary>
        /// Same curve as the distance helper but over an angle difference; an angle at or below
        /// minAngle leaves the priority unchanged.
        /// </summary>
        protected static float ModifyPriorityForAngle(float priority, float anglularDiff, float angleProportion, float minAngle)
        {
            if (anglularDiff < minAngle)
            {
                anglularDiff = minAngle;
            }

            priority *= (1.0f - angleProportion + angleProportion * minAngle / anglularDiff);
            return priority;
        }


        public static bool PositionValid(Vector2 pos)
        {
            SPos square = SMap.WorldToSquare(pos.x, pos.y);
            // The square must be checked against the map first, because the settlement and terrain
            // lookups below index by this square.
            if (!SMap.Current.OnMap(square))
            {
                return false;
            }

            // A square occupied by the settlement counts as invalid, as does water below.
            if (Settlement.Map[square])
            {
                return false;
            }

            TerrainType terrain = SMap.Current.GetTerrain(square);
            if (terrain.IsWater)
            {
                return false;
            }

            return true;
        }
    }
}
