// Stand-in for the Unity engine: the immediate-mode GUI and the screen. GUI keeps what was drawn in
// the current frame (cleared when the frame's GUI phase starts) so a host can read the HUD.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }

    public enum FontStyle { Normal, Bold }

    public enum ScaleMode { StretchToFill }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;

        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool richText { get; set; }

        public bool wordWrap { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>One thing drawn this frame: a label's text or a texture, with its rect and GUI.color.</summary>
        public sealed class Drawn
        {
            public Rect Position;
            public string Text;
            public Texture Image;
            public Color Color;
        }

        /// <summary>What was drawn in the current frame.</summary>
        public static readonly List<Drawn> DrawnThisFrame = new List<Drawn>();

        static GUI()
        {
            EngineDriver.BeforeGUI += DrawnThisFrame.Clear;
            EngineDriver.Resetting += () =>
            {
                DrawnThisFrame.Clear();
                color = Color.white;
                skin = new GUISkin();
            };
        }

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>
        /// The style argument is ignored in this stub, unlike Unity, which draws the label with it;
        /// only the text, rect and GUI.color are recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) =>
            DrawnThisFrame.Add(new Drawn { Position = position, Text = text, Color = color });

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

        /// <summary>
        /// scaleMode is ignored in this stub, whereas Unity uses it to fit the texture into the
        /// rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
            DrawnThisFrame.Add(new Drawn { Position = position, Image = image, Color = color });
    }

    public static class Screen
    {
        static Screen()
        {
            EngineDriver.Resetting += () =>
            {
                width = 1920;
                height = 1080;
            };
        }

        /// <summary>
        /// Settable in this stub, unlike Unity, where width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }
}
