using System;
using EFT.Interactive;
using HarmonyLib;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The teardown of the map's physics props (SmallPhysicsObject.OnDestroy) when a ported map's
    /// scenes unload: the services a prop unregisters from may already be gone, so an exception
    /// thrown there by a prop of the map's own scenes is absorbed (logged once) instead of
    /// breaking the unload. Props of other maps are left alone.
    /// </summary>
    internal static class PhysicsPropTeardownRepairs
    {
        private const string Tag = "[RaidFix]";
        private const string Target = "OnDestroy";
        private static bool _logged;

        internal static void Install(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(SmallPhysicsObject), Target);
            if (!HarmonyPatches.Verify(target, typeof(SmallPhysicsObject), Target))
                return;
            harmony.Patch(target,
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(PhysicsPropTeardownRepairs), nameof(Finalizer))));
            Plugin.Log.LogDebug("[Harmony] patched SmallPhysicsObject." + Target + " (physics prop teardown)");
        }

        /// <summary>A Harmony finalizer: null swallows the exception of a ported map's prop.</summary>
        internal static Exception Finalizer(SmallPhysicsObject __instance, Exception __exception)
        {
            if (__exception == null) return null;
            string scene = null;
            try { scene = __instance != null ? __instance.gameObject.scene.name : null; } catch (Exception) { }
            if (!ArenaMapRaid.IsOwnedScene(scene)) return __exception;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogWarning($"{Tag} a physics prop's teardown threw ({__exception.GetType().Name}: {__exception.Message}) "
                    + $"in {scene}; absorbed on the map's scenes, logged once");
            }
            return null;
        }
    }
}
