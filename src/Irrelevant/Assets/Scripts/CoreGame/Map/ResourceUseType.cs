using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Map
{
    /// <summary>
    /// The uses of map resources that settlement food counts.
    /// </summary>
    public static class ResourceUseType
    {
        public const MapResource.Use FoodResource = MapResource.Use.Food;
    }
}
