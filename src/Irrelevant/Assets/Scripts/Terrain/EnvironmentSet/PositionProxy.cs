using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A marked position in a model, such as where the settlement's banner flies.
    /// </summary>
    public class PositionProxy : ProxyDescription
    {
        public enum PositionType
        {
            BannerPos,
            NewBannerPosition
        }

        public PositionType Type;

        protected override bool ReadAttribute(XMLAttribute a)
        {
            if (a.name != "Type")
                return false;
            Type = (PositionType)System.Enum.Parse(typeof(PositionType), a.value);
            return true;
        }
    }
}
