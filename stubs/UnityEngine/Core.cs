// Stand-in for the game engine's object model: Object, GameObject, Component, Behaviour and MonoBehaviour
// with the life cycle the engine drives (Awake, OnEnable, Start, Update, OnGUI, OnDisable, OnDestroy,
// OnApplicationQuit), coroutines and Instantiate. The frame loop itself is in Host.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine {
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>
    /// Base of every engine object; a destroyed object compares equal to null.
    /// </summary>
    public class Object {
        private static int s_nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref s_nextId);
        [SerializeField] private string m_Name = "";

        internal bool IsDestroyed;

        public string name {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool IsNull(Object o) => o is null || o.IsDestroyed;

        public static bool operator ==(Object a, Object b) {
            var aNull = IsNull(a);
            var bNull = IsNull(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => _id;

        /// <summary>
        /// Takes effect at the end of the frame, or t seconds of game time later.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) {
            if (IsNull(obj)) return;
            EngineHost.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj) {
            if (IsNull(obj)) return;
            EngineHost.DestroyNow(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Cloner.Clone(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Cloner.Clone(original, position, rotation, parent);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, null, null, parent);

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>
        /// sortMode is never read, so InstanceID gives the scan order of GameObject.All, each
        /// GameObject before its components, whereas Unity sorts by instance ID in that mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object {
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray()) {
                if (!go.activeInHierarchy) continue;
                if (go is T t) found.Add(t);
                foreach (var c in go.Components)
                    if (c is T tc) found.Add(tc);
            }
            return found.ToArray();
        }
    }

    /// <summary>
    /// A scene object holding components; the hierarchy lives in its Transform.
    /// </summary>
    public sealed partial class GameObject : Object {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private Transform _transform;
        private bool _activeSelf = true;

        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components) {
            this.name = name;
            All.Add(this);
            var rect = components.Contains(typeof(RectTransform));
            _transform = rect ? new RectTransform() : new Transform();
            Attach(_transform);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string t) => tag == t;

        private void Attach(Component c) {
            c.GameObjectRef = this;
            c.name = name;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) {
            if (type == typeof(RectTransform)) {
                if (_transform is RectTransform r) return r;
                var rect = new RectTransform();
                rect.CopyFrom(_transform);
                Components.Remove(_transform);
                _transform = rect;
                Components.Insert(0, rect);
                rect.GameObjectRef = this;
                rect.name = name;
                return rect;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null)
                        AddComponent(needed);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            EngineHost.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.IsDestroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component) {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.IsDestroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            var found = new List<T>();
            Collect(this);
            return found.ToArray();

            void Collect(GameObject go) {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.GetComponents<T>());
                foreach (Transform child in go.transform)
                    Collect(child.gameObject);
            }
        }

        public T GetComponentInParent<T>() {
            for (var t = _transform; t != null; t = t.parent) {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SetActive(bool value) {
            if (_activeSelf == value) return;
            var wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy)
                EngineHost.HierarchyActiveChanged(this, activeInHierarchy);
        }

        /// <summary>
        /// Finds an active GameObject by name, or by a path "a/b/c" from a root.
        /// </summary>
        public static GameObject Find(string name) {
            if (name.Contains('/')) {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var root in All.Where(g => g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy)) {
                    var t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        /// <summary>
        /// An undefined tag just gives null here, unlike Unity, which throws a UnityException for a
        /// tag not defined in the project.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => All.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);

        /// <summary>
        /// An undefined tag likewise gives an empty array here, where Unity throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
    }

    /// <summary>
    /// Anything attached to a GameObject; made only through AddComponent.
    /// </summary>
    public class Component : Object {
        internal GameObject GameObjectRef;

        public GameObject gameObject => GameObjectRef;
        public Transform transform => GameObjectRef?.transform;
        public string tag {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    /// <summary>
    /// A component that can be switched on and off; MonoBehaviours get OnEnable/OnDisable for it.
    /// </summary>
    public class Behaviour : Component {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled {
            get => m_Enabled;
            set {
                if (m_Enabled == value) return;
                m_Enabled = value;
                EngineHost.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    /// <summary>
    /// A running coroutine: a stack of iterators, the innermost on top.
    /// </summary>
    public sealed class Coroutine : YieldInstruction {
        internal readonly Stack<IEnumerator> Stack = new();
        internal readonly IEnumerator Routine;
        internal float WaitUntil;
        internal Coroutine WaitFor;
        internal bool Done;

        internal Coroutine(IEnumerator routine) {
            Routine = routine;
            Stack.Push(routine);
        }

        /// <summary>
        /// Runs until the next yield that waits; returns false once finished.
        /// </summary>
        internal bool Step() {
            if (Done) return false;
            if (WaitFor != null && !WaitFor.Done) return true;
            WaitFor = null;
            if (Time.time < WaitUntil) return true;
            while (Stack.Count > 0) {
                var top = Stack.Peek();
                if (!top.MoveNext()) {
                    Stack.Pop();
                    continue;
                }
                switch (top.Current) {
                    case null:
                        return true;
                    case WaitForSeconds w:
                        WaitUntil = Time.time + w.Seconds;
                        return true;
                    case Coroutine c:
                        if (c.Done) continue;
                        WaitFor = c;
                        return true;
                    case IEnumerator nested:
                        Stack.Push(nested);
                        continue;
                    // Any other yielded value waits one step, like null. In Unity,
                    // WaitForEndOfFrame, WaitForFixedUpdate and AsyncOperation each have their own
                    // wait.
                    default:
                        return true;
                }
            }
            Done = true;
            return false;
        }
    }

    /// <summary>
    /// Base of the project's scripts; the engine finds their messages by name.
    /// </summary>
    public class MonoBehaviour : Behaviour {
        internal readonly List<Coroutine> Coroutines = new();
        internal bool Awoken;
        internal bool Started;
        internal bool OnEnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine) {
            var c = new Coroutine(routine);
            Coroutines.Add(c);
            if (!c.Step())
                Coroutines.Remove(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) {
            if (routine == null) return;
            routine.Done = true;
            Coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine) {
            foreach (var c in Coroutines.Where(c => c.Routine == routine).ToList())
                StopCoroutine(c);
        }

        public void StopAllCoroutines() {
            foreach (var c in Coroutines.ToList())
                StopCoroutine(c);
        }

        internal void StepCoroutines() {
            foreach (var c in Coroutines.ToList()) {
                if (!Coroutines.Contains(c)) continue;
                if (!c.Step())
                    Coroutines.Remove(c);
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        /// <summary>
        /// Calls a message such as "Update" if the script or one of its bases declares it, at any
        /// access level.
        /// </summary>
        internal bool SendMessageNow(string message) {
            MethodInfo method;
            lock (s_messages) {
                var key = (GetType(), message);
                if (!s_messages.TryGetValue(key, out method)) {
                    for (var t = GetType(); t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                    s_messages[key] = method;
                }
            }
            if (method == null) return false;
            try {
                var result = method.Invoke(this, null);
                if (result is IEnumerator routine && method.ReturnType == typeof(IEnumerator))
                    StartCoroutine(routine);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }
    }

    public class ScriptableObject : Object {
        /// <summary>
        /// This requires a parameterless constructor and calls neither Awake nor OnEnable, unlike
        /// Unity, which has no new() constraint and sends both messages to a newly created
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>
    /// Instantiate: clones a GameObject hierarchy with its components; serialized fields are copied,
    /// references into the cloned hierarchy point at the clones and UnityEvents are copied.
    /// </summary>
    internal static class Cloner {
        public static T Clone<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object {
            GameObject sourceRoot = original switch {
                GameObject g => g,
                Component c => c.gameObject,
                _ => null
            };
            if (sourceRoot == null)
                return (T)CopyObject(original, new Dictionary<object, object>());

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var cloneRoot = CloneTree(sourceRoot, map, pairs);
            cloneRoot.name = sourceRoot.name + "(Clone)";
            foreach (var (src, dst) in pairs)
                CopyFields(src, dst, map);
            if (parent != null)
                cloneRoot.transform.SetParent(parent, false);
            if (position.HasValue) cloneRoot.transform.position = position.Value;
            if (rotation.HasValue) cloneRoot.transform.rotation = rotation.Value;
            foreach (var (_, dst) in pairs)
                EngineHost.ComponentAdded(dst);
            return original is GameObject ? (T)(object)cloneRoot : (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs) {
            var isRect = src.transform is RectTransform;
            var dst = new GameObject(src.name, isRect ? new[] { typeof(RectTransform) } : Type.EmptyTypes) {
                tag = src.tag, layer = src.layer
            };
            // Inactive until the whole tree is built, so no message runs on a half-made clone.
            dst.SetActiveSilently(src.activeSelf);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.CopyFrom(src.transform);
            foreach (var c in src.Components) {
                if (c is Transform || c.IsDestroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.GameObjectRef = dst;
                copy.name = dst.name;
                dst.Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform) {
                var childClone = CloneTree(child.gameObject, map, pairs);
                childClone.transform.SetParent(dst.transform, false);
            }
            return dst;
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type) {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                        yield return f;
                }
            }
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map) {
            foreach (var f in SerializedFields(src.GetType())) {
                if (f.DeclaringType == typeof(Object) || !IsSerializable(f.FieldType)) continue;
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map));
            }
        }

        /// <summary>
        /// Interfaces, delegates and plain classes are not serialized: the clone keeps its own value.
        /// </summary>
        private static bool IsSerializable(Type t) {
            if (t.IsArray) return IsSerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t)
                   || (t.IsClass && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false));
        }

        private static object CopyObject(Object original, Dictionary<object, object> map) {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal static object CopyValue(object value, Type type, Dictionary<object, object> map) {
            switch (value) {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case UnityEventBase e:
                    return e.Clone(map);
                case string:
                    return value;
            }
            var vt = value.GetType();
            if (vt.IsValueType) return value;
            if (value is Array array) {
                var copy = Array.CreateInstance(vt.GetElementType()!, array.Length);
                for (var i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), vt.GetElementType(), map), i);
                return copy;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>)) {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (var item in (IList)value)
                    list.Add(CopyValue(item, vt.GetGenericArguments()[0], map));
                return list;
            }
            var instance = Activator.CreateInstance(vt, true);
            CopyFields(value, instance, map);
            return instance;
        }
    }

    public sealed partial class GameObject {
        internal void SetActiveSilently(bool value) => _activeSelf = value;
    }
}
