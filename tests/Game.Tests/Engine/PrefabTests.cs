using System.IO;
using UnityEngine;
using Xunit;

namespace Game.Tests.Engine
{
	/// <summary>
	/// A prefab as the game uses one: loaded from the Resources folder (a view file), its serialised
	/// settings set there, instantiated and then run by the frame loop; here AnimateTexture's sprite
	/// sheet playing on the renderer's own copy of the material.
	/// </summary>
	public class PrefabTests
	{
		[Fact]
		public void AnInstantiatedSpriteSheetPlaysItsFramesOnItsOwnMaterialAndEndsAfterTheLastLoop()
		{
			string dir = Path.Combine(Path.GetTempPath(), "engine-tests-" + Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(dir, "Resources", "Effects"));
			File.WriteAllText(Path.Combine(dir, "Resources", "Effects", "Fire.mat"), "");
			File.WriteAllText(Path.Combine(dir, "Resources", "Effects", "Fire.prefab"),
				"{ \"name\": \"Fire\", \"components\": [" +
				" { \"type\": \"MeshRenderer\", \"fields\": { \"sharedMaterial\": \"res:Effects/Fire\" } }," +
				" { \"type\": \"AnimateTexture\", \"fields\": { \"m_fps\": 10, \"m_frameSize\": [64, 64], \"m_playOnAwake\": true," +
				" \"m_randomStartFrame\": false, \"m_numLoop\": 0 } } ] }");
			string previous = Application.dataPath;
			GameObject fire = null;
			try
			{
				EngineLoop.SetDataPath(dir);
				Assert.Null(Resources.Load("Effects/Smoke"));
				Material shared = Resources.Load<Material>("effects/fire");
				shared.mainTexture = new Texture2D(128, 128);
				GameObject prefab = (GameObject)Resources.Load("Effects/Fire");
				fire = Object.Instantiate(prefab);
				var animation = fire.GetComponent<AnimateTexture>();
				int ended = 0;
				animation.onAnimEndCallback = () => ended++;

				// Start sets up a 2 x 2 sheet on frame 0; each 0.1 s frame then moves one cell on.
				EngineLoop.RunFrame(0.1f);
				Material own = fire.GetComponent<Renderer>().material;
				Assert.NotSame(shared, own);
				Assert.Equal(new Vector2(0.5f, 0.5f), own.mainTextureScale);
				Assert.Equal(new Vector2(0.5f, 0f), own.mainTextureOffset);
				EngineLoop.RunFrame(0.1f);
				EngineLoop.RunFrame(0.1f);
				Assert.Equal(3, animation.frame);
				Assert.Equal(new Vector2(0.5f, 0.5f), own.mainTextureOffset);
				Assert.Equal(0, ended);

				EngineLoop.RunFrame(0.1f);
				Assert.Equal(1, ended);
				Assert.False(animation.enabled);
				// The asset's material and the prefab itself were left as they were.
				Assert.Equal(Vector2.zero, shared.mainTextureOffset);
				Assert.True(prefab.GetComponent<AnimateTexture>().enabled);
			}
			finally
			{
				EngineLoop.SetDataPath(previous);
				Object.DestroyImmediate(fire);
				Directory.Delete(dir, true);
			}
		}
	}
}
