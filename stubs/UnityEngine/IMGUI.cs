// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUIUtility,
// TextEditor) and textures. Nothing is rendered: each control a pass draws is recorded (kind,
// caption or control name, rectangle on screen), and a press, key or typed text queued through
// Frames is answered by the control under it, so a run can read and drive what a window shows.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A run drives each frame through an optional input pass (BeginInputPass, when a press or key
    /// is queued) and then BeginRepaintPass. Each pass clears Recorded and the control counter, so
    /// only the last pass's controls stay readable. A press is taken by the first enabled control
    /// whose rectangle holds it, because Pressed marks the event Used.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[Math.Max(0, width * height)];
        }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Coordinates index the array directly. An x past the width reads the next row, and a
        /// point outside the array throws, whereas Unity clamps or repeats out-of-range coordinates
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        /// <summary>
        /// Empty here, since SetPixel stores pixels at once; in Unity, Apply uploads changed pixels
        /// to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect => textureRect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;
        public Texture image;
        public GUIContent() { text = string.Empty; tooltip = string.Empty; }
        public GUIContent(string text) { this.text = text; tooltip = string.Empty; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent(string.Empty);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public bool stretchWidth { get; set; }
        public TextClipping clipping { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); padding = Copy(other.padding); margin = Copy(other.margin); overflow = Copy(other.overflow);
            fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth;
            clipping = other.clipping;
        }

        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);

        public static GUIStyle none => new GUIStyle();

        float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.55f;
        float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.4f;

        // Text is measured at a fixed width per character, which is all a layout here needs.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content == null ? string.Empty : content.text ?? string.Empty;
            float w = text.Length * CharWidth + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : LineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            string text = content == null ? string.Empty : content.text ?? string.Empty;
            int lines = 1;
            float inner = width - padding.horizontal;
            // Wrapping is estimated from character count rather than broken at words as in Unity.
            // With fontSize 0 each character is 7.15 wide, so 20 characters in an inner width of
            // 100 take 2 lines, 36.4 high before padding.
            if (wordWrap && inner > 0f) lines = Math.Max(1, (int)Math.Ceiling(text.Length * CharWidth / inner));
            return lines * LineHeight + padding.vertical;
        }
    }

    public class GUISettings
    {
        public Color selectionColor;
        public Color cursorColor;
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle();
        public GUIStyle textArea = new GUIStyle { wordWrap = true };
        public GUIStyle box = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle window = new GUIStyle();
        public GUIStyle horizontalSlider = new GUIStyle();
        public GUIStyle horizontalSliderThumb = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle();
        public GUIStyle verticalScrollbarThumb = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton = new GUIStyle();
        public GUIStyle horizontalScrollbar = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton = new GUIStyle();
        public GUIStyle horizontalScrollbarRightButton = new GUIStyle();
        public GUISettings settings { get; } = new GUISettings();
    }

    public class TextEditor
    {
        public string text = string.Empty;
        public int cursorIndex;
        public int selectIndex;
    }

    public static class GUIUtility
    {
        static readonly Dictionary<(Type, int), object> _states = new Dictionary<(Type, int), object>();
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!_states.TryGetValue((t, controlID), out object state))
                _states[(t, controlID)] = state = Activator.CreateInstance(t);
            return state;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>One control of a pass, as a run reads it.</summary>
        public sealed class Drawn
        {
            public string Kind;
            public string Text;
            public string Tip;
            public string Name;
            public Rect Rect;
            public bool Enabled;
            public override string ToString() =>
                Kind + " \"" + Text + "\"" + (string.IsNullOrEmpty(Name) ? "" : " [" + Name + "]")
                + (string.IsNullOrEmpty(Tip) ? "" : " tip \"" + Tip + "\"") + (Enabled ? "" : " (disabled)") + " " + Rect;
        }

        internal static readonly List<Drawn> Recorded = new List<Drawn>();
        static readonly Stack<Vector2> _origins = new Stack<Vector2>();
        static readonly Queue<Vector2> _mouse = new Queue<Vector2>();
        static readonly List<KeyValuePair<string, string>> _typed = new List<KeyValuePair<string, string>>();
        static string _nextName;
        static string _focused = string.Empty;
        static int _controlId;
        static int _focusedId;

        internal static Vector2 Origin => _origins.Count == 0 ? Vector2.zero : _origins.Peek();

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = string.Empty;

        internal static void QueueMouse(Vector2 at) => _mouse.Enqueue(at);
        internal static void QueueText(string name, string text) => _typed.Add(new KeyValuePair<string, string>(name, text));

        // A frame with a queued press or key gets a pass of its own before the repaint.
        internal static bool BeginInputPass()
        {
            Begin();
            if (_mouse.Count > 0)
            {
                Event.current = new Event { type = EventType.MouseDown, screenMouse = _mouse.Dequeue() };
                return true;
            }
            if (Input.DownThisFrame != KeyCode.None)
            {
                KeyCode key = Input.DownThisFrame;
                Event.current = new Event { type = EventType.KeyDown, keyCode = key, character = key == KeyCode.Tab ? '\t' : '\0', screenMouse = Input.mousePosition };
                return true;
            }
            return false;
        }

        internal static void BeginRepaintPass()
        {
            Begin();
            Event.current = new Event { type = EventType.Repaint, screenMouse = Input.mousePosition };
        }

        static void Begin()
        {
            Recorded.Clear();
            _origins.Clear();
            _controlId = 0;
            tooltip = string.Empty;
            enabled = true;
        }

        static Drawn Record(string kind, Rect r, string text, string tip = null)
        {
            Vector2 o = Origin;
            string name = _nextName;
            _nextName = null;
            Drawn d = new Drawn { Kind = kind, Text = text, Tip = tip, Name = name, Enabled = enabled, Rect = new Rect(r.x + o.x, r.y + o.y, r.width, r.height) };
            Recorded.Add(d);
            if (!string.IsNullOrEmpty(tip) && r.Contains(Event.current.mousePosition)) tooltip = tip;
            return d;
        }

        // A press inside the rect of an enabled control is taken by it.
        static bool Pressed(Rect r)
        {
            Event e = Event.current;
            if (!enabled || e.type != EventType.MouseDown || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content.text, content.tooltip);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, content.text, content.tooltip);
            // True on the press itself (the MouseDown pass), whereas a Unity button reports a
            // click when the mouse is released over it.
            return Pressed(position);
        }

        public static string TextField(Rect position, string text) => TextField(position, text, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => Field("TextField", position, text);
        public static string TextArea(Rect position, string text, GUIStyle style) => Field("TextArea", position, text);

        static string Field(string kind, Rect position, string text)
        {
            int id = ++_controlId;
            Drawn d = Record(kind, position, text);
            string name = d.Name ?? string.Empty;
            if (Pressed(position)) { _focused = name; _focusedId = id; GUIUtility.keyboardControl = id; }
            bool focused = _focusedId == id || (name.Length > 0 && name == _focused);
            // Keys do not edit text here. A value queued through QueueText replaces it whole,
            // going to the field named by its key or, for a null key, to the focused field.
            for (int i = 0; i < _typed.Count; i++)
            {
                string target = _typed[i].Key;
                if (target == null ? focused : target == name && name.Length > 0)
                {
                    text = _typed[i].Value;
                    _typed.RemoveAt(i);
                    d.Text = text;
                    break;
                }
            }
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("Slider", position, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (Pressed(position))
            {
                float t = position.width <= 0f ? 0f : (Event.current.mousePosition.x - position.x) / position.width;
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp01(t);
            }
            return value;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            // Scroll bars are neither drawn nor handled and nothing is clipped, so the returned
            // position always equals the one passed in.
            _origins.Push(Origin + position.position - scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (_origins.Count > 0) _origins.Pop();
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            _origins.Push(Origin + clientRect.position);
            // The window function runs at once and the rectangle comes back unchanged, since
            // DragWindow does nothing here.
            try { func(id); }
            finally { _origins.Pop(); }
            return clientRect;
        }

        public static void DragWindow(Rect position) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focused;
        public static void FocusControl(string name)
        {
            _focused = name ?? string.Empty;
            _focusedId = -1;
            // keyboardControl becomes the name's string hash, not the id Field gave that control,
            // whereas in Unity it becomes the named control's id.
            GUIUtility.keyboardControl = _focused.Length == 0 ? 0 : _focused.GetHashCode();
        }
    }
}
