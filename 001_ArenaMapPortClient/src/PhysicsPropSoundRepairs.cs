using System;
using EFT.Interactive;
using HarmonyLib;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The impact sounds of the map's physics props (SmallPhysicsObject.OnCollisionEnter): a prop
    /// on a ported map plays only while the game's audio (BetterAudio) is up, is skipped while
    /// NoiseProbe's A/B switch mutes props, and an exception from its sound code is absorbed
    /// so the collision itself goes on. Each outcome is noted in the noise probe
    /// (1 played, 2 muted, 0 skipped). Other maps run the native code untouched.
    /// </summary>
    internal static class PhysicsPropSoundRepairs
    {
        private const string Tag = "[RaidFix]";
        private const string Target = "OnCollisionEnter";

        internal const int Skipped = 0, Played = 1, Muted = 2;

        private static bool _skipLogged;
        private static bool _errorLogged;

        internal static void Install(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(SmallPhysicsObject), Target);
            if (!HarmonyPatches.Verify(target, typeof(SmallPhysicsObject), Target))
                return;
            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(PhysicsPropSoundRepairs), nameof(Prefix))),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(PhysicsPropSoundRepairs), nameof(Finalizer))));
            Plugin.Log.LogDebug("[Harmony] patched SmallPhysicsObject." + Target + " (physics prop sounds)");
        }

        /// <summary>A Harmony prefix: returning false skips the prop's impact sound.</summary>
        internal static bool Prefix(SmallPhysicsObject __instance)
        {
            if (!ArenaMapRaid.IsLoaded()) return true;
            if (NoiseProbe.PropsMuted && DeveloperOptions.Enabled)
            {
                NoiseProbe.NoteProp(__instance, Muted);
                return false;
            }
            if (!MonoBehaviourSingleton<BetterAudio>.Instantiated)
            {
                NoiseProbe.NoteProp(__instance, Skipped);
                if (!_skipLogged)
                {
                    _skipLogged = true;
                    Plugin.Log.LogDebug($"{Tag} physics prop impact skipped: no BetterAudio yet (logged once)");
                }
                return false;
            }
            NoiseProbe.NoteProp(__instance, Played);
            return true;
        }

        /// <summary>A Harmony finalizer: null swallows the exception on a ported map.</summary>
        internal static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            if (!ArenaMapRaid.IsLoaded()) return __exception;
            if (!_errorLogged)
            {
                _errorLogged = true;
                Plugin.Log.LogWarning($"{Tag} a physics prop's impact sound threw ({__exception.GetType().Name}: "
                    + $"{__exception.Message}); absorbed on this map, logged once");
            }
            return null;
        }
    }
}
