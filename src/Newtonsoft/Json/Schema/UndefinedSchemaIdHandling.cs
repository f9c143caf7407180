/*
 * How to fill missing schema IDs: None, by type name, or by assembly-qualified name.
 */
namespace Newtonsoft.Json.Schema
{
	public enum UndefinedSchemaIdHandling
	{
		None,
		UseTypeName,
		UseAssemblyQualifiedName
	}
}
