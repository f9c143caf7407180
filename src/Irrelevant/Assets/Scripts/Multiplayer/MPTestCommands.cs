namespace Irrelevant.Assets.Scripts.Multiplayer
{
    /// <summary>
    /// Console commands for multiplayer testing. CommandManager asks every such class to register
    /// its commands; this one adds none, since every console command is refused in a multiplayer
    /// game (see CommandManager.ProcessCommand).
    /// </summary>
    internal static class MPTestCommands
    {
        public static void RegisterCommands()
        {
        }
    }
}
