/*
 * Trigger condition that reads a TriggerEnvironment and returns a bool.
 */
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	internal delegate bool BoolParamaterDelegate(TriggerEnvironment env);
}
