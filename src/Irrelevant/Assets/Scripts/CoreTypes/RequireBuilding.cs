/*
 * A settlement requirement on buildings. The building type is read by name from XML and turned
 * into a BuildingType only when OnAllDataLoaded runs. Evaluate then checks whether any facility of
 * the settlement is of that type or an upgrade to it.
 */
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Requires (or, with Condition="false", forbids) a building of a type, or of an upgrade of
    /// it, in the settlement.
    /// </summary>
    public class RequireBuilding : RequirementAtSettlement
    {
        /// <summary>
        /// Kept as text until OnAllDataLoaded, because building types may not be loaded yet when
        /// requirements are read.
        /// </summary>
        string typeName;

        public BuildingType FacType { get; private set; }

        public RequireBuilding(IXMLNode xr) : base(true)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Type": typeName = a.value; break;
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireBuilding"); break;
                }
        }

        /// <summary>
        /// True when a building of type bt satisfies this requirement.
        /// </summary>
        public bool WouldMatch(BuildingType bt)
        {
            // While FacType is still unresolved this always returns false, so a positive
            // requirement fails and a negative one passes.
            return bt != null && FacType != null && (bt == FacType || bt.IsUpgradeTo(FacType));
        }

        public override RequirementError Evaluate(Settlement set)
        {
            bool has = set.Facilities.Exists(f => WouldMatch(f.Type));
            if (has == RequireTrue) return RequirementError.None;
            // When a forbidden building is present the error is TooManyFacilities; when a required
            // one is missing it is NotEnoughFacilities.
            return has ? RequirementError.TooManyFacilities : RequirementError.NotEnoughFacilities;
        }

        public override bool OnAllDataLoaded()
        {
            FacType = BuildingType.IDToType(typeName);
            if (FacType == null) {
                XmlErrorHelper.UnknownReference(typeName, "Building", "RequireBuilding");
                return false;
            }
            return true;
        }

        public override bool Matches(Requirement rq)
        {
            var rn = rq as RequireBuilding;
            // Compares only the type name and ignores Condition, so Requirements.Change can swap a
            // forbidding entry for a requiring one of the same building.
            return rn != null && rn.typeName == typeName;
        }
    }
}
