/*
 * Hooks the camera repairs onto camera changes. It patches CameraManager.SetCamera(Camera) with a
 * postfix and releases the tunings when a scene mapped to a ported map unloads. On each SetCamera,
 * the postfix runs CameraEffectsRepairs and then the bloom, anamorphic flare and HDR tunings.
 */
using System;
using EFT.CameraControl;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client
{
    internal static class CameraRepairHooks
    {
        internal static void Install(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(CameraManager), nameof(CameraManager.SetCamera), new[] { typeof(UnityEngine.Camera) });
            // When Verify rejects the lookup, neither the patch nor the sceneUnloaded handler is
            // installed.
            if(!HarmonyPatches.Verify(target, typeof(CameraManager), nameof(CameraManager.SetCamera))) return;
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(CameraRepairHooks), nameof(AfterSetCamera)));
            // A new handler is added on each Install call and is never removed.
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += (scene) =>
            {
                if (ArenaMapRaid.MapForScriptsScene(scene.name) != null) Release();
            };
            Plugin.Log.LogDebug("[Camera] patched CameraManager.SetCamera; repairs survive manager disposal");
        }

        // Loaded check first: off the ported maps the repairs are released and only diagnostics run.
        private static void AfterSetCamera(CameraManager __instance)
        {
            if (!ArenaMapRaid.IsLoaded()) { Release(); HdrImageTuning.LogDiagnostics(); return; }
            if (__instance.Camera == null) return;
            // Only this call is guarded: a failure is logged and the tunings below still run.
            try { CameraEffectsRepairs.OnCameraChanged(); }
            catch(Exception ex) { Plugin.Log.LogError($"[Camera] repair failed: {ex}"); }
            BloomTuning.ApplyToCurrentCamera("camera set");
            AnamorphicFlareTuning.ApplyToCurrentCamera("camera set");
            HdrImageTuning.OnCameraChanged();
        }

        /// <summary>Drops the in-session bookkeeping of the rendering tunings.</summary>
        private static void Release()
        {
            HdrImageTuning.Release();
            BloomTuning.Release();
            AnamorphicFlareTuning.Release();
        }
    }
}
