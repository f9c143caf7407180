/*
 * Flags for the four sides, each a single bit; All is 15, which is Front, Left, Rear and Right
 * combined.
 */
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
	[Flags]
	public enum DirBits
	{
		None = 0,
		Front = 1,
		Left = 2,
		Rear = 4,
		Right = 8,
		All = 15
	}
}
