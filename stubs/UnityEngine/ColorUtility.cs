// Stand-in for the Unity engine: ColorUtility, colours to and from HTML text (#RGB, #RGBA, #RRGGBB, #RRGGBBAA).
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Parses #RGB, #RGBA, #RRGGBB and #RRGGBBAA text into a Color and prints RRGGBBAA; unlike
    /// Unity, it rejects colour names such as red.
    /// </summary>
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            string text = htmlString?.Trim() ?? "";
            if (!text.StartsWith("#"))
            {
                return false;
            }
            text = text.Substring(1);
            if (text.Length == 3 || text.Length == 4)
            {
                // Short forms double each digit: #F80 is #FF8800.
                string wide = "";
                foreach (char c in text)
                {
                    wide += new string(c, 2);
                }
                text = wide;
            }
            if ((text.Length != 6 && text.Length != 8) || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            if (text.Length == 6)
            {
                v = (v << 8) | 0xFF;
            }
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }
    }
}
