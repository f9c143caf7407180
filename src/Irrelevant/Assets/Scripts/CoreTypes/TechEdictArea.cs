/*
 * Seven areas for technologies and edicts, 0 to 6, with no count member.
 */
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public enum TechEdictArea
	{
		Agriculture,
		Military,
		Economy,
		Culture,
		Naval,
		Authority,
		Misc
	}
}
