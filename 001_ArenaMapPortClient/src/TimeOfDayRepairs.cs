/*
 * Sets the start time of Arena raids when the local game initializes weather. Prefix receives the
 * game and its TimeAndWeatherSettings. For arena_ locations it either keeps the native server time
 * and switches off random time and weather, or writes a fixed start hour into the game's private
 * _specialTimeResolver dictionary under the location id and switches off random time. The chosen
 * hour is published in ActiveFixedHour and cleared when a known map's scripts scene unloads.
 * Install binds the settings and hooks scene unloads; until it runs, Enabled reads false and
 * FixedHour reads 12.
 */
namespace ArenaMapPort.Client
{
    using HarmonyLib;
    using EFT;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using ArenaMapPort.Shared;
    using BepInEx.Configuration;
    using JsonType;
    using UnityEngine;
    using UnityEngine.SceneManagement;

        internal static class TimeOfDayRepairs
        {
            private const int DefaultHour = 12;

            private static ConfigEntry<bool> _enabled;

            private static ConfigEntry<int> _fixedHour;

            /// <summary>
            /// Makes Install bind settings and add the unload handler only once.
            /// </summary>
            private static bool _installed;

            /// <summary>
            /// Private fields read by reflection; each is null when the running game has no field
            /// of that name, and every use checks for that.
            /// </summary>
            internal static readonly FieldInfo ResolverField = AccessTools.Field(typeof(BaseLocalGame<EftGamePlayerOwner>), "_specialTimeResolver");

            internal static readonly FieldInfo BackendDateTimeField = AccessTools.Field(typeof(BaseLocalGame<EftGamePlayerOwner>), "_backendDateTime");

            private static readonly FieldInfo SelectedDateTimeField = AccessTools.Field(typeof(BaseLocalGame<EftGamePlayerOwner>), "_selectedDateTime");

            /// <summary>
            /// Hour written by Apply in the current raid; null when none was written, after a
            /// failed prefix, or after the map's scripts scene unloaded.
            /// </summary>
            internal static int? ActiveFixedHour { get; private set; }

            internal static void Install()
            {
                if (_installed)
                    return;
                _installed = true;
                // Enabled is read only for arena maps that neither use server time nor have a
                // fixed menu entry; ArenaFixedHour is limited to 0 through 23.
                _enabled = Plugin.Instance.Settings.Bind<bool>("TimeOfDay", "Enabled", true, new ConfigDescription("Legacy fixed-hour override for unreleased Arena maps without their own time selection. Equator uses 12:00/00:00; Bay5, AirPit and Bowl use the two native server times. Has no effect on any released map (Equator, Bay5, AirPit, Bowl). Saved legacy values are retained. Next raid.", null, BrowsableAttribute.No));
                _fixedHour = Plugin.Instance.Settings.Bind<int>("TimeOfDay", "ArenaFixedHour", TimeOfDayRepairs.DefaultHour, new ConfigDescription("Legacy start hour for Arena maps without fixed menu choices, when Enabled=true. Equator uses 12:00/00:00; Bay5, AirPit and Bowl use the two native server times. Has no effect on any released map (Equator, Bay5, AirPit, Bowl). Saved legacy values are retained. Next raid.", new AcceptableValueRange<int>(0, 23), BrowsableAttribute.No));
                // Saved revision marker: each step below runs once per configuration, so a fresh
                // file at 0 logs both messages and ends at 2, and later sessions skip both.
                var migration = Plugin.Instance.Settings.Bind("TimeOfDay", "FixedTimeSelectionRevision", 0, new ConfigDescription("Internal migration marker for fixed menu choices.", null, BrowsableAttribute.No));
                if (migration.Value < 1)
                {
                    Plugin.Log.LogDebug("[TimeOfDay] Fixed selection migration 1: Equator now starts at the selected 12:00/00:00. Legacy Enabled/ArenaFixedHour remain saved for other maps; no lighting values changed.");
                    migration.Value = 1;
                }
                if (migration.Value < 2)
                {
                    Plugin.Log.LogDebug("[TimeOfDay] Time selection policy: Equator uses 12:00/00:00; Bay5, AirPit and Bowl follow their selected server time. Legacy Enabled/ArenaFixedHour remain saved for other maps; no lighting values changed.");
                    migration.Value = 2;
                }

                // Only scenes that MapForScriptsScene resolves to a map clear the hour; other
                // unloads keep it.
                SceneManager.sceneUnloaded += scene =>
                {
                    if (ArenaMapRaid.MapForScriptsScene(scene.name) != null)
                        ActiveFixedHour = null;
                };
                if (TimeOfDayRepairs.SelectedDateTimeField == null)
                    Plugin.Log.LogError("[TimeOfDay] _selectedDateTime missing; fixed menu selection cannot be applied.");
                // Missing fields only log here; Apply checks them again on each raid and then
                // leaves the settings as they are.
                if (TimeOfDayRepairs.ResolverField == null || TimeOfDayRepairs.BackendDateTimeField == null)
                {
                    var missing = TimeOfDayRepairs.ResolverField == null
                        && TimeOfDayRepairs.BackendDateTimeField == null
                        ? "_specialTimeResolver and _backendDateTime"
                        : TimeOfDayRepairs.ResolverField == null
                            ? "_specialTimeResolver"
                            : "_backendDateTime";
                    Plugin.Log.LogError($"[Harmony] target not found: EFT.BaseLocalGame<EFT.EftGamePlayerOwner>.{missing} — TimeOfDayRepairs (daytime-and-visuals F1) is DISABLED for this session: arena_* raids fall back to InitWeather's own random/night-prone time selection. The decompiled evidence this field lookup relies on no longer matches the running game build (renamed field, or a type that moved assembly). Every OTHER ArenaMapPort hook still installs and runs normally.");
                }
            }

            /// <summary>
            /// False while _enabled is null, that is, before Install binds it.
            /// </summary>
            internal static bool Enabled => _enabled is
            {
                Value: true
            };

            internal static int FixedHour => _fixedHour?.Value ?? DefaultHour;

            /// <summary>
            /// Harmony supplies __instance and the ref argument by parameter name; assigning
            /// timeAndWeather changes the value the patched method receives.
            /// </summary>
            internal static void Prefix(object __instance, ref TimeAndWeatherSettings timeAndWeather)
            {
                if (__instance is not BaseLocalGame<EftGamePlayerOwner> game)
                    return;
                var originalSettings = timeAndWeather;
                try
                {
                    // Cleared first so a raid whose Apply writes no hour does not keep the
                    // previous raid's value.
                    ActiveFixedHour = null;
                    Apply(game, ref timeAndWeather);
                }
                catch (Exception exc)
                {
                    // On any failure the ref argument is set back to the value captured before
                    // Apply and no hour is published.
                    timeAndWeather = originalSettings;
                    ActiveFixedHour = null;
                    Plugin.Log.LogError($"[TimeOfDay] InitWeather prefix failed for {game.GetType().Name}; native weather initialization continues with the original settings: {exc}");
                }
            }

            private static void Apply(BaseLocalGame<EftGamePlayerOwner> game, ref TimeAndWeatherSettings timeAndWeather)
            {
                LocationSettings.Location loc = game.Location;
                // Runs for every location, before any filtering, even a null id; without the
                // selection field it receives the default EDateTime.
                EquatorProfiles.ConfirmSelection(loc?.Id,
                    SelectedDateTimeField == null ? default : (EDateTime)SelectedDateTimeField.GetValue(game));
                if (loc == null || loc.Id == null || !loc.Id.StartsWith("arena_", StringComparison.Ordinal)) return;
                // Maps whose selectable entry uses server time lose only randomness; the resolver
                // is left alone.
                if (FixedRaidTimeSelection.FindSelectable(loc.Id)?.UsesServerTime == true)
                {
                    timeAndWeather.IsRandomTime = false;
                    timeAndWeather.IsRandomWeather = false;
                    Plugin.Log.LogDebug($"[TimeOfDay] {loc.Id}: native server time and weather; legacy fixed-hour override bypassed, native weather initialization retained.");
                    return;
                }
                var fixedMap = FixedRaidTimeSelection.Find(loc.Id);
                if (fixedMap == null && !Enabled)
                    return;
                // A fixed menu map needs the selected value to choose day or night, so without the
                // field nothing changes.
                if (fixedMap != null && SelectedDateTimeField == null)
                    return;
                if (ResolverField == null || BackendDateTimeField == null) return;

                var resolver = (Dictionary<string, DateTime>)ResolverField.GetValue(game);
                var backendDateTime = (GameDateTime)BackendDateTimeField.GetValue(game);
                if (resolver == null || backendDateTime == null) return;

                // Random time is turned off only after every needed value was found, so each
                // earlier return leaves the settings as they came.
                timeAndWeather.IsRandomTime = false;
                var selected = fixedMap == null ? default : (EDateTime)SelectedDateTimeField.GetValue(game);
                // PAST picks the map's night hour and any other selection its day hour; maps
                // without a fixed entry use FixedHour.
                int hour = fixedMap == null ? FixedHour : selected == EDateTime.PAST ? fixedMap.FixedNightHour.Value : fixedMap.FixedDayHour.Value;
                // The backend time is cut to midnight and the hour added: a backend time of 15:40
                // with hour 12 becomes 12:00 of that same day.
                resolver[loc.Id] = backendDateTime.Calculate().Date.AddHours(hour);
                ActiveFixedHour = hour;
                Plugin.Log.LogDebug($"[TimeOfDay] {loc.Id}: selected={selected} " + $"start={hour:00}:00 fixedMenu={fixedMap != null}; native weather initialization retained.");
            }
        }
    
}
