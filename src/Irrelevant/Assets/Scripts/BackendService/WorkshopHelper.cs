namespace Irrelevant.Assets.Scripts.BackendService
{
    /// <summary>
    /// Console commands for the workshop. CommandManager asks every such class to register its
    /// commands; this one adds none: uploads go through the map editor (MapEditor) and items are
    /// listed through BackEndManager.GetWorkshopInterface.
    /// </summary>
    internal static class WorkshopHelper
    {
        public static void RegisterCommands()
        {
        }
    }
}
