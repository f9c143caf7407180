using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationAllowTrade : ObligationBase
	{
		public int Turns;


		public ObligationAllowTrade(Player giver, Player receiver, Negotiation neg, int turns)
			: base(giver, receiver, neg)
		{
			this.Turns = turns;
		}


		protected ObligationAllowTrade() { }


        public override string Text
        {
            get
            {
                return TextManager.TranslateFormatted("OB Allow Trade", this.Turns);
            }
        }

        public override void EndOfRoundUpdate()
        {
            base.EndOfRoundUpdate();

            this.Turns--;
            if (this.Turns <= 0)
            {
                if (!this.Expired)
                {
                    this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.Small);
                }
                this.Expired = true;
            }
        }

        public override bool CanCancel()
        {
            return false;
        }
    }
#endif
}
