using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Map;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationAttackPlace : ObligationBase
	{
		public int BeforeTurn;
		public int SettlementID;
		public bool Honored;

		private int targetPlayerIndex;


		public ObligationAttackPlace(Player giver, Player receiver, Negotiation neg, int setID, int byTurn)
			: base(giver, receiver, neg)
		{
			this.BeforeTurn = byTurn;
			this.SettlementID = setID;
			this.targetPlayerIndex = Settlement.FindFromID(setID, false).Owner.Index;
		}


		protected ObligationAttackPlace() { }


		public override void EndOfRoundUpdate()
		{
			base.EndOfRoundUpdate();

			Settlement setTarget = Settlement.FindFromID(this.SettlementID, false);
			if ((setTarget != null) && (setTarget.Owner == this.Giver))
			{
				// The target is now owned by the giver, so we've taken it
				this.Honored = true;
                this.Receiver.AIPlayer.AIRelations.IncreaseLiking(this.Giver, RelationshipManager.Feeling.Medium);

			}

			if (this.Honored)
			{
				this.Expired = true;

				// The target has been taken, say thanks
				this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.Small);
				return;
			}

			if ((setTarget == null) || (setTarget.Owner.Index != this.targetPlayerIndex))
			{
				// The settlement has been destroyed or taken by a third party, cannot attack it anymore
				this.Expired = true;
			}
			else if (GameController.CurrentTurn == this.BeforeTurn)
			{
				// Deadline is up, penalise
				this.Expired = true;
				Player target = Player.Players[this.targetPlayerIndex];
				if (DipHelper.AtWar(Giver, target))
				{
					// This player chose not to honour his obligation, which is bad, but war was declared before the deadline so it's less penalizing to have been worried about something else
					this.Receiver.AIPlayer.AIRelations.ReduceTrust(this.Giver, RelationshipManager.Feeling.Small);
					this.Receiver.AIPlayer.AIRelations.ReduceLiking(this.Giver, RelationshipManager.Feeling.Small);
					GlobalReputation.ReduceGlobalTrust(this.Giver, RelationshipManager.Feeling.VSmall);
				}
				else
				{
					// This player chose not to honour his obligation, which is bad, and not even war was declared, which is worse
					this.Receiver.AIPlayer.AIRelations.ReduceTrust(this.Giver, RelationshipManager.Feeling.Medium);
					this.Receiver.AIPlayer.AIRelations.ReduceLiking(this.Giver, RelationshipManager.Feeling.Small);
					GlobalReputation.ReduceGlobalTrust(this.Giver, RelationshipManager.Feeling.Small);
				}

				
				string title = TextManager.Translate("DIP Failed To Attack Title");
				string text = TextManager.TranslateFormatted("DIP Failed To Attack Place Text", setTarget.Name);
				string speech = TextManager.Translate("DIP Failed To Attack Speech");
				this.Giver.AddMessage(new DiplomaticMessage(this.Receiver, title, text, speech));
			}
			else if (this.BeforeTurn - GameController.CurrentTurn <= 3)
			{
				// Deadline is near, remind player
				string title = TextManager.Translate("DIP Reminder");
				string text = string.Format(TextManager.Translate("DIP Attack Place Reminder"), setTarget.Name, this.BeforeTurn);

				this.Giver.AddMessage(new ReminderMessage(title, text));
			}
		}


        public override string Text
        {
            get
            {
                Settlement setTarget = Settlement.FindFromID(this.SettlementID, false);
                if (setTarget != null)
                {
                    return TextManager.TranslateFormatted("OB Attack Place", setTarget.Name, this.BeforeTurn);
                }
                return string.Empty;
            }
        }


		internal void CheckFullfilled(UnitStack st, BattleInstance battle)
		{
			// Check if the unitstack entered the target settlement combat
			if (battle.Settlement != null && battle.Settlement.UniqueID == this.SettlementID)
			{
				this.Honored = true;
			}
			else
			{
				// Check if unitstack entered target settlement's space
				Settlement set = ControlMap.ControllingSettlement(st.LastMapPos);
				if ((set != null) && (set.UniqueID == this.SettlementID))
				{
					this.Honored = true;
				}
				else
				{
					// Check if battle was fought on target settlement
					Settlement setBattle = ControlMap.ControllingSettlement(battle.SeedPoint);
					if ((setBattle != null) && (setBattle.UniqueID == this.SettlementID))
					{
						this.Honored = true;
					}
				}
			}
		}

	}
#endif
}
