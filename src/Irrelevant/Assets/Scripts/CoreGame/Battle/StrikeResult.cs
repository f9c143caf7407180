/*
 * Three outcomes of a strike, valued 0 to 2: None, KnockBack or Kill.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
	public enum StrikeResult
	{
		None,
		KnockBack,
		Kill
	}
}
