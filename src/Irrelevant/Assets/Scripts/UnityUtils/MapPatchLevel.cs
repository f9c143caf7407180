using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// One level of detail of a map patch. MeshData holds a mesh that is built away from the
    /// engine (roads, borders) before it is handed to a renderer: one triangle list per material.
    /// </summary>
    public class MapPatchLevel
    {
        public class MeshData
        {
            public Vector3[] vertices;
            public Vector2[] uv;
            public Vector3[] normals;
            public List<int[]> triangles = new List<int[]>();

            public void SetTriangles(int[] tris, int submesh)
            {
                while (triangles.Count <= submesh)
                    triangles.Add(new int[0]);
                triangles[submesh] = tris;
            }
        }
    }
}
