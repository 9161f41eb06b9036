// Stand-in for the engine's API: textures. Texture2D keeps its pixels on the CPU (SetPixels32); RenderTexture
// stores its settings and created state only. Nothing is uploaded or drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        RG16 = 62, R8 = 63
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16
    }

    public class Texture : Object
    {
        internal int widthValue, heightValue;
        TextureWrapMode wrapU, wrapV, wrapW;

        protected Texture() { }

        public virtual int width { get => widthValue; set => widthValue = value; }
        public virtual int height { get => heightValue; set => heightValue = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get => wrapU; set { wrapU = value; wrapV = value; wrapW = value; } }

        internal static int MipCount(int w, int h)
        {
            int size = Math.Max(1, Math.Max(w, h)), count = 1;
            while (size > 1) { size >>= 1; count++; }
            return count;
        }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        bool readable = true;
        int mips = 1;

        Texture2D() { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive: " + width + " x " + height);
            widthValue = width;
            heightValue = height;
            format = textureFormat;
            mips = mipChain ? MipCount(width, height) : 1;
            pixels = new Color[width * height];
            name = string.Empty;
        }

        public TextureFormat format { get; private set; }
        public override int width { get => widthValue; set => throw new InvalidOperationException("Texture2D width can't be set; use Reinitialize."); }
        public override int height { get => heightValue; set => throw new InvalidOperationException("Texture2D height can't be set; use Reinitialize."); }

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// Only the readable flag changes in this stub. Unity's Apply also uploads the pixels to
        /// the GPU and, when updateMipmaps is true, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        [NonSerialized] bool created;

        RenderTexture() { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            widthValue = width;
            heightValue = height;
            this.depth = depth;
            this.format = format;
            name = string.Empty;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public bool Create()
        {
            created = widthValue > 0 && heightValue > 0;
            return created;
        }

        public void Release() => created = false;
    }
}
