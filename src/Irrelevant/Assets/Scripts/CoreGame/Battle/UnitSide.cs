namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>The four sides of a unit's formation; Count is the number of sides.</summary>
    public enum UnitSide
    {
        Front,
        Left,
        Rear,
        Right,
        Count
    }
}
