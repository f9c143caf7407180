using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    /// <summary>
    /// The answer to a diplomatic proposal, with what the answering side says, and for a counter
    /// its own proposal.
    /// </summary>
    [Serializable]
    public class Response
    {
        public enum ResponseType { Accept, Decline, Reject, Counter, End }

        public readonly ResponseType Answer;
        public readonly string Message;
        public Negotiation CounterOffer;

        Response() { }

        public Response(ResponseType answer, string message)
        {
            Answer = answer;
            Message = message;
        }
    }
}
