/*
 * Plans recruitment of a fixed number of naval units near an action position. Only settlements
 * with a naval recruitment hex within 30 of that position take part, each unit is always placed at
 * that hex, and types are scored by offensive combat value adjusted for the hex's terrain. Each
 * reservation lowers the count until none are left.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
    class NavalUnitRecruiter : RecruitmentPlannerBase
    {
        SPos actionPos;
        int unitsNeeded;

        public NavalUnitRecruiter(SPos pos, AIPlayer player, float priority, int number)
            : base(player, priority)
        {
            actionPos = pos;
            unitsNeeded = number;
            RequesterName = "Naval";
        }

        protected override bool InterestedInLocation(RecruitmentSource rs)
        {
            if (!rs.NavalAvailable) { return false; }
            if (actionPos.Distance(rs.NavalRecruitmentHex) > 30) { return false; }
            return true;
        }

        /// <summary>
        /// E.g. value 90 on terrain not costing 1 drops to 30; impassable terrain (cost
        /// int.MaxValue) forces 0 after the division.
        /// </summary>
        protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
        {
            if (!ut.IsNaval) { return 0; }
            int val = AIValuer.GetOffensiveCombatValue(ut);
            int tt = SMap.Current.GetTerrain(rs.NavalRecruitmentHex).MoveClassIndex;
            if (ut.MoveClass.TerrainCosts[tt] != 1)
            {
                val /= 3;
            }
            if (ut.MoveClass.TerrainCosts[tt] == int.MaxValue)
            {
                val = 0;
            }
            return val;
        }

        protected override bool IsDone()
        {
            // A planner created with zero units needed is done at once.
            return unitsNeeded == 0;
        }

        protected override void UnitReserved(RecruitmentSource src, UnitType ut)
        {
            unitsNeeded--;
        }

        protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
        {
            return src.NavalRecruitmentLocationIndex;
        }



    }
}
