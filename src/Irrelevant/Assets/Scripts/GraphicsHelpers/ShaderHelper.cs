/*
 * Publishes the main camera's and one scene light's up and right axes, plus how steeply that light
 * points down, as global shader values; Init must capture both transforms before the first
 * SetGlobalShaderProperties call.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    static class ShaderHelper
    {
        private static Transform cameraTransform;
        private static Transform lightTransform;

        internal static void SetGlobalShaderProperties()
        {
            Shader.SetGlobalVector("_cameraUp", cameraTransform.up);
            Shader.SetGlobalVector("_cameraRight", cameraTransform.right);
            Shader.SetGlobalVector("_lightUp", lightTransform.up);
            Shader.SetGlobalVector("_lightRight", lightTransform.right);

		    // This is the dot product with world down: 1 for a light aiming straight down, 0 for a
		    // horizontal one.
		    float lightDirectionAtten = Vector3.Dot(lightTransform.forward, new Vector3(0, -1, 0));
            Shader.SetGlobalFloat("_LightDirectionAtten", lightDirectionAtten);
        }

        internal static void Init()
        {
            Camera theCamera = Camera.main;
            cameraTransform = theCamera.transform;
            Light theLight = Object.FindObjectOfType(typeof(Light)) as Light;
            lightTransform = theLight.transform;
        }
    }
}
