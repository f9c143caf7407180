using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control
{
    /// <summary>
    /// Commands one side of a full battle. Every so often (RareUpdate) it lists the plays open to
    /// the side and hands each unit the play that values it most; every frame (FrequentUpdate) the
    /// units carry their plays out.
    /// </summary>
    public class BattlePlayerController
    {
        public readonly BattleInstance Battle;
        public BattleInstance.Side OwnSide;
        public bool IsAttacker;
        public readonly List<BattleUnit> OwnUnits = new List<BattleUnit>();
        public readonly List<BattleUnit> EnemyUnits = new List<BattleUnit>();
        readonly List<PlayOption> plays = new List<PlayOption>();

        public BattlePlayerController(BattleInstance battle)
        {
            Battle = battle;
        }

        public void AddOwnUnit(BattleUnit bu)
        {
            OwnUnits.Add(bu);
        }

        public void AddEnemyUnit(BattleUnit bu)
        {
            EnemyUnits.Add(bu);
        }

        /// <summary>A routed or destroyed unit no longer fights for either side.</summary>
        public void NotifyUnitRoutedOrDestroyed(GameUnit gu)
        {
            OwnUnits.RemoveAll(x => x.Unit == gu);
            EnemyUnits.RemoveAll(x => x.Unit == gu);
        }

        public bool AnyUnitSallying
        {
            get { return OwnUnits.Exists(x => x.AssignedTo is PlayOptionSallyOut); }
        }

        /// <summary>
        /// Hidden garrison units of a settlement that this side holds count only when asked for.
        /// </summary>
        public bool HasAnyUnitsLeft(bool includeHiddenGarrison)
        {
            if (OwnUnits.Exists(x => !x.Unit.Hidden))
                return true;
            return includeHiddenGarrison && HoldsSettlementWithGarrison();
        }

        public bool HasCombatUnitsLeft(bool includeHiddenGarrison)
        {
            if (OwnUnits.Exists(x => !x.Unit.Hidden && !x.Unit.UnitType.NonCombat && !x.Unit.UnitType.IsStaticInBattle))
                return true;
            return includeHiddenGarrison && HoldsSettlementWithGarrison();
        }

        bool HoldsSettlementWithGarrison()
        {
            return Battle.Settlement != null && OwnSide != null && OwnSide.Players.Contains(Battle.Settlement.Owner)
                && Battle.SettlementHasUnallocatedDefenders();
        }

        /// <summary>A hex may join the battle when it is on the map, free of other battles, stacks and settlements.</summary>
        public bool CanAddHexToBattle(SPos p)
        {
            if (!SMap.Current.OnMap(p) || HexAccessManager.IsBattleHex(p) || Settlement.Map[p])
                return false;
            List<UnitStack> stacks = HexAccessManager.StacksInHex(p);
            return stacks == null || stacks.TrueForAll(x => Battle.IncludesStack(x));
        }

        public void FrequentUpdate()
        {
            for (int i = 0; i < OwnUnits.Count; i++)
            {
                if (OwnUnits[i].Unit.NumLiveElements > 0)
                    OwnUnits[i].UpdateMoveAndShoot();
            }
        }

        /// <summary>
        /// Regroups the side, lists the plays (attack, move to attack or shoot at each enemy,
        /// outflank enemy groups, storm or hold breaches, shoot at walls, sally out, evade, withdraw, form up), gives units
        /// out greedily to the highest value, and orders the plays that may go ahead.
        /// </summary>
        public void RareUpdate()
        {
            if (OwnSide != null)
            {
                BattleGroup.UpdateGroups(OwnSide.Battlegroups);
                foreach (BattleGroup g in OwnSide.Battlegroups)
                    g.LineUp(EnemyUnits);
            }
            foreach (BattleUnit bu in OwnUnits)
                bu.PrepareForOrderAssignment();

            plays.Clear();
            foreach (BattleUnit enemy in EnemyUnits)
            {
                if (enemy.Unit.Hidden || enemy.Unit.NumLiveElements == 0)
                    continue;
                // Our unit nearest each side of the enemy takes that side.
                PlayOptionAttackUnit attack = new PlayOptionAttackUnit(enemy, BattleUtils.GetClosestUnitInEachDirection(OwnUnits, enemy, 20f));
                plays.Add(attack);
                plays.Add(new PlayOptionMoveToAttack(attack, this));
                plays.Add(new PlayOptionShoot(enemy));
            }
            BattleInstance.Side enemySide = IsAttacker ? Battle.Defenders : Battle.Attackers;
            if (OwnSide != null && enemySide != null)
            {
                foreach (BattleGroup own in OwnSide.Battlegroups)
                {
                    foreach (BattleGroup target in enemySide.Battlegroups)
                    {
                        List<PlayOptionOutflank> flanks = PlayOptionOutflank.CreateOutflankOptions(own, target);
                        if (flanks != null)
                            plays.AddRange(flanks.ConvertAll(x => (PlayOption)x));
                    }
                }
            }
            if (Battle.Defences != null && Battle.IsAttackOnSettlement)
            {
                foreach (BuildingCollisionObject breach in Battle.Defences.breaches)
                {
                    if (IsAttacker)
                        plays.Add(new PlayOptionAttackBreach(breach, true));
                    else
                        plays.Add(new PlayOptionDefendBreach(breach));
                }
                // Attackers' missiles may batter the standing walls and gates.
                if (IsAttacker)
                {
                    foreach (BuildingCollisionObject piece in Battle.Defences.Pieces)
                    {
                        if (!piece.IsDestroyed && piece.IsDestroyable && !piece.IsTower)
                            plays.Add(new PlayOptionShootStructure(new BattleStructureTarget(piece)));
                    }
                }
            }
            // The side holding a walled settlement may sally out of each of its gates.
            Settlement set = Battle.Settlement;
            if (set != null && set.WallLevel > 0 && OwnSide != null && OwnSide.Players.Contains(set.Owner) && set.SettlementDescription != null)
            {
                foreach (SettlementDescription.Gate gate in set.SettlementDescription.Gates)
                    plays.Add(new PlayOptionSallyOut(gate, gate.GetOutsidePosition(set.Square), Battle, this));
            }
            foreach (BattleUnit bu in OwnUnits)
            {
                PlayOptionEvade evade = PlayOptionEvade.CreateEvadeOptionForUnit(bu);
                if (evade != null)
                    plays.Add(evade);
            }
            plays.Add(new PlayOptionWithdraw());
            plays.Add(new PlayOptionFormUp());

            AssignUnits();

            foreach (PlayOption play in plays)
            {
                if (play.AssignedUnits.Count == 0)
                    continue;
                if (play.MayProceed())
                    play.OrderUnits();
                else
                {
                    foreach (BattleUnit bu in play.AssignedUnits)
                        bu.AssignedTo = null;
                    play.Cancel();
                }
            }
        }

        void AssignUnits()
        {
            List<BattleUnit> free = OwnUnits.FindAll(x => x.Unit.NumLiveElements > 0);
            while (free.Count > 0)
            {
                float bestValue = 0f;
                PlayOption bestPlay = null;
                BattleUnit bestUnit = null;
                foreach (BattleUnit bu in free)
                {
                    foreach (PlayOption play in plays)
                    {
                        if (play.Cancelled || !play.CanAssignUnit(bu))
                            continue;
                        float value = play.GetValueToAssign(bu);
                        if (value > bestValue)
                        {
                            bestValue = value;
                            bestPlay = play;
                            bestUnit = bu;
                        }
                    }
                }
                if (bestPlay == null)
                    break;
                bestPlay.AssignUnit(bestUnit);
                free.Remove(bestUnit);
            }
        }
    }
}
