// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems): only the members that the
// scripts and the scene call, plus Player, the frame loop that plays them. Nothing is drawn and no sound is played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.EventSystems;

namespace UnityEngine {
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => Mathf.Sqrt(x * x + y * y);
        public float SqrMagnitude() => x * x + y * y;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Quaternion {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        // Unity's order: z, then x, then y
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        static Quaternion Axis(float x, float y, float z, float degrees) {
            float s = Mathf.Sin(degrees * Mathf.Deg2Rad / 2);
            return new Quaternion(x * s, y * s, z * s, Mathf.Cos(degrees * Mathf.Deg2Rad / 2));
        }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect {
        public float width, height;
    }

    public static class Mathf {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180;
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Acos(float f) => MathF.Acos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    public static class Time {
        /// <summary>
        /// Fixed at 1/30 s; Unity measures each frame's real duration.
        /// </summary>
        public static float deltaTime = 1 / 30f;
    }

    public static class Input {
        public static Vector3 mousePosition;
        internal static bool held;
        /// <summary>
        /// The button number is ignored, so every button reads the one pressed flag; Unity tracks
        /// each button apart.
        /// </summary>
        public static bool GetMouseButton(int button) => held;
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    // eases in and out from 0 to 1 over times 0 to 1
    public class AnimationCurve {
        public float Evaluate(float time) {
            float t = Mathf.Clamp(time, 0, 1);
            return t * t * (3 - 2 * t);
        }
    }

    public class Object {
        internal bool destroyed;

        public static implicit operator bool(Object o) => (object)o != null && !(o is Component c ? c.gameObject : o).destroyed;

        /// <summary>
        /// Works only on components and ignores position and rotation, while Unity also clones
        /// GameObjects and places the copy at the given position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
            var c = (Component)(Object)original;
            GameObject copy = Copy(c.gameObject);
            copy.name += "(Clone)";
            return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
        }

        static GameObject Copy(GameObject original) {
            var copy = new GameObject(original.name) { active = original.active };
            copy.components.Clear();
            foreach (Component c in original.components) {
                copy.Add(c.Copy());
                if (copy.components.Last() is Transform t) {
                    copy.transform = t;
                    t.parent = null;
                    t.children = new List<Transform>();
                }
            }
            foreach (Transform child in original.transform) {
                Copy(child.gameObject).transform.SetParent(copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Only GameObjects are accepted, the object is detached and marked destroyed at once, and
        /// no OnDestroy is called; Unity also destroys components, waits until the end of the frame
        /// and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj) {
            var g = (GameObject)obj;
            g.transform.SetParent(null);
            g.destroyed = true;
        }
    }

    public class GameObject : Object {
        public string name;
        public Transform transform;
        internal List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name) {
            this.name = name;
            AddComponent<Transform>();
        }

        public bool activeSelf => active;
        /// <summary>
        /// OnEnable and OnDisable come only at the next Player.Frame, whereas Unity calls them
        /// inside SetActive.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // a RectTransform takes the place of the Transform, as in Unity
        public T AddComponent<T>() where T : Component, new() {
            var c = new T();
            if (c is Transform t) {
                components.Remove(transform);
                transform = t;
            }
            Add(c);
            return c;
        }

        internal void Add(Component c) {
            c.gameObject = this;
            components.Add(c);
        }
    }

    public class Component : Object {
        static int count;
        internal int id = ++count;
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Copy() {
            var c = (Component)MemberwiseClone();
            c.id = ++count;
            if (c is MonoBehaviour b) {
                b.started = false;
            }
            return c;
        }
    }

    public class Transform : Component, IEnumerable {
        public Transform parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Quaternion localRotation = Quaternion.identity;

        public void SetParent(Transform p) {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    // anchored at the parent's bottom-left corner, pivot (0,0)
    public class RectTransform : Transform {
        public Vector2 offsetMin, offsetMax;
        public Rect rect => new Rect { width = offsetMax.x - offsetMin.x, height = offsetMax.y - offsetMin.y };
        internal Vector2 ScreenOrigin => parent is RectTransform p ? p.ScreenOrigin + offsetMin : offsetMin;

        internal bool Contains(Vector2 screenPoint) {
            Vector2 p = screenPoint - ScreenOrigin;
            return p.x >= 0 && p.y >= 0 && p.x <= rect.width && p.y <= rect.height;
        }
    }

    public static class RectTransformUtility {
        /// <summary>
        /// The camera is ignored and the result is always true; Unity returns false when the point
        /// cannot reach the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) {
            localPoint = screenPoint - rect.ScreenOrigin;
            return true;
        }
    }

    public class Camera : Component {
    }

    public class MonoBehaviour : Component {
        internal bool started;
        /// <summary>
        /// Each yielded value, whatever it is, waits one frame, and the routine keeps running after
        /// its object is deactivated or destroyed; Unity honours yield instructions and stops such
        /// coroutines.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) {
            if (routine.MoveNext()) {
                Player.routines.Add(routine);
            }
        }
    }

    public class Texture : Object {
    }

    public enum TextureFormat { RGB24 }

    public class Texture2D : Texture {
        public readonly int width, height;
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public void Apply() {
        }
    }

    public class Material {
        public Texture mainTexture;
    }

    public class Renderer : Component {
        public Material material = new Material();
    }

    public class AudioSource : Component {
        public void Play() {
        }
    }

    // The frame loop that Unity runs: OnEnable/OnDisable, OnDestroy, Start in the order the behaviours were made,
    // Update, coroutines, and the press and release of the pointer.
    public static class Player {
        public static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<IEnumerator> routines = new List<IEnumerator>();
        static List<MonoBehaviour> live = new List<MonoBehaviour>();
        static GameObject pressed;

        public static bool Busy => routines.Count > 0;

        public static IEnumerable<GameObject> Shown() => roots.ToList().SelectMany(Shown);

        static IEnumerable<GameObject> Shown(GameObject g) =>
            g.active ? g.transform.children.ToList().SelectMany(t => Shown(t.gameObject)).Prepend(g) : Enumerable.Empty<GameObject>();

        static List<MonoBehaviour> Live() => Shown().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        static void Call(MonoBehaviour b, string method) =>
            b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);

        // as quitting or loading a new scene: the old one stops being
        public static void Unload() {
            live.ForEach(b => Call(b, "OnDisable"));
            live.ForEach(b => Call(b, "OnDestroy"));
            live.Clear();
            roots.Clear();
            routines.Clear();
            pressed = null;
            Input.held = false;
        }

        public static void Frame() {
            List<MonoBehaviour> now = Live();
            live.Except(now).ToList().ForEach(b => Call(b, "OnDisable"));
            now.Except(live).OrderBy(b => b.id).ToList().ForEach(b => Call(b, "OnEnable"));
            live = now;
            foreach (MonoBehaviour b in now.Where(b => !b.started).OrderBy(b => b.id).ToList()) {
                if (Live().Contains(b)) {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            Live().Where(b => b.started).ToList().ForEach(b => Call(b, "Update"));
            routines.ToList().ForEach(r => { if (!r.MoveNext()) routines.Remove(r); });
            Thread.Sleep((int)(Time.deltaTime * 1000));
        }

        // the press goes to the topmost shown object under the pointer that takes it; the release to the same object
        public static void Press(Vector2 point) {
            Input.mousePosition = new Vector3(point.x, point.y, 0);
            Input.held = true;
            // Button and Slider do not implement IPointerDownHandler here, so a drag never reaches
            // them; they answer only to onClick and value, unlike Unity's, which take pointer
            // events.
            pressed = Shown().LastOrDefault(g => g.GetComponent<IPointerDownHandler>() != null && ((RectTransform)g.transform).Contains(point));
            pressed?.GetComponent<IPointerDownHandler>().OnPointerDown(new PointerEventData());
        }

        public static void Release() {
            Input.held = false;
            pressed?.GetComponent<IPointerUpHandler>()?.OnPointerUp(new PointerEventData());
            pressed = null;
        }
    }
}

namespace UnityEngine.EventSystems {
    public class PointerEventData {
    }

    public interface IPointerDownHandler {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler {
        void OnPointerUp(PointerEventData eventData);
    }
}

namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color = new Color(1, 1, 1);
        public void SetVerticesDirty() {
        }
        public void SetAllDirty() {
        }
    }

    public class Image : Graphic {
    }

    public class RawImage : Graphic {
        public Texture texture;
    }

    public class Text : Graphic {
        public string text;
    }

    public class Button : MonoBehaviour {
        /// <summary>
        /// A plain Action with no listener list, unlike Unity's ButtonClickedEvent.
        /// </summary>
        public Action onClick;
    }

    // keeps Unity's range, whole-number rounding and clamping; calls onValueChanged when the value changes
    public class Slider : MonoBehaviour {
        public float minValue, maxValue = 1;
        public bool wholeNumbers;
        public Action onValueChanged;
        float current;

        public float value {
            get => current;
            set {
                float v = Mathf.Clamp(value, minValue, maxValue);
                v = wholeNumbers ? MathF.Round(v) : v;
                if (v != current) {
                    current = v;
                    // onValueChanged gets no argument here; Unity passes the new value.
                    onValueChanged?.Invoke();
                }
            }
        }
    }
}
