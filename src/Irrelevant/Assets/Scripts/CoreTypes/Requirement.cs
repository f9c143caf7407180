/*
 * Defines the condition types that game data attaches to actions. Each is built from an XML node
 * and evaluated against a map square, a settlement or a player, giving RequirementError.None on
 * success or a specific error code on failure. Most constructors start with RequireTrue set to
 * true and change it from a "Condition" attribute, and each Evaluate compares its test result with
 * RequireTrue, so one class can express both "must be" and "must not be". Types that refer to
 * other game data keep the raw string while parsing and resolve it in OnAllDataLoaded, which has
 * to run before Evaluate. RequireAll and RequirementAlternative hold nested lists, and Matches
 * reports whether two requirements test the same thing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    #region Requirements

    /// <summary>
    /// Passes when the settlement's horde status equals RequireTrue, so with Condition="False" only
    /// non-horde settlements pass.
    /// </summary>
    public class RequireHordeSettlement : RequirementAtSettlement {
        /// <summary>
        /// Builds the requirement in code with an explicit polarity instead of reading it from XML.
        /// </summary>
        public RequireHordeSettlement(bool requireTrue)
            : base(requireTrue) {
        }

        /// <summary>
        /// Unknown attributes are reported and parsing continues. bool.Parse throws FormatException
        /// on any text other than true or false (in any letter case), so a malformed Condition
        /// aborts construction.
        /// </summary>
        public RequireHordeSettlement(IXMLNode xr)
            : base(true) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireHordeSettlement"); break;
                }
        }

        public override RequirementError Evaluate(Settlement set) {
            if (RequireTrue != set.IsHordeSettlement) return RequirementError.NotHordeSettlement;
            return RequirementError.None;
        }

        /// <summary>
        /// Two horde requirements match only when they require the same polarity, so the true and
        /// false variants count as different requirements.
        /// </summary>
        public override bool Matches(Requirement rq) {
            var rn = rq as RequireHordeSettlement;
            if (rn == null) return false;
            return rn.RequireTrue == RequireTrue;
        }
    }
    
    /// <summary>
    /// Asks HordeSettlement whether the settlement could be converted to a horde, not whether it
    /// already is one. The answer is compared with RequireTrue like the other settlement checks.
    /// </summary>
    public class RequireCanConvertToHorde : RequirementAtSettlement {
        public RequireCanConvertToHorde(bool requireTrue) : base(requireTrue) {}

        public RequireCanConvertToHorde(IXMLNode xr) : base(true) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                case "Condition": RequireTrue = bool.Parse(a.value); break;
                default: XmlErrorHelper.UnexpectedAttribute(a, "Requirement CanConvertToHorde"); break;
                }
        }

        public override RequirementError Evaluate(Settlement set) {
            if (RequireTrue != HordeSettlement.CanConvertToHordeSettlement(set)) 
                return RequirementError.CantConvertToHorde;

            return RequirementError.None;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireCanConvertToHorde;
            if (rn == null) return false;
            return rn.RequireTrue == RequireTrue;
        }
    }

    public class RequireCityArchitecture : RequirementAtSettlement {
        /// <summary>
        /// StyleName is compared with Settlement.Architecture.ID by exact, case-sensitive string
        /// equality. Without a Style attribute it stays null, so the test is false for any
        /// settlement whose architecture ID is non-null.
        /// </summary>
        public string StyleName;

        public RequireCityArchitecture(IXMLNode xr) : base(true) {
            foreach (var a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Style" : StyleName = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireCityArchitecture"); break;
                }
        }

        public override RequirementError Evaluate(Settlement set) {
            var name = set.Architecture.ID;
            bool eval = name == StyleName;

            if (eval == RequireTrue) return RequirementError.None;
            return RequirementError.Architecture;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireCityArchitecture;
            if (rn == null) return false;

            return true; 
        }
    }

    /// <summary>
    /// Tests the terrain of a square against a terrain type named in XML, or, when Adjacent is set,
    /// the terrain of the square's neighbours.
    /// </summary>
    public class RequireTerrain : RequirementInSquare {
        /// <summary>
        /// terrainName holds the XML ID until OnAllDataLoaded resolves it into terrainType.
        /// Evaluate reads only terrainType.
        /// </summary>
        private string terrainName;
        private TerrainType terrainType;
        private bool adjacent;

        /// <summary>
        /// Adjacent defaults to false, so only the square itself is tested unless the attribute
        /// says otherwise.
        /// </summary>
        public RequireTerrain(IXMLNode xr) : base(true) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "ID": terrainName = a.value; break;
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Adjacent": adjacent = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "Requirement Terrain"); break;
                }
        }

        public override RequirementError Evaluate(SPos pos, Player p) {
            bool eval = false;

            // this is a fairly expensive way to check, there's probably a better way to check adjacency for a simple property
            if (adjacent) {
                var map = SMap.Current;
                // Neighbours is bounded by the map width and height. The loop stops at the first
                // neighbour that matches, so a single qualifying neighbour is enough.
                foreach (var n in pos.Neighbours(map.Width, map.Height)) {
                    var square = SMap.Current.GetTerrain(n);
                    // A square matches when its type is exactly the required one or when its
                    // BaseType is, so requiring a base terrain also accepts any type derived from
                    // it.
                    if (square == terrainType || square.BaseType == terrainType) {
                        eval = true;
                        break;
                    }
                }
            } else {
                var square = SMap.Current.GetTerrain(pos);
                eval = (square == terrainType || square.BaseType == terrainType);
            }

            if (eval == RequireTrue) return RequirementError.None;
            return RequirementError.WrongTerrain;
        }

        public override bool OnAllDataLoaded() {
            // Looks the ID up among TerrainType.DefaultTypes by exact ID. An unknown name is only
            // logged, which leaves terrainType null, and the base result is still returned.
            terrainType = TerrainType.DefaultTypes.Find(x => x.ID == terrainName);
            if (terrainType == null) MyDebug.Error("XML", "Requirement: Unknown terrain type " + terrainName);
            return base.OnAllDataLoaded();
        }

        /// <summary>
        /// Matching compares terrain names only, so differences in Condition or Adjacent do not
        /// prevent a match.
        /// </summary>
        public override bool Matches(Requirement rq) {
            var rn = rq as RequireTerrain;
            return (rn != null && rn.terrainName == terrainName);
        }

    }

    public class RequireTerrainAttribute : RequirementInSquare {
        /// <summary>
        /// requiredAttribute encodes the Require value as 0 for Farmland, 1 for IrrigationSource
        /// and 2 for AllowAdjacentPort, and HasAttribute maps the code back to the TerrainType
        /// flag. The field starts at 0, so a missing or unrecognised Require leaves the Farmland
        /// test in place.
        /// </summary>
        private int requiredAttribute;
        private bool adjacent;

        public RequireTerrainAttribute(IXMLNode xr) : base(true) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Require":
                        // Only these three exact spellings are accepted. Any other value is
                        // reported as an unknown reference, and requiredAttribute keeps its
                        // previous value.
                        if (a.value == "Farmland") requiredAttribute = 0; 
                        else if (a.value == "IrrigationSource") requiredAttribute = 1;
                        else if (a.value == "AllowAdjacentPort") requiredAttribute = 2;
                        else XmlErrorHelper.UnknownReference(a.value, "Terrain Attribute", "RequireTerrainAttribute");
                        break;
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Adjacent": adjacent = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "Requirement Terrain"); break;
                }
        }

        public override RequirementError Evaluate(SPos pos, Player p) {

            bool eval = false;

            // Adjacent mode works like RequireTerrain: the test is true as soon as any neighbour
            // within the map bounds has the attribute.
            if (adjacent) {
                var map = SMap.Current;
                foreach (var n in pos.Neighbours(map.Width, map.Height)) {
                    var square = SMap.Current.GetTerrain(n);
                    if (HasAttribute(square)) {
                        eval = true;
                        break;
                    }
                }
            } else {
                var square = SMap.Current.GetTerrain(pos);
                eval = HasAttribute(square); 
            }

            if (eval == RequireTrue) return RequirementError.None;
            return RequirementError.WrongTerrain;
        }

        /// <summary>
        /// A code outside 0–2 yields false, so the requirement then passes only when RequireTrue is
        /// false.
        /// </summary>
        private bool HasAttribute(TerrainType tt) {
            switch (requiredAttribute) {
                case 0 : return tt.IsFarmland  ;
                case 1 : return tt.IsIrrigationSource ;
                case 2 : return tt.AllowAdjacentPort;
            }

            return false;
        }

        /// <summary>
        /// Matches on the attribute code alone and ignores Condition and Adjacent.
        /// </summary>
        public override bool Matches(Requirement rq) {
            var rn = rq as RequireTerrainAttribute;
            if (rn == null) return false;
            return rn.requiredAttribute == this.requiredAttribute;
        }
    }

    public class RequireMapResource : RequirementInSquare {
        private string resourceName;
        /// <summary>
        /// OnAllDataLoaded fills resource from resourceName, and Evaluate compares the hex's
        /// resource with it by equality.
        /// </summary>
        public MapResource resource;

        public RequireMapResource(IXMLNode xr)
            : base(true) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Type": resourceName = a.value; break;
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "Requirement Map Resource"); break;
                }
        }

        public override RequirementError Evaluate(SPos pos, Player p) {

            bool eval = false;
            // A hex with no resource instance leaves eval false, so Condition="False" passes on
            // empty hexes as well as on hexes holding a different resource.
            MapResourceInstance mri = MapResourceInstance.GetResourceInHex(pos);
            if (mri != null) eval = (mri.Resource == resource);

            if (eval == RequireTrue) return RequirementError.None;
            return RequirementError.Resource;
        }

        public override bool OnAllDataLoaded() {
            // An unknown resource ID is logged but not fatal: resource stays null and the base
            // result is still returned.
            resource = MapResource.GetFromID(resourceName);

            if (resource == null)
                MyDebug.Error("XML", "Requirement: Unknown map resource " + resourceName);

            return base.OnAllDataLoaded();
        }

        /// <summary>
        /// Matches by resource ID string, so two requirements with opposite Condition values still
        /// match.
        /// </summary>
        public override bool Matches(Requirement rq) {
            var rn = rq as RequireMapResource;
            if (rn == null) return false;
            return rn.resourceName == resourceName;
        }

    }

    public class RequireHeightmapPlacementDot : RequirementInSquare
    {
        private string mapName;
        private UnityEngine.Color dotColor;

        public RequireHeightmapPlacementDot(IXMLNode xr)
            : base(true)
        {
			// Starts from white, so any of R, G or B that is left out stays at 1.0, and alpha
			// stays at 1.
			dotColor = UnityEngine.Color.white;
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    // Each channel is read as an integer and divided by 255 to reach Unity's 0–1
                    // colour range; for example, R="128" becomes 128/255 ≈ 0.502.
                    case "R": dotColor.r = int.Parse(a.value)/255f; break;
					case "G": dotColor.g = int.Parse(a.value)/255f; break;
					case "B": dotColor.b = int.Parse(a.value)/255f; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "Requirement HeightmapPlacementDot"); break;
                }
        }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            bool result = false;

            TerrainType type = SMap.Current.GetTerrain(pos);
            // Terrain with no ExternalPlacementMapName never has a dot, so result stays false.
            // Otherwise the lookup uses the terrain's placement map, the configured colour, the
            // square and the terrain's HeightmapIndex.
            if (!string.IsNullOrEmpty(type.ExternalPlacementMapName))
                result = EnvironmentInfo.EnvironmentPosManager.HasHeightmapPlacementDot(type.ExternalPlacementMapName, dotColor, pos, type.HeightmapIndex);

            if (result == RequireTrue) return RequirementError.None;
            return RequirementError.PlacementDot;
        }

        public override bool Matches(Requirement rq)
        {
            var rn = rq as RequireHeightmapPlacementDot;
            if (rn == null) return false;
            return rn.mapName == mapName && rn.dotColor == dotColor;
        }

    }

    /// <summary>
    /// Wraps a nested Requirements list and passes all evaluation to it, so the rule for combining
    /// entries is whatever Requirements.Evaluate applies.
    /// </summary>
    public class RequireAll : Requirement {
        public RequireAll(IXMLNode xr) 
            : base(true) {
            Requirements reqs = new Requirements();
            // Requirements.ReadXMLElement reads the same XML node to build the nested list.
            reqs.ReadXMLElement(xr);
            ReqList = reqs;
        }

        public RequireAll(Requirements req) 
            : base(true) {
            ReqList = req;
        }

        public Requirements ReqList { get; protected set; }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            return ReqList.Evaluate(pos, p);
        }

        /// <summary>
        /// Player-only overload. RequirementAlternative.Evaluate(Player) calls it when one of its
        /// alternatives is itself a RequireAll.
        /// </summary>
        public RequirementError Evaluate(Player p) {
            return ReqList.Evaluate(p);
        }
    }

    /// <summary>
    /// Passes when any one of its nested requirements passes, and evaluation stops at the first
    /// success.
    /// </summary>
    public class RequirementAlternative : Requirement {
        public RequirementAlternative(List<Requirement> list)
            : base(true) {
            ReqList = new Requirements();
            ReqList.AddRange(list);
        }

        public RequirementAlternative(IXMLNode xr)
            : base(true) {
            Requirements reqs = new Requirements();
            reqs.ReadXMLElement(xr);
            ReqList = reqs;
        }

        public Requirements ReqList { get; protected set; }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            RequirementError result = RequirementError.None;

            // When every entry fails, the error returned is the one from the last requirement
            // tried. An empty list returns None, so an empty alternative always passes.
            foreach (Requirement req in ReqList)
            {
                result = req.Evaluate(pos, p);
                if (result == RequirementError.None)
                    return result;
            }
            
            return result;
        }

        /// <summary>
        /// Evaluates the alternatives without a location. Square and settlement requirements are
        /// skipped, nested groups go through their player overloads, and any other requirement is
        /// evaluated at position (-1, -1).
        /// </summary>
        public RequirementError Evaluate(Player p) {

            SPos spos = new SPos(-1, -1);

            RequirementError result = RequirementError.None;

            foreach (Requirement req in ReqList) {

                // A skipped entry leaves result untouched, so if every entry is bound to a square
                // or settlement, the method returns None.
                if (req is RequirementInSquare || req is RequirementAtSettlement)
                    continue;

                if (req is RequireAll) result = (req as RequireAll).Evaluate(p);
                else if (req is RequirementAlternative) result = (req as RequirementAlternative).Evaluate(p);
                else result = req.Evaluate(spos, p);

                if (result == RequirementError.None) return result;
            }
            
            return result;
        }
    }

    /// <summary>
    /// Always fails with RequirementError.Never, whatever the position or player, and any two
    /// RequirementNever instances match.
    /// </summary>
    public class RequirementNever : Requirement {
        public RequirementNever() { }

        /// <summary>
        /// Accepts the XML node but reads none of its attributes.
        /// </summary>
        public RequirementNever(IXMLNode xr) {
        }

        public override RequirementError Evaluate(SPos pos, Player p) {
            return RequirementError.Never;
        }

        public override bool Matches(Requirement rq) {
            return (rq is RequirementNever);
        }
    }

    /// <summary>
    /// Base class for requirements that depend only on the player. The positional Evaluate ignores
    /// pos and forwards to the abstract player overload, so these requirements can appear in any
    /// requirement list.
    /// </summary>
    public abstract class RequirementOfPlayer : Requirement {
        public abstract RequirementError Evaluate(Player p);

        protected RequirementOfPlayer() : base(){}

        public override RequirementError Evaluate(SPos pos, Player p) {
            return Evaluate(p);
        }
        
    }

    public class RequireCapability : RequirementOfPlayer {
        public CapabilityType Type { get; protected set; }

        /// <summary>
        /// Builds the requirement in code. An unknown type name is reported through XmlErrorHelper
        /// and leaves Type null.
        /// </summary>
        public RequireCapability(string typeName, int l) {
            Level = l;
            Type = CapabilityType.StringToType(typeName);
            if (Type == null) XmlErrorHelper.UnknownReference(typeName, "Capability", "Requirement");
        }

        public RequireCapability(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Name": 
                        Type = CapabilityType.StringToType(a.value);
                        if (Type == null) XmlErrorHelper.UnknownReference(a.value, "Capability", "Requirement");
                        break;
                    case "Level": Level = int.Parse(a.value); break;
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireCapability"); break;
                }
        }

        public int Level { get; protected set; }

        /// <summary>
        /// Passes when the player's level in the capability is at least Level; for example, Level 2
        /// against a player level of 3 is true. With Condition false, it passes only while the
        /// player's level is below Level.
        /// </summary>
        public override RequirementError Evaluate(Player p) {
            bool result = (p.Capabilities.Level(Type) >= Level);
            if (result == RequireTrue) return RequirementError.None;
            return RequirementError.NoCapability;
        }

        /// <summary>
        /// Matches by capability type only, so requirements for different levels of the same
        /// capability count as matching.
        /// </summary>
        public override bool Matches(Requirement rq) {
            var rn = rq as RequireCapability;
            if (rn == null) return false;
            return (rn.Type == Type);
        }
    }

    public class RequireTechnology : RequirementOfPlayer {

        /// <summary>
        /// OnAllDataLoaded resolves Item from ItemName, and Evaluate passes Item to HasTechnology.
        /// </summary>
        public Technology Item;
        public string ItemName;

        public RequireTechnology(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Item": ItemName = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireTech"); break;
                }
        }
    
        public override RequirementError Evaluate(Player p) {
            bool result = p.TechManager.HasTechnology(Item);
            if (result == RequireTrue) return RequirementError.None;
            return RequirementError.Technology;
        }

        /// <summary>
        /// Logs an unknown name and returns false, so the caller can see that this requirement did
        /// not resolve.
        /// </summary>
        public override bool OnAllDataLoaded() {
            Item = Technology.GetItem(ItemName);

            if (Item == null) {
                MyDebug.Error("Resources", "Condition refers to unknown tech " + ItemName);
                return false;
            }

            return true;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireTechnology;
            if (rn == null) return false;

            return rn.ItemName == ItemName;
        }
    }

    public class RequireNumTechs : RequirementOfPlayer {
        public int requiredNumber;
        public int era;

        public RequireNumTechs(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Num": requiredNumber = int.Parse(a.value); break;
                    case "Era": era = int.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireTech"); break;
                }
        }

        /// <summary>
        /// Counts the player's technologies whose era is at least era; for example, with era 2 and
        /// techs from eras 1, 2 and 3, ops is 2, which satisfies Num 2. Both fields default to 0,
        /// so leaving them out makes ops &gt;= 0 and the test always true.
        /// </summary>
        public override RequirementError Evaluate(Player p) {
            int ops = 0;

            foreach (var rec in p.TechManager.Tech) {
                if (rec.Item.Era >= era) ops++;
            }

            bool result = ops >=requiredNumber;
            if (result == RequireTrue) return RequirementError.None;
            return RequirementError.NumTechs;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireNumTechs;
            if (rn == null) return false;
            return true;
        }
    }

    public class RequireEdict : RequirementOfPlayer {

        /// <summary>
        /// OnAllDataLoaded sets Item from itemName, and Evaluate looks for Item in the player's
        /// issued edicts.
        /// </summary>
        public Edict Item;
        private string itemName;

        public RequireEdict(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Item": itemName = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireEdict"); break;
                }
        }
    
        public override RequirementError Evaluate(Player p) {
            bool result = p.Edicts.IssuedEdicts.Contains(Item);
            if (result == RequireTrue) return RequirementError.None;
            return RequirementError.Edict;
        }

        /// <summary>
        /// An unknown edict ID is logged and false is returned, the same way RequireTechnology
        /// handles an unknown tech.
        /// </summary>
        public override bool OnAllDataLoaded() {
            Item = Edict.GetFromID(itemName);

            if (Item == null) {
                MyDebug.Error("Resources", "Condition refers to unknown edict " + itemName);
                return false;
            }

            return true;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireEdict;
            if (rn == null) return false;
            if (rn.itemName != itemName) return false;
            return true;
        }
    }

    public class RequireEra : RequirementOfPlayer {

        public int era;
        public bool exact;

        public RequireEra(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Value": era = int.Parse(a.value); break;
                    case "Exact": exact = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireEra"); break;
                }
        }
    
        /// <summary>
        /// With Exact set, the player's current era must equal Value; otherwise any era at or past
        /// Value passes. For example, Value 3 with the player in era 4 fails when exact but passes
        /// when not.
        /// </summary>
        public override RequirementError Evaluate(Player p) {
            bool result;
            if (exact)
                result = (p.CurrentEra == era);
            else
                result = (p.CurrentEra >= era);
            
            if (result == RequireTrue) return RequirementError.None;
            return RequirementError.Era;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireEra;
            if (rn == null) return false;
            return true;
        }
    }

    public class RequireFactionTag : RequirementOfPlayer {

        public string tag;

        public RequireFactionTag(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "Tag": tag = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireFactionTag"); break;
                }
        }
    
        public override RequirementError Evaluate(Player p) {

            // Passes when the tag is a key in the faction's Tags, whatever value is stored under
            // it.
            bool result = p.Faction.Tags.ContainsKey(tag);

            if (RequireTrue == result) return RequirementError.None;
            return RequirementError.Tag;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireFactionTag;
            if (rn == null) return false;
            if (rn.tag != tag) return false;
            return true;
        }
    }

    public class RequireFactionID : RequirementOfPlayer {

        public string FactionID;

        public RequireFactionID(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    case "ID": FactionID = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireFactionID"); break;
                }
        }
    
        public override RequirementError Evaluate(Player p) {

            // Compares faction IDs by exact, case-sensitive string equality.
            bool result = (p.Faction.ID == FactionID);

            if (RequireTrue == result) return RequirementError.None;
            return RequirementError.Faction;
        }

        public override bool Matches(Requirement rq) {
            var rn = rq as RequireFactionID;
            if (rn == null) return false;
            if (rn.FactionID != FactionID) return false;
            return true;
        }
    }

    public class RequireSettlementWithDisasterUnrest : RequirementOfPlayer {

        public RequireSettlementWithDisasterUnrest(IXMLNode xr)
        {
        
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireSettlementWithDisasterUnrest"); break;
                }
            }
        }

        /// <summary>
        /// Passes when at least one of the player's settlements carries a noble or peasant unrest
        /// effect, global or local, with a positive Parameter. A player with no settlements leaves
        /// result false.
        /// </summary>
        public override RequirementError Evaluate(Player p)
        {
            bool result = false;

            foreach (var set in Settlement.OfPlayer(p))
            {
                if (set.EventEffects.Exists(x => (x.Effect == EventEffectType.GlobalNobleUnrest ||
                                                  x.Effect == EventEffectType.GlobalPeasantUnrest ||
                                                  x.Effect == EventEffectType.NobleUnrest ||
                                                  x.Effect == EventEffectType.PeasantUnrest) &&
                                                  x.Parameter > 0))
                {
                    result = true;
                    break;
                }
            }

            if (RequireTrue == result) return RequirementError.None;
            return RequirementError.NoSettlement;
        }

        public override bool Matches(Requirement rq)
        {
            var rn = rq as RequireSettlementWithDisasterUnrest;
            if (rn == null) return false;

            // Matches when both requirements have the same polarity, since this type has no other
            // settings.
            return RequireTrue == rn.RequireTrue;
        }

    }

    public class RequireCanRelocateCapital : RequirementOfPlayer
    {
        public RequireCanRelocateCapital(IXMLNode xr)
        {

            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "Condition": RequireTrue = bool.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "RequireCanRelocateCapital"); break;
                }
            }
        }

        public override RequirementError Evaluate(Player p)
        {
            bool result = false;

            // All of these must hold: the player has a faction leader, a settlement controls the
            // leader's square, that settlement belongs to the player, it has no turmoil turns
            // left, and it is not already the capital.
            Leader faction = Leader.GetFactionLeader(p);
            if (faction != null) {
                var settlement = ControlMap.ControllingSettlement(faction.Square);
                if (settlement != null && settlement.Owner == p && settlement.TurmoilTurnsLeft == 0 && p.Capital != settlement)
                    result = true;
            }

            if (RequireTrue == result) return RequirementError.None;
            return RequirementError.RelocateCapital;
        }

        public override bool Matches(Requirement rq)
        {
            var rn = rq as RequireCanRelocateCapital;
            if (rn == null) return false;

            // As with the unrest requirement, two instances match only when their polarity is the
            // same.
            return RequireTrue == rn.RequireTrue;
        }
    }
    
    #endregion
    
}
