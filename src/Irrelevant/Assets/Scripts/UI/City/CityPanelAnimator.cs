using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Slides a settlement panel open by a height over a time, and closed again. While it moves
    /// it reports the current offset, the part of the height still hidden (the height when closed,
    /// 0 when fully open); when it has closed it says so.
    /// </summary>
    internal class CityPanelAnimator : MonoBehaviour
    {
        private Action<float> offsetChanged;
        private Action closed;
        private float from;
        private float to;
        private float duration;
        private float elapsed;
        private bool moving;

        public float Offset { get; private set; }
        public bool IsOpen { get; private set; }

        public void SetCallback(Action<float> onOffsetChanged, Action onClosed)
        {
            offsetChanged = onOffsetChanged;
            closed = onClosed;
        }

        public void Open(float height, float time)
        {
            IsOpen = true;
            Offset = height;
            Move(0f, time);
        }

        public void Close(float height)
        {
            IsOpen = false;
            Move(height, 0.25f);
        }

        private void Move(float target, float time)
        {
            from = Offset;
            to = target;
            duration = time;
            elapsed = 0f;
            moving = true;
            if (time <= 0f)
                Step(0f);
        }

        private void Update()
        {
            if (moving)
                Step(Time.deltaTime);
        }

        private void Step(float dt)
        {
            elapsed += dt;
            float t = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
            Offset = Mathf.Lerp(from, to, t);
            if (offsetChanged != null)
                offsetChanged(Offset);
            if (t >= 1f)
            {
                moving = false;
                if (!IsOpen && closed != null)
                    closed();
            }
        }
    }
}
