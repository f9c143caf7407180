using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// An area that dragged items (unit cards) can be dropped on; its adaptor decides.
    /// </summary>
    internal class DragDropContainer : MonoBehaviour
    {
        public IDragDropAdaptor Adaptor { get; set; }

        public bool CanAccept(Component item)
        {
            return Adaptor != null && Adaptor.CanAccept(item);
        }

        public void Drop(Component item)
        {
            Adaptor.Drop(item);
        }

        /// <summary>
        /// The container under the screen position: the first collider hit, or the nearest
        /// container above it; null when there is none.
        /// </summary>
        public static DragDropContainer GetTopmostContainer(Vector2 screenPos)
        {
            Camera cam = UICamera.currentCamera;
            RaycastHit hit;
            if (cam == null || !Physics.Raycast(cam.ScreenPointToRay(screenPos), out hit))
                return null;
            for (Transform t = hit.collider.transform; t != null; t = t.parent)
            {
                DragDropContainer c = t.GetComponent<DragDropContainer>();
                if (c != null)
                    return c;
            }
            return null;
        }
    }
}
