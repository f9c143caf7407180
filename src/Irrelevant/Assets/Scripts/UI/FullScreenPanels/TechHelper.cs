using System.Text;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// Research questions the tech screen, the end-turn checks and the notifications ask.
    /// </summary>
    internal static class TechHelper
    {
        /// <summary>Research rate gained per level of a branch boost on an undamaged building.</summary>
        public const float BuildingBoostPerLevel = 0.05f;

        /// <summary>
        /// True when some branch has nothing being researched though something could be.
        /// </summary>
        public static bool HasUnusedTechResearchSlot(Player player)
        {
            return GetFirstAreaWithUnsetTech(player) != Technology.Branch.Num;
        }

        /// <summary>
        /// The first branch with nothing being researched though something could be; Num when
        /// there is none.
        /// </summary>
        public static Technology.Branch GetFirstAreaWithUnsetTech(Player player)
        {
            TechManager tm = player.TechManager;
            for (Technology.Branch b = Technology.Branch.First; b < Technology.Branch.Num; ++b)
            {
                if (tm.GetCurrentItem(b) != null)
                    continue;
                foreach (Technology t in Technology.Items)
                {
                    if (t.TechBranch == b && !tm.HasTechnology(t) && TechManager.CanBeginResearch(t, player))
                        return b;
                }
            }
            return Technology.Branch.Num;
        }

        /// <summary>
        /// The research rate multiplier per branch (1 is no change) that the player's buildings
        /// give: each undamaged building adds its boost levels for the branch and takes off its
        /// reduction levels.
        /// </summary>
        public static float[] GetTotalRateModifiersFromBuildings(Player player)
        {
            float[] result = new float[(int)Technology.Branch.Num];
            for (int b = 0; b < result.Length; ++b)
            {
                result[b] = 1f;
                CapabilityType boost = Technology.GetCapabilityToBoostBranch((Technology.Branch)b);
                CapabilityType reduce = Technology.GetCapabilityToReduceBranch((Technology.Branch)b);
                foreach (Settlement s in Settlement.OfPlayer(player))
                {
                    foreach (Facility f in s.Facilities)
                    {
                        if (!f.IsDamaged)
                            result[b] += BuildingBoostPerLevel * (f.Type.Level(boost) - f.Type.Level(reduce));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The lines telling what a newly gained technology gives: one per capability, each
        /// followed by a new line.
        /// </summary>
        public static string GetEffectsStringForNotification(Player player, Technology item)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Capability cap in item.Capabilities)
                sb.AppendLine(cap.Description);
            return sb.ToString();
        }
    }
}
