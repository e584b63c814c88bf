/*
 * Tracks which Equator appearance profile, Day or Night, applies to the raid being loaded, and
 * splits each appearance setting into a Day copy and a Night copy. A Harmony prefix on
 * TarkovApplication.LoadMapAndData picks the profile from the raid settings before any scene
 * loads. The postfix wraps the returned task so that a failed, canceled or empty load clears the
 * profile, and ConfirmSelection later checks it against the weather initialization. A generation
 * counter, advanced by every Reset, stops an older load that finishes late from clearing a newer
 * selection. Callers read settings through Value, Entry or Subscribe, which route to the copy that
 * matches Appearance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using EFT;
using HarmonyLib;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Independent appearance profiles for the two Equator servers. Localization, difficulty,
    /// bot behavior, lobby, and development tools remain shared.
    /// </summary>
    internal static class EquatorProfiles
    {
        /// <summary>
        /// Maps an original entry and each of its Day and Night copies to their shared Pair.
        /// Non-appearance entries map to null, so later lookups skip the check.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, object> Pairs = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Register is generic, so BindAll closes it over each entry's SettingType through
        /// reflection.
        /// </summary>
        static readonly MethodInfo RegisterMethod = typeof(EquatorProfiles).GetMethod("Register",
            BindingFlags.NonPublic | BindingFlags.Static);
        static bool _installed;
        /// <summary>
        /// Every Reset increments this value. A load captures it at the start and clears state at
        /// the end only if the value still matches.
        /// </summary>
        static long _generation;
        /// <summary>
        /// Handle of the loaded Equator scripts scene. Unloading that scene ends the raid's
        /// profile.
        /// </summary>
        static int? _scriptsSceneHandle;
        /// <summary>
        /// Set once ConfirmSelection accepts a profile, so the confirmation is logged only once per
        /// raid.
        /// </summary>
        static bool _confirmed;

        internal static EquatorProfile Current { get; private set; }
        internal static bool NaturalNight { get; private set; }
        /// <summary>
        /// A night raid with the natural-night option uses the Day appearance settings. For
        /// example, Current=Night with NaturalNight=true gives Day.
        /// </summary>
        internal static EquatorProfile Appearance => NaturalNight ? EquatorProfile.Day : Current;

        internal static void Install(Harmony harmony)
        {
            // Guards against patching and subscribing to the scene events twice.
            if (_installed) return;
            _installed = true;
            var load = AccessTools.Method(typeof(TarkovApplication), "LoadMapAndData");
            if (load == null)
                Plugin.Log.LogError("[Profiles] LoadMapAndData unavailable; early profile capture cannot run.");
            else
                harmony.Patch(load,
                    prefix: new HarmonyMethod(typeof(EquatorProfiles), nameof(LoadPrefix)),
                    postfix: new HarmonyMethod(typeof(EquatorProfiles), nameof(LoadPostfix)));
            // Remembers the Equator scripts scene so that its later unload can be matched by
            // handle rather than by name.
            SceneManager.sceneLoaded += (scene, _) =>
            {
                if (ArenaMapRaid.MapForScriptsScene(scene.name)?.Key == ArenaMapRegistry.Equator.Key)
                    _scriptsSceneHandle = scene.handle;
            };
            SceneManager.sceneUnloaded += scene =>
            {
                if (_scriptsSceneHandle == scene.handle) Reset("scripts scene unloaded");
            };
        }

        /// <summary>
        /// Harmony passes __state from this prefix to LoadPostfix, carrying the generation this
        /// load started with.
        /// </summary>
        static void LoadPrefix(TarkovApplication __instance, out long __state)
        {
            var settings = __instance.CurrentRaidSettings;
            // Prefers the selected location's id and falls back to LocationId. With no raid
            // settings the time defaults to CURR, which Select treats as Day.
            string mapKey = settings?.SelectedLocation?.Id ?? settings?.LocationId;
            __state = BeginLoad(mapKey, settings != null
                ? settings.SelectedDateTime : JsonType.EDateTime.CURR);
        }

        static void LoadPostfix(ref Task<EFT.ClientGameWorld> __result, long __state)
        {
            // Replaces the result with a wrapper task, so the game still receives the world or the
            // original exception.
            __result = ObserveLoad(__result, __state);
        }

        internal static long BeginLoad(string mapKey, JsonType.EDateTime selected)
        {
            // Clears any previous raid first, which also advances the generation returned below.
            Reset("new load");
            Current = Select(mapKey, selected);
            NaturalNight = Current == EquatorProfile.Night && PlayerOptions.NaturalEquatorNight;
            if (Current != EquatorProfile.None)
                Plugin.Log.LogDebug(
                    $"[Profiles] {mapKey}: selected {Current}, appearance={Appearance}, " +
                    $"naturalNight={NaturalNight} before scene loading (generation {_generation}).");
            return _generation;
        }

        internal static async Task<T> ObserveLoad<T>(Task<T> task, long generation)
            where T : class
        {
            try
            {
                var world = await task;
                // A null world clears state only when no newer load has started since.
                if (world == null && generation == _generation)
                    Reset("load returned no world");
                return world;
            }
            catch
            {
                // Catches cancellation as well as faults, clears state only if this load's
                // generation is still current, then rethrows the original exception.
                if (generation == _generation) Reset("load canceled or failed");
                throw;
            }
        }

        internal static void ConfirmSelection(string mapKey, JsonType.EDateTime selected)
        {
            var confirmed = Select(mapKey, selected);
            // A non-Equator map at weather initialization drops any earlier selection.
            if (confirmed == EquatorProfile.None)
            {
                Reset("non-Equator weather initialization");
                return;
            }
            // If no early capture ran, the confirmed profile is adopted here.
            if (Current == EquatorProfile.None)
            {
                Current = confirmed;
                NaturalNight = Current == EquatorProfile.Night && PlayerOptions.NaturalEquatorNight;
            }
            else if (Current != confirmed)
            {
                // When the two disagree, the early profile wins and _confirmed is left unchanged.
                Plugin.Log.LogError(
                    $"[Profiles] Selection mismatch: early={Current}, InitWeather={confirmed}; " +
                    "retaining the early profile to prevent mixed scene settings.");
                return;
            }
            if (!_confirmed)
                Plugin.Log.LogDebug(
                    $"[Profiles] {mapKey}: confirmed {Current} at InitWeather; recipe locked for this raid.");
            _confirmed = true;
        }

        static EquatorProfile Select(string mapKey, JsonType.EDateTime selected)
        {
            // Only the Equator key yields a profile. PAST means Night, and any other time value
            // means Day.
            if (mapKey != ArenaMapRegistry.Equator.Key) return EquatorProfile.None;
            return selected == JsonType.EDateTime.PAST
                ? EquatorProfile.Night : EquatorProfile.Day;
        }

        static void Reset(string reason)
        {
            if (Current != EquatorProfile.None)
                Plugin.Log.LogDebug($"[Profiles] Cleared {Current}: {reason}.");
            Current = EquatorProfile.None;
            NaturalNight = false;
            _confirmed = false;
            _scriptsSceneHandle = null;
            // Invalidates every load already in flight; see ObserveLoad.
            _generation++;
        }

        internal static void BindAll()
        {
            // Entries are collected first, so Register's Bind calls do not add to Settings while
            // it is being enumerated.
            var entries = new List<ConfigEntryBase>();
            foreach (var pair in Plugin.Instance.Settings)
                if (IsAppearance(pair.Key)) entries.Add(pair.Value);
            foreach (var entry in entries)
                RegisterMethod.MakeGenericMethod(entry.SettingType).Invoke(null, new object[] { entry });
            Plugin.Log.LogDebug(
                $"[Profiles] Bound {entries.Count} independent appearance settings per Equator " +
                "profile; legacy saved settings retained, Day uses accepted defaults, Night uses " +
                "the 2026-10-07 recipe.");
        }

        static bool IsAppearance(ConfigDefinition definition)
        {
            // Appearance keys are "Section/Key" strings looked up in the Night defaults table.
            return definition != null && EquatorProfileDefaults.Appearance.ContainsKey(
                definition.Section + "/" + definition.Key);
        }

        internal static bool IsLegacyDefinition(ConfigDefinition definition)
        {
            // Also counts the Equator SainLocation bot entry as legacy, alongside the appearance
            // entries.
            return IsAppearance(definition) ||
                (definition?.Section == "Bots (arena_equator)" && definition.Key == "SainLocation");
        }

        static Pair<T> Register<T>(ConfigEntry<T> entry)
        {
            if (entry == null) return null;
            // Returns the cached Pair, or null for an entry already found not to be an appearance
            // setting.
            if (Pairs.TryGetValue(entry, out var stored)) return (Pair<T>)stored;
            if (!IsAppearance(entry.Definition))
            {
                Pairs.Add(entry, null);
                return null;
            }
            var old = entry.Description;
            // Copies the original description text, its acceptable values and a clone of its tags,
            // prefixed with the profile name.
            ConfigDescription Description(string profile)
            {
                return new ConfigDescription(
                    "Equator " + profile + " profile. " + old.Description,
                    old.AcceptableValues, old.Tags == null ? Array.Empty<object>() :
                        (object[])old.Tags.Clone());
            }
            // Drops the section's last character and closes it again with the profile name. For
            // example, "Lighting (X)" becomes "Lighting (X Day)" and "Lighting (X Night)".
            var section = entry.Definition.Section.Substring(
                0, entry.Definition.Section.Length - 1);
            // Night's default comes from the table string, parsed by the TOML converter. Day keeps
            // the original entry's default.
            string nightValue = EquatorProfileDefaults.Appearance[
                entry.Definition.Section + "/" + entry.Definition.Key];
            var pair = new Pair<T>
            {
                Day = entry.ConfigFile.Bind(section + " Day)", entry.Definition.Key,
                    (T)entry.DefaultValue, Description("Day")),
                Night = entry.ConfigFile.Bind(section + " Night)", entry.Definition.Key,
                    TomlTypeConverter.ConvertToValue<T>(nightValue), Description("Night"))
            };
            // All three entries point to the same pair, so calling Register on either copy returns
            // it.
            Pairs.Add(entry, pair);
            Pairs.Add(pair.Day, pair);
            Pairs.Add(pair.Night, pair);
            return pair;
        }

        internal static T Value<T>(ConfigEntry<T> entry) => Entry(entry).Value;

        internal static ConfigEntry<T> Entry<T>(ConfigEntry<T> entry)
        {
            var pair = Register(entry);
            // Entries outside the appearance set pass through unchanged. All others resolve to the
            // copy matching Appearance at call time.
            return pair == null ? entry : (Appearance == EquatorProfile.Night ? pair.Night : pair.Day);
        }

        internal static ConfigEntry<T> ForSection<T>(ConfigEntry<T> entry, string section)
        {
            var pair = Register(entry);
            if (pair == null) return entry;
            // Picks a copy by its section name. Any other section falls back to the entry given.
            if (section == pair.Day.Definition.Section) return pair.Day;
            if (section == pair.Night.Definition.Section) return pair.Night;
            return entry;
        }

        internal static void Subscribe<T>(ConfigEntry<T> entry, EventHandler handler)
        {
            var pair = Register(entry);
            if (pair == null)
            {
                if (entry != null) entry.SettingChanged += handler;
                return;
            }
            // Handlers attach to both copies, so an edit in either profile notifies the caller.
            pair.Day.SettingChanged += handler;
            pair.Night.SettingChanged += handler;
        }

        internal static T NightDefault<T>(string key, T fallback)
        {
            return EquatorProfileDefaults.NightEffect(key, fallback);
        }

        sealed class Pair<T>
        {
            internal ConfigEntry<T> Day;
            internal ConfigEntry<T> Night;
        }
    }
}
