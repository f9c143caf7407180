namespace Irrelevant.Assets.Scripts.UI.Markers
{
	/// <summary>
	/// The trade route markers drawn over the map patches (RoutePatchData). Whether they show at
	/// all; the map patches switch drawing them on and off separately (MapPatch.TradeRoutesEnabled).
	/// </summary>
	public static class TradeRoutePatch
	{
		public static bool TradeRoutesVisible = true;
	}
}
