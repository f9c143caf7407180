/*
 * Four difficulty levels, 0 to 3; Num is 4, and Beginner is another name for Easy.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
	public enum DifficultyLevel
	{
		Easy,
		Normal,
		Hard,
		VeryHard,
		Num,
		Beginner = Easy
	}
}
