/*
 * Builds an ability icon sprite from the PNG bytes of a file in the icons folder beside the
 * plugin, then from an embedded resource, else from a solid-colour texture. Size, pivot and
 * pixels-per-unit come from the reference sprite when given, so the icon fills the template icon's
 * space.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SandevistanMod;

internal static class IconLoader
{
    // Icons are read from the icons folder next to the mod's DLL, then from embedded resources,
    // so the mod also works when only the DLL reached the game folder. Without either, a solid
    // placeholder sized like the template's sprite is used.
    public static Sprite LoadOrPlaceholder(string fileName, Color placeholderColor, Sprite reference)
    {
        // These defaults, 128 by 128 at 100 pixels per unit with a centred pivot, apply only
        // without a reference sprite.
        int w = 128, h = 128;
        float ppu = 100f;
        Vector2 pivot = new Vector2(0.5f, 0.5f);
        if (reference != null)
        {
            var r = reference.rect;
            w = Mathf.Max(1, (int)r.width);
            h = Mathf.Max(1, (int)r.height);
            ppu = reference.pixelsPerUnit;
            // Sprite.pivot is in pixels but Sprite.Create takes a fraction of the rect, e.g. 64 in
            // a 128-wide rect gives 0.5.
            pivot = new Vector2(reference.pivot.x / r.width, reference.pivot.y / r.height);
        }

        Texture2D tex = null;
        string path = string.IsNullOrEmpty(fileName) ? null : Path.Combine(Plugin.PluginDir, "icons", fileName);
        byte[] bytes = null;
        try
        {
            bytes = path != null && File.Exists(path) ? File.ReadAllBytes(path) : ReadEmbedded(fileName);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Icon unreadable ({fileName}): {e.Message}"); }

        if (bytes != null)
        {
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2x2 texture to the image; a 256-wide image against a 128-wide
            // reference at 100 ppu gets 200 ppu.
            if (tex.LoadImage(bytes)) ppu *= (float)tex.width / w;   // same screen size, only the resolution is kept
            else tex = null;
        }

        if (tex == null)
            tex = Solid(w, h, placeholderColor);

        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, ppu);
        sprite.name = Path.GetFileNameWithoutExtension(fileName ?? "icon");
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    internal static byte[] ReadEmbedded(string fileName)
    {
        var asm = typeof(IconLoader).Assembly;
        foreach (var res in asm.GetManifestResourceNames())
        {
            // Resource names carry a namespace prefix, so a case-insensitive suffix match is used
            // and the first hit wins.
            if (fileName == null || !res.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) continue;
            using var stream = asm.GetManifestResourceStream(res);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        return null;
    }

    private static Texture2D Solid(int width, int height, Color color)
    {
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        var c = (Color32)color;
        // One colour fills every pixel; Apply uploads them before the sprite is made.
        var px = new Color32[width * height];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
