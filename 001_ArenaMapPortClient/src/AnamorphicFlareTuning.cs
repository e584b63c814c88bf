/*
 * Takes over the camera's first enabled anamorphic BloomAndFlares pass while the Equator map is
 * loaded. Before overwriting that pass with fixed bloom values and clamped config values, it
 * snapshots the pass settings and UltimateBloom's anamorphic flag once per component. Install
 * binds the settings, and any change re-runs ApplyToCurrentCamera, which releases everything when
 * the feature is off. InstallRenderHooks must succeed first: it checks both OnRenderImage methods
 * and the SSAA field, patches them and builds a direct delegate to the native render, and without
 * that delegate applying does nothing. Release restores every snapshot and empties both maps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BepInEx.Configuration;
using EFT.CameraControl;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityStandardAssets.ImageEffects;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    // Restores the early camera's thin horizontal streaks through the camera's
    // native BloomAndFlares anamorphic pass. Flares render after UltimateBloom and
    // are removed by final tonemapping, so relocate native flare-only output to
    // immediately after BloomAndFlares without changing the component's bloom
    // semantics.
    internal static partial class AnamorphicFlareTuning
    {
        /// <summary>
        /// Fallbacks and upper bounds handed to ClampFinite; the lower bound is always 0.
        /// </summary>
        private const float DefaultLength = 3.5f;
        private const float DefaultThreshold = 0.155f;
        private const float MaximumLength = 10f;
        private const float MaximumThreshold = 0.99f;
        private static readonly Color DefaultTint = new Color(171f / 255f, 220f / 255f, 1f, 0.75f);
        /// <summary>
        /// Color32 conversion stores 8-bit channels, so alpha 0.75 becomes 191/255; ClampTint
        /// compares against this quantised value so that a saved default maps back to the exact
        /// DefaultTint.
        /// </summary>
        private static readonly Color PersistedDefaultTint = (Color32)DefaultTint;
        /// <summary>
        /// Null until Install runs; ApplyToCurrentCamera returns early while _enabled is null.
        /// </summary>
        private static ConfigEntry<bool> _enabled, _hdr;
        private static ConfigEntry<float> _intensity, _length, _threshold;
        private static ConfigEntry<Color> _tint;
        /// <summary>
        /// Bound to the native OnRenderImage and taking the component as its first argument; it
        /// stays null unless every check in InstallRenderHooks passes.
        /// </summary>
        private static Action<BloomAndFlares, RenderTexture, RenderTexture> _render;
        /// <summary>
        /// Accessor for PostEffectsBase's SSAA field, assigned only after the field's name and type
        /// are confirmed.
        /// </summary>
        private static AccessTools.FieldRef<PostEffectsBase, SSAAPropagator> Propagator;

        /// <summary>
        /// Holds every BloomAndFlares field that ApplyToCurrentCamera overwrites, plus
        /// UltimateBloom's anamorphic flag, captured on the first claim so that Restore can undo
        /// all of them.
        /// </summary>
        private sealed class Original
        {
            internal BloomAndFlares Effect;
            internal bool Flares;
            internal HDRBloomMode Hdr;
            internal float Spread, Threshold, Intensity, FlareThreshold, Width;
            internal int BloomIterations, FlareIterations;
            internal Color Color;
            internal UltimateBloom Ultimate;
            internal bool UltimateFlare;
            internal PrismEffects Prism;
            internal bool Relocate;
            internal bool RenderLogged;
            /// <summary>
            /// -1 matches no real frame, so BeforeNativeFlare lets the native pass run until a
            /// frame number is recorded here.
            /// </summary>
            internal int RenderedFrame = -1;

            internal Original(BloomAndFlares effect, UltimateBloom ultimate)
            {
                Effect = effect;
                Flares = effect.lensflares;
                Hdr = effect.hdr;
                Spread = effect.sepBlurSpread;
                Threshold = effect.bloomThreshold;
                BloomIterations = effect.bloomBlurIterations;
                Intensity = effect.lensflareIntensity;
                FlareThreshold = effect.lensflareThreshold;
                Width = effect.hollyStretchWidth;
                FlareIterations = effect.hollywoodFlareBlurIterations;
                Color = effect.flareColorA;
                Ultimate = ultimate;
                UltimateFlare = ultimate != null && ultimate.m_UseAnamorphicFlare;
                Prism = effect.GetComponent<PrismEffects>();
                // Relocate becomes true only when PrismEffects comes before this pass in component
                // order; with no PrismEffects on the object it stays false.
                bool afterPrism = false;
                foreach (MonoBehaviour c in effect.GetComponents<MonoBehaviour>())
                {
                    if (c == Prism) afterPrism = true;
                    if (c == effect) { Relocate = afterPrism; return; }
                }
            }

            internal void Restore()
            {
                // Either component may have been destroyed since the snapshot was taken, and
                // Unity's null check then skips it.
                if (Effect != null)
                {
                    Effect.lensflares = Flares;
                    Effect.hdr = Hdr;
                    Effect.sepBlurSpread = Spread;
                    Effect.bloomThreshold = Threshold;
                    Effect.bloomBlurIterations = BloomIterations;
                    Effect.lensflareIntensity = Intensity;
                    Effect.lensflareThreshold = FlareThreshold;
                    Effect.hollyStretchWidth = Width;
                    Effect.hollywoodFlareBlurIterations = FlareIterations;
                    Effect.flareColorA = Color;
                }
                if (Ultimate != null) Ultimate.m_UseAnamorphicFlare = UltimateFlare;
            }
        }
        /// <summary>
        /// Keyed by component, so applying again to the same pass keeps the first snapshot instead
        /// of capturing values that are already tuned.
        /// </summary>
        private static readonly Dictionary<BloomAndFlares, Original> Originals = new Dictionary<BloomAndFlares, Original>();
        /// <summary>
        /// Keyed by PrismEffects, so a pass sitting after Prism can be looked up from the Prism
        /// side; it is cleared together with Originals.
        /// </summary>
        private static readonly Dictionary<PrismEffects, Original> BeforeTonemap =
            new Dictionary<PrismEffects, Original>();
        /// <summary>
        /// While set, BeforeNativeFlare lets the native method run unchanged.
        /// </summary>
        private static bool _rendering;

        internal static bool HasRestoredCamera => Originals.Count > 0 && ArenaMapRaid.CurrentMap == ArenaMapRegistry.Equator;
        internal static bool IsRestored(BloomAndFlares effect) => effect != null && Originals.ContainsKey(effect);

        internal static void InstallRenderHooks(Harmony harmony)
        {
            // Both hooks target OnRenderImage(RenderTexture, RenderTexture); if either fails
            // verification, nothing is patched and _render stays null.
            var flareTypes = new[] { typeof(RenderTexture), typeof(RenderTexture) };
            var native = AccessTools.Method(typeof(BloomAndFlares), "OnRenderImage", flareTypes);
            var prism = AccessTools.Method(typeof(PrismEffects), "OnRenderImage", flareTypes);
            if (!HarmonyPatches.Verify(native, typeof(BloomAndFlares), "OnRenderImage")
                || !HarmonyPatches.Verify(prism, typeof(PrismEffects), "OnRenderImage"))
                return;
            // A missing field or a wrong field type logs an error and returns before any patch is
            // applied, so the feature stays off as a whole.
            var propagator = AccessTools.Field(typeof(PostEffectsBase), "_ssaaPropagator");
            if (propagator == null || propagator.FieldType != typeof(SSAAPropagator))
            {
                Plugin.Log.LogError("[Flare] native SSAA field missing; flare restoration disabled");
                return;
            }
            Propagator = AccessTools.FieldRefAccess<PostEffectsBase, SSAAPropagator>(propagator);
            harmony.Patch(native, prefix: new HarmonyMethod(typeof(AnamorphicFlareTuning), nameof(BeforeNativeFlare)));
            harmony.Patch(prism, prefix: new HarmonyMethod(typeof(AnamorphicFlareTuning), "BeforePrism"));
            _render = (Action<BloomAndFlares, RenderTexture, RenderTexture>)Delegate.CreateDelegate(
                typeof(Action<BloomAndFlares, RenderTexture, RenderTexture>), native);
            // Installed last, only after every earlier check has passed.
            MuzzleFlareMask.Install(harmony, native);
        }

        private static bool BeforeNativeFlare(BloomAndFlares __instance, RenderTexture source, RenderTexture destination)
        {
            Original state;
            // Returning true keeps native rendering. The pass is replaced only for a claimed,
            // relocated pass whose RenderedFrame equals the current frame, and then the source is
            // copied unchanged to the destination.
            if (_rendering || !Originals.TryGetValue(__instance, out state)
                || !state.Relocate || state.RenderedFrame != Time.frameCount)
                return true;
            Graphics.Blit(source, destination);
            return false;
        }

        internal static void Install()
        {
            string grp = "Lighting (" + ArenaMapRegistry.Equator.Key + ")";
            _enabled = Plugin.Instance.Settings.Bind(grp, "AnamorphicFlare", true,
                "Restore the early Equator camera's thin horizontal light streaks on the donor camera. Uses its existing BloomAndFlares pass; replaces UltimateBloom's broader anamorphic streak. Off restores the original camera settings. Live.");
            _hdr = Plugin.Instance.Settings.Bind(grp, "AnamorphicFlareHDR", true,
                "Use HDR intermediate buffers and additive blending for the restored flare, like the early camera. Off restores the camera's own HDR mode. Only applies while AnamorphicFlare is on. Camera HDR is already enabled; this is not HDR monitor output. Live.");
            _intensity = Plugin.Instance.Settings.Bind(grp, "AnamorphicFlareIntensity", 0.4f,
                new ConfigDescription("Horizontal flare strength. 0.4 is the accepted Equator Filmic tuning; 0.1 is the early camera's subtler value. 0 removes the streak while retaining the HDR/prefilter settings. Live.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _length = Plugin.Instance.Settings.Bind(grp, "AnamorphicFlareLength", DefaultLength,
                new ConfigDescription("Horizontal stretch of the restored light streak. 3.5 preserves the existing length; lower values shorten it and higher values lengthen it. Only applies while AnamorphicFlare is on. Live.",
                    new AcceptableValueRange<float>(0f, MaximumLength)));
            _threshold = Plugin.Instance.Settings.Bind(grp, "AnamorphicFlareThreshold", DefaultThreshold,
                new ConfigDescription("Light threshold for the restored horizontal streak. 0.155 preserves the existing selection; lower values admit dimmer highlights, higher values restrict the streak to brighter highlights. Only applies while AnamorphicFlare is on. Live.",
                    new AcceptableValueRange<float>(0f, MaximumThreshold)));
            _tint = Plugin.Instance.Settings.Bind(grp, "AnamorphicFlareTint", DefaultTint,
                "Color of the restored horizontal streak. The default preserves its blue-white tint. Alpha also multiplies AnamorphicFlareIntensity: 0 hides the streak, 0.75 preserves its existing strength, and 1 uses the full configured strength. RGBA channels are limited to 0-1. Only applies while AnamorphicFlare is on. Live.");
            // Hidden revision counter that records which one-time default migrations have already
            // run.
            var defaults = Plugin.Instance.Settings.Bind(grp, "AnamorphicDefaultsRevision", 0,
                new ConfigDescription("Internal — once-only Equator flare default migration. Leave it alone.",
                    null, BrowsableAttribute.No));
            // Runs once per config: an intensity of exactly 0.25 becomes 0.4, and any other value,
            // such as 0.3, is kept; the revision is then set to 1.
            if (defaults.Value < 1)
            {
                bool moved = _intensity.Value == 0.25f;
                if (moved) _intensity.Value = 0.4f;
                defaults.Value = 1;
                Plugin.Log.LogDebug("[AnamorphicFlare] config re-seeded to defaults revision 1 " +
                    $"(intensity moved={moved}; intensity={_intensity.Value:0.00})");
            }
            // Every setting re-applies on change; the values are read through EquatorProfiles
            // rather than directly from the entries.
            EquatorProfiles.Subscribe(_enabled, (s, e) => ApplyToCurrentCamera("setting changed"));
            EquatorProfiles.Subscribe(_hdr, (s, e) => ApplyToCurrentCamera("setting changed"));
            EquatorProfiles.Subscribe(_intensity, (s, e) => ApplyToCurrentCamera("setting changed"));
            EquatorProfiles.Subscribe(_length, (s, e) => ApplyToCurrentCamera("setting changed"));
            EquatorProfiles.Subscribe(_threshold, (s, e) => ApplyToCurrentCamera("setting changed"));
            EquatorProfiles.Subscribe(_tint, (s, e) => ApplyToCurrentCamera("setting changed"));
        }

        /// <summary>
        /// Example: a length of 12 becomes 10, -1 becomes 0, and NaN falls back to 3.5.
        /// </summary>
        internal static float ClampFinite(float value, float fallback, float maximum)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Mathf.Clamp(value, 0f, maximum);
        }

        private static Color ClampTint(Color tint)
        {
            // A tint equal to the quantised default returns the exact default; otherwise each
            // channel is clamped to 0-1, with a non-finite channel taking the default's value.
            if (tint == PersistedDefaultTint) return DefaultTint;
            return new Color(
                ClampFinite(tint.r, DefaultTint.r, 1f),
                ClampFinite(tint.g, DefaultTint.g, 1f),
                ClampFinite(tint.b, DefaultTint.b, 1f),
                ClampFinite(tint.a, DefaultTint.a, 1f));
        }

        internal static void ApplyToCurrentCamera(string reason)
        {
            try
            {
                // Exits quietly off Equator and until both Install and InstallRenderHooks have
                // run.
                if (ArenaMapRaid.CurrentMap != ArenaMapRegistry.Equator || _enabled == null || _render == null)
                    return;
                // Turning the feature off restores all snapshots instead of leaving the tuned
                // values in place.
                if (!EquatorProfiles.Value(_enabled)) { Release(); return; }
                var camera = CameraManager.Exist ? CameraManager.Instance.Camera : null;
                if (camera == null) return;
                BloomAndFlares active = null;
                // Only the first enabled pass in Anamorphic mode is claimed; other BloomAndFlares
                // components on the camera are left alone.
                foreach (BloomAndFlares effect in camera.GetComponents<BloomAndFlares>())
                    if (effect.enabled && effect.lensflareMode == LensflareStyle34.Anamorphic)
                    {
                        active = effect;
                        break;
                    }
                if (active == null)
                {
                    Plugin.Log.LogWarning("[Flare] '" + camera.name + "' has no enabled anamorphic BloomAndFlares pass");
                    return;
                }

                Original state;
                if (!Originals.TryGetValue(active, out state))
                    Originals.Add(active, state = new Original(active,
                        camera.GetComponent<UltimateBloom>()));
                if (state.Relocate && state.Prism != null && _render != null)
                    BeforeTonemap[state.Prism] = state;
                active.lensflares = true;
                // With HDR off, the captured mode is restored rather than forced off.
                active.hdr = EquatorProfiles.Value(_hdr) ? HDRBloomMode.On : state.Hdr;
                // These fixed bloom and blur values are not configurable; Release puts back the
                // snapshot values.
                active.bloomThreshold = 0.77f;
                active.sepBlurSpread = 1.89f;
                active.bloomBlurIterations = 2;
                active.lensflareThreshold = ClampFinite(EquatorProfiles.Value(_threshold),
                    DefaultThreshold, MaximumThreshold);
                active.hollyStretchWidth = ClampFinite(EquatorProfiles.Value(_length),
                    DefaultLength, MaximumLength);
                active.hollywoodFlareBlurIterations = 2;
                // Passed through without ClampFinite, unlike threshold and length.
                active.lensflareIntensity = EquatorProfiles.Value(_intensity);
                active.flareColorA = ClampTint(EquatorProfiles.Value(_tint));
                // Turns off UltimateBloom's own broader anamorphic streak so that only this pass
                // draws one; Restore brings back the saved flag.
                if (state.Ultimate != null) state.Ultimate.m_UseAnamorphicFlare = false;
                Plugin.Log.LogDebug("[Flare] arena_equator '" + camera.name + "' (" + reason + "): " +
                    $"component={active.GetInstanceID()} enabled={active.enabled} lensflares={active.lensflares} " +
                    $"mode={active.lensflareMode} HDR={active.hdr} cameraHDR={camera.allowHDR} " +
                    $"intensity={active.lensflareIntensity:0.000} threshold={active.lensflareThreshold:0.000} " +
                    $"spread={active.sepBlurSpread:0.00} width={active.hollyStretchWidth:0.00} " +
                    "tint=" + active.flareColorA.ToString("F3") + " " +
                    $"bloom={active.bloomThreshold:0.00}/{active.bloomIntensity:0.00}");
            }
            catch (Exception e) { Plugin.Log.LogError($"[Flare] apply failed ({reason}): {e}"); }
        }

        internal static void Release()
        {
            // Released even when no camera state was captured.
            MuzzleFlareMask.Release();
            if (Originals.Count == 0) return;

            // Every captured component is restored before both maps are cleared, so the next apply
            // takes fresh snapshots.
            foreach (var o in Originals.Values)
                o.Restore();

            Plugin.Log.LogDebug("[Flare] released " + Originals.Count + " camera state(s)");
            Originals.Clear();
            BeforeTonemap.Clear();
        }
    }
}
