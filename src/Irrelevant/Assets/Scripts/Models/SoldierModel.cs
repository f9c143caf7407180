using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Models
{
    /// <summary>
    /// A soldier model as the data describes it (Resources/XML/SoldierModels): its skeleton, the
    /// anim set used in each configuration, the point missiles leave from, the mesh parts and the
    /// distances at which cheaper levels of detail take over.
    /// </summary>
    public class SoldierModel
    {
        /// <summary>What the soldier has in hand, which picks the anim set.</summary>
        public enum Configuration { Melee, Firing, Reloading, Num }

        public static readonly Dictionary<string, SoldierModel> Models = new Dictionary<string, SoldierModel>();

        /// <summary>Suffix of the cheaper version of a model used below Good quality, when the data has one.</summary>
        const string LowQualitySuffix = "_LQ";

        public readonly string ID;
        public readonly CoreSkeleton Skeleton;
        public readonly Configuration DefaultConfig;
        public Vector3 FiringPoint { get; private set; }
        readonly string firingBoneName;
        readonly AnimSet[] animSets = new AnimSet[(int)Configuration.Num];
        readonly float[] baseLODDistances;
        public float[] LODDistances { get; private set; }
        public readonly string TestUnitTemplateName;
        public readonly int TestReplacementActorIndex;
        readonly List<PartSpec> parts = new List<PartSpec>();

        /// <summary>
        /// How a mesh part whose name starts with Prefix is combined: its Type (slot among the
        /// variations) and the shader info that tells the parts apart.
        /// </summary>
        public class PartSpec
        {
            public string Prefix = "";
            public int Type;
            public float ShaderPart;

            /// <summary>x is the part's shader slot, y the level of detail of the prefab it came from.</summary>
            public Vector2 GetShaderPartInfo(int prefabIdx)
            {
                return new Vector2(ShaderPart, prefabIdx);
            }
        }

        SoldierModel(IXMLNode node)
        {
            ID = node.GetAttributeValue("ID");
            string skel = node.GetAttributeValue("Skeleton");
            Skeleton = CoreSkeleton.GetSkeleton(skel);
            if (Skeleton == null)
                XmlErrorHelper.UnknownReference(skel, "Skeleton", "SoldierModel " + ID);
            string config = node.GetAttributeValue("DefaultConfig");
            DefaultConfig = config == null ? Configuration.Melee : (Configuration)Enum.Parse(typeof(Configuration), config);
            string fp = node.GetAttributeValue("FiringPoint");
            FiringPoint = fp == null ? new Vector3(0f, 1.5f, 0f) : AnimationManager.ParseVector3(fp);
            firingBoneName = node.GetAttributeValue("FiringBone");
            baseLODDistances = AnimationManager.ParseFloats(node.GetAttributeValue("LODDistances"));
            LODDistances = (float[])baseLODDistances.Clone();
            TestUnitTemplateName = node.GetAttributeValue("TestUnitTemplate");
            string tra = node.GetAttributeValue("TestReplacementActor");
            TestReplacementActorIndex = tra == null ? 0 : int.Parse(tra);

            // AnimSet="X" sets all configurations; Melee/Firing/Reloading attributes override one each.
            AnimSet all = AnimSet.GetSet(node.GetAttributeValue("AnimSet"));
            for (int i = 0; i < animSets.Length; i++)
            {
                string name = node.GetAttributeValue(((Configuration)i).ToString());
                animSets[i] = name != null ? AnimSet.GetSet(name) : all;
                if (name != null && animSets[i] == null)
                    XmlErrorHelper.UnknownReference(name, "Anim Set", "SoldierModel " + ID);
            }
            foreach (IXMLNode child in node.Children)
            {
                if (child.value != "Part")
                    continue;
                PartSpec ps = new PartSpec();
                ps.Prefix = child.GetAttributeValue("Prefix") ?? "";
                ps.Type = int.Parse(child.GetAttributeValue("Type") ?? "0");
                ps.ShaderPart = XmlHelper.ParseFloat(child.GetAttributeValue("ShaderPart") ?? "0");
                parts.Add(ps);
            }
        }

        public AnimSet DefaultAnimSet
        {
            get { return GetAnimSet(DefaultConfig); }
        }

        public bool HasMultipleAnimSets
        {
            get
            {
                for (int i = 1; i < animSets.Length; i++)
                    if (animSets[i] != animSets[0])
                        return true;
                return false;
            }
        }

        public int NumLODLevels
        {
            get { return LODDistances.Length + 1; }
        }

        /// <summary>The set for the configuration, or the default configuration's when it has none.</summary>
        public AnimSet GetAnimSet(Configuration config)
        {
            AnimSet set = animSets[(int)config];
            return set ?? animSets[(int)DefaultConfig];
        }

        /// <summary>The part spec with the longest prefix that starts the mesh name, or null.</summary>
        public PartSpec GetMatchedPartSpec(string meshName)
        {
            PartSpec best = null;
            foreach (PartSpec ps in parts)
            {
                if (meshName.StartsWith(ps.Prefix) && (best == null || ps.Prefix.Length > best.Prefix.Length))
                    best = ps;
            }
            return best;
        }

        public static void ReadData()
        {
            Models.Clear();
            XmlHelper.ReadXmlResource("XML/SoldierModels", node =>
            {
                if (node.value != "Model")
                    return false;
                SoldierModel sm = new SoldierModel(node);
                Models.Add(sm.ID, sm);
                return true;
            });
            OnQualityLevelChanged();
        }

        /// <summary>Null when no model has exactly this ID.</summary>
        public static SoldierModel FindFromIDExact(string id)
        {
            SoldierModel sm;
            Models.TryGetValue(id ?? "", out sm);
            return sm;
        }

        /// <summary>Below Good quality the cheaper version of the model is used where there is one.</summary>
        public static SoldierModel GetModelForQuality(string id)
        {
            if (QualityManager.CurrentLevel < QualityManager.QualityLevel.Good)
            {
                SoldierModel low = FindFromIDExact(id + LowQualitySuffix);
                if (low != null)
                    return low;
            }
            return FindFromIDExact(id);
        }

        /// <summary>Better quality keeps the detailed levels further out: from half the data's distances at Fastest up.</summary>
        public static void OnQualityLevelChanged()
        {
            float scale = 0.5f + 0.25f * (int)QualityManager.CurrentLevel;
            foreach (SoldierModel sm in Models.Values)
            {
                for (int i = 0; i < sm.baseLODDistances.Length; i++)
                    sm.LODDistances[i] = sm.baseLODDistances[i] * scale;
            }
        }

        /// <summary>Models with a FiringBone fire from that bone as it stands in the firing set's idle pose.</summary>
        public static void CalculateModelData()
        {
            foreach (SoldierModel sm in Models.Values)
            {
                if (sm.firingBoneName == null || sm.Skeleton == null)
                    continue;
                int bone = sm.Skeleton.GetBoneIndex(sm.firingBoneName);
                AnimSet set = sm.GetAnimSet(Configuration.Firing);
                if (bone != -1 && set != null && set.IdlePose != null)
                    sm.FiringPoint = GetBonePositionFromAnim(sm, set.IdlePose, bone, 0f);
            }
        }

        /// <summary>Model-space position of a bone at the given time of an animation, on a skeleton of its own.</summary>
        public static Vector3 GetBonePositionFromAnim(SoldierModel sm, CoreAnimation anim, int boneIndex, float time)
        {
            Animation.Skeleton skel = new Animation.Skeleton(sm.Skeleton, null);
            skel.SetSoleAnimation(anim, Animation.Skeleton.AnimMode.Once);
            skel.SetTime(time);
            skel.UpdateAndApplyAnimations(0f);
            skel.SetAllModelSpaceTransforms();
            return skel.ModelSpaceBoneTranslations[boneIndex];
        }
    }
}
