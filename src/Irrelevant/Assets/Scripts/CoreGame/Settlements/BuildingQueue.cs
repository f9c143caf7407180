/*
 * Keeps a settlement's ordered list of construction work, which may be buildings inside the
 * settlement, buildings on a map hex, or terrain improvements, and spends each turn's labour on it
 * from the front. Only the head item is charged for; later items pay when they become head,
 * through PayForHeadItem, which also marks a hex-based head as under improvement. Update drops
 * head items that are no longer valid, stops when the head cannot be paid for or worked, and
 * carries labour left after finishing one item on to the next. Remove and MoveItem refund items
 * that were paid for but never worked when refunds are allowed.
 */
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	public class BuildingQueue
	{
		/// <summary>
		/// ImprovementType decides the kind: Num is a building inside the settlement, Building is a
		/// building on hex Pos, and any other value is a terrain improvement whose Building is
		/// null.
		/// </summary>
		public class QueueItem
		{
			#region Serialized Properties
			public BuildingType Building;
			public bool PaidFor;
			public bool Stalled;
			/// <summary>
			/// The item is finished once a turn's labour covers LabourNeeded minus LabourSpent.
			/// </summary>
			public float LabourNeeded;
			public float LabourSpent;
			public int Cost;
			public readonly TerrainImprovement.Type ImprovementType;
			public readonly TerrainType.ImprovementPotential Improvement;
			public readonly SPos Pos;
			#endregion

			public QueueItem(BuildingType bt, Settlement set)
			{
				Building = bt;
				Cost = ConstructionHelper.GetConstructionCostAt(bt, set);
				// Labour scales with the building's minimum turns, for example MinTurns 3 gives 12
				// labour.
				LabourNeeded = bt.MinTurns * 4;
				ImprovementType = TerrainImprovement.Type.Num;
			}

			public QueueItem(BuildingType bt, SPos pos, Settlement set)
			{
				Building = bt;
				Pos = pos;
				Cost = ConstructionHelper.GetConstructionCostAt(bt, set);
				LabourNeeded = bt.MinTurns * 4;
				ImprovementType = TerrainImprovement.Type.Building;
			}

			/// <summary>
			/// Terrain improvements cost no money, so PayForItem marks them paid without charging;
			/// only their labour comes from SettlementRules.
			/// </summary>
			public QueueItem(TerrainType.ImprovementPotential pi, SPos pos, Settlement set)
			{
				Building = null;
				Pos = pos;
				ImprovementType = pi.ImprovementType;
				Improvement = pi;
				Cost = 0;
				LabourNeeded = SettlementRules.GetLabourNeeded(pi, pos, set);
			}

			private QueueItem() {}

			public override string ToString()
			{
				string improvName;

				if (Building == null) improvName = ImprovementType.ToString();
				else improvName = Building.ID;

				if (PaidFor) return improvName + " (Paid)";
				return improvName + " (Not Paid)";
			}

			/// <summary>
			/// Does not check PaidFor itself, so callers must call it only for unpaid items or the
			/// owner is charged twice. Outside a game the item is marked paid with no charge; in a
			/// game a failed charge leaves it unpaid and Stalled.
			/// </summary>
			public void PayForItem(Player owner)
			{
				// deduct credits from player
				if (GameController.InGame)
				{
					if (owner.CanAfford(Cost))
					{
						owner.SpendMoney(ExpenseSummary.Category.Construction, Cost);
						PaidFor = true;
						Stalled = false;
					}
					else
						Stalled = true;
				} else
				{
					PaidFor = true;
				}
			}

			/// <summary>
			/// Returns -1 when no labour is given; otherwise the remaining labour divided by the
			/// rate, rounded up, for example needed 12, spent 5 and labour 3 gives 7/3, so 3 turns.
			/// </summary>
			public int GetTurnsLeft(float labour)
			{
				if (labour == 0)
					return -1;

				float labourLeft = LabourNeeded - LabourSpent;
				return Cydato.Utils.DivideRoundingUp(labourLeft, labour);
			}

			/// <summary>
			/// Turmoil blocks all work; in-settlement buildings are otherwise always workable,
			/// while hex items also stop when the terrain is temporarily changed or the first stack
			/// on the hex belongs to a player who may loot this owner's countryside.
			/// </summary>
			internal bool CanUpdateThisTurn(Settlement set)
			{
				if (set.TurmoilTurnsLeft > 0)
					return false;

				// Can always update a building
				if (ImprovementType == TerrainImprovement.Type.Num)
					return true;

				if (GameWorldController.TerrainIsTemporarilyChanged(Pos))
					return false;

				if (UnitStack.Map[Pos])
				{
					UnitStack otherStack = UnitStack.Map.GetFirst(Pos);
					if (otherStack.Player != set.Owner && DipHelper.CanLootCountryside(otherStack.Player, set.Owner))
						return false;
				}

				return true;
			}

			/// <summary>
			/// Checked before each turn's work: a road is void once a road exists at Pos, a
			/// clearing once it is no longer allowed, and a hex building once an external building
			/// stands there unless this one is an upgrade. Any hex item is also void if another
			/// settlement controls the hex; -1 (uncontrolled) is accepted.
			/// </summary>
			internal bool IsStillValid(Settlement set)
			{
				if (ImprovementType == TerrainImprovement.Type.Num)
					return true;

				if (ImprovementType == TerrainImprovement.Type.Road)
				{
					if (RoadNetwork.Map[Pos])
						return false;
				}
				else if (ImprovementType == TerrainImprovement.Type.Clearing)
				{
					if (TerrainImprovement.GetImprovementAllowed(Pos, set.Owner, TerrainImprovement.Type.Clearing, set) == null)
						return false;
				}
				else if (ImprovementType == TerrainImprovement.Type.Building)
				{
					if (Settlement.ExternalBuildingMap[Pos] && Building.UpgradeTo == null)
						return false;
				}

				int id = ControlMap.SettlementID(Pos);
				if (id != -1 && id != set.UniqueID)
					return false;

				return true;
			}

			/// <summary>
			/// For an in-settlement building, an upgrade is applied only if CanPlaceUpgrade allows
			/// it and a new building only if there is space; otherwise nothing is added and no
			/// message is sent. Messages and achievements are raised only for human owners.
			/// </summary>
			internal void OnCompleted(Settlement Settlement)
			{
				// add it to our settlement
				if (ImprovementType == TerrainImprovement.Type.Num)
				{
					if (Building.UpgradeTo != null)
					{
						if (Settlement.CanPlaceUpgrade(Building))
						{
							Settlement.UpgradeBuilding(Building);

							if (Settlement.Owner.IsHuman)
							{
								ConstructionCompleteMessage msg = new ConstructionCompleteMessage(Settlement, Building);
								Settlement.Owner.AddMessage(msg);
								Achievement.OnPlayerConstructsBuilding(Building);
							}
						}						
					}
					else if (Settlement.HasSpaceForBuilding(Building, false))
					{
						Settlement.AddBuilding(Building);

						if (Settlement.Owner.IsHuman)
						{
							ConstructionCompleteMessage msg = new ConstructionCompleteMessage(Settlement, Building);
							Settlement.Owner.AddMessage(msg);
							Achievement.OnPlayerConstructsBuilding(Building);
						}						
					}
				}
				else if (ImprovementType == TerrainImprovement.Type.Building)
				{
					// complete external building
					GameWorldController.MarkHexUnderImprovement(Pos, false);
					if( Building.UpgradeTo != null ) {
						Settlement.UpgradeBuilding( Building, Pos );

						if( Settlement.Owner.IsHuman ) {
							ConstructionCompleteMessage msg = new ConstructionCompleteMessage( Settlement, Building );
							Settlement.Owner.AddMessage( msg );
							Achievement.OnPlayerConstructsBuilding( Building );
						}

					} else {
						Settlement.AddExternalBuilding( Building, Pos );
						
						if( Settlement.Owner.IsHuman ) {
							ConstructionCompleteMessage msg = new ConstructionCompleteMessage( Settlement, Building );
							Settlement.Owner.AddMessage( msg );
							Achievement.OnPlayerConstructsBuilding( Building );
						}
					}
				}
				else
				{
					Settlement.AddExternalImprovement(Pos, Improvement);
					GameWorldController.MarkHexUnderImprovement(Pos, false);

					if (Settlement.Owner.IsHuman)
					{
						ImprovementCompleteMessage msg = new ImprovementCompleteMessage(Settlement, ImprovementType, Pos);
						Settlement.Owner.AddMessage(msg);
					}
				}
			}

			/// <summary>
			/// Covers the item's identity, progress, stall flag and position, but not Cost or
			/// PaidFor.
			/// </summary>
			internal uint GetCRC()
			{
				var crc = new CRC32();
				if (Building != null) crc.Include(Building.ID);
				if (Improvement != null) crc.Include(Improvement.ID);

				crc.Include(LabourNeeded);
				crc.Include(LabourSpent);
				crc.Include(Stalled);
				crc.Include(Pos.X);
				crc.Include(Pos.Y);

				return crc.CRC;
			}
		}

		public const int MaxConstructionQueueItems = 8;

		public readonly Settlement Settlement;

		public readonly List<QueueItem> Items;
		public readonly int MaxItems;

		/// <summary>
		/// A maxItems of 0 means no limit, matching the checks in the AddToQueue methods; any other
		/// value only presets the list capacity.
		/// </summary>
		public BuildingQueue(Settlement s, int maxItems)
		{
			Settlement = s;
			MaxItems = maxItems;

			if (maxItems == 0)
				Items = new List<QueueItem>();
			else
				Items = new List<QueueItem>(maxItems);
		}

		public void AddToQueue(BuildingType bt)
		{
			MyDebug.Assert(MaxItems == 0 || Items.Count < MaxItems, "Settlements", "Attempting to add to full building queue at " + Settlement.Name);

			QueueItem qi = new QueueItem(bt, Settlement);

			// Only an item that becomes the head on arrival is charged now; items added behind it
			// pay later through PayForHeadItem.
			if (Items.Count == 0)
				qi.PayForItem(Settlement.Owner);

			Items.Add(qi);
			Settlement.PopManager.MarkLaborAllocationInvalid();
		}

		public void AddToQueue(BuildingType bt, SPos pos)
		{
			MyDebug.Assert(MaxItems == 0 || Items.Count < MaxItems, "Settlements", "Attempting to add to full building queue at " + Settlement.Name);

			QueueItem qi = new QueueItem(bt, pos, Settlement);

			if (Items.Count == 0)
				qi.PayForItem(Settlement.Owner);

			Items.Add(qi);
			Settlement.PopManager.MarkLaborAllocationInvalid();
		}

		public void AddToQueue(TerrainType.ImprovementPotential im, SPos pos)
		{
			MyDebug.Assert(MaxItems == 0 || Items.Count < MaxItems, "Settlements", "Attempting to add to full building queue at " + Settlement.Name);
			QueueItem qi = new QueueItem(im, pos, Settlement);

			// The hex is marked as under improvement whether or not the payment succeeded.
			if (Items.Count == 0)
			{
				qi.PayForItem(Settlement.Owner);
				GameWorldController.MarkHexUnderImprovement(pos, true);
			}
			

			Items.Add(qi);
			Settlement.PopManager.MarkLaborAllocationInvalid();
		}

		/// <summary>
		/// labour is this turn's amount; the loop keeps finishing head items while labour lasts, so
		/// one turn can complete several items.
		/// </summary>
		public void Update(float labour)
		{
			// nothing in the queue
			if (Items.Count == 0)
				return;

			while (true)
			{
				// get active building - we always have 1 if the queue is not 0 length
				QueueItem qi = Items[0];

				if (!qi.IsStillValid(Settlement))
				{
					if(Settlement.Owner.IsHuman)
					{
						ImprovementProgressMessage msg = new ImprovementProgressMessage(Settlement, qi.ImprovementType, qi.Pos, TextManager.Translate("Imp Cancelled Title"), TextManager.Translate("Imp Cancelled Msg"));
						Settlement.Owner.AddMessage(msg);
					}

					// Removing with refund allowed also tries to pay for the next head, so the
					// loop continues with that item.
					Remove(qi, true);
					if (Items.Count == 0)
						break;

					continue;
				}

				if (!qi.PaidFor)
				{
					// qi is the head here, so this charges it; if the owner still cannot afford
					// it, no work is done this turn.
					PayForHeadItem();

					// still cant afford it, stop progress
					if (!qi.PaidFor)
						break;
				}
			
				// how much to add to it this turn
				float stillNeeded = qi.LabourNeeded - qi.LabourSpent;
				
				// and if we can even work on it this turn
				if (!qi.CanUpdateThisTurn(Settlement))
					break;

				// if we are passed the rest of the labour needed mark it as complete and add any leftover to the next item
				if (labour >= stillNeeded)
				{
					// Leftover labour carries forward, for example 10 labour against 4 still
					// needed leaves 6 for the next item.
					labour -= stillNeeded;
					Items.Remove(qi);

					qi.OnCompleted(Settlement);

					PayForHeadItem();
					
					// finished last item
					if (Items.Count == 0)
						Settlement.PopManager.MarkLaborAllocationInvalid();

					// Stops when the queue is empty or the new head could not be paid for.
					if (Items.Count == 0 || Items[0].Stalled)
						break;		
				} else
				{
					// not enough to finish the item
					qi.LabourSpent += labour;
					// Partial progress is kept in LabourSpent, so a later GetTurnsLeft uses only
					// the remainder.
					break;
				}
			}
		}

		/// <summary>
		/// Refunds by spending a negative cost, only when refunds are allowed, the item was paid
		/// for and no labour was spent. The next head is then charged, and if the removed item was
		/// the head on a hex, its hex is unmarked.
		/// </summary>
		public void Remove(QueueItem qi, bool refundAllowed)
		{
			int index = Items.IndexOf(qi);
			if (index == -1)
			{
				MyDebug.Error("Settlement", "Attempting to remove building queue item that is not in queue " + qi);
				return;
			}

			Items.RemoveAt(index);

			if (refundAllowed && qi.PaidFor && qi.LabourSpent == 0)
				Settlement.Owner.SpendMoney(ExpenseSummary.Category.Construction, -qi.Cost);

			PayForHeadItem();
			if (index == 0)
			{
				if (qi.ImprovementType != TerrainImprovement.Type.Num)
					GameWorldController.MarkHexUnderImprovement(qi.Pos, false);
			}

			Settlement.PopManager.MarkLaborAllocationInvalid();
		}

		/// <summary>
		/// newPos is an index in the list before the item is taken out; moving forward inserts at
		/// newPos - 1, so moving A from 0 to 3 in A B C D gives B C A D, landing before the item
		/// that was at newPos.
		/// </summary>
		public void MoveItem(QueueItem qi, int newPos, bool refundAllowed)
		{
			int s = Items.IndexOf(qi);

			// not item in queue or it would move to the same place, do nothing
			if (s == -1 || s == newPos)
				return;

			Items.Remove(qi);
			if (newPos > s)
				Items.Insert(newPos - 1, qi);
			else
				Items.Insert(newPos, qi);

			// moved queue item out of pos 0, unmark the hex
			if (s == 0)
			{
				if (qi.ImprovementType != TerrainImprovement.Type.Num)
					GameWorldController.MarkHexUnderImprovement(qi.Pos, false);
			}
			
			// The old head is now at index 1; the list has at least two items here because the
			// item came from a nonzero index. Its hex is unmarked and, if unworked, it is refunded
			// and made unpaid before the new head is charged.
			if (newPos == 0)
			{
				// moved to queue item to pos 0, the previous item in pos 1 is still paid for, refund that
				QueueItem qi2 = Items[1];
				if (qi2.ImprovementType != TerrainImprovement.Type.Num)
					GameWorldController.MarkHexUnderImprovement(qi2.Pos, false);
				if (qi2.PaidFor && qi2.LabourSpent == 0 && refundAllowed)
				{
					Settlement.Owner.SpendMoney(ExpenseSummary.Category.Construction, -qi2.Cost);
					qi2.PaidFor = false;					
				}

				PayForHeadItem();
			} else
			{
				// pos 0 (head item) was not changed but moved an item to > pos 0
				if (refundAllowed && qi.PaidFor && qi.LabourSpent == 0)
				{
					Settlement.Owner.SpendMoney(ExpenseSummary.Category.Construction, -qi.Cost);
					qi.PaidFor = false;					
				}

				PayForHeadItem();
			}
		}

		/// <summary>
		/// Clears with no refunds and without invalidating labour allocation; only the head's hex
		/// marker needs removing, since only the head marks a hex.
		/// </summary>
		public void Clear()
		{
			if (Items.Count > 0)
			{
				// Remove hex under improvement marker
				QueueItem head = Items[0];
				if (head.ImprovementType != TerrainImprovement.Type.Num)
					GameWorldController.MarkHexUnderImprovement(head.Pos, false);
				
				Items.Clear();
			}
		}

		public bool QueuedForHex(SPos hex)
		{
			// Tests every item's Pos, including in-settlement buildings that were never given a
			// position.
			return Items.Exists((x) => x.Pos == hex);
		}

		// pays for the head item if we can afford it and marks the hex under improvement if the head item is a terrain improvement
		public void PayForHeadItem()
		{
			if (Items.Count == 0)
				return;			

			if (!Items[0].PaidFor)
				Items[0].PayForItem(Settlement.Owner);
			
			// Runs even when the head was already paid, so it can be called repeatedly without
			// charging twice while still making sure the hex is marked.
			if (Items[0].PaidFor)
				MarkHeadImprovementAsActive();
		}

		private void MarkHeadImprovementAsActive()
		{
			// Checks the current marker first so an already marked hex is not marked again.
			if (Items[0].ImprovementType != TerrainImprovement.Type.Num && !GameWorldController.IsUnderImprovement(Items[0].Pos))
				GameWorldController.MarkHexUnderImprovement(Items[0].Pos, true);
		}
	}
}
