using UnityEngine;

namespace Irrelevant.Assets.Scripts.EnvironmentInfo
{
    /// <summary>
    /// A debugging aid on the main camera: the player whose view of the map is inspected, chosen
    /// with the console's select-player command.
    /// </summary>
    public class SettlementAtMouse : MonoBehaviour
    {
        public int PlayerNumber;
    }
}
