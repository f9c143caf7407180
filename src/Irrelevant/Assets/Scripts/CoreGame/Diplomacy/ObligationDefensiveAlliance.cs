using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationDefensiveAlliance : ObligationBase
	{
		public ObligationDefensiveAlliance(Player p1, Player p2, int numTurns, Negotiation neg)
			: base(p1, p2, neg)
		{
			this.NumTurns = numTurns;
			this.TurnsLeft = this.NumTurns;
		}


		private ObligationDefensiveAlliance() { }


		public int NumTurns { get; private set; }
		public int TurnsLeft { get; private set; }


        public override string Text
        {
            get
            {
                return (this.NumTurns == int.MaxValue) ?
                    TextManager.Translate("OB Defensive Alliance Unlimited") :
                    string.Format(TextManager.Translate("OB Defensive Alliance"), TurnsLeft);
            }
        }

        public override void EndOfRoundUpdate()
        {
            if (this.NumTurns != int.MaxValue)
            {
                // Reduce turns left
                this.TurnsLeft--;
                if (this.TurnsLeft <= 0)
                {
                    this.Expired = true;
                }

                base.EndOfRoundUpdate();
            }
        }

    }
#endif
}
