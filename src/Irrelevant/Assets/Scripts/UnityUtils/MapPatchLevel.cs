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

            /// <summary>
            /// A mesh of this data, the triangle lists in material order one after another.
            /// markDynamic tells the renderer the mesh is rebuilt often; the engine stand-in keeps
            /// no buffers, so it changes nothing there.
            /// </summary>
            public Mesh CreateMesh(bool markDynamic)
            {
                Mesh mesh = new Mesh();
                mesh.vertices = vertices;
                mesh.uv = uv;
                mesh.normals = normals;
                List<int> all = new List<int>();
                foreach (int[] t in triangles)
                    all.AddRange(t);
                mesh.triangles = all.ToArray();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
