/*
 * Drives a numeric spinner built from increase and decrease sprites and a label under a parent
 * object, stepping a float value and reporting each change through a callback. The constructor
 * finds the three children by name and hooks the buttons' clicks; SetParameters then sets the
 * range, step and starting value and shows it. Each click reads the current number back from the
 * label text, not from CurrentValue, then steps, clamps, stores, displays and reports it.
 */
#region

using System;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

#endregion

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    public class StandardFloatSpinner
    {
        public GameObject ParentObject;

        private GameObject increaseTurnsButton;
        private GameObject decreaseTurnsButton;
        private UILabel valueLabel;
        public float DefaultValue = 10f;
        public float CurrentValue;
        public float MinValue;
        public float MaxValue = 1000f;
        public float Increment = 50f;

        /// <summary>
        /// Optional; when null, clicks only update the value and the label.
        /// </summary>
        private Action<float> changeCallback;

        public StandardFloatSpinner(GameObject parent, Action<float> changeHandler)
        {
            ParentObject = parent;
            changeCallback = changeHandler;
            FindComponenents();
        }

        /// <summary>
        /// Resets CurrentValue to defaultValue and writes it to the label, which is what later
        /// clicks parse.
        /// </summary>
        public void SetParameters(float min, float max, float increment, float defaultValue)
        {
            CurrentValue = defaultValue;
            DefaultValue = defaultValue;
            MinValue = min;
            MaxValue = max;
            Increment = increment;
            valueLabel.text = CurrentValue.ToString();
        }

        private void FindComponenents()
        {
            increaseTurnsButton = ObjectHelper.GetChildByName(ParentObject, "Sprite (Increase)", true);
            decreaseTurnsButton = ObjectHelper.GetChildByName(ParentObject, "Sprite (Decrease)", true);
            valueLabel = ObjectHelper.GetComponentInChild<UILabel>(ParentObject, "NumberField_Misc", true);
            EventListenerEx.Get(increaseTurnsButton).onClick += IncreaseButtonHandler;
            EventListenerEx.Get(decreaseTurnsButton).onClick += DecreaseButtonHandler;
        }

        private void IncreaseButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("SpinnerIncrease");
            float currentValue = DefaultValue;
            // Steps from the label's number and clamps only against MaxValue here. For example,
            // label '980' with Increment 50 and MaxValue 1000 gives 1030, which is clamped to
            // 1000.
            if (float.TryParse(valueLabel.text, out currentValue))
            {
                currentValue += Increment;
                if (currentValue > MaxValue)
                {
                    currentValue = MaxValue;
                }
            }
            CurrentValue = currentValue;
            valueLabel.text = currentValue.ToString();
            if (changeCallback != null)
            {
                changeCallback(currentValue);
            }
        }

        private void DecreaseButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("SpinnerDecrease");
            float currentValue = DefaultValue;
            // Mirrors the increase path but clamps only against MinValue. For example, label '30'
            // with Increment 50 and MinValue 0 gives -20, which is clamped to 0.
            if (float.TryParse(valueLabel.text, out currentValue))
            {
                currentValue -= Increment;
                if (currentValue < MinValue)
                {
                    currentValue = MinValue;
                }
            }
            CurrentValue = currentValue;
            valueLabel.text = currentValue.ToString();
            if (changeCallback != null)
            {
                changeCallback(currentValue);
            }
        }
    }
}
