using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// Template skeleton shared by all models that use it: the bones in parent-first order. Bones
	/// that are skinned come first, so NumSkinnedBones is a prefix of Bones.
	/// </summary>
	public class CoreSkeleton
	{
		static readonly Dictionary<string, CoreSkeleton> skeletons = new Dictionary<string, CoreSkeleton>();

		public readonly string Name;
		public readonly CoreBone[] Bones;
		public readonly string[] BoneNames;
		public readonly int NumRootBones;
		public readonly int NumSkinnedBones;

		readonly Dictionary<CoreSkeleton, int[]> boneMaps = new Dictionary<CoreSkeleton, int[]>();

		public CoreSkeleton(string name, List<CoreBone> bones, int numSkinnedBones)
		{
			Name = name;
			Bones = bones.ToArray();
			BoneNames = new string[Bones.Length];
			for (int i = 0; i < Bones.Length; i++)
			{
				BoneNames[i] = Bones[i].Name;
				if (Bones[i].ParentIndex == -1)
					NumRootBones++;
			}
			NumSkinnedBones = numSkinnedBones < 0 ? Bones.Length : numSkinnedBones;
		}

		/// <summary>Reads a Skeleton node with Bone children (Name, Parent, Offset "x,y,z").</summary>
		public static CoreSkeleton Read(IXMLNode node)
		{
			string name = XmlHelper.GetAttributeValue(node, "Name");
			string skinned = XmlHelper.GetAttributeValue(node, "NumSkinnedBones");
			List<CoreBone> bones = new List<CoreBone>();
			List<string> names = new List<string>();
			foreach (IXMLNode child in node.Children)
			{
				if (child.value != "Bone")
					continue;
				CoreBone b = new CoreBone();
				b.Name = XmlHelper.GetAttributeValue(child, "Name");
				string parent = XmlHelper.GetAttributeValue(child, "Parent");
				b.ParentIndex = string.IsNullOrEmpty(parent) ? -1 : names.IndexOf(parent);
				string offset = XmlHelper.GetAttributeValue(child, "Offset");
				if (!string.IsNullOrEmpty(offset))
					b.Offset = AnimationManager.ParseVector3(offset);
				names.Add(b.Name);
				bones.Add(b);
			}
			CoreSkeleton sk = new CoreSkeleton(name, bones, string.IsNullOrEmpty(skinned) ? -1 : int.Parse(skinned));
			skeletons[name] = sk;
			return sk;
		}

		public static CoreSkeleton GetSkeleton(string name)
		{
			CoreSkeleton sk;
			skeletons.TryGetValue(name ?? "", out sk);
			return sk;
		}

		/// <summary>Index of the named bone, or -1.</summary>
		public int GetBoneIndex(string boneName)
		{
			return System.Array.IndexOf(BoneNames, boneName);
		}

		/// <summary>
		/// Maps each bone index of the other skeleton to the bone of the same name here, -1 where
		/// there is none. Built once per pair and kept.
		/// </summary>
		public int[] GetOrCreateBoneMapFromOther(CoreSkeleton other)
		{
			int[] map;
			if (!boneMaps.TryGetValue(other, out map))
			{
				map = new int[other.Bones.Length];
				for (int i = 0; i < map.Length; i++)
					map[i] = GetBoneIndex(other.BoneNames[i]);
				boneMaps[other] = map;
			}
			return map;
		}
	}
}
