// Stand-in for the Unity engine (rendering half): Graphics, GL, QualitySettings and SystemInfo.
// There is no GPU: Blit and CopyTexture copy texels between the stand-in pixel stores (shaders are
// not run), draw calls record nothing, GL immediate mode only keeps its state.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Texture
    {
        /// <summary>Level-0 texels of one element (cube face / slice), bottom row first; null when the texture keeps none.</summary>
        internal virtual Color[] Texels(int element) => null;

        /// <summary>Bytes per texel, for CopyTexture's format-compatibility check; 0 = block-compressed.</summary>
        internal virtual int TexelBytes => 4;

        internal virtual int ElementCount => 1;

        /// <summary>The texels of a mip level, box-filtered from level 0.</summary>
        internal Color[] MipTexels(int element, int mip, out int w, out int h)
        {
            Color[] level = Texels(element);
            w = width; h = height;
            if (level == null) return null;
            for (int m = 0; m < mip; m++)
            {
                int nw = Math.Max(1, w >> 1), nh = Math.Max(1, h >> 1);
                var next = new Color[nw * nh];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                    {
                        float r = 0, g = 0, b = 0, a = 0; int n = 0;
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++)
                            {
                                int sx = Math.Min(w - 1, x * 2 + dx), sy = Math.Min(h - 1, y * 2 + dy);
                                Color c = level[sy * w + sx];
                                r += c.r; g += c.g; b += c.b; a += c.a; n++;
                            }
                        next[y * nw + x] = new Color(r / n, g / n, b / n, a / n);
                    }
                level = next; w = nw; h = nh;
            }
            return level;
        }
    }

    public partial class Texture2D
    {
        internal override Color[] Texels(int element) => _pixels;
        internal override int TexelBytes => RawSize(format, 1, 1, 1) is long n && n > 0 && !IsBlock(format) ? (int)n : 0;
        private static bool IsBlock(TextureFormat f) => f == TextureFormat.DXT1 || f == TextureFormat.DXT5 || f == TextureFormat.BC4 || f == TextureFormat.BC5 || f == TextureFormat.BC6H || f == TextureFormat.BC7;
    }

    public partial class Cubemap
    {
        internal override Color[] Texels(int element) => element >= 0 && element < 6 ? Face((CubemapFace)element) : null;
        internal override int ElementCount => 6;
        internal override int TexelBytes => format == TextureFormat.RGBAHalf ? 8 : format == TextureFormat.RGBAFloat ? 16 : 4;
    }

    public partial class RenderTexture
    {
        internal override Color[] Texels(int element)
        {
            if (_pixels == null) Create();
            return _pixels;
        }

        internal override int TexelBytes =>
            format == RenderTextureFormat.ARGBFloat ? 16
            : format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.DefaultHDR || format == RenderTextureFormat.ARGB64 || format == RenderTextureFormat.RGFloat ? 8
            : format == RenderTextureFormat.R8 ? 1
            : format == RenderTextureFormat.RHalf ? 2 : 4;
    }

    public static partial class Graphics
    {
        /// <summary>Copies source into dest (nearest sampling when sizes differ) and makes dest the active target.
        /// No shader runs.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            dest.Create();
            Color[] from = source?.Texels(0);
            if (from != null)
                for (int y = 0; y < dest.height; y++)
                    for (int x = 0; x < dest.width; x++)
                    {
                        int sx = (int)((x + 0.5f) * source.width / dest.width), sy = (int)((y + 0.5f) * source.height / dest.height);
                        dest.WritePixel(x, y, from[Math.Min(source.height - 1, sy) * source.width + Math.Min(source.width - 1, sx)]);
                    }
            RenderTexture.active = dest;
        }

        /// <summary>As Blit(source, dest): the material's shader is not run, so its pass is a plain copy.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);

        /// <summary>Makes rt the active target. A stand-in render texture keeps one level-0 image and no
        /// faces, so every mip and face binds that image.</summary>
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face) => RenderTexture.active = rt;

        /// <summary>Raw texel copy of one element/mip; sizes must match and the texel sizes be compatible.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (dst == null) throw new ArgumentNullException(nameof(dst));
            if (srcElement < 0 || srcElement >= src.ElementCount || dstElement < 0 || dstElement >= dst.ElementCount)
                throw new ArgumentException("Graphics.CopyTexture called with invalid element index");
            if (srcMip < 0 || srcMip >= Math.Max(1, src.mipmapCount) || dstMip < 0 || dstMip >= Math.Max(1, dst.mipmapCount))
                throw new ArgumentException("Graphics.CopyTexture called with invalid mip level");
            if (src.TexelBytes != dst.TexelBytes)
                throw new ArgumentException("Graphics.CopyTexture called with incompatible formats (src=" + src.graphicsFormat + ", dst=" + dst.graphicsFormat + ")");
            Color[] from = src.MipTexels(srcElement, srcMip, out int sw, out int sh);
            Color[] to = dst.Texels(dstElement);
            dst.MipTexels(dstElement, dstMip, out int dw, out int dh);
            if (sw != dw || sh != dh)
                throw new ArgumentException($"Graphics.CopyTexture called with mismatching texture sizes ({sw}x{sh} vs {dw}x{dh})");
            if (from == null || to == null) return;
            if (dstMip == 0) Array.Copy(from, to, Math.Min(from.Length, to.Length));
        }
    }

    public static partial class GL
    {
        public const int QUADS = 7;

        private static int _depth;
        private static int _mode = -1;

        public static bool sRGBWrite { get; set; }

        public static void PushMatrix() => _depth++;

        public static void PopMatrix()
        {
            if (_depth == 0) throw new InvalidOperationException("Matrix stack empty");
            _depth--;
        }

        public static void LoadOrtho() { }

        public static void Begin(int mode)
        {
            if (_mode != -1) throw new InvalidOperationException("GL.Begin called inside another GL.Begin");
            _mode = mode;
        }

        public static void End() => _mode = -1;

        public static void Color(UnityEngine.Color c) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool clearDepth, bool clearColor, UnityEngine.Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);

        public static void Clear(bool clearDepth, bool clearColor, UnityEngine.Color backgroundColor, float depth)
        {
            if (clearColor) RenderTexture.active?.Fill(backgroundColor);
        }
    }

    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static float shadowDistance { get; set; } = 150f;
    }

    public static partial class SystemInfo
    {
        /// <summary>The device the game client runs on (Direct3D 11); the stand-in draws nothing on it.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
    }

    public static partial class Graphics
    {
        /// <summary>No renderer: the draw is not recorded.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
    }
}
