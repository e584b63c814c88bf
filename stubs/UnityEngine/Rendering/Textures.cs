// Stand-in for the Unity engine (rendering half): Texture, Texture2D, RenderTexture and Cubemap.
// Textures are pixel stores: what is written can be read back; nothing reaches a GPU.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        private TextureWrapMode _wrapU, _wrapV, _wrapW;

        protected Texture() { }

        internal int m_Width, m_Height;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        /// <summary>
        /// Subclasses that don't override these, Texture3D among them, report this fixed format, a
        /// readable state and one mip whatever they hold; in Unity these values follow the actual
        /// texture.
        /// </summary>
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
        public virtual bool isReadable => true;
        public virtual int mipmapCount => 1;

        public TextureWrapMode wrapMode { get => _wrapU; set { _wrapU = _wrapV = _wrapW = value; } }
        public TextureWrapMode wrapModeU { get => _wrapU; set => _wrapU = value; }
        public TextureWrapMode wrapModeV { get => _wrapV; set => _wrapV = value; }
        public TextureWrapMode wrapModeW { get => _wrapW; set => _wrapW = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        internal static int Wrap(int v, int size, TextureWrapMode mode)
        {
            if (size <= 0) return 0;
            switch (mode)
            {
                case TextureWrapMode.Repeat: v %= size; return v < 0 ? v + size : v;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    int m = v % period; if (m < 0) m += period;
                    return m < size ? m : period - 1 - m;
                }
                case TextureWrapMode.MirrorOnce: v = v < 0 ? -v - 1 : v; return Math.Min(v, size - 1);
                default: return Math.Clamp(v, 0, size - 1);
            }
        }

        internal static int MipCount(int w, int h)
        {
            int n = 1;
            while (w > 1 || h > 1) { w = Math.Max(1, w >> 1); h = Math.Max(1, h >> 1); n++; }
            return n;
        }
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels = Array.Empty<Color>();
        private byte[] _raw;
        private bool _readable = true;
        private int _mipCount = 1;

        /// <summary>For textures built by the asset-bundle stand-in: size set through width/height.</summary>
        private Texture2D() { format = TextureFormat.RGBA32; }

        /// <summary>Setting the size (asset-bundle stand-in) reallocates the pixel store.</summary>
        public override int width { get => m_Width; set { if (value != m_Width) { m_Width = value; Reallocate(); } } }
        public override int height { get => m_Height; set { if (value != m_Height) { m_Height = value; Reallocate(); } } }

        private void Reallocate()
        {
            _pixels = new Color[Math.Max(0, m_Width) * Math.Max(0, m_Height)];
            _raw = null;
        }

        internal override Object CloneShallow()
        {
            var copy = (Texture2D)base.CloneShallow();
            copy._pixels = (Color[])_pixels.Clone();
            copy._raw = (byte[])_raw?.Clone();
            return copy;
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D has out of range width / height");
            format = textureFormat;
            this.linear = linear;
            Allocate(width, height, mipCount);
        }

        public TextureFormat format { get; private set; }

        internal bool linear { get; private set; }

        public override bool isReadable => _readable;

        public override int mipmapCount => _mipCount;

        public override GraphicsFormat graphicsFormat => GraphicsFormatOf(format, linear);

        private void Allocate(int w, int h, int mipCount)
        {
            m_Width = w;
            m_Height = h;
            _mipCount = mipCount < 0 ? MipCount(w, h) : Math.Max(1, Math.Min(mipCount, MipCount(w, h)));
            _pixels = new Color[w * h];
            _raw = null;
        }

        private void CheckReadable()
        {
            if (!_readable)
                throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        private Color Quantize(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGBAHalf: case TextureFormat.RGBAFloat: case TextureFormat.RGHalf: case TextureFormat.RGFloat:
                case TextureFormat.RHalf: case TextureFormat.RFloat: case TextureFormat.BC6H:
                    return format == TextureFormat.RFloat || format == TextureFormat.RHalf ? new Color(c.r, 0f, 0f, 1f) : c;
                default:
                {
                    static float Q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
                    Color q = new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
                    if (format == TextureFormat.RGB24 || format == TextureFormat.RGB565 || format == TextureFormat.DXT1) q.a = 1f;
                    if (format == TextureFormat.Alpha8) q = new Color(1f, 1f, 1f, q.a);
                    if (format == TextureFormat.R8 || format == TextureFormat.R16) q = new Color(q.r, 0f, 0f, 1f);
                    return q;
                }
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return _pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = Quantize(color);
        }

        public Color[] GetPixels() => GetPixels(0);

        /// <summary>
        /// miplevel is ignored and the level 0 pixels are always returned; Unity returns the pixels
        /// of the requested mip level.
        /// </summary>
        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            return (Color[])_pixels.Clone();
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            // Any level other than 0 is dropped without error in this stub; Unity writes the given
            // mip level.
            if (miplevel != 0) return;
            SetPixels(0, 0, width, height, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    SetPixel(x + col, y + row, colors[row * blockWidth + col]);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded, so only makeNoLongerReadable has an
        /// effect; Unity uploads the pixels to the GPU and can rebuild the mip chain.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }

        /// <summary>Copies a rectangle of the active RenderTexture's pixels into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture active = RenderTexture.active;
            if (active == null)
                throw new InvalidOperationException("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame.");
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int row = 0; row < sh; row++)
                for (int col = 0; col < sw; col++)
                {
                    int rx = sx + col, ry = sy + row, tx = destX + col, ty = destY + row;
                    if (rx < 0 || ry < 0 || rx >= active.width || ry >= active.height) continue;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    _pixels[ty * width + tx] = Quantize(active.ReadPixel(rx, ry));
                }
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        /// <summary>Loads raw texel data for the texture's format (mip chain included). Uncompressed formats fill the
        /// pixel store; block-compressed data is kept as it is (no decoder: pixels stay neutral grey).</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            CheckReadable();
            long expected = RawSize(format, width, height, _mipCount);
            if (expected > 0 && data.Length < expected)
                throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            _raw = (byte[])data.Clone();
            int n = width * height;
            switch (format)
            {
                case TextureFormat.RGBA32:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
                    break;
                case TextureFormat.ARGB32:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color32(data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3], data[i * 4]);
                    break;
                case TextureFormat.BGRA32:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color32(data[i * 4 + 2], data[i * 4 + 1], data[i * 4], data[i * 4 + 3]);
                    break;
                case TextureFormat.RGB24:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color32(data[i * 3], data[i * 3 + 1], data[i * 3 + 2], 255);
                    break;
                case TextureFormat.R8:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color(data[i] / 255f, 0f, 0f, 1f);
                    break;
                case TextureFormat.Alpha8:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color(1f, 1f, 1f, data[i] / 255f);
                    break;
                case TextureFormat.RFloat:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color(BitConverter.ToSingle(data, i * 4), 0f, 0f, 1f);
                    break;
                case TextureFormat.RHalf:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color((float)BitConverter.ToHalf(data, i * 2), 0f, 0f, 1f);
                    break;
                case TextureFormat.RGBAFloat:
                    for (int i = 0; i < n; i++)
                        _pixels[i] = new Color(BitConverter.ToSingle(data, i * 16), BitConverter.ToSingle(data, i * 16 + 4),
                                               BitConverter.ToSingle(data, i * 16 + 8), BitConverter.ToSingle(data, i * 16 + 12));
                    break;
                case TextureFormat.RGBAHalf:
                    for (int i = 0; i < n; i++)
                        _pixels[i] = new Color((float)BitConverter.ToHalf(data, i * 8), (float)BitConverter.ToHalf(data, i * 8 + 2),
                                               (float)BitConverter.ToHalf(data, i * 8 + 4), (float)BitConverter.ToHalf(data, i * 8 + 6));
                    break;
                // Formats without a case here read back as neutral grey, the block-compressed ones
                // and also uncompressed ones such as RGB565, RGBA4444, RG16 or RGHalf; Unity
                // decodes such formats when pixels are read.
                default:
                    for (int i = 0; i < n; i++) _pixels[i] = new Color(0.5f, 0.5f, 0.5f, 1f);
                    break;
            }
        }

        /// <summary>Replaces size, format and pixels at once (image decoding).</summary>
        internal void ReplacePixels(int w, int h, TextureFormat textureFormat, Color[] pixels, bool keepMipChain)
        {
            format = textureFormat;
            Allocate(w, h, keepMipChain && _mipCount > 1 ? -1 : 1);
            for (int i = 0; i < pixels.Length && i < _pixels.Length; i++) _pixels[i] = Quantize(pixels[i]);
            _readable = true;
        }

        internal void MakeNoLongerReadable() => _readable = false;

        internal static long RawSize(TextureFormat format, int w, int h, int mips)
        {
            long total = 0;
            for (int m = 0; m < mips; m++)
            {
                int bw = (w + 3) / 4, bh = (h + 3) / 4;
                switch (format)
                {
                    case TextureFormat.DXT1: case TextureFormat.BC4: total += (long)bw * bh * 8; break;
                    case TextureFormat.DXT5: case TextureFormat.BC5: case TextureFormat.BC6H: case TextureFormat.BC7: total += (long)bw * bh * 16; break;
                    default:
                        int bpp = BytesPerPixel(format);
                        if (bpp <= 0) return -1;
                        total += (long)w * h * bpp; break;
                }
                w = Math.Max(1, w >> 1); h = Math.Max(1, h >> 1);
            }
            return total;
        }

        private static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: case TextureFormat.RGB565: case TextureFormat.R16: case TextureFormat.RHalf: case TextureFormat.RG16: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: case TextureFormat.RGHalf: case TextureFormat.RFloat: return 4;
                case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return -1;
            }
        }

        internal static bool IsLinear(GraphicsFormat format) => !format.ToString().Contains("SRGB");

        internal static GraphicsFormat GraphicsFormatOf(TextureFormat format, bool linear)
        {
            switch (format)
            {
                case TextureFormat.R8: return linear ? GraphicsFormat.R8_UNorm : GraphicsFormat.R8_SRGB;
                case TextureFormat.RGB24: return linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.DXT1: return linear ? GraphicsFormat.RGBA_DXT1_UNorm : GraphicsFormat.RGBA_DXT1_SRGB;
                case TextureFormat.DXT5: return linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB;
                case TextureFormat.BC7: return linear ? GraphicsFormat.RGBA_BC7_UNorm : GraphicsFormat.RGBA_BC7_SRGB;
                // Formats without a case fall back to an R8G8B8A8 format, so BGRA32 or RGHalf
                // report R8G8B8A8 here, where Unity reports their own B8G8R8A8 or R16G16 formats.
                default: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        private static RenderTexture _active;
        private Color[] _pixels;
        private bool _created;
        private bool _pooledInUse;

        /// <summary>For render textures built by the asset-bundle stand-in.</summary>
        private RenderTexture() { }

        internal override Object CloneShallow()
        {
            var copy = (RenderTexture)base.CloneShallow();
            copy._pixels = (Color[])_pixels?.Clone();
            copy._pooledInUse = false;
            return copy;
        }

        protected internal override void OnStandInDestroyed() => Release();

        /// <summary>Resizing drops the contents (the engine requires a release first).</summary>
        public override int width { get => m_Width; set { if (value != m_Width) { m_Width = value; _pixels = null; _created = false; } } }
        public override int height { get => m_Height; set { if (value != m_Height) { m_Height = value; _pixels = null; _created = false; } } }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            this.readWrite = readWrite;
        }

        public static RenderTexture active
        {
            get => _active != null && !_active._released ? _active : null;
            set { _active = value; value?.Create(); }
        }

        private bool _released;

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        internal RenderTextureReadWrite readWrite { get; private set; }

        public override GraphicsFormat graphicsFormat =>
            format == RenderTextureFormat.ARGBFloat ? GraphicsFormat.R32G32B32A32_SFloat
            : format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.DefaultHDR ? GraphicsFormat.R16G16B16A16_SFloat
            : format == RenderTextureFormat.RFloat ? GraphicsFormat.R32_SFloat
            : readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;

        public bool Create()
        {
            if (width <= 0 || height <= 0) return false;
            if (_pixels == null || _pixels.Length != width * height) _pixels = new Color[width * height];
            _created = true;
            _released = false;
            return true;
        }

        public bool IsCreated() => _created;

        public void Release()
        {
            _pixels = null;
            _created = false;
            _released = true;
            if (ReferenceEquals(_active, this)) _active = null;
        }

        public void DiscardContents() { if (_pixels != null) Array.Clear(_pixels, 0, _pixels.Length); }

        internal Color ReadPixel(int x, int y)
        {
            if (_pixels == null) Create();
            return _pixels[y * width + x];
        }

        internal void WritePixel(int x, int y, Color c)
        {
            if (_pixels == null) Create();
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c;
        }

        internal void Fill(Color c)
        {
            if (_pixels == null) Create();
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = c;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            lock (Pool)
            {
                foreach (var rt in Pool)
                    if (!rt._pooledInUse && rt.width == width && rt.height == height && rt.depth == depthBuffer && rt.format == format && rt.readWrite == readWrite)
                    {
                        rt._pooledInUse = true;
                        rt.Create();
                        rt.DiscardContents();
                        return rt;
                    }
                // The pool only grows and its textures are never freed; Unity releases temporaries
                // that stay unused for a few frames.
                var created = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + (Pool.Count + 1) };
                created._pooledInUse = true;
                created.Create();
                Pool.Add(created);
                return created;
            }
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            lock (Pool) temp._pooledInUse = false;
            if (ReferenceEquals(_active, temp)) _active = null;
        }
    }

    public sealed partial class Cubemap : Texture
    {
        private Color[][] _faces = new Color[6][];
        private readonly bool _linear;

        /// <summary>For cubemaps built by the asset-bundle stand-in: size set through width.</summary>
        private Cubemap() { format = TextureFormat.RGBA32; dimension = TextureDimension.Cube; mipCount = 1; }

        internal override Object CloneShallow()
        {
            var copy = (Cubemap)base.CloneShallow();
            copy._faces = new Color[6][];
            for (int f = 0; f < 6; f++) copy._faces[f] = (Color[])_faces[f]?.Clone();
            return copy;
        }

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = m_Height = width;
            format = textureFormat;
            dimension = TextureDimension.Cube;
            mipCount = mipChain ? MipCount(width, width) : 1;
            for (int f = 0; f < 6; f++) _faces[f] = new Color[width * width];
        }

        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, TextureFormat.RGBA32, (flags & TextureCreationFlags.MipChain) != 0)
        {
            // format stays RGBA32 whatever graphics format is passed; in Unity the cubemap's
            // format follows the graphics format it was created with.
            _graphicsFormat = format;
            _linear = Texture2D.IsLinear(format);
        }

        private readonly GraphicsFormat? _graphicsFormat;
        private readonly int mipCount;

        public TextureFormat format { get; }
        public override int mipmapCount => mipCount;
        public override GraphicsFormat graphicsFormat => _graphicsFormat ?? Texture2D.GraphicsFormatOf(format, _linear);

        private Color[] Face(CubemapFace face)
        {
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Invalid cubemap face", nameof(face));
            if (_faces[(int)face] == null || _faces[(int)face].Length != width * width) _faces[(int)face] = new Color[width * width];
            return _faces[(int)face];
        }

        public void SetPixels(Color[] colors, CubemapFace face) => SetPixels(colors, face, 0);

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            // Mip levels other than 0 are dropped without error in this stub; Unity writes the
            // requested level.
            if (miplevel != 0) return;
            Color[] target = Face(face);
            if (colors.Length < target.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, target, target.Length);
        }

        /// <summary>
        /// All three Apply overloads do nothing, so makeNoLongerReadable has no effect; Unity
        /// uploads the faces and can mark the cubemap unreadable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { None = 0, Tex2D = 2, Tex3D = 3, Cube = 4 }
}

namespace UnityEngine.Experimental.Rendering
{
    public static partial class GraphicsFormatUtility
    {
        /// <summary>
        /// Only names starting with RGBA_ count as compressed, so formats such as R_BC4_UNorm,
        /// RG_BC5_UNorm, RGB_BC6H_UFloat or RGB_ETC_UNorm give false here, while Unity gives true
        /// for them.
        /// </summary>
        public static bool IsCompressedFormat(GraphicsFormat format) => format.ToString().StartsWith("RGBA_", StringComparison.Ordinal);
    }
}

namespace UnityEngine
{
    /// <summary>A volume texture: size and format as data (the dust volumes come from bundles).</summary>
    public sealed partial class Texture3D : Texture
    {
        /// <summary>For volumes built by the asset-bundle stand-in.</summary>
        private Texture3D() { format = TextureFormat.RGBA32; dimension = TextureDimension.Tex3D; }

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0 || depth <= 0) throw new ArgumentException("Texture3D has out of range width / height / depth");
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
            dimension = TextureDimension.Tex3D;
        }

        public int depth { get; private set; }
        public TextureFormat format { get; private set; }
    }
}
