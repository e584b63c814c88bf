/*
 * Tracks whether the night wet-floor boost applies and answers Effective, which returns a floor's
 * smoothness through ArenaNeonPolicy. When the active state or strength changes, Update reruns the
 * indoor floor repair on Equator so loaded materials pick up the new value. A failed rerun is
 * retried at most once per second and warned about once per failure streak.
 */
using System;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client;

// Raises SMap floor gloss for the night neon variant and reapplies the indoor floor repair when the state changes.
internal static class NeonWetFloor
{
    private static ConfigEntry<float> _strength;
    private static bool _owned;
    private static float _lastStrength;
    private static bool _retry;
    private static bool _loggedFailure;
    private static float _retryAt;

    internal static void BindConfig(EventHandler changed)
    {
        _strength = Plugin.Instance.Settings.Bind("Night neon (arena_equator)", "WetFloorStrength",
            0.8f, new ConfigDescription("Additional floor sheen for the midnight neon variant. 0 = your configured floor " +
                "values; 1 = stronger native SMap floor gloss (target 2.2, never reduces higher values). Keeps existing " +
                "wet masks, reflection colors and daytime settings. Live.", new AcceptableValueRange<float>(0f, 1f)));
        _strength.SettingChanged += changed;
    }

    /// <summary>
    /// The boost is requested only for the SMap floor shader while this class owns the night state;
    /// the map key, fixed hour, configured value and strength decide the result inside
    /// ArenaNeonPolicy.
    /// </summary>
    internal static float Effective(Material material, float configured, bool floor) => ArenaNeonPolicy.WetFloorSmoothness(floor &&
        material != null && material.shader != null && material.shader.name == "p0/Reflective/Bumped Specular SMap" && _owned &&
        EquatorNightNeon.IsActive, ArenaMapRaid.CurrentMap?.Key,
        TimeOfDayRepairs.ActiveFixedHour,
        configured, _strength?.Value ?? 0f);

    internal static void Update(bool owned)
    {
        bool active = owned && EquatorNightNeon.IsActive;
        float strength = _strength?.Value ?? 0f;
        bool changed = _owned != active || _lastStrength != strength;
        // Returns unless something changed or a pending retry is due; a failure at time 10
        // schedules the next attempt at 11.
        if (!changed && (!_retry || Time.unscaledTime < _retryAt)) return;
        // A day/night or option change always clears failure state and starts a fresh rebuild attempt.
        if (changed) _loggedFailure = false;
        _owned = active; _lastStrength = strength;
        var current = ArenaMapRaid.CurrentMap;
        // Any other map retires a pending retry.
        _retry = false;
        // Only Equator reruns the repair; on other maps the new state is stored and nothing is
        // rebuilt.
        if (!ReferenceEquals(current, ArenaMapRegistry.Equator)) return;
        try { IndoorFloorSmoothnessRepairs.ReapplyIfLoaded(current); }
        catch (Exception error) { Failed("indoor", error); }
        // A failure during this rerun schedules the next attempt one second later; success resets
        // the log flag so a later failure warns again.
        if (_retry) _retryAt = Time.unscaledTime + 1f; else _loggedFailure = false;
        if (changed && DeveloperOptions.Enabled) Probe();
    }

    private static void Failed(string owner, Exception error)
    {
        // Keep retrying the complete repair until the source data is ready.
        _retry = true;
        // Only the first failure of a streak is logged; later retries fail silently until a
        // success or change resets the flag.
        if (!_loggedFailure)
            Plugin.Log.LogWarning($"[NightWetFloor] {owner} refresh failed; cleanup continues and refresh will retry: {error}");
        _loggedFailure = true;
    }

    internal static void Probe() => Plugin.Log.LogDebug($"[NightWetFloor] " +
        $"active={_owned && EquatorNightNeon.IsActive} strength={_strength.Value:F2} " +
        $"nativeGlossTarget=2.200 savedIndoorMultiplier={WeatherRig.IndoorFloorSmoothnessForCurrentMap():F3}; saved values retained");
}
