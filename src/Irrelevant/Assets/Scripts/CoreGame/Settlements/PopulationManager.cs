using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Map;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements.SettlementHelpers;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	public class PopulationManager
	{
		public enum LabourTask
		{
			None = 0,
			Farming,
			Grazing,
			FarmImprovements,
			Clearing,
			RoadConstruction,
			ExternalConstruction,
			InternalConstruction,
			MilitaryService,
			Num
		};

		public readonly Settlement Settlement;

		public int TotalPopulation { get; private set; }

		public int MaxPopulation { get; private set; }

		public int Flocks { get; private set; }

		public bool WarnOfOvercrowding {
			// Integer arithmetic: with MaxPopulation 10 the threshold is 30/4 = 7, so 8 people
			// trigger the warning.
			get { return (TotalPopulation > (3 * MaxPopulation / 4)); }
		}

		public float FoodNeeded {
			get { return TotalPopulation; }
		}

		public int FoodStored { get; private set; }

		public int MaxStoredFood {
			get {
				// Storage scales with the StoreFood level times population; with no StoreFood
				// capability only half the population is kept, e.g. 30 people store 15.
				int maxFood = Settlement.Capabilities.Level(CapabilityType.StoreFood) * TotalPopulation;
				if (maxFood == 0) {
					maxFood = TotalPopulation / 2;
				}
				return maxFood;
			}
		}

		private List<int>[] PoolRegenerationTimes;
		private float fractionalPopulation;
		private float fractionalFlocks;

		private bool laborAllocationInvalid;
		private readonly short[] LabourAllocation = new short[(int)LabourTask.Num];
		private List<FoodSupplyHex> FarmedHexes;
		private List<FoodSupplyHex> GrazedHexes;

		/// <summary>
		/// Do not use! Only required if one of the other constructors is not used.
		/// </summary>
		private PopulationManager()
		{
			laborAllocationInvalid = true;
		}

		public PopulationManager(Settlement s)
		{
			Settlement = s;
			int numPools = SettlementRules.RecruitmentPools.Count;
			PoolRegenerationTimes = new List<int>[numPools];
			for (int i = 0; i < numPools; i++) {
				PoolRegenerationTimes[i] = new List<int>();
			}
			TotalPopulation = 0;
			laborAllocationInvalid = true;
		}

		/// <summary>
		/// Updates the population end orders at the end of a turn.
		/// </summary>
		public void TurnUpdate()
		{
			// Settler availability is sampled before the turn so the message fires only when the
			// civilian pool goes from empty to non-empty.
			bool civRecPoolNotEmpty = false;
			if (Settlement.Owner.IsHuman) {
				//we need to checking both before AND AFTER the turn, so store the state before the turn
				civRecPoolNotEmpty = TestCivilianRecPoolNotEmpty();
			}

			//before we calculate the current foodproduction, we need to make sure the labourallocation is up to date.
			if (laborAllocationInvalid)
				AllocateLabour();

			//Calculates the net food balance, and any adjustments to foodstored
			float netFood = 0;
			// netFood is the amount taken out of the store: positive for a deficit, capped at what
			// is stored, and negative for a surplus that is added to it.
			float projFood = GetProjectedFoodProduction();
			if (projFood < FoodNeeded) {
				netFood = FoodNeeded - projFood;
				Utils.ClampMax(ref netFood, FoodStored);
			} else {
				float foodSurplusAmount = projFood - FoodNeeded;
				const int popDivisor = 14;
				//if more than provided by city, increase.
				if (foodSurplusAmount < TotalPopulation / popDivisor) {
					foodSurplusAmount = TotalPopulation / popDivisor;
				}

				if (foodSurplusAmount < 1) {
					foodSurplusAmount = 1;
				}

				netFood = -foodSurplusAmount;
			}

			//sets the unrest
			Settlement.Unrest.SetEffectForFoodSurplusRatio();

			// Population and flocks are updated before the farmed and grazed hexes are re-ranked,
			// so growth uses this turn's allocation and the new allocation uses the new
			// population.
			UpdatePopulation();

			UpdateFlocks();

			UpdateRecruitmentPools();

			UpdateFoodProductionHexes();
			AllocateLabour();

			//add on the net food balance

			int carriedOverFood = (int)(FoodStored - netFood);
			Utils.ClampMax(ref carriedOverFood, MaxStoredFood);
			Utils.ClampMin(ref carriedOverFood, 0);
			FoodStored = carriedOverFood;

			//New civilian units recruitment pool message
			if (Settlement.Owner.IsHuman) {
				if (!civRecPoolNotEmpty) {
					if (TestCivilianRecPoolNotEmpty()) {
						PositiveEventMessage msg = new PositiveEventMessage (
							TextManager.Translate("EV New Settler Msg Name"),
							Settlement.Square,
							TextManager.Translate("EV New Settler Title"),
							TextManager.Translate("EV New Settler Msg"),
							"OE_Event_SettlerAvailable_01"
						);
						Settlement.Owner.AddMessage(msg);
					}
				}
			}
		}

		/// <summary>
		/// Should be called after the game is loaded, to make sure everything is up-to-date
		/// </summary>
		public void OnGameLoaded()
		{
			//resize the pool regenerating lists, if the number of pools has increased since the last version. Then the new elements will be placed with new regenerating lists
			if (PoolRegenerationTimes.Length != SettlementRules.RecruitmentPools.Count) {
				int resizeLength = PoolRegenerationTimes.Length;
				Array.Resize(ref PoolRegenerationTimes, SettlementRules.RecruitmentPools.Count);
				for (int i = resizeLength; i < PoolRegenerationTimes.Length; i++) {
					PoolRegenerationTimes[i] = new List<int>();
				}
			}
		}


		/// <returns>
		/// The C.R.C.
		/// </returns>
		public uint GetCRC()
		{
			CRC32 crc = new CRC32();
			crc.Include(TotalPopulation);
			crc.Include(fractionalPopulation);
			crc.Include(Flocks);
			crc.Include(fractionalFlocks);
			crc.Include(FoodStored);
			crc.Include(LabourAllocation);
			// FarmedHexes and GrazedHexes must be set (by UpdateFoodProductionHexes) before this
			// is called, and their order feeds into the checksum.
			for (int i = 0; i < FarmedHexes.Count; i++) {
				crc.Include(FarmedHexes[i].Pos.X);
				crc.Include(FarmedHexes[i].Pos.Y);
				crc.Include(FarmedHexes[i].LabourAllocated);
				crc.Include(FarmedHexes[i].RawFoodProduction1);
			}
			for (int i = 0; i < GrazedHexes.Count; i++) {
				crc.Include(GrazedHexes[i].Pos.X);
				crc.Include(GrazedHexes[i].Pos.Y);
				crc.Include(GrazedHexes[i].LabourAllocated);
				crc.Include(GrazedHexes[i].RawFoodProduction1);
			}
			return crc.CRC;
		}

		internal short[] GetLaborAllocation()
		{
			if (laborAllocationInvalid)
				AllocateLabour();
			return LabourAllocation;
		}

		internal void EnsureLaborAllocationUpToDate()
		{
			if (laborAllocationInvalid)
				AllocateLabour();
		}

		internal void MarkLaborAllocationInvalid()
		{
			laborAllocationInvalid = true;
		}

		internal List<FoodSupplyHex> GetFarmedHexes()
		{
			if (laborAllocationInvalid)
				AllocateLabour();
			return FarmedHexes;
		}

		internal List<FoodSupplyHex> GetGrazedHexes()
		{
			if (laborAllocationInvalid)
				AllocateLabour();
			return GrazedHexes;
		}

		public int[] GetAvailableInRecruitmentPools()
		{
			int[] poolsList = GetUnitsInRecruitmentPools();
			for (int i = 0; i < poolsList.Length; i++) {
				// Each entry in a pool's regeneration list is one point in use until its turn, so
				// availability is the pool size minus the list length, floored at 0.
				poolsList[i] -= PoolRegenerationTimes[i].Count;
				if (poolsList[i] < 0) {
					poolsList[i] = 0;
				}
			}
			return poolsList;
		}

		public int[] GetUnitsInRecruitmentPools()
		{
			//Check recruitment pools
			List<SettlementRules.RecruitmentPool> pools = SettlementRules.RecruitmentPools;
			int[] poolsList = new int[pools.Count];
			for (int i = 0; i < pools.Count; i++) {
				SettlementRules.RecruitmentPool pool = pools[i];

				//Handle apop points first
				if (pool.AmountPerPop > 0) {
					int val = (int)(TotalPopulation * pool.AmountPerPop);
					if (pool.Max > 0 && val > pool.Max) {
						val = pool.Max;
					}
					poolsList[i] = val;
				}

				//Handle flat points second, as they might be thrown away by the cap on appop pools.

				//Look through facilities
				foreach (Facility fac in Settlement.Facilities) {
					int poolPoints = fac.Type.Level(pool.Capability);
					if (poolPoints > 0) {
						poolsList[i] += poolPoints;
					}
				}

				if (pool.IsPeasant) {
					poolsList[i] = (int)(poolsList[i] * Settlement.Owner.Edicts.MilitiaAvailability);
				}
				if (pool.IsNoble) {
					int noblePoolReduction = Settlement.Owner.Capabilities.Level(CapabilityType.ReducedNobleRecruitment);
					if (noblePoolReduction > 0) {
						float reductionFactor = (100 - noblePoolReduction) / 100f;
						poolsList[i] = (int)(poolsList[i] * reductionFactor);
					}
				}
			}
			//Handle pools split with the tribal units. Adjust the number reported in them by the food actually being produced.
			if (Flocks > 0) {
				int sharedPoolIndex = pools.FindIndex(x => x.SplitWithTribal);
				int rabbleIndex = pools.FindIndex(x => (x.AmountPerPop == 0) && x.IsTribal && x.IsPeasant);
				if (sharedPoolIndex != -1 && rabbleIndex != -1) {
					if (Settlement.FarmImprovements.Count == 0) {
						//No farmers - all shared pool points are from tribes
						poolsList[rabbleIndex] = poolsList[sharedPoolIndex];
						poolsList[sharedPoolIndex] = 0;
					}
					else {
						float farmerShare = (float)Flocks / (Flocks + Settlement.FarmImprovements.Count * 2);
						int newVal = Mathf.CeilToInt(farmerShare * poolsList[sharedPoolIndex]);
						if (newVal > poolsList[sharedPoolIndex]) {
							newVal = poolsList[sharedPoolIndex];
						}
						poolsList[rabbleIndex] = newVal;
						poolsList[sharedPoolIndex] -= newVal;
					}
				}
			}
			return poolsList;
		}

		public void UsePoolPoint(int poolIndex)
		{
			//Add to recruitment pool regeneration
			int turnInWhichRegenerated = GetRegenerationTurn(poolIndex);
			AddItemToRegenList(PoolRegenerationTimes[poolIndex], turnInWhichRegenerated);
		}

		public void CancelPoolPoint(int poolIndex)
		{
			int regenerationTurn = GetRegenerationTurn(poolIndex);
			// Only a point whose regeneration turn matches one taken this turn is removed, so
			// cancelling in a later turn finds nothing.
			int indexInRegenList = PoolRegenerationTimes[poolIndex].IndexOf(regenerationTurn);
			if (indexInRegenList != -1) {
				PoolRegenerationTimes[poolIndex].RemoveAt(indexInRegenList);
			}
		}

		/// <summary>
		/// Gets the pool points in use
		/// </summary>
		/// <returns>
		/// The pool points in use.
		/// </returns>
		/// <param name='poolIndex'>
		/// Pool index.
		/// </param>
		public int GetPoolPointsInUse(int poolIndex)
		{
			return PoolRegenerationTimes[poolIndex].Count;
		}

		public bool HasPoolPointRecruitedInTurn(int poolIndex, int turn)
		{
			int regenerationTurn = GetRegenerationTurn(poolIndex, turn);
			int indexInRegenList = PoolRegenerationTimes[poolIndex].IndexOf(regenerationTurn);
			return (indexInRegenList != -1);
		}

		public void ReturnDisbandedPoolPoint(int poolIndex, int turnRecruited, int turnsUntilAvailable)
		{
			int regenerationTurn = GetRegenerationTurn(poolIndex, turnRecruited);
			int turnBecameDisbanded = GameController.CurrentTurn + turnsUntilAvailable;
			// A disbanded point only moves earlier, never later; its old entry is removed and
			// re-added so the list stays sorted.
			if (regenerationTurn > turnBecameDisbanded) {
				int indexInRegenList = PoolRegenerationTimes[poolIndex].IndexOf(regenerationTurn);
				if (indexInRegenList != -1) {
					PoolRegenerationTimes[poolIndex].RemoveAt(indexInRegenList);
					//Now add it back with the new regeneration turn
					AddItemToRegenList(PoolRegenerationTimes[poolIndex], turnBecameDisbanded);
				}
			}
		}

		/// <summary>
		/// Gets the turns until the next pool point for this pool becomes available for
		/// recruitment, or returns -1 if there are none to wait for.
		/// </summary>
		/// <returns>The turns until the next pool unit available in.</returns>
		/// <param name="poolIndex">Population Pool index.</param>
		public int GetTurnsUntilNextPoolUnitAvailableIn(int poolIndex)
		{
			if (PoolRegenerationTimes[poolIndex].Count > 0) {
				// The list is kept sorted ascending, so index 0 is the soonest regeneration.
				return PoolRegenerationTimes[poolIndex][0] - GameController.CurrentTurn;
			}
			return -1;
		}

		static int civilianRecruitmentPoolIndex = -1;
		static List<UnitType> settlerUnits = new List<UnitType>();
		public bool TestCivilianRecPoolNotEmpty()
		{
			//a list of units in the pools
			int[] recruitmentPoolsList = GetAvailableInRecruitmentPools();

			// The settler pool index and settler unit list are cached statically across all
			// settlements and filled on the first call that finds a settler type.
			if (civilianRecruitmentPoolIndex == -1) {
				//one time only - runs first time through
				//find the index of the recruitment pool that produces settlers
				foreach (UnitType ut in UnitType.Types.Values) {
					if (ut.Has(CapabilityType.FoundSettlement)) {
						civilianRecruitmentPoolIndex = ut.RecruitmentPool.Index;
						break;
					}
				}

				//if there is no recruitment pool for settlers
				if (civilianRecruitmentPoolIndex == -1) {
					return false;
				}

				//find a list of units, that are settlers
				foreach (UnitType ut in UnitType.Types.Values) {
					if (ut.Has(CapabilityType.FoundSettlement)) {
						settlerUnits.Add(ut);
					}
				}


			}

			//there are no settlers recruitable
			if (recruitmentPoolsList[civilianRecruitmentPoolIndex] == 0) {
				return false;
			}

			//now look for settlers that are recruitable - one unit type for the settler Recruitment pool is not recruitable
			foreach (UnitType ut in settlerUnits) {

				//settlers are too expensive
				if (TotalPopulation < ut.PopulationCost)
					continue;

				//players demographics requirement
				if (!ut.StaticRequirements.Met(Settlement.Owner))
					continue;

				//settlements requirement
				if (!ut.Requirements.Met(Settlement.Owner, Settlement))
					continue;

				return true;
			}
			return false;
		}


		public void NotifyMaxPopulationChanged()
		{
			MaxPopulation = Settlement.Capabilities.Level(CapabilityType.MaxPopulation);
		}

		public void AddPopulation(int pop)
		{
			TotalPopulation += pop;
			if (TotalPopulation > MaxPopulation) {
				// AddPopulation and SetPopulation clamp to MaxPopulation; UndoRecruitment does
				// not, so returned population can exceed the maximum.
				TotalPopulation = MaxPopulation;
			}
			laborAllocationInvalid = true;
		}

		public void RemovePopulation(int pop)
		{
			TotalPopulation -= pop;
			if (TotalPopulation < 0) {
				TotalPopulation = 0;
				fractionalPopulation = 0f;
			}
			laborAllocationInvalid = true;
		}

		public void SetPopulation(int pop)
		{
			TotalPopulation = pop;
			if (TotalPopulation > MaxPopulation) {
				TotalPopulation = MaxPopulation;
			}
			fractionalPopulation = 0f;
			laborAllocationInvalid = true;
		}

		#region Growth

		public float GetProjectedGrowthRate()
		{
			float growth = 0f;

			float projFood = GetProjectedFoodProduction();
			if (projFood < FoodNeeded) {
				float foodUsedFromStore = FoodNeeded - projFood;
				Utils.ClampMax(ref foodUsedFromStore, FoodStored);
				projFood += foodUsedFromStore;
			}

			// Food taken from the store counts as eaten for the growth modifier, so a stocked
			// settlement grows as if fed.
			growth += SettlementRules.GetGrowthModifierForFood(projFood, FoodNeeded);

			growth *= SettlementRules.GetOvercrowdingGrowthFactor(TotalPopulation, MaxPopulation);

			if (growth > 0f) {
				// The difficulty modifier scales only growth, never decline.
				growth *= Difficulty.GetGrowthModifier(Settlement.Owner.IsHuman);
			}

			return growth;
		}

		public void RemovePopulationForUnit(int pop)
		{
			TotalPopulation -= pop;

			if (TotalPopulation < 0) {
				TotalPopulation = 0;
				fractionalPopulation = 0f;
			}

			laborAllocationInvalid = true;
		}

		public void UndoRecruitment(int pop)
		{
			TotalPopulation += pop;
			laborAllocationInvalid = true;
		}

		internal void DoPackedHordeAttrition(SPos pos)
		{
			// A packed horde has only the fixed city food plus unclaimed food resources on and
			// next to its tile; the rest comes from the store, then flocks, then population.
			int foodMissing = Mathf.FloorToInt(FoodNeeded - GetDomesticFoodProduction());
			if (foodMissing > 0) {
				//First we take into account the food available on the tile
				foodMissing -= GetFoodAvailableForHordeFromResources(pos);
			}
			if (foodMissing > 0) {
				if (FoodStored > foodMissing) {
					FoodStored -= foodMissing;
					foodMissing = 0;
				}
				else {
					foodMissing -= FoodStored;
					FoodStored = 0;

					// At least one flock is always kept when covering missing food; only the food
					// still missing after that turns into population loss.
					int maxLostFlocks = Flocks - 1;
					if (maxLostFlocks >= foodMissing) {
						RemoveFlocks(foodMissing);
						foodMissing = 0;
					}
					else {
						if (maxLostFlocks > 0) {
							foodMissing -= maxLostFlocks;
							RemoveFlocks(maxLostFlocks);
						}
						float growth = SettlementRules.GetGrowthModifierForFood(0, foodMissing);
						int lostPop = Mathf.FloorToInt(-growth * TotalPopulation);
						RemoveNegativeGrowth(lostPop);
					}
				}
			}
			// Flocks above two decline by the decline rate per extra flock each turn, with the
			// fraction carried over in fractionalFlocks.
			int minimumFlocks = 2;
			float nextFlockAmount = Flocks + fractionalFlocks;
			if (nextFlockAmount > minimumFlocks) {
				int extraFlocks = Flocks - minimumFlocks;
				nextFlockAmount -= extraFlocks * SettlementRules.FLockDeclineRate;
				int lostFlocks = Flocks - Mathf.FloorToInt(nextFlockAmount);
				if (lostFlocks > 0) {
					RemoveFlocks(lostFlocks);
				}
				fractionalFlocks = nextFlockAmount - Mathf.Floor(nextFlockAmount);
			}
		}




		private int GetFoodAvailableForHordeFromResources(SPos pos)
		{
			int foodAvailable = 0;
			if (MapResourceInstance.Map[pos]) {
				//There is a resource on the tile itself
				MapResourceInstance res = MapResourceInstance.GetResourceInHex(pos);
				if (res.OwningSettlement == null && res.Resource.UseType == ResourceUseType.FoodResource) {
					foodAvailable += res.Resource.Value;
				}
			}
			foreach (SPos neighPos in pos.Neighbours(SMap.CurWidth, SMap.CurHeight)) {
				if (MapResourceInstance.Map[neighPos]) {
					MapResourceInstance res = MapResourceInstance.GetResourceInHex(neighPos);
					if (res.OwningSettlement == null && res.Resource.UseType == ResourceUseType.FoodResource) {
						foodAvailable += res.Resource.Value;
					}
				}
			}
			return foodAvailable;
		}

		#endregion

		#region Flocks

		public void AddFlocks(int flocks)
		{
			Flocks += flocks;
			laborAllocationInvalid = true;
		}

		public void RemoveFlocks(int flocks)
		{
			Flocks -= flocks;
			if (Flocks < 0) {
				Flocks = 0;
				fractionalFlocks = 0f;
			}
			laborAllocationInvalid = true;
		}

		public void SetFlocks(int flocks)
		{
			Flocks = flocks;
			fractionalFlocks = 0f;
			laborAllocationInvalid = true;
		}

		/// <summary>
		/// This makes sure all flocks can get something to eat. Originally this was called in
		/// settlementwindow, but packed suits don't have a settlementwindow - so it has been added to
		/// here instead, and will handle both cases.
		/// It will be called when a new settlement is created after the turn, if flocks move out in a
		/// packed horde (at the start of the following turn) and when a portable settlement unpacks.
		/// Added 10-09-15 after winter feast was adding flocks without expanding territory
		/// </summary>
		public void ExpandTerritoryToAccomodateAllFlocks()
		{
			while (TestNeedToExpandGrazingTerritory()) {
				if (!ExpandTerritoryForGrazing()) {
					break;
				}
			}
		}

		#endregion
		#region Food production

		public float GetProjectedAvailableFood()
		{
			float projFood = GetProjectedFoodProduction();
			if (projFood < FoodNeeded) {
				float foodUsedFromStore = FoodNeeded - projFood;
				Utils.ClampMax(ref foodUsedFromStore, FoodStored);
				projFood += foodUsedFromStore;
			}
			return projFood;
		}

		//This is the amount of food that is produced this turn by the settlement.
		public float GetProjectedFoodProduction(bool includeTempSettlementEffects = true)
		{
			float food = GetProjectedFarmFoodProduction(includeTempSettlementEffects);
			food += GetProjectedGrazingFoodProduction();
			food += GetDomesticFoodProduction();
			food += GetResourceFoodProduction();
			return food;
		}

		#endregion

		#region Grain farming

		public float GetProjectedFarmFoodProduction(bool includeTempSettlementEffects = true)
		{
			if (laborAllocationInvalid)
				AllocateLabour();
			float result = FoodSupplyHex.GetTotalFarmingProduction(FarmedHexes);

			float multiplier = 1f;
			multiplier *= Settlement.Owner.Edicts.FoodProduction;

			int local_ag_prod_level = Settlement.Owner.Capabilities.Level(CapabilityType.AgriculturalProduction);
			if (local_ag_prod_level != 0) {
				multiplier += (local_ag_prod_level * 0.01f);
			}

			if (Settlement.Owner.GovernmentEffects != null) {
				float govMultiplier = Settlement.Owner.GovernmentEffects.Effects[(int)GovernmentType.GovEffect.RuralProduction];
				multiplier *= govMultiplier;
			}

			if (includeTempSettlementEffects) {
				EventEffectRecord record = Settlement.EventEffects.Find(x => x.Effect == EventEffectType.GrainProduction);
				if (record != null) {
					result += result * record.Parameter / 100f;
				}
			}

			return result * multiplier;
		}

		#endregion

		#region Grazing production

		public float GetProjectedGrazingFoodProduction()
		{
			if (laborAllocationInvalid)
				AllocateLabour();
			float result = FoodSupplyHex.GetTotalGrazingProduction(GrazedHexes);

			float multiplier = 1f;

			return result * multiplier;
		}

		#endregion

		#region Domestic production

		public float GetDomesticFoodProduction()
		{
			return SettlementRules.CityFood;
		}

		public float GetResourceFoodProduction()
		{
			float result = 0f;

			foreach (MapResourceInstance claimedResource in Settlement.Territory.claimedResources) {
				if (claimedResource.Resource.UseType == ResourceUseType.FoodResource) {
					result += claimedResource.Resource.Value;
				}
			}

			return result;
		}

		#endregion

		#region Labour allocation

		public void UpdateFoodProductionHexes()
		{
			FarmedHexes = SettlementHelper.GetRankedFarmableHexes(Settlement);
			GrazedHexes = SettlementHelper.GetRankedGrazableHexes(Settlement);
			this.laborAllocationInvalid = true;
		}

		/// <summary>
		/// Work out labour allocation to fill requests
		/// </summary>
		public void AllocateLabour()
		{
			//first clear allocation
			for (LabourTask j = LabourTask.None; j < LabourTask.MilitaryService; j++) {
				this.LabourAllocation[(int)j] = 0;
			}

			foreach (FoodSupplyHex f in FarmedHexes) {
				f.ClearLabour();
				//farmers cannot share
				f.FlocksAllocated = 0;
			}

			//allocation is now up to date until next change
			this.laborAllocationInvalid = false;

			//available
			int available = TotalPopulation - LabourAllocation[(int)LabourTask.MilitaryService];

			if (available <= 0) {
				return;
			}

			//work out who needs labour so we can give one to each
			short[] reqs = GetRequiredLabour();

			// First pass gives one worker to every task that asks for any, so no requested task is
			// starved before farming and grazing take their full share.
			for (LabourTask j = LabourTask.Farming; j < LabourTask.MilitaryService; j++) {
				if (reqs[(int)j] > 0) {
					LabourAllocation[(int)j]++;
					reqs[(int)j]--;
					available--;
					if (available == 0) {
						break;
					}
				}
			}

			//food allocated in hexes
			if (available >= reqs[(int)LabourTask.Farming]) {
				LabourAllocation[(int)LabourTask.Farming] += reqs[(int)LabourTask.Farming];
				available -= reqs[(int)LabourTask.Farming];
				reqs[(int)LabourTask.Farming] = 0;
			}
			else {
				LabourAllocation[(int)LabourTask.Farming] += (short)available;
				reqs[(int)LabourTask.Farming] -= (short)available;
				available = 0;
			}

			FoodSupplyHex.AllocateLabour(FarmedHexes, LabourAllocation[(int)LabourTask.Farming]);

			//flocks allocated to grazing hexes
			if (available >= reqs[(int)LabourTask.Grazing]) {
				LabourAllocation[(int)LabourTask.Grazing] += reqs[(int)LabourTask.Grazing];
				available -= reqs[(int)LabourTask.Grazing];
				reqs[(int)LabourTask.Grazing] = 0;
			}
			else {
				LabourAllocation[(int)LabourTask.Grazing] += (short)available;
				reqs[(int)LabourTask.Grazing] -= (short)available;
				available = 0;
			}

			// Flocks are placed only after the grazing labour total is final, since the number of
			// flocks that can graze depends on it.
			FoodSupplyHex.AllocateFlocks(GrazedHexes, LabourAllocation[(int)LabourTask.Grazing], Flocks);

			if (available == 0) {
				return;
			}

			//now allocate what is left - one each going around. may cause over-allocation, but that is
			//OK, we just need more food going to the food stockpile is all
			bool foundFirst = true;
			while (available > 0 && foundFirst) {
				foundFirst = false;
				for (LabourTask j = LabourTask.Farming; j < LabourTask.MilitaryService; j++) {
					if (reqs[(int)j] > 0) {
						LabourAllocation[(int)j]++;
						reqs[(int)j]--;

						available--;
						foundFirst = true;

						if (available == 0) {
							return;
						}
					}
				}
			}

			// Leftover workers go to the farmed hexes beyond their minimum, which only raises food
			// into the store; whatever the hexes cannot absorb is recorded as idle under None.
			int remaining = FoodSupplyHex.AllocateLabour(FarmedHexes, available);
			available -= remaining;
			LabourAllocation[(int)LabourTask.Farming] += (short)remaining;

			if (available > 0) {
				LabourAllocation[(int)LabourTask.None] = (short)available;
				available = 0;
			}
		}
		#endregion

		#region Internal stuff

		private int GetRegenerationTurn(int poolIndex)
		{
			return GetRegenerationTurn(poolIndex, GameController.CurrentTurn);
		}

		private int GetRegenerationTurn(int poolIndex, int turn)
		{
			SettlementRules.RecruitmentPool pool = SettlementRules.RecruitmentPools[poolIndex];
			int turnInWhichRegenerated = turn + pool.RegenTime;
			return turnInWhichRegenerated;
		}

		/// <summary>
		/// Adds an item to a sorted list.
		/// </summary>
		/// <param name="list">Sorted list.</param>
		/// <param name="newValue">New value.</param>
		private void AddItemToRegenList(List<int> list, int newValue)
		{
			if (list.Count == 0) {
				list.Add(newValue);
			}
			else {
				int count = list.Count;
				//First test if it should go on the end, because this is an extremely common case
				if (newValue > list[count - 1]) {
					list.Add(newValue);
				}
				else {
					//Search from the end by one, so we don't check the number of items twice
					int i = count - 1;
					// Scanning back from the end finds the first slot after a smaller value; equal
					// values are inserted before existing ones, which keeps the list sorted.
					for (; i > 0; i--) {
						if (newValue > list[i - 1]) {
							//if we have reached the start of the list, we drop through this loop with
							//i = 0
							//Otherwise we break from it here with i = index of this value
							break;
						}
					}
					//There are two cases here:
					//1. list not all checked, i = index of the value we want before
					//2. last item checked, i = 0, and we want to insert at i = 0
					//Both of these are what Insert will do with the given i
					list.Insert(i, newValue);
				}
			}
		}

		private void UpdateRecruitmentPools()
		{
			//update recruitment pools
			int poolCount = SettlementRules.RecruitmentPools.Count;
			for (int i = 0, nPools = poolCount; i < nPools; i++) {
				List<int> turns = PoolRegenerationTimes[i];
				int remove = 0;
				int j = 0;
				// Entries due this turn or earlier are counted from the front, relying on the
				// ascending order, then all removed from the front.
				while (j < turns.Count && turns[j++] <= GameController.CurrentTurn) {
					remove++;
				}
				for (int j2 = 0; j2 < remove; j2++) {
					turns.RemoveAt(0);
				}
			}
		}

		private void UpdatePopulation()
		{
			float projectedFinalPopulation = TotalPopulation + fractionalPopulation;
			float growthRate = GetProjectedGrowthRate();
			// The fractional carry is compounded with the whole population so small growth rates
			// add up over turns.
			projectedFinalPopulation += projectedFinalPopulation * growthRate;

			if (projectedFinalPopulation < 0) {
				projectedFinalPopulation = 0;
			}
			if (projectedFinalPopulation > MaxPopulation) {
				projectedFinalPopulation = MaxPopulation;
			}

			bool reduceFoodProduction = false;
			EventEffectRecord record = Settlement.EventEffects.Find(x => x.Effect == EventEffectType.GrainProduction);
			if (record != null) {
				reduceFoodProduction = record.Parameter > 0;
			}

			// While the grain-production event has a positive parameter, growth is capped at the
			// settlement's food without event effects plus one.
			if (reduceFoodProduction && growthRate > 0f) {
				//an event stopped food production
				//only population points produced less than one point of food can be used to grow population
				float foodProduction = GetProjectedFoodProduction(false) + 1f;
				if (projectedFinalPopulation > foodProduction) {
					projectedFinalPopulation = foodProduction;
				}
			}

			if (projectedFinalPopulation >= TotalPopulation) {
				projectedFinalPopulation -= TotalPopulation;
				int addGrowth = (int)Mathf.Floor(projectedFinalPopulation);
				if (addGrowth > 0) {
					AddGrowth(addGrowth);
					projectedFinalPopulation -= addGrowth;
				}
				fractionalPopulation = projectedFinalPopulation;
			}
			else {
				int projFloor = (int)Mathf.Floor(projectedFinalPopulation);
				int lostPop = TotalPopulation - projFloor;
				if (lostPop > 0) {
					RemoveNegativeGrowth(lostPop);
				}
				// On decline the carried fraction becomes negative or zero, since TotalPopulation
				// has already dropped to the floor of the target.
				projectedFinalPopulation -= TotalPopulation;
				fractionalPopulation = projectedFinalPopulation;
			}
		}

		private void RemoveNegativeGrowth(int lostPop)
		{
			TotalPopulation -= lostPop;
			MyDebug.Assert(TotalPopulation >= 0, "Settlement", "Population gone -ve " + Settlement.Name);
		}

		private void AddGrowth(int addedPop)
		{
			TotalPopulation += addedPop;
		}

		private void UpdateFlocks()
		{
			float nextFlockAmount = Flocks + fractionalFlocks;
			if (nextFlockAmount == 0f) {
				return;
			}
			int grazingFlocks = GetNumGrazedFlocks();
			// Flocks grow only when every flock is grazed and the owner has Pastoralism; otherwise
			// ungrazed flocks decline at the decline rate per excess flock.
			if (grazingFlocks >= Flocks) {
				if (Settlement.Owner.Capabilities.Has(CapabilityType.Pastoralism)) {
					float multiplier = SettlementRules.FlockGrowthRate;
					//make flocks grow
					nextFlockAmount += nextFlockAmount * multiplier;
					fractionalFlocks = nextFlockAmount - Mathf.Floor(nextFlockAmount);
					int addedFlocks = Mathf.FloorToInt(nextFlockAmount) - Flocks;
					if (addedFlocks > 0) {
						AddFlocks(addedFlocks);
						if (Flocks > grazingFlocks) {
							//we need more grazing territory
							if (TestNeedToExpandGrazingTerritory()) {
								ExpandTerritoryForGrazing();
							}
						}
					}
				}
			}
			else {
				int excessFlocks = Flocks - grazingFlocks;
				nextFlockAmount -= excessFlocks * SettlementRules.FLockDeclineRate;
				int lostFlocks = Flocks - Mathf.FloorToInt(nextFlockAmount);
				if (lostFlocks > 0) {
					RemoveFlocks(lostFlocks);
				}
				fractionalFlocks = nextFlockAmount - Mathf.Floor(nextFlockAmount);
			}
		}

		/// <summary>
		/// Returns true if we have more flocks than there are grazing hexes
		/// </summary>
		/// <returns>true if we need more grazing territory</returns>
		private bool TestNeedToExpandGrazingTerritory()
		{
			int hexes = 0;

			foreach (SPos s in Settlement.Territory.hexes) {
				// Farmed hexes are excluded, so farmland never counts toward grazing capacity.
				if (FarmedHexes.Exists(x => x.Pos == s)) {
					continue;
				}
				TerrainType terrain = SMap.Current.GetTerrain(s);
				hexes += terrain.Grazing;
			}

			if (Flocks > hexes) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Claim a new hex with grazing.
		/// </summary>
		/// <returns></returns>
		private bool ExpandTerritoryForGrazing()
		{
			int range = Settlement.Capabilities.Level(CapabilityType.CityMaxRange);
			if (Settlement.Owner.Capabilities.Has(CapabilityType.Nomadism)) {
				range++;
			}
			int owner = Settlement.Owner.Index;
			SPos pos = new SPos(-1, -1);
			int value = 0;
			foreach (SPos s in Settlement.Territory.adjacentHexes) {
				if (Settlement.Square.Distance(s) > range) {
					continue;
				}
				if (ControlMap.OwnerIndex(s) == -1) {
					TerrainType terrain = SMap.Current.GetTerrain(s);
					if (terrain.Grazing == 0) {
						continue;
					}
					// Candidate value is grazing*10 adjusted by one: lowered next to the owner's
					// own settlements, raised next to another owner's; the first highest value
					// wins ties.
					int v = terrain.Grazing * 10;
					if (v < value) {
						continue;
					}
					if (UnitStack.Map[s] && UnitStack.Map.GetFirst(s).Player != Settlement.Owner) {
						continue;
					}
					bool neigh = false;
					bool enemy = false;
					foreach (SPos neighPos in s.Neighbours(SMap.CurWidth, SMap.CurHeight)) {
						int i = ControlMap.SettlementID(neighPos);
						if (i != -1 && i != Settlement.UniqueID) {
							Settlement neighSettlement = Settlement.FindFromID(i);
							if (neighSettlement == null) {
								MyDebug.Error("Settlement", "ID for adjacent settlement not found");
								continue;
							}
							if (neighSettlement.Owner == this.Settlement.Owner) {
								neigh = true;
							}
							else {
								enemy = true;
							}
						}
					}

					if (neigh) {
						v--;
					}
					else if (enemy) {
						v++;
					}

					if (v > value) {
						value = v;
						pos = s;
					}
				}
			}

			// A position of (-1, -1) means no unowned grazing hex within range was found, and the
			// caller's expansion loop stops.
			if (pos.X != -1) {
				Settlement.Territory.Add(pos);
				MapPatch patch = MapPatch.GetPatch(pos);
				patch.Invalidate();
				return true;
			}
			return false;
		}

		private int GetNumGrazedFlocks()
		{
			int grazingFlocks = 0;
			foreach (FoodSupplyHex h in GrazedHexes) {
				grazingFlocks += h.FlocksAllocated;
			}
			return grazingFlocks;
		}
			
		private short[] GetRequiredLabour()
		{
			short[] requirements = new short[(int)LabourTask.Num];
			List<BuildingQueue.QueueItem> q;
			q = Settlement.ClearanceImprovementQueue.Items;
			if (q.Count > 0) {
				// Only the head of each queue is checked; an enemy army on that hex drops the
				// whole queue's labour demand to zero for this allocation.
				if (!StackHelper.ContainsNonAlliedArmy(q[0].Pos, Settlement.Owner)) {
					requirements[(int)LabourTask.Clearing] = 2;
				}
			}
			q = Settlement.FarmImprovementQueue.Items;
			if (q.Count > 0) {
				if (!StackHelper.ContainsNonAlliedArmy(q[0].Pos, Settlement.Owner)) {
					requirements[(int)LabourTask.FarmImprovements] = 2;
				}
			}
			q = Settlement.RoadImprovementQueue.Items;
			if (q.Count > 0) {
				if (!StackHelper.ContainsNonAlliedArmy(q[0].Pos, Settlement.Owner)) {
					requirements[(int)LabourTask.RoadConstruction] = 2;
				}
			}
			q = Settlement.ExternalBuildQueue.Items;
			if (q.Count > 0) {
				if (!StackHelper.ContainsNonAlliedArmy(q[0].Pos, Settlement.Owner)) {
					requirements[(int)LabourTask.ExternalConstruction] = 4;
				}
			}
			q = Settlement.InternalBuildQueue.Items;
			if (q.Count > 0) {
				// Internal building is not checked for hostile armies, unlike the other queues,
				// because it has no map position tested here.
				requirements[(int)LabourTask.InternalConstruction] = 4;
			}

			// Only food beyond the fixed city food needs farmers; when city food alone covers the
			// population, farming requirement stays zero.
			float requiredFood = FoodNeeded - SettlementRules.CityFood;
			if (requiredFood > 0) {
				requirements[(int)LabourTask.Farming] = FoodSupplyHex.GetMinFarmLabourToFeedPopulation(FarmedHexes, requiredFood);
			}

			int grazingHexesNeeded = FoodSupplyHex.CalcGrazingHexesNeeded(GrazedHexes, Flocks);
			requirements[(int)LabourTask.Grazing] = (short)Mathf.CeilToInt(grazingHexesNeeded * SettlementRules.LaborNeededPerGrazedHex);

			return requirements;
		}


		#endregion
	}
}
