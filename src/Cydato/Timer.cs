using System;
using System.Linq;
using UnityEngine;

namespace Cydato
{
    public class Timer : MonoBehaviour
    {
        /// <summary>
        /// The counter is displayed for debugging purposes so the UnityEditor needs to pick it up.
        /// </summary>
        [SerializeField]
        float m_counter;
        public float counter { get { return m_counter; } }

        /// <summary>
        /// Callback when a countdown hits zero. This should usually be set AFTER you call enable/CountDown, as otherwise,
        /// it will get reset to null.
        /// </summary>
        public Action onCounterFinishCallback { get; set; }

        /// <summary>
        /// Counts down from - or up to - an amount of time in seconds. 
        /// 
        /// A MonoBehaviour that by default is disabled when created, because MonoBehaviours are disabled by default anyway.
        /// 
        /// To manually feed update Set the MonoBehaviour to Enabled = false (to stop the Unity compoent from sending
        /// the updates itself), otherwise it will count long form the beginning of gameplay.
        /// 
        /// Documentation:
        /// http://docs.unity3d.com/Documentation/Components/class-MonoBehaviour.html
        /// /// </summary>

        void Awake()
        {
            // Update does not run until BeginCount or CountDown enables the component.
            enabled = false; // Counter will be set to enabled when we call any of the functions. 
        }

        public void BeginCount()
        {
            // Counts up from zero with no upper limit until the component is disabled.
            m_counter = 0;
            m_countDown = false;
            enabled = true;
        }

        public void CountDown(float countFrom)
        {
            // Neither start method touches onCounterFinishCallback, so a callback set earlier
            // stays attached.
            m_counter = countFrom;
            m_countDown = true;
            enabled = true;
        }

        bool m_countDown;

        void Update()
        {
            // Time.deltaTime is scaled by Time.timeScale, so the counter slows or stops with it.
            float deltaTime = Time.deltaTime;

            if (m_countDown)
            {
                m_counter -= deltaTime;

                // Up or down?
                if (m_counter <= 0)
                {
                    // The counter is left at or below zero: 0.5 remaining with a 0.7 second frame
                    // ends at -0.2. Disabling comes before the callback, so a CountDown started
                    // inside the callback keeps running.
                    this.enabled = false;

                    if (onCounterFinishCallback != null)
                    {
                        onCounterFinishCallback();
                    }
                }
            }
            else
            {
                // Counting upwards
                m_counter += deltaTime;
            }

        }
    }
}
