/*
 * Trigger parameter that reads a TriggerEnvironment and yields a string.
 */
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	internal delegate string StringParamaterDelegate(TriggerEnvironment env);
}
