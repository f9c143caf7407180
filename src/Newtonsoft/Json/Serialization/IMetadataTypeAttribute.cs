/*
 * Exposes the Type of an attribute's metadata class.
 */
using System;

namespace Newtonsoft.Json.Serialization
{
	internal interface IMetadataTypeAttribute
	{
		Type MetadataClassType
		{
			get;
		}
	}
}
