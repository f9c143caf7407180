namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	/// <summary>
	/// An advice item together with the trigger environment it was raised for.
	/// </summary>
	internal class AdviceInstance
	{
		public readonly AdviceItem Item;
		public readonly TriggerEnvironment Env;

		public AdviceInstance(AdviceItem item, TriggerEnvironment env)
		{
			Item = item;
			Env = env;
		}
	}
}
