using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    /// <summary>
    /// The UI kit's event listener (click, double click, hover and tooltip handlers), fetched or
    /// added through the game's own Get.
    /// </summary>
    public class EventListenerEx : UIEventListener
    {
        /// <summary>
        /// The object's listener, added on first use.
        /// </summary>
        public new static EventListenerEx Get(GameObject go)
        {
            EventListenerEx listener = go.GetComponent<EventListenerEx>();
            if (listener == null)
                listener = go.AddComponent<EventListenerEx>();
            return listener;
        }
    }
}
