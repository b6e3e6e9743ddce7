// Stand-in for the Unity engine (UnityEngine.dll): immediate-mode GUI. Nothing is rendered: a Repaint
// records what is drawn into Engine.Drawn, and mouse presses reach the control under them. No engine
// source was used.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public enum TextClipping
    {
        Clip
    }

    /// <summary>One thing a Repaint drew: a text, or a texture tinted with GUI.color.</summary>
    public sealed class Drawing
    {
        public string Text;
        public Rect Rect;
        public Color Color;
        public Texture2D Texture;
        public Font Font;
        public int FontSize;
    }

    public sealed class GUIContent
    {
        public GUIContent(string text, string tooltip = null)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        private static readonly GUIStyle _none = new GUIStyle();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            richText = other.richText;
            font = other.font;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            normal.textColor = other.normal.textColor;
        }

        public static GUIStyle none => _none;

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public Font font { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        public Vector2 CalcSize(GUIContent content)
        {
            // No glyphs here: each character is taken as 0.45 of the font size wide.
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2((content.text ?? "").Length * size * 0.45f, size * 1.3f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Label(position, new GUIContent(text), style);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(content.tooltip) && position.Contains(Event.current.mousePosition)) tooltip = content.tooltip;
            Record(position, content.text, style.normal.textColor, null, style);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, new GUIContent(text), style);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Label(position, content, style);
            // Here this is true on the left-button press itself; Unity's GUI.Button returns true
            // only when a press that began on the button is released over it.
            return Pressed(position);
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            // Here only a press inside the track sets the value, with no dragging; Unity's slider
            // also follows the mouse while the button is held.
            if (!Pressed(position)) return value;
            return leftValue + (rightValue - leftValue) * Mathf.Clamp01((Event.current.mousePosition.x - position.x) / position.width);
        }

        public static void DrawTexture(Rect position, Texture2D image)
        {
            Record(position, null, color, image, null);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture2D image, Rect texCoords, bool alphaBlend)
        {
            // texCoords and alphaBlend are dropped, so the recorded drawing stands for the whole
            // texture; Unity draws only the given part of it.
            Record(position, null, color, image, null);
        }

        // A left press inside the control is used up by it.
        private static bool Pressed(Rect position)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        private static void Record(Rect position, string text, Color tint, Texture2D texture, GUIStyle style)
        {
            if (Event.current.type != EventType.Repaint) return;
            Rect screen = new Rect(position.x * matrix.m00, position.y * matrix.m11, position.width * matrix.m00, position.height * matrix.m11);
            Engine.Drawn.Add(new Drawing { Text = text, Rect = screen, Color = tint, Texture = texture, Font = style?.font, FontSize = style?.fontSize ?? 0 });
        }
    }
}
