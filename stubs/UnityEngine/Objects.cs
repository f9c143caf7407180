// Stand-in for the game engine's UnityEngine assembly: the object and component tree (Object,
// GameObject, Component, Behaviour, MonoBehaviour, Transform), with the engine's life-cycle messages
// (Awake, OnEnable, OnDisable, OnDestroy), Instantiate's deep copy and Destroy at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>Base of everything the engine owns. A destroyed object compares equal to null.</summary>
	public class Object
	{
		static int s_nextId = 1;
		int m_id = s_nextId++;
		string m_name = "";
		internal bool m_destroyed;

		public virtual string name { get { return m_name; } set { m_name = value; } }
		public int GetInstanceID() { return m_id; }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }
		public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && m_destroyed); }
		public override int GetHashCode() { return m_id; }

		static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
		public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }

		/// <summary>Destroys the object at the end of the current frame (or after <paramref name="t"/> seconds); an asset that
		/// Resources loaded is not destroyed, as the engine refuses to.</summary>
		public static void Destroy(Object obj, float t) { if (obj is GameObject || obj is Component || !Resources.IsAsset(obj)) EngineLoop.ScheduleDestroy(obj, t); }
		public static void Destroy(Object obj) { Destroy(obj, 0f); }
		/// <summary>Destroys the object at once.</summary>
		public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
		public static void DontDestroyOnLoad(Object target) { }

		internal virtual void DestroyNow() { m_destroyed = true; }

		/// <summary>A copy of the object: a GameObject (or a component's GameObject) is copied with its whole
		/// tree and components; the copy is live and its scripts get Awake and OnEnable.</summary>
		public static Object Instantiate(Object original)
		{
			if (original is GameObject go)
				return go.CloneTree(null);
			if (original is Component c)
			{
				Dictionary<Object, Object> map = new Dictionary<Object, Object>();
				c.gameObject.CloneTree(map);
				return map[c];
			}
			Object copy = original.CloneObject();
			copy.name = original.name + "(Clone)";
			return copy;
		}

		/// <summary>A copy of an asset such as a material or texture (values copied, not shared).</summary>
		internal virtual Object CloneObject()
		{
			Object copy = (Object)MemberwiseClone();
			copy.m_id = s_nextId++;
			return copy;
		}
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			Object copy = Instantiate(original);
			Transform t = copy is GameObject go ? go.transform : copy is Component c ? c.transform : null;
			if (t != null)
			{
				t.position = position;
				t.rotation = rotation;
			}
			return copy;
		}
		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }

		/// <summary>The first component of the type on an active object, or null.</summary>
		public static Object FindObjectOfType(Type type)
		{
			foreach (GameObject go in GameObject.s_live)
				if (go.activeInHierarchy)
					foreach (Component c in go.m_components)
						if (type.IsInstanceOfType(c))
							return c;
			return null;
		}
		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> found = new List<Object>();
			foreach (GameObject go in GameObject.s_live)
				if (go.activeInHierarchy)
					foreach (Component c in go.m_components)
						if (type.IsInstanceOfType(c))
							found.Add(c);
			return found.ToArray();
		}
	}

	/// <summary>How SendMessage treats an object without a receiver.</summary>
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

	/// <summary>A part of a GameObject.</summary>
	public class Component : Object
	{
		internal GameObject m_gameObject;
		internal bool m_awoken, m_started;

		public GameObject gameObject { get { return m_gameObject; } }
		public Transform transform { get { return m_gameObject.transform; } }
		public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

		public Camera camera { get { return GetComponent<Camera>(); } }
		public Renderer renderer { get { return GetComponent<Renderer>(); } }
		public Collider collider { get { return GetComponent<Collider>(); } }
		public AudioSource audio { get { return GetComponent<AudioSource>(); } }

		public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }

		internal override void DestroyNow()
		{
			if (m_destroyed || this is Transform)
				return;
			if (this is Behaviour b && b.enabled && m_gameObject.activeInHierarchy && m_gameObject.m_live)
				EngineLoop.Call(this, "OnDisable");
			if (m_gameObject.m_live)
				EngineLoop.Call(this, "OnDestroy");
			m_gameObject.m_components.Remove(this);
			EngineLoop.StopCoroutines(this);
			base.DestroyNow();
		}
	}

	/// <summary>A component that can be enabled and disabled.</summary>
	public class Behaviour : Component
	{
		bool m_enabled = true;

		/// <summary>Only enabled behaviours get Update; switching calls OnEnable or OnDisable while the object is active.</summary>
		public bool enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value)
					return;
				m_enabled = value;
				if (m_gameObject != null && m_gameObject.m_live && m_gameObject.activeInHierarchy)
				{
					if (value)
						EngineLoop.Awaken(this);
					EngineLoop.Call(this, value ? "OnEnable" : "OnDisable");
				}
			}
		}
		public bool isActiveAndEnabled { get { return m_enabled && m_gameObject.activeInHierarchy; } }
	}

	/// <summary>Handle on a running coroutine.</summary>
	public sealed class Coroutine : YieldInstruction
	{
		internal IEnumerator m_routine;
		internal MonoBehaviour m_owner;
		internal object m_wait;
		internal float m_resumeAt;
		internal int m_frame;
		internal bool m_done;
	}

	/// <summary>Base of the values a coroutine yields to wait.</summary>
	public class YieldInstruction { }

	/// <summary>Resumes a coroutine once the given (scaled) time has passed.</summary>
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_seconds;
		public WaitForSeconds(float seconds) { m_seconds = seconds; }
	}

	/// <summary>Resumes a coroutine at the end of the frame, after LateUpdate.</summary>
	public sealed class WaitForEndOfFrame : YieldInstruction { }

	/// <summary>Base of game scripts: gets the engine's messages and runs coroutines.</summary>
	public class MonoBehaviour : Behaviour
	{

		public static void print(object message) { Debug.Log(message); }

		/// <summary>Runs the routine at once up to its first yield; the frame loop resumes it.</summary>
		public Coroutine StartCoroutine(IEnumerator routine) { return EngineLoop.StartCoroutine(this, routine); }
		public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }

	}

	/// <summary>An object of the scene: a name, a transform, components, an active flag, a layer and a tag.</summary>
	public sealed class GameObject : Object
	{
		/// <summary>Every live (scene) object, in creation order.</summary>
		internal static readonly List<GameObject> s_live = new List<GameObject>();
		/// <summary>Set while a resource view is built: its objects are assets, not in the scene, and get no messages.</summary>
		internal static bool s_buildingAsset;

		internal readonly List<Component> m_components = new List<Component>();
		internal bool m_live;
		bool m_activeSelf = true;
		Transform m_transform;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, new Type[0]) { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			tag = "Untagged";
			m_live = !s_buildingAsset;
			if (m_live)
				s_live.Add(this);
			m_transform = (Transform)AddComponent(typeof(Transform));
			foreach (Type type in components)
				AddComponent(type);
		}

		public Transform transform { get { return m_transform; } }
		public GameObject gameObject { get { return this; } }
		public int layer { get; set; }
		public string tag { get; set; }
		public bool activeSelf { get { return m_activeSelf; } }
		/// <summary>Active itself and all its parents are.</summary>
		public bool activeInHierarchy { get { return m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); } }

		public Camera camera { get { return GetComponent<Camera>(); } }
		public Collider collider { get { return GetComponent<Collider>(); } }
		public Light light { get { return GetComponent<Light>(); } }

		/// <summary>Switches the object; scripts below it get Awake (the first time) and OnEnable, or OnDisable.</summary>
		public void SetActive(bool value)
		{
			if (m_activeSelf == value)
				return;
			bool was = activeInHierarchy;
			m_activeSelf = value;
			EngineLoop.ActiveChanged(this, was);
		}

		/// <summary>Adds a component; on an active object its Awake and OnEnable run at once.</summary>
		public Component AddComponent(Type componentType)
		{
			Component c = (Component)Activator.CreateInstance(componentType, true);
			c.m_gameObject = this;
			m_components.Add(c);
			if (!(c is Transform) && m_live && activeInHierarchy)
			{
				EngineLoop.Awaken(c);
				if (c is Behaviour b && b.enabled && !c.m_destroyed)
					EngineLoop.Call(c, "OnEnable");
			}
			return c;
		}
		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_components)
				if (type.IsInstanceOfType(c))
					return c;
			return null;
		}
		public Component GetComponent(string type)
		{
			foreach (Component c in m_components)
				if (c.GetType().Name == type)
					return c;
			return null;
		}
		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component[] GetComponents(Type type) { return m_components.FindAll(type.IsInstanceOfType).ToArray(); }
		public T[] GetComponents<T>() { return Collect<T>(false, false).ToArray(); }
		/// <summary>The first component of the type on this object or an active object below it.</summary>
		public Component GetComponentInChildren(Type type)
		{
			Component[] all = GetComponentsInChildren(type, false);
			return all.Length > 0 ? all[0] : null;
		}
		public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T)); }
		/// <summary>The components of the type on this object and below it, depth first; inactive objects only when asked.</summary>
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
		{
			List<Component> found = new List<Component>();
			foreach (object c in Collect<object>(true, includeInactive))
				if (type.IsInstanceOfType(c))
					found.Add((Component)c);
			return found.ToArray();
		}
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Collect<T>(true, includeInactive).ToArray(); }

		List<T> Collect<T>(bool children, bool includeInactive)
		{
			List<T> found = new List<T>();
			if (!includeInactive && children && !activeInHierarchy)
				return found;
			foreach (Component c in m_components)
				if (c is T t)
					found.Add(t);
			if (children)
				foreach (Transform child in m_transform.m_children)
					if (includeInactive || child.gameObject.m_activeSelf)
						found.AddRange(child.gameObject.Collect<T>(true, includeInactive));
			return found;
		}

		/// <summary>Calls the named method on every script of this object.</summary>
		public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			bool received = false;
			foreach (Component c in m_components.ToArray())
				if (c is MonoBehaviour && EngineLoop.Find(c.GetType(), methodName) != null)
				{
					EngineLoop.Call(c, methodName, value);
					received = true;
				}
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		/// <summary>SendMessage to this object and every active object below it.</summary>
		public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
			foreach (Transform child in m_transform.m_children.ToArray())
				if (child.gameObject.m_activeSelf)
					child.gameObject.BroadcastMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
		}

		/// <summary>The active scene object of that name, or at that path ("Root/Child").</summary>
		public static GameObject Find(string name)
		{
			string[] parts = name.TrimStart('/').Split(new char[] { '/' }, 2);
			foreach (GameObject go in s_live)
				if (go.name == parts[0] && go.activeInHierarchy && (parts.Length == 1 || go.m_transform.parent == null))
				{
					if (parts.Length == 1)
						return go;
					Transform t = go.m_transform.Find(parts[1]);
					if (t != null && t.gameObject.activeInHierarchy)
						return t.gameObject;
				}
			return null;
		}
		public static GameObject[] FindGameObjectsWithTag(string tag) { return s_live.FindAll(go => go.tag == tag && go.activeInHierarchy).ToArray(); }

		/// <summary>A new object with a mesh, a renderer and a collider.</summary>
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			GameObject go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
			go.AddComponent<MeshRenderer>();
			if (type == PrimitiveType.Cube)
				go.AddComponent<BoxCollider>();
			else
				go.AddComponent<Collider>();
			return go;
		}

		internal override void DestroyNow()
		{
			if (m_destroyed)
				return;
			foreach (Transform child in m_transform.m_children.ToArray())
				child.gameObject.DestroyNow();
			foreach (Component c in m_components.ToArray())
				c.DestroyNow();
			m_transform.m_destroyed = true;
			m_transform.SetParentRaw(null);
			s_live.Remove(this);
			base.DestroyNow();
		}

		/// <summary>Copies this tree (names, flags, transforms, components and their serialised fields); references
		/// into the tree point to the copies. The copy is live; its scripts are woken once it is all built.</summary>
		internal GameObject CloneTree(Dictionary<Object, Object> map)
		{
			map = map ?? new Dictionary<Object, Object>();
			bool asset = s_buildingAsset;
			s_buildingAsset = true;
			GameObject copy;
			try
			{
				copy = CopyObjects(map, null);
			}
			finally
			{
				s_buildingAsset = asset;
			}
			copy.name = name + "(Clone)";
			foreach (KeyValuePair<Object, Object> pair in map)
				if (pair.Key is Component c && !(c is Transform))
					EngineLoop.CopyFields(c, (Component)pair.Value, map);
			if (!asset)
				EngineLoop.MakeLive(copy);
			return copy;
		}

		GameObject CopyObjects(Dictionary<Object, Object> map, Transform parent)
		{
			GameObject copy = new GameObject(name);
			map[this] = copy;
			map[m_transform] = copy.m_transform;
			copy.layer = layer;
			copy.tag = tag;
			copy.m_activeSelf = m_activeSelf;
			copy.m_transform.SetParentRaw(parent);
			copy.m_transform.localPosition = m_transform.localPosition;
			copy.m_transform.localRotation = m_transform.localRotation;
			copy.m_transform.localScale = m_transform.localScale;
			foreach (Component c in m_components)
				if (!(c is Transform))
				{
					Component cc = copy.AddComponent(c.GetType());
					if (c is Behaviour b)
						((Behaviour)cc).enabled = b.enabled;
					map[c] = cc;
				}
			foreach (Transform child in m_transform.m_children)
				child.gameObject.CopyObjects(map, copy.m_transform);
			return copy;
		}
	}

	/// <summary>Position, rotation and scale of an object, and its place in the tree.</summary>
	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> m_children = new List<Transform>();
		Transform m_parent;
		Vector3 m_localPosition;
		Quaternion m_localRotation = Quaternion.identity;
		Vector3 m_localScale = Vector3.one;

		public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
		public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
		public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
				return m_parent == null ? local : m_parent.localToWorldMatrix * local;
			}
		}
		public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

		public Vector3 position
		{
			get { return m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition); }
			set { m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}
		public Quaternion rotation
		{
			get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
			set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
		}
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale { get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up { get { return rotation * Vector3.up; } }

		public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
		public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }

		/// <summary>Setting the parent keeps the world position, rotation and scale.</summary>
		public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
		public Transform root { get { return m_parent == null ? this : m_parent.root; } }
		public int childCount { get { return m_children.Count; } }
		public Transform GetChild(int index) { return m_children[index]; }
		public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
		public int GetSiblingIndex() { return m_parent == null ? 0 : m_parent.m_children.IndexOf(this); }
		public void SetSiblingIndex(int index) { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Insert(index, this); } }
		public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
		public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.m_parent) if (t == other) return true; return false; }

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			if (m_parent == newParent)
				return;
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			bool was = gameObject.activeInHierarchy;
			SetParentRaw(newParent);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
				m_localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : 0f, ps.y != 0f ? scale.y / ps.y : 0f, ps.z != 0f ? scale.z / ps.z : 0f);
			}
			EngineLoop.ActiveChanged(gameObject, was);
		}

		internal void SetParentRaw(Transform newParent)
		{
			if (m_parent != null)
				m_parent.m_children.Remove(this);
			m_parent = newParent;
			if (newParent != null)
				newParent.m_children.Add(this);
		}

		/// <summary>The child of that name, or the descendant at that path ("a/b"); null if none.</summary>
		public Transform Find(string name)
		{
			Transform t = this;
			foreach (string part in name.Split('/'))
			{
				Transform next = null;
				foreach (Transform child in t.m_children)
					if (child.name == part)
					{
						next = child;
						break;
					}
				if (next == null)
					return null;
				t = next;
			}
			return t;
		}
	}

	/// <summary>Marks a private field as saved with the object (and copied by Instantiate).</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }

	/// <summary>Hides a field in the editor; no effect here.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute { }

	/// <summary>Names a script in the editor's menu; no effect here.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AddComponentMenu : Attribute
	{
		public AddComponentMenu(string menuName) { }
	}
}
