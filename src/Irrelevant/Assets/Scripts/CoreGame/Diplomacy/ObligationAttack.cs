using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	public class ObligationAttack : ObligationBase
	{
		public ObligationAttack(Player p1, Player p2, Player target, int byTurn, Negotiation neg)
			: base(p1, p2, neg)
		{
			this.TargetIndex = target.Index;
			this.BeforeTurn = byTurn;
		}


		private ObligationAttack() { }


		public int TargetIndex { get; private set; }
		public int BeforeTurn { get; private set; }

        public override string Text
        {
            get
            {
                Player target = Player.Players[this.TargetIndex];
                return string.Format(TextManager.Translate("OB Attack Player"), target.Faction.ShortName, this.BeforeTurn);
            }
        }


		public override bool CanCancel()
		{
			return false;
		}


		public override void EndOfRoundUpdate()
		{
			base.EndOfRoundUpdate();

			if (this.Giver.Relations.AtWar(this.Receiver))
			{
				// War has started between us, so this obligation expires
				this.Expired = true;
				return;
			}

			Player target = Player.Players[this.TargetIndex];

			if (this.Giver.Relations.AtWar(target))
			{
				bool atWar = false;
				if (this.Giver.IsHuman)
				{
					WarRecord war = this.Giver.Relations.GetWarRecord(target);
					if (war != null)
					{
						if (war.NumBattles > 0)
							atWar = true;
						else if (war.NumEnemyColoniesDestroyed > 0)
							atWar = true;
						else if (war.ColoniesTakenIDs.Count > 0)
							atWar = true;
					}
				}
				else
				{
					atWar = true;
				}

				if (atWar)
				{
					// I am now at war with the target, good
					this.Expired = true;
					this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.Small);
					return;
				}
			}


			if (GameController.CurrentTurn == this.BeforeTurn)
			{
				// Deadline is up, penalise
				this.Expired = true;
				this.Receiver.AIPlayer.AIRelations.ReduceTrust(this.Giver, RelationshipManager.Feeling.Medium);
				this.Receiver.AIPlayer.AIRelations.ReduceLiking(this.Giver, RelationshipManager.Feeling.Small);
				GlobalReputation.ReduceGlobalTrust(this.Giver, RelationshipManager.Feeling.Small);

				string title = TextManager.Translate("DIP Failed To Attack Title");
				string text = TextManager.Translate("DIP Failed To Attack Text");
				string speech = TextManager.Translate("DIP Failed To Attack Speech");

				this.Giver.AddMessage(new DiplomaticMessage(this.Receiver, title, text, speech, target));
			}
			else if (this.BeforeTurn - GameController.CurrentTurn <= 3)
			{
				// Deadline is near, remind player
				string title = TextManager.Translate("DIP Reminder");
				string text = string.Format(TextManager.Translate("DIP Attack Reminder"), target.Faction.ShortName, this.BeforeTurn);

				this.Giver.AddMessage(new ReminderMessage(title, text));
			}
		}
	}
#endif
}
