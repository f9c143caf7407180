// Stand-in for the NGUI UI kit's helpers: NGUITools (children, layers, activation, colliders),
// NGUIMath (widget bounds), NGUIText (text wrapping and measuring with plain fixed metrics: a
// glyph is half the font size wide and a line is the font size high) and RealTime.
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Helpers that work on the object tree of the UI.</summary>
public static class NGUITools
{
	/// <summary>A new empty object under parent, on the parent's layer, at its origin.</summary>
	public static GameObject AddChild(GameObject parent)
	{
		GameObject go = new GameObject("GameObject");
		Attach(go, parent);
		return go;
	}

	/// <summary>A copy of prefab under parent, keeping the prefab's name.</summary>
	public static GameObject AddChild(GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab);
		go.name = prefab.name;
		Attach(go, parent);
		return go;
	}

	/// <summary>A new child object holding a T, named after the type.</summary>
	public static T AddChild<T>(GameObject parent) where T : Component
	{
		GameObject go = AddChild(parent);
		go.name = typeof(T).Name;
		return go.AddComponent<T>();
	}

	/// <summary>A new child widget drawn above the widgets already under go.</summary>
	public static T AddWidget<T>(GameObject go) where T : UIWidget
	{
		int depth = 0;
		foreach (UIWidget w in go.GetComponentsInChildren<UIWidget>(true))
			depth = Mathf.Max(depth, w.depth + 1);
		T widget = AddChild<T>(go);
		widget.depth = depth;
		return widget;
	}

	static void Attach(GameObject go, GameObject parent)
	{
		if (parent == null) return;
		Transform t = go.transform;
		t.parent = parent.transform;
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;
		t.localScale = Vector3.one;
		go.layer = parent.layer;
	}

	public static void SetActive(GameObject go, bool state)
	{
		if (go != null)
			go.SetActive(state);
	}

	/// <summary>Puts go and everything under it on the layer.</summary>
	public static void SetLayer(GameObject go, int layer)
	{
		go.layer = layer;
		Transform t = go.transform;
		for (int i = 0; i < t.childCount; i++)
			SetLayer(t.GetChild(i).gameObject, layer);
	}

	/// <summary>The camera of the UI camera whose object is on this layer, else the main camera.</summary>
	public static Camera FindCameraForLayer(int layer)
	{
		foreach (UICamera uc in UICamera.list)
			if (uc != null && uc.gameObject.layer == layer)
				return uc.GetComponent<Camera>();
		return Camera.main;
	}

	/// <summary>Makes every widget under t pixel-perfect and rounds the positions of the other objects.</summary>
	public static void MakePixelPerfect(Transform t)
	{
		UIWidget w = t.GetComponent<UIWidget>();
		if (w != null)
			w.MakePixelPerfect();
		else
			t.localPosition = Round(t.localPosition);
		for (int i = 0; i < t.childCount; i++)
			MakePixelPerfect(t.GetChild(i));
	}

	/// <summary>Tells the UI that go moved to another parent; widgets are not drawn here, so nothing is cached to refresh.</summary>
	public static void MarkParentAsChanged(GameObject go)
	{
	}

	public static Vector3 Round(Vector3 v)
	{
		return new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z));
	}

	/// <summary>Fits the box to the widget on its object, or to the widgets under it.</summary>
	public static void UpdateWidgetCollider(BoxCollider box, bool considerInactive)
	{
		Bounds b = WidgetBounds(box.gameObject, considerInactive);
		box.center = b.center;
		box.size = new Vector3(b.size.x, b.size.y, 0f);
	}

	/// <summary>Fits the 2D box to the widget on its object, or to the widgets under it.</summary>
	public static void UpdateWidgetCollider(BoxCollider2D box, bool considerInactive)
	{
		Bounds b = WidgetBounds(box.gameObject, considerInactive);
		box.offset = b.center;
		box.size = b.size;
	}

	static Bounds WidgetBounds(GameObject go, bool considerInactive)
	{
		UIWidget w = go.GetComponent<UIWidget>();
		if (w == null)
			return NGUIMath.CalculateRelativeWidgetBounds(go.transform, considerInactive);
		Vector3[] c = w.localCorners;
		return new Bounds((c[0] + c[2]) * 0.5f, c[2] - c[0]);
	}
}

/// <summary>Geometry of widgets.</summary>
public static class NGUIMath
{
	/// <summary>The box around every widget under t (t included), in t's space.</summary>
	public static Bounds CalculateRelativeWidgetBounds(Transform t, bool considerInactive)
	{
		return CalculateRelativeWidgetBounds(t, t, considerInactive, null);
	}

	/// <summary>The box around the widgets under content, except skip, in relativeTo's space.</summary>
	internal static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content, bool considerInactive, UIWidget skip)
	{
		bool any = false;
		Bounds b = new Bounds(Vector3.zero, Vector3.zero);
		foreach (UIWidget w in content.GetComponentsInChildren<UIWidget>(considerInactive))
		{
			if (w == skip || (!considerInactive && !w.enabled)) continue;
			foreach (Vector3 corner in w.worldCorners)
			{
				Vector3 p = relativeTo.InverseTransformPoint(corner);
				if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
				else b.Encapsulate(p);
			}
		}
		return b;
	}
}

/// <summary>Text settings of the label being measured, and the wrapping and measuring that use them.</summary>
public static class NGUIText
{
	public enum SymbolStyle { None }

	public static int fontSize = 16;
	public static int regionWidth = 1000000;
	public static int regionHeight = 1000000;
	/// <summary>Most lines a text may have; 0 for no limit.</summary>
	public static int maxLines;

	static readonly Regex markup = new Regex(@"\[([0-9a-fA-F]{6}|[0-9a-fA-F]{8}|-|/?[bisuc]|/?sub|/?sup|/?url(=[^\]]*)?)\]");

	static float GlyphWidth { get { return fontSize * 0.5f; } }

	static float PrintedWidth(string line)
	{
		return markup.Replace(line, "").Length * GlyphWidth;
	}

	/// <summary>
	/// Breaks text into lines no wider than regionWidth, at spaces where it can. Lines past
	/// regionHeight or maxLines are dropped; the result tells whether the whole text fitted.
	/// </summary>
	public static bool WrapText(string text, out string finalText)
	{
		StringBuilder sb = new StringBuilder();
		int lines = 0;
		int maxByHeight = Mathf.Max(1, (int)(regionHeight / (float)fontSize));
		int limit = maxLines > 0 ? Mathf.Min(maxLines, maxByHeight) : maxByHeight;
		bool fits = true;
		foreach (string paragraph in (text ?? "").Split('\n'))
		{
			string line = "";
			foreach (string word in paragraph.Split(' '))
			{
				string tried = line.Length == 0 ? word : line + " " + word;
				if (line.Length > 0 && PrintedWidth(tried) > regionWidth)
				{
					if (!AddLine(sb, line, ref lines, limit)) { fits = false; break; }
					line = word;
				}
				else
					line = tried;
			}
			if (!fits || !AddLine(sb, line, ref lines, limit)) { fits = false; break; }
		}
		finalText = sb.ToString();
		return fits;
	}

	static bool AddLine(StringBuilder sb, string line, ref int lines, int limit)
	{
		if (lines == limit) return false;
		if (lines > 0) sb.Append('\n');
		sb.Append(line);
		lines++;
		return true;
	}

	/// <summary>Width of the widest line and height of all lines, as printed.</summary>
	public static Vector2 CalculatePrintedSize(string text)
	{
		if (string.IsNullOrEmpty(text)) return Vector2.zero;
		string[] lines = text.Split('\n');
		float w = 0f;
		foreach (string line in lines)
			w = Mathf.Max(w, PrintedWidth(line));
		return new Vector2(w, lines.Length * fontSize);
	}
}

/// <summary>Time that runs on while the game is paused.</summary>
public static class RealTime
{
	/// <summary>Seconds of real time since the last frame.</summary>
	public static float deltaTime { get { return Time.unscaledDeltaTime; } }
}
