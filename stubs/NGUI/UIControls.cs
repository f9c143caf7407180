// Stand-in for the NGUI UI kit's controls: buttons, toggles, sliders, input fields and popup
// lists. They keep their state and value, run their onChange/onSubmit EventDelegate lists when the
// value changes, and react to the events that UICamera delivers (OnPress, OnHover, OnClick…).
// Nothing is drawn: a button's state stands for its look.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A button whose state (normal, hover, pressed, disabled) follows the pointer.</summary>
public class UIButton : MonoBehaviour
{
	public enum State { Normal, Hover, Pressed, Disabled }

	State mState = State.Normal;
	[SerializeField] bool mIsEnabled = true;

	/// <summary>Whether the button takes input; switching it also switches the object's collider.</summary>
	public bool isEnabled
	{
		get { return mIsEnabled && enabled; }
		set
		{
			mIsEnabled = value;
			Collider col = GetComponent<Collider>();
			if (col != null) col.enabled = value;
			SetState(value ? State.Normal : State.Disabled, false);
		}
	}

	/// <summary>Shows the state; immediate skips the colour fade, which is not drawn here.</summary>
	public virtual void SetState(State state, bool immediate)
	{
		mState = state;
	}

	protected virtual void OnHover(bool isOver)
	{
		if (isEnabled)
			SetState(isOver ? State.Hover : State.Normal, false);
	}

	protected virtual void OnPress(bool isPressed)
	{
		if (!isEnabled) return;
		if (isPressed)
			SetState(State.Pressed, false);
		else
			SetState(UICamera.hoveredObject == gameObject ? State.Hover : State.Normal, false);
	}

	protected virtual void OnDragOver()
	{
		if (isEnabled)
			SetState(State.Pressed, false);
	}

	protected virtual void OnDragOut()
	{
		if (isEnabled)
			SetState(State.Normal, false);
	}
}

/// <summary>A button drawn with one sprite per state.</summary>
public class UIImageButton : MonoBehaviour
{
	[SerializeField] bool mIsEnabled = true;

	/// <summary>Whether the button takes input; switching it also switches the object's collider.</summary>
	public bool isEnabled
	{
		get { return mIsEnabled && enabled; }
		set
		{
			mIsEnabled = value;
			Collider col = GetComponent<Collider>();
			if (col != null) col.enabled = value;
		}
	}
}

/// <summary>A checkbox: a click flips its value, and each change runs onChange.</summary>
public class UIToggle : MonoBehaviour
{
	/// <summary>The value the toggle starts with; setting value before the toggle starts sets this.</summary>
	public bool startsActive;
	/// <summary>Other than 0, the toggles of one group are options: one turned on turns the enabled others off, and it stays on until then.</summary>
	public int group;
	public List<EventDelegate> onChange = new List<EventDelegate>();

	static readonly List<UIToggle> s_enabled = new List<UIToggle>();
	bool mIsActive;
	bool mStarted;

	public bool value
	{
		get { return mStarted ? mIsActive : startsActive; }
		set
		{
			if (!mStarted)
				startsActive = value;
			else if (value != mIsActive && (value || group == 0))
				Set(value);
		}
	}

	void Set(bool state)
	{
		if (state && group != 0)
			foreach (UIToggle other in s_enabled.ToArray())
				if (other != this && other.group == group && other.mIsActive)
					other.Set(false);
		mIsActive = state;
		EventDelegate.Execute(onChange);
	}

	void OnEnable() { s_enabled.Add(this); }
	void OnDisable() { s_enabled.Remove(this); }

	void Start()
	{
		if (mStarted) return;
		mStarted = true;
		mIsActive = startsActive;
	}

	void OnClick()
	{
		if (enabled)
		{
			Start();
			value = !value;
		}
	}
}

/// <summary>A slider with a value from 0 to 1; each change runs onChange.</summary>
public class UISlider : MonoBehaviour
{
	public List<EventDelegate> onChange = new List<EventDelegate>();

	[SerializeField] float mValue = 1f;

	public float value
	{
		get { return mValue; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (v == mValue) return;
			mValue = v;
			EventDelegate.Execute(onChange);
		}
	}
}

/// <summary>A text field shown in its label, typed into while it has the selection; a change runs onChange, Enter runs onSubmit.</summary>
public class UIInput : MonoBehaviour
{
	public UILabel label;
	/// <summary>What the label shows while the value is empty.</summary>
	public string defaultText = "";
	public List<EventDelegate> onChange = new List<EventDelegate>();
	public List<EventDelegate> onSubmit = new List<EventDelegate>();

	[SerializeField] string mValue = "";

	public string value
	{
		get { return mValue; }
		set
		{
			value = value ?? "";
			if (value == mValue) return;
			mValue = value;
			UpdateLabel();
			EventDelegate.Execute(onChange);
		}
	}

	/// <summary>Shows the value, or the default text when it is empty, in the label.</summary>
	public void UpdateLabel()
	{
		if (label != null)
			label.text = mValue.Length > 0 ? mValue : defaultText;
	}

	/// <summary>Host call: the player pressed Enter in this field.</summary>
	public void Submit()
	{
		EventDelegate.Execute(onSubmit);
	}

	/// <summary>While the field has the selection, a typed character is added, Backspace takes the last off and Return submits.</summary>
	void OnGUI()
	{
		Event e = Event.current;
		if (UICamera.selectedObject != gameObject || e.type != EventType.KeyDown) return;
		if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Submit();
		else if (e.keyCode == KeyCode.Backspace) value = mValue.Length > 0 ? mValue.Substring(0, mValue.Length - 1) : mValue;
		else if (e.character != '\0') value = mValue + e.character;
	}
}

/// <summary>A drop-down list of strings; choosing another item runs onChange.</summary>
public class UIPopupList : MonoBehaviour
{
	public List<string> items = new List<string>();
	public List<EventDelegate> onChange = new List<EventDelegate>();

	[SerializeField] string mValue;

	/// <summary>The chosen item; with none chosen, the list shows its first item (choosing that runs onChange).</summary>
	public string value
	{
		get { return string.IsNullOrEmpty(mValue) && items.Count > 0 ? items[0] : mValue; }
		set
		{
			if (value == mValue) return;
			mValue = value;
			EventDelegate.Execute(onChange);
		}
	}

	public void AddItem(string text)
	{
		items.Add(text);
	}

	public void Clear()
	{
		items.Clear();
	}
}
