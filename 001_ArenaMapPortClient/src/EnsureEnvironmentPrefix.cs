/*
 * Before a raid on a ported arena map, creates a bare GameObject for each missing environment
 * singleton: EnvironmentManager, ObservedCullingManager and, unless the config turns it off,
 * CullingManager. Nothing is replaced when an instance already exists, so repeated calls add
 * nothing. BindConfig registers the CullingManager switch. If Prefix runs before BindConfig, the
 * entry is null and the CullingManager step still runs, the same as the default of true.
 */
using BepInEx.Configuration;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client;

/// Creates the environment singletons a ported map lacks before a raid starts:
/// EnvironmentManager, ObservedCullingManager and, if enabled, CullingManager. Each one is
/// only created when no instance exists yet.
internal static class EnsureEnvironmentPrefix
{
    /// <summary>
    /// Stays null until BindConfig runs; Prefix treats null as enabled.
    /// </summary>
    private static ConfigEntry<bool>? _enableCullingManagerFallback;

    /// <summary>
    /// Registers the switch with a default of true. Prefix reads the value on each call, so a
    /// change applies on the next call.
    /// </summary>
    internal static void BindConfig()
    {
        _enableCullingManagerFallback = Plugin.Instance.Settings.Bind(
            "Environment", "EnableCullingManagerFallback", true,
            "Creates a bare CullingManager singleton (per-light visibility/intensity culling for "
            + "CullingLightObject-tagged lights) when none exists, the same way this class already "
            + "creates EnvironmentManager/ObservedCullingManager. Without it every "
            + "CullingLightObject on this map queues into CullingManager's static early-objects "
            + "list and never registers, so its distance/frustum fade never runs. Takes effect at "
            + "the next raid start.");
    }

    internal static void Prefix()
    {
        // On any other map the method returns at once, and no object is created.
        if (!ArenaMapRaid.IsLoaded())
            return;

        if (EnvironmentManagerBase.Instance == null)
        {
            var go = new UnityEngine.GameObject("EnvironmentManager(ArenaFallback)");
            go.AddComponent<EFT.EnvironmentEffect.EnvironmentManager>();
            Plugin.Log.LogDebug("[RaidFix] created missing EnvironmentManager singleton (bare — no indoor triggers authored for this map, always-Outdoor; Equator/Bay5 author their own real one instead, see RainCoverImporter.cs)");
        }

        // Uses Comfort's Singleton<T>.Instantiated flag instead of an Instance null check, because
        // ObservedCullingManager registers through that helper.
        if (!Comfort.Common.Singleton<ObservedCullingManager>.Instantiated)
        {
            var go = new UnityEngine.GameObject("ObservedCullingManager(ArenaFallback)");
            go.AddComponent<ObservedCullingManager>();
            Plugin.Log.LogDebug("[RaidFix] created missing ObservedCullingManager singleton (observed-body visibility culling)");
        }

        // CullingManager is not Comfort.Common.Singleton-based, so it needs its own instance
        // check rather than Singleton<T>.Instantiated.
        if (_enableCullingManagerFallback == null || _enableCullingManagerFallback.Value)
        {
            // Only checked when the switch is on, so turning it off never removes a CullingManager
            // created in an earlier raid.
            if (CullingManager.Instance == null)
            {
                var cullingGo = new UnityEngine.GameObject("CullingManager (ArenaMapPort fallback)");
                cullingGo.AddComponent<CullingManager>();
                Plugin.Log.LogDebug("[Environment] created missing CullingManager singleton (per-light visibility/intensity culling — every CullingLightObject on this map queued itself into CullingManager's static early-objects list at its own Start(); CullingManager.Awake() drains that list right after setting Instance, so creation order relative to scene load does not matter)");
            }
        }
    }
}
