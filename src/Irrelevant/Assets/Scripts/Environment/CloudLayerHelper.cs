using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment
{
    /// <summary>
    /// Drifts the shadows of the cloud layer across the map with the wind, and fades them out as
    /// the camera comes down close to the ground; the terrain shaders read both values.
    /// </summary>
    public static class CloudLayerHelper
    {
        private static readonly Vector2 Wind = new Vector2(6f, 2f);
        private const float FullShadowHeight = 600f;
        private static Vector2 offset;

        public static void Update(Camera cam, float deltaTime)
        {
            offset += Wind * deltaTime;
            Shader.SetGlobalVector("_CloudOffset", new Vector4(offset.x, offset.y, 0f, 0f));
            float height = cam != null ? cam.transform.position.y : FullShadowHeight;
            Shader.SetGlobalFloat("_CloudShadowStrength", Mathf.Clamp01(height / FullShadowHeight));
        }
    }
}
