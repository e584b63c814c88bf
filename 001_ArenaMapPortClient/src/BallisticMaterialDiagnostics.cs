/*
 * Logs projectile hits on the raid's owned map geometry through a Harmony postfix on
 * Shot.HandleCollision, reading the hit collider's BallisticCollider values. Install binds the
 * setting and fills a shared budget of 100 hits, and each logged hit spends one. The patch is
 * registered only when developer options are on, so otherwise the setting has no effect.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Logs each projectile hit on owned map geometry together with the hit surface's
    /// BallisticCollider values. It patches only EFT's `Shot.HandleCollision` with a postfix;
    /// gameplay is untouched, and the hit budget keeps the diagnostic bounded. Developer-only:
    /// without developer options no projectile hook is registered.
    /// </summary>
    internal static class BallisticMaterialDiagnostics
    {
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Hit budget shared by every patched call; it is spent only by hits that pass the
        /// owned-scene check in AfterCollision.
        /// </summary>
        private static int _remaining;

        internal static void Install(Harmony harmony)
        {
            _enabled = Plugin.Instance.Settings.Bind("Combat", "LogMaterialHits", false,
                "Log up to 100 real projectile hits on owned map geometry. Re-enable to reset the budget. " +
                "Diagnostic only; does not change hit or penetration behavior.");
            _remaining = 100;
            // SettingChanged fires on any change, off as well as on, so toggling the setting
            // refills the budget after it reaches zero.
            _enabled.SettingChanged += delegate { _remaining = 100; };
            // The setting is bound before this return, so AfterCollision never sees a null
            // _enabled once the patch is in place.
            if (!DeveloperOptions.Enabled) return;
            // The overload is matched by its (float, Vector3, Vector3) parameters; if the game has
            // no such overload, target is null and no patch is made.
            var target = AccessTools.Method(typeof(EFT.Ballistics.Shot), "HandleCollision",
                new[] { typeof(float), typeof(Vector3), typeof(Vector3) });
            if (target == null) { Plugin.Log.LogWarning("[MaterialHits] Shot.HandleCollision unavailable; diagnostics disabled."); return; }
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(BallisticMaterialDiagnostics), nameof(AfterCollision)));
        }

        private static void AfterCollision(EFT.Ballistics.Shot __instance)
        {
            if (!_enabled.Value || _remaining <= 0) return;
            // An exception while inspecting is logged as a warning and does not reach the game's
            // own collision handling.
            try
            {
                var collider = __instance.HitCollider;
                // Hits outside the raid's scenes return before the decrement, so they never use up
                // the budget.
                if (collider == null || !ArenaMapRaid.IsOwnedScene(collider.gameObject.scene.name)) return;
                _remaining--;
                var ballistic = __instance.HittedBallisticCollider;
                Plugin.Log.LogDebug("[MaterialHits] scene=" + collider.gameObject.scene.name
                    + " collider='" + Path(collider.transform) + "' " + Describe(ballistic)
                    + " defaultFallback=" + (ReferenceEquals(ballistic, __instance._defaultHitBody)).ToString()
                    + " forward=" + __instance.IsForwardHit.ToString()
                    + " state=" + __instance.BulletState.ToString()
                    + " hit=" + __instance.HitPoint.ToString("F3") + " remaining=" + _remaining);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[MaterialHits] inspection failed: " + ex.Message); }
        }

        /// <summary>
        /// The six ballistic values use round-trip "R" invariant formatting and are joined by '/',
        /// in the order penetration level, penetration chance, ricochet, fragmentation, deviation
        /// chance and deviation.
        /// </summary>
        internal static string Describe(EFT.Ballistics.BallisticCollider collider)
        {
            if (collider == null) return "ballistic=<none>";
            return "material=" + collider.TypeOfMaterial.ToString()
                + " preset=" + collider._presetId.ToString()
                + " values=" + string.Join("/", Array.ConvertAll(new[] { collider.PenetrationLevel,
                    collider.PenetrationChance, collider.RicochetChance, collider.FragmentationChance,
                    collider.TrajectoryDeviationChance, collider.TrajectoryDeviation },
                    v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))
                + " surface=" + collider.SurfaceSound.ToString()
                + " hitType=" + collider.HitType.ToString()
                + " netId=" + collider.NetId.ToString();
        }

        /// <summary>
        /// Walks from the leaf to the root and prepends each name, so Wall under Building under
        /// Root gives "Root/Building/Wall".
        /// </summary>
        private static string Path(Transform transform)
        {
            string path = transform.name;
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }
    }
}
