using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Sits on an overlay sprite of a unit card: pressing and dragging the overlay drags the
    /// card itself.
    /// </summary>
    internal class DragAndDropPassThrough : MonoBehaviour
    {
        public UnitCard Target;

        void OnPress(bool pressed)
        {
            Forward("OnPress", pressed);
        }

        void OnDragStart()
        {
            Forward("OnDragStart", null);
        }

        void OnDrag(Vector2 delta)
        {
            Forward("OnDrag", delta);
        }

        void OnDragEnd()
        {
            Forward("OnDragEnd", null);
        }

        private void Forward(string message, object value)
        {
            if (Target != null)
                Target.gameObject.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
        }
    }
}
