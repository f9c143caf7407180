using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A flat piece of ground set into the terrain, such as a settlement's base: the terrain under
    /// Bounds is levelled to BaseHeight and blended into the hexes around it (HeightMapManager).
    /// Bounds are in world x and z.
    /// </summary>
    public class EmbeddedMesh
    {
        private static List<EmbeddedMesh> embeds = new List<EmbeddedMesh>();

        public readonly Rect Bounds;
        public readonly float BaseHeight;
        public readonly Vector3 WorldPos;
        public bool Visible { get; private set; }
        public SeasonType Season { get; private set; }

        public EmbeddedMesh(SettlementDescription.BaseSpec spec, Vector2 centre)
        {
            Bounds = new Rect(centre.x - spec.Width / 2f, centre.y - spec.Depth / 2f, spec.Width, spec.Depth);
            BaseHeight = spec.Height;
            WorldPos = new Vector3(centre.x, BaseHeight, centre.y);
        }

        public float GetRadius()
        {
            return Mathf.Max(Bounds.width, Bounds.height) / 2f;
        }

        public void SetVisible(bool visible)
        {
            Visible = visible;
        }

        public void Destroy()
        {
            Visible = false;
        }

        public static void AddEmbeddedMesh(EmbeddedMesh em)
        {
            embeds.Add(em);
        }

        public static void RemoveEmbeddedMesh(EmbeddedMesh em)
        {
            embeds.Remove(em);
        }

        public static void ClearAll()
        {
            embeds.Clear();
        }

        /// <summary>
        /// The meshes whose bounds overlap the area; null when there are none.
        /// </summary>
        public static List<EmbeddedMesh> GetEmbedsForArea(Rect area)
        {
            List<EmbeddedMesh> found = embeds.FindAll(x => x.Bounds.Overlaps(area));
            return found.Count == 0 ? null : found;
        }

        public static void ChangeSeasonAll(SeasonType season)
        {
            foreach (EmbeddedMesh em in embeds)
                em.Season = season;
        }
    }
}
