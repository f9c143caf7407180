/*
 * Brings units out of a settlement through the gate nearest the target hex, one at a time. The
 * constructor finds an inside start point and keeps copies of the units and their matching final
 * positions. It queues the units in the given order and sends the first at once. Update returns
 * true once no unit is queued or moving.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
	internal class CityExitController : StackMoveController
	{
		public CityExitController(UnitStack st, SPos targetHex, List<GameUnit> units, List<GameUnit.Position> unitPositions)
		{
			unitsToMove = new List<GameUnit>(units);
			finalPositions = new List<GameUnit.Position>(unitPositions);
			Settlement settlement = ControlMap.ControllingSettlement(targetHex);
			outsideGateHex = SettlementHelper.FindNearestOutsideGatePos(settlement, targetHex);
			gatePosition = GameUtils.ToPos2(settlement.GetGateWorldPos(outsideGateHex));
			gateOuterNormal = GameUtils.ToPos2(settlement.GetGateWorldNormal(outsideGateHex));
			gateWidth = 4f;
			// The start point is inside the gate: 20 in for level 0 and 50 for higher levels, the
			// same distances the entry end point uses.
			if (settlement.SettlementDescription.Level == 0)
			{
				unitStartPos = gatePosition - gateOuterNormal * 20f;
			}
			else
			{
				unitStartPos = gatePosition - gateOuterNormal * 50f;
			}
			unitMoveQueue = new List<GameUnit>(8);
			unitsInMotion = new List<GameUnit>(8);
			lastUnitToMove = null;
			foreach (GameUnit item in units)
			{
				unitMoveQueue.Add(item);
			}
			Update(0f);
		}

		public override bool Update(float deltaTime)
		{
			bool readyForNextUnit = false;
			if (lastUnitToMove == null)
			{
				readyForNextUnit = true;
			}
			else
			{
				timeUntilNexUnit -= deltaTime;
				readyForNextUnit = (timeUntilNexUnit <= 0f);
			}
			// Dispatch interval is 6, counted in deltaTime units from the previous dispatch.
			if (readyForNextUnit && this.unitMoveQueue.Count != 0)
			{
				GameUnit gameUnit = this.unitMoveQueue[0];
				this.unitMoveQueue.RemoveAt(0);
				this.unitsInMotion.Add(gameUnit);
				this.lastUnitToMove = gameUnit;
				this.timeUntilNexUnit = 6f;
				float facing = GameUtils.Vec2ToFacing(gateOuterNormal);
				// The unit is snapped to the start point facing outward, made visible and reported
				// to its stack before it is given movement orders.
				gameUnit.ChangeFormation(new GameUnit.Position(unitStartPos, facing), gateWidth, true);
				gameUnit.SetPositionImmediate(new GameUnit.Position(unitStartPos, facing));
				gameUnit.ResetElementRandomSeeds();
				gameUnit.Hidden = false;
				gameUnit.Stack.UnitBecameVisible(gameUnit);
				Vector2 gateApproachPos = gatePosition + gateOuterNormal * 20f;
				gameUnit.SetDestination(new GameUnit.Position(gateApproachPos, facing));
				// finalPositions is indexed like unitsToMove, so the unit's index in the copied
				// list picks its end position. A unit listed twice would get the position of its
				// first entry.
				int unitIndex = unitsToMove.IndexOf(gameUnit);
				GameUnit.Position pos = finalPositions[unitIndex];
				gameUnit.ChangeFormation(pos, gateWidth, false);
			}
			// Idle units are only dropped from tracking here. Unlike on entry, they stay visible.
			unitsInMotion.RemoveAll((GameUnit x) => x.CurrentAction == UnitAction.Idle);
			if (unitsInMotion.Count == 0 && unitMoveQueue.Count == 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Makes every unit visible, the reverse of the entry controller's fallback.
		/// </summary>
		public override void FinaliseForNoElements()
		{
			foreach (GameUnit unit in unitsToMove)
			{
				unit.Hidden = false;
			}
		}

		private SPos outsideGateHex;

		private Vector2 gatePosition;

		private Vector2 gateOuterNormal;

		private Vector2 unitStartPos;

		private float gateWidth;

		private List<GameUnit> unitMoveQueue;

		private List<GameUnit> unitsInMotion;

		private List<GameUnit> unitsToMove;

		private List<GameUnit.Position> finalPositions;

		private GameUnit lastUnitToMove;

		private float timeUntilNexUnit;
	}
}
