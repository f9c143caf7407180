using UnityEngine;

/// <summary>
/// The settings of the terrain that the scene holds once for the whole game: heightmap scale,
/// water and land heights, the size of the terrain render texture and the distances at which map
/// patches and settlements change level of detail. SetAll hands the lighting values to the
/// shaders again after a map display mode has changed them.
/// </summary>
public class TerrainGlobalSettings
{
	private static TerrainGlobalSettings instance;

	public static TerrainGlobalSettings Instance
	{
		get
		{
			if (instance == null)
				instance = new TerrainGlobalSettings();
			return instance;
		}
	}

	public float HeightMapScale = 0.1f;
	public float WaterLevel = 4f;
	public float DefaultLandHeight = 10f;
	public int RenderTextureWidth = 1024;
	public int RenderTextureHeight = 768;
	public float[] _MapPatchLODDistances = { 800f, 1600f, 3200f };
	public float DistanceFadeMax = 4000f;

	public void SetAll()
	{
		Shader.SetGlobalFloat("_distanceFadeMax", DistanceFadeMax);
	}
}
