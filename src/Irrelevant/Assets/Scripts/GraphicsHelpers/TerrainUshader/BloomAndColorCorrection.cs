using UnityEngine;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers.TerrainUshader
{
    /// <summary>
    /// The full-screen bloom and colour correction on the main camera; textureRamp is the colour
    /// ramp of the current season (SeasonData). Enabled only in the normal map display.
    /// </summary>
    public class BloomAndColorCorrection : MonoBehaviour
    {
        public Texture2D textureRamp;
    }
}
