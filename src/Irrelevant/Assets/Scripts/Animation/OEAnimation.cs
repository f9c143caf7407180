using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// One playing instance of a CoreAnimation: the play mode and the current time. The tracks are
	/// the core animation's, or copies aimed at another skeleton's bones after MapBones.
	/// </summary>
	public class OEAnimation
	{
		public readonly CoreAnimation CoreAnimation;
		public readonly Skeleton.AnimMode PlayMode;
		public RotationTrack[] RotationTracks;
		public TranslationTrack[] TranslationTracks;
		public float CurrentTime { get; private set; }

		public OEAnimation(CoreAnimation ca, Skeleton.AnimMode mode)
		{
			CoreAnimation = ca;
			PlayMode = mode;
			RotationTracks = ca.RotationTracks;
			TranslationTracks = ca.TranslationTracks;
		}

		public float Duration
		{
			get { return CoreAnimation.Duration; }
		}

		public void SetTime(float time)
		{
			CurrentTime = time;
		}

		/// <summary>Loops wrap round, Once stops at the end, FirstFrame and FinalFrame stay where they are.</summary>
		public void Update(float deltaTime)
		{
			switch (PlayMode)
			{
				case Skeleton.AnimMode.Loop:
					CurrentTime = Duration > 0f ? (CurrentTime + deltaTime) % Duration : 0f;
					break;
				case Skeleton.AnimMode.Once:
					CurrentTime = System.Math.Min(CurrentTime + deltaTime, Duration);
					break;
			}
		}

		public bool IsFinished()
		{
			switch (PlayMode)
			{
				case Skeleton.AnimMode.Loop:
					return false;
				case Skeleton.AnimMode.Once:
					return CurrentTime >= Duration;
				default:
					return true;
			}
		}

		/// <summary>
		/// Aims the tracks at the bones of the playing skeleton: boneRotTracks[b] and
		/// boneTransTracks[b] give the track that drives bone b, or -1. Unmapped tracks get 255.
		/// </summary>
		public void MapBones(int[] boneRotTracks, int[] boneTransTracks)
		{
			RotationTrack[] rot = new RotationTrack[RotationTracks.Length];
			for (int i = 0; i < rot.Length; i++)
				rot[i] = new RotationTrack(255, RotationTracks[i]);
			TranslationTrack[] trans = new TranslationTrack[TranslationTracks.Length];
			for (int i = 0; i < trans.Length; i++)
				trans[i] = new TranslationTrack(255, TranslationTracks[i]);
			for (int b = 0; b < boneRotTracks.Length; b++)
			{
				if (boneRotTracks[b] != -1)
					rot[boneRotTracks[b]] = new RotationTrack((byte)b, RotationTracks[boneRotTracks[b]]);
				if (boneTransTracks[b] != -1)
					trans[boneTransTracks[b]] = new TranslationTrack((byte)b, TranslationTracks[boneTransTracks[b]]);
			}
			RotationTracks = rot;
			TranslationTracks = trans;
		}

		/// <summary>Finds the key before time and how far it is towards the next one.</summary>
		static int FindKey(float[] times, float time, out float t)
		{
			t = 0f;
			if (times.Length < 2 || time <= times[0])
				return 0;
			for (int i = 1; i < times.Length; i++)
			{
				if (time < times[i])
				{
					t = (time - times[i - 1]) / (times[i] - times[i - 1]);
					return i - 1;
				}
			}
			return times.Length - 1;
		}

		/// <summary>Keyed bone rotations (Euler degrees x,y,z per key), interpolated by slerp.</summary>
		public class RotationTrack
		{
			public readonly byte TargetBoneIndex;
			readonly float[] times;
			readonly Quaternion[] keys;

			public RotationTrack(byte bone, float[] keyTimes, float[] eulerValues)
			{
				TargetBoneIndex = bone;
				times = keyTimes;
				keys = new Quaternion[keyTimes.Length];
				for (int i = 0; i < keys.Length; i++)
					keys[i] = Quaternion.Euler(eulerValues[i * 3], eulerValues[i * 3 + 1], eulerValues[i * 3 + 2]);
			}

			public RotationTrack(byte bone, RotationTrack source)
			{
				TargetBoneIndex = bone;
				times = source.times;
				keys = source.keys;
			}

			public Quaternion GetCurrentRotation(float time, float duration)
			{
				float t;
				int k = FindKey(times, System.Math.Min(time, duration), out t);
				if (k + 1 >= keys.Length)
					return keys[k];
				return Quaternion.Slerp(keys[k], keys[k + 1], t);
			}
		}

		/// <summary>Keyed bone offsets (x,y,z per key), interpolated linearly.</summary>
		public class TranslationTrack
		{
			public readonly byte TargetBoneIndex;
			readonly float[] times;
			readonly Vector3[] keys;

			public TranslationTrack(byte bone, float[] keyTimes, float[] values)
			{
				TargetBoneIndex = bone;
				times = keyTimes;
				keys = new Vector3[keyTimes.Length];
				for (int i = 0; i < keys.Length; i++)
					keys[i] = new Vector3(values[i * 3], values[i * 3 + 1], values[i * 3 + 2]);
			}

			public TranslationTrack(byte bone, TranslationTrack source)
			{
				TargetBoneIndex = bone;
				times = source.times;
				keys = source.keys;
			}

			public Vector3 GetCurrentTranslation(float time, float duration)
			{
				float t;
				int k = FindKey(times, System.Math.Min(time, duration), out t);
				if (k + 1 >= keys.Length)
					return keys[k];
				return Vector3.Lerp(keys[k], keys[k + 1], t);
			}
		}
	}
}
