/*
 * Logs one debug report per raid on an owned arena map, covering the player's position and nearby
 * colliders, spawn markers, render and ambient settings, the camera, the weather rig, lights and a
 * few materials. Install hooks scene load and unload once. Each owned map scene load attaches a
 * Runner to a persistent hidden host, and the Runner polls until the game reports Started, waits
 * the settle delay and calls RunProbe. RunProbe appends every section to one StringBuilder in a
 * fixed order and emits it as a single log entry. _ranThisRaid is shared by the scene hooks and
 * RunProbe, so only one report is written until an owned scene unloads again.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using ArenaMapPort.Shared;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using EFT.Game.Spawning;
using EFT.Rendering.Clouds;
using EFT.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// One-shot, read-only diagnostic: dumps the live state of the lighting, weather and camera
    /// levers, the player's world-space position, and every collider its capsule overlaps.
    ///
    /// Fires once per raid, ~5s after the raid is live, from a self-contained coroutine on its
    /// own GameObject. Logs a single block via Plugin.Log.LogDebug.
    /// </summary>
    internal static class LightingDiagnosticProbe
    {
        /// <summary>
        /// Settle time in seconds after the game reaches Started before the probe runs, so the
        /// raid's lighting and player state have time to be applied.
        /// </summary>
        private const float DelaySeconds = 5f;
        private const int TopLightsCount = 5;
        private const int SampleMaterialsCount = 3;
        /// <summary>
        /// Caps the listed overlaps only; the total overlap count is still logged in full.
        /// </summary>
        private const int MaxOverlapsLogged = 10;
        /// <summary>
        /// The capsule endpoints sit this far above and below the player position, so with the
        /// radius the probed volume spans 1.3 m each way (0.9 + 0.4).
        /// </summary>
        private const float CapsuleHalfHeight = 0.9f;
        private const float CapsuleRadius = 0.4f;
        private const float GroundRayMaxDistance = 5f;

        /// <summary>
        /// Guards Install so repeated calls do not add the scene handlers a second time.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Set by RunProbe and cleared when an owned map scene unloads; it is the once-per-raid
        /// gate checked by both OnSceneLoaded and RunProbe.
        /// </summary>
        private static bool _ranThisRaid;
        /// <summary>
        /// Persistent host for Runner components, created lazily on the first owned scene load and
        /// destroyed when an owned scene unloads.
        /// </summary>
        private static GameObject _host;

        /// <summary>
        /// Idempotent: only the first call subscribes, and the handlers stay attached for the rest
        /// of the process.
        /// </summary>
        internal static void Install()
        {
            if (_installed) return;
            _installed = true;

            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // sceneLoaded fires for every scene load app-wide; only care about an owned map scene,
            // and only once per raid.
            if (ArenaMapRaid.MapForScriptsScene(scene.name) == null || _ranThisRaid) return;

            // The host is reused across scene loads within a raid, so a map made of several owned
            // scenes adds one Runner per load to the same object; later runners find _ranThisRaid
            // already set and log nothing.
            if (_host == null)
            {
                // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes, and
                // DontDestroyOnLoad keeps it, and its running coroutine, alive while other scenes
                // load and unload.
                _host = new GameObject("ArenaMapPort_DiagnosticProbe") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_host);
            }
            // The coroutine runs on the new Runner, so its lifetime is tied to the host GameObject
            // rather than to the scene that triggered it.
            _host.AddComponent<Runner>().StartCoroutine(Runner.RunAfter(DelaySeconds));
        }

        /// <summary>
        /// Unloading any owned map scene re-arms the probe for the next raid and tears down the
        /// host, which stops any Runner still waiting.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
            _ranThisRaid = false;
            // Destroy takes effect at the end of the frame; nulling the field right away makes the
            // next owned load build a fresh host instead of reusing the dying one.
            if (_host != null) UnityEngine.Object.Destroy(_host);
            _host = null;
        }

        private static void RunProbe()
        {
            ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
            // A null current map returns without setting the flag, so a Runner that fires later
            // can still produce the report.
            if (map == null || _ranThisRaid) return;
            // The flag is set before any probing, so a section that throws still counts as this
            // raid's run; the Runner logs the exception and no retry follows.
            _ranThisRaid = true;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[Diag] ==== lighting/movement probe ({map.Key}, once per raid) ====");

            // Sections are appended in this order, which is the order they appear in the single
            // logged block.
            ProbePlayerAndColliders(sb);
            ProbeSpawnColliders(sb);
            ProbeRenderSettings(sb);
            ProbeAmbientGlobals(sb);
            ProbeCameraAndPostEffects(sb);
            ProbeLightingRigPresence(sb);
            ProbeWeatherRig(sb, map);
            ProbeLights(sb, map);
            ProbeSampleMaterials(sb, map);

            Plugin.Log.LogDebug(sb.ToString());
        }

        private static void ProbePlayerAndColliders(StringBuilder sb)
        {
            sb.AppendLine("-- player --");
            // Singleton Instance is read only after Instantiated confirms it exists; any missing
            // step yields a null player and the early return below.
            Player player = (Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance : null)?.MainPlayer;
            if (player == null)
            {
                sb.AppendLine("  (no MainPlayer yet — probe fired before local player spawn)");
                return;
            }

            Vector3 pos = player.Position;
            sb.AppendLine($"  position={pos}");

            // The ray starts 0.5 m above the position and travels 5 m, so it finds ground up to
            // 4.5 m below the player, and the logged distance includes that offset (ground exactly
            // at the position reads 0.50).
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, GroundRayMaxDistance))
            {
                sb.AppendLine($"  groundRaycast: hit='{hit.collider.name}' " +
                              $"layer={LayerMask.LayerToName(hit.collider.gameObject.layer)} distance={hit.distance:0.00}");
            }
            else
            {
                sb.AppendLine($"  groundRaycast: NO HIT within {GroundRayMaxDistance}m below player " +
                              "(falling / out of bounds / no geometry here)");
            }

            Vector3 capA = pos - Vector3.up * CapsuleHalfHeight;
            Vector3 capB = pos + Vector3.up * CapsuleHalfHeight;
            // The ~0 mask tests every layer and Collide includes triggers, so trigger volumes
            // around the player are listed too.
            Collider[] overlaps = Physics.OverlapCapsule(capA, capB, CapsuleRadius, ~0, QueryTriggerInteraction.Collide);
            sb.AppendLine($"  colliders overlapping player capsule (approx r={CapsuleRadius}m): {overlaps.Length}");
            // Stops at whichever is smaller, the overlap count or MaxOverlapsLogged; for example,
            // 14 overlaps print a count of 14 but list only the first 10.
            for (int i = 0; i < overlaps.Length && i < MaxOverlapsLogged; i++)
            {
                Collider col = overlaps[i];
                sb.AppendLine($"    '{col.name}' layer={LayerMask.LayerToName(col.gameObject.layer)} isTrigger={col.isTrigger}");
            }
        }

        private static void ProbeSpawnColliders(StringBuilder sb)
        {
            sb.AppendLine("-- spawn markers --");
            // Lists every marker found, with no cap; a marker whose _collider is null prints n/a
            // for both fields instead of dereferencing it.
            SpawnPointMarker[] markers = UnityEngine.Object.FindObjectsOfType<SpawnPointMarker>();
            foreach (SpawnPointMarker marker in markers)
            {
                Collider c = marker._collider;
                sb.AppendLine($"  '{marker.gameObject.name}' isTrigger=" +
                              (c != null ? c.isTrigger.ToString() : "n/a (no collider)") +
                              " enabled=" + (c != null ? c.enabled.ToString() : "n/a"));
            }
        }

        private static void ProbeRenderSettings(StringBuilder sb)
        {
            sb.AppendLine("-- RenderSettings --");
            // Colors and modes are logged raw; only the float values get fixed decimal formatting.
            sb.AppendLine($"  ambientMode={RenderSettings.ambientMode} ambientLight={RenderSettings.ambientLight} " +
                          $"ambientIntensity={RenderSettings.ambientIntensity:0.00} (note: ambientIntensity has " +
                          "no effect while ambientMode!=Skybox, see ArenaLightingRepairs' doc comment)");
            sb.AppendLine($"  ambientSkyColor={RenderSettings.ambientSkyColor} " +
                          $"ambientEquatorColor={RenderSettings.ambientEquatorColor} " +
                          $"ambientGroundColor={RenderSettings.ambientGroundColor}");
            sb.AppendLine($"  fog={RenderSettings.fog} fogColor={RenderSettings.fogColor} " +
                          $"fogDensity={RenderSettings.fogDensity:0.000} fogMode={RenderSettings.fogMode}");
            // The reflection texture is reported only as bound or unbound, not by name.
            sb.AppendLine($"  skybox={(RenderSettings.skybox != null ? RenderSettings.skybox.name : "null")} " +
                          $"defaultReflectionMode={RenderSettings.defaultReflectionMode} " +
                          $"customReflectionTexture-bound={RenderSettings.customReflectionTexture != null}");
        }

        private static void ProbeAmbientGlobals(StringBuilder sb)
        {
            sb.AppendLine("-- EFT-custom ambient/reflection shader globals (live readback) --");
            // Reads global shader values as they stand at probe time; the magnitude below reduces
            // the four components to a single number for a quick zero or non-zero check.
            Vector4 shar = Shader.GetGlobalVector("_SHAr");
            sb.AppendLine($"  _SHAr={shar} _EFT_Ambient={Shader.GetGlobalVector("_EFT_Ambient")}");
            sb.AppendLine($"  _SHAr.magnitude={shar.magnitude:0.000} (PASS bar: non-zero once a rig is active; " +
                          "0 today with no rig, confirmed unbound)");
            sb.AppendLine($"  _MyGlobalReflectionProbe-bound={Shader.GetGlobalTexture("_MyGlobalReflectionProbe") != null} " +
                          $"_MySimpleGlobalReflectionProbe-bound={Shader.GetGlobalTexture("_MySimpleGlobalReflectionProbe") != null}");
        }

        // Prefers CameraManager's camera and falls back to Camera.main.
        private static Camera ResolveActiveCamera(StringBuilder sb)
        {
            Camera cam = null;
            // The exception is written into the report under the section that is currently open,
            // so a failing getter shows up in the log instead of aborting the probe.
            try
            {
                cam = CameraManager.Instance?.Camera;
            }
            catch (Exception e)
            {
                sb.AppendLine($"  (CameraManager.Instance.Camera threw: {e.GetType().Name}: {e.Message})");
            }
            // Also covers the case where CameraManager returned a null camera without throwing.
            if (cam == null) cam = Camera.main;
            return cam;
        }

        private static void ProbeCameraAndPostEffects(StringBuilder sb)
        {
            sb.AppendLine("-- camera --");
            Camera cam = ResolveActiveCamera(sb);
            if (cam == null)
            {
                sb.AppendLine("  (no active camera found)");
                return;
            }
            sb.AppendLine($"  name='{cam.name}' tag={cam.tag} renderingPath={cam.renderingPath} " +
                          $"actualRenderingPath={cam.actualRenderingPath} allowHDR={cam.allowHDR}");

            StringBuilder comps = new StringBuilder();
            // Entries that compare equal to null are skipped; disabled behaviours carry an "(off)"
            // suffix, and names are space separated with a trailing space.
            foreach (Behaviour b in cam.GetComponents<Behaviour>())
            {
                if (b == null) continue;
                comps.Append(b.GetType().Name).Append(b.enabled ? "" : "(off)").Append(' ');
            }
            sb.AppendLine($"  components: {comps}");

            StringBuilder cbs = new StringBuilder();
            // Only buffers attached at AfterLighting are listed; buffers at other camera events
            // are not reported.
            foreach (UnityEngine.Rendering.CommandBuffer cb in cam.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.AfterLighting))
            {
                cbs.Append('\'').Append(cb.name).Append("' ");
            }
            sb.AppendLine($"  AfterLighting command buffers: {cbs}");

            // Exposure and effect toggles are read from the component on the resolved camera only;
            // a PrismEffects on another camera is not seen.
            PrismEffects prism = cam.GetComponent<PrismEffects>();
            if (prism != null)
            {
                sb.AppendLine($"  PrismEffects: useBloom={prism.useBloom} useVignette={prism.useVignette} " +
                              $"useTonemap={prism.useTonemap} useExposure={prism.useExposure} " +
                              $"exposureMiddleGrey={prism.exposureMiddleGrey:0.000} " +
                              $"exposureLowerLimit={prism.exposureLowerLimit:0.0} " +
                              $"exposureUpperLimit={prism.exposureUpperLimit:0.0}");
            }
            else
            {
                sb.AppendLine("  PrismEffects: none on active camera");
            }
        }

        private static void ProbeLightingRigPresence(StringBuilder sb)
        {
            sb.AppendLine("-- lighting rig presence --");
            bool lsInstantiated = Singleton<LevelSettings>.Instantiated;
            LevelSettings ls = lsInstantiated ? Singleton<LevelSettings>.Instance : null;
            // True only when the singleton is the same object as the first LevelSettings found in
            // the loaded scenes; a stale singleton or a second instance found first reads false.
            bool lsMatchesScene = ls != null && ls == UnityEngine.Object.FindObjectOfType<LevelSettings>();
            sb.AppendLine($"  LevelSettings.Instantiated={lsInstantiated} matchesSceneInstance={lsMatchesScene}");
            if (ls != null)
            {
                sb.AppendLine($"  AmbientMode={ls.AmbientMode} SkyColor={ls.SkyColor} " +
                              $"CameraPrefab-set={ls.CameraPrefab != null} AmbientType={ls.AmbientType} fog={ls.fog}");
            }

            // Each value is a presence flag only; none of these objects is dereferenced here.
            sb.AppendLine($"  TODSkyProvider.IsAvailable={TODSkyProvider.IsAvailable} " +
                          $"TOD_Sky.Instantiated={MonoBehaviourSingleton<TOD_Sky>.Instantiated} " +
                          $"TODSkySimple.Instantiated={MonoBehaviourSingleton<TODSkySimple>.Instantiated} " +
                          $"WeatherController.Instance-set={WeatherController.Instance != null}");
        }

        private static void ProbeWeatherRig(StringBuilder sb, ArenaMapDescriptor map)
        {
            sb.AppendLine("-- weather rig (WeatherRig.cs) --");
            // Activity and skybox mode are asked of the current map, while the donor name is
            // looked up for the map passed in.
            bool active = WeatherRig.IsActiveForCurrentMap();
            string donor = WeatherRig.DonorForMap(map);

            sb.AppendLine($"  configured donor for {map.Key}='{donor}' " +
                          $"active-this-raid={active} skyboxMode={WeatherRig.SkyboxModeForCurrentMap()}");

            // The cached harvest is keyed by donor name; a null result takes the fallback line
            // below.
            WeatherRig.HarvestedRig harvest = WeatherRig.LastHarvestResult(donor);
            if (harvest != null)
            {
                sb.AppendLine($"  harvest: loaded={harvest.LoadOk} cloned={harvest.CloneOk} " +
                              $"unloaded={harvest.UnloadOk} validated={harvest.ValidationOk} " +
                              $"keptComponents={harvest.KeptComponents}");
                sb.AppendLine($"  post-unload identity unchanged: LevelSettings={harvest.LevelSettingsUnchanged} " +
                              $"LocationScene={harvest.LocationSceneUnchanged} " +
                              $"EnvironmentManager={harvest.EnvironmentManagerUnchanged}");
            }
            else
            {
                sb.AppendLine("  harvest: (no result cached — Donor='Off', or still pending/permanently failed)");
            }

            // Everything after this point inspects live rig objects and is skipped when the rig is
            // not active this raid.
            if (!active) return;

            var wc = WeatherController.Instance;
            sb.AppendLine($"  WeatherController.Instance-scene='{(wc != null ? wc.gameObject.scene.name : "null")}' " +
                          "(expect a DontDestroyOnLoad scene, never an owned map scene)");

            AmbientLight ambientLight = UnityEngine.Object.FindObjectOfType<AmbientLight>();
            // shaderFieldsSet is true only when an AmbientLight exists and all five of its shader
            // references are non-null.
            sb.AppendLine($"  AmbientLight found={ambientLight != null} " +
                          $"shaderFieldsSet={(ambientLight != null && ambientLight.DepthWriteShader != null && ambientLight.ClearStencilShader != null && ambientLight.WriteStencilShader != null && ambientLight.ScreenAmbientShader != null && ambientLight.AnalyticSourceShader != null)}");

            CloudController cloud = wc != null ? wc.CloudController : null;
            sb.AppendLine($"  CloudController.Settings-set={cloud != null && cloud.Settings != null}");

            sb.AppendLine($"  OnRenderObjectManager present={UnityEngine.Object.FindObjectOfType<OnRenderObjectManager>() != null}");

            // The sun is read only when the TOD_Sky singleton is instantiated, so a missing sky
            // and a sky without a light object both print the fallback line.
            TOD_Sky todSky = MonoBehaviourSingleton<TOD_Sky>.Instantiated ? MonoBehaviourSingleton<TOD_Sky>.Instance : null;
            Light sunLight = todSky != null ? todSky.LightObject : null;
            if (sunLight != null)
            {
                sb.AppendLine($"  sun: '{sunLight.name}' intensity={sunLight.intensity:0.00} color={sunLight.color} " +
                              $"forward={sunLight.transform.forward}");
            }
            else
            {
                sb.AppendLine("  sun: (TOD_Sky.LightObject null — no active rig sun this frame)");
            }

            // Resolved again rather than reused, so a camera getter exception is written to this
            // section as well.
            Camera cam = ResolveActiveCamera(sb);
            var scatter = cam != null ? cam.GetComponent<TOD_Scattering>() : null;
            sb.AppendLine($"  FPS camera TOD_Scattering present={scatter != null} " +
                          $"Sky-set={scatter != null && scatter.Sky != null}");

            // Counts reflection probes across all loaded scenes, not only the map's own scenes.
            sb.AppendLine($"  ReflectionProbe count={UnityEngine.Object.FindObjectsOfType<ReflectionProbe>().Length}");

            sb.AppendLine($"  fogColor(live)={RenderSettings.fogColor} ArenaLightingRepairs.FogColor={ArenaLightingRepairs.FogColor} " +
                          $"TOD_Sky.Fog.Mode=" + (todSky != null ? todSky.Fog.Mode.ToString() : "n/a") +
                          " (if fogColor differs from ArenaLightingRepairs.FogColor and a rig is active, TOD_Sky is " +
                          "correctly winning fogColor; if Fog.Mode=None and they DO match, fogColor is stale — nobody " +
                          "is writing it)");

            // TODSkyProvider.Instance is touched only when IsAvailable is true, so the null result
            // also covers an unavailable provider.
            GameDateTime tsGameDateTime = TODSkyProvider.IsAvailable ? TODSkyProvider.Instance.CurrentTime.GameDateTime : null;
            sb.AppendLine($"  TODSkyProvider.CurrentTime.GameDateTime-set={tsGameDateTime != null} " +
                          "(null here means BaseLocalGame.InitWeather's gate ran BEFORE this rig activated — the " +
                          "ordering tripwire; if this is ever false, the activation hook needs the Harmony-prefix " +
                          "fallback documented in docs/progress/weather-rig-stage0.md)");

            if (wc != null)
            {
                IWeatherCurve curve = wc.WeatherCurve;
                sb.AppendLine($"  weather: fog={curve.Fog:0.00} cloudiness={curve.Cloudiness:0.00} " +
                              $"wind={curve.Wind} rain={curve.Rain:0.00}");
            }
            // Looked up afresh here because the rig-presence section's instance is local to that
            // method.
            LevelSettings levelSettings = Singleton<LevelSettings>.Instantiated ? Singleton<LevelSettings>.Instance : null;
            if (levelSettings != null)
            {
                sb.AppendLine($"  LevelSettingsOverride (live): ZeroLevel={levelSettings.ZeroLevel:0.00} " +
                              $"HeightFalloff={levelSettings.HeightFalloff:0.000} MaxMapTextureMemory={levelSettings.MaxMapTextureMemory} " +
                              $"RainBounds=center({levelSettings.RainBounds.center}) size({levelSettings.RainBounds.size}) " +
                              $"NorthDirection={levelSettings._northDirection:0.0}");
            }

            // Camera prefab takeover: whether it is enabled, whether the harvest found a donor
            // camera, and whether the live LevelSettings.CameraPrefab ended up set.
            WeatherRig.HarvestedRig rigForCamera = WeatherRig.ActiveRig;
            // Three separate facts are combined in one line so a partial state, such as enabled
            // with no donor camera, is visible at a glance.
            bool takeoverEnabled = WeatherRig.UseDonorCameraPrefabForCurrentMap();
            sb.AppendLine($"  CameraPrefabTakeover: enabled={takeoverEnabled} " +
                          $"harvestedDonorCamera={(rigForCamera != null && rigForCamera.CameraPrefab != null)} " +
                          $"live LevelSettings.CameraPrefab-set={(levelSettings != null && levelSettings.CameraPrefab != null)} " +
                          "(expect all three true together for the donor path to actually be live; if enabled=true " +
                          "but the other two are false, the harvest had no donor camera and this raid silently fell " +
                          "back to Cam2)");

            // Wetness mitigations: configured passes and the live state they push.
            RainController rain = (wc != null) ? wc.RainController : null;
            // These are configured values and are logged even when no RainController is present;
            // the live values below need one.
            sb.AppendLine($"  wetness mitigations: groundMaterialFix={ShaderRebind.GroundMaterialWetnessFixEnabled} " +
                          $"hideProjectorDecalsV2={DecalRepairs.Enabled} " +
                          $"wetRendererMultiplier={RainWetnessRepairs.WetRendererIntensityMultiplier:0.00} " +
                          $"maxLyingWaterOverrideEnabled={RainWetnessRepairs.MaxLyingWaterOverrideEnabled} " +
                          $"maxLyingWaterOverrideValue={RainWetnessRepairs.MaxLyingWaterOverrideValue:0.00}");
            if (rain != null)
            {
                sb.AppendLine($"  wetness live: PuddleWaterLevel={rain.PuddleWaterLevel} " +
                              $"WetRenderer.Intensity=" +
                              (rain._wetRenderer != null ? rain._wetRenderer.Intensity.ToString("0.00") : "n/a"));
            }
        }

        private static void ProbeLights(StringBuilder sb, ArenaMapDescriptor map)
        {
            sb.AppendLine("-- lights --");
            // Lights are gathered only from the map's own loaded scenes, including inactive
            // objects and disabled components because of the true argument.
            System.Collections.Generic.List<Light> all = new System.Collections.Generic.List<Light>();
            foreach (string sceneName in map.AllSceneNames)
            {
                Scene scene = SceneManager.GetSceneByName(sceneName);
                // Names that do not resolve to a valid, loaded scene are skipped silently, so a
                // partly loaded map is sampled only from what is present.
                if (!scene.IsValid() || !scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                    all.AddRange(root.GetComponentsInChildren<Light>(true));
            }

            int nPoint = 0, nSpot = 0, nDir = 0, nArea = 0, nOther = 0, nActive = 0;
            foreach (Light l in all)
            {
                // The active count needs both an active GameObject in the hierarchy and an enabled
                // component; the type tallies count every light regardless.
                if (l.gameObject.activeInHierarchy && l.enabled) nActive++;
                switch (l.type)
                {
                    case LightType.Point: nPoint++; break;
                    case LightType.Spot: nSpot++; break;
                    case LightType.Directional: nDir++; break;
                    case LightType.Area: nArea++; break;
                    default: nOther++; break;
                }
            }
            sb.AppendLine($"  total={all.Count} active+enabled={nActive} point={nPoint} spot={nSpot} " +
                          $"directional={nDir} area={nArea} other={nOther}");

            // Ranked by raw intensity over all gathered lights, active or not; OrderByDescending
            // is stable, so ties keep scene and hierarchy order, and fewer than five lights yields
            // fewer lines.
            var top = all.OrderByDescending(l => l.intensity).Take(TopLightsCount);
            foreach (Light l in top)
            {
                sb.AppendLine($"  top: '{l.name}' type={l.type} intensity={l.intensity:0.00} range={l.range:0.0} " +
                              $"color={l.color} enabled={l.enabled} activeInHierarchy={l.gameObject.activeInHierarchy}");
            }
        }

        private static void ProbeSampleMaterials(StringBuilder sb, ArenaMapDescriptor map)
        {
            sb.AppendLine("-- sample materials --");
            // Material names already seen are skipped, so one material shared by many renderers is
            // logged once.
            System.Collections.Generic.HashSet<string> seenNames = new System.Collections.Generic.HashSet<string>();
            int sampled = 0;
            foreach (string sceneName in map.AllSceneNames)
            {
                // The same limit is checked at every loop level, so when the third material is
                // logged, the break at the innermost level falls through the renderer, root and
                // scene loops in turn.
                if (sampled >= SampleMaterialsCount) break;
                Scene scene = SceneManager.GetSceneByName(sceneName);
                if (!scene.IsValid() || !scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (sampled >= SampleMaterialsCount) break;
                    foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    {
                        if (sampled >= SampleMaterialsCount) break;
                        foreach (Material m in r.sharedMaterials)
                        {
                            // Null slots and materials without a shader are skipped before dedupe,
                            // so they never consume the sample budget.
                            if (m == null || m.shader == null) continue;
                            // Dedupe by material name, then skip the Hidden/ArenaMapPort/ stand-ins.
                            if (!seenNames.Add(m.name)) continue;
                            if (m.shader.name.StartsWith("Hidden/ArenaMapPort/", StringComparison.Ordinal)) continue;
                            // Properties the shader lacks print n/a instead of a default value,
                            // which keeps absent and black colors apart.
                            string colorVal = m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "n/a";
                            string reflectVal = m.HasProperty("_ReflectColor") ? m.GetColor("_ReflectColor").ToString() : "n/a";
                            bool mainTexBound = m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null;
                            sb.AppendLine($"  '{m.name}' shader='{m.shader.name}' _Color={colorVal} " +
                                          $"_ReflectColor={reflectVal} _MainTex-bound={mainTexBound}");
                            sampled++;
                            if (sampled >= SampleMaterialsCount) break;
                        }
                    }
                }
            }
            if (sampled == 0) sb.AppendLine("  (none found — every sampled material still on its Hidden/ArenaMapPort/ stand-in, or no renderers loaded yet)");
        }

        // Waits (up to 180 one-second polls) for the game to reach Started, then the settle
        // delay, then runs the probe once.
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Each failed check waits one second, so the loop gives up after about 180 seconds and
            /// proceeds anyway; a game already Started on the first check leads to the probe about
            /// 5 seconds later.
            /// </summary>
            internal static IEnumerator RunAfter(float seconds)
            {
                for (float waited = 0f; waited < 180f; waited += 1f)
                {
                    // Read fresh on every pass because the game singleton may not exist yet when
                    // the map scene first loads.
                    EFT.AbstractGame game = Singleton<EFT.AbstractGame>.Instantiated ? Singleton<EFT.AbstractGame>.Instance : null;
                    if (game != null && game.Status == EFT.GameStatus.Started) break;
                    yield return new WaitForSeconds(1f);
                }
                // This delay always runs, including after the poll times out, so a raid that never
                // reaches Started is probed about 185 seconds after the scene load.
                yield return new WaitForSeconds(seconds);
                // Any exception from the probe is logged as an error here, so a failure neither
                // escapes the coroutine nor leaves a partial report in the debug log.
                try { RunProbe(); }
                catch (Exception e) { Plugin.Log.LogError($"[Diag] probe threw: {e}"); }
            }
        }
    }
}
