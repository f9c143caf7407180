/*
 * The test writes a small scenario document with XmlHelper into a StringWriter, parses that text
 * with XMLParser, and checks that each attribute comes back unchanged. The ID value holds quotes,
 * angle brackets and an ampersand, so it survives only if writing escapes them and parsing
 * restores them.
 */
using System.IO;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Xunit;

namespace Game.Tests.Data
{
	/// <summary>
	/// What XmlHelper writes (a scenario's names and values, as the player typed them) XMLParser reads back as written.
	/// </summary>
	public class XmlDataTests
	{
		[Fact]
		public void WrittenElementsReadBackWithTheirValues()
		{
			StringWriter sw = new StringWriter();
			XmlHelper.WriteHeader(sw, "Scenario", "Game", "Game Scenario.xsd");
			XmlHelper.OpenElement(sw, "Game");
			XmlHelper.WriteAttribute(sw, "ID", "Say \"<hi>\" & go");
			XmlHelper.WriteAttribute(sw, "Rate", 1.5f);
			XmlHelper.WriteAttribute(sw, "Tutorial", true);
			// The start tag of Game is ended here, so Look nests inside it; the unnamed
			// CloseElement then ends Look, and the named ones end Game and Scenario.
			XmlHelper.EndOpenElement(sw);
			XmlHelper.OpenElement(sw, "Look");
			XmlHelper.WriteAttribute(sw, "X", 7);
			XmlHelper.CloseElement(sw);
			XmlHelper.CloseElement(sw, "Game");
			XmlHelper.CloseElement(sw, "Scenario");

			XMLParser p = new XMLParser(sw.ToString());
			p.Parse();

			// The root is Scenario, so its first child is Game and Game's first child is Look.
			IXMLNode game = p.XMLRootElement.Children[0];
			Assert.Equal("Say \"<hi>\" & go", game.GetAttributeValue("ID"));
			// The float goes back through XmlHelper.ParseFloat and must come out as exactly 1.5.
			Assert.Equal(1.5f, XmlHelper.ParseFloat(game.GetAttributeValue("Rate")));
			Assert.True(bool.Parse(game.GetAttributeValue("Tutorial")));
			Assert.Equal("7", game.Children[0].GetAttributeValue("X"));
		}
	}
}
