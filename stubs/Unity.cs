// Stand-in for the Unity engine (UnityEngine, TMPro), which is not on this machine. It holds only the
// members that the plug-in and the example call: objects that compare equal to null once destroyed,
// GameObjects with components and transforms, a frame loop driven by the host (Host.RunFrame),
// box-collider physics, cameras, sprites and a placeholder asset bundle. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> _live = new();
        static readonly List<(Object obj, float due)> _pending = new();
        internal bool _destroyed;
        string _name = "";

        public Object() { _live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        static bool Dead(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Dead(a) && Dead(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && _destroyed);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Destroys the object at the end of the frame that reaches t seconds from now.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!Dead(obj)) _pending.Add((obj, Time.time + t));
        }

        internal static void DestroyDue()
        {
            var due = _pending.Where(p => p.due <= Time.time).ToList();
            _pending.RemoveAll(p => p.due <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }

        static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform) DestroyNow(child.gameObject);
                foreach (var c in g._components.ToList()) DestroyNow(c);
                g.transform.Detach();
                g.transform._destroyed = true;
                _live.Remove(g.transform);
            }
            else if (o is Component c)
            {
                // A Transform is silently kept here; Unity also refuses to destroy it, but logs an
                // error.
                if (c is Transform) return;
                c.gameObject._components.Remove(c);
                // Only OnDestroy is sent here; Unity first sends OnDisable to a behaviour that is
                // enabled on an active object.
                if (c is MonoBehaviour mb && mb._awoken) mb.Send("OnDestroy");
            }
            o._destroyed = true;
            _live.Remove(o);
        }

        /// <summary>Copies a GameObject with its components and children; references inside the copy
        /// point at the copy.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(src, map);
            copy.name = src.name + "(Clone)";
            foreach (var o in map.Values)
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(o) is Object r && map.TryGetValue(r, out var n)) f.SetValue(o, n);
            copy.transform.SetParent(parent, false);
            copy.Wake();
            return (T)map[original];
        }

        static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)src.MemberwiseClone();
            Register(copy, src, map);
            copy._components = new List<Component>();
            foreach (var c in src._components)
            {
                // MemberwiseClone copies every field, private ones too, and the copy shares any
                // list or array with its original. Unity's Instantiate copies only serialized
                // fields, gives the clone its own lists, and leaves the other fields at their
                // initial values.
                var cc = (Component)c.MemberwiseClone();
                Register(cc, c, map);
                if (cc is Transform t) { t._children = new List<Transform>(); t._parent = null; }
                if (cc is MonoBehaviour mb) mb._awoken = mb._started = false;
                copy._components.Add(cc);
            }
            foreach (Transform child in src.transform)
                Copy(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static void Register(Object copy, Object src, Dictionary<Object, Object> map)
        {
            copy._destroyed = false;
            _live.Add(copy);
            map[src] = copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            _live.OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy
                : o is Component c && c.gameObject.activeInHierarchy).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> _components = new();
        internal bool _active = true;
        public int layer;
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            _components.Add(new Transform { _go = this });
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            if (activeInHierarchy) Wake();
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in _components.ToList()) if (c is MonoBehaviour mb) mb.Awaken();
            foreach (Transform child in transform) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return EnsureRect();
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            if (c is TMPro.TextMeshProUGUI) EnsureRect();
            if (activeInHierarchy && c is MonoBehaviour mb) mb.Awaken();
            return c;
        }

        internal RectTransform EnsureRect()
        {
            if (transform is RectTransform r) return r;
            var old = transform;
            r = new RectTransform { _go = this, _lp = old._lp, _lr = old._lr, _ls = old._ls, _children = old._children, _parent = old._parent };
            foreach (var child in r._children) child._parent = r;
            if (r._parent != null) r._parent._children[r._parent._children.IndexOf(old)] = r;
            _components[0] = r;
            old._destroyed = true;
            _live.Remove(old);
            return r;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g._components.OfType<T>());
            foreach (Transform child in g.transform) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject._components) if (c is T found) return found;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().mesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Cube }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new();
        internal bool _awoken, _started;

        internal void Awaken()
        {
            if (_awoken) return;
            _awoken = true;
            // Only Awake is sent. Unity follows it with OnEnable for an enabled behaviour, a
            // message this stub never sends.
            Send("Awake");
        }

        /// <summary>Calls a Unity message by name, private ones included, through reflection.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!_messages.TryGetValue(key, out var m))
            {
                for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal bool Running => !_destroyed && _awoken && enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Stand-in only: the host drives the frame loop. Each frame runs Start for new behaviours,
    /// Update, LateUpdate, then the destroys that are due.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// No FixedUpdate is sent here; Unity calls it on its fixed physics step, apart from
        /// Update.
        /// </summary>
        public static void RunFrame(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Input._down = new HashSet<KeyCode>(keysDown);
            var all = Object._live.OfType<MonoBehaviour>().ToList();
            foreach (var b in all) if (b.Running && !b._started) { b._started = true; b.Send("Start"); }
            foreach (var b in all) if (b.Running && b._started) b.Send("Update");
            foreach (var b in all) if (b.Running && b._started) b.Send("LateUpdate");
            Object.DestroyDue();
            Input._down.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Only these key names exist in this stub, so parsing any other name fails. The numeric values
    /// also differ from those of Unity's KeyCode.
    /// </summary>
    public enum KeyCode { E, F, Q, R, V, LeftAlt, Mouse2, Mouse3, Mouse4 }

    public static class Input
    {
        internal static HashSet<KeyCode> _down = new();
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new();
        internal Vector3 _lp;
        internal Quaternion _lr = Quaternion.identity;
        internal Vector3 _ls = Vector3.one;

        public Transform parent => _parent;
        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = _lp + _lr * Vector3.Scale(_ls, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = (_parent == null ? p : _parent.InverseTransformPoint(p)) - _lp;
            local = Quaternion.Inverse(_lr) * local;
            return new Vector3(Div(local.x, _ls.x), Div(local.y, _ls.y), Div(local.z, _ls.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Detach();
            _parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            _ls = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

        /// <summary>The angle in degrees between two directions.</summary>
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>Degrees; Z first, then X, then Y, as Unity applies them.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float deg, Vector3 a)
            {
                float h = deg * Mathf.Deg2Rad / 2f, s = MathF.Sin(h);
                return new Quaternion(a.x * s, a.y * s, a.z * s, MathF.Cos(h));
            }
            return Axis(y, Vector3.up) * Axis(x, new Vector3(1f, 0f, 0f)) * Axis(z, Vector3.forward);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;

        public void Encapsulate(Bounds b)
        {
            Vector3 lo = Vector3.Min(min, b.min), hi = Vector3.Max(max, b.max);
            center = (lo + hi) / 2f;
            size = hi - lo;
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(params float[] v) => v.Min();
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Max(params float[] v) => v.Max();
        /// <summary>
        /// Math.Clamp throws ArgumentException when lo is above hi, while Unity's Mathf.Clamp never
        /// throws.
        /// </summary>
        public static int Clamp(int v, int lo, int hi) => Math.Clamp(v, lo, hi);
        public static float Clamp(float v, float lo, float hi) => Math.Clamp(v, lo, hi);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    /// <summary>
    /// Empty here; Unity's Random has Range, value and more, none of which can be called in this
    /// stub.
    /// </summary>
    public static class Random { }

    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    /// <summary>The project's layer names, as the game's settings would give them.</summary>
    public static class LayerMask
    {
        static readonly string[] _names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "RoomVolume", "Map" };
        public static int NameToLayer(string name) => Array.IndexOf(_names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        static IEnumerable<Collider> Colliders(int mask) => Object._live.OfType<Collider>()
            .Where(c => !c._destroyed && c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0)
            .ToList();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            int n = 0;
            Vector3 dir = direction.normalized;
            foreach (var c in Colliders(layerMask))
            {
                if (n == results.Length) break;
                if (c.Raycast(origin, dir, maxDistance, out float d))
                    results[n++] = new RaycastHit { point = origin + dir * d, distance = d, collider = c };
            }
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Colliders(layerMask).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
    }

    public class Collider : Component
    {
        public bool enabled = true;
        internal virtual bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance) { distance = 0f; return false; }
        internal virtual Vector3 ClosestPoint(Vector3 p) => transform.position;
    }

    /// <summary>A box in the transform's space; rays that start inside it do not hit it.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance)
        {
            distance = 0f;
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + dir) - center - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { size.x / 2f, size.y / 2f, size.z / 2f };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ds[i]) < 1e-9f)
                {
                    if (MathF.Abs(os[i]) > hs[i]) return false;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            distance = near;
            return true;
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size / 2f;
            return transform.TransformPoint(center + new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z)));
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Material : Object { }

    public class MeshFilter : Component
    {
        /// <summary>
        /// mesh and sharedMesh return the same Mesh here. In Unity, the first read of mesh makes a
        /// copy of the shared mesh for this filter.
        /// </summary>
        public Mesh mesh;
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    /// <summary>World bounds: the mesh's local bounds through the transform, or a point without a mesh.</summary>
    public class Renderer : Component
    {
        public Material[] sharedMaterials = Array.Empty<Material>();

        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 lo = m.bounds.min, hi = m.bounds.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z);
                    b.Encapsulate(new Bounds(transform.TransformPoint(corner), Vector3.zero));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    /// <summary>
    /// With no MeshFilter, bounds here are a zero-size box at the position; Unity's SpriteRenderer
    /// bounds cover the sprite.
    /// </summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public enum RigidbodyConstraints { None, FreezeAll }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public RigidbodyConstraints constraints;
        /// <summary>
        /// Always the transform's position here; Unity's value is the body's centre of mass, which
        /// colliders or centerOfMass can move off the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public int cullingMask = -1;
        public float fieldOfView = 60f;
        /// <summary>
        /// Fixed here; Unity's aspect follows the screen or target texture unless it is set.
        /// </summary>
        public float aspect = 16f / 9f;

        /// <summary>The first enabled, active camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }

    public class Texture2D : Object
    {
        public readonly int width, height;
        public FilterMode filterMode;
        Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[])pixels.Clone();
        /// <summary>
        /// Coordinates outside the texture throw here; Unity clamps or repeats them according to
        /// the wrap mode.
        /// </summary>
        public Color32 GetPixel32(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object._live.OfType<T>().ToArray();
    }

    /// <summary>
    /// The placeholder bundle is a text file with one prefab a line: its name and the component it
    /// carries. A loaded prefab is an inactive GameObject.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, string> _assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle();
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2) bundle._assets[parts[0]] = parts[1];
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_assets.TryGetValue(name, out var component)) return null;
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(component)).FirstOrDefault(t => t != null);
            // A new prefab object is made on every call and deactivated before its component is
            // added, so no Awake runs. Unity returns the one loaded asset for repeated loads of a
            // name.
            var go = new GameObject(name);
            go.SetActive(false);
            if (type != null) go.AddComponent(type);
            return go as T;
        }

        /// <summary>
        /// Does nothing here; Unity frees the bundle and, with true, also destroys the objects
        /// loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public TextAlignmentOptions alignment;
        public bool raycastTarget = true;
    }
}
