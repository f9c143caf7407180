using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>Builds the flat, upward-facing quads used as map icons.</summary>
    public static class IconHelper
    {
        /// <summary>
        /// An inactive template object holding a one-unit square quad lying flat (facing up) with
        /// the given material, to be copied with Instantiate.
        /// </summary>
        public static GameObject CreateHorizontalIconPrefab(string name, Material mat)
        {
            GameObject go = new GameObject(name);
            Mesh mesh = new Mesh();
            mesh.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat != null ? new Material(mat) : null;
            go.SetActive(false);
            return go;
        }
    }
}
