namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /// <summary>
    /// A captured settlement with no decision pending holds the default action, Resolved.
    /// </summary>
    public static class CaptureAction
    {
        public const SettlementCaptureAction None = SettlementCaptureAction.Resolved;
    }
}
