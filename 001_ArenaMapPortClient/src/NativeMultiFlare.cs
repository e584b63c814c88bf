/*
 * Rebuilds per-lamp flare sprites for three maps from a JSON package on disk and drives them
 * through the game's native flare renderer, using a private light storage instead of the global
 * one. Install binds a per-map toggle and intensity setting and hooks scene loading so that one
 * Runner component is created in a supported map's scripts scene, then destroyed when any of that
 * map's scenes unloads. The Runner waits until a main camera exists and every map scene is loaded,
 * builds atlas, textures, materials, batches and proxy transforms once, and then each frame
 * refreshes lamp alpha and visibility in Update and finishes rendering in LateUpdate. Any
 * exception marks the runner failed and tears everything down until the toggle is switched off and
 * on again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using MultiFlare;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    internal static class NativeMultiFlare
    {
        private const string Tag = "[MultiFlare]";
        /// <summary>
        /// Keyed by map key and filled only in Install; the sceneLoaded handler checks for a key
        /// before creating a runner, so the Runner's lookups by Map.Key find an entry.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> Enabled = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<string, ConfigEntry<float>> Intensity = new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// Holds at most one runner: a new one is created only while this is null, and OnDestroy
        /// clears it.
        /// </summary>
        private static Runner _runner;

        internal static void Install()
        {
            // Each map gets its own config section, so toggle and intensity are set separately per
            // map.
            foreach (var map in new[] { ArenaMapRegistry.Equator, ArenaMapRegistry.Bay5, ArenaMapRegistry.Bowl })
            {
                Enabled[map.Key] = Plugin.Instance.Settings.Bind("Lighting (" + map.Key + ")", "NativeMultiFlare", true,
                    "Restore original per-lamp flare sprites and lens effects with native depth occlusion. Separate from camera bloom/anamorphic streaks. Live toggle.");
                Intensity[map.Key] = Plugin.Instance.Settings.Bind("Lighting (" + map.Key + ")", "NativeMultiFlareIntensity", 0.5f,
                    new ConfigDescription("Brightness of original lamp flares. 0 = invisible, 0.5 = 50%, 1 = original Arena brightness. Changes immediately; leaves lamp illumination, camera bloom and anamorphic streaks unchanged.",
                        new AcceptableValueRange<float>(0f, 1f)));
            }
            // MapForScriptsScene yields null for scenes that are not a map's scripts scene. The
            // runner object is moved into the loaded scene, so it lives and dies with that scene.
            SceneManager.sceneLoaded += delegate(Scene scene, LoadSceneMode mode)
            {
                var map = ArenaMapRaid.MapForScriptsScene(scene.name);
                // Skipping while a runner exists keeps a second scripts-scene load from creating a
                // duplicate.
                if (map == null || !Enabled.ContainsKey(map.Key) || _runner != null) return;
                GameObject go = new GameObject("ArenaMapPort MultiFlare");
                SceneManager.MoveGameObjectToScene(go, scene);
                _runner = go.AddComponent<Runner>();
                _runner.Map = map;
            };
            // Unloading any scene that belongs to the runner's map destroys it at once, which runs
            // OnDestroy, Stop and the reset of _runner before another load can create a new one.
            SceneManager.sceneUnloaded += delegate(Scene scene)
            {
                if (_runner != null && Array.IndexOf(_runner.Map.AllSceneNames, scene.name) >= 0)
                    UnityEngine.Object.DestroyImmediate(_runner.gameObject);
            };
        }

        /// <summary>
        /// Diagnostics only: does nothing without developer options or without a live runner.
        /// </summary>
        internal static void Probe()
        {
            if (!DeveloperOptions.Enabled) return;
            if (_runner != null) _runner.Probe();
        }

        /// <summary>
        /// One entry per active light in the package. Its index in _lamps equals its slot in the
        /// storage's light list, which Update relies on. Position is the rebuilt proxy transform;
        /// Original is the live scene object, or null when it could not be resolved.
        /// </summary>
        private sealed class Lamp
        {
            internal string Name;
            internal Transform Position;
            internal Transform Original;
            internal float CullDistance;
            internal float OriginalAlpha;
        }

        /// <summary>
        /// Owns every flare object for one map. Nothing is built until Update finds the toggle on,
        /// a camera present and all map scenes loaded; Stop releases everything so a later frame
        /// can build it again.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            internal ArenaMapDescriptor Map;
            /// <summary>
            /// Every atlas, texture and material created during a build is added here at once, so
            /// Stop can destroy it even if the build throws later.
            /// </summary>
            private readonly List<UnityEngine.Object> _assets = new List<UnityEngine.Object>();
            private readonly List<Lamp> _lamps = new List<Lamp>();
            private readonly List<Camera> _cameras = new List<Camera>();
            private LightStorage _storage;
            private FlareRenderer _renderer;
            private FlareSettings _settings;
            private GameObject _proxies;
            private Player _player;
            private FlareBlindnessController _blindness;
            /// <summary>
            /// Set by Fail; it blocks Update until the toggle is switched off, which clears it.
            /// </summary>
            private bool _failed;
            private int _frames;
            private string _batchSummary = "pending";

            // ---- setup ----------------------------------------------------

            private void Update()
            {
                // Order per frame: toggle check, lazy build, camera list, blindness protection,
                // per-lamp data, then StartRendering, which LateUpdate completes.
                try
                {
                    if (Map == null)
                    {
                        return;
                    }
                    // Turning the toggle off tears down and clears the failure flag, so turning it
                    // back on retries a full build on the next frame.
                    if (!EquatorProfiles.Value(Enabled[Map.Key]))
                    {
                        Stop();
                        _failed = false;
                        return;
                    }
                    if (_failed)
                    {
                        return;
                    }
                    CameraManager manager = CameraManager.Exist ? CameraManager.Instance : null;
                    // A null renderer means nothing is built yet, either on the first frame or
                    // after Stop. The build waits for a camera and for every map scene, because
                    // Resolve and the position check read those scenes.
                    if (_renderer == null)
                    {
                        if (manager?.Camera == null ||
                            !Map.AllSceneNames.All(n => SceneManager.GetSceneByName(n).isLoaded))
                        {
                            return;
                        }
                        // If this throws partway, the catch runs Fail, and Stop tolerates
                        // whichever fields were never assigned.
                        StartFlares();
                    }
                    ReconcileCameras(manager);
                    UpdateProtection(manager);
                    // Read every frame, so slider changes apply live: an original alpha of 0.8 at
                    // intensity 0.5 renders at 0.4.
                    float intensity = EquatorProfiles.Value(Intensity[Map.Key]);
                    for (int i = 0; i < _lamps.Count; i++)
                    {
                        Lamp lamp = _lamps[i];
                        // FlareLightData sits in a NativeList and so is a struct; this is a copy,
                        // which is why it is written back below.
                        FlareLightData data = _storage._lights[i];
                        data.Alpha = lamp.OriginalAlpha * intensity;
                        // A lamp is shown only if its original object is unbound or active in the
                        // hierarchy, and some tracked camera is within its cull distance. Squared
                        // values are compared, so a cull distance of 50 allows a squared distance
                        // of up to 2500. With no cameras the lamp is hidden.
                        data.Enabled = (lamp.Original == null || lamp.Original.gameObject.activeInHierarchy) &&
                                       _cameras.Any(c => (c.transform.position - lamp.Position.position).sqrMagnitude
                                                         <= lamp.CullDistance * lamp.CullDistance);
                        _storage._lights[i] = data;
                    }
                    _renderer.StartRendering();
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            }

            private void LateUpdate()
            {
                // Returns when Update stopped before StartRendering, that is, when nothing is
                // built, the toggle is off or the runner has failed.
                if (_renderer == null || !_renderer.IsRendering)
                {
                    return;
                }
                try
                {
                    _renderer.CompleteRendering();
                    _renderer.RenderInstantBatches();
                    _frames++;
                    if (DeveloperOptions.Enabled)
                    {
                        // Built each frame only with developer options on; Probe prints the last
                        // value. Each entry is shader name, batch length and GPU data length.
                        _batchSummary = string.Join(",", _renderer.GetBatches().Cast<FlareBatch>()
                            .Select(b => b.Material.shader.name + ":" + b.Length + "/" + b._gpuData.Length));
                    }
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            }

            /// <summary>
            /// Sets the flag before Stop, so the next Update returns early instead of rebuilding
            /// right after an error.
            /// </summary>
            private void Fail(Exception ex)
            {
                _failed = true;
                Stop();
                Plugin.Log.LogError(Tag + " " + Map?.Key + " disabled after error (toggle off/on to retry): " + ex);
            }

            /// <summary>
            /// Rejects NaN and infinities, so they never reach transforms, materials or flare data.
            /// </summary>
            private static float F(JToken t)
            {
                float value = (float)t;
                Require(!float.IsNaN(value) && !float.IsInfinity(value), "nonfinite value");
                return value;
            }

            /// <summary>
            /// Read the first two, three or four array elements, each checked through F.
            /// </summary>
            private static Vector2 V2(JToken t) { return new Vector2(F(t[0]), F(t[1])); }
            private static Vector3 V3(JToken t) { return new Vector3(F(t[0]), F(t[1]), F(t[2])); }
            private static Color C(JToken t) { return new Color(F(t[0]), F(t[1]), F(t[2]), F(t[3])); }

            /// <summary>
            /// Every package check raises InvalidDataException, which the Update catch turns into
            /// Fail.
            /// </summary>
            private static void Require(bool condition, string detail)
            {
                if (!condition)
                {
                    throw new InvalidDataException("MultiFlare: " + detail);
                }
            }

            /// <summary>
            /// Reads flares/&lt;map key&gt;/flares.json beside the plugin assembly. The order
            /// matters: atlas, textures, materials that look up textures by id, batch settings that
            /// look up materials by id, then storage, renderer and batches, and finally lights that
            /// add to those batches.
            /// </summary>
            private void StartFlares()
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(NativeMultiFlare).Assembly.Location), "flares", Map.Key);
                JObject data = JObject.Parse(File.ReadAllText(Path.Combine(dir, "flares.json")));
                // Only schema version 1 is accepted, and the package must name the same map as the
                // runner.
                Require((int)data["schema_version"] == 1 && (string)data["map_key"] == Map.Key, "package identity");
                JToken settings = data["settings"];
                Require((bool)settings["enabled"] && (bool)settings["active_in_hierarchy"] &&
                        (float)settings["source_extra_scalar"] == 1.0f, "unsupported source settings");

                ProFlareAtlas atlas = ScriptableObject.CreateInstance<ProFlareAtlas>();
                _assets.Add(atlas);
                atlas.name = "ArenaMapPort " + Map.Key + " Flare Atlas";
                // Each container rect is read as four checked floats.
                atlas._containers = ((JArray)data["atlas"]["containers"]).Select(c => new ProFlareAtlas.Container
                {
                    _name = (string)c["name"],
                    _rect = new Rect(F(c["rect"][0]), F(c["rect"][1]), F(c["rect"][2]), F(c["rect"][3])),
                }).ToArray();
                Require(atlas._containers.Length > 0, "empty atlas");

                // ToDictionary throws on duplicate ids, which ends the build through Fail.
                var textures = ((JArray)data["textures"]).ToDictionary(t => (string)t["id"], t => ReadTexture(dir, t));
                var materials = ((JArray)data["materials"]).ToDictionary(m => (string)m["id"], m => ReadMaterial(m, textures));
                // The _shitBatch field is filled from the package's noise_batch entry. The overlap
                // settings share the generic reader and get their extra fields below.
                _settings = new FlareSettings
                {
                    _atlas = atlas,
                    _normalBatch = ReadBatch<BatchSettings>(settings["normal_batch"], materials),
                    _shitBatch = ReadBatch<BatchSettings>(settings["noise_batch"], materials),
                    _flareOverlapSettings = ReadBatch<FlareOverlapSettings>(settings["overlap_batch"], materials),
                };
                // These three values exist only on the overlap settings, so ReadBatch does not
                // read them.
                JToken overlap = settings["overlap_batch"];
                _settings._flareOverlapSettings._maxNeighborCount = (int)overlap["max_neighbor_count"];
                _settings._flareOverlapSettings._searchRange = F(overlap["search_range"]);
                _settings._flareOverlapSettings._maxScaleMultiplier = F(overlap["max_scale_multiplier"]);
                Require(_settings.IsPopulated, "incomplete native settings");

                // A private storage and renderer, separate from the game's FlareManager, which
                // GlobalState only reports on.
                _storage = new LightStorage();
                _renderer = new FlareRenderer(_storage);
                _renderer.RegisterBatch(FlareType.Normal, new FlareBatch(atlas, _settings.NormalBatch, _storage));
                _renderer.RegisterBatch(FlareType.NoisedCloud, new FlareBatch(atlas, _settings.ShitBatch, _storage));
                // Three batches are registered, but package flares are limited to Normal and
                // NoisedCloud below, so the FlashLightTyndall batch receives no flares from the
                // package.
                _renderer.RegisterBatch(FlareType.FlashLightTyndall, new FlashLightBatch(atlas, _settings.FlareOverlapSettings, _storage));

                // Proxies sit under the runner and stay inactive. They exist only as transforms
                // that carry lamp positions, and Stop destroys them.
                _proxies = new GameObject("Original flare positions");
                _proxies.transform.SetParent(transform, false);
                _proxies.SetActive(false);
                int sourceLights = 0, flareCount = 0, boundOriginal = 0;
                foreach (JToken light in (JArray)data["lights"])
                {
                    sourceLights++;
                    // Disabled or inactive lights still count toward sourceLights in the debug log
                    // but get no lamp.
                    if (!(bool)light["enabled"] || !(bool)light["active_in_hierarchy"])
                    {
                        continue;
                    }
                    string scene = (string)light["scene"];
                    string path = (string)light["hierarchy_path"];
                    Require(Array.IndexOf(Map.AllSceneNames, scene) >= 0, "light outside map");
                    Transform parent = _proxies.transform;
                    // The chain runs from root to leaf, and each node is nested under the previous
                    // one, so the last node's world position combines every stored local
                    // transform. That leaf becomes the lamp position.
                    foreach (JToken node in (JArray)light["transform_chain"])
                    {
                        GameObject proxy = new GameObject("Flare position");
                        proxy.transform.SetParent(parent, false);
                        proxy.transform.localPosition = V3(node["position"]);
                        proxy.transform.localRotation = new Quaternion(F(node["rotation"][0]), F(node["rotation"][1]), F(node["rotation"][2]), F(node["rotation"][3]));
                        proxy.transform.localScale = V3(node["scale"]);
                        parent = proxy.transform;
                    }
                    // May be null; the lamp is still kept, and Update then ignores the original's
                    // active state.
                    Transform original = Resolve(scene, path);
                    if (original != null)
                    {
                        // A bound original must lie within 0.02 units of the rebuilt position, or
                        // the whole build fails.
                        Require(Vector3.Distance(original.position, parent.position) < 0.02f, "source position mismatch: " + path);
                        boundOriginal++;
                    }

                    // Taken before the Add, so the lamp, its light slot, its transform and its
                    // flares all share this index.
                    int index = _lamps.Count;
                    Lamp lamp = new Lamp
                    {
                        Name = path,
                        Position = parent,
                        Original = original,
                        CullDistance = F(light["cull_distance"]),
                        OriginalAlpha = F(light["total_alpha"]),
                    };
                    Require(lamp.CullDistance > 0, "invalid cull distance");
                    _lamps.Add(lamp);
                    // Taken by ref so the Add below applies to the storage's own field.
                    ref NativeList<FlareLightData> lights = ref _storage._lights;
                    FlareLightData lightData = new FlareLightData
                    {
                        Alpha = lamp.OriginalAlpha * EquatorProfiles.Value(Intensity[Map.Key]),
                        Scale = F(light["total_scale"]),
                        Enabled = true,
                        WorldPos = parent.position,
                    };
                    lights.Add(ref lightData);
                    // Kept parallel to the light list, one transform per light slot.
                    _storage._transforms.Add(parent);
                    foreach (JToken flareToken in (JArray)light["flares"])
                    {
                        Flare flare = ReadFlare(flareToken);
                        // The texture id must be a valid atlas container index.
                        Require(flare._texId >= 0 && flare._texId < atlas._containers.Length &&
                                (flare.FlareType == FlareType.Normal || flare.FlareType == FlareType.NoisedCloud),
                            "unsupported flare type/atlas index");
                        // Flares point to their light by index, so several flares can share one
                        // lamp.
                        _renderer._batches[flare.FlareType].Add(index, flare);
                        flareCount++;
                    }
                }
                // A package with no active light or no flare fails the build.
                Require(_lamps.Count > 0 && flareCount > 0, "no active flares");
                Plugin.Log.LogDebug(string.Format(
                    "{0} {1} enabled: sourceLights={2} activeLights={3} flares={4} boundOriginals={5} nativeBatches=3 originalTextures={6} isolated=true global={7}",
                    Tag, Map.Key, sourceLights, _lamps.Count, flareCount, boundOriginal, textures.Count, GlobalState()));
            }

            /// <summary>
            /// Splits the path on '/'. The first segment must match exactly one root object in the
            /// scene, else null. The rest are looked up child by child, and a missing child ends
            /// the loop with null. For example, "A/B/C" needs one root named A, then Find("B"),
            /// then Find("C").
            /// </summary>
            private static Transform Resolve(string scene, string path)
            {
                string[] parts = path.Split('/');
                GameObject[] roots = SceneManager.GetSceneByName(scene).GetRootGameObjects()
                    .Where(g => g.name == parts[0]).ToArray();
                if (roots.Length != 1)
                {
                    return null;
                }
                Transform current = roots[0].transform;
                for (int i = 1; i < parts.Length && current != null; i++)
                {
                    current = current.Find(parts[i]);
                }
                return current;
            }

            // ---- cameras --------------------------------------------------

            private void ReconcileCameras(CameraManager manager)
            {
                // The main camera is always wanted. An optic camera is added only while some optic
                // is rendering and that camera is active and enabled.
                List<Camera> desired = new List<Camera>();
                if (manager?.Camera != null)
                {
                    desired.Add(manager.Camera);
                }
                OpticCameraManager optics = manager?.OpticCameraManager;
                if (optics != null && optics.IsAnyOpticCameraRendering && optics.Camera != null &&
                    optics.Camera.isActiveAndEnabled && !desired.Contains(optics.Camera))
                {
                    desired.Add(optics.Camera);
                }
                // Snapshot with ToArray because the loop removes from _cameras. Destroyed or
                // no-longer-wanted cameras are removed from the renderer before new ones are
                // added.
                foreach (Camera old in _cameras.Where(c => c == null || !desired.Contains(c)).ToArray())
                {
                    _renderer.RemoveCamera(old);
                    _cameras.Remove(old);
                }
                foreach (Camera camera in desired.Where(c => !_cameras.Contains(c)))
                {
                    // Each new camera gets its own renderer with a named command buffer.
                    GameCameraRenderer renderer = new GameCameraRenderer(camera);
                    renderer.CommandBuffer.name = "ArenaMapPort MultiFlare " + Map.Key;
                    _renderer.AddCamera(renderer);
                    _cameras.Add(camera);
                    Plugin.Log.LogDebug(string.Format("{0} camera={1} id={2} hdr={3} ssaa={4}",
                        Tag, camera.name, camera.GetInstanceID(), camera.allowHDR, renderer._ssaa != null));
                }
            }

            // ---- player-dependent native settings and coroutines ----------

            private void UpdateProtection(CameraManager manager)
            {
                // The night-vision flag is refreshed every frame, while player-bound state is
                // rebuilt only when the main player changes.
                _settings.IsNvEnabled = manager?.NightVision != null && manager.NightVision.On;
                Player current = Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance.MainPlayer : null;
                if (_player == current)
                {
                    return;
                }
                ReleasePlayer();
                _player = current;
                // With no player the protection factor is 0.
                _settings.SetBlindnessProtectionFactor(_player == null ? 0.0f : _player.GetBlindnessProtection());
                if (_player == null)
                {
                    return;
                }
                _blindness = new FlareBlindnessController(this, _settings, _player.GetBlindnessProtection());
                // Unsubscribed in ReleasePlayer, which runs on player change and in Stop.
                _player.OnBlindnessProtectionChanged += OnProtection;
            }

            /// <summary>
            /// A value near zero disables the blindness controller; any other value enables it with
            /// that value.
            /// </summary>
            private void OnProtection(float value)
            {
                if (Mathf.Approximately(value, 0.0f))
                {
                    _blindness?.Disable();
                }
                else
                {
                    _blindness?.Enable(value);
                }
            }

            private void ReleasePlayer()
            {
                // ReferenceEquals bypasses any overloaded equality, so the handler is removed
                // whenever a reference is still held.
                if (!ReferenceEquals(_player, null))
                {
                    _player.OnBlindnessProtectionChanged -= OnProtection;
                }
                _blindness?.TryStopRoutine();
                _blindness = null;
                _player = null;
            }

            // ---- native package reconstruction ----------------------------

            private static T ReadBatch<T>(JToken data, Dictionary<string, Material> materials) where T : BatchSettings, new()
            {
                // Capacity must be 1 to 8192. An unknown material id throws from the dictionary
                // lookup and also ends in Fail.
                int capacity = (int)data["capacity"];
                Require(capacity > 0 && capacity <= 8192, "invalid batch capacity");
                T settings = new T();
                settings._capacity = capacity;
                settings._material = materials[(string)data["material_id"]];
                settings._blindProtectionAlphaFactor = F(data["blind_protection_alpha_factor"]);
                settings._blindProtectionSizeFactor = F(data["blind_protection_size_factor"]);
                return settings;
            }

            /// <summary>
            /// Requires max_dist to exceed min_dist and min_scale and min_alpha to be positive, or
            /// the package is rejected.
            /// </summary>
            private static Flare ReadFlare(JToken f)
            {
                Flare flare = new Flare
                {
                    _scale = V2(f["scale"]),
                    _alpha = F(f["alpha"]),
                    _color = C(f["color"]),
                    _flareType = (FlareType)(int)f["flare_type"],
                    _minDist = F(f["min_dist"]),
                    _maxDist = F(f["max_dist"]),
                    _minScale = F(f["min_scale"]),
                    _maxScale = F(f["max_scale"]),
                    _minAlpha = F(f["min_alpha"]),
                    _maxAlpha = F(f["max_alpha"]),
                    _texId = (int)f["tex_id"],
                };
                Require(flare._maxDist > flare._minDist && flare._minScale > 0 && flare._minAlpha > 0, "invalid native flare division");
                return flare;
            }

            /// <summary>
            /// The path must be a single file directly under "textures/": Substring(9) removes that
            /// nine-character prefix and must equal the file name, so "textures/a.dds" passes and
            /// "textures/sub/a.dds" fails.
            /// </summary>
            private Texture2D ReadTexture(string dir, JToken t)
            {
                string file = (string)t["file"];
                Require(file != null && file.StartsWith("textures/", StringComparison.Ordinal) && Path.GetFileName(file) == file.Substring(9), "texture filename");
                byte[] bytes = File.ReadAllBytes(Path.Combine(dir, file));
                using (SHA256 sha = SHA256.Create())
                {
                    // The SHA-256 is turned into hex without dashes and compared
                    // case-insensitively with the package value.
                    Require(string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), (string)t["sha256"], StringComparison.OrdinalIgnoreCase), "texture hash");
                }
                int width = (int)t["width"];
                int height = (int)t["height"];
                int mipCount = (int)t["mip_count"];
                // Only BC7 textures are accepted, with sides from 1 to 8192, 1 to 14 mips and a
                // byte count equal to the file length.
                Require(width > 0 && width <= 8192 && height > 0 && height <= 8192 && mipCount > 0 && mipCount <= 14 &&
                        (int)t["format"] == (int)TextureFormat.BC7 && (int)t["byte_count"] == bytes.Length, "unsupported texture layout");
                Texture2D texture = new Texture2D(width, height, TextureFormat.BC7, mipCount, (bool)t["linear"]);
                _assets.Add(texture);
                texture.name = "ArenaMapPort Flare " + (string)t["name"];
                texture.LoadRawTextureData(bytes);
                // Uploads the raw data without rebuilding mipmaps and makes the texture
                // non-readable, dropping its CPU copy.
                texture.Apply(false, true);
                texture.filterMode = (FilterMode)(int)t["filter_mode"];
                texture.wrapModeU = (TextureWrapMode)(int)t["wrap_u"];
                texture.wrapModeV = (TextureWrapMode)(int)t["wrap_v"];
                texture.wrapModeW = (TextureWrapMode)(int)t["wrap_w"];
                texture.anisoLevel = (int)t["aniso_level"];
                texture.mipMapBias = F(t["mip_map_bias"]);
                return texture;
            }

            private Material ReadMaterial(JToken source, Dictionary<string, Texture2D> textures)
            {
                string shaderName = (string)source["shader"];
                // Only two shader names are allowed, and each must exist and be supported here.
                Require(shaderName == "Custom/multiFlare" || shaderName == "Custom/ShitOnScreen", "unsupported shader");
                Shader shader = Shader.Find(shaderName);
                Require(shader != null && shader.isSupported, "native shader unavailable: " + shaderName);
                Material material = new Material(shader);
                _assets.Add(material);
                material.name = "ArenaMapPort " + (string)source["name"];
                material.renderQueue = (int)source["render_queue"];
                material.shaderKeywords = source["keywords"].Values<string>().ToArray();
                foreach (JProperty property in ((JObject)source["floats"]).Properties())
                {
                    material.SetFloat(property.Name, F(property.Value));
                }
                foreach (JProperty property in ((JObject)source["colors"]).Properties())
                {
                    material.SetColor(property.Name, C(property.Value));
                }
                // Each texture property must exist on the shader, and its texture id must be among
                // the loaded textures.
                foreach (JToken binding in (JArray)source["textures"])
                {
                    string property = (string)binding["property"];
                    Require(material.HasProperty(property), "missing texture property " + property);
                    material.SetTexture(property, textures[(string)binding["texture_id"]]);
                    material.SetTextureScale(property, V2(binding["scale"]));
                    material.SetTextureOffset(property, V2(binding["offset"]));
                }
                return material;
            }

            // ---- diagnostics ----------------------------------------------

            internal void Probe()
            {
                // Before a build, or after a failure, logs only the enabled and failed state.
                if (_renderer == null)
                {
                    Plugin.Log.LogDebug(string.Format("{0} {1} enabled=false failed={2} global={3}", Tag, Map.Key, _failed, GlobalState()));
                    return;
                }
                Camera camera = _cameras.FirstOrDefault();
                Plugin.Log.LogDebug(Tag + " " + Map.Key + " lights=" + _lamps.Count + " cameras=" + _cameras.Count +
                    " frames=" + _frames + " " + string.Format("intensity={0:F3} batches={1} ", EquatorProfiles.Value(Intensity[Map.Key]), _batchSummary) +
                    string.Format("nv={0} global={1}", _settings.NormalBatch.IsNvEnabled, GlobalState()));
                // Lists the six lamps nearest the first tracked camera. With no camera every key
                // is 0, so the first six in list order are shown, with distance -1.
                foreach (Lamp lamp in _lamps.OrderBy(l => camera == null ? 0.0f : (l.Position.position - camera.transform.position).sqrMagnitude).Take(6))
                {
                    Plugin.Log.LogDebug(string.Format("{0} lamp={1} pos={2} distance={3:F2}", Tag, lamp.Name, lamp.Position.position.ToString("F3"),
                        camera == null ? -1.0f : Vector3.Distance(lamp.Position.position, camera.transform.position)));
                }
            }

            /// <summary>
            /// Reports the game's global FlareManager for comparison only; nothing here changes it.
            /// </summary>
            private static string GlobalState()
            {
                FlareManager manager = FlareManager._instance;
                return manager == null ? "absent" : "initialized:" + manager.IsInitialized + "/lights:" +
                    (manager.IsInitialized ? manager.LightStorage.Count : 0) + "/renderer:" + (manager._flareRenderer)?.GetHashCode();
            }

            /// <summary>
            /// Fields are cleared first, so Update and LateUpdate treat the runner as not built
            /// even if cleanup throws partway. Each step runs through Safe, so one failure does not
            /// skip the rest; messages are gathered and logged as one warning.
            /// </summary>
            private void Stop()
            {
                FlareRenderer renderer = _renderer;
                LightStorage storage = _storage;
                _renderer = null;
                _storage = null;
                List<string> failures = new List<string>();
                void Safe(Action action)
                {
                    try { action(); } catch (Exception ex) { failures.Add(ex.Message); }
                }
                Safe(ReleasePlayer);
                if (renderer != null)
                {
                    foreach (FlareBatch batch in renderer.GetBatches().Cast<FlareBatch>())
                    {
                        // Pending batch jobs are completed before camera renderers and batches are
                        // disposed.
                        Safe(delegate { batch._handle.Complete(); });
                    }
                    foreach (CameraRenderer cameraRenderer in renderer._cameraRenderers.ToArray())
                    {
                        Safe(cameraRenderer.Dispose);
                    }
                    renderer._cameraRenderers.Clear();
                    foreach (FlareBatch batch in renderer.GetBatches().Cast<FlareBatch>().ToArray())
                    {
                        Safe(batch.Dispose);
                    }
                    renderer._batches.Clear();
                }
                if (storage != null)
                {
                    Safe(storage.Dispose);
                }
                _settings = null;
                _cameras.Clear();
                _lamps.Clear();
                if (_proxies != null)
                {
                    Safe(delegate { UnityEngine.Object.DestroyImmediate(_proxies); });
                }
                _proxies = null;
                // Destroyed in reverse order of creation; entries Unity already reports as
                // destroyed are skipped.
                for (int i = _assets.Count - 1; i >= 0; i--)
                {
                    if (_assets[i] == null) continue;
                    UnityEngine.Object asset = _assets[i];
                    Safe(delegate { UnityEngine.Object.Destroy(asset); });
                }
                _assets.Clear();
                // The release line is logged only when a renderer had been built.
                if (renderer != null)
                {
                    Plugin.Log.LogDebug(string.Format("{0} {1} released: ownedLights=0 ownedBuffers=0 cleanupFailures={2} global={3} frames={4}",
                        Tag, Map.Key, failures.Count, GlobalState(), _frames));
                }
                if (failures.Count > 0)
                {
                    Plugin.Log.LogWarning("[MultiFlare] cleanup: " + string.Join("; ", failures));
                }
                // Reset so the next build starts its frame count and batch summary fresh.
                _frames = 0;
                _batchSummary = "pending";
            }

            /// <summary>
            /// Clears the static reference only if it still points here, so it never drops a
            /// different runner.
            /// </summary>
            private void OnDestroy()
            {
                Stop();
                if (ReferenceEquals(_runner, this))
                {
                    _runner = null;
                }
            }
        }
    }
}
