// Stand-in for the Unity engine (UnityEngine, its Events, UI, EventSystems and U2D namespaces), which can't be had here.
// It holds only the members the scripts call, written from those callers: GameObjects with components in a Transform
// hierarchy, plain screen-space geometry for an overlay canvas with no camera, and Input and Time values that the host
// (example/Player) sets. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        public string name;
        internal bool destroyed;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Host hook: calls a message such as Awake or Update on a script, as Unity does.
        public static void SendMessageTo(Object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
        }

        // Clones the whole hierarchy with its components; references inside it point at the clones, and each clone gets its own UnityEvents.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject root = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            foreach (GameObject g in root.Hierarchy())
            {
                map[g] = (Object)g.MemberwiseClone();
                foreach (Component c in g.components) map[c] = (Object)c.MemberwiseClone();
            }
            foreach (Object clone in map.Values)
                for (Type t = clone.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(clone);
                        if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(clone, mapped);
                        else if (v is UnityEventBase) f.SetValue(clone, Activator.CreateInstance(v.GetType()));
                        else if (v is IList list && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                        {
                            var copy = (IList)Activator.CreateInstance(v.GetType());
                            foreach (Object item in list) copy.Add(map.TryGetValue(item, out Object m) ? m : item);
                            f.SetValue(clone, copy);
                        }
                    }
            var rootClone = (GameObject)map[root];
            rootClone.name = root.name + "(Clone)";
            rootClone.transform.parentTransform = null;
            rootClone.transform.SetParent(parent, false);
            // Awake goes to every component of the copy, whether active or enabled or not. Unity
            // calls Awake only on objects active in the hierarchy, and delays it for inactive ones
            // until they are activated.
            foreach (GameObject g in rootClone.Hierarchy())
                foreach (Component c in g.components) SendMessageTo(c, "Awake");
            return (T)map[original];
        }

        public static void Destroy(Object obj)
        {
            // Takes effect at once. Unity delays the actual destruction until after the current
            // Update loop, so the object stays usable for the rest of that frame.
            if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
                SendMessageTo(c, "OnDestroy");
                return;
            }
            var g = (GameObject)obj;
            g.transform.SetParent(null, false);
            foreach (GameObject d in g.Hierarchy())
            {
                d.destroyed = true;
                foreach (Component dc in d.components)
                {
                    dc.destroyed = true;
                    SendMessageTo(dc, "OnDestroy");
                }
            }
        }

        /// <summary>
        /// Does nothing here, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }
#pragma warning restore 660, 661

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Component AddComponent(Type type)
        {
            // No Awake or OnEnable is sent here, unlike Unity, which calls them from AddComponent
            // on an active object; the host sends Awake itself.
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>()
        {
            return Hierarchy().Where(g => g == this || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        }

        /// <summary>
        /// Only sets the flag. Unity also sends OnEnable or OnDisable to the scripts affected.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // This object and all below it, depth first.
        public IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform)
                foreach (GameObject g in child.gameObject.Hierarchy()) yield return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;
        public virtual Vector3 localPosition { get; set; }
        public Vector3 position => parent ? parent.TransformPoint(localPosition) : localPosition;
        /// <summary>
        /// Offsets by the parent's position alone, whereas Unity's TransformPoint also applies
        /// rotation and scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + p;

        /// <summary>
        /// worldPositionStays is ignored and the local position is always kept, which Unity does
        /// only when it is false.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        // The rectangle around the pivot: sizeDelta, plus the part of the parent that the anchors stretch over.
        public Rect rect
        {
            get
            {
                Rect p = parent is RectTransform rt ? rt.rect : new Rect(0, 0, 0, 0);
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * p.width;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * p.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // Where the anchors put the pivot in the parent's space, before anchoredPosition.
        Vector2 AnchorPoint()
        {
            if (!(parent is RectTransform rt)) return Vector2.zero;
            Rect p = rt.rect;
            return new Vector2(p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                               p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        public override Vector3 localPosition
        {
            get => AnchorPoint() + anchoredPosition;
            set => anchoredPosition = (Vector2)value - AnchorPoint();
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Empty. Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public enum KeyCode { None = 0, Escape = 27 }

    // The host sets what this frame's input is.
    public static class Input
    {
        public static Vector3 mousePosition;
        public static int mouseButtonPressed = -1;
        public static KeyCode keyPressed;
        public static bool GetMouseButtonDown(int button) => button == mouseButtonPressed;
        public static bool GetKeyDown(KeyCode key) => key == keyPressed;
    }

    public static class Time
    {
        public static float unscaledDeltaTime;
    }

    public class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public bool overrideSorting;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    // Screen space is world space here: an overlay canvas, no camera.
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect.rect.Contains(screenPoint - rect.position);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - rect.position;
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer = "";
    }

    public class PropertyAttribute : Attribute { }

    public class HeaderAttribute : PropertyAttribute
    {
        public HeaderAttribute(string header) { }
    }

    public class TextAreaAttribute : PropertyAttribute { }
}

namespace UnityEngine.U2D
{
    // Only here so that the namespace exists.
    public class SpriteAtlas : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected List<Delegate> calls = new List<Delegate>();
        public void RemoveAllListeners() => calls.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Toggle : MonoBehaviour
    {
        public bool isOn;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty. Unity recalculates the layout groups and content size fitters under the root at
        /// once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
