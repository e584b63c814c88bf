/*
 * SpatialAudioProbe always binds its two config entries. Only with developer options does it patch
 * three BetterSource/occluder methods and add a Runner. The Runner creates a silent looping source
 * once a raid has started, registers it for occlusion, and periodically logs the filter and
 * occlusion values the postfixes captured for that one source. The other three classes are Harmony
 * patch bodies that only act while a map raid is loaded. They fill null settings on a created
 * SpatialAudioSystem, skip Initialize unless NativeSpatialAudio.Prepare accepts it, and turn
 * ProcessSourceOcclusion into a -1 result when the system is uninitialized or the call throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ArenaMapPort.Shared;
using Audio.SpatialSystem;
using Audio.SpatialSystem.Data;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Optional diagnostic: a silent remote sound run through native
    /// occlusion, logging its room, filter and volume results.
    /// </summary>
    internal static class SpatialAudioProbe
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<Vector3> _position;
        private static BetterSource _source;
        private static GameObject _object;
        private static AudioClip _silence;
        private static SpatialAudioSystem _system;
        private static int _container = -1;
        private static float _lowPass = 22000f;
        private static float _highPass;
        private static float _propagation;
        private static float _obstruction;
        private static float _occlusion;
        /// <summary>
        /// Stays -1 until ApplyPostfix records a room; Stop sets it back to -1.
        /// </summary>
        private static short _sourceRoom = -1;
        private static float _nextLog;

        internal static void Install(Harmony harmony)
        {
            _enabled = Plugin.Instance.Settings.Bind("Audio diagnostics", "SpatialProbe", false,
                "Test only: run a silent remote sound through native wall/portal attenuation. Logs actual room, volume and filter results. Live; off releases it.");
            _position = Plugin.Instance.Settings.Bind("Audio diagnostics", "SpatialProbePosition", Vector3.zero,
                "World position of the silent remote acoustic test source. Live. Does not change the player's room or any map geometry.");
            // The entries are bound even without developer options, but then no patches or Runner
            // exist and the switches do nothing.
            if (!DeveloperOptions.Enabled) return;
            harmony.Patch(AccessTools.Method(typeof(BetterSource), "SetLowPassFilterParameters"),
                postfix: new HarmonyMethod(typeof(SpatialAudioProbe), nameof(LowPassPostfix)));
            harmony.Patch(AccessTools.Method(typeof(BetterSource), "SetHighPassFilterParameters"),
                postfix: new HarmonyMethod(typeof(SpatialAudioProbe), nameof(HighPassPostfix)));
            harmony.Patch(AccessTools.Method(typeof(SpatialAudioOccluder), "ApplyOcclusionToSource"),
                postfix: new HarmonyMethod(typeof(SpatialAudioProbe), nameof(ApplyPostfix)));
            Plugin.Instance.gameObject.AddComponent<Runner>();
        }

        private static void LowPassPostfix(BetterSource __instance, float cutoffFreq)
        {
            // The postfixes run for every BetterSource; the reference comparison keeps only the
            // probe.
            if (__instance == _source) _lowPass = cutoffFreq;
        }

        private static void HighPassPostfix(BetterSource __instance, float cutoffFreq)
        {
            if (__instance == _source) _highPass = cutoffFreq;
        }

        private static void ApplyPostfix(SpatialAudioOccluder __instance, BetterSource source)
        {
            if (source != _source) return;
            // Copies the occluder results right after the native call for the next log.
            _sourceRoom = __instance.SourceContainer.CurrentAudioRoom.ID;
            _propagation = __instance.PropagationEffect;
            _obstruction = __instance.ObstructionEffect;
            _occlusion = __instance.OcclusionEffect;
        }

        public sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                try
                {
                    var state = NativeSpatialAudio.Current;
                    // Turning the option off, or losing the finished native state, releases the
                    // probe; Stop returns early when there is nothing to release.
                    if (!_enabled.Value || state == null || !state.Finished || !SpatialAudioSystem.Initialized)
                    {
                        Stop(); return;
                    }
                    // Until the listener is in a valid room and the game has started, the runner
                    // waits without tearing anything down.
                    if (!state.System.ListenerCurrentRoom.IsValid || GamePlayerOwner.MyPlayer == null || !Singleton<AbstractGame>.Instantiated || Singleton<AbstractGame>.Instance.Status != GameStatus.Started)
                    {
                        return;
                    }
                    if (_source == null)
                    {
                        _system = state.System;
                        _object = new GameObject("ArenaMapPort Silent Acoustic Probe");
                        _object.transform.SetParent(state.Root.transform, false);
                        _object.transform.position = _position.Value;
                        // 22050 samples at 22050 Hz, mono, gives one second of silence, which
                        // loops.
                        _silence = AudioClip.Create("ArenaMapPort silent diagnostic", 22050, 1, 22050, false);
                        _source = MonoBehaviourSingleton<BetterAudio>.Instance.GetSource(BetterAudio.AudioSourceGroupType.Environment, true, true);
                        _source.Position = _position.Value;
                        _source.SetRolloff(120f); _source.SetSpatialBlend(1f);
                        _source.IncludeInOcclusionProcess(true); _source.EnabledEQ(true); _source.Loop = true;
                        _source.Play(_silence, null, 1f, 1f, false, false);
                        // The container index is kept for UnregisterContainer in Stop; -1 means
                        // not registered.
                        _container = _system.ProcessSourceOcclusion(_object, _source, EOcclusionTest.Raycast, 30000f, Vector3.zero, false);
                        // The first log comes 2 seconds after creation, then every 3 seconds.
                        _nextLog = Time.unscaledTime + 2f;
                    }
                    // Position is set again every frame so that live edits of SpatialProbePosition
                    // move the probe.
                    _object.transform.position = _position.Value;
                    _source.Position = _position.Value;
                    if (Time.unscaledTime >= _nextLog)
                    {
                        _nextLog = Time.unscaledTime + 3f;
                        Log();
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[Acoustics] diagnostic failed: " + ex);
                    // Writing false to the setting stops the runner from retrying every frame
                    // after a failure.
                    _enabled.Value = false;
                    Stop();
                }
            }
        }

        internal static void Stop()
        {
            if (_source == null && _object == null) return;
            // A container is only unregistered while the system is still initialized and one was
            // registered.
            if (_system != null && SpatialAudioSystem.Initialized && _container >= 0)
                _system.UnregisterContainer(_container);
            _container = -1;
            if (_source != null) _source.Release();
            _source = null; _system = null;
            if (_object != null) UnityEngine.Object.Destroy(_object);
            if (_silence != null) UnityEngine.Object.Destroy(_silence);
            _object = null; _silence = null;
            _sourceRoom = -1;
            Plugin.Log.LogDebug("[Acoustics] silent probe released");
        }

        internal static void Log()
        {
            if (_source == null || _system == null) return;
            var listener = _system.ListenerCurrentRoom;
            // The null-conditional operators keep a missing listener room from throwing here.
            Plugin.Log.LogDebug("[Acoustics] probe listener=" + listener?.ID + "/" + listener?.Name + "/" + listener?.Type +
                " source=" + _sourceRoom + "@" + _source.Position.ToString("F2") + " container=" + _container + " playing=" + _source.PlayBackState +
                " audioPlaying=" + _source.source1.isPlaying + " samples=" + _source.source1.timeSamples +
                " propagation=" + _propagation.ToString("F4") + " obstruction=" + _obstruction.ToString("F4") + " occlusion=" + _occlusion.ToString("F4") +
                " appliedVolume=" + _source.OcclusionVolumeFactor.ToString("F4") + " LPF=" + _lowPass.ToString("F1") + " HPF=" + _highPass.ToString("F1"));
        }
    }

    /// <summary>
    /// Postfix: while a map raid is loaded, gives the created
    /// SpatialAudioSystem a blank AudioOcclusionSettings instance and a
    /// default pools config where either is null.
    /// </summary>
    internal static class SpatialAudioCreateDefaultsPostfix
    {
        internal static void Postfix(SpatialAudioSystem __result)
        {
            // A null system, or no map raid loaded, leaves the result untouched.
            if (__result == null || !ArenaMapRaid.IsLoaded()) return;
            if (__result.OcclusionSettings == null)
            {
                __result.OcclusionSettings = ScriptableObject.CreateInstance<AudioOcclusionSettings>();
                Plugin.Log.LogDebug("[RaidFix] SpatialAudioSystem.OcclusionSettings was null (scene carries no SpatialAudioSystem) — assigned a blank AudioOcclusionSettings instance");
            }
            if (__result.poolsConfig == null)
            {
                __result.poolsConfig = new Audio.SpatialSystem.Utils.SpatialAudioPoolsConfig();
                Plugin.Log.LogDebug("[RaidFix] SpatialAudioSystem.poolsConfig was null — assigned class defaults");
            }
        }
    }

    /// <summary>
    /// Prefix: while a map raid is loaded and native acoustics are not
    /// prepared, skips Initialize with a completed task and leaves the
    /// system uninitialized. Postfix: lets a prepared state observe the
    /// initialization.
    /// </summary>
    internal static class SpatialAudioInitSkipPrefix
    {
        internal static bool Prefix(SpatialAudioSystem __instance, ref CancellationToken token, ref Task __result, out NativeSpatialAudio.State __state)
        {
            // The out state must be assigned on every path; null tells the postfix there is
            // nothing to observe.
            __state = null;
            if (!ArenaMapRaid.IsLoaded()) return true;
            // Prepare may replace the token by reference; when it returns true, the original
            // Initialize runs.
            if (NativeSpatialAudio.Prepare(__instance, ref token, out __state)) return true;
            // Returning false skips Initialize. The completed task lets awaiting callers continue,
            // and Initialized = false keeps SpatialAudioOcclusionGuard's prefix active.
            __result = Task.CompletedTask;
            SpatialAudioSystem.Initialized = false;
            Plugin.Log.LogDebug("[RaidFix] skipped SpatialAudioSystem.Initialize (native acoustics disabled or no accepted source package for this map)");
            return false;
        }

        internal static void Postfix(ref Task __result, NativeSpatialAudio.State __state)
        {
            // The returned task is wrapped only when Prepare produced a ready state.
            if (__state != null && __state.Ready) __result = NativeSpatialAudio.ObserveInitialization(__result, __state);
        }
    }

    /// <summary>
    /// Prefix+finalizer: while a map raid is loaded, ProcessSourceOcclusion
    /// returns -1 ("not registered") instead of running when the audio
    /// system is not initialized, and instead of throwing; sounds then play
    /// unoccluded.
    /// </summary>
    internal static class SpatialAudioOcclusionGuard
    {
        /// <summary>
        /// Counts throws so that only the first five are logged.
        /// </summary>
        private static int _throwLogged;

        internal static bool Prefix(ref int __result)
        {
            // The original runs when the system is initialized or no map raid is loaded.
            if (SpatialAudioSystem.Initialized || !ArenaMapRaid.IsLoaded()) return true;
            __result = -1;
            return false;
        }

        internal static Exception Finalizer(Exception __exception, ref int __result)
        {
            // In a Harmony finalizer, returning null swallows the exception and returning it
            // rethrows; outside a map raid the exception passes through unchanged.
            if (__exception == null) return null;
            if (!ArenaMapRaid.IsLoaded()) return __exception;
            __result = -1;
            // The post-increment logs while the count is 0 to 4, giving five warnings; later
            // throws are swallowed silently.
            if (_throwLogged++ < 5) Plugin.Log.LogWarning("[RaidFix] SpatialAudioSystem.ProcessSourceOcclusion threw (sound degraded to unoccluded): " + __exception.GetType().Name + ": " + __exception.Message);
            return null;
        }
    }
}
