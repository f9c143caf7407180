// Stand-in for the game engine's UnityEngine assembly: only the types and members the game's scripts
// call, doing the engine's work that can be done without a renderer (math, objects, frame loop,
// resources, settings). Nothing is drawn and no sound is played.
using System;

namespace UnityEngine
{
	/// <summary>The engine's log: writes to standard output and hands each message to Application's log callback.</summary>
	public static class Debug
	{
		public static void Log(object message) { Write(message, LogType.Log, ""); }
		public static void LogWarning(object message) { Write(message, LogType.Warning, "Warning: "); }
		public static void LogError(object message) { Write(message, LogType.Error, "Error: "); }
		public static void LogException(Exception exception) { Write(exception, LogType.Exception, "Exception: "); }

		static void Write(object message, LogType type, string prefix)
		{
			string text = message == null ? "Null" : message.ToString();
			Console.WriteLine(prefix + text);
			Application.Log(text, type == LogType.Exception ? ((Exception)message).StackTrace ?? "" : "", type);
		}
	}
}
