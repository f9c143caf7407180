using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.BackendService
{
    /// <summary>
    /// Console commands for the workshop. CommandManager asks every such class to register its
    /// commands: uploads go through the map editor (MapEditor), and the console lists the items
    /// that BackEndManager.GetWorkshopInterface has downloaded, as the file panels list them.
    /// </summary>
    internal static class WorkshopHelper
    {
        public static void RegisterCommands()
        {
            CommandManager.AddCommand("ListWorkshopItems", "Lists the downloaded workshop maps and scenarios", CmdListWorkshopItems);
        }

        static bool CmdListWorkshopItems(string args, out string msg)
        {
            IWorkshopInterface workshop = BackEndManager.GetWorkshopInterface();
            if (workshop == null)
            {
                msg = "Backend Service not initialized";
                return false;
            }
            List<string> items = workshop.GetSingleFileDownloadedItems("Map", "bytes");
            items.AddRange(workshop.GetSingleFileDownloadedItems("Scenario", "xml"));
            msg = string.Join("\n", items);
            return true;
        }
    }
}
