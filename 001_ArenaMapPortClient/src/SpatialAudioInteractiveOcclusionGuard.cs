using System;
using ArenaMapPort.Client;
using UnityEngine;

namespace ArenaMapPort.Client;

/// <summary>
/// Guards SpatialAudioSystem.ProcessInteractiveObjectOcclusion while the arena map is loaded:
/// skips it before the audio system is initialized and swallows (and logs a few of) its exceptions.
/// </summary>
internal static class SpatialAudioInteractiveOcclusionGuard
{
    private static int _throwLogged;

    /// <summary>
    /// Returning false skips the original method, so it runs only once the audio system is
    /// initialized or when the arena map is not loaded.
    /// </summary>
    internal static bool Prefix() => Audio.SpatialSystem.SpatialAudioSystem.Initialized || !ArenaMapRaid.IsLoaded();

    internal static Exception Finalizer(Exception __exception)
    {
        if (__exception == null) return null;
        // Outside the arena map, exceptions are passed on unchanged.
        if (!ArenaMapRaid.IsLoaded()) return __exception;
        // The post-increment means only the first five failures are logged.
        if (_throwLogged++ < 5)
            Plugin.Log.LogWarning("[RaidFix] SpatialAudioSystem.ProcessInteractiveObjectOcclusion threw " +
                                  "(interactive-object occlusion sound skipped): " +
                                  __exception.GetType().Name + ": " + __exception.Message);
        // Returning null swallows the exception.
        return null;
    }
}

/// <summary>
/// Sets <c>isTrigger = true</c> on spawn-point markers' colliders while the arena map is loaded,
/// so a solid marker collider cannot trap the player at spawn.
/// </summary>
internal static class SpawnColliderRepairs
{
    internal static void Postfix(EFT.Game.Spawning.SpawnPointMarker __instance)
    {
        if (__instance == null || !ArenaMapRaid.IsLoaded()) return;
        MakeTrigger(__instance);
    }
    internal static void EnsureAllTriggers()
    {
        // The Postfix only covers markers as they come in, so this catches markers that already
        // exist.
        foreach (var m in UnityEngine.Object.FindObjectsOfType<EFT.Game.Spawning.SpawnPointMarker>()) MakeTrigger(m);
    }
    private static void MakeTrigger(EFT.Game.Spawning.SpawnPointMarker marker)
    {
        // Prefer the marker's own collider field, and fall back to any Collider on the same
        // object.
        var col = marker._collider != null ? marker._collider : marker.GetComponent<Collider>();
        // Colliders that are already triggers are skipped, so each one is changed and logged at
        // most once.
        if (col != null && !col.isTrigger)
        {
            col.isTrigger = true;
            Plugin.Log.LogDebug("[RaidFix] set isTrigger=true on '" + marker.gameObject.name +
                                "'s spawn collider (was solid — the player would otherwise spawn embedded in it, unable to move; see SpawnColliderRepairs' own doc comment for the full BSG-code root-cause chain)");
        }
    }
}
