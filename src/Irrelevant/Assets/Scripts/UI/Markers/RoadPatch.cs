/*
 * Builds and shows road meshes for 4x4 blocks of hexes ("patches"). Each patch has a root
 * GameObject and one child. Both draw the same mesh, which has four submeshes, but they use
 * different material sets: close materials on the root and far materials on the child.
 * CreateMeshForPatch gathers the road hexes that are visible to the player, and CreateVertsForHex
 * turns each one into spline and straight strips. It picks the straightest route through the hex,
 * then adds junction squares for side branches and a spur to a settlement gate. ChangeLOD installs
 * or clears the mesh, and DestroyGameObject frees it. Update cross-fades the two material sets by
 * camera height through the global shader float _RoadFade, and the static list of patch objects
 * lets it switch every patch's renderers at once.
 */
using UnityEngine;
using System.Collections.Generic;

using Cydato;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
	class RoadPatch
	{
		/// <summary>
		/// Distance along a gate's outward normal at which the road meets a hex side that faces
		/// into the settlement (see GetEntryPointForDirection).
		/// </summary>
		const float StraightDistanceFromGate = 15f;
		
		/// <summary>
		/// Submesh count. Slot 0 is the plain road, slot 1 the T junction, slot 2 the cross
		/// junction, and slot 3 a copy of slot 1 with _FlipV set to 1. mTris in the mesh builders
		/// is indexed the same way.
		/// </summary>
		private const int NUM_MATERIALS = 4;
		/// <summary>
		/// Camera height above which roads fade to the far set. Update fades back only once the
		/// camera drops below fadeHeight - 40, so heights between 760 and 800 leave the state
		/// alone.
		/// </summary>
		const float fadeHeight = 800.0f;
		/// <summary>
		/// fadeAmount changes by fadeRate * time per Update, so a full fade takes 0.5 of whatever
		/// unit time is given in.
		/// </summary>
		const float fadeRate = 2.0f;
		
		/// <summary>
		/// Every live patch root, added by CreateGameObject and removed by DestroyGameObject;
		/// ToggleAllRenderers walks this list.
		/// </summary>
		static List<GameObject> roadPatchObjects = new List<GameObject>();
		static Material[] roadCloseMaterials;
		static Material[] roadFarMaterials;
		
		/// <summary>
		/// 0 means idle, -1 means fading toward the far set, and +1 means fading back. When idle,
		/// fadeAmount is exactly 0 or 1, because both fade ends assign it exactly.
		/// </summary>
		static int fadeDirection = 0;
		static float fadeAmount = 1f;
		
		/// <summary>
		/// Copies the loaded materials so that later changes, such as _FlipV, affect only these
		/// copies. Close materials use render queue 1980 and far ones 2009. Slot 3 is copied from
		/// slot 1 after slot 1's queue is set, so it inherits that queue. _RoadFade starts at 1.
		/// </summary>
		static RoadPatch()
		{
			roadCloseMaterials = new Material[NUM_MATERIALS];
			
			Material highMat1 = (Material)Resources.Load("Materials/Road_Close_01", typeof(Material));
			Material highMat2 = (Material)Resources.Load("Materials/Road_Close_T_01", typeof(Material));
			Material highMat3 = (Material)Resources.Load("Materials/Road_Close_X_01", typeof(Material));
			
			roadCloseMaterials[0] = new Material(highMat1);
			roadCloseMaterials[0].renderQueue = 1980;
			
			roadCloseMaterials[1] = new Material(highMat2);
			roadCloseMaterials[1].renderQueue = 1980;
			
			roadCloseMaterials[2] = new Material(highMat3);
			roadCloseMaterials[2].renderQueue = 1980;
			
			roadCloseMaterials[3] = new Material(roadCloseMaterials[1]);
			roadCloseMaterials[3].SetFloat("_FlipV", 1f);
			
			roadFarMaterials = new Material[NUM_MATERIALS];
			
			Material farHighMat1 = (Material)Resources.Load("Materials/Road_Far_01", typeof(Material));
			Material farHighMat2 = (Material)Resources.Load("Materials/Road_Far_T_01", typeof(Material));
			Material farHighMat3 = (Material)Resources.Load("Materials/Road_Far_X_01", typeof(Material));
			
			roadFarMaterials[0] = new Material(farHighMat1);
			roadFarMaterials[0].renderQueue = 2009;
			
			roadFarMaterials[1] = new Material(farHighMat2);
			roadFarMaterials[1].renderQueue = 2009;
			
			roadFarMaterials[2] = new Material(farHighMat3);
			roadFarMaterials[2].renderQueue = 2009;
			
			roadFarMaterials[3] = new Material(roadFarMaterials[1]);
			roadFarMaterials[3].SetFloat("_FlipV", 1f);
			
			Shader.SetGlobalFloat("_RoadFade", fadeAmount);
		}
		
		/// <summary>
		/// The root sits at the origin, so mesh vertices are in world coordinates. Both filters
		/// start empty until ChangeLOD supplies a mesh. The far object must remain child 0, because
		/// DestroyGameObject, ChangeLOD and ToggleAllRenderers all reach it through GetChild(0).
		/// </summary>
		public static GameObject CreateGameObject(SPos hex)
		{
			GameObject roadObject = new GameObject("Roads " + hex);
			roadObject.transform.position = Vector3.zero;
			
			MeshRenderer roadRenderer = roadObject.AddComponent<MeshRenderer>();
			roadRenderer.castShadows = false;
			
			MeshFilter roadMeshFilter = roadObject.AddComponent<MeshFilter>();
			
			roadRenderer.sharedMaterials = roadCloseMaterials;
			
			GameObject farRoadObject = new GameObject("Roads Far " + hex);
			farRoadObject.transform.parent = roadObject.transform;
			MeshRenderer farRoadRenderer = farRoadObject.AddComponent<MeshRenderer>();
			farRoadRenderer.castShadows = false;
			farRoadRenderer.receiveShadows = false;
			farRoadRenderer.sharedMaterials = roadFarMaterials;
			
			MeshFilter farRoadMeshFilter = farRoadObject.AddComponent<MeshFilter>();
			
			roadPatchObjects.Add(roadObject);
			
			return roadObject;
		}
		
		/// <summary>
		/// The root and child share one mesh, so it is taken from the root filter and destroyed
		/// once, after both filters are cleared. Removing the root from the list keeps
		/// ToggleAllRenderers from touching the destroyed objects.
		/// </summary>
		public static void DestroyGameObject(GameObject go)
		{
			Transform farRoadObject = go.transform.GetChild(0);
			
			MeshFilter closeFilter = go.GetComponent<MeshFilter>();
			MeshFilter farFilter = farRoadObject.GetComponent<MeshFilter>();
			Mesh sharedMesh = closeFilter.sharedMesh;
			closeFilter.sharedMesh = farFilter.sharedMesh = null;
			
			if(sharedMesh != null)
				Object.Destroy(sharedMesh);
			
			roadPatchObjects.Remove(go);
			
			Object.Destroy(farRoadObject.gameObject);
			Object.Destroy(go);
		}
		
		/// <summary>
		/// The new mesh is assigned to both filters before the old one is destroyed. When
		/// CreateMeshForPatch returns null, meaning the patch has no road, both filters are cleared
		/// and the old mesh is freed.
		/// </summary>
		public static void ChangeLOD(GameObject roadObject, SPos patchPos, int terrainLOD)
		{
			var newMesh = CreateMeshForPatch(patchPos, terrainLOD);
			
			if(newMesh != null)
			{
				Mesh sharedMesh = newMesh.CreateMesh(false);
				MeshFilter roadFilter = roadObject.GetComponent<MeshFilter>();
				Mesh oldMesh = roadFilter.sharedMesh;
				roadFilter.sharedMesh = sharedMesh;
				
				Transform farRoadObject = roadObject.transform.GetChild(0);
				MeshFilter farRoadFilter = farRoadObject.GetComponent<MeshFilter>();
				farRoadFilter.sharedMesh = sharedMesh;
				
				if(oldMesh != null)
					Object.Destroy(oldMesh);
			}
			else
			{
				MeshFilter roadFilter = roadObject.GetComponent<MeshFilter>();
				Mesh oldMesh = roadFilter.sharedMesh;
				roadFilter.sharedMesh = null;
				
				Transform farRoadObject = roadObject.transform.GetChild(0);
				MeshFilter farRoadFilter = farRoadObject.GetComponent<MeshFilter>();
				farRoadFilter.sharedMesh = null;
				
				if(oldMesh != null)
					Object.Destroy(oldMesh);
			}
		}
		
		/// <summary>
		/// Returns null only when the patch holds no road at all. If the patch has roads but none
		/// are explored (and showAll is off), it returns MeshData with no vertices. All hexes
		/// append to one shared vertex list, so the triangle indices in each material list refer to
		/// the whole patch.
		/// </summary>
		public static MapPatchLevel.MeshData CreateMeshForPatch(SPos patchPos, int terrainLOD)
		{
			if(!RoadNetwork.Map.AnyInPatch(patchPos))
				return null;
			
			List<Vector3> mVerts = new List<Vector3>();
			List<Vector2> mUVs = new List<Vector2>();
			
			List<int>[] mTris = new List<int>[NUM_MATERIALS];
			for(int i = 0; i < NUM_MATERIALS; i++)
				mTris[i] = new List<int>();
			
			bool showAll = UIHelper.ShowAll();
			
			// Covers the 16 hexes from patchPos to patchPos + (3,3). UIHelper.ShowAll skips the
			// explored check for the current player.
			for(int yOff = 0; yOff < 4; yOff++)
			{
				for(int xOff = 0; xOff < 4; xOff++)
				{
					SPos nextHex = new SPos(patchPos.X + xOff, patchPos.Y + yOff);
					if(RoadNetwork.Map[nextHex])
					{
						if(showAll || GameController.CurrentPlayer.Knowledge.Explored(nextHex))
							CreateVertsForHex(nextHex, terrainLOD, mVerts, mUVs, mTris);
					}
				}
			}
			
			// Steep triangles are subdivided only at LOD 0, one material list at a time, and empty
			// lists are skipped.
			if(terrainLOD == 0)
			{
				float yOffset = GetYOffsetForLOD(terrainLOD);
				for(int i = 0; i < mTris.Length; i++)
				{
					if(mTris[i].Count > 0)
						LineHelper.DivideSteepTriangle(mVerts, mUVs, mTris[i], yOffset);
				}
			}
			
			// Each normal is the apparent terrain normal at the vertex's x,z position, scaled to a
			// quarter of its length.
			Vector3[] mNormals = new Vector3[mVerts.Count];
			for(int i = 0; i < mVerts.Count; i++)
				mNormals[i] = HeightMapManager.GetApparentNormalAtPoint(mVerts[i].x, mVerts[i].z) * 0.25f;
			
			MapPatchLevel.MeshData data = new MapPatchLevel.MeshData();
			data.vertices = mVerts.ToArray();
			data.uv = mUVs.ToArray();
			data.normals = mNormals;
			// Every one of the four submeshes is set, including empty ones, so the submesh indices
			// always match the four shared materials.
			for(int i = 0; i < NUM_MATERIALS; i++)
				data.SetTriangles(mTris[i].ToArray(), i);
			
			return data;
		}
		
		/// <summary>
		/// Called with elapsed time. Trace: the camera rises to y 900 while fadeAmount is 1, so the
		/// direction becomes -1 and both renderers turn on. With time 0.1, each call subtracts 0.2,
		/// so after about five calls fadeAmount reaches 0. The close renderers then turn off and
		/// only the far ones stay on. Dropping below 760 reverses the process. Camera.main must
		/// exist.
		/// </summary>
		public static void Update(float time)
		{
			if(fadeDirection == 0)
			{
				Camera cam = Camera.main;
				var yPos = cam.transform.position.y;
				// Fading starts only from a settled end value, so an idle state at 0 is not
				// restarted by staying high.
				if(yPos > fadeHeight && fadeAmount == 1f)
				{
					fadeDirection = -1;
					fadeAmount = 1f;
					ToggleAllRenderers(true, true);
				}
				else if(yPos < fadeHeight - 40.0)
				{
					if(fadeAmount == 0f)
					{
						fadeDirection = 1;
						fadeAmount = 0f;
						ToggleAllRenderers(true, true);
					}
				}
			}
			else
			{
				fadeAmount += fadeRate * time * fadeDirection;
				if(fadeAmount <= 0f)
				{
					fadeDirection = 0;
					fadeAmount = 0f;
					ToggleAllRenderers(false, true);
				}
				else if(fadeAmount >= 1f)
				{
					fadeAmount = 1f;
					fadeDirection = 0;
					ToggleAllRenderers(true, false);
				}
				// _RoadFade is pushed only while a fade runs. When idle, the last value (exactly 0
				// or 1) stays in place.
				Shader.SetGlobalFloat("_RoadFade", fadeAmount);
			}
		}
		
		public static void Reset()
		{
			
		}
		
		/// <summary>
		/// Rebuilds the hex's road geometry at LOD 0 into scratch lists. It then marks each vertex
		/// position relative to the square's center, and the four points 1 unit around it, wherever
		/// they fall inside the half-open box ±32 by ±27.712812. Only these points are marked, not
		/// the triangle area between them.
		/// </summary>
		public static void AddToEnvironmentItemMask(EnvironmentItemMask envMask, SPos hex, SPos square)
		{
			if(!RoadNetwork.Map[hex])
				return;
			
			List<Vector3> mVerts = new List<Vector3>();
			List<Vector2> mUVs = new List<Vector2>();
			
			List<int>[] mTris = new List<int>[NUM_MATERIALS];
			for(int i = 0; i < NUM_MATERIALS; i++)
				mTris[i] = new List<int>();
			
			CreateVertsForHex(hex, 0, mVerts, mUVs, mTris);
			
			Vector3 squareCenter = SMap.SquareCenterToWorld(square);
			
			const float halfWidth = 32f;
			const float halfDepth = 27.712812f;
			
			foreach(var pt in mVerts)
			{
				float px = pt.x - squareCenter.x, pz = pt.z - squareCenter.z;
			
				if(px >= -halfWidth && px < halfWidth && pz >= -halfDepth && pz < halfDepth)
					envMask.SetMasked(px, pz);
				
				// The offsets tested after the center are (-1,0), (+1,0), (0,-1) and (0,+1). Each
				// step undoes the previous shift.
				px -= 1f;
				if(px >= -halfWidth && px < halfWidth && pz >= -halfDepth && pz < halfDepth)
					envMask.SetMasked(px, pz);
				
				px += 2f;
				if(px >= -halfWidth && px < halfWidth && pz >= -halfDepth && pz < halfDepth)
					envMask.SetMasked(px, pz);
				
				px -= 1f;
				pz -= 1f;
				if(px >= -halfWidth && px < halfWidth && pz >= -halfDepth && pz < halfDepth)
					envMask.SetMasked(px, pz);
				
				pz += 2f;
				if(px >= -halfWidth && px < halfWidth && pz >= -halfDepth && pz < halfDepth)
					envMask.SetMasked(px, pz);
			}
		}
		
		/// <summary>
		/// state1 applies to each root (close) renderer and state2 to its child (far) renderer.
		/// </summary>
		private static void ToggleAllRenderers(bool state1, bool state2)
		{
			foreach(var go in roadPatchObjects)
			{
				MeshRenderer mesh1Rend = go.GetComponent<MeshRenderer>();
				mesh1Rend.enabled = state1;
				
				Transform child = go.transform.GetChild(0);
				MeshRenderer mesh2Rend = child.GetComponent<MeshRenderer>();
				mesh2Rend.enabled = state2;
			}
		}
		
		/// <summary>
		/// Appends one hex's road to the shared lists. With no neighbouring road it draws a stub
		/// from West to East. With one neighbour it runs from that side straight across to the
		/// opposite side. With two or more it follows FindMostStraightRoute. Routes with three
		/// roads get one junction square. With four or more, CalcNumJunctions gives one or two
		/// squares. The array passed to GetAdjacentRoads is new, so it starts all false.
		/// </summary>
		private static void CreateVertsForHex(SPos hex, int terrainLOD, List<Vector3> mVerts, List<Vector2> mUVs, List<int>[] mTris)
		{
			Vector3 hexCenter = SMap.SquareCenterToWorld(hex);
			float halfWidth = UISettings.Instance.RoadWidth * 0.5f;
			float yOffset = GetYOffsetForLOD(terrainLOD);
			
			bool[] adjacentRoads = new bool[(int)Dir6.LastDir+1];
			var numRoads = GetAdjacentRoads(hex, adjacentRoads);
			
			Dir6 firstEntry = Dir6.None, firstExit = Dir6.None;
			
			if(numRoads == 0)
			{
				firstEntry = Dir6.West;
				firstExit = Dir6.East;
			}
			else if(numRoads == 1)
			{
				firstEntry = FindFirstDirection(adjacentRoads);
				firstExit = SPos.GetOppositeDir(firstEntry);
			}
			else
				FindMostStraightRoute(adjacentRoads, out firstEntry, out firstExit);
			
			int numJunctions;
			
			if(numRoads < 3)
				numJunctions = 0;
			else if(numRoads == 3)
				numJunctions = 1;
			else
				numJunctions = CalcNumJunctions(adjacentRoads, firstEntry, firstExit);
			
			Vector3 firstExitVec;
			Vector3 firstExitPoint = GetEntryPointForDirection(hex, hexCenter, firstExit, out firstExitVec);
			
			Vector3 lastEntryVec;
			Vector3 lastEntryPoint = GetEntryPointForDirection(hex, hexCenter, firstEntry, out lastEntryVec);
			
			// GetEntryPointForDirection returns a vector pointing into the hex. Negating it makes
			// the exit tangent point outward, along the direction of travel.
			firstExitVec = -firstExitVec;
			
			Vector3 lastEntryCrossVec = GetCrossVec(lastEntryVec);
			Vector3 firstExitCrossVec = GetCrossVec(firstExitVec);
			Vector3 nextEntryL = lastEntryPoint + lastEntryCrossVec * halfWidth;
			Vector3 nextExitL = firstExitPoint - firstExitCrossVec * halfWidth;
			Vector3 nextEntryR = lastEntryPoint - lastEntryCrossVec * halfWidth;
			Vector3 nextExitR = firstExitPoint + firstExitCrossVec * halfWidth;
			Vector3 centerLineL = hexCenter + lastEntryCrossVec * halfWidth;
			Vector3 centerLineR = hexCenter - firstExitCrossVec * halfWidth;
			
			// Deterministic per hex, so rebuilding at another LOD reproduces the same wiggle and
			// junction choice. For example, hex (2,3) gives 3*4 = 12, and so does (3,2). The uint
			// is passed by value, so each random helper starts from this same seed.
			uint seed = (uint)((hex.X + 1) * (hex.Y + 1));
			
			// U extent is rounded to whole road-width repeats. Gate hexes get one spline with
			// tangents of length 64, and other hexes get AddRandomWiggleSpline.
			if(numJunctions == 0)
			{
				float totalUExtent = GetUExtent(lastEntryPoint, firstExitPoint, true);
				
				if(Settlement.OuterGates[hex])
				{
					LineHelper.AddSplineSegement(lastEntryPoint, firstExitPoint, lastEntryVec * 64f, firstExitVec * 64f, halfWidth,
									   0f, totalUExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0], true);
				}
				else
				{
					AddRandomWiggleSpline(seed, lastEntryPoint, firstExitPoint, lastEntryVec, firstExitVec, terrainLOD, yOffset, mVerts, mUVs, mTris[0]);
				}
			}
			else
			{
				// Each junction square reaches halfWidth before and after centerPoint along
				// entryInVec, so it is one road width long. nextEntryL and nextEntryR seed the
				// left and right edges that the straight links between squares start from.
				float uExtent = halfWidth;
				
				Vector3 prevCenterL = nextEntryL;
				Vector3 prevCenterR = nextEntryR;
				
				for(int i = 1; i <= numJunctions; i++)
				{
					Vector3 centerPoint;
					Vector3 entryInVec;
					Vector3 centerCrossVec;
					// A single junction sits near the hex center at a randomly chosen low point,
					// aligned with the entry-to-exit chord. With two junctions, squares i = 1 and
					// i = 2 lie at 1/3 and 2/3 along that chord, aligned from the entry toward the
					// hex center.
					if(numJunctions == 1)
					{
						centerPoint = RandomCenteredJunction(seed, hexCenter, lastEntryPoint, firstExitPoint);
						entryInVec = firstExitPoint - lastEntryPoint;
						entryInVec.Normalize();
						centerCrossVec = new Vector3(entryInVec.z, 0f, -entryInVec.x);
					}
					else
					{
						entryInVec = hexCenter - lastEntryPoint;
						entryInVec.Normalize();
						centerCrossVec = lastEntryCrossVec;
						centerPoint = lastEntryPoint + (firstExitPoint - lastEntryPoint) * (i / 3f);
					}
					
					Vector3 nextCenterL = centerPoint - entryInVec * uExtent + centerCrossVec * halfWidth;
					Vector3 nextCenterR = centerPoint - entryInVec * uExtent - centerCrossVec * halfWidth;
					Vector3 nextExitC = centerPoint + entryInVec * uExtent + centerCrossVec * halfWidth;
					Vector3 nextEntryC = centerPoint + entryInVec * uExtent - centerCrossVec * halfWidth;
					
					//spline into center point
					if(i == 1)
					{
						Vector3 splineEndPoint = centerPoint - entryInVec * uExtent;
						
						float centerLineU = GetUExtent(lastEntryPoint, splineEndPoint, true);
						
						LineHelper.AddSplineSegement(lastEntryPoint, splineEndPoint, lastEntryVec * 32f, entryInVec * 32f, halfWidth,
													 0f, centerLineU, terrainLOD, yOffset, mVerts, mUVs, mTris[0], true);
					}
					else
					{
						float segmentU = GetUExtent(prevCenterL, nextCenterL, true);
						
						LineHelper.AddStraightSegement(prevCenterL, nextCenterL, prevCenterR, nextCenterR, 0f, segmentU,
													   terrainLOD, yOffset, mVerts, mUVs, mTris[0], true);
					}
					
					//spline out of center point
					if(i == numJunctions)
					{
						Vector3 splineStartPoint = centerPoint + entryInVec * uExtent;
						
						float centerLineU = GetUExtent(splineStartPoint, firstExitPoint, true);
						
						LineHelper.AddSplineSegement(splineStartPoint, firstExitPoint, entryInVec * 32f, firstExitVec * 32f, halfWidth,
						                             0f, centerLineU, terrainLOD, yOffset, mVerts, mUVs, mTris[0], true);
					}
					
					//CW junction
					Dir6 junctionDir = Dir6.None;
					
					// With one junction, or on the second of two, the search scans up to two steps
					// clockwise from the entry, stopping at the exit. The first of two junctions
					// takes only the branch next to the entry. Clearing the used entry in
					// adjacentRoads keeps the second junction from drawing the same branch again.
					if(numJunctions == 1 || i == 2)
						junctionDir = FindFirstBranchCW(firstEntry, firstExit, adjacentRoads);
					else
					{
						var check = SPos.GetNextCW(firstEntry);
						if(adjacentRoads[(int)check])
							junctionDir = check;
					}
					
					if(junctionDir != Dir6.None)
					{
						adjacentRoads[(int)junctionDir] = false;
						
						Vector3 junctionEntryVec;
						Vector3 junctionEntryPoint = GetEntryPointForDirection(hex, hexCenter, junctionDir, out junctionEntryVec);
						
						// This is the midpoint of the square's -cross side. The spline ends moving
						// along +centerCrossVec, which carries it into the square. The CCW branch
						// below mirrors this on the +cross side.
						Vector3 junctionMidPoint = (nextCenterR + nextEntryC) / 2f;
						
						float junctionUV = GetUExtent(junctionEntryPoint, junctionMidPoint, false);
						
						LineHelper.AddSplineSegement(junctionEntryPoint, junctionMidPoint, junctionEntryVec * 32f, centerCrossVec * 32f,
						                             halfWidth, 0f, junctionUV, terrainLOD, yOffset, mVerts, mUVs, mTris[0], true);
					}
					
					//CCW junction
					Dir6 ccwJunctionDir = Dir6.None;
					
					if(numJunctions == 1 || i == 2)
						ccwJunctionDir = FindFirstBranchCCW(firstEntry, firstExit, adjacentRoads);
					else
					{
						var check = SPos.GetNextCCW(firstEntry);
						if(adjacentRoads[(int)check])
							ccwJunctionDir = check;
					}
					
					if(ccwJunctionDir != Dir6.None)
					{
						adjacentRoads[(int)ccwJunctionDir] = false;
						
						Vector3 junctionEntryVec;
						Vector3 junctionEntryPoint = GetEntryPointForDirection(hex, hexCenter, ccwJunctionDir, out junctionEntryVec);
						
						Vector3 junctionMidPoint = (nextCenterL + nextExitC) / 2f;
						
						float junctionUV = GetUExtent(junctionEntryPoint, junctionMidPoint, false);
						
						LineHelper.AddSplineSegement(junctionEntryPoint, junctionMidPoint, junctionEntryVec * 32f, -centerCrossVec * 32f,
						                             halfWidth, 0f, junctionUV, terrainLOD, yOffset, mVerts, mUVs, mTris[0], true);
					}
					
					// Branches on both sides select the cross material (2), and a CW branch alone
					// selects the T (1). A CCW branch alone, or no branch, selects the flipped T
					// (3).
					int cMat;
				
					if(ccwJunctionDir != Dir6.None && junctionDir != Dir6.None)
						cMat = 2;
					else if(junctionDir == Dir6.None)
						cMat = 3;
					else
						cMat = 1;
					
					// U runs from 1 to 0 over the square, so the junction texture maps once across
					// it.
					LineHelper.AddStraightSegement(nextCenterL, nextExitC, nextCenterR, nextEntryC, 1f, 0f, terrainLOD, yOffset, mVerts, mUVs, mTris[cMat], true);
					
					// The next straight link starts from this square's exit side.
					prevCenterL = nextExitC;
					prevCenterR = nextEntryC;
				}
			}
			
			// For an outer gate, adds a spline from the gate position to the side facing the
			// inside hex. There, GetEntryPointForDirection gives the gate point plus 15 along the
			// normal when that neighbour is in Settlement.Map. Both tangents use the gate normal.
			if(Settlement.OuterGates[hex])
			{
				Settlement controlSett = ControlMap.ControllingSettlement(hex);
				SPos insideHex = controlSett.GetInsideGateHex(hex);
				Dir6 toSettlement = hex.GetDirection(insideHex);
				if(toSettlement != Dir6.None)
				{
					Vector3 gateWorldPos = controlSett.GetGateWorldPos(hex);
					Vector3 gateNormal = controlSett.GetGateWorldNormal(hex);
					Vector3 entryVec;
					Vector3 entryPoint = GetEntryPointForDirection(hex, hexCenter, toSettlement, out entryVec);
					
					entryVec = gateNormal;
					
					float uExtent = GetUExtent(gateWorldPos, entryPoint, true);
					
					LineHelper.AddSplineSegement(gateWorldPos, entryPoint, gateNormal * 32f, entryVec * 32f, halfWidth,
					                             0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0], true);
				}
			}
			
			// On High, VeryHigh or Terrace terrain at LOD 0, the triangles are split to follow the
			// ground. Each call receives the full shared lists, which include the hexes added
			// earlier in the patch.
			if(terrainLOD == 0)
			{
				TerrainType.ResHint hint = SMap.Current.GetTerrain(hex).ResolutionHint;
				if(hint == TerrainType.ResHint.High || hint == TerrainType.ResHint.VeryHigh || hint == TerrainType.ResHint.Terrace)
				{
					for(int i = 0; i < mTris.Length; i++)
						LineHelper.SplitMeshToFollowTerrain(hex, terrainLOD, mVerts, mUVs, mTris[i], yOffset);
				}
			}
		}
		
		/// <summary>
		/// Gives 0.5 at LOD 0, 0.4 at LOD 1 and 1.0 at any other LOD. The value is passed to every
		/// LineHelper call.
		/// </summary>
		private static float GetYOffsetForLOD(int terrainLOD)
		{
			return terrainLOD == 0 ? 0.5f : terrainLOD == 1 ? 0.4f : 1.0f;
		}
		
		/// <summary>
		/// Returns how many times the texture repeats: the length divided by RoadWidth, rounded to
		/// a whole number. Curved pieces are counted 30% longer. Example with RoadWidth 10: a
		/// straight length of 50 gives 5, and a curved length of 40 gives 52/10 = 5.2, which rounds
		/// to 5. Lengths under half a road width give 0.
		/// </summary>
		private static float GetUExtent(Vector3 start, Vector3 end, bool straight)
		{
			float mag = (end - start).magnitude;
			if(!straight)
				mag += mag * 0.3f;
			float uVal = mag / UISettings.Instance.RoadWidth;
			uVal = Mathf.Round(uVal);
			return uVal;
		}
		
		/// <summary>
		/// Rotates the XZ direction a quarter turn and drops y. For example, (0,0,1) becomes
		/// (1,0,0).
		/// </summary>
		private static Vector3 GetCrossVec(Vector3 dirVec)
		{
			return new Vector3(dirVec.z, 0f, -dirVec.x);
		}
		
		/// <summary>
		/// Returns where the road crosses the side in direction dir, with dirVec pointing into the
		/// hex. The exception is a gate hex whose neighbour in that direction is in the settlement.
		/// There the point is moved out from the gate along its normal, and dirVec becomes the
		/// normal.
		/// </summary>
		private static Vector3 GetEntryPointForDirection(SPos hex, Vector3 center, Dir6 dir, out Vector3 dirVec)
		{
			if(Settlement.OuterGates[hex] && Settlement.Map[hex.GetAdjacent(dir)])
			{
				Settlement controllingSettlement = ControlMap.ControllingSettlement(hex);
				Vector3 worldPos = controllingSettlement.GetGateWorldPos(hex);
				Vector3 normal = controllingSettlement.GetGateWorldNormal(hex);
				Vector3 point = worldPos + normal * StraightDistanceFromGate;
				dirVec = normal;
				return point;
			}
			
			dirVec = -HexHelper.GetDirection3(dir);
			
			return HexHelper.GetEdgeCenter(center, dir);
		}
		
		/// <summary>
		/// Tries five candidates and keeps the one with the lowest true terrain height. The first
		/// draw picks a half. Under 0.5, the candidate lies toward the entry at t = side*0.66, so a
		/// draw of 0.25 gives t = 0.165. Otherwise it lies toward the exit at t = (side-0.5)*0.66.
		/// The second draw shifts the candidate sideways by up to 30% of the entry-to-exit
		/// distance.
		/// </summary>
		private static Vector3 RandomCenteredJunction(uint seed, Vector3 center, Vector3 entryPoint, Vector3 exitPoint)
		{
			Vector3 testPoint;
			Vector3 bestPoint = Vector3.zero;
			float bestHeight = float.MaxValue;
			
			for(int i = 0; i < 5; i++)
			{
				float side = FastRandom.NextFloat(ref seed);
				if(side < 0.5)
				{
					float t = side * 0.66f;
					testPoint = center + t * (entryPoint - center);
				}
				else
				{
					float t = (side - 0.5f) * 0.66f;
					testPoint = center + t * (exitPoint - center);
				}
				
				Vector3 routeVec = exitPoint - entryPoint;
				routeVec.Normalize();
				Vector3 routeCross = new Vector3(-routeVec.z, 0f, routeVec.x);
				
				float varAmount = (exitPoint - entryPoint).magnitude * 0.3f;
				float offset = FastRandom.NextFloat(ref seed);
				float xVar = (2f * offset * varAmount) - varAmount;
				
				testPoint += xVar * routeCross;
				
				float terrainHeight = HeightMapManager.GetTrueHeightAtPoint(testPoint.x, testPoint.z);
				
				if(terrainHeight < bestHeight)
				{
					bestHeight = terrainHeight;
					bestPoint = testPoint;
				}
			}
			
			return bestPoint;
		}
		
		/// <summary>
		/// Tries three candidate middle points, keeps the one on the lowest terrain, and joins
		/// start to candidate to end with two splines. The middle tangent is the average of
		/// startDir and endDir. If the two directions differ by under 0.1, as with a West-to-East
		/// pass, the candidate lies at 0.33 + tVal/3 along the chord (tVal 0.3 gives 0.43), shifted
		/// sideways by up to 10% of the chord.
		/// </summary>
		private static void AddRandomWiggleSpline(uint seed, Vector3 startPoint, Vector3 endPoint,
		                                          Vector3 startDir, Vector3 endDir, int terrainLOD, float yOffset,
		                                          List<Vector3> mVerts, List<Vector2> mUVs, List<int> mTris)
		{
			float halfWidth = UISettings.Instance.RoadWidth * 0.5f;
			
			Vector3 iPoint = Vector3.zero;
			Vector3 iEntryVec = Vector3.zero;
			float bestHeight = float.MaxValue;
			
			for(int i = 0; i < 3; i++)
			{
				float tVal = FastRandom.NextFloat(ref seed);
				float xPos = 0.33f + (tVal / 3f);
				Vector3 testPoint = startPoint + (xPos * (endPoint - startPoint));
				
				Vector3 routeVec = (startDir + endDir) / 2f;
				routeVec.Normalize();
				Vector3 routeCross = new Vector3(-routeVec.z, 0f, routeVec.x);
				
				Vector3 tPoint;
				
				float varAmount = (endPoint - startPoint).magnitude * 0.1f;
				if((startDir - endDir).magnitude < 0.1f)
				{
					float offset = FastRandom.NextFloat(ref seed);
					float xVar = (2f * offset * varAmount) - varAmount;
					
					tPoint = testPoint + xVar * routeCross;
				}
				else
				{
					// For a bend, the candidate starts halfway between the chord midpoint and the
					// intersection point from Misc.GetLineIntersection. It is then pulled toward
					// the start or the end by up to a third of the distance.
					Vector2 intP;
					bool intersects = Misc.GetLineIntersection(new Vector2(startPoint.x, startPoint.z), new Vector2(endPoint.x, endPoint.z),
					                                           new Vector2(startDir.x, startDir.z), new Vector2(endDir.x, endDir.z), out intP);
					
					Vector3 intersection = new Vector3(intP.x, 0f, intP.y);
					testPoint = ((endPoint + startPoint) * 0.5f + intersection) * 0.5f;
					
					if(tVal < 0.5)
						testPoint += tVal * 0.33f * (startPoint - testPoint);
					else
						testPoint += (tVal - 0.5f) * 0.33f * (endPoint - testPoint);
					
					float offset = FastRandom.NextFloat(ref seed);
					float xVar = (2f * offset * varAmount) - varAmount;
					
					tPoint = testPoint + xVar * routeCross;
				}
				
				float terrainHeight = HeightMapManager.GetTrueHeightAtPoint(tPoint.x, tPoint.z);
				
				if(terrainHeight < bestHeight)
				{
					bestHeight = terrainHeight;
					iPoint = tPoint;
					iEntryVec = routeVec;
				}
			}
			
			// End tangents have length 32 and the middle tangent 24.
			const float InVecMult = 32f, OutVecMult = 24f;
			
			float uExtentA = GetUExtent(startPoint, iPoint, true);
			LineHelper.AddSplineSegement(startPoint, iPoint, startDir * InVecMult, iEntryVec * OutVecMult, halfWidth,
			                             0f, uExtentA, terrainLOD, yOffset, mVerts, mUVs, mTris, true);
			
			float uExtentB = GetUExtent(iPoint, endPoint, true);
			LineHelper.AddSplineSegement(iPoint, endPoint, iEntryVec * OutVecMult, endDir * InVecMult, halfWidth,
			                             0f, uExtentB, terrainLOD, yOffset, mVerts, mUVs, mTris, true);
		}
		
		/// <summary>
		/// Looks at most two steps clockwise from entryDir. It returns None once it reaches
		/// exitDir, so only branches on the clockwise side of the route count. FindFirstBranchCCW
		/// mirrors this counter-clockwise.
		/// </summary>
		private static Dir6 FindFirstBranchCW(Dir6 entryDir, Dir6 exitDir, bool[] adjacentRoads)
		{
			var check = SPos.GetNextCW(entryDir);
			if(check == exitDir)
				return Dir6.None;
			else if(adjacentRoads[(int)check])
				return check;
			
			check = SPos.GetNextCW(check);
			if(check == exitDir)
				return Dir6.None;
			else if(adjacentRoads[(int)check])
				return check;
			
			return Dir6.None;
		}
		
		private static Dir6 FindFirstBranchCCW(Dir6 entryDir, Dir6 exitDir, bool[] adjacentRoads)
		{
			var check = SPos.GetNextCCW(entryDir);
			if(check == exitDir)
				return Dir6.None;
			else if(adjacentRoads[(int)check])
				return check;
			
			check = SPos.GetNextCCW(check);
			if(check == exitDir)
				return Dir6.None;
			else if(adjacentRoads[(int)check])
				return check;
			
			return Dir6.None;
		}
		
		/// <summary>
		/// Counts the branches strictly between entry and exit on each side, at most two per side.
		/// Two clockwise branches return 2 at once. Otherwise it returns the larger side's count,
		/// so one clockwise and two counter-clockwise branches give 2.
		/// </summary>
		private static int CalcNumJunctions(bool[] adjacentRoads, Dir6 firstEntry, Dir6 firstExit)
		{
			int clockwiseBranches = 0;
			int anticlockwiseBranches = 0;
			
			var check = SPos.GetNextCW(firstEntry);
			if(check != firstExit)
			{
				if(adjacentRoads[(int)check])
					clockwiseBranches++;
				
				check = SPos.GetNextCW(check);
				if(check != firstExit && adjacentRoads[(int)check])
					clockwiseBranches++;
			}
			
			if(clockwiseBranches == 2)
				return 2;
			
			check = SPos.GetNextCCW(firstEntry);
			if(check != firstExit)
			{
				if(adjacentRoads[(int)check])
					anticlockwiseBranches++;
				
				check = SPos.GetNextCCW(check);
				if(check != firstExit && adjacentRoads[(int)check])
					anticlockwiseBranches++;
			}
			
			return System.Math.Max(clockwiseBranches, anticlockwiseBranches);
		}
		
		/// <summary>
		/// Tries three opposite pairs in a fixed order. Next it takes a road together with the road
		/// one step either side of that road's opposite. Next it takes two neighbouring roads. If
		/// only one road is set, entryDir is that road and exitDir is None.
		/// </summary>
		private static void FindMostStraightRoute(bool[] adjacentRoads, out Dir6 entryDir, out Dir6 exitDir)
		{
			if(adjacentRoads[(int)Dir6.NorthWest] && adjacentRoads[(int)Dir6.SouthEast])
			{
				entryDir = Dir6.FirstDir; exitDir = Dir6.SouthEast;
				return;
			}
			else if(adjacentRoads[(int)Dir6.NorthEast] && adjacentRoads[(int)Dir6.SouthWest])
			{
				entryDir = Dir6.NorthEast; exitDir = Dir6.SouthWest;
				return;
			}
			else if(adjacentRoads[(int)Dir6.East] && adjacentRoads[(int)Dir6.West])
			{
				entryDir = Dir6.East; exitDir = Dir6.West;
				return;
			}
			
			for(var i = Dir6.FirstDir; i <= Dir6.LastDir; i++)
			{
				if(adjacentRoads[(int)i])
				{
					var oppDir = SPos.GetOppositeDir(i);
					
					var checkClockwise = SPos.GetNextCW(oppDir);
					if(adjacentRoads[(int)checkClockwise])
					{
						entryDir = i;
						exitDir = checkClockwise;
						return;
					}
					
					var checkAnticlockwise = SPos.GetNextCCW(oppDir);
					if(adjacentRoads[(int)checkAnticlockwise])
					{
						entryDir = i;
						exitDir = checkAnticlockwise;
						return;
					}
				}
			}
			
			for(var i = Dir6.FirstDir; i <= Dir6.LastDir; i++)
			{
				if(adjacentRoads[(int)i])
				{
					var checkClockwise = SPos.GetNextCW(i);
					if(adjacentRoads[(int)checkClockwise])
					{
						entryDir = i;
						exitDir = checkClockwise;
						return;
					}
					
					var checkAnticlockwise = SPos.GetNextCCW(i);
					if(adjacentRoads[(int)checkAnticlockwise])
					{
						entryDir = i;
						exitDir = checkAnticlockwise;
						return;
					}
				}
			}
			
			entryDir = FindFirstDirection(adjacentRoads);
			exitDir = Dir6.None;
		}
		
		/// <summary>
		/// Returns the lowest-indexed direction with a road, or None if there is none.
		/// </summary>
		private static Dir6 FindFirstDirection(bool[] adjacentRoads)
		{
			for(var i = Dir6.FirstDir; i <= Dir6.LastDir; i++)
			{
				if(adjacentRoads[(int)i])
					return i;
			}
			return Dir6.None;
		}
		
		/// <summary>
		/// Marks each on-map neighbour that has a road. For an outer gate, it also marks the
		/// direction toward the settlement's inside gate hex, counting it only if it was not
		/// already marked. An inside hex with X of -1 is logged as an error and adds nothing.
		/// </summary>
		private static int GetAdjacentRoads(SPos hex, bool[] adjacentRoads)
		{
			int numRoads = 0;
			
			for(var i = Dir6.FirstDir; i <= Dir6.LastDir; i++)
			{
				var adjHex = hex.GetAdjacent(i);
				if(SMap.Current.OnMap(adjHex) && RoadNetwork.Map[adjHex])
				{
					adjacentRoads[(int)i] = true;
					numRoads++;
				}
			}
			
			if(Settlement.OuterGates[hex])
			{
				var controlSett = ControlMap.ControllingSettlement(hex);
				MyDebug.Assert(controlSett != null, "No settlement controlling outer gate " + hex);
				
				var insideHex = controlSett.GetInsideGateHex(hex);
				if(insideHex.X == -1)
					MyDebug.Error("Settlements", "No inside gate found for outer gate " + hex);
				else
				{
					var insideDir = hex.GetDirection(insideHex);
					
					if(!adjacentRoads[(int)insideDir])
						numRoads++;
					adjacentRoads[(int)insideDir] = true;
				}
			}
			
			return numRoads;
		}
	}
}
