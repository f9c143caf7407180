using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// Code-driven pose overrides laid over a skeleton's animation: after Update, boneRotations and
	/// boneTranslations (either may be null) hold the local transforms of the bones in boneIndices.
	/// </summary>
	public class ProceduralAnimationControllerBase
	{
		public int[] boneIndices = new int[0];
		public Quaternion[] boneRotations;
		public Vector3[] boneTranslations;

		public virtual void Update(float deltaTime)
		{
		}
	}
}
