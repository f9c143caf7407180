/*
 * Trigger parameter that reads a TriggerEnvironment and yields a float.
 */
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	internal delegate float FloatParamaterDelegate(TriggerEnvironment env);
}
