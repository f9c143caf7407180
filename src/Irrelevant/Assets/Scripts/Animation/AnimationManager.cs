/*
 * Loads skeleton and animation definitions from the XML/Animations resource, keeps the animations
 * in a table by name, and steps every registered skeleton once a frame. ReadData fills the table.
 * InitForGame empties the active list at the start of a game, and Register and Unregister keep
 * that list current between updates.
 */
using System.Collections.Generic;
using System.Globalization;
using Irrelevant.Assets.Scripts.Data_Management;
using Vector3 = UnityEngine.Vector3;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// Owns the skeleton and animation data (Resources/XML/Animations) and advances the skeletons
	/// of the soldiers on show once a frame.
	/// </summary>
	public static class AnimationManager
	{
		static readonly Dictionary<string, CoreAnimation> animations = new Dictionary<string, CoreAnimation>();
		static readonly List<Skeleton> activeSkeletons = new List<Skeleton>();

		public static void ReadData()
		{
			animations.Clear();
			XmlHelper.ReadXmlResource("XML/Animations", node =>
			{
				switch (node.value)
				{
					case "Skeleton":
						CoreSkeleton.Read(node);
						return true;
					case "Animation":
						CoreAnimation ca = new CoreAnimation(node);
						// A later animation with the same name replaces the earlier one.
						animations[ca.Name] = ca;
						return true;
				}
				return false;
			});
		}

		public static CoreAnimation GetAnimation(string name)
		{
			CoreAnimation ca;
			// A null name is looked up as the empty string, and an unknown name leaves ca null, so
			// callers get null rather than an exception.
			animations.TryGetValue(name ?? "", out ca);
			return ca;
		}

		public static void InitForGame()
		{
			activeSkeletons.Clear();
		}

		public static void Register(Skeleton skel)
		{
			activeSkeletons.Add(skel);
		}

		public static void Unregister(Skeleton skel)
		{
			activeSkeletons.Remove(skel);
		}

		/// <summary>Advances every registered skeleton by deltaTime; 0 re-applies the current poses.</summary>
		public static void BeginUpdateAnimations(float deltaTime)
		{
			for (int i = 0; i < activeSkeletons.Count; i++)
				activeSkeletons[i].UpdateAndApplyAnimations(deltaTime);
		}

		public static float[] ParseFloats(string s)
		{
			if (string.IsNullOrEmpty(s))
				return new float[0];
			string[] parts = s.Split(',');
			float[] values = new float[parts.Length];
			// Invariant culture keeps "0.5" meaning one half whatever the machine's locale, and
			// spaces around each part are trimmed, so " 1, 2 ,3" gives 1, 2 and 3; a part that is
			// not a number throws.
			for (int i = 0; i < parts.Length; i++)
				values[i] = float.Parse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
			return values;
		}

		public static Vector3 ParseVector3(string s)
		{
			float[] v = ParseFloats(s);
			// Needs at least three values; any after the third are ignored.
			return new Vector3(v[0], v[1], v[2]);
		}
	}
}
