using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Sound
{
    /// <summary>
    /// A lasting sound that follows something in the world (a marching unit, a burning building).
    /// Nothing is played: the live sources, their positions and how loud each would be at the
    /// camera are kept.
    /// </summary>
    public class DynamicSoundSource
    {
        /// <summary>Beyond this distance from the camera a source is silent.</summary>
        public const float MaxAudibleDistance = 600f;

        public static readonly List<DynamicSoundSource> Active = new List<DynamicSoundSource>();

        public readonly string SoundName;
        public readonly bool Loop;
        public Vector3 Pos;
        public float Volume;

        DynamicSoundSource(string name, Vector3 pos, bool loop)
        {
            SoundName = name;
            Pos = pos;
            Loop = loop;
        }

        public static DynamicSoundSource Create(string name, Vector3 pos, bool loop)
        {
            DynamicSoundSource s = new DynamicSoundSource(name, pos, loop);
            Active.Add(s);
            return s;
        }

        public static void Remove(DynamicSoundSource s)
        {
            Active.Remove(s);
        }
    }
}
