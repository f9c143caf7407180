using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Decides what a drag-and-drop container accepts and what a drop onto it does.
    /// </summary>
    internal interface IDragDropAdaptor
    {
        bool CanAccept(Component item);
        void Drop(Component item);
    }
}
