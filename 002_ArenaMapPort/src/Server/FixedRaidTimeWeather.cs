using System;
using System.Reflection;
using ArenaMapPort.Shared;
using HarmonyLib;
using SPTarkov.Reflection.Patching;
using SPTarkov.Server.Core.Helpers.InRaid;
using SPTarkov.Server.Core.Models.Enums;

namespace ArenaMapPort.Server;

/// <summary>
/// Server half of "fixed raid times": a prefix on WeatherHelper.IsNightTime answers
/// night for the PAST variant and day for CURR on maps that use fixed start times, and
/// defers to the backend clock for every other map.
/// </summary>
public static class FixedRaidTimeWeather
{
    public const string PatchHarmonyId = "com.vallerel.ArenaMapPort.fixedRaidTime";

    /// <summary>
    /// This returns true only when it decides the answer. Variants other than CURR and PAST return
    /// false with isNight false. The map key match ignores case, unlike the ordinal keys in the
    /// status store.
    /// </summary>
    public static bool TryResolveNightTime(string? mapKey, DateTimeEnum timeVariant, out bool isNight)
    {
        isNight = false;
        if (timeVariant != DateTimeEnum.CURR && timeVariant != DateTimeEnum.PAST)
            return false;
        // Gate on the generic capability, never the PMC key: a map
        // that does NOT fix its times keeps the backend clock untouched.
        foreach (var descriptor in ArenaMapRegistry.All)
        {
            if (!descriptor.UsesFixedStartTimes) continue;
            if (!string.Equals(descriptor.Key, mapKey, StringComparison.OrdinalIgnoreCase)) continue;
            // PAST means night and CURR means day, whatever the backend clock says.
            isNight = timeVariant == DateTimeEnum.PAST;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Any exception during enabling becomes a warning and a false return. Registration and status
    /// are unaffected.
    /// </summary>
    public static bool TryInstall(Action<string> info, Action<string> warn)
    {
        try
        {
            new NightTimePatch().Enable();
            info("Fixed raid times: server night equipment follows the selected day/night variant on configured Arena maps.");
            return true;
        }
        catch (Exception ex)
        {
            warn("Fixed raid times server patch FAILED (" + ex.GetType().Name + ": " + ex.Message + "); "
                + "night equipment will still follow the backend clock.");
            return false;
        }
    }

    private sealed class NightTimePatch : AbstractPatch
    {
        public NightTimePatch() : base(PatchHarmonyId) { }

        /// <summary>
        /// The parameter types pin the (DateTimeEnum, string) overload.
        /// </summary>
        protected override MethodBase GetTargetMethod()
            => AccessTools.Method(typeof(WeatherHelper), nameof(WeatherHelper.IsNightTime),
                new[] { typeof(DateTimeEnum), typeof(string) });

        [PatchPrefix]
        private static bool Prefix(DateTimeEnum timeVariant, string? mapLocation, ref bool __result)
        {
            // Returning true lets the original IsNightTime run. Returning false skips it and uses
            // the __result set here.
            if (!TryResolveNightTime(mapLocation, timeVariant, out var isNight))
                return true; // unchanged maps keep the backend clock
            __result = isNight;
            return false;
        }
    }
}
