using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// The view of the map through the main camera: after each frame UpdateView finds the hex at
    /// the centre of the screen, which the map patches around it are drawn for.
    /// </summary>
    public class MapViewer
    {
        public static MapViewer current;

        public SMap SMap;
        public SPos CentreHex { get; private set; }

        public void UpdateView()
        {
            SMap map = SMap ?? SMap.Current;
            Camera cam = Camera.main;
            if (map == null || cam == null)
                return;
            SPos centre = map.GetRayIntersectionSquare(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)));
            if (map.OnMap(centre))
                CentreHex = centre;
        }
    }
}
