using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// A set of units of one stack that the AI hands to a planner: the whole stack, or the part
	/// split off for another planner. Orders given to the set go through Orders, for the set's
	/// units only, so a part of a stack moves as a split of it.
	/// </summary>
	public class AIUnitList
	{
		readonly UnitStack stack;

		public List<GameUnit> Units;

		public AIUnitList(UnitStack st)
			: this(st, st.Units)
		{
		}

		public AIUnitList(UnitStack st, List<GameUnit> units)
		{
			stack = st;
			Units = new List<GameUnit>(units);
		}

		public SPos Hex
		{
			get { return stack.LastMapPos; }
		}

		/// <summary>
		/// The lowest unique ID of the set's units: it stays the same from turn to turn while the
		/// units stay together, also after a split part has become a stack of its own.
		/// </summary>
		public int StackID
		{
			get
			{
				int id = int.MaxValue;
				foreach (GameUnit gu in Units)
					if (gu.UniqueID < id) id = gu.UniqueID;
				return Units.Count > 0 ? id : stack.UniqueID;
			}
		}

		public int NumUnits
		{
			get { return Units.Count; }
		}

		public bool IsNaval
		{
			get { return stack.IsNaval; }
		}

		public List<UnitType> UnitTypes
		{
			get { return Units.ConvertAll(x => x.UnitType); }
		}

		/// <summary>
		/// Takes the units out of this set and returns them as a new set of the same stack.
		/// </summary>
		public AIUnitList SplitOff(List<GameUnit> units)
		{
			foreach (GameUnit gu in units)
				Units.Remove(gu);
			return new AIUnitList(stack, units);
		}

		/// <summary>
		/// Number of units in the set that can breach the settlement's walls (or burn its gate,
		/// with includeBurningGate).
		/// </summary>
		public int CountUnitsCanBreachWalls(Settlement set, Player attacker, bool includeBurningGate)
		{
			int n = 0;
			foreach (GameUnit gu in Units) {
				UnitType ut = gu.UnitType.DismountedUnitType ?? gu.UnitType;
				if (SettlementHelper.CanBreachWalls(set, ut, attacker, includeBurningGate))
					n++;
			}
			return n;
		}

		public HexMovePath GetMovementPath(Player p, SPos dest, out float facing, bool allowUnexplored = false)
		{
			return GetMovementPath(p, Hex, dest, out facing, allowUnexplored);
		}

		/// <summary>
		/// Path for the set's units from start to dest, or null when there is none; facing is the
		/// facing of the last step.
		/// </summary>
		public HexMovePath GetMovementPath(Player p, SPos start, SPos dest, out float facing, bool allowUnexplored = false)
		{
			facing = 0;
			if (start == dest) return null;
			var restriction = allowUnexplored ? HexMovePath.MovementRestriction.AllowUnexplored : HexMovePath.MovementRestriction.None;
			HexMovePath path = HexMovePath.GetPath(start, dest, p, new HexMoveCaps(Units), restriction);
			if (path != null)
				facing = path.FinalStepFacing();
			return path;
		}

		/// <summary>
		/// Moves the set along the path; a path that ends on an enemy stack attacks it.
		/// </summary>
		public void OrderMove(Player p, HexMovePath path, float facing)
		{
			List<int> ids = Units.ConvertAll(x => x.UniqueID);
			UnitStack target = UnitStack.GetStackAt(path.End);
			if (target != null && target.Player != p && p.Relations.AtWar(target.Player))
				Orders.MoveStackToAttack(p, Hex, ids, path, facing);
			else
				Orders.MoveStack(p, Hex, ids, path, facing);
		}

		/// <summary>
		/// Clears any move left from an earlier turn, so the set stays where it is.
		/// </summary>
		public void CancelOrders()
		{
			if (stack.HexPath == null && stack.Splits.Count == 0) return;
			if (Units.Count == stack.NumUnits)
				Orders.CancelOrders(stack.Player, Hex);
			else
				Orders.CancelOrders(stack.Player, Hex, Units.ConvertAll(x => x.UniqueID));
		}
	}
}
