using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// The walls of a settlement under attack. In a full battle each wall piece becomes a
    /// collision object on the battle's grid that missiles can bring down, and a fallen wall or
    /// gate (or one already down) is a breach that soldiers can pass. In a quick battle the pieces
    /// are handed to the QuickBattle instead; a settlement without walls is one wide breach.
    /// </summary>
    public class SettlementDefences
    {
        /// <summary>Size of a wall piece (length, height, depth) when its model gives none.</summary>
        static readonly Vector3 DefaultPieceSize = new Vector3(10f, 6f, 4f);
        /// <summary>Width of the open way into a settlement that has no walls.</summary>
        const int OpenSettlementBreachWidth = 100;
        /// <summary>Margin round the wall pieces within which the settlement's area counts.</summary>
        const float AreaMargin = 10f;

        readonly BattleInstance battle;
        readonly Settlement settlement;
        public readonly List<BuildingCollisionObject> Pieces = new List<BuildingCollisionObject>();
        public readonly List<BuildingCollisionObject> breaches = new List<BuildingCollisionObject>();
        public readonly List<BuildingCollisionObject> OpenGates = new List<BuildingCollisionObject>();
        public readonly List<GameUnit> HiddenGarrison = new List<GameUnit>();
        public Rect OuterBoundingArea { get; private set; }

        public SettlementDefences(BattleInstance bi, Settlement set)
        {
            battle = bi;
            settlement = set;
            Vector2 centre = set.WorldPos2;
            Rect area = new Rect(centre.x - AreaMargin, centre.y - AreaMargin, AreaMargin * 2f, AreaMargin * 2f);
            List<ProxyRef> wps = set.SettlementDescription != null ? set.SettlementDescription.GetWallProxies(0) : null;
            int numPieces = 0;
            for (int i = 0; wps != null && i < wps.Count; i++)
            {
                WallProxy wp = wps[i].Description as WallProxy;
                WallProxy.ReplacementInfo info = wp == null ? null : wp.GetLevelReplacement(set.WallLevel, set.WallTechLevel, set.TowerUpgradeLevel, set.Architecture);
                if (info == null)
                    continue;
                numPieces++;
                Transform t = wps[i].Placeholder.transform;
                Vector3 pos = t.position + set.WorldPos;
                area = Grow(area, new Vector2(pos.x, pos.z));
                bool damaged = set.DamagedWallSections.Contains(i);
                if (bi.IsQuickBattle)
                {
                    // The quick battle numbers its walls in the order they are added.
                    bi.QuickBattle.AddWall(info, pos, set.Capabilities);
                    if (damaged)
                        bi.QuickBattle.ConvertWallToBreach(numPieces - 1);
                    continue;
                }
                Bounds b = new Bounds(new Vector3(0f, DefaultPieceSize.y / 2f, 0f), DefaultPieceSize);
                BuildingCollisionObject bco = new BuildingCollisionObject(bi, i, pos, t.rotation, b, info);
                bco.SetCaps(set.Capabilities);
                bco.AddToSoldierGrid(bi.SoldierGrid);
                if (info.WallType != WallProxy.WallPieceType.Tower)
                    bco.SetPassableAreaIfDestroyed(b, pos, t.rotation, Vector3.one);
                Pieces.Add(bco);
                if (damaged && info.WallType != WallProxy.WallPieceType.Tower)
                {
                    bco.RemovePassableArea();
                    breaches.Add(bco);
                }
            }
            if (numPieces == 0 && bi.IsQuickBattle)
                bi.QuickBattle.AddBreach(set.WorldPos, OpenSettlementBreachWidth);
            else if (numPieces == 0)
                breaches.Add(new BuildingCollisionObject(bi, -1, set.WorldPos, Quaternion.identity, new Bounds(Vector3.zero, new Vector3(OpenSettlementBreachWidth, 0f, OpenSettlementBreachWidth))));
            OuterBoundingArea = new Rect(area.x - AreaMargin, area.y - AreaMargin, area.width + AreaMargin * 2f, area.height + AreaMargin * 2f);
            GarrisonUnitsChanged();
        }

        static Rect Grow(Rect r, Vector2 p)
        {
            float xMin = Mathf.Min(r.xMin, p.x), yMin = Mathf.Min(r.yMin, p.y);
            float xMax = Mathf.Max(r.xMax, p.x), yMax = Mathf.Max(r.yMax, p.y);
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        /// <summary>A fallen wall or gate becomes a breach and is shown down; a fallen tower only shows.</summary>
        public void BuildingOrWallDestroyed(BuildingCollisionObject bco)
        {
            if ((bco.IsWall || bco.IsGate) && !breaches.Contains(bco))
                breaches.Add(bco);
            settlement.SetWallPartDestroyed(bco.Index, false);
        }

        /// <summary>The gate nearest the position is opened for a sally: soldiers can pass it while the battle lasts.</summary>
        public void OpenGate(Vector2 gateWorldPos)
        {
            BuildingCollisionObject gate = null;
            foreach (BuildingCollisionObject bco in Pieces)
            {
                if (bco.IsGate && (gate == null || (bco.Pos2 - gateWorldPos).sqrMagnitude < (gate.Pos2 - gateWorldPos).sqrMagnitude))
                    gate = bco;
            }
            if (gate == null || OpenGates.Contains(gate))
                return;
            gate.RemovePassableArea();
            OpenGates.Add(gate);
        }

        public void GarrisonUnitsChanged()
        {
            HiddenGarrison.Clear();
            if (settlement.GarrisonStack != null)
                HiddenGarrison.AddRange(settlement.GarrisonStack.Units.FindAll(x => x.Hidden));
        }

        /// <summary>
        /// True when the unit stands in the breach or has passed it into the settlement: within
        /// the breach's length of it and not out in front of it (breaches face outwards).
        /// </summary>
        public bool UnitHasEnteredBreach(GameUnit gu, BuildingCollisionObject breach)
        {
            Vector2 rel = gu.WorldPos2 - breach.Pos2;
            if (rel.magnitude > Mathf.Max(breach.ItemLength, breach.ItemWidth))
                return false;
            return Vector2.Dot(rel, GameUtils.FacingToVec2(breach.Facing)) <= breach.ItemWidth / 2f;
        }

        /// <summary>A piece whose burning has brought its fire points to nothing falls like a broken one.</summary>
        public void Update(float time)
        {
            foreach (BuildingCollisionObject bco in Pieces)
            {
                if (!bco.IsDestroyed && bco.Burnable && bco.FireHitPoints <= 0 && !breaches.Contains(bco) && (bco.IsWall || bco.IsGate))
                    BuildingOrWallDestroyed(bco);
            }
        }
    }
}
