using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// One bone of a template skeleton: its parent and its local offset and rotation in the bind pose.
	/// </summary>
	public class CoreBone
	{
		public string Name;
		public int ParentIndex = -1;
		public Vector3 Offset;
		public Quaternion Rotation = Quaternion.identity;
	}
}
