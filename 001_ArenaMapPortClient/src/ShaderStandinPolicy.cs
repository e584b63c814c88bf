using System;
using System.Collections.Generic;
using System.Linq;

namespace ArenaMapPort.Client;

/// <summary>
/// The replacement decision for a stand-in material's original shader: a per-map allowlist selects which
/// original names may be substituted, AirPit/Bowl targets override the shared fallback table, and anything
/// without a candidate stays a known gap.
/// </summary>
internal static class ShaderStandinPolicy
{
    internal const string FogSheetShader = "Custom/Billboard_FogSheet_Simple";
    internal const string ClothShader = "Cloth/ClothShader";
    internal const string ClothBackfaceShader = "Cloth/ClothShader_backface";
    internal const string RockShader = "ANGRYMESH/PBR Rocks/PBR BlendTopDetail (Legacy)";
    internal const string TwoSidedClothShader = "Legacy Shaders/Transparent/Cutout/Bumped Diffuse 2 side";
    internal const string TwoSidedReflectiveShader = "p0/Reflective/Bumped Specular_TwoSided";
    /// <summary>
    /// These defaults are for the switches; the bindings themselves happen elsewhere.
    /// </summary>
    internal const bool AirPitStandinsDefault = true;
    internal const bool BowlStandinsDefault = true;
    internal const FogSheetMode FogSheetModeDefault = FogSheetMode.StandIn;
    internal const float FogSheetOpacityDefault = 1f;
    internal const float FogSheetOpacityMin = 0f;
    internal const float FogSheetOpacityMax = 4f;
    // Material.renderQueue -1 resolves to the shader's own default queue.
    internal const int GeometryQueue = 2000;
    internal const int FogTextureSize = 64;
    /// <summary>
    /// Example: colour alpha 0.3, intensity 1 and user opacity 1 give a peak alpha of 0.6.
    /// </summary>
    internal const float FogPeakGain = 2f;

    internal static IReadOnlyDictionary<string, string> FallbackTable => Table;

    private static bool IsBay5(string mapKey) => mapKey == ArenaMapPort.Shared.ArenaMapRegistry.Bay5.Key;
    private static bool IsAirPit(string mapKey) => mapKey == ArenaMapPort.Shared.ArenaMapRegistry.AirPit.Key;
    private static bool IsBowl(string mapKey) => mapKey == ArenaMapPort.Shared.ArenaMapRegistry.Bowl.Key;

    /// <summary>
    /// Per-map fallback allowlist, taken from the map's catalog entry; empty for unknown maps.
    /// </summary>
    internal static string[] AllowedNames(string mapKey)
    {
        // A null or empty key, or a key missing from the catalog, yields an empty allowlist. The
        // first catalog match wins.
        if (!string.IsNullOrEmpty(mapKey))
            foreach (var map in ArenaMapPort.Shared.ArenaMapRegistry.Catalog)
                if (map.Key == mapKey) return map.ShaderFallbackNames;
        return Array.Empty<string>();
    }

    internal static bool UsesFallbackTable(string mapKey) => AllowedNames(mapKey).Length > 0;

    /// <summary>
    /// Each map reads only its own switch. Any other map always gets false.
    /// </summary>
    internal static bool FallbacksActive(string mapKey, bool bay5LegacySwitch, bool airPitSwitch, bool bowlSwitch)
        => IsBay5(mapKey) ? bay5LegacySwitch : IsAirPit(mapKey) ? airPitSwitch : IsBowl(mapKey) && bowlSwitch;

    internal static bool TryGetFallback(string mapKey, string originalName, out string fallbackName)
    {
        // Set to empty on every false return.
        fallbackName = string.Empty;
        // The allowlist gates first, so a table entry does nothing unless the map lists that name.
        if (string.IsNullOrEmpty(originalName) || Array.IndexOf(AllowedNames(mapKey), originalName) < 0) return false;
        // Precedence is AirPit targets, then Bowl targets, then the shared table. Example:
        // "Cloth/ClothShader_backface" becomes TwoSidedClothShader on AirPit and "p0/Cutout/Bumped
        // Diffuse" elsewhere.
        if (!((IsAirPit(mapKey) && AirPitTargets.TryGetValue(originalName, out var target))
            || (IsBowl(mapKey) && BowlTargets.TryGetValue(originalName, out target))
            || Table.TryGetValue(originalName, out target))) return false;
        fallbackName = target;
        return true;
    }

    internal static bool UsesExtendedStandins(string mapKey) => IsAirPit(mapKey);
    internal static bool HidesFogSheets(string mapKey, FogSheetMode mode)
        => IsAirPit(mapKey) && mode == FogSheetMode.Hidden;

    internal static bool IsFogSheetShaderName(string shaderName, string standinPrefix)
        => !string.IsNullOrEmpty(shaderName)
           && (shaderName == FogSheetShader || shaderName == standinPrefix + FogSheetShader);

    /// <summary>
    /// On AirPit a recorded Geometry queue (2000) defers to the shader's default when that differs; every
    /// other recorded value is kept.
    /// </summary>
    internal static int EffectiveRenderQueue(string mapKey, int recordedQueue, int shaderDefaultQueue)
        => IsAirPit(mapKey) && recordedQueue == GeometryQueue && shaderDefaultQueue != GeometryQueue
            ? -1 : recordedQueue;

    /// <summary>
    /// Texture remaps and float overrides for a stand-in's original shader; only maps using extended
    /// stand-ins get any.
    /// </summary>
    internal static StandinFix FixFor(string mapKey, string originalName)
    {
        if (!UsesExtendedStandins(mapKey)) return StandinFix.None;
        switch (originalName)
        {
            case RockShader: return RockFix;
            case ClothShader:
            case ClothBackfaceShader: return ClothFix;
            default: return StandinFix.None;
        }
    }

    /// <summary>
    /// Peak alpha of the fog-sheet stand-in: colour alpha x opacity x gain x user opacity, clamped to 0..1;
    /// NaN yields transparent.
    /// </summary>
    internal static float FogSheetPeakAlpha(float colorAlpha, float opacityIntensity, float userOpacity)
    {
        float alpha = colorAlpha * opacityIntensity * FogPeakGain * userOpacity;
        // A negative product also yields transparent. Example: 0.4 × 1 × 2 × 1.5 = 1.2, which
        // clamps to 1.
        if (float.IsNaN(alpha) || alpha < 0f) return 0f;
        return alpha > 1f ? 1f : alpha;
    }

    /// <summary>Feathered unit-circle weight: 1 at the center, reaching 0 exactly on the rim.</summary>
    internal static float FogFalloff(float nx, float ny)
    {
        float d2 = nx * nx + ny * ny;
        // Squared falloff. d2 = 0.5 gives 0.25.
        return d2 >= 1f ? 0f : (1f - d2) * (1f - d2);
    }

    /// <summary>
    /// RGBA8 (R,G,B,A order, row-major) radial texture: the given rgb on every texel,
    /// alpha = peakAlpha * falloff.
    /// </summary>
    internal static byte[] BuildFogSheetPixels(int size, float r, float g, float b, float peakAlpha)
    {
        var pixels = new byte[size * size * 4];
        byte rr = ToByte(r), gg = ToByte(g), bb = ToByte(b);
        for (int y = 0; y < size; y++)
        {
            // Maps texel centres into -1..1. With size 64, texel 0 maps to -0.984375. Corner
            // texels fall outside the unit circle and get alpha 0.
            float ny = (y + 0.5f) / size * 2f - 1f;
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f) / size * 2f - 1f;
                // Four bytes per texel, rows laid out one after another.
                int i = (y * size + x) * 4;
                pixels[i] = rr;
                pixels[i + 1] = gg;
                pixels[i + 2] = bb;
                pixels[i + 3] = ToByte(peakAlpha * FogFalloff(nx, ny));
            }
        }
        return pixels;
    }

    /// <summary>
    /// Clamps to 0..255. Math.Round rounds halves to even, so 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static byte ToByte(float v) => float.IsNaN(v) || v <= 0f
        ? (byte)0 : v >= 1f ? (byte)255 : (byte)Math.Round(v * 255f);

    /// <summary>
    /// AirPit with its switch off and an allowlisted source name: stays a gap; the unresolved summary
    /// counts it.
    /// </summary>
    internal static bool IsKnownGap(string mapKey, string originalName, bool airPitSwitchOn)
        => IsAirPit(mapKey) && !airPitSwitchOn && !string.IsNullOrEmpty(originalName)
           && Array.IndexOf(AllowedNames(mapKey), originalName) >= 0;

    internal static string FormatUnresolvedSummary(string mapKey, IEnumerable<string> names)
    {
        // Duplicates and input order do not affect the summary, which is sorted ordinally.
        var distinct = System.Linq.Enumerable.Distinct(names).OrderBy(n => n, StringComparer.Ordinal).ToList();
        return $"{mapKey}: {distinct.Count} shader name(s) without an SPT shader keep the flat stand-in: {string.Join(", ", distinct)}";
    }

    /// <summary>
    /// Shared by every map, but reached only through a map's allowlist.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new()
    {
        ["Custom/WorldTriplanarFresnelPro"] = "p0/Reflective/Bumped Specular SMap",
        ["ANGRYMESH/PBR Rocks/PBR BlendTopDetail (Legacy)"] = "MK4/Rock",
        ["Cloth/ClothShader"] = "p0/Cutout/Bumped Diffuse",
        ["Cloth/ClothShader_backface"] = "p0/Cutout/Bumped Diffuse",
        ["Custom/Billboard_FogSheet_Simple"] = "Unlit/Transparent Colored",
        ["p0/Reflective/Bumped Specular SMap Baked"] = "p0/Reflective/Bumped Specular SMap",
    };

    /// <summary>AirPit-only targets, taking precedence over the shared table.</summary>
    private static readonly Dictionary<string, string> AirPitTargets = new()
    {
        ["Cloth/ClothShader_backface"] = TwoSidedClothShader,
    };

    /// <summary>Bowl-only targets, taking precedence over the shared table.</summary>
    private static readonly Dictionary<string, string> BowlTargets = new()
    {
        [TwoSidedReflectiveShader] = TwoSidedClothShader,
    };

    /// <summary>
    /// One material repair: a texture moved from a source property to the substitute's property.
    /// </summary>
    internal readonly struct TextureRemap
    {
        internal readonly string From, To;
        internal TextureRemap(string from, string to) { From = from; To = to; }
    }

    internal readonly struct FloatOverride
    {
        internal readonly string Name;
        internal readonly float Value;
        internal FloatOverride(string name, float value) { Name = name; Value = value; }
    }

    internal sealed class StandinFix
    {
        /// <summary>
        /// Empty arrays let callers iterate Textures and Floats without null checks.
        /// </summary>
        internal static readonly StandinFix None =
            new(Array.Empty<TextureRemap>(), Array.Empty<FloatOverride>());
        internal readonly TextureRemap[] Textures;
        internal readonly FloatOverride[] Floats;
        internal StandinFix(TextureRemap[] textures, FloatOverride[] floats)
        {
            Textures = textures;
            Floats = floats;
        }
    }

    private static readonly StandinFix RockFix = new(new[]
    {
        new TextureRemap("_BaseAlbedoASmoothness", "_Aldebo"),
        new TextureRemap("_BaseNormalMap", "_Normalmap"),
    }, Array.Empty<FloatOverride>());

    private static readonly StandinFix ClothFix = new(new[]
    {
        new TextureRemap("_NormalMap1", "_BumpMap"),
    }, new[] { new FloatOverride("_Cutoff", 0f) });
}
