namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// The victory rows of the player summary screen, indexing its rank and progress labels.
    /// </summary>
    internal enum VictoryTypes
    {
        Conquest,
        Culture,
        Points,
        SOH,
    }
}
