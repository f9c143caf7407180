/*
 * Integer spinner that shows its value with a percent sign and doubles the step from 50 upward.
 */
using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    class StandardPercentageSpinner : StandardIntSpinner
    {
        public StandardPercentageSpinner(GameObject parent, Action<int> changeHandler) : base(parent, changeHandler)
        { }

        protected override void DisplayValue(int newValue)
        {
            valueLabel.text = newValue + "%";
        }

        /// <summary>
        /// Uses CurrentValue from before the click: with Increment 5, a value of 50 steps to 60 or
        /// 40, while 45 steps to 50 or 40.
        /// </summary>
        protected override int GetIncrementToUse()
        {
            if (CurrentValue >= 50)
                return Increment * 2;

            return Increment;
        }

        /// <summary>
        /// Drops the '%' that DisplayValue appends, so '75%' becomes '75'; the label must not be
        /// empty.
        /// </summary>
        protected override string GetValueFromText(string text)
        {
            return text.Remove(text.Length - 1);
        }
    }
}
