/*
 * A parsed XML node with a settable value, a Text or Element type, a read-only Parent, and
 * replaceable Children and Attributes lists.
 */
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Data_Management
{
	public interface IXMLNode
	{
		string value
		{
			get;
			set;
		}

		XMLNodeType type
		{
			get;
		}

		IXMLNode Parent
		{
			get;
		}

		List<IXMLNode> Children
		{
			get;
			set;
		}

		List<XMLAttribute> Attributes
		{
			get;
			set;
		}
	}
}
