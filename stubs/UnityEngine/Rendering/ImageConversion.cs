// Stand-in for the Unity engine (rendering half): ImageConversion — a real PNG decoder for 8-bit
// (grey, grey+alpha, RGB, RGBA, palette) non-interlaced images, JPEG size from the SOF header with
// neutral grey pixels (no JPEG decoder).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Replaces the texture's size, format and pixels with the decoded image. False on unreadable data.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 8) return false;
            int w, h;
            Color[] pixels;
            bool alpha;
            if (StartsWith(data, PngSignature))
            {
                if (!TryDecodePng(data, out w, out h, out pixels, out alpha)) return false;
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                if (!TryReadJpegSize(data, out w, out h)) return false;
                pixels = new Color[w * h];
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.5f, 0.5f, 0.5f, 1f);
                alpha = false;
            }
            else return false;
            tex.ReplacePixels(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, pixels, true);
            if (markNonReadable) tex.MakeNoLongerReadable();
            return true;
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++) if (data[i] != prefix[i]) return false;
            return true;
        }

        private static int ReadInt32BE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

        private static bool TryDecodePng(byte[] data, out int width, out int height, out Color[] pixels, out bool alpha)
        {
            width = height = 0; pixels = null; alpha = false;
            int pos = 8, bitDepth = 0, colorType = -1, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            bool ended = false;
            while (pos + 8 <= data.Length && !ended)
            {
                int length = ReadInt32BE(data, pos);
                if (length < 0 || pos + 12 + (long)length > data.Length) return false;
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                switch (type)
                {
                    case "IHDR":
                        if (length < 13) return false;
                        width = ReadInt32BE(data, body); height = ReadInt32BE(data, body + 4);
                        bitDepth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                        break;
                    case "PLTE": palette = new byte[length]; Array.Copy(data, body, palette, 0, length); break;
                    case "tRNS": paletteAlpha = new byte[length]; Array.Copy(data, body, paletteAlpha, 0, length); break;
                    case "IDAT": idat.Write(data, body, length); break;
                    case "IEND": ended = true; break;
                }
                pos = body + length + 4;
            }
            if (width <= 0 || height <= 0 || bitDepth != 8 || interlace != 0) return false;
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; if (palette == null) return false; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            int stride = width * channels;
            byte[] raw;
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                raw = new byte[(long)(stride + 1) * height];
                int read = 0;
                while (read < raw.Length)
                {
                    int n = z.Read(raw, read, raw.Length - read);
                    if (n <= 0) return false;
                    read += n;
                }
            }
            catch (InvalidDataException) { return false; }

            var current = new byte[stride];
            var previous = new byte[stride];
            pixels = new Color[width * height];
            // Only palette images take alpha from a tRNS chunk here, so a grey or RGB image that
            // has a tRNS chunk stays opaque, even though PNG lets that chunk mark one colour as
            // transparent.
            alpha = colorType == 4 || colorType == 6 || (colorType == 3 && paletteAlpha != null);
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * (stride + 1);
                byte filter = raw[rowStart];
                Array.Copy(raw, rowStart + 1, current, 0, stride);
                if (!Unfilter(filter, current, previous, channels)) return false;
                int ty = height - 1 - y; // PNG rows run top-down, texture rows bottom-up
                for (int x = 0; x < width; x++)
                {
                    int i = x * channels;
                    Color32 c;
                    switch (colorType)
                    {
                        case 0: c = new Color32(current[i], current[i], current[i], 255); break;
                        case 2: c = new Color32(current[i], current[i + 1], current[i + 2], 255); break;
                        case 3:
                        {
                            int p = current[i];
                            if (p * 3 + 2 >= palette.Length) return false;
                            byte a = paletteAlpha != null && p < paletteAlpha.Length ? paletteAlpha[p] : (byte)255;
                            c = new Color32(palette[p * 3], palette[p * 3 + 1], palette[p * 3 + 2], a);
                            break;
                        }
                        case 4: c = new Color32(current[i], current[i], current[i], current[i + 1]); break;
                        default: c = new Color32(current[i], current[i + 1], current[i + 2], current[i + 3]); break;
                    }
                    pixels[ty * width + x] = c;
                }
                var swap = previous; previous = current; current = swap;
            }
            return true;
        }

        private static bool Unfilter(byte filter, byte[] row, byte[] prior, int bpp)
        {
            switch (filter)
            {
                case 0: return true;
                case 1: for (int i = bpp; i < row.Length; i++) row[i] += row[i - bpp]; return true;
                case 2: for (int i = 0; i < row.Length; i++) row[i] += prior[i]; return true;
                case 3:
                    for (int i = 0; i < row.Length; i++)
                        row[i] += (byte)(((i >= bpp ? row[i - bpp] : 0) + prior[i]) >> 1);
                    return true;
                case 4:
                    for (int i = 0; i < row.Length; i++)
                    {
                        int a = i >= bpp ? row[i - bpp] : 0, b = prior[i], c = i >= bpp ? prior[i - bpp] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        row[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
                    }
                    return true;
                default: return false;
            }
        }

        /// <summary>Reads the frame size from the first SOFn marker.</summary>
        private static bool TryReadJpegSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            int pos = 2;
            while (pos + 4 <= data.Length)
            {
                if (data[pos] != 0xFF) return false;
                byte marker = data[pos + 1];
                if (marker == 0xFF) { pos++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { pos += 2; continue; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                int length = (data[pos + 2] << 8) | data[pos + 3];
                if (length < 2) return false;
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    if (pos + 9 > data.Length) return false;
                    height = (data[pos + 5] << 8) | data[pos + 6];
                    width = (data[pos + 7] << 8) | data[pos + 8];
                    return width > 0 && height > 0;
                }
                pos += 2 + length;
            }
            return false;
        }
    }
}
