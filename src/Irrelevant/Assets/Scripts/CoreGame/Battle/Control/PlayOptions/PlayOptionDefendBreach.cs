/*
 * Scores and orders the defence of one breach or gate by a single unit inside the settlement.
 * GetValueToAssign returns zero once one unit is assigned and otherwise starts at 600 for a gate
 * or 1000 for a wall. It scales that by distance unless the unit is both garrisoned and hidden,
 * then by defence value, and halves it for each of non-infantry, leader and missiles, so all three
 * stack to one eighth. OrderUnits sends every assigned unit to defend the breach.
 */
using System;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public class PlayOptionDefendBreach : PlayOption
    {
        public BuildingCollisionObject Breach;

        public PlayOptionDefendBreach(BuildingCollisionObject bco)
            : base(PlayType.DefendBreach)
        {
            Breach = bco;
        }


        internal override void OrderUnits()
        {
            foreach (BattleUnit bu in AssignedUnits)
            {
                bu.DefendBreach(Breach);  
            }
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);
            bu.AssignedTo = this;
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled)
            {
                return false;
            }

            var ut = bu.Unit.UnitType;

            if (ut.IsStaticInBattle || ut.NonCombat || ut.IsNaval)
            {
                return false;
            }

            if (!bu.Unit.InsideSettlement)
            {
                return false;
            }

            return true;
        }

        internal override float GetValueToAssign(BattleUnit u)
        {
            if (AssignedUnits.Count > 0)
            {
                return 0.0f;
            }

            float priority = Breach.IsGate ? 600.0f : 1000.0f;

            // Units that are both in a garrison stack and hidden skip the distance penalty and
            // keep the full base score.
            if (!u.Unit.Stack.InGarrison || !u.Unit.Hidden)
            {
                const float kMaxDistance = 50.0f;
                float dist = (u.Unit.WorldPos2 - this.Breach.Pos2).magnitude;
                if (dist < kMaxDistance)
                {
                    dist = kMaxDistance;
                }

                // Distance is clamped to at least 50, so the factor is at most 1.0. Example: 100
                // away gives 0.5 + 25 / 100 = 0.75.
                priority *= (0.5f + 25.0f / dist);
            }

            // Defence value is measured against 100; a value of 200 doubles the score.
            priority *= (u.DefenseValue / 100.0f);

            if (u.Unit.UnitType.Category != UnitType.UnitCategory.Infantry)
            {
                priority *= 0.5f;
            }

            if (u.Unit.HasLeader)
            {
                priority *= 0.5f;
            }

            if (u.Unit.UnitType.HasMissiles)
            {
                priority *= 0.5f;
            }

            return priority;
        }

        internal override bool MayProceed()
        {
            return AssignedUnits.Count > 0;
        }

        internal override float FailAmount()
        {
            return 1.0f;
        }

        public override string ToString()
        {
            return Type.ToString() + "at " + Breach.Pos2.ToString();
        }
    }
}
