using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationRecognizeEmperor : ObligationBase
	{
		public ObligationRecognizeEmperor(Player giver, Player receiver, Negotiation neg)
			: base(giver, receiver, neg)
		{ }


		private ObligationRecognizeEmperor() { }


		//States wether this obligation should be displayed to players or not (this is a hidden/internal obligation)
		public override bool DoNotDisplay
		{
			get { return true; }
		}


        public override string Text
        {
            get
            {
                return "Hidden Obligation";
            }
        }

    }
#endif
}
