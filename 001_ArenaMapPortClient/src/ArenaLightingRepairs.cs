/*
 * Scales captured map lights, writes ambient color and fog and manages a two-part fill light for
 * whichever registered map is loaded, driven by that map's config entries. Install binds a config
 * bundle and an empty state per map, then hooks scene load and unload. Each owned scene load
 * records every light's starting intensity and color and runs ApplyAll; config changes rerun
 * ApplyAll through ReapplyIfLoaded. UpdateArtificialSun polls the sky between applies and rescales
 * only the fake sun. Unloading the map's Scripts scene clears the per-map state so the next raid
 * captures fresh baselines.
 */
using System.Collections.Generic;
using System.Reflection;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client;

// Scales the map's authored lights, writes ambient colors and distance fog
// through LevelSettings (RenderSettings directly as a fallback), adds a
// shadowless fill light and keeps CullingLightObject's cached intensity in
// step — all from this map's own config section. A map's authored fake sun
// also follows the sky's sun visibility at night. What was written is reset
// when the map's Scripts scene unloads.
internal static class ArenaLightingRepairs
{
    /// <summary>
    /// One ConfigBundle and one MapState per registry key, filled once by Install and read by key
    /// everywhere else.
    /// </summary>
    private static readonly Dictionary<string, ConfigBundle> _configs = new();
    private static readonly Dictionary<string, MapState> _states = new();
    internal static readonly UnityEngine.Color FogColor = new(0.62f, 0.66f, 0.7f, 1f); // light grey distance fog
    private const string FillLightName = "ArenaMapPort_FillLight";
    /// <summary>
    /// Guards Install so a second call binds no duplicate handlers or config entries.
    /// </summary>
    private static bool _installed;
    // SyncSwitchedOn warns once per process, then goes silent.
    private static bool _syncSwitchedOnWarned;
    /// <summary>
    /// Unscaled-time deadline before which UpdateArtificialSun returns at once.
    /// </summary>
    private static float _nextSunUpdate;

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        foreach (var map in ArenaMapRegistry.All)
        {
            // Binding here, before any raid, means every map's entries exist in the config file
            // even if that map is never loaded.
            _configs[map.Key] = BindConfig(map);
            _states[map.Key] = new MapState();
        }
        // Handlers stay attached for the process lifetime; there is no matching removal.
        SceneManager.sceneLoaded   += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private static ConfigBundle BindConfig(ArenaMapDescriptor map)
    {
        // Each map gets its own section name, so the same key names can coexist across maps.
        string owner = "Lighting (" + map.Key + ")";
        var cfg = new ConfigBundle
        {
            Enabled = Plugin.Instance.Settings.Bind(owner, "Enabled", true, "Enables authored light scaling, fallback ambient/fill and fog repair for " + map.Key + ". Does not disable the weather rig, reflections, bloom, flares or other repairs in this section. Live."),
            AmbientColorMultiplier = Plugin.Instance.Settings.Bind(owner, "AmbientColorMultiplier", 0.5f, new ConfigDescription("Multiplies LevelSettings' own authored ambient colors (Sky/Equator/Ground, each 0.5 grey) before they reach RenderSettings. 1.0 = authored value (the dim flat grey fill from the 2026-09-14 dark playtest); 2.0 = full-bright white flat ambient. Fallback only: used when no donor weather rig is active. Live.", new AcceptableValueRange<float>(0.2f, 6f))),
            GlobalLightIntensityMultiplier = Plugin.Instance.Settings.Bind(owner, "GlobalLightIntensityMultiplier", 0.5f, new ConfigDescription("Multiplies every non-directional (point/spot) Light's own authored intensity in this map's scenes. 1.0 = authored value.", new AcceptableValueRange<float>(0.2f, 6f))),
        };
        // When the sun keys are not bound they stay null, and ConfigBundle.SunIntensity and
        // SunWhiteBlend fall back to 1 and 0, so directional lights keep authored intensity and
        // color.
        if (MapLightingDefaults.BindsAuthoredSunKeys(map))
        {
            cfg.SunIntensityMultiplier = Plugin.Instance.Settings.Bind(owner, "SunIntensityMultiplier", 0.2f, new ConfigDescription("Multiplies the one Directional light's own authored intensity (Equator: \"FAKE_SUN\", 1.7). 1.0 = authored value.", new AcceptableValueRange<float>(0.2f, 8f)));
            cfg.SunColorWhiteBlend = Plugin.Instance.Settings.Bind(owner, "SunColorWhiteBlend", 0.1f, new ConfigDescription("Blends the Directional light's own dim/desaturated authored color toward white. 0 = authored color unchanged, 1 = pure white.", new AcceptableValueRange<float>(0f, 1f)));
            // Each subscription reruns ApplyAll for this map only while its Scripts scene is
            // loaded; changes made between raids simply take effect at the next load.
            EquatorProfiles.Subscribe(cfg.SunIntensityMultiplier, (_, _) => ReapplyIfLoaded(map));
            EquatorProfiles.Subscribe(cfg.SunColorWhiteBlend, (_, _) => ReapplyIfLoaded(map));
        }
        cfg.FogDensity = Plugin.Instance.Settings.Bind(owner, "FogDensity", 0f, new ConfigDescription("Density of a light grey distance fog (exponential squared). 0 = no fog. Around 0.01 is a light haze, 0.04 is roughly Arena's own authored fog.", new AcceptableValueRange<float>(0f, 0.06f)));
        cfg.FillLightIntensity = Plugin.Instance.Settings.Bind(owner, "FillLightIntensity", 0.2f, new ConfigDescription("Intensity of a shadowless directional fill light (from above, plus half as much from below) that stands in for EFT's missing ambient pass — the main lever if surfaces stay dark away from lamps. 0 = off. With a donor rig, requires KeepFillLight=true. Live.", new AcceptableValueRange<float>(0f, 3f)));
        cfg.SyncCullingLightIntensity = Plugin.Instance.Settings.Bind(owner, "SyncCullingLightIntensity", true, "Keeps CullingLightObject's own cached intensity field in step with the sun/global multipliers above, on every Light that carries one. Without this, CullingLightObject's own distance/frustum fade update (once CullingManager is running — see EnvironmentRepairs.cs' fallback) overwrites Light.intensity back to the pre-repair authored value on its next update. Independent of Enabled: stays on so the sync itself, not just the multipliers, keeps applying live.");
        // Enabled and SyncCullingLightIntensity are plain entries read through .Value, while the
        // float entries are read and watched through EquatorProfiles.
        cfg.Enabled.SettingChanged              += (_, _) => ReapplyIfLoaded(map);
        EquatorProfiles.Subscribe(cfg.FillLightIntensity, (_, _) => ReapplyIfLoaded(map));
        EquatorProfiles.Subscribe(cfg.AmbientColorMultiplier, (_, _) => ReapplyIfLoaded(map));
        EquatorProfiles.Subscribe(cfg.GlobalLightIntensityMultiplier, (_, _) => ReapplyIfLoaded(map));
        EquatorProfiles.Subscribe(cfg.FogDensity, (_, _) => ReapplyIfLoaded(map));
        cfg.SyncCullingLightIntensity.SettingChanged += (_, _) => ReapplyIfLoaded(map);
        // NightSunMultiplier exists only for maps with authored sun paths; left null, SunFactor
        // returns 1 and the fake sun ignores time of day.
        if (map.SunPaths.Length > 0)
        {
            cfg.NightSunMultiplier = Plugin.Instance.Settings.Bind(owner, "NightSunMultiplier", 0f,
                new ConfigDescription("Remaining artificial sunlight at night: 0 = off, 0.1 = 10%, 1 = original day/night-independent behavior. Follows the actual sky's sun visibility. Affects only the authored fake sun and its volume, not lamps or saved day multipliers. Applies live.",
                    new AcceptableValueRange<float>(0f, 1f)));
            EquatorProfiles.Subscribe(cfg.NightSunMultiplier, (_, _) => ReapplyIfLoaded(map));
        }
        return cfg;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Every scene belonging to any registered map passes here, so lights from each of the
        // map's scenes are appended as they load; CurrentMap is null until the Scripts scene is
        // loaded, and scenes arriving earlier are not captured.
        if (!ArenaMapRaid.IsOwnedScene(scene.name)) return;
        var map = ArenaMapRaid.CurrentMap;
        if (map == null || !_states.TryGetValue(map.Key, out var state)) return;
        CaptureLightsFromScene(scene, state, map);
        // A full apply after each capture means lights from later-loading scenes also get scaled.
        ApplyAll(map, logSummary: true);
    }

    // Fog is reset unconditionally to RenderSettings' off state; ambient only
    // when the RenderSettings fallback wrote it.
    private static void OnSceneUnloaded(Scene scene)
    {
        // Matched by name alone because the scene is already unloaded; other scenes of the map
        // unloading do not reset anything.
        var map = ArenaMapRaid.MapForScriptsScene(scene.name);
        if (map == null || !_states.TryGetValue(map.Key, out var state)) return;
        RenderSettings.fog = false;
        RenderSettings.fogDensity = 0f;
        // RenderSettings is written directly, not through LevelSettings, since LevelSettings may
        // be gone with the scene.
        RenderSettings.fogColor = new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1f);
        if (state.AmbientFallbackWritten)
        {
            RenderSettings.ambientMode = AmbientMode.Flat;
            var g5 = new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1f);
            RenderSettings.ambientLight = g5;
            RenderSettings.ambientSkyColor = g5;
            RenderSettings.ambientEquatorColor = g5;
            RenderSettings.ambientGroundColor = g5;
            state.AmbientFallbackWritten = false;
        }
        // Clearing the capture flag makes the next raid re-read LevelSettings' authored colors
        // instead of scaling from this raid's values.
        state.LevelSettingsBaselineCaptured = false;
        state.Lights.Clear();
        // These counters are shared by all maps and only feed the load summary log.
        _lastCullingLightCount = 0;
        _lastEditorIntensityBaselines = 0;
        state.FillDown = state.FillUp = null; // ourFillLight died with its scene's own object tree
        // NaN makes the first UpdateArtificialSun poll of the next raid apply, since no difference
        // with NaN is below the threshold.
        state.LastSunFactor = float.NaN;
    }

    private static void CaptureLightsFromScene(Scene scene, MapState state, ArenaMapDescriptor map)
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            // GetComponentsInChildren, not GetComponent: lights sit anywhere below a root.
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                // The intensity seen at load time is the baseline all multipliers scale from, so
                // repeated applies never compound.
                float intensity = light.intensity;
                var cullingObject = light.GetComponent<CullingLightObject>();
                if (cullingObject != null) _lastCullingLightCount++;
                // When the culling object takes its intensity from the editor, Light.intensity may
                // not hold the gameplay value yet, so the culling object's maximum is used
                // instead.
                if (cullingObject != null && cullingObject._useLightIntensityFromEditor)
                {
                    // The CullingLightObject's editor-authored maximum is the
                    // baseline gameplay intensity starts from.
                    intensity = cullingObject._maxLightIntensity;
                    _lastEditorIntensityBaselines++;
                }
                // A light in the sun scene whose hierarchy path is one of the
                // map's authored sun paths is the artificial sun.
                bool isArtificialSun = false;
                if (scene.name == map.SunScene)
                {
                    string path = light.name;
                    // Builds the full hierarchy path from root to light, e.g. a light "Sun" under
                    // root "Env" gives "Env/Sun", which must match a SunPaths entry exactly.
                    for (var parent = light.transform.parent; parent != null; parent = parent.parent)
                        path = parent.name + "/" + path;
                    isArtificialSun = System.Array.IndexOf(map.SunPaths, path) >= 0;
                }
                // The color is captured too so directional white-blending always starts from the
                // authored color rather than from the last blended result.
                state.Lights.Add(new LightBaseline { Light = light, Intensity = intensity, Color = light.color, IsArtificialSun = isArtificialSun });
            }
        }
    }

    private static void ReapplyIfLoaded(ArenaMapDescriptor map)
    {
        // Reference comparison: config changes for a map not currently loaded do nothing.
        if (ArenaMapRaid.CurrentMap == map) ApplyAll(map, logSummary: false);
    }

    private static void ApplyAll(ArenaMapDescriptor map, bool logSummary)
    {
        // ApplyAll also guards itself, so the load path and the reapply path share one check.
        if (ArenaMapRaid.CurrentMap != map) return;
        var cfg = _configs[map.Key];
        var state = _states[map.Key];
        bool repaired = cfg.Enabled.Value;
        // With Enabled off, every value passed is the neutral one (multipliers 1, fog 0, white
        // blend 0), which restores authored lighting from the captured baselines instead of
        // leaving the last scaled values in place.
        bool gotAmbient = ApplyAmbient(state, repaired ? EquatorProfiles.Value(cfg.AmbientColorMultiplier) : 1f, repaired ? EquatorProfiles.Value(cfg.FogDensity) : 0f);
        // SyncCullingLightIntensity is passed unconditioned by Enabled, so the cached culling
        // intensity is still kept in step with the neutral values.
        int lightsTouched = ApplyLights(state, repaired ? EquatorProfiles.Value(cfg.GlobalLightIntensityMultiplier) : 1f, repaired ? cfg.SunIntensity : 1f, repaired ? cfg.SunWhiteBlend : 0f, cfg.SyncCullingLightIntensity.Value, SunFactor(cfg));
        // ApplyLights has just set the fake sun; clearing LastSunFactor forces the next poll to
        // recompute and apply it again regardless of how close the factor is.
        state.LastSunFactor = float.NaN;
        float fillIntensity = repaired ? EquatorProfiles.Value(cfg.FillLightIntensity) : 0f;
        // Without a donor rig the fill light stays; with one, only when KeepFillLight is set.
        if (repaired && WeatherRig.IsActiveForCurrentMap() && !WeatherRig.KeepFillLightForCurrentMap()) fillIntensity = 0f;
        // The fill light is created lazily here, so an intensity of 0 on every apply means it is
        // never created.
        bool fillLightActive = ApplyFillLight(map, state, fillIntensity);
        if (logSummary)
        {
            // The fill value shown is the configured one whenever the light is active; when it is
            // off, "off" is shown whether Enabled or the donor rig caused it.
            Plugin.Log.LogDebug($"[Lighting] {map.Key} applied (Enabled={repaired}): " +
                $"LevelSettings-found={gotAmbient} " +
                $"(ambientColorMultiplier={EquatorProfiles.Value(cfg.AmbientColorMultiplier):0.00}), {lightsTouched} light(s) " +
                $"(globalMultiplier={EquatorProfiles.Value(cfg.GlobalLightIntensityMultiplier):0.00}, " +
                $"sunMultiplier={cfg.SunIntensity:0.00}, sunWhiteBlend={cfg.SunWhiteBlend:0.00}), " +
                $"fillLight={(fillLightActive ? EquatorProfiles.Value(cfg.FillLightIntensity).ToString("0.00") : "off")}, fogDensity={EquatorProfiles.Value(cfg.FogDensity):0.000}, " +
                $"syncCullingLightIntensity={cfg.SyncCullingLightIntensity.Value} (cullingLights={_lastCullingLightCount}, " +
                $"editorIntensityBaselines={_lastEditorIntensityBaselines})");
        }
    }

    private static bool ApplyFillLight(ArenaMapDescriptor map, MapState state, float intensity)
    {
        // Both lights are created together, so a missing either one means neither is trusted and a
        // new pair is built.
        if (state.FillDown == null || state.FillUp == null)
        {
            if (intensity <= 0f) return false;
            var scriptsScene = SceneManager.GetSceneByName(map.ScriptsSceneName);
            // Parenting under the Scripts scene ties the fill light's lifetime to that scene,
            // matching OnSceneUnloaded dropping the references.
            if (!scriptsScene.IsValid() || !scriptsScene.isLoaded) return false;
            var root = new GameObject(FillLightName);
            SceneManager.MoveGameObjectToScene(root, scriptsScene);
            // Euler(90,0,0) turns a directional light's forward axis to point straight down; -90
            // points it straight up.
            state.FillDown = CreateFillLight(root, "Down", Quaternion.Euler(90f, 0f, 0f));
            state.FillUp = CreateFillLight(root, "Up", Quaternion.Euler(-90f, 0f, 0f));
        }
        // Once created, lowering the intensity to 0 disables the pair rather than destroying it;
        // raising it again re-enables the same objects.
        bool active = intensity > 0f;
        state.FillDown.enabled = active;
        state.FillUp.enabled = active;
        state.FillDown.intensity = intensity;
        // The upward light runs at half strength: a configured 0.2 gives 0.2 down and 0.1 up.
        state.FillUp.intensity = intensity * 0.5f;
        return active;
    }

    private static Light CreateFillLight(GameObject root, string suffix, UnityEngine.Quaternion rotation)
    {
        var go = new GameObject("ArenaMapPort_FillLight_" + suffix);
        go.transform.SetParent(root.transform, false);
        go.transform.rotation = rotation;
        var light = go.AddComponent<Light>();
        light.type = LightType.Directional;
        // No shadows, so the fill brightens surfaces without casting a second set of shadows.
        light.shadows = LightShadows.None;
        light.color = new UnityEngine.Color(0.9f, 0.93f, 1f);
        return light;
    }

    private static bool ApplyAmbient(MapState state, float colorMultiplier, float fogDensity)
    {
        // The singleton is only read if it has been instantiated, so a missing LevelSettings takes
        // the RenderSettings fallback instead of creating one.
        var ls = Singleton<LevelSettings>.Instantiated ? Singleton<LevelSettings>.Instance : null;
        bool ownFogColor = !WeatherRig.IsActiveForCurrentMap();
        // Both flags are the same condition: with a donor rig active, the rig owns fog color and
        // ambient colors and only fog density is written here.
        bool keepAuthoredAmbient = !WeatherRig.IsActiveForCurrentMap();
        if (ls != null)
        {
            // Fog density goes into both LevelSettings and RenderSettings; the
            // fog color is only ours when no donor rig is active.
            ls.fogMode = FogMode.ExponentialSquared;
            ls.fogDensity = fogDensity;
            if (ownFogColor) ls.fogColor = FogColor;
            // Density 0 turns fog off rather than leaving an enabled fog with zero density.
            ls.fog = fogDensity > 0f;
            ApplyFog(fogDensity, ownFogColor);
            // The authored colors are captured once per raid so every apply
            // scales from the same baseline.
            if (!state.LevelSettingsBaselineCaptured)
            {
                state.BaseSkyColor = ls.SkyColor;
                state.BaseEquatorColor = ls.EquatorColor;
                state.BaseGroundColor = ls.GroundColor;
                state.LevelSettingsBaselineCaptured = true;
            }
            if (keepAuthoredAmbient)
            {
                // With the default multiplier 0.5, an authored 0.5 grey becomes 0.25 grey; alpha
                // is kept.
                ls.SkyColor = ScaleColor(state.BaseSkyColor, colorMultiplier);
                ls.EquatorColor = ScaleColor(state.BaseEquatorColor, colorMultiplier);
                ls.GroundColor = ScaleColor(state.BaseGroundColor, colorMultiplier);
            }
            return true;
        }
        // No LevelSettings: write a flat ambient to RenderSettings directly.
        state.AmbientFallbackWritten = true;
        RenderSettings.ambientMode = AmbientMode.Flat;
        // The fallback scales a fixed 0.5 grey, the same value OnSceneUnloaded restores.
        var g = ScaleColor(new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1f), colorMultiplier);
        RenderSettings.ambientLight = g;
        RenderSettings.ambientSkyColor = g;
        RenderSettings.ambientEquatorColor = g;
        RenderSettings.ambientGroundColor = g;
        ApplyFog(fogDensity, ownFogColor);
        Plugin.Log.LogWarning("[Lighting] LevelSettings singleton not found at apply time — wrote RenderSettings ambient directly as a fallback (should not happen; the component is authored in AuthorScriptsScene.cs and was confirmed present in the shipped bundle — see docs/progress/fix-lighting-movement.md).");
        // False tells ApplyAll's summary that LevelSettings was not found.
        return false;
    }

    private static void ApplyFog(float density, bool ownFogColor)
    {
        // The same fog settings as the LevelSettings branch, written straight to RenderSettings so
        // the change shows without waiting on LevelSettings.
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogDensity = density;
        if (ownFogColor) RenderSettings.fogColor = FogColor;
        RenderSettings.fog = density > 0f;
    }

    private static int ApplyLights(MapState state, float globalMultiplier, float sunMultiplier, float sunWhiteBlend, bool syncCullingLightIntensity, float sunFactor)
    {
        // Null here turns off all culling-cache writes below, whether the setting is off or the
        // reflected field is missing.
        var floatField = syncCullingLightIntensity ? GetCullingLightFloat1Field() : null;
        int count = 0;
        for (int i = 0; i < state.Lights.Count; i++)
        {
            var b = state.Lights[i];
            // Destroyed lights compare equal to null under Unity's overloaded check and are
            // skipped without being removed.
            if (b.Light == null) continue;
            bool directional = b.Light.type == LightType.Directional;
            // Directional lights take the sun multiplier and all others the global one: e.g.
            // authored 1.7 × 0.2 = 0.34 for a sun, 2 × 0.5 = 1 for a lamp.
            float target = b.Intensity * (directional ? sunMultiplier : globalMultiplier);
            // Blending from the stored color keeps the result stable across applies; a 0.5 channel
            // with blend 0.1 becomes 0.55.
            if (directional) b.Light.color = UnityEngine.Color.Lerp(b.Color, UnityEngine.Color.white, sunWhiteBlend);
            // The fake sun is also scaled by the night factor and handled by ApplyArtificialSun,
            // which writes the culling cache on its own; it is still counted.
            if (b.IsArtificialSun) { ApplyArtificialSun(b, target * sunFactor); count++; continue; }
            b.Light.intensity = target;
            if (floatField != null)
            {
                var cullingObject = b.Light.GetComponent<CullingLightObject>();
                if (cullingObject != null)
                    floatField.SetValue(cullingObject, target);
            }
            count++;
        }
        return count;
    }

    // Re-applies the map's lamp level to the captured lights below a node that
    // was just switched on.
    internal static void SyncSwitchedOn(Transform node)
    {
        try
        {
            var map = ArenaMapRaid.CurrentMap;
            // Returns quietly when no map is loaded or the node is null, so callers may invoke it
            // unconditionally.
            if (node == null || map == null || !_states.TryGetValue(map.Key, out var state) ||
                !_configs.TryGetValue(map.Key, out var cfg)) return;
            // Only the lamp multiplier applies here; with Enabled off the captured baseline is
            // restored unchanged.
            float target = cfg.Enabled.Value ? EquatorProfiles.Value(cfg.GlobalLightIntensityMultiplier) : 1f;
            var floatField = cfg.SyncCullingLightIntensity.Value ? GetCullingLightFloat1Field() : null;
            foreach (var light in node.GetComponentsInChildren<Light>(true))
            {
                // Linear search of the captured list per light; lights below the node that were
                // never captured are left as they are.
                for (int i = 0; i < state.Lights.Count; i++)
                {
                    var b = state.Lights[i];
                    if (b.Light != light) continue;
                    // Directional lights are skipped because their level depends on the sun
                    // multiplier and night factor, not the lamp level.
                    if (b.IsArtificialSun || light.type == LightType.Directional) break; // the fake sun carries its own sky factor
                    float value = b.Intensity * target;
                    light.intensity = value;
                    var culling = floatField != null ? light.GetComponent<CullingLightObject>() : null;
                    if (culling != null) floatField.SetValue(culling, value);
                    break;
                }
            }
        }
        catch (System.Exception e)
        {
            // Any failure is swallowed so switching on a light never throws into the caller; only
            // the first failure is logged.
            if (_syncSwitchedOnWarned) return;
            _syncSwitchedOnWarned = true;
            Plugin.Log.LogWarning($"[Lighting] switched-on light not re-synced ({e.GetType().Name}: {e.Message}); an exit lamp may run brighter than the map's other lights");
        }
    }

    private static float SunFactor(ConfigBundle cfg)
    {
        // Returns the neutral factor 1 when repairs are off or the map has no night-sun setting.
        if (!cfg.Enabled.Value || cfg.NightSunMultiplier == null) return 1f;
        // Follow the donor sky once it is initialized; otherwise it is night
        // only at a fixed start hour of 0.
        TOD_Sky? sky = WeatherRig.IsActiveForCurrentMap() ? WeatherRig.ActiveRig?.Sky : null;
        float visibility = sky != null && sky.Initialized
            ? sky.SunVisibility
            : (TimeOfDayRepairs.ActiveFixedHour == 0 ? 0f : 1f);
        // Visibility 1 gives full sun and 0 gives the night multiplier; e.g. multiplier 0.1 at
        // visibility 0.25 gives 0.1 + 0.9 × 0.25 = 0.325.
        return UnityEngine.Mathf.Lerp(EquatorProfiles.Value(cfg.NightSunMultiplier), 1f, visibility);
    }

    internal static void UpdateArtificialSun()
    {
        // Throttled on unscaled time so pausing or time scaling does not stall or speed up the
        // poll.
        if (UnityEngine.Time.unscaledTime < _nextSunUpdate) return;
        _nextSunUpdate = UnityEngine.Time.unscaledTime + SunPollMinimumSeconds;
        var map = ArenaMapRaid.CurrentMap;
        // Maps without sun paths never have artificial-sun baselines, so there is nothing to poll.
        if (map == null || map.SunPaths.Length == 0 || !_configs.TryGetValue(map.Key, out var cfg)) return;
        var state = _states[map.Key];
        float sunFactor = SunFactor(cfg);
        // Changes under 0.001 are ignored so a slowly moving sky does not rewrite the light and
        // culling state on every poll.
        if (Mathf.Abs(sunFactor - state.LastSunFactor) < 0.001f) return;
        state.LastSunFactor = sunFactor;
        foreach (var baseline in state.Lights)
        {
            if (!baseline.IsArtificialSun || baseline.Light == null) continue;
            // Same multiplier choice as ApplyLights so a poll lands on the value ApplyAll would
            // produce, now times the current night factor.
            float global = !cfg.Enabled.Value ? 1f : baseline.Light.type == LightType.Directional
                ? cfg.SunIntensity
                : EquatorProfiles.Value(cfg.GlobalLightIntensityMultiplier);
            float target = baseline.Intensity * global * sunFactor;
            ApplyArtificialSun(baseline, target);
            Plugin.Log.LogDebug($"[NightSun] {map.Key}/{baseline.Light!.name}: " +
                $"factor={sunFactor:0.000} target={target:0.000} live={baseline.Light.intensity:0.000} " +
                $"startHour={TimeOfDayRepairs.ActiveFixedHour}");
        }
    }

    private static void ApplyArtificialSun(LightBaseline baseline, float target)
    {
        var light = baseline.Light!;
        // Light.intensity is set first so the change shows even when the culling field cannot be
        // reached.
        light.intensity = target;
        var cullingObject = light.GetComponent<CullingLightObject>();
        // Unlike ApplyLights, the cached culling intensity is written here whenever the field
        // resolves, regardless of SyncCullingLightIntensity.
        var floatField = cullingObject != null ? GetCullingLightFloat1Field() : null;
        if (floatField != null)
        {
            floatField.SetValue(cullingObject, target);
            // With CullingManager running, the culling object is pushed an immediate update so the
            // new cached value takes effect now rather than on its next cycle.
            if (CullingManager.Instance != null && cullingObject!.isActiveAndEnabled)
                cullingObject.UpdateCullingObject(cullingObject.CalculateMultiplier(), cullingObject.CalculateShadowMultiplier());
        }
        // Let the volumetric light follow the new source intensity.
        var volumetric = light.GetComponent<VolumetricLight>();
        if (volumetric != null && volumetric.isActiveAndEnabled) volumetric.CheckIntensity();
    }

    /// <summary>
    /// Reflection result cached once per process, including a null result, so a missing field is
    /// looked up and warned about once.
    /// </summary>
    private static FieldInfo? _cullingLightFloat1Field;
    private static bool _cullingLightFloat1FieldLookupDone;
    // Counted while capturing lights and reported in ApplyAll's load summary.
    private static int _lastCullingLightCount;
    private static int _lastEditorIntensityBaselines;
    private const float SunPollMinimumSeconds = 0.5f;

    /// <summary>
    /// Looks up CullingLightObject's non-public instance field float_1, the cached intensity
    /// written by the sync paths above.
    /// </summary>
    private static FieldInfo? GetCullingLightFloat1Field()
    {
        if (_cullingLightFloat1FieldLookupDone) return _cullingLightFloat1Field;
        _cullingLightFloat1FieldLookupDone = true;
        _cullingLightFloat1Field = typeof(CullingLightObject).GetField("float_1", BindingFlags.NonPublic | BindingFlags.Instance);
        if (_cullingLightFloat1Field == null)
            Plugin.Log.LogWarning("[Lighting] CullingLightObject.float_1 field not found via reflection (renamed/removed?) — SyncCullingLightIntensity will not run this raid; every other lighting repair keeps applying.");
        return _cullingLightFloat1Field;
    }

    private static UnityEngine.Color ScaleColor(UnityEngine.Color c, float m)
    {
        return new UnityEngine.Color(c.r * m, c.g * m, c.b * m, c.a);
    }

    /// <summary>
    /// Entries that a map does not bind stay null; SunIntensity and SunWhiteBlend hide that behind
    /// neutral defaults.
    /// </summary>
    private sealed class ConfigBundle
    {
        public ConfigEntry<bool>  Enabled;
        public ConfigEntry<float> AmbientColorMultiplier;
        public ConfigEntry<float> GlobalLightIntensityMultiplier;
        public ConfigEntry<float> SunIntensityMultiplier;
        public ConfigEntry<float> SunColorWhiteBlend;
        public ConfigEntry<float> FogDensity;
        public ConfigEntry<float> FillLightIntensity;
        public ConfigEntry<bool>  SyncCullingLightIntensity;
        public ConfigEntry<float> NightSunMultiplier;
        internal float SunIntensity => SunIntensityMultiplier == null ? 1f : EquatorProfiles.Value(SunIntensityMultiplier);
        internal float SunWhiteBlend => SunColorWhiteBlend == null ? 0f : EquatorProfiles.Value(SunColorWhiteBlend);
    }

    private sealed class MapState
    {
        // LevelSettings' authored SkyColor/EquatorColor/GroundColor, captured
        // once per raid and re-scaled in place on every ApplyAmbient call.
        internal bool LevelSettingsBaselineCaptured;
        internal UnityEngine.Color BaseSkyColor;
        internal UnityEngine.Color BaseEquatorColor;
        internal UnityEngine.Color BaseGroundColor;
        /// <summary>
        /// Set only by the RenderSettings fallback and cleared on unload after restoring the grey
        /// ambient.
        /// </summary>
        internal bool AmbientFallbackWritten;
        internal Light? FillDown, FillUp;
        /// <summary>
        /// Filled on each owned scene load and cleared on Scripts scene unload; entries are never
        /// removed mid-raid, even when their light is destroyed.
        /// </summary>
        internal readonly List<LightBaseline> Lights = new();
        /// <summary>
        /// Last factor applied by UpdateArtificialSun; NaN means the next poll must apply.
        /// </summary>
        internal float LastSunFactor = float.NaN;
    }

    /// <summary>
    /// Stored by value in the list; its fields are set once at capture and never changed, so copies
    /// stay consistent.
    /// </summary>
    private struct LightBaseline
    {
        internal Light? Light;
        internal float Intensity;
        internal UnityEngine.Color Color;
        internal bool IsArtificialSun;
    }
}
