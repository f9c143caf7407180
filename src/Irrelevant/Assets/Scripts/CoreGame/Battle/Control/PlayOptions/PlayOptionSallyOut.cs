using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Order units hiding in settlements to sally out and attack the enemy, 
    /// either in conjunction with other attack plays or whenever the main army is 
    /// away from the settlement defending.
    /// </summary>
    class PlayOptionSallyOut : PlayOption
    {
        public SPos GateOuterPos;
        public Vector2 GateWorldPos;
        public float GateFacing;
        public float GateWidth;

        private float closestEnemyDist;
        private int enemyClose;
        private BattlePlayerController controller;

        public PlayOptionSallyOut(SettlementDescription.Gate gate, SPos gPos, BattleInstance bi, BattlePlayerController bc)
            : base(PlayType.SallyOut)
        {
            GateOuterPos = gPos;
            this.controller = bc;

            Settlement set = bi.Settlement;
            Vector3 wpos = set.GetGateWorldPos(gPos);
            GateWorldPos = wpos.ToPos2();

            // The outward normal is indexed by the settlement's wall level, so the gate facing
            // follows the current walls.
            Vector3 dirToGround = gate.OutwardNormal[set.WallLevel];
            GateFacing = GameUtils.Vec2ToFacing(dirToGround.ToPos2());
            // The exit width is a fixed 4 for every gate.
            GateWidth = 4f;
            
            BattleInstance.Side enemy = controller.IsAttacker ? bi.Defenders : bi.Attackers;

            this.closestEnemyDist = float.MaxValue;
            this.enemyClose = 0;
            // Counted once at construction; enemy distance and the count within 50 m are not
            // refreshed later.
            foreach (BattleUnit bu in enemy.BattleUnits())
            {
                float dist = (bu.Unit.WorldPos2 - GateWorldPos).magnitude;
                if (dist < this.closestEnemyDist)
                    this.closestEnemyDist = dist;
                if (dist < 50f)
                    this.enemyClose++;
            }
        }

        internal override void OrderUnits()
        {
            foreach (BattleUnit bu in this.AssignedUnits)
            {
                bu.ExitGate(this.GateWorldPos, this.GateFacing, this.GateWidth);
            }
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);
            bu.AssignedTo = this;
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            GameUnit gu = bu.Unit;
            // Only hidden units inside the settlement, outside a garrison and with movement left
            // may sally.
            if (!gu.Hidden || !gu.InsideSettlement)
                return false;

            if (gu.Stack.InGarrison || !gu.Stack.HasMoreHexesToMove())
                return false;

            UnitType ut = gu.UnitType;
            if (ut.IsStaticInBattle || ut.NonCombat)
                return false;
            
            return true;
        }

        internal override float GetValueToAssign(BattleUnit bu)
        {
            // only order one group of units to sally out at a time, because the AI has a habit of sending crap charging out,
            // but also charge out anyway if their are units moving into the fray.
            if (this.AssignedUnits.Count > 0)
                return 0;

            // With four or more enemies within 50 m and a sally already underway, no further unit
            // is sent.
            if (this.enemyClose >= 4 && this.controller.AnyUnitSallying)
                return 0;

            UnitType me = bu.Unit.UnitType;
            float value;
            // Beyond 100 m the best of melee and shooting value counts, halved for foot; closer,
            // combat density counts, halved for missile units and for non-infantry.
            if (this.closestEnemyDist > 100f)
            {
                value = Mathf.Max(bu.CombatValue, bu.ShootingValue);
                if (me.Category != UnitType.UnitCategory.Cavalry && me.Category != UnitType.UnitCategory.Chariot && me.Category != UnitType.UnitCategory.Missile)
                    value /= 2f;
            }
            else
            {
                value = bu.CombatDensity;
                if (bu.Unit.UnitType.HasMissiles)
                    value /= 2f;
                if (bu.Unit.UnitType.Category != UnitType.UnitCategory.Infantry)
                    value /= 2f;
            }
            // Leader units are cut to a quarter so they are rarely sent out.
            if (bu.Unit.HasLeader)
                value /= 4;

            // if we alread have units sallying and closing with the enemy, the likelihood of more going is reduced.
            if (this.enemyClose >= 4)
                value /= 3;

            return value;
        }

        internal override bool MayProceed()
        {
            // Try just once
            if (AssignedUnits.Count > 0)
                return true;
            return false;
        }

        /// <summary>
        /// 100 keeps the play from being retried.
        /// </summary>
        internal override float FailAmount()
        {
            // Don't redo
            return 100;
        }

        public override string ToString()
        {
            return "Sally From " + this.GateOuterPos.ToString();
        }

    }
}
