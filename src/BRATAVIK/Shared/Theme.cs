/*
 * Theme holds the colours, layout sizes and GUIStyles for this IMGUI interface, plus helpers that
 * paint the stone panel. EnsureBuilt creates every style and texture once and must be called
 * before any style field is used, because they stay null until then. It reads GUI.skin, so it has
 * to run during OnGUI. It also changes the global skin's scrollbars and selection colours, which
 * affects every GUI drawn with that skin. The drawing helpers all go through Fill, which tints the
 * 1×1 white Px texture with GUI.color. Button backgrounds are small rounded-rectangle textures
 * rasterised from a distance function, and the panel grain is tileable Perlin noise.
 */
using UnityEngine;

namespace BRATAVIK.Shared
{
    /// Valheim-styled: hewn-stone slabs and brasswork, drawn once and cached.
    internal static class Theme
    {
        /// <summary>
        /// Each colour is parsed by Hex from six hex digits, or eight when an alpha pair follows.
        /// </summary>
        public static readonly Color StoneDeep = Hex("0A0B0D");
        public static readonly Color Stone     = Hex("14161A");
        public static readonly Color StoneHi   = Hex("1F2329");
        public static readonly Color StoneLit  = Hex("2D323A");
        public static readonly Color Carve     = Hex("060708");
        public static readonly Color Brass     = Hex("C9A45C");
        public static readonly Color BrassHi   = Hex("F2D9A0");
        public static readonly Color BrassDim  = Hex("6B5630");
        /// <summary>
        /// The only colour with eight digits, so it is the only one not fully opaque.
        /// </summary>
        public static readonly Color BrassInk  = Hex("17110478");
        public static readonly Color TextHi    = Hex("F7F4EE");
        public static readonly Color Text      = Hex("D8D4CC");
        public static readonly Color Muted     = Hex("9FA0A2");
        public static readonly Color Faint     = Hex("74767A");
        public static readonly Color Good      = Hex("A6C978");
        public static readonly Color Bad       = Hex("DD6A57");
        public static readonly Color Warn      = Hex("E8B25C");

        /// <summary>
        /// Pixel sizes. Inlay is how far DrawSlab sets the brass border in from the panel edge.
        /// </summary>
        public const float Pad    = 30f;
        public const float Inlay  = 9f;
        public const float TabH   = 46f;
        public const float RowH   = 30f;
        public const float FooterH = 44f;

        /// <summary>
        /// All style and texture fields are null until EnsureBuilt has run.
        /// </summary>
        public static GUIStyle Blank;
        public static GUIStyle Wordmark, Title, Lead;
        public static GUIStyle TabOn, TabOff;
        public static GUIStyle Heading, Body, BodyHi, Dim, Small, SmallRight, Mono, MonoDim, MonoEcho;
        public static GUIStyle Search, Field, FieldText, FieldArea, CommandLine;
        public static GUIStyle Link, LinkOn, Chip, ChipOn, Row, Action, ActionKey, Danger, Btn, BtnOn, BtnPrimary,
                               BtnDanger, BtnSmall, BtnSmallOn, DropItem;
        public static GUIStyle TileName, TileNameHot, Glyph;
        public static GUIStyle ScrollbarV, ScrollbarThumb, Scroll;
        public static Texture2D Grain, Px;

        /// <summary>
        /// Set before the build starts, so a build that throws part-way is not attempted again.
        /// </summary>
        static bool _built;

        public static void EnsureBuilt()
        {
            if (_built) return;
            _built = true;

            // Px is white so that Fill can produce any colour by tinting it with GUI.color.
            Px    = Solid(Color.white);
            Grain = StoneGrain(128);

            Blank = new GUIStyle();

            Wordmark = Label(28, FontStyle.Bold, TextHi);
            Title    = Label(22, FontStyle.Bold, TextHi);
            Lead     = Label(17, FontStyle.Normal, Text);
            Heading  = Label(11, FontStyle.Bold, Brass);
            Body     = Label(13, FontStyle.Normal, Text);
            BodyHi   = Label(13, FontStyle.Bold, TextHi);
            Dim      = Label(13, FontStyle.Normal, Muted);
            Small    = Label(11, FontStyle.Normal, Muted);
            SmallRight = Label(11, FontStyle.Normal, Muted); SmallRight.alignment = TextAnchor.MiddleRight;
            Mono     = Label(12, FontStyle.Normal, TextHi);
            MonoDim  = Label(12, FontStyle.Normal, Muted);
            MonoEcho = Label(12, FontStyle.Bold, Brass);

            // Ghost styles have clear backgrounds in every state, so hover and toggle show only as
            // a change of text colour.
            TabOff = Ghost(TabH, 13, FontStyle.Normal, Muted, TextHi); TabOff.alignment = TextAnchor.MiddleCenter;
            TabOn  = Ghost(TabH, 13, FontStyle.Bold, BrassHi, BrassHi);  TabOn.alignment  = TextAnchor.MiddleCenter;

            Link = Ghost(30f, 13, FontStyle.Normal, Text, BrassHi);     Link.alignment = TextAnchor.MiddleCenter;
            LinkOn = Ghost(30f, 13, FontStyle.Bold, BrassHi, BrassHi);  LinkOn.alignment = TextAnchor.MiddleCenter;
            Chip = Ghost(26f, 12, FontStyle.Normal, Muted, BrassHi);    Chip.alignment = TextAnchor.MiddleCenter;
            ChipOn = Ghost(26f, 12, FontStyle.Bold, Brass, BrassHi);    ChipOn.alignment = TextAnchor.MiddleCenter;
            Row = Ghost(RowH, 13, FontStyle.Normal, Text, BrassHi);       Row.alignment = TextAnchor.MiddleLeft;  Row.padding = new RectOffset(12, 12, 0, 0);
            Action = Ghost(34f, 13, FontStyle.Bold, Brass, BrassHi);     Action.alignment = TextAnchor.MiddleCenter;
            // Normal and hover text share one colour, so this style shows no hover change.
            ActionKey = Ghost(34f, 13, FontStyle.Bold, BrassInk, BrassInk); ActionKey.alignment = TextAnchor.MiddleCenter;
            Danger = Ghost(34f, 13, FontStyle.Bold, Bad, Hex("FF8B78")); Danger.alignment = TextAnchor.MiddleCenter;

            // Plate takes bottom, top and edge colours for normal, hover and active, then text
            // colour and font size. The active colours also fill all three on-states, so a toggled
            // button looks pressed.
            Btn        = Plate(34, 4, Hex("1B1F25"), Hex("272D35"), Hex("3B434E"), Hex("262D36"), Hex("39424E"), Hex("6E5F3A"), Hex("14171C"), Hex("1B2027"), Brass, Text, 13);
            BtnOn      = Plate(34, 4, Hex("312B18"), Hex("43391F"), Brass,        Hex("3B3320"), Hex("4E4227"), BrassHi,        Hex("2A2515"), Hex("352E1A"), BrassHi, BrassHi, 13);
            BtnPrimary = Plate(34, 4, Hex("A8873A"), Hex("D0A63A"), BrassHi, Hex("C09A38"), Hex("EBC97A"), Hex("F7E6BE"), Hex("8A6E2C"), Hex("A8873A"), BrassHi, Hex("151003"), 13);
            BtnPrimary.fontStyle = FontStyle.Bold;
            BtnDanger  = Plate(34, 4, Hex("5A2621"), Hex("7A332C"), Hex("A8453A"), Hex("7A332C"), Hex("9C4239"), Bad, Hex("431B17"), Hex("5A2621"), Bad, Hex("F3C8C0"), 13);
            BtnDanger.fontStyle = FontStyle.Bold;
            BtnSmall   = Plate(26, 3, Hex("1B1F25"), Hex("272D35"), Hex("3B434E"), Hex("262D36"), Hex("39424E"), Hex("6E5F3A"), Hex("14171C"), Hex("1B2027"), Brass, Text, 12);
            BtnSmallOn = Plate(26, 3, Hex("312B18"), Hex("43391F"), Brass,        Hex("3B3320"), Hex("4E4227"), BrassHi,        Hex("2A2515"), Hex("352E1A"), BrassHi, TextHi, 12);

            DropItem = Ghost(28f, 13, FontStyle.Normal, Text, BrassHi);  DropItem.alignment = TextAnchor.MiddleLeft; DropItem.padding = new RectOffset(12, 12, 0, 0);

            // Field, FieldText, FieldArea and CommandLine copy Search, so their backgrounds and text
            // colours follow it unless they are overridden below.
            Search = new GUIStyle(GUI.skin.textField)
            {
                normal = { background = Solid(Carve), textColor = TextHi },
                hover = { background = Solid(StoneHi), textColor = TextHi },
                focused = { background = Solid(StoneLit), textColor = TextHi },
                border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(10, 10, 0, 0), margin = new RectOffset(0, 0, 0, 0),
                fontSize = 15, fixedHeight = 34f, alignment = TextAnchor.MiddleLeft
            };
            // Copies Search, including its state backgrounds, and changes only size, alignment and
            // padding.
            Field = new GUIStyle(Search) { fontSize = 13, fixedHeight = 26f, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(2, 2, 0, 0) };
            FieldText = new GUIStyle(Search) { fontSize = 13, fixedHeight = 26f, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 0, 0) };
            // A fixedHeight of 0 lets the height come from the rect, which multi-line wrapped text
            // needs.
            FieldArea = new GUIStyle(Search) { fontSize = 13, fixedHeight = 0f, alignment = TextAnchor.UpperLeft, padding = new RectOffset(10, 10, 8, 8), wordWrap = true };
            CommandLine = new GUIStyle(Search)
            {
                fontSize = 13, fixedHeight = 0f, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(4, 4, 0, 0),
            };
            // A composer with no backdrop of its own: the slat behind supplies it.
            CommandLine.normal.textColor = TextHi;
            CommandLine.focused.textColor = TextHi;
            CommandLine.hover.textColor = TextHi;
            var clear = Solid(Color.clear);
            // One clear texture is shared by all four states, so the slat drawn behind shows
            // through.
            CommandLine.normal.background = CommandLine.focused.background = CommandLine.hover.background = CommandLine.active.background = clear;

            // Wrapped and clipped, so a long name stays inside its tile instead of spilling past
            // it.
            TileName    = Label(11, FontStyle.Normal, Text);  TileName.alignment = TextAnchor.UpperCenter; TileName.wordWrap = true; TileName.clipping = TextClipping.Clip;
            TileNameHot = Label(11, FontStyle.Bold, TextHi);  TileNameHot.alignment = TextAnchor.UpperCenter; TileNameHot.wordWrap = true; TileNameHot.clipping = TextClipping.Clip;
            Glyph = Label(20, FontStyle.Normal, Hex("4A3F33")); Glyph.alignment = TextAnchor.MiddleCenter;

            Scroll = new GUIStyle();
            ScrollbarV = new GUIStyle(GUI.skin.verticalScrollbar)
            {
                normal = { background = Solid(Hex("0A0807")) }, border = new RectOffset(0,0,0,0), fixedWidth = 3f,
                margin = new RectOffset(10, 0, 0, 0), padding = new RectOffset(0,0,0,0)
            };
            ScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
            {
                normal = { background = Solid(BrassDim) }, hover = { background = Solid(Brass) }, active = { background = Solid(BrassHi) },
                border = new RectOffset(0,0,0,0), fixedWidth = 3f, margin = new RectOffset(0,0,0,0), padding = new RectOffset(0,0,0,0)
            };
            // Removing the arrow buttons and swapping in the 3-pixel bar and thumb applies to
            // every scroll view drawn with the default skin, not only Theme's own styles.
            GUI.skin.verticalScrollbarUpButton = GUIStyle.none; GUI.skin.verticalScrollbarDownButton = GUIStyle.none;
            GUI.skin.horizontalScrollbarLeftButton = GUIStyle.none; GUI.skin.horizontalScrollbarRightButton = GUIStyle.none;
            GUI.skin.verticalScrollbar = ScrollbarV; GUI.skin.verticalScrollbarThumb = ScrollbarThumb;
            // Text selection uses brass at 30% opacity, so the selected text stays readable.
            GUI.skin.settings.selectionColor = new Color(Brass.r, Brass.g, Brass.b, 0.30f);
            GUI.skin.settings.cursorColor = BrassHi;
        }

        /// The slab panel: a flat-lit stone card with an inlaid brass border and rivets.
        public static void DrawSlab(Rect r)
        {
            Fill(r, Stone);
            // Tiled so its scale never depends on panel size; edges fade to the card.
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.95f);
            // Texture coordinates scaled by panel size / texture size make the grain repeat
            // instead of stretch; e.g. a 512×256 panel over the 128-pixel grain repeats it 4×2
            // times. This relies on the Repeat wrap mode set in Finish.
            GUI.DrawTextureWithTexCoords(r, Grain, new Rect(0f, 0f, r.width / Grain.width, r.height / Grain.height));
            GUI.color = prev;
            // The top and bottom 34-pixel bands darken toward the outer edge.
            FillFade(new Rect(r.x, r.y, r.width, 34f), Carve, 0.6f, true);
            FillFade(new Rect(r.x, r.yMax - 34f, r.width, 34f), Carve, 0.6f, false);
            Outline(r, Color.black, 1f);
            // A bevel: lit one-pixel lines along the top and left, darker lines along the bottom
            // and right.
            Fill(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, 1f), new Color(StoneLit.r, StoneLit.g, StoneLit.b, 0.9f));
            Fill(new Rect(r.x + 1f, r.y + 1f, 1f, r.height - 2f), new Color(StoneLit.r, StoneLit.g, StoneLit.b, 0.7f));
            Fill(new Rect(r.x + 1f, r.yMax - 2f, r.width - 2f, 1f), new Color(0f, 0f, 0f, 0.65f));
            Fill(new Rect(r.xMax - 2f, r.y + 1f, 1f, r.height - 2f), new Color(0f, 0f, 0f, 0.5f));

            // For a 300×200 panel the inner rect sits at (+9, +9) and measures 282×182.
            var inner = new Rect(r.x + Inlay, r.y + Inlay, r.width - Inlay * 2f, r.height - Inlay * 2f);
            Outline(inner, new Color(Brass.r, Brass.g, Brass.b, 0.75f), 1f);
            Outline(new Rect(inner.x + 1f, inner.y + 1f, inner.width - 2f, inner.height - 2f),
                    new Color(0f, 0f, 0f, 0.55f), 1f);

            // One rivet is centred on each corner of the inner brass outline.
            Rivet(inner.x, inner.y);
            Rivet(inner.xMax, inner.y);
            Rivet(inner.x, inner.yMax);
            Rivet(inner.xMax, inner.yMax);
        }

        static void Rivet(float cx, float cy)
        {
            // A 6×6 plate centred on the point, drawn over an 8×8 shadow, with a lit top edge and
            // a 2×2 highlight.
            var r = new Rect(cx - 3f, cy - 3f, 6f, 6f);
            Fill(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), new Color(0, 0, 0, 0.6f));
            Fill(r, BrassDim);
            Fill(new Rect(r.x, r.y, r.width, 2f), Brass);
            Fill(new Rect(r.x + 1f, r.y + 1f, 2f, 2f), BrassHi);
        }

        public static void Fill(Rect r, Color c)
        {
            var prev = GUI.color;
            GUI.color = c;
            // DrawTexture multiplies the texture by GUI.color, and the previous colour is restored
            // after so callers' tinting is not changed.
            GUI.DrawTexture(r, Px);
            GUI.color = prev;
        }

        /// A stack of quads fading from the given colour, which is how a gradient is drawn here (it is cheap).
        static void FillFade(Rect r, Color c, float alpha, bool topDown)
        {
            // Eight bands. Top-down with alpha 0.6 gives 0.6, 0.525, … 0.075. Bottom-up gives 0,
            // 0.075, … 0.525, so the darkest band is always at the outer edge.
            const int steps = 8;
            for (int i = 0; i < steps; i++)
            {
                float t = i / (float)steps;
                float a = alpha * (topDown ? 1f - t : t);
                float h = r.height / steps;
                // Each band is one pixel taller than its share, so rounding leaves no gaps; the
                // overlapping rows are drawn twice.
                Fill(new Rect(r.x, r.y + h * i, r.width, h + 1f), new Color(c.r, c.g, c.b, a));
            }
        }

        /// <summary>
        /// All four strokes lie inside r, and they overlap at the corners, so a semi-transparent
        /// colour looks darker there.
        /// </summary>
        public static void Outline(Rect r, Color c, float w)
        {
            Fill(new Rect(r.x, r.y, r.width, w), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }

        public static void Hairline(Rect r, float alpha = 0.28f)
        {
            Fill(new Rect(r.x, r.y, r.width, 1f), new Color(Brass.r, Brass.g, Brass.b, alpha));
        }

        /// A groove: dark over light, as if cut into the stone.
        public static void Groove(Rect r)
        {
            Fill(new Rect(r.x, r.y, r.width, 1f), Carve);
            Fill(new Rect(r.x, r.y + 1f, r.width, 1f), new Color(StoneLit.r, StoneLit.g, StoneLit.b, 0.8f));
        }

        /// <summary>
        /// Upper-cases the text and puts a space between letters; e.g. "ab" becomes "A B". Null or
        /// empty input is returned unchanged.
        /// </summary>
        public static string Spaced(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length * 2);
            string up = s.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++) { sb.Append(up[i]).Append(' '); }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Starts from the skin's label style but removes margin and padding and turns wrapping
        /// off, so text sits exactly in the given rect.
        /// </summary>
        static GUIStyle Label(int size, FontStyle style, Color colour)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = style, normal = { textColor = colour },
                margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0),
                alignment = TextAnchor.MiddleLeft, wordWrap = false
            };
        }

        /// <summary>
        /// Creates a new clear texture on every call instead of sharing one.
        /// </summary>
        static GUIStyle Ghost(float h, int size, FontStyle style, Color normal, Color hover)
        {
            var clear = Solid(Color.clear);
            return new GUIStyle(GUI.skin.button)
            {
                normal = { background = clear, textColor = normal },
                hover = { background = clear, textColor = hover },
                active = { background = clear, textColor = hover },
                onNormal = { background = clear, textColor = hover },
                onHover = { background = clear, textColor = hover },
                onActive = { background = clear, textColor = hover },
                border = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(8, 8, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                fixedHeight = h, fontSize = size, fontStyle = style,
                alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip
            };
        }

        /// <summary>
        /// Builds six textures per style, one for each state.
        /// </summary>
        static GUIStyle Plate(int h, int radius,
            Color nBot, Color nTop, Color nEdge, Color hBot, Color hTop, Color hEdge,
            Color aBot, Color aTop, Color aEdge, Color text, int fontSize)
        {
            return new GUIStyle(GUI.skin.button)
            {
                normal = { background = PlateTex(h, radius, nBot, nTop, nEdge), textColor = text },
                hover = { background = PlateTex(h, radius, hBot, hTop, hEdge), textColor = text },
                active = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                onNormal = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                onHover = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                onActive = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                border = new RectOffset(radius + 3, radius + 3, 0, 0),
                padding = new RectOffset(10, 10, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                fixedHeight = h, fontSize = fontSize, alignment = TextAnchor.MiddleCenter,
                wordWrap = false, clipping = TextClipping.Clip
            };
        }

        static Texture2D PlateTex(int h, int radius, Color bottom, Color top, Color edge)
        {
            // Wide enough for both rounded ends plus a few straight columns; e.g. radius 3 gives
            // 14.
            int w = radius * 2 + 8;
            var t = new Texture2D(w, h, TextureFormat.ARGB32, false);
            for (int y = 0; y < h; y++)
            {
                // Row 0 is the bottom of a Texture2D, so the bottom colour is at the bottom and
                // the top colour at the top. ty runs from 0 to 1 across the rows.
                float ty = h <= 1 ? 0f : y / (float)(h - 1);
                Color c = Color.Lerp(bottom, top, ty);
                if (y >= h - 1) c = Color.Lerp(c, Color.white, 0.12f); // catches the light across the top of the slab
                for (int x = 0; x < w; x++)
                {
                    // Distance to a rounded rectangle: clamp the pixel into the inset box, measure what is left over.
                    float dist = Sdf(x, y, w, h, radius);
                    // Anti-aliased coverage: 1 at a distance of -0.5 or less (inside), 0.5 exactly
                    // on the edge, and 0 at +0.5 or more, where the pixel is made fully clear.
                    float cover = Mathf.Clamp01(0.5f - dist);
                    if (cover <= 0f) { t.SetPixel(x, y, Color.clear); continue; }
                    // The rim: a one-pixel inset lip in the edge colour.
                    float rim = Mathf.Clamp01(0.5f - (dist + 1.15f));
                    Color rgb = Color.Lerp(edge, c, rim);
                    t.SetPixel(x, y, new Color(rgb.r, rgb.g, rgb.b, cover));
                }
            }
            return Finish(t);
        }

        static float Sdf(float x, float y, int w, int h, int radius)
        {
            // The radius is capped at half the smaller side; e.g. radius 4 on a 34-pixel-tall
            // plate stays 4.
            float r = Mathf.Min(radius, Mathf.Min(w, h) * 0.5f);
            // Samples the pixel centre, not its corner.
            float px = x + 0.5f, py = y + 0.5f;
            float cx = Mathf.Clamp(px, r, w - r);
            float cy = Mathf.Clamp(py, r, h - r);
            float dx = px - cx, dy = py - cy;
            // Zero on the boundary, negative inside; a pixel deep inside the inset box gets
            // exactly -r.
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }

        static Color Hex(string hex)
        {
            // Expects at least six hex digits; shorter or non-hex input makes Substring or ToByte
            // throw.
            byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
            float a = hex.Length >= 8 ? System.Convert.ToByte(hex.Substring(6, 2), 16) / 255f : 1f;
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        static Texture2D Finish(Texture2D t)
        {
            // HideAndDontSave keeps the texture out of the hierarchy and through scene loads, so
            // nothing here unloads it.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Repeat;
            // Apply uploads the pixels written with SetPixel to the GPU; without it the texture
            // draws with its old contents.
            t.Apply();
            return t;
        }

        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            t.SetPixel(0, 0, c);
            t.wrapMode = TextureWrapMode.Clamp;
            return Finish(t);
        }

        /// Three octaves of tileable noise, lifted and dropped about the card's own colour.
        static Texture2D StoneGrain(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.ARGB32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The three octave weights add up to 1, so the sum is roughly 0..1.
                    // Subtracting 0.5 and doubling gives roughly -1..1 about zero.
                    float n = (Tileable(x, y, size, 8f) * 0.50f
                             + Tileable(x, y, size, 19f) * 0.32f
                             + Tileable(x, y, size, 43f) * 0.18f - 0.5f) * 2f;
                    // Positive noise lightens with StoneHi up to alpha 0.55. Negative noise
                    // darkens with Carve at 1.5× that alpha, up to 0.825, so the dark flecks are
                    // stronger than the light ones.
                    float a = Mathf.Abs(n) * 0.55f;
                    Color c = n >= 0f ? new Color(StoneHi.r, StoneHi.g, StoneHi.b, a)
                                      : new Color(Carve.r, Carve.g, Carve.b, a * 1.5f);
                    t.SetPixel(x, y, c);
                }
            }
            return Finish(t);
        }

        /// Perlin noise blended across the wrap, so the texture repeats without a seam.
        static float Tileable(int x, int y, int size, float freq)
        {
            float u = x / (float)size, v = y / (float)size;
            float Noise(float px, float py) { return Mathf.PerlinNoise(px * freq, py * freq); }
            // Samples the point and its copies shifted one period left, down, and both, then
            // blends by u and v. Near u = 1 the result approaches b = Noise(u - 1) ≈ Noise(0),
            // which is what a gives at u = 0, so opposite edges match.
            float a = Noise(u, v), b = Noise(u - 1f, v), c = Noise(u, v - 1f), d = Noise(u - 1f, v - 1f);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }
    }
}
