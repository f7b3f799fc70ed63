// Stand-in for the Unity engine: Texture and Texture2D (pixels in memory, PNG size from the header).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        [SerializeField] internal int m_Width;
        [SerializeField] internal int m_Height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        public virtual int width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public virtual int height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }
    }

    /// <summary>
    /// A texture whose pixels live in memory, bottom row first. Pixels stay unallocated while all clear,
    /// so big blank atlases cost nothing.
    /// </summary>
    public class Texture2D : Texture
    {
        [SerializeField] internal Color[] m_Pixels;
        public TextureFormat format;
        [SerializeField] bool m_MipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_MipChain = mipChain;
        }

        public int mipmapCount
        {
            get { return m_MipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_Width, m_Height)), 2)) : 1; }
        }

        /// <summary>A block of pixels, y counted from the bottom edge.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + " + " + blockWidth + " > " + m_Width
                    + " or " + y + " + " + blockHeight + " > " + m_Height + ")");
            }
            var block = new Color[blockWidth * blockHeight];
            if (m_Pixels == null) return block;
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(m_Pixels, (y + row) * m_Width + x, block, row * blockWidth, blockWidth);
            }
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, m_Width, m_Height, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            if (m_Pixels == null && AllClear(colors)) return;
            Alloc();
            for (int row = 0; row < blockHeight; row++)
            {
                int ty = y + row;
                if (ty < 0 || ty >= m_Height) continue;
                for (int col = 0; col < blockWidth; col++)
                {
                    int tx = x + col;
                    if (tx < 0 || tx >= m_Width) continue;
                    m_Pixels[ty * m_Width + tx] = colors[row * blockWidth + col];
                }
            }
        }

        static bool AllClear(Color[] colors)
        {
            foreach (Color c in colors)
            {
                if (c.r != 0f || c.g != 0f || c.b != 0f || c.a != 0f) return false;
            }
            return true;
        }

        void Alloc()
        {
            if (m_Pixels == null) m_Pixels = new Color[m_Width * m_Height];
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>New size; the pixels are cleared, as Unity's Resize leaves them undefined.</summary>
        public bool Resize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = null;
            return true;
        }

        /// <summary>
        /// Packs the textures into this one (resized to a power-of-two atlas, at most maximumAtlasSize a side)
        /// and returns each one's rectangle in 0..1 UV. Rows of textures, tallest first.
        /// </summary>
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
        {
            if (textures == null) return null;
            var order = new List<int>();
            for (int i = 0; i < textures.Length; i++) order.Add(i);
            order.Sort((a, b) =>
            {
                int ha = textures[a] != null ? textures[a].height : 0, hb = textures[b] != null ? textures[b].height : 0;
                return ha != hb ? hb.CompareTo(ha) : a.CompareTo(b);
            });

            var places = new (int x, int y)[textures.Length];
            int side = 1, usedW = 0, usedH = 0;
            for (;;)
            {
                if (TryShelf(textures, order, padding, side, places, out usedW, out usedH) || side >= maximumAtlasSize) break;
                side *= 2;
            }
            if (side > maximumAtlasSize) side = maximumAtlasSize;
            int atlasW = Math.Min(side, Mathf.NextPowerOfTwo(Math.Max(1, usedW)));
            int atlasH = Math.Min(side, Mathf.NextPowerOfTwo(Math.Max(1, usedH)));
            // too big for the limit: Unity scales the textures down; the rectangles shrink the same way
            float sx = usedW > atlasW ? (float)atlasW / usedW : 1f;
            float sy = usedH > atlasH ? (float)atlasH / usedH : 1f;

            Resize(atlasW, atlasH);
            var rects = new Rect[textures.Length];
            for (int i = 0; i < textures.Length; i++)
            {
                Texture2D t = textures[i];
                if (t == null) continue;
                if (sx == 1f && sy == 1f && t.m_Pixels != null)
                {
                    SetPixels(places[i].x, places[i].y, t.width, t.height, t.m_Pixels);
                }
                rects[i] = new Rect(places[i].x * sx / atlasW, places[i].y * sy / atlasH, t.width * sx / atlasW, t.height * sy / atlasH);
            }
            return rects;
        }

        /// <summary>Places the textures in rows within a square of this side; false when they do not fit.</summary>
        static bool TryShelf(Texture2D[] textures, List<int> order, int padding, int side, (int x, int y)[] places,
            out int usedW, out int usedH)
        {
            int x = 0, y = 0, rowH = 0;
            usedW = usedH = 0;
            bool fits = true;
            foreach (int i in order)
            {
                Texture2D t = textures[i];
                if (t == null) continue;
                if (x > 0 && x + t.width > side)
                {
                    x = 0;
                    y += rowH + padding;
                    rowH = 0;
                }
                places[i] = (x, y);
                usedW = Math.Max(usedW, x + t.width);
                usedH = Math.Max(usedH, y + t.height);
                if (x + t.width > side || y + t.height > side) fits = false;
                x += t.width + padding;
                rowH = Math.Max(rowH, t.height);
            }
            return fits;
        }
    }

    /// <summary>PNG in and out of a Texture2D.</summary>
    public static class ImageConversion
    {
        /// <summary>Sizes the texture from the PNG's header; the pixels are left clear (there is no decoder).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (!Png.TryReadSize(data, out int w, out int h)) return false;
            tex.Resize(w, h);
            return true;
        }
    }
}
