using System;
using System.Runtime.CompilerServices;

using Matrix4x4 = UnityEngine.Matrix4x4;
using Quaternion = UnityEngine.Quaternion;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// Skeleton that defines a hierarchy of bones, which can then be put into different
	/// Poses.
	/// This class holds the skeleton structure, but also maintains the current status
	/// of the bones in terms of position. 
	/// </summary>
	public class Skeleton
	{
		/// <summary>
		/// FirstFrame and FinalFrame pin playback to one end: FinalFrame starts at the animation's
		/// duration, and FirstFrame lets a restart of the same animation skip the cross-fade.
		/// </summary>
		public enum AnimMode { Once, Loop, FirstFrame, FinalFrame }

		/// <summary>
		/// Bone indices are stored as bytes and 255 marks "no child", so the bone count must stay
		/// below 255.
		/// </summary>
		public const int MaxBones = 254;

		public readonly CoreSkeleton CoreSkeleton;
		public readonly int NumSkinnedBones;

		public readonly byte[] RootBoneIndices;

		// Cached local offsets of each bone, the length of the array dictates number of bones
		public readonly Quaternion[] LocalBoneRotations;
		public readonly Quaternion[] ModelSpaceBoneRotations;
		public readonly Vector3[] LocalBoneTranslations;
		public readonly Vector3[] ModelSpaceBoneTranslations;

		/// <summary>
		/// First-child / next-sibling links: [b,0] is the first child of b and [b,1] is the next
		/// sibling of b; 255 means none.
		/// </summary>
		public readonly byte[,] ChildBoneIndices;

		/// <summary>
		/// Incremented each time the palette is rebuilt, so readers of the shared buffer can tell
		/// whether it has changed; starts at -1 so the first build gives 0.
		/// </summary>
		public int skinningMatrixGeneration = -1;
		/// <summary>
		/// This buffer may be shared by many skeletons, so it only holds this skeleton's pose right
		/// after it was filled.
		/// </summary>
		public Matrix4x4[] skinningPaletteBuffer;

		public OEAnimation RunningAnimation = null;
		public ProceduralAnimationControllerBase ProceduralAnim = null;

        // Static scratch buffer for 'held' transforms when setting up skinning palette
		// To avoid multiple heap allocations
		// Thread-static so that each thread building palettes has its own buffers
		[ThreadStatic]
		private static Matrix4x4[] scratchTransforms;

		/// <summary>
		/// Set together with scratchTransforms on first use in each thread; only the first
		/// NumSkinnedBones entries are cleared per build.
		/// </summary>
		[ThreadStatic]
		private static bool[] scratchMatrixValid;

        // Array of matrices to go from model space into bone's local space 
		// - pre-bone bind pose offset
		// Same indexing as bones
        Matrix4x4[] bindPosMatrices;

		/// <summary>
		/// The previous animation, blended out while crossFade rises from 0 to 1; null when no fade
		/// is running.
		/// </summary>
		OEAnimation fadingAnimation = null;
		/// <summary>
		/// Track maps are indexed by bone and hold a track index, or -1 when the animation has no
		/// track for that bone.
		/// </summary>
		int[] runningAnimBoneRotTrack;
		int[] fadingAnimBoneRotTrack;
		int[] runningAnimBoneTransTrack;
		int[] fadingAnimBoneTransTrack;

		/// <summary>
		/// Blend weight of the running animation: 0 means all fading, 1 means all running.
		/// </summary>
		float crossFade = 1.0f;
		/// <summary>
		/// Fade length in seconds; at 60 fps each frame adds about 0.0167 / 0.33 ≈ 0.05, so a fade
		/// takes about 20 frames.
		/// </summary>
		float crossFadeTime = 0.33f;

		/// <summary>
		/// True once the palette matches the current local pose; every pose change must set it
		/// false again.
		/// </summary>
		bool skinningPaletteCurrent = false;

		/// <summary>
		/// The skeleton that last filled each palette buffer, since one buffer may be shared.
		/// </summary>
		static readonly ConditionalWeakTable<Matrix4x4[], Skeleton> paletteFilledBy = new ConditionalWeakTable<Matrix4x4[], Skeleton>();

		/// <summary>
		/// Guards the animation state against threads that start animations while another updates
		/// them.
		/// </summary>
		object syncObject = new object();

		/// <summary>
		/// Construct a Skeleton using a template a skeleton and the shared skinning palette buffer.
		/// You must ensure that the shared buffer is large enough for all skeletons
		/// </summary>
		public Skeleton(CoreSkeleton templateSkel, Matrix4x4[] paletteBuffer)
		{           
            // The template's bone count fixes the size of every per-bone array below.
            int numBones = templateSkel.Bones.Length;
			// Ensure that we stay in range for index buffers
			MyDebug.Assert(numBones <= MaxBones, "Animation",
				"Too many bones in skeleton " + templateSkel.Name + " Bones " + numBones + " Max " + MaxBones);

			CoreSkeleton = templateSkel;
			skinningPaletteBuffer = paletteBuffer;

			NumSkinnedBones = templateSkel.NumSkinnedBones;

			// create arrays based on numbers in skeleton.
			LocalBoneRotations = new Quaternion[numBones];
			LocalBoneTranslations = new Vector3[numBones];
			ModelSpaceBoneRotations = new Quaternion[numBones];
			ModelSpaceBoneTranslations = new Vector3[numBones];
			ChildBoneIndices = new byte[numBones, 2];
			for (int iBone = 0; iBone < numBones; ++iBone)
			{
				// Start with no links; the loop below fills them in.
				ChildBoneIndices[iBone, 0] = 255;
				ChildBoneIndices[iBone, 1] = 255;
			}

			// arrange bone indexes in hierarchy, populate local offset from
			// base m_Skeleton
			int iRootBone = 0;
			// Assumes the template's NumRootBones equals the number of bones with parent -1; more
			// roots would overrun this array.
			RootBoneIndices = new byte[templateSkel.NumRootBones];
			for (int iBone = 0; iBone < numBones; ++iBone)
			{
				// populate array of original local transforms from the base skeleton
				LocalBoneRotations[iBone] = templateSkel.Bones[iBone].Rotation;
				LocalBoneTranslations[iBone] = templateSkel.Bones[iBone].Offset;
				int parentIdx = templateSkel.Bones[iBone].ParentIndex;
                if (parentIdx == -1)
                {
                    // a root bone; has no parent
                    RootBoneIndices[iRootBone++] = (byte)iBone;
                }
                else
                {
                    // find the parent in the child array & add this as one of its children
                    if (ChildBoneIndices[parentIdx, 0] == 255)
                    {
                        // The first child found becomes the head of the parent's child list.
                        ChildBoneIndices[parentIdx, 0] = (byte)iBone;
                    }
                    else
                    {
                        // Later children are appended at the tail of the sibling chain, so
                        // children keep template order.
                        byte childIdx = ChildBoneIndices[parentIdx, 0];
                        while (ChildBoneIndices[childIdx, 1] != 255)
                        {
                            childIdx = ChildBoneIndices[childIdx, 1];
                        }
                        ChildBoneIndices[childIdx, 1] = (byte)iBone;
                    }
                }
            }

			// Set up model space bone transforms based on the current base local offsets
			SetAllModelSpaceTransforms();

			// Create bind pose matrices
			CreateBindPoseMatrices();

			// Track maps are filled when an animation starts; until then the entries are zero.
			runningAnimBoneRotTrack = new int[numBones];
			fadingAnimBoneRotTrack = new int[numBones];
			runningAnimBoneTransTrack = new int[numBones];
			fadingAnimBoneTransTrack = new int[numBones];

		}

		/// <summary>
		/// Set model space bone transforms for all bones
		/// </summary>
		public void SetAllModelSpaceTransforms()
		{
			// process from root level down using depth-first traversal
			// since a child relies on its parent being processed first
			int rootBoneCount = RootBoneIndices.Length;
            // Each root starts at the model origin with no rotation.
            for (int iRootBone = 0; iRootBone < rootBoneCount; ++iRootBone)
            {
                SetModelSpaceTransformsRecursive(RootBoneIndices[iRootBone], Vector3.zero, Quaternion.identity);
            }
		}

		/// <summary>
		/// Recursively set model space bone transforms from the supplied index down the
		/// bone hierarchy.
		/// </summary>
		void SetModelSpaceTransformsRecursive(int b, Vector3 parentTranslation, Quaternion parentRotation)
		{
			// The parent must be finished before its children, since they read its model-space
			// values.
			SetModelSpaceTransform(b, parentTranslation, parentRotation);

			byte child = ChildBoneIndices[b, 0];
			while (child != 255)
			{
				// Pass down parent MODEL SPACE - not parent local
				SetModelSpaceTransformsRecursive(child, ModelSpaceBoneTranslations[b], ModelSpaceBoneRotations[b]);
				// Move on to the next sibling; 255 ends the chain.
				child = ChildBoneIndices[child, 1];
			}
			
		}

		/// <summary>
		/// Internal method for calculating model space transform from the local
		/// transform and the parent model space transform.
		/// </summary>
		void SetModelSpaceTransform(int b, Vector3 parentTranslation, 
			Quaternion parentRotation)
		{

			// Set local offset of bone	
			Vector3 translation = LocalBoneTranslations[b];
			Quaternion rotation = LocalBoneRotations[b];

			// Model-space translation is the parent rotation applied to the local offset, plus the
			// parent position.
			translation = parentRotation * translation;
			translation += parentTranslation;
			// Rotations combine parent-first, so the parent rotation is on the left.
			rotation = parentRotation * rotation;
			
			ModelSpaceBoneTranslations[b] = translation;
			ModelSpaceBoneRotations[b] = rotation;
		}

		/// <summary>
		/// Start animating this skeleton so the next call to UpdateAndApplyAnimations includes this 
		/// animation.
		/// </summary>
		/// <remarks>This method defaults to setting the animation to loop</remarks>
		public void StartAnimation(CoreAnimation ca)
		{
			// Loop is the default play mode.
			StartAnimation(ca, AnimMode.Loop);
		}

		/// <summary>
		/// Start animating this skeleton and specify how the animation should move through
		/// its keyframes when it reaches the end
		/// </summary>
		public void StartAnimation(CoreAnimation ca, AnimMode mode)
		{
			lock (syncObject)
			{
				// The current animation becomes the one being faded out.
				fadingAnimation = RunningAnimation;
				// A new fade starts at weight 0, fully on the previous animation.
				crossFade = 0.0f;

				skinningPaletteCurrent = false;

				if (fadingAnimation != null)
				{
					// Restarting the same animation only cancels the fade when the old one was
					// pinned to its first frame.
					if (fadingAnimation.CoreAnimation == ca)
					{
						// same animation 
						// - switch straight to first frame if it was a first frame
						if (fadingAnimation.PlayMode == AnimMode.FirstFrame)
						{
							fadingAnimation = null;
						}
					}
					else if ((ca).IsStartPose(fadingAnimation.CoreAnimation))
					{
						// same start pose animation - just use the frame of the 
						// fading animation so we can skip going back to the 
						// same pose again
						fadingAnimation = null;
					}
				}

				// A new playback instance is made each time, so time and state start fresh.
				OEAnimation newOeAnim = new OEAnimation(ca, mode);
				RunningAnimation = newOeAnim;

				if (mode == AnimMode.FinalFrame)
				{
					// FinalFrame animations start at the end time.
					newOeAnim.SetTime(ca.Duration);
				}

				// recalculate mappings
				SwapBoneTrackMaps();
				// After the swap, the old running maps now belong to the fading animation and are
				// reused for it; only the running maps are rebuilt here.
				SetRunningAninBoneTracks();
				// Animations authored for another skeleton need their track targets remapped onto
				// this skeleton's bones.
				if (ca.DefaultSkeletonName != CoreSkeleton.Name)
				{
					RunningAnimation.MapBones(runningAnimBoneRotTrack, runningAnimBoneTransTrack);
				}

				// Without a fade, bones the new animation does not drive would keep the old pose,
				// so they are reset to the template pose.
				if (fadingAnimation == null) // no cross-fade
				{
					// reset local bone transforms
					ResetAllBones();
				}
			}

		}

		/// <summary>
		/// Start manipulating the animation selectively using code
		/// </summary>
		/// <param name="procAnim"></param>
		public void StartProceduralAnimation(ProceduralAnimationControllerBase procAnim)
		{
			lock (syncObject)
			{
				ProceduralAnim = procAnim;
			}
		}

		/// <summary>
		/// Replaces all animation at once: no cross-fade and no procedural overrides.
		/// </summary>
		public void SetSoleAnimation(CoreAnimation ca, AnimMode mode)
		{
			lock (syncObject)
			{
				OEAnimation newOeAnim = new OEAnimation(ca, mode);
				RunningAnimation = newOeAnim;

				ResetAllBones();
				SetRunningAninBoneTracks();
				if (ca.DefaultSkeletonName != CoreSkeleton.Name)
				{
					RunningAnimation.MapBones(runningAnimBoneRotTrack, runningAnimBoneTransTrack);
				}
				fadingAnimation = null;
				// A weight of 1 means no blend is in progress.
				crossFade = 1.0f;
				skinningPaletteCurrent = false;
				ProceduralAnim = null;
			}

		}

		internal void SetTime(float time)
		{
			// Checked outside the lock, so a concurrent start could change RunningAnimation before
			// the lock is taken.
			if (RunningAnimation != null)
			{
				lock (syncObject)
				{
					RunningAnimation.SetTime(time);
					skinningPaletteCurrent = false;
				}
			}
		}

		/// <summary>
		/// Update the animations by the passed in time & apply the animations to
		/// the local bone transforms.
		/// </summary>
		/// <param name="deltaTime"></param>
		public void UpdateAndApplyAnimations(float deltaTime)
		{
			lock (syncObject)
			{
				// With no animation the pose stays as it is.
				if (RunningAnimation == null)
				{
					return;
				}

				// are we doing a cross-fade?
				if (fadingAnimation != null)
				{
					UpdateAndApplyAnimationsBlended(deltaTime);
				}
				else // no ongoing fade
				{
					OEAnimation runningOAnim = RunningAnimation;

					// Once a finished animation has been written to the palette, there is no need
					// to redo the work.
					if (skinningPaletteCurrent && runningOAnim.IsFinished() && ProceduralAnim == null)
					{
						// Nothing to do! This animation is finished and we already
						// set the output matrices so no need to waste time setting them again
						return;
					}

					// Not finished or still updating
					skinningPaletteCurrent = false;

					// Update the currently running animation
					runningOAnim.Update(deltaTime);

					// Each track is sampled with the animation's own time and duration.
					float absTime = runningOAnim.CurrentTime;
					float duration = runningOAnim.Duration;

					// apply tracks from the running animation directly 
					// (there is no fading animation in this case so
					// cross-fading calcs are redundant)

					// Apply transforms directly to local transforms

					int numTracks = runningOAnim.RotationTracks.Length;
					for (int i = 0; i < numTracks; ++i)
					{
						OEAnimation.RotationTrack track = runningOAnim.RotationTracks[i];
						// sanity checking
						byte targetBoneIdx = track.TargetBoneIndex;
						// A byte is never below 0; only the upper bound can reject a track.
						if (targetBoneIdx < 0 || targetBoneIdx >= LocalBoneRotations.Length)
						{
							continue;
						}


						Quaternion trackTrans = track.GetCurrentRotation(absTime, duration);

						LocalBoneRotations[targetBoneIdx] = trackTrans;
					}
					numTracks = runningOAnim.TranslationTracks.Length;
					for (int i = 0; i < numTracks; ++i)
					{
						OEAnimation.TranslationTrack track = runningOAnim.TranslationTracks[i];

						// sanity checking
						byte targetBoneIdx = track.TargetBoneIndex;
						if (targetBoneIdx < 0 || targetBoneIdx >= LocalBoneTranslations.Length)
						{
							continue;
						}

						Vector3 trackTrans = track.GetCurrentTranslation(absTime, duration);

						LocalBoneTranslations[targetBoneIdx] = trackTrans;
					}

					// Procedural overrides run last, so they win over the animation tracks.
					if (ProceduralAnim != null)
					{
						UpdateAndApplyProceduralAnimation(deltaTime);
					}

				}  // end if no fade
			}
		}

		/// <summary>
		/// Fills this skeleton's own palette buffer.
		/// </summary>
		public void SetSkinningMatrices()
		{
			SetSkinningMatrices(skinningPaletteBuffer);
		}

		/// <summary>
		/// Using the pose & skeletal structure, build an entire matrix palette ready
		/// for sending to the hardware skinning operators. This matrix will describe
		/// how to transform each vertex to the current pose when blended with the bone
		///  weights.
		/// </summary>
		/// <remarks>Make sure you supply a sufficiently large array or the 
		/// results will be unpredictable!<br/>This
		/// method only processes the skinned bones.
		/// </remarks>
		/// <param name="skinningPalette">the array to be filled with the
		/// recalculated palette entries for each bone.</param>
		public void SetSkinningMatrices(Matrix4x4[] skinningPalette)
		{
			// Skip the rebuild when the pose has not changed since this skeleton last filled this buffer.
			if (skinningPaletteCurrent && paletteFilledBy.TryGetValue(skinningPalette, out Skeleton filledBy) && filledBy == this)
			{
				// nothing to do
				return;
			}

			// Sized for MaxBones, so one buffer per thread works for every skeleton.
			if (scratchTransforms == null)
			{
				scratchTransforms = new Matrix4x4[MaxBones];
				scratchMatrixValid = new bool[MaxBones];
			}

			Matrix4x4 localHom = Matrix4x4.identity;
			Matrix4x4 parentHom = Matrix4x4.identity;
			Matrix4x4 boneTrans = Matrix4x4.identity;
			// Only the entries used by this skeleton are cleared.
			for (int i = 0; i < NumSkinnedBones; ++i)
			{
				scratchMatrixValid[i] = false;
			}

			for (int i = 0; i < NumSkinnedBones; i++)
			{
				// Generate a scratch bone transform first
				localHom = Matrix4x4.TRS(Vector3.zero, LocalBoneRotations[i], Vector3.one);
				// boneTrans is reused between loop passes; all three translation cells are
				// overwritten each time, and the rest stays identity.
				Vector3 translation = LocalBoneTranslations[i];
				// poke the translation into the matrix inline since it's more efficient
				boneTrans.m03 = translation.x;
				boneTrans.m13 = translation.y;
				boneTrans.m23 = translation.z;
				// Rotate first, then translate: this is the local bone matrix.
				Matrix4x4 boneHom = boneTrans * localHom;

				// The parent matrix is built from cached model-space values, so
				// SetAllModelSpaceTransforms must be called after pose changes for the result to
				// be up to date.
				int parentIdx = CoreSkeleton.Bones[i].ParentIndex;
				if (parentIdx != -1)
				{
					// The parent's model matrix is built once per rebuild and cached for its other
					// children.
					if (scratchMatrixValid[parentIdx])
					{
						// Parent model space times local bone times inverse bind pose.
						skinningPalette[i] = scratchTransforms[parentIdx] * boneHom * bindPosMatrices[i];
					}
					else
					{
						// compute the absolute xform for the parent first
						Matrix4x4 parentRot = Matrix4x4.TRS(
							Vector3.zero, ModelSpaceBoneRotations[parentIdx], Vector3.one);
						Vector3 parentPos = ModelSpaceBoneTranslations[parentIdx];
						parentHom.m03 = parentPos.x;
						parentHom.m13 = parentPos.y;
						parentHom.m23 = parentPos.z;

						// concatenate model spaces
						scratchTransforms[parentIdx] = parentHom * parentRot;
						scratchMatrixValid[parentIdx] = true;
						boneHom = scratchTransforms[parentIdx] * boneHom;
						skinningPalette[i] = boneHom * bindPosMatrices[i];
					}
				}
				else
				{
					// A root bone's local matrix is already in model space.
					skinningPalette[i] = boneHom * bindPosMatrices[i];
				}

			}

			// The generation counter moves on only after the full palette has been written.
			skinningPaletteCurrent = true;
			paletteFilledBy.AddOrUpdate(skinningPalette, this);
			++skinningMatrixGeneration;
		}

		/// <summary>
		/// Rebuilds the palette only if needed, then returns the shared buffer.
		/// </summary>
		public Matrix4x4[] GetSkinningMatrices()
		{
			SetSkinningMatrices(skinningPaletteBuffer);
			return skinningPaletteBuffer;
		}

		/// <summary>
		/// Create the pre-bone bind pose transform matrices
		/// </summary>
		void CreateBindPoseMatrices()
		{
			// Built from the model-space transforms at construction time, so this is the
			// template's rest pose.
			int numBones = CoreSkeleton.Bones.Length;
			bindPosMatrices = new Matrix4x4[numBones];

			for (int i = 0; i < numBones; ++i)
			{
                // invert model space offset to move back into bone-local space
                Vector3 offset = -ModelSpaceBoneTranslations[i];
                // also invert the rotation to unrotate the space
                Quaternion rot = ModelSpaceBoneRotations[i];
                // Negating x, y and z gives the conjugate, which is the inverse rotation for a
                // unit quaternion.
                rot.x = -rot.x;
                rot.y = -rot.y;
                rot.z = -rot.z;
                var rotMat = Matrix4x4.TRS(Vector3.zero, rot, Vector3.one);
                var offsetMat = Matrix4x4.TRS(offset, Quaternion.identity, Vector3.one);
                // The inverse of translate-then-rotate: undo the translation first, then the
                // rotation (the rightmost matrix applies first).
                var totalMatInv = rotMat * offsetMat;

				bindPosMatrices[i] = totalMatInv;

			}

		}

		/// <summary>
		/// Reset all the bones to their initial states, ready for another update
		/// </summary>
		void ResetAllBones()
		{
			// Returns every bone to the template's local rotation and offset.
			for (int i = 0; i < CoreSkeleton.Bones.Length; ++i)
			{
				LocalBoneRotations[i] = CoreSkeleton.Bones[i].Rotation;
				LocalBoneTranslations[i] = CoreSkeleton.Bones[i].Offset;
			}

			skinningPaletteCurrent = false;

		}

		void UpdateAndApplyAnimationsBlended(float deltaTime)
		{
			lock (syncObject)
			{
				skinningPaletteCurrent = false;

				RunningAnimation.Update(deltaTime);
				fadingAnimation.Update(deltaTime);

				// The weight grows with time, not frames, so a fade lasts crossFadeTime seconds
				// whatever the frame rate.
				crossFade += deltaTime / crossFadeTime;
				if (crossFade > 1.0f)
				{
					crossFade = 1.0f; // force exact match to avoid fp precision errors
				}

				// The two animations are sampled at their own times, since they may differ in
				// length and position.
				float runTime = RunningAnimation.CurrentTime;
				float runDur = RunningAnimation.Duration;
				float fadeTime = fadingAnimation.CurrentTime;
				float fadeDur = fadingAnimation.Duration;

				// combine tracks from the running animation with the fading running animation
				// based on the cross-fade weighting

				int numBones = CoreSkeleton.Bones.Length;

				// Rotations first
				for (int iBone = 0; iBone < numBones; ++iBone)
				{
					// get the two rotations and Slerp them together
					int runningTrackIdx = runningAnimBoneRotTrack[iBone];
					// Every bone is blended, including those without tracks, using the template
					// pose for any missing side.
					int fadingTrackIdx = fadingAnimBoneRotTrack[iBone];
					Quaternion runRot;
					if (runningTrackIdx != -1)
					{
						runRot = RunningAnimation.RotationTracks[runningTrackIdx]
							.GetCurrentRotation(runTime, runDur);
					}
					else
					{
						// missing track, use base position
						runRot = CoreSkeleton.Bones[iBone].Rotation;
					}

					Quaternion fadingRot;
					if (fadingTrackIdx != -1)
					{
						fadingRot = fadingAnimation.RotationTracks[fadingTrackIdx]
							.GetCurrentRotation(fadeTime, fadeDur);
					}
					else
					{
						// missing track, use base position
						fadingRot = CoreSkeleton.Bones[iBone].Rotation;
					}

					// Slerp keeps the blended rotation unit-length; at weight 0 it gives the
					// fading pose, at 1 the running pose.
					Quaternion final = Quaternion.Slerp(fadingRot, runRot, crossFade);

					LocalBoneRotations[iBone] = final;
				}
				// And Translations, if any
				for (int iBone = 0; iBone < numBones; ++iBone)
				{
					int runningTrackIdx = runningAnimBoneTransTrack[iBone];
					int fadingTrackIdx = fadingAnimBoneTransTrack[iBone];
					Vector3 runTrans;
					if (runningTrackIdx != -1)
					{
						runTrans = RunningAnimation.TranslationTracks[runningTrackIdx]
							.GetCurrentTranslation(runTime, runDur);
					}
					else
					{
						// missing track, use base position
						runTrans = CoreSkeleton.Bones[iBone].Offset;
					}

					Vector3 fadingTrans;
					if (fadingTrackIdx != -1)
					{
						fadingTrans = fadingAnimation.TranslationTracks[fadingTrackIdx]
							.GetCurrentTranslation(fadeTime, fadeDur);
					}
					else
					{
						// missing track, use base position
						fadingTrans = CoreSkeleton.Bones[iBone].Offset;
					}

					// Linear blend; with crossFade 0.25, the result is 75% fading and 25% running.
					Vector3 final = fadingTrans * (1.0f - crossFade) + runTrans * crossFade;

					LocalBoneTranslations[iBone] = final;
				}

				// The fade ends only on an exact 1, which the clamp above guarantees.
				if (crossFade >= 1.0f)
				{
					// finished fade
					fadingAnimation = null;
				}

				if (ProceduralAnim != null)
				{
					UpdateAndApplyProceduralAnimation(deltaTime);
				}
			}
		}

		/// <summary>
		/// Apply the bone overrides of the procedural animation
		/// </summary>
		/// <param name="deltaTime"></param>
		void UpdateAndApplyProceduralAnimation(float deltaTime)
		{

			// The controller moves first, then its output for this frame is copied over the bones.
			ProceduralAnim.Update(deltaTime);

			// override the local transforms of the bones that the procedural
			// animation drives
			for (int i = 0; i < ProceduralAnim.boneIndices.Length; ++i)
			{
				// boneRotations and boneTranslations are parallel to boneIndices; either may be
				// null to leave that channel alone.
				int boneIdx = ProceduralAnim.boneIndices[i];
				if (ProceduralAnim.boneRotations != null)
				{
					LocalBoneRotations[boneIdx] = ProceduralAnim.boneRotations[i];
				}
				if (ProceduralAnim.boneTranslations != null)
				{
					LocalBoneTranslations[boneIdx] = ProceduralAnim.boneTranslations[i];
				}
			}
		}

		void SetRunningAninBoneTracks()
		{
			lock (syncObject)
			{
				// Clear first, so bones that no track in this animation targets read as -1.
				int numBones = runningAnimBoneRotTrack.Length;
				// this maps bones to tracks for the running anim, based on the bone map
				for (int i = 0; i < runningAnimBoneRotTrack.Length; ++i)
				{
					runningAnimBoneRotTrack[i] = -1;
					runningAnimBoneTransTrack[i] = -1;
				}

				// When the animation was authored for this skeleton, track target indices are
				// already bone indices.
				if (RunningAnimation.CoreAnimation.DefaultSkeletonName == CoreSkeleton.Name)
				{
					// just use track indexes directly
					for (int trackNo = 0; trackNo < RunningAnimation.RotationTracks.Length; 
	                    ++trackNo)
					{
						byte targetBoneIdx = RunningAnimation.RotationTracks[trackNo].TargetBoneIndex;
						if (targetBoneIdx < 0 || targetBoneIdx >= numBones)
						{
							continue;
						}

						runningAnimBoneRotTrack[targetBoneIdx] = trackNo;
					}
					for (int trackNo = 0; trackNo < RunningAnimation.TranslationTracks.Length;
						++trackNo)
					{
						byte targetBoneIdx = RunningAnimation.TranslationTracks[trackNo].TargetBoneIndex;
						if (targetBoneIdx < 0 || targetBoneIdx >= numBones)
						{
							continue;
						}
						runningAnimBoneTransTrack[targetBoneIdx] = trackNo;
					}
				}
				else
				{
					CoreSkeleton sourceSke = CoreSkeleton.GetSkeleton(
						RunningAnimation.CoreAnimation.DefaultSkeletonName);

					// boneMap turns a bone index in the source skeleton into one here; -1 means
					// there is no match.
					int[] boneMap = CoreSkeleton.GetOrCreateBoneMapFromOther(sourceSke);

					for (int trackNo = 0; trackNo < RunningAnimation.RotationTracks.Length; 
	                    ++trackNo)
					{
						int targetBoneIdx = RunningAnimation.RotationTracks[trackNo].TargetBoneIndex;
						// Checked against the length of boneMap, which uses the source skeleton's
						// numbering.
						if (targetBoneIdx < 0 || targetBoneIdx >= boneMap.Length)
						{
							continue;
						}

						targetBoneIdx = boneMap[targetBoneIdx];
						if (targetBoneIdx != -1)
						{
							runningAnimBoneRotTrack[targetBoneIdx] = trackNo;
						}
					}
					for (int trackNo = 0; trackNo < RunningAnimation.TranslationTracks.Length;
						++trackNo)
					{
						int targetBoneIdx = RunningAnimation.TranslationTracks[trackNo].TargetBoneIndex;
						if (targetBoneIdx < 0 || targetBoneIdx >= boneMap.Length)
						{
							continue;
						}

						targetBoneIdx = boneMap[targetBoneIdx];
						if (targetBoneIdx != -1)
						{
							runningAnimBoneTransTrack[targetBoneIdx] = trackNo;
						}
					}
				}
			}
		}

		void SwapBoneTrackMaps()
		{
			lock (syncObject)
			{
				// Swapping the arrays instead of copying them keeps the previous running mapping
				// for the fading animation without any allocation.
				int[] temp = runningAnimBoneRotTrack;
				runningAnimBoneRotTrack = fadingAnimBoneRotTrack;
				fadingAnimBoneRotTrack = temp;

				temp = runningAnimBoneTransTrack;
				runningAnimBoneTransTrack = fadingAnimBoneTransTrack;
				fadingAnimBoneTransTrack = temp;

			}
		}



	}


}
