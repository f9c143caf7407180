using System;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Data_Management
{
	/// <summary>
	/// Reports faults found while reading data files as errors of the "XML" area, each naming the
	/// file set by SetCurrentFile. Reporting never stops the read.
	/// </summary>
	internal static class XmlErrorHelper
	{
		private static string currentFile = string.Empty;

		public static void SetCurrentFile(string name)
		{
			currentFile = name;
		}

		public static void UnableToOpenResource(string name)
		{
			MyDebug.Error("XML", "Unable to open " + name);
		}

		public static void Exception(Exception e, string where)
		{
			Report("Exception reading " + where + ": " + e.Message);
		}

		public static void DataError(IXMLNode node, string msg)
		{
			Report(msg + " in <" + node.value + ">");
		}

		public static void UnexpectedAttribute(XMLAttribute attribute, string where)
		{
			Report("Unexpected attribute " + attribute.name + "=\"" + attribute.value + "\" in " + where);
		}

		public static void UnexpectedElement(IXMLNode node, string where)
		{
			Report("Unexpected element <" + node.value + "> in " + where);
		}

		public static void UnknownReference(string name, string type, string where)
		{
			Report("Unknown " + type + " \"" + name + "\" in " + where);
		}

		private static void Report(string msg)
		{
			MyDebug.Error("XML", currentFile + ": " + msg);
		}
	}
}
