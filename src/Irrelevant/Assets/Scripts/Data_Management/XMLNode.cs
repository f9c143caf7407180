using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Data_Management
{
	/// <summary>
	/// A node that XMLParser builds: an element (value is its tag name) or a text (value is the
	/// text). Both kinds start with empty Children and Attributes lists.
	/// </summary>
	public class XMLNode : IXMLNode
	{
		public XMLNode(XMLNodeType type, string value, IXMLNode parent)
		{
			this.type = type;
			this.value = value;
			Parent = parent;
			Children = new List<IXMLNode>();
			Attributes = new List<XMLAttribute>();
		}

		public string value
		{
			get;
			set;
		}

		public XMLNodeType type
		{
			get;
			private set;
		}

		public IXMLNode Parent
		{
			get;
			private set;
		}

		public List<IXMLNode> Children
		{
			get;
			set;
		}

		public List<XMLAttribute> Attributes
		{
			get;
			set;
		}
	}
}
