using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Data_Management
{
	/// <summary>
	/// Reads data files element by element through ReadXmlNode callbacks, and writes XML by hand
	/// for the editors. A callback returns false for an element it does not know; that element is
	/// reported and the read as a whole counts as failed, but the other elements are still read.
	/// </summary>
	public static class XmlHelper
	{
		public delegate bool ReadXmlNode(IXMLNode node);

		#region Reading

		/// <summary>
		/// Reads Resources/name (a text asset) and hands each element under its root to callback.
		/// </summary>
		public static bool ReadXmlResource(string resourceName, ReadXmlNode callback)
		{
			TextAsset ta = Resources.Load(resourceName, typeof(TextAsset)) as TextAsset;
			if (ta == null) {
				XmlErrorHelper.UnableToOpenResource(resourceName);
				return false;
			}

			XmlErrorHelper.SetCurrentFile(resourceName);
			return ReadXmlString(ta.text, callback);
		}

		/// <summary>
		/// A text that does not parse is reported and gives false before any callback runs. An
		/// exception from a callback is reported and fails the read, and the next element is read.
		/// </summary>
		public static bool ReadXmlString(string xml, ReadXmlNode callback)
		{
			XMLParser p = new XMLParser(xml);
			try {
				p.Parse();
			}
			catch (Exception e) {
				XmlErrorHelper.Exception(e, "Root Element");
				return false;
			}

			bool ok = true;
			foreach (IXMLNode child in p.XMLRootElement.Children) {
				if (child.type != XMLNodeType.Element) {
					continue;
				}
				try {
					ok &= ReadElement(child, callback, p.XMLRootElement.value);
				}
				catch (Exception e) {
					XmlErrorHelper.Exception(e, child.value);
					ok = false;
				}
			}
			return ok;
		}

		/// <summary>
		/// Hands each child element of node to callback; text children are passed over.
		/// </summary>
		public static bool ReadXmlElements(IXMLNode node, ReadXmlNode callback)
		{
			bool ok = true;
			foreach (IXMLNode child in node.Children) {
				if (child.type == XMLNodeType.Element) {
					ok &= ReadElement(child, callback, node.value);
				}
			}
			return ok;
		}

		private static bool ReadElement(IXMLNode child, ReadXmlNode callback, string parentName)
		{
			if (callback(child)) {
				return true;
			}
			XmlErrorHelper.UnexpectedElement(child, parentName);
			return false;
		}

		/// <summary>
		/// The value of the named attribute, or null when the node has none.
		/// </summary>
		public static string GetAttributeValue(this IXMLNode node, string name)
		{
			XMLAttribute a = node.Attributes.Find(x => x.name == name);
			return a != null ? a.value : null;
		}

		/// <summary>
		/// Data files always use '.' as the decimal point, whatever the player's locale.
		/// </summary>
		public static float ParseFloat(string s)
		{
			return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		#endregion

		#region Writing

		public static void WriteHeader(TextWriter sw, string rootName, string nameSpace, string schemaLocation)
		{
			sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			sw.WriteLine("<" + rootName + " xmlns=\"" + nameSpace
			             + "\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\""
			             + schemaLocation + "\">");
		}

		/// <summary>
		/// Starts a tag that attributes follow; end it with EndOpenElement or CloseElement(sw).
		/// </summary>
		public static void OpenElement(TextWriter sw, string name)
		{
			sw.Write("<" + name);
		}

		/// <summary>
		/// A whole opening tag on its own line, for an element that holds lines of content.
		/// </summary>
		public static void OpenElementLine(TextWriter sw, string name)
		{
			sw.WriteLine("<" + name + ">");
		}

		public static void EndOpenElement(TextWriter sw)
		{
			sw.WriteLine(">");
		}

		/// <summary>
		/// Ends an open tag as an empty element.
		/// </summary>
		public static void CloseElement(TextWriter sw)
		{
			sw.WriteLine(" />");
		}

		public static void CloseElement(TextWriter sw, string name)
		{
			sw.WriteLine("</" + name + ">");
		}

		public static void WriteAttribute(TextWriter sw, string name, string value)
		{
			string v = (value ?? string.Empty).Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
			sw.Write(" " + name + "=\"" + v + "\"");
		}

		public static void WriteAttribute(TextWriter sw, string name, int value)
		{
			WriteAttribute(sw, name, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void WriteAttribute(TextWriter sw, string name, float value)
		{
			WriteAttribute(sw, name, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void WriteAttribute(TextWriter sw, string name, bool value)
		{
			WriteAttribute(sw, name, value.ToString());
		}

		#endregion
	}
}
