namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {
	/// <summary>
	/// This static class was designed to assist with holding all of the complex logic related to determining
	/// if buildings could be constructed, what cost is incured for construction and things of this nature.
	/// </summary>
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Irrelevant.Assets.Scripts.CoreTypes;
	using Irrelevant.Assets.Scripts.CoreGame.Players;
	using Irrelevant.Assets.Scripts.CoreGame.Stacks;
	using Irrelevant.Assets.Scripts.Terrain;
	using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
	using Irrelevant.Assets.Scripts.Data_Management;
	using Cydato;

	internal static class ConstructionHelper {
		private static bool[] resourceNeededByBuildingMap = null;

		/// <summary>
		/// returns a list of buildings that will fit in this settlements existing
		/// slots.  Does no checking on resource usage.
		/// </summary>
		/// <param name="st"></param>
		/// <param name="q"></param>
		/// <returns></returns>
		public static List<BuildingType> GetTypesBuildable(Settlement st, BuildingQueue q) {
			List<BuildingType> usable = new List<BuildingType>();
			foreach (BuildingType bt in BuildingType.Types.Values) {
				if (bt.InSettlement == false)
					continue;
				if (bt.StaticRequirements.Met(st.Square, st.Owner) == false)
					continue;
				if (bt.Requirements.Met(st.Square, st.Owner) == false)
					continue;
				if (st.IsHordeSettlement && bt.AllowedForHorde == false)
					continue;

				// If it is an upgrade, then build logic is somewhat different.
				if (bt.UpgradeTo == null) {
					if (st.HasSpaceForBuilding(bt, true) == false)
						continue;
					if (AddingBuildingWillExceedMax(bt, st, q))
						continue;
				} else {
					if (!st.CanPlaceUpgrade(bt))
						continue;
					if (!AvailableBuildingToUpgrade(bt, st, q))
						continue;
				}
				usable.Add(bt);
			}
			return usable;
		}

		/// <summary>
		/// This method returns a list of settlement building types that the specified
		/// settlement should display to the user upon clicking the construction button
		/// in the settlement info window.  It does not mean the buildings are valid builds,
		/// just that the player can choose to build it.
		/// </summary>
		/// <param name="set"></param>
		/// <param name="constructionQueue"></param>
		/// <returns></returns>
		public static List<BuildingType> GetTypesToDisplayForConstruction(Settlement set, BuildingQueue constructionQueue) {
			// The built in RequireTrue on the listed requirements is simply
			// poorly thought out.  Only to be used in areas where we only want
			// to display one of two buildings.  For Example, Roads and Trads Carvans.

			List<Type> potentialProblems = new List<Type>();
			potentialProblems.Add(typeof(RequireBuilding));
			potentialProblems.Add(typeof(RequirePopulation));
			potentialProblems.Add(typeof(RequireOnwardTradePossible));
			potentialProblems.Add(typeof(RequireCanConvertToHorde));

			List<BuildingType> usable = new List<BuildingType>();
			foreach (BuildingType bt in BuildingType.Types.Values) {
				if (bt.InSettlement == false)
					continue;
				if (bt.IsVirtualBuilding){
					if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade) {
						// A city upgrade is offered only above the current level, never for a
						// horde settlement, and not alongside a town-to-horde conversion already
						// in the list.
						if (set.SettlementDescription.Level >= bt.BuildingLevel)
							continue;
						if (set.IsHordeSettlement == true)
							continue;
						if (usable.Exists((BuildingType x) => x.VirtualBuilding == BuildingType.VirtualBuildingType.TownToHorde))
							continue;
					} else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall) {
						// Level 0 means no wall.  This is one of the cases where for the same construction
						// I have to add 1 to the level to requirement for construction.
						if (set.WallLevel >= (bt.BuildingLevel + 1))
							continue;
					} else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower) {
						if (set.TowerUpgradeLevel >= (bt.BuildingLevel + 1))
							continue;
						// We cannot build a tower with no wall.
						if (set.WallLevel == 0)
							continue;
					} else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.TownToHorde) {
						// Conversion to horde is offered only at settlement level 0, and only when
						// the population requirement, if present, is met.
						if (set.SettlementDescription.Level != 0)
							continue;
						Requirement rtown = bt.Requirements.Find(x => x.GetType() == typeof(RequirePopulation));
						if (rtown != null) {
							if ((rtown as RequirePopulation).Evaluate(set) != RequirementError.NoError)
								continue;
						}
					}
				}
				if (bt.StaticRequirements.Met(set.Square, set.Owner) == false)
					continue;
				// Requirements of the listed types are skipped here so those buildings stay
				// visible in the list; their failures are reported by the reasons methods.
				if (bt.Requirements.MetExcluding(set.Owner, set.Square, potentialProblems, true) == false){
					continue;
				}

				// If it is a upgrade, build logic is slightly different.
				// Please note that an upgrade doesn't depend on the parent build type
				// still being in the queue.
				// Also, horde settlement adds a funny case because when one is created, it
				// nulls ALL of the other building slots making all of the requirements wrong.
				if (bt.UpgradeTo == null) {
					// Only palace and temple slot buildings are checked for free space here; other
					// buildings are listed even when no slot is free.
					if (AddingBuildingWillExceedMax(bt, set, constructionQueue))
						continue;
					if (bt.PalaceSlot) {
						if (!set.HasSpaceForBuilding(bt, true))
							continue;
					}
					if (bt.TempleSlot) {
						if (!set.HasSpaceForBuilding(bt, true))
							continue;
					}
				} else {
					if (AvailableBuildingToUpgrade(bt, set, constructionQueue) == false)
						continue;
				}
				// If this is a composite type can we upgrade another component.
				if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade) {
					// At most one city upgrade is listed: the first one found in
					// BuildingType.Types that passes all checks.
					if (usable.Exists((BuildingType x) => x.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade))
						continue;
				}

				usable.Add(bt);
			}
			return usable;
		}

		/// <summary>
		/// Returns external building types allowed by static requirements and by the count limits
		/// of this settlement. Horde settlements always get an empty list. Square requirements are
		/// not checked here; those are checked per hex in GetAllowableExternalBuildings.
		/// </summary>
		public static List<BuildingType> GetExternalTypesBuildable(Settlement st, BuildingQueue q) {
			List<BuildingType> usable = new List<BuildingType>();
			// If this is a hord escape out because no infrastructure, no crops, no develops, no external buildings.
			if (st.IsHordeSettlement)
				return usable;
			foreach (BuildingType bt in BuildingType.Types.Values) {
				if (bt.InSettlement)
					continue;
				if (bt.StaticRequirements.Met(st.Owner) == false)
					continue;
				if (bt.UpgradeTo == null) {
					int count = 0;
					foreach (Facility f in st.Facilities) {
						if (f.Type == bt || f.Type.BaseType == bt.BaseType)
							count++;
					}
					foreach (BuildingQueue.QueueItem i in q.Items) {
						if (i.Building == bt || i.Building.BaseType == bt.BaseType)
							count++;
					}
					if (count >= bt.MaxNumber)
						continue;
				} else {
					int count = 0;
					foreach (Facility f in st.Facilities) {
						if (f.Type == bt.UpgradeTo)
							count++;
					}
					foreach (BuildingQueue.QueueItem i in q.Items) {
						if (i.Building.UpgradeTo == bt.UpgradeTo)
							count--; // Subtract one for each item.
					}
					// If it is not a current building AND an item of the parent type, it is not constructable.
					if (count <= 0)
						continue;
				}
				// No settlement context required for external building requirement checks.
				usable.Add(bt);
			}
			return usable;
		}

		/// <summary>
		/// When testCostAndQueue is false only requirements, horde rules and slot space are
		/// checked, so the result ignores the queue and the treasury.
		/// </summary>
		public static bool CanBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue) {
			if (bt.Requirements.Met(set.Owner, set) == false)
				return false;
			if (set.IsHordeSettlement && bt.AllowedForHorde == false)
				return false;
			if (bt.UpgradeTo == null) {
				if (set.HasSpaceForBuilding(bt, true) == false)
					return false;
			} else {
				if (set.CanPlaceUpgrade(bt) == false)
					return false;
			}
			if (testCostAndQueue) {
				if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.InternalBuildQueue)) {
						return false;
					}
				} else {
					if (AvailableBuildingToUpgrade(bt, set, set.InternalBuildQueue) == false)
						return false;
				}
				int cost = ConstructionHelper.GetConstructionCostAt(bt, set);
				if (set.Owner.CanAfford(cost) == false)
					return false;
			}
			return true;
		}

		public static bool CanExternalBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue) {
			// Square requirements are left out because the target hex is not yet chosen.
			if (bt.Requirements.MetExcluding(set.Owner, set.Square, typeof(RequirementInSquare)) == false)
				return false;
			if (testCostAndQueue) {
				if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.ExternalBuildQueue)) {
						return false;
					}
				} else {
					if (AvailableBuildingToUpgrade(bt, set, set.ExternalBuildQueue) == false)
						return false;
				}
				int cost = ConstructionHelper.GetConstructionCostAt(bt, set);
				if (set.Owner.CanAfford(cost) == false)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Always returns at least one message, with the unknown-reason text as the fallback. The
		/// queue check runs first and returns early when it fails, so the same check near the end
		/// never adds a second message.
		/// </summary>
		public static List<string> GetResaonsBuildingCantBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue) {
			List<string> complaints = new List<string>();

			if (testCostAndQueue) {
				if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.InternalBuildQueue)) {
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
					}
				} else {
					if (AvailableBuildingToUpgrade(bt, set, set.InternalBuildQueue) == false)
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
				}
				// If this is a case where already under construction, no point continuing.
				if (complaints.Count > 0)
					return complaints;
			}

			if (set.IsHordeSettlement && bt.AllowedForHorde == false) {
				complaints.Add(TextManager.Translate("UI CC Not allowed in horde settlement"));
				return complaints;
			}

			// A temple that lacks a free slot is reported as an existing temple rather than as a
			// general lack of space.
			if (bt.TempleSlot && (bt.UpgradeTo == null) && set.HasSpaceForBuilding(bt, true) == false) {
				complaints.Add(TextManager.Translate("UI CC Temple Exists"));
			} else if (bt.UpgradeTo == null) {
				if (set.HasSpaceForBuilding(bt, true) == false){
					// Level 2 gets the message that asks for an upgrade; every other level gets
					// the full message.
					if (set.SettlementDescription.Level == 2) {
						complaints.Add(TextManager.Translate("UI CC No Space Upgrade"));
					} else {
						complaints.Add(TextManager.Translate("UI CC No Space Full"));
					}
				}
			} else {
				if (set.CanPlaceUpgrade(bt) == false)
					complaints.Add(TextManager.Translate("UI CC No Space Upgrade"));
			}

			// Test for RequirePopulation.
			RequirePopulation req = bt.Requirements.Find((Requirement x) => x is RequirePopulation) as RequirePopulation;
			// Only reported when the population requirement is a positive one.
			if (req != null && set.PopManager.TotalPopulation < req.NumRequired && req.RequireTrue)
				complaints.Add(TextManager.TranslateFormatted("UI CC Need Population", req.NumRequired));
			
			foreach (Requirement sr in bt.Requirements) {
				RequireBuilding rbuilding = sr as RequireBuilding;
				if (rbuilding != null) {
					if (rbuilding.Evaluate(set) != RequirementError.NoError) {
						if (rbuilding.RequireTrue) {
							complaints.Add(TextManager.TranslateFormatted("UI CC Requires Building", rbuilding.FacType.ScreenName));
						} else {
							complaints.Add(TextManager.TranslateFormatted("UI CC Requires Not Building", rbuilding.FacType.ScreenName));
						}
					}
				}
			}

			if (testCostAndQueue) {
				int cost = ConstructionHelper.GetConstructionCostAt(bt, set);
				if (set.Owner.CanAfford(cost) == false)
					complaints.Add(TextManager.Translate("UI CC Insufficent funds"));
				if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.InternalBuildQueue)) {
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
					}
				} else {
					if (AvailableBuildingToUpgrade(bt, set, set.InternalBuildQueue) == false)
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
				}
			}

			// These are the one-off cases.

			// Onward trade.
			RequirementError error = bt.Requirements.Evaluate(set.Square, set.Owner);
			// Only the error returned by the overall requirements evaluation is checked, so an
			// onward trade failure is reported only when it is the error that evaluation returns.
			if (error == RequirementError.OnwardTrade)
				complaints.Add(TextManager.Translate("UI CC No Onward Trade Possible"));
			// RequireCanConvert to Horde
			if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.TownToHorde) {
				// A null reason means conversion is possible and nothing is added.
				string reason = HordeSettlement.ReaonCannotConvertToHordeSettlement(set);
				if (reason != null)
					complaints.Add(reason);
			}

			// Catch all.
			if (complaints.Count == 0)
				complaints.Add(TextManager.Translate("UI CC Reasons Unknown"));
			return complaints;
		}

		public static List<string> GetResaonsExternalBuildingCantBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue) {
			List<string> complaints = new List<string>();

			if (testCostAndQueue) {
				if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.ExternalBuildQueue)) {
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
					}
				} else {
					if (AvailableBuildingToUpgrade(bt, set, set.ExternalBuildQueue) == false)
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
				}
				// If this is a case where already under construction, no point continuing.
				if (complaints.Count > 0)
					return complaints;
			}

			// Test for RequirePopulation.
			RequirePopulation req = bt.Requirements.Find((Requirement x) => x is RequirePopulation) as RequirePopulation;
			// Unlike the internal version, RequireTrue is not tested, so a requirement to stay
			// below the number is still reported when the population is under it.
			if (req != null && set.PopManager.TotalPopulation < req.NumRequired)
				complaints.Add(TextManager.TranslateFormatted("UI CC Need Population", req.NumRequired));

			foreach (Requirement sr in bt.Requirements) {
				RequireBuilding rbuilding = sr as RequireBuilding;
				if (rbuilding != null) {
					if (rbuilding.Evaluate(set) != RequirementError.NoError) {
						if (rbuilding.RequireTrue) {
							complaints.Add(TextManager.TranslateFormatted("UI CC Requires Building", rbuilding.FacType.ScreenName));
						} else {
							complaints.Add(TextManager.TranslateFormatted("UI CC Requires Not Building", rbuilding.FacType.ScreenName));
						}
					}
				}
			}

			if (testCostAndQueue) {
				int cost = ConstructionHelper.GetConstructionCostAt(bt, set);
				if (set.Owner.CanAfford(cost) == false)
					complaints.Add(TextManager.Translate("UI CC Insufficent funds"));
				if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.ExternalBuildQueue)) {
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
					}
				} else {
					if (AvailableBuildingToUpgrade(bt, set, set.ExternalBuildQueue) == false)
						complaints.Add(TextManager.Translate("UI CC Already under construction"));
				}
			}

			if (complaints.Count == 0)
				complaints.Add(TextManager.Translate("UI CC Reasons Unknown"));
			return complaints;
		}

		
		public static List<SPos> GetHexesForPotentialExternalProduction(Settlement set) {
			List<SPos> usable = new List<SPos>();

			List<SPos> adjacent = new List<SPos>(set.Territory.hexes);
			adjacent.AddRange(set.Territory.adjacentHexes);
			// Each call adds one ring around the list built so far, so the candidates reach two
			// rings past the adjacent hexes. The list may hold duplicates, so the same hex can be
			// tested and added more than once.
			adjacent.AddRange(SPos.GetAdjacentHexes(adjacent, SMap.CurWidth, SMap.CurHeight));
			adjacent.AddRange(SPos.GetAdjacentHexes(adjacent, SMap.CurWidth, SMap.CurHeight));
			// now remove any unknown hex from the list.
			adjacent.RemoveAll((SPos x) => set.Owner.Knowledge.Explored(x) == false);
			// here we attempt to smartly exclude settlements.
			int msettlthresh = 20;
			// Settlements within 20 hexes are the only ones tested for nearer claims and for
			// queued work by the same owner; the settlement itself is removed so it never competes
			// with its own hexes.
			List<Settlement> mStlist = Settlement.Map.GetAllInRange(set.Square, msettlthresh );
			mStlist.Remove(set);
			
			List<SPos> taken = new List<SPos>();
			foreach (Facility f in set.Facilities) {
				if (f.ExtBuilding != null)
					taken.Add(f.ExtBuilding.Square);
			}
			List<SPos> placing = new List<SPos>(set.GetCoveredHexes());
			foreach (BuildingQueue.QueueItem i in set.ExternalBuildQueue.Items) {
				placing.Add(i.Pos);
			}
			// Hexes already covered, queued for external buildings, farms or roads, or holding
			// this settlement's external buildings, are excluded from the result.
			List<SPos> sRoadImprovements = new List<SPos>(placing);
			sRoadImprovements.AddRange(set.FarmImprovements);
			sRoadImprovements.AddRange(set.RoadImprovements);
            sRoadImprovements.AddRange(taken);
			foreach (BuildingQueue.QueueItem i in set.FarmImprovementQueue.Items) {
				sRoadImprovements.Add(i.Pos);
			}
			foreach (BuildingQueue.QueueItem i in set.RoadImprovementQueue.Items) {
				sRoadImprovements.Add(i.Pos);
			}
			// mStlist is iterated through twice here; it would be more efficient to reuse the list
			foreach (Settlement mSt in mStlist) {
				// Queued work of other settlements belongs to their owner, so only the same
				// owner's queues block a hex here.
				if (mSt.Owner == set.Owner) {
					foreach (BuildingQueue.QueueItem i in mSt.FarmImprovementQueue.Items) {
						sRoadImprovements.Add(i.Pos);
					}
					foreach (BuildingQueue.QueueItem i in mSt.RoadImprovementQueue.Items) {
						sRoadImprovements.Add(i.Pos);
					}
					foreach (BuildingQueue.QueueItem i in mSt.ExternalBuildQueue.Items) {
						sRoadImprovements.Add(i.Pos);
					}
				}
			}
			
			foreach (SPos pos in adjacent) {
				if (sRoadImprovements.Contains(pos))
					continue;
				if (RoadNetwork.Map[pos])
					continue;
				// testing this particular data structure for faster access...
				if (Settlement.ExternalBuildingMap[pos])
					continue;
				// This reverses the condition checking order so that all three are never
				// evaluated if I just do a matches.
				if (ControlMap.SettlementID(pos) != set.UniqueID){
					// -1 marks a hex claimed by no settlement; any other id belongs to a different
					// settlement, so the hex is skipped.
					if (ControlMap.SettlementID(pos) != -1){
						// This hex is know claimed or destined for someone else's territory.
						continue;
					}
					// Check the adjacent hexes to see if it is adjacent to another city.
					if (set.Territory.adjacentHexes.Contains(pos)) {
						if (set.Territory.CanUseAdjacentHex(pos) == false) {
							continue;
						}
					} else {
						bool Hex_is_closer = false;
						// A hex outside the territory and its adjacent ring is refused when any
						// other settlement owned by someone else is at the same or a shorter
						// distance. Ties go to the other settlement, and settlements of the same
						// owner never block.
						int set_distance = pos.Distance(set.Square);
						foreach (Settlement mSt in mStlist){
							if (pos.Distance(mSt.Square) <= set_distance) {
								// The other settlement is closer or equal.
								if (mSt.Owner != set.Owner) {
									// A non-owned settlement is closer.
									Hex_is_closer = true;
									break;
								}
							}
						}
						if (Hex_is_closer)
							continue;
					}
				}
				// Checked last, after the cheaper map lookups.
				if (StackHelper.ContainsNonAlliedArmy(pos, set.Owner))
					continue;
				usable.Add(pos);
			}
			return usable;
		}
		public static List<Pair<SPos, BuildingType>> GetAllowableExternalBuildings(Settlement set, List<BuildingType> externalBuildingTypes, List<SPos> availableHexes) {
			List<Pair<SPos, BuildingType>> usable = new List<Pair<SPos, BuildingType>>();

			// For each hex only the first type in list order whose requirements pass is offered,
			// so the order of externalBuildingTypes decides which building claims the hex.
			foreach (SPos pos in availableHexes) {
				foreach (BuildingType bt in externalBuildingTypes) {
					if (bt.UpgradeTo != null)
						continue;
					if (bt.Requirements.Met(pos, set.Owner, set) == false)
						continue;
					usable.Add(new Pair<SPos, BuildingType>(pos, bt));
					// Only allowed one type per location.
					// Since I reorganized the external building list to contain mines
					// first, this is a simple case of forcible hex claiming.
					break;
				}
			}

			// Upgrades are offered separately, only on the hex of an existing external facility of
			// the parent type, and only the first matching upgrade type in the list.
			foreach (Facility f in set.Facilities) {
				if (f.ExtBuilding != null) {
					BuildingType bt = externalBuildingTypes.Find((BuildingType x) => x.UpgradeTo == f.Type);
					if (bt != null && bt.Requirements.Met(f.ExtBuilding.Square, set.Owner, set)) {
						usable.Add(new Pair<SPos, BuildingType>(f.ExtBuilding.Square, bt));
					}
				}
			}
			return usable;
		}

		public static bool SettlementCanUpgrade(Settlement set) {
			// No upgrade is possible while turmoil lasts. Otherwise true when any city upgrade
			// type above the current level passes both static and settlement requirements.
			if (set.TurmoilTurnsLeft > 0)
				return false;
			foreach (BuildingType bt in BuildingType.Types.Values) {
				if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade){
					if (bt.BuildingLevel > set.SettlementDescription.Level) {
						if (bt.StaticRequirements.Met(set.Owner) && bt.Requirements.Met(set.Owner, set)) {
							return true;
						}
					}
				}
			}
			return false;
		}

		public static bool SettlementHasMine (Settlement set) {
			foreach (Facility fac in set.Facilities) {
				// Only facilities placed on the map with a "Mine" tag count.
				if (fac.ExtBuilding != null && fac.Type.Tags.Contains("Mine")) {
					return true;
				}
			}

			return false;
		}
		public static bool SettlementCanBuildMine(Settlement set) {
			// Horde settlements never build mines; the external type, hex and placement searches
			// together decide for the rest.
			if (set.IsHordeSettlement)
				return false;
			List<BuildingType> usable = GetExternalTypesBuildable(set, set.ExternalBuildQueue);
			List<SPos> hexes = GetHexesForPotentialExternalProduction(set);
			List<Pair<SPos, BuildingType>> allowable = GetAllowableExternalBuildings(set, usable, hexes);

			return (allowable.Exists(x => x.second.Tags.Contains("Mine")));
		}
		

		/// <summary>
		/// This method will return the cost associated with constructing the specified building
		/// at the specified settlemnt.  This method accounts for cases in which the construction
		/// might be cheaper such as from a technology bonus.
		/// </summary>
		/// <param name="bt"></param>
		/// <param name="set"></param>
		/// <returns></returns>
		public static int GetConstructionCostAt(BuildingType bt, Settlement set) {
			int cost = bt.ConstructionCost;
			// Only walls and towers get the discount, and it is always taken from the base
			// ConstructionCost, never from an already reduced value.
			if (bt.IsVirtualBuilding) {
				if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall ||
					bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower) {
					int capLevel = set.Owner.Capabilities.Level(CapabilityType.DecreasedWallCost);
					if (capLevel > 0) {
						// Capability level acts as a whole percentage taken off the base cost,
						// rounded down by integer division: cost 150 at level 20 gives a discount
						// of 30 and a cost of 120. Levels of 100 or more are clamped to zero cost.
						int discount = (bt.ConstructionCost * capLevel) / 100;
						cost -= discount;
						if (cost < 0)
							cost = 0;
					}
				}
			}

			return cost;
		}

		public static bool IsBuildingDestroyableType(BuildingType bt) {
			// City level and every virtual building can never be demolished.
			if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityLevel)
				return false;
			if (bt.IsVirtualBuilding)
				return false;
			return true;
		}
		/// <summary>
		/// Returns null when the facility may be demolished, otherwise a text key for the first
		/// reason found. Dependents among the built facilities, then either queue, are checked
		/// before queued upgrades and the scenario lock.
		/// </summary>
		public static string ReasonBuildingCanBeDestroyed(Settlement set, Facility f) {
			if (!IsBuildingDestroyableType(f.Type))
				return "TT Cant Destroy Building";
			// It this is a place holder for a more complex demolish logic.
			foreach (Facility fac in set.Facilities) {
				if (fac.Type.Requirements.RequiresBuilding(f.Type))
					return "TT Cant Destroy has Dependents";
			}

			List<BuildingQueue.QueueItem> bqueue = set.InternalBuildQueue.Items;
			if (bqueue.Exists(x => x.Building.Requirements.RequiresBuilding(f.Type)))
				return "TT Cant Destroy has Dependents";

			List<BuildingQueue.QueueItem> ebqueue = set.ExternalBuildQueue.Items;
			if (ebqueue.Exists(x => x.Building.Requirements.RequiresBuilding(f.Type)))
				return "TT Cant Destroy has Dependents";

			// Can't destroy a facility that is being upgraded.
			if (bqueue.Exists(x => x.Building.UpgradeTo == f.Type))
				return "TT Upgrade under construction";
			if (ebqueue.Exists(x => x.Building.UpgradeTo == f.Type))
				return "TT Upgrade under construction";

			// Can't destroy building so marked by a scenario close.
			if (f.CannotBeDestroyedByPlayer)
				return "TT Scenario Cannot Destroy";

			return null;
		}

		// I don't have a very complex need for checking required extraction in a very complex manner,
		// so I'll use a bool map sized to the resource pool to hold fast lookups of which resources
		// are required.
		public static bool IsBuildingThatGoesOnResourceType(MapResourceInstance mri, Player p) {
			if (resourceNeededByBuildingMap == null) {
				// One slot per resource in MapResource.Resources, in the same order, true when at
				// least one external building type requires that resource.
				resourceNeededByBuildingMap = new bool[MapResource.Resources.Count];
				foreach (BuildingType bt in BuildingType.Types.Values) {
					if (bt.InSettlement)
						continue;
					Requirement r;
					r = bt.Requirements.Find((Requirement x) => x is RequireMapResource);
					if (r == null)
						continue;
					MapResource mr = (r as RequireMapResource).resource;
					int indx = MapResource.Resources.IndexOf(mr);
					// This bool map is never unset because requirements cannot change.
					resourceNeededByBuildingMap[indx] = true;
				}
			}

			int index = MapResource.Resources.IndexOf(mri.Resource);
			return resourceNeededByBuildingMap[index];
		}

		// Helper method to make logic check more clean.
		private static bool AvailableBuildingToUpgrade(BuildingType bt, Settlement set, BuildingQueue constructionQueue) {
			// Counts existing facilities of the parent type, minus queued upgrades of the same
			// parent. With 2 parent facilities and 1 queued upgrade the count is 1, so one more
			// upgrade may be queued; with 1 and 1 it is 0 and none may.
			int count = 0;
			foreach (Facility f in set.Facilities) {
				if (f.Type == bt.UpgradeTo)
					count++;
			}
			foreach (BuildingQueue.QueueItem i in constructionQueue.Items) {
				if (i.Building.UpgradeTo == bt.UpgradeTo)
					count--; // Subtract one for each item.
			}
			// If it is not a current building AND an item of the parent type, it is not constructable.
			if (count <= 0)
				return false;

			return true;
		}

		private static bool AddingBuildingWillExceedMax(BuildingType bt, Settlement set, BuildingQueue constructionQueue) {
			// Upgrades skip the counting, so count stays 0 and they are refused only when
			// MaxNumber is 0 or less. Built facilities and queued items of the same base type
			// count together: with 1 built, 1 queued and MaxNumber 2 the limit is reached.
			int count = 0;

			if (bt.UpgradeTo == null) {
				foreach (Facility f in set.Facilities) {
					if (f.Type == bt || f.Type.BaseType == bt.BaseType)
						count++;
				}
				foreach (BuildingQueue.QueueItem i in constructionQueue.Items) {
					if (i.Building == bt || i.Building.BaseType == bt.BaseType)
						count++;
				}
			}

			if (count >= bt.MaxNumber)
				return true;
			return false;
		}
	}
}
