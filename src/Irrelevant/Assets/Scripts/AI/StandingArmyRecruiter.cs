/*
 * Recruits toward the player's standing-force requirements per unit class within an upkeep budget.
 * The constructor subtracts units already owned from the required counts, GetInterestForUnit
 * scores types of classes still short, and each reservation removes one from its class, spends its
 * upkeep and records the type. Recruitment stops when the budget reaches zero or less.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Cydato;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.AI
{
    class StandingArmyRecruiter : RecruitmentPlannerBase
    {
        /// <summary>
        /// Upkeep still available; the last reservation may take it below zero.
        /// </summary>
        int budget;
        UnitClassification targetUnitCounts;
        /// <summary>
        /// Types reserved so far; each copy lowers the next score of that type by one.
        /// </summary>
        List<UnitType> ordered = new List<UnitType>();

        public StandingArmyRecruiter(AIPlayer aiPlayer, float priority, int budget) : base(aiPlayer, priority)
        {
            this.budget = budget;
            SetUnitsRequired();
            RequesterName = "Standing Army";
        }

        protected override bool OkToProceed()
        {
            return true;
        }


        protected override bool IsDone()
        {
            return budget <= 0;
        }

        /// <summary>
        /// Non-garrison hexes are spread across by type index, e.g. type 4 with 3 allowed hexes
        /// goes to allowed[1]; with one location or none allowed it falls back to the base choice.
        /// </summary>
        protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
        {
            if(src.AvailableLocations.Count==1)
            {
                return base.GetFavouredLocationIndex(src, unitTypeIndex);
            }
            List<int> allowed = new List<int>();
            for (int l = 0; l < src.AvailableLocations.Count; l++)
            {
                if(src.AvailableLocations[l]==src.Settlement.Square)
                {
                    continue;
                }
                if (src.CanRecruitAt(unitTypeIndex, l))
                {
                    allowed.Add(l);
                }
            }
            if(allowed.Count==0)
            {
                return base.GetFavouredLocationIndex(src, unitTypeIndex);
            }
            if(allowed.Count==1)
            {
                return allowed[0];
            }
            return allowed[unitTypeIndex % allowed.Count];
        }

        /// <summary>
        /// Higher upkeep scores higher: halved when one unit of the class is left, minus copies
        /// already ordered, plus a quarter for mercenary pools; e.g. upkeep 8, one left, one
        /// ordered gives 3, and a mercenary stays 3 since 3/4 is 0.
        /// </summary>
        protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
        {
            UnitClassification.UClass t = UnitClassification.GetClass(ut);

            if (targetUnitCounts.NumPerClass[(int)t] == 0)
            {
                return 0;
            }
            int Costval = ut.UpkeepCost;
            if (targetUnitCounts.NumPerClass[(int)t] == 1)
            {
                Costval = Costval / 2;
            }
            int numOrdered = Cydato.Utils.Count(ordered, x => (x == ut));
            Costval -= numOrdered;

            //Mercs get cheers for low cost in this class

            var pool = ut.RecruitmentPool;
            if (pool.AmountPerPop == 0) //Mercs
            {
                Costval += Costval/4;
            }

            bool emergency = aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.PreparingForWar ||
                aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.AllOutWar;

            // Artillery doubles with ammo dealing 10 or more building damage and halves otherwise.
            if(t==UnitClassification.UClass.Artillery)
            {
                var ammo = ProjectileManager.ChooseBestAmmoAgainstBuildings(aiPlayer.Player, ut.Elements[0].Projectile);
                if (ammo == null || ammo.BuildingDamage < 10)
                {
                    Costval /= 2;
                }
                else
                {
                    Costval = Costval * 2;
                }
            }
            else if (t==UnitClassification.UClass.MissileFoot)
            {
                // In war modes, missile units without fire ammo are cut to a quarter.
                if (emergency)
                {
                    //This ignores other type of firey weapons, but unlikely to be encountered
                    var ammo = ProjectileManager.ChooseBestAmmoForFireDamage(aiPlayer.Player, ut.FirstShootingElement.Projectile);
                    if (ammo == null || ammo.FireDamage == 0) //Don't bother building if they don't want it.
                    {
                        Costval = Costval / 4;
                    }
                }
            }
            else if(t==UnitClassification.UClass.MissileMounted)
            {
                if (emergency)
                {
                    // Mounted missile units are judged by their dismounted form, and cut to a
                    // quarter when it has no shooting element.
                    var elf = ut.DismountedUnitType.FirstShootingElement;
                    if (elf != null)
                    {
                        var ammo = ProjectileManager.ChooseBestAmmoForFireDamage(aiPlayer.Player, elf.Projectile);
                        if (ammo == null || ammo.FireDamage == 0) //Don't bother building if they don't want it.
                        {
                            Costval /= 4;
                        }
                    }
                    else
                    {
                        Costval /= 4;
                    }
                }
            }
            Costval += ut.CardArmor;
            return Costval;
        }

        protected override void UnitReserved(RecruitmentSource src, UnitType ut)
        {
            // Base bookkeeping runs first, then the class target, budget and order list are
            // updated.
            base.UnitReserved(src, ut);
            UnitClassification.UClass t = UnitClassification.GetClass(ut);
            targetUnitCounts.Remove(t, 1);
            budget -= ut.UpkeepCost;
            ordered.Add(ut);
        }

        /// <summary>
        /// Target is the requirement minus owned units for each of 8 classes; Other is set to 1
        /// when owned Other units are at least half of all land combat units, and Naval is always
        /// 0.
        /// </summary>
        private void SetUnitsRequired()
        {
            targetUnitCounts = new UnitClassification(aiPlayer.ArmyAnalyzer.standingForceReqiorements);
            var alreadyHave = aiPlayer.ArmyAnalyzer.existingUnits;
            for (int t = 0; t < 8; t++)
            {
                targetUnitCounts.Remove((UnitClassification.UClass)t, alreadyHave.NumPerClass[t]);
            }
            if (alreadyHave.NumPerClass[(int)UnitClassification.UClass.Other] >= alreadyHave.TotalLandCombatUnits / 2)
            {
                targetUnitCounts.Set(UnitClassification.UClass.Other, 1);
            }

            targetUnitCounts.Set(UnitClassification.UClass.Naval, 0); //Standing naval units not yet supported

        }
    }
}
