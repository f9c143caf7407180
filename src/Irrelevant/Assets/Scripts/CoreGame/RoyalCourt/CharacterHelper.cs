/*
 * Applies the court's rules on top of CourtCharacter. It checks and performs office appointments,
 * marriages, concubine appointments, heir changes, succession, dismissals, executions and prisoner
 * moves, and it computes upkeep and noble unrest. Every office change ends in UpdateOfficeEffects,
 * so the player's government effects and unrest follow each appointment or removal. Marriage and
 * concubine candidates are created in the player's court as Courtiers and are also kept in a
 * static map keyed by the character they were made for, so GetCandidates lists them first. Marry
 * and AppointAsConcubine remove the chosen character from every such list, and succession runs
 * from CourtCharacter.KillCharacter into OnFactionLeaderDied.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.GraphicsHelpers;

namespace Irrelevant.Assets.Scripts.CoreGame.RoyalCourt
{
    /// <summary>
    /// The court's rules: offices, marriages, heirs, concubines, prisoners and what they cost.
    /// </summary>
    public static class CharacterHelper
    {
        /// <summary>
        /// Characters generated as marriage or concubine candidates, by the character they are for.
        /// </summary>
        static readonly Dictionary<int, List<CourtCharacter>> candidates = new Dictionary<int, List<CourtCharacter>>();
        static uint turnRandom;

        public static void InitRandomsForTurn()
        {
            turnRandom = GameController.GameRandom.Next();
        }

        public static int GetAvergaeTurnsBeyongMinToDie()
        {
            // Converts the span between the minimum and the average death ages from years to
            // turns. StartNewTurnAll turns this span into per-turn death odds of 1000 divided by
            // it.
            return Leader.AgeInYearsToAgeInTurns(GeneralRules.LeaderAvergeDeathAge - GeneralRules.LeaderMinAgeToDie);
        }

        public static bool DoNamesMatch(string firstName1, string lastName1, string firstName2, string lastName2)
        {
            // Null and empty names compare equal, so a character with no last name matches a null
            // lastName argument.
            return (firstName1 ?? "") == (firstName2 ?? "") && (lastName1 ?? "") == (lastName2 ?? "");
        }

        public static void AddMutualRelationship(CourtCharacter a, CourtCharacter b, CourtCharacter.Relation type, float value)
        {
            // Writes both directions with the same value: a's entry toward b gets type, and b's
            // entry toward a gets the reverse, so Parent on one side becomes Child on the other.
            SetRelation(a, b, type, value);
            SetRelation(b, a, Reverse(type), value);
        }

        static CourtCharacter.Relation Reverse(CourtCharacter.Relation type)
        {
            // Only Parent and Child have a direction; Spouse, Sibling, Concubine, Friend and Rival
            // read the same from both sides.
            if (type == CourtCharacter.Relation.Parent) return CourtCharacter.Relation.Child;
            if (type == CourtCharacter.Relation.Child) return CourtCharacter.Relation.Parent;
            return type;
        }

        static void SetRelation(CourtCharacter from, CourtCharacter to, CourtCharacter.Relation type, float value)
        {
            // An existing entry toward the same character is reused, so each character holds at
            // most one relationship per other character and a new call replaces its type.
            var r = from.Relationships.Find(x => x.CharacterID == to.UniqueID);
            if (r == null) {
                r = new CourtCharacter.Relationship { CharacterID = to.UniqueID };
                from.Relationships.Add(r);
            }
            r.RelationType = type;
            // Unlike ChangeRelationship, this sets the value instead of adding to it, clamped to
            // -1..1, so 1.5 is stored as 1.
            r.Value = Math.Max(-1, Math.Min(1, value));
        }

        #region offices

        public static bool CanBeAssignedToOffice(CourtOffice office, CourtCharacter cc, out string reason)
        {
            reason = null;
            // Checks run in order and the first failure sets reason, so a dead prisoner reports
            // "dead"; a null reason means the assignment is allowed.
            if (!cc.IsAlive) reason = "dead";
            else if (cc.IsPrisoner) reason = "prisoner";
            else if (cc.Role == CourtCharacter.CharacterRole.FactionLeader) reason = "leader";
            else if (cc.AgeInYears < GeneralRules.AgeOfMajorityInYears) reason = "too young";
            else if (cc.Office == office) reason = "already holds office";
            else if (!cc.Player.Offices.Exists(x => x.Office == office)) reason = "no such office";
            return reason == null;
        }

        /// <summary>
        /// The character leaves any office it holds and takes this one, whose holder is dismissed.
        /// </summary>
        public static void AssignToOffice(CourtCharacter cc, CourtOffice office, bool notify)
        {
            string reason;
            // Does nothing when the rules forbid the assignment; callers that need the reason call
            // CanBeAssignedToOffice themselves.
            if (!CanBeAssignedToOffice(office, cc, out reason)) return;
            // The character leaves its old office first and the sitting holder is dismissed next,
            // so both offices stay consistent; each removal recomputes effects.
            if (cc.Office != null) RemoveFromOffice(cc, cc.Office, false);
            OfficeInstance oi = cc.Player.Offices.Find(x => x.Office == office);
            if (oi.OfficeHolder != null) RemoveFromOffice(oi.OfficeHolder, office, false);
            oi.OfficeHolder = cc;
            cc.Office = office;
            // Recomputes once more now that cc holds the office.
            UpdateOfficeEffects(cc.Player);
            if (cc.Player.IsLocalHuman)
                Achievement.OnOfficeHolderAppointed(office);
        }

        public static void RemoveFromOffice(CourtCharacter cc, CourtOffice office, bool notify)
        {
            OfficeInstance oi = cc.Player.Offices.Find(x => x.Office == office);
            // The holder is cleared only when it is cc, so naming another holder's office changes
            // nothing in that office instance.
            if (oi != null && oi.OfficeHolder == cc) oi.OfficeHolder = null;
            if (cc.Office == office) cc.Office = null;
            UpdateOfficeEffects(cc.Player);
        }

        static void UpdateOfficeEffects(Player p)
        {
            // Without government effects nothing is recomputed, and that includes unrest.
            if (p.GovernmentEffects == null) return;
            p.GovernmentEffects.UpdateEffects();
            UnrestManager.UpdateForOffices(p);
        }

        #endregion

        #region family

        public static void AppointNewHeir(CourtCharacter heir, bool notify)
        {
            // The previous heir, if any, drops back to Family, so the player has one heir after
            // this.
            CourtCharacter current = CourtCharacter.GetFactionHeir(heir.Player);
            if (current == heir) return;
            if (current != null) current.Role = CourtCharacter.CharacterRole.Family;
            heir.Role = CourtCharacter.CharacterRole.FactionHeir;
            Leader ml = heir.MapLeader;
            // An army leader played by the heir is updated through SetCourtCharacter.
            if (ml != null) ml.SetCourtCharacter(heir);
        }

        /// <summary>
        /// The heir, or else the oldest grown member of the court, becomes the new leader.
        /// </summary>
        internal static void OnFactionLeaderDied(CourtCharacter leader)
        {
            Player p = leader.Player;
            // Runs after KillCharacter has removed the dead leader from the living list, so the
            // fallback search below never picks him.
            CourtCharacter next = CourtCharacter.GetFactionHeir(p);
            if (next == null) {
                // Fallback: the free, adult male member with the most AgeInTurns. When ages are
                // equal, the first one in list order is kept.
                foreach (CourtCharacter cc in CourtCharacter.OfPlayer(p))
                    if (!cc.IsPrisoner && cc.Gender == CourtCharacter.CharacterGender.Male && cc.AgeInYears >= GeneralRules.AgeOfMajorityInYears &&
                        (next == null || cc.AgeInTurns > next.AgeInTurns))
                        next = cc;
            }
            // With no heir and no such member, the player is left without a leader.
            if (next == null) return;
            // A new leader holds no office, which matches CanBeAssignedToOffice's rule against
            // leaders.
            if (next.Office != null) RemoveFromOffice(next, next.Office, false);
            next.Role = CourtCharacter.CharacterRole.FactionLeader;
            // The penalty is added, so its sign in GeneralRules decides whether succession gains
            // or loses authority.
            next.Authority += GeneralRules.HeirSuccessionAuthorityPenalty;
            Leader ml = next.MapLeader;
            if (ml != null) ml.SetCourtCharacter(next);
        }

        public static bool CanMarry(CourtCharacter a, CourtCharacter b)
        {
            // Rejects in order: a null or identical pair, a dead or captive party, the same
            // gender, a living spouse on either side, and anyone under age.
            if (a == null || b == null || a == b) return false;
            if (!a.IsAlive || !b.IsAlive || a.IsPrisoner || b.IsPrisoner) return false;
            if (a.Gender == b.Gender) return false;
            if (a.IsMarried() || b.IsMarried()) return false;
            if (a.AgeInYears < GeneralRules.AgeOfMajorityInYears || b.AgeInYears < GeneralRules.AgeOfMajorityInYears) return false;
            // Only a's view of b is checked. Parent, Child, Sibling, Spouse, Concubine or Rival
            // forbids the match, while no entry, None or Friend allows it.
            var r = a.Relationships.Find(x => x.CharacterID == b.UniqueID);
            return r == null || r.RelationType == CourtCharacter.Relation.None || r.RelationType == CourtCharacter.Relation.Friend;
        }

        /// <summary>
        /// Marries the two; a bride from another court joins her husband's. A paid marriage costs
        /// MarriageCost.
        /// </summary>
        public static void Marry(CourtCharacter a, CourtCharacter b, bool pay)
        {
            // CanMarry guarantees differing genders, so the male is the husband whichever argument
            // he is.
            CourtCharacter husband = a.Gender == CourtCharacter.CharacterGender.Male ? a : b;
            CourtCharacter wife = husband == a ? b : a;
            // The wife moves through ChangePlayer, which also records her old court as
            // PreviousPlayerIdx.
            if (wife.Player != husband.Player) wife.ChangePlayer(husband.Player);
            if (pay) husband.Player.SpendMoney(ExpenseSummary.Category.Court, GeneralRules.MarriageCost);
            // Spouse reverses to itself, so both get Spouse at 0.5, which overwrites any earlier
            // feeling between them.
            AddMutualRelationship(husband, wife, CourtCharacter.Relation.Spouse, 0.5f);
            wife.Role = CourtCharacter.CharacterRole.Spouse;
            // She is dropped from every candidate list so she is never offered again.
            Forget(wife);
        }

        public static void AppointAsConcubine(CourtCharacter cc, bool pay)
        {
            // Without a leader, the concubine gets no relationship but is still paid for and still
            // changes role.
            CourtCharacter leader = CourtCharacter.GetFactionLeader(cc.Player);
            if (pay) cc.Player.SpendMoney(ExpenseSummary.Category.Court, GeneralRules.ConcubineCost);
            cc.Role = CourtCharacter.CharacterRole.Concubine;
            // wasConcubine stays true through any later role change.
            cc.wasConcubine = true;
            if (leader != null) AddMutualRelationship(leader, cc, CourtCharacter.Relation.Concubine, 0.5f);
            Forget(cc);
        }

        static void Forget(CourtCharacter candidate)
        {
            // Removes the character from whichever list holds it; lists left empty stay in the
            // map.
            foreach (var list in candidates.Values) list.Remove(candidate);
        }

        public static void GetMarriageCandidates(CourtCharacter cc, List<CourtCharacter> suitable, List<CourtCharacter> possible, int max)
        {
            GetCandidates(cc, suitable, possible, max, CanMarry);
        }

        public static void GetConcubineCandidates(CourtCharacter cc, List<CourtCharacter> suitable, List<CourtCharacter> possible, int max)
        {
            // Concubines must be Courtiers that CanMarry also accepts, so married, captive or
            // under-age courtiers are excluded.
            GetCandidates(cc, suitable, possible, max, (a, b) => b.Role == CourtCharacter.CharacterRole.Courtier && CanMarry(a, b));
        }

        /// <summary>
        /// Possible are the court's members who could be chosen; suitable are up to max of them,
        /// those generated for cc first.
        /// </summary>
        static void GetCandidates(CourtCharacter cc, List<CourtCharacter> suitable, List<CourtCharacter> possible, int max,
            Func<CourtCharacter, CourtCharacter, bool> fits)
        {
            // possible is appended to, not cleared, so callers pass empty lists. Generated
            // candidates come first, then other matching members of cc's court; generated ones are
            // court members too, and the Contains check keeps them from appearing twice.
            List<CourtCharacter> generated;
            if (candidates.TryGetValue(cc.UniqueID, out generated))
                possible.AddRange(generated.FindAll(x => fits(cc, x)));
            foreach (CourtCharacter other in CourtCharacter.OfPlayer(cc.Player))
                if (!possible.Contains(other) && fits(cc, other))
                    possible.Add(other);
            // suitable takes the first max entries of possible: with max 3 and five possible, it
            // gets the first three. A negative max makes GetRange throw.
            suitable.AddRange(possible.GetRange(0, Math.Min(max, possible.Count)));
        }

        public static void GenerateMarriageCandidates(CourtCharacter cc, int num)
        {
            Generate(cc, num, CourtCharacter.CharacterRole.Courtier);
        }

        public static void GenerateConcubineCandidates(CourtCharacter cc, int num)
        {
            // Generated as Courtiers, so GetConcubineCandidates' role filter accepts them.
            Generate(cc, num, CourtCharacter.CharacterRole.Courtier);
        }

        static void Generate(CourtCharacter cc, int num, CourtCharacter.CharacterRole role)
        {
            List<CourtCharacter> list;
            // Keeps one list per character ID, created on first use and extended by later calls.
            if (!candidates.TryGetValue(cc.UniqueID, out list)) {
                list = new List<CourtCharacter>();
                candidates.Add(cc.UniqueID, list);
            }
            // Candidates are female for a male character and male otherwise.
            bool female = cc.Gender == CourtCharacter.CharacterGender.Male;
            for (int i = 0; i < num; i++) {
                string family, given;
                GetUnusedRandomName(cc.Player, out family, out given, female);
                // The age is the age of majority plus 0 to 7 years (the remainder after dividing
                // by 8), so every candidate passes CanMarry's age check.
                int age = GeneralRules.AgeOfMajorityInYears + (int)(GameController.GameRandom.Next() % 8);
                PortraitType pt = female ? PortraitType.FemaleNoble : PortraitType.MaleCivilian;
                // For a single-name culture, family is null, so the given name becomes FirstName
                // and LastName stays null; Create also adds the candidate to the player's court.
                CourtCharacter c = CourtCharacter.Create(cc.Player, family ?? given, family == null ? null : given,
                    female ? CourtCharacter.CharacterGender.Female : CourtCharacter.CharacterGender.Male, role, age, pt,
                    GetNextFreePortraitIndex(cc.Player.Faction.PortraitSet, pt));
                list.Add(c);
            }
        }

        public static void GetUnusedRandomName(Player p, out string familyName, out string givenName, bool female)
        {
            // Falls back to the default culture when the faction names none.
            string culture = p.Faction.NameSetName ?? PersonalNameSet.GetDefaultCultureName();
            // Draws until no character of any player has the drawn name. After 22 draws the last
            // one is returned even if taken, so the loop always ends.
            for (int tries = 0; ; tries++) {
                familyName = PersonalNameSet.UseTwoNames(culture) ? PersonalNameSet.GetRandomFamilyName(culture) : null;
                givenName = PersonalNameSet.GetRandomGivenName(culture, female);
                string f = familyName, g = givenName;
                bool used = false;
                foreach (CourtCharacter cc in CourtCharacter.All)
                    if (DoNamesMatch(cc.FirstName, cc.LastName, f, g)) used = true;
                if (!used || tries > 20) return;
            }
        }

        /// <summary>
        /// The lowest portrait index of the set and type that no living character uses.
        /// </summary>
        public static int GetNextFreePortraitIndex(PortraitSet set, PortraitType type)
        {
            // Starts at 1 and counts up: with indices 1 and 2 taken and 3 free, it returns 3. Dead
            // characters are not in All, so their indices are reused.
            int idx = 1;
            while (true) {
                int i = idx;
                bool used = false;
                foreach (CourtCharacter cc in CourtCharacter.All)
                    if (cc.PortraitSet == set && cc.PortraitType == type && cc.PortraitIndex == i) used = true;
                if (!used) return idx;
                idx++;
            }
        }

        public static void DismissCharacter(CourtCharacter cc, bool notify)
        {
            // The leader and heir cannot be dismissed. Anyone else is removed as if dead, with
            // cause Other, which also frees their office.
            if (cc.Role == CourtCharacter.CharacterRole.FactionLeader || cc.Role == CourtCharacter.CharacterRole.FactionHeir) return;
            cc.KillCharacter(Leader.DeathType.Other);
        }

        public static void ExecuteCharacter(CourtCharacter cc, bool notify)
        {
            // There is no role guard here: executing the leader runs succession through
            // KillCharacter.
            cc.KillCharacter(Leader.DeathType.Execution);
        }

        #endregion

        #region prisoners

        public static List<CourtCharacter> GetPrisonersHeld(Player holder, Player owner)
        {
            // A prisoner counts for owner when owner's court is the last one it left, as
            // ChangePlayer records it.
            return CourtCharacter.OfPlayer(holder).FindAll(x => x.IsPrisoner && x.PreviousPlayerIdx == owner.Index);
        }

        public static int GetNumPrisonersHeld(Player holder, Player owner)
        {
            return GetPrisonersHeld(holder, owner).Count;
        }

        /// <summary>
        /// Taking a capital captures the court there, except the leader and heir who flee.
        /// </summary>
        public static void CapturePrisonersWhenTakingCapital(Player captor, Player oldOwner)
        {
            // OfPlayer returns a fresh list, so moving characters to the captor inside the loop
            // does not disturb the iteration.
            foreach (CourtCharacter cc in CourtCharacter.OfPlayer(oldOwner)) {
                // Characters leading armies stay with them, as do the leader and heir.
                if (cc.MapLeader != null || cc.Role == CourtCharacter.CharacterRole.FactionLeader || cc.Role == CourtCharacter.CharacterRole.FactionHeir)
                    continue;
                // ChangePlayer stores oldOwner as PreviousPlayerIdx, which GetPrisonersHeld and
                // ReleasePrisoner rely on.
                cc.ChangePlayer(captor);
                cc.IsPrisoner = true;
            }
        }

        public static void ReleasePrisoner(CourtCharacter cc)
        {
            // Returns the character to the court in PreviousPlayerIdx and ends its captivity; it
            // does nothing when no court is recorded.
            cc.ReturnToPreviousPlayer();
        }

        /// <summary>
        /// A prisoner joins a court that it likes, or whose leader has more authority than its own.
        /// </summary>
        public static bool IsPrisonerWillingToJoinFaction(CourtCharacter cc, Player p)
        {
            // Checked in order: a captured faction leader never joins, and liking p's leader above
            // zero is enough. A character with no recorded court also joins. Otherwise p's leader
            // must have strictly more authority than the character's own leader, or that leader
            // must be missing: authority 4 against 3 joins, but 3 against 3 does not.
            if (cc.Role == CourtCharacter.CharacterRole.CapturedFactionLeader) return false;
            CourtCharacter leader = CourtCharacter.GetFactionLeader(p);
            if (leader != null && cc.GetRelationshipValue(leader) > 0) return true;
            if (cc.PreviousPlayerIdx < 0) return true;
            CourtCharacter ownLeader = CourtCharacter.GetFactionLeader(Player.Players[cc.PreviousPlayerIdx]);
            return ownLeader == null || (leader != null && leader.Authority > ownLeader.Authority);
        }

        public static void TakeIntoService(Player p, CourtCharacter cc, bool pay)
        {
            // Only prisoners can be taken into service; for anyone else the method returns without
            // cost.
            if (!cc.IsPrisoner) return;
            if (pay) p.SpendMoney(ExpenseSummary.Category.Court, GeneralRules.PrisonerRecruitmentCost);
            cc.IsPrisoner = false;
            // Clearing the previous court ends the tie to it: the character no longer counts in
            // GetPrisonersHeld, and ReleasePrisoner does nothing for it.
            cc.PreviousPlayerIdx = -1;
            cc.Role = CourtCharacter.CharacterRole.Courtier;
        }

        #endregion

        #region costs and unrest

        /// <summary>
        /// Spouses, concubines and prisoners are paid for every turn.
        /// </summary>
        public static int GetCourtUpkeep(Player p)
        {
            int cost = 0;
            // Prisoner status is checked first, so a captive concubine or spouse costs only
            // prisoner upkeep, while leader, heir, family and courtiers cost nothing. For example,
            // one prisoner and two concubines cost PrisonerUpkeepCost plus twice ConcubineUpkeep.
            foreach (CourtCharacter cc in CourtCharacter.OfPlayer(p)) {
                if (cc.IsPrisoner) cost += GeneralRules.PrisonerUpkeepCost;
                else if (cc.Role == CourtCharacter.CharacterRole.Concubine) cost += GeneralRules.ConcubineUpkeep;
                else if (cc.Role == CourtCharacter.CharacterRole.Spouse) cost += GeneralRules.MarriageUpkeep;
            }
            return cost;
        }

        /// <summary>
        /// Nobles resent a court with more characters than MaxGeneralCourtCharacters, and one
        /// whose leader has negative authority.
        /// </summary>
        public static float GetNobleUnhappinessFromCourt(Player p)
        {
            float unh = 0;
            // Prisoners are not counted. For example, 12 free members against a limit of 10 add 2,
            // and a leader with authority -3 adds 3 more, giving 5.
            int num = CourtCharacter.OfPlayer(p).FindAll(x => !x.IsPrisoner).Count;
            if (num > GeneralRules.MaxGeneralCourtCharacters) unh += num - GeneralRules.MaxGeneralCourtCharacters;
            CourtCharacter leader = CourtCharacter.GetFactionLeader(p);
            if (leader != null && leader.Authority < 0) unh -= leader.Authority;
            return unh;
        }

        /// <summary>
        /// Nobles of a settlement resent the court when a member of the court who comes from there
        /// dislikes the leader.
        /// </summary>
        public static int GetUnhappinessFromSettlementNobles(Settlement set)
        {
            // Counts office holders other than the leader who are not captive, whose army stands
            // on the settlement's square and whose feeling toward the leader is below zero; each
            // adds 1. A player with no leader gets 0.
            CourtCharacter leader = CourtCharacter.GetFactionLeader(set.Owner);
            if (leader == null) return 0;
            int unh = 0;
            foreach (CourtCharacter cc in CourtCharacter.OfPlayer(set.Owner)) {
                if (cc.IsPrisoner || cc == leader || cc.Office == null) continue;
                Leader ml = cc.MapLeader;
                if (ml != null && set.Square == ml.Square && cc.GetRelationshipValue(leader) < 0)
                    unh++;
            }
            return unh;
        }

        #endregion
    }
}
