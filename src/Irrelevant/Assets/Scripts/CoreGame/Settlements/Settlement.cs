/*
 * Models one settlement on the hex map and keeps the static registries of all settlements. A
 * settlement owns its facilities, its slot table, five build queues, and its territory,
 * population, trade and unrest managers. Adding, upgrading, damaging, repairing or removing a
 * facility rebuilds the capability list and then tells only the managers that the building type's
 * capabilities touch. The constructor places the settlement on the maps and lookup tables, and
 * Destroy undoes that. StartTurnUpdateForAll runs the per-turn work for every settlement. LoadGame
 * rebuilds the maps, the ID table and the per-player counts from the saved list, and restores
 * player references from stored indices.
 */
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Terrain;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	public class Settlement
	{
		/// <summary>
		/// Every building of the settlement, in settlement slots, on external hexes or virtual
		/// (walls, towers, city level), in the order added; capability rebuilds and income sums
		/// iterate this list.
		/// </summary>
		public readonly List<Facility> Facilities = new List<Facility>();

		/// <summary>
		/// Indices into the level-0 wall proxy list of the description, kept free of duplicates by
		/// SetWallPartDestroyed and cleared whenever the wall level or the description changes.
		/// </summary>
		public readonly List<int> DamagedWallSections = new List<int>();

		public readonly List<SPos> FarmImprovements = new List<SPos>();

		public readonly List<SPos> RoadImprovements = new List<SPos>();

		public readonly List<SPos> ClearanceImprovements = new List<SPos>();

		/// <summary>
		/// Union of the capabilities of all undamaged facilities; RebuiltCapabilityList clears and
		/// refills it, so it must not be edited directly or the next rebuild loses the edit.
		/// </summary>
		public readonly CapabilityList Capabilities = new CapabilityList(40);

		public List<EventEffectRecord> EventEffects = new List<EventEffectRecord>();

		/// <summary>
		/// Key in IDToSettlement and in the control map; the constructor sets it once, and
		/// PlaceOnMap adds it to the dictionary, whose Add throws on a repeated key.
		/// </summary>
		public readonly int UniqueID;

		public SPos Square;

		public readonly int FoundationTurn;

		/// <summary>
		/// Turn on which the settlement was offered; 0 means not offered, and ChangeOwner resets it
		/// to 0.
		/// </summary>
		public int TurnOfferred;

		/// <summary>
		/// Set when another player takes the settlement while the owner keeps it; CheckCaptured
		/// reads it and StartTurnUpdateForAll resets it to null at every turn start.
		/// </summary>
		[NonSerialized]
		public Player CapturedBy;

		public bool IsHordeSettlement;

		private string _name;

		[NonSerialized]
		private Player _founder;

		/// <summary>
		/// Player references are not serialized, so the founder and owner are saved as indices and
		/// OnGameLoaded maps them back through the saved player list.
		/// </summary>
		private int _founderIndex;

		[NonSerialized]
		private Player _owner;

		private int _ownerIndex;

		/// <summary>
		/// The owner as of the last ownership change; ChangeOwnerInExecutionPhase moves Owner to
		/// the capturer without touching this, which lets CheckCaptured tell a capture from a
		/// normal state.
		/// </summary>
		[NonSerialized]
		private Player lastProperOwner;

		/// <summary>
		/// One entry per slot proxy of the current description, null when the slot is free; a
		/// facility's SlotIndex points into this array, and UpgradeSettement reallocates it for the
		/// new description.
		/// </summary>
		public Facility[] SlotUsage;

		public readonly BuildingQueue InternalBuildQueue;

		public readonly BuildingQueue ExternalBuildQueue;

		[NonSerialized]
		private SettlementAvatar _Avatar;

		[NonSerialized]
		private EmbeddedMesh _Base;

		public SettlementCaptureAction CaptureAction;

		/// <summary>
		/// While above zero the settlement cannot construct, improve terrain or recruit, its queues
		/// do not advance and nothing is repaired; it counts down only once a capture action other
		/// than Undecided is chosen.
		/// </summary>
		public int TurmoilTurnsLeft;

		public readonly BuildingQueue FarmImprovementQueue;

		public readonly BuildingQueue RoadImprovementQueue;

		public readonly BuildingQueue ClearanceImprovementQueue;

		public bool HasHadFarmsLooted;

		public bool HadFarmsLootedLastTurn;

		public readonly PopulationManager PopManager;

		public readonly Territory Territory;

		public readonly TradeManager TradeManager;

		public readonly UnrestManager Unrest;

		public TerrorTracker TerrorTracker;

		[NonSerialized]
		private UnitStack _GarrisonStack;

		/// <summary>
		/// All live settlements; StartTurnUpdateForAll iterates a copy because destroying a
		/// settlement removes it from this list.
		/// </summary>
		public static List<Settlement> Settlements = new List<Settlement>();

		public static Dictionary<int, Settlement> IDToSettlement = new Dictionary<int, Settlement>();

		/// <summary>
		/// Every hex covered by a settlement's footprint maps to that settlement, filled by
		/// AddToMap and cleared by RemoveFromMap.
		/// </summary>
		public static SingleOccupationMap<Settlement> Map = new SingleOccupationMap<Settlement>();

		public static SingleOccupationMap<Facility> ExternalBuildingMap = new SingleOccupationMap<Facility>();

		/// <summary>
		/// Marks the hexes just outside each gate of every settlement.
		/// </summary>
		public static PresenceMap OuterGates = new PresenceMap();

		/// <summary>
		/// Count of settlements per player, indexed by player Index; InitSettlementCounts rebuilds
		/// it from the list, and AddToSettlementCount grows it on demand.
		/// </summary>
		private static List<int> settlementCounts;

		/// <summary>
		/// Grows with each construction and is never lowered by destruction; it numbers default
		/// names and the fallback unique ID.
		/// </summary>
		internal static int totalSettlementsCreated = 0;

		public string Name
		{
			get
			{
				return this._name;
			}
			// The avatar is only updated when the name really changes; the constructor sets the
			// name before any avatar exists, so that first assignment touches nothing else.
			set
			{
				if (value != this._name)
				{
					this._name = value;
					if (this.Avatar != null)
					{
						this.Avatar.ChangeName(this._name);
					}
				}
			}
		}

		public Vector3 WorldPos { get; private set; }

		public Vector2 WorldPos2
		{
			get
			{
				return new Vector2(this.WorldPos.x, this.WorldPos.z);
			}
		}

		public Player Founder
		{
			get
			{
				return this._founder;
			}
		}

		public Player Owner
		{
			get
			{
				return this._owner;
			}
			// The new owner is dereferenced for its Index, so assigning null throws; the stored
			// index is what a save keeps.
			set
			{
				this._owner = value;
				this._ownerIndex = this._owner.Index;
			}
		}

		public int PreviousOwnerIndex { get; set; }

		public bool OfferedInMP
		{
			get
			{
				// True on the offer turn and the next one only: offered on turn 10 gives true on
				// turns 10 and 11 (11 - 10 = 1) and false on turn 12; TurnOfferred 0 always gives
				// false.
				return GameController.IsMultiPlayer && this.TurnOfferred != 0 && GameController.CurrentTurn - this.TurnOfferred <= 1;
			}
		}

		public SettlementDescription SettlementDescription { get; private set; }

		public SettlementAvatar Avatar
		{
			get
			{
				return this._Avatar;
			}
			private set
			{
				this._Avatar = value;
			}
		}

		public EmbeddedMesh Base
		{
			get
			{
				return this._Base;
			}
			private set
			{
				this._Base = value;
			}
		}

		public bool HasMoat { get; private set; }

		public int WallLevel { get; private set; }

		public int WallHitPoints { get; private set; }

		public int TowerUpgradeLevel { get; private set; }

		public int WallTechLevel { get; private set; }

		public CapabilityList VisualCapabilities { get; private set; }

		public ArchitecturalStyle Architecture { get; private set; }

		public int NumSlotBuildings { get; private set; }

		public UnitStack GarrisonStack
		{
			get
			{
				return this._GarrisonStack;
			}
			set
			{
				this._GarrisonStack = value;
			}
		}

		public AutoManageSetting AutoManagement { get; set; }

		/// <summary>
		/// The steps run in dependency order: the queues, the garrison, the territory, the
		/// population and the trade managers must exist before PlaceOnMap, which calls the trade
		/// manager. Only then can new outgoing routes be checked. The unrest manager is created
		/// after placement.
		/// </summary>
		public Settlement(SettlementDescription sd, SPos pos, Player founder, ArchitecturalStyle architecture)
		{
			try
			{
				this.SettlementDescription = sd;
				Settlement.totalSettlementsCreated++;
				// Saves from version 2 on take the ID from the founder's item counter. Otherwise
				// the founder index goes in the high 16 bits and the running count in the low
				// bits: founder 3 and count 5 give (3 << 16) + 5 = 196613.
				if (GameData.Current.SaveGameVersion >= 2)
				{
					this.UniqueID = founder.GetUniqueItemID();
				}
				else
				{
					this.UniqueID = (founder.Index << 16) + Settlement.totalSettlementsCreated;
				}
				// Default name is the description's screen name plus the running count, for
				// example count 5 appends " 5".
				this.Name = sd.ScreenName + " " + Settlement.totalSettlementsCreated;
				this._founder = founder;
				this._founderIndex = founder.Index;
				this.Owner = founder;
				this.lastProperOwner = founder;
				this.PreviousOwnerIndex = founder.Index;
				this.FoundationTurn = GameController.CurrentTurn;
				this.VisualCapabilities = new CapabilityList(3);
				this.Architecture = architecture;
				// One slot entry per slot proxy of the description, all initially free.
				this.SlotUsage = new Facility[sd.GetSlotProxies().Count];
				// Internal and external construction queues are built with 8 and the three
				// improvement queues with 0 as the second argument.
				this.InternalBuildQueue = new BuildingQueue(this, 8);
				this.ExternalBuildQueue = new BuildingQueue(this, 8);
				this.FarmImprovementQueue = new BuildingQueue(this, 0);
				this.RoadImprovementQueue = new BuildingQueue(this, 0);
				this.ClearanceImprovementQueue = new BuildingQueue(this, 0);
				this.TerrorTracker = new TerrorTracker();
				// The garrison stack is bound to the founder at this square and to this
				// settlement; ChangeOwner replaces it for a new owner.
				this.GarrisonStack = new UnitStack(founder, pos, this, false);
				this.Territory = new Territory(this);
				this.PopManager = new PopulationManager(this);
				this.TradeManager = new TradeManager(this);
				this.PlaceOnMap(pos);
				this.TradeManager.CheckNewOutgoingRoutes();
				this.Unrest = new UnrestManager(this);
				// Counts the settlement against its founder, who is also the owner at this point.
				Settlement.AddToSettlementCount(founder);
			}
			catch (Exception ex)
			{
				MyDebug.Error("Settlement", string.Concat(new object[] { "Exception throw creating settlement ", this.Name, " at ", this.Square, " ", ex }));
			}
		}

		private Settlement()
		{
		}

		/// <summary>
		/// Base must already exist, because it is made visible before the avatar is built; the
		/// constructor and LoadGame both create it. An existing avatar is only logged and its
		/// reference replaced, so RecreateAvatar destroys the old one first.
		/// </summary>
		public void CreateAvatar()
		{
			if (this.Avatar != null)
			{
				MyDebug.Error("Settlements", "Creating new avatar when previous not null " + this.Name);
			}
			this.Base.SetVisible(true);
			this.Avatar = new SettlementAvatar(this);
			if (this.GarrisonStack == null)
			{
				MyDebug.Error("Settlements", "Settlement has no garrison " + this.ToString());
			}
			else
			{
				// The garrison gets an avatar only if it has none, so calling this again keeps the
				// existing stack avatar.
				if (this.GarrisonStack.Avatar == null)
				{
					this.GarrisonStack.CreateAvatar();
				}
				this.UpdateUnrestDisplay();
			}
		}

		/// <summary>
		/// Only the visual is removed; the settlement stays in all lists and maps.
		/// </summary>
		public void DestroyAvatar()
		{
			if (this.Avatar != null)
			{
				this.Avatar.Destroy(false);
				this.Avatar = null;
			}
		}

		/// <summary>
		/// Undoes registration and world effects: external building avatars are released, the
		/// settlement leaves the lists and maps, its territory loses control, and its trade routes
		/// and resource claims are dropped. Farm improvements are removed from the terrain, and
		/// under-improvement marks in its territory are cleared. The avatar and base mesh are
		/// destroyed, map patches invalidated, and the owner's count lowered.
		/// </summary>
		public void Destroy()
		{
			foreach (Facility facility in this.Facilities)
			{
				if (facility.ExtBuilding != null)
				{
					facility.ExtBuilding.ReleaseAvatar();
				}
			}
			Settlement.RemoveSettlementFromMapAndLists(this);
			// Territory hexes are still listed here; Remove clears them only after this method has
			// used them.
			ControlMap.SetNoControl(this.Territory.hexes);
			this.TradeManager.OnSettlementDestroyed();
			TradeRoute.RemoveDestroyedRoutes();
			MapResourceInstance.ReleaseAllClaims(this);
			foreach (SPos square in this.FarmImprovements)
			{
				GameWorldController.RemoveTerrainImprovements(square, TerrainImprovement.Type.Farm);
			}
			foreach (SPos spos in this.Territory.hexes)
			{
				if (GameWorldController.IsUnderImprovement(spos))
				{
					GameWorldController.MarkHexUnderImprovement(spos, false);
				}
			}
			if (this.Avatar != null)
			{
				this.Avatar.Destroy(false);
				this.Avatar = null;
			}
			if (this.Base != null)
			{
				this.RemoveBase();
			}
			MapPatch.Invalidate(this.Territory.hexes);
			Settlement.ReduceSettlementCount(this.Owner);
		}

		/// <summary>
		/// Destroy lowers the owner's count and this adds it back, so the net count for the owner
		/// is unchanged; the territory list is emptied last because Destroy still reads it.
		/// </summary>
		public void Remove()
		{
			this.Destroy();
			Settlement.AddToSettlementCount(this.Owner);
			this.Territory.ClearAll();
		}

		/// <summary>
		/// The owner's count is lowered only when the horde packed up; either way the settlement
		/// stops being a horde settlement.
		/// </summary>
		public void AssociatedHordeDestroyed(bool packedUp)
		{
			if (packedUp)
			{
				Settlement.ReduceSettlementCount(this.Owner);
			}
			this.IsHordeSettlement = false;
		}

		/// <summary>
		/// The tab glows only for the current player's own settlements that have any noble or
		/// peasant unrest effect; other players' settlements always get the glow turned off.
		/// </summary>
		public void UpdateUnrestDisplay()
		{
			if (this.Avatar != null)
			{
				bool showGlow = false;
				if (this.Owner == GameController.CurrentPlayer && (this.Unrest.AnyNobleEffects() || this.Unrest.AnyPeasantEffects()))
				{
					showGlow = true;
				}
				this.Avatar.SetTabGlow(showGlow);
			}
		}

		/// <summary>
		/// Valid levels run from 0 up to but not including the description's maximum wall level.
		/// Damage is cleared because the sections belong to the old level. The base mesh is rebuilt
		/// only when the flat base spec differs between the old and the new level. Hit points are
		/// recomputed last, after the level is stored.
		/// </summary>
		public void SetWallLevel(int lev)
		{
			MyDebug.Assert(lev >= 0 && lev < SettlementDescription.MaxWallLevels, "Attepting to upgrade settlement to invalid wall level");
			int previousWallLevel = this.WallLevel;
			this.WallLevel = lev;
			this.DamagedWallSections.Clear();
			if (this.Base != null)
			{
				SettlementDescription.BaseSpec flatBase = this.SettlementDescription.GetFlatBase(this.WallLevel);
				if (flatBase != this.SettlementDescription.GetFlatBase(previousWallLevel))
				{
					this.RemoveBase();
					this.CreateBase();
				}
			}
			if (this.Avatar != null)
			{
				this.Avatar.ChangeWall(lev);
			}
			this.SetMinWallHitPoints();
		}

		/// <summary>
		/// Only levels 0 and 1 pass the assertion; the avatar redraws the wall at the current wall
		/// level, and the hit points are recomputed from the new tower level.
		/// </summary>
		public void SetTowerUpgradeLevel(int lev)
		{
			MyDebug.Assert(lev >= 0 && lev < 2, "Attepting to upgrade settlement to invalid tower upgrade level");
			this.TowerUpgradeLevel = lev;
			if (this.Avatar != null)
			{
				this.Avatar.ChangeWall(this.WallLevel);
			}
			this.SetMinWallHitPoints();
		}

		/// <summary>
		/// A repeated value returns at once; otherwise CreateBase removes the old mesh itself and
		/// picks the moat or flat base.
		/// </summary>
		public void SetMoat(bool hasMoat)
		{
			if (this.HasMoat == hasMoat)
			{
				return;
			}
			this.HasMoat = hasMoat;
			this.CreateBase();
		}

		/// <summary>
		/// Same value returns early, so the avatar and hit points are only touched on a real
		/// change.
		/// </summary>
		public void SetWallTechLevel(int lev)
		{
			MyDebug.Assert(lev < 2, "Wall tech level out of range");
			if (this.WallTechLevel == lev)
			{
				return;
			}
			this.WallTechLevel = lev;
			if (this.Avatar != null)
			{
				this.Avatar.ChangeWall(this.WallLevel);
			}
			this.SetMinWallHitPoints();
		}

		/// <summary>
		/// Level 0 removes every RoofTiles entry; any other level adds a new entry without removing
		/// earlier ones. The avatar is rebuilt so that the visual capabilities take effect.
		/// </summary>
		public void SetRoofTiles(int level)
		{
			if (level == 0)
			{
				this.VisualCapabilities.RemoveAll(delegate(Capability x)
				{
					return x.Ability == CapabilityType.RoofTiles;
				});
			}
			else
			{
				this.VisualCapabilities.Add(new Capability(CapabilityType.RoofTiles, level));
			}
			if (this.Avatar != null)
			{
				this.RecreateAvatar();
			}
		}

		/// <summary>
		/// replaceAvatarImmediately swaps the wall piece in the avatar at once; otherwise only the
		/// destruction effects are shown, and EnsureDestroyedPartsShownInAvatar swaps the piece
		/// during the next turn update.
		/// </summary>
		internal void SetWallPartDestroyed(int index, bool replaceAvatarImmediately)
		{
			if (!this.DamagedWallSections.Contains(index))
			{
				this.DamagedWallSections.Add(index);
			}
			if (this.Avatar != null)
			{
				if (replaceAvatarImmediately)
				{
					this.Avatar.SetWallPartDestroyed(index, true);
				}
				else
				{
					this.Avatar.ShowWallPartDestroyedEffects(index, true);
				}
			}
		}

		internal int GetNumWallsDamaged()
		{
			return this.DamagedWallSections.Count;
		}

		/// <summary>
		/// Looks each damaged index up in the level-0 wall proxies and counts those of the
		/// requested piece type; with no damage it returns 0 without reading the proxies.
		/// </summary>
		internal int GetNumWallsDamaged(WallProxy.WallPieceType pieceType)
		{
			if (this.DamagedWallSections.Count == 0)
			{
				return 0;
			}
			int damaged = 0;
			List<ProxyRef> wallProxies = this.SettlementDescription.GetWallProxies(0);
			foreach (int index in this.DamagedWallSections)
			{
				WallProxy wallProxy = (WallProxy)wallProxies[index].Description;
				if (wallProxy.PieceType == pieceType)
				{
					damaged++;
				}
			}
			return damaged;
		}

		/// <summary>
		/// Only the owner may construct, and not while turmoil turns remain.
		/// </summary>
		public bool CanConstruct(Player p)
		{
			if (p != this.Owner)
			{
				return false;
			}
			if (this.TurmoilTurnsLeft > 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Virtual types are handled separately and return null. In-settlement types take a slot,
		/// and only ordinary slot buildings count toward NumSlotBuildings, because palace and
		/// temple slots are outside that limit. External types keep slot index -1 and get no avatar
		/// slot update. The capability rebuild precedes the notification so that the managers read
		/// the new list.
		/// </summary>
		public Facility AddBuilding(BuildingType bt)
		{
			if (bt.IsVirtualBuilding)
			{
				this.AddVirtualBuilding(bt);
				return null;
			}
			int slotIndex = -1;
			if (bt.InSettlement)
			{
				slotIndex = this.GetSlotForBuildingType(bt);
				if (!bt.PalaceSlot && !bt.TempleSlot)
				{
					// The count is raised before the slot is checked, so a failed slot lookup
					// still counts the building.
					this.NumSlotBuildings++;
				}
				MyDebug.Assert(slotIndex != -1, "Game", "Attempting to add temple or palace when no available slot at " + this.Name);
				MyDebug.Assert(this.SlotUsage[slotIndex] == null, "Game", "Slot chosen for new building " + bt.ID + " in use at " + this.Name);
			}
			Facility facility = new Facility(bt, this, this.Owner, slotIndex);
			this.Facilities.Add(facility);
			if (slotIndex != -1)
			{
				this.SlotUsage[slotIndex] = facility;
			}
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(bt);
			if (this.Avatar != null && slotIndex != -1)
			{
				this.Avatar.ChangeSlotBuilding(facility, slotIndex);
			}
			return facility;
		}

		/// <summary>
		/// External facilities use slot -1 and are registered in ExternalBuildingMap at the hex,
		/// which Destroy and DestroyBuilding later release; the avatar is created only when
		/// SettlementHelper finds the hex visible.
		/// </summary>
		public Facility AddExternalBuilding(BuildingType bt, SPos hex)
		{
			Facility facility = new Facility(bt, this, this.Owner, -1);
			this.Facilities.Add(facility);
			ExternalBuilding extBuilding = new ExternalBuilding(facility, hex, 0f);
			facility.ExtBuilding = extBuilding;
			Settlement.ExternalBuildingMap.AddItem(facility, hex);
			SettlementHelper.CreateAvatarIfVisible(extBuilding);
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(bt);
			return facility;
		}

		/// <summary>
		/// Mirrors AddBuilding: the slot is freed and the slot-building count lowered only for
		/// ordinary slot buildings. Capabilities are rebuilt before the managers are told. An
		/// external building releases its avatar and leaves ExternalBuildingMap. Virtual buildings
		/// take their own path, which also resets wall or tower level.
		/// </summary>
		public void DestroyBuilding(Facility fac)
		{
			MyDebug.Assert(fac.Settlement == this, "Game", this.Name + " Attempting to destroy facility " + fac.Type.ID + " in another settlement " + fac.Settlement.Name);
			if (fac.Type.IsVirtualBuilding)
			{
				this.DestroyVirtualBuilding(fac);
				return;
			}
			this.Facilities.Remove(fac);
			if (fac.SlotIndex != -1)
			{
				this.SlotUsage[fac.SlotIndex] = null;
			}
			BuildingType type = fac.Type;
			if (type.InSettlement && !type.PalaceSlot && !type.TempleSlot)
			{
				this.NumSlotBuildings--;
			}
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(type);
			if (this.Avatar != null && fac.SlotIndex != -1)
			{
				this.Avatar.ChangeSlotBuilding(null, fac.SlotIndex);
			}
			if (fac.ExtBuilding != null)
			{
				fac.ExtBuilding.ReleaseAvatar();
				Settlement.ExternalBuildingMap.RemoveItem(fac, fac.ExtBuilding.Square);
			}
		}

		/// <summary>
		/// Damaged facilities are skipped by RebuiltCapabilityList, so damage removes the
		/// building's capabilities until RepairBuilding restores them.
		/// </summary>
		public void DamageBuilding(Facility f)
		{
			f.IsDamaged = true;
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(f.Type);
		}

		public void RepairBuilding(Facility f)
		{
			f.IsDamaged = false;
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(f.Type);
		}

		/// <summary>
		/// Picks the first facility whose type equals bt.UpgradeTo and changes it in place, so the
		/// slot index is kept; the assertion is the only guard, and virtual types go through
		/// UpgradeVirtualBuilding instead.
		/// </summary>
		public void UpgradeBuilding(BuildingType bt)
		{
			Facility toUpgrade = null;
			foreach (Facility facility in this.Facilities)
			{
				if (bt.UpgradeTo == facility.Type)
				{
					toUpgrade = facility;
					break;
				}
			}
			MyDebug.Assert(toUpgrade != null, "Game", "No building to upgrade. Type " + bt.ID + " at " + this.Name);
			if (bt.IsVirtualBuilding)
			{
				this.UpgradeVirtualBuilding(toUpgrade, bt);
				return;
			}
			toUpgrade.UpgradeToType(bt);
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(bt);
			if (this.Avatar != null && toUpgrade.SlotIndex != -1)
			{
				this.Avatar.ChangeSlotBuilding(toUpgrade, toUpgrade.SlotIndex);
			}
		}

		/// <summary>
		/// External variant: the facility must also stand on the given square, which tells apart
		/// several buildings of one type; a miss is logged and nothing changes.
		/// </summary>
		public void UpgradeBuilding(BuildingType bt, SPos upgradedSquare)
		{
			Facility toUpgrade = null;
			foreach (Facility facility in this.Facilities)
			{
				if (bt.UpgradeTo == facility.Type && facility.ExtBuilding != null && facility.ExtBuilding.Square == upgradedSquare)
				{
					toUpgrade = facility;
					break;
				}
			}
			if (toUpgrade == null)
			{
				MyDebug.Error("Settlements", "No building to upgrade. Type " + bt.ID + " at " + this.Name);
				return;
			}
			toUpgrade.UpgradeToType(bt);
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(bt);
		}

		/// <summary>
		/// Palace and temple types need the description's dedicated slot to be free; with
		/// checkBuildQueue a queued palace or temple item also counts as taking it. Other types
		/// need both a free ordinary slot under the overall limit and some free slot whose level is
		/// at least the type's slot size. Virtual types always fit.
		/// </summary>
		public bool HasSpaceForBuilding(BuildingType bt, bool checkBuildQueue)
		{
			if (bt.IsVirtualBuilding)
			{
				return true;
			}
			if (bt.PalaceSlot)
			{
				int palaceSlotIndex = this.SettlementDescription.GetPalaceSlotIndex();
				if (palaceSlotIndex == -1)
				{
					return false;
				}
				bool palaceSlotFree = this.SlotUsage[palaceSlotIndex] == null;
				if (palaceSlotFree && checkBuildQueue && this.InternalBuildQueue.Items.Exists((BuildingQueue.QueueItem x) => x.Building.PalaceSlot))
				{
					palaceSlotFree = false;
				}
				return palaceSlotFree;
			}
			else if (bt.TempleSlot)
			{
				int templeSlotIndex = this.SettlementDescription.GetTempleSlotIndex();
				if (templeSlotIndex == -1)
				{
					return false;
				}
				bool templeSlotFree = this.SlotUsage[templeSlotIndex] == null;
				if (templeSlotFree && checkBuildQueue && this.InternalBuildQueue.Items.Exists((BuildingQueue.QueueItem x) => x.Building.TempleSlot))
				{
					templeSlotFree = false;
				}
				return templeSlotFree;
			}
			else
			{
				if (this.GetNumFreeSlots(checkBuildQueue) <= 0)
				{
					return false;
				}
				int[] freeSlotCounts = this.GetFreeSlotCounts(checkBuildQueue);
				// A building of slot size s fits any slot level from s to 2: size 1 with counts
				// [3,0,0] fails, with [0,0,1] it succeeds.
				for (int i = bt.SlotSize; i < 3; i++)
				{
					if (freeSlotCounts[i] > 0)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// A matching facility must exist. For in-settlement types the slot that facility occupies
		/// must be at least as large as the new type's slot size; virtual and external types only
		/// need the facility.
		/// </summary>
		public bool CanPlaceUpgrade(BuildingType bt)
		{
			Facility toUpgrade = null;
			foreach (Facility facility in this.Facilities)
			{
				if (bt.UpgradeTo == facility.Type)
				{
					toUpgrade = facility;
					break;
				}
			}
			if (toUpgrade == null)
			{
				return false;
			}
			if (bt.IsVirtualBuilding)
			{
				return true;
			}
			if (bt.InSettlement)
			{
				BuildingSlotProxy buildingSlotProxy = (BuildingSlotProxy)this.SettlementDescription.GetSlotProxies()[toUpgrade.SlotIndex].Description;
				if (buildingSlotProxy.Level < bt.SlotSize)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Counts free ordinary slots by level (0 to 2), skipping palace and temple slots. With
		/// checkBuildQueue each queued ordinary item reserves the smallest free slot that fits it,
		/// except items that upgrade a type whose slot size is at least theirs. Example: counts
		/// [1,0,2] and a queued new building of size 1 give [1,0,1].
		/// </summary>
		public int[] GetFreeSlotCounts(bool checkBuildQueue)
		{
			List<ProxyRef> slotProxies = this.SettlementDescription.GetSlotProxies();
			int[] freeSlotCounts = new int[3];
			for (int i = 0; i < slotProxies.Count; i++)
			{
				if (this.SlotUsage[i] == null)
				{
					BuildingSlotProxy buildingSlotProxy = (BuildingSlotProxy)slotProxies[i].Description;
					if (!buildingSlotProxy.SpecialPalace && !buildingSlotProxy.SpecialTemple)
					{
						freeSlotCounts[buildingSlotProxy.Level]++;
					}
				}
			}
			if (checkBuildQueue)
			{
				foreach (BuildingQueue.QueueItem queueItem in this.InternalBuildQueue.Items)
				{
					BuildingType building = queueItem.Building;
					if (!building.PalaceSlot && !building.TempleSlot && !building.IsVirtualBuilding)
					{
						if (building.UpgradeTo == null || building.SlotSize > building.UpgradeTo.SlotSize)
						{
							for (int j = building.SlotSize; j < 3; j++)
							{
								if (freeSlotCounts[j] > 0)
								{
									freeSlotCounts[j]--;
									break;
								}
							}
						}
					}
				}
			}
			return freeSlotCounts;
		}

		/// <summary>
		/// The allowed total minus the buildings already placed; with includeQueue each queued
		/// brand-new ordinary building (no UpgradeTo) is subtracted too. Allowed 6, placed 4 and 1
		/// queued give 1. The result can go negative.
		/// </summary>
		public int GetNumFreeSlots(bool includeQueue = true)
		{
			int freeSlots = this.SettlementDescription.NumSlotBuildingsAllowed - this.NumSlotBuildings;
			if (includeQueue)
			{
				foreach (BuildingQueue.QueueItem queueItem in this.InternalBuildQueue.Items)
				{
					BuildingType building = queueItem.Building;
					if (building.UpgradeTo == null && !building.TempleSlot && !building.PalaceSlot && !building.IsVirtualBuilding)
					{
						freeSlots--;
					}
				}
			}
			return freeSlots;
		}

		/// <summary>
		/// The projected farm food production times the agriculture tax edict is truncated to a
		/// base, then scaled by the unrest, collection-rate, tax-capability, difficulty and
		/// government multipliers and truncated again. A zero agriculture tax or blocked income
		/// collection returns 0 before anything is computed.
		/// </summary>
		public int GetFarmingIncome(bool ignoreUnrest = false)
		{
			if (!ignoreUnrest && !this.Unrest.CanCollectIncome())
			{
				return 0;
			}
			float collectAgricultureTax = this.Owner.Edicts.CollectAgricultureTax;
			if (collectAgricultureTax == 0f)
			{
				return 0;
			}
			float projectedFarmFoodProduction = this.PopManager.GetProjectedFarmFoodProduction(true);
			int baseIncome = (int)(projectedFarmFoodProduction * collectAgricultureTax);
			float incomeModifier = Difficulty.GetIncomeModifier(this.Owner.IsHuman);
			// A tax capability level of 20 gives a bonus factor of 1 + 20/100 = 1.2.
			float taxBonus = 1f + this.Capabilities.Level(CapabilityType.IncreaseTax) / 100f;
			float unrestModifier = (!ignoreUnrest) ? this.Unrest.GetIncomeModifier() : 1f;
			float multiplier = unrestModifier * this.Owner.Edicts.TaxCollectionRate * taxBonus * incomeModifier;
			if (this.Owner.GovernmentEffects != null)
			{
				multiplier *= this.Owner.GovernmentEffects.Effects[(int)OfficeEffectType.IncreaseTax];
			}
			return (int)(baseIncome * multiplier);
		}

		/// <summary>
		/// Base is two per head of population, truncated: population 50 gives 100; with tax
		/// capability 20 and all other factors at 1 the result is (int)(100 * 1.2) = 120.
		/// </summary>
		public int GetTaxIncome(bool ignoreUnrest = false)
		{
			if (!ignoreUnrest && !this.Unrest.CanCollectIncome())
			{
				return 0;
			}
			int baseIncome = (int)(this.PopManager.TotalPopulation * 2f);
			float incomeModifier = Difficulty.GetIncomeModifier(this.Owner.IsHuman);
			float taxBonus = 1f + this.Capabilities.Level(CapabilityType.IncreaseTax) / 100f;
			float unrestModifier = (!ignoreUnrest) ? this.Unrest.GetIncomeModifier() : 1f;
			float multiplier = unrestModifier * this.Owner.Edicts.TaxCollectionRate * taxBonus * incomeModifier;
			if (this.Owner.GovernmentEffects != null)
			{
				multiplier *= this.Owner.GovernmentEffects.Effects[(int)OfficeEffectType.IncreaseTax];
			}
			return (int)(baseIncome * multiplier);
		}

		/// <summary>
		/// Same multipliers as tax income, but the base is population times the special population
		/// tax edict.
		/// </summary>
		public int GetSpecialTaxes(bool ignoreUnrest = false)
		{
			if (!ignoreUnrest && !this.Unrest.CanCollectIncome())
			{
				return 0;
			}
			int baseIncome = (int)(this.PopManager.TotalPopulation * this.Owner.Edicts.SpecialPopulationTax);
			float incomeModifier = Difficulty.GetIncomeModifier(this.Owner.IsHuman);
			float taxBonus = 1f + this.Capabilities.Level(CapabilityType.IncreaseTax) / 100f;
			float unrestModifier = (!ignoreUnrest) ? this.Unrest.GetIncomeModifier() : 1f;
			float multiplier = unrestModifier * this.Owner.Edicts.TaxCollectionRate * taxBonus * incomeModifier;
			if (this.Owner.GovernmentEffects != null)
			{
				multiplier *= this.Owner.GovernmentEffects.Effects[(int)OfficeEffectType.IncreaseTax];
			}
			return (int)(baseIncome * multiplier);
		}

		/// <summary>
		/// Sums the MineIncome capability level of undamaged facilities only, then applies only the
		/// unrest and difficulty factors, not the tax factors.
		/// </summary>
		public int GetMineIncome(bool ignoreUnrest = false)
		{
			if (!ignoreUnrest && !this.Unrest.CanCollectIncome())
			{
				return 0;
			}
			int income = 0;
			foreach (Facility facility in this.Facilities)
			{
				if (!facility.IsDamaged)
				{
					if (facility.Type.Has(CapabilityType.MineIncome))
					{
						income += facility.Type.Level(CapabilityType.MineIncome);
					}
				}
			}
			float incomeModifier = Difficulty.GetIncomeModifier(this.Owner.IsHuman);
			float unrestModifier = (!ignoreUnrest) ? this.Unrest.GetIncomeModifier() : 1f;
			return (int)(income * unrestModifier * incomeModifier);
		}

		/// <summary>
		/// Both Money and Network resources claimed by the territory add their value; the sum gets
		/// only the unrest and difficulty factors.
		/// </summary>
		public int GetResourceIncome(bool ignoreUnrest = false)
		{
			if (!ignoreUnrest && !this.Unrest.CanCollectIncome())
			{
				return 0;
			}
			int income = 0;
			foreach (MapResourceInstance mapResourceInstance in this.Territory.claimedResources)
			{
				if (mapResourceInstance.Resource.UseType == MapResource.Use.Money)
				{
					income += mapResourceInstance.Resource.Value;
				}
				if (mapResourceInstance.Resource.UseType == MapResource.Use.Network)
				{
					income += mapResourceInstance.Resource.Value;
				}
			}
			float incomeModifier = Difficulty.GetIncomeModifier(this.Owner.IsHuman);
			float unrestModifier = (!ignoreUnrest) ? this.Unrest.GetIncomeModifier() : 1f;
			return (int)(income * unrestModifier * incomeModifier);
		}

		/// <summary>
		/// Each part also checks collection itself; the early return here avoids the calls. Trade
		/// export and internal trade values are added unmodified.
		/// </summary>
		public int GetTotalIncome(bool ignoreUnrest = false)
		{
			if (!ignoreUnrest && !this.Unrest.CanCollectIncome())
			{
				return 0;
			}
			int total = this.GetTaxIncome(ignoreUnrest);
			total += this.GetSpecialTaxes(ignoreUnrest);
			total += this.GetFarmingIncome(ignoreUnrest);
			total += this.GetMineIncome(ignoreUnrest);
			total += this.GetResourceIncome(ignoreUnrest);
			total += this.TradeManager.GetTotalExportValue();
			return total + this.TradeManager.GetInternalTradeValue();
		}

		/// <summary>
		/// Damaged facilities still pay their full upkeep.
		/// </summary>
		public int GetFacilityUpkeep()
		{
			int upkeep = 0;
			foreach (Facility facility in this.Facilities)
			{
				upkeep += facility.Type.Upkeep;
			}
			return upkeep;
		}

		public bool CanImproveTerrain(Player p)
		{
			if (p != this.Owner)
			{
				return false;
			}
			if (this.TurmoilTurnsLeft > 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The target list is chosen by type: farm, road, or clearance for anything else. The
		/// position is removed and re-added so that it appears once. A farm hex that the control
		/// map gives to another player is added to this territory. Roads and clearings are then
		/// reported to the trade manager.
		/// </summary>
		public void AddExternalImprovement(SPos pos, TerrainType.ImprovementPotential improvement)
		{
			List<SPos> list = (improvement.ImprovementType != TerrainImprovement.Type.Farm) ? ((improvement.ImprovementType != TerrainImprovement.Type.Road) ? this.ClearanceImprovements : this.RoadImprovements) : this.FarmImprovements;
			list.Remove(pos);
			TerrainType newType = improvement.GetNewType(SMap.Current.GetTerrain(pos));
			GameWorldController.ImplementTerrainImprovement(this.Owner, pos, improvement.ImprovementType, newType);
			list.Add(pos);
			if (improvement.ImprovementType == TerrainImprovement.Type.Farm)
			{
				MyDebug.Assert(ControlMap.SettlementID(pos) == this.UniqueID || ControlMap.SettlementID(pos) == -1, "Settlements", "Creating improvement in another settlement's hex " + pos);
				if (ControlMap.OwnerIndex(pos) != this.Owner.Index)
				{
					this.Territory.Add(pos);
				}
			}
			if (improvement.ImprovementType == TerrainImprovement.Type.Road)
			{
				this.TradeManager.OnRoadAdded(pos);
			}
			else if (improvement.ImprovementType == TerrainImprovement.Type.Clearing)
			{
				this.TradeManager.OnHexCleared(pos);
			}
		}

		/// <summary>
		/// Gate offsets are relative to Square; a position that matches no gate's outside hex
		/// yields the (-1,-1) sentinel.
		/// </summary>
		public SPos GetInsideGateHex(SPos outsideGatePos)
		{
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos outsideHex = this.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
				if (outsideHex == outsideGatePos)
				{
					return this.Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
				}
			}
			return new SPos(-1, -1);
		}

		public SPos GetOutsideGateHex(SPos insideGatePos)
		{
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos insideHex = this.Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
				if (insideHex == insideGatePos)
				{
					return this.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
				}
			}
			return new SPos(-1, -1);
		}

		/// <summary>
		/// Entry is allowed only onto a gate's inside hex and only from a hex adjacent to it; any
		/// other target hex returns false.
		/// </summary>
		public bool CanEnterFrom(SPos fromHex, SPos toHex)
		{
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos insideHex = this.Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
				if (insideHex == toHex)
				{
					return toHex.IsAdjacent(fromHex);
				}
			}
			return false;
		}

		public bool CanExitFrom(SPos fromHex, SPos toHex)
		{
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos insideHex = this.Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
				if (insideHex == fromHex)
				{
					return fromHex.IsAdjacent(toHex);
				}
			}
			return false;
		}

		/// <summary>
		/// Gate positions are stored per wall level and offset from the settlement's world
		/// position; the height is resampled from the terrain. Vector3.zero is returned when no
		/// gate matches.
		/// </summary>
		public Vector3 GetGateWorldPos(SPos outsideGatePos)
		{
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos outsideHex = this.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
				if (outsideHex == outsideGatePos)
				{
					Vector3 gatePos = gate.WorldPos[this.WallLevel] + this.WorldPos;
					gatePos.y = HeightMapManager.GetTrueHeightAtPoint(gatePos.x, gatePos.z);
					return gatePos;
				}
			}
			return Vector3.zero;
		}

		/// <summary>
		/// Normals are stored per wall level; an unmatched position gives Vector3.forward.
		/// </summary>
		public Vector3 GetGateWorldNormal(SPos outsideGatePos)
		{
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos outsideHex = this.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
				if (outsideHex == outsideGatePos)
				{
					return gate.OutwardNormal[this.WallLevel];
				}
			}
			return Vector3.forward;
		}

		/// <summary>
		/// An existing road on the hex is removed and reported first. Square must be set before
		/// CreateBase, which builds the mesh from it. The WorldPos set here is replaced with the
		/// mesh's own position by CreateBase. Control and trade blocking are applied last.
		/// </summary>
		public void PlaceOnMap(SPos pos)
		{
			if (RoadNetwork.Map[pos])
			{
				GameWorldController.RemoveRoad(pos);
				this.TradeManager.OnRoadRemoved(pos);
			}
			Settlement.Settlements.Add(this);
			Settlement.IDToSettlement.Add(this.UniqueID, this);
			this.Square = pos;
			this.WorldPos = SMap.SquareCenterToWorld(pos);
			this.CreateBase();
			this.AddToMap();
			ControlMap.SetControl(this, pos);
			this.TradeManager.OnHexBlocked(pos);
		}

		public bool CanRecruit(Player p)
		{
			return this.TurmoilTurnsLeft <= 0;
		}

		/// <summary>
		/// Turns the description's footprint offsets into absolute hexes around Square, in
		/// footprint order.
		/// </summary>
		internal List<SPos> GetCoveredHexes()
		{
			List<SPos> list = new List<SPos>(this.SettlementDescription.CoveredHexes.Count);
			foreach (SPos offset in this.SettlementDescription.CoveredHexes)
			{
				list.Add(this.Square.GetOffsetPosition(offset.X, offset.Y));
			}
			return list;
		}

		/// <summary>
		/// The count moves from the old to the new owner. The old garrison, expected empty, is
		/// destroyed unless this is a packed horde, and a fresh one is made for the new owner. All
		/// queues and terror are cleared. PreviousOwnerIndex takes the last proper owner before it
		/// is overwritten. Map control and trade changes are skipped for packed hordes.
		/// </summary>
		public void ChangeOwner(Player newOwner, bool isPackedHorde = false)
		{
			Settlement.ReduceSettlementCount(this.Owner);
			Settlement.AddToSettlementCount(newOwner);
			if (this.GarrisonStack != null && !isPackedHorde)
			{
				MyDebug.Assert(this.GarrisonStack.NumUnits == 0, "Settlement", "Changing owner while still has a garrison " + this.Name);
				this.GarrisonStack.Destroy();
			}
			this.GarrisonStack = new UnitStack(newOwner, this.Square, this, false);
			this.InternalBuildQueue.Clear();
			this.ExternalBuildQueue.Clear();
			this.FarmImprovementQueue.Clear();
			this.RoadImprovementQueue.Clear();
			this.ClearanceImprovementQueue.Clear();
			this.TerrorTracker.Clear();
			this.PreviousOwnerIndex = this.lastProperOwner.Index;
			Player oldOwner = this.Owner;
			this.Owner = newOwner;
			this.lastProperOwner = newOwner;
			if (this.Avatar != null)
			{
				this.RecreateAvatar();
			}
			if (!isPackedHorde)
			{
				ControlMap.SetControl(this, this.Territory.Hexes);
				this.TradeManager.OnOwnerChanged();
			}
			this.Unrest.SetNewOwner();
			this.AutoManagement = AutoManageSetting.None;
			if (newOwner.IsHuman && newOwner.Automation.AutomanageNewSettlements)
			{
				this.AutoManagement = AutoManageSetting.Defense;
			}
			this.TurnOfferred = 0;
			// Two flocks are granted only when the new owner has Pastoralism, the old owner lacked
			// it and the settlement has none.
			if (newOwner.Capabilities.Has(CapabilityType.Pastoralism) && !oldOwner.Capabilities.Has(CapabilityType.Pastoralism) && this.PopManager.Flocks == 0)
			{
				this.PopManager.AddFlocks(2);
			}
		}

		/// <summary>
		/// Requires the garrison to be gone already; the capturing stack becomes the garrison and
		/// its player the owner, while lastProperOwner stays put so CheckCaptured can spot the
		/// change.
		/// </summary>
		public void ChangeOwnerInExecutionPhase(UnitStack capturingStack)
		{
			MyDebug.Assert(this.GarrisonStack == null, "City taken in execution phase without destroying garrison stack " + this.Name);
			this.GarrisonStack = capturingStack;
			this.Owner = capturingStack.Player;
		}

		/// <summary>
		/// Returns false when nothing happened or the capturer already is the proper owner. If the
		/// owner is unchanged but CapturedBy is set, the empty garrison is replaced by a new stack
		/// for the capturer. In both capture cases the owner is reset to the last proper owner
		/// before SettlementHelper performs the capture with that stack.
		/// </summary>
		public bool CheckCaptured()
		{
			if (this.Owner == this.lastProperOwner && this.CapturedBy == null)
			{
				return false;
			}
			if (this.Owner == this.lastProperOwner && this.Owner == this.CapturedBy)
			{
				return false;
			}
			UnitStack garrison = this.GarrisonStack;
			if (this.Owner == this.lastProperOwner)
			{
				MyDebug.Assert(garrison.NumUnits == 0, "Settlements", "Giving settlement to non occupying player, but owner stack still has units " + this.ToString());
				garrison.Destroy();
				garrison = new UnitStack(this.CapturedBy, this.Square, null, false);
			}
			this.GarrisonStack = null;
			this.Owner = this.lastProperOwner;
			SettlementHelper.CaptureSettlement(this, garrison);
			return true;
		}

		/// <summary>
		/// Positive noble or peasant unrest effects first let SettlementHelper drop effects that
		/// push the total beyond the difficulty limit. Only grain production and the two unrest
		/// types trigger an unrest refresh; every other type is only recorded.
		/// </summary>
		public void AddEventEffect(EventEffectRecord eer)
		{
			if (eer.Effect == EventEffectType.NobleUnrest || eer.Effect == EventEffectType.PeasantUnrest)
			{
				if (eer.Parameter > 0f)
				{
					float maxEventUnrestAllowed = Difficulty.GetMaxEventUnrestAllowed(this.Owner.IsHuman);
					SettlementHelper.RemoveEventEffectsIfTooHigh(this, eer, maxEventUnrestAllowed);
				}
			}
			this.EventEffects.Add(eer);
			switch (eer.Effect)
			{
			default:
				return;
			case EventEffectType.GrainProduction:
			case EventEffectType.PeasantUnrest:
			case EventEffectType.NobleUnrest:
				break;
			}
			this.Unrest.UpdateForEvents(true);
		}

		public override string ToString()
		{
			return this.Name + " " + this.Owner.Faction.FullName + " Pop " + this.PopManager.TotalPopulation;
		}

		/// <summary>
		/// Folds only counts, the owner and founder indices and the square into a CRC32, so two
		/// states with equal counts but different contents give the same value.
		/// </summary>
		public uint GetCRC()
		{
			CRC32 crc = new CRC32();
			crc.Include(this.WallLevel);
			crc.Include(this.Facilities.Count);
			crc.Include(this.FarmImprovements.Count);
			crc.Include(this.RoadImprovements.Count);
			crc.Include(this.ClearanceImprovements.Count);
			crc.Include(this.Territory.hexes.Count);
			crc.Include(this.Territory.claimedResources.Count);
			crc.Include(this.Owner.Index);
			crc.Include(this.Founder.Index);
			crc.Include(this.Square.X);
			crc.Include(this.Square.Y);
			return crc.CRC;
		}

		/// <summary>
		/// Queue items are hashed in a fixed order (internal, farm, road, clearance, external), so
		/// reordering the queues changes the result.
		/// </summary>
		public uint GetProductionQueueCRC()
		{
			CRC32 crc = new CRC32();
			for (int i = 0; i < this.InternalBuildQueue.Items.Count; i++)
			{
				crc.Include(this.InternalBuildQueue.Items[i].GetCRC());
			}
			for (int j = 0; j < this.FarmImprovementQueue.Items.Count; j++)
			{
				crc.Include(this.FarmImprovementQueue.Items[j].GetCRC());
			}
			for (int k = 0; k < this.RoadImprovementQueue.Items.Count; k++)
			{
				crc.Include(this.RoadImprovementQueue.Items[k].GetCRC());
			}
			for (int l = 0; l < this.ClearanceImprovementQueue.Items.Count; l++)
			{
				crc.Include(this.ClearanceImprovementQueue.Items[l].GetCRC());
			}
			for (int m = 0; m < this.ExternalBuildQueue.Items.Count; m++)
			{
				crc.Include(this.ExternalBuildQueue.Items[m].GetCRC());
			}
			return crc.CRC;
		}

		public static void SaveGame(SavedGame sg)
		{
			sg.Settlements = Settlement.Settlements;
			sg.TotalSettlementsCreated = Settlement.totalSettlementsCreated;
		}

		/// <summary>
		/// The created-count is raised to at least the list size. Each settlement first restores
		/// its player references, then recreates its base, ID entry, footprint, control hexes and
		/// external building entries. Counts are rebuilt last, from the restored owners.
		/// </summary>
		public static bool LoadGame(SavedGame sg)
		{
			Settlement.Settlements = sg.Settlements;
			Settlement.totalSettlementsCreated = sg.TotalSettlementsCreated;
			if (Settlement.totalSettlementsCreated < Settlement.Settlements.Count)
			{
				Settlement.totalSettlementsCreated = Settlement.Settlements.Count;
			}
			Settlement.IDToSettlement.Clear();
			Settlement.Map.InitForNewMap();
			Settlement.OuterGates.InitForNewMap();
			Settlement.ExternalBuildingMap.InitForNewMap();
			foreach (Settlement settlement in Settlement.Settlements)
			{
				settlement.OnGameLoaded(sg);
				settlement.CreateBase();
				Settlement.IDToSettlement.Add(settlement.UniqueID, settlement);
				settlement.AddToMap();
				foreach (SPos pos in settlement.Territory.hexes)
				{
					ControlMap.SetControl(settlement, pos);
				}
				foreach (Facility facility in settlement.Facilities)
				{
					if (facility.ExtBuilding != null)
					{
						Settlement.ExternalBuildingMap.AddItem(facility, facility.ExtBuilding.Square);
					}
				}
			}
			Settlement.InitSettlementCounts();
			return true;
		}

		/// <summary>
		/// Player references come from the saved indices, and the last proper owner is reset to the
		/// owner. Missing architecture falls back to the founder's faction. Zero hit points are
		/// recomputed, and null effect and terror fields get fresh objects. The three managers are
		/// then told that loading finished.
		/// </summary>
		internal void OnGameLoaded(SavedGame sg)
		{
			this._founder = sg.Players[this._founderIndex];
			this._owner = sg.Players[this._ownerIndex];
			this.lastProperOwner = this._owner;
			if (this.Architecture == null)
			{
				this.Architecture = this.Founder.Faction.Architecture;
			}
			if (this.WallHitPoints == 0)
			{
				this.SetMinWallHitPoints();
			}
			if (this.EventEffects == null)
			{
				this.EventEffects = new List<EventEffectRecord>();
			}
			if (this.TerrorTracker == null)
			{
				this.TerrorTracker = new TerrorTracker();
			}
			this.PopManager.OnGameLoaded();
			this.Unrest.OnGameLoaded();
			this.TradeManager.OnGameLoaded();
		}

		/// <summary>
		/// Asks for 999 repairs, which RepairWallSections clamps to the number of damaged sections.
		/// </summary>
		public void RepairAll()
		{
			this.RepairWallSections(999);
		}

		/// <summary>
		/// Linear scan; the first settlement with that exact name wins.
		/// </summary>
		internal static Settlement FindFromName(string s)
		{
			return Settlement.Settlements.Find((Settlement x) => x.Name == s);
		}

		/// <summary>
		/// Dictionary lookup that returns null for an unknown ID.
		/// </summary>
		internal static Settlement FindFromID(int id, bool failQuietly = false)
		{
			Settlement result = null;
			if (Settlement.IDToSettlement.TryGetValue(id, out result))
			{
				return result;
			}
			return null;
		}

		internal static Settlement GetSettlementAt(SPos pos)
		{
			return Settlement.Map.Get(pos);
		}

		/// <summary>
		/// Iterates a copy because destroying a settlement removes it from the list during the
		/// loop. Frozen owners skip labour, queue, terror and repair work, but capture actions and
		/// turmoil still advance. In multiplayer the labour allocation is always recomputed. Unrest
		/// for all settlements is updated after the loop, then every tab glow is refreshed.
		/// </summary>
		internal static void StartTurnUpdateForAll()
		{
			List<Settlement> list = new List<Settlement>(Settlement.Settlements);
			foreach (Settlement settlement in list)
			{
				settlement.CapturedBy = null;
				settlement.EventEffects.RemoveAll((EventEffectRecord x) => x.IsExpired());
				if (GameController.IsMultiPlayer)
				{
					settlement.PopManager.MarkLaborAllocationInvalid();
				}
				settlement.PopManager.EnsureLaborAllocationUpToDate();
				if (!settlement.Owner.StateFrozen)
				{
					short[] laborAllocation = settlement.PopManager.GetLaborAllocation();
					settlement.Unrest.RememberLabourForTurn();
					if (settlement.TurmoilTurnsLeft == 0)
					{
						// Queues advance only outside turmoil.
						settlement.InternalBuildQueue.Update(laborAllocation[(int)PopulationManager.LabourTask.InternalConstruction]);
						settlement.ExternalBuildQueue.Update(laborAllocation[(int)PopulationManager.LabourTask.ExternalConstruction]);
						settlement.FarmImprovementQueue.Update(laborAllocation[(int)PopulationManager.LabourTask.FarmImprovements]);
						settlement.RoadImprovementQueue.Update(laborAllocation[(int)PopulationManager.LabourTask.RoadConstruction]);
						settlement.ClearanceImprovementQueue.Update(laborAllocation[(int)PopulationManager.LabourTask.Clearing]);
					}
					settlement.PopManager.TurnUpdate();
					// The garrison avatar's terror level is updated only when the tracker reports
					// a change.
					if (settlement.TerrorTracker.Update(settlement) && settlement.GarrisonStack != null && settlement.GarrisonStack.Avatar != null)
					{
						settlement.GarrisonStack.Avatar.SetTerrorLevel(settlement.TerrorTracker.GetTerrorLevel());
					}
					// Peace-time repairs: at most two wall sections and one damaged building per
					// turn.
					if (settlement.TurmoilTurnsLeft == 0)
					{
						settlement.RepairWallSections(2);
						settlement.EnsureDestroyedPartsShownInAvatar();
						settlement.RepairDamagedBuildings();
					}
				}
				// Destruction takes two steps: StartDestroying becomes Destroy on one turn start,
				// and the attempt happens on the next.
				if (settlement.CaptureAction == SettlementCaptureAction.Destroy)
				{
					SettlementHelper.AttemptDestroySettlement(settlement, settlement.GarrisonStack);
				}
				else if (settlement.CaptureAction == SettlementCaptureAction.StartDestroying)
				{
					settlement.CaptureAction = SettlementCaptureAction.Destroy;
				}
				else if (settlement.TurmoilTurnsLeft > 0 && settlement.CaptureAction != SettlementCaptureAction.Undecided)
				{
					settlement.TurmoilTurnsLeft--;
				}
			}
			UnrestManager.UpdateAll();
			foreach (Settlement settlement in Settlement.Settlements)
			{
				settlement.UpdateUnrestDisplay();
			}
		}

		/// <summary>
		/// Lazy filter over the live list, so it reflects changes made before enumeration, and the
		/// list must not change while it is enumerated.
		/// </summary>
		public static IEnumerable<Settlement> OfPlayer(Player p)
		{
			foreach (Settlement set in Settlement.Settlements)
			{
				if (set.Owner == p)
				{
					yield return set;
				}
			}
			yield break;
		}

		/// <summary>
		/// Releases the settlement and external building avatars, then empties every static list,
		/// map and counter.
		/// </summary>
		public static void ClearForNewGame()
		{
			foreach (Settlement settlement in Settlement.Settlements)
			{
				if (settlement.Avatar != null)
				{
					settlement.Avatar.Destroy(false);
				}
				foreach (Facility facility in settlement.Facilities)
				{
					if (facility.ExtBuilding != null && facility.ExtBuilding.HasAvatar)
					{
						facility.ExtBuilding.ReleaseAvatar();
					}
				}
			}
			Settlement.Settlements.Clear();
			Settlement.Map.InitForNewMap();
			Settlement.OuterGates.InitForNewMap();
			Settlement.ExternalBuildingMap.InitForNewMap();
			Settlement.IDToSettlement.Clear();
			Settlement.totalSettlementsCreated = 0;
			Settlement.settlementCounts = new List<int>();
		}

		/// <summary>
		/// Removes the settlement from the list, the ID table and the footprint map, and clears the
		/// outer gate mark at each gate.
		/// </summary>
		public static void RemoveSettlementFromMapAndLists(Settlement set)
		{
			Settlement.Settlements.Remove(set);
			Settlement.IDToSettlement.Remove(set.UniqueID);
			foreach (SPos hex in set.GetCoveredHexes())
			{
				Settlement.Map.RemoveItem(set, hex);
			}
			foreach (SettlementDescription.Gate gate in set.SettlementDescription.Gates)
			{
				SPos outsidePosition = gate.GetOutsidePosition(set.Square);
				Settlement.OuterGates[outsidePosition] = false;
			}
		}

		/// <summary>
		/// Players past the end of the count list have no settlements yet and read as 0.
		/// </summary>
		public static int NumSettlements(Player p)
		{
			if (p.Index >= Settlement.settlementCounts.Count)
			{
				return 0;
			}
			return Settlement.settlementCounts[p.Index];
		}

		/// <summary>
		/// Orders by foundation turn, then by unique ID, so the list order does not depend on
		/// insertion history; equal pairs compare as 0.
		/// </summary>
		public static void MakeSettlementsConsistentlyOrdered()
		{
			Comparison<Settlement> comparison = delegate(Settlement x, Settlement y)
			{
				if (x.FoundationTurn < y.FoundationTurn)
				{
					return -1;
				}
				if (x.FoundationTurn > y.FoundationTurn)
				{
					return 1;
				}
				if (x.UniqueID < y.UniqueID)
				{
					return -1;
				}
				return (x.UniqueID <= y.UniqueID) ? 0 : 1;
			};
			Cydato.Utils.InsertionSort<Settlement>(Settlement.Settlements, comparison);
		}

		/// <summary>
		/// A moat base is used when HasMoat is set and the description has one for this wall level,
		/// otherwise the flat base. Any old mesh is removed first. The mesh is placed at the
		/// square's world position plus a fixed offset, and WorldPos is then read back from the
		/// mesh. It is shown only when an avatar exists.
		/// </summary>
		private void CreateBase()
		{
			SettlementDescription.BaseSpec baseSpec = null;
			if (this.HasMoat)
			{
				baseSpec = this.SettlementDescription.GetMoatBase(this.WallLevel);
				if (baseSpec == null)
				{
					MyDebug.Warning("Trying to create a moat base for settlement level for which it is not allowed");
					baseSpec = this.SettlementDescription.GetFlatBase(this.WallLevel);
				}
			}
			else
			{
				baseSpec = this.SettlementDescription.GetFlatBase(this.WallLevel);
			}
			if (this.Base != null)
			{
				this.RemoveBase();
			}
			Vector3 worldPos = SMap.SquareToWorld(this.Square);
			worldPos.x += 32f;
			worldPos.z += 27.712812f;
			this.Base = new EmbeddedMesh(baseSpec, new Vector2(worldPos.x, worldPos.z));
			GameWorldController.AddEmbeddedMesh(this.Base);
			this.WorldPos = this.Base.WorldPos;
			if (this.Avatar != null)
			{
				this.Base.SetVisible(true);
			}
		}

		private void RemoveBase()
		{
			if (this.Base == null)
			{
				return;
			}
			GameWorldController.RemoveEmbeddedMesh(this.Base);
			this.Base.Destroy();
			this.Base = null;
		}

		/// <summary>
		/// Steps run in a set order. The city-level facility is upgraded and the old gate networks
		/// are recorded. The settlement leaves the map under the old description, since
		/// RemoveFromMap uses its footprint. Then the description is switched and the slots are
		/// reassigned, randomly among fitting slots. The base, avatar and map entries are rebuilt.
		/// Roads and queued roads or buildings under the new footprint are dropped, the gates are
		/// reconnected, and trade is told last.
		/// </summary>
		private void UpgradeSettement(BuildingType bt)
		{
			Facility cityFacility = this.Facilities.Find((Facility x) => x.Type.VirtualBuilding == BuildingType.VirtualBuildingType.CityLevel);
			if (cityFacility == null)
			{
				MyDebug.Error("Settlements", "No city building to upgrade when adding " + bt.ID);
				return;
			}
			SettlementDescription oldDescription = this.SettlementDescription;
			SettlementDescription newDescription = (oldDescription.NextLevelName != null) ? SettlementDescription.FindFromID(oldDescription.NextLevelName) : null;
			if (newDescription == null)
			{
				MyDebug.Error("Settlements", "No upgrade path for settlement " + oldDescription.ID);
				return;
			}
			BuildingType newLevelType = null;
			foreach (BuildingType type in BuildingType.Types.Values)
			{
				if (type.UpgradeTo == cityFacility.Type)
				{
					newLevelType = type;
					cityFacility.UpgradeToType(type);
					break;
				}
			}
			// Road networks at the old gate exits are remembered so that the new gates can rejoin
			// them after the footprint grows.
			RoadNetwork[] gateNetworks = new RoadNetwork[this.SettlementDescription.Gates.Count];
			for (int i = 0; i < this.SettlementDescription.Gates.Count; i++)
			{
				gateNetworks[i] = RoadNetwork.Map.Get(this.SettlementDescription.Gates[i].GetOutsidePosition(this.Square));
			}
			this.DamagedWallSections.Clear();
			this.RemoveFromMap();
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(newLevelType);
			this.SettlementDescription = newDescription;
			this.SlotUsage = new Facility[newDescription.GetSlotProxies().Count];
			foreach (Facility facility in this.Facilities)
			{
				if (facility.SlotIndex != -1)
				{
					int slotForBuildingType = this.GetSlotForBuildingType(facility.Type);
					MyDebug.Assert(slotForBuildingType != -1, "Unable to find slot for facility after upgrading settlement " + facility.Type.ID);
					facility.SlotIndex = slotForBuildingType;
					if (slotForBuildingType != -1)
					{
						this.SlotUsage[slotForBuildingType] = facility;
					}
				}
			}
			if (this.Base != null)
			{
				this.RemoveBase();
				this.CreateBase();
			}
			if (this.Avatar != null)
			{
				this.RecreateAvatar();
			}
			this.AddToMap();
			SettlementHelper.AdjustStacksAfterSettlementExpansion(this);
			SettlementHelper.ClearLandAroundSettlement(this);
			List<SPos> coveredHexes = this.GetCoveredHexes();
			List<SPos> removedRoads = new List<SPos>();
			foreach (SPos spos in coveredHexes)
			{
				if (RoadNetwork.Map[spos])
				{
					this.RoadImprovements.Remove(spos);
					GameWorldController.RemoveRoad(spos);
					removedRoads.Add(spos);
				}
				BuildingQueue.QueueItem queuedRoad = this.RoadImprovementQueue.Items.Find((BuildingQueue.QueueItem x) => x.ImprovementType == TerrainImprovement.Type.Road && x.Pos == spos);
				if (queuedRoad != null)
				{
					this.RoadImprovementQueue.Remove(queuedRoad, false);
				}
				BuildingQueue.QueueItem queuedBuilding = this.ExternalBuildQueue.Items.Find((BuildingQueue.QueueItem x) => x.ImprovementType == TerrainImprovement.Type.Building && x.Pos == spos);
				if (queuedBuilding != null)
				{
					this.ExternalBuildQueue.Remove(queuedBuilding, true);
				}
			}
			// A new gate rejoins only if an old gate had a network and the new gate hex has no
			// road yet.
			for (int i = 0; i < gateNetworks.Length; i++)
			{
				if (gateNetworks[i] != null)
				{
					SPos outsidePosition = this.SettlementDescription.Gates[i].GetOutsidePosition(this.Square);
					if (!RoadNetwork.Map[outsidePosition])
					{
						this.AttemptToConnectGateToRoadNetwork(outsidePosition, gateNetworks[i]);
					}
				}
			}
			foreach (SPos hex in coveredHexes)
			{
				this.TradeManager.OnHexBlocked(hex);
			}
			foreach (SPos roadHex in removedRoads)
			{
				this.TradeManager.OnRoadRemoved(roadHex);
			}
		}

		/// <summary>
		/// A road is added at the gate hex only when the terrain allows roads and some road hex is
		/// adjacent to it.
		/// </summary>
		private void AttemptToConnectGateToRoadNetwork(SPos newGatePos, RoadNetwork roadNetwork)
		{
			TerrainType terrain = SMap.Current.GetTerrain(newGatePos);
			if (!terrain.AllowRoad)
			{
				return;
			}
			if (RoadNetwork.HexAdjacentToAny(newGatePos))
			{
				this.AddExternalImprovement(newGatePos, TerrainType.ImprovementPotential.RoadImprovement);
				return;
			}
		}

		/// <summary>
		/// Palace and temple types take the dedicated index, which can be -1. Other types choose
		/// among free ordinary slots whose level fits the slot size, using the game's random
		/// generator when more than one fits; -1 is returned when none fit.
		/// </summary>
		private int GetSlotForBuildingType(BuildingType bt)
		{
			int slot = -1;
			if (bt.PalaceSlot)
			{
				slot = this.SettlementDescription.GetPalaceSlotIndex();
			}
			else if (bt.TempleSlot)
			{
				slot = this.SettlementDescription.GetTempleSlotIndex();
			}
			else
			{
				MyDebug.Assert(this.NumSlotBuildings < this.SettlementDescription.NumSlotBuildingsAllowed, "Game", "Adding a building " + bt.ID + " when all slots in use at " + this.Name);
				List<ProxyRef> slotProxies = this.SettlementDescription.GetSlotProxies();
				List<int> freeSlots = new List<int>();
				for (int i = 0; i < slotProxies.Count; i++)
				{
					if (this.SlotUsage[i] == null)
					{
						BuildingSlotProxy buildingSlotProxy = (BuildingSlotProxy)slotProxies[i].Description;
						if (!buildingSlotProxy.SpecialPalace && !buildingSlotProxy.SpecialTemple)
						{
							if (buildingSlotProxy.Level >= bt.SlotSize)
							{
								freeSlots.Add(i);
							}
						}
					}
				}
				if (freeSlots.Count == 0)
				{
					MyDebug.Error("Game", "Trying to add building type " + bt.ID + " where no available slots in " + this.Name);
					return -1;
				}
				if (freeSlots.Count == 1)
				{
					slot = freeSlots[0];
				}
				else
				{
					slot = freeSlots[GameController.GameRandom.RangeEx(0, freeSlots.Count - 1)];
				}
			}
			return slot;
		}

		/// <summary>
		/// Damaged facilities contribute nothing; every change to facilities or damage must call
		/// this before NotifyChangedCapabilities.
		/// </summary>
		private void RebuiltCapabilityList()
		{
			this.Capabilities.Clear();
			foreach (Facility facility in this.Facilities)
			{
				if (!facility.IsDamaged)
				{
					this.Capabilities.AddList(facility.Type.Capabilities);
				}
			}
		}

		/// <summary>
		/// Looks at the capabilities of the changed building type only, not the whole settlement. A
		/// trade-range change triggers a full capability check, and otherwise a production change
		/// just refreshes supplied items. Unrest, supplied goods and max population are refreshed
		/// independently.
		/// </summary>
		private void NotifyChangedCapabilities(BuildingType bt)
		{
			bool tradeChanged = false;
			bool internalTradeChanged = false;
			bool productionChanged = false;
			bool unrestChanged = false;
			bool maxPopulationChanged = false;
			foreach (Capability capability in bt.Capabilities)
			{
				CapabilityType ability = capability.Ability;
				if (ability == CapabilityType.TradeDistance || ability == CapabilityType.WaterTradeDistance || ability == CapabilityType.TradeLevel || ability == CapabilityType.OnwardTrade)
				{
					tradeChanged = true;
				}
				if (TradeItem.ProductionCapabilities.Contains(ability))
				{
					productionChanged = true;
				}
				if (ability == CapabilityType.IncreaseInternalTrade)
				{
					internalTradeChanged = true;
				}
				if (ability == CapabilityType.PeasantHappiness || ability == CapabilityType.PeasantUnrest || ability == CapabilityType.SuppressPeasants || ability == CapabilityType.SuppressNobles || ability == CapabilityType.NobleUnrest || ability == CapabilityType.NobleHappiness)
				{
					unrestChanged = true;
				}
				if (ability == CapabilityType.MaxPopulation)
				{
					maxPopulationChanged = true;
				}
			}
			if (tradeChanged)
			{
				this.TradeManager.CheckCapabilities();
			}
			else if (productionChanged)
			{
				this.TradeManager.OnItemsSuppliedChanged();
			}
			if (internalTradeChanged)
			{
				this.TradeManager.InvalidateInternalTrade();
			}
			if (unrestChanged)
			{
				this.Unrest.UpdateBuildingEffects();
			}
			if (productionChanged)
			{
				this.Unrest.UpdateSuppliedGoods();
			}
			if (maxPopulationChanged)
			{
				this.PopManager.NotifyMaxPopulationChanged();
			}
		}

		/// <summary>
		/// Every footprint hex maps to this settlement and every gate's outside hex is marked;
		/// RemoveFromMap undoes the same set, so both must use the same description.
		/// </summary>
		private void AddToMap()
		{
			foreach (SPos offset in this.SettlementDescription.CoveredHexes)
			{
				SPos hex = this.Square.GetOffsetPosition(offset.X, offset.Y);
				Settlement.Map.AddItem(this, hex);
			}
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos gateHex = this.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
				Settlement.OuterGates.SetItemAt(gateHex);
			}
		}

		private void RemoveFromMap()
		{
			foreach (SPos offset in this.SettlementDescription.CoveredHexes)
			{
				SPos hex = this.Square.GetOffsetPosition(offset.X, offset.Y);
				Settlement.Map.RemoveItem(this, hex);
			}
			foreach (SettlementDescription.Gate gate in this.SettlementDescription.Gates)
			{
				SPos gateHex = this.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
				Settlement.OuterGates.AllItemsRemovedAt(gateHex);
			}
		}

		/// <summary>
		/// Destroys any existing avatar before building a new one, which keeps CreateAvatar from
		/// logging an error.
		/// </summary>
		internal void RecreateAvatar()
		{
			if (this.Avatar != null)
			{
				this.Avatar.Destroy(false);
				this.Avatar = null;
			}
			this.CreateAvatar();
		}

		/// <summary>
		/// Pass 0 repairs only plain wall pieces and pass 1 takes any piece, so walls are mended
		/// before other parts. Damaged [tower 4, wall 7, wall 9] with 2 repairs fixes 7 and 9;
		/// damaged [tower 4, wall 7] fixes 7, then 4. Removals are applied after each pass because
		/// the list cannot change during foreach.
		/// </summary>
		private void RepairWallSections(int numToRepair = 2)
		{
			if (this.DamagedWallSections.Count == 0)
			{
				return;
			}
			if (numToRepair > this.DamagedWallSections.Count)
			{
				numToRepair = this.DamagedWallSections.Count;
			}
			List<ProxyRef> wallProxies = this.SettlementDescription.GetWallProxies(0);
			for (int pass = 0; pass < 2 && numToRepair > 0; pass++)
			{
				List<int> repaired = new List<int>();
				foreach (int section in this.DamagedWallSections)
				{
					WallProxy wallProxy = (WallProxy)wallProxies[section].Description;
					if (pass != 0 || wallProxy.PieceType == WallProxy.WallPieceType.Wall)
					{
						repaired.Add(section);
						if (this.Avatar != null)
						{
							this.Avatar.SetWallPartDestroyed(section, false);
						}
						numToRepair--;
						if (numToRepair == 0)
						{
							break;
						}
					}
				}
				foreach (int section in repaired)
				{
					this.DamagedWallSections.Remove(section);
				}
			}
		}

		/// <summary>
		/// Swaps in the destroyed version of every damaged section, completing parts that
		/// SetWallPartDestroyed only showed as effects.
		/// </summary>
		private void EnsureDestroyedPartsShownInAvatar()
		{
			if (this.DamagedWallSections.Count == 0 || this.Avatar == null)
			{
				return;
			}
			List<ProxyRef> wallProxies = this.SettlementDescription.GetWallProxies(0);
			foreach (int index in this.DamagedWallSections)
			{
				WallProxy wallProxy = (WallProxy)wallProxies[index].Description;
				if (this.Avatar != null)
				{
					this.Avatar.SetWallPartDestroyed(index, true);
				}
			}
		}

		/// <summary>
		/// Repairs at most one damaged facility per call, the first in list order; RepairBuilding
		/// does not change the facility list, so the loop may continue safely until it breaks.
		/// </summary>
		private void RepairDamagedBuildings()
		{
			int repairsLeft = 1;
			foreach (Facility facility in this.Facilities)
			{
				if (facility.IsDamaged)
				{
					this.RepairBuilding(facility);
					repairsLeft--;
					if (repairsLeft == 0)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// City upgrades and horde conversion create no facility. Walls and towers do, and their
		/// building level maps to a visual level one higher: wall building level 0 gives wall level
		/// 1. The wall tech level is set from the owner's WallConstruction capability before
		/// SetWallLevel recomputes the hit points.
		/// </summary>
		private void AddVirtualBuilding(BuildingType bt)
		{
			if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade)
			{
				this.UpgradeSettement(bt);
				return;
			}
			if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.TownToHorde)
			{
				HordeSettlement.ConvertToHordeSettlement(this, null);
				return;
			}
			Facility facility = new Facility(bt, this, this.Owner, -1);
			this.Facilities.Add(facility);
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(bt);
			if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
			{
				if (this.Owner.Capabilities.Has(CapabilityType.WallConstruction))
				{
					this.WallTechLevel = 1;
				}
				this.SetWallLevel(bt.BuildingLevel + 1);
			}
			else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
			{
				this.SetTowerUpgradeLevel(bt.BuildingLevel + 1);
			}
		}

		/// <summary>
		/// Changes the type in place and applies the same building-level-plus-one rule as
		/// AddVirtualBuilding.
		/// </summary>
		private void UpgradeVirtualBuilding(Facility toUpgrade, BuildingType bt)
		{
			toUpgrade.UpgradeToType(bt);
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(bt);
			if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
			{
				this.SetWallLevel(bt.BuildingLevel + 1);
			}
			else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
			{
				this.SetTowerUpgradeLevel(bt.BuildingLevel + 1);
			}
		}

		/// <summary>
		/// Removing a wall or tower facility resets that level to 0, which also recomputes the wall
		/// hit points.
		/// </summary>
		private void DestroyVirtualBuilding(Facility fac)
		{
			this.Facilities.Remove(fac);
			this.RebuiltCapabilityList();
			this.NotifyChangedCapabilities(fac.Type);
			BuildingType type = fac.Type;
			if (type.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
			{
				this.SetWallLevel(0);
			}
			else if (type.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
			{
				this.SetTowerUpgradeLevel(0);
			}
		}

		/// <summary>
		/// Hit points are the lowest value among wall-type replacements for the current wall, tech
		/// and tower levels, and architecture. Replacements of 300 and 250 for walls and 100 for a
		/// tower give 250. With no wall level the result is 0. With no wall-type replacement it
		/// stays int.MaxValue.
		/// </summary>
		private void SetMinWallHitPoints()
		{
			if (this.WallLevel == 0)
			{
				this.WallHitPoints = 0;
				return;
			}
			int minHitPoints = int.MaxValue;
			List<ProxyRef> wallProxies = this.SettlementDescription.GetWallProxies(0);
			if (wallProxies != null)
			{
				foreach (ProxyRef proxyRef in wallProxies)
				{
					WallProxy wallProxy = (WallProxy)proxyRef.Description;
					WallProxy.ReplacementInfo levelReplacement = wallProxy.GetLevelReplacement(this.WallLevel, this.WallTechLevel, this.TowerUpgradeLevel, this.Architecture);
					if (levelReplacement != null)
					{
						if (levelReplacement.HitPoints < minHitPoints)
						{
							if (levelReplacement.WallType == WallProxy.WallPieceType.Wall)
							{
								minHitPoints = levelReplacement.HitPoints;
							}
						}
					}
				}
			}
			this.WallHitPoints = minHitPoints;
		}

		/// <summary>
		/// Pads the list with zeros up to the player's index: index 4 with two entries adds three
		/// zeros, then increments.
		/// </summary>
		private static void AddToSettlementCount(Player p)
		{
			while (p.Index >= Settlement.settlementCounts.Count)
			{
				Settlement.settlementCounts.Add(0);
			}
			Settlement.settlementCounts[p.Index]++;
		}

		/// <summary>
		/// A count that is missing or already zero is logged and left alone, so it never goes
		/// negative.
		/// </summary>
		private static void ReduceSettlementCount(Player p)
		{
			if (p.Index >= Settlement.settlementCounts.Count || Settlement.settlementCounts[p.Index] <= 0)
			{
				MyDebug.Error("Settlements", "Reducing settlement count when it doesn't have any " + p.ToString());
				return;
			}
			Settlement.settlementCounts[p.Index]--;
		}

		/// <summary>
		/// Recounts from scratch by owner; requires every settlement's owner index to be below the
		/// player count.
		/// </summary>
		private static void InitSettlementCounts()
		{
			Settlement.settlementCounts = new List<int>(Player.Players.Count);
			for (int i = 0; i < Player.Players.Count; i++)
			{
				Settlement.settlementCounts.Add(0);
			}
			foreach (Settlement settlement in Settlement.Settlements)
			{
				Settlement.settlementCounts[settlement.Owner.Index]++;
			}
		}

		/// <summary>
		/// Returns null for an unknown description or when any footprint hex is taken. Tech, wall
		/// and tower levels are applied in that order so the hit points use the final values. Then
		/// virtual buildings matching those levels are added, and they set the same levels again.
		/// The city level is 0 or 1 for the two named description IDs and 2 for any other.
		/// </summary>
		public static Settlement PlaceTestSettlement(string descriptionName, Player p, SPos square, bool tiledRoof, int wallLevel, int wallTechLevel, int towerUpgradeLevel, ArchitecturalStyle architecture)
		{
			SettlementDescription settlementDescription = SettlementDescription.FindFromID(descriptionName);
			if (settlementDescription == null)
			{
				MyDebug.Warning("Unable to find settlement description " + descriptionName);
				return null;
			}
			foreach (SPos offset in settlementDescription.CoveredHexes)
			{
				SPos hex = square.GetOffsetPosition(offset.X, offset.Y);
				if (Settlement.Map[hex])
				{
					return null;
				}
			}
			Settlement settlement = new Settlement(settlementDescription, square, p, architecture);
			settlement.SetWallTechLevel(wallTechLevel);
			settlement.SetWallLevel(wallLevel);
			settlement.SetTowerUpgradeLevel(towerUpgradeLevel);
			settlement.SetMoat(false);
			if (tiledRoof)
			{
				settlement.VisualCapabilities.Add(new Capability(CapabilityType.RoofTiles, 1));
			}
			int level = (settlementDescription.ID == "Chinese Town") ? 0 : ((settlementDescription.ID == "Chinese City") ? 1 : 2);
			BuildingType cityLevelType = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.CityLevel, level);
			settlement.AddBuilding(cityLevelType);
			if (wallLevel > 0)
			{
				BuildingType wallType = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.Wall, wallLevel - 1);
				settlement.AddBuilding(wallType);
				if (towerUpgradeLevel > 0)
				{
					BuildingType towerType = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.Tower, towerUpgradeLevel - 1);
					settlement.AddBuilding(towerType);
				}
			}
			// Territory, cleared land, food hexes, labour and incoming land routes are set up only
			// after the buildings, so they see the final capabilities.
			SettlementHelper.SetInitialTerritory(settlement);
			SettlementHelper.ClearLandAroundSettlement(settlement);
			settlement.PopManager.UpdateFoodProductionHexes();
			settlement.PopManager.AllocateLabour();
			TradeManager.CheckNewIncomingLandRoutes(settlement);
			return settlement;
		}
	}
}
