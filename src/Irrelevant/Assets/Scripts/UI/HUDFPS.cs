using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// Frames-per-second counter of the HUD: the average over each half second, drawn in the
    /// top left corner. Hidden with the rest of the UI.
    /// </summary>
    public class HUDFPS : MonoBehaviour
    {
        public float updateInterval = 0.5f;

        private float accumulated;
        private int frames;
        private float timeLeft;

        public float Fps { get; private set; }

        void Update()
        {
            timeLeft -= Time.deltaTime;
            accumulated += Time.deltaTime;
            ++frames;
            if (timeLeft <= 0f)
            {
                Fps = accumulated > 0f ? frames / accumulated : 0f;
                timeLeft = updateInterval;
                accumulated = 0f;
                frames = 0;
            }
        }

        void OnGUI()
        {
            GUI.Label(new Rect(5, 5, 100, 20), Fps.ToString("F1") + " FPS");
        }
    }
}
