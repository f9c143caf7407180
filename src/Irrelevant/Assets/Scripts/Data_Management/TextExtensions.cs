namespace Irrelevant.Assets.Scripts.Data_Management
{
	/// <summary>
	/// Translation of a text key written as a call on the key ("Exit Editor".Translate()).
	/// </summary>
	internal static class TextExtensions
	{
		public static string Translate(this string key)
		{
			return TextManager.Translate(key);
		}
	}
}
