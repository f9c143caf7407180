/*
 * Flags for default values; IgnoreAndPopulate is 3, which combines Ignore (1) and Populate (2).
 */
using System;

namespace Newtonsoft.Json
{
	[Flags]
	public enum DefaultValueHandling
	{
		Include = 0,
		Ignore = 1,
		Populate = 2,
		IgnoreAndPopulate = 3
	}
}
