using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Vector3 = UnityEngine.Vector3;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// Shared data of one animation: its length, the event (trigger) times, the root motion over
	/// one play and the bone tracks, authored for the skeleton named by DefaultSkeletonName.
	/// </summary>
	public class CoreAnimation
	{
		public readonly string Name;
		public readonly string DefaultSkeletonName;
		public readonly float Duration;
		/// <summary>Name of the pose the animation starts from; animations that share it blend without a fade.</summary>
		public readonly string StartPose;
		readonly float[] triggerTimes;
		public readonly bool HasRootLinearTranslation;
		/// <summary>Root movement over one play, in model space (z forward, y up).</summary>
		public readonly Vector3 RootLinearTranslation;
		public readonly OEAnimation.RotationTrack[] RotationTracks;
		public readonly OEAnimation.TranslationTrack[] TranslationTracks;

		/// <summary>
		/// Reads an Animation node: Name, Skeleton, Duration, Triggers "t1,t2", RootTranslation
		/// "x,y,z", StartPose, and RotationTrack / TranslationTrack children (Bone, Times, Values).
		/// </summary>
		public CoreAnimation(IXMLNode node)
		{
			Name = node.GetAttributeValue("Name");
			DefaultSkeletonName = node.GetAttributeValue("Skeleton");
			Duration = XmlHelper.ParseFloat(node.GetAttributeValue("Duration") ?? "1");
			StartPose = node.GetAttributeValue("StartPose");
			string triggers = node.GetAttributeValue("Triggers");
			triggerTimes = string.IsNullOrEmpty(triggers) ? new float[0] : AnimationManager.ParseFloats(triggers);
			string root = node.GetAttributeValue("RootTranslation");
			if (!string.IsNullOrEmpty(root))
			{
				RootLinearTranslation = AnimationManager.ParseVector3(root);
				HasRootLinearTranslation = true;
			}
			CoreSkeleton skel = CoreSkeleton.GetSkeleton(DefaultSkeletonName);
			List<OEAnimation.RotationTrack> rot = new List<OEAnimation.RotationTrack>();
			List<OEAnimation.TranslationTrack> trans = new List<OEAnimation.TranslationTrack>();
			foreach (IXMLNode child in node.Children)
			{
				if (child.value != "RotationTrack" && child.value != "TranslationTrack")
					continue;
				int bone = skel != null ? skel.GetBoneIndex(child.GetAttributeValue("Bone")) : -1;
				if (bone < 0)
				{
					XmlErrorHelper.UnknownReference(child.GetAttributeValue("Bone"), "Bone", "Animation " + Name);
					continue;
				}
				float[] times = AnimationManager.ParseFloats(child.GetAttributeValue("Times"));
				float[] values = AnimationManager.ParseFloats(child.GetAttributeValue("Values"));
				if (child.value == "RotationTrack")
					rot.Add(new OEAnimation.RotationTrack((byte)bone, times, values));
				else
					trans.Add(new OEAnimation.TranslationTrack((byte)bone, times, values));
			}
			RotationTracks = rot.ToArray();
			TranslationTracks = trans.ToArray();
		}

		public Vector3 RootLinearTranslationRate
		{
			get { return Duration > 0f ? RootLinearTranslation / Duration : Vector3.zero; }
		}

		public int NumTriggerTimes
		{
			get { return triggerTimes.Length; }
		}

		/// <summary>Time of the n-th event, counting from 1; the end of the animation when it has fewer.</summary>
		public float GetTriggerTime(int n)
		{
			if (n >= 1 && n <= triggerTimes.Length)
				return triggerTimes[n - 1];
			return Duration;
		}

		/// <summary>True when this animation starts in the pose the other one starts in.</summary>
		public bool IsStartPose(CoreAnimation other)
		{
			return other != null && StartPose != null && StartPose == other.StartPose;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
