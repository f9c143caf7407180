using System;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreTypes;


namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    /// <summary>
    /// Splits the crew on the ship into rowers and shooters and keeps a single target for all
    /// shooters.
    /// </summary>
    class ShipActionController : SpecialUnitControllerBase
    {

        GameUnit parentUnit;
        ShipElementController shipElement;
        List<ElementController> rowers;//there are generally no passengers, they have their own special mode
        List<ElementController> shooters;

        GameUnit CurrentTarget;//for now the crew only support targeting one unit all their shots will be aimed at it, targeting multiple units will be more complicated as they will need to store any reloading status of the shots from each cannon

        public ShipActionController(GameUnit gu, MultiBlockFormation bf)
        {
            parentUnit = gu;
            FindShipElement();
            FindCrewElements(bf);
        }
        void FindShipElement()
        {
            // Element 0 must be the ship; the field is null if it is a different controller type.
            shipElement = parentUnit.Elements[0] as ShipElementController;
        }
        void FindCrewElements(MultiBlockFormation bf)
        {
            GameUnit gu = parentUnit;
            UnitType ut = parentUnit.UnitType;
            bool[] scanned = new bool[gu.Elements.Length];
            for (int i = 0; i < ut.Elements.Count; i++)
            {
                UnitType.Element et = ut.Elements[i];
                if (et.Type == UnitType.ElementType.Ship)
                {
                    foreach (ElementController E in gu.LiveElements(i))
                    {
                        scanned[gu.GetOverallElementIndex(E)] = true;//we are only looking for the crew
                        //at the moment there is only one ship for any unit (galley) so it does not yet matter
                        int[] crewOff = bf.GetCrewOffsets(E.FormationRow, E.FormationColumn);

                        // The lists are recreated for each ship element, so with more than one
                        // ship only the crew of the last one is kept.
                        rowers = new List<ElementController>();
                        shooters = new List<ElementController>();
                        foreach (ElementController Ec in gu.LiveElements())
                        {
                            if (scanned[gu.GetOverallElementIndex(Ec)]) continue;
                            
                            int index = bf.GetIndex(Ec.FormationRow, Ec.FormationColumn);
                            for (int o = 0; o < crewOff.Length; o++)
                            {
                                if (crewOff[o] == index)
                                {
                                    // Crew with a projectile type shoot; all other crew row.
                                    if (Ec.Element.Projectile != null)
                                    {
                                        shooters.Add(Ec);
                                    }
                                    else rowers.Add(Ec);

                                    scanned[gu.GetOverallElementIndex(Ec)] = true;
                                    MultiBlockTemplate.CrewPosition cpos = bf.GetCrewPositionData(Ec.FormationRow, Ec.FormationColumn);//you have to do this latewhen thebones/skeletons are available
                                    CrewElementController cec = Ec as CrewElementController;
                                    // The cast assumes every crew element is a
                                    // CrewElementController; any other type gives null here.
                                    cec.SetParent(E, cpos.Bone);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        #region ISpecialUnitController Members

        public override void BeginFiring(GameUnit target, SoldierGridManager grid)
        {
            foreach (ElementController e in shooters)
            {
                if (!e.Alive)
                    continue;

                //select an ammo type, choose a sequence according to the weapon type and whether this ammo needs to be aimed or loaded, and begin the sequence, loop it to repeat the selction/aiming
                if (e.Action != ElementAction.Firing && e.Action != ElementAction.Reloading)
                {
                    ProjectileType pt = ProjectileManager.ChooseAmmo(parentUnit.OwningPlayer, e.Element.Projectile, target);//sometimes it will return null if the last type of ammo has been sued
                    // A shooter with no ammo left is skipped and keeps its current action.
                    if (pt != null)
                    {
                        ActionPath p = ElementHelper.GetFiringSequenceForElement(e.Element, pt);
                        e.BeginShooting(p);
                    }
                }
            }
            CurrentTarget = target;
        }

        public override void StopFiring()
        {
            foreach (ElementController e in shooters)
            {
                if (!e.Alive)
                    continue;

                e.BeginIdle();
            }
            CurrentTarget = null;
        }

        #endregion
    }
}
