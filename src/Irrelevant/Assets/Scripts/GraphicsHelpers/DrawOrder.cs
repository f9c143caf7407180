/*
 * Unity render queue numbers. Unity draws lower queues first, so roads, grid, borders, paths and
 * selection (1980 to 1985) draw before opaque geometry at 2000. Icons, standards, tabs and names
 * (3010 to 3036) draw after the transparent queue, which starts at 3000.
 */
namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
	public static class DrawOrder
	{
		private const int BACKROUND_RENDER_QUEUE = 1000;

		private const int GEOMETRY_RENDER_QUEUE = 2000;

		private const int ALPHATEST_RENDER_QUEUE = 2450;

		private const int TRANSPARENT_RENDER_QUEUE = 3000;

		public const int closeRoaddRenderQueue = 1980;

		public const int gridRenderQueue = 1982;

		public const int territoryBorderRenderQueue = 1983;

		public const int pathRenderQueue = 1984;

		public const int selectionRenderQueue = 1985;

		/// <summary>
		/// This value is the geometry queue start itself, and farRoaddRenderQueue at 2009 also
		/// falls inside that range, before alpha-test at 2450.
		/// </summary>
		public const int armyStandard1RenderQueue = 2000;

		public const int farRoaddRenderQueue = 2009;

		public const int territoryBorderRenderQueue2 = 3010;

		public const int armyIconRenderQueue = 3020;

		public const int cityIconRenderQueue = 3021;

		public const int armyStandard2RenderQueue = 3030;

		public const int cityTabRenderQueue = 3035;

		public const int cityNameRenderQueue = 3036;
	}
}
