// Stand-in for the Unity engine: textures with real pixels (Texture, Texture2D, RenderTexture) and Graphics.Blit; nothing is drawn.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    /// <summary>A texture: a width x height grid of Colors, row by row from the bottom-left, as Unity orders them.</summary>
    public class Texture : Object
    {
        [SerializeField] private int m_Width;
        [SerializeField] private int m_Height;
        [SerializeField] internal Color[] m_Pixels = new Color[0];

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal Texture() { }

        internal void Allocate(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new UnityException($"Failed to create texture because of invalid parameters ({w}x{h}).");
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color[w * h];
        }

        /// <summary>The index of (x, y) after the wrap mode folds it into the texture.</summary>
        internal int Wrap(int x, int y)
        {
            return Fold(y, m_Height) * m_Width + Fold(x, m_Width);
        }

        private int Fold(int v, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat:
                    return ((v % size) + size) % size;
                case TextureWrapMode.Mirror:
                    int period = size * 2;
                    int m = ((v % period) + period) % period;
                    return m < size ? m : period - 1 - m;
                case TextureWrapMode.MirrorOnce:
                    int a = v < 0 ? -v - 1 : v;
                    return Math.Min(a, size - 1);
                default:
                    return Math.Min(Math.Max(v, 0), size - 1);
            }
        }

        /// <summary>Nearest-pixel sample at texture coordinates (u, v) in [0, 1].</summary>
        internal Color Sample(float u, float v)
        {
            int x = Math.Min((int)(u * m_Width), m_Width - 1);
            int y = Math.Min((int)(v * m_Height), m_Height - 1);
            return m_Pixels[Math.Max(y, 0) * m_Width + Math.Max(x, 0)];
        }
    }

    public class Texture2D : Texture
    {
        [SerializeField] private TextureFormat m_Format;
        [NonSerialized] private bool notReadable;

        private Texture2D() { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>New pixels are transparent black.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // mipChain is ignored here and only one level of pixels is kept, whereas Unity
            // allocates a mip chain when it is true.
            Allocate(width, height);
            // The format is only stored, and every pixel stays a full float Color, so a value
            // written with SetPixel reads back exactly; in Unity an RGBA32 texture keeps 8 bits
            // per channel, so the value read back is rounded to a multiple of 1/255.
            m_Format = textureFormat;
        }

        private void CheckReadable()
        {
            if (notReadable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return m_Pixels[Wrap(x, y)];
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_Pixels.Clone();
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds");
            }
            Color[] block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(m_Pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            }
            return block;
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            m_Pixels[Wrap(x, y)] = color;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i];
        }

        /// <summary>Nothing to upload in the stand-in: pixels are kept as set.</summary>
        public void Apply() => Apply(true, false);

        /// <summary>With <paramref name="makeNoLongerReadable"/>, later pixel reads and writes throw UnityException, as Unity's do.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) notReadable = true;
        }

        /// <summary>Copies the rectangle <paramref name="source"/> of RenderTexture.active to (destX, destY); the part outside either texture is skipped.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            // With no active render texture nothing is copied and the texture keeps its pixels,
            // whereas Unity reads from the screen in that case.
            if (from == null) return;
            int sx = (int)Math.Round(source.x), sy = (int)Math.Round(source.y);
            int w = (int)Math.Round(source.width), h = (int)Math.Round(source.height);
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int fx = sx + col, fy = sy + row, tx = destX + col, ty = destY + row;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    m_Pixels[ty * width + tx] = from.m_Pixels[fy * from.width + fx];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture activeTexture;

        [SerializeField] private int m_Depth;
        [SerializeField] private RenderTextureFormat m_Format;

        private RenderTexture() { }

        internal RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            m_Depth = depth;
            m_Format = format;
        }

        /// <summary>The render target that ReadPixels reads from; null is the screen.</summary>
        public static RenderTexture active
        {
            get => activeTexture;
            set => activeTexture = value;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) =>
            new RenderTexture(width, height, depthBuffer, format);

        /// <summary>Nothing is pooled in the stand-in.</summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
        internal static void ResetActive() => activeTexture = null;
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into <paramref name="dest"/>, scaled nearest-pixel when the sizes differ; a null dest is the screen (nothing happens).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    // Sampling here is nearest-pixel whatever the source's filterMode; Unity's
                    // Blit draws with the source's filter, so a Bilinear source blends
                    // neighbouring pixels when scaled.
                    dest.m_Pixels[y * dest.width + x] = source == null
                        ? new Color(0f, 0f, 0f, 0f)
                        : source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                }
            }
        }
    }
}
