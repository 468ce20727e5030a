/*
 * Loads PNGs from the mod's assets folder into textures cached by relative path, wraps them as
 * centre-pivoted sprites, and makes tinted sprite copies. Recolor goes through ReadableCopy: the
 * sprite's whole texture is drawn into a temporary render texture on the GPU, and only the
 * sprite's rect is read back into a new CPU texture, whose pixels are then rewritten. SavePng
 * writes such a texture to disk.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AGDKit
{
    /// <summary>PNG loading and cheap recoloring for 2D art.</summary>
    public static class Art
    {
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();

        /// <summary>Texture loaded from a PNG under the assets folder, cached by path.</summary>
        public static Texture2D Texture(string relative, bool linear = false)
        {
            Texture2D t;
            // A cached entry is used only while it still compares non-null, so a destroyed texture
            // is loaded again.
            if (_tex.TryGetValue(relative, out t) && t != null) { return t; }
            string path = Kit.Asset(relative);
            if (!File.Exists(path)) { Kit.Warn("missing texture " + path); return null; }
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's own size.
            // Mipmaps are on.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            t.LoadImage(File.ReadAllBytes(path));
            t.name = Path.GetFileNameWithoutExtension(path);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            _tex[relative] = t;
            return t;
        }

        /// <summary>2D sprite with clamped wrap, 50 px per unit by default.</summary>
        public static Sprite Sprite(string relative, float pixelsPerUnit = 50f)
        {
            Texture2D t = Texture(relative);
            if (t == null) { return null; }
            // This texture is the cached instance, so later Texture calls for the same path also
            // get clamped wrap.
            t.wrapMode = TextureWrapMode.Clamp;
            Sprite s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            s.name = t.name;
            return s;
        }

        /// <summary>CPU copy of a sprite's own pixels (its rect only), bypassing the source atlas.</summary>
        public static Texture2D ReadableCopy(Sprite src)
        {
            Rect r;
            // If reading textureRect throws, the sprite's rect is used instead.
            try { r = src.textureRect; } catch { r = src.rect; }
            Texture2D atlas = src.texture;
            RenderTexture rt = RenderTexture.GetTemporary(atlas.width, atlas.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(atlas, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            // Rect sizes are rounded to whole pixels, for example 63.6 by 32.2 becomes 64 by 32.
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            copy.Apply();
            // The previously active render texture is restored before the temporary one is
            // released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        /// <summary>Tint a sprite: keep its shading (luminosity) but take the hue.</summary>
        public static Sprite Recolor(Sprite src, Color tint, string name)
        {
            if (src == null) { return null; }
            Texture2D c = ReadableCopy(src);
            Color[] px = c.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                Color o = px[i];
                // Brightness mixes the strongest channel with the channel mean. For pure red
                // (1,0,0) that is 0.6 + 0.1333 = 0.733, so the target colour is tint * 0.99.
                float lum = Mathf.Max(o.r, Mathf.Max(o.g, o.b)) * 0.6f + (o.r + o.g + o.b) / 3f * 0.4f;
                // The result keeps 30% of the original. For pure red with a white tint, r = 0.3 +
                // 0.693 = 0.993 and g = 0.693.
                Color tinted = Color.Lerp(o, new Color(tint.r * lum * 1.35f, tint.g * lum * 1.35f, tint.b * lum * 1.35f), 0.7f);
                // Alpha is copied back unchanged, so transparent areas stay transparent.
                tinted.a = o.a;
                px[i] = tinted;
            }
            c.SetPixels(px);
            c.Apply();
            c.name = name;
            // The source's pixels-per-unit is kept, so the tinted sprite has the same world size.
            Sprite r = UnityEngine.Sprite.Create(c, new Rect(0, 0, c.width, c.height), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            r.name = name;
            return r;
        }

        /// <summary>Write a readable texture to a PNG.</summary>
        public static void SavePng(Texture2D t, string path)
        {
            // Missing parent directories of the target path are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, t.EncodeToPNG());
        }
    }
}
