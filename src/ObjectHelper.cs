/*
 * Helpers for finding, activating and destroying scene objects by name, mostly as GameObject
 * extensions. Name searches check a level's direct children before descending, and a recursive
 * search goes through the whole subtree in child order. Most calls treat a null object as empty,
 * returning null, an empty list, or doing nothing. The tooltip methods only pass through to
 * OETooltip.
 */
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

/// <summary>
/// Finds, activates and destroys objects of the scene tree by name, as static calls or as
/// extensions of GameObject. A search is recursive (the whole subtree) or looks at the direct
/// children only.
/// </summary>
public static class ObjectHelper {
	public static void Activate(this GameObject go) {
		SetActive(go, true);
	}

	public static void Activate(this GameObject go, bool activate) {
		SetActive(go, activate);
	}

	public static void Deactivate(this GameObject go) {
		SetActive(go, false);
	}

	public static void SetActive(GameObject go, bool active) {
		// A null object is a no-op, and the call is skipped when the object is already in the
		// asked state.
		if (go != null && go.activeSelf != active)
			go.SetActive(active);
	}

	public static bool IsActive(this GameObject go) {
		// Uses activeInHierarchy, so an object is reported inactive when it or any parent is
		// inactive.
		return go != null && go.activeInHierarchy;
	}

	public static void Destroy(this GameObject go) {
		if (go != null)
			Object.Destroy(go);
	}

	/// <summary>
	/// Destroys the children first, then the object itself.
	/// </summary>
	public static void DestroyWithChildren(this GameObject go) {
		if (go == null)
			return;
		// Takes a snapshot of the direct children, then recurses into each before destroying the
		// object itself.
		foreach (GameObject child in GetListOfChildren(go, false))
			DestroyWithChildren(child);
		Object.Destroy(go);
	}

	public static GameObject GetChildByName(this GameObject parent, string name) {
		return GetChildByName(parent, name, true);
	}

	public static GameObject GetChildByName(this GameObject parent, string name, bool recursive) {
		Transform t = GetTransformByName(parent, name, recursive);
		return t == null ? null : t.gameObject;
	}

	public static Transform GetTransformByName(GameObject parent, string name, bool recursive) {
		if (parent == null)
			return null;
		return FindChild(parent.transform, name, recursive);
	}

	/// <summary>
	/// All direct children are checked before any subtree, so a direct child wins over a deeper one
	/// with the same name; below that, subtrees are searched in child order and the first match
	/// returns.
	/// </summary>
	static Transform FindChild(Transform parent, string name, bool recursive) {
		for (int i = 0; i < parent.childCount; ++i) {
			Transform child = parent.GetChild(i);
			if (child.name == name)
				return child;
		}
		if (recursive) {
			for (int i = 0; i < parent.childCount; ++i) {
				Transform found = FindChild(parent.GetChild(i), name, true);
				if (found != null)
					return found;
			}
		}
		return null;
	}

	public static List<GameObject> GetListOfChildren(this GameObject parent, bool recursive) {
		List<GameObject> list = new List<GameObject>();
		if (parent != null)
			AddChildren(parent.transform, recursive, list);
		return list;
	}

	static void AddChildren(Transform parent, bool recursive, List<GameObject> list) {
		// Pre-order: each child is added before its descendants when recursive.
		for (int i = 0; i < parent.childCount; ++i) {
			Transform child = parent.GetChild(i);
			list.Add(child.gameObject);
			if (recursive)
				AddChildren(child, true, list);
		}
	}

	/// <summary>
	/// The first component of type T on a descendant of go (not on go itself).
	/// </summary>
	public static T GetComponentInChild<T>(this GameObject go, bool recursive = true) where T : Component {
		if (go == null)
			return null;
		// Only descendants are searched, never go itself; the first match in pre-order wins.
		foreach (GameObject child in GetListOfChildren(go, recursive)) {
			T c = child.GetComponent<T>();
			if (c != null)
				return c;
		}
		return null;
	}

	/// <summary>
	/// The component of type T on the descendant named childName.
	/// </summary>
	public static T GetComponentInChild<T>(this GameObject go, string childName, bool recursive = true) where T : Component {
		GameObject child = GetChildByName(go, childName, recursive);
		return child == null ? null : child.GetComponent<T>();
	}

	public static T GetComponentInObjectOrChild<T>(this GameObject go) where T : Component {
		if (go == null)
			return null;
		T c = go.GetComponent<T>();
		// Checks go itself first, then all its descendants.
		return c != null ? c : GetComponentInChild<T>(go, true);
	}

	public static void SetLocalY(Transform t, float y) {
		// localPosition returns a copy, so it is changed and assigned back.
		Vector3 p = t.localPosition;
		p.y = y;
		t.localPosition = p;
	}

	public static void SetLocalY(this GameObject go, float y) {
		SetLocalY(go.transform, y);
	}

	public static void SetLocalX(this GameObject go, float x) {
		Vector3 p = go.transform.localPosition;
		p.x = x;
		go.transform.localPosition = p;
	}

	public static void SetLocalZ(this GameObject go, float z) {
		Vector3 p = go.transform.localPosition;
		p.z = z;
		go.transform.localPosition = p;
	}

	public static void DestroyAllChildren(this GameObject go) {
		// Destroys direct children only; their descendants go with them.
		foreach (GameObject child in GetListOfChildren(go, false))
			Object.Destroy(child);
	}

	public static GameObject AddChild(this GameObject parent) {
		return NGUITools.AddChild(parent);
	}

	/// <summary>
	/// The object's event listener.
	/// </summary>
	public static EventListenerEx Get(this GameObject go) {
		// Gets the object's event listener from EventListenerEx.
		return EventListenerEx.Get(go);
	}

	internal static void AddSimpleToolTipToObject(this GameObject go, string untranslatedText) {
		OETooltip.AddSimpleToolTipToObject(go, untranslatedText);
	}

	internal static void AddHeaderToolTipToObject(this GameObject go, string untranslatedText) {
		OETooltip.AddHeaderToolTipToObject(go, untranslatedText);
	}

	internal static void RemoveSimpleToolTipToObject(this GameObject go) {
		OETooltip.RemoveSimpleToolTipToObject(go);
	}

	internal static void AddSimpleToolTipToObjectWithHK(this GameObject go, string untranslatedText, string untranslatedHKName) {
		OETooltip.AddSimpleToolTipToObjectWithHK(go, untranslatedText, untranslatedHKName);
	}

	internal static void AddHKToolTipToChild(this GameObject parent, string childName, string untranslatedText, string untranslatedHKText) {
		OETooltip.AddHKToolTipToChild(parent, childName, untranslatedText, untranslatedHKText);
	}

	internal static void AddSimpleToolTipToLabel(this UILabel label, string untranslatedText) {
		OETooltip.AddSimpleToolTipToLabel(label, untranslatedText);
	}

	internal static void AddSimpleToolTipToSprite(this UISprite sprite, string untranslatedText) {
		OETooltip.AddSimpleToolTipToSprite(sprite, untranslatedText);
	}
}
