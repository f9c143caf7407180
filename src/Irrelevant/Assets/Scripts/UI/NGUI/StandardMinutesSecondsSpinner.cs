/*
 * Integer spinner whose label shows the value formatted as minutes and seconds.
 */
using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    class StandardMinutesSecondsSpinner : StandardIntSpinner
    {
        public StandardMinutesSecondsSpinner(GameObject parent, Action<int> changeHandler) : base(parent, changeHandler)
        { }

        protected override void DisplayValue(int newValue)
        {
            valueLabel.text = GameTextHelper.FormatMinutesAndSeconds(newValue);
        }

        /// <summary>
        /// Reads back CurrentValue instead of the formatted label, so the formatted text never has
        /// to be parsed.
        /// </summary>
        protected override string GetValueFromText(string text)
        {
            return CurrentValue.ToString();
        }
    }
}
