/*
 * Repairs post-processing on the current camera while a ported map is loaded. Install binds the
 * settings, and Plugin.Instance must exist by then. OnCameraChanged then takes the CameraManager's
 * camera and runs three fixes in turn: PrismEffects exposure, TOD cleanup and scattering, and a
 * VolumetricLightRenderer. Each fix tests its own switch and preconditions. A camera that already
 * carries the effect is logged and otherwise left unchanged, so running again on the same camera
 * adds nothing.
 */
using BepInEx.Configuration;
using EFT.CameraControl;
using EFT.Settings.Graphics;
using HarmonyLib;
using System;
using Comfort.Common;
using EFT;
using UnityEngine;

namespace ArenaMapPort.Client
{
    internal static class CameraEffectsRepairs
    {
        /// <summary>
        /// These entries stay null until Install runs; the Apply methods and the Enabled properties
        /// treat a null entry as switched off.
        /// </summary>
        private static ConfigEntry<bool> _fixExposure;
        /// <summary>
        /// These three are read through Value only when ApplyExposureFix switches exposure on, so
        /// an edit takes effect at the next camera change.
        /// </summary>
        private static ConfigEntry<float> _exposureMiddleGrey;
        private static ConfigEntry<float> _exposureLowerLimit;
        private static ConfigEntry<float> _exposureUpperLimit;
        private static ConfigEntry<bool> _enableTodScatteringFix;
        private static ConfigEntry<bool> _enableVolumetricLightRendererFix;
        /// <summary>
        /// Set before binding, so a second Install call returns without binding the entries again.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Last camera reported as already carrying a VolumetricLightRenderer, so repeated calls
        /// with the same camera log that message once.
        /// </summary>
        private static UnityEngine.Camera _volumetricRendererLoggedCamera;

        /// <summary>
        /// Binds the camera repair settings, once.
        /// </summary>
        internal static void Install()
        {
            if (_installed) return;
            _installed = true;

            _fixExposure = Plugin.Instance.Settings.Bind(
                "Camera",
                "FixExposure",
                true,
                "Repairs missing automatic exposure while a donor weather rig is active. Only applies when the camera's exposure is off; cameras with exposure already enabled retain their existing values. This is a fallback repair, not an exposure on/off switch. Next camera setup.");
            _exposureMiddleGrey = Plugin.Instance.Settings.Bind(
                "Camera",
                "ExposureMiddleGrey",
                0.23f,
                "Middle grey used only when FixExposure repairs a camera with exposure off. Does not override an already active donor exposure. Next camera setup.");
            _exposureLowerLimit = Plugin.Instance.Settings.Bind(
                "Camera",
                "ExposureLowerLimit",
                -10.0f,
                "Lower limit used only when FixExposure repairs a camera with exposure off. Does not override an already active donor exposure. Next camera setup.");
            _exposureUpperLimit = Plugin.Instance.Settings.Bind(
                "Camera",
                "ExposureUpperLimit",
                1.3f,
                "Upper limit used only when FixExposure repairs a camera with exposure off. Does not override an already active donor exposure. Next camera setup.");
            _enableTodScatteringFix = Plugin.Instance.Settings.Bind(
                "Camera",
                "EnableTODScatteringFix",
                true,
                "Adds a TOD_Scattering component to the fallback camera while a WeatherRig is active for this map (atmospheric scattering / aerial perspective). Ships with FromLevelSettings=true unchanged this pass — reads our own map's authored LevelSettings.HeightFalloff/ZeroLevel.");
            _enableVolumetricLightRendererFix = Plugin.Instance.Settings.Bind(
                "Camera",
                "EnableVolumetricLightRendererFix",
                true,
                "Adds a VolumetricLightRenderer component to the fallback camera so the scene's own VolumetricLight components (light-shaft/god-ray cones on a few Equator/Bay5 lights) actually render, the way a real camera prefab already carries one on vanilla maps. VolumetricLight/VolumetricLightRenderer both self-destroy on their own next frame if the player's Graphics > Volumetric Light setting is off, same as on a vanilla map — this key does not need to read that setting itself. Takes effect on the next camera change.");
        }

        /// <summary>
        /// Called after a new camera has become current; repairs it while one of the ported maps is loaded.
        /// </summary>
        internal static void OnCameraChanged()
        {
            // Off the ported maps no camera is fetched and nothing is changed.
            if (!ArenaMapRaid.IsLoaded()) return;
            UnityEngine.Camera current = null;
            // A throw from the camera lookup is logged as a warning and treated like a missing
            // camera, so all fixes are skipped instead of the exception leaving this method.
            try { current = EFT.CameraControl.CameraManager.Instance?.Camera; }
            catch (Exception ex) {
                Plugin.Log.LogWarning($"[Camera] CameraManager.Instance.Camera threw: {ex.GetType().Name}: {ex.Message}");
            }
            if (current == null) return;

            // A throw in an earlier fix skips the later ones; the postfix in CameraRepairHooks
            // catches it.
            ApplyExposureFix(current);
            ApplyTodFixes(current);
            ApplyVolumetricLightRendererFix(current);
        }

        private static void ApplyExposureFix(UnityEngine.Camera cam)
        {
            if (_fixExposure == null || !_fixExposure.Value) return;
            // Without an active weather rig for this map the camera keeps its own exposure settings.
            if (!WeatherRig.IsActiveForCurrentMap()) return;

            // A camera without PrismEffects is left alone, because no PrismEffects component is
            // added here.
            if (!cam.TryGetComponent<PrismEffects>(out var prism)) return;
            // Never touch a camera whose exposure is already on; repair only one with exposure off.
            if (prism.useExposure)
            {
                // This only labels the log line: it says donor when the rig uses its donor camera
                // prefab and has one, and otherwise it reports an earlier fallback repair.
                string source = (WeatherRig.UseDonorCameraPrefabForCurrentMap()
                                 && WeatherRig.ActiveRig?.CameraPrefab != null) ? "donor" : "fallback (already fixed for this camera)";
                Plugin.Log.LogDebug($"[Camera] PrismEffects.useExposure already true on '{cam.name}' " +
                    $"(middleGrey={prism.exposureMiddleGrey:0.000} lower={prism.exposureLowerLimit:0.0} " +
                    $"upper={prism.exposureUpperLimit:0.0}) — source={source}, no changes made");
                return;
            }
            // With the default values, exposure goes on with middle grey 0.23 and limits -10.0 to
            // 1.3. The next SetCamera on the same camera then takes the branch above and changes
            // nothing.
            prism.useExposure = true;
            prism.exposureMiddleGrey = _exposureMiddleGrey.Value;
            prism.exposureLowerLimit = _exposureLowerLimit.Value;
            prism.exposureUpperLimit = _exposureUpperLimit.Value;
            Plugin.Log.LogDebug($"[Camera] enabled PrismEffects.useExposure on '{cam.name}' " +
                $"(middleGrey={prism.exposureMiddleGrey:0.000} lower={prism.exposureLowerLimit:0.0} " +
                $"upper={prism.exposureUpperLimit:0.0}) — daytime-and-visuals F2, source=fallback (added)");
        }

        private static void ApplyTodFixes(UnityEngine.Camera cam)
        {
            if (!WeatherRig.IsActiveForCurrentMap()) return;

            var sky = MonoBehaviourSingleton<TOD_Sky>.Instantiated ? MonoBehaviourSingleton<TOD_Sky>.Instance : null;
            // Without an instantiated TOD_Sky, neither the cleanup nor the scattering step runs.
            if (sky == null) return;

            // This removal does not depend on the EnableTODScatteringFix switch, and Unity's
            // Destroy removes the component at the end of the frame, not at once.
            if (cam.TryGetComponent<TOD_Camera>(out var strayCam))
            {
                UnityEngine.Object.Destroy(strayCam);
                Plugin.Log.LogDebug($"[Camera] destroyed stray TOD_Camera on '{cam.name}' (donor camera never carries one — should only fire on the Cam2 fallback path)");
            }

            if (_enableTodScatteringFix != null && _enableTodScatteringFix.Value)
            {
                // An existing TOD_Scattering is reused and not duplicated, but its Sky is still
                // set to the current TOD_Sky in both cases.
                bool added = !cam.TryGetComponent<TOD_Scattering>(out var scattering);
                if (added) scattering = cam.gameObject.AddComponent<TOD_Scattering>();
                ((TOD_ImageEffect)scattering).Sky = sky;
                if (added)
                    Plugin.Log.LogDebug($"[Camera] added TOD_Scattering to '{cam.name}' (FromLevelSettings=true), wired to the active rig's TOD_Sky — daytime-and-visuals F3, source=fallback (added)");
                else
                    Plugin.Log.LogDebug($"[Camera] TOD_Scattering already present on '{cam.name}' — daytime-and-visuals F3, source=donor (already present, no changes made)");
            }
        }

        private static void ApplyVolumetricLightRendererFix(UnityEngine.Camera cam)
        {
            if (_enableVolumetricLightRendererFix == null || !_enableVolumetricLightRendererFix.Value) return;

            // A camera that already carries its own VolumetricLightRenderer gets no second one.
            if (cam.TryGetComponent<VolumetricLightRenderer>(out _))
            {
                // ReferenceEquals compares object identity and skips Unity's overloaded equality,
                // so a different camera replaces the stored one and gets its own message.
                if (!ReferenceEquals(_volumetricRendererLoggedCamera, cam))
                {
                    _volumetricRendererLoggedCamera = cam;
                    Plugin.Log.LogDebug($"[Camera] VolumetricLightRenderer already present on '{cam.name}' — no changes made");
                }
                return;
            }

            // A failure to add the component is logged and contained here, so the method returns
            // normally and only the light shafts are lost.
            try
            {
                cam.gameObject.AddComponent<VolumetricLightRenderer>();
                Plugin.Log.LogDebug($"[Camera] added VolumetricLightRenderer to '{cam.name}' so this map's VolumetricLight components (light-shaft/god-ray cones) render — self-destroys next frame if the player's Graphics > Volumetric Light setting is off, same as a vanilla camera prefab.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Camera] AddComponent<VolumetricLightRenderer> on '{cam.name}' threw: {ex.GetType().Name}: {ex.Message} — volumetric light cones stay unrendered on this camera, everything else in this plugin keeps working.");
            }
        }

        /// <summary>
        /// Read-only switch states for other code; each one reports false until Install has bound
        /// its entry.
        /// </summary>
        internal static bool ExposureFixEnabled => _fixExposure != null && _fixExposure.Value;
        internal static bool TodScatteringFixEnabled => _enableTodScatteringFix != null && _enableTodScatteringFix.Value;
        internal static bool VolumetricLightRendererFixEnabled => _enableVolumetricLightRendererFix != null && _enableVolumetricLightRendererFix.Value;
    }
}
