// Stand-in for the Unity engine: sprites, the sprite renderer, 32-bit texture pixels, PNG loading (the
// size is read from the PNG header; no pixels are decoded) and shader property ids on materials.
using System;

namespace UnityEngine
{
    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>In pixels from the rect's lower left corner, as the engine gives it.</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>Local bounds in world units around the pivot.</summary>
        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        /// <summary>The pivot is given as 0..1 of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
            name = texture != null ? texture.name : ""
        };
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        /// <summary>World bounds of the sprite under the transform's position and scale.</summary>
        public new Bounds bounds
        {
            get
            {
                if (sprite == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Vector3 s = Vector3.Scale(sprite.bounds.size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(sprite.bounds.center), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public partial class Renderer
    {
        public int sortingLayerID { get; set; }
    }

    public partial class Texture2D
    {
        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));

        public void Apply() => Apply(true, false);
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from a PNG's IHDR chunk; false (texture unchanged) for other bytes.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            tex.SetPixels(new Color[tex.width * tex.height]);
            return true;
        }

        private static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
    }

    public partial class Shader
    {
        internal static string NameOf(int id)
        {
            foreach (var pair in ids)
            {
                if (pair.Value == id)
                {
                    return pair.Key;
                }
            }
            return "";
        }
    }

    public partial class Material
    {
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
    }
}
