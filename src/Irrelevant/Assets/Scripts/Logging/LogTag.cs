namespace Irrelevant.Assets.Scripts.Logging
{
    /// <summary>
    /// Area names that MyDebug groups messages under, so one area is always spelt the same way.
    /// </summary>
    public static class LogTag
    {
        public const string Units = "Units";
        public const string Battle = "Battle";
    }
}
