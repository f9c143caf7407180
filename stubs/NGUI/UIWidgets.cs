// Stand-in for the NGUI UI kit's widgets (UIWidget, UILabel, UISprite, UITexture) and sprite
// atlases. Widgets are components on the engine stand-in's objects and keep what is set on them
// (text, colour, alpha, depth, size, pivot, sprite, atlas, texture); nothing is drawn. Label text
// is measured with the plain metrics of NGUIText, so wrapping and resizing give readable sizes.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A rectangle on the UI with a colour, a depth and a pivot; the base of every widget.</summary>
public class UIWidget : MonoBehaviour
{
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	/// <summary>What an edge of the widget is anchored to.</summary>
	[System.Serializable]
	public class AnchorPoint { }

	public AnchorPoint leftAnchor = new AnchorPoint();
	public AnchorPoint rightAnchor = new AnchorPoint();
	public AnchorPoint topAnchor = new AnchorPoint();
	public AnchorPoint bottomAnchor = new AnchorPoint();

	/// <summary>When set, a BoxCollider on the object follows the widget's size.</summary>
	public bool autoResizeBoxCollider;

	[SerializeField] Color mColor = Color.white;
	[SerializeField] int mWidth = 100;
	[SerializeField] int mHeight = 100;
	[SerializeField] Pivot mPivot = Pivot.Center;

	public Color color
	{
		get { return mColor; }
		set { mColor = value; }
	}

	public float alpha
	{
		get { return mColor.a; }
		set { mColor.a = value; }
	}

	public int depth { get; set; }

	public int width
	{
		get { return mWidth; }
		set { mWidth = Mathf.Max(value, 2); ResizeColliderIfAuto(); }
	}

	public int height
	{
		get { return mHeight; }
		set { mHeight = Mathf.Max(value, 2); ResizeColliderIfAuto(); }
	}

	/// <summary>Setting the pivot keeps the widget's corners where they are on screen.</summary>
	public Pivot pivot
	{
		get { return mPivot; }
		set
		{
			if (value == mPivot) return;
			Vector3 before = localCorners[0];
			mPivot = value;
			transform.localPosition += before - localCorners[0];
		}
	}

	/// <summary>Sets the pivot alone; the corners move with it.</summary>
	public Pivot rawPivot
	{
		get { return mPivot; }
		set { mPivot = value; }
	}

	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }

	/// <summary>Fraction of the size that lies left of and below the pivot.</summary>
	internal Vector2 pivotOffset
	{
		get
		{
			int i = (int)mPivot;
			return new Vector2((i % 3) * 0.5f, 1f - (i / 3) * 0.5f);
		}
	}

	/// <summary>Corners in the widget's own space: bottom-left, top-left, top-right, bottom-right.</summary>
	public Vector3[] localCorners
	{
		get
		{
			Vector2 po = pivotOffset;
			float x0 = -po.x * mWidth, y0 = -po.y * mHeight;
			float x1 = x0 + mWidth, y1 = y0 + mHeight;
			return new Vector3[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
		}
	}

	/// <summary>The corners in world space, in the same order as localCorners.</summary>
	public Vector3[] worldCorners
	{
		get
		{
			Vector3[] c = localCorners;
			for (int i = 0; i < 4; i++)
				c[i] = transform.TransformPoint(c[i]);
			return c;
		}
	}

	/// <summary>Rounds the position to whole pixels.</summary>
	public virtual void MakePixelPerfect()
	{
		transform.localPosition = NGUITools.Round(transform.localPosition);
	}

	/// <summary>Fits the object's BoxCollider to the widget.</summary>
	public void ResizeCollider()
	{
		BoxCollider box = GetComponent<BoxCollider>();
		if (box != null)
			NGUITools.UpdateWidgetCollider(box, true);
	}

	void ResizeColliderIfAuto()
	{
		if (autoResizeBoxCollider)
			ResizeCollider();
	}
}

/// <summary>A text widget.</summary>
public class UILabel : UIWidget
{
	public enum Effect { None }
	public enum Overflow { ShrinkContent, ResizeFreely, ResizeHeight }

	[SerializeField] string mText = "";

	/// <summary>The label's font (a font or a UI-kit font); fonts are placeholders here.</summary>
	public Object ambigiousFont;
	public int fontSize = 16;
	public FontStyle fontStyle;
	public Effect effectStyle;
	public Color effectColor = Color.black;
	public Vector2 effectDistance = Vector2.one;
	public Overflow overflowMethod;
	public bool multiLine = true;
	public int maxLineCount;
	public bool supportEncoding = true;
	public NGUIText.SymbolStyle symbolStyle;

	/// <summary>The text; a label that resizes to its text takes its new size at once.</summary>
	public string text
	{
		get { return mText; }
		set
		{
			mText = value ?? "";
			ProcessText();
		}
	}

	/// <summary>Copies this label's font size, region and line limit into NGUIText's settings.</summary>
	public void UpdateNGUIText()
	{
		NGUIText.fontSize = fontSize;
		NGUIText.regionWidth = width;
		NGUIText.regionHeight = height;
		NGUIText.maxLines = multiLine ? maxLineCount : 1;
	}

	/// <summary>Resizes the label to its text where its overflow method says so.</summary>
	public void ProcessText()
	{
		if (overflowMethod == Overflow.ResizeFreely)
		{
			UpdateNGUIText();
			NGUIText.regionWidth = int.MaxValue;
			Vector2 size = NGUIText.CalculatePrintedSize(mText);
			width = Mathf.RoundToInt(size.x);
			height = Mathf.RoundToInt(size.y);
		}
		else if (overflowMethod == Overflow.ResizeHeight)
		{
			UpdateNGUIText();
			NGUIText.regionHeight = int.MaxValue;
			string wrapped;
			NGUIText.WrapText(mText, out wrapped);
			height = Mathf.RoundToInt(NGUIText.CalculatePrintedSize(wrapped).y);
		}
	}
}

/// <summary>A widget that shows one sprite of an atlas.</summary>
public class UISprite : UIWidget
{
	public enum Type { Simple, Sliced, Tiled }
	public enum FillDirection { Horizontal }

	[SerializeField] float mFillAmount = 1f;

	public UIAtlas atlas;
	public string spriteName;
	public Type type;
	public FillDirection fillDirection;

	public float fillAmount
	{
		get { return mFillAmount; }
		set { mFillAmount = Mathf.Clamp01(value); }
	}

	/// <summary>The atlas entry of the current sprite, or null.</summary>
	public UISpriteData GetAtlasSprite()
	{
		return atlas != null ? atlas.GetSprite(spriteName) : null;
	}

	/// <summary>Takes the sprite's own size (padding included) and rounds the position.</summary>
	public override void MakePixelPerfect()
	{
		base.MakePixelPerfect();
		UISpriteData sd = GetAtlasSprite();
		if (sd != null && type != Type.Sliced && type != Type.Tiled)
		{
			width = sd.width + sd.paddingLeft + sd.paddingRight;
			height = sd.height + sd.paddingTop + sd.paddingBottom;
		}
	}
}

/// <summary>A widget that shows a texture.</summary>
public class UITexture : UIWidget
{
	public Texture mainTexture;
	public Material material;
}

/// <summary>A set of named sprites on one texture; the texture is a placeholder.</summary>
public class UIAtlas : MonoBehaviour
{
	public List<UISpriteData> spriteList = new List<UISpriteData>();

	/// <summary>The sprite of this name, or null.</summary>
	public UISpriteData GetSprite(string name)
	{
		if (string.IsNullOrEmpty(name)) return null;
		return spriteList.Find(s => s.name == name);
	}
}

/// <summary>One sprite of an atlas: its size and its transparent padding.</summary>
[System.Serializable]
public class UISpriteData
{
	public string name;
	public int width;
	public int height;
	public int paddingLeft;
	public int paddingRight;
	public int paddingTop;
	public int paddingBottom;
}
