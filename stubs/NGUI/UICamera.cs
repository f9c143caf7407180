// Stand-in for the NGUI UI kit's event system: UICamera (the current touch and hovered object,
// and the host calls that deliver a hover, press, click, double click or selection to an
// object, as the kit does after its raycast), UIEventListener and EventDelegate. An event reaches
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

	/// <summary>Whether the kit's raycast could hit go: active, with its collider (if any) and button (if any) enabled.</summary>
	static bool CanHit(GameObject go)
	{
		if (go == null || !go.activeInHierarchy) return false;
		Collider col = go.GetComponent<Collider>();
		if (col != null && !col.enabled) return false;
		UIButton button = go.GetComponent<UIButton>();
		return button == null || button.isEnabled;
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

	/// <summary>Host call: the pointer moved onto go (null: onto nothing). The object it left gets OnHover(false) and OnTooltip(false); go gets OnHover(true) and OnTooltip(true).</summary>
	public static void Hover(GameObject go)
	{
		if (go != null && !CanHit(go)) go = null;
		if (go == hoveredObject) return;
		GameObject old = hoveredObject;
		hoveredObject = go;
		Notify(old, "OnHover", false);
		Notify(old, "OnTooltip", false);
		Notify(go, "OnHover", true);
		Notify(go, "OnTooltip", true);
	}

	/// <summary>Host call: a button or finger went down (pressed) or up over go; sends OnPress.</summary>
	public static void Press(GameObject go, bool pressed, int touchId = -1)
	{
		if (!CanHit(go)) return;
		Begin(touchId);
		Notify(go, "OnPress", pressed);
	}

	/// <summary>Host call: a click on go, after holding it heldFor seconds: OnPress(true), the selection moves to go, OnPress(false), OnClick.</summary>
	public static void Click(GameObject go, int touchId = -1, float heldFor = 0f)
	{
		if (!CanHit(go)) return;
		Begin(touchId);
		currentTouch.clickTime = heldFor;
		Notify(go, "OnPress", true);
		Select(go);
		if (!CanHit(go)) return;
		Notify(go, "OnPress", false);
		Notify(go, "OnClick", null);
	}

	/// <summary>Host call: a second click on go soon after a first; sends OnDoubleClick (the host sends the clicks themselves).</summary>
	public static void DoubleClick(GameObject go, int touchId = -1)
	{
		if (!CanHit(go)) return;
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
