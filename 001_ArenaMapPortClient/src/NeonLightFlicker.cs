/*
 * Drives occasional flicker faults on the Equator neon fixtures whose FlickerSeed is positive.
 * Each of those fixtures is paired with the caller's light and strip renderer at the same index.
 * Every Update evaluates ArenaNeonFlicker with the time since construction, the fixture's seed and
 * the two settings. It then scales the light's intensity and the strip's emission by the result,
 * using a property block so the shared material is never modified. Sample is a coroutine that
 * checks each frame, for 40 real-time seconds, that the applied values match the factor and that
 * the volumetric haze state agrees. It then logs per-fixture statistics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using UnityEngine;

namespace ArenaMapPort.Client;

internal sealed class NeonLightFlicker : IDisposable {
    private const string Tag = "[NeonFlicker]";
    private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// _strength and _frequency are static; BindConfig must run before any instance updates.
    /// </summary>
    private static ConfigEntry<float> _strength;
    private static ConfigEntry<float> _frequency;

    internal static void BindConfig(EventHandler changed) {
        _strength = Plugin.Instance.Settings.Bind("Night neon (arena_equator)",
            "FlickerStrength", EquatorProfiles.NightDefault("FlickerStrength", 0.8f),
            new ConfigDescription(
                "Depth of occasional faults on three selected neon lights. 0 = steady; 1 = brief complete blackouts. Strip, light and haze react together. Live.",
                new AcceptableValueRange<float>(0f, 1f)));
        _frequency = Plugin.Instance.Settings.Bind("Night neon (arena_equator)",
            "FlickerFrequency", EquatorProfiles.NightDefault("FlickerFrequency", 1f),
            new ConfigDescription(
                "Frequency of occasional neon faults: 1 = about one burst per 20 seconds per selected fixture, 3 = three times as often. Does not speed up each burst. 0 = steady. Live.",
                new AcceptableValueRange<float>(0f, 3f)));
        _strength.SettingChanged += changed; _frequency.SettingChanged += changed;
    }

    /// <summary>
    /// Factor holds the last evaluated value, which Probe and Sample read rather than recompute.
    /// </summary>
    private sealed class Entry {
        internal int Index;
        internal ArenaNeonFixture Fixture;
        internal Light Light;
        internal MeshRenderer Strip;
        internal float Factor = 1f;
    }
    private sealed class SampleStats {
        internal int Frames, Dips, BlackoutFrames, HazeFrames, HazeMismatches;
        internal float Min = 1f, Max, LightError, EmissionError;
        internal bool InDip;
    }

    /// <summary>
    /// Indexed by fixture index, not entry position. The caller's array reference is kept, so later
    /// writes to it affect the next Update.
    /// </summary>
    private readonly float[] _baseIntensities;
    private readonly List<Entry> _entries = new();
    private readonly MaterialPropertyBlock _block = new();
    /// <summary>
    /// Initialised at construction, so the flicker pattern restarts from zero with each new
    /// instance.
    /// </summary>
    private readonly double _started = Time.timeAsDouble;
    private bool _disposed;
    private bool _sampling;

    internal bool Sampling => _sampling;

    /// <summary>
    /// lights and strips must be indexable at every selected fixture index, in registry order.
    /// </summary>
    internal NeonLightFlicker(IList<Light> lights, IList<MeshRenderer> strips, float[] baseIntensities) {
        _baseIntensities = baseIntensities;
        var fixtures = ArenaMapRegistry.Equator.NeonFixtures;
        for (int i = 0; i < fixtures.Length; i++)
            if (fixtures[i].FlickerSeed > 0)
                _entries.Add(new Entry {
                    Index = i, Fixture = fixtures[i], Light = lights[i], Strip = strips[i] });
        Plugin.Log.LogDebug(Tag + $" selected={_entries.Count}: " + string.Join(", ",
            _entries.Select(e => e.Fixture.Name)));
    }

    internal void Update() {
        if (_disposed) return;
        double elapsed = Time.timeAsDouble - _started;
        foreach (var entry in _entries) {
            float factor = ArenaNeonFlicker.Evaluate(elapsed, entry.Fixture.FlickerSeed,
                _strength.Value, _frequency.Value);
            entry.Factor = factor;
            // For example, a base of 2 and a factor of 0.5 give 1; a factor of 0 disables the
            // light.
            entry.Light.intensity = _baseIntensities[entry.Index] * factor;
            entry.Light.enabled = entry.Light.intensity > 0f;
            // The base colour is read from the shared material each frame, and the block overrides
            // only this renderer's emission. Alpha is forced to 1.
            var emission = entry.Strip.sharedMaterial.GetColor(Emission) * factor;
            emission.a = 1f; _block.SetColor(Emission, emission);
            entry.Strip.SetPropertyBlock(_block);
        }
    }

    internal void Probe() {
        Plugin.Log.LogDebug(Tag + $" strength={_strength.Value:F2} frequency={_frequency.Value:F2} " +
            $"selected={_entries.Count} elapsed={Time.timeAsDouble - _started:F2}s " +
            string.Join("; ", _entries.Select(e =>
                $"{e.Fixture.Name}={e.Factor:F3}")));
    }

    /// <summary>
    /// Returns at once if a sample is already running or the flicker is disposed.
    /// </summary>
    internal IEnumerator Sample() {
        if (_sampling || _disposed) yield break;
        _sampling = true;
        // Snapshot the settings so that a change during the sample can be detected.
        float strength = _strength.Value, frequency = _frequency.Value;
        var stats = _entries.Select(_ => new SampleStats()).ToArray();
        var readback = new MaterialPropertyBlock();
        var wait = new WaitForEndOfFrame();
        // Uses real time, so the window does not depend on time scale.
        double end = Time.realtimeSinceStartupAsDouble + 40;
        bool interrupted = false;
        Plugin.Log.LogDebug(Tag + $" 40-second synchronization sample started; strength={strength:F2} frequency={frequency:F2}");
        try {
            while (!_disposed && Time.realtimeSinceStartupAsDouble < end) {
                // Waiting for end of frame means the checks see the values Update applied this
                // frame.
                yield return wait;
                // After disposal it exits without logging; the finally block still clears
                // _sampling.
                if (_disposed) yield break;
                if (strength != _strength.Value || frequency != _frequency.Value) {
                    interrupted = true; break; // avoids mixing stats across profiles/settings
                }
                for (int i = 0; i < _entries.Count; i++) {
                    var entry = _entries[i]; var s = stats[i];
                    if (entry.Light == null || entry.Strip == null) {
                        // This breaks only the fixture loop; the outer loop stops on the
                        // interrupted check below.
                        interrupted = true; break;
                    }
                    s.Frames++;
                    s.Min = Mathf.Min(s.Min, entry.Factor);
                    s.Max = Mathf.Max(s.Max, entry.Factor);
                    if (entry.Factor == 0f) s.BlackoutFrames++;
                    // A dip counts on entry below 0.999. For example, factors 1, 0.5, 0.2, 1, 0.7
                    // give 2 dips.
                    if (entry.Factor < 0.999f && !s.InDip) s.Dips++;
                    s.InDip = entry.Factor < 0.999f;
                    s.LightError = Mathf.Max(s.LightError,
                        Mathf.Abs(entry.Light.intensity - _baseIntensities[entry.Index] * entry.Factor));
                    entry.Strip.GetPropertyBlock(readback);
                    var actual = readback.GetColor(Emission);
                    // Recomputed from the current shared material. Alpha is not compared, because
                    // Update forces it to 1.
                    var expected = entry.Strip.sharedMaterial.GetColor(Emission) * entry.Factor;
                    s.EmissionError = Mathf.Max(s.EmissionError, Mathf.Max(
                        Mathf.Abs(actual.r - expected.r), Mathf.Max(
                            Mathf.Abs(actual.g - expected.g), Mathf.Abs(actual.b - expected.b))));
                    var volumetric = entry.Light.GetComponent<VolumetricLight>();
                    if (volumetric != null) {
                        s.HazeFrames++;
                        // Haze should be drawn only with a positive scattering coefficient and an
                        // enabled light at intensity 0.001 or more.
                        bool shouldGlow = volumetric.ScatteringCoef > 0f &&
                            entry.Light.enabled && entry.Light.intensity >= 0.001f;
                        if ((volumetric.enabled && volumetric.NeedToPrerender) != shouldGlow)
                            s.HazeMismatches++;
                    }
                }
                if (interrupted) break;
            }
            // Stats are logged for an interrupted sample too, and labelled as such.
            if (!_disposed)
                for (int i = 0; i < _entries.Count; i++) { var s = stats[i]; Plugin.Log.LogDebug(Tag + " sample " + (interrupted ? "interrupted" : "complete") +
                    " '" + _entries[i].Fixture.Name + "' " +
                    $"frames={s.Frames} factor={s.Min:F3}..{s.Max:F3} dips={s.Dips} blackoutFrames={s.BlackoutFrames} " +
                    $"maxLightError={s.LightError:F6} maxEmissionError={s.EmissionError:F6} " +
                    $"hazeMismatches={s.HazeMismatches}/{s.HazeFrames}"); }
        } finally { _sampling = false; }
    }

    public void Dispose() {
        _disposed = true;
        foreach (var entry in _entries)
            if (entry.Strip != null) entry.Strip.SetPropertyBlock(null);
        _entries.Clear();
    }
}
