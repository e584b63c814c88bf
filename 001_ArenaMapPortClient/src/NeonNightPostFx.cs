/*
 * Gives the night raid camera a Chillwave color grade without changing the user's saved PostFX
 * settings. Each frame Update checks the camera's PostFX effect, the night-neon state, the PostFx
 * toggle and whether the settings screen or preview is open. When all allow it, a clone of the
 * saved settings gets grading overrides and is pushed to the effect through a short-lived
 * controller. When any condition fails, or the effect instance changes, Restore pushes a clone of
 * the current saved settings back. A caught error latches _failed until the feature next goes
 * inactive.
 */
using System;
using BepInEx.Configuration;
using Comfort.Common;
using HarmonyLib;
using EFT;
using EFT.CameraControl;
using EFT.Settings;
using EFT.Settings.PostFx;
using EFT.UI;
using UnityEngine;

namespace ArenaMapPort.Client;

// Applies a Chillwave PostFX look to the night raid camera without writing it to the user's saved settings.
internal sealed class NeonNightPostFx : IDisposable
{
    private const string Tag = "[NightPostFx]";
    private static ConfigEntry<bool> _enabled;
    private GradingPostFX _effect;
    private PostFxSettingsGroup _lastUserSettings;
    private bool _applied;
    private bool _failed;
    private string _state;

    internal static void BindConfig(EventHandler changed)
    {
        _enabled = Plugin.Instance.Settings.Bind("Night neon (arena_equator)", "PostFx", true,
            "Temporarily apply the balanced Chillwave look to the Equator 00:00 raid camera. " +
            "Saved game PostFX settings and colorblind options are preserved. Suspends in the native " +
            "settings/preview and restores your current settings on exit or disable. Live.");
        _enabled.SettingChanged += changed;
    }

    internal void Update(Camera camera)
    {
        try
        {
            var current = CameraManager.Exist ? CameraManager.Instance.PostFX : null;
            // Only an effect on the camera passed in is used; any other camera's effect is treated
            // as absent.
            if (current != null && current.gameObject != camera.gameObject) current = null;
            bool editing = SettingsOpen();
            bool targetActive = EquatorNightNeon.IsActive && _enabled.Value && !editing;
            // On a camera switch or deactivation, the previously graded effect is restored before
            // the new one is tracked.
            if (_effect != current || !targetActive) { Restore(); _effect = current; }
            // Going inactive clears the failure latch, so toggling PostFx off and on retries.
            if (!targetActive) { _failed = false; Log(editing ? "suspended for native settings/preview" : "inactive"); return; }
            if (_failed || _effect == null) return;
            var source = UserSettings();
            if (source == null) return;
            // Reapply only when the saved settings changed since the last apply.
            if (_applied && _lastUserSettings != null && _lastUserSettings.HasSameSettings(source)) return;
            _lastUserSettings = source.Clone();
            // A second clone takes the overrides, so the saved group and the snapshot stay
            // untouched; fields not set below, such as colorblind options, keep their saved
            // values.
            var raidSettings = source.Clone();
            raidSettings.EnablePostFx.Value = true;
            raidSettings.Brightness.Value = 0;
            raidSettings.Saturation.Value = 35;
            raidSettings.Clarity.Value = 0;
            raidSettings.Colorfulness.Value = 45;
            raidSettings.LumaSharpen.Value = 0;
            raidSettings.AdaptiveSharpen.Value = 0;
            raidSettings.ColorFilterType.Value = CC_Vintage.Filter.Chillwave;
            raidSettings.Intensity.Value = 50;
            // _applied is set before Apply so an exception during Apply still leads to a Restore
            // in the catch.
            _applied = true;
            Apply(_effect, raidSettings);
            Log($"applied camera={camera.GetInstanceID()} Chillwave/50 saturation=35 colorfulness=45; " +
                $"saved={Describe(source)}; colorblind options retained");
        }
        catch (Exception error)
        {
            Restore();
            _failed = true;
            Log($"disabled after error; toggle PostFx off/on to retry: {error}", true);
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when either the settings screen or the
    /// PostFX preview is active.
    /// </summary>
    private static bool SettingsOpen() => MonoBehaviourSingleton<CommonUI>.Instantiated && CommonUI.Instance.SettingsScreen != null &&
        CommonUI.Instance.SettingsScreen.gameObject.activeInHierarchy ||
        MonoBehaviourSingleton<GameUI>.Instantiated && GameUI.Instance.PostFXPreview != null &&
        GameUI.Instance.PostFXPreview.gameObject.activeInHierarchy;
    private static PostFxSettingsGroup UserSettings() =>
        Singleton<SettingsManager>.Instantiated ? Singleton<SettingsManager>.Instance.PostFx.Settings : null;

    private static void Apply(GradingPostFX effect, PostFxSettingsGroup settings)
    {
        // The controller lives only for this one forced update and is disposed on return.
        using var controller = new PostFxSettingsController(effect);
        controller.BindTo(settings, false);
        controller.TryForceUpdate();
    }

    private void Restore()
    {
        if (!_applied) return;
        // Mark disabled before settings calls so one restore failure cannot replay every Unity frame.
        _applied = false;
        _lastUserSettings = null;
        // With no effect or no saved settings, nothing is pushed back, but the state is already
        // cleared.
        if (_effect == null) return;
        var source = UserSettings();
        if (source == null) return;
        try
        {
            Apply(_effect, source.Clone());
            Log($"restored latest saved settings: {Describe(source)}");
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"{Tag} camera restore failed: {error}");
        }
    }

    internal void Probe() => Plugin.Log.LogDebug($"{Tag} enabled={_enabled.Value} applied={_applied} " +
        $"cameraEffect={_effect != null} effectEnabled={_effect != null && _effect.enabled} editing={SettingsOpen()} saved={Describe(UserSettings())}");

    private static string Describe(PostFxSettingsGroup value) => value == null ? "unavailable"
        : $"enabled={value.EnablePostFx.Value},filter={value.ColorFilterType.Value}/{value.Intensity.Value}," +
          $"saturation={value.Saturation.Value},colorfulness={value.Colorfulness.Value}";

    private void Log(string message, bool error = false)
    {
        // Identical consecutive messages are logged only once, so the per-frame inactive or
        // suspended message does not flood the log.
        if (_state == message) return; _state = message;
        if (error) Plugin.Log.LogError($"{Tag} {message}"); else Plugin.Log.LogDebug($"{Tag} {message}");
    }

    public void Dispose() { Restore(); _effect = null; }
}
