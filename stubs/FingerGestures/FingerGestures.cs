// Stand-in for the FingerGestures touch-gesture kit: the toolbox base class (TBComponent) and the
// global finger events (down, up, tap), with host calls that report a finger down, up, tap or long
// press. No gesture is recognised from raw input here: the host says which gesture happened on which
// object.
using System.Reflection;
using UnityEngine;

/// <summary>
/// Base of the toolbox components (TBTap, TBFingerDown…): keeps the finger that raised the last
/// gesture and sends the component's message to its own object.
/// </summary>
public abstract class TBComponent : MonoBehaviour
{
	/// <summary>Callback type of the toolbox events; the sender is the component itself.</summary>
	public delegate void EventHandler<T>(T sender) where T : TBComponent;

	/// <summary>A message (method name) sent to the component's object when its gesture fires.</summary>
	[System.Serializable]
	public class Message
	{
		public string methodName;

		public Message(string methodName)
		{
			this.methodName = methodName;
		}
	}

	/// <summary>Index of the finger that raised the last gesture.</summary>
	public int FingerIndex { get; protected set; }

	/// <summary>Screen position of the finger that raised the last gesture.</summary>
	public Vector2 FingerPos { get; protected set; }

	/// <summary>Calls the message's method, with this component as its argument, on every component of this object.</summary>
	protected void Send(Message msg)
	{
		gameObject.SendMessage(msg.methodName, this, SendMessageOptions.DontRequireReceiver);
	}
}

/// <summary>
/// The kit's global finger events, and the calls through which the host reports the gestures
/// the kit would have recognised.
/// </summary>
public static class FingerGestures
{
	public delegate void FingerDownEventHandler(int fingerIndex, Vector2 fingerPos);
	public delegate void FingerUpEventHandler(int fingerIndex, Vector2 fingerPos, float timeHeldDown);
	public delegate void FingerTapEventHandler(int fingerIndex, Vector2 fingerPos);

	/// <summary>Fired on every finger (or mouse button) press, wherever it lands.</summary>
	public static event FingerDownEventHandler OnFingerDown;

	/// <summary>Fired on every finger release, wherever it is.</summary>
	public static event FingerUpEventHandler OnFingerUp;

	/// <summary>Fired on every tap, wherever it lands.</summary>
	public static event FingerTapEventHandler OnFingerTap;

	/// <summary>Host call: a finger went down at fingerPos, over target (null when over nothing).</summary>
	public static void ReportFingerDown(GameObject target, int fingerIndex, Vector2 fingerPos)
	{
		if (OnFingerDown != null)
			OnFingerDown(fingerIndex, fingerPos);
		Raise(target, "RaiseFingerDown", fingerIndex, fingerPos);
	}

	/// <summary>Host call: a finger that was held down for timeHeldDown seconds went up over target.</summary>
	public static void ReportFingerUp(GameObject target, int fingerIndex, Vector2 fingerPos, float timeHeldDown)
	{
		if (OnFingerUp != null)
			OnFingerUp(fingerIndex, fingerPos, timeHeldDown);
		Raise(target, "RaiseFingerUp", fingerIndex, fingerPos, timeHeldDown);
	}

	/// <summary>Host call: a tap on target.</summary>
	public static void ReportTap(GameObject target, int fingerIndex, Vector2 fingerPos)
	{
		if (OnFingerTap != null)
			OnFingerTap(fingerIndex, fingerPos);
		Raise(target, "RaiseTap", fingerIndex, fingerPos);
	}

	/// <summary>Host call: a long press on target.</summary>
	public static void ReportLongPress(GameObject target, int fingerIndex, Vector2 fingerPos)
	{
		Raise(target, "RaiseLongPress", fingerIndex, fingerPos);
	}

	/// <summary>Calls the gesture's Raise method on each enabled toolbox component of target that has it.</summary>
	static void Raise(GameObject target, string method, params object[] args)
	{
		if (target == null || !target.activeInHierarchy)
			return;
		foreach (TBComponent c in target.GetComponents<TBComponent>())
		{
			MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public);
			if (m != null && c.enabled)
				m.Invoke(c, args);
		}
	}
}
