using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Comfort.Common;
using EFT.CameraControl;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client;

/// <summary>
/// On-device validation lab for the weather / lighting / glow / reflection investigation.
/// There is one per-map Config section ("LightingLab (&lt;map key&gt;)"). It hooks into and reverts
/// out of the existing <see cref="WeatherRig"/> machinery rather than adding a parallel system.
///
/// A through F:
/// <list type="bullet">
/// <item><term>A</term><description>UnityAmbient override — <see cref="AmbientPreset"/> = Off/DonorBlack/StubGrey/Custom → live <see cref="LevelSettings"/> fields
/// (<see cref="LevelSettings.OnPreCullCallback"/> re-applies <c>RenderSettings.ambient*</c> FROM these fields every camera pre-cull, so writing <see cref="RenderSettings"/> directly would be
/// overwritten a frame later) + <see cref="DynamicGI.UpdateEnvironment"/>.</description></item>
/// <item><term>B</term><description>GlobalReflection override — Rig (today's behavior, untouched) / Black / Grey / OffStrength → overrides the
/// <c>_MyGlobalReflectionProbe</c> <see cref="Shader"/> global (Harmony postfix on <see cref="AmbientLight"/>) with a tiny generated solid-color <see cref="Cubemap"/> for
/// Black/Grey, or zeroes <see cref="AmbientLight.ReflectionIntensity"/> for OffStrength (a
/// different, second mechanism — not cubemap substitution).</description></item>
/// <item><term>C</term><description><c>SSRFactor</c> — live <c>Shader.SetGlobalFloat(&quot;_SSRFactor&quot;, v)</c> (0–1 slider).
/// Baseline = the value present at raid start; reset to 1 on raid end.</description></item>
/// <item><term>D</term><description>Wetness override — <c>WaterLevelOverrideEnabled</c>/<c>WaterLevelOverrideValue</c> (Harmony postfix on
/// <c>RainController.AbstractState.vmethod_15</c>, which writes <c>_WaterLevel</c>) and/or <c>RainOff</c>
/// (zeroes <c>_WaterLevel</c>, scoped to ground wetness/reflection; also exposed through
/// <see cref="IsRainOffForCurrentMap"/>).</description></item>
/// <item><term>E</term><description><c>GroundSmoothnessMultiplier</c> — scans every
/// <see cref="Renderer"/>/<see cref="Material"/> in owned scenes for ground-like object names
/// ("floor"/"ground"/"asphalt", case-insensitive) and every Float/Range shader property whose
/// name contains "smooth"/"gloss"/"shin" (discovered via <see cref="Shader.GetPropertyCount"/>/<see cref="Shader.GetPropertyName"/>/
/// <see cref="Shader.GetPropertyType"/>, never a hardcoded property name), once per raid,
/// several seconds after scene load — live multiplier applied directly, original values cached + restored on raid end.</description></item>
/// <item><term>F</term><description><c>SunIntensityMultiplier</c> — multiplies the rig's own
/// <see cref="TOD_Sky.Day"/>/<see cref="TOD_Sky.Night"/>.<c>LightIntensity</c> fields (captured
/// once per raid as <c>BaseDayLightIntensity</c>/<c>BaseNightLightIntensity</c>, never
/// compounded), reapplied on slider change and once right after raid load.</description></item>
/// </list>
///
/// A hidden <see cref="MonoBehaviour"/> polling <see cref="KeyCode.F9"/> (configurable via
/// <c>SnapshotHotkey</c>) logs one <c>[LightingLab][Snapshot]</c> block — every candidate's
/// live value, camera position/forward, <see cref="RenderSettings"/>.ambient*, the live
/// <c>_SSRFactor</c>/<c>_WaterLevel</c>/<c>_SurfaceWetIntensity</c> shader globals, and a
/// per-face color readback of whatever texture is bound to
/// <c>_MyGlobalReflectionProbe</c> — only while <see cref="ArenaMapRaid.IsLoaded"/>.
/// </summary>
internal static class LightingLab
{
    /// <summary>
    /// This is the delay between the scripts scene loading and the ground scan. The scan treats
    /// each material's float values at that moment as originals, so anything else that rewrites
    /// these materials has to finish before it.
    /// </summary>
    private const float GroundScanDelaySeconds = 5f;

    /// <summary>Per-map config entries, bundled for a single lookup site.</summary>
    private sealed class LabConfigBundle
    {
        /// <summary>Off/DonorBlack/StubGrey/Custom — the A candidate's own preset selector.</summary>
        internal ConfigEntry<AmbientPreset> AmbientPresetEntry = null!;
        /// <summary>A — SkyColor/EquatorColor/GroundColor used when <c>AmbientPreset=Custom</c>.</summary>
        internal ConfigEntry<Color> AmbientCustomColor = null!;
        /// <summary>Rig/Black/Grey/OffStrength — the B candidate's own preset selector.</summary>
        internal ConfigEntry<ReflectionPreset> ReflectionPresetEntry = null!;
        /// <summary>C — the <c>_SSRFactor</c> shader global's own 0–1 override.</summary>
        internal ConfigEntry<float> SSRFactorOverride = null!;
        /// <summary>D — gates the <c>_WaterLevel</c> shader global's own hard override.</summary>
        internal ConfigEntry<bool> WaterLevelOverrideEnabled = null!;
        /// <summary>D — the <c>_WaterLevel</c> replacement value used when the override is enabled.</summary>
        internal ConfigEntry<float> WaterLevelOverrideValue = null!;
        /// <summary>D — zeroes <c>_WaterLevel</c> + <c>_wetRenderer.Intensity</c>, wins over <see cref="WaterLevelOverrideEnabled"/>.</summary>
        internal ConfigEntry<bool> RainOff = null!;
        /// <summary>E — live multiplier on every matched ground material's own discovered smoothness-like floats (1.0 = authored no-op).</summary>
        internal ConfigEntry<float> GroundSmoothnessMultiplier = null!;
        /// <summary>F — multiplies <see cref="TOD_Sky.Day"/>/<see cref="TOD_Sky.Night"/>.<c>LightIntensity</c> off their own once-per-raid-captured baseline.</summary>
        internal ConfigEntry<float> SunIntensityMultiplier = null!;
    }

    /// <summary>A ground material matched by the scan, with its discovered properties and their original values.</summary>
    private sealed class GroundMaterialEntry
    {
        internal readonly Material Material;
        internal readonly IReadOnlyList<(int Id, float Original)> Props;

        /// <summary>
        /// The list is copied into a read-only array, so later changes to the caller's list do not
        /// alter cached originals.
        /// </summary>
        internal GroundMaterialEntry(Material material, List<(int Id, float Original)> props)
        {
            Material = material;
            Props = Array.AsReadOnly(props.ToArray());
        }
    }

    /// <summary>Per-map captured baselines and cached references for one raid.</summary>
    private sealed class LabState
    {
        internal bool AmbientBaselineCaptured;
        internal bool AmbientOverrideApplied;
        internal Color BaseSkyColor;
        internal Color BaseEquatorColor;
        internal Color BaseGroundColor;
        internal float BaseAmbientIntensity;

        internal bool ReflectionIntensityCaptured;
        internal float BaseReflectionIntensity;
        internal AmbientLight? CachedAmbient;
        internal Cubemap? BlackCube;
        internal Cubemap? GreyCube;

        internal bool SsrBaselineCaptured;

        internal bool SunBaselineCaptured;
        internal float BaseDayLightIntensity;
        internal float BaseNightLightIntensity;
        internal TOD_Sky? CachedSky;

        /// <summary>
        /// This starts at 1, matching the idle value written at raid end, until the first apply
        /// captures a real value.
        /// </summary>
        internal float BaseSsrFactor = 1f;

        /// <summary>
        /// Entries are keyed by material reference, so a material shared by many renderers has one
        /// entry and one set of originals.
        /// </summary>
        internal readonly Dictionary<Material, GroundMaterialEntry> GroundMaterials = new();
    }

    /// <summary>A — UnityAmbient presets.</summary>
    internal enum AmbientPreset
    {
        Off,
        DonorBlack,
        StubGrey,
        Custom,
    }

    /// <summary>B — GlobalReflection presets.</summary>
    internal enum ReflectionPreset
    {
        Rig,
        Black,
        Grey,
        OffStrength,
    }

    /// <summary>
    /// Both maps are keyed by map.Key. Maps not in the registry at Install time get no config or
    /// state, so every lookup on them returns early.
    /// </summary>
    private static readonly Dictionary<string, LabConfigBundle> _configs = new();
    private static readonly Dictionary<string, LabState> _states = new();

    /// <summary>
    /// Property IDs are resolved once when the class initialises and reused on every per-frame
    /// call.
    /// </summary>
    private static readonly int _myGlobalReflectionProbeId = Shader.PropertyToID("_MyGlobalReflectionProbe");
    private static readonly int _ssrFactorId = Shader.PropertyToID("_SSRFactor");
    private static readonly int _waterLevelId = Shader.PropertyToID("_WaterLevel");
    private static readonly int _surfaceWetIntensityId = Shader.PropertyToID("_SurfaceWetIntensity");

    /// <summary>Shader globals read by the snapshot: directional-light-shadow strength,
    /// the <c>_MinAmbientColor</c> floor, the three SH ambient lanes (.w channels) and
    /// <c>_EFT_Ambient</c>. <c>_DirectionLightShadow</c>/<c>_MinAmbientColor</c> are also
    /// preserved around <see cref="LevelSettings.ApplySettings"/> in <see cref="ApplyAmbient"/>.</summary>
    private static readonly int _directionLightShadowId = Shader.PropertyToID("_DirectionLightShadow");
    private static readonly int _minAmbientColorId = Shader.PropertyToID("_MinAmbientColor");
    private static readonly int _shArId = Shader.PropertyToID("_SHAr");
    private static readonly int _shAgId = Shader.PropertyToID("_SHAg");
    private static readonly int _shAbId = Shader.PropertyToID("_SHAb");
    private static readonly int _eftAmbientId = Shader.PropertyToID("_EFT_Ambient");

    /// <summary>Material-property-name substrings that count as "smooth"/"gloss"/"shiny".</summary>
    private static readonly string[] SmoothnessPropertyHints = { "smooth", "gloss", "shin" };

    private static bool _installed;
    private static GameObject? _scanHost;
    private static ConfigEntry<KeyboardShortcut>? _snapshotHotkey;

    /// <summary>The currently-active raid's own map/config/state, captured once per scene
    /// load (<see cref="OnSceneLoaded"/>). The Harmony postfixes
    /// (<see cref="ReflectionPostfix"/>/<see cref="WaterLevelPostfix"/>) and
    /// <see cref="IsRainOffForCurrentMap"/> run for every matching call in the whole
    /// process, so each one guards on this.</summary>
    private static ArenaMapDescriptor? _activeMap;
    private static LabConfigBundle? _activeCfg;
    private static LabState? _activeState;

    internal static void Install()
    {
        // Install is idempotent. A second call would otherwise bind the config twice and subscribe
        // to scene events twice, so every apply would run twice.
        if (_installed)
        {
            return;
        }

        _installed = true;

        foreach (ArenaMapDescriptor map in ArenaMapRegistry.All)
        {
            _configs[map.Key] = BindConfig(map);
            _states[map.Key] = new LabState();
        }

        _snapshotHotkey = Plugin.Instance.Settings.Bind(
            "LightingLab",
            "SnapshotHotkey",
            new KeyboardShortcut(KeyCode.F9),
            "G — logs one [LightingLab][Snapshot] block: every candidate's live value, camera pos/fwd, RenderSettings.ambient*, live _SSRFactor/_WaterLevel/_SurfaceWetIntensity, and a per-face average-color readback of whatever texture is bound to _MyGlobalReflectionProbe. Only during a ported-map raid (ArenaMapRaid.IsLoaded()).");

        // The hotkey binding exists either way, but it is only polled when developer options are
        // on.
        if (DeveloperOptions.Enabled)
        {
            Plugin.Instance.gameObject.AddComponent<HotkeyRunner>();
        }

        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private static LabConfigBundle BindConfig(ArenaMapDescriptor map)
    {
        // Each map gets its own section, so settings for one map never affect another.
        string section = $"LightingLab ({map.Key})";

        LabConfigBundle cfg = new()
        {
            AmbientPresetEntry = Plugin.Instance.Settings.Bind(
                section,
                "AmbientOverride",
                AmbientPreset.Off,
                "A — UnityAmbient override, for isolating/overriding WeatherRig's own UnityAmbient fix (§12 goal 1). Off = write nothing at load; switching back to Off live re-applies this raid's own captured baseline (whatever WeatherRig/ArenaLightingRepairs already wrote before this file ran). DonorBlack = Reserve_Base_Scripts' own authored ambient (SkyColor=black, EquatorColor/GroundColor=(0.604,0.635,0.651), AmbientIntensity=0 — only SkyColor is visually live under AmbientMode.Flat; same values WeatherRig.GetDonorAmbient supplies, not a separate copy). StubGrey = force the PRE-§12 stub (0.5 grey / intensity 1, AuthorScriptsScene.cs's own authored values) even while WeatherRig's own UnityAmbient=Donor default is active, for A/B isolation. Custom = AmbientCustomColor below. Written into the live LevelSettings fields (LevelSettings.OnPreCullCallback re-applies RenderSettings.ambient* FROM these fields every camera pre-cull — a direct RenderSettings write would not stick) plus DynamicGI.UpdateEnvironment(). Isolates: Unity's own implicit default environment reflection (no ReflectionProbe exists anywhere in these scenes) reading a bright ambient at grazing Fresnel angles."),
            AmbientCustomColor = Plugin.Instance.Settings.Bind(
                section,
                "AmbientCustomColor",
                new Color(0.5f, 0.5f, 0.5f, 1f),
                "A — SkyColor/EquatorColor/GroundColor used when AmbientPreset=Custom."),
            ReflectionPresetEntry = Plugin.Instance.Settings.Bind(
                section,
                "GlobalReflection",
                ReflectionPreset.Rig,
                "B — GlobalReflection. Rig = today's behavior, untouched (AmbientLight's own live sky-only cubemap). Black/Grey override the '_MyGlobalReflectionProbe' shader global every frame with a tiny generated solid-color Cubemap (Harmony postfix on AmbientLight.method_2 — wins regardless of AmbientLight.RenderDelay's own render-interval timing). OffStrength leaves the texture untouched but zeroes AmbientLight.ReflectionIntensity (its own separate 'Custom Ambient' screen-space compositing lever — a narrower, second mechanism; see docs/progress/donor-settings-camera-weather.md). Isolates: EFT's own custom reflection-probe global, structurally separate from Candidate A's implicit Unity ambient-derived reflection."),
            SSRFactorOverride = Plugin.Instance.Settings.Bind(
                section,
                "SSRFactor",
                1f,
                new ConfigDescription(
                    "C — live override of the '_SSRFactor' shader global (LevelSettings.ApplySettings is the ONLY other writer anywhere in the decompile, confirmed by a full-tree grep — a one-shot call, never per-frame). 1.0 = authored no-op. Applied directly via Shader.SetGlobalFloat, no Harmony needed.",
                    new AcceptableValueRange<float>(0f, 1f))),
            WaterLevelOverrideEnabled = Plugin.Instance.Settings.Bind(
                section,
                "WaterLevelOverrideEnabled",
                false,
                "D — hard-overrides the '_WaterLevel' shader global every frame (Harmony postfix on RainController.AbstractState.vmethod_15), independent of RainController.PuddleWaterLevel's own ceiling clamp (Wetness/MaxLyingWaterOverride*, RainWetnessRepairs.cs — a different lever: that one clamps the target the per-frame lerp approaches, this one pins the resulting value outright). false = today's behavior, the vanilla per-frame lerp stands. RainOff below wins over this when both are set."),
            WaterLevelOverrideValue = Plugin.Instance.Settings.Bind(
                section,
                "WaterLevelOverrideValue",
                0.6f,
                new ConfigDescription(
                    "D — replacement '_WaterLevel' value applied live when WaterLevelOverrideEnabled=true.",
                    new AcceptableValueRange<float>(0f, 0.95f))),
            RainOff = Plugin.Instance.Settings.Bind(
                section,
                "RainOff",
                false,
                "D — zeroes the rain-driven globals this Lab targets for isolating the ground-veil symptom: forces '_WaterLevel'=0 (wins over WaterLevelOverrideEnabled above) and RainController._wetRenderer.Intensity=0 (one added check in RainWetnessRepairs' own existing postfix). Deliberately does NOT touch rain VFX (splash drops, screen rain, '_RainIntensity') — scoped narrowly to ground wetness/reflection, not the whole weather system. false = today's behavior."),
            GroundSmoothnessMultiplier = Plugin.Instance.Settings.Bind(
                section,
                "GroundSmoothnessMultiplier",
                1f,
                new ConfigDescription(
                    "E — live multiplier on every discovered Float/Range shader property whose name contains 'smooth'/'gloss'/'shin' (case-insensitive; Shader.GetPropertyCount/Name/Type — same technique SceneInspector.cs's F10 dump already uses), on every material matched once at raid start: shader 'Custom/Vert Paint Shader Solid' or starting with 'p0/Reflective', AND renderer name containing 'floor'/'ground'/'asphalt'. 1.0 = authored no-op. Scanned 5s after scene load (after ShaderRebind's own 3s stand-in-shader sweep); original values cached and restored on raid end.",
                    new AcceptableValueRange<float>(0f, 2f))),
            SunIntensityMultiplier = Plugin.Instance.Settings.Bind(
                section,
                "SunIntensityMultiplier",
                1f,
                new ConfigDescription(
                    "F — multiplies the rig's own TOD_Sky.Day.LightIntensity/Night.LightIntensity fields (captured once per raid as the baseline, never compounded). TOD_Sky.UpdateCelestials re-reads these on its own throttled schedule and writes the result into the sun Light's intensity — no Harmony needed. 1.0 = authored no-op. Only has an effect while a Full rig (TOD_Sky) is active for this map.",
                    new AcceptableValueRange<float>(0f, 4f))),
        };

        // Candidate A — AmbientPreset / AmbientCustomColor.
        EquatorProfiles.Subscribe(cfg.AmbientPresetEntry, (_, __) =>
        {
            // Changes apply live only while this map is the current raid map. Otherwise the change
            // waits for the next OnSceneLoaded.
            ReapplyIfLoaded(map, (m, c, s) => ApplyAmbient(m, c, s));
        });

        EquatorProfiles.Subscribe(cfg.AmbientCustomColor, (_, __) =>
        {
            ReapplyIfLoaded(map, (m, c, s) => ApplyAmbient(m, c, s));
        });

        // Candidate B — ReflectionPreset.
        EquatorProfiles.Subscribe(cfg.ReflectionPresetEntry, (_, __) =>
        {
            ReapplyIfLoaded(map, (m, c, s) => ApplyReflectionPreset(m, c, s));
        });

        // Candidate C — SSRFactor.
        EquatorProfiles.Subscribe(cfg.SSRFactorOverride, (_, __) =>
        {
            ReapplyIfLoaded(map, (m, c, s) => ApplySSRFactor(m, c, s));
        });

        // Candidate D — WetnessOverride/RainOff.
        EquatorProfiles.Subscribe(cfg.WaterLevelOverrideEnabled, (_, __) =>
        {
            // ApplyWetness only logs. The postfix reads these entries on every call, so a change
            // takes effect on its next run.
            ReapplyIfLoaded(map, (m, c, s) => ApplyWetness(m, c));
        });
        EquatorProfiles.Subscribe(cfg.WaterLevelOverrideValue, (_, __) =>
        {
            ReapplyIfLoaded(map, (m, c, s) => ApplyWetness(m, c));
        });
        EquatorProfiles.Subscribe(cfg.RainOff, (_, __) =>
        {
            ReapplyIfLoaded(map, (m, c, s) => ApplyWetness(m, c));
        });

        // Candidate E — GroundSmoothnessMultiplier (live re-apply to cached materials; the
        // discovery scan itself is once-per-raid, not re-runnable).
        EquatorProfiles.Subscribe(cfg.GroundSmoothnessMultiplier, (_, __) =>
        {
            ReapplyIfLoaded(map, (m, c, s) => ReapplyGroundSmoothness(m, c, s));
        });

        // Re-apply the same way the slider above does (live, no raid restart) when this
        // map's own ground-smoothness base changes. `ReapplyGroundSmoothness` reads
        // `GroundSmoothnessBaseForCurrentMap` itself — one live write path, not two.
        ConfigEntry<float>? groundSmoothnessBaseEntry = WeatherRig.GroundSmoothnessBaseEntry(map);
        // Maps without a ground-smoothness base entry skip this subscription. The base still
        // enters the product through GroundSmoothnessBaseForCurrentMap.
        if (groundSmoothnessBaseEntry != null)
        {
            EquatorProfiles.Subscribe(groundSmoothnessBaseEntry, (_, __) =>
            {
                ReapplyIfLoaded(map, (m, c, s) => ReapplyGroundSmoothness(m, c, s));
            });
        }

        // Candidate F — SunIntensityMultiplier.
        EquatorProfiles.Subscribe(cfg.SunIntensityMultiplier, (_, __) =>
        {
            ReapplyIfLoaded(map, (m, c, s) => ApplySunIntensity(m, c, s));
        });

        return cfg;
    }

    /// <summary>Re-applies <paramref name="apply"/> only if <paramref name="map"/> is
    /// currently the active raid's own map — a no-op otherwise (there is no live state to
    /// modify).</summary>
    private static void ReapplyIfLoaded(
        ArenaMapDescriptor map,
        Action<ArenaMapDescriptor, LabConfigBundle, LabState> apply)
    {
        // The map is matched by descriptor identity, not by key.
        if (!ReferenceEquals(ArenaMapRaid.CurrentMap, map))
        {
            return;
        }

        if (!_configs.TryGetValue(map.Key, out LabConfigBundle? cfg) || !_states.TryGetValue(map.Key, out LabState? state))
        {
            return;
        }

        apply(map, cfg, state);
    }

    /// <summary>Fires once per loaded scene; acts only on a map's own scripts scene
    /// (<see cref="ArenaMapRaid.MapForScriptsScene"/>).</summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Only a map's scripts scene triggers the applies, so other scenes loading during a raid
        // do nothing here.
        ArenaMapDescriptor? map = ArenaMapRaid.MapForScriptsScene(scene.name);
        if (map == null)
        {
            // The map's other scenes load after its Scripts scene, and ArenaLightingRepairs
            // rescales the ambient on each: A writes its override again after it.
            if (_activeMap != null && ArenaMapRaid.IsOwnedScene(scene.name)) ApplyAmbient(_activeMap, _activeCfg!, _activeState!);
            return;
        }

        if (!_configs.TryGetValue(map.Key, out LabConfigBundle? cfg) || !_states.TryGetValue(map.Key, out LabState? state))
        {
            return;
        }

        // The active pointers are set before any apply runs. The Harmony postfixes and the scan's
        // state check compare against these.
        _activeMap = map;
        _activeCfg = cfg;
        _activeState = state;

        // ApplyAmbient runs before ApplySSRFactor. The _SSRFactor baseline that ApplySSRFactor
        // captures is therefore the value left after ApplyAmbient's save and restore around
        // ApplySettings.
        ApplyAmbient(map, cfg, state);
        ApplySSRFactor(map, cfg, state);
        ApplySunIntensity(map, cfg, state);
        ApplyReflectionPreset(map, cfg, state);
        ApplyWetness(map, cfg);

        // The ground scan is deferred rather than run here; see ScheduleGroundScan.
        ScheduleGroundScan(map, cfg, state);
    }

    /// <summary>Fires once per unloaded scene — reverts every Lab-modified global/material
    /// back to its captured baseline for this map, then clears the "active raid" pointer so
    /// the always-live Harmony postfixes stop doing any work.</summary>
    private static void OnSceneUnloaded(Scene scene)
    {
        ArenaMapDescriptor? map = ArenaMapRaid.MapForScriptsScene(scene.name);
        if (map == null || !_states.TryGetValue(map.Key, out LabState? state))
        {
            return;
        }

        // Candidate C/D — restore the globals to their authored/vanilla idle values.
        Shader.SetGlobalFloat(_ssrFactorId, 1f);
        state.SsrBaselineCaptured = false;

        // _WaterLevel goes back to 0 between raids.
        Shader.SetGlobalFloat(_waterLevelId, 0f);

        // Candidate F — restore the sky's light intensities to the captured baseline through
        // the sky reference cached at the first apply (the active rig may already be gone).
        if (state.SunBaselineCaptured && state.CachedSky != null)
        {
            state.CachedSky.Day.LightIntensity = state.BaseDayLightIntensity;
            state.CachedSky.Night.LightIntensity = state.BaseNightLightIntensity;
        }

        // The flags are reset whether or not a restore happened, so the next raid captures fresh
        // baselines.
        state.SunBaselineCaptured = false;
        state.CachedSky = null;

        // Candidate B OffStrength — restore the captured baseline ReflectionIntensity.
        if (state.ReflectionIntensityCaptured && state.CachedAmbient != null)
        {
            state.CachedAmbient.SetReflectionIntensity(state.BaseReflectionIntensity);
        }

        state.ReflectionIntensityCaptured = false;
        state.CachedAmbient = null;

        // Candidate A — nothing to restore beyond clearing the flags; the next raid
        // captures its own baseline.
        state.AmbientBaselineCaptured = false;
        state.AmbientOverrideApplied = false;

        // Candidate E — restore every cached material's own original floats (captured at
        // scan time, before this raid's own multiplier ever applied).
        int restoredMaterials = state.GroundMaterials.Count;
        foreach (GroundMaterialEntry entry in state.GroundMaterials.Values)
        {
            // A material destroyed with its scene compares equal to null through Unity's
            // overloaded operator, so it is skipped rather than written.
            if (entry.Material == null)
            {
                continue;
            }

            for (int i = 0; i < entry.Props.Count; i++)
            {
                entry.Material.SetFloat(entry.Props[i].Id, entry.Props[i].Original);
            }
        }

        state.GroundMaterials.Clear();

        // Destroying the host also stops a scan coroutine that is still waiting. It also clears
        // the gate in ScheduleGroundScan. Without this, the next raid would never schedule its own
        // scan, because the host is not cleared when a scan finishes.
        if (_scanHost != null)
        {
            UnityEngine.Object.Destroy(_scanHost);
            _scanHost = null;
        }

        Plugin.Log.LogDebug(
            $"[LightingLab] {map.Key}: raid ended — restored SSRFactor=1.00, WaterLevel=0.00, "
            + $"sun-intensity baseline (if captured), reflection-intensity baseline (if "
            + $"captured), {restoredMaterials} ground material(s).");

        // Clear the "active raid" pointer only if it still points at THIS map.
        if (ReferenceEquals(_activeMap, map))
        {
            _activeMap = null;
            _activeCfg = null;
            _activeState = null;
        }
    }

    /// <summary>A — see <see cref="AmbientPreset"/> for the four options. Writes the LIVE
    /// <see cref="LevelSettings"/>' own
    /// <see cref="LevelSettings.SkyColor"/>/<see cref="LevelSettings.EquatorColor"/>/
    /// <see cref="LevelSettings.GroundColor"/>/<see cref="LevelSettings.AmbientIntensity"/>
    /// fields (never <see cref="RenderSettings"/> directly — <see cref="LevelSettings.OnPreCullCallback"/>
    /// re-applies <c>RenderSettings.ambient*</c> FROM these exact fields every camera
    /// pre-cull), then calls <see cref="LevelSettings.ApplySettings"/> + <see cref="DynamicGI.UpdateEnvironment"/>
    /// for immediate visual response.
    ///
    /// <para><c>_SSRFactor</c>, <c>_WaterLevel</c>, <c>_DirectionLightShadow</c> and
    /// <c>_MinAmbientColor</c> are snapshotted around the <c>ApplySettings</c> call and
    /// restored afterwards, so this write does not clobber values set elsewhere.</para></summary>
    private static void ApplyAmbient(ArenaMapDescriptor map, LabConfigBundle cfg, LabState state)
    {
        // Instantiated is checked before Instance is read, so a missing singleton takes the logged
        // skip path.
        LevelSettings? settings = Singleton<LevelSettings>.Instantiated ? Singleton<LevelSettings>.Instance : null;
        if (settings == null)
        {
            Plugin.Log.LogWarning($"[LightingLab] {map.Key}: LevelSettings singleton not found at A-apply time — skipped (should not happen; AuthorScriptsScene.cs authors one in every owned scene).");
            return;
        }

        // Capture the raid's own authored baseline ONCE, before the first Lab write this
        // raid, so a later "switch back to Off" restores the real baseline.
        if (!state.AmbientBaselineCaptured)
        {
            state.BaseSkyColor = settings.SkyColor;
            state.BaseEquatorColor = settings.EquatorColor;
            state.BaseGroundColor = settings.GroundColor;
            state.BaseAmbientIntensity = settings.AmbientIntensity;
            state.AmbientBaselineCaptured = true;
        }

        AmbientPreset preset = EquatorProfiles.Value(cfg.AmbientPresetEntry);
        // The baseline above is captured before this early return, even when the preset is Off. A
        // later switch from a real preset back to Off then has something to restore. Off at load
        // writes nothing and leaves whatever is already in LevelSettings.
        if (preset == AmbientPreset.Off && !state.AmbientOverrideApplied)
        {
            // Nothing to do — already in (or never left) the "write nothing" state.
            return;
        }

        Color skyColor, equatorColor, groundColor;
        float ambientIntensity;
        switch (preset)
        {
            case AmbientPreset.DonorBlack:
                // Same values WeatherRig.GetDonorAmbient supplies — reused, never a
                // separate copy.
                WeatherRig.GetDonorAmbient(out skyColor, out Color donor, out ambientIntensity);
                // Equator and ground share the single donor colour.
                equatorColor = groundColor = donor;
                break;

            case AmbientPreset.StubGrey:
                // Stub values — 0.5 grey, intensity 1.
                groundColor = new Color(0.5f, 0.5f, 0.5f, 1f);
                // All three colours are the same 0.5 grey.
                equatorColor = skyColor = groundColor;
                ambientIntensity = 1f;
                break;

            case AmbientPreset.Custom:
                // Custom uses one colour for all three lanes and always an intensity of 1.
                Color custom = EquatorProfiles.Value(cfg.AmbientCustomColor);
                groundColor = custom;
                equatorColor = custom;
                skyColor = custom;
                ambientIntensity = 1f;
                break;

            // Off is only reached here after an override was applied this raid, because the early
            // return above handles Off otherwise. It writes the captured baseline back.
            default: // AmbientPreset.Off, but AmbientOverrideApplied is true — restore baseline
                skyColor = state.BaseSkyColor;
                equatorColor = state.BaseEquatorColor;
                groundColor = state.BaseGroundColor;
                ambientIntensity = state.BaseAmbientIntensity;
                break;
        }

        settings.SkyColor = skyColor;
        settings.EquatorColor = equatorColor;
        settings.GroundColor = groundColor;
        settings.AmbientIntensity = ambientIntensity;

        // Preserve the shader globals ApplySettings would otherwise overwrite.
        float savedSsrFactor = Shader.GetGlobalFloat(_ssrFactorId);
        float savedWaterLevel = Shader.GetGlobalFloat(_waterLevelId);
        float savedDirectionLightShadow = Shader.GetGlobalFloat(_directionLightShadowId);
        Color savedMinAmbientColor = Shader.GetGlobalColor(_minAmbientColorId);

        settings.ApplySettings();

        // Restore these globals only after ApplySettings has run. Restoring them earlier would let
        // ApplySettings overwrite them again, undoing the Candidate C _SSRFactor override and the
        // current _WaterLevel.
        Shader.SetGlobalFloat(_ssrFactorId, savedSsrFactor);
        Shader.SetGlobalFloat(_waterLevelId, savedWaterLevel);
        Shader.SetGlobalFloat(_directionLightShadowId, savedDirectionLightShadow);
        Shader.SetGlobalColor(_minAmbientColorId, savedMinAmbientColor);

        // This refreshes the environment lighting after the new ambient values are in place.
        DynamicGI.UpdateEnvironment();

        // The flag is cleared after a restore to the baseline. A further Off change then returns
        // early instead of rewriting the same values.
        state.AmbientOverrideApplied = preset != AmbientPreset.Off;

        Plugin.Log.LogDebug(
            $"[LightingLab] A: applied preset={preset} SkyColor={settings.SkyColor} "
            + $"EquatorColor={settings.EquatorColor} GroundColor={settings.GroundColor} "
            + $"AmbientIntensity={settings.AmbientIntensity:0.00} (map={map.Key})");
    }

    /// <summary>B — the per-frame Black/Grey override itself is <see cref="ReflectionPostfix"/>,
    /// not this method. This method (a) captures the baseline ReflectionIntensity and this
    /// raid's own cached AmbientLight reference, (b) zeroes ReflectionIntensity for
    /// OffStrength and restores the captured baseline for every other choice, and (c) builds
    /// the solid-color cubemap the chosen preset needs.</summary>
    private static void ApplyReflectionPreset(ArenaMapDescriptor map, LabConfigBundle cfg, LabState state)
    {
        AmbientLight? ambient = WeatherRig.ActiveRig?.Controller?.TimeOfDayController?.AmbientLightScript;
        ReflectionPreset preset = EquatorProfiles.Value(cfg.ReflectionPresetEntry);

        if (ambient != null)
        {
            state.CachedAmbient = ambient;
            if (!state.ReflectionIntensityCaptured)
            {
                state.BaseReflectionIntensity = ambient.ReflectionIntensity;
                state.ReflectionIntensityCaptured = true;
            }

            // Every preset other than OffStrength writes the captured baseline. Switching away
            // from OffStrength therefore restores the intensity seen at the first capture this
            // raid.
            float desired = preset == ReflectionPreset.OffStrength ? 0f : state.BaseReflectionIntensity;
            // The intensity is written only when it differs beyond float tolerance, so a repeated
            // apply with an unchanged preset does no write.
            if (!Mathf.Approximately(ambient.ReflectionIntensity, desired))
            {
                ambient.SetReflectionIntensity(desired);
            }
        }

        // Build the needed cubemap up-front (not lazily inside the Harmony postfix, which
        // runs every frame).
        if (preset == ReflectionPreset.Black && state.BlackCube == null)
        {
            state.BlackCube = BuildSolidCubemap(Color.black);
        }
        else if (preset == ReflectionPreset.Grey && state.GreyCube == null)
        {
            state.GreyCube = BuildSolidCubemap(new Color(0.5f, 0.5f, 0.5f, 1f));
        }

        Plugin.Log.LogDebug(
            $"[LightingLab] B: reflection override preset={preset} "
            + $"ambientFound={ambient != null} (map={map.Key})");
    }

    /// <summary>A tiny solid-color <see cref="Cubemap"/> (every face, every pixel the same
    /// color), bound through <see cref="ReflectionPostfix"/>'s
    /// <c>SetGlobalTexture(_MyGlobalReflectionProbeId, ...)</c>.</summary>
    private static Cubemap BuildSolidCubemap(Color color)
    {
        // Each face is 4×4 with a full mip chain of 4, 2 and 1 pixels, so mipmapCount is 3. The
        // snapshot's last-mip readback of this cube therefore lands on a 1×1 level.
        const int size = 4;
        Cubemap cube = new(size, TextureFormat.RGBAHalf, mipChain: true)
        {
            name = $"ArenaMapPort_LightingLab_{color}",
        };

        // The 16 pixels of one face are reused for all six faces.
        Color[] pixels = new Color[size * size];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = color;
        }

        // CubemapFace values 0 through 5 are PositiveX through NegativeZ, so the loop covers every
        // face.
        for (int face = 0; face < 6; face++)
        {
            cube.SetPixels(pixels, (CubemapFace)face);
        }

        // Regenerating mips from a solid face keeps every mip level the same colour, so sampling
        // at any roughness returns that colour.
        cube.Apply(updateMipmaps: true);
        return cube;
    }

    /// <summary>Harmony postfix for <see cref="AmbientLight"/>'s per-interval render method.
    /// Overrides the <c>_MyGlobalReflectionProbe</c> global's value only: Rig returns
    /// untouched; Black/Grey use the cubemap built at preset-switch time; OffStrength writes
    /// nothing here (already zeroed at switch time).</summary>
    internal static void ReflectionPostfix(AmbientLight __instance)
    {
        // This postfix runs for every AmbientLight in the process, so it acts only during a
        // ported-map raid with this map's rig active.
        if (!ArenaMapRaid.IsLoaded() || !WeatherRig.IsActiveForCurrentMap())
        {
            return;
        }

        if (_activeCfg == null || _activeState == null)
        {
            return;
        }

        ReflectionPreset preset = EquatorProfiles.Value(_activeCfg.ReflectionPresetEntry);
        switch (preset)
        {
            // The when-guard falls through to no write if the cube for this preset was never
            // built. The rig's own texture then stays bound.
            case ReflectionPreset.Black when _activeState.BlackCube != null:
                Shader.SetGlobalTexture(_myGlobalReflectionProbeId, _activeState.BlackCube);
                break;

            case ReflectionPreset.Grey when _activeState.GreyCube != null:
                Shader.SetGlobalTexture(_myGlobalReflectionProbeId, _activeState.GreyCube);
                break;

            // Rig / OffStrength — no per-frame write (OffStrength's own effect, the
            // ReflectionIntensity zero, was applied once at preset-switch time,
            // not re-applied here every frame).
        }
    }

    /// <summary>C — live <c>Shader.SetGlobalFloat("_SSRFactor", v)</c>. Baseline = this
    /// raid's own first-observed value.</summary>
    private static void ApplySSRFactor(ArenaMapDescriptor map, LabConfigBundle cfg, LabState state)
    {
        if (!state.SsrBaselineCaptured)
        {
            // The first value seen this raid is captured; the flag is reset at raid end.
            state.BaseSsrFactor = Shader.GetGlobalFloat(_ssrFactorId);
            state.SsrBaselineCaptured = true;
        }

        float target = EquatorProfiles.Value(cfg.SSRFactorOverride);
        float current = Shader.GetGlobalFloat(_ssrFactorId);
        // No write happens when the value is already on target. For example, a slider of 1 against
        // a global of 1 at load writes nothing.
        if (Mathf.Approximately(current, target))
        {
            return;
        }

        Shader.SetGlobalFloat(_ssrFactorId, target);
        Plugin.Log.LogDebug(
            $"[LightingLab] C: SSRFactor override={target:0.00} "
            + $"(was {current:0.00}, map={map.Key})");
    }

    /// <summary>D — log-only; the actual per-frame enforcement is
    /// <see cref="WaterLevelPostfix"/>/<see cref="IsRainOffForCurrentMap"/>.</summary>
    private static void ApplyWetness(ArenaMapDescriptor map, LabConfigBundle cfg)
    {
        string waterLevel = EquatorProfiles.Value(cfg.WaterLevelOverrideEnabled)
            ? EquatorProfiles.Value(cfg.WaterLevelOverrideValue).ToString("0.00")
            : "off";

        Plugin.Log.LogDebug(
            $"[LightingLab] D: WaterLevel override={waterLevel} "
            + $"RainOff={EquatorProfiles.Value(cfg.RainOff)} (map={map.Key})");
    }

    /// <summary>Harmony postfix for <c>RainController.AbstractState.vmethod_15</c>
    /// (per-frame <c>_WaterLevel</c> write). Only overrides when
    /// <see cref="LabConfigBundle.RainOff"/> or <see cref="LabConfigBundle.WaterLevelOverrideEnabled"/>
    /// is set — otherwise leaves the vanilla lerp's own just-written value alone.</summary>
    internal static void WaterLevelPostfix()
    {
        if (!ArenaMapRaid.IsLoaded() || !WeatherRig.IsActiveForCurrentMap())
        {
            return;
        }

        if (_activeCfg == null)
        {
            return;
        }

        // RainOff is checked first and returns, so it wins over WaterLevelOverrideEnabled when
        // both are set.
        if (EquatorProfiles.Value(_activeCfg.RainOff))
        {
            Shader.SetGlobalFloat(_waterLevelId, 0f);
            return;
        }

        if (EquatorProfiles.Value(_activeCfg.WaterLevelOverrideEnabled))
        {
            Shader.SetGlobalFloat(_waterLevelId, EquatorProfiles.Value(_activeCfg.WaterLevelOverrideValue));
        }
    }

    /// <summary>True only while the active raid's own <see cref="LabConfigBundle.RainOff"/>
    /// is on.</summary>
    internal static bool IsRainOffForCurrentMap()
    {
        return _activeCfg != null && EquatorProfiles.Value(_activeCfg.RainOff);
    }

    /// <summary>Schedules one deferred ground-material scan per raid, several seconds after
    /// scene load — gated behind <see cref="_scanHost"/> so repeated scene loads do not
    /// spawn multiple competing scan hosts.</summary>
    private static void ScheduleGroundScan(ArenaMapDescriptor map, LabConfigBundle cfg, LabState state)
    {
        // Only one scan host exists at a time; a later scene load while one is pending schedules
        // nothing.
        if (_scanHost != null)
        {
            return;
        }

        // HideAndDontSave together with DontDestroyOnLoad keeps the host, and its waiting
        // coroutine, alive across scene loads. It is only destroyed at raid end.
        _scanHost = new GameObject("ArenaMapPort_LightingLabScan")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        UnityEngine.Object.DontDestroyOnLoad(_scanHost);
        // The coroutine runs on the ScanRunner component, so destroying the host stops it.
        _scanHost.AddComponent<ScanRunner>().StartCoroutine(
            ScanRunner.RunAfter(seconds: GroundScanDelaySeconds, map, cfg, state));
    }

    /// <summary>E — the once-per-raid scan itself. Iterates only this map's OWNED scenes
    /// (<see cref="ArenaMapRaid.IsOwnedScene"/>).</summary>
    private static void ScanGroundMaterials(ArenaMapDescriptor map, LabState state, float multiplier)
    {
        // The coroutine fires after a delay, so the raid it was scheduled for may have ended or
        // been replaced. The identity checks drop the scan unless both the current map and the
        // active state are still the ones it was scheduled with.
        if (!ReferenceEquals(ArenaMapRaid.CurrentMap, map) || !ReferenceEquals(_activeState, state))
        {
            return;
        }

        // Every material write in the scan happens inside this Suspend scope for the map. The
        // scope is disposed when the block exits, including on an exception.
        using (ReflectiveSpecularRepairs.Suspend(map))
        {
        int scanned = 0;
        int matched = 0;
        // Matching is once per material reference. A material shared by many renderers is counted
        // and written once per scan.
        HashSet<Material> seen = new();

        // sceneCount is read once. Scenes that are not loaded, or not owned by a ported map, are
        // skipped.
        for (int si = 0, sn = SceneManager.sceneCount; si < sn; si++)
        {
            Scene scene = SceneManager.GetSceneAt(si);
            if (!scene.isLoaded || !ArenaMapRaid.IsOwnedScene(scene.name))
            {
                continue;
            }

            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Inactive renderers are included, so objects that are hidden at scan time still
                // get their originals captured.
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(includeInactive: true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    scanned++;
                    Renderer renderer = renderers[r];
                    string objectName = renderer.gameObject.name;
                    // Only the renderer's own GameObject name is tested, never its parents' names.
                    if (objectName.IndexOf("floor", StringComparison.OrdinalIgnoreCase) < 0
                        && objectName.IndexOf("ground", StringComparison.OrdinalIgnoreCase) < 0
                        && objectName.IndexOf("asphalt", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    Material[] materials = renderer.sharedMaterials;
                    for (int m = 0; m < materials.Length; m++)
                    {
                        Material material = materials[m];
                        if (material == null || material.shader == null)
                        {
                            continue;
                        }

                        // Materials owned by IndoorFloorSmoothnessRepairs are left to that
                        // component and never cached here.
                        if (IndoorFloorSmoothnessRepairs.IsOwnedMaterial(material))
                        {
                            continue;
                        }

                        // Materials are recorded as seen before the shader filter. A shared
                        // material that fails the filter is therefore checked once per scan, not
                        // once per renderer that uses it.
                        if (!seen.Add(material))
                        {
                            continue;
                        }

                        string shaderName = material.shader.name;
                        // The shader check is an exact name or an ordinal, case-sensitive prefix.
                        bool shaderMatch = shaderName == "Custom/Vert Paint Shader Solid"
                            || shaderName.StartsWith("p0/Reflective", StringComparison.Ordinal);
                        if (!shaderMatch)
                        {
                            continue;
                        }

                        // The dictionary guard keeps originals from being re-read. A material that
                        // is already cached keeps the values captured before any multiplier write
                        // this raid. Re-reading would turn an already multiplied value into the
                        // new "original" and compound the next write.
                        if (!state.GroundMaterials.TryGetValue(material, out GroundMaterialEntry entry))
                        {
                            // First time seeing this material this raid: discover its own
                            // smoothness-like floats and capture their pristine originals
                            // before any multiplier write this raid.
                            List<(int Id, float Original)> props = DiscoverSmoothnessProps(material, SmoothnessPropertyHints);
                            // A material with no matching floats is neither cached nor counted as
                            // matched.
                            if (props.Count == 0)
                            {
                                continue;
                            }

                            entry = new GroundMaterialEntry(material, props);
                            state.GroundMaterials.Add(material, entry);
                        }

                        matched++;
                        // The write is always Original times the multiplier, never current times
                        // the multiplier. For example, an original of 0.8 with an effective
                        // multiplier of 1.5 becomes 1.2, and a later 1.0 writes 0.8 again.
                        ApplyGroundSmoothness(material, entry.Props, multiplier);
                    }
                }
            }
        }

        Plugin.Log.LogDebug(
            $"[LightingLab] E: scanned {scanned} renderer(s), "
            + $"{matched} unique material(s) matched, multiplier={multiplier:0.00} (map={map.Key})");

        if (matched == 0)
        {
            Plugin.Log.LogWarning(
                "[LightingLab] E: 0 material(s) matched — the renderer-name filter "
                + "('floor'/'ground'/'asphalt') may need a hierarchy-path fallback (e.g. also "
                + "checking the PARENT object's name) for this map's actual naming convention; "
                + "the F10 SceneInspector hotkey (aim at the ground, press F10) shows the real "
                + "renderer/material names to check against.");
        }
        }
    }


    /// <summary>Returns the scan-captured pristine value for <paramref name="input"/> + <paramref name="propId"/>
    /// (<see cref="GroundMaterialEntry.Props"/> — captured BEFORE any multiplier write this raid),
    /// or <paramref name="fallback"/> if the material/property isn't one this scan matched.</summary>
    internal static float GetGroundBaseline(Material? input, int propId, float fallback)
    {
        // A lookup outside a raid, or for a map that is no longer current, falls back to the
        // caller's value.
        if (input == null || _activeState == null || !ReferenceEquals(ArenaMapRaid.CurrentMap, _activeMap))
        {
            return fallback;
        }

        if (!_activeState.GroundMaterials.TryGetValue(input, out GroundMaterialEntry entry))
        {
            return fallback;
        }

        // This is a linear search; each entry holds only the few properties whose names matched.
        for (int i = 0; i < entry.Props.Count; i++)
        {
            if (entry.Props[i].Id == propId)
            {
                return entry.Props[i].Original;
            }
        }

        return fallback;
    }

    /// <summary>Discovers every Float/Range shader property on <paramref name="material"/>
    /// whose own NAME contains one of <paramref name="nameHints"/> (case-insensitive) and
    /// whose property TYPE is <see cref="ShaderPropertyType.Float"/>/<see cref="ShaderPropertyType.Range"/>,
    /// via <see cref="Shader.GetPropertyCount"/>/<see cref="Shader.GetPropertyName"/>/
    /// <see cref="Shader.GetPropertyType"/>. Captures each match's own current value as that
    /// property's pristine baseline.</summary>
    internal static List<(int Id, float Original)> DiscoverSmoothnessProps(Material material, string[] nameHints)
    {
        List<(int Id, float Original)> result = new();
        Shader shader = material.shader;
        if (shader == null)
        {
            return result;
        }

        int count;
        try
        {
            // If the count cannot be read, an empty list is returned, so the caller treats the
            // material as having no matching floats.
            count = shader.GetPropertyCount();
        }
        catch
        {
            return result;
        }

        for (int i = 0; i < count; i++)
        {
            try
            {
                // The type is checked before the name, so non-float properties never have their
                // names compared.
                ShaderPropertyType type = shader.GetPropertyType(i);
                if (type != ShaderPropertyType.Float && type != ShaderPropertyType.Range)
                {
                    continue;
                }

                string name = shader.GetPropertyName(i);
                bool nameMatches = false;
                for (int h = 0; h < nameHints.Length; h++)
                {
                    if (name.IndexOf(nameHints[h], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        nameMatches = true;
                        break;
                    }
                }

                if (!nameMatches)
                {
                    continue;
                }

                int id = Shader.PropertyToID(name);
                // The value captured is whatever the material holds at discovery time, and becomes
                // its original for this raid.
                result.Add((id, material.GetFloat(id)));
            }
            catch
            {
                // Skip properties that cannot be read.
            }
        }

        return result;
    }

    private static void ApplyGroundSmoothness(Material material, IReadOnlyList<(int Id, float Original)> props, float multiplier)
    {
        for (int p = 0; p < props.Count; p++)
        {
            material.SetFloat(props[p].Id, props[p].Original * multiplier);
        }
    }

    private static void ReapplyGroundSmoothness(ArenaMapDescriptor map, LabConfigBundle cfg, LabState state)
    {
        // Nothing is cached until the deferred scan has run. A slider change during the first
        // seconds of a raid writes nothing; the scan then picks up whatever the slider holds at
        // that point.
        if (state.GroundMaterials.Count == 0)
        {
            return;
        }

        using (ReflectiveSpecularRepairs.Suspend(map))
        {
            // The effective multiplier is the slider times this map's ground-smoothness base. For
            // example, a slider of 0.5 and a base of 0.8 give 0.4, so an original of 0.9 becomes
            // 0.36.
            float effectiveMultiplier = EquatorProfiles.Value(cfg.GroundSmoothnessMultiplier) * WeatherRig.GroundSmoothnessBaseForCurrentMap();
            foreach (GroundMaterialEntry entry in state.GroundMaterials.Values)
            {
                if (entry.Material == null)
                {
                    continue;
                }

                ApplyGroundSmoothness(entry.Material, entry.Props, effectiveMultiplier);
            }

        Plugin.Log.LogDebug(
            $"[LightingLab] E: multiplier={effectiveMultiplier:0.00} reapplied live "
            + $"to {state.GroundMaterials.Count} cached material(s) (map={map.Key})");
        }
    }

    /// <summary>F — multiplies the rig's own <see cref="TOD_Sky.Day"/>/<see cref="TOD_Sky.Night"/>.<c>LightIntensity</c>
    /// fields off this map's own once-per-raid-captured baseline (never compounded — see
    /// <see cref="LabState.BaseDayLightIntensity"/>), then assigns the product back
    /// directly.</summary>
    private static void ApplySunIntensity(ArenaMapDescriptor map, LabConfigBundle cfg, LabState state)
    {
        TOD_Sky? sky = WeatherRig.ActiveRig?.Sky;
        if (sky == null)
        {
            // No Full rig active for this map — nothing to write to.
            return;
        }

        // The sky reference is refreshed on every apply. Raid-end restore uses this cached
        // reference because WeatherRig.ActiveRig may already be gone by then.
        state.CachedSky = sky;

        if (!state.SunBaselineCaptured)
        {
            state.BaseDayLightIntensity = sky.Day.LightIntensity;
            state.BaseNightLightIntensity = sky.Night.LightIntensity;
            state.SunBaselineCaptured = true;
        }

        float multiplier = EquatorProfiles.Value(cfg.SunIntensityMultiplier);
        // Both products are taken from the captured baseline, not from the current field. For
        // example, a day baseline of 1.2 with a multiplier of 2 gives 2.4, and a multiplier of 1
        // gives 1.2 again. A multiplier of 0 writes 0.
        float desiredDay = state.BaseDayLightIntensity * multiplier;
        float desiredNight = state.BaseNightLightIntensity * multiplier;

        // Both fields are left untouched when they already equal the products within tolerance.
        if (Mathf.Approximately(sky.Day.LightIntensity, desiredDay)
            && Mathf.Approximately(sky.Night.LightIntensity, desiredNight))
        {
            return;
        }

        // The old values are kept only for the log line.
        float oldDay = sky.Day.LightIntensity;
        float oldNight = sky.Night.LightIntensity;

        sky.Day.LightIntensity = desiredDay;
        sky.Night.LightIntensity = desiredNight;

        Plugin.Log.LogDebug(
            $"[LightingLab] F: SunIntensityMultiplier={multiplier:0.00} "
            + $"Day.LightIntensity {oldDay:0.00} -> {desiredDay:0.00} "
            + $"Night.LightIntensity {oldNight:0.00} -> {desiredNight:0.00} (map={map.Key})");
    }

    /// <summary>Logs one <c>[LightingLab][Snapshot]</c> block for the current map.</summary>
    private static void RunSnapshot()
    {
        try
        {
            ArenaMapDescriptor? map = ArenaMapRaid.CurrentMap;
            if (map == null || !_configs.TryGetValue(map.Key, out LabConfigBundle? cfg))
            {
                return;
            }

            // State may be missing; the snapshot then reports 0 cached materials.
            _states.TryGetValue(map.Key, out LabState? state);
            Camera? cam = ResolveActiveCamera();
            string cameraLine = cam != null
                ? "pos=" + Fmt(cam.transform.position) + " fwd=" + Fmt(cam.transform.forward)
                : "pos=n/a fwd=n/a (no active camera)";

            StringBuilder sb = new();
            sb.AppendLine($"[LightingLab][Snapshot] ==== {map.Key} ====");
            sb.AppendLine($"  camera: {cameraLine}");
            sb.AppendLine(
                $"  A UnityAmbient: preset={EquatorProfiles.Value(cfg.AmbientPresetEntry)} "
                + $"customColor={EquatorProfiles.Value(cfg.AmbientCustomColor)}");
            sb.AppendLine($"  B GlobalReflection: preset={EquatorProfiles.Value(cfg.ReflectionPresetEntry)}");
            sb.AppendLine(
                $"  C SSRFactor: configured={EquatorProfiles.Value(cfg.SSRFactorOverride):0.00} "
                + $"live={Shader.GetGlobalFloat(_ssrFactorId):0.00}");
            sb.AppendLine(
                $"  D Wetness: WaterLevelOverrideEnabled={EquatorProfiles.Value(cfg.WaterLevelOverrideEnabled)} "
                + $"WaterLevelOverrideValue={EquatorProfiles.Value(cfg.WaterLevelOverrideValue):0.00} RainOff={EquatorProfiles.Value(cfg.RainOff)} "
                + $"live _WaterLevel={Shader.GetGlobalFloat(_waterLevelId):0.00} "
                + $"live _SurfaceWetIntensity={Shader.GetGlobalFloat(_surfaceWetIntensityId):0.00}");
            sb.AppendLine($"  B2 Lighting.ReflectionIntensity: scale={WeatherRig.ReflectionIntensityForCurrentMap():0.00}");
            AppendAmbientIntensitySnapshot(sb, cam);
            sb.AppendLine(
                $"  E GroundSmoothnessMultiplier: configured={EquatorProfiles.Value(cfg.GroundSmoothnessMultiplier):0.00} "
                + $"base(Lighting.GroundSmoothness)={WeatherRig.GroundSmoothnessBaseForCurrentMap():0.00} "
                + $"effective={EquatorProfiles.Value(cfg.GroundSmoothnessMultiplier) * WeatherRig.GroundSmoothnessBaseForCurrentMap():0.00} "
                + $"cachedMaterials={(state != null ? state.GroundMaterials.Count : 0)}");
            sb.AppendLine($"  F SunIntensityMultiplier: configured={EquatorProfiles.Value(cfg.SunIntensityMultiplier):0.00}");
            sb.AppendLine(
                $"  RenderSettings: ambientMode={RenderSettings.ambientMode} "
                + $"ambientLight={Fmt(RenderSettings.ambientLight)} ambientIntensity={RenderSettings.ambientIntensity:0.00} "
                + $"ambientEquatorColor={Fmt(RenderSettings.ambientEquatorColor)} ambientGroundColor={Fmt(RenderSettings.ambientGroundColor)}");
            AppendReflectionProbeFaces(sb);

            // Each readback has its own try, so one failure still leaves the rest of the block
            // logged.
            try
            {
                sb.AppendLine(cam != null
                    ? "  " + RainCoverRepairs.BuildDepthReadback(cam.transform.position)
                    : "  RainCover depth readback: n/a (no active camera)");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  RainCover depth readback threw: {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                sb.AppendLine("  " + IndoorFloorSmoothnessRepairs.SnapshotLine());
                sb.AppendLine("  " + ReflectiveSpecularRepairs.SnapshotLine());
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  IndoorFloorSmoothness snapshot threw: {ex.GetType().Name}: {ex.Message}");
            }

            Plugin.Log.LogDebug(sb.ToString());
        }
        catch (Exception ex)
        {
            // Any exception is logged here rather than thrown into the per-frame Update.
            Plugin.Log.LogError($"[LightingLab] RunSnapshot threw: {ex}");
        }
    }

    /// <summary>Appends the ambient scale, SH ambient lanes, camera exposure settings with
    /// the adaptation-target pixel readback, and the sun light's color/intensity.</summary>
    private static void AppendAmbientIntensitySnapshot(StringBuilder sb, Camera? cam)
    {
        // Only the .w channels of the SH lanes are logged.
        Vector4 shAr = Shader.GetGlobalVector(_shArId);
        Vector4 shAg = Shader.GetGlobalVector(_shAgId);
        Vector4 shAb = Shader.GetGlobalVector(_shAbId);
        sb.AppendLine(
            $"  §18 AmbientIntensity: scale={WeatherRig.AmbientIntensityForCurrentMap():0.00} "
            + $"_EFT_Ambient={Shader.GetGlobalVector(_eftAmbientId)} "
            + $"_SHAr.w={shAr.w:0.000} _SHAg.w={shAg.w:0.000} _SHAb.w={shAb.w:0.000}");

        // Exposure data is read only from a PrismEffects component on the resolved camera.
        PrismEffects? prism = cam != null ? cam.GetComponent<PrismEffects>() : null;
        if (prism != null)
        {
            string adaptation = "n/a";
            if (prism.AdaptationTexture != null)
            {
                // ReadPixels reads from RenderTexture.active. The previous target is restored in
                // the finally block so rendering keeps its own target even if the readback throws.
                RenderTexture previous = RenderTexture.active;
                Texture2D? readback = null;
                try
                {
                    RenderTexture.active = prism.AdaptationTexture;
                    // The last argument asks for a linear texture, so the bytes read back are not
                    // treated as sRGB.
                    readback = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
                    // Only pixel (0,0) of the adaptation texture is read.
                    readback.ReadPixels(new Rect(0f, 0f, 1f, 1f), 0, 0);
                    readback.Apply();
                    adaptation = Fmt(readback.GetPixel(0, 0));
                }
                catch (Exception ex)
                {
                    adaptation = $"<readback threw {ex.GetType().Name}>";
                }
                finally
                {
                    RenderTexture.active = previous;
                    if (readback != null)
                    {
                        // The temporary textures are destroyed on every press, so repeated
                        // snapshots do not pile up textures.
                        UnityEngine.Object.Destroy(readback);
                    }
                }
            }

            sb.AppendLine(
                $"  §18 Exposure: useExposure={prism.useExposure} middleGrey={prism.exposureMiddleGrey:0.000} "
                + $"lower={prism.exposureLowerLimit:0.0} upper={prism.exposureUpperLimit:0.0} adaptation={adaptation}");
        }
        else
        {
            sb.AppendLine("  §18 Exposure: n/a (no active camera / no PrismEffects found)");
        }

        Light? sun = WeatherRig.ActiveRig?.Sky?.LightObject;
        sb.AppendLine(sun != null
            ? $"  §18 Sun: color={Fmt(sun.color)} intensity={sun.intensity:0.00}"
            : "  §18 Sun: n/a (no rig active for this map — see TOD_Sky.LightObject)");
    }

    /// <summary>Appends a per-face color readback of the texture bound to
    /// <c>_MyGlobalReflectionProbe</c>, or its metadata when a readback is not feasible.</summary>
    private static void AppendReflectionProbeFaces(StringBuilder sb)
    {
        Texture? texture;
        try
        {
            texture = Shader.GetGlobalTexture(_myGlobalReflectionProbeId);
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  G reflection-probe faces: Shader.GetGlobalTexture threw ({ex.GetType().Name}) — not feasible.");
            return;
        }

        if (texture == null)
        {
            sb.AppendLine("  G reflection-probe faces: no texture currently bound to _MyGlobalReflectionProbe.");
            return;
        }

        // The face loop needs six cube faces, so any other dimension is reported by metadata
        // alone.
        if (texture.dimension != TextureDimension.Cube)
        {
            sb.AppendLine(
                "  G reflection-probe faces: bound texture is not Cube-dimension — not "
                + $"feasible, logging metadata only: type={texture.GetType().Name} dimension={texture.dimension} "
                + $"size={texture.width}x{texture.height}");
            return;
        }

        // A RenderTexture that has not been created has no contents to copy, so only its metadata
        // is logged.
        if (texture is RenderTexture renderTexture && !renderTexture.IsCreated())
        {
            sb.AppendLine(
                "  G reflection-probe faces: bound RenderTexture not yet created this raid (AmbientLight.method_2 hasn't rendered a first frame yet) — not feasible, logging "
                + $"metadata only: format={renderTexture.format} size={renderTexture.width}x{renderTexture.height}");
            return;
        }

        Texture2D? pixel = null;
        try
        {
            // Graphics.CopyTexture copies raw texels with no conversion, so the source mip must
            // match this 1×1 RGBAHalf target in size and format. A mismatch throws and is recorded
            // for that face only.
            pixel = new Texture2D(1, 1, TextureFormat.RGBAHalf, false);
            // For example, the 4×4 generated cube has a mipCount of 3, so mip is 2 and the level
            // is 1×1. Mathf.Max keeps mip at 0 if a texture reports no mips.
            int mipCount = texture switch
            {
                Cubemap cube => cube.mipmapCount,
                RenderTexture rt => rt.mipmapCount,
                _ => 1,
            };
            int mip = Mathf.Max(0, mipCount - 1);

            StringBuilder faces = new();
            for (int face = 0; face < 6; face++)
            {
                try
                {
                    // For a cube texture, the element index passed to CopyTexture is the face
                    // index.
                    if (texture is RenderTexture rtSource)
                    {
                        // A render texture has no CPU-side copy, so the face is read back through
                        // ReadPixels from that face and mip bound as the active target.
                        RenderTexture previousActive = RenderTexture.active;
                        try
                        {
                            Graphics.SetRenderTarget(rtSource, mip, (CubemapFace)face);
                            pixel.ReadPixels(new Rect(0f, 0f, 1f, 1f), 0, 0);
                            pixel.Apply();
                        }
                        finally
                        {
                            RenderTexture.active = previousActive;
                        }
                    }
                    else
                    {
                        Graphics.CopyTexture(texture, face, mip, pixel, 0, 0);
                    }

                    faces.Append($" {(CubemapFace)face}={Fmt(pixel.GetPixel(0, 0))}");
                }
                catch (Exception ex)
                {
                    faces.Append($" {(CubemapFace)face}=<threw {ex.GetType().Name}>");
                }
            }

            sb.AppendLine(
                $"  G reflection-probe faces (type={texture.GetType().Name} "
                + $"size={texture.width}x{texture.height} mip={mip}/{mipCount}):{faces}");
        }
        catch (Exception ex)
        {
            sb.AppendLine(
                $"  G reflection-probe faces: readback failed ({ex.GetType().Name}: {ex.Message}) — not feasible, logging metadata only: type={texture.GetType().Name} "
                + $"size={texture.width}x{texture.height}");
        }
        finally
        {
            if (pixel != null)
            {
                UnityEngine.Object.Destroy(pixel);
            }
        }
    }

    private static Camera? ResolveActiveCamera()
    {
        try
        {
            // Any exception from the camera manager falls back to Camera.main. That may also be
            // null, which the callers handle.
            Camera? camera = CameraManager.Instance?.Camera;
            if (camera != null)
            {
                return camera;
            }
        }
        catch
        {
            // Fall back to Camera.main below.
        }

        return Camera.main;
    }

    private static string Fmt(Vector3 v)
    {
        return $"({v.x:F2}, {v.y:F2}, {v.z:F2})";
    }

    private static string Fmt(Color c)
    {
        return $"RGBA({c.r:F3}, {c.g:F3}, {c.b:F3}, {c.a:F3})";
    }

    /// <summary>Coroutine host for the deferred ground-material scan.</summary>
    private sealed class ScanRunner : MonoBehaviour
    {
        internal static System.Collections.IEnumerator RunAfter(float seconds, ArenaMapDescriptor map, LabConfigBundle cfg, LabState state)
        {
            // WaitForSeconds counts scaled time, so the delay stretches if Time.timeScale drops.
            yield return new WaitForSeconds(seconds);

            try
            {
                ScanGroundMaterials(
                    map,
                    state,
                    EquatorProfiles.Value(cfg.GroundSmoothnessMultiplier) * WeatherRig.GroundSmoothnessBaseForCurrentMap());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[LightingLab] E: ground-material scan threw: {ex}");
            }
        }
    }

    /// <summary>Polls the snapshot hotkey during a ported-map raid.</summary>
    private sealed class HotkeyRunner : MonoBehaviour
    {
        private void Update()
        {
            try
            {
                // IsDown is true only on the frame the shortcut is pressed, so one press logs one
                // block.
                if (_snapshotHotkey != null && _snapshotHotkey.Value.IsDown() && ArenaMapRaid.IsLoaded())
                {
                    RunSnapshot();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[LightingLab] snapshot Update threw: {ex}");
            }
        }
    }
}
