/*
 * Drives a ship unit whose element group 0 holds the ship and groups 1 and 2 hold the two sides of
 * crew. LayoutFormation allocates formation slots, parents crew to the ship's bones, places the
 * ship at sea level from the unit's position and facing, then settles the crew in place. Move,
 * flee, turn and wheel orders all move only the ship element, while the crew loop a rowing
 * animation without moving. Each use of the formation's index positions is bracketed by
 * SetIndexPositions and ReleaseIndexPositions.
 */
using System;

using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    class ShipDrillController : DrillControllerBase
    {
        /// <summary>
        /// The ship is element 0; SetCrewParents also reads Elements[0] directly.
        /// </summary>
        int shipIndex;
        int[] leftCrewIndices;
        int[] rightCrewIndices;
        public ShipDrillController(GameUnit gu)
            : base(gu)
        {
            shipIndex = 0;
            // Sized from the live counts at construction. Each list takes consecutive indices from
            // its group's base index; for example, base 1 with 3 live crew gives 1, 2 and 3.
            leftCrewIndices = new int[gu.LiveElementCounts[1]];
            rightCrewIndices = new int[gu.LiveElementCounts[2]];
            for (int i = 0; i < leftCrewIndices.Length; i++)
            {
                leftCrewIndices[i] = gu.ElementBaseIndices[1] + i;
            }
            for (int i = 0; i < rightCrewIndices.Length; i++)
            {
                rightCrewIndices[i] = gu.ElementBaseIndices[2] + i;
            }
        }
        #region MorphDrill

        public override void LayoutFormation()
        {
            // Index positions are set from the live counts before allocation and released at the
            // end of the layout.
            Formation.SetIndexPositions(gameUnit.LiveElementCounts);

            byte[][,] elPositions = Formation.AllocateRowsAndColumns(gameUnit.LiveElementCounts);

            // Rows and columns must be stored first, because SetCrewParents matches crew by their
            // formation row and column.
            StorePositionsInFormation(elPositions);
            SetCrewParents(gameUnit);

            // The ship's slot offset is rotated about Y by the unit facing and added to the unit
            // position, then its height is forced to sea level. Example: facing 90 and slot (0,5)
            // give (0,0,5), rotated to (5,0,0), plus the unit position.
            float o = gameUnit.Facing;
            Vector3 gp = gameUnit.WorldPos;
            Quaternion r = Quaternion.Euler(0, o, 0);
            //for this formation all the elements are static so position then can be calculated immediately and directly
            ElementController element = Elements[shipIndex];
            Vector2 v2 = Formation.GetPosition(element.FormationRow, element.FormationColumn);
            Vector3 v3 = new Vector3(v2.x, 0, v2.y);
            v3 = r * v3;
            v3 += gp;
            v3.y = HeightMapManager.SeaLevel;
            element.SetPosition(v3);

            float fa = Formation.GetFacing(element.FormationRow, element.FormationColumn);
            // Combines the unit facing with the slot's own facing.
            float rf = GameUtils.AdjustFacing(o, fa);
            element.SetFacing(rf);
            element.TargetFacing = rf;
            element.ClearAction(true);
            // Runs after the crew have been parented and the ship has been placed.
            PositionCrewOnShip();
            SetMarkerElements();
            // Only the ship is a marker, as SetMarkerElements sets.
            SetMarkerElementOffsets();
            Formation.ReleaseIndexPositions();//example code shows it going here but then you cant output the formation
        }

        public override bool CheckAllElementsInPositionedAt(GameUnit.Position testUnitPos)
        {
            bool testResult = true;
            return testResult;
        }
        public override GameUnit.Position[] GetElementPositionsAt(GameUnit.Position p)
        {
            // Sized for every element. Slots of dead elements keep the default Position.
            GameUnit.Position[] positions = new GameUnit.Position[Elements.Length];

            // Uses the full ElementCounts, not the live counts that LayoutFormation uses.
            Formation.SetIndexPositions(gameUnit.ElementCounts);

            Quaternion r = Quaternion.Euler(0, p.Facing, 0);
            foreach (int i in gameUnit.LiveElementIndices())
            {
                byte row = Elements[i].FormationRow;
                byte column = Elements[i].FormationColumn;

                Vector2 v2 = Formation.GetPosition(row, column);
                Vector3 v3 = new Vector3(v2.x, 0, v2.y);
                v3 = r * v3;
                // Unlike LayoutFormation, the height here comes from p and is not set to sea
                // level.
                v3 += p.Pos3;

                float f = Formation.GetFacing(row, column);
                float rf = GameUtils.AdjustFacing(p.Facing, f);
                positions[i] = new GameUnit.Position(v3, rf);
            }

            Formation.ReleaseIndexPositions();
            return positions;
        }

        public override void ResetFormation()
        {
        }

        public override void OrderElementsToPosition(GameUnit.Position p, AnimSet.AnimAction speed)
        {
            // Nothing is ordered when there are no elements or none alive.
            if (Elements == null || gameUnit.NumLiveElements == 0)
                return;

            //the ship element is only controlled by a single element, with slightly different handling
            GameUnit.Position[] endpos = GetElementPositionsAt(p);
            ElementController c = Elements[shipIndex];
            if (c == null) return;
            // Only the ship moves, to its slot position at the requested speed.
            c.BeginMoveToAction(endpos[shipIndex].Pos3, endpos[shipIndex].Facing, speed);

            //controlling the crew uses the Instruct crew command hooks
            foreach (int i in leftCrewIndices)
            {
                ElementController cec = Elements[i];
                // Crew do not move; they only loop the rowing animation while the ship moves.
                // The crew killed since the lists were made have no element; dead or dying crew row no more.
                if (cec != null && cec.Alive) cec.StartInPlaceAction(AnimSet.AnimAction.RowForwards, AnimMode.Loop, ElementAction.Wait);
            }
            foreach (int i in rightCrewIndices)
            {
                ElementController cec = Elements[i];
                if (cec != null && cec.Alive) cec.StartInPlaceAction(AnimSet.AnimAction.RowForwards, AnimMode.Loop, ElementAction.Wait);
            }
        }
        #endregion

        #region private region
        void StorePositionsInFormation(byte[][,] elPositions)
        {

            // For each element group, live elements take the next allocated row and column pair in
            // order. Dying or dead elements get 255 for both, and null slots are skipped; neither
            // uses up an allocated pair. Example: in a group of three with the second dead, the
            // first gets pair 0 and the third gets pair 1, which matches an allocation made from
            // live counts.
            for (int unitType = 0; unitType < gameUnit.ElementCounts.Length; unitType++)
            {
                
                int baseIndex = gameUnit.ElementBaseIndices[unitType];
                int endIndex = baseIndex + gameUnit.ElementCounts[unitType];
                int ePosIndex = 0;
                for (int i = baseIndex; i < endIndex; i++)
                {
                    if (Elements[i] == null) continue;
                    if (Elements[i].Action == ElementAction.Dying || Elements[i].Action == ElementAction.Dead)
                    {
                        Elements[i].FormationRow = 255;
                        Elements[i].FormationColumn = 255;
                    }
                    else
                    {
                        byte Crows = elPositions[unitType][ePosIndex, 0];
                        byte Ccolumn = elPositions[unitType][ePosIndex, 1];
                        Elements[i].FormationRow = Crows;
                        Elements[i].FormationColumn = Ccolumn;
                        ePosIndex++;
                    }
                }
            }
        }
        void PositionCrewOnShip()
        {            


            foreach (int i in leftCrewIndices)
            {
                PositionCrewOnShip(i);
            }
            foreach (int i in rightCrewIndices)
            {
                PositionCrewOnShip(i);
            }
        }
        /// <summary>
        /// Skips crew that are null or dead. StillMovingGraphically is set to true after the
        /// position is set and the action is cleared.
        /// </summary>
        void PositionCrewOnShip(int crewIndex)
        {
            CrewElementController cec = Elements[crewIndex] as CrewElementController;
            if (cec == null || cec.Dead) return; // killed since the crew lists were made, or dead or dying
            cec.SetPosition();
            cec.ClearAction(false);
            cec.StillMovingGraphically = true;
        }
        void SetCrewParents(GameUnit gu)
        {
            // Formation must be a MultiBlockFormation here, and the ship's row and column must
            // already be stored.
            MultiBlockFormation bf = Formation as MultiBlockFormation;
            ElementController E = Elements[0];
            int[] crewOff = bf.GetCrewOffsets(E.FormationRow, E.FormationColumn);

            // Each live element whose formation index is in the ship's crew offset list is
            // parented to the ship at its crew position's bone. Matching elements must be
            // CrewElementControllers, and the search stops at the first match.
            foreach (ElementController Ec in gu.LiveElements())
            {
                int index = bf.GetIndex(Ec.FormationRow, Ec.FormationColumn);
                for (int o = 0; o < crewOff.Length; o++)
                {
                    if (crewOff[o] == index)
                    {
                        MultiBlockTemplate.CrewPosition cpos = bf.GetCrewPositionData(Ec.FormationRow, Ec.FormationColumn);//you have to do this latewhen thebones/skeletons are available
                        CrewElementController cec = Ec as CrewElementController;
                        cec.SetParent(E, cpos.Bone);
                        break;
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Flee, Turn180 and Wheel all become a jog move of the ship to the target.
        /// </summary>
        public override void Flee(GameUnit.Position target)
        {
 	        OrderElementsToPosition(target, AnimSet.AnimAction.Jog);
        }
        /// <summary>
        /// Only the ship is used as a position marker.
        /// </summary>
        public override void SetMarkerElements()
        {
            if (Elements == null) return;

            PositionMarkerElements.Clear();
            PositionMarkerElements.Add(Elements[shipIndex]);
        }

        public override void Turn180(GameUnit.Position target)
        {
            OrderElementsToPosition(target, AnimSet.AnimAction.Jog);
        }

        public override void Wheel(GameUnit.Position target, Vector2 pivot)
        {
            OrderElementsToPosition(target, AnimSet.AnimAction.Jog);
        }

    }
}
