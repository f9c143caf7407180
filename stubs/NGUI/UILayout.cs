// Stand-in for the NGUI UI kit's layout parts: panels and their clipping, scroll views, tables,
// screen anchors, content envelopes and drag-and-drop. They move and size objects on the engine
// stand-in's object tree; nothing is drawn or clipped on screen.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A group of widgets with a draw depth and an optional clipping rectangle.</summary>
public class UIPanel : MonoBehaviour
{
	public int depth { get; set; }

	/// <summary>Clipping rectangle: centre x, y and size z, w; a zero size means no clipping.</summary>
	public Vector4 baseClipRegion { get; set; }

	/// <summary>How far the content has scrolled; a scroll view moves the panel and shifts this the other way.</summary>
	public Vector2 clipOffset { get; set; }

	/// <summary>The clipping rectangle after scrolling.</summary>
	public Vector4 finalClipRegion
	{
		get
		{
			Vector4 r = baseClipRegion;
			if (r.z == 0f && r.w == 0f) { r.z = Screen.width; r.w = Screen.height; }
			return new Vector4(r.x + clipOffset.x, r.y + clipOffset.y, r.z, r.w);
		}
	}

	/// <summary>Corners of the clipping rectangle in the panel's space: bottom-left, top-left, top-right, bottom-right.</summary>
	public Vector3[] localCorners
	{
		get
		{
			Vector4 r = finalClipRegion;
			float x0 = r.x - r.z * 0.5f, y0 = r.y - r.w * 0.5f, x1 = x0 + r.z, y1 = y0 + r.w;
			return new Vector3[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
		}
	}

	public Transform cachedTransform { get { return transform; } }

	/// <summary>Hands the panel a widget to draw; nothing is drawn here, so there is nothing to keep.</summary>
	public void AddWidget(UIWidget w)
	{
	}
}

/// <summary>Scrolls its panel's content by moving the panel against its clipping.</summary>
public class UIScrollView : MonoBehaviour
{
	public UIPanel panel { get { return GetComponent<UIPanel>(); } }

	/// <summary>Moves the content by relative.</summary>
	public void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		UIPanel p = panel;
		if (p != null)
			p.clipOffset -= new Vector2(relative.x, relative.y);
	}

	/// <summary>Scrolls back to where the content started.</summary>
	public void ResetPosition()
	{
		UIPanel p = panel;
		if (p != null)
			MoveRelative(new Vector3(p.clipOffset.x, p.clipOffset.y, 0f));
	}

	/// <summary>Marks the content's bounds as changed; they are measured when needed, so nothing is kept.</summary>
	public void InvalidateBounds()
	{
	}
}

/// <summary>Names the scroll view that drags on its object would move; no drag reaches it here.</summary>
public class UIDragScrollView : MonoBehaviour
{
	public UIScrollView scrollView;
}

/// <summary>Lays its active children out in rows and columns.</summary>
public class UITable : MonoBehaviour
{
	public enum Direction { Down }
	public enum Sorting { None, Alphabetic }

	/// <summary>Children per row; 0 puts them all in one row.</summary>
	public int columns;
	public Direction direction = Direction.Down;
	public Sorting sorting;
	public bool keepWithinPanel;

	/// <summary>Places the active children one after another, each cell as big as the child's widgets.</summary>
	public void Reposition()
	{
		List<Transform> children = new List<Transform>();
		for (int i = 0; i < transform.childCount; i++)
		{
			Transform t = transform.GetChild(i);
			if (t.gameObject.activeSelf) children.Add(t);
		}
		if (sorting == Sorting.Alphabetic)
			children.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

		float x = 0f, y = 0f, rowHeight = 0f;
		int col = 0;
		foreach (Transform t in children)
		{
			Bounds b = NGUIMath.CalculateRelativeWidgetBounds(t, false);
			Vector3 p = t.localPosition;
			p.x = x - b.min.x;
			p.y = direction == Direction.Down ? y - b.max.y : y - b.min.y;
			t.localPosition = p;
			x += b.size.x;
			rowHeight = Mathf.Max(rowHeight, b.size.y);
			if (columns > 0 && ++col >= columns)
			{
				y += direction == Direction.Down ? -rowHeight : rowHeight;
				x = 0f;
				rowHeight = 0f;
				col = 0;
			}
		}
	}
}

/// <summary>Keeps its object at a side or corner of the screen.</summary>
public class UIAnchor : MonoBehaviour
{
	public enum Side { BottomLeft, Left, TopLeft, Top, TopRight, Right, BottomRight, Bottom, Center }

	public Side side = Side.Center;

	void Update()
	{
		int i = (int)side;
		float[] fx = { 0f, 0f, 0f, 0.5f, 1f, 1f, 1f, 0.5f, 0.5f };
		float[] fy = { 0f, 0.5f, 1f, 1f, 1f, 0.5f, 0f, 0f, 0.5f };
		transform.localPosition = new Vector3((fx[i] - 0.5f) * Screen.width, (fy[i] - 0.5f) * Screen.height, transform.localPosition.z);
	}
}

/// <summary>Resizes its widget to cover the widgets under targetRoot (by default its parent).</summary>
public class EnvelopContent : MonoBehaviour
{
	public Transform targetRoot;

	public void Execute()
	{
		UIWidget w = GetComponent<UIWidget>();
		Transform parent = transform.parent;
		if (w == null || parent == null) return;
		Bounds b = NGUIMath.CalculateRelativeWidgetBounds(parent, targetRoot != null ? targetRoot : parent, false, w);
		w.width = Mathf.RoundToInt(b.size.x);
		w.height = Mathf.RoundToInt(b.size.y);
		Vector2 po = w.pivotOffset;
		transform.localPosition = new Vector3(b.min.x + po.x * w.width, b.min.y + po.y * w.height, transform.localPosition.z);
	}
}

/// <summary>An object that can be dragged to another parent. While dragged it sits under the drag-drop root with its input switched off.</summary>
public class UIDragDropItem : MonoBehaviour
{
	/// <summary>Whether the item can be dragged.</summary>
	public bool interactable = true;

	protected Transform mTrans;
	protected Transform mParent;
	protected UIButton mButton;
	protected Collider mCollider;
	protected Collider2D mCollider2D;
	protected UIDragScrollView mDragScrollView;
	protected bool mDragging;

	protected virtual void Start()
	{
		mTrans = transform;
		mButton = GetComponent<UIButton>();
		mCollider = GetComponent<Collider>();
		mCollider2D = GetComponent<Collider2D>();
		mDragScrollView = GetComponent<UIDragScrollView>();
	}

	/// <summary>A drag begins with OnDragStart; the press alone changes nothing.</summary>
	protected virtual void OnPress(bool isPressed)
	{
	}

	protected virtual void OnDragStart()
	{
		if (!interactable || !enabled || mDragging) return;
		mDragging = true;
		OnDragDropStart();
	}

	protected virtual void OnDrag(Vector2 delta)
	{
		if (mDragging && enabled)
			mTrans.localPosition += new Vector3(delta.x, delta.y, 0f);
	}

	protected virtual void OnDragEnd()
	{
		if (!mDragging) return;
		mDragging = false;
		OnDragDropRelease(UICamera.hoveredObject);
	}

	/// <summary>Lifts the item out of its parent onto the drag-drop root and switches its input off.</summary>
	protected virtual void OnDragDropStart()
	{
		if (mTrans == null) Start();
		if (mButton != null) mButton.isEnabled = false;
		else if (mCollider != null) mCollider.enabled = false;
		else if (mCollider2D != null) mCollider2D.enabled = false;
		if (mDragScrollView != null) mDragScrollView.enabled = false;
		mParent = mTrans.parent;
		if (UIDragDropRoot.root != null)
			mTrans.parent = UIDragDropRoot.root;
		NGUITools.MarkParentAsChanged(gameObject);
	}

	/// <summary>Drops the item: it goes under surface, or back to its parent when there is none, and its input is switched back on.</summary>
	protected virtual void OnDragDropRelease(GameObject surface)
	{
		mTrans.parent = surface != null ? surface.transform : mParent;
		if (mButton != null) mButton.isEnabled = true;
		else if (mCollider != null) mCollider.enabled = true;
		else if (mCollider2D != null) mCollider2D.enabled = true;
		if (mDragScrollView != null) mDragScrollView.enabled = true;
		NGUITools.MarkParentAsChanged(gameObject);
	}
}

/// <summary>Marks the object that dragged items sit under while they are dragged.</summary>
public class UIDragDropRoot : MonoBehaviour
{
	public static Transform root;

	void OnEnable() { root = transform; }

	void OnDisable() { if (root == transform) root = null; }
}
