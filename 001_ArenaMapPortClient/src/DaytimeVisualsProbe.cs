/*
 * Logs a one-time snapshot of daytime rendering state for each raid on a supported map, reading
 * camera, sky, lighting and repair status without writing to them. Install hooks scene loads and
 * unloads. Loading a scene that resolves to a map starts a coroutine on a persistent host object;
 * the coroutine waits for the game to reach Started, waits a further delay, and then calls
 * RunProbe. RunProbe checks and sets a per-raid flag before running the probe sections in a fixed
 * order, and each section builds one or more debug log lines. Unloading a map scene clears the
 * flag and destroys the host, which also stops any pending coroutine.
 */
using System;
using System.Collections;
using ArenaMapPort;
using ArenaMapPort.Shared;
using BepInEx;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using EFT.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ArenaMapPort.Client;

/// <summary>
/// Daytime rendering/visuals probe: a one-shot, per-raid diagnostic that logs live
/// runtime state only — time of day, camera exposure (<see cref="PrismEffects"/>),
/// <see cref="TOD_Scattering"/>/<see cref="TOD_Camera"/>, the sky, decal repairs,
/// ambient lighting, the sea placeholder, the weather test override, rain cover and
/// SSR, and <see cref="RenderSettings"/> — without changing anything.
/// </summary>
internal static class DaytimeVisualsProbe
{
    /// <summary>
    /// Seconds waited after the start poll ends and before the probe runs.
    /// </summary>
    private const float DelaySecondsAfterStart = 3f;
    /// <summary>
    /// Upper bound on the one-second start polls; if the game never reports Started, the probe
    /// still runs about 180 + 3 seconds after the scene loaded.
    /// </summary>
    private const float StartTimeoutSeconds = 180f;
    /// <summary>
    /// Guards Install so the scene handlers are subscribed only once.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Set in RunProbe and cleared when a map scene unloads, so each raid is probed at most once.
    /// </summary>
    private static bool _ranThisRaid;
    private static GameObject? _host;

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Scenes that resolve to no map are ignored, as are loads that arrive after the probe has
        // already run this raid.
        if (ArenaMapRaid.MapForScriptsScene(scene.name) == null || _ranThisRaid) return;
        // Unity's overloaded null check also treats a destroyed host as missing; the host outlives
        // scene changes through DontDestroyOnLoad.
        if (_host == null)
        {
            _host = new GameObject("ArenaMapPort_DaytimeVisualsProbe") { hideFlags = HideFlags.DontSave };
            UnityEngine.Object.DontDestroyOnLoad(_host);
        }
        // Each qualifying load before the probe runs adds another Runner, but only the first
        // Runner to reach RunProbe logs anything because of the per-raid flag.
        _host.AddComponent<Runner>().StartCoroutine(Runner.RunAfter());
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
        _ranThisRaid = false;
        // Destroying the host stops any Runner coroutine still waiting, so a raid that unloads
        // before the wait ends is never probed.
        if (_host != null) UnityEngine.Object.Destroy(_host);
        _host = null;
    }

    private static void RunProbe()
    {
        var map = ArenaMapRaid.CurrentMap;
        // Returns without logging when no current map is set, or when another Runner has already
        // probed this raid.
        if (map == null || _ranThisRaid) return;
        _ranThisRaid = true;
        Plugin.Log.LogDebug($"[DaytimeVisualsProbe] ==== {map.Key} ====");
        ProbeTimeOfDay("[DaytimeVisualsProbe]", map);
        ProbeExposure("[DaytimeVisualsProbe]");
        ProbeTod("[DaytimeVisualsProbe]", map);
        ProbeDecals("[DaytimeVisualsProbe]");
        ProbeAmbient("[DaytimeVisualsProbe]");
        ProbeSea("[DaytimeVisualsProbe]");
        ProbeWeatherTestOverride("[DaytimeVisualsProbe]", map);
        ProbeRainCoverAndSSR("[DaytimeVisualsProbe]", map);
    }

    private static void ProbeTimeOfDay(string tag, ArenaMapDescriptor map)
    {
        // True for maps with fixed start times, or for maps that do not use server time while the
        // repair is enabled; for example, fixed=false, serverTime=false and enabled=true gives
        // true.
        var repairActive = map.UsesFixedStartTimes ||
            (!map.UsesServerTime && TimeOfDayRepairs.Enabled);
        // Without a TOD sky provider there is no clock to read, so the hour is reported as n/a.
        var liveTime = TODSkyProvider.IsAvailable ? TODSkyProvider.Instance.CurrentTime.GameDateTime : null;
        var liveHour = liveTime == null ? "n/a (no rig's TOD_Sky to read back — see class doc comment)" : liveTime.Calculate().Hour.ToString("00");
        Plugin.Log.LogDebug(tag + " F1 TimeOfDay: enabled=" + TimeOfDayRepairs.Enabled + " " +
            "legacyFixedHour=" + TimeOfDayRepairs.FixedHour + " activeFixedHour=" + TimeOfDayRepairs.ActiveFixedHour + " " +
            "fixedMenu=" + map.UsesFixedStartTimes + " serverTimes=" + map.UsesServerTime + " " +
            "appliesToThisMap=" + repairActive + " liveHour=" + liveHour);
    }

    private static void ProbeExposure(string tag)
    {
        var camera = ResolveActiveCamera();
        var effects = camera != null ? camera.GetComponent<PrismEffects>() : null;
        if (effects == null)
        {
            // The exposure fix flag is still reported when no camera or PrismEffects component is
            // found.
            Plugin.Log.LogDebug(tag + " F2 Exposure: fixEnabled=" + CameraEffectsRepairs.ExposureFixEnabled + " " +
                "live=(no active camera / no PrismEffects found)");
            return;
        }
        Plugin.Log.LogDebug(tag + " F2 Exposure: fixEnabled=" + CameraEffectsRepairs.ExposureFixEnabled + " " +
            $"useExposure(live)={effects.useExposure} middleGrey={effects.exposureMiddleGrey:0.000} " +
            $"lower={effects.exposureLowerLimit:0.0} upper={effects.exposureUpperLimit:0.0}");
    }

    private static void ProbeTod(string tag, ArenaMapDescriptor map)
    {
        // This flag gates the second half of the method: sky positions and sky state are read only
        // when the rig is active for the current map.
        var rigActive = WeatherRig.IsActiveForCurrentMap();
        var camera = ResolveActiveCamera();
        var todCamera = camera != null ? camera.GetComponent<TOD_Camera>() : null;
        var scattering = camera != null ? camera.GetComponent<TOD_Scattering>() : null;
        Plugin.Log.LogDebug(tag + " F3 TOD: rigActive=" + rigActive + " " +
            "scatteringFixEnabled=" + CameraEffectsRepairs.TodScatteringFixEnabled + " " +
            "TOD_Camera-present=" + (todCamera != null) + " TOD_Camera-sky-set=" + (todCamera != null && todCamera.sky != null) + " " +
            "TOD_Scattering-present=" + (scattering != null) + " TOD_Scattering-sky-set=" + (scattering != null && scattering.Sky != null));

        // Live sun/dome/camera world positions, the sky's own clock and the sun light's
        // runtime state — all read-only off the scene's TOD_Sky.
        if (!rigActive) return;
        // Instance is read only after Instantiated reports that one exists.
        var sky = MonoBehaviourSingleton<TOD_Sky>.Instantiated ? MonoBehaviourSingleton<TOD_Sky>.Instance : null;
        if (sky == null)
        {
            Plugin.Log.LogDebug(tag + " F3 TOD: rigActive=True but MonoBehaviourSingleton<TOD_Sky>.Instance is null (unexpected)");
            return;
        }
        // Each position falls back to "n/a" text, so one missing part does not suppress the whole
        // line.
        var domeWorld = sky.Components != null && sky.Components.DomeTransform != null ? sky.Components.DomeTransform.position.ToString() : "n/a";
        var sunLight = sky.LightObject;
        var sunWorld = sunLight != null ? sunLight.transform.position.ToString() : "n/a (no LightObject)";
        var cameraWorld = camera != null ? camera.transform.position.ToString() : "n/a (no active camera)";
        Plugin.Log.LogDebug(tag + " F3 TOD: cameraWorldPos=" + cameraWorld + " domeWorldPos=" + domeWorld + " sunWorldPos=" + sunWorld);
        // The deeper reads of cycle, world, atmosphere, light and time are wrapped, so an
        // exception is logged as a warning and the remaining probe sections still run.
        try
        {
            var time = sky.Components != null ? sky.Components.Time : null;
            var cycle = sky.Cycle;
            Plugin.Log.LogDebug(tag + " TOD state: " +
                $"cycle={cycle.Year}-{cycle.Month:00}-{cycle.Day:00} hour={cycle.Hour:0.00} " +
                $"lat={sky.World.Latitude:0.0} lon={sky.World.Longitude:0.0} utc={sky.World.UTC:0.0} " +
                $"sunZenith={sky.SunZenith:0.0} lerp={sky.LerpValue:0.00} isDay={sky.IsDay} isNight={sky.IsNight} " +
                $"fogginess={sky.Atmosphere.Fogginess:0.00} dayLightIntensity={sky.Day.LightIntensity:0.00} " +
                "light.intensity=" + (sunLight != null ? sunLight.intensity.ToString("0.00") : "n/a") + " " +
                $"light.enabled={sunLight != null && sunLight.enabled} light.shadows={(sunLight != null ? sunLight.shadows.ToString() : "n/a")} " +
                "light.forward=" + (sunLight != null ? sunLight.transform.forward.ToString("0.00") : "n/a") +
                " expected(-sunDirection)=" + (-sky.SunDirection).ToString("0.00") +
                " domeLocalScale=" + (sky.Components != null && sky.Components.DomeTransform != null ? sky.Components.DomeTransform.localScale.x.ToString("0") : "n/a"));
            Plugin.Log.LogDebug(tag + " TOD time: " +
                $"component={time != null} enabled={time != null && time.isActiveAndEnabled} " +
                $"lockCurrentTime={time != null && time.LockCurrentTime} dayLengthMinutes={(time != null ? time.DayLengthInMinutes : 0):0.0} " +
                $"gameDateTime-set={time != null && time.GameDateTime != null} " +
                "gameDateTime-now=" + (time != null && time.GameDateTime != null ? time.GameDateTime.Calculate().ToString("HH:mm:ss") : "n/a"));
        }
        catch (Exception e) { Plugin.Log.LogWarning(tag + " TOD state probe failed: " + e.GetType().Name + ": " + e.Message); }
    }

    private static void ProbeDecals(string tag)
    {
        // -1 is DecalRepairs' marker for a pass that has not completed, including when the option
        // is off; it is shown here as n/a.
        var count = DecalRepairs.LastDisabledCount >= 0 ? DecalRepairs.LastDisabledCount.ToString() : "n/a (pass hasn't run yet)";
        Plugin.Log.LogDebug($"{tag} F4 Decals: enabled={DecalRepairs.Enabled} disabledRendererCount={count}");
    }

    private static void ProbeAmbient(string tag)
    {
        var rigActive = WeatherRig.IsActiveForCurrentMap();
        // Reported as skipped whenever the rig is active, because both values come from the same
        // flag here.
        var skipped = rigActive;
        Plugin.Log.LogDebug(tag + " F5 Ambient: rigActive=" + rigActive + " " +
            "ArenaLightingRepairs-ambientColorWriteSkipped=" + skipped + " " +
            "liveAmbientLight=" + RenderSettings.ambientLight);

        // When the rig is active, also log the ToDController harmonic curve samples
        // at the current sun height.
        if (!rigActive) return;
        var rig = WeatherRig.ActiveRig;
        var todController = rig?.Controller?.TimeOfDayController;
        // A missing rig, controller, time-of-day controller or sky ends the section after the
        // first line.
        if (todController == null || rig!.Sky == null) return;
        var sunY = rig.Sky.SunDirection.y;
        // Remaps sunY from -1..1 to 0..1; for example, sunY 0.4 gives t01 0.7 and sunY -1 gives 0.
        // Horizont and Forwar are sampled at t01, the other curves at raw sunY.
        var t01 = sunY * 0.5f + 0.5f;
        Plugin.Log.LogDebug($"{tag} §18 Curves @t={sunY:0.00} t01={t01:0.00}: " +
            $"Top={todController.TopHarmonicIntensity.Evaluate(sunY):0.00} Horizont={todController.HorizontHarmonicIntensity.Evaluate(t01):0.00} " +
            $"Bounce={todController.BounceHarmonicIntensity.Evaluate(sunY):0.00} Forwar={todController.ForwarHarmonicIntensity.Evaluate(t01):0.00} " +
            $"AmbientBrightness={todController.AmbientBrightness.Evaluate(sunY):0.00} AmbientContrast={todController.AmbientContrast.Evaluate(sunY):0.00} " +
            $"AmbientSaturation={todController.AmbientSaturation.Evaluate(sunY):0.00} EnvironmentColor={todController.EnvironmentColor} " +
            $"(HarmonicsDaylight={todController.HarmonicsDaylight:0.00} — always 0 in this decompile, so " +
            "EnvironmentColor's own term is dead weight regardless of its value; see §18)");
    }

    private static void ProbeSea(string tag)
    {
        // A null LastResult means the sea pass has not run yet, and it is printed as n/a.
        Plugin.Log.LogDebug($"{tag} F6 Sea: enabled={SeaPlaceholderRepairs.Enabled} lastResult={SeaPlaceholderRepairs.LastResult ?? "n/a (pass hasn't run yet)"}");
    }

    private static void ProbeWeatherTestOverride(string tag, ArenaMapDescriptor map)
    {
        // The effective mode depends on the map and the active fixed hour, so it can differ from
        // the configured mode printed beside it.
        var effective = WeatherTestOverride.ModeForSelection(map, TimeOfDayRepairs.ActiveFixedHour);
        Plugin.Log.LogDebug($"{tag} WeatherTestOverride: configured='{WeatherTestOverride.Mode}' " +
            $"effective='{effective}' map={map.Key} serverTimes={map.UsesServerTime} — " +
            (effective == WeatherTestOverride.TestWeather.Native
                ? "native backend weather nodes retained, including every resync"
                : "selected variant replaces weather nodes on each initialization/resync"));
    }

    private static void ProbeRainCoverAndSSR(string tag, ArenaMapDescriptor map)
    {
        var cameraSsrActive = false;
        // Any exception from CameraManager leaves SSR reported as false.
        try { cameraSsrActive = CameraManager.Instance != null && CameraManager.Instance.GetSSREnabled(); } catch { }
        var ambientLight = WeatherRig.ActiveRig?.Controller?.TimeOfDayController?.AmbientLightScript;
        var ambientLightSsrActive = ambientLight != null && ambientLight.IsSSREnable;
        var levelSettings = Singleton<LevelSettings>.Instantiated ? Singleton<LevelSettings>.Instance : null;
        var levelSettingsRain = levelSettings != null ? $"center={levelSettings.RainBounds.center} size={levelSettings.RainBounds.size}" : "n/a";
        // Printed in hex because it is a layer bitmask.
        var cullingMask = RainCoverRepairs.LastAppliedCullingMaskForCurrentMap();
        Plugin.Log.LogDebug($"{tag} RainCover/SSR: RainCover={WeatherRig.RainCoverForCurrentMap()} " +
            $"RainBounds=({levelSettingsRain}) depthCameraCullingMask=0x{cullingMask:X} " +
            $"PostFxSSR(CameraManager.GetSSREnabled)={cameraSsrActive} AmbientLight.IsSSREnable={ambientLightSsrActive} " +
            $"RenderSettings: ambientMode={RenderSettings.ambientMode} " +
            $"ambientLight={RenderSettings.ambientLight} ambientIntensity={RenderSettings.ambientIntensity:0.00} " +
            $"ambientEquatorColor={RenderSettings.ambientEquatorColor} " +
            $"ambientGroundColor={RenderSettings.ambientGroundColor}");
    }

    private static Camera? ResolveActiveCamera()
    {
        Camera? active = null;
        // Exceptions from reading the camera manager are swallowed and treated as having no
        // camera.
        try { active = CameraManager.Instance?.Camera; } catch { } // may legitimately be null early
        // Uses the conditional rather than ?? so that Unity's overloaded equality treats a
        // destroyed camera as null and the method falls back to Camera.main.
        return active != null ? active : Camera.main;
    }

    private sealed class Runner : MonoBehaviour
    {
        internal static IEnumerator RunAfter()
        {
            // Polls once a second and breaks as soon as a started game is seen; otherwise it gives
            // up after StartTimeoutSeconds iterations and probes anyway.
            for (var waited = 0f; waited < StartTimeoutSeconds; waited += 1f)
            {
                var game = Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance : null;
                if (game != null && game.Status == GameStatus.Started) break;
                yield return new WaitForSeconds(1f);
            }
            yield return new WaitForSeconds(DelaySecondsAfterStart);
            // Any exception from the probe is logged as an error instead of escaping the
            // coroutine.
            try { RunProbe(); }
            catch (Exception e) { Plugin.Log.LogError($"[DaytimeVisualsProbe] probe threw: {e}"); }
        }
    }
}
