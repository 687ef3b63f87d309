// Stand-in for the Unity engine's UnityEngine types that the plug-in calls: plain values and a
// small object model (GameObject, components, Transform hierarchy); no rendering, no engine loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public void Normalize() => this = normalized;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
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
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Euler(float x, float y, float z)
        {
            float cx = Mathf.Cos(x * Mathf.Deg2Rad / 2), sx = Mathf.Sin(x * Mathf.Deg2Rad / 2);
            float cy = Mathf.Cos(y * Mathf.Deg2Rad / 2), sy = Mathf.Sin(y * Mathf.Deg2Rad / 2);
            float cz = Mathf.Cos(z * Mathf.Deg2Rad / 2), sz = Mathf.Sin(z * Mathf.Deg2Rad / 2);
            return new Quaternion(sx * cy * cz + cx * sy * sz, cx * sy * cz - sx * cy * sz, cx * cy * sz - sx * sy * cz, cx * cy * cz + sx * sy * sz);
        }
        /// <summary>
        /// Only the case r.x + u.y + f.z &gt; 0 is solved; any other gives identity. For forward
        /// (0,0,-1) and up (0,1,0): r = (-1,0,0), u = (0,1,0), the sum is -1, so this stub returns
        /// identity where Unity returns a half turn about y.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(up, f).normalized, u = Vector3.Cross(f, r);
            float t = r.x + u.y + f.z;
            if (t > 0) { float s = Mathf.Sqrt(t + 1) * 2; return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4); }
            return identity;
        }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            return v + 2f * Vector3.Cross(u, Vector3.Cross(u, v) + q.w * v);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public struct Pose
    {
        public Vector3 position; public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 1f / Deg2Rad;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int f) => Math.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float MoveTowards(float c, float t, float d) => Math.Abs(t - c) <= d ? t : c + Math.Sign(t - c) * d;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }

    /// <summary>Frame clock; the host (the example) advances it each frame.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float time { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1, so every run draws the same sequence; Unity picks a varying seed at
        /// start-up.
        /// </summary>
        static readonly System.Random _rng = new System.Random(1);
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        /// <summary>
        /// When max &lt;= min this stub always returns min; Unity, given max &lt; min, returns
        /// values in (max, min].
        /// </summary>
        public static int Range(int min, int max) => min + _rng.Next(Math.Max(1, max - min));
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public enum KeyCode { Escape = 27 }

    /// <summary>Keys pressed this frame; the host sets them.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public enum Space { World, Self }
    public enum SpriteMeshType { FullRect, Tight }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        public string name;
        internal bool destroyed;
        /// <summary>
        /// Destruction is immediate and marks only this object: a GameObject's components and
        /// children are not marked and stay alive. Unity defers it to the end of the frame and
        /// destroys components and children too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject go) go.transform.SetParent(null);
            else if (obj is Component c && c.gameObject != null) c.gameObject.components.Remove(c);
        }
        /// <summary>
        /// Does nothing in this stub, which has no scene loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        /// <summary>As the engine does: a GameObject is copied with its transform's type and values, each
        /// component's field values (references into the copied hierarchy point at the copy), and its children.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            // A component is shallow-copied on its own here; Unity copies the component's whole
            // GameObject and returns the matching component of the copy.
            if (!(original is GameObject go)) return (T)original.MemberwiseClone();
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(go, map);
            foreach (var kv in map)
                for (var t = kv.Key.GetType(); kv.Key is Component && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        {
                            // Every non-readonly, non-delegate field is copied, private ones too;
                            // Unity copies only serialized fields.
                            object v = f.GetValue(kv.Key);
                            f.SetValue(kv.Value, v is Object o && map.TryGetValue(o, out var mapped) ? mapped : v);
                        }
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy as T;
        }
        static GameObject CopyTree(GameObject go, Dictionary<Object, Object> map)
        {
            // Copies keep the original name; Unity appends "(Clone)".
            var copy = new GameObject(go.name, go.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]) { layer = go.layer };
            copy.SetActive(go.activeSelf);
            map[go] = copy;
            map[go.transform] = copy.transform;
            // AddComponent runs Awake here, before Instantiate copies the field values in, so
            // Awake sees defaults and anything it assigns is then overwritten; Unity runs Awake on
            // the filled copy.
            foreach (var c in go.components) if (!(c is Transform)) map[c] = copy.AddComponent(c.GetType());
            for (int i = 0; i < go.transform.childCount; i++) CopyTree(go.transform.GetChild(i).gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();
        public MonoBehaviour() { _live.Add(this); }

        /// <summary>The engine's frame: Update on each enabled behaviour whose object is active.</summary>
        public static void UpdateAll()
        {
            // Only Update is sent; Start, LateUpdate, OnEnable and OnDestroy never run in this
            // stub, unlike the Unity frame.
            _live.RemoveAll(b => b.destroyed || b.gameObject == null);
            foreach (var b in _live.ToArray())
                if (b.enabled && b.gameObject.activeInHierarchy) b.SendMessage("Update");
        }

        /// <summary>Runs a message method (Awake, Update …) the way the engine does, by name.</summary>
        public void SendMessage(string methodName)
        {
            // Looks only on this component and does nothing if no method matches; Unity's
            // SendMessage reaches every MonoBehaviour on the GameObject and by default logs an
            // error when none receives it.
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = this is GameObject && components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public void SetActive(bool value) => activeSelf = value;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            c.gameObject = this;
            components.Add(c);
            // Awake runs at once even on an inactive object; Unity waits until the object is
            // active in the hierarchy.
            if (c is MonoBehaviour mb) mb.SendMessage("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : Component
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (var c in go.components) if (c is T t) found.Add(t);
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, includeInactive, found);
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Only the cube gets a collider, and no renderer gets a material; Unity gives every
            // primitive a collider and the default material.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Transform : Component
    {
        readonly List<Transform> _children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored: local values stay as they are, so the world pose follows
        /// the new parent; Unity with true adjusts local values to keep the world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }
        /// <summary>
        /// Matches direct children by exact name only; Unity's Find also takes a path such as
        /// "a/b".
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in _children) if (c.gameObject.name == n) return c;
            return null;
        }
        public Vector3 position
        {
            // Parent scale is ignored both ways, and the setter ignores the parent's rotation:
            // with the parent at the origin turned by Euler(0,90,0), setting (1,0,0) stores
            // localPosition (1,0,0) and reading gives (0,0,-1). Unity accounts for both.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }
        /// <summary>
        /// The setter stores the value as localRotation without undoing the parent's rotation, as
        /// Unity does.
        /// </summary>
        public Quaternion rotation { get => _parent == null ? localRotation : _parent.rotation * localRotation; set => localRotation = value; }
        /// <summary>
        /// relativeTo is ignored: the turn is always local, where Unity's Space.World turns about
        /// world axes.
        /// </summary>
        public void Rotate(float x, float y, float z, Space relativeTo) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void SetAsLastSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Add(this); } }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
        /// <summary>
        /// Here x and y are 0 and the size is sizeDelta alone; Unity's rect depends on anchors and
        /// pivot. offsetMin and offsetMax are plain fields too, not derived as in Unity.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Texture : Object { public FilterMode filterMode; public TextureWrapMode wrapMode; public int width, height; }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < _pixels.Length; i++) _pixels[i] = colors[i]; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot);
    }

    public class Shader : Object
    {
        /// <summary>Shaders are named blanks here: no renderer stands behind them.</summary>
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>
        /// Unity's Find returns null for an unknown name; here any name gives a shader, and it
        /// reports no properties.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int index) => null;
        public Rendering.ShaderPropertyType GetPropertyType(int index) => Rendering.ShaderPropertyType.Float;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int renderQueue;
        /// <summary>
        /// Kept apart from the property table, so SetTexture("_MainTex", t) leaves it unchanged; in
        /// Unity mainTexture reads and writes _MainTex.
        /// </summary>
        public Texture mainTexture;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Copies shader, properties and renderQueue only; mainTexture and enableInstancing start
        /// fresh, where Unity copies the whole material.
        /// </summary>
        public Material(Material source) { shader = source.shader; foreach (var kv in source._props) _props[kv.Key] = kv.Value; renderQueue = source.renderQueue; }
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => _props[n] = f;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        /// <summary>
        /// Always true here; Unity answers false for a property the shader lacks.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void EnableKeyword(string k) => _props["#" + k] = true;
        public void DisableKeyword(string k) => _props.Remove("#" + k);
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public string[] GetTexturePropertyNames() { var l = new List<string>(); foreach (var kv in _props) if (kv.Value is Texture) l.Add(kv.Key); return l.ToArray(); }
        public void SetOverrideTag(string tag, string val) => _props["@" + tag] = val;
        public bool enableInstancing;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The channel is ignored: every call writes uv.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris.ToArray(), submesh);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds) => SetTriangles(tris, submesh);
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public int subMeshCount = 1;
        /// <summary>
        /// Submeshes are not kept apart: submesh 0 replaces the one triangles array, any other
        /// appends to it, and subMeshCount stays as set.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh)
        {
            var all = new List<int>(submesh == 0 ? new int[0] : triangles);
            all.AddRange(tris);
            triangles = all.ToArray();
        }
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
        /// <summary>
        /// Normals, uv and colors survive Clear here; Unity's Clear empties them too.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; }
    }

    public class MeshFilter : Component { public Mesh sharedMesh, mesh; }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        /// <summary>
        /// Independent of sharedMaterial here; in Unity sharedMaterial is the first entry of
        /// sharedMaterials.
        /// </summary>
        public Material[] sharedMaterials = new Material[0];
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
    }

    public class MeshRenderer : Renderer { }
    public class Collider : Component { public bool enabled = true; public bool isTrigger; }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        /// <summary>The host puts its assets here (blank placeholders: no art stands behind them).</summary>
        public static void Add(string path, Object asset) => _assets[path] = asset;
        public static T Load<T>(string path) where T : Object => _assets.TryGetValue(path, out var a) ? a as T : null;
        /// <summary>
        /// The path is ignored; a new blank instance comes back.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Activator.CreateInstance<T>();
    }

    /// <summary>
    /// Null until the host assigns it; Unity finds the enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour { public static Camera main; }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}
