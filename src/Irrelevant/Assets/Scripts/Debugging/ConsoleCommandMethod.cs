/*
 * Console command handler that takes a raw argument string, returns success, and outputs a
 * message.
 */
namespace Irrelevant.Assets.Scripts.Debugging
{
	public delegate bool ConsoleCommandMethod(string args, out string msg);
}
