/*
 * Pushes two settings, bloom threshold and intensity, onto the PrismEffects component of the
 * current main camera while the raid's map is the Equator entry, and later writes back the values
 * that component had before. Install binds both settings and subscribes each through
 * EquatorProfiles, so any change reapplies both at once. ApplyToCurrentCamera can also be called
 * directly with a reason that only goes into the log. The Originals dictionary is the shared
 * state: ApplyToCurrentCamera adds to it at most once per component, and Release writes those
 * values back and empties it. Nothing is applied until Install has run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EFT.CameraControl;
using UnityEngine;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The Equator camera's bloom: threshold and intensity of its PrismEffects bloom, per Equator
    /// profile. The camera's own values are captured the first time a camera is tuned and put back
    /// by Release, like AnamorphicFlareTuning.
    /// </summary>
    internal static class BloomTuning
    {
        private const float MaximumThreshold = 10f;
        private const float MaximumIntensity = 2f;
        private const float DefaultThreshold = 2f;
        private const float DefaultIntensity = 0.35f;
        /// <summary>
        /// Both stay null until Install runs, and ApplyToCurrentCamera returns early on a null
        /// _threshold.
        /// </summary>
        private static ConfigEntry<float> _threshold, _intensity;

        private sealed class Original
        {
            /// <summary>
            /// The component is kept again here so Release can walk Values alone; a destroyed Unity
            /// component compares equal to null there.
            /// </summary>
            internal PrismEffects Prism;
            internal float Threshold, Intensity;
        }
        private static readonly Dictionary<PrismEffects, Original> Originals = new Dictionary<PrismEffects, Original>();

        internal static void Install()
        {
            string grp = "Lighting (" + ArenaMapRegistry.Equator.Key + ")";
            _threshold = Plugin.Instance.Settings.Bind(grp, "BloomThreshold", DefaultThreshold,
                new ConfigDescription("Brightness above which the Equator camera's bloom glows (HDR: values above 1 limit it to highlights brighter than white). Live.",
                    new AcceptableValueRange<float>(0f, MaximumThreshold)));
            _intensity = Plugin.Instance.Settings.Bind(grp, "BloomIntensity", DefaultIntensity,
                new ConfigDescription("Strength of the Equator camera's bloom. 0 removes the glow. Live.",
                    new AcceptableValueRange<float>(0f, MaximumIntensity)));
            // The handler ignores sender and arguments and reapplies both values, whichever entry
            // changed.
            EquatorProfiles.Subscribe(_threshold, (s, e) => ApplyToCurrentCamera("setting changed"));
            EquatorProfiles.Subscribe(_intensity, (s, e) => ApplyToCurrentCamera("setting changed"));
        }

        internal static void ApplyToCurrentCamera(string reason)
        {
            try
            {
                if (ArenaMapRaid.CurrentMap != ArenaMapRegistry.Equator || _threshold == null) return;
                // CameraManager.Exist is checked first, so Instance is never touched while no
                // manager exists.
                var camera = CameraManager.Exist ? CameraManager.Instance.Camera : null;
                if (camera == null) return;
                var prism = camera.GetComponent<PrismEffects>();
                if (prism == null)
                {
                    Plugin.Log.LogWarning("[Bloom] '" + camera.name + "' has no PrismEffects bloom to tune");
                    return;
                }
                // Captured once per component, so live updates never record tuned values as the
                // camera's own.
                if (!Originals.ContainsKey(prism))
                    Originals.Add(prism, new Original { Prism = prism, Threshold = prism.bloomThreshold, Intensity = prism.bloomIntensity });
                // Each value is read through EquatorProfiles.Value rather than the entry itself,
                // then passed with the setting's default and maximum to ClampFinite.
                prism.bloomThreshold = AnamorphicFlareTuning.ClampFinite(EquatorProfiles.Value(_threshold), DefaultThreshold, MaximumThreshold);
                prism.bloomIntensity = AnamorphicFlareTuning.ClampFinite(EquatorProfiles.Value(_intensity), DefaultIntensity, MaximumIntensity);
                Plugin.Log.LogDebug("[Bloom] arena_equator '" + camera.name + "' (" + reason + "): " +
                    $"useBloom={prism.useBloom} threshold={prism.bloomThreshold:0.00} intensity={prism.bloomIntensity:0.00}");
            }
            catch (Exception e) { Plugin.Log.LogError($"[Bloom] apply failed ({reason}): {e}"); }
        }

        /// <summary>Puts every tuned camera's own bloom back; a destroyed camera is skipped.</summary>
        internal static void Release()
        {
            // With nothing tuned, this also skips the release log line.
            if (Originals.Count == 0) return;
            foreach (var o in Originals.Values)
            {
                if (o.Prism == null) continue;
                o.Prism.bloomThreshold = o.Threshold;
                o.Prism.bloomIntensity = o.Intensity;
            }
            Plugin.Log.LogDebug("[Bloom] released " + Originals.Count + " camera state(s)");
            // After Clear, the next apply captures the component's current values afresh.
            Originals.Clear();
        }
    }
}
