/*
 * Stand-in for the game host's engine (UnityEngine): vector maths, the GameObject/Transform tree,
 * components and MonoBehaviour messages run by GameHost's frame step, time, input, a recording GUI
 * and the animator and particle components that the mod touches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        private static Quaternion Axis(float angle, float ax, float ay, float az)
        {
            float h = angle * Mathf.Deg2Rad * 0.5f;
            float s = MathF.Sin(h);
            return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(h));
        }

        /// <summary>Rotation about z, then x, then y, in degrees.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2f * (y * z - w * x);
                float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                return new Vector3(Wrap(MathF.Asin(Math.Clamp(-m12, -1f, 1f))), Wrap(MathF.Atan2(m02, m22)), Wrap(MathF.Atan2(m10, m11)));
            }
        }

        private static float Wrap(float radians)
        {
            float d = radians * Mathf.Rad2Deg;
            return d < 0f ? d + 360f : d;
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(up, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            float t = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / t, (m12 + m21) / t, 0.25f * t, (m10 - m01) / t);
        }

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
            Quaternion q = new Quaternion(a.x + (sign * b.x - a.x) * t, a.y + (sign * b.y - a.y) * t, a.z + (sign * b.z - a.z) * t, a.w + (sign * b.w - a.w) * t);
            float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public float yMax => y + height;
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static int frameCount;
        /// <summary>
        /// Both timeSinceLevelLoad and realtimeSinceStartup return the host's simulated time here.
        /// In Unity the first counts from the last scene load, and the second is real time
        /// unaffected by timeScale.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => time;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Input
    {
        /// <summary>Buttons pressed down this frame; GameHost clears them after each frame.</summary>
        public static readonly HashSet<int> ButtonsDown = new HashSet<int>();
        public static bool GetMouseButtonDown(int button) => ButtonsDown.Contains(button);
    }

    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public enum EventType { Layout, Repaint }
    public enum TextAnchor { UpperCenter, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ParticleSystemSimulationSpace { Local, World }

    public class Event
    {
        public static Event current;
        public EventType type;
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public TextClipping clipping;
        public int fontSize;
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            clipping = other.clipping;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    /// <summary>One recorded GUI call: a label's text or a filled rectangle, with its colour.</summary>
    public sealed class GuiDraw
    {
        public string Text;
        public Rect Rect;
        public Color Color;
        public override string ToString() => Text != null ? $"label '{Text}'" : $"rect {Rect.width:0.#}x{Rect.height:0.#} {Color}";
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static int depth;
        public static Color color = Color.white;
        public static readonly List<GuiDraw> Draws = new List<GuiDraw>();
        /// <summary>
        /// Label and DrawTexture only record a GuiDraw and draw nothing, unlike Unity. DrawTexture
        /// also ignores its texture and keeps only GUI.color.
        /// </summary>
        public static void Label(Rect rect, string text, GUIStyle style) => Draws.Add(new GuiDraw { Text = text, Rect = rect, Color = style.normal.textColor });
        public static void DrawTexture(Rect rect, Texture texture) => Draws.Add(new GuiDraw { Rect = rect, Color = color });
    }

    /// <summary>
    /// Unlike Unity's Object, this one has no overloaded == or bool conversion, so a destroyed
    /// object does not compare equal to null.
    /// </summary>
    public class Object
    {
        public string name;
        internal bool keepOnLoad;
        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).keepOnLoad = true;
        /// <summary>
        /// Destroy acts at once here, sending OnDisable and OnDestroy and detaching the tree
        /// immediately. Unity defers the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject go)
            {
                go.DestroyTree();
            }
            else if (target is Component c)
            {
                c.gameObject.RemoveComponent(c);
            }
        }
        public static void DestroyImmediate(Object target) => Destroy(target);
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live root object; GameHost walks them each frame.</summary>
        public static readonly List<GameObject> Roots = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; }
        internal bool destroyed;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Roots.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only sets the flag. Unity also sends OnEnable or OnDisable to the object's
        /// behaviours when its activity changes.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public IReadOnlyList<Component> Components => components;

        /// <summary>
        /// Only Awake is sent here, even on an inactive object. Unity also sends OnEnable to an
        /// active object, and delays Awake on an inactive one until it is activated.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.Send("Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return null;
        }

        internal void RemoveComponent(Component c)
        {
            if (components.Remove(c) && c is MonoBehaviour mb)
            {
                mb.Send("OnDisable");
                mb.Send("OnDestroy");
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in new List<Transform>(transform.children))
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in new List<Component>(components))
            {
                RemoveComponent(c);
            }
            transform.SetParent(null, true);
            Roots.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>
        /// Inactive children are searched too, whereas Unity's overload without includeInactive
        /// skips inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in transform.children)
            {
                found = child.GetComponentInChildren<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// includeInactive is ignored and inactive objects are always collected, unlike Unity when
        /// the argument is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> result = new List<T>();
            Collect(transform, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> result) where T : class
        {
            foreach (Component c in t.gameObject.Components)
            {
                if (c is T item)
                {
                    result.Add(item);
                }
            }
            foreach (Transform child in t.children)
            {
                Collect(child, result);
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public Vector3 position
        {
            // Parent scale is not applied here, while Unity's world position includes the parents'
            // scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            if (parent == null)
            {
                GameObject.Roots.Remove(gameObject);
            }
            parent = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
            else if (!gameObject.destroyed)
            {
                GameObject.Roots.Add(gameObject);
            }
            // Only position and rotation are restored. Unity also adjusts localScale to keep the
            // world scale.
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
            }
        }

        public void LookAt(Transform target) => rotation = Quaternion.LookRotation(target.position - position, Vector3.up);

        /// <summary>A direct child by name.</summary>
        public Transform Find(string childName) => children.Find(c => c.gameObject.name == childName);

        /// <summary>The first descendant by name, searched depth first.</summary>
        public Transform FindInChilds(string childName)
        {
            foreach (Transform child in children)
            {
                Transform found = child.gameObject.name == childName ? child : child.FindInChilds(childName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here. In Unity, setting enabled on a MonoBehaviour sends OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// The routine is only queued, and its first step runs later. Unity runs it up to its first
        /// yield inside StartCoroutine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { Routine = routine, Owner = this };
            Coroutines.Add(c);
            return c;
        }

        /// <summary>Calls a message method such as Update or OnGUI when the class declares one.</summary>
        internal void Send(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(GetType(), message)] = m;
            }
            m?.Invoke(this, null);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class RenderTexture : Texture
    {
        public bool Released;
        public void Release() => Released = true;
    }

    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        public readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        public readonly Dictionary<string, bool> Bools = new Dictionary<string, bool>();
        public readonly Dictionary<int, float> LayerWeights = new Dictionary<int, float>();
        public void SetFloat(string key, float value) => Floats[key] = value;
        public void SetBool(string key, bool value) => Bools[key] = value;
        public void SetLayerWeight(int layer, float weight) => LayerWeights[layer] = weight;
    }

    public class ParticleSystem : Component
    {
        public ParticleSystemSimulationSpace SimulationSpace = ParticleSystemSimulationSpace.World;
        public bool Playing;
        public MainModule main => new MainModule(this);
        /// <summary>
        /// Clear stops playing in this stub. In Unity, Clear removes the live particles but leaves
        /// the system playing.
        /// </summary>
        public void Clear(bool withChildren) => Playing = false;
        public void Play(bool withChildren) => Playing = true;

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public ParticleSystemSimulationSpace simulationSpace
            {
                get => system.SimulationSpace;
                set => system.SimulationSpace = value;
            }
        }
    }
}
