/*
 * Describes a playable side as read from XML and turns that description into a player's starting
 * state. Base factions load once into BaseFactions. Scenario and noble rebel factions are copies
 * made by the copying constructor, and only factions outside BaseFactions are kept in a save. The
 * Create, Set and Issue methods place settlements, forces, court characters, relations and edicts
 * for a player. AddSettlement, AddUnit and the UpdateFromGame methods go the other way, refreshing
 * the lists from the game, and WriteCustomFaction writes the result in the form the reading
 * constructor parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// A side that a player plays: names, banner, starting era, money, techs, edicts, and the
    /// settlements, forces, court and relations it starts with. Base factions are read from
    /// Resources/XML/Factions; a scenario may add custom ones, and rebels are made during play.
    /// </summary>
    [Serializable]
    public class Faction
    {
        /// <summary>
        /// Filled only by ReadData. GetFromID and the era filter search it, and SaveGame treats
        /// membership in it as what makes a faction standard.
        /// </summary>
        public static List<Faction> BaseFactions = new List<Faction>();

        /// <summary>
        /// Every value but Normal counts as rebel or bandit and makes the faction unplayable by
        /// humans.
        /// </summary>
        public enum FactionType { Normal, Bandit, PeasantRebel, NobleRebel }

        public string ID;
        public string ShortName;
        public string FullName;
        public string Description;
        public string BasedOn;
        public string SymbolName;
        public string AltSymbolName;
        /// <summary>
        /// Index into the colour sets; a noble rebel takes the next one along.
        /// </summary>
        public int ColorSetIndex;
        public string NameSetName;
        public string MusicSet;
        public PortraitSet PortraitSet;
        public ArchitecturalStyle Architecture;
        public int StartMoney;
        public int LeadersIncome;
        public FactionType Type;
        /// <summary>
        /// Set only for factions loaded by ReadData; the constructors leave it false.
        /// </summary>
        public bool Standard;
        public bool Playable = true;
        /// <summary>
        /// Matched as a substring of the enabled-DLC string in GetBaseFactionsAvailableFoEra. Null
        /// or empty means the faction is always available.
        /// </summary>
        public string DLC;
        public CapabilityList Capabilities = new CapabilityList(4);
        public Dictionary<string, string> Tags = new Dictionary<string, string>();
        public List<string> AIStrategies = new List<string>();
        public AIHintSet AIHints;
        public RuleSet Rules = new RuleSet();
        public SelectionInfo Selection = new SelectionInfo();
        public List<FacSettlement> Settlements = new List<FacSettlement>();
        public List<Force> Forces = new List<Force>();
        public List<FacCourtCharacter> CourtCharacters = new List<FacCourtCharacter>();
        public List<DiplomaticRelation> Relations = new List<DiplomaticRelation>();
        public List<string> StartTechs = new List<string>();
        public List<string> LackingTechs = new List<string>();
        public List<string> StartingEdicts = new List<string>();
        public List<ExploredArea> Explored = new List<ExploredArea>();
        /// <summary>
        /// Stored as an ID and resolved each time RebellionAgainst is read.
        /// </summary>
        string rebellionAgainstID;

        /// <summary>
        /// Compared against the requested era in GetBaseFactionsAvailableFoEra; the copying
        /// constructor and WriteCustomFaction carry it over.
        /// </summary>
        public int StartingEra { get; set; }

        public bool IsBandit { get { return Type == FactionType.Bandit; } }
        public bool IsPeasantRebel { get { return Type == FactionType.PeasantRebel; } }
        public bool IsNobleRebel { get { return Type == FactionType.NobleRebel; } }
        /// <summary>
        /// True for Bandit, PeasantRebel and NobleRebel alike.
        /// </summary>
        public bool IsRebelOrBandit { get { return Type != FactionType.Normal; } }

        /// <summary>
        /// The faction a noble rebel rose against, as it is in the game now.
        /// </summary>
        public Faction RebellionAgainst
        {
            get {
                if (rebellionAgainstID == null) return null;
                // A faction in play is preferred to the base faction with the same ID, so a
                // customised copy under that ID is what comes back. A faction that is neither
                // played nor base gives null.
                Player p = Player.Players.Find(x => x.Faction != null && x.Faction.ID == rebellionAgainstID);
                return p != null ? p.Faction : GetFromID(rebellionAgainstID);
            }
        }

        Faction() { }

        /// <summary>
        /// Reads a Faction (or a scenario's CustomFaction) element.
        /// </summary>
        public Faction(IXMLNode xr)
        {
            ReadAttributes(xr);
            XmlHelper.ReadXmlElements(xr, ReadElement);
            // Names the XML leaves out come from translation keys built from the ID. For example,
            // ID X uses the keys "FAC X", "FAC X Full" and "FAC X Desc". Because these run after
            // the elements are read, an empty Description element also falls back to its key.
            if (ShortName == null) ShortName = TextManager.Translate("FAC " + ID);
            if (FullName == null) FullName = TextManager.Translate("FAC " + ID + " Full");
            if (Description == null) Description = TextManager.Translate("FAC " + ID + " Desc");
        }

        /// <summary>
        /// A non-standard copy of another faction under a new ID.
        /// </summary>
        public Faction(Faction other, string id)
        {
            // Standard is left false and the copy is not added to BaseFactions, so SaveGame keeps
            // it; BasedOn records the source's ID.
            ID = id;
            BasedOn = other.ID;
            ShortName = other.ShortName;
            FullName = other.FullName;
            Description = other.Description;
            SymbolName = other.SymbolName;
            AltSymbolName = other.AltSymbolName;
            ColorSetIndex = other.ColorSetIndex;
            NameSetName = other.NameSetName;
            MusicSet = other.MusicSet;
            PortraitSet = other.PortraitSet;
            Architecture = other.Architecture;
            StartMoney = other.StartMoney;
            LeadersIncome = other.LeadersIncome;
            Type = other.Type;
            Playable = other.Playable;
            DLC = other.DLC;
            StartingEra = other.StartingEra;
            rebellionAgainstID = other.rebellionAgainstID;
            // Collections the copy may change get new containers. AIHints and Selection are class
            // references shared with the source, so changing their contents through either faction
            // changes both.
            Capabilities = new CapabilityList(other.Capabilities);
            Tags = new Dictionary<string, string>(other.Tags);
            AIStrategies = new List<string>(other.AIStrategies);
            AIHints = other.AIHints;
            Rules = other.Rules.Copy();
            Selection = other.Selection;
            // the scenario editor updates these from the game, so the copy gets its own
            Settlements = other.Settlements.ConvertAll(x => (FacSettlement)x.Clone());
            // Forces are rebuilt unit by unit and their leaders cloned, so editing the copy's
            // units or leaders leaves the source's untouched.
            Forces = other.Forces.ConvertAll(x => new Force { Hex = x.Hex, Units = x.Units.ConvertAll(u => new Unit {
                TypeName = u.TypeName, Leader = u.Leader == null ? null : (LeaderData)u.Leader.Clone() }) });
            // The court character list is new, but its FacCourtCharacter objects are shared with
            // the source. ExploredArea is a struct, so the explored areas are copied by value.
            CourtCharacters = new List<FacCourtCharacter>(other.CourtCharacters);
            Relations = other.Relations.ConvertAll(x => x.Copy());
            StartTechs = new List<string>(other.StartTechs);
            LackingTechs = new List<string>(other.LackingTechs);
            StartingEdicts = new List<string>(other.StartingEdicts);
            Explored = new List<ExploredArea>(other.Explored);
        }

        #region static

        public static void ReadData()
        {
            // Cleared first, so calling ReadData again replaces the list rather than appending to
            // it.
            BaseFactions.Clear();
            XmlHelper.ReadXmlResource("XML/Factions", node => {
                if (node.value != "Faction") return false;
                Faction f = new Faction(node);
                // Only factions loaded here are marked standard; scenario custom factions read
                // through the same constructor stay non-standard.
                f.Standard = true;
                BaseFactions.Add(f);
                return true;
            });
        }

        /// <summary>
        /// Searches base factions only; custom and rebel factions in play are not found here, which
        /// is why RebellionAgainst checks players first.
        /// </summary>
        public static Faction GetFromID(string id)
        {
            return BaseFactions.Find(x => x.ID == id);
        }

        /// <summary>
        /// Base factions that exist by the era (any, when era is -1) and that need no DLC or one
        /// named in dlcString.
        /// </summary>
        public static List<Faction> GetBaseFactionsAvailableFoEra(int era, string dlcString)
        {
            // Era -1 means any era; otherwise StartingEra must not exceed era. For example, era 2
            // with dlcString "A,B" keeps a faction with StartingEra 1 and DLC "B" but drops one
            // with StartingEra 3. A null dlcString excludes every DLC faction.
            return BaseFactions.FindAll(f => (era == -1 || f.StartingEra <= era) &&
                (string.IsNullOrEmpty(f.DLC) || (dlcString != null && dlcString.Contains(f.DLC))));
        }

        /// <summary>
        /// A noble rebel faction rising against original; it starts with nothing.
        /// </summary>
        public static Faction CreateNobleRebelFaction(Faction original)
        {
            // The ID is the original's ID plus " Rebels " and the lowest number no current player
            // uses. For example, if "X Rebels 1" is in play, the new faction becomes "X Rebels 2".
            int n = 1;
            while (Player.Players.Exists(x => x.Faction != null && x.Faction.ID == original.ID + " Rebels " + n)) n++;
            // Starts as a full copy, so techs, capabilities, rules, symbols and AI settings carry
            // over; the starting possessions are then emptied below.
            Faction f = new Faction(original, original.ID + " Rebels " + n);
            f.Type = FactionType.NobleRebel;
            f.rebellionAgainstID = original.ID;
            f.ShortName = TextManager.TranslateFormatted("FAC Rebels", original.ShortName);
            f.FullName = TextManager.TranslateFormatted("FAC Rebels", original.FullName);
            // Takes the next colour set and wraps round, so with 8 sets index 7 becomes 0.
            // Math.Max keeps the modulus at least 1 when there are no colour sets.
            f.ColorSetIndex = (original.ColorSetIndex + 1) % Math.Max(1, SymbolSet.NumColorSets);
            f.StartMoney = 0;
            f.Settlements = new List<FacSettlement>();
            f.Forces = new List<Force>();
            f.CourtCharacters = new List<FacCourtCharacter>();
            f.Relations = new List<DiplomaticRelation>();
            f.StartingEdicts = new List<string>();
            f.Explored = new List<ExploredArea>();
            return f;
        }

        /// <summary>
        /// Factions that are not base factions (custom and rebel ones) are kept in the save.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            // A new list is made on every save. A player whose faction object is in BaseFactions
            // is left out. The test is by reference, so a copy that shares a base ID is still
            // saved.
            sg.NonStandardFactions = new List<Faction>();
            foreach (Player p in Player.Players)
                if (!BaseFactions.Contains(p.Faction))
                    sg.NonStandardFactions.Add(p.Faction);
        }

        public static void LoadGame(SavedGame sg)
        {
            // A save without the list gets an empty one, so later code can iterate it without a
            // null check.
            if (sg.NonStandardFactions == null)
                sg.NonStandardFactions = new List<Faction>();
        }

        #endregion

        public bool PlayableByHuman()
        {
            // Rebels and bandits are never playable by humans, whatever Playable says.
            return Playable && Type == FactionType.Normal;
        }

        public DiplomaticRelation GetRelations(Faction other)
        {
            // Matched by faction ID, not by object; null when there is no entry.
            return Relations.Find(x => x.FactionID == other.ID);
        }

        public DiplomaticRelation AddDiplomaticRelations(Faction other)
        {
            // Reuses an existing entry, so repeated calls never add a second relation to the same
            // faction.
            DiplomaticRelation dr = GetRelations(other);
            if (dr == null) {
                // A new relation starts as Relationship.None with both flags false.
                dr = new DiplomaticRelation { FactionID = other.ID };
                Relations.Add(dr);
            }
            return dr;
        }

        public void ForgetFaction(Faction other)
        {
            Relations.RemoveAll(x => x.FactionID == other.ID);
        }

        /// <summary>
        /// Searches the starting forces for a leader with the same first and last names; the first
        /// match wins if two share names.
        /// </summary>
        public LeaderData GetLeaderData(Leader ldr)
        {
            foreach (Force f in Forces)
                foreach (Unit u in f.Units)
                    if (u.Leader != null && u.Leader.FirstName == ldr.FirstName && u.Leader.LastName == ldr.LastName)
                        return u.Leader;
            return null;
        }

        /// <summary>
        /// The technologies a player of this faction starts with: every tech of an earlier era
        /// that its static requirements allow, plus the named start techs, less the lacking ones.
        /// </summary>
        public List<Technology> GetTechForEra(Player p, int era)
        {
            List<Technology> res = new List<Technology>();
            foreach (Technology t in Technology.Items) {
                // A tech counts as a start tech if it is named, or, from era 1 on, if it is from
                // an earlier era and p meets its static requirements. LackingTechs then removes it
                // whatever the reason. For example, era 2 adds the era 0 and era 1 techs whose
                // requirements p meets, while era 0 gives only the named ones.
                bool start = StartTechs.Contains(t.ID) || (era > 0 && t.Era < era && t.StaticRequirements.Met(p));
                if (start && !LackingTechs.Contains(t.ID))
                    res.Add(t);
            }
            return res;
        }

        public void AddStartTech(Technology t)
        {
            // A tech is kept in at most one of the two lists: adding it to one removes it from the
            // other.
            LackingTechs.Remove(t.ID);
            if (!StartTechs.Contains(t.ID)) StartTechs.Add(t.ID);
        }

        public void AddLackingTech(Technology t)
        {
            StartTechs.Remove(t.ID);
            if (!LackingTechs.Contains(t.ID)) LackingTechs.Add(t.ID);
        }

        public void AddStartingEdict(Edict e)
        {
            // Adding an edict that is already listed does nothing.
            if (!StartingEdicts.Contains(e.ID)) StartingEdicts.Add(e.ID);
        }

        public void RemoveStartingEdict(Edict e)
        {
            StartingEdicts.Remove(e.ID);
        }

        public void IssueStartingEdicts(Player p)
        {
            foreach (string id in StartingEdicts) {
                Edict e = Edict.GetFromID(id);
                // An unknown edict ID is reported against this faction and skipped. An edict the
                // player has already issued is not added again.
                if (e == null)
                    XmlErrorHelper.UnknownReference(id, "Edict", "Faction " + ID);
                else if (!p.Edicts.IssuedEdicts.Contains(e))
                    p.Edicts.AddStartingEdict(e);
            }
        }

        public void SetExploredLocations(Player p)
        {
            foreach (ExploredArea a in Explored)
                p.Knowledge.SetExploredRegion(a.Center, a.Radius);
        }

        /// <summary>
        /// Puts the scenario's diplomatic relations of this faction into the player's relations.
        /// </summary>
        public void SetInitialRelations(Player p)
        {
            foreach (DiplomaticRelation dr in Relations) {
                // The other side is found among current players by faction ID. A relation to an
                // absent faction, or to the player itself, is skipped.
                Player other = Player.Players.Find(x => x.Faction.ID == dr.FactionID);
                if (other == null || other == p) continue;
                // Both sides learn of each other for every listed relation, including None.
                p.Relations.SetKnown(other, false);
                other.Relations.SetKnown(p, false);
                switch (dr.Relations) {
                    case DiplomaticRelation.Relationship.AtWar:
                        // Checks first, so an existing war or the same overlord is not set again.
                        if (!p.Relations.AtWar(other))
                            p.Relations.DeclareWar(other, null, WarRecord.Reason.Scenario);
                        break;
                    case DiplomaticRelation.Relationship.TheirVassal:
                        if (p.Relations.GetOverlord() != other)
                            p.Relations.BecomeVassal(other);
                        break;
                }
                // A vassal is not made to recognise an emperor here even if the flag is set.
                // FraternalPact and DefensivePact have no case and set nothing beyond mutual
                // knowledge.
                if (dr.RecognizeThemAsEmperor && dr.Relations != DiplomaticRelation.Relationship.TheirVassal)
                    p.Relations.RecognizeNewEmperor(other, false);
            }
        }

        /// <summary>
        /// Links the court characters of the player with the relationships the scenario gives them.
        /// </summary>
        public void SetCharacterRelationships(Player p)
        {
            foreach (FacCourtCharacter fc in CourtCharacters) {
                // Reserve characters are skipped. The others are found among living characters by
                // their scenario names, and any not found are skipped.
                if (fc.ReserveCharacter) continue;
                CourtCharacter cc = FacRelationship.FindCourCharacer(fc.FirstName, fc.LastName);
                if (cc == null) continue;
                foreach (FacRelationship rel in fc.Relationships)
                    rel.AddRelationship(cc);
            }
        }

        /// <summary>
        /// Gives every court character of the player whose name its culture does not allow a
        /// random valid one; returns how many were changed.
        /// </summary>
        public int ForceValidPersonalNames(Player p)
        {
            int count = 0;
            // A faction without a name set uses the default culture.
            string culture = NameSetName ?? PersonalNameSet.GetDefaultCultureName();
            // Only the player's own characters are checked; each invalid one gets a fresh given
            // name drawn for its gender.
            foreach (CourtCharacter cc in CourtCharacter.OfPlayer(p)) {
                if (PersonalNameSet.IsValid(culture, cc.FirstName, cc.LastName)) continue;
                bool female = cc.Gender == CourtCharacter.CharacterGender.Female;
                cc.FirstName = PersonalNameSet.GetRandomGivenName(culture, female);
                // A family name is drawn only if the character had one or the culture uses two
                // names, so a single-name character stays single-named in a one-name culture.
                if (!string.IsNullOrEmpty(cc.LastName) || PersonalNameSet.UseTwoNames(culture))
                    cc.LastName = PersonalNameSet.GetRandomFamilyName(culture);
                count++;
            }
            return count;
        }

        public void AddSettlement(SPos pos, Settlement set)
        {
            // Settlements are keyed by hex: adding one where an entry already exists refreshes
            // that entry from the game instead of adding another.
            FacSettlement fs = Settlements.Find(x => x.Hex == pos);
            if (fs == null) {
                fs = new FacSettlement { Hex = pos };
                Settlements.Add(fs);
            }
            fs.UpdateFromGame(set);
        }

        public void AddUnit(SPos pos, GameUnit gu)
        {
            // Units on one hex gather into one force, which is created on first use.
            Force f = Forces.Find(x => x.Hex == pos);
            if (f == null) {
                f = new Force { Hex = pos };
                Forces.Add(f);
            }
            f.Units.Add(Unit.FromGame(gu));
        }

        public void RemoveUnit(GameUnit gu)
        {
            // The force is found by the stack's last map position, and the first unit entry of
            // gu's type is removed. A force left with no units is dropped.
            Force f = Forces.Find(x => x.Hex == gu.Stack.LastMapPos);
            if (f == null) return;
            int i = f.Units.FindIndex(x => x.TypeName == gu.UnitType.ID);
            if (i >= 0) f.Units.RemoveAt(i);
            if (f.Units.Count == 0) Forces.Remove(f);
        }

        public void RemoveStack(UnitStack st)
        {
            // Drops every force recorded at the stack's last map position.
            Forces.RemoveAll(x => x.Hex == st.LastMapPos);
        }

        #region reading and writing

        void ReadAttributes(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "ID": ID = a.value; break;
                    case "BasedOn": BasedOn = a.value; break;
                    case "ShortName": ShortName = a.value; break;
                    case "FullName": FullName = a.value; break;
                    case "Symbol": SymbolName = a.value; break;
                    case "AltSymbol": AltSymbolName = a.value; break;
                    // Numeric and enum attributes are parsed strictly, so a malformed value throws
                    // instead of being reported.
                    case "ColorSet": ColorSetIndex = int.Parse(a.value); break;
                    case "NameSet": NameSetName = a.value; break;
                    case "Music": MusicSet = a.value; break;
                    case "Portraits": PortraitSet = (PortraitSet)Enum.Parse(typeof(PortraitSet), a.value); break;
                    case "Architecture":
                        // An unknown style is reported and Architecture stays null, which the
                        // default below then replaces.
                        Architecture = ArchitecturalStyle.IDToStyle(a.value);
                        if (Architecture == null) XmlErrorHelper.UnknownReference(a.value, "ArchitecturalStyle", "Faction " + ID);
                        break;
                    case "StartMoney": StartMoney = int.Parse(a.value); break;
                    case "LeadersIncome": LeadersIncome = int.Parse(a.value); break;
                    case "StartingEra": StartingEra = int.Parse(a.value); break;
                    case "Type": Type = (FactionType)Enum.Parse(typeof(FactionType), a.value); break;
                    case "RebellionAgainst": rebellionAgainstID = a.value; break;
                    case "Playable": Playable = bool.Parse(a.value); break;
                    case "DLC": DLC = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "Faction " + ID); break;
                }
            }
            // Falls back to the default style only when styles have been loaded.
            if (Architecture == null && ArchitecturalStyle.Styles.Count > 0)
                Architecture = ArchitecturalStyle.Default;
        }

        bool ReadElement(IXMLNode node)
        {
            switch (node.value) {
                case "Description":
                    // Takes the text of the first child node, trimmed.
                    if (node.Children.Count > 0) Description = node.Children[0].value.Trim();
                    return true;
                case "Capability":
                    Capabilities.AddCapability(node, CapabilityType.SuitableFor.Player);
                    return true;
                case "Tag":
                    // A later tag with the same name overwrites an earlier one; a missing Value
                    // becomes an empty string.
                    Tags[node.GetAttributeValue("Name")] = node.GetAttributeValue("Value") ?? string.Empty;
                    return true;
                case "AIStrategy":
                    AIStrategies.Add(node.GetAttributeValue("ID"));
                    return true;
                case "FoundingLocation":
                    // The hint set is created only when a founding location appears, so AIHints
                    // stays null for factions without hints.
                    if (AIHints == null) AIHints = new AIHintSet();
                    AIHints.FoundingLocations.Add(ReadPos(node));
                    return true;
                case "StartTech":
                    StartTechs.Add(node.GetAttributeValue("Item"));
                    return true;
                case "LackingTech":
                    LackingTechs.Add(node.GetAttributeValue("Item"));
                    return true;
                case "StartingEdict":
                    StartingEdicts.Add(node.GetAttributeValue("Item"));
                    return true;
                case "Explored":
                    // Radius defaults to 0 when absent.
                    Explored.Add(new ExploredArea { Center = ReadPos(node), Radius = int.Parse(node.GetAttributeValue("Radius") ?? "0") });
                    return true;
                case "Rules":
                    // Reads into the existing set, so several Rules elements add up, with later
                    // ones overriding the same flags.
                    Rules.Read(node);
                    return true;
                case "Selection":
                    Selection = new SelectionInfo(node);
                    return true;
                case "Relation":
                    Relations.Add(new DiplomaticRelation(node));
                    return true;
                case "Settlement":
                    Settlements.Add(new FacSettlement(node));
                    return true;
                case "Force":
                    Forces.Add(new Force(node));
                    return true;
                case "CourtCharacter":
                    CourtCharacters.Add(new FacCourtCharacter(node));
                    return true;
            }
            // False marks the element as not handled here.
            return false;
        }

        static SPos ReadPos(IXMLNode node)
        {
            // X and Y are both required; a missing one makes int.Parse throw.
            return new SPos(int.Parse(node.GetAttributeValue("X")), int.Parse(node.GetAttributeValue("Y")));
        }

        static void WritePos(TextWriter sw, SPos pos)
        {
            XmlHelper.WriteAttribute(sw, "X", pos.X);
            XmlHelper.WriteAttribute(sw, "Y", pos.Y);
        }

        /// <summary>
        /// Writes the faction in the form the constructor reads.
        /// </summary>
        public void WriteCustomFaction(TextWriter sw, string elementName)
        {
            // Writes the attributes first, then each kind of child element in a fixed order.
            // Optional string attributes are written only when set.
            XmlHelper.OpenElement(sw, elementName);
            XmlHelper.WriteAttribute(sw, "ID", ID);
            if (BasedOn != null) XmlHelper.WriteAttribute(sw, "BasedOn", BasedOn);
            XmlHelper.WriteAttribute(sw, "ShortName", ShortName);
            XmlHelper.WriteAttribute(sw, "FullName", FullName);
            if (SymbolName != null) XmlHelper.WriteAttribute(sw, "Symbol", SymbolName);
            if (AltSymbolName != null) XmlHelper.WriteAttribute(sw, "AltSymbol", AltSymbolName);
            // Numeric values are always written, even when 0.
            XmlHelper.WriteAttribute(sw, "ColorSet", ColorSetIndex);
            if (NameSetName != null) XmlHelper.WriteAttribute(sw, "NameSet", NameSetName);
            if (MusicSet != null) XmlHelper.WriteAttribute(sw, "Music", MusicSet);
            XmlHelper.WriteAttribute(sw, "Portraits", PortraitSet.ToString());
            if (Architecture != null) XmlHelper.WriteAttribute(sw, "Architecture", Architecture.ID);
            XmlHelper.WriteAttribute(sw, "StartMoney", StartMoney);
            XmlHelper.WriteAttribute(sw, "LeadersIncome", LeadersIncome);
            XmlHelper.WriteAttribute(sw, "StartingEra", StartingEra);
            // Written by enum name, which ReadAttributes parses back.
            XmlHelper.WriteAttribute(sw, "Type", Type.ToString());
            XmlHelper.EndOpenElement(sw);
            if (Description != null) {
                XmlHelper.OpenElementLine(sw, "Description");
                sw.WriteLine(Description);
                XmlHelper.CloseElement(sw, "Description");
            }
            foreach (Capability c in Capabilities) {
                XmlHelper.OpenElement(sw, "Capability");
                XmlHelper.WriteAttribute(sw, "Name", c.Ability.ID);
                XmlHelper.WriteAttribute(sw, "Level", c.Level);
                XmlHelper.CloseElement(sw);
            }
            foreach (var t in Tags) {
                XmlHelper.OpenElement(sw, "Tag");
                XmlHelper.WriteAttribute(sw, "Name", t.Key);
                XmlHelper.WriteAttribute(sw, "Value", t.Value);
                XmlHelper.CloseElement(sw);
            }
            foreach (string id in AIStrategies) {
                XmlHelper.OpenElement(sw, "AIStrategy");
                XmlHelper.WriteAttribute(sw, "ID", id);
                XmlHelper.CloseElement(sw);
            }
            XmlHelper.OpenElement(sw, "Rules");
            // Each public field of RuleSet is written by reflection, so every field must be a
            // bool. Read uses the same field names, so a new bool field needs no change here.
            foreach (var field in typeof(RuleSet).GetFields())
                XmlHelper.WriteAttribute(sw, field.Name, (bool)field.GetValue(Rules));
            XmlHelper.CloseElement(sw);
            foreach (ExploredArea a in Explored) {
                XmlHelper.OpenElement(sw, "Explored");
                WritePos(sw, a.Center);
                XmlHelper.WriteAttribute(sw, "Radius", a.Radius);
                XmlHelper.CloseElement(sw);
            }
            WriteItems(sw, "StartTech", StartTechs);
            WriteItems(sw, "LackingTech", LackingTechs);
            WriteItems(sw, "StartingEdict", StartingEdicts);
            foreach (DiplomaticRelation dr in Relations) {
                XmlHelper.OpenElement(sw, "Relation");
                XmlHelper.WriteAttribute(sw, "Faction", dr.FactionID);
                XmlHelper.WriteAttribute(sw, "Relations", dr.Relations.ToString());
                XmlHelper.WriteAttribute(sw, "KnowsCapital", dr.KnowsCapital);
                XmlHelper.WriteAttribute(sw, "RecognizeEmperor", dr.RecognizeThemAsEmperor);
                XmlHelper.CloseElement(sw);
            }
            foreach (FacSettlement fs in Settlements) {
                XmlHelper.OpenElement(sw, "Settlement");
                XmlHelper.WriteAttribute(sw, "Name", fs.Name);
                WritePos(sw, fs.Hex);
                XmlHelper.WriteAttribute(sw, "Type", fs.DescriptionID);
                XmlHelper.WriteAttribute(sw, "Population", fs.Population);
                // Buildings and improvements nest inside the settlement element, so it is closed
                // with an explicit name.
                XmlHelper.EndOpenElement(sw);
                WritePlaced(sw, "Building", fs.Buildings);
                WritePlaced(sw, "Improvement", fs.Improvements);
                XmlHelper.CloseElement(sw, "Settlement");
            }
            foreach (Force f in Forces) {
                XmlHelper.OpenElement(sw, "Force");
                WritePos(sw, f.Hex);
                XmlHelper.EndOpenElement(sw);
                foreach (Unit u in f.Units) {
                    XmlHelper.OpenElement(sw, "Unit");
                    XmlHelper.WriteAttribute(sw, "Type", u.TypeName);
                    // Leader attributes appear only for units with a leader; the reader creates a
                    // leader exactly when LeaderFirstName is present.
                    if (u.Leader != null) {
                        XmlHelper.WriteAttribute(sw, "LeaderFirstName", u.Leader.FirstName);
                        XmlHelper.WriteAttribute(sw, "LeaderLastName", u.Leader.LastName ?? string.Empty);
                        XmlHelper.WriteAttribute(sw, "Portrait", u.Leader.PortraitIndex);
                        XmlHelper.WriteAttribute(sw, "FactionLeader", u.Leader.FactionLeader);
                        XmlHelper.WriteAttribute(sw, "Heir", u.Leader.Heir);
                    }
                    XmlHelper.CloseElement(sw);
                }
                XmlHelper.CloseElement(sw, "Force");
            }
            // Each court character is written with all its attributes, and null names become empty
            // strings.
            foreach (FacCourtCharacter fc in CourtCharacters) {
                XmlHelper.OpenElement(sw, "CourtCharacter");
                XmlHelper.WriteAttribute(sw, "FirstName", fc.FirstName ?? string.Empty);
                XmlHelper.WriteAttribute(sw, "LastName", fc.LastName ?? string.Empty);
                XmlHelper.WriteAttribute(sw, "Portrait", fc.PortraitType.ToString());
                XmlHelper.WriteAttribute(sw, "PortraitIndex", fc.PortraitIndex);
                XmlHelper.WriteAttribute(sw, "Age", fc.AgeInYears);
                XmlHelper.WriteAttribute(sw, "Role", fc.Role.ToString());
                if (fc.Office != null) XmlHelper.WriteAttribute(sw, "Office", fc.Office);
                XmlHelper.WriteAttribute(sw, "Reserve", fc.ReserveCharacter);
                XmlHelper.WriteAttribute(sw, "Transferable", fc.Transferable);
                XmlHelper.WriteAttribute(sw, "AvailableTurn", fc.AvailableTurn);
                XmlHelper.WriteAttribute(sw, "EventOnlyUntilTurn", fc.EventOnlyUntilTurn);
                // The recruitment location is written as X and Y, which the reading constructor
                // puts back into RecruitmentLocation.
                WritePos(sw, fc.RecruitmentLocation);
                XmlHelper.EndOpenElement(sw);
                // Relationships nest inside their character, as the reading constructor expects.
                foreach (FacRelationship r in fc.Relationships) {
                    XmlHelper.OpenElement(sw, "Relationship");
                    XmlHelper.WriteAttribute(sw, "FirstName", r.TargetFirstName ?? string.Empty);
                    XmlHelper.WriteAttribute(sw, "LastName", r.TargetLastName ?? string.Empty);
                    XmlHelper.WriteAttribute(sw, "Type", r.Type.ToString());
                    XmlHelper.WriteAttribute(sw, "Value", r.Value);
                    XmlHelper.WriteAttribute(sw, "Reciprical", r.Reciprical);
                    XmlHelper.CloseElement(sw);
                }
                XmlHelper.CloseElement(sw, "CourtCharacter");
            }
            XmlHelper.CloseElement(sw, elementName);
        }

        /// <summary>
        /// One element per ID, with the ID in an Item attribute, as ReadElement expects.
        /// </summary>
        static void WriteItems(TextWriter sw, string name, List<string> items)
        {
            foreach (string s in items) {
                XmlHelper.OpenElement(sw, name);
                XmlHelper.WriteAttribute(sw, "Item", s);
                XmlHelper.CloseElement(sw);
            }
        }

        static void WritePlaced(TextWriter sw, string name, List<Pair<string, SPos>> items)
        {
            foreach (Pair<string, SPos> p in items) {
                XmlHelper.OpenElement(sw, name);
                // Type and position for each entry, matching how FacSettlement reads its Building
                // and Improvement children.
                XmlHelper.WriteAttribute(sw, "Type", p.first);
                WritePos(sw, p.second);
                XmlHelper.CloseElement(sw);
            }
        }

        #endregion

        #region nested types

        [Serializable]
        public class AIHintSet
        {
            public List<SPos> FoundingLocations = new List<SPos>();
        }

        /// <summary>
        /// A circle of Radius hexes about Center. Being a value type, copying a list of these
        /// copies the areas.
        /// </summary>
        [Serializable]
        public struct ExploredArea
        {
            public SPos Center;
            public int Radius;
        }

        /// <summary>
        /// Restrictions a scenario puts on a faction, e.g. a frozen state that does nothing until
        /// attacked.
        /// </summary>
        [Serializable]
        public class RuleSet
        {
            /// <summary>
            /// Read and WriteCustomFaction find these fields through reflection, so each must be a
            /// public bool. SetNormal lists them by hand, so a new flag must be added there as
            /// well.
            /// </summary>
            public bool StateFrozen, UnfreezeIfAttacked, NoMovement, NoDiplomacy, NoEdicts, NoTechnology,
                NoAttacking, CannotBeAttacked, NoVictory;

            public void Read(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes) {
                    // Attribute names map straight to field names, with case significant. An
                    // unknown one is reported and skipped, and a non-boolean value throws.
                    var field = typeof(RuleSet).GetField(a.name);
                    if (field == null) XmlErrorHelper.UnexpectedAttribute(a, "Faction Rules");
                    else field.SetValue(this, bool.Parse(a.value));
                }
            }

            /// <summary>
            /// Lifts every restriction.
            /// </summary>
            public void SetNormal()
            {
                StateFrozen = UnfreezeIfAttacked = NoMovement = NoDiplomacy = NoEdicts = NoTechnology =
                    NoAttacking = CannotBeAttacked = NoVictory = false;
            }

            public RuleSet Copy()
            {
                // A shallow copy is enough, because all fields are bools.
                return (RuleSet)MemberwiseClone();
            }
        }

        [Serializable]
        public class SelectionInfo
        {
            public enum SelectionType { AlwaysOpen, LockedTurns, Locked }

            /// <summary>
            /// AlwaysOpen unless the Selection element's Type says otherwise.
            /// </summary>
            public SelectionType Selection = SelectionType.AlwaysOpen;
            public bool ShowPositionMarker;
            public float MarkerX, MarkerY;
            public string SelectionFlavorImage;

            public SelectionInfo() { }

            public SelectionInfo(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes) {
                    switch (a.name) {
                        case "Type": Selection = (SelectionType)Enum.Parse(typeof(SelectionType), a.value); break;
                        // Setting either marker coordinate turns the marker on; the other
                        // coordinate stays 0 if it is absent.
                        case "MarkerX": MarkerX = XmlHelper.ParseFloat(a.value); ShowPositionMarker = true; break;
                        case "MarkerY": MarkerY = XmlHelper.ParseFloat(a.value); ShowPositionMarker = true; break;
                        case "FlavorImage": SelectionFlavorImage = a.value; break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "Faction Selection"); break;
                    }
                }
            }
        }

        [Serializable]
        public class DiplomaticRelation
        {
            /// <summary>
            /// None is also the value when the Relations attribute is missing.
            /// </summary>
            public enum Relationship { None, AtWar, FraternalPact, DefensivePact, TheirVassal }

            public string FactionID;
            public Relationship Relations;
            public bool KnowsCapital;
            public bool RecognizeThemAsEmperor;

            public DiplomaticRelation() { }

            public DiplomaticRelation(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes) {
                    switch (a.name) {
                        case "Faction": FactionID = a.value; break;
                        case "Relations": Relations = (Relationship)Enum.Parse(typeof(Relationship), a.value); break;
                        case "KnowsCapital": KnowsCapital = bool.Parse(a.value); break;
                        case "RecognizeEmperor": RecognizeThemAsEmperor = bool.Parse(a.value); break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "Faction Relation"); break;
                    }
                }
            }

            public DiplomaticRelation Copy()
            {
                // All fields are values or strings, so the shallow copy is independent of the
                // source.
                return (DiplomaticRelation)MemberwiseClone();
            }
        }

        /// <summary>
        /// A settlement the faction starts with.
        /// </summary>
        [Serializable]
        public class FacSettlement : ICloneable
        {
            public string Name;
            public SPos Hex;
            public string DescriptionID;
            public int Population;
            // the buildings (their type's ID; one inside the town stands on the town's square) and the improvements (Clearing, Farm, Road) on the town's land
            public List<Pair<string, SPos>> Buildings = new List<Pair<string, SPos>>();
            public List<Pair<string, SPos>> Improvements = new List<Pair<string, SPos>>();

            public FacSettlement() { }

            public FacSettlement(IXMLNode node)
            {
                Hex = ReadPos(node);
                Name = node.GetAttributeValue("Name");
                DescriptionID = node.GetAttributeValue("Type");
                Population = int.Parse(node.GetAttributeValue("Population") ?? "0");
                // Building and Improvement children may come in any order; other children are
                // ignored.
                foreach (IXMLNode child in node.Children)
                    if (child.type == XMLNodeType.Element && (child.value == "Building" || child.value == "Improvement"))
                        (child.value == "Building" ? Buildings : Improvements).Add(new Pair<string, SPos>(child.GetAttributeValue("Type"), ReadPos(child)));
            }

            /// <summary>
            /// Places the town for p, then restores its name, population, buildings and
            /// improvements, and finally feeds it.
            /// </summary>
            public Settlement Create(Player p)
            {
                // An unknown or missing description falls back to the lowest-level model, since
                // the loop keeps whichever model has the smaller Level.
                SettlementDescription sd = SettlementDescription.FindFromID(DescriptionID);
                if (sd == null) foreach (SettlementDescription d in SettlementDescription.Models.Values) if (sd == null || d.Level < sd.Level) sd = d;
                Settlement set = SettlementHelper.PlaceSettlementAt(sd, Hex, p);
                if (!string.IsNullOrEmpty(Name)) set.Name = Name;
                // A population of 0 or less keeps whatever the placement gave the town.
                if (Population > 0) set.PopManager.SetPopulation(Population);
                foreach (Pair<string, SPos> b in Buildings) {
                    BuildingType bt = BuildingType.IDToType(b.first);
                    // A building on the town's own square is built inside the town; one elsewhere
                    // becomes an external building on its square. Unknown building types are
                    // skipped.
                    if (bt != null && b.second == Hex) set.AddBuilding(bt);
                    else if (bt != null) set.AddExternalBuilding(bt, b.second);
                }
                foreach (Pair<string, SPos> i in Improvements) {
                    // The name must match a TerrainImprovement.Type exactly, or Enum.Parse throws.
                    // The improvement is added only where the terrain allows that type.
                    var type = (TerrainImprovement.Type)Enum.Parse(typeof(TerrainImprovement.Type), i.first);
                    var ip = SMap.Current.GetTerrain(i.second).AllowedImprovements.Find(x => x.ImprovementType == type);
                    // those that placing the town made again (its clearings, its gates' roads) are there already
                    if (ip != null && !GameWorldController.TerrainImprovements.Exists(x => x.Pos == i.second && x.ImprovementType == type))
                        set.AddExternalImprovement(i.second, ip);
                }
                // Runs after the saved improvements, so saved farms are counted before any new
                // ones are added.
                FeedPeople(set);
                return set;
            }

            /// <summary>
            /// A town begins fed, as a town placed in the editor: a herding owner's people bring
            /// their flocks, as settlers do, and a farming owner's fields stand on the nearest
            /// sites, as the editor's finished farms, until they grow more than the people eat; a
            /// town whose farms the scenario keeps has those.
            /// </summary>
            static void FeedPeople(Settlement set)
            {
                PopulationManager pop = set.PopManager;
                // Flocks come first. Territory then grows to hold them and the food hexes are
                // recomputed, so the projected food below includes the flocks.
                pop.AddFlocks(SettlementHelper.FlocksPerSettlerPop(set.Owner, pop.TotalPopulation));
                pop.ExpandTerritoryToAccomodateAllFlocks();
                pop.UpdateFoodProductionHexes();
                // Owners without Agriculture, and towns that already have farms, stop after the
                // flocks.
                if (!set.Owner.Capabilities.Has(CapabilityType.Agriculture) || set.FarmImprovements.Count > 0)
                    return;
                var sites = TerrainImprovement.GetImprovableHexes(TerrainImprovement.Type.Farm, set.Owner, set, set.Square, set.Capabilities.Level(CapabilityType.CityMinRange), set.FarmImprovements);
                // Nearest sites first, by distance from the town's square.
                sites.Sort((a, b) => a.first.Distance(set.Square).CompareTo(b.first.Distance(set.Square)));
                foreach (var site in sites)
                {
                    // Stops once projected food exceeds what is needed or the farms reach the
                    // population count, so a town of 3 gets at most 3 farms even while still short
                    // of food.
                    if (pop.GetProjectedFoodProduction() > pop.FoodNeeded || set.FarmImprovements.Count >= pop.TotalPopulation)
                        break;
                    set.AddExternalImprovement(site.first, site.second);
                    // Recomputed after each farm, so the next check sees its yield.
                    pop.UpdateFoodProductionHexes();
                }
            }

            public object Clone()
            {
                // A shallow copy: the Buildings and Improvements lists are shared with the source
                // until UpdateFromGame replaces them with new lists.
                return MemberwiseClone();
            }

            /// <summary>
            /// Records the settlement's current state for writing back; Hex, the key, is left
            /// unchanged.
            /// </summary>
            public void UpdateFromGame(Settlement set)
            {
                Name = set.Name;
                DescriptionID = set.SettlementDescription.ID;
                Population = set.PopManager.TotalPopulation;
                // the town's level is given by its description
                Buildings = set.Facilities.FindAll(f => f.Type.VirtualBuilding != BuildingType.VirtualBuildingType.CityLevel).ConvertAll(f => new Pair<string, SPos>(f.Type.ID, f.ExtBuilding != null ? f.ExtBuilding.Square : set.Square));
                // Improvements are listed as clearings, then farms, then roads.
                Improvements = set.ClearanceImprovements.ConvertAll(x => new Pair<string, SPos>("Clearing", x));
                Improvements.AddRange(set.FarmImprovements.ConvertAll(x => new Pair<string, SPos>("Farm", x)));
                Improvements.AddRange(set.RoadImprovements.ConvertAll(x => new Pair<string, SPos>("Road", x)));
            }
        }

        /// <summary>
        /// A stack of units the faction starts with.
        /// </summary>
        [Serializable]
        public class Force
        {
            public SPos Hex;
            public List<Unit> Units = new List<Unit>();

            public Force() { }

            public Force(IXMLNode node)
            {
                Hex = ReadPos(node);
                foreach (IXMLNode child in node.Children)
                    if (child.type == XMLNodeType.Element && child.value == "Unit")
                        Units.Add(new Unit(child));
            }

            /// <summary>
            /// Creates the units; null when none could be made.
            /// </summary>
            public UnitStack Create(Player p)
            {
                // Every unit is created at Hex, and st keeps the stack of the last unit created.
                // It stays null if every type is unknown or every creation fails.
                UnitStack st = null;
                foreach (Unit u in Units) {
                    UnitType ut = UnitType.GetFromID(u.TypeName);
                    if (ut == null) {
                        XmlErrorHelper.UnknownReference(u.TypeName, "UnitType", "Faction Force");
                        continue;
                    }
                    GameUnit gu = StackHelper.CreateUnit(p, Hex, ut, -1, 1);
                    if (gu == null) continue;
                    st = gu.Stack;
                    // The leader is attached to the unit just created, which becomes his
                    // bodyguard.
                    if (u.Leader != null) u.Leader.Create(gu);
                }
                return st;
            }

            public void UpdateFromGame(UnitStack st)
            {
                // Replaces the units with the stack's current ones; Hex is left unchanged.
                Units = st.Units.ConvertAll(Unit.FromGame);
            }
        }

        [Serializable]
        public class Unit
        {
            public string TypeName;
            public LeaderData Leader;

            public Unit() { }

            public Unit(IXMLNode node)
            {
                TypeName = node.GetAttributeValue("Type");
                string first = node.GetAttributeValue("LeaderFirstName");
                // A leader exists only when LeaderFirstName is present. Portrait defaults to 1 and
                // the flags default to false.
                if (first != null)
                    Leader = new LeaderData {
                        FirstName = first,
                        LastName = node.GetAttributeValue("LeaderLastName"),
                        PortraitIndex = int.Parse(node.GetAttributeValue("Portrait") ?? "1"),
                        FactionLeader = bool.Parse(node.GetAttributeValue("FactionLeader") ?? "false"),
                        Heir = bool.Parse(node.GetAttributeValue("Heir") ?? "false"),
                    };
            }

            /// <summary>
            /// Records the unit type and, when the unit has a leader, a new LeaderData filled from
            /// it.
            /// </summary>
            public static Unit FromGame(GameUnit gu)
            {
                Unit u = new Unit { TypeName = gu.UnitType.ID };
                CoreGame.Leader l = CoreGame.Leader.GetLeader(gu);
                if (l != null) {
                    u.Leader = new LeaderData();
                    u.Leader.Update(l);
                }
                return u;
            }
        }

        /// <summary>
        /// A general that leads one of the starting units.
        /// </summary>
        [Serializable]
        public class LeaderData : ICloneable
        {
            public string FirstName;
            public string LastName;
            public int PortraitIndex = 1;
            public bool FactionLeader;
            public bool Heir;

            /// <summary>
            /// With the royal court the leader is also a member of his court.
            /// </summary>
            public Leader Create(GameUnit bodyGuard)
            {
                Leader l = CoreGame.Leader.CreateLeader(bodyGuard, FirstName, LastName, PortraitIndex, FactionLeader, Heir, CoreGame.Leader.NewLeaderAbilities.General);
                bodyGuard.HasLeader = true;
                // Without the royal court, only the leader is made.
                if (GameData.Current.UseRoyalCourt) {
                    // The court character takes the leader's names, age and portrait. Its role is
                    // faction leader, else heir, else courtier, and its gender is always male.
                    CourtCharacter cc = CourtCharacter.Create(l.Player, l.FirstName, l.LastName, CourtCharacter.CharacterGender.Male,
                        FactionLeader ? CourtCharacter.CharacterRole.FactionLeader : Heir ? CourtCharacter.CharacterRole.FactionHeir : CourtCharacter.CharacterRole.Courtier,
                        l.GetAgeInYears(), l.PortraitType, PortraitIndex);
                    // The qualities are copied from the leader, so the court character rates the
                    // same, for example in CourtOffice efficiency.
                    cc.Energy = l.Energy;
                    cc.Virtue = l.Virtue;
                    cc.Authority = l.Authority;
                    l.SetCourtCharacter(cc);
                }
                return l;
            }

            public object Clone()
            {
                // A shallow copy; all fields are values or strings.
                return MemberwiseClone();
            }

            /// <summary>
            /// Copies the names, portrait and leader and heir flags, the same fields
            /// WriteCustomFaction writes.
            /// </summary>
            public void Update(Leader l)
            {
                FirstName = l.FirstName;
                LastName = l.LastName;
                PortraitIndex = l.PortraitIndex;
                FactionLeader = l.IsFactionLeader;
                Heir = l.IsFactionHeir;
            }
        }

        /// <summary>
        /// A court character the faction starts with, or keeps in reserve for later turns.
        /// </summary>
        [Serializable]
        public class FacCourtCharacter
        {
            public string FirstName;
            public string LastName;
            public PortraitType PortraitType;
            public int PortraitIndex;
            public int AgeInYears;
            public CourtCharacter.CharacterRole Role;
            public string Office;
            public bool ReserveCharacter;
            public bool Transferable = true;
            public int AvailableTurn;
            public int EventOnlyUntilTurn;
            public SPos RecruitmentLocation;
            public List<FacRelationship> Relationships = new List<FacRelationship>();

            public FacCourtCharacter() { }

            public FacCourtCharacter(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes) {
                    switch (a.name) {
                        case "FirstName": FirstName = a.value; break;
                        case "LastName": LastName = a.value; break;
                        case "Portrait": PortraitType = (PortraitType)Enum.Parse(typeof(PortraitType), a.value); break;
                        case "PortraitIndex": PortraitIndex = int.Parse(a.value); break;
                        case "Age": AgeInYears = int.Parse(a.value); break;
                        case "Role": Role = (CourtCharacter.CharacterRole)Enum.Parse(typeof(CourtCharacter.CharacterRole), a.value); break;
                        case "Office": Office = a.value; break;
                        case "Reserve": ReserveCharacter = bool.Parse(a.value); break;
                        case "Transferable": Transferable = bool.Parse(a.value); break;
                        case "AvailableTurn": AvailableTurn = int.Parse(a.value); break;
                        case "EventOnlyUntilTurn": EventOnlyUntilTurn = int.Parse(a.value); break;
                        // X and Y set the recruitment hex one field at a time; an absent one stays
                        // 0.
                        case "X": RecruitmentLocation.X = int.Parse(a.value); break;
                        case "Y": RecruitmentLocation.Y = int.Parse(a.value); break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "Faction CourtCharacter"); break;
                    }
                }
                foreach (IXMLNode child in node.Children)
                    if (child.type == XMLNodeType.Element && child.value == "Relationship")
                        Relationships.Add(new FacRelationship(child, this));
            }

            /// <summary>
            /// Puts the character at the player's court, in its office when it names one.
            /// </summary>
            public CourtCharacter Create(Player p)
            {
                string first, last;
                // Names are translated before the character is created. A FemaleNoble portrait
                // makes the character female and selects female given names.
                FacRelationship.GetTranslatedName(FirstName, LastName, PortraitType == PortraitType.FemaleNoble, out first, out last);
                CourtCharacter cc = CourtCharacter.Create(p, first, last, PortraitType == PortraitType.FemaleNoble ? CourtCharacter.CharacterGender.Female : CourtCharacter.CharacterGender.Male,
                    Role, AgeInYears, PortraitType, PortraitIndex);
                if (Office != null) {
                    CourtOffice office = CourtOffice.GetFromID(Office);
                    string why;
                    // The office is assigned only if it exists and the character qualifies;
                    // otherwise the character joins without one and the reason is discarded.
                    if (office != null && CharacterHelper.CanBeAssignedToOffice(office, cc, out why))
                        CharacterHelper.AssignToOffice(cc, office, false);
                }
                // Every character created here is marked as used in the reserve manager.
                ReserveCharacterManager.MarkAsUsed(this);
                return cc;
            }
        }

        /// <summary>
        /// A relationship of a scenario character toward another, named by untranslated names.
        /// </summary>
        [Serializable]
        public class FacRelationship
        {
            public string TargetFirstName;
            public string TargetLastName;
            public CourtCharacter.Relation Type;
            public int Value;
            public bool Reciprical;

            public FacRelationship() { }

            public FacRelationship(IXMLNode node, FacCourtCharacter owner)
            {
                TargetFirstName = node.GetAttributeValue("FirstName");
                TargetLastName = node.GetAttributeValue("LastName");
                // Type defaults to None, Value to 0 and Reciprical to false when absent.
                Type = (CourtCharacter.Relation)Enum.Parse(typeof(CourtCharacter.Relation), node.GetAttributeValue("Type") ?? "None");
                Value = int.Parse(node.GetAttributeValue("Value") ?? "0");
                Reciprical = bool.Parse(node.GetAttributeValue("Reciprical") ?? "false");
            }

            /// <summary>
            /// Adds the relationship from cc toward the target, when the target is in the game.
            /// </summary>
            public void AddRelationship(CourtCharacter cc)
            {
                CourtCharacter target = FindCourCharacer(TargetFirstName, TargetLastName);
                // A missing target, or a target that is cc itself, adds nothing.
                if (target == null || target == cc) return;
                // With Reciprical set, the target's relationship toward cc also changes by Value.
                CharacterHelper.AddMutualRelationship(cc, target, Type, Value);
                if (Reciprical) target.ChangeRelationship(cc, Value);
            }

            /// <summary>
            /// The living character with the translated form of these untranslated names.
            /// </summary>
            public static CourtCharacter FindCourCharacer(string firstName, string lastName)
            {
                foreach (CourtCharacter cc in CourtCharacter.All) {
                    // Only living characters match. The translation depends on each candidate's
                    // gender, so the same names may match a male character but not a female one,
                    // or the reverse.
                    if (!cc.IsAlive) continue;
                    string f, l;
                    GetTranslatedName(firstName, lastName, cc.Gender == CourtCharacter.CharacterGender.Female, out f, out l);
                    // Null and empty names compare as equal.
                    if ((f ?? "") == (cc.FirstName ?? "") && (l ?? "") == (cc.LastName ?? ""))
                        return cc;
                }
                return null;
            }

            public static void GetTranslatedName(string firstName, string lastName, bool female, out string first, out string last)
            {
                // With no last name, the single name is translated as a given or female name and
                // the last name passes through unchanged.
                if (string.IsNullOrEmpty(lastName)) {
                    first = string.IsNullOrEmpty(firstName) ? firstName : PersonalNameSet.GetTranslatedNameGivenOrFemale(firstName);
                    last = lastName;
                    return;
                }
                // A family name comes first, as in IsValid.
                first = PersonalNameSet.GetTranslatedName(firstName, PersonalNameSet.NameType.Family, true);
                // So for a woman with names (F, G), F is translated as a family name and G as a
                // female given name.
                last = PersonalNameSet.GetTranslatedName(lastName, female ? PersonalNameSet.NameType.GivenFemale : PersonalNameSet.NameType.Given, true);
            }
        }

        #endregion
    }
}
