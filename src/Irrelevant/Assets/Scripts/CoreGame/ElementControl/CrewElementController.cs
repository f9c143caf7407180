using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>A crewman of a ship: he stands at a bone of the ship's model and goes where the ship goes.</summary>
	class CrewElementController : SoldierController
	{
		ElementController parent;
		Vector3 boneOffset;

		public CrewElementController(GameUnit gu, UnitType.Element et, int index) : base(gu, et, index)
		{
		}

		/// <summary>Attaches the crewman at the named bone of the parent's model (its bind pose offset).</summary>
		public void SetParent(ElementController newParent, string boneName)
		{
			parent = newParent;
			boneOffset = Vector3.zero;
			CoreSkeleton sk = newParent.Element.Actors[0].Model.Skeleton;
			int bone = sk != null ? sk.GetBoneIndex(boneName) : -1;
			if (bone != -1)
				boneOffset = sk.Bones[bone].Offset;
		}

		/// <summary>Puts the crewman at his bone on the ship as it stands now, facing with it.</summary>
		public void SetPosition()
		{
			if (parent == null)
				return;
			SetPosition(parent.Pos3 + Quaternion.Euler(0f, parent.Facing, 0f) * boneOffset);
			SetFacing(parent.Facing);
		}
	}
}
