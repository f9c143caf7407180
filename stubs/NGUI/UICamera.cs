// Stand-in for the NGUI UI kit's event system: UICamera (the current touch and hovered object,
// the raycast that finds which UI collider takes a point or an object's place, and the host calls
// that deliver a hover, press, click, double click or selection to an object, as the kit does after
// its raycast), UIEventListener and EventDelegate. An event reaches
// the object's components through the engine's SendMessage (OnClick, OnHover, OnPress…), which is
// also how UIEventListener's delegates and the controls' handlers run.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>The UI's event camera. Its static state describes the touch being handled.</summary>
public class UICamera : MonoBehaviour
{
	/// <summary>One touch or mouse button.</summary>
	public class MouseOrTouch
	{
		public Vector2 pos;
		/// <summary>How long, in seconds, the touch was held down before its click.</summary>
		public float clickTime;
	}

	internal static readonly List<UICamera> list = new List<UICamera>();

	/// <summary>The camera of the UI camera handling events.</summary>
	public static Camera currentCamera;
	/// <summary>The touch being handled; its position is lastTouchPosition.</summary>
	public static MouseOrTouch currentTouch = new MouseOrTouch();
	/// <summary>-1, -2, -3 for the left, right and middle mouse buttons, 0 and up for fingers.</summary>
	public static int currentTouchID = -1;
	/// <summary>The object under the pointer, or null.</summary>
	public static GameObject hoveredObject;
	/// <summary>Where the last event happened, in screen pixels; the host sets it before an event where the position matters.</summary>
	public static Vector2 lastTouchPosition;
	/// <summary>The object that has the selection (keyboard focus), or null.</summary>
	public static GameObject selectedObject { get; private set; }
	/// <summary>Whether the selection is a text field still shown, which takes the keys typed.</summary>
	public static bool inputHasFocus { get { return selectedObject != null && selectedObject.activeInHierarchy && selectedObject.GetComponent<UIInput>() != null; } }

	/// <summary>Whether the pointer is over a UI object.</summary>
	public static bool isOverUI { get { return hoveredObject != null; } }

	void Awake()
	{
		list.Add(this);
		if (currentCamera == null)
			currentCamera = GetComponent<Camera>();
	}

	void OnDestroy()
	{
		list.Remove(this);
		if (currentCamera == GetComponent<Camera>())
			currentCamera = null;
	}

	/// <summary>The hovered object is found anew each frame: once it is covered, the hover moves to what covers it; once it is hidden, to the collider on top at its place (as a closed window's button leaves the pointer over the dimmer under it), or it ends.</summary>
	void Update()
	{
		Camera cam = GetComponent<Camera>();
		if (cam != null && cam.orthographic) // the kit lays the UI out a unit a pixel around the screen's centre (UIRoot's pixel-perfect scale): its orthographic camera sees that
			cam.orthographicSize = Screen.height * 0.5f;
		if (hoveredObject != null)
			Hover(CanHit(hoveredObject) ? hoveredObject : TopAt(hoveredObject.transform.position));
	}

	/// <summary>Whether the kit's raycast could hit go: active, with its collider (if any) and button (if any) enabled.</summary>
	static bool CanHit(GameObject go)
	{
		if (go == null || !go.activeInHierarchy) return false;
		Collider col = go.GetComponent<Collider>();
		if (col != null && !col.enabled) return false;
		UIButton button = go.GetComponent<UIButton>();
		return button == null || button.isEnabled;
	}

	/// <summary>The depth of the panel that go is drawn in (its nearest panel's; 0 with none).</summary>
	static int PanelDepth(GameObject go)
	{
		for (Transform t = go.transform; t != null; t = t.parent)
			if (t.GetComponent<UIPanel>() != null)
				return t.GetComponent<UIPanel>().depth;
		return 0;
	}

	/// <summary>The world width and height of a box collider.</summary>
	static Vector2 Extent(BoxCollider box)
	{
		Vector3 size = Vector3.Scale(box.size, box.transform.lossyScale);
		return new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
	}

	/// <summary>The object of the enabled UI collider, at least least wide and high, that covers the world point and is drawn on top (highest panel depth, then widget depth), or null.</summary>
	static GameObject TopAt(Vector3 point, Vector2 least = default)
	{
		GameObject top = null;
		foreach (Object o in Object.FindObjectsOfType(typeof(BoxCollider)))
		{
			BoxCollider box = (BoxCollider)o;
			Vector3 p = box.transform.InverseTransformPoint(point) - box.center;
			if (!box.enabled || !list.Exists(c => box.transform.IsChildOf(c.transform.root)) || Mathf.Abs(p.x) > box.size.x * 0.5f || Mathf.Abs(p.y) > box.size.y * 0.5f
				|| Extent(box).x < least.x || Extent(box).y < least.y)
				continue;
			UIWidget w = box.GetComponent<UIWidget>(), topWidget = top == null ? null : top.GetComponent<UIWidget>();
			if (top == null || (PanelDepth(box.gameObject), w == null ? 0 : w.depth).CompareTo((PanelDepth(top), topWidget == null ? 0 : topWidget.depth)) > 0)
				top = box.gameObject;
		}
		return top;
	}

	/// <summary>What the raycast hits at a screen point (pixels from the bottom left): the top UI collider there, or null for none (the point is off the UI).</summary>
	public static GameObject Raycast(Vector2 screenPos)
	{
		return list.Count == 0 ? null : TopAt(list[0].transform.TransformPoint(new Vector3(screenPos.x - Screen.width * 0.5f, screenPos.y - Screen.height * 0.5f, 0f)));
	}

	/// <summary>What the raycast hits where go lies: a collider of a higher panel depth, no smaller than go's own, that covers its place (so no window's button covers the dimmer under it), else go; null if go can't be hit.</summary>
	public static GameObject Raycast(GameObject go)
	{
		if (!CanHit(go)) return null;
		BoxCollider own = go.GetComponent<BoxCollider>();
		GameObject top = TopAt(go.transform.position, own == null ? Vector2.zero : Extent(own));
		return top != null && PanelDepth(top) > PanelDepth(go) ? top : go;
	}

	static void Notify(GameObject go, string message, object arg)
	{
		if (go != null && go.activeInHierarchy)
			go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
	}

	static void Begin(int touchId)
	{
		currentTouchID = touchId;
		currentTouch.pos = lastTouchPosition;
		if (currentCamera == null && list.Count > 0)
			currentCamera = list[0].GetComponent<Camera>();
	}

	/// <summary>Host call: the pointer moved onto go (null: onto nothing), or onto what covers it. The object it left gets OnHover(false) and OnTooltip(false); the new one gets OnHover(true) and OnTooltip(true).</summary>
	public static void Hover(GameObject go)
	{
		go = Raycast(go);
		if (go == hoveredObject) return;
		GameObject old = hoveredObject;
		hoveredObject = go;
		Notify(old, "OnHover", false);
		Notify(old, "OnTooltip", false);
		Notify(go, "OnHover", true);
		Notify(go, "OnTooltip", true);
	}

	/// <summary>Host call: a button or finger went down (pressed) or up over go; sends OnPress to it, or to what covers it.</summary>
	public static void Press(GameObject go, bool pressed, int touchId = -1)
	{
		if ((go = Raycast(go)) == null) return;
		Begin(touchId);
		Notify(go, "OnPress", pressed);
	}

	/// <summary>Host call: a click on go (or on what covers it), after holding it heldFor seconds: OnPress(true), the selection moves to it, OnPress(false), OnClick.</summary>
	public static void Click(GameObject go, int touchId = -1, float heldFor = 0f)
	{
		if ((go = Raycast(go)) == null) return;
		Begin(touchId);
		currentTouch.clickTime = heldFor;
		Notify(go, "OnPress", true);
		Select(go);
		if (!CanHit(go)) return;
		Notify(go, "OnPress", false);
		Notify(go, "OnClick", null);
	}

	/// <summary>Host call: a second click on go (or on what covers it) soon after a first; sends OnDoubleClick (the host sends the clicks themselves).</summary>
	public static void DoubleClick(GameObject go, int touchId = -1)
	{
		if ((go = Raycast(go)) == null) return;
		Begin(touchId);
		Notify(go, "OnDoubleClick", null);
	}

	/// <summary>Host call: the selection (keyboard focus) moves to go; OnSelect(false) to the old object, OnSelect(true) to go.</summary>
	public static void Select(GameObject go)
	{
		if (go == selectedObject) return;
		GameObject old = selectedObject;
		selectedObject = go;
		Notify(old, "OnSelect", false);
		Notify(go, "OnSelect", true);
	}
}

/// <summary>Turns the UI events an object receives into delegate calls.</summary>
public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate(GameObject go);
	public delegate void BoolDelegate(GameObject go, bool state);

	public VoidDelegate onClick;
	public VoidDelegate onDoubleClick;
	public BoolDelegate onHover;
	public BoolDelegate onTooltip;

	protected void OnClick() { if (onClick != null) onClick(gameObject); }
	protected void OnDoubleClick() { if (onDoubleClick != null) onDoubleClick(gameObject); }
	protected void OnHover(bool isOver) { if (onHover != null) onHover(gameObject, isOver); }
	protected void OnTooltip(bool show) { if (onTooltip != null) onTooltip(gameObject, show); }

	/// <summary>The object's listener, added on first use.</summary>
	public static UIEventListener Get(GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		if (listener == null) listener = go.AddComponent<UIEventListener>();
		return listener;
	}
}

/// <summary>A call to make when a control changes: a method, or a named method of a component.</summary>
public class EventDelegate
{
	public delegate void Callback();

	readonly Callback mCallback;
	readonly MonoBehaviour mTarget;
	readonly string mMethodName;

	public EventDelegate(Callback call)
	{
		mCallback = call;
	}

	public EventDelegate(MonoBehaviour target, string methodName)
	{
		mTarget = target;
		mMethodName = methodName;
	}

	/// <summary>Makes the call; a named method is looked up on the target's type, public or not.</summary>
	public void Execute()
	{
		if (mCallback != null)
		{
			mCallback();
			return;
		}
		if (mTarget == null) return;
		MethodInfo m = mTarget.GetType().GetMethod(mMethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
		if (m != null)
			m.Invoke(mTarget, null);
	}

	/// <summary>Makes every call of the list, in order.</summary>
	internal static void Execute(List<EventDelegate> list)
	{
		foreach (EventDelegate d in list.ToArray())
			d.Execute();
	}
}
