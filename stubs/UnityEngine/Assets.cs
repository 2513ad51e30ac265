// Stand-in for part of UnityEngine (textures, sprites, fonts, Animator, Canvas, force fields), written for this project.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1, Trilinear }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Pixels are kept once set.
    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored here, unlike Unity, which creates the
        /// texture with that format and builds mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int w, int h) { m_width = w; m_height = h; m_pixels = null; }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_width) + m_width) % m_width; y = ((y % m_height) + m_height) % m_height; }
            else { x = Math.Clamp(x, 0, m_width - 1); y = Math.Clamp(y, 0, m_height - 1); }
            return y * m_width + x;
        }
        public void SetPixel(int x, int y, Color color)
        {
            if (m_width <= 0 || m_height <= 0) return;
            m_pixels ??= new Color[m_width * m_height];
            m_pixels[Index(x, y)] = color;
        }
        /// <summary>
        /// Apply does nothing here, unlike Unity, which uploads the pixels that were set to the
        /// GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads the size from the PNG header (the IHDR chunk); the pixels are not decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }

        static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        /// <summary>
        /// The texture, rect and pivot are ignored here, so the sprite holds none of them, unlike
        /// Unity, whose sprite keeps its texture, rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public sealed class Font : Object { }

    public class Animator : Component
    {
        public float speed { get; set; } = 1f;
    }

    public enum ParticleSystemForceFieldShape { Sphere }

    public class ParticleSystemForceField : Component
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public float gravity { get; set; }
        public float directionX { get; set; }
        public float directionY { get; set; }
        public float directionZ { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}
