using UnityEngine;

namespace Irrelevant.Assets.Scripts.ArtTest
{
	/// <summary>
	/// Records the screen as a numbered image sequence named seqName while enabled; F12 starts and
	/// stops a recording. The frames themselves come from the renderer, which this build lacks.
	/// </summary>
	public class FrameCapture : MonoBehaviour
	{
		public string seqName = "Capture";

		public bool Recording;

		void Update()
		{
			if (Input.GetKeyDown(KeyCode.F12))
			{
				Recording = !Recording;
			}
		}
	}
}
