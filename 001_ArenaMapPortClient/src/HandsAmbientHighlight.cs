/*
 * Scales the brightness of hands-stencil ambient highlights by a per-map setting, using one `Raid`
 * object per loaded map as shared state. Loading a map's scripts scene replaces the `Raid` and
 * applies the scale at once. A coroutine applies it again once the game has started and a camera
 * exists, and camera or setting changes apply it again after that. `ApplySafely` captures each
 * matching highlight's original values the first time it sees it, and `Apply` always scales from
 * those originals. Unloading the scene applies 1 to restore the originals and unhooks the camera
 * event; `IsCurrent` makes stale `Raid` objects do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Owns only the live brightness of EFT AmbientHighlight profiles whose
    /// StencilTypeToUse is the hands stencil. The reference values come from the
    /// active weather rig's time-of-day controller and are restored when the map scene unloads.
    /// No renderer, material stencil, visibility, animation, stock light or Quest
    /// settings object is changed.
    /// </summary>
    internal static class HandsAmbientHighlight
    {
        /// <summary>
        /// One setting per registered map, keyed by map key, in section "Lighting ({key})".
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> Configs =
            new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// The raid whose values are captured; null between raids.
        /// </summary>
        private static Raid _raid;
        private static bool _installed;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            foreach (ArenaMapDescriptor map in ArenaMapRegistry.All)
            {
                ConfigEntry<float> config = Plugin.Instance.Settings.Bind(
                    "Lighting (" + map.Key + ")",
                    "HandsAmbientHighlightMultiplier", 1f,
                    new ConfigDescription(
                        "Live brightness scale of the donor ambient highlight for hands and held items. 1 preserves the original. "
                        + "Does not scale world/character highlights or ambient light.",
                        new AcceptableValueRange<float>(0f, 1f)));
                Configs.Add(map.Key, config);
                EquatorProfiles.Subscribe<float>(config, (_, __) =>
                {
                    // A change applies only to a raid of that setting's own map that is still
                    // current.
                    if (_raid?.Map == map && IsCurrent(_raid)) ApplySafely(_raid, "setting changed");
                });
            }
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        /// <summary>
        /// A `Raid` becomes stale once `Release` or a newer scene load replaces `_raid`.
        /// </summary>
        private static bool IsCurrent(Raid raid) => raid != null && _raid == raid && ArenaMapRaid.CurrentMap == raid.Map;

        private static void OnSceneLoaded(
            UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
            if (map == null) return;
            // The previous raid is restored before the new one is created.
            Release();
            Raid raid = new Raid { Map = map };
            _raid = raid;
            // This early apply captures nothing if the weather rig is not active yet; later
            // applies capture what has appeared by then.
            ApplySafely(raid, "Scripts loaded");
            raid.Startup = Plugin.Instance.StartCoroutine(WaitForRaidCamera(raid));
        }

        /// <summary>Retries once a second, up to 240 times, until the raid has started
        /// and its camera exists.</summary>
        private static System.Collections.IEnumerator WaitForRaidCamera(Raid raid)
        {
            // At most 240 one-second waits, about four minutes, and the loop ends early once the
            // raid is no longer current.
            for (int attempt = 0; attempt < 240 && IsCurrent(raid); attempt++)
            {
                if (Comfort.Common.Singleton<EFT.AbstractGame>.Instantiated
                    && Comfort.Common.Singleton<EFT.AbstractGame>.Instance.Status == EFT.GameStatus.Started
                    && EFT.CameraControl.CameraManager.Exist && EFT.CameraControl.CameraManager.Instance.Camera != null)
                {
                    ApplySafely(raid, "raid camera ready"); raid.Startup = null; yield break;
                }
                yield return new UnityEngine.WaitForSeconds(1f);
            }
            raid.Startup = null;
            if (IsCurrent(raid))
            {
                Plugin.Log.LogWarning($"[HandsHighlight] map={raid.Map.Key} startup camera wait expired; scene/config events remain available.");
            }
        }

        private static void OnCameraChanged()
        {
            if (IsCurrent(_raid)) ApplySafely(_raid, "camera changed");
        }

        private static void ApplySafely(Raid raid, string reason)
        {
            if (!IsCurrent(raid)) return;
            try
            {
                var manager = EFT.CameraControl.CameraManager.Exist ? EFT.CameraControl.CameraManager.Instance : null;
                // The handler is moved when the camera manager instance changes, so it stays
                // attached to one manager at most.
                if (raid.CameraManager != manager)
                {
                    if (raid.CameraManager != null) raid.CameraManager.OnCameraChanged -= OnCameraChanged;
                    raid.CameraManager = manager;
                    if (manager != null) manager.OnCameraChanged += OnCameraChanged;
                }
                if (WeatherRig.IsActiveForCurrentMap())
                {
                    var highlight = WeatherRig.ActiveRig?.Controller?.TimeOfDayController?.AmbientHighlightScript;
                    if (highlight != null && highlight._highlightSettings != null)
                    {
                        foreach (var source in highlight._highlightSettings)
                        {
                            // A source is added only the first time it is seen, so later applies
                            // scale from the true originals instead of compounding. With an
                            // original max of 2, a scale of 0.5 gives 1, and then 0.8 gives 1.6,
                            // not 0.8.
                            if (source != null
                                && source.StencilTypeToUse == AmbientHighlight.StencilType.Hands
                                && !raid.Highlights.ContainsKey(source))
                            {
                                raid.Highlights.Add(source, new Entry {
                                    Source = source, OriginalMin = source.HighlightMinMultiplier, LastMin = source.HighlightMinMultiplier,
                                    OriginalMax = source.HighlightMaxMultiplier, LastMax = source.HighlightMaxMultiplier });
                            }
                        }
                    }
                }
                // `Configs` holds an entry for every registered map, so the lookup by this raid's
                // map key succeeds.
                float multiplier = EquatorProfiles.Value(Configs[raid.Map.Key]);
                int changed = Apply(raid, multiplier);
                Plugin.Log.LogDebug(
                    $"[HandsHighlight] map={raid.Map.Key} {reason}: " +
                    $"captured={raid.Highlights.Count}, scale={multiplier:0.00}, fieldsChanged={changed}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[HandsHighlight] map={raid.Map.Key} {reason}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static int Apply(Raid raid, float multiplier)
        {
            int changed = 0;
            foreach (Entry entry in raid.Highlights.Values)
            {
                if (entry.Source.StencilTypeToUse == AmbientHighlight.StencilType.Hands)
                {
                    float nextMin = entry.OriginalMin * multiplier;
                    float nextMax = entry.OriginalMax * multiplier;
                    // A field is written only while it still holds the value last written here; if
                    // something else has changed it, it is left alone.
                    if (entry.Source.HighlightMinMultiplier == entry.LastMin && nextMin != entry.LastMin)
                    {
                        entry.Source.HighlightMinMultiplier = entry.LastMin = nextMin;
                        changed++;
                    }
                    if (entry.Source.HighlightMaxMultiplier == entry.LastMax && nextMax != entry.LastMax)
                    {
                        entry.Source.HighlightMaxMultiplier = entry.LastMax = nextMax;
                        changed++;
                    }
                }
            }
            return changed;
        }

        private static void OnSceneUnloaded(UnityEngine.SceneManagement.Scene scene)
        {
            if (_raid != null && ArenaMapRaid.MapForScriptsScene(scene.name) == _raid.Map) Release();
        }

        private static void Release()
        {
            Raid raid = _raid;
            _raid = null;
            if (raid == null) return;
            if (raid.Startup != null) Plugin.Instance.StopCoroutine(raid.Startup);
            if (raid.CameraManager != null) raid.CameraManager.OnCameraChanged -= OnCameraChanged;
            // Scaling by 1 writes the originals back, but only into fields still holding the last
            // value written here.
            int changed = Apply(raid, 1f);
            Plugin.Log.LogDebug(
                $"[HandsHighlight] map={raid.Map.Key} released: " +
                $"fieldsRestored={changed}, captured={raid.Highlights.Count}");
        }

        /// <summary>
        /// Original and last-written values of one captured highlight.
        /// </summary>
        private sealed class Entry
        {
            internal AmbientHighlight.HighlightSettings Source;
            internal float OriginalMin, OriginalMax, LastMin, LastMax;
        }

        /// <summary>
        /// State of one loaded map: the hooked camera manager, the startup coroutine and the
        /// captured highlights.
        /// </summary>
        private sealed class Raid
        {
            internal ArenaMapDescriptor Map;
            internal EFT.CameraControl.CameraManager CameraManager;
            internal UnityEngine.Coroutine Startup;
            internal readonly Dictionary<AmbientHighlight.HighlightSettings, Entry> Highlights =
                new Dictionary<AmbientHighlight.HighlightSettings, Entry>();
        }
    }
}
