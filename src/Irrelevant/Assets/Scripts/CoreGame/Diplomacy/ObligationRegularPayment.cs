using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationRegularPayment : ObligationBase
	{
		private int turnsPaid = 0;


		public ObligationRegularPayment(int amount, int numTurns, Player giver, Player receiver, Negotiation neg)
			: base(giver, receiver, neg)
		{
			this.Amount = amount;
			this.NumTurns = numTurns;
		}


		private ObligationRegularPayment() { }


		public int Amount { get; private set; }
		public int NumTurns { get; private set; }

        public override string Text
        {
            get
            {
                if (this.NumTurns == 0)
                {
                    return string.Format(TextManager.Translate("OB Regular Payment"), Amount);
                }
                else
                {
                    int turnsLeft = this.NumTurns - this.turnsPaid;
                    return string.Format(TextManager.Translate("OB Regular Payment Limted"), Amount, turnsLeft);
                }
            }
        }

        public override void EndOfRoundUpdate()
        {
            if (DipHelper.AtWar(this.Giver, this.Receiver))
            {
                this.Expired = true;
                return;
            }

            this.Giver.SpendMoney(ExpenseSummary.Category.Diplomacy, this.Amount);
            this.Receiver.AddMoney(IncomeSummary.Source.Diplomacy, this.Amount);
            this.turnsPaid++;
            if ((this.NumTurns > 0) && (this.turnsPaid >= this.NumTurns))
            {
                this.Expired = true;

                // When the deal ends increases the receiver's relation with the sender if the amount
                // payed is a significant proportion of their income
                int totalPaid = this.NumTurns * this.Amount;
                int expectedIncome = this.Giver.ExpectedIncome();
                if (totalPaid > expectedIncome)
                {
                    this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.Small);
                }
                else if (totalPaid > (expectedIncome / 2))
                {
                    this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.VSmall);
                }
            }
            base.EndOfRoundUpdate();
        }


    }
#endif
}
