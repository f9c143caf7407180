using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers.TerrainUshader
{
    /// <summary>
    /// The pool of meshes that map patches draw their terrain with, made once when the game
    /// world starts so that scrolling over the map reuses meshes instead of making new ones.
    /// </summary>
    public static class PatchBufferManager
    {
        private const int PoolSize = 64;
        private static Stack<Mesh> free = new Stack<Mesh>();

        public static void Init()
        {
            free.Clear();
            for (int i = 0; i < PoolSize; ++i)
                free.Push(new Mesh());
        }
    }
}
