/*
 * Redirects SAIN's location lookup while an arena map is loaded. SAIN's LocationClass is found by
 * reflection, and a Harmony prefix on its findLocation writes a configured ELocation value into
 * the Location property and sets _foundLocation, so SAIN uses that vanilla map's per-location
 * settings. BindConfig must run before TryInstall, because installation validates the entries
 * BindConfig binds and the prefix reads them. The prefix reads each arena's own entry, except on
 * Equator, where it picks the day or night entry from the current Equator profile; names that do
 * not parse fall back to Factory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EFT;
using HarmonyLib;
using UnityEngine.SceneManagement;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    internal static class SainLocationShim
    {
        /// <summary>
        /// Member names below are looked up by reflection, so if SAIN renames one, TryInstall
        /// returns false instead of the game failing at a call site.
        /// </summary>
        private const string SainLocationClass = "SAIN.Components.LocationClass";
        private const string FindLocationMethod = "findLocation";
        private const string LocationProperty = "Location";
        private const string FoundField = "_foundLocation";
        /// <summary>
        /// Used whenever a configured name does not parse; TryInstall refuses to patch unless this
        /// name is a defined member of SAIN's enum, so the prefix's last fallback can resolve.
        /// </summary>
        private const string FallbackLocation = "Factory";

        private static ConfigEntry<string> _equatorDay;
        private static ConfigEntry<string> _equatorNight;

        /// <summary>
        /// Filled by TryInstall from SAIN's Location property and _foundLocation field; the prefix
        /// is patched in only after all of them resolved, so it uses them without null checks.
        /// </summary>
        private static MethodInfo _locationSetter;
        private static FieldInfo _foundLocation;
        private static Type _eLocation;
        /// <summary>
        /// Arena key last written to the debug log, so the prefix logs once per map; cleared when
        /// that map's scripts scene unloads.
        /// </summary>
        private static string _loggedForMap;
        private static readonly Dictionary<string, ConfigEntry<string>> _configs =
            new Dictionary<string, ConfigEntry<string>>();

        internal static void BindConfig()
        {
            // Resetting on unload lets the next raid on the same map log its location again.
            SceneManager.sceneUnloaded += scene =>
            {
                if (ArenaMapRaid.MapForScriptsScene(scene.name) != null) _loggedForMap = null;
            };

            foreach (var arena in ArenaMapRegistry.All)
            {
                // Equator defaults to Interchange and Bay5 to Customs; any other arena defaults to
                // Factory.
                string defaultValue = arena.Key == ArenaMapRegistry.Equator.Key ? "Interchange"
                    : arena.Key == ArenaMapRegistry.Bay5.Key ? "Customs"
                    : FallbackLocation;
                _configs[arena.Key] = Plugin.Instance.Settings.Bind(
                    "Bots (" + arena.Key + ")", "SainLocation", defaultValue,
                    "bots-stage1 — the vanilla location SAIN treats this map as, for its " +
                    "per-location difficulty settings (SAIN's ELocation names: Factory, FactoryNight, " +
                    "Customs, GroundZero, Reserve, Streets, Lighthouse, Shoreline, Labs, " +
                    "Woods, Interchange, Terminal, Town, Labyrinth). Only " +
                    "read while SAIN is installed. Takes effect on the next raid.");
            }

            // Equator's per-time-of-day entries; the prefix reads these instead of Equator's
            // per-map entry.
            _equatorDay = Plugin.Instance.Settings.Bind(
                "Bots (arena_equator Day)", "SainLocation", FallbackLocation,
                "Vanilla SAIN location used for Equator's 12:00 Day profile. Takes effect on the next raid.");
            _equatorNight = Plugin.Instance.Settings.Bind(
                "Bots (arena_equator Night)", "SainLocation", "FactoryNight",
                "Vanilla SAIN location used for Equator's 00:00 Night profile. FactoryNight is SAIN's " +
                "native enum name; Factory_Night is also accepted. Takes effect on the next raid.");
        }

        /// <summary>
        /// Returns true if the patch was installed.
        /// </summary>
        internal static bool TryInstall(Harmony harmony)
        {
            Type locClass = AccessTools.TypeByName(SainLocationClass);
            if (locClass == null)
            {
                Plugin.Log.LogDebug("[SAIN] SAIN not loaded — location shim not installed (nothing to do).");
                return false;
            }

            MethodInfo findLocation = AccessTools.Method(locClass, FindLocationMethod);
            PropertyInfo locationProperty = AccessTools.Property(locClass, LocationProperty);
            // nonPublic: true also returns a private or internal setter; the property's type is
            // taken as SAIN's ELocation enum.
            _locationSetter = locationProperty?.GetSetMethod(nonPublic: true);
            _eLocation = locationProperty?.PropertyType;
            _foundLocation = AccessTools.Field(locClass, FoundField);
            // Every reflected member must exist and the property type must be an enum, otherwise
            // nothing is patched and SAIN runs unchanged.
            if (findLocation == null || _locationSetter == null || _eLocation == null || !_eLocation.IsEnum || _foundLocation == null)
            {
                Plugin.Log.LogWarning(
                    "[SAIN] SAIN.Components.LocationClass does not look like the 2026-09 SAIN build " +
                    $"(findLocation={findLocation != null} Location.set={_locationSetter != null} " +
                    $"enum={_eLocation?.Name ?? "null"} " +
                    $"_foundLocation={_foundLocation != null}) — shim not installed; SAIN will log its " +
                    "own location error each tick.");
                return false;
            }

            if (ParseOrNull(FallbackLocation) == null)
            {
                Plugin.Log.LogWarning($"[SAIN] '{FallbackLocation}' is not a member of {_eLocation.FullName} — shim not installed.");
                return false;
            }

            // Validation only warns; values stay as entered and the prefix falls back on each
            // call. Equator's per-map entry is skipped because Equator reads the day and night
            // entries.
            foreach (var kvp in _configs)
                if (kvp.Key != ArenaMapRegistry.Equator.Key) ValidateEntry(kvp.Value);
            ValidateEntry(_equatorDay);
            ValidateEntry(_equatorNight);

            harmony.Patch(findLocation,
                prefix: new HarmonyMethod(typeof(SainLocationShim), nameof(FindLocationPrefix)));
            Plugin.Log.LogDebug("[Harmony] patched SAIN.Components.LocationClass.findLocation (bots-stage1 SAIN location shim)");
            return true;
        }

        /// <summary>
        /// Maps a config string to a defined ELocation value, or null. Matching ignores case and
        /// surrounding spaces, and Factory_Night is accepted as FactoryNight. A numeric string is
        /// kept only when it equals a defined member's value; an unknown name makes Enum.Parse
        /// throw ArgumentException, which comes back as null.
        /// </summary>
        private static object ParseOrNull(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || _eLocation == null) return null;
            try
            {
                name = name.Trim();
                if (string.Equals(name, "Factory_Night", StringComparison.OrdinalIgnoreCase))
                    name = "FactoryNight";
                object parsed = Enum.Parse(_eLocation, name, ignoreCase: true);
                // Enums parse any integer — reject values that are not a single defined member.
                return Enum.IsDefined(_eLocation, parsed) ? parsed : null;
            }
            catch (ArgumentException) { return null; }
        }

        private static void ValidateEntry(ConfigEntry<string> entry)
        {
            // Only logs; the entry keeps its value and the prefix replaces it with Factory each
            // time it runs.
            if (ParseOrNull(entry.Value) != null) return;
            Plugin.Log.LogWarning(
                $"[SAIN] [{entry.Definition.Section}] SainLocation='{entry.Value}' is not a SAIN " +
                $"ELocation name (valid: {string.Join(", ", Enum.GetNames(_eLocation))}) — " +
                $"{FallbackLocation} will be used for that profile.");
        }

        // Runs before LocationClass.findLocation. On an arena it sets SAIN's location from the config and skips the
        // original; on everything else, returning true runs the original unchanged.
        private static bool FindLocationPrefix(object __instance)
        {
            var arena = ArenaMapRaid.CurrentMap;
            // Returning true lets SAIN's own findLocation run, as it does for any vanilla map.
            if (arena == null || __instance == null) return true;

            // Do not re-set an already-found location.
            if (_foundLocation.GetValue(__instance) is bool found && found) return false;

            ConfigEntry<string> entry;
            if (arena.Key == ArenaMapRegistry.Equator.Key)
            {
                // With no Equator profile chosen yet, the original is skipped and nothing is set,
                // so _foundLocation stays false and a later findLocation call still reaches this
                // prefix.
                if (EquatorProfiles.Current == EquatorProfile.None) return false;
                entry = EquatorProfiles.Current == EquatorProfile.Night ? _equatorNight : _equatorDay;
            }
            else
            {
                // An arena with no bound entry leaves entry null, which selects the fallback
                // below.
                _configs.TryGetValue(arena.Key, out entry);
            }

            string wanted = entry?.Value ?? FallbackLocation;
            // Example: 'woods ' parses to Woods; 'Woodz' yields null and Factory is used instead.
            object location = ParseOrNull(wanted) ?? ParseOrNull(FallbackLocation);
            // Only reached if even Factory fails to parse; SAIN's own lookup then runs.
            if (location == null) return true;

            try
            {
                // Setting _foundLocation after the setter marks the location as settled, so later
                // calls return early before reaching this point.
                _locationSetter.Invoke(__instance, new[] { location });
                _foundLocation.SetValue(__instance, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"[SAIN] could not set SAIN's location for {arena.Key}: {e.GetType().Name}: {e.Message}" +
                    " — letting SAIN run its own lookup.");
                // On any reflection failure SAIN's own lookup runs for this call.
                return true;
            }

            if (_loggedForMap != arena.Key)
            {
                _loggedForMap = arena.Key;
                Plugin.Log.LogDebug(
                    $"[SAIN] {arena.Key}: SAIN location set to {location} " +
                    $"(config [{entry?.Definition.Section ?? "fallback"}] SainLocation='{wanted}').");
            }
            return false;
        }
    }
}
