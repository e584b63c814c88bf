/*
 * Loads a per-map acoustics package from JSON beside the plugin assembly, checks each referenced
 * file by length and SHA-256, and builds a hidden hierarchy of trigger colliders, trigger areas,
 * rooms, portals and one cross-scene group that replaces the spatial audio system's location data
 * before native initialization. Prepare must run first: it registers the single global State,
 * swaps in location info, occlusion settings and pool config, and links a 30-second cancellation
 * to the caller's token. ObserveInitialization then awaits the native task and compares the loaded
 * bake counts with the package. Any failure in either step calls Release, so playback stays
 * unoccluded. RoomToneRunner later decodes WAV room tones on the main thread once the raid has
 * started, and Probe logs diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ArenaMapPort.Shared;
using Audio.AmbientSubsystem;
using Audio.SpatialSystem;
using Audio.SpatialSystem.Data;
using Audio.SpatialSystem.Utils;
using BepInEx.Configuration;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using EFT.DataProviding;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    // Native spatialized-audio replacement. Occlusion, acoustic rooms, and baked
    // transmission routes are AAA's native path.
    internal static partial class NativeSpatialAudio
    {
        internal const string Tag = "[Acoustics]";
        /// <summary>
        /// Per-map toggles keyed by map key, filled by Install; Prepare returns false for any map
        /// that has no entry here or whose entry is off.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> Enabled = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Groups created by BuildGraph. GroupDestroyPrefix uses membership in this set to tell its
        /// own groups apart from the game's groups.
        /// </summary>
        private static readonly HashSet<SpatialAudioCrossSceneGroup> OwnedGroups = new HashSet<SpatialAudioCrossSceneGroup>();
        /// <summary>
        /// At most one graph exists at a time: Prepare throws while this is set, and the runner,
        /// the scene-unload handler and Probe all read it.
        /// </summary>
        private static State _state;
        internal static State Current { get { return _state; } }

        /// <summary>
        /// Everything one raid's graph owns. The Previous* fields hold the system's values from
        /// before Prepare overwrote them.
        /// </summary>
        internal sealed class State
        {
            internal string MapKey;
            internal SpatialAudioSystem System;
            internal GameObject Root;
            internal SpatialAudioCrossSceneGroup Group;
            internal SpatialAudioLocationInfo Info, PreviousInfo;
            internal AudioOcclusionSettings Settings, PreviousSettings;
            internal SpatialAudioPoolsConfig PreviousPools;
            internal CancellationTokenSource Cancellation;
            internal CancellationToken CallerToken;
            internal RoomToneController RoomTones;
            internal string PackageDirectory;
            /// <summary>
            /// Set when the audio configuration changes; the runner then releases and rebuilds the
            /// tone controller on its next qualifying frame.
            /// </summary>
            internal bool RefreshTones;
            /// <summary>
            /// Ready is set once BuildGraph succeeds, and Finished once ObserveInitialization's
            /// count checks pass; the runner and Probe both wait for Finished.
            /// </summary>
            internal bool Ready, Finished, Released;
            internal JObject Data;
            internal SpatialAudioDataContainer Container;
            internal AmbientBusLease IndoorBus;
            /// <summary>
            /// Clips created by ReadClip during room-tone startup; ReleaseRoomTones destroys them
            /// and empties the list.
            /// </summary>
            internal readonly List<AudioClip> Clips = new List<AudioClip>();
            /// <summary>
            /// Maps each room's ambient data object to its clip id. The RoomTone of each entry
            /// stays null until the runner loads the clips.
            /// </summary>
            internal readonly Dictionary<RoomAmbientData, string> ToneBindings = new Dictionary<RoomAmbientData, string>();
        }

        /// <summary>
        /// Must run once at plugin start, because it adds the runner component and subscribes to
        /// the scene and audio events.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // Binds one toggle for each of the four maps, in a config section named after the map
            // key.
            foreach (var map in new[] { ArenaMapRegistry.Equator, ArenaMapRegistry.Bay5, ArenaMapRegistry.AirPit, ArenaMapRegistry.Bowl })
                Enabled[map.Key] = Plugin.Instance.Settings.Bind("Audio (" + map.Key + ")", "NativeSpatialAudio", true, "Use original rooms, openings and baked sound paths for native wall/room attenuation and room tones. Takes effect next raid. Missing or invalid data retains unoccluded playback.");

            // EFT destroys source components when an embedded source prefab is hidden.
            // Preserve the single retained AAA graph if its first scene is suppressed.
            harmony.Patch(AccessTools.Method(typeof(SpatialAudioCrossSceneGroup), "OnDestroy"), prefix: new HarmonyMethod(typeof(NativeSpatialAudio), nameof(GroupDestroyPrefix)));
            // Unloading the scripts scene of the map that owns the current state releases that
            // state.
            SceneManager.sceneUnloaded += scene =>
            {
                if (_state != null && ArenaMapRaid.MapForScriptsScene(scene.name)?.Key == _state.MapKey) Release(_state, true);
            };
            // The runner sits on the plugin's own object, so its Update keeps running for the
            // whole session, whichever scene is loaded.
            Plugin.Instance.gameObject.AddComponent<RoomToneRunner>();
            // Unity destroys audio sources while changing devices/configuration. Rebuild the
            // tone controller after that reset; its state is source-backed and not persisted.
            AudioSettings.OnAudioConfigurationChanged += _ => { if (_state?.RoomTones != null) _state.RefreshTones = true; };
        }

        /// <summary>
        /// Harmony prefix on the group's OnDestroy. For a group built here it removes the group
        /// from OwnedGroups and from the global group list, then returns false so the original
        /// OnDestroy is skipped. For any other group it returns true and the original runs
        /// unchanged.
        /// </summary>
        private static bool GroupDestroyPrefix(SpatialAudioCrossSceneGroup __instance)
        {
            if (!OwnedGroups.Remove(__instance)) return true;
            SpatialAudioCrossSceneGroup.AllCrossGroups.Remove(__instance);
            return false;
        }

        /// <summary>
        /// Returns false and leaves the system untouched when there is no current map or its toggle
        /// is off. On success it replaces the caller's token with a linked one, so later work is
        /// cancelled either by the caller or by the 30-second limit.
        /// </summary>
        internal static bool Prepare(SpatialAudioSystem system, ref CancellationToken token, out State state)
        {
            state = null;
            var key = ArenaMapRaid.CurrentMap?.Key;
            if (key == null || !Enabled.TryGetValue(key, out var enabled) || !enabled.Value) return false;
            try
            {
                if (_state != null) throw new InvalidOperationException("An owned acoustic graph already exists");
                // The package directory is <plugin assembly folder>/acoustics/<map key>;
                // spatial-audio.json inside it is the manifest for everything else.
                var dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "acoustics", key);
                var data = JObject.Parse(File.ReadAllText(Path.Combine(dir, "spatial-audio.json")));
                // A missing field makes the explicit JToken cast throw, and that lands in the
                // catch below like any failed Require.
                Require((int)data["schema_version"] == 1 && (string)data["map_key"] == key, "package identity");
                // CheckedFile returns a verified absolute path, and that path is what gets stored
                // as the bake data path.
                var bakePath = CheckedFile(dir, (JObject)data["bake"]);
                Require(data["systems"].Count() == 1 && data["groups"].Count() == 1, "one native graph required");
                // Refuses to build when room or portal components already exist in the loaded
                // scenes, so only one graph ever feeds the system.
                Require(!UnityEngine.Object.FindObjectsOfType<SpatialAudioRoom>().Any() && !UnityEngine.Object.FindObjectsOfType<BaseSpatialAudioPortal>().Any(), "foreign acoustic graph present");

                // The previous values are captured before any of them is overwritten, and _state
                // is set straight away, so a failure at any later step still reaches Release
                // through the catch.
                state = new State { MapKey = key, System = system, Data = data, CallerToken = token, PreviousInfo = system._locationInfo, PreviousSettings = system.OcclusionSettings, PreviousPools = system.poolsConfig };
                _state = state;
                state.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Callers have bounded wall-clock deadlines. Route this through the same
                // task cancellation/reset/fallback path instead of racing a timer thread.
                state.Cancellation.CancelAfter(TimeSpan.FromSeconds(30));

                // A fresh location info object is filled from the manifest. Its counts are used
                // again by BuildGraph and ObserveInitialization as the expected totals.
                state.Info = ScriptableObject.CreateInstance<SpatialAudioLocationInfo>();
                var loc = data["systems"][0]["location_info"];
                state.Info.name = (string)loc["name"];
                state.Info.relativeBakeDataPath = bakePath;
                var bs = loc["bake_settings"];
                state.Info.bakeSettings = new LocationBakeSettings
                {
                    maxDepthIndoorToIndoor = (int)bs["max_depth_indoor_to_indoor"],
                    maxDepthIndoorToOutdoor = (int)bs["max_depth_indoor_to_outdoor"],
                    maxDepthOutdoorToOutdoor = (int)bs["max_depth_outdoor_to_outdoor"],
                    maxDistanceOutdoorToOutdoor = (int)bs["max_distance_outdoor_to_outdoor"],
                    maxDistanceIndoorToOutdoor = (int)bs["max_distance_indoor_to_outdoor"],
                    maxDistanceIndoorToIndoor = (int)bs["max_distance_indoor_to_indoor"],
                };
                // The counts are cast to uint, so a negative value in the manifest throws an
                // OverflowException and rejects the package.
                state.Info.roomsCount = (uint)loc["rooms_count"];
                state.Info.portalsCount = (uint)loc["portals_count"];
                state.Info.routesCount = (uint)loc["routes_count"];
                state.Info.roomPairsCount = (uint)loc["room_pairs_count"];
                state.Info.maxRoutesCount = (uint)loc["max_routes_count"];
                state.Info.maxRoutePortalsCount = (uint)loc["max_route_portals_count"];

                // The system gets newly created default occlusion settings rather than any values
                // from the manifest.
                state.Settings = ScriptableObject.CreateInstance<AudioOcclusionSettings>();
                system.OcclusionSettings = state.Settings;
                var pools = data["systems"][0]["pools_config"];
                system.poolsConfig = new SpatialAudioPoolsConfig
                {
                    parallelPropagationCalculatorsPreCacheCount = (int)pools["parallel_propagation_calculators_pre_cache_count"],
                    combinedCalculatorsPreCacheCount = (int)pools["combined_calculators_pre_cache_count"],
                    transmissionCalculatorsPoolCount = (int)pools["transmission_calculators_pool_count"],
                    pendingCompleteCalculatorsCount = (int)pools["pending_complete_calculators_count"],
                };
                // This is the retained authoring block expected by this EFT build; assigning
                // it replaces EFT-created data before initialization/loading.
                system._locationInfo = state.Info;

                // BuildGraph throws on any inconsistency, so Ready and the token swap happen only
                // after the whole graph has been built.
                BuildGraph(state, dir);
                state.Ready = true;
                token = state.Cancellation.Token;
                Plugin.Log.LogDebug($"{Tag} {key}: prepared rooms={state.Info.roomsCount}, portals={state.Info.portalsCount}, " +
                    $"bake pairs={state.Info.roomPairsCount}, routes={state.Info.routesCount}, sha256={(string)data["bake"]["sha256"]}");
                return true;
            }
            catch (Exception ex)
            {
                // Failures before the State is created leave the system unchanged; after that,
                // Release(state, false) handles the teardown.
                Plugin.Log.LogError($"{Tag} Preparation rejected; using unoccluded fallback: {ex}");
                if (state != null) Release(state, false);
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Wraps the game's initialization task. Any exception, including cancellation from inside
        /// the awaited task, goes to the catch, which releases the graph.
        /// </summary>
        internal static async Task ObserveInitialization(Task original, State state)
        {
            // The container is created by EFT before the system; keep a reference without
            // taking ownership/disposing that process-lifetime service.
            state.Container = DataProvider.GetData<SpatialAudioDataContainer>();
            try
            {
                await original;
                // If the caller cancelled, this throws, the catch releases the state, and the
                // rethrow below passes the caller's cancellation on. If only the 30-second limit
                // fired, the caller's token is still live, so the task ends normally after the
                // release and the raid continues unoccluded.
                state.CallerToken.ThrowIfCancellationRequested();
                Require(SpatialAudioSystem.Initialized && !state.Released, "native initialization incomplete");
                var rd = DataProvider.GetData<SpatialAudioDataContainer>();
                // Each loaded collection must match the manifest counts exactly; routes are
                // checked twice, once as RoutesDataCount against the pair count and once as the
                // sum of routes over all pairs.
                Require(rd != null && rd.RoomsByID.Count == (long)state.Info.roomsCount && rd.PortalsByID.Count == (long)state.Info.portalsCount &&
                    rd.RoomPairsByID.Count == (long)state.Info.roomPairsCount && rd.RoutesDataCount == (long)state.Info.roomPairsCount &&
                    rd.RoomPairsByID.Values.Sum(pair => pair.Routes.Length) == (long)state.Info.routesCount, "loaded bake counts differ");
                Require(state.Group.AudioRooms.All(r => r.IsValid), "room initialization failed");
                state.Finished = true;
                // Disarms the 30-second timer so the linked token is not cancelled later in the
                // raid.
                state.Cancellation.CancelAfter(Timeout.Infinite);
                // Loading/initialization can complete on a worker thread. Room-tone source
                // creation, including automatic playback state, therefore waits until the
                // Unity main-thread RoomToneRunner confirms the reset audio pipeline.
                Plugin.Log.LogDebug($"{Tag} {state.MapKey}: native initialized; valid rooms={rd.RoomsByID.Count}, " +
                    $"portals={rd.PortalsByID.Count}, pairs={rd.RoomPairsByID.Count}, routes={rd.RoomPairsByID.Values.Sum(pair => pair.Routes.Length)}; room tones wait for raid start");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"{Tag} Native initialization failed; using unoccluded fallback: {ex}");
                Release(state, true);
                state.CallerToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Builds in dependency order: nodes, colliders, areas (which use colliders), rooms (areas,
        /// clips), portals (rooms, colliders), room connections (portals), then the group. Every
        /// cross-reference is a dictionary lookup, so an unknown id throws KeyNotFoundException.
        /// </summary>
        private static void BuildGraph(State state, string dir)
        {
            state.PackageDirectory = dir;
            var data = state.Data;
            var nodes = new Dictionary<long, GameObject>();
            var colliders = new Dictionary<long, BoxCollider>();
            var areas = new Dictionary<long, AudioTriggerArea>();
            var rooms = new Dictionary<long, SpatialAudioRoom>();
            var portals = new Dictionary<long, SpatialAudioPortal>();
            var clips = new Dictionary<string, AudioClip>();
            // Validate every optional clip in the staging pass; room ScriptableObjects
            // must never bind a clip or component hierarchy from a failed generation.
            foreach (var clip in data["clips"]) { CheckedFile(dir, (JObject)clip["decoded"]); clips.Add((string)clip["id"], null); }

            // The root stays inactive while components are added, so by Unity's rules their Awake
            // and OnEnable wait until it is activated below.
            state.Root = new GameObject("ArenaMapPort Native Acoustics " + state.MapKey);
            state.Root.SetActive(false);
            // The root is moved into the map's scripts scene, the same scene whose unload triggers
            // Release in Install.
            SceneManager.MoveGameObjectToScene(state.Root, SceneManager.GetSceneByName(ArenaMapRaid.CurrentMap.ScriptsSceneName));
            foreach (var node in data["nodes"])
            {
                var obj = new GameObject((string)node["name"]);
                // A null parent_id hangs the node under the root. Otherwise the parent must appear
                // earlier in the node list, or the lookup throws.
                obj.transform.SetParent(node["parent_id"].Type == JTokenType.Null ? state.Root.transform : nodes[(long)node["parent_id"]].transform, false);
                obj.transform.localPosition = Vector(node["position"]);
                var rot = node["rotation"];
                var rotation = new Quaternion((float)rot["x"], (float)rot["y"], (float)rot["z"], (float)rot["w"]);
                // Dot(q, q) is the squared length: 1.005 passes the 0.01 tolerance, while 0.98 is
                // rejected.
                Require(Math.Abs(Quaternion.Dot(rotation, rotation) - 1f) < .01f, "invalid node rotation");
                obj.transform.localRotation = rotation;
                obj.transform.localScale = Vector(node["scale"]);
                Require(obj.transform.localScale.x >= 0f && obj.transform.localScale.y >= 0f && obj.transform.localScale.z >= 0f, "negative node scale");
                obj.layer = (int)node["layer"];
                // active_self is applied per node; nodes only become active in the hierarchy when
                // the root is activated.
                obj.SetActive((bool)node["active_self"]);
                nodes.Add((long)node["id"], obj);
            }
            foreach (var collider in data["colliders"])
            {
                var component = nodes[(long)collider["node_id"]].AddComponent<BoxCollider>();
                component.center = Vector(collider["center"]);
                component.size = Vector(collider["size"]);
                // The x and y sizes must be positive, while z may be zero.
                Require(component.size.x > 0f && component.size.y > 0f && component.size.z >= 0f, "invalid acoustic volume");
                component.isTrigger = (bool)collider["is_trigger"];
                component.enabled = (bool)collider["enabled"];
                // Checked after the assignment, so a collider that is not a trigger rejects the
                // whole package.
                Require(component.isTrigger, "acoustic collider must be a trigger");
                colliders.Add((long)collider["id"], component);
            }
            foreach (var area in data["areas"])
            {
                var component = nodes[(long)area["node_id"]].AddComponent<AudioTriggerArea>();
                component.areaCollider = colliders[(long)area["collider_id"]];
                component._validatePlayerCenterInside = (bool)area["validate_player_center_inside"];
                component.enabled = (bool)area["enabled"];
                areas.Add((long)area["id"], component);
            }
            foreach (var room in data["rooms"])
            {
                var component = nodes[(long)room["node_id"]].AddComponent<SpatialAudioRoom>();
                // Native room ids are shorts; a value out of range throws from the cast.
                component._iD = (short)room["room_id"];
                component.priority = (int)room["priority"];
                component.WallOcclusion = (float)room["wall_occlusion"];
                component.Outdoor = (bool)room["outdoor"];
                component.Isolated = (bool)room["isolated"];
                component._type = (EAudioRoomTypeMask)(int)room["type"];
                component.FitToGeometry = (bool)room["fit_to_geometry"];
                component.OnlyWired = (bool)room["only_wired"];
                component._roomSize = (float)room["room_size"];
                // Bounds takes a size, so the extents are doubled: extents (1, 2, 3) give a size
                // of (2, 4, 6).
                component._bounds = new Bounds(Vector(room["bounds"]["center"]), 2f * Vector(room["bounds"]["extents"]));
                component.Areas = room["area_ids"].Select(id => areas[(long)id]).ToList();
                component.AmbientData = ReadAmbient(room["ambient_data"], clips);
                // The binding is keyed by the ambient data object just created; its RoomTone is
                // null for now, because the clips dictionary holds only placeholders.
                if (room["ambient_data"]["room_tone"].Type != JTokenType.Null)
                    state.ToneBindings.Add(component.AmbientData, (string)room["ambient_data"]["room_tone"]);
                component.Name = (string)room["path"];
                component.enabled = (bool)room["enabled"];
                rooms.Add((long)room["id"], component);
            }
            foreach (var portal in data["portals"])
            {
                var component = nodes[(long)portal["node_id"]].AddComponent<SpatialAudioPortal>();
                component._iD = (short)portal["portal_id"];
                component._transmission = (float)portal["transmission"];
                component.Depth = (float)portal["depth"];
                component.portalName = (string)portal["portal_name"];
                component.FitToGeometry = (bool)portal["fit_to_geometry"];
                component.AutoRotate = (bool)portal["auto_rotate"];
                component.portalType = (BaseSpatialAudioPortal.PortalType)(int)portal["portal_type"];
                component.state = (BaseSpatialAudioPortal.PortalState)(byte)portal["state"];
                component.portalCollider = colliders[(long)portal["collider_id"]];
                component.traversalMaxCost = (float)portal["traversal_max_cost"];
                component.ToOutdoor = (bool)portal["to_outdoor"];
                component.openEnvelope = Curve(portal["open_envelope"]);
                component.closeEnvelope = Curve(portal["close_envelope"]);
                component.openFadeTime = (float)portal["open_fade_time"];
                component.closeFadeTime = (float)portal["close_fade_time"];
                component._connectedRooms = portal["connected_room_ids"].Select(id => rooms[(long)id]).ToList();
                // A null door id is stored as an empty string.
                component.DoorID = (string)portal["door_id"] ?? "";
                component.enabled = (bool)portal["enabled"];
                // A portal that is active in the hierarchy must join exactly two rooms; inactive
                // portals may list any number.
                Require(!(bool)portal["active_in_hierarchy"] || component._connectedRooms.Count == 2, "active portal requires two source rooms");
                portals.Add((long)portal["id"], component);
            }
            // A second pass over the rooms, because connections refer to portals, and those only
            // exist after the portal loop.
            foreach (var room in data["rooms"])
                rooms[(long)room["id"]].roomConnections = room["connections"].Select(c => new SpatialAudioRoom.RoomConnection
                {
                    connectedRoom = rooms[(long)c["room_id"]],
                    connectingPortals = c["portal_ids"].Select(id => (BaseSpatialAudioPortal)portals[(long)id]).ToArray()
                }).ToList();
            var group = data["groups"][0];
            // The group is registered in OwnedGroups before activation, so GroupDestroyPrefix
            // already recognises it if it is destroyed.
            state.Group = nodes[(long)group["node_id"]].AddComponent<SpatialAudioCrossSceneGroup>();
            OwnedGroups.Add(state.Group);
            // Activation comes before the group's room and portal lists are assigned on the next
            // two lines.
            state.Root.SetActive(true);
            state.Group.AudioRooms = group["room_ids"].Select(id => rooms[(long)id]).ToList();
            state.Group.AudioPortals = group["portal_ids"].Select(id => (BaseSpatialAudioPortal)portals[(long)id]).ToList();
            // A room or portal that ended up inactive, disabled or invalid after activation
            // rejects the package.
            Require(state.Group.AudioRooms.All(r => r.isActiveAndEnabled && r.IsRoomValid()), "invalid active room");
            Require(state.Group.AudioPortals.All(p => p.isActiveAndEnabled && p.FrontRoom.isActiveAndEnabled && p.BackRoom.isActiveAndEnabled), "invalid active portal");
            // Duplicate ids shrink the distinct count, so both duplicates and missing entries fail
            // against the manifest counts.
            Require(state.Group.AudioRooms.Select(r => r.ID).Distinct().Count() == (long)state.Info.roomsCount &&
                state.Group.AudioPortals.Select(p => p.ID).Distinct().Count() == (long)state.Info.portalsCount, "graph identity/count mismatch");
            // Pushes the new transforms to the physics engine so the trigger colliders are in
            // place for physics queries.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// An unknown room_tone id throws KeyNotFoundException; the precipitation range is read
        /// from a two-element array.
        /// </summary>
        private static RoomAmbientData ReadAmbient(JToken d, Dictionary<string, AudioClip> clips)
        {
            return new RoomAmbientData
            {
                FadeInSeconds = (float)d["fade_in_seconds"], FadeOutSeconds = (float)d["fade_out_seconds"],
                RoomToneVolume = (float)d["room_tone_volume"], RoomTone = d["room_tone"].Type == JTokenType.Null ? null : clips[(string)d["room_tone"]],
                OutdoorAmbientVolume = (float)d["outdoor_ambient_volume"], OutdoorAmbientHighCutFreq = (float)d["outdoor_ambient_high_cut_freq"],
                UseVolumeRange = (bool)d["use_volume_range"], PrecipitationVolume = (float)d["precipitation_volume"],
                PrecipitationVolumeRange = new Vector2((float)d["precipitation_volume_range"][0], (float)d["precipitation_volume_range"][1]),
                ReverbPreset = (string)d["reverb_preset"], ReverbSendVolume = (float)d["reverb_send_volume"]
            };
        }

        /// <summary>
        /// Re-verifies the decoded file, then parses a RIFF/WAVE file and accepts only 16-bit PCM
        /// whose channel count, sample rate and frame count match the manifest.
        /// </summary>
        private static AudioClip ReadClip(string dir, JObject clip)
        {
            var item = (JObject)clip["decoded"];
            using (var reader = new BinaryReader(File.OpenRead(CheckedFile(dir, item))))
            {
                Require(new string(reader.ReadChars(4)) == "RIFF", "room tone WAV header");
                // Skips the RIFF size field; chunk bounds are checked against the real stream
                // length instead.
                reader.ReadUInt32();
                Require(new string(reader.ReadChars(4)) == "WAVE", "room tone WAV format");
                int channels = 0, rate = 0; byte[] data = null;
                // Loops while a full 8-byte chunk header remains; unknown chunks are skipped.
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    var id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    Require(size >= 0 && reader.BaseStream.Position + size <= reader.BaseStream.Length, "room tone WAV chunk");
                    // Chunks are padded to an even size: a 15-byte chunk advances 16 bytes.
                    long next = reader.BaseStream.Position + size + size % 2;
                    if (id == "fmt ")
                    {
                        // Format code 1 is uncompressed PCM in the WAV format.
                        Require(size >= 16 && reader.ReadUInt16() == 1, "room tone PCM16 format");
                        channels = reader.ReadUInt16();
                        rate = reader.ReadInt32();
                        // Skips the byte rate and block align fields.
                        reader.ReadUInt32();
                        reader.ReadUInt16();
                        Require(reader.ReadUInt16() == 16, "room tone PCM16 width");
                    }
                    else if (id == "data") data = reader.ReadBytes(size);
                    // Seeking to the precomputed offset also skips any fmt bytes beyond the first
                    // 16.
                    reader.BaseStream.Position = next;
                }
                // The data size must equal frames × channels × 2 bytes, for example 48000 stereo
                // frames give 192000 bytes.
                Require(channels == (int)item["channels"] && rate == (int)item["sampleRate"] && data != null && data.Length == (int)item["frames"] * channels * 2, "room tone decoded dimensions");
                var samples = new float[data.Length / 2];
                // Little-endian signed 16-bit samples are scaled by 1/32768: 0x8000 gives -1.0 and
                // 0x7FFF gives about 0.99997.
                for (int i = 0; i < samples.Length; i++) samples[i] = (short)(data[2 * i] | data[2 * i + 1] << 8) / 32768f;
                // The clip length is given in frames, so the interleaved sample count is divided
                // by the channel count.
                var audio = AudioClip.Create((string)clip["name"], samples.Length / channels, channels, rate, false);
                // A failed upload destroys the clip before throwing, so it is never added to
                // state.Clips.
                if (!audio.SetData(samples, 0)) { UnityEngine.Object.Destroy(audio); throw new InvalidDataException("room tone PCM upload failed"); }
                return audio;
            }
        }

        /// <summary>
        /// Builds weighted keyframes from the manifest; the weighted mode is cast from its integer
        /// value.
        /// </summary>
        private static AnimationCurve Curve(JToken value)
        {
            return new AnimationCurve(value["keys"].Select(k => new Keyframe((float)k["time"], (float)k["value"], (float)k["inSlope"], (float)k["outSlope"], (float)k["inWeight"], (float)k["outWeight"])
            { weightedMode = (WeightedMode)(int)k["weightedMode"] }).ToArray());
        }

        private static Vector3 Vector(JToken value)
        {
            // Accepts either a [x, y, z] array or an object with x, y and z fields.
            var result = value is JArray ? new Vector3((float)value[0], (float)value[1], (float)value[2]) : new Vector3((float)value["x"], (float)value["y"], (float)value["z"]);
            // Any NaN or infinite component makes sqrMagnitude nonfinite; very large values fail
            // too, for example 1e20 squared overflows float to infinity.
            Require(!float.IsNaN(result.sqrMagnitude) && !float.IsInfinity(result.sqrMagnitude), "nonfinite vector");
            return result;
        }

        private static string CheckedFile(string dir, JObject item)
        {
            // The trailing separator stops a sibling folder whose name starts with the same text
            // from passing the prefix test.
            var root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(dir, (string)item["file"]));
            // Rejects a manifest path such as "../x" that resolves outside the package directory;
            // the comparison ignores case.
            Require(path.StartsWith(root, StringComparison.OrdinalIgnoreCase), "package path escaped directory");
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // The length is checked before hashing; the hash is compared as lowercase hex with
                // no dashes.
                Require(stream.Length == (long)item["bytes"], "package length: " + path);
                Require(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == (string)item["sha256"], "package hash: " + path);
            }
            return path;
        }

        private static object Field(object instance, string name)
        {
            // Reads a field by name from the runtime type through reflection; a null instance or a
            // missing field gives null.
            return instance != null ? AccessTools.Field(instance.GetType(), name)?.GetValue(instance) : null;
        }

        internal static void Probe()
        {
            // Runs only with developer options on and after initialization has finished.
            if (!DeveloperOptions.Enabled || _state == null || !_state.Finished || _state.System == null) return;
            var room = _state.System.ListenerCurrentRoom;
            Plugin.Log.LogDebug($"{Tag} listener room={((ISpatialRoom)room)?.ID} name={room?.Name} type={room?.Type} valid={room?.IsValid}; " +
                $"initialized={SpatialAudioSystem.Initialized}; room-tone={_state.RoomTones?._prevEnteredRoom?.ID}");
            // Reads the room's sound player through Field, then logs the first source's playback
            // state together with the mixer's AmbientInVolume level.
            if (_state.RoomTones?._prevEnteredRoom is SpatialAudioRoom toneRoom && Field(toneRoom, "_roomAmbientSoundPlayer") is RoomAmbientSoundPlayer player && player._source != null)
            {
                var source = player._source.source1;
                MonoBehaviourSingleton<BetterAudio>.Instance.Master.GetFloat("AmbientInVolume", out float db);
                Plugin.Log.LogDebug($"{Tag} room-tone clip={source.clip?.name} playing={source.isPlaying} " +
                    $"samples={source.timeSamples} load={source.clip?.loadState} volume={source.volume:F4} " +
                    $"indoorBusDb={db:F1} mixer={source.outputAudioMixerGroup?.name} listenerPaused={AudioListener.pause}");
            }
            RoomReverb.Log();
            SpatialAudioProbe.Log();
            // Logs every room in the owned group with its id, bounds and area count.
            foreach (var r in _state.Group.AudioRooms) Plugin.Log.LogDebug($"{Tag} room {r.ID} '{r.name}' type={r.Type} center={r.Bounds.center:F2} size={r.Bounds.size:F2} areas={r.Areas.Count}");
        }

        /// <summary>
        /// Every validation failure throws InvalidDataException, which the catch blocks in Prepare
        /// and ObserveInitialization turn into the fallback.
        /// </summary>
        internal static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }

        // A resumed/disabled room must not retain a paused AudioSource or a short
        // clip after the generated hierarchy and loaded clips are destroyed.
        private static void ReleaseRoomTones(State state)
        {
            // Each step is wrapped so a failure in one does not skip the rest.
            CleanupStep(() => state.RoomTones?.Dispose());
            state.RoomTones = null;
            // Inactive rooms are included, so a disabled room still gets its source released.
            if (state.Root != null)
                foreach (var room in state.Root.GetComponentsInChildren<SpatialAudioRoom>(true))
                    CleanupStep(() => (Field(room, "_roomAmbientSoundPlayer") as RoomAmbientSoundPlayer)?.TryReleaseSourceIfNotNull());
            // The rooms' clip references are cleared before the clips themselves are destroyed.
            foreach (var binding in state.ToneBindings) binding.Key.RoomTone = null;
            foreach (var clip in state.Clips) if (clip != null) UnityEngine.Object.Destroy(clip);
            state.Clips.Clear();
        }

        // Attempt every end-of-raid/failure resource operation independently, so one
        // teardown error does not stop the later steps from running.
        private static void CleanupStep(Action step)
        {
            // Logs the exception and carries on, so the caller always moves on to its next step.
            try { step(); }
            catch (Exception ex) { Plugin.Log.LogError($"{Tag} Cleanup step: {ex}"); }
        }

        // Starts room tones once the raid has started. The source creation occurs on the
        // main thread after the audio reset instead of on a background thread.
        public sealed class RoomToneRunner : MonoBehaviour
        {
            /// <summary>
            /// Set after a failed startup; it blocks retries until the state becomes null, which
            /// also resets this flag.
            /// </summary>
            private bool _reportedFailure;

            private void Update()
            {
                // _state is read once, so the whole frame works on the same state.
                var state = _state;
                // Both ticks run every frame, including when there is no state.
                RoomReverb.Tick(state);
                RoomShotAcoustics.Tick(state);
                if (state == null) { _reportedFailure = false; return; }
                // Starts only once initialization has finished, no controller exists or a refresh
                // is pending, the game is in the Started state, and the listener is in a valid
                // room.
                if (_reportedFailure || !state.Finished || (state.RoomTones != null && !state.RefreshTones) || !Singleton<AbstractGame>.Instantiated ||
                    Singleton<AbstractGame>.Instance.Status != GameStatus.Started || state.System == null || state.System.ListenerCurrentRoom?.IsValid != true) return;
                try
                {
                    // A refresh releases the old controller, sources and clips before new ones are
                    // built.
                    if (state.RefreshTones) { ReleaseRoomTones(state); state.RefreshTones = false; }
                    var loaded = new Dictionary<string, AudioClip>();
                    // Every clip is read again from disk and checked again, because loaded clips
                    // are destroyed on release.
                    foreach (var clip in state.Data["clips"])
                    {
                        var audio = ReadClip(state.PackageDirectory, (JObject)clip);
                        state.Clips.Add(audio);
                        loaded.Add((string)clip["id"], audio);
                    }
                    // Each bound room's ambient data now points at its decoded clip.
                    foreach (var binding in state.ToneBindings) binding.Key.RoomTone = loaded[binding.Value];
                    // The indoor bus is leased at most once per state, and only when the ambient
                    // profiles do not already lease the In bus for this map.
                    if (state.IndoorBus == null && !AmbientAudioProfiles.LeasesBus(state.MapKey, AmbientBus.In) && MonoBehaviourSingleton<BetterAudio>.Instantiated)
                    {
                        state.IndoorBus = AmbientBusLease.Acquire(MonoBehaviourSingleton<BetterAudio>.Instance.Master, "AmbientInVolume");
                    }
                    state.RoomTones = new RoomToneController();
                    Plugin.Log.LogDebug($"[Acoustics] {state.MapKey}: room-tone controller started after audio reset");
                }
                catch (Exception ex)
                {
                    // A failure stops further attempts for this state instead of retrying and
                    // logging every frame.
                    _reportedFailure = true;
                    Plugin.Log.LogError($"{Tag} Room-tone startup: {ex}");
                }
            }
        }
    }
}
