/*
 * Loads a configured donor scene additively while no raid is loaded, clones its Weather or
 * Weather_Simple root into an inactive copy under a hidden persistent host, unloads the donor and
 * keeps the copy for the rest of the process. Install binds one config section per registered map,
 * queues the donors those maps name and starts a coroutine that retries each pending donor every
 * few seconds until it is harvested or has failed five times. When a map's scripts scene loads,
 * OnSceneLoaded switches that donor's copy on, points the sky and weather singletons at it and
 * writes level-settings, camera, rain-cover and puddle overrides. OnSceneUnloaded undoes the
 * singleton and camera wiring and switches the copy off again. _activeMap and _activeRig hold the
 * live pairing that the ForCurrentMap accessors and Harmony-style patch hooks read, and those fall
 * back to neutral values when no rig is paired.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
using ArenaMapPort.Shared;
using Comfort.Common;
using EFT.CameraControl;
using HarmonyLib;
using Prism.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using AsyncOperation = UnityEngine.AsyncOperation;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Harvests a complete vanilla weather rig from a built-in donor scene (a `Weather` or
    /// `Weather_Simple` root with its sky, wind, rain and cloud controllers underneath) and keeps
    /// a detached clone of it alive across raids, activating it for the maps configured to use it.
    /// </summary>
    internal static class WeatherRig
    {
        /// <summary>
        /// Intensity written into LevelSettings.AmbientIntensity when UnityAmbient is Donor;
        /// GetDonorAmbient returns it together with the two colours below.
        /// </summary>
        private const float DonorBlackAmbientIntensity = 0f;
        /// <summary>
        /// Sentinel Donor value: a map whose Donor equals it gets no rig and its donor is never
        /// queued. DonorForMap also returns it for an unbound map. Comparisons are exact and
        /// case-sensitive.
        /// </summary>
        private const string OffDonor = "Off";
        /// <summary>
        /// Delay before every pass of HarvestLoop, the first included, so a harvest never starts in
        /// the same frame as Install or a Donor change.
        /// </summary>
        private const float PollIntervalSeconds = 3f;
        /// <summary>
        /// Fail gives up on a donor once its failure count reaches this; with 5, the fifth failed
        /// attempt moves it from pending to permanently failed.
        /// </summary>
        private const int MaxHarvestAttempts = 5;

        /// <summary>
        /// Hidden object created once in Install and kept across scene loads; it carries the
        /// coroutine Runners, every harvested clone and any OnRenderObjectManager added here.
        /// </summary>
        private static GameObject _host;
        /// <summary>
        /// Makes Install run once per process; nothing here resets it.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// True while a HarvestLoop coroutine is running; OnDonorConfigChanged checks it so a
        /// second loop is not started next to a live one.
        /// </summary>
        private static bool _loopRunning;
        /// <summary>
        /// Map whose scripts scene activated a rig. Set during OnSceneLoaded and cleared on that
        /// map's unload or on activation failure; most accessors treat null as "no rig".
        /// </summary>
        private static ArenaMapDescriptor _activeMap;
        /// <summary>
        /// Rig paired with _activeMap. The early returns in OnSceneLoaded clear only _activeMap, so
        /// code that uses this also checks the map side through IsActiveForCurrentMap or a map
        /// comparison.
        /// </summary>
        private static HarvestedRig _activeRig;

        // LevelSettings.MaxMapTextureMemory is a Vector4 streaming-texture budget.
        private static readonly Vector4 ReserveTextureBudget = new Vector4(2000f, 2450f, 2850f, 3100f);
        /// <summary>
        /// Budget for the Stub tier, also returned for tiers that have no measured vector of their
        /// own.
        /// </summary>
        private static readonly Vector4 StubTextureBudget = new Vector4(1024f, 1024f, 1024f, 1024f);

        // The donor's authored ambient: pure black sky, equator/ground grey.
        private static readonly Color DonorBlackSky = Color.black;
        /// <summary>
        /// Used for both EquatorColor and GroundColor; GetDonorAmbient returns one colour for the
        /// pair.
        /// </summary>
        private static readonly Color DonorBlackEquatorGround = new Color(
            0.60392156f, 0.63529414f, 0.65098039f, 1f);

        /// <summary>
        /// Config bundle per map, keyed by ArenaMapDescriptor.Key and filled in Install for every
        /// registered map. OnSceneLoaded indexes it without TryGetValue, relying on every map that
        /// resolves from a scripts scene having been bound here.
        /// </summary>
        private static readonly Dictionary<string, RigConfigBundle> _configs
            = new Dictionary<string, RigConfigBundle>();
        /// <summary>
        /// Successful harvests keyed by donor scene name; maps naming the same donor share one
        /// clone. Entries are only ever added.
        /// </summary>
        private static readonly Dictionary<string, HarvestedRig> _harvested
            = new Dictionary<string, HarvestedRig>();
        /// <summary>
        /// Failed attempts per donor, counted by Fail and removed when that donor is harvested.
        /// </summary>
        private static readonly Dictionary<string, int> _failedAttempts
            = new Dictionary<string, int>();
        /// <summary>
        /// Donors that reached MaxHarvestAttempts. RecomputePendingDonors skips them and nothing
        /// here removes entries, so they stay out for the rest of the process.
        /// </summary>
        private static readonly HashSet<string> _permanentlyFailed = new HashSet<string>();
        /// <summary>
        /// Donor names still to harvest; HarvestLoop keeps running while this is non-empty. An
        /// entry leaves only on success or when Fail gives up on it.
        /// </summary>
        private static readonly HashSet<string> _pendingDonors = new HashSet<string>();

        /// <summary>
        /// Cached shader property IDs for the four globals that ApplyDonorLevelSettingsOverrides
        /// keeps unchanged across LevelSettings.ApplySettings.
        /// </summary>
        private static readonly int _ssrFactorId = Shader.PropertyToID("_SSRFactor");
        private static readonly int _waterLevelId = Shader.PropertyToID("_WaterLevel");
        private static readonly int _directionLightShadowId = Shader.PropertyToID("_DirectionLightShadow");
        private static readonly int _minAmbientColorId = Shader.PropertyToID("_MinAmbientColor");

        /// <summary>
        /// Reflection handle on AmbientLight's private property block. AccessTools.Field yields
        /// null when the field is absent, and ReflectionIntensityPostfix checks for that before
        /// use.
        /// </summary>
        private static readonly FieldInfo ScreenAmbientBlockField =
            AccessTools.Field(typeof(AmbientLight), "_screenAmbientBlock");
        /// <summary>
        /// Property read from and written back to that block by ReflectionIntensityPostfix.
        /// </summary>
        private static readonly int ReflectionIntensityId = Shader.PropertyToID("_ReflectionIntensity");

        /// <summary>
        /// One map's BepInEx entries, all bound into the same "Lighting (&lt;key&gt;)" section by
        /// BindConfig.
        /// </summary>
        private sealed class RigConfigBundle
        {
            internal ConfigEntry<string> Donor;
            internal ConfigEntry<SkyboxMode> SkyboxModeEntry;
            internal ConfigEntry<bool> KeepFillLight;
            internal ConfigEntry<int> DefaultsRevision;
            internal ConfigEntry<float> ZeroLevelOverride;
            internal ConfigEntry<float> HeightFalloffOverride;
            internal ConfigEntry<TextureBudgetTier> TextureBudgetTierEntry;
            internal ConfigEntry<Vector3> RainBoundsCenter;
            internal ConfigEntry<Vector3> RainBoundsSize;
            internal ConfigEntry<float> NorthDirectionOverride;
            internal ConfigEntry<bool> UseDonorCameraPrefab;
            internal ConfigEntry<AmbientSource> UnityAmbientEntry;
            internal ConfigEntry<RainCoverMode> RainCoverEntry;
            internal ConfigEntry<float> GroundSmoothnessBase;
            internal ConfigEntry<float> ReflectionIntensity;
            internal ConfigEntry<float> AmbientIntensity;
            internal ConfigEntry<float> IndoorFloorSmoothness;
            internal ConfigEntry<int> IndoorCoverPercent;
            internal ConfigEntry<bool> CoverIncludesGlass;
            internal ConfigEntry<bool> FullyIndoorCover;
            internal ConfigEntry<float> IndoorReflectionStrength;
            internal ConfigEntry<bool> IndoorSurfaceRepair;
            internal ConfigEntry<float> IndoorSurfaceSmoothness;
            internal ConfigEntry<float> IndoorSurfaceReflectionStrength;
            internal ConfigEntry<float> ReflectiveSpecularCap;
        }

        /// <summary>
        /// Record of one successful harvest: the inactive clone, the sky and controller components
        /// found inside it, and the camera assets captured from the donor's LevelSettings. Only
        /// HarvestOne creates it, after every check has passed, so the status flags are all true on
        /// stored rigs.
        /// </summary>
        internal sealed class HarvestedRig
        {
            internal GameObject Root;
            internal RigKind Kind;
            /// <summary>
            /// Null for Simplified rigs; only a clone with a TOD_Sky gets its WeatherController
            /// stored here.
            /// </summary>
            internal EFT.Weather.WeatherController Controller;
            internal TOD_Sky Sky;
            internal EFT.Weather.TODSkySimple SimpleSky;
            /// <summary>
            /// Null when the donor scene had no LevelSettings or its CameraPrefab was unset;
            /// ApplyDonorCameraPrefab then leaves LevelSettings alone.
            /// </summary>
            internal Camera CameraPrefab;
            internal PrismPreset PrismPreset;
            internal PostProcessProfile PostProcessProfile;
            internal bool LoadOk;
            internal bool CloneOk;
            internal bool UnloadOk;
            internal bool ValidationOk;
            internal int KeptComponents;
            internal bool LevelSettingsUnchanged;
            internal bool LocationSceneUnchanged;
            internal bool EnvironmentManagerUnchanged;
            /// <summary>
            /// False until an activation completes; while false, OnSceneLoaded runs
            /// VerifyFirstActivation.
            /// </summary>
            internal bool EverActivated;
            /// <summary>
            /// Holds the rig's camera-change subscriptions so ReestablishSingletons can bind them
            /// and deactivation or a failed activation can unbind them.
            /// </summary>
            internal readonly DonorCameraSubscriptions CameraSubscriptions = new DonorCameraSubscriptions();
            /// <summary>
            /// Puddle level read from the clone's RainController at harvest, before the clone was
            /// ever activated, and passed to RainWetnessRepairs.ApplyPuddleClamp. The 0.95
            /// initialiser stays when the rig has no rain controller.
            /// </summary>
            internal float OriginalPuddleWaterLevelY = 0.95f;
        }

        /// <summary>
        /// Empty component that only hosts coroutines; each time a harvest loop starts, another one
        /// is added to _host.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
        }

        /// <summary>
        /// Copy of the RenderSettings fields and shader globals that loading a donor scene can
        /// overwrite. HarvestOne captures it before touching the donor and restores it after the
        /// donor unloads, and on the root-lookup and clone-validate failure paths.
        /// </summary>
        private struct RenderSettingsSnapshot
        {
            private AmbientMode _ambientMode;
            private Color _ambientSky;
            private Color _ambientEquator;
            private Color _ambientGround;
            private Color _ambientLight;
            private float _ambientIntensity;
            private bool _fog;
            private Color _fogColor;
            private float _fogDensity;
            private float _fogStart;
            private float _fogEnd;
            private FogMode _fogMode;
            private Material _skybox;
            private float _directionLightShadow;
            private float _lyingWater;
            private Color _minAmbientColor;
            private float _ssrFactor;

            /// <summary>
            /// Reads the current values; the shader globals are fetched by name and are the same
            /// four the cached IDs above refer to.
            /// </summary>
            internal static RenderSettingsSnapshot Capture()
            {
                return new RenderSettingsSnapshot
                {
                    _ambientMode = RenderSettings.ambientMode,
                    _ambientSky = RenderSettings.ambientSkyColor,
                    _ambientEquator = RenderSettings.ambientEquatorColor,
                    _ambientGround = RenderSettings.ambientGroundColor,
                    _ambientLight = RenderSettings.ambientLight,
                    _ambientIntensity = RenderSettings.ambientIntensity,
                    _fog = RenderSettings.fog,
                    _fogColor = RenderSettings.fogColor,
                    _fogDensity = RenderSettings.fogDensity,
                    _fogStart = RenderSettings.fogStartDistance,
                    _fogEnd = RenderSettings.fogEndDistance,
                    _fogMode = RenderSettings.fogMode,
                    _skybox = RenderSettings.skybox,
                    _directionLightShadow = Shader.GetGlobalFloat("_DirectionLightShadow"),
                    _lyingWater = Shader.GetGlobalFloat("_WaterLevel"),
                    _minAmbientColor = Shader.GetGlobalColor("_MinAmbientColor"),
                    _ssrFactor = Shader.GetGlobalFloat("_SSRFactor"),
                };
            }

            /// <summary>
            /// Writes the captured values back.
            /// </summary>
            internal void Restore()
            {
                RenderSettings.ambientMode = _ambientMode;
                RenderSettings.ambientSkyColor = _ambientSky;
                RenderSettings.ambientEquatorColor = _ambientEquator;
                RenderSettings.ambientGroundColor = _ambientGround;
                RenderSettings.ambientLight = _ambientLight;
                RenderSettings.ambientIntensity = _ambientIntensity;
                RenderSettings.fog = _fog;
                RenderSettings.fogColor = _fogColor;
                RenderSettings.fogDensity = _fogDensity;
                RenderSettings.fogStartDistance = _fogStart;
                RenderSettings.fogEndDistance = _fogEnd;
                // Unity's FogMode has no member with value 0, so a zero captured value is not
                // written back as a fog mode.
                if (_fogMode != default(FogMode))
                    RenderSettings.fogMode = _fogMode;
                RenderSettings.skybox = _skybox;
                Shader.SetGlobalFloat("_DirectionLightShadow", _directionLightShadow);
                Shader.SetGlobalFloat("_WaterLevel", _lyingWater);
                Shader.SetGlobalColor("_MinAmbientColor", _minAmbientColor);
                Shader.SetGlobalFloat("_SSRFactor", _ssrFactor);
            }
        }

        /// <summary>
        /// The donor ambient the rig writes into LevelSettings before <c>ApplySettings()</c>.
        /// </summary>
        internal static void GetDonorAmbient(
            out Color sky, out Color equatorGround, out float intensity)
        {
            // Hands out the constant donor ambient, the same values
            // ApplyDonorLevelSettingsOverrides writes when UnityAmbient is Donor.
            sky = DonorBlackSky;
            equatorGround = DonorBlackEquatorGround;
            intensity = DonorBlackAmbientIntensity;
        }

        /// <summary>
        /// Safe to call more than once: the first call creates the host, binds every map's config,
        /// queues their donors, hooks scene load and unload, and starts the harvest loop; later
        /// calls return at once.
        /// </summary>
        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes;
            // DontDestroyOnLoad keeps it and everything parented under it across scene loads.
            _host = new GameObject("ArenaMapPort_WeatherRigHost") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_host);
            foreach (ArenaMapDescriptor map in ArenaMapRegistry.All)
                _configs[map.Key] = BindConfig(map);
            // Queues donors only after every map is bound, and a set is used, so maps sharing one
            // donor add a single pending entry.
            RecomputePendingDonors();
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            // With nothing pending the loop logs and ends without ever waiting; otherwise its
            // first check comes after PollIntervalSeconds.
            _host.AddComponent<Runner>().StartCoroutine(HarvestLoop());
        }

        /// <summary>
        /// Binds all of one map's entries, runs the Equator-only default re-seed, then subscribes
        /// the Donor handler. Most defaults come from MapLightingDefaults.Rig for this map key;
        /// some entries bind literal defaults instead.
        /// </summary>
        private static RigConfigBundle BindConfig(ArenaMapDescriptor map)
        {
            // Each map gets its own section, so its entries live separately in the config file and
            // a different key would start a fresh section.
            string section = "Lighting (" + map.Key + ")";
            MapLightingDefaults.RigValues defaults = MapLightingDefaults.Rig(map.Key);
            // Only the Equator map takes part in the revision-based re-seed below.
            bool isEquator = map.Key == ArenaMapRegistry.Equator.Key;
            string defaultDonor = defaults.Donor;
            float defaultZeroLevel = defaults.ZeroLevel;
            var settings = Plugin.Instance.Settings;
            var cfg = new RigConfigBundle();

            cfg.Donor = settings.Bind(section, "Donor", defaultDonor, new ConfigDescription(
                "Vanilla SPT built-in scene ('<Name>_Scripts', BuildSettings scene, e.g. 'Reserve_Base_Scripts') whose Weather/Weather_Simple subtree is harvested once per process and toggled on for this map's raids. 'Off' = today's behavior (ArenaLightingRepairs workaround only, no rig). Takes effect on the NEXT raid — never hot-applied mid-raid."));
            cfg.SkyboxModeEntry = settings.Bind(section, "SkyboxMode", SkyboxMode.Dome, new ConfigDescription(
                "Dome = the donor's real procedural TOD_Sky dome renders. FrozenStatic = disable the dome's painter GameObjects (Atmosphere/Clear/Space/Sun/Moon/cloud renderer) if the dome renders with a horizon seam or a flat white/black atmosphere (Icebreaker's own documented failure mode for a cross-build sky rip) — ambient SH, reflections, fog and wind/rain keep running either way. Only read when Donor != 'Off'. Takes effect on the NEXT raid."));
            cfg.KeepFillLight = settings.Bind(section, "KeepFillLight", false, new ConfigDescription(
                "When a rig is active for this map (Donor != 'Off' AND harvested successfully in time for this raid), ArenaLightingRepairs' own FillLightIntensity is forced to 0 regardless of its own value, since the rig's real AmbientLight/_SHAr now feeds ambient instead. Set true to keep the fill light on top of the real rig (e.g. as extra interior fill)."));
            // Its default comes from MapLightingDefaults; re-seed step 1 restores it when the
            // stored value is roughly 0.
            cfg.ZeroLevelOverride = settings.Bind(section, "ZeroLevelOverride", defaultZeroLevel,
                "TOD_Scattering reads Singleton<LevelSettings>.Instance.ZeroLevel every rendered frame (TOD_Scattering.cs:165-176) once a rig is active (CameraEffectsRepairs adds the component) — our stub LevelSettings ships ZeroLevel=-78.64 (Laboratory's own authored value, coincidentally equal to the raw C# class default), wrong by roughly 10x for an outdoor map. This is a per-map, geometry-relative tuning value, NOT a donor copy — see docs/progress/donor-settings-camera-weather.md for the evidence trail and how to re-tune it. Applied only while a rig is active for this map (Donor != 'Off' and harvested).");
            cfg.HeightFalloffOverride = settings.Bind(section, "HeightFalloffOverride", defaults.HeightFalloff,
                "TOD_Scattering's other per-frame ZeroLevel/HeightFalloff read (see ZeroLevelOverride). 0.025 is Reserve's (and Customs') own authored value, byte-for-byte, vs. our stub's 0.029 (Laboratory's authored value / the raw C# class default) — a real donor copy, not a guess. Applied only while a rig is active for this map.");
            // Defaults to ReserveTier or Stub depending on the map's ReserveTextureBudget flag;
            // TierToVector4 turns the tier into the vector written on activation.
            cfg.TextureBudgetTierEntry = settings.Bind(section, "TextureBudgetTier",
                defaults.ReserveTextureBudget ? TextureBudgetTier.ReserveTier : TextureBudgetTier.Stub,
                "LevelSettings.MaxMapTextureMemory (a Vector4 streaming-texture budget, LevelSettings.cs:111,198) — our stub ships (1024,1024,1024,1024), the raw C# class default. ReserveTier = Reserve_Base_Scripts' own authored (2000,2450,2850,3100) — streaming-quality only, no plausible visual-correctness downside. Applied only while a rig is active for this map.");
            // With the zero centre and the size below left as they are,
            // ApplyDonorLevelSettingsOverrides writes exactly these bounds into RainBounds.
            cfg.RainBoundsCenter = settings.Bind(section, "RainBoundsCenter", Vector3.zero,
                "LevelSettings.RainBounds' center (LevelSettings.cs:30). Default = the class's own default center (0,0,0) — a deliberate no-op until Bay5's real play-area coordinates are measured (see docs/progress/donor-settings-camera-weather.md, deferred). Applied only while a rig is active for this map.");
            cfg.RainBoundsSize = settings.Bind(section, "RainBoundsSize", new Vector3(1000f, 220f, 1000f),
                "LevelSettings.RainBounds' size. Default = the class's own default size — see RainBoundsCenter's own description for why this ships as a no-op this pass.");
            // AcceptableValueRange limits the stored value to 0..360.
            cfg.NorthDirectionOverride = settings.Bind(section, "NorthDirectionOverride", 0f, new ConfigDescription(
                "LevelSettings._northDirection (LevelSettings.cs:108, degrees). Default 0 = our current authored value (unset) — the 2026-09-17 playtest already confirmed the sun direction correct at this value once the dome-recenter fix landed, so this ships as a deliberate no-op, NOT a donor copy (donor North is Reserve-map-relative, meaningless here). Tune only after its own dedicated playtest. Applied only while a rig is active for this map.",
                new AcceptableValueRange<float>(0f, 360f)));
            cfg.UseDonorCameraPrefab = settings.Bind(section, "UseDonorCameraPrefab", defaults.UseDonorCameraPrefab,
                "Assigns the harvested donor's own CameraPrefab/PrismPresetPrefab/PostProcessProfilePrefab onto this map's LevelSettings while a rig is active, so CameraManager.SetCameraFromSettings instantiates the donor's real camera (with its own baked TOD_Scattering/PrismEffects.useExposure) instead of falling back to Cam2. false = always Cam2, matching today's behavior regardless of the rig. Takes effect on the next raid.");
            // Bound with range 0..2, while most other multipliers here are limited to 0..1.
            cfg.GroundSmoothnessBase = settings.Bind(section, "GroundSmoothness", 1f, new ConfigDescription(
                "Multiplier on the smoothness/gloss properties of the map's floor/ground/asphalt materials while a weather rig is active (LightingLab's GroundSmoothnessMultiplier stacks on top of it). 1.0 = authored values (default: the host survey 2026-09-18 showed the value that looks right differs per spot, so the sky-reflection strength is scaled instead — see ReflectionIntensity). Indoor-classified materials use IndoorFloorSmoothness independently, including supported small floor details on Equator. Live.",
                new AcceptableValueRange<float>(0f, 2f)));
            cfg.ReflectionIntensity = settings.Bind(section, "ReflectionIntensity", defaults.ReflectionIntensity, new ConfigDescription(
                "Scale on the sky-cubemap reflection term of EFT's screen-space ambient pass while a weather rig is active (1.0 = vanilla, which forces full strength whenever SSR is on). Lower values dim the sky mirrored by smooth surfaces everywhere on the map, indoors and in puddles alike — and dims every shadowed surface with them (doc §16.2). Equator defaults to 0.85 with the accepted Filmic image tuning; other maps keep 1.0. Live.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Range 0.25..4; AmbientIntensityPrefix multiplies every SH coefficient by this value.
            cfg.AmbientIntensity = settings.Bind(section, "AmbientIntensity", defaults.AmbientIntensity, new ConfigDescription(
                "Equator defaults to 0.5 for more separation between direct light and shade. §18 — scale on the analytic diffuse SH ambient ToDController computes and pushes into AmbientLight.SetSH/AmbientHighlight.SetSH (the same rig-cloned curves Reserve itself uses) — the only indirect-light mechanism on this or any vanilla EFT map (no baked lightmaps/light probes on Reserve, Customs, or Arena's own Bay5 build; see §18). Independent of ReflectionIntensity above, which scales the sky-cubemap/SSR reflection term the Custom Ambient screen pass composites — though the §16.2 host A/B found that knob ALSO moves shadowed-surface brightness in practice, contradicting this pass's own decompile-only read that it should be diffuse-independent; see §18's own note on that open contradiction. Range 0.25..4 so it can brighten as well as dim. Live: applies on the next AmbientLight.SetSH call (every frame), reapplied immediately by the SettingChanged handler below.",
                new AcceptableValueRange<float>(0.25f, 4f)));
            cfg.UnityAmbientEntry = settings.Bind(section, "UnityAmbient", AmbientSource.Donor,
                "§12 goal 1 — Donor = write Reserve_Base_Scripts' own authored ambient (SkyColor=black, EquatorColor=GroundColor=(0.604,0.635,0.651), AmbientIntensity=0) into this map's LevelSettings before ApplySettings(), every sceneLoaded — fixes the outdoor white ground veil (2026-09-18 14:52 playtest, LightingLab candidate A=DonorBlack). Stub = leave AuthorScriptsScene.cs's freshly-authored stub (0.5 grey / intensity 1) untouched. No effect on a map with no active rig (Donor='Off' above). Applied on the NEXT raid, then kept live every camera pre-cull by LevelSettings.OnPreCullCallback (BSG code) once written — see docs/progress/donor-settings-camera-weather.md §12.");
            cfg.RainCoverEntry = settings.Bind(section, "RainCoverMethod", RainCoverMode.RoofDepthBlack,
                "§13 — RoofDepthBlack (default) draws every elevated static mesh (roofs/overhangs, found by the same once-per-raid geometry scan) in black onto DepthPhotograper's depth camera via Graphics.DrawMesh, the same mechanism a real donor's WeatherObstacle/DryPlane does — fixes the indoor wet-floor/sky-reflection veil (2026-09-18 14:52/20:20 playtests) the vanilla-faithful way. RoofDepth (§12, legacy) instead widens the depth camera's cullingMask to every layer the scan found — kept only for A/B comparison; the 2026-09-18 20:20 playtest found it ineffective (SetupDepthCamera forces RenderingPath.Forward, and this map's deferred-only shaders very plausibly draw nothing into a forward-path camera). Off = today's original behavior (class-default RainBounds, Terrain-only cullingMask, no obstacle draws — an empty depth map). Both RoofDepth/RoofDepthBlack still compute LevelSettings.RainBounds from this map's own static geometry once per raid. See RainCoverRepairs.cs. Applied fresh every raid, not live.");
            // Changes to these two entries are routed through EquatorProfiles.Subscribe to the
            // Reapply handlers, which act only when this map is the active one.
            EquatorProfiles.Subscribe(cfg.ReflectionIntensity, (sender, args) => ReapplyReflectionIntensity(map));
            EquatorProfiles.Subscribe(cfg.AmbientIntensity, (sender, args) => ReapplyAmbientIntensity(map));
            cfg.IndoorFloorSmoothness = settings.Bind(section, "IndoorFloorSmoothness", defaults.IndoorFloorSmoothness, new ConfigDescription(
                "§19 — multiplier on the smoothness/gloss-like properties of floor-like renderers the RoofDepthBlack depth photo shows as INDOOR (covered), applied on per-renderer material CLONES only — shared materials also used by an outdoor renderer (e.g. Bay5's yard floor, which shares one material with the hall) are never touched. 1.0 = off (authored values). Equator's small tile pieces inherit the indoor floor supporting them. The baseline is independent of GroundSmoothness/GroundSmoothnessMultiplier. Only while a rig is active and RainCoverMethod=RoofDepthBlack. Live.",
                new AcceptableValueRange<float>(0f, 1f)));
            cfg.IndoorCoverPercent = settings.Bind(section, "IndoorCoverPercent", defaults.IndoorCoverPercent, new ConfigDescription(
                "§19 — percentage of the 5x5 depth-photo samples over a candidate renderer's bounds footprint that must read 'covered' (roof 2.5-60 m above its floor level) to classify it INDOOR. Equator default 30 (its lounge sits under an open roof lattice, 32% covered). Live: a change restores the clones and classifies again.",
                new AcceptableValueRange<int>(10, 100)));
            cfg.FullyIndoorCover = settings.Bind(section, "FullyIndoorCover", false,
                "Treat the whole map as roofed for rain: one black quad over the entire RainBounds footprint in the depth photo (no falling rain and no wetness anywhere). Off by default: Equator's atrium roof is broken on purpose in Arena's data (glass panes inactive, 'broken glass' material, glass-shard debris under it), so rain falls through the lattice like Arena intends. true = dry mall (the puddle ripples stay, they follow the global rain value, not the depth photo). Live: the next camera change or F8 re-renders the photo.");
            cfg.CoverIncludesGlass = settings.Bind(section, "CoverIncludesGlass", true,
                "§20.2 — treat glass-shader renderers (glass roofs, skylights, windows: shader name with 'Glass', or 'Transparent' together with 'Reflective'/'Specular', never cutout/fence/billboard/sheet/decal/water shaders) as rain and indoor cover in the RoofDepthBlack depth photo instead of skipping them like fences and foliage cards. Live: re-renders the roof photo and re-classifies the indoor floors.");
            cfg.IndoorReflectionStrength = settings.Bind(section, "IndoorReflectionStrength", defaults.IndoorReflectionStrength, new ConfigDescription(
                "§20.2/§20.3 — multiplier on the reflection-strength properties of every INDOOR-classified renderer's p0/Reflective materials: _SpecColor and _Specularness (the G-buffer specular the deferred reflection pass mirrors the sky with — the lever, host A/B 2026-09-19) plus _ReflectColor, on the same material clones IndoorFloorSmoothness scales. 1.0 = authored values; lower dims the sky mirrored by polished indoor floors. Equator defaults to 0.95 to retain the accepted parquet sheen alongside the separate specular cap. Live.",
                new AcceptableValueRange<float>(0f, 1f)));
            cfg.IndoorSurfaceRepair = settings.Bind(section, "IndoorSurfaceRepair", defaults.IndoorSurfaceRepair,
                "Separate covered floor triangles in mixed building meshes before adjusting their materials. Leaves walls, decals and uncovered triangles on their existing materials. Bay5 defaults on. Requires the active weather rig and RoofDepthBlack. Live; toggling reclassifies and restores meshes.");
            cfg.IndoorSurfaceSmoothness = settings.Bind(section, "IndoorSurfaceSmoothness", 0.5f, new ConfigDescription(
                "Smoothness/gloss multiplier for the covered floor triangles selected by IndoorSurfaceRepair. Independent of reflection strength. 1 = authored sharpness, lower softens reflections. Live.",
                new AcceptableValueRange<float>(0f, 1f)));
            cfg.IndoorSurfaceReflectionStrength = settings.Bind(section, "IndoorSurfaceReflectionStrength", 0.2f, new ConfigDescription(
                "Linear reflection multiplier for the covered p0/Reflective floor triangles selected by IndoorSurfaceRepair. Scales specular color once and retains specular intensity; 0.2 = 20% of authored specular before ReflectiveSpecularCap. Also scales cubemap tint. Live.",
                new AcceptableValueRange<float>(0f, 1f)));
            cfg.ReflectiveSpecularCap = settings.Bind(section, "ReflectiveSpecularCap", defaults.ReflectiveSpecularCap, new ConfigDescription(
                "Ceiling on the strongest RGB channel of p0/Reflective specular color × specular strength. Covers this map's props, floors and mesh decals regardless of roof cover; only values above the ceiling are reduced. Preserves material hue, alpha and the existing indoor settings. 1 = disabled and restores the uncapped appearance; 0 = no specular. Equator defaults to 0.30; other maps to 1. Live, including when the weather donor is Off.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Hidden from config browsers through BrowsableAttribute.No; it only records which
            // re-seed steps have already run for this section.
            cfg.DefaultsRevision = settings.Bind(section, "DefaultsRevision", 0, new ConfigDescription(
                "Internal — which default set this section was last seeded with (§20 in docs/progress/donor-settings-camera-weather.md). Leave it alone; a lower value than the current build's re-runs the one-time default re-seed for values still on their old default.",
                null, BrowsableAttribute.No));

            // Re-seed step 1. Each step runs only while the stored revision is below its number
            // and moves a value only if it still equals an older default, so user edits survive.
            // The steps run in sequence in one call: a section at revision 0 passes through steps
            // 1 to 5 and ends at revision 5.
            if (isEquator && cfg.DefaultsRevision.Value < 1)
            {
                int moved = 0;
                // A user who set Donor to Off gets the default donor back once, because this step
                // cannot tell that choice from the old default.
                if (cfg.Donor.Value == OffDonor)
                {
                    cfg.Donor.Value = defaultDonor;
                    moved++;
                }
                if (Mathf.Approximately(cfg.ZeroLevelOverride.Value, 0f))
                {
                    cfg.ZeroLevelOverride.Value = defaultZeroLevel;
                    moved++;
                }
                // 0.029 is the value being moved off; any other stored value is kept as the user's
                // own.
                if (Mathf.Approximately(cfg.HeightFalloffOverride.Value, 0.029f))
                {
                    cfg.HeightFalloffOverride.Value = 0.025f;
                    moved++;
                }
                if (cfg.TextureBudgetTierEntry.Value == TextureBudgetTier.Stub)
                {
                    cfg.TextureBudgetTierEntry.Value = TextureBudgetTier.ReserveTier;
                    moved++;
                }
                // Any false value moves to true here, since false was the older default.
                if (!cfg.UseDonorCameraPrefab.Value)
                {
                    cfg.UseDonorCameraPrefab.Value = true;
                    moved++;
                }
                // A stored 1 becomes 0.5; any other value is kept.
                if (Mathf.Approximately(cfg.IndoorFloorSmoothness.Value, 1f))
                {
                    cfg.IndoorFloorSmoothness.Value = 0.5f;
                    moved++;
                }
                // Written even when nothing moved, so this step never runs again for this section.
                cfg.DefaultsRevision.Value = 1;
                Plugin.Log.LogDebug("[WeatherRig] " + map.Key + ": config re-seeded to defaults revision 1 "
                    + string.Format("({0} value(s) moved off their pre-§20 defaults; Donor='{1}')", moved, cfg.Donor.Value));
            }
            // Step 2: IndoorCoverPercent 50 becomes 30; any other value, 60 for example, stays.
            if (isEquator && cfg.DefaultsRevision.Value < 2)
            {
                int moved = 0;
                if (cfg.IndoorCoverPercent.Value == 50)
                {
                    cfg.IndoorCoverPercent.Value = 30;
                    moved++;
                }
                cfg.DefaultsRevision.Value = 2;
                Plugin.Log.LogDebug("[WeatherRig] " + map.Key + ": config re-seeded to defaults revision 2 "
                    + string.Format("({0} value(s) moved; IndoorCoverPercent={1})", moved, cfg.IndoorCoverPercent.Value));
            }
            // Step 3: turns FullyIndoorCover off if it is on, since on is treated as the older
            // default.
            if (isEquator && cfg.DefaultsRevision.Value < 3)
            {
                int moved = 0;
                if (cfg.FullyIndoorCover.Value)
                {
                    cfg.FullyIndoorCover.Value = false;
                    moved++;
                }
                cfg.DefaultsRevision.Value = 3;
                Plugin.Log.LogDebug("[WeatherRig] " + map.Key + ": config re-seeded to defaults revision 3 "
                    + string.Format("({0} value(s) moved; FullyIndoorCover={1})", moved, cfg.FullyIndoorCover.Value));
            }
            // Step 4, chained with step 5 in the same call: a stored AmbientIntensity of exactly 1
            // becomes 0.85 here and then 0.5 in step 5, while a value such as 0.7 is left by both.
            if (isEquator && cfg.DefaultsRevision.Value < 4)
            {
                bool ambientMoved = cfg.AmbientIntensity.Value == 1f;
                if (ambientMoved)
                    cfg.AmbientIntensity.Value = 0.85f;
                cfg.DefaultsRevision.Value = 4;
                Plugin.Log.LogDebug("[WeatherRig] " + map.Key + ": config re-seeded to defaults revision 4 "
                    + string.Format("(ambient moved={0}; AmbientIntensity={1:0.00})", ambientMoved, cfg.AmbientIntensity.Value));
            }
            // Step 5 compares floats with exact equality; a value that merely rounds to 0.85 in
            // the file is not moved.
            if (isEquator && cfg.DefaultsRevision.Value < 5)
            {
                int moved = 0;
                if (cfg.AmbientIntensity.Value == 0.85f)
                {
                    cfg.AmbientIntensity.Value = 0.5f;
                    moved++;
                }
                if (cfg.ReflectionIntensity.Value == 1f)
                {
                    cfg.ReflectionIntensity.Value = 0.85f;
                    moved++;
                }
                if (cfg.IndoorReflectionStrength.Value == 0.3f)
                {
                    cfg.IndoorReflectionStrength.Value = 0.95f;
                    moved++;
                }
                cfg.DefaultsRevision.Value = 5;
                Plugin.Log.LogDebug("[WeatherRig] " + map.Key + ": config re-seeded to defaults revision 5 "
                    + string.Format("({0} value(s) moved; ambient={1:0.00}, ", moved, cfg.AmbientIntensity.Value)
                    + string.Format("reflection={0:0.00}, indoorReflection={1:0.00})", cfg.ReflectionIntensity.Value, cfg.IndoorReflectionStrength.Value));
            }

            // Subscribed after the re-seed, so a Donor change made by step 1 does not call
            // OnDonorConfigChanged; Install's RecomputePendingDonors picks that value up instead.
            cfg.Donor.SettingChanged += (sender, args) => OnDonorConfigChanged();
            return cfg;
        }

        /// <summary>
        /// Only ReserveTier has its own vector. The two unmeasured tiers log a warning on every
        /// call and, like Stub and any unknown value, return StubTextureBudget.
        /// </summary>
        private static Vector4 TierToVector4(TextureBudgetTier tier)
        {
            switch (tier)
            {
                case TextureBudgetTier.ReserveTier:
                    return ReserveTextureBudget;
                case TextureBudgetTier.CustomsTier:
                case TextureBudgetTier.LaboratoryTier:
                    Plugin.Log.LogWarning(string.Format("[WeatherRig] TextureBudgetTier={0} has no measured ", tier)
                        + "value yet this pass — falling back to Stub. See docs/progress/donor-settings-camera-weather.md §Deferred.");
                    return StubTextureBudget;
                default:
                    return StubTextureBudget;
            }
        }

        /// <summary>
        /// No <c>LevelSettings</c>, no <c>LocationScene</c>, no culling or environment manager and
        /// no weather controller yet — a harvest attempt only runs while nothing of a raid is loaded.
        /// </summary>
        private static bool PreflightClear()
        {
            // All six conditions must hold; if any raid-side object exists, HarvestLoop skips the
            // donor for this pass and keeps it pending.
            return !Singleton<LevelSettings>.Instantiated
                && LocationScene.LoadedScenes.Count == 0
                && CullingManager.Instance == null
                && !Singleton<ObservedCullingManager>.Instantiated
                && EnvironmentManagerBase.Instance == null
                && EFT.Weather.WeatherController.Instance == null;
        }

        /// <summary>
        /// Adds each configured donor that is neither harvested nor given up. It only adds: a donor
        /// no map names any more stays pending until it is harvested or fails out.
        /// </summary>
        private static void RecomputePendingDonors()
        {
            foreach (RigConfigBundle cfg in _configs.Values)
            {
                string donor = cfg.Donor.Value;
                if (donor != OffDonor && !_harvested.ContainsKey(donor) && !_permanentlyFailed.Contains(donor))
                    _pendingDonors.Add(donor);
            }
        }

        /// <summary>
        /// Donor SettingChanged handler. Starts a new loop only when the pending set grew and no
        /// loop is running; a running loop copies the set on every pass and picks new donors up by
        /// itself.
        /// </summary>
        private static void OnDonorConfigChanged()
        {
            int pendingBefore = _pendingDonors.Count;
            RecomputePendingDonors();
            if (_pendingDonors.Count > pendingBefore && !_loopRunning)
                _host.AddComponent<Runner>().StartCoroutine(HarvestLoop());
        }

        /// <summary>
        /// Polls every PollIntervalSeconds and harvests each pending donor while PreflightClear
        /// holds. HarvestOne removes donors on success or final failure, so the loop ends once
        /// nothing is left; a donor that fails every time ends it after five attempts made with
        /// preflight clear.
        /// </summary>
        private static IEnumerator HarvestLoop()
        {
            _loopRunning = true;
            try
            {
                while (_pendingDonors.Count > 0)
                {
                    yield return new WaitForSeconds(PollIntervalSeconds);
                    // Copy, because HarvestOne edits _pendingDonors while this foreach is running.
                    var donors = new List<string>(_pendingDonors);
                    foreach (string donor in donors)
                    {
                        // Checked per donor because the previous donor's harvest in the same pass
                        // spans frames, during which a raid may have started loading.
                        if (PreflightClear())
                            yield return HarvestOne(donor);
                    }
                }
                Plugin.Log.LogDebug("[WeatherRig] harvest loop finished — "
                    + string.Format("{0} donor(s) ready, {1} permanently failed this session.", _harvested.Count, _permanentlyFailed.Count));
            }
            finally
            {
                // Reset whenever the loop body exits, including by exception, so
                // OnDonorConfigChanged can start a new loop later.
                _loopRunning = false;
            }
        }

        /// <summary>
        /// One harvest attempt: clear stale copies, load the donor additively, find its weather
        /// root, capture the donor camera assets, clone and validate, unload the donor, restore
        /// render state and compare the raid-side singletons with their earlier state. Each stage
        /// has its own try because C# forbids yield return inside a try that has a catch. A stage
        /// failure calls Fail and ends the attempt, leaving the donor pending for the next poll
        /// until Fail gives up.
        /// </summary>
        private static IEnumerator HarvestOne(string donorName)
        {
            Scene donorScene = default(Scene);
            GameObject weatherRoot = null;
            GameObject clone = null;
            Camera donorCameraPrefab = null;
            PrismPreset donorPrismPreset = null;
            PostProcessProfile donorPostProcessProfile = null;
            // Before-values for the comparison made once the donor has unloaded.
            bool lsBefore = Singleton<LevelSettings>.Instantiated;
            int locBefore = LocationScene.LoadedScenes.Count;
            bool envBefore = EnvironmentManagerBase.Instance != null;
            // Captured before any donor scene is touched, so the restore later brings back the
            // pre-harvest state.
            RenderSettingsSnapshot renderSettingsBefore = RenderSettingsSnapshot.Capture();

            // Unloads any copy of the donor still loaded, such as one left by an abort path that
            // did not wait for its unload, so the lookup after loading sees only the fresh copy.
            // An unload that throws is logged and skipped.
            foreach (Scene leftover in LoadedScenesNamed(donorName))
            {
                AsyncOperation unload = null;
                try
                {
                    unload = SceneManager.UnloadSceneAsync(leftover);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[WeatherRig] could not unload leftover '" + donorName + "': "
                        + ex.GetType().Name + ": " + ex.Message);
                }
                if (unload != null)
                    yield return unload;
            }

            AsyncOperation load = null;
            try
            {
                // Additive, so scenes already loaded stay. A name Unity cannot load either throws
                // or returns null, and both end in Fail.
                load = SceneManager.LoadSceneAsync(donorName, new LoadSceneParameters(LoadSceneMode.Additive));
                if (load == null)
                    throw new InvalidOperationException("LoadSceneAsync returned null");
            }
            catch (Exception ex)
            {
                Fail(donorName, "load failed: " + ex.GetType().Name + ": " + ex.Message
                    + " (donor scene name not in this client's BuildSettings? typo in the Donor config?)");
                yield break;
            }
            // Waits until Unity finishes loading and activating the scene, which runs the donor's
            // Awake code, so donor singletons such as LevelSettings may exist from here on.
            yield return load;

            try
            {
                List<Scene> loaded = LoadedScenesNamed(donorName);
                // Takes the last matching scene, the most recently added to SceneManager's list.
                donorScene = loaded.Count > 0 ? loaded[loaded.Count - 1] : default(Scene);
                if (!donorScene.IsValid() || !donorScene.isLoaded)
                    throw new InvalidOperationException("scene not loaded after LoadSceneAsync completed");
            }
            catch (Exception ex)
            {
                Fail(donorName, "load failed: " + ex.GetType().Name + ": " + ex.Message);
                yield break;
            }

            try
            {
                // The first root named Weather or Weather_Simple wins; a scene holding both uses
                // whichever comes first in root order.
                foreach (GameObject root in donorScene.GetRootGameObjects())
                {
                    if (root.name == "Weather" || root.name == "Weather_Simple")
                    {
                        weatherRoot = root;
                        break;
                    }
                }
                if (weatherRoot == null)
                    throw new InvalidOperationException("no 'Weather' or 'Weather_Simple' root GameObject found");
            }
            catch (Exception ex)
            {
                Fail(donorName, "rig-root lookup failed: " + ex.GetType().Name + ": " + ex.Message);
                SafeUnload(donorScene);
                // Restores render state after starting the unload without waiting for it, so the
                // donor's teardown can still run afterwards.
                renderSettingsBefore.Restore();
                yield break;
            }

            try
            {
                // PreflightClear required no LevelSettings before loading, so an instance now is
                // taken to be the donor's; only its prefab references are kept. A failure here
                // only logs and the harvest continues.
                LevelSettings donorSettings = Singleton<LevelSettings>.Instantiated ? Singleton<LevelSettings>.Instance : null;
                if (donorSettings != null)
                {
                    donorCameraPrefab = donorSettings.CameraPrefab;
                    donorPrismPreset = donorSettings.PrismPresetPrefab;
                    donorPostProcessProfile = donorSettings.PostProcessProfilePrefab;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[WeatherRig] '" + donorName + "': donor camera/preset capture failed (non-fatal, rig harvest continues without it): "
                    + ex.GetType().Name + ": " + ex.Message);
            }

            int keptBefore = 0;
            TOD_Sky cloneSky = null;
            EFT.Weather.TODSkySimple cloneSimple = null;
            try
            {
                // Deactivating the source first makes Instantiate produce an inactive clone, so
                // none of the clone's Awake or OnEnable code runs until OnSceneLoaded activates
                // it.
                weatherRoot.SetActive(false);
                clone = UnityEngine.Object.Instantiate(weatherRoot);
                clone.name = "WeatherRig_" + donorName;
                // MonoBehaviours on the clone, inactive ones included; stored as KeptComponents
                // and logged.
                keptBefore = clone.GetComponentsInChildren<MonoBehaviour>(true).Length;
                cloneSky = clone.GetComponentInChildren<TOD_Sky>(true);
                // TODSkySimple is looked for only when no TOD_Sky exists, and the sky found here
                // decides the RigKind.
                cloneSimple = cloneSky == null ? clone.GetComponentInChildren<EFT.Weather.TODSkySimple>(true) : null;
                if (cloneSky != null)
                    TODSkyProvider.RegisterInstance(cloneSky);
                else if (cloneSimple != null)
                    TODSkyProvider.RegisterInstance(cloneSimple);
                else
                    throw new InvalidOperationException("clone has neither TOD_Sky nor TODSkySimple");
                // DontDestroyOnLoad only applies to root objects, so it runs before the clone is
                // parented under the host, which is itself kept across loads.
                UnityEngine.Object.DontDestroyOnLoad(clone);
                clone.transform.SetParent(_host.transform, false);
                // Only Full rigs are validated; a Simplified rig has no WeatherController to
                // check.
                if (cloneSky != null)
                {
                    var controller = clone.GetComponentInChildren<EFT.Weather.WeatherController>(true);
                    if (controller == null)
                        throw new InvalidOperationException("no WeatherController on the clone");
                    if (controller.WindController == null || controller.RainController == null || controller.CloudController == null)
                        throw new InvalidOperationException("WeatherController's Wind/Rain/CloudController is null post-clone — cross-root reference did not survive Instantiate");
                    if (controller.TimeOfDayController.AmbientLightScript == null)
                        throw new InvalidOperationException("ToDController.AmbientLightScript is null post-clone — would NRE every LateUpdate once active (unguarded call site)");
                }
                // Stays inactive; OnSceneLoaded is the only place that switches it on.
                clone.SetActive(false);
            }
            catch (Exception ex)
            {
                Fail(donorName, "clone/validate failed: " + ex.GetType().Name + ": " + ex.Message);
                if (clone != null)
                    UnityEngine.Object.Destroy(clone);
                SafeUnload(donorScene);
                renderSettingsBefore.Restore();
                yield break;
            }

            AsyncOperation donorUnload = null;
            try
            {
                // The clone survives this unload because it already sits under the host outside
                // the donor scene.
                donorUnload = SceneManager.UnloadSceneAsync(donorScene);
            }
            catch (Exception ex)
            {
                Fail(donorName, "UnloadSceneAsync threw synchronously: " + ex.GetType().Name + ": " + ex.Message);
                UnityEngine.Object.Destroy(clone);
                yield break;
            }
            if (donorUnload != null)
                yield return donorUnload;

            // Restored only after the unload completes, so anything the donor's teardown wrote is
            // overwritten as well.
            renderSettingsBefore.Restore();
            // Compares presence, not identity: LevelSettings and EnvironmentManager
            // present-or-absent, and the LocationScene count, must match the values from before
            // loading.
            bool lsUnchanged = Singleton<LevelSettings>.Instantiated == lsBefore;
            bool locUnchanged = LocationScene.LoadedScenes.Count == locBefore;
            bool envUnchanged = (EnvironmentManagerBase.Instance != null) == envBefore;
            try
            {
                // Rebuilds the physics broadphase regions over a cube of side 2000 centred on the
                // origin with one subdivision; a throw is logged and the harvest goes on.
                Physics.RebuildBroadphaseRegions(new Bounds(Vector3.zero, Vector3.one * 2000f), 1);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[WeatherRig] physics-broadphase revert failed (non-fatal): "
                    + ex.GetType().Name + ": " + ex.Message);
            }

            // Any mismatch discards the clone and counts as a failed attempt, even though loading
            // and cloning succeeded.
            if (!lsUnchanged || !locUnchanged || !envUnchanged)
            {
                UnityEngine.Object.Destroy(clone);
                Fail(donorName, "post-unload identity check failed: "
                    + string.Format("LevelSettings-unchanged={0} LocationScene-unchanged={1} ", lsUnchanged, locUnchanged)
                    + string.Format("EnvironmentManager-unchanged={0} — the donor scene's own singletons/", envUnchanged)
                    + "registries did not fully release after UnloadSceneAsync completed");
                yield break;
            }

            // Looked up again on the clone; only Full rigs get a controller.
            EFT.Weather.WeatherController rigController = cloneSky != null
                ? clone.GetComponentInChildren<EFT.Weather.WeatherController>(true) : null;
            var rig = new HarvestedRig
            {
                Root = clone,
                Kind = cloneSky != null ? RigKind.Full : RigKind.Simplified,
                Controller = rigController,
                Sky = cloneSky,
                CameraPrefab = donorCameraPrefab,
                PrismPreset = donorPrismPreset,
                PostProcessProfile = donorPostProcessProfile,
                SimpleSky = cloneSimple,
                OriginalPuddleWaterLevelY = rigController != null && rigController.RainController != null
                    ? rigController.RainController.PuddleWaterLevel.y : 0.95f,
                LoadOk = true,
                CloneOk = true,
                UnloadOk = true,
                ValidationOk = true,
                KeptComponents = keptBefore,
                LevelSettingsUnchanged = lsUnchanged,
                LocationSceneUnchanged = locUnchanged,
                EnvironmentManagerUnchanged = envUnchanged,
            };
            // Recorded, removed from pending and its failure count reset; every map naming this
            // donor now uses this one rig.
            _harvested[donorName] = rig;
            _pendingDonors.Remove(donorName);
            _failedAttempts.Remove(donorName);
            // Also called at activation; adding it here covers the case where a CameraManager
            // already exists.
            EnsureOnRenderObjectManager();
            Plugin.Log.LogDebug(string.Format("[WeatherRig] harvested '{0}' ({1}) — ", donorName, rig.Kind)
                + string.Format("{0} MonoBehaviour(s) on the clone; post-unload identity unchanged: ", keptBefore)
                + string.Format("LevelSettings={0} LocationScene={1} EnvironmentManager={2}; ", lsUnchanged, locUnchanged, envUnchanged)
                + string.Format("donor camera captured={0} ", donorCameraPrefab != null)
                + "(name='" + (donorCameraPrefab != null ? donorCameraPrefab.name : "n/a") + "') "
                + string.Format("prism={0} postfx={1} ", donorPrismPreset != null, donorPostProcessProfile != null)
                + "(donor-settings-camera-weather §B.1)");
        }

        /// <summary>
        /// Counts one failed attempt and logs it as n/5. Failures 1 to 4 keep the donor pending for
        /// the next poll; the fifth removes it from _pendingDonors and adds it to
        /// _permanentlyFailed, after which RecomputePendingDonors and later Donor edits cannot
        /// queue it again.
        /// </summary>
        private static void Fail(string donorName, string reason)
        {
            int previous;
            int attempts = _failedAttempts.TryGetValue(donorName, out previous) ? previous + 1 : 1;
            _failedAttempts[donorName] = attempts;
            Plugin.Log.LogError(string.Format("[WeatherRig] '{0}' harvest attempt {1}/{2} ", donorName, attempts, MaxHarvestAttempts)
                + "failed: " + reason);
            if (attempts >= MaxHarvestAttempts)
            {
                _pendingDonors.Remove(donorName);
                _permanentlyFailed.Add(donorName);
                Plugin.Log.LogError(string.Format("[WeatherRig] giving up on '{0}' after {1} failed ", donorName, attempts)
                    + "attempts this session — every map configured with this Donor falls back to the existing ArenaLightingRepairs workaround for the rest of this session.");
            }
        }

        /// <summary>
        /// Every loaded scene with exactly this name, in SceneManager order; scenes that are not
        /// yet loaded are skipped.
        /// </summary>
        private static List<Scene> LoadedScenesNamed(string sceneName)
        {
            var scenes = new List<Scene>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.isLoaded && scene.name == sceneName)
                    scenes.Add(scene);
            }
            return scenes;
        }

        /// <summary>
        /// Starts an unload without waiting for it and only logs if Unity throws; used where the
        /// attempt is ending anyway.
        /// </summary>
        private static void SafeUnload(Scene scene)
        {
            try
            {
                if (scene.IsValid() && scene.isLoaded)
                    SceneManager.UnloadSceneAsync(scene);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[WeatherRig] cleanup unload also failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one OnRenderObjectManager to the host only when none exists anywhere and a
        /// CameraManager is present; otherwise it does nothing and a later call may add it.
        /// </summary>
        private static void EnsureOnRenderObjectManager()
        {
            if (UnityEngine.Object.FindObjectOfType<OnRenderObjectManager>() != null) return;
            if (!CameraManager.Exist) return;
            _host.AddComponent<OnRenderObjectManager>();
            Plugin.Log.LogDebug("[WeatherRig] added OnRenderObjectManager (lives outside any donor's Weather subtree — _TechnicalManagers root).");
        }

        /// <summary>
        /// Activates the configured donor's rig when a map's scripts scene loads. Only the exact
        /// scripts scene name passes, and _activeMap is cleared first so a skipped or failed
        /// activation leaves no stale map. Off donors and donors not yet harvested return without
        /// touching any rig.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
            if (map == null || scene.name != map.ScriptsSceneName) return;
            _activeMap = null;
            RigConfigBundle cfg = _configs[map.Key];
            string donor = cfg.Donor.Value;
            if (donor == OffDonor) return;
            HarvestedRig rig;
            if (!_harvested.TryGetValue(donor, out rig))
            {
                Plugin.Log.LogWarning("[WeatherRig] " + map.Key + ": Donor='" + donor
                    + "' configured but not harvested in time for this raid (still pending, or permanently failed this session) — falling back to the ArenaLightingRepairs workaround for this raid.");
                return;
            }
            try
            {
                // Read before activation because EverActivated is set only after the later steps
                // succeed; a rig whose first activation failed is verified again next time.
                bool firstActivation = !rig.EverActivated;
                // Exceptions from the clone's Awake during this call are logged by Unity rather
                // than thrown here, so VerifyFirstActivation inspects the results instead.
                rig.Root.SetActive(true);
                if (firstActivation)
                    VerifyFirstActivation(rig);
                // Runs on every activation, since the previous unload released the singletons and
                // cleared WeatherController.Instance.
                ReestablishSingletons(rig);
                rig.EverActivated = true;
                // Global shader keyword enabled only for Full rigs; OnSceneUnloaded disables it
                // again.
                if (rig.Kind == RigKind.Full)
                    Shader.EnableKeyword("_WEATHER_DEFINED");
                // Set before the override steps, so accessors that consult _activeMap already see
                // this map while those steps run.
                _activeMap = map;
                _activeRig = rig;
                EnsureOnRenderObjectManager();
                Plugin.Log.LogDebug("[WeatherRig] " + map.Key + ": activated '" + donor + "' "
                    + string.Format("({0}) for this raid. SkyboxMode={1}.", rig.Kind, cfg.SkyboxModeEntry.Value));
                // Applied on every activation because the clone keeps its child objects' active
                // states between raids.
                ApplySkyboxMode(rig, cfg.SkyboxModeEntry.Value);
                ApplyDonorLevelSettingsOverrides(map, cfg);
                // The rain-bounds entries are passed as ConfigEntry objects, not values, so
                // RainCoverRepairs reads them itself.
                RainCoverRepairs.ApplyForCurrentMap(map, cfg.RainCoverEntry.Value, cfg.RainBoundsCenter, cfg.RainBoundsSize);
                ApplyDonorCameraPrefab(map, cfg, rig);
                // Only Full rigs have a Controller to pass.
                if (rig.Kind == RigKind.Full)
                    RainWetnessRepairs.ApplyPuddleClamp(map, rig.Controller, rig.OriginalPuddleWaterLevelY);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[WeatherRig] " + map.Key + ": activation failed — " + ex.GetType().Name + ": " + ex.Message
                    + ". Falling back to the ArenaLightingRepairs workaround for this raid.");
                // Rolls back what activation may have done: camera subscriptions, the clone's
                // active state and any donor camera prefabs placed in LevelSettings, then clears
                // the pairing.
                rig.CameraSubscriptions.Unbind();
                try
                {
                    // Each rollback step has its own empty catch so one failing step does not stop
                    // the next.
                    rig.Root.SetActive(false);
                }
                catch
                {
                }
                try
                {
                    if (Singleton<LevelSettings>.Instantiated)
                    {
                        LevelSettings settings = Singleton<LevelSettings>.Instance;
                        settings.CameraPrefab = null;
                        settings.PrismPresetPrefab = null;
                        settings.PostProcessProfilePrefab = null;
                    }
                }
                catch
                {
                }
                _activeMap = null;
                _activeRig = null;
            }
        }

        /// <summary>
        /// Writes this map's tuning values into the raid's LevelSettings, reapplies them and
        /// refreshes environment lighting while keeping four shader globals as they were. With
        /// UnityAmbient=Donor, for example, SkyColor becomes black, EquatorColor and GroundColor
        /// the donor grey and AmbientIntensity 0. The before-values are read only for the debug
        /// log.
        /// </summary>
        private static void ApplyDonorLevelSettingsOverrides(ArenaMapDescriptor map, RigConfigBundle cfg)
        {
            LevelSettings settings = Singleton<LevelSettings>.Instantiated ? Singleton<LevelSettings>.Instance : null;
            if (settings == null)
            {
                Plugin.Log.LogWarning("[WeatherRig] " + map.Key
                    + ": LevelSettings singleton not found at donor-override apply time — skipped (should not happen; AuthorScriptsScene.cs authors one in every owned scene).");
                return;
            }
            float zeroLevelBefore = settings.ZeroLevel;
            float heightFalloffBefore = settings.HeightFalloff;
            Vector4 textureBudgetBefore = settings.MaxMapTextureMemory;
            float northBefore = settings._northDirection;
            Color skyBefore = settings.SkyColor;
            Color equatorBefore = settings.EquatorColor;
            Color groundBefore = settings.GroundColor;
            float ambientBefore = settings.AmbientIntensity;

            settings.ZeroLevel = cfg.ZeroLevelOverride.Value;
            settings.HeightFalloff = cfg.HeightFalloffOverride.Value;
            settings.MaxMapTextureMemory = TierToVector4(cfg.TextureBudgetTierEntry.Value);
            // Rebuilt from the two entries on every activation; RainCoverRepairs runs afterwards
            // and receives the same entries.
            settings.RainBounds = new Bounds(cfg.RainBoundsCenter.Value, cfg.RainBoundsSize.Value);
            settings._northDirection = cfg.NorthDirectionOverride.Value;
            // Stub leaves the four ambient fields exactly as the scene authored them.
            if (cfg.UnityAmbientEntry.Value == AmbientSource.Donor)
            {
                Color sky, equatorGround;
                float intensity;
                GetDonorAmbient(out sky, out equatorGround, out intensity);
                settings.SkyColor = sky;
                settings.EquatorColor = equatorGround;
                settings.GroundColor = equatorGround;
                settings.AmbientIntensity = intensity;
            }

            // ApplySettings rewrites these globals; keep the values already in effect.
            float ssrFactor = Shader.GetGlobalFloat(_ssrFactorId);
            float waterLevel = Shader.GetGlobalFloat(_waterLevelId);
            float directionLightShadow = Shader.GetGlobalFloat(_directionLightShadowId);
            Color minAmbientColor = Shader.GetGlobalColor(_minAmbientColorId);
            settings.ApplySettings();
            // Writes the four saved globals back at once, so after ApplySettings only its other
            // effects remain.
            Shader.SetGlobalFloat(_ssrFactorId, ssrFactor);
            Shader.SetGlobalFloat(_waterLevelId, waterLevel);
            Shader.SetGlobalFloat(_directionLightShadowId, directionLightShadow);
            Shader.SetGlobalColor(_minAmbientColorId, minAmbientColor);
            // Asks Unity to recompute environment lighting from the RenderSettings that
            // ApplySettings just changed.
            DynamicGI.UpdateEnvironment();

            Plugin.Log.LogDebug("[LevelSettingsOverride] map=" + map.Key + " "
                + string.Format("ZeroLevel={0:0.00} (was {1:0.00}) ", settings.ZeroLevel, zeroLevelBefore)
                + string.Format("HeightFalloff={0:0.000} (was {1:0.000}) ", settings.HeightFalloff, heightFalloffBefore)
                + string.Format("TextureBudget={0} (was {1}, now {2}) ", cfg.TextureBudgetTierEntry.Value, textureBudgetBefore, settings.MaxMapTextureMemory)
                + string.Format("RainBounds=center({0}) size({1}) ", settings.RainBounds.center, settings.RainBounds.size)
                + "NorthDirection=" + (Mathf.Approximately(settings._northDirection, northBefore) ? "unchanged" : settings._northDirection.ToString("0.0")) + " "
                + string.Format("UnityAmbient={0} ", cfg.UnityAmbientEntry.Value)
                + string.Format("SkyColor={0} (was {1}) EquatorColor={2} (was {3}) ", settings.SkyColor, skyBefore, settings.EquatorColor, equatorBefore)
                + string.Format("GroundColor={0} (was {1}) ", settings.GroundColor, groundBefore)
                + string.Format("AmbientIntensity={0:0.00} (was {1:0.00})", settings.AmbientIntensity, ambientBefore));
        }

        /// <summary>
        /// Assigns the donor's camera, Prism preset and post-process profile to LevelSettings only
        /// when the option is on and the harvest captured a camera; preset and profile are assigned
        /// even when null. Otherwise LevelSettings keeps its own prefabs.
        /// </summary>
        private static void ApplyDonorCameraPrefab(ArenaMapDescriptor map, RigConfigBundle cfg, HarvestedRig rig)
        {
            if (!cfg.UseDonorCameraPrefab.Value) return;
            if (rig.CameraPrefab == null)
            {
                Plugin.Log.LogDebug("[CameraPrefabTakeover] " + map.Key
                    + ": UseDonorCameraPrefab=true but the harvested rig has no donor CameraPrefab (donor's own LevelSettings.CameraPrefab was null) — falling back to Cam2 for this raid.");
                return;
            }
            LevelSettings settings = Singleton<LevelSettings>.Instantiated ? Singleton<LevelSettings>.Instance : null;
            if (settings == null) return;
            settings.CameraPrefab = rig.CameraPrefab;
            settings.PrismPresetPrefab = rig.PrismPreset;
            settings.PostProcessProfilePrefab = rig.PostProcessProfile;
            Plugin.Log.LogDebug("[CameraPrefabTakeover] assigned donor camera for map=" + map.Key + " "
                + string.Format("camera='{0}' prism={1} postfx={2}", rig.CameraPrefab.name, rig.PrismPreset != null, rig.PostProcessProfile != null));
        }

        /// <summary>
        /// Checks that the first activation's Awake calls registered this rig: Full rigs need
        /// WeatherController.Instance to be this controller and TOD_Sky.Initialized to be true,
        /// Simplified rigs need the TODSkySimple singleton to be this sky. Any miss throws into
        /// OnSceneLoaded's rollback.
        /// </summary>
        private static void VerifyFirstActivation(HarvestedRig rig)
        {
            if (rig.Kind == RigKind.Full)
            {
                if (EFT.Weather.WeatherController.Instance != rig.Controller)
                    throw new InvalidOperationException("post-activation check failed: WeatherController.Instance is not this rig's own controller after SetActive(true) — WeatherController.Awake() likely threw (Unity swallows the exception itself; nothing else sets this field)");
                if (!rig.Sky.Initialized)
                    throw new InvalidOperationException("post-activation check failed: TOD_Sky.Initialized is still false after SetActive(true) — TOD_Sky.Awake()/Initialize() likely threw before reaching the line that sets it");
            }
            else if (!Singleton<EFT.Weather.TODSkySimple>.Instantiated
                || Singleton<EFT.Weather.TODSkySimple>.Instance != rig.SimpleSky)
            {
                throw new InvalidOperationException("post-activation check failed: Singleton<TODSkySimple>.Instance is not this rig's own sky after SetActive(true) — TODSkySimple.Awake() likely threw");
            }
        }

        /// <summary>
        /// Points the shared lookups at this rig on every activation: the sky singleton,
        /// TODSkyProvider, WeatherController.Instance for Full rigs, and the camera-change hooks.
        /// </summary>
        private static void ReestablishSingletons(HarvestedRig rig)
        {
            if (rig.Kind == RigKind.Full)
            {
                // Dome placement is forced to the origin at scale 1000 on each activation rather
                // than kept from the donor's transform.
                Transform dome = rig.Sky != null && rig.Sky.Components != null ? rig.Sky.Components.DomeTransform : null;
                if (dome != null)
                {
                    dome.position = Vector3.zero;
                    dome.localScale = Vector3.one * 1000f;
                }
                Singleton<TOD_Sky>.Create(rig.Sky);
                TODSkyProvider.RegisterInstance(rig.Sky);
                EFT.Weather.WeatherController.Instance = rig.Controller;
                if (CameraManager.Exist)
                {
                    RainController rain = rig.Controller.RainController;
                    // Rain's CameraChanged handler is passed only when a RainController exists,
                    // and nothing is bound when no CameraManager exists at activation time.
                    rig.CameraSubscriptions.Bind(CameraManager.Instance, rig.Controller.OnCameraChanged,
                        rain != null ? new Action(rain.CameraChanged) : null);
                }
            }
            else
            {
                Singleton<EFT.Weather.TODSkySimple>.Create(rig.SimpleSky);
                TODSkyProvider.RegisterInstance(rig.SimpleSky);
                if (CameraManager.Exist)
                {
                    // Removing before adding keeps a single subscription even though this runs
                    // every raid; removing a handler that is not subscribed does nothing for a C#
                    // event.
                    CameraManager.Instance.OnCameraChanged -= rig.SimpleSky.OnCameraCreated;
                    CameraManager.Instance.OnCameraChanged += rig.SimpleSky.OnCameraCreated;
                }
            }
        }

        /// <summary>
        /// Tears the pairing down when a map's scripts scene unloads. Each release is guarded by a
        /// check that the singleton still points at this rig, so something registered since is left
        /// alone. The pairing is cleared for any scene that resolves to a map, even when no rig was
        /// active.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
            if (map == null) return;
            if (ReferenceEquals(_activeMap, map) && _activeRig != null)
            {
                HarvestedRig rig = _activeRig;
                try
                {
                    if (rig.Kind == RigKind.Full)
                    {
                        Shader.DisableKeyword("_WEATHER_DEFINED");
                        rig.CameraSubscriptions.Unbind();
                        if (Singleton<TOD_Sky>.Instantiated && Singleton<TOD_Sky>.Instance == rig.Sky)
                            Singleton<TOD_Sky>.Release(rig.Sky);
                        if (EFT.Weather.WeatherController.Instance == rig.Controller)
                            EFT.Weather.WeatherController.Instance = null;
                    }
                    else
                    {
                        if (CameraManager.Exist)
                            CameraManager.Instance.OnCameraChanged -= rig.SimpleSky.OnCameraCreated;
                        if (Singleton<EFT.Weather.TODSkySimple>.Instantiated
                            && Singleton<EFT.Weather.TODSkySimple>.Instance == rig.SimpleSky)
                            Singleton<EFT.Weather.TODSkySimple>.Release(rig.SimpleSky);
                    }
                    // Deactivated last; the clone stays under the host for the next raid.
                    rig.Root.SetActive(false);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[WeatherRig] " + map.Key + ": deactivation threw (non-fatal, raid already ending): "
                        + ex.GetType().Name + ": " + ex.Message);
                }
            }
            _activeMap = null;
            _activeRig = null;
        }

        /// <summary>
        /// Needs both a pairing and ArenaMapRaid.CurrentMap to be that same descriptor object.
        /// </summary>
        internal static bool IsActiveForCurrentMap()
        {
            return _activeMap != null && ReferenceEquals(_activeMap, ArenaMapRaid.CurrentMap);
        }

        /// <summary>
        /// Null unless a Full rig is active for the current map; the lookup itself is
        /// DonorCameraSubscriptions.Photo with the rig's controller.
        /// </summary>
        internal static DepthPhotograper DepthPhotographerForCurrentMap()
        {
            if (!IsActiveForCurrentMap() || _activeRig?.Kind != RigKind.Full) return null;
            return DonorCameraSubscriptions.Photo(_activeRig.Controller);
        }

        /// <summary>
        /// Re-runs the rig's camera bindings against the current CameraManager. Returns false
        /// without acting when no Full rig is active or no CameraManager exists, and passes through
        /// a false from Refresh.
        /// </summary>
        internal static bool RefreshCurrentCameraForCover()
        {
            if (!IsActiveForCurrentMap() || _activeRig == null || _activeRig.Kind != RigKind.Full || !CameraManager.Exist)
                return false;
            if (!_activeRig.CameraSubscriptions.Refresh(CameraManager.Instance, _activeRig.Controller))
                return false;
            Plugin.Log.LogDebug("[WeatherRig] " + _activeMap.Key
                + ": refreshed weather/rain on current raid camera using donor-owned DepthPhotograper.");
            return true;
        }

        /// <summary>
        /// Like RainCoverForCurrentMap, SkyboxModeForCurrentMap and
        /// UseDonorCameraPrefabForCurrentMap, this needs only _activeMap, not the CurrentMap match
        /// the other accessors require.
        /// </summary>
        internal static bool KeepFillLightForCurrentMap()
        {
            RigConfigBundle cfg;
            return _activeMap != null && _configs.TryGetValue(_activeMap.Key, out cfg) && EquatorProfiles.Value(cfg.KeepFillLight);
        }

        /// <summary>
        /// Accessors of this shape return a neutral value, 1 for multipliers, when no rig is active
        /// for the current map, so callers can apply them unconditionally.
        /// </summary>
        internal static float GroundSmoothnessBaseForCurrentMap()
        {
            RigConfigBundle cfg;
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 1f;
            return EquatorProfiles.Value(cfg.GroundSmoothnessBase);
        }

        /// <summary>
        /// Entry accessors look up by map key whatever the rig state and return null for an unbound
        /// key.
        /// </summary>
        internal static ConfigEntry<float> GroundSmoothnessBaseEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.GroundSmoothnessBase);
        }

        internal static float ReflectionIntensityForCurrentMap()
        {
            RigConfigBundle cfg;
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 1f;
            return EquatorProfiles.Value(cfg.ReflectionIntensity);
        }

        internal static ConfigEntry<float> ReflectionIntensityEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.ReflectionIntensity);
        }

        internal static float IndoorFloorSmoothnessForCurrentMap()
        {
            RigConfigBundle cfg;
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 1f;
            return EquatorProfiles.Value(cfg.IndoorFloorSmoothness);
        }

        internal static ConfigEntry<float> IndoorFloorSmoothnessEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.IndoorFloorSmoothness);
        }

        internal static ConfigEntry<float> ReflectiveSpecularCapEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.ReflectiveSpecularCap);
        }

        internal static int IndoorCoverPercentForCurrentMap()
        {
            RigConfigBundle cfg;
            // The inactive fallback is 50, not the map's configured default.
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 50;
            return cfg.IndoorCoverPercent.Value;
        }

        internal static ConfigEntry<int> IndoorCoverPercentEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return cfg.IndoorCoverPercent;
        }

        internal static bool FullyIndoorCoverForCurrentMap()
        {
            RigConfigBundle cfg;
            // The null check guards the case where the bundle's entry was never bound.
            return IsActiveForCurrentMap() && _configs.TryGetValue(_activeMap.Key, out cfg)
                && cfg.FullyIndoorCover != null && cfg.FullyIndoorCover.Value;
        }

        internal static bool CoverIncludesGlassForCurrentMap()
        {
            RigConfigBundle cfg;
            // The inactive fallback true matches the entry's bound default.
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return true;
            return cfg.CoverIncludesGlass.Value;
        }

        internal static ConfigEntry<bool> CoverIncludesGlassEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return cfg.CoverIncludesGlass;
        }

        internal static float IndoorReflectionStrengthForCurrentMap()
        {
            RigConfigBundle cfg;
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 1f;
            return EquatorProfiles.Value(cfg.IndoorReflectionStrength);
        }

        internal static ConfigEntry<float> IndoorReflectionStrengthEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.IndoorReflectionStrength);
        }

        internal static bool IndoorSurfaceRepairForCurrentMap()
        {
            RigConfigBundle cfg;
            return IsActiveForCurrentMap() && _configs.TryGetValue(_activeMap.Key, out cfg) && cfg.IndoorSurfaceRepair.Value;
        }

        internal static float IndoorSurfaceSmoothnessForCurrentMap()
        {
            RigConfigBundle cfg;
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 1f;
            return EquatorProfiles.Value(cfg.IndoorSurfaceSmoothness);
        }

        internal static float IndoorSurfaceReflectionStrengthForCurrentMap()
        {
            RigConfigBundle cfg;
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 1f;
            return EquatorProfiles.Value(cfg.IndoorSurfaceReflectionStrength);
        }

        internal static ConfigEntry<bool> IndoorSurfaceRepairEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return cfg.IndoorSurfaceRepair;
        }

        internal static ConfigEntry<float> IndoorSurfaceSmoothnessEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.IndoorSurfaceSmoothness);
        }

        internal static ConfigEntry<float> IndoorSurfaceReflectionStrengthEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.IndoorSurfaceReflectionStrength);
        }

        /// <summary>
        /// Scales <c>_ReflectionIntensity</c> on the screen-ambient property block the
        /// <see cref="AmbientLight"/> just filled. No-op when no rig is active for the current map.
        /// </summary>
        internal static void ReflectionIntensityPostfix(AmbientLight __instance)
        {
            // Multiplies the block's current value, so it relies on the patched method having just
            // written that value. A scale of 1 or more returns early, so this only dims: 1.0 ×
            // 0.85 gives 0.85.
            if (!ArenaMapRaid.IsLoaded() || !IsActiveForCurrentMap()) return;
            float scale = ReflectionIntensityForCurrentMap();
            if (scale >= 1f || ScreenAmbientBlockField == null) return;
            var block = ScreenAmbientBlockField.GetValue(__instance) as MaterialPropertyBlock;
            if (block == null) return;
            block.SetFloat(ReflectionIntensityId, block.GetFloat(ReflectionIntensityId) * scale);
        }

        internal static void ReapplyReflectionIntensity(ArenaMapDescriptor map)
        {
            // Live-update handler; acts only when the edited map is the active one and its rig has
            // an AmbientLight.
            if (!IsActiveForCurrentMap() || !ReferenceEquals(_activeMap, map)) return;
            AmbientLight al = ActiveRig?.Controller?.TimeOfDayController?.AmbientLightScript;
            if (al == null) return;
            // Calls method_3 on the rig's AmbientLight straight away instead of waiting for it to
            // run by itself.
            al.method_3();
            Plugin.Log.LogDebug(string.Format("[WeatherRig] {0}: ReflectionIntensity scale={1:0.00} applied live",
                map.Key, ReflectionIntensityForCurrentMap()));
        }

        internal static float AmbientIntensityForCurrentMap()
        {
            RigConfigBundle cfg;
            if (!IsActiveForCurrentMap() || !_configs.TryGetValue(_activeMap.Key, out cfg)) return 1f;
            return EquatorProfiles.Value(cfg.AmbientIntensity);
        }

        internal static ConfigEntry<float> AmbientIntensityEntry(ArenaMapDescriptor map)
        {
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return null;
            return EquatorProfiles.Entry(cfg.AmbientIntensity);
        }

        internal static void AmbientIntensityPrefix(AmbientLight __instance, ref SphericalHarmonicsL2 sh)
        {
            if (!ArenaMapRaid.IsLoaded() || !IsActiveForCurrentMap()) return;
            float scale = AmbientIntensityForCurrentMap();
            // Exactly 1 skips the loop.
            if (scale == 1f) return;
            // Scales all 27 coefficients, 3 colour channels by 9 terms; a scale of 0.5 halves
            // each, halving the ambient.
            for (int channel = 0; channel < 3; channel++)
                for (int coefficient = 0; coefficient < 9; coefficient++)
                    sh[channel, coefficient] *= scale;
        }

        internal static void AmbientHighlightIntensityPrefix(AmbientHighlight __instance, ref SphericalHarmonicsL2 sh)
        {
            // Same scaling for AmbientHighlight, so both receive identical ambient.
            if (!ArenaMapRaid.IsLoaded() || !IsActiveForCurrentMap()) return;
            float scale = AmbientIntensityForCurrentMap();
            if (scale == 1f) return;
            for (int channel = 0; channel < 3; channel++)
                for (int coefficient = 0; coefficient < 9; coefficient++)
                    sh[channel, coefficient] *= scale;
        }

        /// <summary>
        /// Live-update handler for AmbientIntensity, limited to the active map.
        /// </summary>
        internal static void ReapplyAmbientIntensity(ArenaMapDescriptor map)
        {
            if (!IsActiveForCurrentMap() || !ReferenceEquals(_activeMap, map)) return;
            EFT.Weather.ToDController tod = ActiveRig?.Controller?.TimeOfDayController;
            if (tod?.AmbientLightScript == null) return;
            // Pushes tod.SH through SetSH again so the prefix applies the new scale at once. The
            // argument is a struct passed by value, so the prefix scales a copy and tod.SH itself
            // never compounds.
            tod.AmbientLightScript.SetSH(tod.SH);
            Plugin.Log.LogDebug(string.Format("[WeatherRig] {0}: AmbientIntensity scale={1:0.00} applied live",
                map.Key, AmbientIntensityForCurrentMap()));
        }

        internal static RainCoverMode RainCoverForCurrentMap()
        {
            RigConfigBundle cfg;
            // Off when no map is paired.
            if (_activeMap == null || !_configs.TryGetValue(_activeMap.Key, out cfg)) return RainCoverMode.Off;
            return cfg.RainCoverEntry.Value;
        }

        /// <summary>
        /// Switches the dome's painter objects together: FrozenStatic turns each present one off,
        /// Dome turns them back on. Simplified rigs and skies without Components are left
        /// untouched.
        /// </summary>
        private static void ApplySkyboxMode(HarvestedRig rig, SkyboxMode mode)
        {
            if (rig.Kind != RigKind.Full || rig.Sky == null) return;
            TOD_Components components = rig.Sky.Components;
            if (components == null) return;
            bool frozen = mode == SkyboxMode.FrozenStatic;
            if (components.Atmosphere != null) components.Atmosphere.SetActive(!frozen);
            if (components.Clear != null) components.Clear.SetActive(!frozen);
            if (components.Space != null) components.Space.SetActive(!frozen);
            if (components.Sun != null) components.Sun.SetActive(!frozen);
            if (components.Moon != null) components.Moon.SetActive(!frozen);
            if (components.CloudRenderer != null) components.CloudRenderer.gameObject.SetActive(!frozen);
        }

        /// <summary>
        /// Donor writes the constant donor ambient in ApplyDonorLevelSettingsOverrides; Stub leaves
        /// LevelSettings' ambient fields.
        /// </summary>
        internal enum AmbientSource { Donor, Stub }

        /// <summary>
        /// Passed to RainCoverRepairs on activation; RainCoverForCurrentMap reports Off when no map
        /// is paired.
        /// </summary>
        internal enum RainCoverMode { RoofDepth, RoofDepthBlack, Off }

        /// <summary>
        /// Full means a TOD_Sky plus WeatherController; Simplified means TODSkySimple only, with no
        /// controller, shader keyword or puddle clamp.
        /// </summary>
        internal enum RigKind { Full, Simplified }

        /// <summary>
        /// Read by ApplySkyboxMode on each activation.
        /// </summary>
        internal enum SkyboxMode { Dome, FrozenStatic }

        /// <summary>
        /// Only ReserveTier maps to a budget of its own; the rest fall back to the stub vector.
        /// </summary>
        internal enum TextureBudgetTier { Stub, ReserveTier, CustomsTier, LaboratoryTier }

        internal static string DonorForMap(ArenaMapDescriptor map)
        {
            // Returns OffDonor for an unbound map, so callers treat it as having no rig.
            RigConfigBundle cfg;
            if (!_configs.TryGetValue(map.Key, out cfg)) return OffDonor;
            return cfg.Donor.Value;
        }

        internal static SkyboxMode SkyboxModeForCurrentMap()
        {
            RigConfigBundle cfg;
            // Dome when no map is paired.
            if (_activeMap == null || !_configs.TryGetValue(_activeMap.Key, out cfg)) return SkyboxMode.Dome;
            return cfg.SkyboxModeEntry.Value;
        }

        /// <summary>
        /// The successful harvest for a given donor this session, or <c>null</c> if it has not
        /// been harvested.
        /// </summary>
        internal static HarvestedRig LastHarvestResult(string donorName)
        {
            HarvestedRig r;
            // A null name returns null instead of reaching the dictionary, whose lookups reject
            // null keys.
            return donorName != null && _harvested.TryGetValue(donorName, out r) ? r : null;
        }

        /// <summary>
        /// Currently-live <see cref="HarvestedRig"/>, or <c>null</c> if none is active.
        /// </summary>
        internal static HarvestedRig ActiveRig
        {
            get { return _activeRig; }
        }

        internal static bool UseDonorCameraPrefabForCurrentMap()
        {
            RigConfigBundle cfg;
            // False when no map is paired.
            return _activeMap != null && _configs.TryGetValue(_activeMap.Key, out cfg) && cfg.UseDonorCameraPrefab.Value;
        }
    }
}
