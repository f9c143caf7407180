using System;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// A card standing over a map hex in the improvement mode of the settlement screen: a farm,
    /// clearing, road or external building that is available, being built, halted or existing.
    /// It follows its hex on screen, and a click on it is reported with the state of Ctrl.
    /// </summary>
    internal class ImprovementCard : MonoBehaviour
    {
        public enum Status
        {
            Available,
            Building,
            Halted,
            Existing,
        }

        public event Action<ImprovementCard, bool> Clicked;

        public BuildingType Building { get; set; }
        public TerrainType.ImprovementPotential Improvement { get; set; }
        public Status CurrentStatus { get; set; }
        public Vector3 WorldPos { get; set; }
        public bool CanDrag { get; set; }
        public bool Selected { get; private set; }

        public void Select(bool select)
        {
            Selected = select;
            UISprite highlight = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "Selected", false);
            if (highlight != null)
                highlight.enabled = select;
        }

        void LateUpdate()
        {
            Camera world = Camera.main;
            Camera ui = UICamera.currentCamera;
            if (world == null || ui == null)
                return;
            Vector3 screen = world.WorldToScreenPoint(WorldPos);
            Vector3 p = ui.ScreenToWorldPoint(screen);
            p.z = transform.position.z;
            transform.position = p;
        }

        void OnClick()
        {
            if (Clicked != null)
                Clicked(this, InputManager.CtrlKeyPressed());
        }
    }
}
