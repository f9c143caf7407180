/*
 * Wrapper for an XML element that adds attribute nodes and finds the prefix for a namespace URI.
 */
namespace Newtonsoft.Json.Converters
{
	internal interface IXmlElement : IXmlNode
	{
		void SetAttributeNode(IXmlNode attribute);

		string GetPrefixOfNamespace(string namespaceURI);
	}
}
