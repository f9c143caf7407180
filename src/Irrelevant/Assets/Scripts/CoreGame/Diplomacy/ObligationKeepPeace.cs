using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;


namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationKeepPeace : ObligationBase
	{
		protected int _numTurns;
		protected int _turnsLeft;


		public ObligationKeepPeace(Player p1, Player p2, int numTurns, Negotiation neg) : base(p1, p2, neg)
		{
			this.NumTurns = numTurns;
			this.TurnsLeft = this.NumTurns;
		}


		protected ObligationKeepPeace() { }


		public int NumTurns
		{
			get { return this._numTurns; }
			private set { this._numTurns = value; }
		}

		public int TurnsLeft
		{
			get { return this._turnsLeft; }
			private set { this._turnsLeft = value; }
		}


        public override string Text
        {
            get
            {
                if (this.TurnsLeft == int.MaxValue)
                {
                    return TextManager.Translate("OB Keep Peace");
                }
                else
                {
                    return string.Format(TextManager.Translate("OB Keep Peace Limited"), TurnsLeft);
                }
            }
        }

        public override bool CanCancel()
        {
            return false;
        }

        public override void EndOfRoundUpdate()
        {
            if (this.TurnsLeft != int.MaxValue)
            {
                // Reduce turns left
                this.TurnsLeft--;
                if (this.TurnsLeft <= 0)
                {
                    this.Expired = true;
                }
            }

            if (this.Expired)
            {
                // When the deal ends increases the receiver's relation with the sender
                int numTurns = (GameController.CurrentTurn - this.StartTurn);
                if (numTurns >= 19)
                {
                    this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.Small);
                }
                else
                {
                    this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.VSmall);
                }
            }


            base.EndOfRoundUpdate();
        }

	}
#endif
}
