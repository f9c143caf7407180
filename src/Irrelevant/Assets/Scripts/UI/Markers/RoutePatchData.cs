using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
	/// <summary>
	/// The trade routes that pass through one map patch (TradeRoute keeps one per patch, keyed by
	/// the patch's top-left hex): for each hex, the side each route enters and leaves by, from
	/// which the route markers of the patch are drawn.
	/// </summary>
	public class RoutePatchData
	{
		/// <summary>
		/// One route's pass through one hex; Prev is its pass through the hex before.
		/// </summary>
		public class HexRouteData
		{
			public TradeRoute Route;
			public SPos Hex;
			public SPos FromHex;
			public Dir6 EntryDir;
			public Dir6 ExitDir;
			public HexRouteData Prev;
		}

		public readonly SPos PatchPos;
		public readonly List<TradeRoute> RoutesInPatch = new List<TradeRoute>();
		public readonly List<SPos> HexesWithRoute = new List<SPos>();
		private readonly List<HexRouteData> passes = new List<HexRouteData>();

		public RoutePatchData(SPos patchPos)
		{
			PatchPos = patchPos;
		}

		public HexRouteData AddRouteToHex(SPos fromHex, SPos hex, Dir6 entryDir, Dir6 exitDir, TradeRoute route, HexRouteData prev)
		{
			HexRouteData data = new HexRouteData { Route = route, Hex = hex, FromHex = fromHex, EntryDir = entryDir, ExitDir = exitDir, Prev = prev };
			passes.Add(data);
			if (!HexesWithRoute.Contains(hex))
				HexesWithRoute.Add(hex);
			return data;
		}

		/// <summary>
		/// Removes the route's pass through hex by these sides; the hex leaves HexesWithRoute when
		/// no route passes through it any more.
		/// </summary>
		public HexRouteData RemoveRouteFromHex(SPos hex, Dir6 entryDir, Dir6 exitDir, TradeRoute route, HexRouteData prev)
		{
			HexRouteData data = passes.Find(x => x.Route == route && x.Hex == hex && x.EntryDir == entryDir && x.ExitDir == exitDir);
			if (data != null)
				passes.Remove(data);
			if (!passes.Exists(x => x.Hex == hex))
				HexesWithRoute.Remove(hex);
			return data ?? prev;
		}

		/// <summary>
		/// Sets the sides of the route's pass through hex, after its path has changed.
		/// </summary>
		public void UpdateDisplayData(TradeRoute route, SPos hex, Dir6 entryDir, Dir6 exitDir)
		{
			HexRouteData data = passes.Find(x => x.Route == route && x.Hex == hex);
			if (data != null)
			{
				data.EntryDir = entryDir;
				data.ExitDir = exitDir;
			}
		}
	}
}
