/*
 * A sequence of JToken-derived items whose object-key indexer returns a further JToken sequence.
 */
using System.Collections;
using System.Collections.Generic;

namespace Newtonsoft.Json.Linq
{
	public interface IJEnumerable<T> : IEnumerable, IEnumerable<T> where T : JToken
	{
		IJEnumerable<JToken> this[object key]
		{
			get;
		}
	}
}
