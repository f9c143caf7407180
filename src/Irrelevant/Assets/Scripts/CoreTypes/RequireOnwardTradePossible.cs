/*
 * A settlement requirement that compares the settlement trade manager's OnwardTrade flag with the
 * wanted sense. It fails with OnwardTrade either way. Because it uses the base Matches, an entry
 * matches only one of the same type with the same Condition.
 */
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Requires the settlement's trade to be passed on to further settlements.
    /// </summary>
    public class RequireOnwardTradePossible : RequirementAtSettlement
    {
        public RequireOnwardTradePossible(IXMLNode xr) : base(true)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireOnwardTradePossible"); break;
                }
        }

        public override RequirementError Evaluate(Settlement set)
        {
            // With Condition="false" this passes only while OnwardTrade is false.
            if (set.TradeManager.OnwardTrade == RequireTrue) return RequirementError.None;
            return RequirementError.OnwardTrade;
        }
    }
}
