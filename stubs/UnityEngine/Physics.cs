// Stand-in for the game engine's UnityEngine assembly: colliders and ray casts. Box colliders answer
// ray casts for real (in the collider's own space); there is no simulation.
using System;

namespace UnityEngine
{
	/// <summary>What a ray cast hit.</summary>
	public struct RaycastHit
	{
		public Collider collider { get; set; }
		public Vector3 point { get; set; }
		public float distance { get; set; }
	}

	/// <summary>A shape that rays can hit; the base shape has no volume.</summary>
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;

		/// <summary>True when the ray hits this collider within <paramref name="maxDistance"/>.</summary>
		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit();
			float distance;
			if (!enabled || !HitLocal(ray, out distance) || distance > maxDistance)
				return false;
			hitInfo = new RaycastHit { collider = this, point = ray.GetPoint(distance), distance = distance };
			return true;
		}

		internal virtual bool HitLocal(Ray ray, out float distance)
		{
			distance = 0f;
			return false;
		}
	}

	/// <summary>A box, given by its centre and size in the object's own space.</summary>
	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		internal override bool HitLocal(Ray ray, out float distance)
		{
			Matrix4x4 toLocal = transform.worldToLocalMatrix;
			Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin), direction = toLocal.MultiplyVector(ray.direction);
			float localDistance;
			distance = 0f;
			if (direction.sqrMagnitude < 1e-20f || !new Bounds(center, size).IntersectRay(new Ray(origin, direction), out localDistance))
				return false;
			Vector3 hit = transform.TransformPoint(origin + direction.normalized * localDistance);
			distance = Vector3.Distance(ray.origin, hit);
			return true;
		}
	}

	public class Collider2D : Behaviour { }

	public class BoxCollider2D : Collider2D
	{
		public Vector2 size { get; set; } = Vector2.one;
		public Vector2 offset { get; set; }
	}

	public static class LayerMask
	{
		static readonly string[] s_builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

		/// <summary>The number of a built-in layer; -1 for names this stand-in does not know.</summary>
		public static int NameToLayer(string layerName) { return Array.IndexOf(s_builtIn, layerName); }
	}

	public static class Physics
	{
		/// <summary>The nearest enabled collider on an active object that the ray hits.</summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
		{
			hitInfo = new RaycastHit();
			bool found = false;
			foreach (Object o in Object.FindObjectsOfType(typeof(Collider)))
			{
				RaycastHit hit;
				if (((Collider)o).Raycast(ray, out hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
				{
					hitInfo = hit;
					found = true;
				}
			}
			return found;
		}
	}
}
