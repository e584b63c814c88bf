// Stand-in for the Unity engine (rendering half): RenderSettings (the scene's fog, ambient and
// reflection settings as real static state), ReflectionProbe and SphericalHarmonicsL2.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class RenderSettings : Object
    {
        private RenderSettings() { }

        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;

        /// <summary>The flat ambient colour: the same value as ambientSkyColor, as in the engine.</summary>
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }

        public static Material skybox { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
    }

    public sealed partial class ReflectionProbe : Behaviour
    {
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Third-order spherical harmonics: 3 colour channels x 9 coefficients, stored by value.</summary>
    public partial struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        [System.Runtime.CompilerServices.InlineArray(27)]
        private partial struct Coefficients { private float _element; }

        private Coefficients _c;

        public float this[int rgb, int coefficient]
        {
            get { Check(rgb, coefficient); return _c[rgb * 9 + coefficient]; }
            set { Check(rgb, coefficient); _c[rgb * 9 + coefficient] = value; }
        }

        private static void Check(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2) throw new IndexOutOfRangeException("Invalid rgb index (must be 0..2)");
            if (coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("Invalid coefficient index (must be 0..8)");
        }

        public void Clear() => _c = default;

        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++) if (_c[i] != other._c[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 other && Equals(other);

        public override int GetHashCode()
        {
            var h = new HashCode();
            for (int i = 0; i < 27; i++) h.Add(_c[i]);
            return h.ToHashCode();
        }
    }
}

namespace UnityEngine
{
    /// <summary>Realtime global illumination: no renderer, so environment updates have nothing to refresh.</summary>
    public static partial class DynamicGI
    {
        /// <summary>
        /// Empty in this stub, unlike Unity, where this call schedules an update of the ambient
        /// probe and the default reflection from the current RenderSettings; here those settings
        /// are only kept as static values.
        /// </summary>
        public static void UpdateEnvironment() { }
    }
}
