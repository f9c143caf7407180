/*
 * Abstract base whose Update reports completion; FinaliseForNoElements defaults to doing nothing.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
	internal abstract class StackMoveController
	{
		public abstract bool Update(float deltaTime);

		protected StackMoveController()
		{
		}

		public virtual void FinaliseForNoElements()
		{
		}
	}
}
