using EFT;
using UnityEngine;

namespace ArenaMapPort.Client
{
    // Creates the AIStationaryController a ported map lacks before BotsController.Init reads it:
    // BSG maps carry one in their scene, the ported maps none. It is created only when no instance
    // exists, so a map that brings its own keeps it. Other maps are left untouched.
    internal static class AIStationaryControllerEnsurePrefix
    {
        internal const string ObjectName = "AIStationaryController(ArenaFallback)";

        /// <summary>
        /// Harmony prefix; it never skips the native call.
        /// </summary>
        internal static void Prefix()
        {
            if (!ArenaMapRaid.IsLoaded()) return;
            try
            {
                if (UnityEngine.Object.FindObjectOfType<AIStationaryController>() != null) return;
                new GameObject(ObjectName).AddComponent<AIStationaryController>();
                Plugin.Log.LogDebug("[RaidFix] created missing AIStationaryController (no stationary weapons authored for this map)");
            }
            catch (System.Exception ex)
            {
                // Init still runs; only the bots' stationary-weapon lookup is left without a controller.
                Plugin.Log.LogWarning("[RaidFix] could not create the AIStationaryController: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
