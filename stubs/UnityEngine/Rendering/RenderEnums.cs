// Stand-in for the Unity engine (rendering half): the rendering enums the plugin and the game stand-in name.
// Values follow the engine's own numbering so casts and stored settings keep their meaning.
using System;

namespace UnityEngine
{
    /// <summary>
    /// These enums declare only some of the engine's members. A member not listed cannot be named
    /// at all, while the listed ones keep the engine's numbers.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, RG16 = 62, R8 = 63
    }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum FilterMode { Bilinear = 1, Trilinear = 2 }

    public enum RenderTextureFormat
    {
        Depth = 1, ARGBHalf = 2, Default = 7,
        DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RFloat = 14, RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public enum CubemapFace { PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public enum LightShadows { None = 0, Soft = 2 }

    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public enum LightmapBakeType { Realtime = 4 }

    public enum FogMode { Exponential = 2, ExponentialSquared = 3 }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3 }

    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }


    public enum ColorSpace { Linear = 1 }

    public enum SkinQuality { Auto = 0, Bone4 = 4 }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    [Flags]
    public enum CameraType { Game = 1 }

    public enum LODFadeMode { None = 0 }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3, Custom = 4 }

    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting
    }

    public enum LightEvent { BeforeShadowMap = 0, AfterShadowMap }

    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, RenderTexture = -2, BindableTexture = -1, None = 0
    }

    public enum CompareFunction { Disabled = 0, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public enum BlendMode
    {
        Zero = 0, One
    }

    public enum CullMode { Off = 0 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Metal = 16 }

    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_SRGB = 1, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4, R8_UNorm = 5, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R16G16B16A16_SFloat = 48, R32_SFloat = 49, R32G32B32A32_SFloat = 52,
        RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101,
        RGBA_BC7_SRGB = 106, RGBA_BC7_UNorm = 107
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
}
