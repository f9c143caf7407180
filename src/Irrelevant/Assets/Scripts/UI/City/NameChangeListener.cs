using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Sits on the settlement name label: when the player submits a new name in its input, the
    /// settlement screen renames the settlement.
    /// </summary>
    internal class NameChangeListener : MonoBehaviour
    {
        private UIInput _input;

        public UIInput input
        {
            get { return _input; }
            set
            {
                _input = value;
                _input.onSubmit.Add(new EventDelegate(OnSubmit));
            }
        }

        private void OnSubmit()
        {
            CityCommon.NameChangeCallback(_input.value);
        }
    }
}
