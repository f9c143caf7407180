using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// The flat marker that stands for a settlement when the camera is far off. It fades in
    /// beyond ShowDistance and out within it, and grows with distance so it stays readable.
    /// </summary>
    public class SettlementIcon
    {
        public const float ShowDistance = 400f;
        /// <summary>Alpha change per second while fading.</summary>
        const float FadeRate = 2f;
        const float MaxScale = 4f;

        GameObject icon;
        public float Alpha { get; private set; }
        public float Scale { get; private set; }

        public SettlementIcon(Settlement set)
        {
            Scale = 1f;
            icon = new GameObject("Settlement Icon " + set.Name);
            icon.transform.position = set.WorldPos;
            icon.SetActive(false);
        }

        public bool Visible
        {
            get { return Alpha > 0f; }
        }

        /// <summary>Fades towards shown or hidden by the distance to the camera.</summary>
        public void Update(float deltaRealTime, float distToCamera)
        {
            float target = distToCamera > ShowDistance ? 1f : 0f;
            Alpha = Mathf.MoveTowards(Alpha, target, FadeRate * deltaRealTime);
            Scale = Mathf.Clamp(distToCamera / ShowDistance, 1f, MaxScale);
            if (icon != null)
            {
                icon.SetActive(Visible);
                icon.transform.localScale = Vector3.one * Scale;
            }
        }

        public void Destroy()
        {
            if (icon != null)
                Object.Destroy(icon);
            icon = null;
        }
    }
}
