using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// Keeps an object turned to face the camera it is given.
    /// </summary>
    public class CameraFacingBillboard : MonoBehaviour
    {
        public Camera m_Camera;

        void LateUpdate()
        {
            if (m_Camera != null)
                transform.rotation = m_Camera.transform.rotation;
        }
    }
}
