using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationNonAggression : ObligationKeepPeace
	{
		public ObligationNonAggression(Player p1, Player p2, int numTurns, Negotiation neg)
			: base(p1, p2, numTurns, neg)
		{

		}


		private ObligationNonAggression() { }


        public override string Text
        {
            get
            {
                if (this.TurnsLeft == int.MaxValue)
                {
                    return TextManager.Translate("OB Non Aggression");
                }
                else
                {
                    return string.Format(TextManager.Translate("OB Non Aggression Limited"), TurnsLeft);
                }
            }
        }

        public override bool CanCancel()
        {
            return false;
        }

    }
#endif
}
