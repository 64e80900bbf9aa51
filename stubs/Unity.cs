// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI) and TextMeshPro (TMPro), which no
// registry serves. Only what Reef Client and the game's stand-in call: objects and components in a
// hierarchy (no transform maths: a position is where it was put), Awake when a component wakes,
// Update and time driven by the host's frames, keys set by the host, a physics query by distance,
// and a PNG header read. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_name;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed, bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            // Only a GameObject is destroyed here, at once: OnDestroy runs on its awake components
            // and it drops out of the hierarchy before Destroy returns, and any other object
            // passed in is ignored. Unity waits until the current frame's updates end, and
            // destroys a single component when one is passed.
            GameObject go = obj as GameObject;
            if (go == null || go.m_destroyed) return;
            foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in go.m_components)
            {
                if (c.m_awake) GameObject.Call(c, "OnDestroy");
                c.m_destroyed = true;
            }
            go.m_destroyed = true;
            go.transform.SetParent(null, false);
            GameObject.s_all.Remove(go);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();

        // A copy of the object and its children: each component's fields are copied, lists and
        // dictionaries as new ones; the copy wakes when it is active.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.transform.position = position;
            if (copy.activeInHierarchy) copy.Wake();
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var go = new GameObject(original.name + (parent == null ? "(Clone)" : ""));
            go.transform.SetParent(parent, false);
            go.transform.position = original.transform.position;
            go.activeSelf = original.activeSelf;
            foreach (Component c in original.m_components)
            {
                if (c is Transform) continue;
                // Fields are copied as they stand, so a field that refers to a component or object
                // inside the original still refers to the original afterwards, whereas Unity
                // points such references at the matching part of the copy. The copied awake mark
                // also means a copy of an already-woken component gets no Awake, while Unity calls
                // Awake on each instantiated active component.
                var clone = (Component)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
                for (Type t = clone.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(clone) is ICollection list && !(list is Array))
                            f.SetValue(clone, Activator.CreateInstance(list.GetType(), list));
                go.Attach(clone);
            }
            foreach (Transform child in original.transform.m_children) Copy(child.gameObject, go.transform);
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            s_all.Add(this);
            foreach (Type t in components.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) Wake();
        }

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) Wake();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
            return c;
        }

        // Awake for each component not yet awake, then the children's.
        internal void Wake()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_awake) continue;
                c.m_awake = true;
                Call(c, "Awake");
            }
            foreach (Transform child in transform.m_children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        // One frame, as the host runs it: Update on every awake, enabled behaviour of an active object.
        public static void UpdateAll()
        {
            foreach (GameObject go in s_all.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components.ToArray())
                        if (c is Behaviour b && b.enabled && c.m_awake && !go.m_destroyed) Call(c, "Update");
        }

        internal static void Call(Component c, string method)
        {
            string key = c.GetType().FullName + "." + method;
            if (!s_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            m?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        internal bool m_awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored, and the position stays as it was set; in Unity, false
            // keeps the local position, so the world position changes with the new parent.
            parent?.m_children.Remove(this);
            parent = p;
            p?.m_children.Add(this);
        }

        // A child by name, or by a path of names joined with '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t?.m_children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Collider : Component
    {
    }

    public static class Physics
    {
        /// <summary>
        /// Only each collider's object position is tested against the radius. Unity tests the
        /// collider's shape against the sphere, so a large collider whose centre lies outside the
        /// radius is missed here.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// This follows the host's frame time. In Unity it is the real clock since startup and
        /// keeps running regardless of frames or time scale.
        /// </summary>
        public static float realtimeSinceStartup => time;

        // The host's frame: time moves on by dt, every behaviour updates, this frame's key presses end.
        public static void Frame(float dt)
        {
            deltaTime = dt;
            time += dt;
            GameObject.UpdateAll();
            Input.s_down.Clear();
        }
    }

    public enum KeyCode
    {
        None = 0, E = 101, R = 114, LeftControl = 306
    }

    // Keys: the host holds, releases or presses (down for the next frame only).
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static void Hold(KeyCode key) => s_held.Add(key);
        public static void Release(KeyCode key) => s_held.Remove(key);
        public static void Press(KeyCode key) => s_down.Add(key);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Object
    {
        public int width, height;
        /// <summary>
        /// Defaults to Point here; a new Texture2D in Unity filters Bilinear.
        /// </summary>
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] s_png = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the size from a PNG's header; false for anything else. No pixels are decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity also decodes JPG data and fills the texture with pixels; here a JPG gives
            // false.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(s_png)) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// The rect, pivot and pixels per unit are dropped; Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class Material : Object
    {
    }

    public class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color;
        public bool raycastTarget, preserveAspect;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Midline }

    public enum TextWrappingModes { NoWrap }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public Color color;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public bool raycastTarget;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
