namespace Irrelevant.Assets.Scripts.Debugging
{
	/// <summary>
	/// One debug console command: the name it is typed as, its help text and the method it runs.
	/// </summary>
	public class CCommand
	{
		public string comname;
		public string m_helpmsg;
		public ConsoleCommandMethod Method;
	}
}
