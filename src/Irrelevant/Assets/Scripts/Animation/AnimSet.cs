using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Animation
{
	/// <summary>
	/// The animations a soldier model plays for each action. An action may have several
	/// variations (AnimationChoices); Animations holds the first of them.
	/// </summary>
	public class AnimSet
	{
		public enum AnimAction
		{
			Idle, Walk, Jog, Run, Charge, WalkShielded, Shuffle, StepBack, Guard,
			AttackLeft, AttackCenter, AttackRight, ChopLeft, ChopCenter, ChopRight,
			BlockHigh, BlockLow, KnockBack, DieBack, DieForward, DieLeft, DieRight,
			Fire, Reload, ReloadLoop, ReloadEnd, WaitReload, ReloadStepThree, RowForwards,
			Num
		}

		/// <summary>The few poses that a soldier drawn as a sprite can show.</summary>
		public enum SpriteAnim { AtEase, Ready, Walk, Run, Num }

		static readonly Dictionary<string, AnimSet> sets = new Dictionary<string, AnimSet>();

		public readonly string ID;
		readonly string facialAnimsSetID;
		public readonly CoreAnimation[] Animations = new CoreAnimation[(int)AnimAction.Num];
		/// <summary>Per action the variations to choose from, or null when the action has at most one.</summary>
		public readonly List<CoreAnimation>[] AnimationChoices = new List<CoreAnimation>[(int)AnimAction.Num];

		AnimSet(IXMLNode node)
		{
			ID = node.GetAttributeValue("ID");
			facialAnimsSetID = node.GetAttributeValue("FacialAnims");
			List<CoreAnimation>[] all = new List<CoreAnimation>[(int)AnimAction.Num];
			foreach (IXMLNode child in node.Children)
			{
				if (child.value != "Anim")
					continue;
				AnimAction ac = (AnimAction)Enum.Parse(typeof(AnimAction), child.GetAttributeValue("Action"));
				string animName = child.GetAttributeValue("Animation");
				CoreAnimation ca = AnimationManager.GetAnimation(animName);
				if (ca == null)
				{
					XmlErrorHelper.UnknownReference(animName, "Animation", "AnimSet " + ID);
					continue;
				}
				if (all[(int)ac] == null)
					all[(int)ac] = new List<CoreAnimation>();
				all[(int)ac].Add(ca);
			}
			for (int i = 0; i < all.Length; i++)
			{
				if (all[i] == null)
					continue;
				Animations[i] = all[i][0];
				if (all[i].Count > 1)
					AnimationChoices[i] = all[i];
			}
		}

		public CoreAnimation IdlePose
		{
			get { return Animations[(int)AnimAction.Idle]; }
		}

		public bool CanDo(AnimAction action)
		{
			return Animations[(int)action] != null;
		}

		/// <summary>Reads Resources/XML/AnimSets; needs the animations of AnimationManager.ReadData.</summary>
		public static void LoadData()
		{
			sets.Clear();
			XmlHelper.ReadXmlResource("XML/AnimSets", node =>
			{
				if (node.value != "AnimSet")
					return false;
				AnimSet set = new AnimSet(node);
				sets[set.ID] = set;
				return true;
			});
		}

		/// <summary>Null when there is no set of that name.</summary>
		public static AnimSet GetSet(string id)
		{
			AnimSet set;
			sets.TryGetValue(id ?? "", out set);
			return set;
		}

		/// <summary>The version of the set with facial animations, or null when it has none.</summary>
		public static AnimSet GetSetWithFacialAnims(string id)
		{
			AnimSet set = GetSet(id);
			return set != null && set.facialAnimsSetID != null ? GetSet(set.facialAnimsSetID) : null;
		}

		public static SpriteAnim GetDefaultSpriteAnimForAction(AnimAction action)
		{
			switch (action)
			{
				case AnimAction.Idle:
					return SpriteAnim.AtEase;
				case AnimAction.Walk:
				case AnimAction.WalkShielded:
				case AnimAction.Shuffle:
				case AnimAction.StepBack:
					return SpriteAnim.Walk;
				case AnimAction.Jog:
				case AnimAction.Run:
				case AnimAction.Charge:
					return SpriteAnim.Run;
				default:
					return SpriteAnim.Ready;
			}
		}
	}
}
