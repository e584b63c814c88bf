using System.Reflection;
using HarmonyLib;
using EFT;
using EFT.PostEffects;
using EFT.Weather;

namespace ArenaMapPort.Client
{
    // Skips the native call while the map camera has no eye-burn overlay, so
    // the unguarded dereference of EffectsController._eyeBurn cannot throw.
    internal static class EyeBurnGuardPrefix
    {
        /// <summary>
        /// Null if the field is missing. Every guard below then lets the native code run.
        /// </summary>
        internal static readonly FieldInfo EyeBurnField =
            AccessTools.Field(typeof(EffectsController), "_eyeBurn");

        private static bool _logged;

        /// <summary>
        /// A Harmony prefix that returns false skips the native call.
        /// </summary>
        internal static bool Prefix(EffectsController __instance)
        {
            return !ShouldSkip(__instance);
        }

        private static bool ShouldSkip(EffectsController instance)
        {
            if (!ArenaMapRaid.IsLoaded()) return false;
            // A null EyeBurnField is "cannot tell": the native code runs as authored.
            if (EyeBurnField == null) return false;
            if (EyeBurnField.GetValue(instance) != null) return false;
            // The warning is logged once per session, but the skip happens on every call.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogWarning(
                    "Flashbang eye-burn overlay is unavailable: the map camera lacks this effect.");
            }
            return true;
        }
    }

    // Runs the native call only when Init obtained an eye-burn overlay; a valid
    // overlay follows the unchanged native path.
    internal static class EyeBurnPauseGuardPrefix
    {
        internal static bool Prefix(EffectsController __instance)
        {
            if (!ArenaMapRaid.IsLoaded()) return true;
            if (EyeBurnGuardPrefix.EyeBurnField == null) return true;
            // Returning false skips the native call while the overlay is null.
            return EyeBurnGuardPrefix.EyeBurnField.GetValue(__instance) != null;
        }
    }

    // Skips the native call on a flash accumulator whose screen effect the map
    // camera does not carry.
    internal static class FlashAccumulatorGuardPrefix
    {
        private static bool _logged;

        internal static bool Prefix(EffectsController.FlashAccumulator __instance)
        {
            if (!ArenaMapRaid.IsLoaded()) return true;
            // An accumulator that has its effect runs natively, and one without it is skipped on
            // every call.
            if (__instance._screenEffect != null) return true;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogWarning(
                    "Stun-grenade screen flash is unavailable: the map camera lacks this effect.");
            }
            return false;
        }
    }

    // Skips the blood-on-screen call when the map camera lacks that overlay, and
    // absorbs an exception from the damage handler once the map is loaded so
    // the rest of the hit handling goes on.
    internal static class CombatScreenEffectsGuard
    {
        private static readonly FieldInfo BloodOnScreenField =
            AccessTools.Field(typeof(EffectsController), "_bloodOnScreen");

        /// <summary>
        /// Harmony prefix: returning false skips the blood-on-screen call.
        /// </summary>
        internal static bool Prefix(EffectsController __instance)
        {
            if (!ArenaMapRaid.IsLoaded()) return true;
            if (BloodOnScreenField == null) return true;
            if (BloodOnScreenField.GetValue(__instance) != null) return true;
            if (!_applyDamageLogged)
            {
                _applyDamageLogged = true;
                Plugin.Log.LogWarning(
                    "Bleeding screen overlay is unavailable: the map camera lacks this effect.");
            }
            return false;
        }

        private static bool _applyDamageLogged;
        private static bool _playerDamagedLogged;

        /// <summary>
        /// Harmony finalizer: returning null swallows the exception, and returning it rethrows.
        /// Outside arena maps every exception passes through unchanged.
        /// </summary>
        internal static System.Exception Finalizer(System.Exception __exception)
        {
            if (__exception == null) return null;
            if (!ArenaMapRaid.IsLoaded()) return __exception;
            if (!_playerDamagedLogged)
            {
                _playerDamagedLogged = true;
                Plugin.Log.LogWarning(
                    "[RaidFix] EffectsController.OnPlayerDamaged threw (blur/blood-on-screen hit "
                    + "overlay degraded this raid — recoil kick and special-hit audio still play): "
                    + __exception.GetType().Name + ": " + __exception.Message
                    + " (fix-combat, EffectsController.cs:1288/1460-1470)");
            }
            // Every exception is swallowed once the map is loaded, but only the first is logged.
            return null;
        }
    }
}
