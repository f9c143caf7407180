using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

/// <summary>
/// Routes keyboard hot keys and map taps to the parts of the game that registered for them.
/// A modal key handler (the top of a stack) takes every key while it is there; otherwise the
/// hot-key consumers are asked in priority order (highest first, the latest of equal priority
/// first) until one consumes the key. Taps on a registered Unity GUI area, or while input is
/// blocked, reach no tap consumer. The component is added to a scene object on first use.
/// Fingers come from the gesture kit's global events: a finger tap is a tap of button -1; when the
/// last finger lifts, one finger that moved drags the view, and two pinch it.
/// </summary>
public class InputManager : MonoBehaviour {
	public interface IHotKeyConsumer {
		bool OnKey(HotKey.HotKeyCommand command, bool down);
	}

	public interface ITapEventConsumer {
		bool OnTap(int numDown, int button, Vector2 fingerPos);
	}

	class Registration<T> {
		public T Consumer;
		public int Priority;
	}

	static readonly List<Registration<IHotKeyConsumer>> hotKeyConsumers = new List<Registration<IHotKeyConsumer>>();
	static readonly List<Registration<ITapEventConsumer>> tapConsumers = new List<Registration<ITapEventConsumer>>();
	static readonly List<IHotKeyConsumer> modalKeyHandlers = new List<IHotKeyConsumer>();
	static readonly List<KeyValuePair<object, Rect>> guiAreas = new List<KeyValuePair<object, Rect>>();
	static readonly Dictionary<HotKey, float> repeatTimes = new Dictionary<HotKey, float>();
	static readonly Dictionary<int, Vector2> fingerStarts = new Dictionary<int, Vector2>();
	static readonly Dictionary<int, Vector2> fingerEnds = new Dictionary<int, Vector2>();
	static InputManager instance;

	public static bool InputBlocked { get; private set; }

	/// <summary>True once a touch has been seen; the mouse tooltips are then off.</summary>
	public static bool IsTouchControlled { get; private set; }

	static void EnsureInstance() {
		if (instance == null) {
			GameObject go = new GameObject("InputManager");
			instance = go.AddComponent<InputManager>();
		}
	}

	static void Insert<T>(List<Registration<T>> list, T consumer, int priority) {
		list.RemoveAll(r => ReferenceEquals(r.Consumer, consumer));
		int i = 0;
		while (i < list.Count && list[i].Priority > priority)
			++i;
		list.Insert(i, new Registration<T> { Consumer = consumer, Priority = priority });
		EnsureInstance();
	}

	public static void RegisterForHotKeyEvents(IHotKeyConsumer consumer, int priority) {
		Insert(hotKeyConsumers, consumer, priority);
	}

	/// <summary>
	/// Registers an Escape handler: it is asked on the pause-menu key and consumes it by
	/// returning true.
	/// </summary>
	public static void RegisterForHotKeyEvents(Func<bool> escapeHandler, int priority) {
		RegisterForHotKeyEvents(new UIHelper.ConditionalEscapeKeyHandler(escapeHandler), priority);
	}

	public static void RegisterForTapEvents(ITapEventConsumer consumer, int priority) {
		Insert(tapConsumers, consumer, priority);
	}

	/// <summary>
	/// Removes every registration of the owner: hot keys, taps and GUI areas.
	/// </summary>
	public static void UnregisterAll(object owner) {
		hotKeyConsumers.RemoveAll(r => ReferenceEquals(r.Consumer, owner));
		tapConsumers.RemoveAll(r => ReferenceEquals(r.Consumer, owner));
		ReleaseAllUnityGUIAreas(owner);
	}

	public static void AddModalKeyHandler(IHotKeyConsumer handler) {
		modalKeyHandlers.Add(handler);
		EnsureInstance();
	}

	public static void PopModalKeyHandler() {
		if (modalKeyHandlers.Count > 0)
			modalKeyHandlers.RemoveAt(modalKeyHandlers.Count - 1);
	}

	public static void RemoveModalKeyHandler(IHotKeyConsumer handler) {
		modalKeyHandlers.Remove(handler);
	}

	public static void ClearAllModalKeyHandlers() {
		modalKeyHandlers.Clear();
	}

	public static void BlockAllInput(bool block) {
		InputBlocked = block;
	}

	/// <summary>
	/// A screen area (GUI coordinates, origin top left) drawn by the owner; taps on it are its own.
	/// </summary>
	public static void RegisterUnityGUIArea(object owner, Rect area) {
		guiAreas.Add(new KeyValuePair<object, Rect>(owner, area));
	}

	public static void ReleaseUnityGUIArea(object owner, Rect area) {
		guiAreas.RemoveAll(a => ReferenceEquals(a.Key, owner) && a.Value == area);
	}

	public static void ReleaseAllUnityGUIAreas(object owner) {
		guiAreas.RemoveAll(a => ReferenceEquals(a.Key, owner));
	}

	public static bool CtrlKeyPressed() {
		return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
	}

	/// <summary>
	/// True when the screen position (origin bottom left) lies on a registered GUI area.
	/// </summary>
	public static bool IsOverUnityGUI(Vector2 screenPos) {
		Vector2 guiPos = new Vector2(screenPos.x, Screen.height - screenPos.y);
		return guiAreas.Exists(a => guiPos.x >= a.Value.x && guiPos.x < a.Value.x + a.Value.width
			&& guiPos.y >= a.Value.y && guiPos.y < a.Value.y + a.Value.height);
	}

	/// <summary>
	/// Hands a hot key to the modal handler on top, else to the consumers in order until one
	/// takes it. Returns whether it was taken.
	/// </summary>
	public static bool SendHotKey(HotKey.HotKeyCommand command, bool down) {
		if (modalKeyHandlers.Count > 0)
			return modalKeyHandlers[modalKeyHandlers.Count - 1].OnKey(command, down);
		if (InputBlocked)
			return false;
		foreach (var r in hotKeyConsumers.ToArray()) {
			if (r.Consumer.OnKey(command, down))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Hands a tap to the consumers in order until one takes it.
	/// </summary>
	public static bool SendTap(int numDown, int button, Vector2 fingerPos) {
		if (InputBlocked || IsOverUnityGUI(fingerPos))
			return false;
		foreach (var r in tapConsumers.ToArray()) {
			if (r.Consumer.OnTap(numDown, button, fingerPos))
				return true;
		}
		return false;
	}

	void OnEnable() {
		FingerGestures.OnFingerDown += FingerDown;
		FingerGestures.OnFingerUp += FingerUp;
		FingerGestures.OnFingerTap += FingerTap;
	}

	void OnDisable() {
		FingerGestures.OnFingerDown -= FingerDown;
		FingerGestures.OnFingerUp -= FingerUp;
		FingerGestures.OnFingerTap -= FingerTap;
	}

	void FingerTap(int fingerIndex, Vector2 fingerPos) {
		if (!UICamera.isOverUI)
			SendTap(1, -1, fingerPos);
	}

	void FingerDown(int fingerIndex, Vector2 fingerPos) {
		if (!UICamera.isOverUI)
			fingerStarts[fingerIndex] = fingerPos;
	}

	/// <summary>
	/// Once every finger that went down off the UI kit's objects has lifted: one that moved drags
	/// the ground under it along, two zoom the view by the change of their distance (apart: nearer).
	/// </summary>
	void FingerUp(int fingerIndex, Vector2 fingerPos, float timeHeldDown) {
		if (!fingerStarts.ContainsKey(fingerIndex))
			return;
		fingerEnds[fingerIndex] = fingerPos;
		if (fingerEnds.Count < fingerStarts.Count)
			return;
		List<Vector2> starts = new List<Vector2>(fingerStarts.Values), ends = new List<Vector2>(fingerStarts.Keys.Count);
		foreach (int finger in fingerStarts.Keys)
			ends.Add(fingerEnds[finger]);
		fingerStarts.Clear();
		fingerEnds.Clear();
		if (InputBlocked || CameraController.Instance == null || IsOverUnityGUI(starts[0]))
			return;
		if (starts.Count == 1 && ends[0] != starts[0])
			CameraController.Instance.Drag(starts[0], ends[0]);
		else if (starts.Count == 2 && starts[0] != starts[1])
			CameraController.Instance.Pinch((starts[0] + starts[1]) / 2f, Vector2.Distance(ends[0], ends[1]) / Vector2.Distance(starts[0], starts[1]));
	}

	/// <summary>Whether keys typed now are a text field's: an immediate-mode GUI field's or the UI kit's selected input.</summary>
	static bool TextFieldHasKeys { get { return GUIUtility.keyboardControl != 0 || UICamera.inputHasFocus; } }

	void Update() {
		if (Input.touchCount > 0)
			IsTouchControlled = true;

		// Held keys (camera moves) repeat at their own rate, in frame time; keys typed into a GUI text field, or held with Ctrl or Alt (Ctrl+S), are another's.
		foreach (HotKey hk in HotKey.HotKeys) {
			if (!hk.NotifyOnKeyDown)
				continue;
			if (hk.TestKeyDown() && !TextFieldHasKeys && !CtrlKeyPressed() && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) {
				float left;
				if (repeatTimes.TryGetValue(hk, out left))
					left -= Time.unscaledDeltaTime;
				if (left <= 0.001f) {
					left = hk.RepeatTime;
					SendHotKey(hk.Command, true);
				}
				repeatTimes[hk] = left;
			}
			else if (repeatTimes.Remove(hk)) {
				SendHotKey(hk.Command, false);
			}
		}

		for (int button = 0; button < 2; ++button) {
			if (Input.GetMouseButtonUp(button) && UICamera.hoveredObject == null)
				SendTap(1, button, Input.mousePosition);
		}
	}

	void OnGUI() {
		Event e = Event.current;
		if (e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None || TextFieldHasKeys)
			return;
		EventModifiers mods = e.modifiers & (EventModifiers.Control | EventModifiers.Alt | EventModifiers.Shift);
		HotKey hk = HotKey.HotKeys.Find(h => !h.NotifyOnKeyDown && h.TestMatches(e.keyCode, mods));
		if (hk != null)
			SendHotKey(hk.Command, true);
	}
}
