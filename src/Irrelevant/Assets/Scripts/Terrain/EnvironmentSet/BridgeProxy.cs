using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A bridge shown when the settlement has a moat: the crossing over the moat itself, or
    /// another bridge.
    /// </summary>
    public class BridgeProxy : ProxyDescription
    {
        public bool MoatCrossing;

        protected override bool ReadAttribute(XMLAttribute a)
        {
            if (a.name != "MoatCrossing")
                return false;
            MoatCrossing = bool.Parse(a.value);
            return true;
        }
    }
}
