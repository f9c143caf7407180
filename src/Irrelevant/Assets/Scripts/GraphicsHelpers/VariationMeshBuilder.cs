/*
 * Builds random clothing variations of a soldier as combined skinned meshes, one per LOD level,
 * and assembles shared skeletons. MakeMeshSet buckets the prefabs' skinned renderers into slots by
 * matched part type, finds each part's counterpart at higher LODs by name, maps each part's bones
 * onto the target bone names, enumerates every one-variant-per-slot combination and draws
 * combinations at random. For each draw, CombineSoldierMeshes merges the chosen parts per LOD into
 * one mesh in prefab root space, with bone indices rewritten to the target skeleton.
 * CombineInstanceEx carries each part through these steps; a null mesh marks a missing LOD
 * counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    /// <summary>
    /// Helper class to create meshes with variations in clothing - hat, jacket, sleeves etc
    /// its a hideous mess, based a bit of code lifted large chunks of obscure Unity3d sample code. Its really important to be able to access the underlying vertex buffers,
    /// which are all given as arrays, but that means we end up with six streams of data in each case, and its difficult to abstract on that part of the code because we can't pass
    /// references into functions
    /// </summary>
    internal static class VariationMeshBuilder
    {
        /// <summary>
        /// This is the size of the bucket array in GetVariationParts; PartSpec.Type values serve as
        /// indices into it, so they must stay below this.
        /// </summary>
        private const int NumPartTypes = 16;

        public static Mesh[][] MakeMeshSet(SoldierModel sModel, GameObject[] partPrefabs, int numVariations, string[] targetBoneNames, bool printDetails)
        {
            List<List<CombineInstanceEx>> variationParts = GetVariationParts(partPrefabs, sModel);
            // At least one slot is needed to combine anything, so a model whose renderers match no
            // part spec fails here.
            if (variationParts.Count == 0)
            {
                throw new Exception("No parts found");
            }
            return MakeMeshSet(partPrefabs, variationParts, numVariations, targetBoneNames, sModel.NumLODLevels);
        }

        private static Mesh[][] MakeMeshSet(GameObject[] partPrefabs, List<List<CombineInstanceEx>> partList, int numVariations, string[] targetBoneNames, int numLODLevels)
        {
            // There is one slot per part type present, and every combination picks exactly one
            // entry from each slot.
            int numSoldierSlots = partList.Count;

            // Renderers and root inverse matrix are kept per prefab and indexed by each part's
            // prefabIdx, so LOD counterparts are searched for in, and transformed relative to, the
            // prefab the base part came from.
            SkinnedMeshRenderer[][] allParts = new SkinnedMeshRenderer[partPrefabs.Length][];
            Matrix4x4[] worldToLocal = new Matrix4x4[partPrefabs.Length];
            for (int lod = 0; lod < partPrefabs.Length; lod++)
            {
                allParts[lod] = partPrefabs[lod].GetComponentsInChildren<SkinnedMeshRenderer>();
                worldToLocal[lod] = partPrefabs[lod].transform.worldToLocalMatrix;
            }

            List<List<CombineInstanceEx>>[] allPartsByLODLevel = new List<List<CombineInstanceEx>>[numLODLevels];
            // Level 0 uses the matched parts directly; higher levels are rebuilt in the same slot
            // and variant order, so one permutation row indexes every level.
            allPartsByLODLevel[0] = partList;
            for (int lod = 1; lod < numLODLevels; lod++)
            {
                allPartsByLODLevel[lod] = GetCorrespondingPartsForLevel(allParts, partList, lod, worldToLocal);
            }

            // Bone maps are indexed [lod][slot][variant], parallel to allPartsByLODLevel, and hold
            // null where a part is missing at that level.
            int[][][][] boneMapsByLOD = new int[numLODLevels][][][];
            for (int lod = 0; lod < numLODLevels; lod++)
            {
                boneMapsByLOD[lod] = CreateBoneMaps(allParts, allPartsByLODLevel[lod], targetBoneNames);
            }

            // The number of combinations is the product of the slot sizes: slots of 3, 2 and 4
            // variants give 24, and a request for 30 variations is cut to 24.
            int numUniquePermuations = 1;
            foreach (var variationList in partList)
            {
                numUniquePermuations *= variationList.Count;
            }

            if (numVariations > numUniquePermuations)
            {
                numVariations = numUniquePermuations;
            }

            int[,] permutationsMatrix = CreateArrayOfAllVariations(partList, numUniquePermuations);

            Mesh[][] result = new Mesh[numVariations][];
            for (int curr = 0; curr < numVariations;)
            {
                // Random.Range with ints excludes the upper bound; draws are independent, so two
                // results can use the same combination.
                int rIndex = UnityEngine.Random.Range(0, numUniquePermuations);
                if (rIndex >= numUniquePermuations || permutationsMatrix[rIndex, 0] == -1)
                {
                    continue;
                }

                // Every result holds one mesh per LOD level, all built from the same permutation
                // row, so the variant is the same outfit at every level.
                result[curr] = new Mesh[numLODLevels];
                for (int lod = 0; lod < numLODLevels; lod++)
                {
                    CombineInstanceEx[] variationsByLOD = new CombineInstanceEx[numSoldierSlots];
                    int[][] variationBoneMaps = new int[numSoldierSlots][];
                    for (int soldierPartsSlotIdx = 0; soldierPartsSlotIdx < numSoldierSlots; soldierPartsSlotIdx++)
                    {
                        // The permutation row gives the variant index for each slot, and the same
                        // index picks both the part and its bone map at this level.
                        variationsByLOD[soldierPartsSlotIdx] = allPartsByLODLevel[lod][soldierPartsSlotIdx][permutationsMatrix[rIndex, soldierPartsSlotIdx]];
                        variationBoneMaps[soldierPartsSlotIdx] = boneMapsByLOD[lod][soldierPartsSlotIdx][permutationsMatrix[rIndex, soldierPartsSlotIdx]];
                    }

                    Mesh m = CombineSoldierMeshes(variationsByLOD, variationBoneMaps);
                    result[curr][lod] = m;
                }
                curr++;
            }

            return result;
        }

        /// <summary>
        /// The meshes that make up the LOD levels are encoded in the same prefabs, named consistently with LOD levels appended, but they aren't attached as LOD
        /// levels. To regroup them correctly, we have to interrogate the names. A sample list, for a bedouin cavalry soldier
        /// 'Cavalry_Bedouin_Backpack_Light_A_Color'
        /// 'Cavalry_Bedouin_Musician_ 02_C_Color'
        /// 'Cavalry_Bedouin_Musician_ 02_A_Color'
        /// 'Cavalry_Bedouin_Musician_ 01_A_Color'
        /// 'Cavalry_Bedouin_Musician_ 01_B_Color'
        /// 'Cavalry_Bedouin_Musician_ 01_C_Color'
        /// 'Cavalry_Bedouin_Spearman_Head_Normal_B_Color'
        /// 'Cavalry_Bedouin_Spearman_Head_Normal_A_Color'
        /// 'Cavalry_Bedouin_Spearman_Head_Normal_C_Color''Cavalry_Bedouin_Saddle_A_Color'
        /// 'CavCav_Bedouin_Base_A_Color (Instance)'
        /// 'CavCav_Bedouin_Base_C_Color (Instance)'
        /// 'CavCav_Bedouin_Base_B_Color (Instance)'
        /// </summary>
        /// <param name="allParts"></param>
        /// <param name="partList"></param>
        /// <param name="lod"></param>
        /// <returns></returns>
        private static List<List<CombineInstanceEx>> GetCorrespondingPartsForLevel(SkinnedMeshRenderer[][] allParts, List<List<CombineInstanceEx>> partList, int lod, Matrix4x4[] worldToLocal)
        {
            // The output mirrors partList slot for slot and variant for variant; when no
            // counterpart is found, an empty entry with a null mesh is still added to keep indices
            // aligned, and the later steps skip it.
            var result = new List<List<CombineInstanceEx>>();
            foreach (var soldierPart in partList)
            {
                List<CombineInstanceEx> nextList = new List<CombineInstanceEx>();
                result.Add(nextList);
                foreach (CombineInstanceEx partToMatch in soldierPart)
                {
                    int prefabIdx = partToMatch.prefabIdx;
                    SkinnedMeshRenderer matchingAtThisLOD = GetCorrespondingLODLevelPart(allParts[prefabIdx], partToMatch.mesh, lod);
                    CombineInstanceEx csi = new CombineInstanceEx();
                    if (matchingAtThisLOD != null)
                    {
                        csi.mesh = matchingAtThisLOD.sharedMesh;
                        // Places the counterpart in its prefab root's space, the same space the
                        // level 0 parts use.
                        csi.transform = worldToLocal[prefabIdx] * matchingAtThisLOD.transform.localToWorldMatrix;
                        csi.partSpec = partToMatch.partSpec;
                        csi.prefabIdx = partToMatch.prefabIdx;
                    }
                    nextList.Add(csi);
                }
            }
            return result;
        }

        /// <summary>
        /// Jink is used to identify portions of soldiers. A soldier mesh is made up of a hat, legs, arms, body, feet etc. THose variations (eg what KIND of hat)
        /// is the jink. Pretty it ain't, but it'll do.
        /// </summary>
        private static SkinnedMeshRenderer GetCorrespondingLODLevelPart(SkinnedMeshRenderer[] allParts, Mesh m, int lod)
        {
            // Only the first character of the level's digits is used, so level 12 would look for
            // '1'.
            char lodStr = lod.ToString()[0];

            SkinnedMeshRenderer thisMesh = Array.Find(allParts, x => x.sharedMesh == m);
            // Finds the renderer owning the base mesh and drops its name from the last underscore
            // on: 'Hat_B_LOD0' gives 'Hat_B'.
            string jink = thisMesh.name;
            int pos = jink.LastIndexOf('_');
            if (pos != -1)
            {
                jink = jink.Substring(0, pos);
            }
            foreach (SkinnedMeshRenderer candidate in allParts)
            {
                // A candidate needs the identical base name and the level digit after its last
                // underscore: for level 1, 'Hat_B_LOD1' matches while 'Hat_B_LOD0' and
                // 'Hat_BC_LOD1' don't. The first match in renderer order wins.
                if (!candidate.name.StartsWith(jink))
                {
                    continue;
                }
                int lastUnderScorePos = candidate.name.LastIndexOf('_');
                if (lastUnderScorePos == -1)
                {
                    continue;
                }
                string candJink = candidate.name.Substring(0, lastUnderScorePos);
                if (candJink != jink)
                {
                    continue;
                }
                // LastIndexOf searches the whole name; -1 for a missing digit also fails the test
                // below.
                int lodStrAfterLastUnderscore = candidate.name.LastIndexOf(lodStr);
                if (lodStrAfterLastUnderscore <= lastUnderScorePos)
                {
                    continue;
                }
                return candidate;
            }
            return null;
        }

        private static int[,] CreateArrayOfAllVariations(List<List<CombineInstanceEx>> partList, int maxCombinations)
        {
            // Rows are filled as a mixed-radix counter, with the first slot varying slowest. For
            // slot sizes 3 and 2 and 6 rows, slot 0 gets shares of 2 in one run (0,0,1,1,2,2) and
            // slot 1 gets shares of 1 in three runs (0,1,0,1,0,1). That gives rows (0,0) (0,1)
            // (1,0) (1,1) (2,0) (2,1).
            int[,] indices = new int[maxCombinations, partList.Count];
            int numVarsPerElementAccumulatedSoFar = maxCombinations;
            for (int soldierVariationCategory = 0; soldierVariationCategory < partList.Count; soldierVariationCategory++)
            {
                int numVariationsForThisCat = partList[soldierVariationCategory].Count;
                // GetVariationParts only creates a slot when adding a part to it, so each slot
                // count here is at least one and the divisor is not zero.
                int numSharesForThisCatEG = (numVarsPerElementAccumulatedSoFar / numVariationsForThisCat);
                int numRuns = maxCombinations / (numSharesForThisCatEG * numVariationsForThisCat);
                int numWritten = 0;
                for (int runNumber = 0; runNumber < numRuns; runNumber++)
                {
                    for (int variation = 0; variation < numVariationsForThisCat; variation++)
                    {
                        for (int varCount = 0; varCount < numSharesForThisCatEG; varCount++)
                        {
                            indices[numWritten++, soldierVariationCategory] = variation;
                        }
                    }
                }
                numVarsPerElementAccumulatedSoFar = numVarsPerElementAccumulatedSoFar / numVariationsForThisCat;
            }

            return indices;
        }

        private static int[][][] CreateBoneMaps(SkinnedMeshRenderer[][] skinnedParts, List<List<CombineInstanceEx>> partList, string[] targetBoneNames)
        {
            int[][][] result = new int[partList.Count][][];
            for (int i = 0; i < partList.Count; i++)
            {
                result[i] = new int[partList[i].Count][];
                for (int j = 0; j < partList[i].Count; j++)
                {
                    // Null-mesh entries keep null maps; CombineSoldierMeshes skips the same
                    // entries, so it does not read these maps.
                    if (partList[i][j].mesh == null)
                    {
                        continue;
                    }
                    int prefabIdx = partList[i][j].prefabIdx;
                    Mesh m = partList[i][j].mesh;
                    // The renderer is found by its shared mesh within the part's own prefab, since
                    // bone order comes from the renderer's bones array.
                    SkinnedMeshRenderer dudeRenderer = Array.Find(skinnedParts[prefabIdx], x => x.sharedMesh == m);
                    int[] partBoneMap = CreateBoneMap(dudeRenderer.bones, targetBoneNames);
                    result[i][j] = partBoneMap;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a game object with a full set of bones and a skinned mesh renderer on it. 
        /// Name suggests it will be used as a prototype, cloned to form the actual skeleton for a soldier
        /// /// 
        /// </summary>
        /// <param name="protoBones"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static GameObject CreateSkeletonPrototype(Transform[] protoBones, string name)
        {
            GameObject g = new GameObject(name);
            SkinnedMeshRenderer skinnedRenderer = g.AddComponent<SkinnedMeshRenderer>();
            Transform[] newBones = new Transform[protoBones.Length];

            // All bone objects are created before any parenting, so each bone can attach to its
            // parent's copy whatever order the array lists them in.
            for (int protoBoneIdx = 0; protoBoneIdx < protoBones.Length; protoBoneIdx++)
            {
                Transform protoBone = protoBones[protoBoneIdx];
                GameObject go = new GameObject(protoBone.name);
                Transform t = go.transform;
                newBones[protoBoneIdx] = t; ;
            }
            for (int protoBoneIdx = 0; protoBoneIdx < protoBones.Length; protoBoneIdx++)
            {
                Transform protoBone = protoBones[protoBoneIdx];
                if (protoBone.parent == null)
                {
                    newBones[protoBoneIdx].parent = g.transform;
                }
                else
                {
                    // This is a linear search for the parent's position in protoBones; a parent
                    // outside the array is treated like no parent, and the bone attaches to the
                    // root object.
                    int i = 0;
                    while (i < protoBones.Length && protoBones[i] != protoBone.parent)
                    {
                        i++;
                    }
                    if (i < protoBones.Length)
                    {
                        newBones[protoBoneIdx].parent = newBones[i];
                    }
                    else
                    {
                        newBones[protoBoneIdx].parent = g.transform;
                    }
                }

                // Local values are set after reparenting so that they apply relative to the new
                // parent.
                Transform newBone = newBones[protoBoneIdx];
                newBone.localPosition = protoBone.localPosition;
                newBone.localRotation = protoBone.localRotation;
                newBone.localScale = protoBone.localScale;
            }

            Matrix4x4[] bindPoses = new Matrix4x4[protoBones.Length];
            for (int i = 0; i < protoBones.Length; i++)
            {
                // Each bind pose is the bone's inverse transform relative to the root at creation,
                // so a mesh skinned to these bones is undeformed in this pose.
                bindPoses[i] = newBones[i].worldToLocalMatrix * g.transform.localToWorldMatrix;
            }

            // The mesh carries only bind poses, with no vertices, until geometry is assigned to
            // the renderer later.
            Mesh mesh = new Mesh();
            mesh.bindposes = bindPoses;
            skinnedRenderer.bones = newBones;
            skinnedRenderer.sharedMesh = mesh;

            return g;
        }

        /// <summary>
        /// Given an array of skinned mesh renderers (which already have pre-luded with bone present) extracts the sum total bones applied to this renderer list
        /// </summary>
        /// <param name="skinList"></param>
        /// <returns></returns>
        public static Transform[] CreateBoneArray(SkinnedMeshRenderer[] skinList)
        {
            List<Transform> ar = new List<Transform>();
            // Bones are merged by name, keeping the first transform seen for each name in order of
            // first appearance. A later bone with a repeated name is dropped even if it is a
            // different transform.
            List<string> names = new List<string>();
            foreach (SkinnedMeshRenderer smr in skinList)
            {
                Transform[] bones = smr.bones;
                foreach (Transform t in bones)
                {
                    var name = t.name;
                    if (names.Contains(name))
                    {
                        continue;
                    }

                    names.Add(name);
                    ar.Add(t);
                }
            }
            return ar.ToArray();
        }

        /// <summary>
        /// A soldier in Unity3d starts as a model, complete with skeleton, and (critically) a SKinnedMeshRenderer breakpoints a mesh. The way we swap in variations is by replacing the
        /// skinned mesh renderer with a new mesh, from another model (with the same soldier skeleton since soldiers of the same slot share an animation regardless of uniform or hat). We do that
        /// with various shaders etc.
        /// This function takes an object with a skinned mesh renderer, and reads the renderer into a format that is easy to merge other skinned mesh renderer objects into.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>

        private static List<List<CombineInstanceEx>> GetVariationParts(GameObject obj)
        {
            char[] digits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            SoldierModel.PartSpec dummyPartSpec = new SoldierModel.PartSpec();
            SkinnedMeshRenderer[] smr = obj.GetComponentsInChildren<SkinnedMeshRenderer>();
            List<List<CombineInstanceEx>> allVariants = new List<List<CombineInstanceEx>>();
            List<string> jinks = new List<string>();
            foreach (SkinnedMeshRenderer r in smr)
            {
                CombineInstanceEx combine0 = new CombineInstanceEx();
                combine0.mesh = r.sharedMesh;
                combine0.transform = obj.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                // Every part here shares one default PartSpec and keeps prefabIdx at its default
                // of 0.
                combine0.partSpec = dummyPartSpec;

                string objName = r.name;
                string name = objName;
                // Grouping drops text from the first '(' and then from the first digit, and
                // lower-cases the rest, so 'Hat02 (Instance)' and 'hat1' share the group 'hat'.
                int bracketIndex = objName.IndexOf('(');
                if (bracketIndex != -1)
                {
                    name = objName.Substring(0, bracketIndex);
                }

                string jink = name;
                int firstDigitIdx = name.IndexOfAny(digits);
                if (firstDigitIdx != -1)
                {
                    jink = name.Substring(0, firstDigitIdx);
                }
                jink = jink.ToLower();

                int jinkIndex = jinks.IndexOf(jink);
                if (jinkIndex != -1)
                {
                    allVariants[jinkIndex].Add(combine0);
                }
                else
                {
                    List<CombineInstanceEx> nextVariant = new List<CombineInstanceEx>();
                    nextVariant.Add(combine0);
                    allVariants.Add(nextVariant);
                    jinks.Add(jink);
                }
            }

            return allVariants;
        }

        private static List<List<CombineInstanceEx>> GetVariationParts(GameObject[] obj, SoldierModel sModel)
        {
            List<CombineInstanceEx>[] sortedVariations = new List<CombineInstanceEx>[NumPartTypes];

            for (int lodIdx = 0; lodIdx < obj.Length; lodIdx++)
            {
                SkinnedMeshRenderer[] smr = obj[lodIdx].GetComponentsInChildren<SkinnedMeshRenderer>();
                if (obj == null)
                {
                    Debugging.MyDebug.Error("Soldiers", "Object null in GetVariationParts");
                }
                if (obj[lodIdx] == null)
                {
                    Debugging.MyDebug.Error("Soldiers", "No parts for idx " + lodIdx + " " + sModel.ID);
                }
                foreach (SkinnedMeshRenderer r in smr)
                {
                    // Renderers whose names match no part spec are left out entirely.
                    SoldierModel.PartSpec ps = sModel.GetMatchedPartSpec(r.name);
                    if (ps == null)
                    {
                        continue;
                    }
                    CombineInstanceEx combine0 = new CombineInstanceEx();
                    combine0.mesh = r.sharedMesh;
                    combine0.transform = obj[lodIdx].transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                    combine0.partSpec = ps;
                    combine0.prefabIdx = lodIdx;
                    // Bucketing by part type spans all prefabs, so one slot can mix variants from
                    // different prefabs; prefabIdx records which prefab each came from.
                    var list = sortedVariations[(int)ps.Type];
                    if (list == null)
                    {
                        list = new List<CombineInstanceEx>();
                        sortedVariations[(int)ps.Type] = list;
                    }
                    list.Add(combine0);
                }
            }

            List<List<CombineInstanceEx>> result = new List<List<CombineInstanceEx>>();

            // Empty types are dropped, so slots follow ascending Type value, and a slot's position
            // differs from its Type value once a lower type is absent.
            for (int i = 0; i < NumPartTypes; i++)
            {
                if (sortedVariations[i] == null)
                {
                    continue;
                }
                result.Add(sortedVariations[i]);
            }

            return result;
        }

        private static Mesh CombineSoldierMeshes(CombineInstanceEx[] parts, int[][] boneMaps)
        {
            int numParts = parts.Length;
            int numVertices = 0;
            int numTriangles = 0;

            Vector3[][] allVertices = new Vector3[numParts][];
            Vector3[][] allNormals = new Vector3[numParts][];
            Vector4[][] allTangents = new Vector4[numParts][];
            Vector2[][] allUVs = new Vector2[numParts][];
            BoneWeight[][] allBoneWeights = new BoneWeight[numParts][];
            // A single part without tangents drops tangents for the whole combined mesh.
            bool hasTangents = true;

            int[][] allTriangles = new int[numParts][];

            // The first pass gathers each part's streams and totals, so every output array is
            // allocated once at its final size.
            for (int i = 0; i < numParts; i++)
            {
                if (parts[i].mesh == null)
                {
                    continue;
                }
                allVertices[i] = parts[i].mesh.vertices;
                allNormals[i] = parts[i].mesh.normals;
                allTangents[i] = parts[i].mesh.tangents;
                if (allTangents[i] == null || allTangents[i].Length == 0)
                {
                    hasTangents = false;
                }
                allUVs[i] = parts[i].mesh.uv;
                allBoneWeights[i] = parts[i].mesh.boneWeights;
                allTriangles[i] = parts[i].mesh.triangles;
                numTriangles += allTriangles[i].Length;
                numVertices += allVertices[i].Length;
            }

            Vector3[] vertices = new Vector3[numVertices];
            Vector3[] normals = new Vector3[numVertices];
            Vector4[] tangents = null;
            if (hasTangents)
                tangents = new Vector4[numVertices];
            Vector2[] uv = new Vector2[numVertices];
            Vector2[] uv2 = new Vector2[numVertices];
            BoneWeight[] boneWeights = new BoneWeight[numVertices];

            int[] triangles = new int[numTriangles];
            int Voffset = 0;
            int toffset = 0;

            for (int n = 0; n < numParts; n++)
            {
                if (parts[n].mesh == null)
                {
                    continue;
                }
                // mVoffset is where this part's vertices start; its triangle indices are shifted
                // by it below.
                int mVoffset = Voffset;
                // uv2 carries the part's shader info, the same value for every vertex of that
                // part.
                Vector2 shaderPartInfo = parts[n].partSpec.GetShaderPartInfo(parts[n].prefabIdx);
                Vector3[] mVertices = allVertices[n];
                Vector3[] mNormals = allNormals[n];
                Vector4[] mTangents = allTangents[n];
                Vector2[] mUVs = allUVs[n];
                BoneWeight[] mBoneWeights = allBoneWeights[n];
                Matrix4x4 mTransform = parts[n].transform;
                int[] mBoneMap = boneMaps[n];

                for (int i = 0; i < allVertices[n].Length; i++)
                {
                    Vector3 v = mVertices[i];
                    // Positions and normals move into prefab root space; MultiplyVector ignores
                    // translation, as directions require.
                    v = mTransform.MultiplyPoint3x4(v);
                    vertices[Voffset] = v;

                    Vector3 ns = mNormals[i];
                    ns = mTransform.MultiplyVector(ns);
                    normals[Voffset] = ns;

                    if (tangents != null)
                    {
                        Vector4 tg = mTangents[i];
                        // The tangent's xyz is transformed as a direction, and its w, the
                        // bitangent sign, is restored afterwards because the Vector3 conversion
                        // drops it.
                        Vector3 t = mTransform.MultiplyVector(tg);
                        tangents[Voffset] = t;
                        tangents[Voffset].w = tg.w;
                    }
                    uv[Voffset] = mUVs[i];

                    BoneWeight b = mBoneWeights[i];
                    if (b.boneIndex0 >= mBoneMap.Length)
                    {
                        Debugging.MyDebug.Error("Models", "Bone index out of range " + parts[n].mesh.name + " vert " + i);
                    }
                    // Bone indices are rewritten from the part renderer's bone order to the target
                    // skeleton's via the map from CreateBoneMap; weights stay unchanged.
                    b.boneIndex0 = mBoneMap[b.boneIndex0];
                    b.boneIndex1 = mBoneMap[b.boneIndex1];
                    b.boneIndex2 = mBoneMap[b.boneIndex2];
                    b.boneIndex3 = mBoneMap[b.boneIndex3];
                    boneWeights[Voffset] = b;

                    uv2[Voffset] = shaderPartInfo;
                    Voffset++;
                }

                int[] mTriangles = allTriangles[n];
                for (int t = 0; t < mTriangles.Length; t++)
                {
                    // For example, if the first part had 100 vertices, the second part's vertex 0
                    // is referenced as 100.
                    triangles[toffset++] = mTriangles[t] + mVoffset;
                }
            }

            Mesh mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.normals = normals;
            if(tangents != null)
                mesh.tangents = tangents;
            mesh.uv = uv;
            mesh.uv2 = uv2;
            mesh.boneWeights = boneWeights;
            // Vertices are assigned before triangles because Unity checks triangle indices against
            // the current vertex count.
            mesh.triangles = triangles;
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// Creates bone maps for a single variation on a given model. 
        /// </summary>
        /// <param name="bones"></param>
        /// <param name="targetBoneNames"></param>
        /// <returns></returns>
        private static int[] CreateBoneMap(Transform[] bones, string[] targetBoneNames)
        {
            // result[i] is the position of renderer bone i in targetBoneNames: bones [Hips, Spine]
            // against targets [Root, Spine, Hips] give [2, 1].
            int[] result = new int[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string boneName = bones[i].name;
                int targetBone = Array.IndexOf(targetBoneNames, boneName);
                if (targetBone == -1)
                {
                    Debugging.MyDebug.Error("No bone to map to for " + boneName);
                    // An unknown bone is logged and mapped to target 0, so any weight on it moves
                    // to the first target bone.
                    result[i] = 0;
                }
                else
                {
                    result[i] = targetBone;
                }
            }
            return result;
        }

        private static void Print(string s)
        {
            UnityEngine.MonoBehaviour.print(s);
        }

        /// <summary>
        /// This is a mutable per-part record: the mesh, the transform from the part into its prefab
        /// root's space, the matched part spec, and prefabIdx, the index into partPrefabs. A null
        /// mesh stands for a part with no counterpart at a LOD.
        /// </summary>
        private class CombineInstanceEx
        {
            public Mesh mesh;
            public Matrix4x4 transform;
            public SoldierModel.PartSpec partSpec;
            public int prefabIdx;
        }


    }
}
