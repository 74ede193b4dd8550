// Stand-in for Unity's textures, sprites and fonts (not Unity): Texture2D holds RGBA pixels and reads and writes real PNG files.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class Texture : Object
    {
        internal int pixelWidth;
        internal int pixelHeight;

        public int width => pixelWidth;
        public int height => pixelHeight;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        internal Color32[] pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored in this stub; Unity builds a mipmap chain when mipChain
        /// is true and treats the data as linear colour when linear is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Reinitialize(width, height, textureFormat);
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++)
                    {
                        white.pixels[i] = new Color32(255, 255, 255, 255);
                    }
                }

                return white;
            }
        }

        internal void Reinitialize(int width, int height, TextureFormat textureFormat)
        {
            pixelWidth = Math.Max(1, width);
            pixelHeight = Math.Max(1, height);
            format = textureFormat;
            pixels = new Color32[pixelWidth * pixelHeight];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < pixelWidth && y < pixelHeight)
            {
                Color32 c = color;
                pixels[y * pixelWidth + x] = format == TextureFormat.RGB24 ? new Color32(c.r, c.g, c.b, 255) : c;
            }
        }

        public Color GetPixel(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(x, 0, pixelWidth - 1) : ((x % pixelWidth) + pixelWidth) % pixelWidth;
            y = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(y, 0, pixelHeight - 1) : ((y % pixelHeight) + pixelHeight) % pixelHeight;
            return pixels[y * pixelWidth + x];
        }

        /// <summary>
        /// Empty here, because pixels live only in this object; Unity uploads the changed pixels to
        /// the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Nothing is rendered, so the pixels read from the active render target are blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, new Color(0f, 0f, 0f, 0f));
                }
            }
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        // Rows are written top first, so the texture's top row (highest y) starts the file.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            int w = tex.width;
            int h = tex.height;
            byte[] raw = new byte[h * (1 + w * channels)];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.pixels[y * w + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    if (alpha)
                    {
                        raw[o++] = c.a;
                    }
                }
            }

            MemoryStream compressed = new MemoryStream();
            using (ZLibStream z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                z.Write(raw, 0, raw.Length);
            }

            byte[] header = new byte[13];
            WriteUInt(header, 0, (uint)w);
            WriteUInt(header, 4, (uint)h);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);

            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // Decodes an 8-bit, non-interlaced PNG (grey, RGB, palette, grey+alpha or RGBA). On bad data the texture is left as it was.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data is accepted in this stub; Unity's LoadImage also reads JPG, which
            // gives false here. markNonReadable is ignored.
            try
            {
                return Decode(tex, data);
            }
            catch (Exception e) when (e is IOException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidDataException)
            {
                return false;
            }
        }

        private static bool Decode(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 8 || !new ReadOnlySpan<byte>(data, 0, 8).SequenceEqual(Signature))
            {
                return false;
            }

            int w = 0, h = 0, colorType = -1;
            byte[] palette = new byte[0];
            byte[] paletteAlpha = new byte[0];
            MemoryStream idat = new MemoryStream();
            int p = 8;
            while (true)
            {
                int length = (int)ReadUInt(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                if (length < 0 || Crc(data, p + 4, length + 4) != ReadUInt(data, p + 8 + length))
                {
                    return false;
                }

                int start = p + 8;
                if (type == "IHDR")
                {
                    w = (int)ReadUInt(data, start);
                    h = (int)ReadUInt(data, start + 4);
                    colorType = data[start + 9];
                    if (data[start + 8] != 8 || data[start + 12] != 0 || w <= 0 || h <= 0 || (colorType != 0 && colorType != 2 && colorType != 3 && colorType != 4 && colorType != 6))
                    {
                        return false;
                    }
                }
                else if (type == "PLTE")
                {
                    palette = data.AsSpan(start, length).ToArray();
                }
                else if (type == "tRNS")
                {
                    paletteAlpha = data.AsSpan(start, length).ToArray();
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, start, length);
                }
                else if (type == "IEND")
                {
                    break;
                }

                p = start + length + 4;
            }

            if (colorType < 0)
            {
                return false;
            }

            int bpp = colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : 1;
            int stride = w * bpp;
            byte[] raw = new byte[h * (stride + 1)];
            idat.Position = 0;
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0)
                {
                    read += n;
                }

                if (read < raw.Length)
                {
                    return false;
                }
            }

            byte[] rows = new byte[h * stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? rows[y * stride + i - bpp] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int c = i >= bpp && y > 0 ? rows[(y - 1) * stride + i - bpp] : 0;
                    int predictor = filter == 0 ? 0 : filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : -1;
                    if (predictor < 0)
                    {
                        return false;
                    }

                    rows[y * stride + i] = (byte)(raw[y * (stride + 1) + 1 + i] + predictor);
                }
            }

            Color32[] decoded = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int s = y * stride + x * bpp;
                    Color32 c;
                    if (colorType == 3)
                    {
                        int index = rows[s];
                        c = new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], index < paletteAlpha.Length ? paletteAlpha[index] : (byte)255);
                    }
                    else if (colorType < 2 || colorType == 4)
                    {
                        c = new Color32(rows[s], rows[s], rows[s], colorType == 4 ? rows[s + 1] : (byte)255);
                    }
                    else
                    {
                        c = new Color32(rows[s], rows[s + 1], rows[s + 2], colorType == 6 ? rows[s + 3] : (byte)255);
                    }

                    decoded[(h - 1 - y) * w + x] = c;
                }
            }

            bool hasAlpha = colorType == 4 || colorType == 6 || paletteAlpha.Length > 0;
            tex.Reinitialize(w, h, hasAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            tex.pixels = decoded;
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream stream, string type, byte[] body)
        {
            byte[] chunk = new byte[body.Length + 12];
            WriteUInt(chunk, 0, (uint)body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            Buffer.BlockCopy(body, 0, chunk, 8, body.Length);
            WriteUInt(chunk, body.Length + 8, Crc(chunk, 4, body.Length + 4));
            stream.Write(chunk, 0, chunk.Length);
        }

        private static uint Crc(byte[] buffer, int offset, int count)
        {
            if (crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }

                    table[n] = c;
                }

                crcTable = table;
            }

            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
            {
                crc = crcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }

            return crc ^ 0xFFFFFFFFu;
        }

        private static uint ReadUInt(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }

        private static void WriteUInt(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth and format are ignored here, Create only reports success and Release does nothing;
        /// Unity allocates and frees a GPU surface.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            pixelWidth = width;
            pixelHeight = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public bool Create()
        {
            return true;
        }

        public void Release()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// pivot and pixelsPerUnit are dropped in this stub, so the sprite keeps only its texture
        /// and rect; Unity stores both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Font : Object
    {
        /// <summary>
        /// Only the first name is kept and size is ignored in this stub; no OS font is loaded,
        /// unlike Unity.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font" };
        }
    }
}
