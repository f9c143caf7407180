/*
 * Tracks named commanders, each tied to one bodyguard GameUnit and one Player, in the static
 * Leaders registry, with the dead moved to RecentlyDead until PrepareForOrderExecution clears it.
 * CreateLeader builds a leader, registers it and rolls starting Energy and Virtue. Per-turn aging,
 * old-age death and attribute drift run from StartNewTurn, while PostBattle and
 * CheckRecoversFromWound apply battle results. Rank (faction leader, then heir, then age) decides
 * which leader commands a stack, counts for authority or is nearest. Player, bodyguard and court
 * character links are not serialized, so SaveGame stores the lists and LoadGame rebuilds those
 * links from the stored index and IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
	public class Leader
	{
		public enum NewLeaderAbilities
		{
			General,
			Administrator,
			NewCharacter,
			FullRangeRandom,
			None,
		}

		public enum Age
		{
			Young = 0,
			Mid = 1,
			Old = 2,
		}

		public enum DeathType
		{
			None=0,
			Age = 1,
			Battle=2,
			Disaster=3,
			Illness=4,
			Other=5,
			Execution=6,

			Num,
		}

		//It'd be better as battle settings, or part of it, but I don't have them here
		private static int[] battlesToAuthLookup = new int[] {1, 2, 3, 5, 8, 13, 21, 34, 55, 89, 144, 233};

		private const int DEFAULT_YEARS_TO_TURNS = 2;

		public const int MAX_VIRTUE = 5;
		public const int MAX_ENERGY = 5;

		/// <summary>
		/// Starting-value pools for SetAttributes, which picks one entry at random; a value listed
		/// twice is twice as likely. General pools lean toward Energy and Administrator pools
		/// toward Virtue.
		/// </summary>
		private static int[] newLeaderVirtueValues = new int[] { 0, 1, 1, 2 };
		private static int[] newLeaderEnergyValues = new int[] { 0, 1, 1, 2 };

		private static int[] newGeneralVirtueValues = new int[] { 0, 0, 1, 1, 2 };
		private static int[] newGeneralEnergyValues = new int[] { 1, 1, 2, 2 };

		private static int[] newAdminVirtueValues = new int[] { 1, 1, 2, 2 };
		private static int[] newAdminEnergyValues = new int[] { 0, 0, 1, 1, 2 };

		//Serialized types
		int courtCharacterID = -1;

		#region Stored fields
		public string Name;
		public int UniqueID;
		public string FirstName;
		public string LastName;//Matriarchs get surname only
		public int PortraitIndex;
		public PortraitSet PortraitSet;
		public PortraitType PortraitType;
		public bool IsFactionLeader;
		public bool IsFactionHeir;
		public int Energy;
		public int Virtue;
		public int Authority;
		public int BattlesWon;
		public int BattlesLost;
		public int BattlesFought;
		public int AuthorityBoostingWins;
		public DeathType CauseOfDeath;
		public string Title;

		/// <summary>
		/// Counts turns in play, but in the editor it holds years directly, because both
		/// SetAgeInYears and GetAgeInYears skip the conversion there.
		/// </summary>
		int AgeInTurns;
		
		//Nasty cross-serialization issues if serialize Player or stack
		[NonSerialized]
		Player _Player = null;
		/// <summary>
		/// Index of the owning player, kept in step by the Player setter so LoadGame can look the
		/// player up again in SavedGame.Players.
		/// </summary>
		int _playerIndex = -1;

		[NonSerialized]
		GameUnit _BodyGuardUnit;

		/// <summary>
		/// ID of the bodyguard unit, kept in step by the BodyguardUnit setter and used by LoadGame
		/// to find the unit again.
		/// </summary>
		int _bgUnitID = 0;
		#endregion

		#region Propeties
		/// <summary>
		/// True for the faction leader or the heir.
		/// </summary>
		public bool UseFactionLeaderPortrait
		{
			get { return IsFactionHeir || IsFactionLeader; }
		}

		public Player Player
		{
			get { return _Player; }
			// The value must not be null, because its Index is read at once to keep _playerIndex
			// in step.
			set
			{
				_Player = value;
				_playerIndex = _Player.Index;
			}
		}

		public GameUnit BodyguardUnit
		{
			get { return _BodyGuardUnit; }
			set
			{
				_BodyGuardUnit = value;
				_bgUnitID = _BodyGuardUnit.UniqueID;
			}
		}

		/// <summary>
		/// Map position of the leader: the bodyguard's stack position, or, when the bodyguard is
		/// embarked and has no stack, the position of the stack of the unit it is embarked on.
		/// </summary>
		public SPos Square
		{
			get
			{
				if (BodyguardUnit.Stack != null)
					return BodyguardUnit.Stack.LastMapPos;

				//embarked
				GameUnit embarkedOn = StackHelper.FindUnitByID(Player, BodyguardUnit.EmbarkedOnUnitID, false);

				if (embarkedOn == null)
				{
					MyDebug.Error("Units", "Leader's bodyguard not in stack " + ToString());
				}

				return embarkedOn.Stack.LastMapPos;
			}
		}

		[NonSerialized]
		CourtCharacter _courtCharacter;
		public CourtCharacter CourtCharacter
		{
			get { return _courtCharacter; }
			// A null value stores ID 0, and LoadGame only restores a court character when the
			// saved ID is above 0.
			set
			{
				_courtCharacter = value;
				if (value != null)
					courtCharacterID = _courtCharacter.UniqueID;
				else
					courtCharacterID = 0;
			}
		}
		#endregion

		#region Constructors
		private Leader()
		{
		}

		/// <summary>
		/// Builds the display name from the parts: no surname gives the first name alone, language
		/// code "sc" joins the parts with no space, and any other language puts a space between
		/// them. New leaders start aged 16 years.
		/// </summary>
		private Leader(string fn, string ln, GameUnit bg)
		{
			UniqueID = nextID++;
			FirstName = fn;
			LastName = ln;
			if (string.IsNullOrEmpty(ln))
				Name = fn;
			else if (PlayerSettings.Instance.LanguageCode.ToLower() == "sc")
				Name = fn + ln;
			else
				Name = fn + " " + ln;
			BodyguardUnit = bg;
			Player = bg.OwningPlayer;
			SetAgeInYears(16);
		}
		#endregion

		#region Static Factory Methods
		public static List<Leader> Leaders = new List<Leader>();
		public static List<Leader> RecentlyDead = new List<Leader>();

		/// <summary>
		/// Only entry point for a new living leader: the private constructor assigns the next
		/// UniqueID, and this adds the leader to Leaders before rolling attributes from the
		/// bodyguard's owner and the chosen ability profile.
		/// </summary>
		public static Leader CreateLeader(GameUnit bodyGuard, string firstName, string lastName, int portraitIndex,bool factionLeader,
			bool heir,NewLeaderAbilities abilities)
		{
			Leader newLeader = new Leader(firstName, lastName, bodyGuard);
			Leaders.Add(newLeader);

			newLeader.PortraitIndex = portraitIndex;

			newLeader.IsFactionLeader = factionLeader;
			newLeader.IsFactionHeir = heir;
		
			SetAttributes(newLeader, bodyGuard.OwningPlayer, abilities);
			return newLeader;
		}
		#endregion

		/// <summary>
		/// Decides whether a won or lost battle changes authority. The player must be the primary
		/// of one side. A won attack on a settlement of level 1 or more counts for the attacker's
		/// primary whatever the sizes. Otherwise the battle counts if both sides field at least the
		/// minimum unit count, or if each side's committed units are at least a minimum share of
		/// that side's primary's latest total unit count.
		/// </summary>
		private bool BattleCountsForAuthority(BattleInstance b,bool won,bool lost)
		{
			if (!won && !lost)
				return false;

			if (Player != b.Attackers.Primary && Player != b.Defenders.Primary)
				return false;

			bool primaryOnAttack = (b.Attackers.Primary == Player);

			//Attacking settlement scores wins independent of how many units
			if (b.IsAttackOnSettlement && b.Settlement.SettlementDescription.Level >=1 && b.AttackerWon)
			{
				if (primaryOnAttack)
					return won; 
				else
					return false;//hmm if defender loses by himself vs attacking settlement, restricted? leave this way
			}

			BattleInstance.Side me = primaryOnAttack ? b.Attackers : b.Defenders;
			BattleInstance.Side opp = primaryOnAttack ? b.Defenders : b.Attackers;

			// Sums units over every stack on each side, so several small stacks can together reach
			// the minimum.
			int numMe = 0, numOpp = 0;
			foreach (UnitStack st in me.Stacks)
				numMe += st.NumUnits;
			foreach (UnitStack st in opp.Stacks)
				numOpp += st.NumUnits;

			//Only possible in cases of seige or naval attack
			if (numOpp == 0)
				return false;

			//this one takes precedence
			if (numMe >= GeneralRules.MinUnitsPerSideToCountForAuthority && numOpp >= GeneralRules.MinUnitsPerSideToCountForAuthority)
				return true;

			//both side must be at least this proportion of total
			float meProp = (float)numMe / me.Primary.Stats.GetLatestValue(StatsRecorder.Stat.NumberOfUnits);
			// Example: 6 units committed out of an army of 20 gives 0.3, which is then compared
			// with MinProportionPerSideToCountForAuthority, as is the opposing share.
			float oppProp = (float)numOpp / opp.Primary.Stats.GetLatestValue(StatsRecorder.Stat.NumberOfUnits);

			if (meProp >= GeneralRules.MinProportionPerSideToCountForAuthority &&
				oppProp >= GeneralRules.MinProportionPerSideToCountForAuthority)
				return true;

			return false;
		}

		/// <summary>
		/// Maps a net win count to an authority level: the result is the index of the first table
		/// entry greater than the count. Traced: 1 gives 1, 2 gives 2, 3 and 4 give 3, 5 to 7 give
		/// 4, and 8 gives 5. A count at or above the last entry gives the table length, 12, and a
		/// count of zero or less gives 0.
		/// </summary>
		private int GetAuthorityForBattlesWon(int battles)
		{
			if (battles < 1)
				return 0;
			if (battles == 1)
				return 1;

			for (int i = 0; i < battlesToAuthLookup.Length; i++)
			{
				if (battles < battlesToAuthLookup[i])
					return i;
			}

			return battlesToAuthLookup.Length;
		}

		/// <summary>
		/// True only when this leader's player is a side's primary and no other leader on that
		/// side's stacks outranks this one.
		/// </summary>
		private bool IsSeniorLeaderInBattle(BattleInstance b)
		{
			//need a leader to count
			BattleInstance.Side me;
			if (Player == b.Attackers.Primary)
				me = b.Attackers;
			else if (Player == b.Defenders.Primary)
				me = b.Defenders;
			else
				return false;

			//See if any of our stacks ranks higher than us
			foreach (UnitStack st in me.Stacks)
			{
				foreach (GameUnit gu in st.Units)
				{
					if (gu.HasLeader)
					{
						Leader c = GetLeader(gu);
						if (c != null && c != this)
						{
							if (c.Outranks(this))
								return false;//our Auth doesn't count
						}
					}
				}
			}

			//nobody higher
			return true;
		}

		/// <summary>
		/// Rank order: faction leader, then heir, then the older by AgeInTurns. A faction leader
		/// outranks even another faction leader, while equal ages among ordinary leaders give
		/// false, so callers that replace only on true keep the first one found.
		/// </summary>
		public bool Outranks(Leader other)
		{
			//NO FACTION ALLIES, so it is same faction if here

			//Leader & heir get most authority 
			if (IsFactionLeader)
				return true;

			if (other.IsFactionLeader)
				return false;

			if (IsFactionHeir)
				return true;

			if (other.IsFactionHeir)
				return false;

			//Junior
			return AgeInTurns > other.AgeInTurns;
		}

		/// <summary>
		/// Empties both registries between games; nextID is not reset here.
		/// </summary>
		public static void ClearForNewGame()
		{
			Leaders.Clear();
			RecentlyDead.Clear();
		}

		public static Leader GetFromID(int id)
		{
			return Leaders.Find(x => x.UniqueID == id);
		}

		/// <summary>
		/// Only finds leaders killed since the last PrepareForOrderExecution, which empties
		/// RecentlyDead.
		/// </summary>
		public static Leader GetDeadLeaderFromID(int id)
		{
			return RecentlyDead.Find(x => x.UniqueID == id);
		}

		/// <summary>
		/// The HasLeader check returns early before scanning the whole Leaders list. Kill clears
		/// that flag, so a dead leader's unit gives null.
		/// </summary>
		public static Leader GetLeader(GameUnit gu)
		{
			if (!gu.HasLeader)
				return null;

			return Leaders.Find(x => x.BodyguardUnit == gu);
		}

		/// <summary>
		/// Returns the highest-ranked living leader whose bodyguard is in the stack, or null if no
		/// unit in the stack has a leader.
		/// </summary>
		public static Leader StackLeader(UnitStack st)
		{
			Leader ldr = null;
			if (!st.Exists(x => x.HasLeader))
				return null;

			foreach (Leader l in Leaders)
			{
				if (l.BodyguardUnit.Stack == st)
				{
					if (ldr == null)
						ldr = l;
					else
					{
						//higher ranking? Can use either art strategy or military ranks for this
						if (l.Outranks(ldr))
							ldr = l;
					}
				}
			}

			return ldr;
		}

		/// <summary>
		/// Same as the one-stack overload, but only leaders whose bodyguard is both in the stack
		/// and in the given unit list count.
		/// </summary>
		public static Leader StackLeader(UnitStack st, List<GameUnit> units)
		{
			Leader ldr = null;
			if (!units.Exists(x => x.HasLeader))
				return null;

			foreach (Leader l in Leaders)
			{
				if (l.BodyguardUnit.Stack == st && units.Contains(l.BodyguardUnit))
				{
					if (ldr == null)
						ldr = l;
					else
					{
						//higher ranking? Can use either art strategy or military ranks for this
						if (l.Outranks(ldr))
							ldr = l;
					}
				}
			}
			return ldr;
		}

		/// <summary>
		/// An index of -1 means the whole stack and goes to the one-stack overload. Any other index
		/// limits the search to leaders whose bodyguard is in that split's unit list.
		/// </summary>
		public static Leader StackLeader(UnitStack st, int splitIndex)
		{
			//See which Leader unit bodyguards we have here
			if (splitIndex == -1)
				return StackLeader(st);

			if (!st.Splits[splitIndex].Units.Exists(x => x.HasLeader))
				return null;

			Leader ldr = null;
			foreach (Leader l in Leaders)
			{
				if (l.BodyguardUnit.Stack == st && ((splitIndex == -1) ? !st.GetListOfSplittingUnits().Contains(l.BodyguardUnit) : st.Splits[splitIndex].Units.Contains(l.BodyguardUnit)))
				{
					if (ldr == null)
						ldr = l;
					else
					{
						//higher ranking? Can use either art strategy or military ranks for this
						if (l.Outranks(ldr))
							ldr = l;
					}
				}
			}

			return ldr;
		}

		/// <summary>
		/// Searches only the given player's leaders. A null lastName matches on the first name
		/// alone and returns the first such leader found.
		/// </summary>
		internal static Leader FindLeaderWithName(Player player, string firstName, string lastName)
		{
			foreach (Leader leader in Leaders)
			{
				if (leader.Player != player)
					continue;

				if (leader.FirstName == firstName)
				{
					if (lastName == null || leader.LastName == lastName)
						return leader;
				}
			}
			return null;
		}

		/// <summary>
		/// Searches leaders of every player, and the name comparison is left to
		/// CharacterHelper.DoNamesMatch.
		/// </summary>
		internal static Leader FindLeaderWithName(String firstName,String lastName)
		{
			foreach (Leader leader in Leaders)
			{
				if (CharacterHelper.DoNamesMatch(leader.FirstName, leader.LastName,firstName,lastName))
					return leader;
			}
			return null;
		}

		/// <summary>
		/// Age band from years: under 30 is Young, under 50 is Mid, and 50 or more is Old.
		/// </summary>
		public Age GetAge()
		{
			return GetPortraitAge(GetAgeInYears());
		}

		public int GetAgeInYears()
		{
			if (GameController.InEditor)
				return AgeInTurns;

			return AgeInTurnsToAgeInYears(AgeInTurns);
		}

		public int GetAgeInTurns()
		{
			return AgeInTurns;
		}

		public void SetAgeInYears(int age)
		{
			if (GameController.InEditor)
				this.AgeInTurns = age;
			else
				this.AgeInTurns = AgeInYearsToAgeInTurns(age);
		}

		/// <summary>
		/// Moving to another player removes both faction leader and heir status.
		/// </summary>
		public void ChangePlayer(Player newPlayer)
		{
			Player = newPlayer;
			IsFactionLeader = IsFactionHeir = false;
		}

		/// <summary>
		/// Kills with removeUnit true, so the bodyguard unit is removed and the leader is still
		/// recorded in RecentlyDead with cause Other.
		/// </summary>
		public void RemoveFromGame()
		{
			//Get rid of physical remains - not recent dead but removed
			Kill(true, DeathType.Other);
		}

		/// <summary>
		/// Kills without removing the bodyguard unit, so its unit stays on the map and only loses
		/// its leader flag.
		/// </summary>
		public void DiesInBattle()
		{
			if (Player.IsHuman)
			{
				LeaderMessageBadNews lm = new LeaderMessageBadNews(this,
	"LDR Died In Battle", "LDR Died In Battle Desc");
				Player.AddMessage(lm);
			}

			Kill(false, DeathType.Battle);
		}

		public void DiesOfOldAge()
		{
			if (Player.IsHuman)
			{
				LeaderMessageBadNews lm = new LeaderMessageBadNews(this,
	"LDR Died Old Age", "LDR Died Old Age Desc");
				Player.AddMessage(lm);
			}
			Kill(true, DeathType.Age);
		}

		/// <summary>
		/// Returns true if a wounded leader survives. A faction leader of a player with
		/// LeaderInvulnerable always survives. Otherwise the survival chance is
		/// LeaderDeadRecoveryChance, halved when capture was possible; for example 0.6 becomes 0.3.
		/// A survivor then gets at most one change, tried in order with a fresh draw each time:
		/// lose Energy, else gain Energy, else gain Virtue.
		/// </summary>
		public bool CheckRecoversFromWound(bool mayHaveBeenCaptured)
		{
			//Leader invulnerable - always recovers	
			if (IsFactionLeader && Player.Capabilities.Has(CapabilityType.LeaderInvulnerable))
				return true;

			float chance = GeneralRules.LeaderDeadRecoveryChance;
			if (mayHaveBeenCaptured)
				chance /= 2;

			float rand = GameController.GameRandom.NextFloat();
			if (rand >= chance)
				return false;//Don't recover - or captured
			else
			{
				rand = GameController.GameRandom.NextFloat();
				// The Energy > 0 test keeps Energy from going below zero; when it fails, the gain
				// branches are tried instead.
				if (rand < GeneralRules.LeaderWoundEnergyLossChance && Energy > 0)
				{
					Energy--;
					UpdateStackAvatar();
					
					if (Player.IsHuman)
					{
						Player.AddMessage(new LeaderMessageBadNews(this, "LDR Qi Decrease", "LDR Wounded Energy Loss"));
					}
				}
				else
				{
					rand = GameController.GameRandom.NextFloat();
					if (rand < GeneralRules.LeaderWoundEnergyGainChance && Energy < MAX_ENERGY)
					{
						Energy++;
						UpdateStackAvatar();
						
						if (Player.IsHuman)
						{
							Player.AddMessage(new LeaderMessageGoodNews(this, "LDR Qi Increase", "LDR Wounded Energy Gain"));
						}
					}
					else
					{
						rand = GameController.GameRandom.NextFloat();
						if (rand < GeneralRules.LeaderWoundVirtueGainChance && Virtue < MAX_VIRTUE)
						{
							Virtue++;
							UpdateStackAvatar();
							
							if (Player.IsHuman)
							{
								Player.AddMessage(new LeaderMessageGoodNews(this, "LDR Ren Increase", "LDR Wounded Virtue Gain"));
							}
						}
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Always updates battle counts; authority moves only when this leader was senior on the
		/// field and the battle counts for authority.
		/// </summary>
		public void PostBattle(BattleInstance b, bool won, bool lost)
		{
			BattlesFought++;
			if (won)
				BattlesWon++;
			if (lost)
				BattlesLost++;
			
			//Only applies if Senior leader of own on battlefield
			if (IsSeniorLeaderInBattle(b))
			{
				if (BattleCountsForAuthority(b, won, lost))
				{
					//AuthorityBoostingWins is net count of wins in battles where authority counts.

					int oldAuth = GetAuthorityForBattlesWon(AuthorityBoostingWins);
					// A loss reduces the net count, so Authority can fall. Example: 5 net wins
					// (level 4) followed by a loss gives 4 net wins (level 3), so Authority drops
					// by 1. A win from 7 to 8 raises it by 1.
					if (won)
						AuthorityBoostingWins++;
					else
						AuthorityBoostingWins--;

					int newAuth = GetAuthorityForBattlesWon(AuthorityBoostingWins);

					if (newAuth != oldAuth)
						Authority += (newAuth - oldAuth);
				}
			}
		}

		/// <summary>
		/// Moves the leader from Leaders to RecentlyDead and records the cause. With removeUnit the
		/// bodyguard also leaves play, and the court character, if any, is killed with the same
		/// cause.
		/// </summary>
		public void Kill(bool removeUnit, DeathType cause)
		{
			// Callers that walk Leaders must not call this while iterating it; StartNewTurn
			// collects the dead into a separate list first for this reason.
			Leaders.Remove(this);
			RecentlyDead.Add(this);

			CauseOfDeath = cause;

			if (BodyguardUnit != null)
			{
				BodyguardUnit.HasLeader = false;

				UpdateStackAvatar();
			}

			if (removeUnit && BodyguardUnit != null)
			{
				//Remove leader unit and entire stack. Embarked units get added to settlement garrison
				UnitStack st = BodyguardUnit.Stack;
				if (st != null)
				{
					//not embarked unit
					st.RemoveUnit(BodyguardUnit,true,false);
					// A stack left empty outside a garrison is deselected if selected and then
					// destroyed, and the player is checked for still being active. A stack that
					// still has units is rearranged instead.
					if (st.NumUnits == 0 && !st.InGarrison)
					{
						if (StackUIManager.SelectedStack == st)
							StackUIManager.DeselectStack(true);
						st.Destroy();

						//Might have stack left, but no key leaders alive to lead.
						Player.CheckStillActive();
					}
					else
					{
						//remaining units can move back into line
						st.ArrangeUnits();
					}
				}
				else
				{
					// With no stack, the bodyguard is embarked: it is taken off the carrier's
					// embarked list, its embarked ID is reset to -1, and the carrier's stack
					// avatar is refreshed.
					GameUnit embarkedOn = StackHelper.FindUnitByID(Player, BodyguardUnit.EmbarkedOnUnitID, false);
					embarkedOn.EmbarkedUnits.Remove(BodyguardUnit);
					BodyguardUnit.EmbarkedOnUnitID = -1;
					embarkedOn.Stack.UpdateAvatar();
				}
			}

			if (CourtCharacter != null)
				CourtCharacter.KillCharacter(cause);//No need to remove on "RemoveFromGame", as court character has been removed from the play at this point
		}

		/// <summary>
		/// Refreshes whichever stack shows the bodyguard: its own stack, or the stack of the unit
		/// it is embarked on.
		/// </summary>
		public void UpdateStackAvatar()
		{
			if (BodyguardUnit.Stack != null)
				BodyguardUnit.Stack.UpdateAvatar();
			else
			{
				//embarked
				if (BodyguardUnit.EmbarkedOnUnitID != -1)
				{
					GameUnit embarkedOn = StackHelper.FindUnitByID(Player, BodyguardUnit.EmbarkedOnUnitID, false);
					if (embarkedOn != null)
						embarkedOn.Stack.UpdateAvatar();
				}
			}
		}
		public override string ToString()
		{
			return Name + String.Format(" : E{0:D} V{1:D} of {2:S}", Energy, Virtue, Player);
		}

		/// <summary>
		/// Copies attributes, age, portrait and role from a court character, overwriting what was
		/// rolled at creation. Roles other than faction leader or heir clear both flags.
		/// </summary>
		public void SetCourtCharacter(CourtCharacter cc)
		{
			CourtCharacter = cc;
			Energy = cc.Energy;
			Virtue = cc.Virtue;
			Authority = cc.Authority;
			AgeInTurns = cc.AgeInTurns;
			PortraitIndex = cc.PortraitIndex;

			PortraitSet = cc.PortraitSet;
			PortraitType = cc.PortraitType;

			IsFactionLeader = cc.Role == CourtCharacter.CharacterRole.FactionLeader;
			IsFactionHeir = cc.Role == CourtCharacter.CharacterRole.FactionHeir;
		}
		#region Static Promotion/Relegation Methods for Managing Head of Household

		public static Leader GetFactionLeader(Player p)
		{
			return Leaders.Find(x => x.Player == p && x.IsFactionLeader);
		}

		public static Leader GetFactionHeir(Player p)
		{
			return Leaders.Find(x => x.Player == p && x.IsFactionHeir);
		}

		#endregion

		/// <summary>
		/// Ages every leader of a non-frozen player by one turn, then rolls old-age death. Odds out
		/// of 1000 are 1000 divided by the average turns beyond the minimum age; for example 50
		/// gives 20, so a draw below 20 kills the leader. A result of zero or less gives odds 0 and
		/// nobody dies of age.
		/// </summary>
		public static void StartNewTurn()
		{
			foreach (Leader l in Leaders)
			{
				if (l.Player.StateFrozen)
					continue;

				l.AgeInTurns++;

			}

			int turnsBeyondMin = CharacterHelper.GetAvergaeTurnsBeyongMinToDie();
			int odds = turnsBeyondMin > 0 ? 1000 / turnsBeyondMin : 0;

			List<Leader> dead = new List<Leader>();
			foreach (Leader l in Leaders)
			{
				if (l.Player.StateFrozen)
					continue;

				if (l.IsFactionLeader && l.Player.Capabilities.Has(CapabilityType.LeaderInvulnerable))
					continue;//No age cap for leaders of invulnerable factions

				if (l.GetAgeInYears() >= GeneralRules.LeaderMinAgeToDie)
				{
					int rand = GameController.GameRandom.Range(1000);
					if (rand < odds)
						dead.Add(l);
				}
			}
			// Deaths are applied after the scan because DiesOfOldAge removes the leader from
			// Leaders.
			foreach (Leader l in dead)
				l.DiesOfOldAge();

			CheckAgingAttributeChanges();//Leaders of faction only
		}

		public static void PrepareForOrderExecution()
		{
			RecentlyDead.Clear();
		}


		/// <summary>
		/// Factionleader or highest ranked leader
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public static Leader GetHighestRankedLeader(Player p)
		{
			Leader heaighestRanked = null;
			foreach (Leader l in Leaders)
			{
				if (l.Player != p)
					continue;
				if (l.IsFactionLeader)
					return l;
				if (heaighestRanked == null)
					heaighestRanked = l;
				else
				{
					if (l.Outranks(heaighestRanked))
						heaighestRanked = l;
				}
			}

			return heaighestRanked;
		}
		#region Per-player iterator

		public static IEnumerable<Leader> OfPlayer(Player p)
		{
			foreach (Leader ld in Leaders)
			{
				if (ld.Player == p)
					yield return ld;
			}
		}

		#endregion


		#region Static Promotion/Relegation Methods for Managing Head of Household

		/// <summary>
		/// Clears the previous heir, if different, so the player keeps at most one heir, and
		/// refreshes both avatars so the portraits change.
		/// </summary>
		public static void SetNewHeir(Leader newHeir)
		{
			Leader current = GetFactionHeir(newHeir.Player);
			if (current != null && current != newHeir)
			{
				current.IsFactionHeir = false;
				current.UpdateStackAvatar();
			}

			newHeir.IsFactionHeir = true;
			newHeir.UpdateStackAvatar();
		}

		/// <summary>
		/// Same as SetNewHeir but for the faction leader flag.
		/// </summary>
		public static void SetNewLeader(Leader newLeader)
		{
			Leader current = GetFactionLeader(newLeader.Player);
			if (current != null && current != newLeader)
			{
				current.IsFactionLeader = false;
				current.UpdateStackAvatar();
			}

			newLeader.IsFactionLeader = true;
			newLeader.UpdateStackAvatar();
		}

		public static void SetNoHeir(Player p)
		{
			Leader current = GetFactionHeir(p);
			if (current != null)
			{
				current.IsFactionHeir = false;
				current.UpdateStackAvatar();
			}
		}

		public static void SetNoLeader(Player p)
		{
			Leader current = GetFactionLeader(p);
			if (current != null)
			{
				current.IsFactionLeader = false;
				current.UpdateStackAvatar();
			}
		}

		#endregion

		public static Age GetPortraitAge(int ageInYears)
		{
			if (ageInYears < 30)
				return Age.Young;

			if (ageInYears < 50)
				return Age.Mid;

			return Age.Old;
		}

		/// <summary>
		/// With WeeksPerTurn at 0, two turns make a year. Otherwise the result uses integer
		/// division: at 4 weeks per turn, 208 turns give 208*4/52 = 16 years.
		/// </summary>
		public static int AgeInTurnsToAgeInYears(int ageInTunrs)
		{
			if (GameData.Current.WeeksPerTurn == 0)
				return ageInTunrs / 2;
			else
				return ageInTunrs * GameData.Current.WeeksPerTurn / 52;
		}

		/// <summary>
		/// Inverse of AgeInTurnsToAgeInYears: at 4 weeks per turn, 16 years give 16*52/4 = 208
		/// turns. Truncation can make a round trip lose a turn when 52 is not a multiple of
		/// WeeksPerTurn.
		/// </summary>
		public static int AgeInYearsToAgeInTurns(int ageInYears)
		{
			if (GameData.Current.WeeksPerTurn == 0)
				return ageInYears * 2;
			else
				return ageInYears * 52 / GameData.Current.WeeksPerTurn;
		}

		/// <summary>
		/// A WeeksPerTurn of 0 gives 26, which matches the two-turns-a-year rule in the conversions
		/// above.
		/// </summary>
		public static int GetWeeksPerTurn()
		{
			if (GameData.Current.WeeksPerTurn == 0)
				return 26;
			else
				return GameData.Current.WeeksPerTurn;
		}

		/// <summary>
		/// Returns the closest leader of the player by Square distance, with ties going to the
		/// leader that outranks the current pick, or null if the player has no leaders.
		/// </summary>
		public static Leader GetNearestLeader(Player p, SPos pos)
		{
			Leader nearest = null;
			int d = Int32.MaxValue;
			foreach (Leader l in Leader.OfPlayer(p))
			{
				int dist = l.Square.Distance(pos);
				if (dist < d)
				{
					d = dist;
					nearest = l;
				}
				else if (dist == d && l.Outranks(nearest))//rare
				{
					d = dist;
					nearest = l;
				}
			}

			return nearest;
		}

		#region Static Serialization Methods

		/// <summary>
		/// Only logs errors: a bodyguard owned by another player, a stack owned by another player,
		/// or a bodyguard that is neither in a stack nor embarked. Nothing is changed.
		/// </summary>
		public static void LeaderIntegretyCheck()
		{
			foreach (Leader l in Leaders)
			{
				Player p = l.Player;

				//Is bodyguard unit really in same player as leader
				if (l.BodyguardUnit.OwningPlayer != p)
					MyDebug.Error("Units", "Leader in unit of another player " + l + " " + l.BodyguardUnit);
				//Logical error?
				else if (l.BodyguardUnit.Stack != null && l.BodyguardUnit.Stack.Player != p)
					MyDebug.Error("Units", "Leader in stack of another player " + l + " " + l.BodyguardUnit.Stack);

				//Check for bodyguard neither in a stack nor embarked
				if (l.BodyguardUnit.Stack == null && l.BodyguardUnit.EmbarkedOnUnitID == -1)
					MyDebug.Error("Units", "Leader with unattached bodyguard unit");

			}
		}

		/// <summary>
		/// Saved and restored with the game so that IDs stay unique after loading.
		/// </summary>
		private static int nextID = 1;

		/// <summary>
		/// Stores the live lists themselves in the saved game, after the integrity check has logged
		/// any errors.
		/// </summary>
		public static void SaveGame(SavedGame sg)
		{
			LeaderIntegretyCheck();

			sg.LeadersNextID = Leader.nextID;
			sg.Leaders = Leader.Leaders;
			sg.DeadLeaders = Leader.RecentlyDead;
		}

		/// <summary>
		/// Player, bodyguard and court character are not serialized, so they are rebuilt from the
		/// stored index and IDs. Any leader whose bodyguard cannot be found is dropped from Leaders.
		/// </summary>
		public static bool LoadGame(SavedGame sg)
		{
			Leader.nextID = sg.LeadersNextID;
			Leader.Leaders = sg.Leaders;
			Leader.RecentlyDead = sg.DeadLeaders;

			foreach (Leader l in Leaders)
			{
				// Sets the backing field directly. _playerIndex already holds the stored value, so
				// the setter is not needed here.
				l._Player = sg.Players[l._playerIndex];

				GameUnit gu = StackHelper.FindUnitByID(l.Player, l._bgUnitID, true);
				if (gu != null)
				{
					l.BodyguardUnit = gu;
				}
				// and so is the court character, from its saved ID
				if (l.courtCharacterID > 0 && sg.CourtCharacters != null)
					l._courtCharacter = sg.CourtCharacters.Find(x => x.UniqueID == l.courtCharacterID);

			}

			// Must run after the loop, because removing from Leaders inside the foreach would
			// throw.
			Leaders.RemoveAll(x => x.BodyguardUnit == null);

			if (RecentlyDead == null)
				RecentlyDead = new List<Leader>();

			return true;
		}

		#endregion

		/// <summary>
		/// Each non-frozen leader gets at most one change per turn. Young leaders may gain Energy.
		/// Older leaders try in turn: gain Virtue, else trade one Energy for one Virtue, else, if
		/// Old, lose Energy. Each step uses a fresh draw and respects the 0 and MAX caps.
		/// </summary>
		private static void CheckAgingAttributeChanges()
		{
			foreach (Leader l in Leaders)
			{
				if (l.Player.StateFrozen)
					continue;

				Age a = l.GetAge();

				if (a == Age.Young)
				{
					float rand = GameController.GameRandom.NextFloat();
					if (rand < GeneralRules.LeaderYouthfulEnergyChance && l.Energy < MAX_ENERGY)
					{
						l.Energy++;
						l.UpdateStackAvatar();

						if (l.Player.IsHuman)
						{
							l.Player.AddMessage(new LeaderMessageGoodNews(l, "LDR Qi Increase", "LDR Youthful Energy"));
						}
					}
				}
				else
				{
					float rand = GameController.GameRandom.NextFloat();
					if (rand < GeneralRules.LeaderMatureWisdomChance && l.Virtue < MAX_VIRTUE)
					{
						l.Virtue++;
						l.UpdateStackAvatar();

						if (l.Player.IsHuman)
						{
							l.Player.AddMessage(new LeaderMessageGoodNews(l, "LDR Ren Increase", "LDR Mature Wisdom"));
						}
					}
					else
					{
						rand = GameController.GameRandom.NextFloat();
						if (rand < GeneralRules.LeaderNoLongerYoungChance && l.Virtue < MAX_VIRTUE && l.Energy > 0)
						{
							l.Energy--;
							l.Virtue++;
							l.UpdateStackAvatar();

							if (l.Player.IsHuman)
							{
								l.Player.AddMessage(new LeaderMessageGoodNews(l, "LDR Attribute Change", "LDR No Longer Young"));
							}
						}
						else if (a ==Age.Old)
						{
							rand = GameController.GameRandom.NextFloat();
							if (rand < GeneralRules.LeaderOldAgeDeclineChance && l.Energy > 0)
							{
								l.Energy--;
								l.UpdateStackAvatar();

								if (l.Player.IsHuman)
								{
									l.Player.AddMessage(new LeaderMessageBadNews(l, "LDR Qi Decrease", "LDR Old Age Decline"));
								}
							}
						}
					}
				}
			}
		}

		#region Creation Attribute Randomisation

		/// <summary>
		/// None gives zero in both. FullRangeRandom draws from GameRandom.Range(0, MAX). The other
		/// profiles pick from their pools, with NewCharacter using the general new-leader pools.
		/// The player's capability bonuses are then added and the results capped at MAX_ENERGY and
		/// MAX_VIRTUE.
		/// </summary>
		private static void SetAttributes(Leader newLeader, Player player, NewLeaderAbilities abilities)
		{
			if (abilities == NewLeaderAbilities.None)
			{
				newLeader.Energy = 0;
				newLeader.Virtue = 0;
			}
			else
			{
				int energy=0, virtue=0;
				

				if (abilities == NewLeaderAbilities.FullRangeRandom)
				{
					//Full range random
					energy = GameController.GameRandom.Range(0, MAX_ENERGY);
					virtue = GameController.GameRandom.Range(0, MAX_VIRTUE);
				}
				else
				{
					int[] energyLookup, virtueLookup;

					if (abilities == NewLeaderAbilities.General)
					{
						energyLookup = newGeneralEnergyValues;
						virtueLookup = newGeneralVirtueValues;
					}
					else if (abilities == NewLeaderAbilities.Administrator)
					{
						energyLookup = newAdminEnergyValues;
						virtueLookup = newAdminVirtueValues;
					}
					else
					{
						energyLookup = newLeaderEnergyValues;
						virtueLookup = newLeaderVirtueValues;
					}

					energy = energyLookup[GameController.GameRandom.Range(0, energyLookup.Length - 1)];
					virtue = virtueLookup[GameController.GameRandom.Range(0, virtueLookup.Length - 1)];
				}

				//Get a nation bonus if such there be
				energy += player.Capabilities.Level(CapabilityType.NewLeaderEnergy);
				Utils.ClampMax(ref energy, MAX_ENERGY);

				virtue += player.Capabilities.Level(CapabilityType.NewLeaderVirtue);
				Utils.ClampMax(ref virtue, MAX_VIRTUE);

				newLeader.Energy = energy;
				newLeader.Virtue = virtue;
			}

		}
		#endregion

	}
}
