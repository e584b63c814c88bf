/*
 * Adds neon strips and spot lights to Equator when the neon policy is active, rebuilding and
 * retuning them from config. Install binds the settings and attaches one Runner to the plugin
 * object. Every setting change calls MarkDirty, which sets a shared flag. Runner.LateUpdate
 * consumes that flag and does a full refresh when the flag is set or 0.1 s have passed; on other
 * frames it only advances flicker and syncs light visibility. The first refresh in which every
 * Equator scene is loaded builds one strip and one light per fixture. Stop tears everything down
 * after deactivation, an error, a scene unload or destruction.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client;

/// <summary>
/// Experimental cyan/magenta neon light installation for Equator at 00:00. Independent of the
/// original map lamps; built from Unity primitives only.
/// </summary>
internal static class EquatorNightNeon
{
    private const string Tag = "[NightNeon]";
    /// <summary>
    /// Assigned in Install before the Runner is attached, so LateUpdate never reads them
    /// unassigned.
    /// </summary>
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<bool> _rain = null!;
    private static ConfigEntry<float> _lightIntensity = null!;
    private static ConfigEntry<float> _glowIntensity = null!;
    private static ConfigEntry<Color> _cyan = null!;
    private static ConfigEntry<Color> _magenta = null!;
    /// <summary>
    /// One Runner per plugin, living on the plugin's GameObject. Probe and the scene-unload handler
    /// reach it through this field.
    /// </summary>
    private static Runner? _runner;
    /// <summary>
    /// Read on every full refresh. It is false when EquatorProfiles.NaturalNight is set. Otherwise
    /// the shared policy decides, using the Enabled value (false if not bound), the current map key
    /// and the fixed hour.
    /// </summary>
    internal static bool IsActive => !EquatorProfiles.NaturalNight
        && ArenaMapPort.Shared.ArenaNeonPolicy.IsActive(_enabled?.Value == true,
            ArenaMapRaid.CurrentMap?.Key, TimeOfDayRepairs.ActiveFixedHour);
    internal static bool RainForCurrentRaid => RainForSelection(
        ArenaMapRaid.CurrentMap?.Key, TimeOfDayRepairs.ActiveFixedHour);
    /// <summary>
    /// Takes the map and hour as arguments, so a selection can be checked before it is the current
    /// raid. Unbound config entries count as false.
    /// </summary>
    internal static bool RainForSelection(string? mapKey, int? hour)
        => !PlayerOptions.NaturalEquatorNight && ArenaMapPort.Shared.ArenaNeonPolicy.RequestsRain(
            _enabled?.Value == true, _rain?.Value == true, mapKey, hour);

    /// <summary>
    /// Rain is the only entry not hooked to MarkDirty; it is read only through RainForSelection.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        var settings = Plugin.Instance.Settings;
        const string Core = "Night neon (arena_equator)";
        _enabled = settings.Bind(Core, "Enabled",
            EquatorProfiles.NightDefault("Enabled", true),
            "Experimental cyan/magenta light installation for Equator's 00:00 choice. 12:00 retains "
            + "the existing lighting. Live; does not change saved image or PostFX settings.");
        _lightIntensity = settings.Bind(Core, "LightIntensity",
            EquatorProfiles.NightDefault("LightIntensity", 1.5f),
            new ConfigDescription(
            "Strength of the added lights on floors, walls and characters. Independent of the original "
            + "map lamps. Live.", new AcceptableValueRange<float>(0f, 3f)));
        _glowIntensity = settings.Bind(Core, "StripBrightness",
            EquatorProfiles.NightDefault("StripBrightness", 0.6f),
            new ConfigDescription("Brightness of the visible neon strips. "
            + "Separate from their light on nearby surfaces. Live.", new AcceptableValueRange<float>(0f, 3f)));
        _cyan = settings.Bind(Core, "CyanColor",
            EquatorProfiles.NightDefault("CyanColor", new Color(0.02f, 0.7f, 1f)),
            "Color of the column and side-lane lights/strips. RGB only; alpha is ignored. Live.");
        _magenta = settings.Bind(Core, "MagentaColor",
            EquatorProfiles.NightDefault("MagentaColor", new Color(1f, 0.025f, 0.3f)),
            "Color of the Equator sign and TECHLIGHT lights/strips. RGB only; alpha is ignored. Live.");
        _rain = settings.Bind(Core, "Rain",
            EquatorProfiles.NightDefault("Rain", true),
            "Use rain for the enabled Equator 00:00 neon variant, overriding Weather (test) only "
            + "there. Equator day always uses Clear; Bay5, AirPit and Bowl always use dynamic "
            + "backend weather. Next raid.");
        _runner = Plugin.Instance.gameObject.AddComponent<Runner>();
        _enabled.SettingChanged += MarkDirty;
        _lightIntensity.SettingChanged += MarkDirty;
        _glowIntensity.SettingChanged += MarkDirty;
        _cyan.SettingChanged += MarkDirty;
        _magenta.SettingChanged += MarkDirty;
        // The helper modules receive the same callback, so changes to their settings also force a
        // full refresh.
        NeonNightAtmosphere.BindConfig(MarkDirty);
        NeonLightFlicker.BindConfig(MarkDirty);
        NeonNightPostFx.BindConfig(MarkDirty);
        NeonDistanceHaze.Install(harmony, MarkDirty);
        NeonAccentLights.BindConfig(MarkDirty);
        NeonWetFloor.BindConfig(MarkDirty);
        // Only unloads of Equator scenes stop the runner; unloading any other scene is ignored.
        SceneManager.sceneUnloaded += scene =>
        {
            if (_runner != null && System.Array.IndexOf(ArenaMapRegistry.Equator.AllSceneNames, scene.name) >= 0)
                _runner.Stop("scene unload");
        };
    }

    /// <summary>
    /// Does nothing outside developer mode or before Install. Otherwise it logs the current state
    /// and starts one flicker sampling pass.
    /// </summary>
    internal static void Probe()
    {
        if (!DeveloperOptions.Enabled)
            return;
        if (_runner == null)
            return;
        _runner.Probe();
        _runner.SampleFlicker();
    }

    /// <summary>
    /// An int rather than a bool, so Interlocked can set and clear it atomically. It starts at 1,
    /// so the first LateUpdate does a full refresh.
    /// </summary>
    private static int _pendingRefresh = 1; // start dirty

    private static void MarkDirty(object sender, System.EventArgs args)
    {
        System.Threading.Interlocked.Exchange(ref _pendingRefresh, 1);
    }

    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// When true, a refresh reapplies strip emission colours and, in developer mode, runs
        /// Probe.
        /// </summary>
        internal bool Dirty = true;
        private GameObject _root;
        private Mesh _mesh;
        private Material _cyanMaterial;
        private Material _magentaMaterial;
        private readonly List<Light> _lights = new();
        private readonly List<MeshRenderer> _strips = new();
        private NeonNightAtmosphere _atmosphere;
        private NeonLightFlicker _flicker;
        private NeonNightPostFx _postFx;
        private NeonDistanceHaze _distanceHaze;
        private NeonAccentLights _accents;
        /// <summary>
        /// Parallel to _lights and to NeonFixtures, index for index. The flicker helper gets this
        /// same array and modulates light intensity starting from these values.
        /// </summary>
        private float[] _baseIntensities;
        private Coroutine _flickerSample;
        /// <summary>
        /// Latched by an exception. Only an inactive refresh clears it, which is why toggling the
        /// feature off and on retries.
        /// </summary>
        private bool _failed;
        private float _nextUpdate;
        /// <summary>
        /// Last message logged by LogState, used to drop repeats of the same message.
        /// </summary>
        private string _lastState;

        private void LateUpdate()
        {
            // Exchange reads and clears the flag in one step. A MarkDirty call racing this line is
            // handled either now or on the next frame; it is never lost.
            if (System.Threading.Interlocked.Exchange(ref _pendingRefresh, 0) != 0)
                Dirty = true;
            // Example: not dirty, unscaledTime 5.03 and _nextUpdate 5.1 gives due = false, so only
            // the light pass below runs.
            bool due = Dirty || Time.unscaledTime >= _nextUpdate;
            try
            {
                if (!due)
                {
                    // Null-conditional because both helpers are null before Build and after Stop.
                    _flicker?.Update();
                    _atmosphere?.SyncLightVisibility();
                    return;
                }
                // Uses unscaled time, so the 0.1 s cadence ignores Time.timeScale.
                _nextUpdate = Time.unscaledTime + 0.1f;
                // Stop is also called on every inactive tick; after the first call it finds
                // nothing to release. The log is limited to Equator and to changed messages.
                if (!IsActive)
                {
                    Stop("inactive");
                    _failed = false;
                    if (ArenaMapRaid.CurrentMap == ArenaMapRegistry.Equator)
                        LogState($"inactive enabled={_enabled.Value} hour={TimeOfDayRepairs.ActiveFixedHour?.ToString() ?? "unknown"}");
                    Dirty = false;
                    return;
                }
                // After a failure, only the wet floor is kept off; nothing is rebuilt until the
                // feature goes inactive.
                if (_failed)
                {
                    NeonWetFloor.Update(false);
                    return;
                }
                // _nextUpdate has already advanced, so a missing world, player or camera is
                // retried about 0.1 s later with Dirty left as it was.
                if (!Singleton<GameWorld>.Instantiated || Singleton<GameWorld>.Instance.MainPlayer == null)
                    return;
                var camera = CameraManager.Exist ? CameraManager.Instance.Camera : null;
                if (camera == null)
                    return;
                if (_root == null)
                {
                    // Building waits until every Equator scene is loaded; if any scene is missing,
                    // the refresh returns and the check is retried later.
                    for (int i = 0; i < ArenaMapRegistry.Equator.AllSceneNames.Length; i++)
                    {
                        var scene = SceneManager.GetSceneByName(ArenaMapRegistry.Equator.AllSceneNames[i]);
                        if (!scene.isLoaded)
                            return;
                    }
                    Build();
                    // Forces the emission colours onto the new materials in this same refresh.
                    Dirty = true;
                }
                if (Dirty)
                {
                    SetEmission(_cyanMaterial, _cyan.Value);
                    SetEmission(_magentaMaterial, _magenta.Value);
                }
                // Fixture i matches light i because Build created the lights from this same list
                // in the same order.
                var fixtures = ArenaMapRegistry.Equator.NeonFixtures;
                for (int i = 0; i < _lights.Count; i++)
                {
                    var light = _lights[i];
                    float fade = ArenaMapPort.Shared.ArenaNeonPolicy.DistanceFade(
                        Vector3.Distance(camera.transform.position, light.transform.position));
                    light.color = Tint(fixtures[i].Magenta ? _magenta.Value : _cyan.Value);
                    // Example: fixture Intensity 2, LightIntensity 1.5 and fade 0.5 give 1.5. A
                    // zero result, from either the slider or the distance fade, switches the light
                    // off on the next line.
                    _baseIntensities[i] = fixtures[i].Intensity * _lightIntensity.Value * fade;
                    light.intensity = _baseIntensities[i];
                    light.enabled = light.intensity > 0f;
                }
                // Runs after the base intensities are written, so flicker works from current
                // values. Visibility sync comes last, after every helper has set its own state.
                _flicker.Update();
                _atmosphere.Update(camera);
                _postFx.Update(camera);
                _distanceHaze.Update(camera);
                _accents.Update(camera);
                NeonWetFloor.Update(true);
                _atmosphere.SyncLightVisibility();
                if (Dirty && DeveloperOptions.Enabled)
                    Probe();
                Dirty = false;
            }
            catch (System.Exception ex)
            {
                // Any exception tears down everything the runner owns and latches _failed, so a
                // failed build is not retried every 0.1 s.
                Stop("error");
                _failed = true;
                Dirty = false;
                Plugin.Log.LogError($"{Tag} disabled after error (toggle off/on to retry): {ex}");
            }
        }

        /// <summary>
        /// Throws if the Standard shader is missing or unsupported. LateUpdate catches that and
        /// marks the runner failed.
        /// </summary>
        private void Build()
        {
            var shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported)
                throw new System.InvalidOperationException("Equator's native Standard emissive shader is unavailable");
            _mesh = BoxMesh();
            _cyanMaterial = NewMaterial(shader, "Cyan");
            _magentaMaterial = NewMaterial(shader, "Magenta");
            _root = new GameObject("ArenaMapPort_NightNeon");
            // Parents all neon objects under a root placed in the Equator scripts scene, so
            // unloading that scene also takes the root with it.
            SceneManager.MoveGameObjectToScene(_root,
                SceneManager.GetSceneByName(ArenaMapRegistry.Equator.ScriptsSceneName));
            foreach (var fixture in ArenaMapRegistry.Equator.NeonFixtures)
            {
                // The mesh is a unit cube centred on its origin, and the Y scale is set to the
                // fixture height. Example: Bottom 1 and Height 4 give a centre y of 3, so the
                // strip spans y 1 to 5.
                var center = new Vector3(fixture.X, fixture.Bottom + fixture.Height * .5f, fixture.Z);
                var normal = new Vector3(fixture.NormalX, 0f, fixture.NormalZ);
                var strip = new GameObject(fixture.Name + "_strip");
                strip.transform.SetParent(_root.transform, false);
                strip.transform.position = center;
                strip.transform.localScale = new Vector3(.055f, fixture.Height, .055f);
                strip.AddComponent<MeshFilter>().sharedMesh = _mesh;
                var renderer = strip.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = fixture.Magenta ? _magentaMaterial : _cyanMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _strips.Add(renderer);
                var lightObject = new GameObject(fixture.Name + "_light");
                lightObject.transform.SetParent(_root.transform, false);
                // The light sits 0.3 m out along the fixture normal and points outward and
                // downward. For a normal of (1,0,0) the direction is (1,-0.6,0), about 31° below
                // horizontal.
                lightObject.transform.position = center + normal * .3f;
                lightObject.transform.rotation = Quaternion.LookRotation(normal + Vector3.down * .6f);
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Spot;
                light.bakingOutput = new LightBakingOutput
                {
                    lightmapBakeType = LightmapBakeType.Realtime,
                    isBaked = false
                };
                light.renderMode = LightRenderMode.ForcePixel;
                light.spotAngle = 130f;
                light.range = fixture.Range;
                light.bounceIntensity = 0f;
                light.shadows = LightShadows.Soft;
                light.shadowCustomResolution = 512;
                light.shadowNearPlane = .15f;
                light.shadowBias = .04f;
                light.shadowNormalBias = .1f;
                // Starts dark; the first refresh sets the real intensity and enabled state.
                light.intensity = 0f;
                _lights.Add(light);
            }
            // Sized only after every light exists, so its length matches _lights.
            _baseIntensities = new float[_lights.Count];
            _flicker = new NeonLightFlicker(_lights, _strips, _baseIntensities);
            _atmosphere = new NeonNightAtmosphere(_root, _lights);
            _postFx = new NeonNightPostFx();
            _distanceHaze = new NeonDistanceHaze();
            _accents = new NeonAccentLights(_root);
            LogState($"created strips={_lights.Count} lights={_lights.Count} shadow=Spot/512 " +
                     "hour=0; saved lighting/PostFX settings retained");
        }

        /// <summary>
        /// The albedo is near black, so the strip's look comes almost entirely from emission. The
        /// _EMISSION keyword turns on the Standard shader's emission, and GI flags of None keep it
        /// out of global illumination.
        /// </summary>
        private static Material NewMaterial(Shader shader, string suffix)
        {
            var material = new Material(shader) { name = "ArenaMapPort_Neon_" + suffix };
            material.SetColor("_Color", new Color(0.015f, 0.015f, 0.015f));
            material.SetFloat("_Glossiness", .25f);
            material.SetFloat("_Metallic", 0f);
            material.EnableKeyword("_EMISSION");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return material;
        }
        /// <summary>
        /// Clamps each channel to 0–1 and forces alpha to 1. Example: (1.2, -0.1, 0.5, 0.3) becomes
        /// (1, 0, 0.5, 1).
        /// </summary>
        private static Color Tint(Color value)
        {
            return new Color(
                Mathf.Clamp01(value.r), Mathf.Clamp01(value.g), Mathf.Clamp01(value.b), 1f);
        }

        /// <summary>
        /// Example: StripBrightness 0.6 gives a factor of 1.5, so the tint (0.02, 0.7, 1) becomes
        /// (0.03, 1.05, 1.5). Alpha is reset because the multiplication scaled it too.
        /// </summary>
        private static void SetEmission(Material material, Color tint)
        {
            var color = Tint(tint) * (2.5f * _glowIntensity.Value);
            color.a = 1f;
            material.SetColor("_EmissionColor", color);
        }
        /// <summary>
        /// Eight shared corners and twelve triangles form a unit cube around the origin. Because
        /// corners are shared, RecalculateNormals averages normals across faces.
        /// </summary>
        private static Mesh BoxMesh()
        {
            var mesh = new Mesh { name = "ArenaMapPort_NeonStrip" };
            mesh.vertices = new Vector3[]
            {
                new(-.5f,-.5f,-.5f), new(.5f,-.5f,-.5f), new(.5f,.5f,-.5f), new(-.5f,.5f,-.5f),
                new(-.5f,-.5f,.5f), new(.5f,-.5f,.5f), new(.5f,.5f,.5f), new(-.5f,.5f,.5f)
            };
            mesh.triangles = new[]
            {
                0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,4,7, 0,7,3,
                1,2,6, 1,6,5, 0,1,5, 0,5,4, 3,7,6, 3,6,2
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        internal void Probe()
        {
            Plugin.Log.LogDebug($"{Tag} enabled={_enabled.Value} active={IsActive} " +
                                $"map={ArenaMapRaid.CurrentMap?.Key ?? "none"} " +
                                $"hour={TimeOfDayRepairs.ActiveFixedHour?.ToString() ?? "unknown"} " +
                                $"roots={(_root != null ? 1 : 0)} strips={_lights.Count} lights={_lights.Count} " +
                                $"lit={_lights.Count(l => l != null && l.enabled)} scale={_lightIntensity.Value:F2} " +
                                $"glow={_glowIntensity.Value:F2} cyan={ColorUtility.ToHtmlStringRGB(Tint(_cyan.Value))} " +
                                $"magenta={ColorUtility.ToHtmlStringRGB(Tint(_magenta.Value))}");
            _atmosphere?.Probe();
            _flicker?.Probe();
            _postFx?.Probe();
            _distanceHaze?.Probe();
            _accents?.Probe();
            NeonWetFloor.Probe();
        }
        /// <summary>
        /// Ignored while a sample is already running. The coroutine handle is kept so that Stop can
        /// cancel it.
        /// </summary>
        internal void SampleFlicker()
        {
            if (_flicker != null && !_flicker.Sampling)
                _flickerSample = StartCoroutine(_flicker.Sample());
        }

        private void LogState(string state)
        {
            if (state == _lastState)
                return;
            _lastState = state;
            Plugin.Log.LogDebug($"[NightNeon] {state}");
        }

        /// <summary>
        /// Can be called any number of times, because every release step checks for null first.
        /// Helpers are disposed before the root is destroyed, and the root is deactivated first
        /// because Destroy only takes effect at the end of the frame.
        /// </summary>
        internal void Stop(string reason)
        {
            bool had = _root != null || _mesh != null;
            NeonWetFloor.Update(false);
            _accents?.Dispose();
            _accents = null;
            if (_flickerSample != null)
                StopCoroutine(_flickerSample);
            _flickerSample = null;
            _postFx?.Dispose();
            _postFx = null;
            _distanceHaze?.Dispose();
            _distanceHaze = null;
            _flicker?.Dispose();
            _flicker = null;
            _atmosphere?.Dispose();
            _atmosphere = null;
            if (_root != null) { _root.SetActive(false); Destroy(_root); }
            if (_mesh != null) Destroy(_mesh);
            if (_cyanMaterial != null) Destroy(_cyanMaterial);
            if (_magentaMaterial != null) Destroy(_magentaMaterial);
            // Clearing these references makes the next active refresh rebuild everything from
            // scratch.
            _root = null; _mesh = null; _cyanMaterial = _magentaMaterial = null;
            _lights.Clear();
            _strips.Clear();
            _baseIntensities = null;
            if (had)
                LogState($"removed ({reason}); owned lights/materials/mesh released");
        }

        private void OnDestroy()
        { Stop("plugin destroyed"); }
    }
}
