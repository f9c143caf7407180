using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment.Effects
{
    /// <summary>
    /// The dust clouds behind marching soldiers and the spray of wading ones: an emitter object
    /// per soldier, taken from a pool per kind, that is turned on and off as it moves and stops.
    /// </summary>
    public static class DustAndSprayManager
    {
        public enum EmitterTypes { Dust, Spray }

        static readonly Stack<GameObject>[] pools = { new Stack<GameObject>(), new Stack<GameObject>() };
        static readonly Dictionary<GameObject, EmitterTypes> kinds = new Dictionary<GameObject, EmitterTypes>();
        public static readonly HashSet<GameObject> Emitting = new HashSet<GameObject>();

        public static GameObject AllocateEmitter(EmitterTypes type, Vector3 pos, Quaternion rotation)
        {
            Stack<GameObject> pool = pools[(int)type];
            GameObject go = pool.Count > 0 ? pool.Pop() : new GameObject(type + " Emitter");
            go.SetActive(true);
            go.transform.position = pos;
            go.transform.rotation = rotation;
            kinds[go] = type;
            return go;
        }

        public static void SetEmitting(GameObject emitter, bool emitting)
        {
            if (emitting)
                Emitting.Add(emitter);
            else
                Emitting.Remove(emitter);
        }

        public static void Free(GameObject emitter)
        {
            EmitterTypes type;
            if (emitter == null || !kinds.TryGetValue(emitter, out type))
                return;
            Emitting.Remove(emitter);
            kinds.Remove(emitter);
            emitter.SetActive(false);
            pools[(int)type].Push(emitter);
        }
    }
}
