/*
 * Holds the requirement model that data files use to gate content. Every Requirement registers
 * itself in a static list when it is built, and FindDataReferences later asks each one to resolve
 * names to loaded data. The Requirements list is filled from child elements through a table from
 * element name to constructor. It evaluates its entries in order, with variants that check a map
 * square, a settlement, or the player alone, where the player-only variant skips square and
 * settlement checks. Change and Drop edit a list by Matches identity, and AllSimpleRequirements
 * flattens RequireAll groups.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// One condition read from XML. RequireTrue picks the sense: false inverts the check.
    /// </summary>
    public abstract class Requirement
    {
        /// <summary>
        /// Every requirement created, so references to other data can be resolved once all is loaded.
        /// </summary>
        static readonly List<Requirement> all = new List<Requirement>();

        protected Requirement() : this(true) { }

        protected Requirement(bool requireTrue)
        {
            RequireTrue = requireTrue;
            // The lock guards the shared list in case requirements are built from more than one
            // thread.
            lock (all) all.Add(this);
        }

        public bool RequireTrue { get; protected set; }

        public abstract RequirementError Evaluate(SPos pos, Player p);

        public virtual bool Matches(Requirement rq)
        {
            // By default the same concrete type with the same sense matches, whatever else the
            // requirement holds; subclasses narrow or widen this.
            return rq != null && rq.GetType() == GetType() && rq.RequireTrue == RequireTrue;
        }

        public virtual bool OnAllDataLoaded()
        {
            return true;
        }

        /// <summary>
        /// Resolves the names every requirement read (terrain, resource, tech, edict...).
        /// </summary>
        public static void FindDataReferences()
        {
            Requirement[] loaded;
            // Works on a snapshot so that the lock is not held during OnAllDataLoaded. The bool
            // each call returns is ignored; failures are reported by the requirements themselves.
            lock (all) loaded = all.ToArray();
            foreach (Requirement r in loaded)
                r.OnAllDataLoaded();
        }
    }

    /// <summary>
    /// A check on a map square.
    /// </summary>
    public abstract class RequirementInSquare : Requirement
    {
        protected RequirementInSquare(bool requireTrue) : base(requireTrue) { }
    }

    /// <summary>
    /// A check on the settlement at the square; a square with no settlement fails.
    /// </summary>
    public abstract class RequirementAtSettlement : Requirement
    {
        protected RequirementAtSettlement(bool requireTrue) : base(requireTrue) { }

        public abstract RequirementError Evaluate(Settlement set);

        /// <summary>
        /// Finds the settlement through Settlement.Map at the square and fails with NoSettlement
        /// when there is none.
        /// </summary>
        public override RequirementError Evaluate(SPos pos, Player p)
        {
            Settlement set = Settlement.Map.Get(pos);
            if (set == null) return RequirementError.NoSettlement;
            return Evaluate(set);
        }
    }

    /// <summary>
    /// A list of requirements that must all hold.
    /// </summary>
    public class Requirements : List<Requirement>
    {
        /// <summary>
        /// Maps an XML element name to the constructor of its requirement kind; the names are
        /// case-sensitive.
        /// </summary>
        static readonly Dictionary<string, Func<IXMLNode, Requirement>> readers = new Dictionary<string, Func<IXMLNode, Requirement>> {
            { "All", x => new RequireAll(x) },
            { "Alternative", x => new RequirementAlternative(x) },
            { "Never", x => new RequirementNever(x) },
            { "Architecture", x => new RequireArchitecture(x) },
            { "Building", x => new RequireBuilding(x) },
            { "CanConvertToHorde", x => new RequireCanConvertToHorde(x) },
            { "CanRelocateCapital", x => new RequireCanRelocateCapital(x) },
            { "Capability", x => new RequireCapability(x) },
            { "CityArchitecture", x => new RequireCityArchitecture(x) },
            { "ControlNumSettlements", x => new RequireControlNumSettlements(x) },
            { "ControlSettlementAt", x => new RequireControlSettlementAt(x) },
            { "Edict", x => new RequireEdict(x) },
            { "Era", x => new RequireEra(x) },
            { "FactionID", x => new RequireFactionID(x) },
            { "FactionTag", x => new RequireFactionTag(x) },
            { "HeightmapPlacementDot", x => new RequireHeightmapPlacementDot(x) },
            { "HordeSettlement", x => new RequireHordeSettlement(x) },
            { "LeaderInCapital", x => new RequireLeaderInCapital(x) },
            { "MapResource", x => new RequireMapResource(x) },
            { "NumTechs", x => new RequireNumTechs(x) },
            { "OnwardTradePossible", x => new RequireOnwardTradePossible(x) },
            { "Population", x => new RequirePopulation(x) },
            { "ScriptEventTriggered", x => new RequireScriptEventTriggered(x) },
            { "SettlementWithDisasterUnrest", x => new RequireSettlementWithDisasterUnrest(x) },
            { "SuccessionCrisis", x => new RequireSuccessionCrisis(x) },
            { "Technology", x => new RequireTechnology(x) },
            { "Terrain", x => new RequireTerrain(x) },
            { "TerrainAttribute", x => new RequireTerrainAttribute(x) },
            { "UsingRoyalCourt", x => new RequireUsingRoyalCourt(x) },
        };

        public Requirements() { }

        public Requirements(Requirements copy) : base(copy) { }

        /// <summary>
        /// Adds one requirement per child element; the element name is the requirement's kind.
        /// </summary>
        public void ReadXMLElement(IXMLNode node)
        {
            foreach (IXMLNode child in node.Children)
            {
                // Text and other non-element children are skipped, so whitespace between entries
                // is harmless.
                if (child.type != XMLNodeType.Element) continue;
                Func<IXMLNode, Requirement> reader;
                if (readers.TryGetValue(child.value, out reader))
                    Add(reader(child));
                else
                    XmlErrorHelper.DataError(child, "Unknown requirement " + child.value);
            }
        }

        public RequirementError Evaluate(SPos pos, Player p)
        {
            // Returns the first failure in list order, so the error reported depends on the order
            // of entries in the file.
            foreach (Requirement r in this)
            {
                RequirementError e = r.Evaluate(pos, p);
                if (e != RequirementError.None) return e;
            }
            return RequirementError.None;
        }

        /// <summary>
        /// Player-only checks: square and settlement checks are skipped.
        /// </summary>
        public RequirementError Evaluate(Player p)
        {
            foreach (Requirement r in this)
            {
                RequirementError e = EvaluateForPlayer(r, p);
                if (e != RequirementError.None) return e;
            }
            return RequirementError.None;
        }

        static RequirementError EvaluateForPlayer(Requirement r, Player p)
        {
            if (r is RequirementInSquare || r is RequirementAtSettlement) return RequirementError.None;
            // Groups are evaluated with their own player-only logic instead of being skipped as a
            // whole.
            if (r is RequireAll) return (r as RequireAll).Evaluate(p);
            if (r is RequirementAlternative) return (r as RequirementAlternative).Evaluate(p);
            // Any other requirement gets the position (-1, -1), so it must not rely on a real
            // square.
            return r.Evaluate(new SPos(-1, -1), p);
        }

        static RequirementError EvaluateAt(Requirement r, SPos pos, Player p, Settlement set)
        {
            var rs = r as RequirementAtSettlement;
            // With a known settlement, settlement checks go straight to it and skip the map
            // lookup; with a null settlement they fall back to looking it up at pos.
            if (rs != null && set != null) return rs.Evaluate(set);
            return r.Evaluate(pos, p);
        }

        public bool Met(Player p)
        {
            return Evaluate(p) == RequirementError.None;
        }

        public bool Met(SPos pos, Player p)
        {
            return Evaluate(pos, p) == RequirementError.None;
        }

        public bool Met(Player p, Settlement set)
        {
            // set must not be null here, since its Square supplies the position.
            return Met(set.Square, p, set);
        }

        public bool Met(SPos pos, Player p, Settlement set)
        {
            // Unlike Evaluate, this path checks every requirement instead of stopping at the first
            // failure.
            return FailedRequirements(pos, p, set).Count == 0;
        }

        public List<Requirement> FailedRequirements(SPos pos, Player p, Settlement set)
        {
            return FindAll(r => EvaluateAt(r, pos, p, set) != RequirementError.None);
        }

        /// <summary>
        /// Like Met, but requirements of the given types (or types derived from them, when
        /// includeDerived) are not checked.
        /// </summary>
        public bool MetExcluding(Player p, SPos pos, List<Type> excluded, bool includeDerived)
        {
            foreach (Requirement r in this)
            {
                Type t = r.GetType();
                // For example, excluding RequirementAtSettlement with includeDerived true skips
                // RequireBuilding and RequirePopulation; with includeDerived false only an exact
                // RequirementAtSettlement instance would be skipped.
                if (excluded.Exists(x => x == t || (includeDerived && x.IsAssignableFrom(t)))) continue;
                // Evaluated directly at pos, so settlement checks look up the map there.
                if (r.Evaluate(pos, p) != RequirementError.None) return false;
            }
            return true;
        }

        public bool MetExcluding(Player p, SPos pos, Type excluded)
        {
            return MetExcluding(p, pos, new List<Type> { excluded }, true);
        }

        public bool MetExcluding(Player p, Type excluded)
        {
            foreach (Requirement r in this)
            {
                // Derived types are always excluded here, and square and settlement checks are
                // skipped by EvaluateForPlayer anyway.
                if (excluded.IsAssignableFrom(r.GetType())) continue;
                if (EvaluateForPlayer(r, p) != RequirementError.None) return false;
            }
            return true;
        }

        /// <summary>
        /// True when a positive building requirement is satisfied by a building of type bt.
        /// </summary>
        public bool RequiresBuilding(BuildingType bt)
        {
            // Only top-level entries are searched, so a building requirement inside a RequireAll
            // or an alternative is not found.
            return Exists(r => r is RequireBuilding && r.RequireTrue && (r as RequireBuilding).WouldMatch(bt));
        }

        /// <summary>
        /// Replaces each requirement that matches one in changed; false if one has no match.
        /// </summary>
        public bool Change(Requirements changed)
        {
            bool ok = true;
            foreach (Requirement c in changed)
            {
                // Only the first matching entry is replaced, and it keeps its position; several
                // entries in changed that match the same one overwrite it in turn.
                int i = FindIndex(x => x.Matches(c));
                if (i < 0) ok = false;
                else this[i] = c;
            }
            return ok;
        }

        /// <summary>
        /// Removes each requirement that matches one in dropped; false if one has no match.
        /// </summary>
        public bool Drop(Requirements dropped)
        {
            bool ok = true;
            foreach (Requirement d in dropped)
            {
                // Unlike Change, this removes every matching entry, not just the first.
                if (RemoveAll(x => x.Matches(d)) == 0) ok = false;
            }
            return ok;
        }

        /// <summary>
        /// The requirements with every RequireAll group opened up.
        /// </summary>
        public static IEnumerable<Requirement> AllSimpleRequirements(Requirements reqs)
        {
            foreach (Requirement r in reqs)
            {
                var ra = r as RequireAll;
                if (ra == null)
                {
                    yield return r;
                    continue;
                }
                // Opens nested groups recursively, but other entries, alternatives included, are
                // returned as they are without looking inside.
                foreach (Requirement inner in AllSimpleRequirements(ra.ReqList))
                    yield return inner;
            }
        }
    }
}
