/*
 * Moves units into a settlement through its nearest outside gate, one at a time. The constructor
 * works out the gate geometry and an end point inside, queues the movable units with those nearest
 * the gate first, and sends the first unit at once. Each Update then counts down before sending
 * the next unit and hides units that have gone idle. It returns true once no unit is queued or
 * moving.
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
	internal class CityEntryController : StackMoveController
	{
		public CityEntryController(UnitStack st, SPos targetHex, List<GameUnit> unitsToMove)
		{
			TargetHex = targetHex;
			Settlement settlement = ControlMap.ControllingSettlement(targetHex);
			outsideGateHex = SettlementHelper.FindNearestOutsideGatePos(settlement, st.LastMapPos);
			gatePosition = GameUtils.ToPos2(settlement.GetGateWorldPos(outsideGateHex));
			gateOuterNormal = GameUtils.ToPos2(settlement.GetGateWorldNormal(outsideGateHex));
			gateWidth = 4f;
			allUnits = new List<GameUnit>(unitsToMove);
			// The outer normal points away from the settlement, so subtracting it puts the end
			// point inside: 20 in for a level 0 settlement and 50 for any higher level.
			if (settlement.SettlementDescription.Level == 0)
			{
				settlementEntryFinalPos = gatePosition - gateOuterNormal * 20f;
			}
			else
			{
				settlementEntryFinalPos = gatePosition - gateOuterNormal * 50f;
			}
			unitMoveQueue = new List<GameUnit>(8);
			unitsInMotion = new List<GameUnit>(8);
			lastUnitToMove = null;
			// Units that are static in battle are not queued, so Update never moves or hides them.
			// allUnits still keeps them for FinaliseForNoElements.
			foreach (GameUnit item in unitsToMove)
			{
				if (item.UnitType.IsStaticInBattle)
				{
					continue;
				}
				this.unitMoveQueue.Add(item);
			}
			unitMoveQueue.Sort((GameUnit x, GameUnit y) => Comparer<float>.Default.Compare((x.WorldPos2 - gatePosition).sqrMagnitude, (y.WorldPos2 - gatePosition).sqrMagnitude));
			Update(0f);
		}

		public override bool Update(float deltaTime)
		{
			Vector2 gateApproachPos = this.gatePosition + this.gateOuterNormal * 20f;
			bool readyForNextUnit = false;
			if (lastUnitToMove == null)
			{
				readyForNextUnit = true;
			}
			else
			{
				// The timer is set to 9 at each dispatch and reduced by deltaTime on each call.
				// With a deltaTime of 0.5, the next unit leaves eighteen calls later.
				timeUntilNexUnit -= deltaTime;
				readyForNextUnit = (timeUntilNexUnit <= 0f);
			}
			if (readyForNextUnit && this.unitMoveQueue.Count != 0)
			{
				GameUnit gameUnit = this.unitMoveQueue[0];
				this.unitMoveQueue.RemoveAt(0);
				this.unitsInMotion.Add(gameUnit);
				this.lastUnitToMove = gameUnit;
				this.timeUntilNexUnit = 9f;
				// Units face into the settlement. Each goes to an approach point 20 outside the
				// gate, then forms up 4 wide at 3 outside it, then heads for the end point inside.
				float facing = GameUtils.ReverseFacing(GameUtils.Vec2ToFacing(this.gateOuterNormal));
				gameUnit.SetDestination(new GameUnit.Position(gateApproachPos, facing));
				Vector2 pos = gatePosition + this.gateOuterNormal * 3f;
				gameUnit.ChangeFormation(new GameUnit.Position(pos, facing), gateWidth, false);
				gameUnit.SetNextDestination(new GameUnit.Position(settlementEntryFinalPos, facing));
			}
			if (unitsInMotion.Count > 0)
			{
				foreach (GameUnit item in unitsInMotion)
				{
					if (item.CurrentAction == UnitAction.Idle)
					{
						item.Hidden = true;
						item.ReleaseAvatar();
					}
				}
				unitsInMotion.RemoveAll((GameUnit x) => x.CurrentAction == UnitAction.Idle);
			}
			if (unitsInMotion.Count == 0 && unitMoveQueue.Count == 0)
			{
				return true;
			}
			return false;
		}

		public override void FinaliseForNoElements()
		{
			foreach (GameUnit unit in allUnits)
			{
				unit.Hidden = true;
			}
		}

		public SPos TargetHex;

		private SPos outsideGateHex;

		private Vector2 gatePosition;

		private Vector2 gateOuterNormal;

		private Vector2 settlementEntryFinalPos;

		private float gateWidth;

		private List<GameUnit> unitMoveQueue;

		private List<GameUnit> unitsInMotion;

		private List<GameUnit> allUnits;

		private GameUnit lastUnitToMove;

		private float timeUntilNexUnit;
	}
}
