using System;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /// <summary>
    /// A lasting effect of a random event on a settlement (unrest, grain production...), until
    /// its last turn has passed.
    /// </summary>
    [Serializable]
    public class EventEffectRecord
    {
        public EventEffectType Effect;
        public float Parameter;
        public int LastTurn;

        EventEffectRecord() { }

        public EventEffectRecord(EventEffectType effect, float parameter, int lastTurn)
        {
            Effect = effect;
            Parameter = parameter;
            LastTurn = lastTurn;
        }

        public bool IsExpired()
        {
            return GameController.CurrentTurn > LastTurn;
        }
    }
}
