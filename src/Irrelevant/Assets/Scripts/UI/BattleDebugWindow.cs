using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// Debug window of the battles of the execution phase, toggled by its hot key: it lists the
    /// battles in progress with the strength share of the attackers.
    /// </summary>
    public class BattleDebugWindow : MonoBehaviour
    {
        private static BattleDebugWindow instance;

        public static void Toggle()
        {
            if (instance == null)
            {
                instance = new GameObject("BattleDebugWindow").AddComponent<BattleDebugWindow>();
                return;
            }
            instance.enabled = !instance.enabled;
        }

        void OnGUI()
        {
            float y = 30;
            GUI.Box(new Rect(10, y, 300, 24 + 20 * ExecutionPhaseHUD.Battles.Count), "Battles");
            foreach (var battle in ExecutionPhaseHUD.Battles)
            {
                y += 20;
                string share = battle.Indicator != null ? battle.Indicator.AttackerShare.ToString("P0") : "-";
                GUI.Label(new Rect(20, y, 280, 20), battle.ToString() + " " + share);
            }
        }
    }
}
