// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, components,
// messages, coroutines, transforms, the frame clock and the maths types the plug-in uses, with no
// rendering, physics or layout. Engine is this stand-in's own control: reset, frame steps, clicks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (!a && !b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();
        public static void DontDestroyOnLoad(Object target) => (target as GameObject ?? ((Component)target).gameObject).kept = true;
        /// <summary>
        /// The sort mode is ignored in this stub: results follow object creation order, then
        /// component order on each object, whereas Unity sorts by instance ID when InstanceID is
        /// asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Instantiate(original, null, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
        /// <summary>Clones the hierarchy: each component copied field by field, references into the original pointed at their copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // In this stub the clone keeps the original's name, where Unity appends (Clone).
            // Fields are copied shallowly by reflection, private ones included, so lists and
            // arrays stay shared with the original, unlike Unity, which copies only serialized
            // fields and gives the clone its own lists.
            var map = new Dictionary<Object, Object>();
            var copy = Clone(original, map);
            foreach (var pair in map.Where(p => p.Key is Component))
                for (var t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsDefined(typeof(NonSerializedAttribute)))
                        {
                            var value = f.GetValue(pair.Key);
                            f.SetValue(pair.Value, value is Object o && map.TryGetValue(o, out var mapped) ? mapped : value);
                        }
            var world = copy.transform.localPosition;
            copy.transform.Attach(parent);
            if (worldPositionStays) copy.transform.position = world;
            if (copy.activeInHierarchy) Engine.Activate(copy, true);
            return copy;
        }
        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.transform.GetType(), source.name) { activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components.Skip(1))
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.go = copy;
                copy.components.Add(made);
                map[c] = made;
            }
            foreach (var child in source.transform.children) Clone(child.gameObject, map).transform.Attach(copy.transform);
            return copy;
        }
        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy run before returning,
        /// whereas Unity defers it to the end of the frame, so the object still tests true until
        /// then.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject g) Engine.Remove(g);
            else if (target is Component c && c)
            {
                Engine.Quit(c, c.gameObject.activeInHierarchy);
                c.gameObject.components.Remove(c);
            }
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool kept;
        public override string name { get; set; }
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object", params Type[] components)
            : this(components.Any(typeof(RectTransform).IsAssignableFrom) ? typeof(RectTransform) : typeof(Transform), name)
        {
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        internal GameObject(Type transformType, string name)
        {
            this.name = name;
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.go = this;
            components.Add(transform);
            Engine.objects.Add(this);
        }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        /// <summary>
        /// Inactive parents are searched too in this stub, whereas Unity's GetComponentInParent
        /// skips inactive objects unless includeInactive is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Engine.Activate(this, value);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class Coroutine { }
    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var r = new Engine.Routine { owner = this, steps = routine };
            if (r.Advance()) Engine.routines.Add(r);
            return new Coroutine();
        }
    }

    public class Transform : Component
    {
        [NonSerialized] Transform up;
        [NonSerialized] internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => up; set => SetParent(value); }
        internal void Attach(Transform to)
        {
            up?.children.Remove(this);
            up = to;
            to?.children.Add(this);
        }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            bool was = gameObject.activeInHierarchy;
            var world = position;
            Attach(p);
            if (worldPositionStays) position = world;
            if (was != gameObject.activeInHierarchy) Engine.Activate(gameObject, !was);
        }
        public int GetSiblingIndex() => up == null ? 0 : up.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (up == null) return;
            up.children.Remove(this);
            up.children.Insert(Math.Clamp(index, 0, up.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t; t = t.up) if (t == p) return true;
            return false;
        }
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return up ? up.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotation) * ((up ? up.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 position
        {
            get => up ? up.TransformPoint(localPosition) : localPosition;
            set => localPosition = up ? up.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => up ? up.rotation * localRotation : localRotation;
            set => localRotation = up ? Quaternion.Inverse(up.rotation) * value : value;
        }
        public Vector3 lossyScale => up ? Vector3.Scale(up.lossyScale, localScale) : localScale;
        public Vector3 right => rotation * new Vector3(1, 0, 0);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new(100, 100);
        /// <summary>
        /// Here offsetMin and offsetMax are plain stored values that are not tied to
        /// anchoredPosition or sizeDelta, whereas Unity derives them from those and changes them
        /// when they are set.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector3 anchoredPosition3D
        {
            get => new(anchoredPosition.x, anchoredPosition.y, localPosition.z);
            set { anchoredPosition = value; localPosition.z = value.z; }
        }
        /// <summary>A root's rect is its sizeDelta; a child's adds its anchors' share of the parent's.</summary>
        public Rect rect
        {
            get
            {
                var size = sizeDelta;
                if (parent is RectTransform p)
                {
                    var outer = p.rect;
                    size += new Vector2((anchorMax.x - anchorMin.x) * outer.width, (anchorMax.y - anchorMin.y) * outer.height);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }
    public class Material : Object { }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public Vector2 center => new(x + width / 2, y + height / 2);
    }

    /// <summary>The stand-in's own control: the live objects, frame steps and coroutines.</summary>
    public static partial class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Routine> routines = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal sealed class Routine
        {
            internal MonoBehaviour owner;
            internal IEnumerator steps;
            int frame;
            float until;
            internal bool Ready => Time.frameCount > frame && Time.unscaledTime >= until;
            internal bool Advance()
            {
                if (!steps.MoveNext()) return false;
                frame = Time.frameCount;
                // Any yielded value other than WaitForSecondsRealtime, including a nested
                // coroutine or IEnumerator, waits just one frame in this stub, whereas Unity waits
                // for a yielded coroutine to finish.
                until = steps.Current is WaitForSecondsRealtime w ? Time.unscaledTime + w.waitTime : 0;
                return true;
            }
        }

        /// <summary>Calls a message by name, found on the type and its bases, private ones too.</summary>
        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = c.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            method?.Invoke(c, null);
        }
        internal static void Wake(Component c)
        {
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled && c) Send(c, "OnEnable");
        }
        internal static void Activate(GameObject g, bool active)
        {
            foreach (var c in g.components.ToArray())
                if (active) Wake(c);
                else if (c.awoken && c is Behaviour b && b.enabled) Send(c, "OnDisable");
            foreach (var child in g.transform.children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject, active);
        }
        internal static void Quit(Component c, bool active)
        {
            if (!c) return;
            if (active && c.awoken && c is Behaviour b && b.enabled) Send(c, "OnDisable");
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
        }
        /// <summary>Runs OnDisable and OnDestroy through the object and its children, then detaches it.</summary>
        internal static void Remove(GameObject g)
        {
            if (!g || !objects.Remove(g)) return;
            bool active = g.activeInHierarchy;
            foreach (var c in g.components.ToArray()) Quit(c, active);
            foreach (var child in g.transform.children.ToArray()) Remove(child.gameObject);
            g.transform.Attach(null);
            g.destroyed = true;
        }

        /// <summary>Destroys every object, kept ones too. The clock goes on.</summary>
        public static void Reset()
        {
            foreach (var g in objects.Where(g => g.transform.parent is null).ToArray()) Remove(g);
            routines.Clear();
        }
        /// <summary>One frame: the clock moves, Start runs once before the first Update, then coroutines resume.</summary>
        public static void Step(float seconds = .05f)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            var live = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
            foreach (var b in live.Where(b => !b.started && b.isActiveAndEnabled && b)) { b.started = true; Send(b, "Start"); }
            foreach (var b in live.Where(b => b.started && b.isActiveAndEnabled && b)) Send(b, "Update");
            foreach (var r in routines.ToArray())
                if (!r.owner || !r.owner.gameObject.activeInHierarchy || (r.Ready && !r.Advance())) routines.Remove(r);
        }
        /// <summary>Steps frames until the given seconds of unscaled time have passed.</summary>
        public static void Run(float seconds)
        {
            for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end;) Step();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>A load destroys every root object that is not kept across loads.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored here and removal happens at once with nothing loaded,
            // whereas Unity loads the named scene and finishes the switch in a later frame.
            foreach (var g in Engine.objects.Where(g => g.transform.parent is null && !g.kept).ToArray()) Engine.Remove(g);
        }
    }
}
