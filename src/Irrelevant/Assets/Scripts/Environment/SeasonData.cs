using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment
{
    /// <summary>
    /// The light of each season (Items is indexed by SeasonType): sun and ambient colours for the
    /// directional light and the shaders, and the colour ramp of the colour correction.
    /// </summary>
    public class SeasonData
    {
        public static readonly SeasonData[] Items =
        {
            new SeasonData(new Color(1f, 0.97f, 0.9f), new Color(0.45f, 0.5f, 0.45f), 1.0f, "Seasons/Spring Ramp"),
            new SeasonData(new Color(1f, 0.95f, 0.8f), new Color(0.5f, 0.5f, 0.45f), 1.1f, "Seasons/Summer Ramp"),
            new SeasonData(new Color(1f, 0.85f, 0.7f), new Color(0.45f, 0.4f, 0.35f), 0.9f, "Seasons/Autumn Ramp"),
            new SeasonData(new Color(0.85f, 0.9f, 1f), new Color(0.45f, 0.45f, 0.55f), 0.8f, "Seasons/Winter Ramp"),
        };

        public readonly Color SunColor;
        public readonly Color AmbientColor;
        public readonly float SunIntensity;
        private readonly string rampName;
        private Texture2D ramp;

        private SeasonData(Color sun, Color ambient, float intensity, string rampName)
        {
            SunColor = sun;
            AmbientColor = ambient;
            SunIntensity = intensity;
            this.rampName = rampName;
        }

        public Texture2D ColorCorrectionTexture
        {
            get
            {
                if (ramp == null)
                    ramp = Resources.Load(rampName, typeof(Texture2D)) as Texture2D;
                return ramp;
            }
        }

        /// <summary>
        /// Lights the scene for this season: the light named "Directional light" takes the sun.
        /// </summary>
        public void SetData()
        {
            GameObject go = GameObject.Find("Directional light");
            if (go != null && go.GetComponent<Light>() != null)
            {
                Light light = go.GetComponent<Light>();
                light.color = SunColor;
                light.intensity = SunIntensity;
            }
            SetShaderLightingGlobals();
        }

        public void SetShaderLightingGlobals()
        {
            Shader.SetGlobalColor("_SunColor", SunColor * SunIntensity);
            Shader.SetGlobalColor("_AmbientColor", AmbientColor);
        }
    }
}
