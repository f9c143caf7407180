/*
 * A settlement requirement on total population that passes when being at or above NumRequired
 * agrees with the wanted sense.
 */
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Requires the settlement to hold at least NumRequired people (fewer, with Condition="false").
    /// </summary>
    public class RequirePopulation : RequirementAtSettlement
    {
        public int NumRequired { get; private set; }

        public RequirePopulation(IXMLNode xr) : base(true)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Num": NumRequired = int.Parse(a.value); break;
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequirePopulation"); break;
                }
        }

        public override RequirementError Evaluate(Settlement set)
        {
            // For example, with Num="500" and a population of 499, result is false: the check
            // fails when RequireTrue is true and passes when Condition="false". A missing Num
            // leaves 0, which every population meets.
            bool result = set.PopManager.TotalPopulation >= NumRequired;
            if (result == RequireTrue) return RequirementError.None;
            return RequirementError.PopulationWrong;
        }

        public override bool Matches(Requirement rq)
        {
            // Matches any population requirement whatever its number or sense, so Change replaces
            // the list's first such entry with the new threshold.
            return rq is RequirePopulation;
        }
    }
}
