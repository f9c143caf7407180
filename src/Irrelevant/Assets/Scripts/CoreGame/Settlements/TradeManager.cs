/*
 * Tracks the trade of one settlement, or of one resource trade network when the manager is created
 * from a ResourceTradeNetwork. It keeps the routes in and out of that place, the items it
 * produces, requires, can obtain and forwards onward, and the export and internal trade values
 * those items earn. UpdateTrade rebuilds everything in fixed phases across every settlement
 * manager and every resource network manager. Between updates, handlers for capability changes,
 * roads, cleared or blocked hexes, ownership and diplomacy add, re-path or destroy routes. Those
 * handlers also clear IsUpToDate or InternalUpToDate, so the export and internal trade getters
 * recalculate lazily. Static state shared by all managers holds the distance bounds taken from
 * building types, the pending lists of affected settlement IDs, and the list of resource network
 * managers that is saved and loaded with the game.
 */
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Rules;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	/// <summary>
	/// Usually only one of Settlement and TradeNetwork is set, chosen by the constructor used. Many
	/// members branch on Settlement == null to treat the manager as a resource network: no owner,
	/// efficiency 1, and demand taken from TradeNetwork.Demand instead of population.
	/// </summary>
	public class TradeManager
	{
		public readonly Settlement Settlement;
		public readonly ResourceTradeNetwork TradeNetwork;
		/// <summary>
		/// Filled once by the static constructor. StartingTradeDistance is the smallest positive
		/// land trade distance of any building type and MaxTradeDistance the largest; the water
		/// pair works the same way. If no building type has a positive level, the starting values
		/// stay int.MaxValue.
		/// </summary>
		public static int StartingTradeDistance,MaxTradeDistance,StartingWaterTradeDistance,MaxWaterTradeDistance;

		#region temporary variables
		/// <summary>
		/// Sum of the per-item internal trade values. It is reset by PrepareForUpdate and by
		/// CalculateInternalTrade before each recount.
		/// </summary>
		private int TotalInternalTrade;

		/// <summary>
		/// IDs of settlements within reach of a new road or a newly cleared hex. OnRoadAdded and
		/// OnHexCleared only record them here; UpdateTrade processes and clears both lists in its
		/// first phase.
		/// </summary>
		private static List<int> AffectedByNewRoads = new List<int>(), AffectedByNewClearance = new List<int>();
		/// <summary>
		/// One manager per resource trade network. CreateResourceTradeManagers rebuilds the list,
		/// or LoadGame takes it from the save; UpdateTrade appends these managers after all
		/// settlement managers.
		/// </summary>
		private static List<TradeManager> ResourceNetworkTradeManagers = new List<TradeManager>();
		#endregion

		#region derived game data
		/// <summary>
		/// Items this manager wants to import. For a settlement this is every item it does not
		/// produce, plus produced items flagged TradeEvenIfProduced; for a network it is the
		/// network's own list.
		/// </summary>
		public readonly List<TradeItem> ItemsRequired = new List<TradeItem>();
		/// <summary>
		/// Items this manager can send out. The list holds its own production plus any onward items
		/// added by SetOnwardItem during an update.
		/// </summary>
		public readonly List<TradeItem> ItemsSupplied = new List<TradeItem>();
		/// <summary>
		/// Snapshot of ItemsSupplied copied in PostUpdate. Between updates it is adjusted
		/// incrementally by OnItemsSuppliedChanged, OnForwardingChanged and
		/// RemoveUnavailableOnwardItems.
		/// </summary>
		public readonly List<TradeItem> ItemsCurrentlySupplied = new List<TradeItem>();
		/// <summary>
		/// Items received through trade and passed on to further destinations. The list is only
		/// filled while OnwardTrade is true.
		/// </summary>
		public readonly List<TradeItem> OnwardItems = new List<TradeItem>();
		/// <summary>
		/// Parallel to OnwardItems: the entry at the same index is the number of hops that item has
		/// travelled. Every removal here removes the same index from both lists, and OnGameLoaded
		/// rebuilds this list if the two counts differ.
		/// </summary>
		public List<int> OnwardLegs = new List<int>();
		/// <summary>
		/// Items this place can use, whether produced locally or importable over an incoming route.
		/// </summary>
		public readonly List<TradeItem> ItemsAvailable = new List<TradeItem>();
		/// <summary>
		/// Parallel to ItemsRequired by index: how many incoming routes can supply each required
		/// item. CheckSupplyForDemand rebuilds it, and GetDemand divides demand by it.
		/// </summary>
		public readonly List<int> NumSources = new List<int>();
		public readonly List<TradeRoute> IncomingRoutes = new List<TradeRoute>();
		public readonly List<TradeRoute> OutgoingRoutes = new List<TradeRoute>();
		/// <summary>
		/// Per-item export values from the last CalculateExports. GetExports refreshes them first
		/// when IsUpToDate is false.
		/// </summary>
		readonly List<ExportRecord> Exports = new List<ExportRecord>();
		/// <summary>
		/// Per-item internal trade values from the last CalculateInternalTrade. GetInternalTrade
		/// refreshes them first when InternalUpToDate is false.
		/// </summary>
		readonly List<ExportRecord> InternalTrade = new List<ExportRecord>();
		#endregion

		#region properties
		/// <summary>
		/// Highest land trade distance among undamaged facilities, as set by CheckCapabilities.
		/// Zero means no land trade is possible.
		/// </summary>
		public int TradeDistance { get; private set; }
		public int WaterTradeDistance { get; private set; }
		/// <summary>
		/// Highest trade level from undamaged facilities that have no water trade distance.
		/// GetValueOfExportingItem uses it for land routes and multiplies it by 1.2 on road routes.
		/// </summary>
		public int TradeLevel { get; private set; }
		/// <summary>
		/// Highest trade level from undamaged facilities that also have a water trade distance.
		/// GetValueOfExportingItem uses it for water routes.
		/// </summary>
		public int WaterTradeLevel { get; private set; }
		/// <summary>
		/// True when any undamaged facility has the OnwardTrade capability. This lets goods
		/// received by trade be forwarded to this manager's own destinations.
		/// </summary>
		public bool OnwardTrade { get; private set; }
		private int TotalExportValue { get; set; }
		/// <summary>
		/// False after anything that affects export values. GetExports and GetTotalExportValue then
		/// run RecalculateExports before answering.
		/// </summary>
		public bool IsUpToDate { get; private set; }
		/// <summary>
		/// Same as IsUpToDate, but for the internal trade values read through GetInternalTrade and
		/// GetInternalTradeValue.
		/// </summary>
		public bool InternalUpToDate { get; private set; }

		#region readonly
		/// <summary>
		/// Null for resource network managers.
		/// </summary>
		public Player Owner { get { return Settlement == null ? null : Settlement.Owner; } }
		/// <summary>
		/// A resource network has no square, so this logs an error and returns (0,0). Callers that
		/// path from Origin therefore need a settlement manager.
		/// </summary>
		public SPos Origin {  get {
				if (Settlement != null)
					return Settlement.Square;
				MyDebug.Error("Trade", "Trying to get origin of resource trade network");
				return new SPos(0, 0);
			}  }

		#endregion
		#endregion

		/// <summary>
		/// Settlement managers are built here; TradeNetwork stays null.
		/// </summary>
		public TradeManager(Settlement s)
		{ 
			Settlement = s;
		}

		/// <summary>
		/// Used only by CreateResourceTradeManagers; Settlement stays null.
		/// </summary>
		TradeManager(ResourceTradeNetwork rtn)
		{ 
			TradeNetwork = rtn;
		}

		TradeManager() { }

		/// <summary>
		/// Scans all building types twice, once for land and once for water distance. Example: if
		/// the TradeDistance levels are 0, 3 and 5, StartingTradeDistance becomes 3 and
		/// MaxTradeDistance becomes 5. Buildings with level 0 never lower the starting value, and
		/// the maximums start from the default of 0.
		/// </summary>
		static TradeManager()
		{
			StartingTradeDistance = StartingWaterTradeDistance = int.MaxValue;
			foreach (BuildingType bt in BuildingType.Types.Values)
			{
				int level = bt.Capabilities.Level(CapabilityType.TradeDistance);
				if (level > 0 && level < StartingTradeDistance)
				{
					StartingTradeDistance = level;
				}
				if (level > MaxTradeDistance)
				{
					MaxTradeDistance = level;
				}
			}
			foreach (BuildingType bt in BuildingType.Types.Values)
			{
				int level = bt.Capabilities.Level(CapabilityType.WaterTradeDistance);
				if (level > 0 && level < StartingWaterTradeDistance)
				{
					StartingWaterTradeDistance = level;
				}
				if (level > MaxWaterTradeDistance)
				{
					MaxWaterTradeDistance = level;
				}
			}
		}
		
		/// <summary>
		/// Destroys every route touching this place, then purges destroyed routes once. It loops
		/// over a copy of both lists, so any change Destroy makes to IncomingRoutes or
		/// OutgoingRoutes cannot break the enumeration.
		/// </summary>
		public void OnSettlementDestroyed()
		{
			List<TradeRoute> tempList = new List<TradeRoute>(IncomingRoutes);
			tempList.AddRange(OutgoingRoutes);
			foreach (TradeRoute tr in tempList)
			{
				tr.Destroy();
			}
			TradeRoute.RemoveDestroyedRoutes();
		}

		/// <summary>
		/// Recomputes all trade capabilities from undamaged facilities, then compares them with the
		/// old values to decide which follow-ups to run. Order matters: level changes switch route
		/// methods first, then distance changes destroy, re-path or create routes, then forwarding
		/// is updated, and finally resource network links are added or dropped.
		/// </summary>
		public void CheckCapabilities()
		{
			int oldTradeDistance = TradeDistance;
			int oldWaterTradeDistance = WaterTradeDistance;
			int oldTradeLevel = TradeLevel;
			int oldWaterTradeLevel = WaterTradeLevel;
			bool oldOnwardTrade = OnwardTrade;
			WaterTradeDistance = TradeDistance = TradeLevel = WaterTradeLevel = 0;
			OnwardTrade = false;
			if (Settlement != null)
			{
				foreach (Facility f in Settlement.Facilities)
				{
					if (f.IsDamaged)
						continue;
					BuildingType bt = f.Type;
					int level = bt.Level(CapabilityType.TradeDistance);
					if (level > TradeDistance)
						TradeDistance = level;
					int waterLevel = bt.Level(CapabilityType.WaterTradeDistance);
					if (waterLevel > WaterTradeDistance)
						WaterTradeDistance = waterLevel;
					// A trade level from a building that also has a water trade distance only
					// counts toward WaterTradeLevel. Example: a building with TradeLevel 2 and
					// WaterTradeDistance 4 raises WaterTradeLevel to 2 and leaves TradeLevel
					// unchanged.
					int tradeLevel = bt.Level(CapabilityType.TradeLevel);
					if (tradeLevel > 0)
					{
						if (waterLevel > 0)
						{
							if (tradeLevel > WaterTradeLevel)
								WaterTradeLevel = tradeLevel;
						}
						else if (tradeLevel > TradeLevel)
							TradeLevel = tradeLevel;
					}
					if (bt.Has(CapabilityType.OnwardTrade))
						OnwardTrade = true;
				}
			}
			// Export values scale with the trade level, so any level change makes exports stale
			// and may make water or land the better method for existing routes.
			if (TradeLevel != oldTradeLevel || WaterTradeLevel != oldWaterTradeLevel)
			{
				IsUpToDate = false;
				CheckAnyRoutesNeedToChangeMethod();
			}
			if (TradeDistance != oldTradeDistance || WaterTradeDistance != oldWaterTradeDistance)
			{
				int landDistanceChange = TradeDistance - oldTradeDistance;
				int waterDistanceChange = WaterTradeDistance - oldWaterTradeDistance;
				OnTradeDistanceChanged(landDistanceChange, waterDistanceChange);
				// Only a switch of water trade between zero and non-zero can flip the best method
				// for incoming routes; a change in range alone does not.
				if ((WaterTradeDistance == 0 && oldWaterTradeDistance != 0) || (oldWaterTradeDistance == 0 && WaterTradeDistance != 0))
				{
					CheckIncomingRoutesNeedToChangeMethod();
				}
				// A settlement that just became a port is offered water routes from every other
				// port that may trade with it.
				if (WaterTradeDistance > 0 && oldWaterTradeDistance == 0 && Settlement != null)
				{
					OnPortAdded(Settlement);
				}
			}
			if (OnwardTrade != oldOnwardTrade)
			{
				OnForwardingChanged();
			}
			// A land trade distance that goes from zero to positive links this settlement to the
			// resource networks it claims. OnRessourceLost destroys network routes whose end hex
			// is no longer claimed, then calls OnResourceAcquired, which returns at once while
			// TradeDistance is 0.
			if (TradeDistance > 0 && oldTradeDistance == 0)
			{
				OnResourceAcquired();
			}
			else if (TradeDistance == 0 && oldTradeDistance > 0)
			{
				OnRessourceLost();
			}
		}

		/// <summary>
		/// Incremental update after production changes, without waiting for UpdateTrade. A produced
		/// item leaves ItemsRequired and OnwardItems, since own production replaces forwarded
		/// goods, and joins the supplied and available lists. An item that is not produced becomes
		/// required, stays in the supplied list only if it is forwarded, and stays available only
		/// while an active incoming route carries it.
		/// </summary>
		public void OnItemsSuppliedChanged()
		{
			//recheck what is produced and then change anything that is 
			bool demandChanged = false;
			bool totalSupplyChanged = false;
			bool[] hasSupply = GetItemsProduced();
			for (int i = 0; i < TradeItem.Items.Count; i++)
			{
				TradeItem ti = TradeItem.Items[i];
				if (hasSupply[i])
				{
					if (ItemsRequired.Contains(ti))
					{
						ItemsRequired.Remove(ti);
						demandChanged = true;
					}
					if (!ItemsCurrentlySupplied.Contains(ti))
					{
						ItemsCurrentlySupplied.Add(ti);
						totalSupplyChanged = true;
					}
					if (!ItemsAvailable.Contains(ti))
					{
						ItemsAvailable.Add(ti);
					}
					if (OnwardItems.Contains(ti))
					{
						// The index is read before the removal so that the matching entry in the
						// parallel OnwardLegs list is removed too.
						int index = OnwardItems.IndexOf(ti);
						OnwardItems.Remove(ti);
						OnwardLegs.RemoveAt(index);
						totalSupplyChanged = true;
					}
				}
				else
				{
					if (ItemsCurrentlySupplied.Contains(ti) && !OnwardItems.Contains(ti))
					{
						ItemsCurrentlySupplied.Remove(ti);
						totalSupplyChanged = true;
					}
					if (!ItemsRequired.Contains(ti))
					{
						ItemsRequired.Add(ti);
						demandChanged = true;
					}
					if (ItemsAvailable.Contains(ti))
					{
						bool stillSupplied = false;
						foreach (TradeRoute tr in IncomingRoutes)
						{
							if (tr.Active)
							{
								if (tr.ItemsSupplied.Contains(ti))
								{
									stillSupplied = true;
									break;
								}
							}
						}
						if (!stillSupplied)
						{
							ItemsAvailable.Remove(ti);
						}
					}
				}
			}
			// Both flags are cleared so the next read of exports or internal trade recalculates
			// them.
			IsUpToDate = InternalUpToDate = false;
			// Domestic destinations are told their incoming goods changed. When demand changed,
			// sources are recounted for the new ItemsRequired and domestic sources have their
			// exports marked stale.
			if (totalSupplyChanged)
			{
				foreach (TradeRoute tr in OutgoingRoutes)
				{
					if (tr.IsDomestic)
						tr.Destination.IncomingItemsChanged(tr);
				}
			}
			if (demandChanged)
			{
				CheckSupplyForDemand();
				foreach (TradeRoute tr in IncomingRoutes)
				{
					if (tr.IsDomestic)
						tr.Source.OutgoingGoodsRequiredChanged(tr);
				}
			}
		}

		public bool CheckNewOutgoingRoutes()
		{
			// Checks every settlement in the game.
			return CheckNewOutgoingRoutes(Settlement.Settlements);
		}

		/// <summary>
		/// Only an active domestic route affected what this place obtains, so only such a route
		/// triggers the recheck.
		/// </summary>
		public void RemoveIncomingRoute(TradeRoute tr)
		{
			IncomingRoutes.Remove(tr);
			if (tr.Active && tr.IsDomestic)
			{
				IncomingItemsChanged(tr);
			}
		}
		/// <summary>
		/// IncomingItemsChanged runs before the route is added, so its loop over IncomingRoutes and
		/// its rebuild of ItemsAvailable do not yet include the new route.
		/// </summary>
		public void AddIncomingRoute(TradeRoute tr)
		{
			IncomingItemsChanged(tr);
			IncomingRoutes.Add(tr);
		}

		/// <summary>
		/// Only an active route contributed export value, so only then does this manager's export
		/// total go stale.
		/// </summary>
		public void RemoveOutgoingRoute(TradeRoute tr)
		{
			if (tr.Active)
			{
				IsUpToDate = false;
			}
			OutgoingRoutes.Remove(tr);
		}

		/// <summary>
		/// For each claimed resource that belongs to a trade network, finds that network's manager
		/// and a path from the settlement square to the resource hex within TradeDistance. It then
		/// creates a missing outgoing route and a missing incoming route along the reversed path.
		/// Settlement and Territory must be non-null here.
		/// </summary>
		public void OnResourceAcquired()
		{
			if (TradeDistance == 0)
			{
				return;
			}
			foreach (MapResourceInstance mri in Settlement.Territory.ClaimedResources)
			{
				if (mri.Resource.UseType != MapResource.Use.Network)
					continue;
				ResourceTradeNetwork tradeNetwork = ResourceTradeNetwork.GetFromResource(mri.Resource.ID);
				if (tradeNetwork == null)
				{
					MyDebug.Error("Trade", "Unable to find trade resouce network for " + mri.Resource.ID);
					continue;
				}
				TradeManager rtm = ResourceNetworkTradeManagers.Find(x => x.TradeNetwork == tradeNetwork);
				if (rtm == null)
				{
					MyDebug.Error("Trade", "Unable to find trade manager for resource network " + mri.Resource.ID);
					continue;
				}
				SPos start = Origin;
				HexMovePath hmp = TradeRoute.GetRoutePath(Settlement.Square, mri.Hex, TradeDistance, false, Settlement.Owner, false);
				if (hmp != null)
				{
					// Checked per network, so claiming several hexes of one network still gives a
					// single pair of routes. A later hex only matters if the first one had no
					// path.
					if (!OutgoingRoutes.Exists(x => x.Destination.TradeNetwork == tradeNetwork))
					{
						TradeRoute tradeRoute = new TradeRoute(this, rtm, hmp, false);
						OutgoingRoutes.Add(tradeRoute);
						rtm.AddIncomingRoute(tradeRoute);
					}
					if (!IncomingRoutes.Exists(x => x.Source.TradeNetwork == tradeNetwork))
					{
						HexMovePath far = HexMovePath.GetReversePath(hmp);
						TradeRoute tradeRoute = new TradeRoute(rtm, this, far, false);
						AddIncomingRoute(tradeRoute);
						rtm.OutgoingRoutes.Add(tradeRoute);
					}
				}
			}
		}

		/// <summary>
		/// Collects outgoing network routes whose end hex is no longer claimed, together with the
		/// incoming route from the same network. It destroys the incoming ones first, then the
		/// outgoing ones, and purges. It then calls OnResourceAcquired to reconnect through any hex
		/// of that network still claimed.
		/// </summary>
		public void OnRessourceLost()
		{
			List<TradeRoute> toKill = null;
			List<TradeRoute> reverseToKill = null;
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				// Routes to settlements are skipped; only links into resource networks depend on
				// claimed hexes.
				if (tr.Destination.TradeNetwork == null)
					continue;
				if (!Settlement.Territory.claimedResources.Exists(x => x.Hex == tr.EndPos))
				{
					if (toKill == null)
					{
						toKill = new List<TradeRoute>();
					}
					toKill.Add(tr);

					TradeRoute reverse = IncomingRoutes.Find(x => x.Source == tr.Destination);
					if (reverse != null)
					{
						if (reverseToKill == null)
						{
							reverseToKill = new List<TradeRoute>();
						}
						reverseToKill.Add(reverse);
					}
					else
					{
						MyDebug.Error("Trade", "No incoming route found for outgoing network connection " + tr);
					}
				}
			}
			if (reverseToKill != null)
			{
				foreach (TradeRoute tr in reverseToKill)
				{
					tr.Destroy();
				}
			}
			if (toKill != null)
			{
				foreach (TradeRoute tr in toKill)
				{
					tr.Destroy();
				}
			}
			TradeRoute.RemoveDestroyedRoutes();
			OnResourceAcquired();
		}

		#region get trade data externally
		/// <summary>
		/// May trigger RecalculateExports, which also recounts sources at every destination.
		/// </summary>
		public List<ExportRecord> GetExports()
		{
			if (!IsUpToDate)
				RecalculateExports();
			return Exports;
		}

		public int GetTotalExportValue()
		{
			if (!IsUpToDate)
				RecalculateExports();
			return TotalExportValue;
		}

		public List<ExportRecord> GetInternalTrade()
		{
			if (!InternalUpToDate)
				RecalculateInternalTrade();
			return InternalTrade;
		}

		public int GetInternalTradeValue()
		{
			if (!InternalUpToDate)
				RecalculateInternalTrade();
			return TotalInternalTrade;
		}

		public void InvalidateInternalTrade()
		{
			InternalUpToDate = false;
		}

		/// <summary>
		/// Sums the export and internal trade records for one item; either sum may trigger a lazy
		/// recalculation first. The total is an int returned as a float.
		/// </summary>
		public float ValueOfTradeInItem(TradeItem ti)
		{
			int total = 0;
			List<ExportRecord> exports = GetExports();
			foreach (ExportRecord er in exports)
			{
				if (er.Item == ti)
				{
					total += er.Value;
				}
			}
			List<ExportRecord> internalTrade = GetInternalTrade();
			foreach (ExportRecord er in internalTrade)
			{
				if (er.Item == ti)
				{
					total += er.Value;
				}
			}
			return total;
		}

		/// this is the value to this settlement, not including the additional gain to exporter
		public float ValueOfAddingTradeItem(TradeItem newItem, int prodLevel)
		{
			// Estimates the gain to this place if it began producing newItem at prodLevel. It adds
			// the export value on each tradeable outgoing route whose destination requires the
			// item. For each incoming route from a same-owner settlement that supplies the item,
			// it subtracts the share of that source's trade this place would take over. If the
			// item allows internal trade, it also adds the internal trade value.
			float totalExtraValue = 0;
			float efficiency = GetGlobalTradeEfficiency();
			float[] additionalModifiers = GetResourceBoostToItems();

			foreach (TradeRoute tradeRoute in OutgoingRoutes)
			{
				if (tradeRoute.CanTrade() && tradeRoute.ItemsRequired.Contains(newItem))
				{
					int itemExportValue = GetValueOfExportingItem(efficiency, prodLevel, additionalModifiers[newItem.Index], tradeRoute, newItem);

					totalExtraValue += itemExportValue;
				}
			}

			foreach (TradeRoute incomingRoute in IncomingRoutes)
			{
				if (!incomingRoute.ItemsSupplied.Contains(newItem))
				{
					continue;
				}
				if (incomingRoute.Source.Settlement == null)
				{
					continue;
				}
				if (incomingRoute.Source.Settlement.Owner != Settlement.Owner)
				{
					continue;
				}


				// others counts the source's outgoing routes whose destination requires the item,
				// and shilap counts those whose destination this place also reaches. Example: the
				// source earns 90 from the item over 3 such destinations, 2 of which we also
				// reach, so 90 * 2 / 3 = 60 is subtracted.
				int others = 0;
				int shilap = 0;
				foreach (TradeRoute outgoingRoute in incomingRoute.Source.OutgoingRoutes)
				{
					if (!outgoingRoute.Destination.ItemsRequired.Contains(newItem))
					{
						continue;
					}
					others++;
					if (OutgoingRoutes.Exists(x => x.Destination == outgoingRoute.Destination))
					{
						shilap++;
					}
					else
					{
						continue;
					}
				}

				if (others > 0 && shilap > 0)
				{
					totalExtraValue -= (incomingRoute.Source.ValueOfTradeInItem(newItem) * shilap / others);
				}
				continue;
			}

			if (newItem.AllowInternalTrade)
			{
				// When the owner has IncreaseInternalTrade, efficiency grows by the settlement's
				// level as a percentage; level 20 gives a factor of 1.2.
				if (Settlement != null && Settlement.Owner.Capabilities.Has(CapabilityType.IncreaseInternalTrade))
				{
					efficiency *= 1 + (Settlement.Capabilities.Level(CapabilityType.IncreaseInternalTrade) / 100f);
				}
				// Follows CalculateInternalTrade but uses prodLevel directly, skips resource
				// boosts and truncates twice. Example: Value 10, population 50 and prodLevel 2
				// give 10 * 50 * 0.004 = 2, then efficiency 1.5 gives 3.
				float modifyingFactor = 0.002f;
				modifyingFactor *= prodLevel;
				// Resource network managers use the network demand in place of a population.
				float pop = Settlement != null ? Settlement.PopManager.TotalPopulation : TradeNetwork.Demand;
				int soldResourceValue = (int)(newItem.Value * pop * modifyingFactor);
				soldResourceValue = (int)(soldResourceValue * efficiency);
				if (newItem.ValueBonusCapability != null && Settlement != null)
				{
					int valueBonus = Settlement.Owner.Capabilities.Level(newItem.ValueBonusCapability);
					if (valueBonus != 0)
					{
						// Integer percentage, so small values truncate: a bonus of 10 on a value
						// of 3 adds 10 * 3 / 100 = 0.
						soldResourceValue += valueBonus * soldResourceValue / 100;
					}
				}
				totalExtraValue += soldResourceValue;
			}

			return totalExtraValue;
		}

		/// <summary>
		/// Sums the base Value of every item this place produces, ignoring trade levels and demand.
		/// </summary>
		public int ValueOfItemsProduced()
		{
			int total = 0;
			bool[] produced = GetItemsProduced();
			for (int i = 0; i < TradeItem.Items.Count; i++)
			{
				if (produced[i])
				{
					total += TradeItem.Items[i].Value;
				}
			}
			return total;
		}

		public bool OnwardTradeWouldBePossibleWithCapability()
		{
			// True when ExpectedValueOfAddingOnwardTrade finds any positive value.
			return (ExpectedValueOfAddingOnwardTrade() > 0);
		}

		/// <summary>
		/// Estimates what forwarding would earn. Every item supplied by the source of an incoming
		/// route is valued at each reachable destination, skipping the source itself, destinations
		/// the source already routes to, and pairs blocked by diplomacy. Destinations are the
		/// current routes plus settlements in range with a land path, and water targets when the
		/// settlement has water trade distance.
		/// </summary>
		public int ExpectedValueOfAddingOnwardTrade()
		{
			if (IncomingRoutes.Count == 0)
			{
				return 0;
			}
			int value = 0;
			float efficiency = GetGlobalTradeEfficiency();

			int tradeDistance = StartingTradeDistance; //inaccurate but can't find a way to retrieve building having the forwarding capability
			int waterTradeDistance = 0;
			if (Settlement != null)
			{
				// The settlement's own capability level is used, and the smallest building
				// distance in the game is the fallback when the settlement has none.
				tradeDistance = Settlement.Capabilities.Level(CapabilityType.TradeDistance);
				if (tradeDistance == 0)
				{
					tradeDistance = StartingTradeDistance;
				}
				waterTradeDistance = Settlement.Capabilities.Level(CapabilityType.WaterTradeDistance);
			}
			List<TradeManager> possibleNewDestinations
				= GetLandExportTargets(tradeDistance);

			List<TradeManager> waterDestinations = new List<TradeManager>();
			if (waterTradeDistance > 0)
			{
				waterDestinations = GetWaterExportTargets(waterTradeDistance);
				possibleNewDestinations.AddRange(waterDestinations);
			}

			for (int i = 0; i < IncomingRoutes.Count; i++)
			{
				TradeRoute origin = IncomingRoutes[i];
				List<TradeItem> incomingItems = origin.Source.ItemsSupplied;
				for (int j = 0; j < possibleNewDestinations.Count; j++)
				{
					TradeManager target = possibleNewDestinations[j];
					// check source/destination isn't the same
					if (origin.Source == target)
					{
						continue;
					}
					// check source/destination don't already have a route
					if (origin.Source.OutgoingRoutes.Exists(x => x.Destination == target))
					{
						continue;
					}
					// diplomacy check
					if (!CanTrade(this, target))
					{
						continue;
					}

					// check they have items not by production
					bool[] produced = target.GetItemsProduced();
					foreach (TradeItem ti in origin.Source.ItemsSupplied)
					{
						// LocalItems and items the target produces itself are not counted.
						if (ti == TradeItem.LocalItems)
							continue;
						if (produced[ti.Index])
							continue;
						// won't take in account that some items may require a RTN specific capability not available in the destination...
						// won't matter much because most destination would have all capabilities
						float level = waterDestinations.Contains(target) ? WaterTradeLevel : TradeLevel;
						// assuming only a couple hundred units max
						level *= 1; //producer level
						// Per item the value is Value * demand * level * 0.0016 * 0.5 *
						// efficiency, truncated to int. Example: TradeLevel 2, Value 10, demand 40
						// and efficiency 1 give 0.64, which adds 0.
						level *= 0.0016f;
						level *= 0.5f; //It isn't sure that we'll be able to create a link
						level *= efficiency;
						float demand = target.GetDemand(ti);
						float val = ti.Value * demand * level;
						value += (int)val;
					}
				}
			}
			return value;
		}



		/// <summary>
		/// Returns 0 unless the item is required. Above 40, population is compressed and then split
		/// among sources. Example: population 140 gives extra 100, so 40 + (int)((10 + 100) * 0.5)
		/// = 95; with 2 sources that becomes 47.5. NumSources must have been rebuilt after
		/// ItemsRequired last changed, because the index into ItemsRequired is used for NumSources
		/// as well.
		/// </summary>
		public float GetDemand(TradeItem item)
		{
			int itemIndex = ItemsRequired.IndexOf(item);
			if (itemIndex == -1)
			{
				return 0;
			}
			float demandAmount = Settlement != null ? Settlement.PopManager.TotalPopulation : TradeNetwork.Demand ;
			float effectivePop = demandAmount;
			if (demandAmount > 40)
			{
				float extraPop = demandAmount - 40;
				effectivePop = 40 + (int)((Mathf.Sqrt(extraPop) + extraPop) * 0.5f);
			}
			int numSources = NumSources[itemIndex];
			if (numSources <= 1)
			{
				return effectivePop;
			}
			return effectivePop / numSources;
		}
		#endregion
		
		#region callbacks
		//==
		#region Network Modification

		public void OnRoadAdded(SPos newRoadPos)
		{
			// Work is deferred: the affected settlements are only recorded for the next
			// UpdateTrade.
			AddToAffectedSettlements(newRoadPos, AffectedByNewRoads, CapabilityType.TradeDistance, MaxTradeDistance);
		}

		public void OnHexCleared(SPos clearedPos)
		{
			// Deferred like OnRoadAdded, into a separate list that may create new routes but never
			// re-paths existing ones.
			AddToAffectedSettlements(clearedPos, AffectedByNewClearance, CapabilityType.TradeDistance, MaxTradeDistance);
		}

		/// <summary>
		/// Handled at once. Land road routes from nearby settlements that pass through the hex are
		/// re-pathed, or destroyed if no path remains within the source's trade distance.
		/// </summary>
		public void OnRoadRemoved(SPos roadPos)
		{
			List<int> affectedSettlements = new List<int>();
			AddToAffectedSettlements(roadPos, affectedSettlements, CapabilityType.TradeDistance, MaxTradeDistance);
			List<TradeRoute> potentialBrokenRoutes = new List<TradeRoute>();
			foreach (int affected in affectedSettlements)
			{
				Settlement set = Settlement.FindFromID(affected, false);
				if (set == null)
				{
					continue;
				}
				foreach (TradeRoute tr in set.TradeManager.OutgoingRoutes)
				{
					if (tr.IsWaterRoute)
						continue;
					if (!tr.IsRoadRoute)
						continue;
					if (tr.PathIncludesHex(roadPos))
					{
						potentialBrokenRoutes.Add(tr);
					}
				}
			}

			if (potentialBrokenRoutes.Count > 0)
			{
				RepathOrDestroyLandRoutes(potentialBrokenRoutes);
			}
		}

		/// <summary>
		/// Like OnRoadRemoved, but every land route through the hex is rechecked, not only road
		/// routes.
		/// </summary>
		public void OnHexBlocked(SPos blockedPos)
		{
			List<int> affectedSettlements = new List<int>();
			AddToAffectedSettlements(blockedPos, affectedSettlements, CapabilityType.TradeDistance, MaxTradeDistance);
			List<TradeRoute> potentialBrokenRoutes = new List<TradeRoute>();
			foreach (int affected in affectedSettlements)
			{
				Settlement set = Settlement.FindFromID(affected, false);
				if (set == null)
				{
					continue;
				}
				foreach (TradeRoute tr in set.TradeManager.OutgoingRoutes)
				{
					if (tr.IsWaterRoute)
						continue;
					if (tr.PathIncludesHex(blockedPos))
					{
						potentialBrokenRoutes.Add(tr);
					}
				}
			}

			if (potentialBrokenRoutes.Count > 0)
			{
				RepathOrDestroyLandRoutes(potentialBrokenRoutes);
			}
		}
		#endregion
		#region Diplomacy + Trade Change

		/// <summary>
		/// Destroys routes in either direction that diplomacy now forbids and marks each route's
		/// source stale. It then gives the remaining outgoing routes the new owner and searches
		/// again for incoming land routes, port routes and outgoing routes.
		/// </summary>
		public void OnOwnerChanged()
		{
			if (Settlement == null)
				MyDebug.Error("Settlements", "Changing trade route owner for route without a settlement" + ToString());
			Player newOwner = Settlement.Owner;
			List<TradeRoute> brokenRoutes = new List<TradeRoute>();
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				if (tr.Destination.Settlement != null)
				{
					if (!DipHelper.CanTrade(newOwner, tr.Destination.Settlement.Owner))
					{
						brokenRoutes.Add(tr);
					}
				}
			}
			foreach (TradeRoute tr in IncomingRoutes)
			{
				if (tr.Source.Settlement != null)
				{
					if (!DipHelper.CanTrade(tr.Source.Settlement.Owner, newOwner))
					{
						brokenRoutes.Add(tr);
					}
				}
			}
			foreach(TradeRoute tr in brokenRoutes)
			{
				// For an incoming route, Source is the other manager, so that settlement's exports
				// are recalculated on its next read.
				tr.Source.IsUpToDate = false;
				tr.Destroy();
			}
			TradeRoute.RemoveDestroyedRoutes();

			foreach (TradeRoute tr in OutgoingRoutes)
			{
				tr.ChangeOwner(Settlement.Owner);
				tr.Source.IsUpToDate = false; //for efficiency, this is better
			}
			IsUpToDate = false;
			InternalUpToDate = false;
			if (Settlement != null)
			{
				CheckNewIncomingLandRoutes(Settlement);
				if (Settlement.Capabilities.Level(CapabilityType.WaterTradeDistance) > 0)
				{
					OnPortAdded(Settlement);
				}
				if (Settlement.Capabilities.Level(CapabilityType.TradeDistance) > 0
					|| Settlement.Capabilities.Level(CapabilityType.WaterTradeDistance) > 0)
				{
					CheckNewOutgoingRoutes();
				}
			}
		}
		//==
		#endregion
		#region save/load

		public void OnGameLoaded()
		{
			// If the saved lists disagree in length, every onward item is treated as having
			// travelled one hop. This keeps OnwardLegs indexable in step with OnwardItems.
			if (OnwardLegs.Count != OnwardItems.Count)
			{
				OnwardLegs.Clear();
				for (int i = 0; i < OnwardItems.Count; i++)
				{
					OnwardLegs.Add(1);
				}
			}
		}
		#endregion
		#endregion

		#region toString
		public override string ToString()
		{
			// Resource network managers are named after their resource's screen name.
			string toReturn = Settlement != null ? Settlement.Name : MapResource.GetFromID(TradeNetwork.ResourceID).ScreenName;
			return toReturn + " Incoming " + IncomingRoutes.Count + " Outgoing " + OutgoingRoutes.Count;
		}
		#endregion

		//static stuff
		#region static
		public static void UpdateTrade()
		{
			// Full recomputation in a fixed order. Lists are cleared before supply and demand are
			// refilled. Onward items spread only after every manager's ItemsSupplied exists, and
			// sources are counted after onward legs are known, since CanImportItemFrom compares
			// them. Exports run only after every manager has counted sources, and PostUpdate marks
			// everything current.
			List<TradeManager> allManagers = new List<TradeManager>();
			foreach (Settlement set in Settlement.Settlements)
			{
				allManagers.Add(set.TradeManager);
			}
			allManagers.AddRange(ResourceNetworkTradeManagers);
			TradeRoute.RemoveDestroyedRoutes();

			//first time initilisation
			foreach (TradeManager tm in allManagers)
			{
				// Routes whose Destroyed flag is set are dropped from both lists of every manager
				// before any phase reads them.
				tm.IncomingRoutes.RemoveAll(x => x.Destroyed);
				tm.OutgoingRoutes.RemoveAll(x => x.Destroyed);
			}


			//===
			// phase 1
			CheckPotentiallyChangedRoutes();


			//===
			// phase 2 - find demand

			foreach (TradeRoute tr in TradeRoute.Routes)
			{
				tr.MarkUntested();
			}

			foreach (TradeManager tm in allManagers)
			{
				tm.PrepareForUpdate();
			}

			//===
			// phase 3 - find supply and demand
			foreach (TradeManager tm in allManagers)
			{
				tm.SetSupplyAndDemand();
			}

			SetAllOnwardTradeItems(allManagers);

			foreach (TradeManager tm in allManagers)
			{
				tm.CheckSupplyForDemand();
			}
			//===
			// phase 4 - find export?
			foreach (TradeManager tm in allManagers)
			{
				tm.CalculateExports();
				tm.CalculateInternalTrade();
			}

			foreach (TradeManager tm in allManagers)
			{
				tm.PostUpdate();
			}
		}

		/// <summary>
		/// This method finds all the missing routes from exisitng settlements that could be done with the new one
		/// </summary>
		public static void CheckNewIncomingLandRoutes(Settlement newSet)
		{
			// Only the origin's land TradeDistance limits the path, and the route is always
			// created as a land route.
			foreach (Settlement origin in Settlement.Settlements)
			{
				if (origin == newSet)
					continue;

				if (!DipHelper.CanTrade(origin.Owner, newSet.Owner))
				{
					continue;
				}

				TradeManager tm = origin.TradeManager;
				if (tm.TradeDistance == 0 && tm.WaterTradeDistance == 0)
				{
					continue;
				}
				if (tm.OutgoingRoutes.Exists(x => x.Destination.Settlement == newSet))
				{
					continue;
				}
				int maxDistance = tm.TradeDistance;
				HexMovePath path = TradeRoute.GetRoutePath(origin.Square, newSet.Square, maxDistance, false, origin.Owner, true);
				if (path != null)
				{
					TradeRoute tr = new TradeRoute(origin.TradeManager, newSet.TradeManager, path, false);
					origin.TradeManager.OutgoingRoutes.Add(tr);
					newSet.TradeManager.AddIncomingRoute(tr);
					origin.TradeManager.IsUpToDate = false;
				}
			}
		}

		/// <summary>
		/// Mirrors CheckNewIncomingLandRoutes for water: each other port may add a water route to
		/// newSet, pathed by GetPathToSettlement from the origin's side.
		/// </summary>
		public static void OnPortAdded(Settlement newSet)
		{
			foreach (Settlement origin in Settlement.Settlements)
			{
				if (origin == newSet)
					continue;

				if (!DipHelper.CanTrade(origin.Owner, newSet.Owner))
				{
					continue;
				}

				TradeManager tm = origin.TradeManager;
				if (tm.WaterTradeDistance == 0)
				{
					continue;
				}
				if (tm.OutgoingRoutes.Exists(x => x.Destination == newSet.TradeManager))
				{
					continue;
				}
				int maxDistance = tm.WaterTradeDistance;
				HexMovePath path = origin.TradeManager.GetPathToSettlement(newSet, true);
				if (path != null)
				{
					TradeRoute tr = new TradeRoute(origin.TradeManager, newSet.TradeManager, path, true);
					origin.TradeManager.OutgoingRoutes.Add(tr);
					newSet.TradeManager.AddIncomingRoute(tr);
					origin.TradeManager.IsUpToDate = false;
				}
			}
		}

		/// <summary>
		/// Destroys every route between a settlement of p1 and one of p2, in both directions.
		/// brokenRoutes is refilled for each settlement. The recursive call swaps the players with
		/// recurse false, so it runs once more and stops.
		/// </summary>
		public static void OnTradeSuspended(Player p1, Player p2, bool recurse = true)
		{
			List<TradeRoute> brokenRoutes = new List<TradeRoute>();
			foreach (Settlement set in Settlement.OfPlayer(p1))
			{
				TradeManager tm = set.TradeManager;
				brokenRoutes.Clear();
				foreach (TradeRoute tr in tm.OutgoingRoutes)
				{
					if (tr.Destination.Settlement != null)
					{
						Settlement dest = tr.Destination.Settlement;
						if (dest.Owner == p2)
						{
							brokenRoutes.Add(tr);
						}
					}
				}
				foreach (TradeRoute tr in tm.IncomingRoutes)
				{
					if (tr.Source.Settlement != null)
					{
						Settlement source = tr.Source.Settlement;
						if (source.Owner == p2)
						{
							brokenRoutes.Add(tr);
						}
					}
				}
				foreach (TradeRoute tr in brokenRoutes)
				{
					tr.Source.IsUpToDate = false;
					tr.Destroy();
				}
			}
			TradeRoute.RemoveDestroyedRoutes();
			if (recurse)
			{
				OnTradeSuspended(p2, p1, false);
			}
		}

		/// <summary>
		/// Only p1's settlements look for new outgoing routes; routes from p2 to p1 are not created
		/// by this call.
		/// </summary>
		public static void OnTradeResumed(Player p1, Player p2)
		{
			foreach (Settlement set in Settlement.OfPlayer(p1))
			{
				TradeManager tm = set.TradeManager;
				if (tm.TradeDistance == 0 && tm.WaterTradeDistance == 0)
				{
					continue;
				}
				if (tm.CheckNewOutgoingRoutes(Settlement.OfPlayer(p2)))
				{
					tm.IsUpToDate = false;
				}
			}
		}
		
		/// <summary>
		/// Allows the ai to estimate the value of signing a cease fire before the next update
		/// </summary>
		/// <returns></returns>
		public static float EstimateValueOfResumingTrade(Player p1, Player p2)
		{
			// For each trading settlement of p1 and each settlement of p2 that p1 has explored, it
			// values the items p1 has available that p2 lacks, plus TradeEvenIfProduced items. A
			// path is tried water first when WaterTradeLevel >= TradeLevel, otherwise land first,
			// with the other method as fallback.
			float averageValueOfNewRsc = 0;
			float efficiency = GetGlobalTradeEfficiency(p1);

			foreach (Settlement mainSet in Settlement.OfPlayer(p1))
			{
				TradeManager mainTM = mainSet.TradeManager;
				if(mainTM.TradeDistance == 0 && mainTM.WaterTradeDistance == 0)
				{
					continue;
				}
				List<TradeItem> stoppedItems = new List<TradeItem>();
				float[] additionalModifiers = mainTM.GetResourceBoostToItems();

				foreach (Settlement set in Settlement.OfPlayer(p2))
				{
					if (!p1.Knowledge.Explored(set.Square))
						continue;
					stoppedItems.Clear();

					foreach (TradeItem ti in mainTM.ItemsAvailable)
					{
						if (ti.TradeEvenIfProduced || !set.TradeManager.ItemsAvailable.Contains(ti))
						{
							stoppedItems.Add(ti);
						}
					}
					if (stoppedItems.Count == 0)
					{
						continue;
					}
					HexMovePath hmp = null;
					bool usingWater = false;
					bool firstTryWater = mainTM.WaterTradeLevel >= mainTM.TradeLevel;
					hmp = mainTM.GetPathToSettlement(set, firstTryWater);
					if (hmp != null)
					{
						usingWater = firstTryWater;
					}
					else
					{
						usingWater = !firstTryWater;
						hmp = mainTM.GetPathToSettlement(set, usingWater);
					}
					if (hmp == null)
						continue;

					foreach (TradeItem ti in stoppedItems)
					{
						int bla = mainSet.Capabilities.Level(ti.ProductionCapability);
						if (bla == 0)
						{
							bla = 1;
						}
						float additionalModifier = additionalModifiers[ti.Index];
						float demand = set.TradeManager.GetDemand(ti);
						float val = ti.Value * demand;
						// Example: Value 10, demand 40, efficiency 1, TradeLevel 2 and production
						// level 1 give 10 * 40 * 0.0016 * 2 = 1.28. A culture modifier of 1.5
						// raises that to 1.92.
						val *= efficiency * 0.0016f;
						val *= usingWater ? mainTM.WaterTradeLevel : mainTM.TradeLevel;
						val *= bla;
						if (ti.ValueBonusCapability != null)
						{
							int valueBonus = p1.Capabilities.Level(ti.ValueBonusCapability);
							if (valueBonus != 0)
								val += valueBonus * val / 100f;
						}
						if (additionalModifier != 0)
						{
							val += val * additionalModifier;
						}
						if (ti.ValueDependsOnCulture)
						{
							float modifier = GetCultureModifier(p1, p2);
							val *= modifier;
						}
						averageValueOfNewRsc += val;
					}
				}
			}

			return averageValueOfNewRsc;
		}
		
		public static int GetValueOfExports(Player exporter, Player importer)
		{
			// Sums the TradeVolume that CalculateExports last set on each route from the
			// exporter's settlements to the importer's settlements.
			int store = 0;
			foreach (Settlement set in Settlement.OfPlayer(exporter))
			{
				foreach(TradeRoute tr in set.TradeManager.OutgoingRoutes)
				{
					if (tr.Destination.Settlement == null)
						continue;
					if (tr.Destination.Settlement.Owner != importer)
						continue;
					store += tr.TradeVolume;
				}
			}
			return store;
		}

		public static void ClearForNewGame()
		{
			CreateResourceTradeManagers();
		}

		public static TradeManager GetManagerForResource(MapResource mr)
		{
			return ResourceNetworkTradeManagers.Find(x => x.TradeNetwork.ResourceID == mr.ID);
		}

		public static void SaveGame(SavedGame sg)
		{
			// Stores the list itself, not a copy, so the save sees the current managers and their
			// routes.
			sg.ResourceTradeNetworks = ResourceNetworkTradeManagers;
		}

		public static void LoadGame(SavedGame sg)
		{
			// Saves without resource networks get a fresh manager per network, with no routes.
			if (sg.ResourceTradeNetworks != null)
			{
				ResourceNetworkTradeManagers = sg.ResourceTradeNetworks;
			}
			else
			{
				CreateResourceTradeManagers();
			}
		}
		#endregion

		#region private
		// internal update functions

		void PrepareForUpdate()
		{
			// Clears everything UpdateTrade rebuilds. ItemsCurrentlySupplied is kept, so the
			// incremental handlers still see the previous supply until PostUpdate replaces it.
			ItemsRequired.Clear();
			ItemsSupplied.Clear();
			ItemsAvailable.Clear();
			NumSources.Clear();
			OnwardItems.Clear();
			OnwardLegs.Clear();
			Exports.Clear();
			InternalTrade.Clear();
			TotalExportValue = 0;
			TotalInternalTrade = 0;
		}

		/// <summary>
		/// ItemsCurrentlySupplied is never cleared in PrepareForUpdate; it is rebuilt here from
		/// ItemsSupplied, so it holds each item once after every update.
		/// </summary>
		void PostUpdate()
		{
			// Setting both flags true lets the getters return the Exports and InternalTrade just
			// built without recalculating.
			ItemsCurrentlySupplied.Clear();
			ItemsCurrentlySupplied.AddRange(ItemsSupplied);
			IsUpToDate = InternalUpToDate = true;
		}

		/// <summary>
		/// A settlement requires each item it does not produce, plus produced items flagged
		/// TradeEvenIfProduced. A network manager requires only its network's list. Example: a
		/// settlement producing only grain, where TradeEvenIfProduced is false, requires every
		/// other item.
		/// </summary>
		void SetSupplyAndDemand()
		{
			bool[] hasSupply = GetItemsProduced();

			for (int i = 0; i < TradeItem.Items.Count; i++)
			{
				TradeItem ti = TradeItem.Items[i];
				if (hasSupply[i])
				{
					ItemsSupplied.Add(ti);
					ItemsAvailable.Add(ti);
					if (ti.TradeEvenIfProduced && TradeNetwork == null)
					{
						ItemsRequired.Add(ti);
					}
					continue;
				}
				if (TradeNetwork == null)
				{
					ItemsRequired.Add(ti);
				}
			}
			if (TradeNetwork != null)
			{
				ItemsRequired.AddRange(TradeNetwork.ItemsRequired);
			}

		}

		/// <summary>
		/// Seeding step: each manager offers every supplied item to each destination that forwards,
		/// at 0 hops, which is stored as 1 leg. In round i, forwarding managers pass their items
		/// with i legs on to forwarding destinations as i + 1. Because SetOnwardItem ignores items
		/// already supplied, the first arrival of an item is kept.
		/// </summary>
		static void SetAllOnwardTradeItems(List<TradeManager> allManagers)
		{
			//initialisation
			foreach (TradeManager tm in allManagers)
			{
				foreach (TradeRoute tr in tm.OutgoingRoutes)
				{
					if (!tr.Destination.OnwardTrade)
						continue;
					foreach (TradeItem ti in tm.ItemsSupplied)
					{
						tr.Destination.SetOnwardItem(tm, ti, 0);
					}
				}
			}


			// Rounds stop at 20, so an item stored with 21 legs is never passed further.
			for (int i = 1; i <= 20; i++) // i recursion level, 20 path max
			{
				foreach (TradeManager tm in allManagers)
				{
					if (!tm.OnwardTrade)
						continue;
					for (int j = 0; j < tm.OnwardLegs.Count; j++)
					{
						if (tm.OnwardLegs[j] != i)
							continue;
						foreach (TradeRoute tr in tm.OutgoingRoutes)
						{
							if (!tr.Destination.OnwardTrade)
								continue;
							tr.Destination.SetOnwardItem(tm, tm.OnwardItems[j], i);
						}
					}
				}
			}
		}

		/// <summary>
		/// An item is stored once per manager, and its hop count is the incoming count plus one.
		/// </summary>
		void SetOnwardItem(TradeManager source, TradeItem incomingItem, int numHops)
		{
			if (ItemsSupplied.Contains(incomingItem)) //if (we already have this item ignore it
			{
				return;
			}

			ItemsSupplied.Add(incomingItem);
			OnwardItems.Add(incomingItem);
			OnwardLegs.Add(numHops + 1);
		}

		/// <summary>
		/// Counts, for each required item, the incoming routes that can trade and may import it,
		/// and marks those items available. Example: two routes both bringing an item give a count
		/// of 2, which GetDemand then halves. With nothing required, NumSources is left as it was.
		/// </summary>
		void CheckSupplyForDemand()
		{
			#region get demand

			if (ItemsRequired.Count == 0)
			{
				return;
			}
			NumSources.Clear();
			for (int i = 0; i < ItemsRequired.Count; i++)
			{
				NumSources.Add(0);
			}
			foreach (TradeRoute tr in IncomingRoutes)
			{
				if (tr.CanSupplyAnyItem(ItemsRequired) && tr.CanTrade())
				{
					for (int i = 0; i < ItemsRequired.Count; i++)
					{
						TradeItem ti = ItemsRequired[i];
						if (CanImportItemFrom(ti, tr))
						{
							NumSources[i] = NumSources[i] + 1;
							if (!ItemsAvailable.Contains(ti))
							{
								ItemsAvailable.Add(ti);
							}
						}
					}
				}
			}
			#endregion
		}

		/// <summary>
		/// The route must carry the item. If both ends hold it as an onward item, it is refused
		/// unless the source is fewer hops from the producer. Example: our 2 legs against the
		/// source's 3 is refused, while the source's 1 leg is accepted.
		/// </summary>
		bool CanImportItemFrom(TradeItem item, TradeRoute tr)
		{
			// most of the check code is performed afterwards, so not really usefull
			
			// price won't change if one of these two conditions do not work
			if (!tr.ItemsSupplied.Contains(item))
			{
				return false;
			}

			if (OnwardItems.Contains(item) && tr.Source.OnwardItems.Contains(item))
			{
				int ourLegs = OnwardLegs[OnwardItems.IndexOf(item)];
				int sourceLegs = tr.Source.OnwardLegs[tr.Source.OnwardItems.IndexOf(item)];
				if (ourLegs <= sourceLegs) //if the path is worst, we should ignore it
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Resource network managers earn no internal trade. For a settlement, each produced item
		/// that allows internal trade earns Value * population * 0.002 * production level (at least
		/// 1). That is raised by any resource boost fraction, scaled by efficiency and the
		/// percentage bonus, and truncated. Example: Value 10, population 100, level 1, boost 0.5
		/// and efficiency 1 give 3.
		/// </summary>
		void CalculateInternalTrade()
		{
			TotalInternalTrade = 0;
			if (Settlement == null)
			{
				// calculate internal trade for resource trade network
				
				// that's actually currently disabled for all resources !
				return;
			}
			
			bool[] produced = GetItemsProduced();
			float[] additionalModifiers = GetResourceBoostToItems();
			float efficiency = GetGlobalTradeEfficiency();
			if (Settlement.Owner.Capabilities.Has(CapabilityType.IncreaseInternalTrade))
			{
				efficiency *= 1 + (Settlement.Capabilities.Level(CapabilityType.IncreaseInternalTrade) / 100f);
			}
			for (int i = 0; i < produced.Length; i++)
			{
				if (!produced[i])
					continue;
				TradeItem ti = TradeItem.Items[i];
				if (!ti.AllowInternalTrade)
					continue;
				float modifyingFactor = 0.002f;
				int level = Settlement.Capabilities.Level(ti.ProductionCapability);
				if (level == 0)
				{
					level = 1;
				}
				modifyingFactor *= level;
				// could be using the demand instead of the settlement pop,
				// but prevent cheating
				if(additionalModifiers[i] != 0)
				{
					modifyingFactor += modifyingFactor * additionalModifiers[i];
				}
				float pop = Settlement.PopManager.TotalPopulation;
				float soldResourceValue = ti.Value * pop * modifyingFactor;
				soldResourceValue *= efficiency;
				if (ti.ValueBonusCapability != null)
				{
					int valueBonus = Settlement.Owner.Capabilities.Level(ti.ValueBonusCapability);
					if (valueBonus != 0)
					{
						soldResourceValue += valueBonus * soldResourceValue / 100;
					}
				}
				TotalInternalTrade += (int)soldResourceValue;
				InternalTrade.Add(new ExportRecord(ti, (int)soldResourceValue, null));
			}
		}

		/// <summary>
		/// With nothing supplied, every outgoing route gets volume 0 and is inactive. Otherwise
		/// each route that can trade is valued per supplied item the destination accepts and the
		/// route requires. The route is active only if at least one item was sent.
		/// </summary>
		void CalculateExports()
		{
			TotalExportValue = 0;

			if (ItemsSupplied.Count == 0)
			{
				foreach (TradeRoute tr in OutgoingRoutes)
				{
					tr.TradeVolume = 0;
					tr.Active = false;
				}
				return;
			}
			float efficiency = GetGlobalTradeEfficiency();
			float[] additionalModifiers = GetResourceBoostToItems();
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				bool sentAnything = false;
				tr.TradeVolume = 0;

				if (!tr.CanTrade())
				{
					tr.Active = false;
					continue;
				}

				for (int i = 0; i < ItemsSupplied.Count; i++)
				{
					TradeItem ti = ItemsSupplied[i];

					if (!tr.Destination.CanImportItemFrom(ti, tr))
					{
						continue;
					}

					if (tr.ItemsRequired.Contains(ti))
					{
						// Resource network managers always sell at production level 1.
						int level = 1;
						if (Settlement != null)
						{
							level = Settlement.Capabilities.Level(ti.ProductionCapability);
						}
						if (level == 0)
						{
							level = 1;
						}

						int itemExportValue = GetValueOfExportingItem(efficiency, level, additionalModifiers[ti.Index], tr, ti);

						TotalExportValue += itemExportValue;
						tr.TradeVolume += itemExportValue;
						if (Settlement != null)
						{
							// Records for a network destination carry no settlement, so their
							// Destination is null.
							Exports.Add(new ExportRecord(ti, itemExportValue, tr.Destination.Settlement));
						}
						else
						{
							Exports.Add(new ExportRecord(tr.Destination.TradeNetwork, ti, itemExportValue));
						}

						sentAnything = true;
					}
				}
				tr.Active = sentAnything;
			}
		}

		int GetValueOfExportingItem(float efficiency, int prodLevel, float additionalModifier, TradeRoute tr, TradeItem soldItem)
		{
			// Water routes use WaterTradeLevel, road routes use TradeLevel * 1.2, and other land
			// routes use TradeLevel. Example: a road route with TradeLevel 2, production level 1,
			// Value 20, demand 50 and efficiency 1 gives 20 * 50 * 0.00384 = 3.84, which returns
			// 3.
			float level = tr.IsWaterRoute ? WaterTradeLevel : tr.IsRoadRoute ? TradeLevel * 1.2f : TradeLevel;
			level *= prodLevel;
			level *= 0.0016f;
			float demand = tr.GetDemand(soldItem);
			float soldResourceValue = soldItem.Value * demand * level;
			// Forwarded goods earn half.
			if (OnwardItems.Contains(soldItem))
			{
				soldResourceValue *= 0.5f;
			}
			soldResourceValue *= efficiency;
			if (soldItem.ValueBonusCapability != null && Settlement != null)
			{
				int valueBonus = Settlement.Owner.Capabilities.Level(soldItem.ValueBonusCapability);
				if (valueBonus != 0)
				{
					soldResourceValue += valueBonus * soldResourceValue / 100;
				}
			}
			if (additionalModifier != 0)
			{
				soldResourceValue += soldResourceValue * additionalModifier;
			}
			// Only foreign routes with both players known have the culture modifier applied.
			if (!tr.IsDomestic)
			{
				if (soldItem.ValueDependsOnCulture)
				{
					if (tr.Owner != null && tr.Recipient != null)
					{
						float modifier = GetCultureModifier(tr.Owner, tr.Recipient);
						soldResourceValue *= modifier;
					}
				}
			}
			return (int)soldResourceValue;
		}

		/// <summary>
		/// An exporter with strictly higher culture earns 1.5 times the value; an equal or lower
		/// culture earns two thirds.
		/// </summary>
		private static float GetCultureModifier(Player exporter, Player importer)
		{
			// not affected by two way trade - prohibitive
			int ownCulture = exporter.GetCulture();
			int otherCulture = importer.GetCulture();
			if (ownCulture > otherCulture)
			{
				return 3 / 2f;
			}
			else
			{
				return 2 / 3f;
			}

		}

		float GetGlobalTradeEfficiency()
		{
			// Resource network managers trade at full efficiency.
			if (Settlement == null)
			{
				return 1;
			}
			return GetGlobalTradeEfficiency(Settlement.Owner);
		}

		static float GetGlobalTradeEfficiency(Player p)
		{
			// The IncreaseTrade bonus is added after the difficulty multiplier, so difficulty does
			// not scale it. Example: edict 1, difficulty modifier 1.2 and level 10 give 1.3.
			float x = p.Edicts.Trade;

			x *= Difficulty.GetIncomeModifier(p.IsHuman);

			if (p.Capabilities.Has(CapabilityType.IncreaseTrade))
			{
				x += p.Capabilities.Level(CapabilityType.IncreaseTrade) / 100f;
			}

			return x;
		}

		/// array of if the items are produced for quick map lookup
		bool[] GetItemsProduced()
		{
			// Indexes match TradeItem.Items. Facility capabilities are looked up in
			// TradeItem.ProductionCapabilities and that position is used in the same array, which
			// relies on both lists sharing one order. A network's ProducedBitArray must hold at
			// least as many entries as there are items, or Array.Copy throws.
			int numTradeItem = TradeItem.Items.Count;
			
			
			bool[] hasSupply = new bool[numTradeItem];
			if (Settlement == null)
			{
				System.Array.Copy(TradeNetwork.ProducedBitArray, hasSupply, hasSupply.Length);
				return hasSupply;
			}
			foreach (MapResourceInstance mri in Settlement.Territory.ClaimedResources)
			{
				if (mri.Resource.UseType == MapResource.Use.Trade)
				{
					int iti = TradeItem.Items.IndexOf(mri.Resource.TradeItem);
					if (iti != -1)
					{
						hasSupply[iti] = true;
					}
				}
			}

			foreach (Facility f in Settlement.Facilities)
			{
				if (f.IsDamaged)
					continue;
				foreach (Capability c in f.Type.Capabilities)
				{
					int iti = TradeItem.ProductionCapabilities.IndexOf(c.Ability);
					if (iti == -1)
					{
						continue;
					}
					hasSupply[iti] = true;
				}
			}

			return hasSupply;
		}


		/// <summary>
		/// Each item gets the boost fraction Value / 100 of a claimed resource that boosts it. A
		/// later resource for the same item overwrites the earlier one rather than adding to it.
		/// Network managers get all zeros.
		/// </summary>
		float[] GetResourceBoostToItems()
		{
			float[] itemBoosts = new float[TradeItem.Items.Count];
			if (Settlement == null)
			{
				return itemBoosts;
			}
			foreach (MapResourceInstance mri in Settlement.Territory.ClaimedResources)
			{
				if (mri.Resource.BoostedTradeItem != null)
				{

					int iti = mri.Resource.BoostedTradeItem.Index;

					itemBoosts[iti] = mri.Resource.Value / 100f;
				}
			}
			return itemBoosts;
		}

		/// <summary>
		/// By water, both places need water trade distance and an undamaged landing facility. The
		/// sea leg between landing points is limited by WaterTradeDistance, and land legs of up to
		/// 100 hexes are joined on before and after it; a missing land leg leaves the path without
		/// it. By land, TradeDistance is the limit.
		/// </summary>
		HexMovePath GetPathToSettlement(Settlement otherSet, bool byWater)
		{
			if (byWater)
			{
				if (WaterTradeDistance == 0)
				{
					return null;
				}
				if (otherSet.TradeManager.WaterTradeDistance == 0)
				{
					return null;
				}
				Facility otherLandingPoint = otherSet.TradeManager.GetWaterTradeLandingPoint();
				if (otherLandingPoint == null)
					return null;
				Facility landingPoint =	GetWaterTradeLandingPoint();
				if (landingPoint == null)
				{
					return null;
				}
				HexMovePath path = TradeRoute.GetRoutePath(landingPoint.ExtBuilding.Square, otherLandingPoint.ExtBuilding.Square, WaterTradeDistance, true, Settlement.Owner,false);
				
				if (path != null)
				{
					HexMovePath firstBit = TradeRoute.GetRoutePathPart(Origin, landingPoint.ExtBuilding.Square, 100, false, Settlement.Owner);
					if (firstBit != null)
						path = HexMovePath.Combine(firstBit, path); // really weird order but that's the way it is
					HexMovePath secondBit = TradeRoute.GetRoutePathPart(otherLandingPoint.ExtBuilding.Square, otherSet.Square, 100, false, Settlement.Owner);
					if (secondBit != null)
						path = HexMovePath.Combine(path, secondBit);
				}
				return path;
			}
			if (TradeDistance == 0)
			{
				return null;
			}
			SPos startPos = Origin;
			Player owner = Settlement != null ? Settlement.Owner : otherSet.Owner;
			HexMovePath hmp = TradeRoute.GetRoutePath(startPos, otherSet.Square, TradeDistance, false, owner, true);
			return hmp;
		}

		
		/// <summary>
		/// Returns the first undamaged facility with water trade distance, or null. Settlement must
		/// be non-null.
		/// </summary>
		Facility GetWaterTradeLandingPoint()
		{
			return Settlement.Facilities.Find(x => !x.IsDamaged && x.Type.Has(CapabilityType.WaterTradeDistance));
		}

		/// <summary>
		/// Creates routes to settlements not yet reached, allowed by diplomacy, whose owner has
		/// explored this settlement's square, and within either distance. Water is tried first when
		/// WaterTradeLevel &gt;= TradeLevel, otherwise land, falling back to the other method.
		/// Returns true if any route was created.
		/// </summary>
		public bool CheckNewOutgoingRoutes(IEnumerable<Settlement> settlementsToCheck)
		{
			if (TradeDistance == 0 && WaterTradeDistance == 0)
			{
				return false;
			}
			if (Settlement == null)
			{
				return false;
			}

			bool ret = false;
			SPos startPos = Origin;
			foreach (Settlement set in settlementsToCheck)
			{
				if (set == Settlement)
					continue;
				// again, ignore other dip capabilities for efficiency
				if (!DipHelper.CanTrade(Settlement.Owner, set.Owner))
				{
					continue;
				}
				if (OutgoingRoutes.Exists(x => x.Destination.Settlement == set))
				{
					continue;
				}
				if (!set.Owner.Knowledge.Explored(startPos)) //can't trade with a settlement we don't know
				{
					continue;
				}
				int distance = set.Square.Distance(Origin);
				if (distance > TradeDistance && distance > WaterTradeDistance)
				{
					continue;
				}
				HexMovePath hmp = null;
				bool usingWater = false;
				bool firstTryWater = WaterTradeLevel >= TradeLevel;
				hmp = GetPathToSettlement(set, firstTryWater);
				if (hmp != null)
				{
					usingWater = firstTryWater;
				}
				else
				{
					usingWater = !firstTryWater;
					hmp = GetPathToSettlement(set, usingWater);
				}
				if (hmp != null)
				{
					TradeRoute tr = new TradeRoute(Settlement.TradeManager, set.TradeManager, hmp, usingWater);
					OutgoingRoutes.Add(tr);
					set.TradeManager.AddIncomingRoute(tr);
					ret = true;
					IsUpToDate = false;
				}
			}
			return ret;
		}

		//==
		#region Trade Updates

		void OutgoingGoodsRequiredChanged(TradeRoute tr)
		{
			// Only marks this manager's exports stale; the route is not examined.
			IsUpToDate = false;
		}

		/// <summary>
		/// Marks exports stale and tells other active domestic sources, skipping the changed route.
		/// A forwarding manager also drops onward items it can no longer import; if any were
		/// dropped, active domestic destinations get the same call, so the chain continues only
		/// through managers that lose an item. ItemsAvailable is rebuilt last.
		/// </summary>
		void IncomingItemsChanged(TradeRoute changedRoute)
		{
			IsUpToDate = false;
			foreach (TradeRoute tr in IncomingRoutes)
			{
				if (tr == changedRoute) //avoid infinite recursive loop ?
					continue;
				if (!tr.Active)
					continue;
				if (tr.IsDomestic)
					tr.Source.OutgoingGoodsRequiredChanged(tr);
			}
			if (OnwardTrade)
			{
				bool lostBonus = RemoveUnavailableOnwardItems();
				if (lostBonus)
				{
					foreach (TradeRoute tr in OutgoingRoutes)
					{
						if (!tr.Active)
							continue;
						if (tr.IsDomestic)
							tr.Destination.IncomingItemsChanged(tr);
					}
				}
			}
			UpdateGoodsAvailable();
		}

		/// <summary>
		/// Route methods are rechecked first. A shrinking distance destroys routes of that kind
		/// whose length is no longer valid; a growing one looks for new outgoing routes.
		/// </summary>
		void OnTradeDistanceChanged(int landDistanceChange, int waterDistanceChange)
		{
			CheckAnyRoutesNeedToChangeMethod();
			List<TradeRoute> broken = null;
			bool anyLandLost = landDistanceChange < 0;
			bool anyWaterLost = waterDistanceChange < 0;
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				if ((tr.IsWaterRoute && anyWaterLost) || (!tr.IsWaterRoute && anyLandLost))
				{
					if (!tr.IsLengthValid())
					{
						if (broken == null)
						{
							broken = new List<TradeRoute>();
						}
						broken.Add(tr);
					}
				}
			}
			if (broken != null)
			{
				foreach (TradeRoute tr in broken)
				{
					if (tr.Active)
						IsUpToDate = false;
					tr.Destroy();
				}
			}
			TradeRoute.RemoveDestroyedRoutes();
			if (landDistanceChange > 0 || waterDistanceChange > 0)
			{
				CheckNewOutgoingRoutes();
			}
		}

		void CheckAnyRoutesNeedToChangeMethod()
		{
			List<TradeRoute> destroy = null;
			// Water is preferred only when its level is strictly higher, unlike the first try in
			// CheckNewOutgoingRoutes. With equal levels, a water route to a settlement is moved to
			// land when a land path exists.
			bool shouldUseWaterMethod = WaterTradeLevel > TradeLevel;
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				//should it change it's method (water or road)
				if (tr.IsWaterRoute != shouldUseWaterMethod && tr.Destination.Settlement != null)
				{
					HexMovePath newPath = GetPathToSettlement(tr.Destination.Settlement, shouldUseWaterMethod);
					if (newPath != null)
					{
						tr.ChangePath(newPath, shouldUseWaterMethod);
					}
				}

				//are we re-route distance on an existing route?
				if (((TradeDistance == 0) && !tr.IsWaterRoute)
					|| ((WaterTradeDistance == 0) && tr.IsWaterRoute))
				{
					if (destroy == null)
					{
						destroy = new List<TradeRoute>();
					}
					destroy.Add(tr);
				}
			}
			if (destroy != null)
			{
				foreach (TradeRoute tr in destroy)
				{
					if (tr.Active)
						IsUpToDate = false;
					tr.Destroy();
				}
			}
			TradeRoute.RemoveDestroyedRoutes();
		}

		/// <summary>
		/// Rechecks incoming routes from the receiving side: each source's preference is used, but
		/// land is forced when this settlement has no water trade distance left. The source
		/// computes the new path.
		/// </summary>
		void CheckIncomingRoutesNeedToChangeMethod()
		{
			if (Settlement == null)
			{
				return;
			}
			List<TradeRoute> destroy = null;
			foreach (TradeRoute tr in IncomingRoutes)
			{
				bool shouldUseWaterMethod = tr.Source.WaterTradeLevel > tr.Source.TradeLevel;
				//this is a hack, but since it works from the opposite point of view it might be needed
				if (tr.IsWaterRoute && WaterTradeDistance == 0)
				{
					shouldUseWaterMethod = false;
				}
				//should it change it's method (water or road)
				if (tr.IsWaterRoute != shouldUseWaterMethod)
				{
					HexMovePath newPath = tr.Source.GetPathToSettlement(Settlement, shouldUseWaterMethod);
					if (newPath != null)
					{
						tr.ChangePath(newPath, shouldUseWaterMethod);
					}
				}
			}

			TradeRoute.RemoveDestroyedRoutes();
		}

		/// <summary>
		/// Items are collected first, because removing from OnwardItems inside its own foreach
		/// would throw. Each is then removed from both parallel lists and from
		/// ItemsCurrentlySupplied. Returns true if anything was removed.
		/// </summary>
		bool RemoveUnavailableOnwardItems()
		{
			if (OnwardItems.Count == 0) return false;
			List<TradeItem> toRemove = null;
			foreach (TradeItem item in OnwardItems)
			{
				bool isStillAvailable = AvailableByTrade(item);
				if (!isStillAvailable)
				{
					if (toRemove == null)
					{
						toRemove = new List<TradeItem>();
					}
					toRemove.Add(item);
					continue;
				}
			}
			if (toRemove != null)
			{
				foreach (TradeItem rem in toRemove)
				{
					int index = OnwardItems.IndexOf(rem);
					if (index != -1)
					{
						OnwardItems.RemoveAt(index);
						OnwardLegs.RemoveAt(index);
					}
					ItemsCurrentlySupplied.Remove(rem);
				}
				return true;
			}
			return false;
		}


		/// <summary>
		/// Rebuilds ItemsAvailable from production and from what incoming routes carry.
		/// </summary>
		void UpdateGoodsAvailable()
		{
			ItemsAvailable.Clear();
			bool[] hasSupply = GetItemsProduced();
			for (int i = 0; i < TradeItem.Items.Count; i++)
			{
				TradeItem ti = TradeItem.Items[i];
				if (hasSupply[i])
				{
					ItemsAvailable.Add(ti);
				}
				else
				{
					if (AvailableByTrade(ti))
					{
						ItemsAvailable.Add(ti);
					}
				}
			}
		}

		/// <summary>
		/// Skips only routes that are both foreign and inactive, so a domestic route counts even
		/// while inactive.
		/// </summary>
		bool AvailableByTrade(TradeItem item)
		{
			foreach (TradeRoute tr in IncomingRoutes)
			{
				if (!tr.IsDomestic && !tr.Active)
					continue;
				if (tr.ItemsSupplied.Contains(item))
				{
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// A source that produces the item rather than forwarding it counts as 0 legs and is
		/// returned at once. Otherwise the route whose source has the fewest legs wins; null means
		/// no route carries the item.
		/// </summary>
		TradeRoute GetBestRouteToImportOnwardItem(TradeItem item)
		{
			int bestPathLength = int.MaxValue;
			TradeRoute bestRoute = null;
			foreach (TradeRoute tr in IncomingRoutes)
			{
				if (!tr.IsDomestic && !tr.Active)
					continue;
				if (tr.ItemsSupplied.Contains(item))
				{
					int pathLength = 0;
					int index = tr.Source.OnwardItems.IndexOf(item);
					if (index != -1)
					{
						pathLength = tr.Source.OnwardLegs[index];
					}
					if (pathLength == 0)
					{
						return tr;
					}
					if (pathLength < bestPathLength)
					{
						bestPathLength = pathLength;
						bestRoute = tr;
					}
				}
			}
			return bestRoute;
		}

		/// <summary>
		/// Enabling forwarding adds each item not yet supplied that some route brings, with legs
		/// one more than the source's, or 1 when the source produces it. Disabling it clears both
		/// lists. Active domestic destinations are notified only if something changed.
		/// </summary>
		void OnForwardingChanged()
		{
			bool changedThings = false;
			if (OnwardTrade)
			{
				foreach (TradeItem ti in TradeItem.Items)
				{
					if (!ItemsCurrentlySupplied.Contains(ti))
					{
						TradeRoute quickestRoute = GetBestRouteToImportOnwardItem(ti);
						if (quickestRoute != null)
						{
							OnwardItems.Add(ti);
							int redirect = 1;
							int index = quickestRoute.Source.OnwardItems.IndexOf(ti);
							if (index != -1)
							{
								redirect = quickestRoute.Source.OnwardLegs[index] + 1;
							}
							OnwardLegs.Add(redirect);
							ItemsCurrentlySupplied.Add(ti);
							changedThings = true;
						}
					}
				}
			}
			else
			{
				changedThings = OnwardItems.Count > 0;
				OnwardItems.Clear();
				OnwardLegs.Clear();
			}
			if (changedThings)
			{
				foreach (TradeRoute tr in OutgoingRoutes)
				{
					if (!tr.Active)
						continue;
					if (tr.IsDomestic)
						tr.Destination.IncomingItemsChanged(tr);
				}
			}
		}

		/// <summary>
		/// Each distinct destination recounts sources first, so the NumSources that GetDemand
		/// divides by matches the current routes before this manager values its exports.
		/// </summary>
		void RecalculateExports()
		{
			List<TradeManager> allDests = new List<TradeManager>();

			foreach (TradeRoute tr in OutgoingRoutes)
			{
				if (!allDests.Contains(tr.Destination))
					allDests.Add(tr.Destination);
			}

			foreach (TradeManager tm in allDests)
			{
				tm.CheckSupplyForDemand();
			}
			Exports.Clear();
			CalculateExports();
			IsUpToDate = true;
		}

		void RecalculateInternalTrade()
		{
			InternalTrade.Clear();
			CalculateInternalTrade();
			InternalUpToDate = true;
		}
		#endregion

		#region gets potential destinations
		List<TradeManager> GetLandExportTargets(int range)
		{
			// Existing land destinations are kept, then settlements in range with any land path,
			// not only roads, are added once each.
			List<TradeManager> possibleNewDestinations = new List<TradeManager>();
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				if (!tr.IsWaterRoute)
				{
					possibleNewDestinations.Add(tr.Destination);
				}
			}

			List<Settlement> settlements = Settlement.Map.GetAllInRange(Origin, range);
			foreach (Settlement set in settlements)
			{
				if (set == Settlement)
					continue;
				if (possibleNewDestinations.Contains(set.TradeManager))
				{
					continue;
				}
				Player p = Settlement != null ? Settlement.Owner : set.Owner;
				if (TradeRoute.GetRoutePath(Origin, set.Square, range, false, p, false) != null)
				{
					possibleNewDestinations.Add(set.TradeManager);
				}
			}
			return possibleNewDestinations;
		}

		List<TradeManager> GetWaterExportTargets(int range)
		{
			// Existing water destinations are always returned. New ones need a landing point on
			// both sides and a water path between them within range.
			List<TradeManager> waterDestinations = new List<TradeManager>();
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				if (tr.IsWaterRoute)
				{
					waterDestinations.Add(tr.Destination);
				}
			}
			Facility landingPoint = GetWaterTradeLandingPoint();
			if (landingPoint == null)
			{
				return waterDestinations;
			}
			List<Settlement> possibleExports = Settlement.Map.GetAllInRange(Origin, range);
			foreach (Settlement set in possibleExports)
			{
				if (set == Settlement)
					continue;
				if (waterDestinations.Contains(set.TradeManager))
				{
					continue;
				}
				if (!set.Capabilities.Has(CapabilityType.WaterTradeDistance))
				{
					continue;
				}
				Facility landingPoint2 = set.TradeManager.GetWaterTradeLandingPoint();
				if (landingPoint2 == null)
				{
					continue;
				}
				Player p = Settlement != null ? Settlement.Owner : set.Owner;
				if (TradeRoute.GetRoutePath(landingPoint.ExtBuilding.Square, landingPoint2.ExtBuilding.Square, range, true, p, false) != null)
				{
					waterDestinations.Add(set.TradeManager);
				}
			}
			return waterDestinations;
		}
		#endregion

		#region network updates
		static void CheckPotentiallyChangedRoutes()
		{
			// Road changes are processed before clearances.
			CheckAffectedByNewRoads();
			CheckAffectedByNewClearance();
		}

		/// <summary>
		/// Each pair of affected managers that may trade and has no route yet gets a land route if
		/// a path fits within the first manager's capability distance. The affected list is cleared
		/// afterwards.
		/// </summary>
		private static void CheckAffectedByNewClearance()
		{
			List<TradeManager> applicableManagers = GetAffectedManagers(AffectedByNewClearance);
			foreach (TradeManager tm1 in applicableManagers)
			{
				int level = tm1.Settlement != null ? tm1.Settlement.Capabilities.Level(CapabilityType.TradeDistance) : tm1.TradeDistance;
				if (level == 0)
				{
					continue;
				}
				foreach (TradeManager tm2 in applicableManagers)
				{
					if (tm1 == tm2)
						continue;
					if (!CanTrade(tm1, tm2))
					{
						continue;
					}
					TradeRoute tr = tm1.OutgoingRoutes.Find(x => x.Destination == tm2);
					if (tr == null)
					{
						Player p = tm1.Settlement != null ? tm1.Settlement.Owner : tm2.Settlement.Owner;
						HexMovePath potentialPath = TradeRoute.GetRoutePath(tm1.Origin, tm2.Origin, level, false, p,true);
						if (potentialPath != null)
						{
							TradeRoute newRoute = new TradeRoute(tm1, tm2, potentialPath, false);
							tm1.OutgoingRoutes.Add(newRoute);
							tm2.AddIncomingRoute(newRoute);
						}
					}
				}
			}
			AffectedByNewClearance.Clear();
		}

		private static bool CanTrade(TradeManager exporter, TradeManager importer)
		{
			// A resource network on either side is never blocked by diplomacy.
			if (exporter.Settlement == null || importer.Settlement == null)
				return true;
			return DipHelper.CanTrade(exporter.Settlement.Owner, importer.Settlement.Owner);
		}

		/// <summary>
		/// Like CheckAffectedByNewClearance, but an existing route that is neither road nor water
		/// is also moved onto the new path when that path is a road path.
		/// </summary>
		private static void CheckAffectedByNewRoads()
		{
			List<TradeManager> applicableManagers = GetAffectedManagers(AffectedByNewRoads);
			foreach (TradeManager tm1 in applicableManagers)
			{
				int level = tm1.Settlement != null ? tm1.Settlement.Capabilities.Level(CapabilityType.TradeDistance) : tm1.TradeDistance;
				if (level == 0)
				{
					continue;
				}
				foreach (TradeManager tm2 in applicableManagers)
				{
					if (tm1 == tm2)
						continue;
					if (!CanTrade(tm1, tm2))
					{
						continue;
					}
					TradeRoute tr = tm1.OutgoingRoutes.Find(x => x.Destination == tm2);
					if(tr == null || (!tr.IsRoadRoute && !tr.IsWaterRoute))
					{
						Player p = tm1.Owner != null ? tm1.Owner : tm2.Owner;
						HexMovePath potentialPath = TradeRoute.GetRoutePath(tm1.Origin, tm2.Origin, level, false, p, true);
						if (potentialPath != null)
						{
							if (tr == null)
							{
								TradeRoute newRoute = new TradeRoute(tm1, tm2, potentialPath, false);
								tm1.OutgoingRoutes.Add(newRoute);
								tm2.AddIncomingRoute(newRoute);
							}
							else if (potentialPath.RoadPath)
							{
								tr.ChangePath(potentialPath, false);
							}
						}
					}
				}
			}
			AffectedByNewRoads.Clear();
		}

		/// <summary>
		/// The parameter hides the static field of the same name, so the list passed in is the one
		/// read, including AffectedByNewClearance. IDs with no settlement are skipped.
		/// </summary>
		private static List<TradeManager> GetAffectedManagers(List<int> AffectedByNewRoads)
		{
			List<TradeManager> applicableManagers = new List<TradeManager>();

			foreach (int i in AffectedByNewRoads)
			{
				Settlement set = Settlement.FindFromID(i, true);
				if (set != null)
				{
					applicableManagers.Add(set.TradeManager);
				}
			}
			return applicableManagers;
		}

		/// <summary>
		/// First finds the highest capability level among settlements within maxValue of the hex,
		/// then adds every settlement within that level, each ID once. Example: MaxTradeDistance 8
		/// with levels 3 and 5 nearby gives 5, so IDs of settlements within 5 hexes are recorded.
		/// </summary>
		private void AddToAffectedSettlements(SPos changedPos, List<int> affectedList, CapabilityType capabilityType, int maxValue)
		{
			//yeah so two distances ? get all with max distance, but check actual affected distance
			List<Settlement> allMinValue = Settlement.Map.GetAllInRange(changedPos, maxValue);
			int par = 0;
			foreach (Settlement set in allMinValue)
			{
				int level = set.Capabilities.Level(capabilityType);
				if (level > par)
				{
					par = level;
				}
			}
			List<Settlement> affectedExporters = Settlement.Map.GetAllInRange(changedPos, par);
			foreach (Settlement set in affectedExporters)
			{
				int id = set.UniqueID;
				if (!affectedList.Contains(id))
				{
					affectedList.Add(id);
				}
			}
		}
		#region route repath/destroy
		/// <summary>
		/// Land paths are recomputed between the sources' and destinations' origins, or the route's
		/// own ends for networks, within the source's trade distance. Each route is re-pathed, or
		/// destroyed when no path exists, and then purged.
		/// </summary>
		static void RepathOrDestroyLandRoutes(List<TradeRoute> routes)
		{
			foreach (TradeRoute tr in routes)
			{
				Player owner = tr.Source.Owner != null ? tr.Source.Owner : tr.Destination.Owner;
				int dist = tr.Source.Settlement != null ? tr.Source.Settlement.Capabilities.Level(CapabilityType.TradeDistance) : tr.Source.TradeDistance;
				SPos releventPos;
				if (tr.Source.Settlement != null)
					releventPos = tr.Source.Origin;
				else
					releventPos = tr.StartPos;
				SPos destPos;
				if (tr.Destination.Settlement != null)
					destPos = tr.Destination.Origin;
				else
					destPos = tr.EndPos;
				HexMovePath hmp = TradeRoute.GetRoutePath(releventPos, destPos, dist, false, owner, true);
				if (hmp != null)
				{
					tr.ChangePath(hmp, false);
				}
				else
				{
					tr.Destroy();
				}
			}
			TradeRoute.RemoveDestroyedRoutes();
		}
		#endregion
		#endregion
		#region Resource Trading
		private static void CreateResourceTradeManagers()
		{
			// The list is cleared first, so repeated calls never duplicate managers.
			ResourceNetworkTradeManagers.Clear();
			foreach (ResourceTradeNetwork rtn in ResourceTradeNetwork.Networks)
			{
				TradeManager newOne = new TradeManager(rtn);
				ResourceNetworkTradeManagers.Add(newOne);
			}
		}
		#endregion
		#endregion
		#region subtypes
		/// <summary>
		/// Holds an item, its value and an optional destination settlement. Only the ID is
		/// serialized; Destination looks the settlement up lazily when the reference is null, and
		/// -1 means no destination.
		/// </summary>
		public class ExportRecord
		{
			public readonly TradeItem Item;
			public readonly int Value;
			[System.NonSerialized]
			private Settlement _Destination;
			private int _DestinationID;

			public Settlement Destination
			{
				get
				{
					if (_Destination == null && _DestinationID != -1)
					{
						_Destination = Settlement.FindFromID(_DestinationID, false);
					}
					return _Destination;
				}
			}

			public ExportRecord(TradeItem item, int val, Settlement dest)
			{
				Item = item;
				Value = val;
				_Destination = dest;
				if (dest != null)
				{
					_DestinationID = dest.UniqueID;
				}
				else
				{
					_DestinationID = -1;
				}
			}

			/// <summary>
			/// Records for resource network destinations always report a null Destination.
			/// </summary>
			public ExportRecord(ResourceTradeNetwork rtn, TradeItem item, int val)
			{
				Item = item;
				Value = val;
				_Destination = null;
				_DestinationID = -1;
			}

			ExportRecord() { }
		}

		#endregion
	}
}
