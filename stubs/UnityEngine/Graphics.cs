// Stand-in for the Unity engine's pixels and materials: textures (PNG through StbImageSharp and
// StbImageWriteSharp, rows bottom-up as in Unity), sprites, render textures, the game's shaders,
// materials, renderers and lights. Written from what the kit and the mod call; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }
    public enum LightType { Point }
    public enum LightShadows { None }

    public class Texture : Object
    {
        // RGBA32 pixels, row 0 at the bottom.
        internal Color32[] Pixels = new Color32[0];

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        /// <summary>
        /// The format, mip chain and linear flag are ignored: every texture is RGBA32 with no mip
        /// levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { Resize(width, height); }

        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Resize(img.Width, img.Height);
            LoadRows(img.Data, true);
            return true;
        }

        public byte[] EncodeToPNG()
        {
            using (MemoryStream png = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(TopDownRows(), width, height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
                return png.ToArray();
            }
        }

        public void LoadRawTextureData(byte[] data) { LoadRows(data, false); }

        public Color[] GetPixels() { return Pixels.Select(p => (Color)p).ToArray(); }
        public void SetPixels(Color[] colors) { Pixels = colors.Select(c => (Color32)c).ToArray(); }
        public void SetPixels32(Color32[] colors) { Pixels = (Color32[])colors.Clone(); }
        /// <summary>
        /// Empty, unlike Unity, where Apply uploads the pixels. Here, reads already see every
        /// change made with SetPixels.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies a block of the active render texture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Pixels[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
                }
            }
        }

        // PNG rows run top-down, Unity's bottom-up.
        private void LoadRows(byte[] data, bool topDown)
        {
            for (int y = 0; y < height; y++)
            {
                int row = topDown ? height - 1 - y : y;
                for (int x = 0; x < width; x++)
                {
                    int i = (row * width + x) * 4;
                    Pixels[y * width + x] = new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]);
                }
            }
        }

        private byte[] TopDownRows()
        {
            byte[] data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int row = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    Color32 p = Pixels[y * width + x];
                    int i = (row * width + x) * 4;
                    data[i] = p.r; data[i + 1] = p.g; data[i + 2] = p.b; data[i + 3] = p.a;
                }
            }
            return data;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture rt) { Destroy(rt); }
    }

    public static class Graphics
    {
        /// <summary>Draws the source over the whole target, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Shader : Object
    {
        // The game's shaders and the properties they declare; the game renders with URP, so the
        // built-in pipeline's shaders ("Standard", "Legacy Shaders/...") are not among them.
        private static readonly Dictionary<string, Shader> _game = new[]
        {
            new Shader("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap", "_Smoothness", "_Metallic", "_EmissionColor", "_BumpMap"),
        }.ToDictionary(s => s.name);

        internal readonly string[] Properties;

        /// <summary>Stand-in only: a shader as a bundle built elsewhere carries it.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = properties;
        }

        /// <summary>
        /// Always true, unlike Unity, which answers for the running graphics device.
        /// </summary>
        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            Shader s;
            return _game.TryGetValue(name, out s) ? s : null;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values;
        private readonly HashSet<string> _keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string property) { return shader.Properties.Contains(property); }
        public Color GetColor(string property) { return Get<Color>(property); }
        public float GetFloat(string property) { return Get<float>(property); }
        public Texture GetTexture(string property) { return Get<Texture>(property); }
        public void SetColor(string property, Color value) { _values[property] = value; }
        public void SetFloat(string property, float value) { _values[property] = value; }
        public void SetTexture(string property, Texture value) { _values[property] = value; }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }

        private T Get<T>(string property)
        {
            object v;
            // A property never set gives default(T), meaning clear black, 0 or null, whereas Unity
            // gives the shader's declared default.
            return _values.TryGetValue(property, out v) ? (T)v : default(T);
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _own;

        /// <summary>A copy of the array: change it and assign it back.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = (Material[])value.Clone(); }
        }

        /// <summary>This renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!_own && _materials.Length > 0)
                {
                    _own = true;
                    _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" };
                }
                return _materials.Length > 0 ? _materials[0] : null;
            }
        }

        internal override Component Copy()
        {
            Renderer r = (Renderer)base.Copy();
            r._materials = sharedMaterials;
            r._own = false;
            return r;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
    }
}
