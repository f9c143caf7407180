using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Collects units it is interested in from every recruitment source, reserves them from the
	/// most to the least wanted, and groups them into one production request per hex.
	/// </summary>
	abstract class RecruitmentPlannerBase
	{
		private class RecruitmentInterest
		{
			public RecruitmentSource Source;
			public UnitType Unit;
			public int TypeIndex;
			public float Interest;
			/// <summary>
			/// -1 means no location has been chosen yet.
			/// </summary>
			public int LocationIndex = -1;
			public RecruitmentInterest(RecruitmentSource rs, int unitTypeIndex, float interest)
			{
				Source = rs;
				TypeIndex = unitTypeIndex;
				Unit = rs.AvailableTypes[unitTypeIndex];
				Interest = interest;
			}
		}

		private class UnitReservationRecord
		{
			public RecruitmentSource Source;
			public int TypeIndex;
			public int LocationIndex = -1;
			public UnitReservationRecord(RecruitmentInterest ri)
			{
				Source = ri.Source;
				TypeIndex = ri.TypeIndex;
				LocationIndex = ri.LocationIndex;
			}
			public void Cancel()
			{
				// Frees the slot held by ReserveUnit so other planners can recruit there.
				Source.CancelReservation(TypeIndex, LocationIndex);
			}
		}

		// the higher objective provides this as a guide
		protected float ProductionPriority;

		// all requests being asked for
		private List<ProductionRequest> productionRequests = new List<ProductionRequest>();
		// the ones which fit the conditions of this planner
		private List<RecruitmentInterest> recruitmentInterests;
		private List<UnitReservationRecord> unitsReserved = new List<UnitReservationRecord>();

		protected AIPlayer aiPlayer;

		public RecruitmentPlannerBase(AIPlayer player, float pri)
		{
			ProductionPriority = pri;
			aiPlayer = player;
			AllowPartialRecruitment = true;
		}
		public virtual string RequesterName { get; protected set; }
		protected bool AllowPartialRecruitment { get; set; }

		// derived classes implement this, taking into account
		// whatever factors matter to them
		protected abstract float GetInterestForUnit(UnitType ut, RecruitmentSource rs);
		// override if this is the wrong planner type for the source
		protected virtual bool InterestedInLocation(RecruitmentSource rs)
		{
			return true;
		}
		// override if you've found everything you need already so
		// can avoid more planning. (don't feel pressure to do this)
		protected virtual bool IsDone()
		{
			return false;
		}
		// override this for conditions other than all of the units 
		// being reserved
		protected virtual bool OkToProceed()
		{
			return true;
		}
		// can be useful for some classes, so make it available
		protected virtual void UnitReserved(RecruitmentSource src, UnitType ut)
		{
		}
		// derived classes can have a favoured location for recruitment
		protected virtual int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
		{
			// the default favoured location to recruit production to is 
			// the first one which isn't already reserved
			for (int i = 0; i < src.AvailableLocations.Count; ++i)
			{
				if (src.CanRecruitAt(unitTypeIndex, i))
				{
					return i;
				}
			}
			return -1;
		}
		protected int GetClosestAvailableLocationIndex(RecruitmentSource src, int unitTypeIndex, SPos target)
		{
			int index = -1;
			int dist = int.MaxValue;
			for (int i = 0; i < src.AvailableLocations.Count; ++i)
			{
				if (src.CanRecruitAt(unitTypeIndex, i))
				{
					int d = target.Distance(src.AvailableLocations[i]);
					if (d < dist)
					{
						dist = d;
						index = i;
					}
				}
			}
			return index;
		}
		public virtual void PlanRecruitment()
		{
			FindPossibleResources();
			// Null means no source had any unit of positive interest.
			if (recruitmentInterests == null)
			{
				return;
			}

			ReserveUnits();

			// When the planner's conditions are not met, every reservation is released so other
			// planners are not left without those units.
			if (OkToProceed())
			{
				foreach (ProductionRequest pr in productionRequests)
				{
					pr.RequesterName = RequesterName;
					// The planner's partial-recruitment setting replaces the request's own
					// default.
					pr.CanBuildPartial = AllowPartialRecruitment;
					aiPlayer.AddProductionRequest(pr);
				}
			}
			else
			{
				unitsReserved.ForEach(x => x.Cancel());
			}

		}
		// iterate through the sources to see which will be acceptable
		private void FindPossibleResources()
		{
			for (int i = 0; i < RecruitmentSource.Sources.Count; ++i)
			{
				RecruitmentSource rs = RecruitmentSource.Sources[i];
				if (!InterestedInLocation(rs))
				{
					continue;
				}
				for (int j = 0; j < rs.AvailableTypes.Count; ++j)
				{
					if (!rs.AnyAvailable(j))
					{
						continue;
					}
					UnitType ut = rs.AvailableTypes[j];
					float interest = GetInterestForUnit(ut, rs);
					if (interest > 0)
					{
						if (recruitmentInterests == null)
						{
							recruitmentInterests = new List<RecruitmentInterest>();
						}
						recruitmentInterests.Add(new RecruitmentInterest(rs, j, interest));
					}
				}
			}
		}
		// iterate through the short list of interests, reserving availabilities in 
		// order of decreasing preference
		private void ReserveUnits()
		{
			bool needToSort = true;
			// Keeps taking the highest-interest entry until IsDone, or until no interest remains.
			while (!IsDone() && recruitmentInterests.Count > 0)
			{
				if (needToSort)
				{
					recruitmentInterests.Sort(RISorter);
				}
				RecruitmentInterest ri = recruitmentInterests[0];
				// A location chosen earlier can be taken by a later reservation, so it is checked
				// again before use.
				if (ri.LocationIndex == -1 || !ri.Source.CanRecruitAt(ri.TypeIndex, ri.LocationIndex))
				{
					ri.LocationIndex = GetFavouredLocationIndex(ri.Source, ri.TypeIndex);
				}

				if (ri.LocationIndex == -1)
				{ //no production available
					recruitmentInterests.Remove(ri);
					continue;
				}
				ri.Source.ReserveUnit(ri.TypeIndex, ri.LocationIndex);
				unitsReserved.Add(new UnitReservationRecord(ri));
				SPos hex = ri.Source.AvailableLocations[ri.LocationIndex];
				// Units for the same hex are added to one shared request.
				ProductionRequest pr = productionRequests.Find(x => x.Hex == hex);
				if (pr == null)
				{
					pr = new ProductionRequest(new List<UnitType>(), ri.Source.Settlement, hex, ProductionPriority, null);
					productionRequests.Add(pr);
				}
				pr.AddUnit(ri.Unit);
				UnitReserved(ri.Source, ri.Unit);
				float oldInterest = ri.Interest;
				//this will cause the unit to be produced, so update the availability
				//and recalculate the interest of all remaining interests
				foreach (RecruitmentInterest ri2 in recruitmentInterests)
				{
					if (!ri2.Source.AnyAvailable(ri2.TypeIndex))
					{
						ri2.Interest = 0;
					}
					else
					{
						ri2.Interest = GetInterestForUnit(ri2.Unit, ri2.Source);
					}
				}
				if (ri.Interest != oldInterest)
				{
					needToSort = true;
				}

				// Drops sold-out or unwanted entries, including the one just reserved once it
				// reaches zero.
				recruitmentInterests.RemoveAll(x => x.Interest <= 0);

			}
		}
		/// <summary>
		/// Sorts by descending interest.
		/// </summary>
		private static int RISorter(RecruitmentInterest x, RecruitmentInterest y)
		{
			return x.Interest < y.Interest ? 1 : x.Interest > y.Interest ? -1 : 0;
		}

	}

	class EmergencyDefenseRecruiter : RecruitmentPlannerBase
	{
		private Settlement target;
		private int unitsNeeded;
		private int projectileAllocated;
		private int totalAllocated;
		public EmergencyDefenseRecruiter(Settlement set, AIPlayer player, float priority, int number) : base(player, priority)
		{
			target = set;
			unitsNeeded = number;
			RequesterName = "Emergency Defense " + set.Square;
		}

		protected override bool InterestedInLocation(RecruitmentSource rs)
		{
			return rs.Settlement == target;
		}

		protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
		{
			if (ut.NonCombat)
			{
				return 0;
			}
			if (ut.IsNaval)
			{
				return 0;
			}
			if (unitsNeeded == 0)
			{
				return 0;
			}
			if (ut.Category == UnitType.UnitCategory.Artillery)
			{
				return 0;
			}
			int val = AIValuer.GetUsefulness(ut, AIValuer.UnitUsefulness.BreachDefense);
			// Missile units get a bonus only while they make up less than half the units allocated
			// so far, and only against walls. For example, with 4 allocated, the bonus applies
			// while at most 1 is a missile unit.
			if (ut.HasMissiles && projectileAllocated < totalAllocated / 2 && target.WallLevel != 0
				&& ut.Category != UnitType.UnitCategory.Chariot && ut.Category != UnitType.UnitCategory.Cavalry)
			{
				val += AIValuer.GetUsefulness(ut, AIValuer.UnitUsefulness.Missile) * 2;
			}
			return val;
		}

		protected override bool IsDone()
		{
			return unitsNeeded == 0;
		}

		protected override void UnitReserved(RecruitmentSource src, UnitType ut)
		{
			--unitsNeeded;
			if (ut.HasMissiles)
			{
				++projectileAllocated;
			}
			++totalAllocated;
		}

		protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
		{
			// see if anything is available in the settlement itself
			for (int i = 0; i < src.AvailableLocations.Count; ++i)
			{
				if (src.AvailableLocations[i] == target.Square && src.CanRecruitAt(unitTypeIndex, i))
				{
					return i;
				}
			}
			return base.GetFavouredLocationIndex(src, unitTypeIndex);
		}
	}

	class SettlerRecruiter : RecruitmentPlannerBase
	{
		private SPos target;
		private int numRequired;
		public SettlerRecruiter(SPos targetPos, AIPlayer player, float priority)
			: base(player, priority)
		{
			numRequired = 1;
			target = targetPos;
			RequesterName = "Settler";
		}

		protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
		{
			// all land recruitment sources are equally valid to get this unit
			if (ut.Capabilities.Has(CapabilityType.FoundSettlement))
			{
				return 1f;
			}
			return 0f;
		}

		protected override bool IsDone()
		{
			return numRequired == 0;
		}

		/// <summary>
		/// Unlike the base class, the request is only submitted once a settler has actually been
		/// reserved. Otherwise the reservations are cancelled.
		/// </summary>
		protected override bool OkToProceed()
		{
			return numRequired == 0;
		}

		protected override void UnitReserved(RecruitmentSource src, UnitType ut)
		{
			--numRequired;
		}
		protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
		{
			// The settler is recruited at the location nearest the target hex.
			return GetClosestAvailableLocationIndex(src, unitTypeIndex, target);
		}
	}

}
