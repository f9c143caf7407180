/*
 * Attribute parsing states Name, Assignment and Value, valued 0 to 2.
 */
namespace Irrelevant.Assets.Scripts.Data_Management
{
	public enum XMLParserAttrbuteMode
	{
		Name,
		Assignment,
		Value
	}
}
