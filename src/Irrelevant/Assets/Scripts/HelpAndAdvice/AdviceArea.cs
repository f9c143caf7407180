/*
 * Where advice applies: Campaign (0) or Battle (1).
 */
namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	internal enum AdviceArea
	{
		Campaign,
		Battle
	}
}
