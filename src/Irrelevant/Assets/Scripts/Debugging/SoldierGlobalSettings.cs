namespace Irrelevant.Assets.Scripts.Debugging
{
	/// <summary>
	/// Global limits on how soldiers are drawn, set from the debug console before a game starts.
	/// </summary>
	public class SoldierGlobalSettings
	{
		public static readonly SoldierGlobalSettings Instance = new SoldierGlobalSettings();

		/// <summary>
		/// How many soldier models may be shown at once.
		/// </summary>
		public int _NumModels;

		/// <summary>
		/// True keeps distant soldiers as models instead of turning them into sprites.
		/// </summary>
		public bool _noSprites;
	}
}
