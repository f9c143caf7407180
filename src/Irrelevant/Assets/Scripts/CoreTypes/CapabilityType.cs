/*
 * Defines the fixed catalogue of capability kinds that buildings, units and players can carry,
 * each with an ID string, a suitability mask, a level limit, a cumulative flag and a per-level
 * description flag. Every constructor call appends the new instance to a static registry and takes
 * its position there as Index, so the static constructor, which builds all the named instances in
 * sequence, fixes both the registry contents and each Index. StringToType and FindFromID search
 * that registry by ID and return null when nothing matches, the same value as None. CapabilityList
 * reads Suitability, Cumulative and MaxLevel when it loads and merges levels.
 */
using System;
using System.Collections.Generic;

using Cydato;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	/// <summary>
	/// A single type of thing a building can give you.
	/// </summary>
	[Serializable]
	public class CapabilityType : SerializeByID
	{
		/// <summary>
		/// These are bit flags combined with | in the registrations below. A capability is accepted
		/// for a target when its mask and the target flag share a bit, as in AddCapability's test
		/// of ct.Suitability &amp; suitableFor against 0.
		/// </summary>
		public enum SuitableFor
		{
			/// <summary>
			/// None shares no bit with any mask, so a capability with this suitability is rejected
			/// for every target, and passing None as the target rejects every capability.
			/// </summary>
			None				= 0,
			Unit				= 0x000001,
			Building			= 0x000002,
			Player				= 0x000004,
			/// <summary>
			/// int.MaxValue sets all 31 low bits, so Any overlaps Unit, Building, Player and any
			/// other positive flag; for example, (Building | Player) &amp; Any gives 6.
			/// </summary>
			Any					= int.MaxValue,
		};

		/// <summary>
		/// No capability: a null that readers test for.
		/// </summary>
		public static readonly CapabilityType None = null;
		public static CapabilityType RoofTiles;
		public static CapabilityType WallConstruction;
		public static CapabilityType RoadBuilding;
		public static CapabilityType CityMinRange;
		public static CapabilityType CityMaxRange;
		public static CapabilityType FoundSettlement;
		public static CapabilityType MaxPopulation;
		public static CapabilityType TravellingHorde;
		public static CapabilityType MineIncome;

		public	static	CapabilityType		PeasantHappiness, NobleHappiness, PeasantUnrest, NobleUnrest,
											SuppressPeasants, SuppressNobles, TradeDistance, WaterTradeDistance,
											TradeLevel, OnwardTrade, IncreaseTax, CultureVP,	StoreFood,
											Armorer, DisasterMedicalCare;

		public static	CapabilityType 		BoostThought, BoostKnowledge, BoostCraft, BoostPower,	ReduceThought,
											ReduceKnowledge,  ReduceCraft, ReducePower, BoostMilitary, ReduceMilitary,
											BoostEconomy, ReduceEconomy, BoostCulture, ReduceCulture,
											BoostAgriculture, ReduceAgriculture, BoostNaval, ReduceNaval;

		public static	CapabilityType 		Primitive, Authority, Culture, NewLeaderVirtue, NewLeaderEnergy,
											CombatAdvantage, CombatDisadvantage, AgriculturalProduction, BattleHealing,
											IncreaseTrade, RecoveryRate, IncreaseShipHP, DecreasedWallCost,
											TerrorTactics, CaptureTech, LeaderInvulnerable, DynasticFaction,
											MoralePenalty, MoraleBonus, LootingBonus, ReducedNobleRecruitment,
											AcceptsBandits, AcceptsPeasantRebels, FriendlyToRebels,
											IncreaseScholarVirtue, IncreaseScholarEnergy,
											IncreaseGeneralVirtue, IncreaseGeneralEnergy, PlayerWinsByCulture;

		// combat skills
		public	static	CapabilityType	CrossbowSkill, BowSkill, SwordSkill, CavalrySkill, InfantrySkill,
										ChariotSkill, NavalSkill, ForestCombatSkill, PoorHorses, MeleeAttack,
										MeleeDefense, CharacterArmor, AttackAdvantageIfCharging, DefenseAdvantageIfDefending;

		public static	CapabilityType 	Agriculture, Pastoralism, Nomadism, SilkTradeValue, CeramicsTradeValue,
										IronTradeValue, BronzeTradeValue, IncreaseInternalTrade,
										Seafaring, Oceanfaring, SurrenderCheck, TerrifyingWeapon, TerrifyingProjectiles,
										ScoutingRange, PuppetEmperor, ImperialJadeSeal, PlagueProtection;

		/// <summary>
		/// This is the registry of every instance in construction order, filled by the constructor;
		/// 100 is only the initial capacity, not a limit. Its initializer runs before the static
		/// constructor body, so the list already exists when the first registration appends to it.
		/// </summary>
		static private List< CapabilityType > _types = new List< CapabilityType >( 100 );

		/// <summary>
		/// This is the position in _types at construction, so RoofTiles, registered first, gets 0
		/// and each later type gets the next number; moving a registration line shifts every Index
		/// after it.
		/// </summary>
		public int Index { get; private set; }

		private SuitableFor _suitability;
		private int _maxLevel;

		public SuitableFor Suitability		{ get{ return _suitability; } }
		/// <summary>
		/// True when the Unit bit is set in the mask, matching the two SuitableFor properties
		/// below.
		/// </summary>
		public bool Unit					{ get{ return (_suitability & SuitableFor.Unit) != 0; } }
		public bool SuitableForBuilding		{ get{ return (_suitability & SuitableFor.Building) != 0; } }
		public bool SuitableForPlayer		{ get{ return (_suitability & SuitableFor.Player) != 0; } }
		/// <summary>
		/// This is the limit that CapabilityList.Add passes to ClampMax after summing the levels of
		/// a cumulative type; int.MaxValue leaves no limit below the int range.
		/// </summary>
		public int MaxLevel					{ get{ return _maxLevel; } }
		/// <summary>
		/// Set only through constructor arguments; among the registrations below, it is true only
		/// for Wall Construction, Armorer, Dynastic Faction and Surrender Check.
		/// </summary>
		public bool PerLevelDescription		{ get; private set; }

		/// <summary>
		/// All available capability types.
		/// </summary>
		static public List< CapabilityType > Types
		{
			// Returns the registry itself, not a copy, so a caller that adds or removes entries
			// changes what StringToType and FindFromID can find.
			get{ return _types; }
		}

		/// <summary>
		/// Both short overloads register a non-cumulative type, so CapabilityList.Add keeps the
		/// higher of two levels instead of summing them.
		/// </summary>
		public CapabilityType( String name, SuitableFor suitability, int maxLevel ) : this( name, false, suitability, maxLevel, false ) {}

		public CapabilityType( String name, SuitableFor suitability, int maxLevel, bool perLevelDesc ) : this( name, false, suitability, maxLevel, perLevelDesc ) {}

		/// <summary>
		/// Every call registers the instance, whether from the static constructor or elsewhere. A
		/// second instance with an existing ID is also appended, and ID lookups return whichever
		/// one was registered first.
		/// </summary>
		public CapabilityType( String name, bool cumulative, SuitableFor suitability, int maxLevel, bool perLevelDesc=false )
		{
			ID = name;
			_suitability = suitability;
			_maxLevel = maxLevel;
			Cumulative = cumulative;
			PerLevelDescription = perLevelDesc;
			// This is read before the Add below, so Index equals the instance's position in
			// _types.
			Index = _types.Count;
			// Registration makes the instance visible through StringToType, FindFromID and Types
			// right away.
			_types.Add( this );
		}

		/// <summary>
		/// Runs once, before the type is first used, and builds every named instance in the order
		/// written; each statement both sets its static field and appends to _types.
		/// </summary>
		static CapabilityType()
		{
			// This hands SerializeByID the type, the name CapabilityType and StringToType as the
			// function from an ID string to an instance, and it runs before any registration.
			SerializeByID.SetSerializtionData( typeof( CapabilityType ), "CapabilityType", StringToType );


			// BUILDING

			CapabilityType.RoofTiles			= new CapabilityType( "Roof Tiles", SuitableFor.Player, 1 );
			// The overload with a trailing true marks per-level descriptions while keeping the
			// type non-cumulative.
			CapabilityType.WallConstruction		= new CapabilityType( "Wall Construction", SuitableFor.Player, 1, true );
			CapabilityType.RoadBuilding			= new CapabilityType( "Road Building", SuitableFor.Player, 1 );
			// This building type has a limit of 10 and is non-cumulative, so merging levels 4 and
			// 7 gives 7, not 11.
			CapabilityType.CityMinRange			= new CapabilityType( "City Min Territory", SuitableFor.Building, 10 );
			CapabilityType.CityMaxRange			= new CapabilityType( "City Max Improvement Distance", SuitableFor.Building, 10 );
			CapabilityType.FoundSettlement		= new CapabilityType( "Found Settlement", SuitableFor.Unit, 1 );
			// Non-cumulative with int.MaxValue, so when two population levels merge, the higher
			// one stands.
			CapabilityType.MaxPopulation		= new CapabilityType( "Max Population", SuitableFor.Building, int.MaxValue );
			CapabilityType.TravellingHorde		= new CapabilityType( "Travelling Horde", SuitableFor.Unit, 1 );
			// This is the first cumulative registration, so merged levels add: 3 and 5 give 8,
			// with int.MaxValue as the limit.
			CapabilityType.MineIncome			= new CapabilityType( "Mine Income", true, SuitableFor.Building, int.MaxValue );

			// The mask Building | Player is 6, so AddCapability accepts these for either target
			// but rejects them for Unit, since 6 & 1 is 0.
			CapabilityType.PeasantHappiness		= new CapabilityType( "Peasant Happiness", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.NobleHappiness		= new CapabilityType( "Noble Happiness", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.PeasantUnrest		= new CapabilityType( "Peasant Unrest", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.NobleUnrest			= new CapabilityType( "Noble Unrest", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.SuppressPeasants		= new CapabilityType( "Suppress Peasants", true, SuitableFor.Building, int.MaxValue );
			CapabilityType.SuppressNobles		= new CapabilityType( "Suppress Nobles", true, SuitableFor.Building, int.MaxValue );
			// Non-cumulative with no limit below int.MaxValue, so the highest merged distance
			// wins.
			CapabilityType.TradeDistance		= new CapabilityType( "Trade Distance", SuitableFor.Building, int.MaxValue );
			CapabilityType.WaterTradeDistance	= new CapabilityType( "Water Trade Distance", SuitableFor.Building, int.MaxValue );
			CapabilityType.TradeLevel			= new CapabilityType( "Trade Level", SuitableFor.Building, int.MaxValue );
			CapabilityType.OnwardTrade			= new CapabilityType( "Onward Trade", SuitableFor.Building, 1 );
			CapabilityType.IncreaseTax			= new CapabilityType( "Increase Tax", true, SuitableFor.Building, int.MaxValue );
			CapabilityType.CultureVP			= new CapabilityType( "Culture VP", true, SuitableFor.Building, int.MaxValue );
			CapabilityType.StoreFood			= new CapabilityType( "Store Food", true, SuitableFor.Building, int.MaxValue );
			// Non-cumulative with a limit of 3 and per-level descriptions, so merging levels 1 and
			// 2 keeps 2.
			CapabilityType.Armorer				= new CapabilityType( "Armorer", false, SuitableFor.Building, 3, true );
			// Cumulative with a limit of 100, so merging 60 and 70 sums to 130 before
			// CapabilityList.Add applies ClampMax with this 100.
			CapabilityType.DisasterMedicalCare	= new CapabilityType( "Disaster Medical Care", true, CapabilityType.SuitableFor.Building, 100 );

			// These are registered in the order Thought, Craft, Power, Knowledge, which differs
			// from the field declarations, so Index follows this sequence rather than the
			// declaration list.
			CapabilityType.BoostThought			= new CapabilityType( "Boost Thought", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.BoostCraft			= new CapabilityType( "Boost Craft", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.BoostPower			= new CapabilityType( "Boost Power", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.BoostKnowledge		= new CapabilityType( "Boost Knowledge", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceThought		= new CapabilityType( "Reduce Thought", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceCraft			= new CapabilityType( "Reduce Craft", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReducePower			= new CapabilityType( "Reduce Power", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceKnowledge		= new CapabilityType( "Reduce Knowledge", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );

			CapabilityType.BoostMilitary		= new CapabilityType( "Boost Military", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceMilitary		= new CapabilityType( "Reduce Military", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.BoostEconomy			= new CapabilityType( "Boost Economy", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceEconomy		= new CapabilityType( "Reduce Economy", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.BoostCulture			= new CapabilityType( "Boost Culture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceCulture		= new CapabilityType( "Reduce Culture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.BoostAgriculture		= new CapabilityType( "Boost Agriculture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceAgriculture	= new CapabilityType( "Reduce Agriculture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.BoostNaval			= new CapabilityType( "Boost Naval", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );
			CapabilityType.ReduceNaval			= new CapabilityType( "Reduce Naval", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue );

			// PLAYER CAPABILITIES

			CapabilityType.Primitive = new CapabilityType("Primitive", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.Authority = new CapabilityType("Authority", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.Culture = new CapabilityType("Culture", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.NewLeaderVirtue = new CapabilityType("NewLeaderVirtue", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.NewLeaderEnergy = new CapabilityType("NewLeaderEnergy", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.CombatAdvantage = new CapabilityType("CombatAdvantage", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.CombatDisadvantage = new CapabilityType("CombatDisadvantage", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.AgriculturalProduction = new CapabilityType("AgriculturalProduction", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.BattleHealing = new CapabilityType("Battle Healing", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.IncreaseTrade = new CapabilityType("Increase Trade", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.RecoveryRate = new CapabilityType("Recovery Rate", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.IncreaseShipHP = new CapabilityType("Increase Ship HP", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.DecreasedWallCost = new CapabilityType("Decreased Wall Cost", true, SuitableFor.Player, int.MaxValue);
			// Cumulative with a limit of 1, so adding two level-1 entries sums to 2 before
			// ClampMax is applied with 1.
			CapabilityType.TerrorTactics = new CapabilityType("Terror Tactics", true, SuitableFor.Player, 1);
			CapabilityType.CaptureTech = new CapabilityType("Capture Tech", true, SuitableFor.Player, 100);
			// Non-cumulative with a limit of 1, so merges keep the higher level.
			CapabilityType.LeaderInvulnerable = new CapabilityType("Leader Invulnerable", false, SuitableFor.Player, 1);
			// Non-cumulative, with a limit of 4 and per-level descriptions, so merging levels 2
			// and 3 keeps 3.
			CapabilityType.DynasticFaction = new CapabilityType("Dynastic Faction", false, SuitableFor.Player, 4, true);
			CapabilityType.MoralePenalty = new CapabilityType("Morale Penalty", true, SuitableFor.Player, 99);
			CapabilityType.MoraleBonus = new CapabilityType("Morale Bonus", true, SuitableFor.Player, 99);
			CapabilityType.LootingBonus = new CapabilityType("Looting Bonus", true, SuitableFor.Player, 999);
			CapabilityType.ReducedNobleRecruitment  = new CapabilityType("Reduced Noble Recruitment", true, SuitableFor.Player, 100);
			// Non-cumulative with a limit of 999, as is Accepts Peasant Rebels below.
			CapabilityType.AcceptsBandits = new CapabilityType("Accepts Bandits", false, SuitableFor.Player, 999);
			CapabilityType.AcceptsPeasantRebels = new CapabilityType("Accepts Peasant Rebels", false, SuitableFor.Player, 999);
			CapabilityType.FriendlyToRebels = new CapabilityType("Friendly To Rebels", false, SuitableFor.Player, 1);
			CapabilityType.IncreaseScholarVirtue = new CapabilityType("Increase Scholar Virtue", true, SuitableFor.Player, 99);
			CapabilityType.IncreaseScholarEnergy = new CapabilityType("Increase Scholar Energy", true, SuitableFor.Player, 99);
			CapabilityType.IncreaseGeneralVirtue = new CapabilityType("Increase General Virtue", true, SuitableFor.Player, 99);
			CapabilityType.IncreaseGeneralEnergy = new CapabilityType("Increase General Energy", true, SuitableFor.Player, 99);
			CapabilityType.PlayerWinsByCulture = new CapabilityType("Player Wins By Culture", false, SuitableFor.Player, 1);

			// COMBAT SKILLS

			CapabilityType.CrossbowSkill = new CapabilityType("Crossbow Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.BowSkill = new CapabilityType("Bow Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.SwordSkill = new CapabilityType("Sword Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.CavalrySkill = new CapabilityType("Cavalry Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.InfantrySkill = new CapabilityType("Infantry Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.ChariotSkill = new CapabilityType("Chariot Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.NavalSkill = new CapabilityType("Naval Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.ForestCombatSkill = new CapabilityType("Forest Combat Skill", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.PoorHorses = new CapabilityType("Poor Horses", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.MeleeAttack = new CapabilityType("Melee Attack", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.MeleeDefense = new CapabilityType("Melee Defense", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.CharacterArmor = new CapabilityType("Character Armor", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.AttackAdvantageIfCharging = new CapabilityType("AttackAdvantageIfCharging", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.DefenseAdvantageIfDefending = new CapabilityType("DefenseAdvantageIfDefending", true, SuitableFor.Player, int.MaxValue);

			// PROPERTIES

			CapabilityType.Agriculture = new CapabilityType("Agriculture", true, SuitableFor.Player, 1);
			CapabilityType.Pastoralism = new CapabilityType("Pastoralism", true, SuitableFor.Player, 1);
			CapabilityType.Nomadism = new CapabilityType("Nomadism", true, SuitableFor.Player, 1);
			CapabilityType.SilkTradeValue = new CapabilityType("SilkTradeValue", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.CeramicsTradeValue = new CapabilityType("CeramicsTradeValue", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.IronTradeValue = new CapabilityType("IronTradeValue", true, SuitableFor.Player, int.MaxValue);
			CapabilityType.BronzeTradeValue = new CapabilityType("BronzeTradeValue", true, SuitableFor.Player, int.MaxValue);
			// This is registered among the player properties, but Building is its only
			// suitability, so AddCapability accepts it only where Building is the target.
			CapabilityType.IncreaseInternalTrade = new CapabilityType("Increase Internal Trade", true, SuitableFor.Building, int.MaxValue);
			// Non-cumulative with a limit of 1, like Oceanfaring below.
			CapabilityType.Seafaring = new CapabilityType("Seafaring", false, SuitableFor.Player, 1);
			CapabilityType.Oceanfaring = new CapabilityType("Oceanfaring", false, SuitableFor.Player, 1);

			// UNIT CAPABILITIES

			CapabilityType.SurrenderCheck = new CapabilityType("Surrender Check", false, SuitableFor.Unit, 2, true);
			// The explicit false equals the perLevelDesc default, so these two are cumulative unit
			// types with a limit of 99.
			CapabilityType.TerrifyingWeapon = new CapabilityType("Terrifying Weapon", true, SuitableFor.Unit, 99, false);
			CapabilityType.TerrifyingProjectiles = new CapabilityType("Terrifying Projectiles", true, SuitableFor.Unit, 99, false);
			// Non-cumulative, so merging scouting ranges of 3 and 5 keeps 5.
			CapabilityType.ScoutingRange = new CapabilityType("Scouting Range", false, SuitableFor.Unit, 99, false);
			// Its suitability is Player although it is registered after the unit types;
			// AddCapability checks the mask, not where a line sits.
			CapabilityType.PuppetEmperor = new CapabilityType("Puppet Emperor", false, SuitableFor.Player, int.MaxValue, false);

			CapabilityType.ImperialJadeSeal = new CapabilityType("Imperial Jade Seal", false, SuitableFor.Player, int.MaxValue);
			CapabilityType.PlagueProtection = new CapabilityType("Plague Protection", true, SuitableFor.Player, int.MaxValue);
		}

		/// <summary>
		/// Searches linearly, comparing each registered ID with s, and returns the first match or
		/// null; AddCapability reports null as an unknown reference. IDs differ in spacing, as with
		/// "Battle Healing" and "NewLeaderVirtue", so data must spell the ID exactly as registered.
		/// </summary>
		public static CapabilityType StringToType( String s )
		{
			foreach( var ct in _types )
				if( ct.ID == s )
					return ct;
			return null;
		}

		/// <summary>
		/// Gives the same result as StringToType by running List.Find over Types: the first
		/// instance whose ID matches, or null.
		/// </summary>
		public static CapabilityType FindFromID( String s )
		{
			return CapabilityType.Types.Find( x => x.ID == s );
		}

		/// <summary>
		/// Returns the registered ID, for example "Roof Tiles".
		/// </summary>
		public override string ToString()
		{
			return ID;
		}

		/// <summary>
		/// Set only in the constructor, this decides whether CapabilityList.Add sums levels or
		/// keeps the higher one, and whether GetImprovementsOn reports the difference or the full
		/// level.
		/// </summary>
		public bool Cumulative { get; private set; }
	}
}
