// Stand-in for the Unity engine: the PNG reading and writing behind Texture2D and screenshots.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>Minimal PNG: the size from the IHDR header; writing 8-bit RGBA with zlib.</summary>
    internal static class Png
    {
        static readonly byte[] s_signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Width and height from the IHDR chunk; false when the bytes are not a PNG.</summary>
        public static bool TryReadSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            // Only the signature and the width and height in the IHDR chunk are read here, and no
            // byte past the twenty-fourth is checked; Unity's image loading decodes the whole PNG,
            // pixel data included.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != s_signature[i]) return false;
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = BigEndian(data, 16);
            height = BigEndian(data, 20);
            return width > 0 && height > 0;
        }

        static int BigEndian(byte[] d, int at)
        {
            return (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
        }

        /// <summary>Pixels are Unity's order: bottom row first.</summary>
        public static byte[] Encode(int width, int height, Color[] pixels)
        {
            var raw = new byte[(width * 4 + 1) * height];
            int k = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[k++] = 0;   // filter: none
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels != null && row * width + x < pixels.Length ? pixels[row * width + x] : default(Color);
                    raw[k++] = Byte(c.r);
                    raw[k++] = Byte(c.g);
                    raw[k++] = Byte(c.b);
                    raw[k++] = Byte(c.a);
                }
            }
            byte[] packed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                packed = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(s_signature, 0, 8);
                var ihdr = new byte[13];
                Put(ihdr, 0, width);
                Put(ihdr, 4, height);
                ihdr[8] = 8;    // bit depth
                ihdr[9] = 6;    // colour type RGBA
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", packed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static byte Byte(float f)
        {
            return (byte)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);
        }

        static void Put(byte[] d, int at, int v)
        {
            d[at] = (byte)(v >> 24);
            d[at + 1] = (byte)(v >> 16);
            d[at + 2] = (byte)(v >> 8);
            d[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Put(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            Put(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        static uint[] s_table;

        static uint Crc(byte[] d, int at, int count, uint crc)
        {
            if (s_table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_table = t;
            }
            for (int i = at; i < at + count; i++) crc = s_table[(crc ^ d[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
