/*
 * Integer spinner with three virtual hooks that subclasses override to change how the value is
 * shown, read back and stepped. Each click takes the label text through GetValueFromText, parses
 * it as an int, applies GetIncrementToUse, and clamps to one bound. It then stores CurrentValue,
 * displays it through DisplayValue and passes it to the optional callback. SetParameters sets the
 * range, step and starting value and displays it through the same hook.
 */
#region

using System;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

#endregion

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    public class StandardIntSpinner
    {
        protected GameObject increaseTurnsButton;
        protected GameObject decreaseTurnsButton;
        protected UILabel valueLabel;
        public int DefaultValue = 10;
        public int CurrentValue;
        public int MinValue;
        public int MaxValue = 1000;
        public int Increment = 50;

        public GameObject ParentObject;
        protected Action<int> changeCallback;

        public StandardIntSpinner(GameObject parent, Action<int> changeHandler)
        {
            ParentObject = parent;
            changeCallback = changeHandler;
            FindComponenents();
        }

        /// <summary>
        /// Displays through the hook, so subclasses format the initial value the same way as later
        /// ones.
        /// </summary>
        public void SetParameters(int min, int max, int increment, int defaultValue)
        {
            CurrentValue = defaultValue;
            DefaultValue = defaultValue;
            MinValue = min;
            MaxValue = max;
            Increment = increment;
            DisplayValue(CurrentValue);
        }

        private void FindComponenents()
        {
            increaseTurnsButton = ObjectHelper.GetChildByName(ParentObject, "Sprite (Increase)", true);
            decreaseTurnsButton = ObjectHelper.GetChildByName(ParentObject, "Sprite (Decrease)", true);
            valueLabel = ObjectHelper.GetComponentInChild<UILabel>(ParentObject, "NumberField_Misc", true);
            EventListenerEx.Get(increaseTurnsButton).onClick += IncreaseButtonHandler;
            EventListenerEx.Get(decreaseTurnsButton).onClick += DecreaseButtonHandler;
        }

        protected virtual void IncreaseButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("SpinnerIncrease");
            int currentValue = DefaultValue;
            string currText = GetValueFromText(valueLabel.text);
            // Example with the base hooks: label '975' with Increment 50 and MaxValue 1000 gives
            // 1025, which is clamped to 1000.
            if (int.TryParse(currText, out currentValue))
            {
                currentValue += GetIncrementToUse();
                if (currentValue > MaxValue)
                {
                    currentValue = MaxValue;
                }
            }
            CurrentValue = currentValue;
            DisplayValue(currentValue);
            if (changeCallback != null)
            {
                changeCallback(currentValue);
            }
        }

        protected virtual void DecreaseButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("SpinnerDecrease");
            int currentValue = DefaultValue;
            string currText = GetValueFromText(valueLabel.text);
            if (int.TryParse(currText, out currentValue))
            {
                // Only MinValue is checked on decrease, just as only MaxValue is checked on
                // increase.
                currentValue -= GetIncrementToUse();
                if (currentValue < MinValue)
                {
                    currentValue = MinValue;
                }
            }
            CurrentValue = currentValue;
            DisplayValue(currentValue);
            if (changeCallback != null)
            {
                changeCallback(currentValue);
            }
        }

        /// <summary>
        /// Subclasses override this to format the label; whatever they write must be readable by
        /// GetValueFromText on the next click.
        /// </summary>
        protected virtual void DisplayValue(int newVal)
        {
            valueLabel.text = newVal.ToString();
        }

        /// <summary>
        /// Hook for a step size that varies with the current value.
        /// </summary>
        protected virtual int GetIncrementToUse()
        {
            return Increment;
        }

        /// <summary>
        /// Default reading of the label: the text itself, which the handlers parse as an int.
        /// </summary>
        protected virtual string GetValueFromText(string text) { return text; }
    }
}
