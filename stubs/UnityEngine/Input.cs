// Stand-in for the Unity engine's clock, keyboard, screen, cursor and application state: Time
// advances as Frames runs, Input answers a key queued for this frame, the rest hold what they are
// set to.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Time moves only when Advance is called, one call per frame, and a key counts as down only
    /// through the queue or Hold.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>
        /// timeScale is ignored: time and deltaTime grow by the full dt, whereas Unity scales them
        /// by timeScale.
        /// </summary>
        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly Queue<KeyCode> _queued = new Queue<KeyCode>();
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        static KeyCode _down;

        internal static KeyCode DownThisFrame => _down;

        internal static void Queue(KeyCode key) => _queued.Enqueue(key);

        // One queued key is down for one frame; keys a run holds stay held until released.
        internal static void BeginFrame() => _down = _queued.Count > 0 ? _queued.Dequeue() : KeyCode.None;

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && _down == key;
        /// <summary>
        /// A queued key reads as held only during its one frame unless Hold was called, unlike a
        /// real key that stays held while pressed.
        /// </summary>
        public static bool GetKey(KeyCode key) => key != KeyCode.None && (_down == key || _held.Contains(key));

        /// <summary>A run holds a key (a modifier, say) down until Release.</summary>
        public static void Hold(KeyCode key) => _held.Add(key);
        public static void Release(KeyCode key) => _held.Remove(key);

        public static Vector3 mousePosition { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isEditor => false;
        public static string version { get; set; } = "0.0.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying => true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
        public static int processorCount { get; set; } = System.Environment.ProcessorCount;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public int button;
        internal Vector2 screenMouse;

        // Relative to the group being drawn, as the engine gives it.
        public Vector2 mousePosition => screenMouse - GUI.Origin;

        public void Use() => type = EventType.Used;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
}
