// Stand-in for Unity's object model (UnityEngine.Object, GameObject, components, Transform, Time, Debug, Input, Screen), written for MunGlow's host; not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags { None = 0, HideAndDontSave = 61 }

	public enum RuntimePlatform { WindowsEditor = 7, WindowsPlayer = 2 }

	public class Object
	{
		private static int nextId;
		private readonly int id = ++nextId;
		internal bool destroyed;
		private string objectName = "";
		public virtual string name { get { return objectName; } set { objectName = value; } }
		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() { return id; }

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
		public override int GetHashCode() { return id; }
		public override string ToString() { return name + " (" + GetType().Name + ")"; }

		/// <summary>Destroys at once (Unity waits for the end of the frame): OnDestroy runs and the object compares equal to null.</summary>
		public static void Destroy(Object obj) { if ((object)obj != null && !obj.destroyed) obj.DestroyNow(); }
		/// <summary>
		/// Marks the root of the hierarchy even when given a child; Unity applies DontDestroyOnLoad
		/// only to root objects and logs a warning for a child.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.transform.root.gameObject.keptOnLoad = true;
		}
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			List<T> found = new List<T>();
			foreach (GameObject go in GameObject.Live) {
				if (go is T g) found.Add(g);
				foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
			}
			return found.ToArray();
		}

		internal virtual void DestroyNow() { destroyed = true; OnObjectDestroyed(); }
		protected internal virtual void OnObjectDestroyed() { }
	}

	public class GameObject : Object
	{
		private static readonly List<GameObject> live = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		internal bool keptOnLoad;

		public static IReadOnlyList<GameObject> Live { get { return live; } }
		public Transform transform { get; private set; }
		public int layer { get; set; }
		/// <summary>Nothing deactivates objects in this stand-in: a live object is active.</summary>
		public bool activeInHierarchy { get { return !destroyed; } }

		public GameObject(string name)
		{
			this.name = name;
			live.Add(this);
			transform = new Transform();
			Attach(transform);
		}

		private void Attach(Component c) { c.gameObject = this; components.Add(c); }

		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type, true);
			Attach(c);
			if (c is MonoBehaviour mb) { mb.SendMessageInternal("Awake"); if (mb.enabled) mb.SendMessageInternal("OnEnable"); }
			return c;
		}
		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component GetComponent(Type type) { foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
		public T GetComponent<T>() { foreach (Component c in components) if (!c.destroyed && c is T t) return t; return default(T); }
		public T[] GetComponents<T>() { List<T> r = new List<T>(); foreach (Component c in components) if (!c.destroyed && c is T t) r.Add(t); return r.ToArray(); }
		/// <summary>
		/// includeInactive is never read in this stub, and every live object counts as active, so
		/// the result is the same for either value.
		/// </summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> r = new List<T>();
			Collect(this, includeInactive, r);
			return r.ToArray();
		}
		private static void Collect<T>(GameObject go, bool includeInactive, List<T> r)
		{
			r.AddRange(go.GetComponents<T>());
			foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, r);
		}

		internal void RemoveComponent(Component c) { components.Remove(c); }

		internal override void DestroyNow()
		{
			destroyed = true;
			foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
			foreach (Component c in components.ToArray()) if (!c.destroyed) c.DestroyNow();
			transform.SetParent(null);
			live.Remove(this);
			OnObjectDestroyed();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

		internal override void DestroyNow()
		{
			// Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
			// a Transform and logs an error instead.
			if (this is Transform && !gameObject.destroyed) { Destroy(gameObject); return; }
			destroyed = true;
			if (this is MonoBehaviour mb) { if (mb.isActiveAndEnabledRaw) mb.SendMessageInternal("OnDisable"); mb.SendMessageInternal("OnDestroy"); }
			gameObject.RemoveComponent(this);
			OnObjectDestroyed();
		}
	}

	public class Behaviour : Component
	{
		private bool isEnabled = true;
		public bool enabled
		{
			get { return isEnabled; }
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				if (this is MonoBehaviour mb) mb.SendMessageInternal(value ? "OnEnable" : "OnDisable");
			}
		}
		public bool isActiveAndEnabled { get { return !destroyed && isEnabled && gameObject.activeInHierarchy; } }
		internal bool isActiveAndEnabledRaw { get { return isEnabled && gameObject.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		internal bool started;

		/// <summary>Calls the behaviour's own parameterless method of that name, as Unity sends its messages.</summary>
		internal void SendMessageInternal(string methodName)
		{
			MethodInfo m = Message(GetType(), methodName);
			if (m == null) return;
			try {
				m.Invoke(this, null);
			} catch (TargetInvocationException e) {
				Debug.LogException(e.InnerException);
			}
		}

		private static MethodInfo Message(Type type, string methodName)
		{
			MethodInfo m;
			if (messages.TryGetValue((type, methodName), out m)) return m;
			for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			messages[(type, methodName)] = m;
			return m;
		}
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		private Transform parentTransform;
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public Transform parent { get { return parentTransform; } }
		public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

		public void SetParent(Transform p) { SetParent(p, true); }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position;
			Quaternion rot = rotation;
			if (parentTransform != null) parentTransform.children.Remove(this);
			parentTransform = p;
			if (p != null) p.children.Add(this);
			// Only position and rotation are restored; Unity also adjusts localScale to keep the
			// world scale when worldPositionStays is true.
			if (worldPositionStays) { position = pos; rotation = rot; }
		}

		public Vector3 position
		{
			get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
			set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
		}
		public Quaternion rotation
		{
			get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
			set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
		}
		public Vector3 lossyScale
		{
			get { Vector3 s = localScale; return parentTransform == null ? s : Vector3.Scale(parentTransform.lossyScale, s); }
		}
		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 right { get { return rotation * Vector3.right; } }

		/// <summary>
		/// Uses the world rotation and lossyScale rather than the full parent chain of matrices, so
		/// it departs from Unity when a child with its own local rotation sits under a parent with
		/// non-uniform scale, where Unity's matrix carries shear.
		/// </summary>
		public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
			return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
		}
		public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
		public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, lossyScale); } }
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
		public static float timeScale { get; set; } = 1f;
	}

	public static class Debug
	{
		/// <summary>
		/// Writes a tagged line to standard output and flushes it at once; Unity sends these
		/// messages to its console and log file.
		/// </summary>
		private static void Write(string tag, object message) { Console.Out.WriteLine(tag + " " + message); Console.Out.Flush(); }
		public static void Log(object message) { Write("[LOG]", message); }
		public static void LogWarning(object message) { Write("[WRN]", message); }
		public static void LogError(object message) { Write("[ERR]", message); }
		public static void LogException(Exception exception) { Write("[ERR]", exception); }
	}

	public enum KeyCode { None = 0, Alpha0 = 48, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt }

	/// <summary>Keys and the mouse as the host sets them: a key pressed for a frame is down that frame and held until released.</summary>
	public static class Input
	{
		private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
		public static Vector3 mousePosition { get; set; }
		public static bool GetKey(KeyCode key) { return held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
		public static void Press(KeyCode key) { held.Add(key); down.Add(key); }
		public static void Release(KeyCode key) { held.Remove(key); }
		internal static void EndFrame() { down.Clear(); }
	}

	public static class Screen
	{
		/// <summary>
		/// Fixed sizes here; Unity reports the real screen or window size.
		/// </summary>
		public static int width { get; } = 1920;
		public static int height { get; } = 1080;
	}

	public static class Application
	{
		/// <summary>
		/// Always WindowsPlayer here; Unity reports the platform that is actually running.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
	}

	public static class LayerMask
	{
		/// <summary>
		/// Layer names come from this fixed table; Unity reads them from the project's layer
		/// settings.
		/// </summary>
		private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "PartsList_Icons", "Atmosphere", "Scaled Scenery", "UIDialog", "UIVectors", "UI_Mask", "Screens", "Local Scenery", "kerbals", "EVA", "SkySphere", "PhysicalObjects", "Internal Space", "Part Triggers", "KerbalInstructors", "AeroFXIgnore", "MapFX", "UIAdditional", "WheelCollidersIgnore", "WheelColliders", "TerrainColliders", "DragRender", "SurfaceFX", "Vectors" };
		public static int NameToLayer(string layerName) { return layerName == "" ? -1 : Array.IndexOf(names, layerName); }
		public static string LayerToName(int layer) { return layer >= 0 && layer < names.Length ? names[layer] : ""; }
	}

	/// <summary>The player loop the host drives: one call is one frame.</summary>
	public static class PlayerLoop
	{
		public static void RunFrame(float deltaTime)
		{
			Time.frameCount++;
			Time.unscaledDeltaTime = deltaTime;
			Time.unscaledTime += deltaTime;
			Time.deltaTime = deltaTime * Time.timeScale;
			Time.time += Time.deltaTime;
			foreach (MonoBehaviour mb in Behaviours()) if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; mb.SendMessageInternal("Start"); }
			// No FixedUpdate step runs here; Unity also calls FixedUpdate on its fixed timestep.
			foreach (MonoBehaviour mb in Behaviours()) if (mb.started && mb.isActiveAndEnabled) mb.SendMessageInternal("Update");
			foreach (MonoBehaviour mb in Behaviours()) if (mb.started && mb.isActiveAndEnabled) mb.SendMessageInternal("LateUpdate");
			Camera.RenderAll();
			GuiRecorder.BeginPass();
			// OnGUI runs once per frame here, while Unity calls it several times per frame, once
			// for each GUI event such as layout, repaint and input.
			foreach (MonoBehaviour mb in Behaviours()) if (mb.started && mb.isActiveAndEnabled) mb.SendMessageInternal("OnGUI");
			GuiRecorder.EndPass();
			Input.EndFrame();
		}

		private static List<MonoBehaviour> Behaviours()
		{
			List<MonoBehaviour> all = new List<MonoBehaviour>();
			foreach (GameObject go in new List<GameObject>(GameObject.Live))
				foreach (Component c in go.components) if (c is MonoBehaviour mb) all.Add(mb);
			return all;
		}
	}
}
