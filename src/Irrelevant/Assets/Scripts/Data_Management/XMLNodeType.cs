/*
 * The kind of an XML node: Text (0) or Element (1).
 */
namespace Irrelevant.Assets.Scripts.Data_Management
{
	public enum XMLNodeType
	{
		Text,
		Element
	}
}
