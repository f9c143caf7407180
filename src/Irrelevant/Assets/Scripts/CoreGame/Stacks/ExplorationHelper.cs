/*
 * Chooses auto-explore destinations for a player's stacks and issues the move orders. The targets
 * are 4×4 map patches that are completely unexplored and lie within 4 squares of the explored
 * area. Patches near other moving stacks' destinations are set aside as claimed. For a chosen
 * patch, rings of known patches around it are searched for a reachable explored square that lies
 * closer to it than the stack, and a MoveStack order is sent along the path found. Each entry
 * point tries unclaimed patches first and then falls back to every unexplored patch.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
	internal static class ExplorationHelper
	{
		/// <summary>
		/// Read as x,y pairs added to a patch's top-left corner. Candidate squares are tried in
		/// this order.
		/// </summary>
		private static int[] patchSearchOffsets = new int[]
		{
			1, 1, 1, 2, 2, 2, 2, 1, 0, 1, 0, 2, 3, 1, 3, 2,
			1, 0, 2, 0, 1, 3, 2, 3, 0, 0, 0, 3, 3, 0, 3, 3
		};

		public static void SetAutoExploreTargetsForAll(Player player)
		{
			List<UnitStack> stacksToExplore = new List<UnitStack>();
			foreach (UnitStack item in UnitStack.OfPlayer(player))
			{
				// Only auto-explore stacks that have no path yet get new targets.
				if (item.AutoExplore && item.HexPath == null)
				{
					stacksToExplore.Add(item);
				}
			}
			if (stacksToExplore.Count == 0)
			{
				return;
			}
			List<SPos> totallyUnexploredPatches = ExplorationHelper.GetTotallyUnexploredPatches(player);
			List<SPos> unclaimedPatches = new List<SPos>(totallyUnexploredPatches);
			RemovePatchesThatAreBeingExplored(player, unclaimedPatches);
			foreach (UnitStack stack in stacksToExplore)
			{
				// A chosen patch leaves the unclaimed list so that later stacks in this pass
				// spread out. When no unclaimed patch works, the stack may share a patch from the
				// full list.
				if (SetAutoExploreMove(stack, unclaimedPatches, out var patchChosen))
				{
					unclaimedPatches.Remove(patchChosen);
				}
				else
				{
					SetAutoExploreMove(stack, totallyUnexploredPatches, out patchChosen);
				}
			}
		}

		/// <summary>
		/// Returns whether a move order was issued for the stack.
		/// </summary>
		public static bool SetAutoExploreTargetsForStack(UnitStack st)
		{
			Player player = st.Player;
			List<SPos> totallyUnexploredPatches = ExplorationHelper.GetTotallyUnexploredPatches(player);
			List<SPos> unclaimedPatches = new List<SPos>(totallyUnexploredPatches);
			RemovePatchesThatAreBeingExplored(player, unclaimedPatches);
			if (SetAutoExploreMove(st, unclaimedPatches, out var _))
			{
				return true;
			}
			if (SetAutoExploreMove(st, totallyUnexploredPatches, out var _))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Works like the stack version, but moves only the split's units, starting from the
		/// stack's last map position.
		/// </summary>
		public static bool SetAutoExploreTargetsForSplit(UnitStack st, StackSplit sp)
		{
			Player player = st.Player;
			List<SPos> totallyUnexploredPatches = ExplorationHelper.GetTotallyUnexploredPatches(player);
			List<SPos> unclaimedPatches = new List<SPos>(totallyUnexploredPatches);
			RemovePatchesThatAreBeingExplored(player, unclaimedPatches);
			if (SetAutoExploreMove(st, sp, unclaimedPatches, out var _))
			{
				return true;
			}
			if (SetAutoExploreMove(st, sp, totallyUnexploredPatches, out var _))
			{
				return true;
			}
			return false;
		}

		public static List<SPos> GetTotallyUnexploredPatches(Player player)
		{
			Rectangle exploredArea = player.Knowledge.GetLimitsOfExploredArea();
			// The explored bounds grow by 4 squares on each side, are clamped to the map, then are
			// snapped down to a multiple of 4 so that the loop values are patch corners. For
			// example, bounds X 10 to 30 become 6 to 34, which snap to 4 to 32.
			int minX = exploredArea.X - 4;
			int maxX = exploredArea.Right + 4;
			int minY = exploredArea.Y - 4;
			int maxY = exploredArea.Bottom + 4;
			if (minX < 0)
			{
				minX = 0;
			}
			if (minY < 0)
			{
				minY = 0;
			}
			if (maxX >= SMap.CurWidth)
			{
				maxX = SMap.CurWidth - 1;
			}
			if (maxY >= SMap.CurHeight)
			{
				maxY = SMap.CurHeight - 1;
			}
			minX -= minX % 4;
			maxX -= maxX % 4;
			minY -= minY % 4;
			maxY -= maxY % 4;
			List<SPos> patches = new List<SPos>();
			for (int y = minY; y <= maxY; y += 4)
			{
				for (int x = minX; x <= maxX; x += 4)
				{
					if (player.Knowledge.MapPatchCompletelyUnexplored(x, y))
					{
						patches.Add(new SPos(x, y));
					}
				}
			}
			return patches;
		}

		private static bool SetAutoExploreMove(UnitStack st, List<SPos> patchesToExplore, out SPos patchChosen)
		{
			List<GameUnit> mu = new List<GameUnit>(st.Units);
			ExplorationTarget autoExploreMove = GetAutoExploreMove(st.Player, mu, st.LastMapPos, patchesToExplore);
			if (!autoExploreMove.valid)
			{
				// (-1, -1) marks that no patch was chosen.
				patchChosen = new SPos(-1, -1);
				return false;
			}
			List<int> unitIds = new List<int>(st.Units.Count);
			foreach (GameUnit unit in st.Units)
			{
				unitIds.Add(unit.UniqueID);
			}
			Irrelevant.Assets.Scripts.CoreGame.Players.Orders.MoveStack(st.Player, st.LastMapPos, unitIds, autoExploreMove.path, autoExploreMove.targetFacing);
			patchChosen = autoExploreMove.targetPatch;
			return true;
		}

		private static bool SetAutoExploreMove(UnitStack st, StackSplit sp, List<SPos> patchesToExplore, out SPos patchChosen)
		{
			// Only the split's units set the movement capabilities and receive the order.
			List<GameUnit> mu = new List<GameUnit>(sp.Units);
			ExplorationTarget autoExploreMove = GetAutoExploreMove(st.Player, mu, st.LastMapPos, patchesToExplore);
			if (!autoExploreMove.valid)
			{
				patchChosen = new SPos(-1, -1);
				return false;
			}
			List<int> unitIds = new List<int>(sp.Units.Count);
			foreach (GameUnit unit in sp.Units)
			{
				unitIds.Add(unit.UniqueID);
			}
			Irrelevant.Assets.Scripts.CoreGame.Players.Orders.MoveStack(st.Player, st.LastMapPos, unitIds, autoExploreMove.path, autoExploreMove.targetFacing);
			patchChosen = autoExploreMove.targetPatch;
			return true;
		}

		private static ExplorationTarget GetAutoExploreMove(Player player, List<GameUnit> units, SPos startPos, List<SPos> patchesToExplore)
		{
			List<SPos> unreachablePatches = new List<SPos>();
			SPos fromPos = new SPos(startPos.X, startPos.Y);
			HexMoveCaps moveCaps = new HexMoveCaps(units);
			// Makes at most three attempts. Each takes the patch whose centre (corner plus 2) is
			// nearest the start, with ties going to the earlier list entry, and a patch that could
			// not be pathed is skipped on later tries. Running out of patches or attempts gives an
			// invalid target.
			for (int i = 0; i < 3; i++)
			{
				int bestDistance = int.MaxValue;
				SPos bestPatch = new SPos(-1, -1);
				foreach (SPos patch in patchesToExplore)
				{
					if (unreachablePatches.Contains(patch))
					{
						continue;
					}
					SPos patchCentre = new SPos(patch.X + 2, patch.Y + 2);
					int distance = fromPos.Distance(patchCentre);
					if (distance < bestDistance)
					{
						bestDistance = distance;
						bestPatch = patch;
					}
				}
				// An X of -1 means no patch remained, since every patch from
				// GetTotallyUnexploredPatches has a corner of 0 or more.
				if (bestPatch.X == -1)
				{
					break;
				}
				HexMovePath hexMovePath = FindMoveHexTowardsPatch(player, fromPos, moveCaps, bestPatch);
				if (hexMovePath == null)
				{
					unreachablePatches.Add(bestPatch);
					continue;
				}
				return new ExplorationTarget(bestPatch, hexMovePath.End, hexMovePath.FinalStepFacing(), hexMovePath);
			}
			return new ExplorationTarget();
		}

		private static HexMovePath FindMoveHexTowardsPatch(Player player, SPos startPos, HexMoveCaps moveCaps, SPos targetPatch)
		{
			MyDebug.Assert(true, "Unsupported map patch width");
			MyDebug.Assert(true, "Unsupported map patch depth");
			SPos patchCentre = new SPos(targetPatch.X + 2, targetPatch.Y + 2);
			int startDistance = startPos.Distance(patchCentre);
			// Searches outward through rings 1 to 9 of neighbouring patches. A ring with no known
			// patch on the map ends the search with null, even if farther rings have some.
			for (int i = 1; i < 10; i++)
			{
				List<SPos> partiallExploredPatchesWithinRangeOfPatch = GetPartiallExploredPatchesWithinRangeOfPatch(player, targetPatch, i);
				if (partiallExploredPatchesWithinRangeOfPatch.Count == 0)
				{
					return null;
				}
				// Patches whose corner is nearer the start are tried first.
				partiallExploredPatchesWithinRangeOfPatch.Sort((SPos x, SPos y) => (startPos.Distance(x) == startPos.Distance(y)) ? 0 : ((startPos.Distance(x) < startPos.Distance(y)) ? (-1) : 1));
				foreach (SPos item in partiallExploredPatchesWithinRangeOfPatch)
				{
					for (int j = 0; j < patchSearchOffsets.Length; j += 2)
					{
						int candidateX = item.X + patchSearchOffsets[j];
						int candidateY = item.Y + patchSearchOffsets[j + 1];
						SPos candidate = new SPos(candidateX, candidateY);
						// A candidate must be strictly closer to the patch centre than the start,
						// on the map, explored, and a square the units can end in. The path search
						// is capped at 100 times the good-going time.
						if (candidate.Distance(patchCentre) >= startDistance || !SMap.Current.OnMap(candidate) || !player.Knowledge.Explored(candidate))
						{
							continue;
						}
						if (moveCaps.CanEndIn(candidate))
						{
							HexMovePath path = HexMovePath.GetPath(startPos, candidate, player, moveCaps, HexMovePath.MovementRestriction.None, 100 * moveCaps.GoodGoingTime);
							if (path != null)
							{
								return path;
							}
						}
					}
				}
			}
			return null;
		}

		private static List<SPos> GetPartiallExploredPatchesWithinRangeOfPatch(Player player, SPos centerPatch, int range)
		{
			List<SPos> patches = new List<SPos>();
			// Builds the square ring of patches at the given range: the full top and bottom rows
			// plus the two end patches of each row between them. Range 1 gives 8 patches and range
			// 2 gives 16. A patch counts if it is on the map and not completely unexplored.
			for (int i = -range; i <= range; i++)
			{
				int rowY = centerPatch.Y + 4 * i;
				if (i == -range || i == range)
				{
					for (int j = -range; j <= range; j++)
					{
						int columnX = centerPatch.X + 4 * j;
						SPos rowPatch = new SPos(columnX, rowY);
						if (SMap.Current.OnMap(rowPatch) && !player.Knowledge.MapPatchCompletelyUnexplored(columnX, rowY))
						{
							patches.Add(rowPatch);
						}
					}
					continue;
				}
				int leftX = centerPatch.X - range * 4;
				SPos leftPatch = new SPos(leftX, rowY);
				if (SMap.Current.OnMap(leftPatch) && !player.Knowledge.MapPatchCompletelyUnexplored(leftX, rowY))
				{
					patches.Add(leftPatch);
				}
				int rightX = centerPatch.X + range * 4;
				SPos rightPatch = new SPos(rightX, rowY);
				if (SMap.Current.OnMap(rightPatch) && !player.Knowledge.MapPatchCompletelyUnexplored(rightX, rowY))
				{
					patches.Add(rightPatch);
				}
			}
			return patches;
		}

		private static void RemovePatchesThatAreBeingExplored(Player player, List<SPos> unexploredPatches)
		{
			foreach (UnitStack item in UnitStack.OfPlayer(player))
			{
				// Every stack already on a path claims the 3×3 block of patches around its
				// destination, and so does each of its splits.
				if (item.HexPath != null)
				{
					SPos destinationSquare = item.DestinationSquare;
					RemovePatchAndAdjacent(unexploredPatches, destinationSquare);
					if (item.Splits.Count != 0)
					{
						foreach (StackSplit split in item.Splits)
						{
							SPos splitDestination = split.DestinationSquare;
							RemovePatchAndAdjacent(unexploredPatches, splitDestination);
						}
					}
				}
			}
		}

		private static void RemovePatchAndAdjacent(List<SPos> unexploredPatches, SPos start)
		{
			for (int i = -1; i <= 1; i++)
			{
				for (int j = -1; j <= 1; j++)
				{
					// Offsets of 4 squares reach the neighbouring patches. Snapping to the
					// top-left corner matches how the candidate list stores patches.
					SPos pos = new SPos(start.X + 4 * j, start.Y + 4 * i);
					SPos item = MapPatch.SquareToPatchTopLeft(pos);
					unexploredPatches.Remove(item);
				}
			}
		}

		public class ExplorationTarget
		{
			public SPos targetPatch;

			public SPos targetMovePos;

			public float targetFacing;

			public HexMovePath path;

			/// <summary>
			/// Only the full constructor sets this. The parameterless constructor means no target
			/// was found.
			/// </summary>
			public bool valid;

			public ExplorationTarget()
			{
				valid = false;
			}

			public ExplorationTarget(SPos patch, SPos movePos, float facing, HexMovePath mp)
			{
				targetPatch = patch;
				targetMovePos = movePos;
				targetFacing = facing;
				path = mp;
				valid = true;
			}
		}
	}
}
