using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Xunit;

namespace Game.Tests.Data
{
	/// <summary>
	/// Data files are read through XmlHelper, which hands each top-level element to the reader of
	/// the data's class, as NameSet.LoadData does for the court names.
	/// </summary>
	[Collection("Name sets")]
	public class XmlDataTests
	{
		static bool Logged(string fragment)
		{
			return MyDebug.m_EffList.ToArray().SelectMany(l => l.ToArray()).Any(i => i.m_msg.Contains(fragment));
		}

		[Fact]
		public void CourtNamesReadThroughXmlHelperKeepTheirOrder()
		{
			string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<NameSets>\n"
			             + "\t<!-- names of court characters -->\n\t<PersonalNames>\n"
			             + "\t\t<Set Culture=\"DataTest\" Use='Family'>Wang, Li,\n\t\t\tZhang</Set>\n"
			             + "\t</PersonalNames>\n</NameSets>";
			try
			{
				Assert.True(XmlHelper.ReadXmlString(xml, n => n.value == "PersonalNames" && PersonalNameSet.ReadPersonalNameSets(n)));

				Assert.Equal(new[] { "Wang", "Li", "Zhang" }, PersonalNameSet.GetFromID("DataTest#Family").names);
			}
			finally
			{
				PersonalNameSet.Sets.RemoveAll(x => x.Culture == "DataTest");
			}
		}

		[Fact]
		public void MalformedXmlIsReportedWithItsFileAndLineAndNothingIsRead()
		{
			bool called = false;
			XmlErrorHelper.SetCurrentFile("XML/Broken");

			bool ok = XmlHelper.ReadXmlString("<Rules>\n<TerrainClass Name=\"A\">\n</Rules>", n => called = true);

			Assert.False(ok);
			Assert.False(called);
			Assert.True(Logged("XML/Broken: Exception reading Root Element: Unexpected end tag </Rules> at line 3"));
		}

		[Fact]
		public void AnUnknownElementFailsTheReadButTheOthersAreStillRead()
		{
			int read = 0;
			XmlErrorHelper.SetCurrentFile("XML/Odd");

			bool ok = XmlHelper.ReadXmlString("<Data><Item/><Stray/><Item/></Data>", n => n.value == "Item" && ++read > 0);

			Assert.False(ok);
			Assert.Equal(2, read);
			Assert.True(Logged("XML/Odd: Unexpected element <Stray> in Data"));
		}

		[Fact]
		public void ParserDecodesEntitiesKeepsCdataAndDropsLayoutText()
		{
			XMLParser p = new XMLParser("<Root a=\"x &amp; &quot;y&quot;\">\n  <Text>1 &lt; 2 &#65;</Text>\n  <Raw><![CDATA[<b> & ]]></Raw>\n</Root>");
			p.Parse();

			IXMLNode root = p.XMLRootElement;
			Assert.Equal("x & \"y\"", root.GetAttributeValue("a"));
			Assert.Null(root.GetAttributeValue("b"));
			Assert.Equal(2, root.Children.Count);
			Assert.Equal("1 < 2 A", root.Children[0].Children[0].value);
			Assert.Equal(XMLNodeType.Text, root.Children[1].Children[0].type);
			Assert.Equal("<b> & ", root.Children[1].Children[0].value);
			Assert.Same(root, root.Children[0].Parent);
		}

		[Fact]
		public void WrittenElementsReadBackWithTheirValues()
		{
			StringWriter sw = new StringWriter();
			XmlHelper.WriteHeader(sw, "Scenario", "Game", "Game Scenario.xsd");
			XmlHelper.OpenElement(sw, "Game");
			XmlHelper.WriteAttribute(sw, "ID", "Say \"<hi>\" & go");
			XmlHelper.WriteAttribute(sw, "Rate", 1.5f);
			XmlHelper.WriteAttribute(sw, "Tutorial", true);
			XmlHelper.EndOpenElement(sw);
			XmlHelper.OpenElement(sw, "Look");
			XmlHelper.WriteAttribute(sw, "X", 7);
			XmlHelper.CloseElement(sw);
			XmlHelper.CloseElement(sw, "Game");
			XmlHelper.CloseElement(sw, "Scenario");

			XMLParser p = new XMLParser(sw.ToString());
			p.Parse();

			IXMLNode game = p.XMLRootElement.Children[0];
			Assert.Equal("Say \"<hi>\" & go", game.GetAttributeValue("ID"));
			Assert.Equal(1.5f, XmlHelper.ParseFloat(game.GetAttributeValue("Rate")));
			Assert.True(bool.Parse(game.GetAttributeValue("Tutorial")));
			Assert.Equal("7", game.Children[0].GetAttributeValue("X"));
		}
	}
}
