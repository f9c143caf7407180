/*
 * Holds each court member's identity, attributes, role, office and relationships, and keeps static
 * registries of living and dead characters plus the next free ID. A character's player is stored
 * as an index into Player.Players, and its army leader is found by searching Leader.Leaders for
 * one that points back to it. CharacterHelper applies the court rules and calls ChangePlayer and
 * KillCharacter, which in turn call back into it for office removal and succession. The registries
 * are saved by reference and replaced on load, with nextID recomputed so IDs stay unique.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.GraphicsHelpers;

namespace Irrelevant.Assets.Scripts.CoreGame.RoyalCourt
{
    /// <summary>
    /// A member of a player's court: the leader and heir, their family, officials and prisoners.
    /// A character that leads an army on the map also has a Leader (MapLeader).
    /// </summary>
    [Serializable]
    public class CourtCharacter
    {
        public enum CharacterGender { Male, Female }

        public enum CharacterRole { Courtier, FactionLeader, FactionHeir, Spouse, Concubine, Family, CapturedFactionLeader }

        public enum Relation { None, Parent, Child, Sibling, Spouse, Concubine, Friend, Rival }

        /// <summary>
        /// How one character stands toward another: Value runs from -1 (hatred) to 1 (devotion).
        /// </summary>
        [Serializable]
        public class Relationship
        {
            /// <summary>
            /// The other character's UniqueID; Character resolves it and also finds dead
            /// characters.
            /// </summary>
            public int CharacterID;
            public Relation RelationType;
            public float Value;

            public CourtCharacter Character { get { return FindFromID(CharacterID, true); } }
        }

        /// <summary>
        /// Holds only living characters. KillCharacter moves a character to dead, where it can
        /// still be found by ID for relationships.
        /// </summary>
        static List<CourtCharacter> all = new List<CourtCharacter>();
        static List<CourtCharacter> dead = new List<CourtCharacter>();
        /// <summary>
        /// IDs start at 1 and only grow; only ClearForNewGame and LoadGame reset the counter.
        /// </summary>
        static int nextID = 1;

        public int UniqueID;
        public string FirstName;
        public string LastName;
        public CharacterGender Gender;
        public CharacterRole Role;
        public int Energy;
        public int Virtue;
        public int Authority;
        public int Seniority;
        /// <summary>
        /// Age is kept in turns, and AgeInYears converts it through Leader.
        /// </summary>
        public int AgeInTurns;
        public int PortraitIndex;
        public PortraitSet PortraitSet;
        public PortraitType PortraitType;
        public bool IsPrisoner;
        public Leader.DeathType CauseOfDeath;
        public CourtOffice Office;
        /// <summary>
        /// -1 means no earlier court is recorded.
        /// </summary>
        public int PreviousPlayerIdx = -1;
        public List<Relationship> Relationships = new List<Relationship>();
        /// <summary>
        /// An index into Player.Players, changed only by ChangePlayer.
        /// </summary>
        int playerIdx;
        internal bool wasConcubine;

        /// <summary>
        /// The living characters of every player.
        /// </summary>
        public static IEnumerable<CourtCharacter> All { get { return all; } }

        /// <summary>
        /// The constructor is private, so Create is the only way to make a character and every
        /// character is registered in all.
        /// </summary>
        CourtCharacter() { }

        // A new character's energy and virtue are drawn as a new administrator's are
        // (Leader.SetAttributes), with the nation's bonus.
        static readonly int[] newEnergyValues = { 0, 0, 1, 1, 2 };
        static readonly int[] newVirtueValues = { 1, 1, 2, 2 };

        /// <summary>
        /// Adds a new character to the player's court.
        /// </summary>
        public static CourtCharacter Create(Player p, string firstName, string lastName, CharacterGender gender, CharacterRole role,
            int ageInYears, PortraitType portraitType, int portraitIndex)
        {
            // The ID is taken and then incremented, so the first character of a game gets 1.
            // Energy and virtue are each capped at Leader's maximum after the capability bonus is
            // added.
            CourtCharacter cc = new CourtCharacter {
                UniqueID = nextID++,
                FirstName = firstName,
                LastName = lastName,
                Gender = gender,
                Role = role,
                AgeInTurns = Leader.AgeInYearsToAgeInTurns(ageInYears),
                PortraitType = portraitType,
                PortraitIndex = portraitIndex,
                PortraitSet = p.Faction.PortraitSet,
                playerIdx = p.Index,
                Energy = Math.Min(Leader.MAX_ENERGY, newEnergyValues[GameController.GameRandom.Range(0, newEnergyValues.Length - 1)] + p.Capabilities.Level(CapabilityType.NewLeaderEnergy)),
                Virtue = Math.Min(Leader.MAX_VIRTUE, newVirtueValues[GameController.GameRandom.Range(0, newVirtueValues.Length - 1)] + p.Capabilities.Level(CapabilityType.NewLeaderVirtue)),
            };
            all.Add(cc);
            return cc;
        }

        /// <summary>
        /// Resolved on every access, so it reflects ChangePlayer immediately.
        /// </summary>
        public Player Player { get { return Player.Players[playerIdx]; } }

        public string Name
        {
            get {
                // An empty part is left out with no stray space; when both parts are empty,
                // FirstName is returned as is.
                if (string.IsNullOrEmpty(LastName)) return FirstName;
                if (string.IsNullOrEmpty(FirstName)) return LastName;
                return FirstName + " " + LastName;
            }
        }

        /// <summary>
        /// DeathType.None marks a living character, which is why KillCharacter never stores None.
        /// </summary>
        public bool IsAlive { get { return CauseOfDeath == Leader.DeathType.None; } }

        public int AgeInYears { get { return Leader.AgeInTurnsToAgeInYears(AgeInTurns); } }

        /// <summary>
        /// The map leader played by this character, if it leads an army.
        /// </summary>
        public Leader MapLeader { get { return Leader.Leaders.Find(x => x.CourtCharacter == this); } }

        public void AdjustSeniority(int change)
        {
            Seniority += change;
        }

        public float GetRelationshipValue(CourtCharacter other)
        {
            Relationship r = Relationships.Find(x => x.CharacterID == other.UniqueID);
            // A missing entry reads as 0, which is neutral.
            return r != null ? r.Value : 0;
        }

        /// <summary>
        /// Moves the feeling toward other by change, kept within -1 and 1.
        /// </summary>
        public void ChangeRelationship(CourtCharacter other, float change)
        {
            // A new entry keeps RelationType None, so CanMarry still allows the pair.
            Relationship r = Relationships.Find(x => x.CharacterID == other.UniqueID);
            if (r == null) {
                r = new Relationship { CharacterID = other.UniqueID };
                Relationships.Add(r);
            }
            // For example, 0.8 changed by 0.5 is stored as 1.
            r.Value = Math.Max(-1, Math.Min(1, r.Value + change));
        }

        public CourtCharacter GetSpouse(bool includeDead)
        {
            // Returns the first Spouse entry whose character can be found; dead spouses count only
            // with includeDead.
            foreach (Relationship r in Relationships) {
                if (r.RelationType != Relation.Spouse) continue;
                CourtCharacter c = r.Character;
                if (c != null && (includeDead || c.IsAlive)) return c;
            }
            return null;
        }

        /// <summary>
        /// Set once the character is made a concubine, and kept.
        /// </summary>
        public bool WasConcubine()
        {
            return wasConcubine;
        }

        public bool IsMarried()
        {
            // A dead spouse does not count, so a widowed character can marry again.
            return GetSpouse(false) != null;
        }

        public CourtCharacter GetMother()
        {
            // Returns the first Parent entry that points at a female character, dead or alive,
            // since Character also searches the dead.
            foreach (Relationship r in Relationships) {
                CourtCharacter c = r.Character;
                if (r.RelationType == Relation.Parent && c != null && c.Gender == CharacterGender.Female) return c;
            }
            return null;
        }

        /// <summary>
        /// Moves the character (e.g. a bride, a captive or a rebel) to another court, remembering
        /// the old one; the army he leads goes with him.
        /// </summary>
        public void ChangePlayer(Player p)
        {
            // The office is removed before playerIdx changes, because RemoveFromOffice looks the
            // office up among the current player's offices.
            if (Office != null) CharacterHelper.RemoveFromOffice(this, Office, false);
            // Only the most recent court is remembered; a later move overwrites it.
            PreviousPlayerIdx = playerIdx;
            playerIdx = p.Index;
            Leader ml = MapLeader;
            // The army leader is moved only when it is not already with p.
            if (ml != null && ml.Player != p) ml.ChangePlayer(p);
        }

        public void ReturnToPreviousPlayer()
        {
            if (PreviousPlayerIdx < 0) return;
            // The index is saved first because ChangePlayer overwrites PreviousPlayerIdx with the
            // court being left, and the next line clears that value.
            int prev = PreviousPlayerIdx;
            ChangePlayer(Player.Players[prev]);
            PreviousPlayerIdx = -1;
            IsPrisoner = false;
        }

        public void KillCharacter(Leader.DeathType cause)
        {
            // A second kill does nothing.
            if (!IsAlive) return;
            // None would read as alive, so it is recorded as Other.
            CauseOfDeath = cause == Leader.DeathType.None ? Leader.DeathType.Other : cause;
            if (Office != null) CharacterHelper.RemoveFromOffice(this, Office, false);
            // The character is removed from the living list before succession, so
            // OnFactionLeaderDied cannot choose the dead leader.
            all.Remove(this);
            dead.Add(this);
            Leader ml = MapLeader;
            // The army leader dies with the same cause.
            if (ml != null && ml.CourtCharacter == this) ml.Kill(true, CauseOfDeath);
            if (Role == CharacterRole.FactionLeader)
                CharacterHelper.OnFactionLeaderDied(this);
        }

        public override string ToString()
        {
            return Name + " (" + Role + ")";
        }

        #region static

        public static void ClearForNewGame()
        {
            // Empties both registries and restarts IDs at 1.
            all.Clear();
            dead.Clear();
            nextID = 1;
        }

        public static CourtCharacter FindFromID(int id)
        {
            return FindFromID(id, false);
        }

        public static CourtCharacter FindFromID(int id, bool includeDead)
        {
            // Searches the living first and the dead only when asked, as Relationship.Character
            // does.
            CourtCharacter cc = all.Find(x => x.UniqueID == id);
            if (cc == null && includeDead) cc = dead.Find(x => x.UniqueID == id);
            return cc;
        }

        public static List<CourtCharacter> OfPlayer(Player p)
        {
            // Returns a new list, so callers may move or kill characters while looping over it.
            return all.FindAll(x => x.playerIdx == p.Index);
        }

        public static CourtCharacter GetFactionLeader(Player p)
        {
            // Returns the first match in list order; GetFactionHeir works the same way.
            return all.Find(x => x.playerIdx == p.Index && x.Role == CharacterRole.FactionLeader);
        }

        public static CourtCharacter GetFactionHeir(Player p)
        {
            return all.Find(x => x.playerIdx == p.Index && x.Role == CharacterRole.FactionHeir);
        }

        /// <summary>
        /// Every living character ages a turn; old ones may die, as map leaders do.
        /// </summary>
        public static void StartNewTurnAll()
        {
            int turnsBeyondMin = CharacterHelper.GetAvergaeTurnsBeyongMinToDie();
            // Integer odds out of 1000 per turn: 250 turns beyond the minimum gives 4. A span over
            // 1000 turns gives 0, and a non-positive span turns off deaths from age.
            int odds = turnsBeyondMin > 0 ? 1000 / turnsBeyondMin : 0;
            // Loops over a copy because KillCharacter removes characters from all.
            foreach (CourtCharacter cc in all.ToArray()) {
                // Characters of frozen players neither age nor die.
                if (cc.Player.StateFrozen) continue;
                cc.AgeInTurns++;
                if (cc.MapLeader != null) continue; // the map leader ages and dies on its own
                if (cc.AgeInYears >= GeneralRules.LeaderMinAgeToDie && GameController.GameRandom.Range(1000) < odds)
                    cc.KillCharacter(Leader.DeathType.Age);
            }
        }

        /// <summary>
        /// Sorted by ID, so every machine in a multiplayer game walks them in the same order.
        /// </summary>
        public static void MakeCharactersConsistentlyOrdered()
        {
            all.Sort((a, b) => a.UniqueID.CompareTo(b.UniqueID));
        }

        public static void OnPlayerAdded()
        {
        }

        public static void SaveGame(SavedGame sg)
        {
            // The saved game refers to the same lists, not copies.
            sg.CourtCharacters = all;
            sg.DeadCourtCharacters = dead;
        }

        public static void LoadGame(SavedGame sg)
        {
            // Missing lists load as empty.
            all = sg.CourtCharacters ?? new List<CourtCharacter>();
            dead = sg.DeadCourtCharacters ?? new List<CourtCharacter>();
            nextID = 1;
            // nextID becomes one past the highest ID among the living and the dead: live IDs 3 and
            // 7 with a dead 9 give 10.
            foreach (CourtCharacter cc in all) nextID = Math.Max(nextID, cc.UniqueID + 1);
            foreach (CourtCharacter cc in dead) nextID = Math.Max(nextID, cc.UniqueID + 1);
        }

        #endregion
    }
}
