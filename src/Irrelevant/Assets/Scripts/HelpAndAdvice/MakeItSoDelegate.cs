/*
 * Trigger action that acts on a TriggerEnvironment and returns nothing.
 */
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	internal delegate void MakeItSoDelegate(TriggerEnvironment env);
}
