using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationMilitarySupport : ObligationBase
	{
		public ObligationMilitarySupport(Player giver, Player receiver, Negotiation neg)
			: base(giver, receiver, neg)
		{ }


		protected ObligationMilitarySupport() { }


		public override void EndOfRoundUpdate()
		{
			base.EndOfRoundUpdate();
		}


        public override string Text
        {
            get
            {
                return TextManager.Translate("OB Military Support");
            }
        }

        public override bool RequiresKeepPeace
        {
            get { return true; }
        }

    }
#endif
}
