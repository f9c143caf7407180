using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	/// <summary>
	/// One page of the in-game help, read from XML/Help. Title and Text are translation keys;
	/// Picture names the page's image.
	/// </summary>
	public class HelpPage
	{
		public static List<HelpPage> Pages = new List<HelpPage>();

		public string ID;
		public string Title;
		public string Text;
		public string Picture;

		private HelpPage(IXMLNode node)
		{
			ID = node.GetAttributeValue("ID");
			Title = node.GetAttributeValue("Title");
			Text = node.GetAttributeValue("Text");
			Picture = node.GetAttributeValue("Picture");
		}

		/// <summary>
		/// On reload a page keeps its place in the list and takes the new data; new pages are
		/// added after the old ones.
		/// </summary>
		public static void ReadData(bool reload)
		{
			if (!reload)
			{
				Pages.Clear();
			}
			XmlHelper.ReadXmlResource("XML/Help", ReadTopLevelElement);
		}

		private static bool ReadTopLevelElement(IXMLNode node)
		{
			if (node.value != "Page")
			{
				return false;
			}
			HelpPage page = new HelpPage(node);
			int i = Pages.FindIndex(x => x.ID == page.ID);
			if (i >= 0)
			{
				Pages[i] = page;
			}
			else
			{
				Pages.Add(page);
			}
			return true;
		}

		public static HelpPage Get(string id)
		{
			return Pages.Find(x => x.ID == id);
		}
	}
}
