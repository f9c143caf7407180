/*
 * A small hand-written XML reader that walks the text with one cursor, pos. Parse asks
 * NextTokenType what starts at the cursor and dispatches. Text runs and entities collect in a
 * pending buffer that becomes one text node once any other token appears. current tracks the open
 * element: start tags descend into it, end tags check its name and climb to its parent, and
 * self-closing tags stay put. Every helper moves pos forward and reports problems through Error,
 * which turns the cursor into a line number.
 */
using System;
using System.Globalization;
using System.Text;

namespace Irrelevant.Assets.Scripts.Data_Management
{
	/// <summary>
	/// Reads an XML text into a tree of XMLNodes under XMLRootElement. The declaration, comments and
	/// DOCTYPE are skipped, text that is only whitespace is dropped and CDATA is kept as text. A
	/// fault in the text throws a FormatException that names its line.
	/// </summary>
	public class XMLParser
	{
		private readonly string text;
		private int pos;

		public XMLParser(string xml)
		{
			// A null input becomes empty, which Parse rejects with "No root element"; a leading
			// byte order mark is dropped.
			text = (xml ?? string.Empty).TrimStart('\uFEFF');
		}

		public IXMLNode XMLRootElement
		{
			get;
			private set;
		}

		public void Parse()
		{
			// Resetting the root and the cursor lets Parse run again on the same instance.
			XMLRootElement = null;
			pos = 0;
			XMLNode current = null;
			StringBuilder pending = new StringBuilder();

			while (pos < text.Length) {
				XMLTokenType token = NextTokenType();
				if (token != XMLTokenType.Text && token != XMLTokenType.Entity) {
					// Flushing before any markup makes the text between two tags a single node,
					// with its entities already decoded.
					FlushText(pending, current);
				}

				switch (token) {
				case XMLTokenType.Declaration:
					SkipPast("?>");
					break;
				case XMLTokenType.EntityElement:
					if (string.CompareOrdinal(text, pos, "<![CDATA[", 0, 9) == 0) {
						int start = pos + 9;
						SkipPast("]]>");
						// After SkipPast, pos is just past "]]>", so pos - 3 is where "]]>"
						// starts. For "<![CDATA[ab]]>" at 0, start is 9 and pos is 14, which
						// appends 2 characters, "ab".
						pending.Append(text, start, pos - 3 - start);
						// CDATA is flushed with its whitespace kept, so even a whitespace-only
						// section becomes a text node.
						FlushText(pending, current, true);
					} else if (string.CompareOrdinal(text, pos, "<!--", 0, 4) == 0) {
						SkipPast("-->");
					} else {
						// Other "<!" constructs such as DOCTYPE end at the first '>', so one with
						// nested brackets is not fully skipped.
						SkipPast(">");
					}
					break;
				case XMLTokenType.StartElement:
					current = ReadStartElement(current);
					break;
				case XMLTokenType.EndElement:
					// Skips "</"; whitespace is then allowed between the name and '>'.
					pos += 2;
					string name = ReadName();
					SkipWhitespace();
					Expect('>');
					if (current == null || current.value != name) {
						throw Error("Unexpected end tag </" + name + ">");
					}
					// Closing the root sets current to its null parent, so any later non-blank
					// text or start tag raises an error.
					current = (XMLNode)current.Parent;
					break;
				case XMLTokenType.Entity:
					pending.Append(ReadEntity());
					break;
				default:
					int lt = text.IndexOf('<', pos);
					int amp = text.IndexOf('&', pos);
					int end = lt < 0 ? text.Length : lt;
					// Plain text stops at the next '<' or '&', whichever comes first, so an entity
					// is decoded on the next pass.
					if (amp >= 0 && amp < end) {
						end = amp;
					}
					pending.Append(text, pos, end - pos);
					pos = end;
					break;
				}
			}

			FlushText(pending, current);
			if (current != null) {
				throw Error("Element <" + current.value + "> is not closed");
			}
			if (XMLRootElement == null) {
				throw Error("No root element");
			}
		}

		private XMLTokenType NextTokenType()
		{
			char c = text[pos];
			if (c == '&') {
				return XMLTokenType.Entity;
			}
			// A '<' as the very last character is classed as text.
			if (c != '<' || pos + 1 >= text.Length) {
				return XMLTokenType.Text;
			}
			switch (text[pos + 1]) {
			case '?':
				return XMLTokenType.Declaration;
			case '!':
				return XMLTokenType.EntityElement;
			case '/':
				return XMLTokenType.EndElement;
			default:
				return XMLTokenType.StartElement;
			}
		}

		private XMLNode ReadStartElement(XMLNode parent)
		{
			// Skips '<'. The node joins its parent, or becomes the root when there is no parent; a
			// second top-level element throws.
			++pos;
			XMLNode node = new XMLNode(XMLNodeType.Element, ReadName(), parent);
			if (parent != null) {
				parent.Children.Add(node);
			} else if (XMLRootElement != null) {
				throw Error("More than one root element");
			} else {
				XMLRootElement = node;
			}

			// Each attribute passes through its parts in order: name, then =, then the quoted value.
			XMLParserAttrbuteMode mode = XMLParserAttrbuteMode.Name;
			string attrName = null;
			while (true) {
				SkipWhitespace();
				if (pos >= text.Length) {
					throw Error("Element <" + node.value + "> is cut off");
				}
				char c = text[pos];
				if (mode == XMLParserAttrbuteMode.Name) {
					if (c == '>') {
						++pos;
						return node;
					}
					if (c == '/') {
						++pos;
						Expect('>');
						// A self-closing tag returns the parent, so current does not descend into
						// the empty element.
						return parent;
					}
					attrName = ReadName();
					mode = XMLParserAttrbuteMode.Assignment;
				} else if (mode == XMLParserAttrbuteMode.Assignment) {
					// Whitespace was skipped at the top of the loop, so spaces are allowed on both
					// sides of '='.
					Expect('=');
					mode = XMLParserAttrbuteMode.Value;
				} else {
					if (c != '"' && c != '\'') {
						throw Error("Value of attribute " + attrName + " is not quoted");
					}
					// The value ends at the next quote of the same kind, so the other kind of
					// quote may appear inside it.
					int close = text.IndexOf(c, pos + 1);
					if (close < 0) {
						throw Error("Value of attribute " + attrName + " is not closed");
					}
					string raw = text.Substring(pos + 1, close - pos - 1);
					pos = close + 1;
					node.Attributes.Add(new XMLAttribute(attrName, Decode(raw)));
					mode = XMLParserAttrbuteMode.Name;
				}
			}
		}

		private void FlushText(StringBuilder pending, XMLNode current, bool keepWhitespace = false)
		{
			if (pending.Length == 0) {
				return;
			}
			string s = pending.ToString();
			// The buffer is cleared before the whitespace check, so dropped blank text does not
			// carry over to the next node.
			pending.Length = 0;
			if (!keepWhitespace && s.Trim().Length == 0) {
				return;
			}
			if (current == null) {
				throw Error("Text outside the root element");
			}
			current.Children.Add(new XMLNode(XMLNodeType.Text, s, current));
		}

		private string ReadName()
		{
			int start = pos;
			// A name runs until whitespace or one of = / > " ' <, so "<Edict ID=" yields "Edict".
			while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && "=/>\"'<".IndexOf(text[pos]) < 0) {
				++pos;
			}
			if (pos == start) {
				throw Error("Name expected");
			}
			return text.Substring(start, pos - start);
		}

		private string ReadEntity()
		{
			int semi = text.IndexOf(';', pos);
			if (semi < 0) {
				throw Error("Entity is not closed");
			}
			// The text between '&' and the next ';' is the entity name.
			string s = DecodeEntity(text.Substring(pos + 1, semi - pos - 1));
			pos = semi + 1;
			return s;
		}

		private string Decode(string raw)
		{
			// Values with no '&' are returned as they are, without building a new string.
			if (raw.IndexOf('&') < 0) {
				return raw;
			}
			StringBuilder sb = new StringBuilder();
			int i = 0;
			while (i < raw.Length) {
				int amp = raw.IndexOf('&', i);
				if (amp < 0) {
					sb.Append(raw, i, raw.Length - i);
					break;
				}
				sb.Append(raw, i, amp - i);
				int semi = raw.IndexOf(';', amp);
				if (semi < 0) {
					throw Error("Entity is not closed");
				}
				sb.Append(DecodeEntity(raw.Substring(amp + 1, semi - amp - 1)));
				i = semi + 1;
			}
			return sb.ToString();
		}

		private string DecodeEntity(string name)
		{
			switch (name) {
			case "lt":
				return "<";
			case "gt":
				return ">";
			case "amp":
				return "&";
			case "quot":
				return "\"";
			case "apos":
				return "'";
			}
			int code;
			// Hex references are tried before decimal ones; "#x41" gives code 65, which is "A".
			// char.ConvertFromUtf32 throws ArgumentOutOfRangeException for codes outside Unicode
			// or in the surrogate range.
			if (name.StartsWith("#x") && int.TryParse(name.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) {
				return char.ConvertFromUtf32(code);
			}
			if (name.StartsWith("#") && int.TryParse(name.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out code)) {
				return char.ConvertFromUtf32(code);
			}
			throw Error("Unknown entity &" + name + ";");
		}

		private void SkipWhitespace()
		{
			while (pos < text.Length && char.IsWhiteSpace(text[pos])) {
				++pos;
			}
		}

		private void SkipPast(string end)
		{
			int i = text.IndexOf(end, pos, StringComparison.Ordinal);
			if (i < 0) {
				throw Error("Missing " + end);
			}
			// Leaves pos just past the end marker.
			pos = i + end.Length;
		}

		private void Expect(char c)
		{
			if (pos >= text.Length || text[pos] != c) {
				throw Error("'" + c + "' expected");
			}
			++pos;
		}

		private FormatException Error(string msg)
		{
			int line = 1;
			// The line is counted by newlines before the cursor, starting at 1, so the number
			// points at where reading stopped.
			for (int i = 0; i < pos && i < text.Length; ++i) {
				if (text[i] == '\n') {
					++line;
				}
			}
			return new FormatException(msg + " at line " + line);
		}
	}
}
