using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Effects
{
	/// <summary>
	/// Fades objects in and out as the camera moves: each frame every fadable asks its condition
	/// which way to go from the camera position, and moves its fade amount (0 to 1) that way at
	/// its own rate. While it is part way, it draws with its fadable materials.
	/// </summary>
	public class FadeManager
	{
		public static readonly FadeManager instance = new FadeManager();

		public readonly List<IFadable> Fadables = new List<IFadable>();

		public void Update()
		{
			Camera cam = Camera.main;
			if (cam == null)
				return;
			Vector3 camPos = cam.transform.position;
			foreach (IFadable f in Fadables)
			{
				if (f.condition != null)
					f.fadeDirection = f.condition.Check(camPos);
				float amount = Mathf.Clamp01(f.fadeAmount + f.fadeDirection * f.fadeRate * Time.deltaTime);
				if (amount != f.fadeAmount)
				{
					f.fadeAmount = amount;
					f.UseFadableMaterials(amount > 0f && amount < 1f);
				}
			}
		}
	}
}
