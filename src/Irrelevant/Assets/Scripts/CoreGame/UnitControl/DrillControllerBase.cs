using System.Collections.Generic;
using System.Text;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    /// <summary>
    /// Drills the soldiers of one unit: lays out its formation, sends each soldier to its place
    /// for a move, wheel or about-turn, and keeps the marker soldiers (the ends of the front rank)
    /// whose positions tell where the unit is.
    /// </summary>
    public abstract class DrillControllerBase
    {
        protected readonly GameUnit gameUnit;
        public Formation Formation { get; private set; }
        public Formation.FormationStyle FormationStyle { get; private set; }
        public float MaxFormationWidth { get; private set; }
        public readonly List<ElementController> PositionMarkerElements = new List<ElementController>();
        /// <summary>Offset of each marker soldier from the unit's position, in the unit's space.</summary>
        public readonly List<Vector2> MarkerElementOffsets = new List<Vector2>();

        protected DrillControllerBase(GameUnit gu)
        {
            gameUnit = gu;
            MaxFormationWidth = gu.MaxFormationWidth;
            FormationStyle = MaxFormationWidth == 0f ? Formation.FormationStyle.Standard : Formation.FormationStyle.Extended;
            Formation = Formation.Create(gu.UnitType, FormationStyle, MaxFormationWidth);
        }

        protected ElementController[] Elements
        {
            get { return gameUnit.Elements; }
        }

        protected UnitType UnitType
        {
            get { return gameUnit.UnitType; }
        }

        /// <summary>Places every live soldier at once where the formation puts it around the unit.</summary>
        public virtual void LayoutFormation()
        {
            if (Elements == null)
                return;
            ResetFormation();
            GameUnit.Position[] positions = GetElementPositionsAt(new GameUnit.Position(gameUnit.WorldPos, gameUnit.Facing));
            foreach (int i in gameUnit.LiveElementIndices())
            {
                Vector3 pos = positions[i].Pos3;
                pos.y = HeightMapManager.GetTrueWadingHeightAtPoint(pos.x, pos.z);
                Elements[i].SetPosition(pos);
                Elements[i].SetFacing(positions[i].Facing);
                Elements[i].TargetPos = positions[i].Pos2;
                Elements[i].TargetFacing = positions[i].Facing;
                Elements[i].ClearAction(true);
            }
        }

        /// <summary>Gives the live soldiers their rows and columns afresh and picks the marker soldiers.</summary>
        public virtual void ResetFormation()
        {
            if (Elements == null)
                return;
            byte[][,] places = Formation.AllocateRowsAndColumns(gameUnit.LiveElementCounts);
            for (int t = 0; t < places.Length; t++)
            {
                int n = 0;
                foreach (int i in gameUnit.LiveElementIndices(t))
                {
                    Elements[i].FormationRow = places[t][n, 0];
                    Elements[i].FormationColumn = places[t][n, 1];
                    n++;
                }
            }
            SetMarkerElements();
            SetMarkerElementOffsets();
        }

        /// <summary>Width and depth of the formation for the live soldiers.</summary>
        public void SetDimensions()
        {
            Formation.SetIndexPositions(gameUnit.LiveElementCounts);
            gameUnit.FormationWidth = Formation.Width;
            gameUnit.FormationDepth = Formation.Depth;
        }

        /// <summary>The ground the formation covers, turned to the unit's facing.</summary>
        public Bounds GetRotatedBounds()
        {
            Vector2 f = GameUtils.FacingToVec2(gameUnit.Facing);
            Vector2 r = GameUtils.FacingToRightVec2(gameUnit.Facing);
            Vector2 centre = gameUnit.WorldPos2 - f * (Formation.Depth / 2f);
            Vector2 half = new Vector2(Mathf.Abs(r.x) * Formation.Width + Mathf.Abs(f.x) * Formation.Depth,
                Mathf.Abs(r.y) * Formation.Width + Mathf.Abs(f.y) * Formation.Depth) / 2f;
            return new Bounds(new Vector3(centre.x, gameUnit.WorldPos.y, centre.y), new Vector3(half.x * 2f, 0f, half.y * 2f));
        }

        public virtual GameUnit.Position[] GetElementPositionsAt(GameUnit.Position p)
        {
            GameUnit.Position[] positions = new GameUnit.Position[Elements.Length];
            foreach (int i in gameUnit.LiveElementIndices())
            {
                ElementController el = Elements[i];
                Vector2 pos = Formation.CalculatePosition(p.Pos2, p.Facing, el.FormationRow, el.FormationColumn, i);
                positions[i] = new GameUnit.Position(pos, GameUtils.AdjustFacing(p.Facing, Formation.GetFacing(el.FormationRow, el.FormationColumn)));
            }
            return positions;
        }

        /// <summary>True when every live soldier stands within a metre of its place for the unit at p.</summary>
        public virtual bool CheckAllElementsInPositionedAt(GameUnit.Position p)
        {
            GameUnit.Position[] positions = GetElementPositionsAt(p);
            foreach (int i in gameUnit.LiveElementIndices())
            {
                if ((Elements[i].Position - positions[i].Pos2).sqrMagnitude > 1f)
                    return false;
            }
            return true;
        }

        public virtual void OrderElementsToPosition(GameUnit.Position p, AnimSet.AnimAction speed)
        {
            if (Elements == null)
                return;
            GameUnit.Position[] positions = GetElementPositionsAt(p);
            foreach (int i in gameUnit.LiveElementIndices())
                Elements[i].BeginMoveToAction(positions[i].Pos2, positions[i].Facing, speed);
            SetMarkerElementOffsets();
        }

        /// <summary>Like OrderElementsToPosition, but each soldier sets off after its own short random wait.</summary>
        public void MoveToWithRandomElementDelay(GameUnit.Position p, AnimSet.AnimAction speed)
        {
            if (Elements == null)
                return;
            GameUnit.Position[] positions = GetElementPositionsAt(p);
            foreach (int i in gameUnit.LiveElementIndices())
            {
                ActionPath path = new ActionPath(2);
                path.AddWaitSegment(GameController.GameRandom.NextFloat() * 0.5f);
                path.AddStraightSegment(positions[i].Pos2, speed);
                Elements[i].TargetPos = positions[i].Pos2;
                Elements[i].TargetFacing = positions[i].Facing;
                Elements[i].BeginActionPath(path, path.NumSegments - 1, 1f);
            }
            SetMarkerElementOffsets();
        }

        public virtual void Flee(GameUnit.Position target)
        {
            if (Elements == null)
                return;
            GameUnit.Position[] positions = GetElementPositionsAt(target);
            foreach (int i in gameUnit.LiveElementIndices())
                Elements[i].BeginFlee(positions[i].Pos2, positions[i].Facing);
        }

        public virtual void Turn180(GameUnit.Position target)
        {
            OrderElementsToPosition(target, AnimSet.AnimAction.Jog);
        }

        /// <summary>Each soldier swings round the pivot on a curve to its place at the target.</summary>
        public virtual void Wheel(GameUnit.Position target, Vector2 pivot)
        {
            if (Elements == null)
                return;
            GameUnit.Position[] positions = GetElementPositionsAt(target);
            foreach (int i in gameUnit.LiveElementIndices())
            {
                ActionPath path = new ActionPath(1);
                path.AddCurveSegment(positions[i].Pos2, pivot, positions[i].Facing, AnimSet.AnimAction.Jog);
                Elements[i].TargetPos = positions[i].Pos2;
                Elements[i].TargetFacing = positions[i].Facing;
                Elements[i].BeginActionPath(path, 0, 1f);
            }
            SetMarkerElementOffsets();
        }

        /// <summary>Takes up a new formation style and width at the target.</summary>
        public void ChangeFormation(GameUnit.Position target, Formation.FormationStyle style, float maxWidth)
        {
            FormationStyle = style;
            MaxFormationWidth = maxWidth;
            Formation = Formation.Create(UnitType, style, maxWidth);
            ResetFormation();
            OrderElementsToPosition(target, AnimSet.AnimAction.Jog);
        }

        /// <summary>The unit's wanted style or width changed; the new formation is built at once.</summary>
        public void OnFormationChanged()
        {
            FormationStyle = gameUnit.MaxFormationWidth == 0f ? Formation.FormationStyle.Standard : Formation.FormationStyle.Extended;
            MaxFormationWidth = gameUnit.MaxFormationWidth;
            Formation = Formation.Create(UnitType, FormationStyle, MaxFormationWidth);
        }

        /// <summary>The live soldier in the rank behind, in the same file, that steps up into a gap.</summary>
        public ElementController FindElementToReplace(ElementController el)
        {
            foreach (ElementController other in gameUnit.LiveElements())
            {
                if (other != el && other.FormationColumn == el.FormationColumn && other.FormationRow == el.FormationRow + 1)
                    return other;
            }
            return null;
        }

        /// <summary>The soldiers at the two ends of the front rank, or the first soldier.</summary>
        public virtual void SetMarkerElements()
        {
            PositionMarkerElements.Clear();
            if (Elements == null)
                return;
            ElementController left = null, right = null;
            foreach (ElementController el in gameUnit.LiveElements())
            {
                if (el.FormationRow != 0)
                    continue;
                if (left == null || el.FormationColumn < left.FormationColumn)
                    left = el;
                if (right == null || el.FormationColumn > right.FormationColumn)
                    right = el;
            }
            if (left != null)
                PositionMarkerElements.Add(left);
            if (right != null && right != left && Formation.ExpectedNumMarkerElementPositions() > 1)
                PositionMarkerElements.Add(right);
        }

        /// <summary>When every marker is gone, any live soldiers of the front-most rank take over.</summary>
        public void AddEmergencyPositionMarkerElements()
        {
            ElementController best = null;
            foreach (ElementController el in gameUnit.LiveElements())
            {
                if (best == null || el.FormationRow < best.FormationRow)
                    best = el;
            }
            if (best != null)
            {
                PositionMarkerElements.Add(best);
                MarkerElementOffsets.Add(Formation.GetOffset(best.FormationRow, best.FormationColumn));
            }
        }

        protected void SetMarkerElementOffsets()
        {
            MarkerElementOffsets.Clear();
            foreach (ElementController el in PositionMarkerElements)
                MarkerElementOffsets.Add(Formation.GetOffset(el.FormationRow, el.FormationColumn));
        }

        protected void SetMarkerElementOffsets(GameUnit.Position target)
        {
            SetMarkerElementOffsets();
        }

        /// <summary>After an about-turn the rear rank becomes the front: rows are counted from the other end.</summary>
        protected void SetReversedPositionsInFormation(bool reversed)
        {
            if (!reversed || Elements == null)
                return;
            foreach (ElementController el in gameUnit.LiveElements())
            {
                el.FormationRow = (byte)(Formation.Rows - 1 - el.FormationRow);
                el.FormationColumn = (byte)(Formation.Columns - 1 - el.FormationColumn);
            }
        }

        public void OnRelease()
        {
            PositionMarkerElements.Clear();
            MarkerElementOffsets.Clear();
        }

        public string GetMPDebugInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" Formation ").Append(Formation.GetType().Name).Append(' ').Append(FormationStyle)
                .Append(" rows ").Append(Formation.Rows).Append(" cols ").Append(Formation.Columns)
                .Append(" markers ").Append(PositionMarkerElements.Count);
            return sb.ToString();
        }
    }
}
