/*
 * Reference-preservation flags; All is 3, which combines Objects (1) and Arrays (2).
 */
using System;

namespace Newtonsoft.Json
{
	[Flags]
	public enum PreserveReferencesHandling
	{
		None = 0,
		Objects = 1,
		Arrays = 2,
		All = 3
	}
}
