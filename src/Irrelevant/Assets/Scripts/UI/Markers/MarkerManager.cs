using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
    /// <summary>
    /// The map markers of the player turn: the planned move path of each stack or split (by its
    /// unique ID), the selection ring, and the hex markers. A success or failure marker answers an
    /// order and fades after a short time; Update ages them.
    /// </summary>
    internal static class MarkerManager
    {
        public enum MarkerStyle
        {
            Selection,
            Success,
            Failed,
        }

        /// <summary>How long a success or failure marker stays, in seconds.</summary>
        public const float FeedbackMarkerTime = 1.0f;

        public class PathMarker
        {
            public HexMovePath Path;
            public int NextTurnStartStep;
            public bool Active;
            public float Facing;
        }

        public class HexMarker
        {
            public SPos Pos;
            public MarkerStyle Style;
            /// <summary>Seconds left; a plain hex marker stays until hidden.</summary>
            public float TimeLeft = float.MaxValue;
        }

        private static readonly Dictionary<int, PathMarker> paths = new Dictionary<int, PathMarker>();
        private static readonly List<HexMarker> hexMarkers = new List<HexMarker>();

        public static bool SelectionMarkerVisible { get; private set; }
        public static SPos SelectionPos { get; private set; }
        public static int SelectionRadius { get; private set; }
        public static MarkerStyle SelectionStyle { get; private set; }

        public static void ShowPath(HexMovePath path, int nextTurnStartStep, int id, bool active, float facing)
        {
            if (path == null)
            {
                ClearPath(id);
                return;
            }
            paths[id] = new PathMarker { Path = path, NextTurnStartStep = nextTurnStartStep, Active = active, Facing = facing };
        }

        public static void ClearPath(int id)
        {
            paths.Remove(id);
        }

        public static void ClearAllPaths()
        {
            paths.Clear();
        }

        public static void ShowSelectionMarker(SPos pos, int radius, MarkerStyle style)
        {
            SelectionPos = pos;
            SelectionRadius = radius;
            SelectionStyle = style;
            SelectionMarkerVisible = true;
        }

        public static void HideSelectionMarker()
        {
            SelectionMarkerVisible = false;
        }

        public static void ShowHexMarker(SPos pos, MarkerStyle style)
        {
            hexMarkers.Add(new HexMarker { Pos = pos, Style = style });
        }

        public static void ShowSuccessMarker(SPos pos, MarkerStyle style)
        {
            hexMarkers.Add(new HexMarker { Pos = pos, Style = MarkerStyle.Success, TimeLeft = FeedbackMarkerTime });
        }

        public static void ShowFailedMarker(SPos pos, MarkerStyle style)
        {
            hexMarkers.Add(new HexMarker { Pos = pos, Style = MarkerStyle.Failed, TimeLeft = FeedbackMarkerTime });
        }

        public static void HideAllHexMarkers()
        {
            hexMarkers.Clear();
        }

        /// <summary>
        /// Ages the success and failure markers and drops those whose time is up.
        /// </summary>
        public static void Update(float deltaTime)
        {
            foreach (HexMarker m in hexMarkers)
            {
                if (m.TimeLeft != float.MaxValue)
                    m.TimeLeft -= deltaTime;
            }
            hexMarkers.RemoveAll(m => m.TimeLeft <= 0);
        }
    }

    /// <summary>
    /// An icon standing on a map hex (battle, encounter, resource, mission…), with a collider so
    /// that it can be hovered for its tooltip.
    /// </summary>
    internal class SpriteMarker
    {
        public SPos hex;
        public int tag;
        public string spriteName;
        public Color color;
        public int renderQueue;
        public GameObject gameObject;
    }

    internal static class SpriteMarkerManager
    {
        private static readonly List<SpriteMarker> markers = new List<SpriteMarker>();

        public static SpriteMarker AddSpriteHexMarker(UIAtlas atlas, string spriteName, SPos hex, Color color, int tag, int renderQueue = 0)
        {
            SpriteMarker m = new SpriteMarker { hex = hex, tag = tag, spriteName = spriteName, color = color, renderQueue = renderQueue };
            m.gameObject = new GameObject("SpriteMarker " + spriteName);
            // on the hex as drawn, as the map's hex picking (SMap.GetRayIntersection) finds it
            Vector3 pos = SMap.SquareCenterToWorld(hex);
            pos.y = HeightMapManager.GetApparentLimitedHeightAtPoint(pos.x, pos.z);
            m.gameObject.transform.position = pos;
            // the icon lies on its hex, a hex wide and a row deep (the square SMap.WorldToSquare gives the hex): all of it takes the pointer
            m.gameObject.AddComponent<BoxCollider>().size = new Vector3(64f, 0f, 55.425625f);
            markers.Add(m);
            return m;
        }

        public static SpriteMarker GetSpriteMarkerWithCollider(Collider collider)
        {
            return markers.Find(m => m.gameObject != null && m.gameObject == collider.gameObject);
        }

        public static void RemoveSpriteMarker(SPos hex, UIHelper.SpriteMarkerTag tag)
        {
            RemoveWhere(m => m.hex == hex && m.tag == (int)tag);
        }

        public static void RemoveAllSpriteMarkers(UIHelper.SpriteMarkerTag tag)
        {
            RemoveWhere(m => m.tag == (int)tag);
        }

        public static void RemoveAll()
        {
            RemoveWhere(m => true);
        }

        private static void RemoveWhere(System.Predicate<SpriteMarker> match)
        {
            foreach (SpriteMarker m in markers.FindAll(match))
            {
                if (m.gameObject != null)
                    Object.Destroy(m.gameObject);
            }
            markers.RemoveAll(match);
        }
    }
}
