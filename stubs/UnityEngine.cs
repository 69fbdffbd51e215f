// Plain stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI), not the real one:
// only the members that the plug-in, the example host and the tests call. Nothing is drawn; the host
// drives frames with PlayerLoop.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// There is no == overload here, so a destroyed object never equals null, unlike Unity, where a
    /// destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        public string name;
        internal bool destroyed;

        // takes a GameObject and its children out of the hierarchy and out of the player loop
        public static void Destroy(Object obj)
        {
            // Only a GameObject is handled here, and at once; Unity also destroys a lone
            // component, and destroys after the current Update loop.
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.Kill();
            }
        }

        // there are no scenes to unload here, so every object already lives on
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : MonoBehaviour => PlayerLoop.Behaviours.OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components.Where(t => t != typeof(RectTransform))) Attach((Component)Activator.CreateInstance(t));
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // as the engine does, a new component's Awake runs at once
        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoop.Behaviours.Add(mb);
            c.GetType().GetMethod("Awake", PlayerLoop.Any)?.Invoke(c, null);
            return c;
        }

        internal void Kill()
        {
            destroyed = true;
            foreach (Component c in components)
            {
                c.destroyed = true;
                if (c is MonoBehaviour mb) PlayerLoop.Behaviours.Remove(mb);
            }
            foreach (Transform child in transform.children) child.gameObject.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here; in Unity, changing enabled also calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling() => SetParent(parent, false);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, pivot, anchoredPosition, sizeDelta;
        /// <summary>
        /// rect comes from sizeDelta alone here, unlike Unity, where it also follows the anchors
        /// and the parent's size.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    // the host's frame: time moves on by the step, then every live, enabled MonoBehaviour gets its Update
    public static class PlayerLoop
    {
        internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void RunFrame(float step, params KeyCode[] pressed)
        {
            Time.unscaledTime += step;
            Input.pressed = pressed;
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.destroyed && mb.enabled) mb.GetType().GetMethod("Update", Any)?.Invoke(mb, null);
            }
            Input.pressed = Array.Empty<KeyCode>();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    // keys that the host pressed for this frame; they count as held for that frame too
    public static class Input
    {
        internal static KeyCode[] pressed = Array.Empty<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public record struct Rect(float x, float y, float width, float height);

    public record struct Color(float r, float g, float b, float a)
    {
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})");
    }

    public record RectOffset(int left, int right, int top, int bottom);

    public enum TextAnchor { UpperLeft }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        private readonly int width;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        // there is no graphics card to upload the pixels to
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixels per unit are ignored in this stub, unlike Unity, which uses
        /// them for the sprite's bounds.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Floor(float f) => MathF.Floor(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ForEach(call => call());
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f);
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class GraphicRaycaster : Behaviour { }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class LayoutElement : Behaviour
    {
        public float minWidth, minHeight, preferredWidth, preferredHeight;
    }

    public class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Only the root's height is set here, from the estimate below, unlike Unity, which sizes
        /// and places every child of the layout.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) =>
            layoutRoot.sizeDelta = new Vector2(layoutRoot.sizeDelta.x, PreferredHeight(layoutRoot));

        // an icon is its LayoutElement's preferred height, a text its font size; a vertical group
        // stacks its children with spacing between them, a horizontal one is as tall as its tallest
        private static float PreferredHeight(Transform t)
        {
            if (t.GetComponent<LayoutElement>() is LayoutElement le) return le.preferredHeight;
            if (t.GetComponent<TMP_Text>() is TMP_Text text) return text.fontSize;
            if (t.GetComponent<HorizontalOrVerticalLayoutGroup>() is not HorizontalOrVerticalLayoutGroup group)
                return (t as RectTransform)?.sizeDelta.y ?? 0f;
            float[] heights = t.children.Select(PreferredHeight).ToArray();
            float content = group is VerticalLayoutGroup
                ? heights.Sum() + group.spacing * Math.Max(0, heights.Length - 1)
                : heights.DefaultIfEmpty(0f).Max();
            return group.padding.top + group.padding.bottom + content;
        }
    }
}
