// Stand-in for the game engine's UnityEngine assembly: only the types and members the game's scripts
// call, doing the engine's work that can be done without a renderer (math, objects, frame loop,
// resources, settings). Nothing is drawn and no sound is played.
using System;

namespace UnityEngine
{
	/// <summary>The engine's log: writes to standard output.</summary>
	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
		public static void LogError(object message) { Console.WriteLine("Error: " + message); }
	}
}
