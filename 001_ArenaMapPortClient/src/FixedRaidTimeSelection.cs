/*
 * Patches the location-selection UI with Harmony for ported maps. Install checks each target and
 * patches only the ones it finds. While a ported map with a time selection is selected, the stock
 * start-time update is skipped. After the conditions panel's Set, ShowFixedTimes writes the fixed
 * hours into it and records the weather icon's current state in a weak table. Each later change to
 * the panel's SelectedDateTime goes through RefreshWeather, which swaps the icon or restores the
 * recorded one. The prefix on Set clears that record first, so a panel showing another map is left
 * alone.
 */
using System.Runtime.CompilerServices;
using ArenaMapPort.Shared;
using EFT;
using EFT.UI.Matchmaker;
using JsonType;
using System.Linq;
using HarmonyLib;
using Comfort.Common;
using EFT.Weather;
using EFT.Utilities;
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace ArenaMapPort.Client
{
    // Adds the ported maps with a time selection to the night-allowed locations, shows their
    // two authored start times on the conditions panel, and leaves the stock selection in
    // place for every other map.
    internal static class FixedRaidTimeSelection
    {
        /// <summary>
        /// Per-panel record of the shown map and of the weather icon's sprite and visibility before
        /// any override, so RefreshWeather can put them back.
        /// </summary>
        private sealed class WeatherPreview
        {
            internal ArenaMapDescriptor Map;
            internal Sprite OriginalSprite;
            internal bool OriginalVisible;
        }

        /// <summary>
        /// Keyed by panel instance without keeping the panel alive; an entry lives only from
        /// ShowFixedTimes until the next Set on that panel.
        /// </summary>
        private static readonly ConditionalWeakTable<LocationConditionsPanel, WeatherPreview> Previews =
            new ConditionalWeakTable<LocationConditionsPanel, WeatherPreview>();

        /// <summary>
        /// Find drives the panel text and needs fixed start times, while FindSelectable drives the
        /// night list and the skipped update and needs a time selection.
        /// </summary>
        internal static ArenaMapDescriptor Find(string key)
            => ArenaMapRegistry.All.FirstOrDefault(m => m.Key == key && m.UsesFixedStartTimes);

        internal static ArenaMapDescriptor FindSelectable(string key)
            => ArenaMapRegistry.All.FirstOrDefault(m => m.Key == key && m.HasTimeSelection);

        internal static void Install(Harmony harmony)
        {
            var locationType = typeof(JsonType.LocationSettings.Location);
            var nightSelection = AccessTools.PropertyGetter(locationType, "NightTimeAllowedLocations");
            // A target that fails Verify leaves only that piece stock; the other patches still
            // install.
            if (HarmonyPatches.Verify(nightSelection, locationType, "get_NightTimeAllowedLocations"))
                harmony.Patch(nightSelection, postfix: new HarmonyMethod(typeof(FixedRaidTimeSelection), nameof(AllowNight)));

            var selectionController = typeof(MatchMakerSelectionLocationScreen.SelectionLocationScreenController);
            var startTime = AccessTools.Method(selectionController, "UpdateSelectedDateTime");
            if (HarmonyPatches.Verify(startTime, selectionController, "UpdateSelectedDateTime"))
                harmony.Patch(startTime, prefix: new HarmonyMethod(typeof(FixedRaidTimeSelection), nameof(KeepSelectedTime)));

            var panel = typeof(LocationConditionsPanel);
            var showConditions = AccessTools.Method(panel, nameof(LocationConditionsPanel.Set));
            // The Set patches also need _needTimerUpdate, because ShowFixedTimes takes it by ref
            // as ____needTimerUpdate and Harmony cannot inject a missing field.
            if (HarmonyPatches.Verify(showConditions, panel, nameof(LocationConditionsPanel.Set))
                    && AccessTools.Field(panel, "_needTimerUpdate") != null)
                harmony.Patch(showConditions,
                    prefix: new HarmonyMethod(typeof(FixedRaidTimeSelection), nameof(ForgetWeather)),
                    postfix: new HarmonyMethod(typeof(FixedRaidTimeSelection), nameof(ShowFixedTimes)));

            var selectedTime = AccessTools.PropertySetter(panel, nameof(LocationConditionsPanel.SelectedDateTime));
            if (HarmonyPatches.Verify(selectedTime, panel, "set_" + nameof(LocationConditionsPanel.SelectedDateTime)))
                harmony.Patch(selectedTime, postfix: new HarmonyMethod(typeof(FixedRaidTimeSelection), nameof(RefreshWeather)));
        }

        /// <summary>
        /// Distinct keeps a key listed once when the stock list already carries it.
        /// </summary>
        private static void AllowNight(ref System.Collections.Generic.IEnumerable<string> __result)
            => __result = __result.Concat(ArenaMapRegistry.All.Where(m => m.HasTimeSelection).Select(m => m.Key)).Distinct();

        /// <summary>
        /// Returning false skips the stock UpdateSelectedDateTime for selectable ported maps, so
        /// the player's day or night choice stays. Any other location returns true and runs it.
        /// </summary>
        private static bool KeepSelectedTime(MatchMakerSelectionLocationScreen.SelectionLocationScreenController __instance)
            => FindSelectable(__instance.RaidSettings.SelectedLocation?.Id) == null;

        /// <summary>
        /// Removing the entry before Set means a panel reused for a non-ported map has no preview,
        /// and RefreshWeather then does nothing.
        /// </summary>
        private static void ForgetWeather(LocationConditionsPanel __instance) => Previews.Remove(__instance);

        private static void RefreshWeather(LocationConditionsPanel __instance)
        {
            if (!Previews.TryGetValue(__instance, out var preview) || __instance._weatherIcon == null)
                return;

            // CURR picks the day hour and PAST the night hour; any other selection gives null and
            // so no weather override.
            var hour = __instance.SelectedDateTime == EDateTime.CURR ? preview.Map.FixedDayHour
                     : __instance.SelectedDateTime == EDateTime.PAST ? preview.Map.FixedNightHour
                     : null;
            var mode = hour.HasValue ? WeatherTestOverride.ModeForSelection(preview.Map, hour) : WeatherTestOverride.TestWeather.None;
            var type = mode switch
            {
                WeatherTestOverride.TestWeather.Clear => EWeatherType.ClearWeather,
                WeatherTestOverride.TestWeather.Rain => EWeatherType.RainWeather,
                WeatherTestOverride.TestWeather.Overcast => EWeatherType.OvercastClouds,
                WeatherTestOverride.TestWeather.Fog => EWeatherType.Fog,
                _ => EWeatherType.None,
            };
            // Sprites are looked up by the EWeatherType name under UI/WeatherIcons; a None type
            // yields no sprite.
            var sprite = type != EWeatherType.None
                ? ResourcesCache.Pop<Sprite>("UI/WeatherIcons/" + type) : null;

            // Without a sprite the recorded original returns, and the icon is shown only if it was
            // shown before.
            __instance._weatherIcon.sprite = sprite ?? preview.OriginalSprite;
            __instance._weatherIcon.gameObject.SetActive(sprite != null || preview.OriginalVisible);
        }

        private static void ShowFixedTimes(LocationConditionsPanel __instance, RaidSettings raidSettings, ref bool ____needTimerUpdate)
        {
            var map = Find(raidSettings.SelectedLocation?.Id);
            if (map == null)
                return;

            // Switched off so the panel's own timer update does not run while the fixed times
            // below are shown.
            ____needTimerUpdate = false;
            // Hours are zero-padded to two digits, so hour 7 becomes "07:00:00".
            var dayTime = $"{map.FixedDayHour.Value:00}:00:00";
            var nightTime = $"{map.FixedNightHour.Value:00}:00:00";
            // With both AM and PM toggles present, both times show side by side. Otherwise the
            // single text follows the selection, with PAST showing night.
            if (__instance._amTimeToggle != null && __instance._pmTimeToggle != null)
            {
                __instance._currentPhaseTime.text = dayTime;
                __instance._nextPhaseTime.text = nightTime;
            }
            else
            {
                __instance._currentPhaseTime.text = raidSettings.SelectedDateTime == EDateTime.PAST ? nightTime : dayTime;
            }
            if (__instance._weatherIcon != null)
            {
                // ForgetWeather has already removed any earlier entry for this panel, so Add does
                // not meet a duplicate key.
                Previews.Add(__instance, new WeatherPreview
                {
                    Map = map,
                    OriginalSprite = __instance._weatherIcon.sprite,
                    OriginalVisible = __instance._weatherIcon.gameObject.activeSelf,
                });
                // Sets the icon for the current selection at once; later changes arrive through
                // the SelectedDateTime setter postfix.
                RefreshWeather(__instance);
            }

            Plugin.Log.LogDebug($"[TimeSelection] {map.Key}: day={dayTime} night={nightTime} " +
                $"selected={raidSettings.SelectedDateTime}");
        }
    }
}
