/*
 * Lets a parent receive drag start, drag delta, drag end and press events passed on from a child,
 * with CanDrag saying whether dragging is allowed.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
	internal interface IDraggableByChild
	{
		bool CanDrag
		{
			get;
		}

		void ReceiveDragStart();

		void ReceiveOnDrag(Vector2 delta);

		void ReceiveDragEnd();

		void ReceiveOnPressed(bool isPressed);
	}
}
