// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): the members that BigTower calls and
// those that its host's part needs to build objects and windows. No engine is rebuilt: nothing is
// rendered or laid out. MonoBehaviour.StepFrame plays one frame of the engine's loop, and Input and
// Time read a state that the host's part sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>A copy of the original's GameObject, with copies of its components, under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            var source = original.gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            copy.components.Clear();
            // No Awake runs on the copied components in this stub, unlike Unity.
            foreach (var component in source.components) copy.Attach((Component)component.MemberwiseClone());
            // Children are not copied here, unlike Unity, which clones the whole hierarchy under
            // the object.
            copy.transform.children = new List<Transform>();
            copy.transform.parent = null;
            copy.transform.SetParent(parent, false);
            return (T)copy.components[source.components.IndexOf(original)];
        }

        /// <summary>
        /// Destruction happens at once here, OnDestroy included, and a GameObject passed in is left
        /// as it is. Unity defers destruction to the end of the frame and destroys GameObjects too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour behaviour)
            {
                MonoBehaviour.StopCoroutines(behaviour);
                behaviour.GetType().GetMethod("OnDestroy", AnyInstance)?.Invoke(behaviour, null);
            }
            if (obj is Component component) component.gameObject.components.Remove(component);
        }

        internal static void CallAwake(Component component) =>
            component.GetType().GetMethod("Awake", AnyInstance)?.Invoke(component, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string name;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Components named in this constructor get no Awake in this stub, unlike Unity.
            Attach((Component)Activator.CreateInstance(
                components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform)));
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
                Attach((Component)Activator.CreateInstance(type));
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            // Awake runs even on an inactive object here. Unity delays it until the object becomes
            // active.
            CallAwake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent { get; internal set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling() => SetParent(parent, false);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> running = new List<(MonoBehaviour, IEnumerator)>();

        /// <summary>The first step runs now; the rest on later frames.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Coroutines here keep running after their object is deactivated. Unity stops them
            // when the GameObject is set inactive.
            if (routine.MoveNext()) running.Add((this, routine));
        }

        /// <summary>
        /// Only the host's part calls this: one frame of the engine's loop, which advances
        /// Time.unscaledTime and resumes every coroutine that is not waiting.
        /// </summary>
        public static void StepFrame()
        {
            Time.unscaledTime += 1f / 60f;
            foreach (var entry in running.ToArray())
            {
                if (entry.routine.Current is WaitUntil wait && !wait.predicate()) continue;
                if (!entry.routine.MoveNext()) running.Remove(entry);
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner) => running.RemoveAll(entry => entry.owner == owner);
    }

    public class WaitUntil
    {
        internal readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The keyboard and the mouse: the host's part sets their state.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static readonly HashSet<int> mouseButtonsHeld = new HashSet<int>();

        public static Vector2 mouseScrollDelta { get; set; }
        public static Vector3 mousePosition { get; set; }

        /// <summary>
        /// This stays true for as long as the key is in the set, not only on the frame it went
        /// down, as it would in Unity.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetMouseButton(int button) => mouseButtonsHeld.Contains(button);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// A plain hit test against the rectangle that anchoredPosition, sizeDelta and pivot give,
        /// with the parents' anchoredPositions added up; the camera is not used.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            float x = 0f, y = 0f;
            for (Transform t = rect; t != null; t = t.parent)
            {
                if (t is RectTransform r)
                {
                    x += r.anchoredPosition.x;
                    y += r.anchoredPosition.y;
                }
            }
            var local = rect.rect;
            return screenPoint.x >= x + local.x && screenPoint.x <= x + local.x + local.width
                && screenPoint.y >= y + local.y && screenPoint.y <= y + local.y + local.height;
        }
    }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        /// <summary>The topmost canvas among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent) root = t.gameObject.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class Camera : Component { }

    public class Font : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum FontStyle { Normal }

    public enum TextAnchor { UpperCenter }

    public enum VerticalWrapMode { Truncate, Overflow }

    public enum KeyCode { PageUp, PageDown }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public Color color;
        public bool raycastTarget = true;
        public VerticalWrapMode verticalOverflow;
        public string text;
    }
}
