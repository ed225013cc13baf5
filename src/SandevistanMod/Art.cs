/*
 * Produces the sprites that the effects draw with. Png decodes an embedded PNG into a
 * texture-backed sprite, and Glow, Ring and Line paint small white textures in code. Results sit
 * in one shared dictionary keyed by file plus pivot or by a fixed name, so later calls reuse the
 * sprite. Each texture and sprite is flagged DontUnloadUnusedAsset so unused-asset sweeps leave
 * the cached objects in place. Sr wraps any of these sprites in a child SpriteRenderer with a
 * given tint and sorting slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SandevistanMod
{
    // PNG sprites from the embedded resources, plus procedurally built glow, ring and line sprites.
    internal static class Art
    {
        /// <summary>
        /// Shared by all four builders; the fixed keys "glow", "ring" and "line" are separate from
        /// Png keys, which always carry a pivot string.
        /// </summary>
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public static Sprite Png(string file, Vector2 pivot)
        {
            // The pivot is part of the key, so the same file asked for with two pivots makes two
            // sprites.
            string key = file + pivot.ToString();
            Sprite hit;
            // A cached entry that Unity has since destroyed compares equal to null, so it falls
            // through and is rebuilt.
            if (cache.TryGetValue(key, out hit) && hit != null)
            {
                return hit;
            }
            // Only the embedded PNGs; no fallback.
            byte[] bytes = IconLoader.ReadEmbedded(file);
            // A missing resource or a failed decode returns null without caching, so each later
            // call retries and logs again.
            if (bytes == null)
            {
                Plugin.Log.LogWarning($"Embedded art missing: {file}");
                return null;
            }
            // The 2x2 size is a placeholder; LoadImage replaces it with the PNG's own dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, bytes))
            {
                return null;
            }
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // At 100 pixels per unit a 128-pixel-wide PNG is 1.28 world units across.
            hit = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, 100f);
            hit.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[key] = hit;
            return hit;
        }

        /// <summary>
        /// Builds a 64x64 radial falloff that is 0.64 world units wide at 100 pixels per unit,
        /// which is why callers divide a target world size by 0.64.
        /// </summary>
        public static Sprite Glow()
        {
            Sprite hit;
            if (cache.TryGetValue("glow", out hit) && hit != null) return hit;
            const int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            var px = new Color32[s * s];
            float h = s * 0.5f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Maps each pixel centre to -1..1 around the middle, so r is 0 at the centre
                    // and 1 at the edge midpoints.
                    float dx = ((x + 0.5f) / h - 1f), dy = ((y + 0.5f) / h - 1f);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);
                    // Squaring the linear falloff softens the edge: r = 0.5 gives 0.25, which is
                    // alpha 63.
                    a *= a;
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px); tex.Apply();
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            hit = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            hit.hideFlags = HideFlags.DontUnloadUnusedAsset; cache["glow"] = hit;
            return hit;
        }

        /// <summary>
        /// Builds a 128-pixel (1.28-unit) soft ring centred at radius 0.86 of the half-width.
        /// </summary>
        public static Sprite Ring()
        {
            Sprite hit;
            if (cache.TryGetValue("ring", out hit) && hit != null) return hit;
            const int s = 128;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            var px = new Color32[s * s];
            float h = s * 0.5f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dx = ((x + 0.5f) / h - 1f), dy = ((y + 0.5f) / h - 1f);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Band is 1 at r = 0.86 and drops to 0 at 0.1 either side, so r = 0.91 gives
                    // 0.5.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.86f) / 0.1f);
                    // A smoothstep on the band; 0.5 stays 0.5 (alpha 127) while the edges flatten
                    // out.
                    float a = band * band * (3f - 2f * band);
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px); tex.Apply();
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            hit = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            hit.hideFlags = HideFlags.DontUnloadUnusedAsset; cache["ring"] = hit;
            return hit;
        }

        /// <summary>
        /// SetParent with worldPositionStays false places the new object at the parent's origin
        /// with identity local transform.
        /// </summary>
        public static SpriteRenderer Sr(string name, Transform parent, Sprite sprite, int layerId, int order, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = color;
            sr.sortingLayerID = layerId;
            sr.sortingOrder = order;
            return sr;
        }

        // Solid white horizontal line segment (pivot at the left end, so scale.x = length,
        // scale.y = thickness) - the streak primitive for the in-world speed lines.
        public static Sprite Line()
        {
            Sprite hit;
            if (cache.TryGetValue("line", out hit) && hit != null) return hit;
            const int s = 4;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            var px = new Color32[s * s];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px); tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The 4-pixel texture is 0.04 units at 100 pixels per unit; the (0, 0.5) pivot anchors
            // it at its left edge, centred vertically.
            hit = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0f, 0.5f), 100f);
            hit.hideFlags = HideFlags.DontUnloadUnusedAsset; cache["line"] = hit;
            return hit;
        }
    }
}
