using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment.Effects
{
    /// <summary>
    /// Short effects that play once where something happened (a hit, an explosion, a launch, a
    /// wall coming down) and then go. Nothing is drawn: each effect is kept, with where it is and
    /// how long it has left, until its time is up.
    /// </summary>
    public static class OneShotEffectManager
    {
        /// <summary>How long an effect lasts.</summary>
        public const float EffectLife = 3f;

        public class Effect
        {
            public string Name;
            public Vector3 Pos;
            public Quaternion Rotation;
            public float StartTime;
        }

        public static readonly List<Effect> Playing = new List<Effect>();

        /// <summary>Effects without a name are not played.</summary>
        public static void PlayEffect(string name, Vector3 pos, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(name))
                return;
            Playing.Add(new Effect { Name = name, Pos = pos, Rotation = rotation, StartTime = Time.realtimeSinceStartup });
        }

        /// <summary>Drops the effects whose time is up.</summary>
        public static void Update()
        {
            float now = Time.realtimeSinceStartup;
            Playing.RemoveAll(x => now - x.StartTime >= EffectLife);
        }
    }
}
