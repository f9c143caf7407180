/*
 * Flags for attack directions, each a single bit, so any mix of Left, Center and Right fits in 0
 * to 7.
 */
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
	[Flags]
	public enum AttackDirs
	{
		None = 0,
		Left = 1,
		Center = 2,
		Right = 4
	}
}
