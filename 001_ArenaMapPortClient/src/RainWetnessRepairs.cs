/*
 * Binds three Wetness settings once and applies them to the game's rain while an arena map's
 * weather rig is active. The getters fall back to the bound defaults while Install has not run
 * yet. ApplyPuddleClamp writes the puddle ceiling: either the override, or the original value that
 * the caller passes in, so turning the option off also undoes an earlier clamp. Postfix runs after
 * each state-summer call. It either forces wet-renderer intensity to zero when rain is off for the
 * map, or scales it down by the configured multiplier.
 */
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using EFT.Weather;
using UnityEngine;

namespace ArenaMapPort.Client;

/// <summary>
/// Optional wetness mitigations used while a rig is active for the current map: a multiplier on
/// the WetRenderer intensity and an upper clamp on RainController.PuddleWaterLevel.
/// </summary>
internal static class RainWetnessRepairs
{
    private static ConfigEntry<float> _wetRendererIntensityMultiplier;
    private static ConfigEntry<bool> _maxLyingWaterOverrideEnabled;
    private static ConfigEntry<float> _maxLyingWaterOverrideValue;
    /// <summary>
    /// Install can be called more than once; only the first call binds the entries.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Limits the damper debug message to the first scaled call of the process; nothing resets it.
    /// </summary>
    private static bool _damperLogged;

    internal static void Install()
    {
        if (_installed)
            return;
        _installed = true;
        // The range stops at 1, so the multiplier can only dim intensity, never boost it.
        _wetRendererIntensityMultiplier = Plugin.Instance.Settings.Bind(
            "Wetness", "WetRendererIntensityMultiplier", 1f,
            new ConfigDescription(
                "Multiplies RainController's WetRenderer.Intensity (the ground-wetness/reflection driver) every frame it ramps, while a rig is active for this map. 1.0 = off/no change (Tier 2, ships disabled — the least-tested of the four wetness mitigations, no prior playtest evidence either way). Lower values (e.g. 0.5) reduce ground wetness/mirror reflection intensity without changing the rain visuals themselves.",
                new AcceptableValueRange<float>(0f, 1f)));
        _maxLyingWaterOverrideEnabled = Plugin.Instance.Settings.Bind(
            "Wetness", "MaxLyingWaterOverrideEnabled", false,
            "Clamps RainController.PuddleWaterLevel's upper bound (authored 0.95) down to MaxLyingWaterOverride, while a rig is active for this map. false = unclamped (today's behavior). Blunt stopgap for the fact no ArenaMapPort map authors a real WeatherObstacle for RainController's own cover-exclusion system (docs/progress/donor-settings-camera-weather.md §Deferred) — Tier 2, ships disabled.");
        // The upper bound of 0.95 keeps the override from ever raising the level above the
        // authored ceiling.
        _maxLyingWaterOverrideValue = Plugin.Instance.Settings.Bind(
            "Wetness", "MaxLyingWaterOverride", 0.6f,
            new ConfigDescription(
                "Replacement PuddleWaterLevel.y applied when MaxLyingWaterOverrideEnabled=true (authored default 0.95). Applies on the next raid load, not live.",
                new AcceptableValueRange<float>(0f, 0.95f)));
    }

    /// <summary>
    /// Reads 1 before Install, which Postfix treats as no scaling.
    /// </summary>
    internal static float WetRendererIntensityMultiplier =>
        _wetRendererIntensityMultiplier?.Value ?? 1f;

    internal static bool MaxLyingWaterOverrideEnabled =>
        _maxLyingWaterOverrideEnabled != null && _maxLyingWaterOverrideEnabled.Value;

    internal static float MaxLyingWaterOverrideValue =>
        _maxLyingWaterOverrideValue?.Value ?? 0.6f;

    /// <summary>
    /// Sets PuddleWaterLevel.y to the configured override when enabled, otherwise back to the
    /// supplied original value.
    /// </summary>
    internal static void ApplyPuddleClamp(ArenaMapDescriptor map, WeatherController controller, float originalPuddleWaterLevelY)
    {
        RainController rainController = controller != null ? controller.RainController : null;
        if (rainController == null)
            return;
        // Both entries are bound together in Install, so a non-null enabled flag means the value
        // entry is set too.
        bool enabled = _maxLyingWaterOverrideEnabled != null && _maxLyingWaterOverrideEnabled.Value;
        float clampY = enabled ? _maxLyingWaterOverrideValue.Value : originalPuddleWaterLevelY;
        Vector2 current = rainController.PuddleWaterLevel;
        // An exact match returns early, with no write and no log. For example, with the override
        // off, an original of 0.95 and a current 0.95, the call does nothing.
        if (current.y == clampY)
            return;
        // Only y, the upper bound, is replaced; x is kept from the current vector.
        rainController.PuddleWaterLevel = new Vector2(current.x, clampY);
        if (enabled)
            Plugin.Log.LogDebug($"[RainClamp] map={map.Key} MaxLyingWater clamped {current.y:0.00} -> {clampY:0.00}");
        else
            Plugin.Log.LogDebug($"[RainClamp] map={map.Key} MaxLyingWater restored {current.y:0.00} -> {clampY:0.00} (override disabled)");
    }

    /// <summary>Harmony postfix for RainController.AbstractStateSummer.</summary>
    internal static void Postfix(RainController.AbstractStateSummer __instance)
    {
        // Applies only on a loaded arena map whose weather rig is active; any other raid keeps the
        // game's own intensity.
        if (!ArenaMapRaid.IsLoaded() || !WeatherRig.IsActiveForCurrentMap())
            return;
        RainController controller = __instance?.Controller;
        WetRenderer renderer = controller != null ? controller._wetRenderer : null;
        if (renderer == null)
            return;
        // Rain off for the map overrides the multiplier, forcing zero intensity on every call.
        if (LightingLab.IsRainOffForCurrentMap()) {
            renderer.Intensity = 0f;
            return;
        }
        float multiplier = WetRendererIntensityMultiplier;
        // Given the 0..1 range, only exactly 1 takes this path and leaves intensity untouched.
        if (multiplier >= 1f)
            return;
        // Scales whatever intensity the patched method left, e.g. 0.8 with a multiplier of 0.5
        // gives 0.4.
        renderer.Intensity *= multiplier;
        if (!_damperLogged) {
            _damperLogged = true;
            Plugin.Log.LogDebug(
                $"[WetRendererDamper] intensity scaled by x{multiplier:0.00} " +
                $"(now {renderer.Intensity:0.00}) — logged once per session, applies every frame thereafter");
        }
    }
}
