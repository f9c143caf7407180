// Stand-in for the game engine's UnityEngine assembly: the immediate-mode GUI (GUI, GUILayout, styles,
// skins, Event). Nothing is drawn; controls answer the frame's input event (a button is clicked when
// the mouse goes up inside it, a text field pressed takes the typed keys, a slider pressed takes the
// value at that point), with groups, scroll views and windows offsetting and clipping their contents
// and making the event's mouse position local to them. The repaint pass lists what it would draw (GUI.drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, Repaint, Used }

	[Flags]
	public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

	/// <summary>A GUI input event; the frame loop sends OnGUI once for each of the frame's presses and releases, then for a repaint.</summary>
	public class Event
	{
		public static Event current { get; set; }

		public EventType type { get; set; }
		public Vector2 mousePosition { get; set; }
		public int button { get; set; }
		public KeyCode keyCode { get; set; }
		/// <summary>The character a KeyDown types, or '\0'.</summary>
		public char character { get; set; }
		public EventModifiers modifiers { get; set; }
		public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag; } }
		public EventType GetTypeForControl(int controlID) { return type; }
		/// <summary>Marks the event as handled: later controls ignore it.</summary>
		public void Use() { type = EventType.Used; }
	}

	public enum FocusType { Passive }

	/// <summary>Style of a font: read and copied by UI labels.</summary>
	public enum FontStyle { Normal }

	public static class GUIUtility
	{
		static int s_lastId;
		public static int GetControlID(int hint, FocusType focus) { return ++s_lastId; }
		/// <summary>The text field that takes the typed keys (0: none); a field that is no longer drawn loses them.</summary>
		public static int keyboardControl { get { return GUI.s_keyboardFocus < 0 ? 0 : GUI.s_keyboardFocus; } }
	}

	/// <summary>The look of one state of a control.</summary>
	public class GUIStyleState
	{
		public Texture2D background { get; set; }
		public Color textColor { get; set; } = Color.black;
	}

	/// <summary>The look of a control.</summary>
	public class GUIStyle
	{
		public GUIStyle() { }
		public GUIStyle(GUIStyle other)
		{
			name = other.name;
			normal = Copy(other.normal);
			hover = Copy(other.hover);
			active = Copy(other.active);
			border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
			padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
			wordWrap = other.wordWrap;
			fontSize = other.fontSize;
			stretchWidth = other.stretchWidth;
			stretchHeight = other.stretchHeight;
		}

		static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }

		public string name { get; set; } = "";
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public GUIStyleState hover { get; set; } = new GUIStyleState();
		public GUIStyleState active { get; set; } = new GUIStyleState();
		public RectOffset border { get; set; } = new RectOffset();
		public RectOffset padding { get; set; } = new RectOffset();
		public bool wordWrap { get; set; }
		public int fontSize { get; set; }
		public bool stretchWidth { get; set; } = true;
		public bool stretchHeight { get; set; }

		/// <summary>Height of the content at the width: one line per (fontSize or 13) * 1.5 pixels, plus padding.</summary>
		public float CalcHeight(GUIContent content, float width)
		{
			float line = Mathf.Ceil((fontSize > 0 ? fontSize : 13) * 1.5f);
			int lines = content == null || string.IsNullOrEmpty(content.text) ? 1 : content.text.Split('\n').Length;
			return line * lines + padding.vertical;
		}
	}

	/// <summary>A set of named styles; any name asked for exists.</summary>
	public class GUISkin : Object
	{
		readonly Dictionary<string, GUIStyle> m_styles = new Dictionary<string, GUIStyle>(StringComparer.OrdinalIgnoreCase);

		public GUIStyle box { get { return GetStyle("box"); } }
		public GUIStyle button { get { return GetStyle("button"); } }
		public GUIStyle textField { get { return GetStyle("textfield"); } }
		public GUIStyle FindStyle(string styleName) { return GetStyle(styleName); }
		public GUIStyle GetStyle(string styleName)
		{
			GUIStyle style;
			if (!m_styles.TryGetValue(styleName, out style))
				m_styles[styleName] = style = new GUIStyle { name = styleName };
			return style;
		}
	}

	/// <summary>Text of a control.</summary>
	public class GUIContent
	{
		public GUIContent(string text) { this.text = text; }

		public static GUIContent none { get { return new GUIContent(""); } }
		public string text { get; set; } = "";
	}

	/// <summary>A control drawn in the last repaint pass: its kind, text, place on the screen (origin top left) and colour (GUI.color, or its style's text colour where that is not black).</summary>
	public struct DrawnControl
	{
		public string kind, text;
		public Rect position;
		public Color color;
		public override string ToString() { return kind + " \"" + text + "\" at " + position.x + "," + position.y + " " + position.width + "x" + position.height + (color == Color.white ? "" : " in " + color); }
	}

	/// <summary>Immediate-mode controls.</summary>
	public static class GUI
	{
		public delegate void WindowFunction(int id);

		static List<DrawnControl> s_drawing = new List<DrawnControl>();
		/// <summary>The controls of the last frame's repaint pass, in drawing order.</summary>
		public static List<DrawnControl> drawn { get; private set; } = new List<DrawnControl>();

		static readonly Stack<KeyValuePair<Vector2, Rect>> s_offsets = new Stack<KeyValuePair<Vector2, Rect>>();
		static readonly Rect s_screen = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
		static Vector2 s_offset;
		/// <summary>The visible part (screen coordinates) of the current group, scroll view or window.</summary>
		static Rect s_clip = s_screen;
		/// <summary>The event's mouse position on the screen; inside a group, scroll view or window, Event.mousePosition is local to it.</summary>
		static Vector2 s_mouse;
		static int s_controlCount;
		internal static int s_keyboardFocus = -1;
		static bool s_focusDrawn;

		public static GUISkin skin { get; set; } = new GUISkin();
		public static Color color { get; set; } = Color.white;
		public static Color backgroundColor { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;

		/// <summary>Called before each OnGUI pass: control numbering and offsets start afresh.</summary>
		internal static void BeginPass()
		{
			if (Event.current.type == EventType.Repaint)
				s_drawing.Clear();
			s_controlCount = 0;
			s_offsets.Clear();
			s_offset = Vector2.zero;
			s_clip = s_screen;
			s_mouse = Event.current.mousePosition;
		}

		/// <summary>Called after the frame's last pass: its repaint list becomes <see cref="drawn"/>.</summary>
		internal static void EndFrame()
		{
			if (!s_focusDrawn)
				s_keyboardFocus = -1;
			s_focusDrawn = false;
			drawn = s_drawing;
			s_drawing = new List<DrawnControl>();
		}

		/// <summary>Lists a control in the repaint pass; passes through value.</summary>
		static T Draw<T>(string kind, Rect position, string text, T value, GUIStyle style = null)
		{
			Rect onScreen = new Rect(position.x + s_offset.x, position.y + s_offset.y, position.width, position.height);
			Color shown = style != null && style.normal.textColor != Color.black ? style.normal.textColor : color;
			if (Event.current != null && Event.current.type == EventType.Repaint && onScreen.Overlaps(s_clip))
				s_drawing.Add(new DrawnControl { kind = kind, text = text ?? "", position = onScreen, color = shown });
			return value;
		}

		static bool Inside(Rect position, Event e)
		{
			return s_clip.Contains(s_mouse) && position.Contains(e.mousePosition);
		}

		/// <summary>True when this frame's mouse-up lies in the rectangle; the event is then used.</summary>
		static bool Clicked(Rect position)
		{
			Event e = Event.current;
			if (e == null || e.type != EventType.MouseUp || !enabled || !Inside(position, e))
				return false;
			e.Use();
			return true;
		}

		/// <summary>A press in the field gives it the keyboard; while it has it, typed characters are added and Backspace removes one.</summary>
		static string Edit(Rect position, string text, int maxLength)
		{
			int id = ++s_controlCount;
			Event e = Event.current;
			if (e == null || !enabled)
				return text;
			if (e.type == EventType.Repaint && s_keyboardFocus == id)
				s_focusDrawn = true;
			if (e.type == EventType.MouseDown)
			{
				if (Inside(position, e))
				{
					s_keyboardFocus = id;
					e.Use();
				}
				else if (s_keyboardFocus == id)
					s_keyboardFocus = -1;
			}
			else if (e.type == EventType.KeyDown && s_keyboardFocus == id)
			{
				if (e.keyCode == KeyCode.Backspace && text.Length > 0)
				{
					text = text.Substring(0, text.Length - 1);
					e.Use();
				}
				else if (e.character != '\0' && (maxLength <= 0 || text.Length < maxLength))
				{
					text += e.character;
					e.Use();
				}
			}
			return text;
		}

		/// <summary>Enters a group, scroll view or window: its contents show only in area (current coordinates) and are moved by delta.</summary>
		static void Push(Rect area, Vector2 delta)
		{
			s_offsets.Push(new KeyValuePair<Vector2, Rect>(s_offset, s_clip));
			float x = Mathf.Max(s_clip.x, area.x + s_offset.x), y = Mathf.Max(s_clip.y, area.y + s_offset.y);
			s_clip = new Rect(x, y, Mathf.Max(0f, Mathf.Min(s_clip.xMax, area.xMax + s_offset.x) - x), Mathf.Max(0f, Mathf.Min(s_clip.yMax, area.yMax + s_offset.y) - y));
			s_offset += delta;
			Event.current.mousePosition = s_mouse - s_offset;
		}
		static void Pop()
		{
			if (s_offsets.Count > 0)
			{
				s_offset = s_offsets.Peek().Key;
				s_clip = s_offsets.Pop().Value;
				Event.current.mousePosition = s_mouse - s_offset;
			}
		}

		public static void Label(Rect position, string text) { Draw("Label", position, text, 0); }
		public static void Label(Rect position, string text, GUIStyle style) { Label(position, text); }
		public static void Box(Rect position, string text) { Draw("Box", position, text, 0); }
		public static void Box(Rect position, string text, GUIStyle style) { Box(position, text); }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { Box(position, content.text); }
		public static void Box(Rect position, Texture image) { }
		public static void Box(Rect position, Texture image, GUIStyle style) { }
		public static void DrawTexture(Rect position, Texture image) { }
		public static bool Button(Rect position, string text) { return Draw("Button", position, text, Clicked(position)); }
		public static bool Button(Rect position, string text, GUIStyle style) { return Draw("Button", position, text, Clicked(position), style); }
		public static bool Button(Rect position, Texture image) { return Button(position, ""); }
		public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Button(position, content.text); }
		/// <summary>Flips the value when clicked.</summary>
		public static bool Toggle(Rect position, bool value, string text) { return Draw(value ? "Toggle on" : "Toggle off", position, text, Clicked(position) ? !value : value); }
		public static string TextField(Rect position, string text) { return Draw("TextField", position, text, Edit(position, text, 0)); }
		public static string TextField(Rect position, string text, int maxLength) { return Draw("TextField", position, text, Edit(position, text, maxLength)); }
		public static string TextArea(Rect position, string text) { return Draw("TextArea", position, text, Edit(position, text, 0)); }
		/// <summary>A press on the slider sets the value at that height: topValue at the top, bottomValue at the bottom.</summary>
		public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
		{
			Event e = Event.current;
			if (e != null && e.type == EventType.MouseDown && enabled && Inside(position, e))
			{
				value = Mathf.Lerp(topValue, bottomValue, (e.mousePosition.y - position.y) / position.height);
				e.Use();
			}
			return Draw("VerticalSlider", position, value.ToString(), value);
		}
		/// <summary>The clicked cell's index (cells fill rows of xCount), else the selected one.</summary>
		public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style)
		{
			int rows = (contents.Length + xCount - 1) / xCount;
			for (int i = 0; i < contents.Length; i++)
			{
				float w = position.width / xCount, h = rows > 0 ? position.height / rows : 0f;
				if (Button(new Rect(position.x + i % xCount * w, position.y + i / xCount * h, w, h), contents[i].text))
					return i;
			}
			return selected;
		}

		public static void BeginGroup(Rect position) { Push(position, position.position); }
		public static void EndGroup() { Pop(); }
		/// <summary>Where the contents are taller than the view, a vertical scrollbar on its right edge takes the presses and releases there: a press scrolls to that height.</summary>
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
		{
			if (viewRect.height > position.height)
			{
				Rect bar = new Rect(position.xMax - 15f, position.y, 15f, position.height);
				Event e = Event.current;
				if (e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseUp) && enabled && Inside(bar, e))
				{
					if (e.type == EventType.MouseDown)
						scrollPosition.y = (viewRect.height - position.height) * (e.mousePosition.y - position.y) / position.height;
					e.Use();
				}
				Draw("VerticalScrollbar", bar, scrollPosition.y.ToString(), 0);
			}
			Push(position, position.position - scrollPosition - viewRect.position);
			return scrollPosition;
		}
		public static void EndScrollView() { Pop(); }

		/// <summary>Runs the window's function with its contents placed in the window.</summary>
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
		{
			Draw("Window", clientRect, text, 0);
			Push(clientRect, clientRect.position);
			try
			{
				func(id);
			}
			finally
			{
				Pop();
			}
			return clientRect;
		}
		public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, text, null); }
		public static void DragWindow() { }

		internal static void BeginArea(Rect r) { Push(r, r.position); }
		internal static void EndArea() { Pop(); }
	}

	/// <summary>Controls placed by layout: in an area, each button takes the area's width and the next line of the button's height.</summary>
	public static class GUILayout
	{
		static float s_width, s_y;

		public static void BeginArea(Rect screenRect)
		{
			GUI.BeginArea(screenRect);
			s_width = screenRect.width;
			s_y = 0f;
		}
		public static void EndArea() { GUI.EndArea(); }
		public static bool Button(string text, GUIStyle style)
		{
			float height = (style ?? GUI.skin.button).CalcHeight(new GUIContent(text), s_width);
			s_y += height;
			return GUI.Button(new Rect(0f, s_y - height, s_width, height), text, style);
		}
	}
}
