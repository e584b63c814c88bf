using System.Reflection;
using EFT.CameraControl;
using HarmonyLib;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// No-EffectsController fallback camera (e.g. a 10.8 Cam2 body before the
    /// EffectsController copy): EFT's AbstractState.SetCamera calls
    /// RainController.ScreenWater = EffectsController.ScreenWater without a
    /// guard -> NRE, and _screenWater stays null, so /rain stops rendering on
    /// the lens (streaks still render in the world). Replicate SetCamera
    /// without the broken copy, deriving _screenWater from whatever reached
    /// the manager (usually null here).
    /// </summary>
    internal static class RainControllerCameraGuard
    {
        /// <summary>
        /// These lookups give null if a private field is renamed, and the prefix then leaves
        /// vanilla alone.
        /// </summary>
        private static readonly FieldInfo CameraField = AccessTools.Field(typeof(RainController), "_camera");
        private static readonly FieldInfo ScreenWaterField = AccessTools.Field(typeof(RainController), "_screenWater");
        private static readonly FieldInfo RainScreenDropsField = AccessTools.Field(typeof(RainController), "_rainScreenDrops");
        private static bool _logged;

        /// <summary>
        /// This is a Harmony prefix: returning false skips the original SetCamera.
        /// </summary>
        internal static bool Prefix(RainController.AbstractState __instance, CameraManager cameraManager)
        {
            // Outside arena-map raids the vanilla method always runs.
            if (!ArenaMapRaid.IsLoaded() || cameraManager == null)
            {
                return true;
            }

            EffectsController effectsController = cameraManager.EffectsController;
            RainController controller = __instance?.Controller;

            // Normal path (10.7, or after a successful copy): let vanilla run.
            if (controller == null || effectsController != null && effectsController.RainScreenDrops != null)
            {
                return true;
            }

            // Partial replication is worse than the vanilla path, so a missing field defers to it.
            if (CameraField == null || ScreenWaterField == null || RainScreenDropsField == null)
            {
                return true;
            }

            if (cameraManager.Camera != null)
            {
                // With no camera, _camera keeps whatever the controller already held.
                CameraField.SetValue(controller, cameraManager.Camera.transform);
            }

            if (controller._depthPhotograper != null)
            {
                controller._depthPhotograper.Render();
            }

            // EffectsController.ScreenWater only — same value vanilla would
            // assign on a 10.7 camera (skips the missing RainScreenDrops only).
            ScreenWaterField.SetValue(controller, effectsController != null ? effectsController.ScreenWater : null);
            // Cleared explicitly so no screen-drop reference from an earlier camera survives.
            RainScreenDropsField.SetValue(controller, null);

            // Logged once per process, as SetCamera can run on every camera change.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogDebug(
                    "[RaidFix] camera has no RainScreenDrops (fallback Cam2) — skipped RainController's screen-drop init; rain on the lens is disabled");
            }

            return false;
        }
    }
}
