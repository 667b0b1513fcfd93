// Stand-in for Unity's engine (UnityEngine), which only exists inside the game: objects with
// Unity's null rules, components on game objects, a frame driver (Engine) that calls Awake, Start,
// FixedUpdate, Update, LateUpdate and OnGUI, time, maths, IMGUI (labels are recorded, not drawn) and plain
// 2D/3D geometry for transforms. Only what the plug-in and the other stand-ins use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null and is false, as in Unity.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            // Here destruction takes effect at once, with OnDestroy called, and a game object's
            // children stay alive. Unity destroys at the end of the frame and destroys the
            // children too.
            if (!obj) return;
            if (obj is GameObject go) { foreach (var c in go.components.ToArray()) Destroy(c); go.destroyed = true; return; }
            if (obj is MonoBehaviour b) Engine.Remove(b);
            obj.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        /// <summary>
        /// Here inactive objects are searched too. By default Unity's GetComponentInChildren and
        /// GetComponentInParent return components on active objects only.
        /// </summary>
        public Component GetComponentInChildren(Type type)
        {
            var found = gameObject.GetComponent(type);
            if (found) return found;
            foreach (var child in transform.children)
                if ((found = child.GetComponentInChildren(type))) return found;
            return null;
        }
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _active = true;
        public Transform transform { get; }
        public bool activeSelf => _active;

        // As in Unity, asking for a RectTransform makes the object a UI object.
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this; transform.name = name;
            this.components.Add(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        /// <summary>
        /// Here only a flag changes. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake at once, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; component.name = name;
            components.Add(component);
            // Here Awake runs even on an inactive object. Unity holds Awake back until the object
            // first becomes active, and also calls OnEnable.
            if (component is MonoBehaviour behaviour)
            {
                Engine.Add(behaviour);
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class => components.FirstOrDefault(c => c && c is T) as T;
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); }
        }

        // Plain geometry: a point is scaled, then offset by the local position, up to the root.
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = new Vector3(localPosition.x + p.x * localScale.x, localPosition.y + p.y * localScale.y, localPosition.z + p.z * localScale.z);
            return parent ? parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var p = parent ? parent.InverseTransformPoint(world) : world;
            return new Vector3((p.x - localPosition.x) / localScale.x, (p.y - localPosition.y) / localScale.y, (p.z - localPosition.z) / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>The rectangle in local units, around the pivot.</summary>
        public Rect rect;
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world units.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = TransformPoint(new Vector3(rect.xMin, rect.yMin, 0));
            corners[1] = TransformPoint(new Vector3(rect.xMin, rect.yMax, 0));
            corners[2] = TransformPoint(new Vector3(rect.xMax, rect.yMax, 0));
            corners[3] = TransformPoint(new Vector3(rect.xMax, rect.yMin, 0));
        }
    }

    /// <summary>
    /// The frame driver: the game loop that Unity runs. Step plays one frame; Run plays frames
    /// for a span of time.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal static void Add(MonoBehaviour b) => Behaviours.Add(b);
        internal static void Remove(MonoBehaviour b) { Call(b, "OnDestroy"); Behaviours.Remove(b); }

        internal static void Call(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception: {b.GetType().Name}.{message}] {e.InnerException}"); }
        }

        public static void Step(float deltaTime = 0.1f)
        {
            Time.unscaledTime += deltaTime;
            var live = Behaviours.Where(b => b && b.enabled && b.gameObject.activeInHierarchy).ToList();
            foreach (var b in live.Where(b => !b.started)) { b.started = true; Call(b, "Start"); }
            // Here FixedUpdate runs exactly once per step. Unity runs it on its own fixed
            // timestep, which can be zero or several times per frame.
            foreach (var b in live) if (b) Call(b, "FixedUpdate");
            foreach (var b in live) if (b) Call(b, "Update");
            foreach (var b in live) if (b) Call(b, "LateUpdate");
            GUI.Drawn.Clear();
            foreach (var b in live) if (b) Call(b, "OnGUI");
        }

        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float end = Time.unscaledTime + seconds - deltaTime / 2; Time.unscaledTime < end;) Step(deltaTime);
        }
    }

    public static class Time
    {
        public static float unscaledTime;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c)
        {
            int Byte(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
            return $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values here. Unity reports the size of the current window or screen.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }

    public class GUISkin
    {
        public GUIStyle label = new();
    }

    /// <summary>IMGUI. A renderer stand-in: each label drawn in this frame's OnGUI is kept in Drawn.</summary>
    public static class GUI
    {
        public static GUISkin skin = new();
        public static Color color = Color.white;
        public static readonly List<(Rect Rect, string Text, Color Color)> Drawn = new();
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text, color));
    }
}
