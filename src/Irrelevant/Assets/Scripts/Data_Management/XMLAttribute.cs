namespace Irrelevant.Assets.Scripts.Data_Management
{
	/// <summary>
	/// One name="value" pair of an element, with the value's entities already decoded.
	/// </summary>
	public class XMLAttribute
	{
		public string name;
		public string value;

		public XMLAttribute(string name, string value)
		{
			this.name = name;
			this.value = value;
		}
	}
}
