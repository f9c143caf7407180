/*
 * Holds the edicts a player may issue, read from an XML resource into a shared static list with
 * each edict's index in it. Each Edict reads its attributes and then its child elements: effects,
 * cancel effects, the names of edicts it cancels, and two requirement lists. Effect objects hold
 * one typed value and know whether it applies on the issuing turn and how to show it. Static
 * helpers pick the default edicts for a starting era and find the edict whose AdvanceEra effect
 * reaches a given era, to see whether it can be issued and how many techs it still needs.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts
{
    /// <summary>
    /// A decree a player may issue for a cost and upkeep; its effects are applied by
    /// PlayerEdictSet. Read from Resources/XML/Edicts.
    /// </summary>
    public class Edict : SerializeByID
    {
        /// <summary>The type of an effect whose XML names none (past the last type); the edict screen skips it.</summary>
        public static class EffectType
        {
            /// <summary>
            /// Num is the value past the last real type, so it can never equal a real effect type.
            /// </summary>
            public const EdictEffectType NONE = EdictEffectType.Num;
        }

        /// <summary>
        /// One effect of an edict. Turns 0 means it lasts while the edict stands; PerTurn effects
        /// grow each turn.
        /// </summary>
        public class Effect
        {
            public static class Types
            {
                public const EdictEffectType MinusCorruption = EdictEffectType.ReduceCorruption;
            }

            /// <summary>
            /// Types treated as applying on the issuing turn unless an effect's Immediate attribute
            /// says otherwise.
            /// </summary>
            static readonly EdictEffectType[] immediateTypes = {
                EdictEffectType.Cost, EdictEffectType.ImmediateIncome, EdictEffectType.PersonalAuthority, EdictEffectType.DisasterUnrest,
                EdictEffectType.MoveCapital, EdictEffectType.MoveCapitalTo, EdictEffectType.CancelSuccessionPenalty, EdictEffectType.CreateOffice,
                EdictEffectType.DestroySettlement, EdictEffectType.CreateUnit, EdictEffectType.KillPuppetEmperor, EdictEffectType.AdvanceEra,
            };

            public EdictEffectType EffectType = Edict.EffectType.NONE;
            public float Value;
            public int Turns;
            public bool PerTurn;
            public bool NegativeEffect;
            public string Name;
            /// <summary>
            /// Null when the XML gives no Immediate attribute; ImmediateEffect then falls back to
            /// immediateTypes.
            /// </summary>
            bool? immediate;

            public Effect(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes) {
                    switch (a.name) {
                        case "Type": EffectType = (EdictEffectType)Enum.Parse(typeof(EdictEffectType), a.value); break;
                        case "Value": Value = XmlHelper.ParseFloat(a.value); break;
                        case "Turns": Turns = int.Parse(a.value); break;
                        case "PerTurn": PerTurn = bool.Parse(a.value); break;
                        case "Negative": NegativeEffect = bool.Parse(a.value); break;
                        case "Name": Name = a.value; break;
                        case "Immediate": immediate = bool.Parse(a.value); break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "Edict Effect"); break;
                    }
                }
            }

            /// <summary>
            /// Effects whose Value is a factor, where 1 means no change, shown as a percent change.
            /// </summary>
            static readonly EdictEffectType[] multipliers = {
                EdictEffectType.Trade, EdictEffectType.MilitiaAvailability, EdictEffectType.MilitiaSkill,
                EdictEffectType.FoodProduction, EdictEffectType.TaxCollection, EdictEffectType.IncreaseBooty,
            };

            public string ScreenName { get { return TextManager.Translate("EE " + EffectType); } }

            /// <summary>
            /// The value as the edict screen shows it: multipliers as a change in percent, the
            /// era, office or unit an effect names by its name, others as a signed number.
            /// </summary>
            public string GetFormattedValue(Player p, Edict ed)
            {
                if (Array.IndexOf(multipliers, EffectType) >= 0) {
                    // For example, Value 1.25 gives "+25%", 0.9 gives "-10%", and 1 gives "+0%".
                    int percent = (int)Math.Round((Value - 1) * 100);
                    return (percent >= 0 ? "+" : "") + percent + "%";
                }
                switch (EffectType) {
                    // Value holds the era number, truncated to int for the translation key.
                    case EdictEffectType.AdvanceEra: return TextManager.Translate("ERA Name " + (int)Value);
                    case EdictEffectType.CreateOffice:
                        CourtOffice office = CourtOffice.GetFromID(Name);
                        // Falls back to the raw Name when no office with that ID exists.
                        return office != null ? office.ScreenName : Name;
                    case EdictEffectType.CreateUnit:
                        UnitType ut = UnitType.GetFromID(Name);
                        return ut != null ? ut.ScreenName : Name;
                }
                // A negative value already carries its "-", so only a non-negative one gets "+": 2
                // gives "+2" and -3 gives "-3".
                return (Value >= 0 ? "+" : "") + Value;
            }

            /// <summary>
            /// True when the effect already applies on the turn the edict is issued.
            /// </summary>
            public bool ImmediateEffect()
            {
                // An explicit Immediate attribute always wins over the type list.
                return immediate ?? Array.IndexOf(immediateTypes, EffectType) >= 0;
            }
        }

        public static List<Edict> Edicts = new List<Edict>();

        /// <summary>
        /// Set to Edicts.Count before the add in LoadData, so Edicts[Index] is this edict until the
        /// list is reloaded.
        /// </summary>
        public int Index;
        public string ScreenName;
        public string Description;
        public TechEdictArea Area;
        public int Cost;
        public int NumTurns;
        public bool MayBeCancellled = true;
        public bool ExpireSilently;
        /// <summary>
        /// The edict is issued at the start for players starting in this era or later; -1 never.
        /// </summary>
        public int DefaultFromEra = -1;
        public List<Effect> Effects = new List<Effect>();
        public List<Effect> CancelEffects = new List<Effect>();
        public List<string> CancelsEdicts = new List<string>();
        public Requirements Requirements = new Requirements();
        public Requirements StaticRequirements = new Requirements();

        Edict(IXMLNode xr, int index)
        {
            Index = index;
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "ID": ID = a.value; break;
                    case "Area": Area = (TechEdictArea)Enum.Parse(typeof(TechEdictArea), a.value); break;
                    case "Cost": Cost = int.Parse(a.value); break;
                    case "Turns": NumTurns = int.Parse(a.value); break;
                    case "MayBeCancelled": MayBeCancellled = bool.Parse(a.value); break;
                    case "ExpireSilently": ExpireSilently = bool.Parse(a.value); break;
                    case "DefaultFromEra": DefaultFromEra = int.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "Edict " + ID); break;
                }
            }
            XmlHelper.ReadXmlElements(xr, ReadElement);
            ScreenName = TextManager.Translate("Edict " + ID);
            // Runs after the child elements, so a Description element in the XML takes precedence
            // over the translation.
            if (Description == null) Description = TextManager.Translate("Edict " + ID + " Desc");
        }

        bool ReadElement(IXMLNode node)
        {
            switch (node.value) {
                case "Description":
                    // Takes only the first child's text, trimmed; an empty Description element
                    // leaves the translated fallback.
                    if (node.Children.Count > 0) Description = node.Children[0].value.Trim();
                    return true;
                case "Effect": Effects.Add(new Effect(node)); return true;
                case "CancelEffect": CancelEffects.Add(new Effect(node)); return true;
                // Stored by name, not resolved, so a misspelt ID goes unreported here.
                case "Cancels": CancelsEdicts.Add(node.GetAttributeValue("Item")); return true;
                case "Requirements": Requirements.ReadXMLElement(node); return true;
                case "StaticRequirements": StaticRequirements.ReadXMLElement(node); return true;
            }
            // False hands any other element back to ReadXmlElements.
            return false;
        }

        /// <summary>
        /// The money the edict costs each turn: its per-turn Cost effects, which PlayerEdictSet charges.
        /// </summary>
        public int Upkeep
        {
            get
            {
                int upkeep = 0;
                foreach (Effect e in Effects)
                    if (e.EffectType == EdictEffectType.Cost && e.PerTurn) upkeep += (int)e.Value;
                return upkeep;
            }
        }

        public bool AllEffectsImmediate()
        {
            // Also true for an edict with no effects.
            return Effects.TrueForAll(x => x.ImmediateEffect());
        }

        public static void LoadData()
        {
            SetSerializtionData(typeof(Edict), "Edict", GetFromID);
            // Cleared before reading, so Index restarts at 0 on every load.
            Edicts.Clear();
            XmlHelper.ReadXmlResource("XML/Edicts", node => {
                if (node.value != "Edict") return false;
                Edicts.Add(new Edict(node, Edicts.Count));
                return true;
            });
        }

        public static Edict GetFromID(string id)
        {
            return Edicts.Find(x => x.ID == id);
        }

        public static List<Edict> GetDefaultEdictsForStartingEra(int era)
        {
            // A negative era counts as 0. For era 2, edicts with DefaultFromEra 0, 1 or 2 are
            // returned, and -1 never qualifies.
            return Edicts.FindAll(x => x.DefaultFromEra >= 0 && x.DefaultFromEra <= Math.Max(era, 0));
        }

        static Edict GetEraEdict(int era)
        {
            // The first edict in file order whose AdvanceEra effect truncates to era; null when
            // none does.
            return Edicts.Find(x => x.Effects.Exists(e => e.EffectType == EdictEffectType.AdvanceEra && (int)e.Value == era));
        }

        /// <summary>
        /// True when the edict that advances to the era may be issued now.
        /// </summary>
        public static bool PlayerCanAdvanceEraWithEdict(Player p, int era)
        {
            Edict ed = GetEraEdict(era);
            // An edict already issued cannot be issued again for this. Both lists are checked with
            // Met(p), which skips square and settlement checks.
            return ed != null && !p.Edicts.IssuedEdicts.Contains(ed) && ed.StaticRequirements.Met(p) && ed.Requirements.Met(p);
        }

        /// <summary>
        /// How many more technologies the era edict's requirement asks for; 0 when none.
        /// </summary>
        public static int GetNumItemsStillNeededToAdvanceToEra(Player p, int era)
        {
            Edict ed = GetEraEdict(era);
            if (ed == null) return 0;
            int needed = 0;
            // Only RequireNumTechs entries reachable through RequireAll groups are counted; ones
            // inside alternatives are not seen.
            foreach (Requirement r in Requirements.AllSimpleRequirements(ed.Requirements)) {
                var rn = r as RequireNumTechs;
                if (rn == null) continue;
                int have = 0;
                foreach (var rec in p.TechManager.Tech)
                    if (rec.Item.Era >= rn.era) have++;
                // The largest shortfall wins, and the starting 0 keeps the result from going
                // negative. For example, needing 5 with 3 owned gives 2.
                needed = Math.Max(needed, rn.requiredNumber - have);
            }
            return needed;
        }
    }
}
