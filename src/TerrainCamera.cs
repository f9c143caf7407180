using UnityEngine;

/// <summary>
/// Redirects the main camera into a render texture and puts that texture on screen through this
/// object's own camera.
/// </summary>
public class TerrainCamera : MonoBehaviour
{
	#region Public Interface
	#endregion
	
	#region Private Implementation
	
	private RenderTexture m_targetTexture; // our render target
	
	//------------------------------------------------------------------------
	// initialization
	//------------------------------------------------------------------------
	
	private void Start()
	{
		// create a render texture as our render target
        TerrainGlobalSettings pSettings = TerrainGlobalSettings.Instance;
		// The texture takes its size from the global terrain settings and has a 24-bit depth
		// buffer. It is created only in Start, so m_targetTexture stays null until the first Start
		// has run.
		m_targetTexture = new RenderTexture(pSettings.RenderTextureWidth, pSettings.RenderTextureHeight, 24, RenderTextureFormat.ARGB32);
		
		// start rendering into the texture
		EnableRenderToTexture(true);
	}
	
	/// <summary>
	/// OnEnable can run before Start on first activation. The null check leaves that first setup to
	/// Start.
	/// </summary>
	private void OnEnable()
	{
		// restart the RT if we're re-enabled
		if(null != m_targetTexture)
		{ 
			EnableRenderToTexture(true); 
		}
	}
	
	/// <summary>
	/// Clearing the main camera's target lets it draw straight to the screen again.
	/// </summary>
	private void OnDisable()
	{
		// restore the original targets
		EnableRenderToTexture(false);
	}
	
	//------------------------------------------------------------------------
	// render helper functions
	//------------------------------------------------------------------------
	
	private void EnableRenderToTexture(bool _enable)
	{
		// set the target texture for the main camera to render to
		Camera.main.targetTexture = (_enable ? m_targetTexture : null);
		
		// disable this camera unless it is actively rendering into a texture
		camera.enabled = _enable;
	}
	
	//------------------------------------------------------------------------
	// unity message handlers
	//------------------------------------------------------------------------
	
	private void OnRenderImage(RenderTexture source, RenderTexture dest)
	{
		// Source and dest are ignored. A null destination makes Blit draw the main camera's
		// texture to the screen instead of this camera's own image.
		if(null != m_targetTexture)
		{ 
			Graphics.Blit(m_targetTexture, null);
		}
	}
	#endregion
}
