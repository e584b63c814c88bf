/*
 * Adds a subtle exponential distance haze while the Equator night look is active, using the game's
 * GlobalFog image effect reached by reflection. Install binds the density setting and patches
 * GlobalFog's render and resource-check methods; if any reflected member is missing, the haze
 * stays unavailable. Update attaches one owned GlobalFog component to the given camera, and
 * removes it when the haze is unwanted or the camera changes. Around each render of that
 * component, the prefix swaps RenderSettings fog to the haze values. The postfix or finalizer then
 * restores the saved values, so native weather fog is unchanged outside the pass. The static
 * _current links these patches to the most recently constructed instance.
 */
using System;
using System.Reflection;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client;

internal sealed class NeonDistanceHaze : IDisposable {
    private const string Tag = "[NightHaze]";
    /// <summary>
    /// Resolved by name and null when the type is absent. All later reflection is guarded on this.
    /// </summary>
    private static readonly Type FogType = AccessTools.TypeByName(
        "UnityStandardAssets.ImageEffects.GlobalFog");
    private static readonly FieldInfo MaterialField = FogType == null ? null :
        AccessTools.Field(FogType, "fogMaterial");
    /// <summary>
    /// The global fog colour vector is saved and restored around the pass together with
    /// RenderSettings.
    /// </summary>
    private static readonly int FogColorId = Shader.PropertyToID("unity_FogColor");
    private static readonly Color HazeColor = new(0.15f, 0.2f, 0.23f, 1f);
    private static ConfigEntry<float> _density;
    /// <summary>
    /// Patch callbacks serve only this instance. Each constructor overwrites it.
    /// </summary>
    private static NeonDistanceHaze _current;
    /// <summary>
    /// Becomes true only after both patches are applied. Until then, Update never creates the
    /// effect.
    /// </summary>
    private static bool _available;

    internal static void Install(Harmony harmony, EventHandler changed) {
        _density = Plugin.Instance.Settings.Bind("Night neon (arena_equator)",
            "DistanceHaze", EquatorProfiles.NightDefault("DistanceHaze", 0.002f),
            new ConfigDescription(
                "Cool, subtle distance haze throughout Equator at 00:00. 0 = off; 0.002 is subtle. Starts beyond 5 metres, independent of the night sky. Separate from local light cones and smoke banks. Live.",
                new AcceptableValueRange<float>(0f, 0.01f)));
        _density.SettingChanged += changed;

        MethodInfo original = FogType == null ? null : AccessTools.Method(FogType, "OnRenderImage",
            new[] { typeof(RenderTexture), typeof(RenderTexture) });
        MethodInfo checkResources = FogType == null ? null : AccessTools.Method(FogType, "CheckResources");
        // Returns without patching, which leaves _available false.
        if (original == null || checkResources == null || MaterialField == null) {
            Plugin.Log.LogWarning(Tag + " native GlobalFog API missing; distance haze unavailable");
            return;
        }
        harmony.Patch(original,
            prefix: new HarmonyMethod(typeof(NeonDistanceHaze), nameof(BeforeRender)),
            postfix: new HarmonyMethod(typeof(NeonDistanceHaze), nameof(AfterRender)),
            finalizer: new HarmonyMethod(typeof(NeonDistanceHaze), nameof(FinalizeRender)));
        // The CheckResources postfix tracks the material the owned effect ends up using, so
        // Release can destroy it.
        harmony.Patch(checkResources, postfix: new HarmonyMethod(typeof(NeonDistanceHaze), nameof(CaptureMaterial)));
        _available = true;
    }

    private Behaviour _effect;
    private Material _material;
    private Camera _camera;
    private bool _disposed;
    private bool _failed;
    /// <summary>
    /// _lastDensity and _lastFrame are diagnostics for Probe only. -1 means the pass has not
    /// rendered yet.
    /// </summary>
    private float _lastDensity;
    private int _lastFrame = -1;

    internal NeonDistanceHaze() { _current = this; }

    internal void Update(Camera camera) {
        if (_disposed) return;
        // && short-circuits, so _density is not read when the patches were never installed.
        bool wanted = _available && EquatorNightNeon.IsActive && _density.Value > 0f &&
            !float.IsNaN(_density.Value) && !float.IsInfinity(_density.Value);
        // Switching camera tears down the effect so it can be recreated on the new camera.
        // Clearing _failed means a failure is retried on a camera change.
        if (!wanted || _camera != camera) { Release(); _failed = false; }
        if (!wanted || _failed || camera == null || !camera.isActiveAndEnabled) return;
        try {
            if (_effect == null) {
                Shader shader = Shader.Find("Hidden/GlobalFog");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("Native Hidden/GlobalFog shader unavailable");
                _camera = camera;
                // AddComponent takes the reflected type; the result is cast because GlobalFog is
                // not referenced at compile time.
                _effect = (Behaviour)camera.gameObject.AddComponent(FogType);
                // Sets up distance-only fog, measured radially, starting 5 m from the camera.
                Set("fogShader", shader); Set("distanceFog", true); Set("heightFog", false);
                Set("useRadialDistance", true); Set("startDistance", 5f);
                _effect.enabled = true;
                Plugin.Log.LogDebug(Tag + $" created owned native distance pass; shader={shader.name} " +
                    $"color={HazeColor} start=5m camera={camera.GetInstanceID()}");
            }
        } catch (Exception ex) {
            // Recording the camera keeps the next Update for the same camera out of the
            // camera-change branch. Without it, _failed would be cleared and creation retried
            // every frame.
            Release(); _camera = camera; _failed = true;
            Plugin.Log.LogWarning(Tag + " unavailable; set DistanceHaze to 0 then back to retry: " + ex);
        }
    }

    /// <summary>
    /// The field is looked up on every call. An unknown name makes SetValue throw, and Update's
    /// catch handles it.
    /// </summary>
    private void Set(string name, object value) => AccessTools.Field(FogType, name).SetValue(_effect, value);

    // Native fog registers/destroys its material during Awake, before this
    // patch can capture it normally. Validate the final material on each
    // CheckResources call, replacing only one that this patch had produced.
    private static void CaptureMaterial(Behaviour __instance) {
        var current = _current;
        // Ignores every GlobalFog component except the owned one.
        if (current == null || current._disposed || __instance != current._effect) return;
        var material = MaterialField.GetValue(__instance) as Material;
        // The superseded material is destroyed only if this instance had captured it earlier.
        if (current._material != null && current._material != material)
            UnityEngine.Object.Destroy(current._material);
        current._material = material;
    }

    // When the night look is off, copy the frame through unchanged instead of
    // running the native fog pass.
    private static bool BeforeRender(Behaviour __instance, RenderTexture __0,
            RenderTexture __1, out RenderScope __state) {
        // Default leaves Active false, so Restore does nothing for passes the prefix did not
        // alter.
        __state = default;
        var current = _current;
        // Other GlobalFog components render natively and unchanged.
        if (current == null || __instance != current._effect) return true;
        if (current._disposed || !EquatorNightNeon.IsActive || _density.Value <= 0f ||
                float.IsNaN(_density.Value) || float.IsInfinity(_density.Value)) {
            // Returning false skips the native pass. The postfix and finalizer still run, but
            // their state is inactive.
            Graphics.Blit(__0, __1);
            return false;
        }
        // The current values are captured before any are overwritten.
        __state = new RenderScope {
            Active = true, Mode = RenderSettings.fogMode, Density = RenderSettings.fogDensity,
            Color = RenderSettings.fogColor, ShaderColor = Shader.GetGlobalVector(FogColorId)
        };
        RenderSettings.fogMode = FogMode.Exponential;
        // The clamp matches the setting's 0..0.01 range.
        RenderSettings.fogDensity = Mathf.Clamp(_density.Value, 0f, 0.01f);
        RenderSettings.fogColor = HazeColor;
        current._lastDensity = RenderSettings.fogDensity;
        current._lastFrame = Time.frameCount;
        return true;
    }
    private static void AfterRender(ref RenderScope __state) { Restore(ref __state); }
    /// <summary>
    /// Also runs after an exception and returns it unchanged so it propagates. On success the
    /// postfix has already restored, and the Active flag passed by ref makes this second call a
    /// no-op.
    /// </summary>
    private static Exception FinalizeRender(Exception __exception, ref RenderScope __state) {
        Restore(ref __state); return __exception;
    }
    private static void Restore(ref RenderScope state) {
        if (!state.Active) return;
        state.Active = false;
        RenderSettings.fogMode = state.Mode;
        RenderSettings.fogDensity = state.Density;
        RenderSettings.fogColor = state.Color;
        Shader.SetGlobalVector(FogColorId, state.ShaderColor);
    }
    private struct RenderScope {
        internal bool Active;
        internal FogMode Mode;
        internal float Density;
        internal Color Color;
        internal Vector4 ShaderColor;
    }

    internal void Probe() {
        Plugin.Log.LogDebug(Tag + $" density={_density.Value:F4} " +
            $"owned={_effect != null} enabled={(_effect != null && _effect.enabled)} " +
            $"lastDensity={_lastDensity:F4} ageFrames={(_lastFrame < 0 ? -1 : Time.frameCount - _lastFrame)} " +
            $"nativeMode={RenderSettings.fogMode} nativeDensity={RenderSettings.fogDensity:F6} " +
            $"nativeColor={RenderSettings.fogColor}; native weather restored after each pass");
    }

    /// <summary>
    /// Disabling before Destroy stops the effect from rendering in the rest of the current frame.
    /// </summary>
    private void Release() {
        if (_effect != null) {
            _effect.enabled = false;
            UnityEngine.Object.Destroy(_effect);
            Plugin.Log.LogDebug(Tag + " removed owned distance pass; native weather retained");
        }
        // Destroying a component does not dispose its assigned Material.
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _material = null; _effect = null; _camera = null;
    }

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        Release();
        // Clears the static link only if no newer instance has replaced it.
        if (ReferenceEquals(_current, this)) _current = null;
    }
}
