/*
 * Rebuilds a map's spectator crowd from a gzip-compressed JSON package. Scene hooks registered by
 * Install start preparation on a worker thread, which decompresses, parses and validates the
 * package and starts a texture prefetch; the result sits in a single static slot until Create
 * takes it over. Once the map's design scene is loaded, Create turns that data into textures,
 * materials, meshes and renderer hierarchies under a new root object and hides the original
 * spectator groups; if no worker result arrives in time, the same loading runs on the main thread.
 * Each fan then alternates between an idle clip and a cheer clip on a staggered per-actor cycle,
 * sampled in LateUpdate with frustum culling and distance-based update rates. Every Unity asset
 * made during the build is tracked and destroyed explicitly, both on teardown and on a failed
 * build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;


#pragma warning disable CS0618
namespace ArenaMapPort.Client
{
    /// <summary>
    /// Static members manage one background preparation across scene loads and unloads, while each
    /// instance sits on a crowd root and holds that crowd's assets and animation state.
    /// </summary>
    internal sealed class ArenaSpectators : MonoBehaviour
    {
        private const string Tag = "[Spectator]";
        /// <summary>
        /// Length in seconds of the blend from the other clip's last frame into the current clip;
        /// at 0.15 s into a clip the blend input is 0.5 before SmoothStep.
        /// </summary>
        private const float FadeSeconds = 0.3f;

        // A package being loaded on a worker thread, handed over once the map scene is ready.
        private sealed class Prepared
        {
            /// <summary>
            /// Compared by PrepareInBackground and TakePrepared to decide whether this preparation
            /// matches the map being built.
            /// </summary>
            public readonly string MapKey;
            private readonly string _sceneName;
            private readonly string _folder;
            private readonly string _shared;
            private readonly Task<Loaded> _task;
            /// <summary>
            /// Read and written only under _gate, so Cancel and Work agree on whether a prefetch
            /// may still be started.
            /// </summary>
            private bool _abandoned;
            /// <summary>
            /// Set by Work only while not abandoned; Cancel disposes it and clears it.
            /// </summary>
            private SpectatorTexturePrefetch _textures;
            private readonly object _gate = new object();

            public Prepared(string mapKey, string sceneName, string folder, string shared)
            {
                MapKey = mapKey;
                _sceneName = sceneName;
                _folder = folder;
                _shared = shared;
                // The fields are assigned before the task starts because Work reads them on the
                // other thread; LongRunning asks the default scheduler for a dedicated thread
                // instead of a pool thread.
                _task = Task.Factory.StartNew(delegate { return Work(); },
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }

            // Everything but Unity objects: opening, decompressing, parsing, and starting
            // the texture prefetch in texture-id order.
            private Loaded Work()
            {
                // Every exception becomes Loaded.Error, so the task itself never faults and Join
                // decides how to report the failure.
                try
                {
                    var loaded = LoadPackage(MapKey, _sceneName, _folder, _shared);
                    // Because the abandoned check and the prefetch start share a lock with Cancel,
                    // either Cancel sees the prefetch and disposes it, or Work sees the flag and
                    // starts none.
                    lock (_gate)
                    {
                        // An abandoned preparation still returns its parsed data, but with
                        // Textures left null.
                        if (_abandoned) return loaded;
                        // The prefetch is stored both here, for Cancel, and on the result, so
                        // Create can dispose it when the build ends.
                        _textures = loaded.Textures =
                            new SpectatorTexturePrefetch(loaded.Package, _shared, TextureOrder(loaded.Data), PrefetchBytes);
                        _textures.Start();
                    }
                    return loaded;
                }
                catch (Exception ex) { return new Loaded { Error = ex }; }
            }

            // Waits for the worker up to the given deadline.
            public Loaded Join(int timeoutMs)
            {
                // The message uses integer division, so a 30000 ms deadline reads as 30 s.
                if (!_task.Wait(timeoutMs))
                    throw new TimeoutException("the worker thread did not finish within " + (timeoutMs / 1000) + " s");
                var loaded = _task.Result;
                // The worker's exception is kept as the inner exception, and Describe later
                // unwraps it for the log.
                if (loaded.Error != null)
                    throw new InvalidOperationException(loaded.Error.GetType().Name + ": " + loaded.Error.Message, loaded.Error);
                return loaded;
            }

            // Marks the preparation abandoned and releases any texture prefetch already started,
            // even while the worker is still running.
            public void Cancel()
            {
                // Cancel can run while Work is between parsing and starting the prefetch; the lock
                // orders the two.
                lock (_gate)
                {
                    _abandoned = true;
                    if (_textures != null) _textures.Dispose();
                    _textures = null;
                }
            }
        }

        // Everything the worker thread produced, with no Unity objects: the JSON package,
        // the verified texture package, and whether the image prefetch is still running.
        private sealed class Loaded
        {
            public SpectatorData Data;
            public SpectatorTexturePackage Package;
            /// <summary>
            /// Null when the package was loaded on the main thread, when the preparation was
            /// abandoned, or after ReadTexture gave up on the prefetch.
            /// </summary>
            public SpectatorTexturePrefetch Textures;
            /// <summary>
            /// Measured from opening the file until after ValidateContainer, so it covers
            /// decompression, JSON parsing and validation, but not the texture manifest.
            /// </summary>
            public long ParseTicks;
            public Exception Error;
        }

        // Stopwatch ticks spent on the creating thread, by phase.
        private sealed class LoadTiming
        {
            /// <summary>
            /// Adds up the Join wait and the prefetch's own waits, which are converted from
            /// milliseconds to ticks.
            /// </summary>
            public long WaitTicks;
            public long TexturesTicks;
            public long ActorsTicks;
            public long AudioTicks;
            /// <summary>
            /// True only while the texture prefetch from the worker is in use; ReadTexture clears
            /// it if the prefetch fails.
            /// </summary>
            public bool Worker;
            /// <summary>
            /// Text of the first background failure, kept for the warnings in Create.
            /// </summary>
            public string Fallback;

            /// <summary>
            /// Converts ticks to whole milliseconds with invariant formatting; at a frequency of
            /// 10,000,000, 25,000,000 ticks print as "2500".
            /// </summary>
            private static string Ms(long ticks)
            {
                return (ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency)
                    .ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
            }

            public string Summary(long totalTicks, Loaded loaded)
            {
                // The package reports hashing time in milliseconds, so it is turned into ticks to
                // go through Ms like the other phases; 12 ms at 10 MHz becomes 120,000 ticks and
                // prints as "12".
                var hashTicks = (long)(loaded.Package.HashMilliseconds
                                       * System.Diagnostics.Stopwatch.Frequency / 1000.0);
                return "load total=" + Ms(totalTicks) + " ms (wait=" + Ms(WaitTicks) + ", hash=" + Ms(hashTicks)
                    + ", parse=" + Ms(loaded.ParseTicks) + ", textures=" + Ms(TexturesTicks)
                    + ", actors=" + Ms(ActorsTicks) + ", audio=" + Ms(AudioTicks)
                    + "; hash and parse on the " + (Worker ? "worker" : "main") + " thread, crypto "
                    + loaded.Package.HashProvider + ")";
            }
        }
        /// <summary>
        /// Per-actor animation state, read and written by LateUpdate and UpdateFan.
        /// </summary>
        private sealed class Fan
        {
            /// <summary>
            /// One array per clip, indexed like that clip's tracks, with null where a track's
            /// path_hash is 0.
            /// </summary>
            public Transform[][] Targets;
            public Vector3 Position;
            /// <summary>
            /// A 4 by 6 by 4 box centred 1.2 units above the actor's root, used for the frustum
            /// test.
            /// </summary>
            public Bounds Bounds;
            /// <summary>
            /// Idle time before each cheer, a whole number of idle-clip loops chosen by the seed in
            /// Build.
            /// </summary>
            public float IdleDuration;
            /// <summary>
            /// Phase shift into the idle-plus-cheer cycle, so actors do not cheer in unison.
            /// </summary>
            public float Offset;
            /// <summary>
            /// Animation time before which a visible fan is not sampled again.
            /// </summary>
            public float NextUpdate;
            /// <summary>
            /// Current clip: 0 while idling, 1 while cheering, as counted by CheeringActors.
            /// </summary>
            public int Clip;
            /// <summary>
            /// False after a culled frame, so a fan coming back into view is sampled at once
            /// instead of waiting for NextUpdate.
            /// </summary>
            public bool WasVisible;
        }

        /// <summary>
        /// Deserialized by Newtonsoft's default serializer, so field names must match the JSON
        /// keys.
        /// </summary>
        private sealed class SpectatorData
        {
            /// <summary>
            /// LoadPackage requires schema 4 and a source_count equal to the number of actors.
            /// </summary>
            public int schema, source_count;
            public string map, source_scene, texture_manifest_sha256;
            /// <summary>
            /// Checked by ValidateContainer: an unrotated or unit rotation, unit scale, and finite
            /// values.
            /// </summary>
            public Placement container;
            public Actor[] actors;
            public Dictionary<string, MeshData> meshes;
            public Dictionary<string, MaterialData> materials;
            public Dictionary<string, TextureData> textures;
            /// <summary>
            /// LoadPackage requires exactly two clips, idle at index 0 and cheer at index 1.
            /// </summary>
            public Clip[] clips;
        }

        private sealed class Placement
        {
            /// <summary>
            /// Position and scale hold 3 floats and rotation holds 4, in x, y, z, w order as read
            /// by Q.
            /// </summary>
            public float[] position, rotation, scale;
        }

        private sealed class Actor
        {
            /// <summary>
            /// Only its low 32 bits seed the actor's stagger in Build.
            /// </summary>
            public long source_id;
            public string name;
            /// <summary>
            /// Ordered so that each node's parent comes before it, with the root first.
            /// </summary>
            public Node[] nodes;
            public Part[] parts;
        }

        private sealed class Node
        {
            public string name;
            /// <summary>
            /// Key that animation tracks use to find this node.
            /// </summary>
            public uint path_hash;
            /// <summary>
            /// -1 for the first node; any other node must name an earlier index.
            /// </summary>
            public int parent;
            public float[] position, rotation, scale;
        }

        private sealed class Part
        {
            /// <summary>
            /// Indices into the actor's nodes: the node that holds the renderer, and the root bone
            /// for skinned parts.
            /// </summary>
            public int node, root;
            /// <summary>
            /// Node indices used as bones; an empty array makes a static MeshFilter and
            /// MeshRenderer instead.
            /// </summary>
            public int[] bones;
            public string mesh_id;
            /// <summary>
            /// Material ids in renderer slot order.
            /// </summary>
            public string[] materials;
        }

        private sealed class MeshData
        {
            public string name;
            /// <summary>
            /// Each inner array is one vector per vertex, with 3 floats for vertices and normals, 4
            /// for tangents and 2 for uv.
            /// </summary>
            public float[][] vertices, normals, tangents, uv;
            /// <summary>
            /// Weights give four influences per vertex; each bindpose is 16 floats in row-major
            /// order.
            /// </summary>
            public float[][] weights, bindposes;
            /// <summary>
            /// Bone indices per vertex, paired one-to-one with weights.
            /// </summary>
            public int[][] indices;
            /// <summary>
            /// One index array per submesh.
            /// </summary>
            public int[][] triangles;
        }

        private sealed class MaterialData
        {
            public string name, shader;
            /// <summary>
            /// A negative value keeps the shader's own render queue.
            /// </summary>
            public int queue;
            public string[] keywords;
            public Dictionary<string, float> floats;
            public Dictionary<string, float[]> colors;
            public Dictionary<string, TexEnv> textures;
        }

        private sealed class TextureData
        {
            public string name;
            /// <summary>
            /// Selects linear rather than sRGB data for both 2D textures and cubemaps.
            /// </summary>
            public bool linear;
            /// <summary>
            /// Cast straight to TextureWrapMode and FilterMode.
            /// </summary>
            public int wrap, filter;
            /// <summary>
            /// One file makes a 2D texture; six make a cubemap, in CubemapFace order; any other
            /// count aborts the build.
            /// </summary>
            public string[] files;
        }

        private sealed class TexEnv
        {
            /// <summary>
            /// Id is a key into the package's textures; scale and offset hold 2 floats each.
            /// </summary>
            public string id;
            public float[] scale, offset;
        }

        private sealed class Clip
        {
            public string name;
            /// <summary>
            /// Duration is in seconds, and frames is the number of samples stored per track.
            /// </summary>
            public float duration;
            public int frames;
            public Track[] tracks;
        }

        private sealed class Track
        {
            /// <summary>
            /// A path_hash of 0 marks a track with no target. Kind 2 is a rotation with 4 floats
            /// per frame, kind 1 a position, and any other kind a scale, each with 3 floats per
            /// frame.
            /// </summary>
            public uint path_hash;
            public int kind;
            public float[] values;
        }

        // Each map's own activity script, keyed by the runtime scene that carries it.
        private static string DesignScene(string key)
        {
            // A null or unknown key falls to default and returns null, which PrepareInBackground
            // and ShouldBuild treat as a map without a crowd.
            switch (key)
            {
                case "arena_airpit": return "Arena_Airpit_DesignStuff";
                case "arena_equator": return "Arena_Equator_DesignStuff";
                case "arena_bay5": return "Arena_Bay5_DesignStuff";
                case "arena_bowl": return "Arena_Bowl_DesignStuff";
                default: return null;
            }
        }

        /// <summary>
        /// Name of the crowd root; ShouldBuild looks for it to avoid building the same crowd twice.
        /// </summary>
        private static string ActorName(string mapKey) { return "ArenaMapPort_Spectators_" + mapKey; }

        /// <summary>
        /// Every asset created through Own, to be destroyed by DisposeOwnedAssets.
        /// </summary>
        private readonly List<UnityEngine.Object> _assets = new List<UnityEngine.Object>();
        private readonly List<Fan> _fans = new List<Fan>();
        /// <summary>
        /// Reused every frame for the camera frustum, so LateUpdate allocates no array.
        /// </summary>
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// The package's two clips, index 0 idle and index 1 cheer.
        /// </summary>
        private Clip[] _clips;
        /// <summary>
        /// Time.time when Build finished; animation time counts from here.
        /// </summary>
        private float _started;
        /// <summary>
        /// Keeps LateUpdate idle until Build completes, and again after the assets are disposed.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// Diagnostic counters set by Build, Create and LateUpdate; VisibleActors and
        /// CheeringActors are recounted each frame, while CompletedTransitions keeps growing.
        /// </summary>
        public int ActorCount;
        public int RendererCount;
        public int SharedMeshCount;
        public int SharedMaterialCount;
        public int VisibleActors;
        public int CheeringActors;
        public int CompletedTransitions;
        public float AnimationUpdateMilliseconds;
        public string MapKey;
        /// <summary>
        /// Counts only original groups that were active before Create hid them.
        /// </summary>
        public int OriginalGroupsDisabled;

        // Deadline for waiting on the worker thread or on a single prefetched texture.
        private const int JoinTimeoutMs = 30000;

        /// <summary>
        /// At most one preparation is held; replacing or taking it cancels any other.
        /// </summary>
        private static Prepared _prepared;
        private static string PluginDirectory()
        {
            // Falls back to an empty string, which makes the spectator paths relative.
            return Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
        }

        internal static void Install()
        {
            // Guards against subscribing the scene handlers twice.
            if (_installed) return;
            _installed = true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnScriptsSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnScriptsSceneUnloaded;
        }

        // The load of a map's Scripts scene starts preparing its crowd in the background,
        // replacing whatever preparation had already begun; scenes that belong to no map
        // leave the current preparation alone.
        private static void OnScriptsSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            try
            {
                var map = ArenaMapRaid.MapForScriptsScene(scene.name);
                // MapForScriptsScene returns null for scenes that belong to no map; restart: true
                // discards even a preparation for the same map.
                if (map != null) PrepareInBackground(map.Key, restart: true);
            }
            catch (Exception ex)
            {
                // Preparation is an optimisation; the load-time path builds without it.
                Plugin.Log.LogDebug(Tag + " the background start was skipped (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        // Unloading a map's Scripts scene cancels any preparation still held.
        private static void OnScriptsSceneUnloaded(UnityEngine.SceneManagement.Scene scene)
        {
            try
            {
                // Only unloads of a map's Scripts scene drop the held preparation.
                if (ArenaMapRaid.MapForScriptsScene(scene.name) != null) DiscardPrepared();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug(Tag + " the prepared crowd could not be discarded (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        // Starts preparing the current map's crowd early, keeping a preparation already
        // running for the same map.
        internal static void Prewarm()
        {
            try
            {
                string mapKey, sceneName;
                UnityEngine.SceneManagement.Scene scene;
                // ShouldBuild succeeds only once the design scene is loaded and no crowd root
                // exists yet; restart: false keeps a same-map preparation that is already running.
                if (ShouldBuild(out mapKey, out sceneName, out scene)) PrepareInBackground(mapKey, restart: false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug(Tag + " the background start was skipped (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        private static void PrepareInBackground(string mapKey, bool restart)
        {
            var sceneName = DesignScene(mapKey);
            // Maps without a design scene never get a worker.
            if (sceneName == null) return;
            if (_prepared != null)
            {
                // Any other held preparation, or a same-map one when restarting, is cancelled.
                if (!restart && _prepared.MapKey == mapKey) return;
                DiscardPrepared();
            }
            var spectators = Path.Combine(PluginDirectory(), "spectators");
            var folder = Path.Combine(spectators, mapKey);
            // Without the package file nothing is held, and Create later fails inside LoadPackage,
            // where its catch reports the failure.
            if (!File.Exists(Path.Combine(folder, "spectator.json.gz"))) return;
            // Layout: spectators/<mapKey>/spectator.json.gz for each map, plus spectators/shared
            // for the texture files and manifest.
            _prepared = new Prepared(mapKey, sceneName, folder, Path.Combine(spectators, "shared"));
            Plugin.Log.LogDebug(Tag + " " + mapKey + ": crowd package preparing on a worker thread");
        }

        private static void DiscardPrepared()
        {
            // The slot is cleared before Cancel, so it never points at a cancelled preparation.
            var prepared = _prepared;
            _prepared = null;
            if (prepared != null) prepared.Cancel();
        }

        // Hands over the held preparation if it is for this map; any other is cancelled.
        private static Prepared TakePrepared(string mapKey)
        {
            // The slot is emptied in every case, so a preparation is handed out at most once.
            var prepared = _prepared;
            _prepared = null;
            if (prepared == null) return null;
            if (prepared.MapKey == mapKey) return prepared;
            prepared.Cancel();
            return null;
        }

        // Builds the crowd once the map's design scene is loaded; its animation clock
        // starts when the crowd is built.
        internal static void Create()
        {
            string mapKey, sceneName;
            UnityEngine.SceneManagement.Scene scene;
            // This returns early when the map has no crowd, the design scene is not loaded yet, or
            // the crowd was already built.
            if (!ShouldBuild(out mapKey, out sceneName, out scene)) return;

            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            var timing = new LoadTiming();
            Prepared prepared = null;
            GameObject root = null;
            ArenaSpectators component = null;
            Loaded loaded = null;
            try
            {
                // If nothing was held, one is started and taken straight back, so parsing still
                // happens on a worker and the texture prefetch can overlap with Build.
                prepared = TakePrepared(mapKey);
                if (prepared == null)
                {
                    PrepareInBackground(mapKey, restart: true);
                    prepared = TakePrepared(mapKey);
                }

                var folder = Path.Combine(PluginDirectory(), "spectators", mapKey);
                var shared = Path.Combine(PluginDirectory(), "spectators", "shared");

                if (prepared != null)
                {
                    // Bounded by a deadline, so a worker that does not finish falls back
                    // to the main thread instead of stalling the raid load here.
                    var tick = System.Diagnostics.Stopwatch.GetTimestamp();
                    try
                    {
                        // Join rethrows a worker failure or a timeout, so both land in the catch
                        // below.
                        loaded = prepared.Join(JoinTimeoutMs);
                    }
                    catch (Exception ex)
                    {
                        // The worker may still be running; Cancel stops its prefetch from starting
                        // or disposes it.
                        prepared.Cancel();
                        timing.Fallback = Describe(ex);
                    }
                    timing.WaitTicks += System.Diagnostics.Stopwatch.GetTimestamp() - tick;
                }

                // The fallback when no worker result is available: the same steps, on
                // this thread, without the texture prefetch.
                if (loaded == null) loaded = LoadPackage(mapKey, sceneName, folder, shared);
                // False after any fallback, since only the worker attaches a prefetch.
                timing.Worker = loaded.Textures != null;

                // Its own hierarchy, inside the same runtime scene, so every original
                // group can be hidden.
                root = new GameObject(ActorName(mapKey));
                // Kept inactive until the crowd is built and the originals are hidden, then shown
                // all at once.
                root.SetActive(false);
                // The root is moved into the design scene so ShouldBuild can find it by name
                // there.
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, scene);
                var data = loaded.Data;
                // ValidateContainer has already accepted this transform, with scale fixed at one.
                root.transform.localPosition = V(data.container.position);
                root.transform.localRotation = Q(data.container.rotation);
                root.transform.localScale = V(data.container.scale);

                component = root.AddComponent<ArenaSpectators>();
                component.MapKey = mapKey;
                // Build receives the shared folder, so every texture file is read from
                // spectators/shared rather than the map folder.
                component.Build(loaded, shared, timing);

                // The original spectator groups are hidden so only the rebuilt crowd shows.
                foreach (var found in scene.GetRootGameObjects().Where(x => x.name == "SCAV_SPECTATORS"))
                {
                    if (found.activeSelf) component.OriginalGroupsDisabled++;
                    found.SetActive(false);
                }

                root.SetActive(true);

                // Crowd audio is placed at head height above each fan.
                var fanPositions = component._fans.Select(f => f.Position + Vector3.up * 1.6f).ToArray();
                var audioStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                SpectatorAudio.Create(component, fanPositions);
                SpectatorCrowdBed.Create(component, fanPositions);
                timing.AudioTicks = System.Diagnostics.Stopwatch.GetTimestamp() - audioStarted;
                // The prefetch's own waiting time is added to the wait phase in the summary.
                if (loaded.Textures != null)
                    timing.WaitTicks += (long)(loaded.Textures.WaitMilliseconds * System.Diagnostics.Stopwatch.Frequency / 1000.0);
                Plugin.Log.LogDebug(string.Format("{0} {1}: {2} original fans, {3} renderers; ",
                        Tag, mapKey, component.ActorCount, component.RendererCount)
                    + string.Format("shared {0} meshes, {1} materials; idle/cheer staggered; ",
                        component.SharedMeshCount, component.SharedMaterialCount)
                    + timing.Summary(System.Diagnostics.Stopwatch.GetTimestamp() - started, loaded));
                if (timing.Fallback != null)
                    Plugin.Log.LogWarning(Tag + " the " + mapKey + " crowd could not be prepared in the background ("
                        + timing.Fallback + "); it was loaded on the main thread instead");
            }
            catch (Exception ex)
            {
                // Assets are released explicitly, because Unity calls OnDestroy only on objects
                // that were once active, and the root may have failed while still inactive. A
                // later OnDestroy then finds the list empty.
                if (component != null) component.DisposeOwnedAssets();
                if (root != null) UnityEngine.Object.Destroy(root);
                if (prepared != null) prepared.Cancel();
                Plugin.Log.LogWarning(Tag + " the " + mapKey + " crowd could not be restored ("
                    + ex.GetType().Name + ": " + ex.Message + ")"
                    + (timing.Fallback != null ? "; the background load had reported " + timing.Fallback : "")
                    + "; the raid continues");
            }
            finally
            {
                // Runs whatever the outcome, so the prefetch never outlives the build that
                // consumed it.
                if (loaded != null && loaded.Textures != null) loaded.Textures.Dispose();
            }
        }

        // Decompresses and parses one package (gzip on disk, JSON inside);
        // touches no Unity object, so it is safe on the worker thread.
        private static Loaded LoadPackage(string mapKey, string sceneName, string folder, string shared)
        {
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            SpectatorData data;
            // The four readers are disposed in reverse order of opening; the reader uses a 64 KiB
            // buffer and still honours a byte-order mark.
            using (var file = File.OpenRead(Path.Combine(folder, "spectator.json.gz")))
            using (var gzip = new GZipStream(file, CompressionMode.Decompress))
            using (var text = new StreamReader(gzip, System.Text.Encoding.UTF8, true, 65536))
            using (var json = new JsonTextReader(text))
                data = JsonSerializer.CreateDefault().Deserialize<SpectatorData>(json);
            // The package must be schema 4, for this map and scene, with all sections present, 1
            // to 200 actors matching source_count, and exactly an idle and a cheer clip.
            if (data == null || data.schema != 4 || data.map != mapKey || data.source_scene != sceneName
                || data.container == null || data.actors == null || data.clips == null
                || data.textures == null || data.materials == null || data.meshes == null
                || data.actors.Length < 1 || data.actors.Length > 200
                || data.source_count != data.actors.Length || data.clips.Length != 2)
                throw new InvalidDataException("unsupported spectator package");
            ValidateContainer(data.container);
            // Taken after validation and before the manifest is read, so ParseTicks excludes the
            // texture package.
            var parsed = System.Diagnostics.Stopwatch.GetTimestamp();
            // Built from the shared manifest bytes and the hash named in the package; its hashing
            // time and provider appear in the load summary.
            var package = new SpectatorTexturePackage(
                File.ReadAllBytes(Path.Combine(shared, "spectator-textures.json")),
                data.texture_manifest_sha256);
            return new Loaded { Data = data, Package = package, ParseTicks = parsed - started };
        }

        // Every texture file in scene order, so the worker thread can read them into
        // memory while the main thread is still turning the meshes and materials into assets.
        private static string[] TextureOrder(SpectatorData data)
        {
            // Walks the same unmodified textures dictionary that Build later walks, so files are
            // prefetched in the order they are taken; a cubemap contributes its six files in face
            // order.
            var ids = new List<string>();
            foreach (var item in data.textures)
                foreach (var file in item.Value.files) ids.Add(file);
            return ids.ToArray();
        }

        private static string Describe(Exception exception)
        {
            // Unwraps one level, so a Join failure logs the worker's own exception rather than the
            // InvalidOperationException wrapper.
            var unwrapped = exception.InnerException ?? exception;
            return unwrapped.GetType().Name + ": " + unwrapped.Message;
        }

        // The next image in scene order: from the worker thread's prefetched memory when
        // it worked; otherwise read here. A prefetch that fails part way is given up on
        // for good and the remaining textures are read directly.
        private static byte[] ReadTexture(Loaded loaded, string folder, string file, LoadTiming timing)
        {
            // Create disposes the prefetch in its finally, so it is still live here during Build.
            var prefetch = loaded.Textures;
            if (prefetch != null)
            {
                try
                {
                    return prefetch.Take(file, JoinTimeoutMs);
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept, whether it came from Join or from a
                    // prefetch.
                    if (timing.Fallback == null) timing.Fallback = Describe(ex);
                    timing.WaitTicks += (long)(prefetch.WaitMilliseconds * System.Diagnostics.Stopwatch.Frequency / 1000.0);
                    // Clearing Textures sends every later read to the direct path and stops
                    // Create's finally from disposing the prefetch again.
                    loaded.Textures = null;
                    prefetch.Dispose();
                    timing.Worker = false;
                }
            }
            // The direct read goes through the texture package, which takes the folder and file
            // name.
            return loaded.Package.Read(folder, file);
        }

        /// <summary>
        /// Returns the asset it was given, so constructors can be wrapped inline.
        /// </summary>
        private T Own<T>(T asset) where T : UnityEngine.Object { _assets.Add(asset); return asset; }
        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        /// <summary>
        /// Components are taken in x, y, z, w order and normalized, so rounding in the stored
        /// values does not skew rotations.
        /// </summary>
        private static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]).normalized; }

        private static void ValidateContainer(Placement value)
        {
            // A null array gives a null Length, which is not equal to 3 or 4, so null arrays fail
            // before Concat runs. The squared rotation length must be within 0.002 of 1; (0, 0,
            // 0.7071, 0.7071) gives about 1.0000. Scale must be exactly 1 on every axis.
            if (value.position?.Length != 3 || value.rotation?.Length != 4 || value.scale?.Length != 3
                || value.position.Concat(value.rotation).Concat(value.scale).Any(v => float.IsNaN(v) || float.IsInfinity(v))
                || Math.Abs(value.rotation.Sum(v => v * v) - 1f) > 0.002f
                || value.scale.Any(v => v != 1f))
                throw new InvalidDataException("invalid spectator container transform");
        }

        // Each distinct texture, material, and mesh exists once and is shared by
        // every renderer that refers to its id in the manifest.
        private void Build(Loaded loaded, string folder, LoadTiming timing)
        {
            var data = loaded.Data;
            // Stored before actors are built, because the stagger and initial pose read both
            // clips.
            _clips = data.clips;
            var texturesStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            var textures = new Dictionary<string, Texture>();
            foreach (var item in data.textures)
            {
                var row = item.Value;
                // Apply(true, true) rebuilds the mip chain and makes the texture unreadable, which
                // frees its CPU copy.
                if (row.files.Length == 1)
                {
                    var texture = LoadImage(ReadTexture(loaded, folder, row.files[0], timing), row.linear, true);
                    texture.name = row.name;
                    texture.wrapMode = (TextureWrapMode)row.wrap;
                    texture.filterMode = (FilterMode)row.filter;
                    texture.Apply(true, true);
                    textures.Add(item.Key, Own(texture));
                }
                else if (row.files.Length == 6)
                {
                    Cubemap cube = null;
                    for (var face = 0; face < 6; face++)
                    {
                        // Faces are decoded without mips and destroyed once copied into the
                        // cubemap.
                        var part = LoadImage(ReadTexture(loaded, folder, row.files[face], timing), row.linear, false);
                        try
                        {
                            if (cube == null)
                            {
                                var format = row.linear ? UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm
                                                        : UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;
                                // Created on the first face, using that face's width as its size.
                                // Owning it at creation means DisposeOwnedAssets still releases it
                                // if a later face fails.
                                cube = Own(new Cubemap(part.width, format, UnityEngine.Experimental.Rendering.TextureCreationFlags.MipChain));
                                cube.name = row.name;
                            }
                            // The face index 0 to 5 maps directly onto CubemapFace.
                            cube.SetPixels(part.GetPixels(), (CubemapFace)face);
                        }
                        finally { UnityEngine.Object.Destroy(part); }
                    }
                    cube.Apply(true, true);
                    textures.Add(item.Key, cube);
                }
                else throw new InvalidDataException("unsupported spectator texture dimension");
            }
            var texturesFinished = System.Diagnostics.Stopwatch.GetTimestamp();
            timing.TexturesTicks = texturesFinished - texturesStarted;

            // FindObjectsOfTypeAll also finds shaders that are loaded but unreferenced;
            // Shader.Find is used only when none matches by name.
            var shaders = Resources.FindObjectsOfTypeAll<Shader>();
            var materials = new Dictionary<string, Material>();
            foreach (var item in data.materials)
            {
                var row = item.Value;
                var shader = shaders.FirstOrDefault(s => s != null && s.name == row.shader) ?? Shader.Find(row.shader);
                // A missing or unsupported shader aborts the whole build, and Create's catch then
                // releases everything built so far.
                if (shader == null || !shader.isSupported)
                    throw new InvalidDataException("native shader unavailable: " + row.shader);
                var material = Own(new Material(shader) { name = row.name + " [spectator]", shaderKeywords = row.keywords });
                if (row.queue >= 0) material.renderQueue = row.queue;
                // Only properties the shader declares are set, so extra entries in the package are
                // ignored.
                foreach (var value in row.floats) if (material.HasProperty(value.Key)) material.SetFloat(value.Key, value.Value);
                foreach (var value in row.colors) if (material.HasProperty(value.Key))
                        material.SetColor(value.Key, new Color(value.Value[0], value.Value[1], value.Value[2], value.Value[3]));
                foreach (var value in row.textures)
                    if (material.HasProperty(value.Key))
                    {
                        // An id absent from the textures dictionary throws KeyNotFoundException
                        // and fails the build.
                        material.SetTexture(value.Key, textures[value.Value.id]);
                        material.SetTextureScale(value.Key, new Vector2(value.Value.scale[0], value.Value.scale[1]));
                        material.SetTextureOffset(value.Key, new Vector2(value.Value.offset[0], value.Value.offset[1]));
                    }
                materials.Add(item.Key, material);
            }
            var meshes = new Dictionary<string, Mesh>();
            foreach (var item in data.meshes)
            {
                var row = item.Value;
                // The index format is set before any triangles are assigned; 70,000 vertices, for
                // example, need 32-bit indices.
                var mesh = Own(new Mesh { name = row.name, indexFormat = row.vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 });
                mesh.vertices = row.vertices.Select(V).ToArray();
                mesh.normals = row.normals.Select(V).ToArray();
                mesh.tangents = row.tangents.Select(a => new Vector4(a[0], a[1], a[2], a[3])).ToArray();
                mesh.uv = row.uv.Select(a => new Vector2(a[0], a[1])).ToArray();
                // Each triangle array becomes one submesh, matching the material slots on the
                // renderers.
                mesh.subMeshCount = row.triangles.Length;
                for (var i = 0; i < row.triangles.Length; i++) mesh.SetTriangles(row.triangles[i], i);
                // Meshes without weights stay unskinned.
                if (row.weights != null)
                {
                    var weights = new BoneWeight[row.weights.Length];
                    // Four influences per vertex, with weights[i] and indices[i] read side by
                    // side.
                    for (var i = 0; i < weights.Length; i++) weights[i] = new BoneWeight { weight0 = row.weights[i][0], weight1 = row.weights[i][1], weight2 = row.weights[i][2], weight3 = row.weights[i][3], boneIndex0 = row.indices[i][0], boneIndex1 = row.indices[i][1], boneIndex2 = row.indices[i][2], boneIndex3 = row.indices[i][3] };
                    mesh.boneWeights = weights;
                    // Element r*4+c fills row r and column c, so a[4] becomes row 1, column 0.
                    mesh.bindposes = row.bindposes.Select(a => { var m = new Matrix4x4(); for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) m[r, c] = a[r * 4 + c]; return m; }).ToArray();
                }
                mesh.RecalculateBounds();
                meshes.Add(item.Key, mesh);
            }
            foreach (var actor in data.actors)
            {
                // Each actor needs between 1 and 400 nodes.
                if (actor.nodes.Length < 1 || actor.nodes.Length > 400) throw new InvalidDataException("invalid spectator hierarchy size");
                var nodes = new Transform[actor.nodes.Length];
                // A duplicate path_hash within one actor throws from Add.
                var byPath = new Dictionary<uint, Transform>();
                for (var i = 0; i < nodes.Length; i++)
                {
                    var row = actor.nodes[i];
                    // Because every parent comes earlier in the list, it already exists when its
                    // child is created, and cycles cannot occur.
                    if ((i == 0 && row.parent != -1) || (i > 0 && (row.parent < 0 || row.parent >= i))) throw new InvalidDataException("invalid spectator hierarchy");
                    var node = new GameObject(row.name).transform;
                    // Node 0 hangs under the crowd root; false keeps the local values set on the
                    // next line.
                    node.SetParent(i == 0 ? transform : nodes[row.parent], false);
                    node.localPosition = V(row.position); node.localRotation = Q(row.rotation); node.localScale = V(row.scale);
                    nodes[i] = node; byPath.Add(row.path_hash, node);
                }
                foreach (var part in actor.parts)
                {
                    var holder = nodes[part.node].gameObject;
                    Renderer renderer;
                    // Parts without bones become static MeshFilter and MeshRenderer pairs.
                    if (part.bones.Length == 0)
                    {
                        holder.AddComponent<MeshFilter>().sharedMesh = meshes[part.mesh_id];
                        renderer = holder.AddComponent<MeshRenderer>();
                    }
                    else
                    {
                        var skinned = holder.AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = meshes[part.mesh_id];
                        skinned.bones = part.bones.Select(i => nodes[i]).ToArray();
                        skinned.rootBone = nodes[part.root];
                        skinned.quality = SkinQuality.Bone4;
                        // Fixed 6-unit local bounds, and no bounds updates offscreen, so culling
                        // relies on this box instead of the skinned pose.
                        skinned.localBounds = new Bounds(Vector3.zero, Vector3.one * 6f);
                        skinned.updateWhenOffscreen = false;
                        renderer = skinned;
                    }
                    // Renderer slots follow the part's material ids; an unknown id fails the
                    // build.
                    renderer.sharedMaterials = part.materials.Select(id => materials[id]).ToArray();
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
                    RendererCount++;
                }
                // Casting to uint keeps the low 32 bits, and the product wraps. For source_id 1
                // the seed is 2654435761: seed % 8 is 1, so idle lasts 4 idle-clip loops, and seed
                // & 65535 is 31153, which puts the offset at about 0.4754 of the cycle.
                var seed = unchecked((uint)actor.source_id * 2654435761u);
                // Idle lasts 3 to 10 loops of the idle clip; with a 2 s idle clip and seed % 8 of
                // 1, that is 8 s.
                var idleDuration = _clips[0].duration * (3 + seed % 8);
                // Continuing that example with a 3 s cheer clip gives a cycle of 11 s and an
                // offset of about 5.23 s.
                var fan = new Fan { Position = nodes[0].position, IdleDuration = idleDuration,
                    Offset = (seed & 65535u) / 65536f * (idleDuration + _clips[1].duration),
                    Targets = _clips.Select(c => c.tracks.Select(t => t.path_hash == 0 ? null : byPath[t.path_hash]).ToArray()).ToArray(),
                    Bounds = new Bounds(nodes[0].position + Vector3.up * 1.2f, new Vector3(4f, 6f, 4f)) };
                _fans.Add(fan);
                // initial forces every target to be written, so the first pose is applied even
                // where values happen to match.
                UpdateFan(fan, 0f, true);
            }
            ActorCount = _fans.Count;
            SharedMeshCount = meshes.Count;
            SharedMaterialCount = materials.Count;
            // Measured from the end of texture loading, so this phase also covers materials and
            // meshes.
            timing.ActorsTicks = System.Diagnostics.Stopwatch.GetTimestamp() - texturesFinished;
            _started = Time.time;
            _ready = true;
        }

        // Upper bound on the bytes a texture prefetch holds in memory at once.
        private const long PrefetchBytes = 48L * 1024 * 1024;

        private static bool _installed;

        // Decodes an encoded image into a new texture, destroying it if the bytes
        // are not a valid image.
        private static Texture2D LoadImage(byte[] bytes, bool linear, bool mips)
        {
            // The 2 by 2 size is a placeholder that LoadImage replaces; the texture stays readable
            // so cube faces can be copied with GetPixels.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mips, linear);
            try
            {
                if (!ImageConversion.LoadImage(texture, bytes, false))
                    throw new InvalidDataException("invalid spectator image");
                return texture;
            }
            catch { UnityEngine.Object.Destroy(texture); throw; }
        }

        private void LateUpdate()
        {
            // No animation runs before Build completes or after the assets are disposed.
            if (!_ready) return;
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            var time = Time.time - _started;
            var camera = Camera.main;
            var hasCamera = camera != null;
            // Without a main camera, no fan is culled and every fan updates at the near rate.
            if (hasCamera) GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            VisibleActors = 0; CheeringActors = 0;
            foreach (var fan in _fans)
            {
                // The same clip choice as UpdateFan, worked out for every fan, so transitions and
                // cheer counts include fans that are culled.
                var clip = Mathf.Repeat(time + fan.Offset, fan.IdleDuration + _clips[1].duration) >= fan.IdleDuration ? 1 : 0;
                if (clip != fan.Clip) { fan.Clip = clip; CompletedTransitions++; }
                if (clip == 1) CheeringActors++;
                if (hasCamera && !GeometryUtility.TestPlanesAABB(_planes, fan.Bounds)) { fan.WasVisible = false; continue; }
                VisibleActors++;
                // A fan that stays visible is resampled only after NextUpdate; a fan that has just
                // become visible is sampled at once.
                if (fan.WasVisible && time < fan.NextUpdate) continue;
                UpdateFan(fan, time, false); fan.WasVisible = true;
                var distance = hasCamera ? (camera.transform.position - fan.Position).sqrMagnitude : 0f;
                // sqrMagnitude is compared with 45 squared (2025), so fans farther than 45 units
                // update at 15 Hz and nearer ones at 30 Hz.
                fan.NextUpdate = time + (distance > 45f * 45f ? 1f / 15f : 1f / 30f);
            }
            AnimationUpdateMilliseconds = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency);
        }

        private void UpdateFan(Fan fan, float now, bool initial)
        {
            var cycleDuration = fan.IdleDuration + _clips[1].duration;
            var cycle = Mathf.Repeat(now + fan.Offset, cycleDuration);
            var clip = cycle >= fan.IdleDuration ? 1 : 0;
            var local = clip == 1 ? cycle - fan.IdleDuration : cycle;
            var current = _clips[clip];
            // Using the example cycle (idle 8 s, cheer 3 s, offset 5.23 s) at time 4, the cycle
            // position is 9.23, which is at least 8, so clip 1 plays with local 1.23. With 91
            // frames, 1.23 / 3 = 0.41 gives frame 36.9. The idle clip loops through Repeat, while
            // the cheer clip clamps at its last frame.
            var frame = Mathf.Clamp01((clip == 1 ? local : Mathf.Repeat(local, current.duration)) / current.duration) * (current.frames - 1);
            // Local time counts from the start of the idle period, not from each idle loop, so the
            // blend happens only at a switch between clips.
            var fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(local / FadeSeconds));
            var previous = _clips[1 - clip];
            for (var i = 0; i < current.tracks.Length; i++)
            {
                var track = current.tracks[i]; var target = fan.Targets[clip][i];
                if (track.path_hash == 0) continue;
                var value = Sample(track, frame, current.frames);
                // During the blend, the other clip's track at the same index, held at its last
                // frame, is mixed toward the current sample.
                if (fade < 1f) value = Mix(Sample(previous.tracks[i], previous.frames - 1, previous.frames), value, fade, track.kind == 2);
                // Transforms are written only when their value changed, except on the initial
                // pass.
                if (track.kind == 2)
                {
                    var r = new Quaternion(value.x, value.y, value.z, value.w); if (initial || target.localRotation != r) target.localRotation = r;
                }
                else if (track.kind == 1)
                {
                    var p = (Vector3)value; if (initial || target.localPosition != p) target.localPosition = p;
                }
                else
                {
                    var s = (Vector3)value; if (initial || target.localScale != s) target.localScale = s;
                }
            }
            fan.Clip = clip;
        }

        private static Vector4 Sample(Track track, float frame, int frames)
        {
            // The frame is split into two neighbouring samples, with the upper one clamped to the
            // last frame. At frame 36.9 for a rotation, a is 144, b is 148, and the mix amount is
            // 0.9.
            var lower = (int)frame; var upper = Math.Min(lower + 1, frames - 1);
            var width = track.kind == 2 ? 4 : 3;
            var a = lower * width; var b = upper * width;
            var first = new Vector4(track.values[a], track.values[a + 1], track.values[a + 2], width == 4 ? track.values[a + 3] : 0f);
            var second = new Vector4(track.values[b], track.values[b + 1], track.values[b + 2], width == 4 ? track.values[b + 3] : 0f);
            return Mix(first, second, frame - lower, width == 4);
        }

        private static Vector4 Mix(Vector4 a, Vector4 b, float amount, bool rotation)
        {
            // Amounts stay within 0 to 1 where this class calls it, so the unclamped variants
            // never extrapolate here.
            if (!rotation) return Vector4.LerpUnclamped(a, b, amount);
            var value = Quaternion.SlerpUnclamped(new Quaternion(a.x, a.y, a.z, a.w), new Quaternion(b.x, b.y, b.z, b.w), amount);
            return new Vector4(value.x, value.y, value.z, value.w);
        }

        private void OnDestroy()
        {
            DisposeOwnedAssets();
            // The shared crowd state is reset only when no crowd bed remains.
            if (SpectatorCrowdBed.Current == null) SpectatorCrowd.State.Reset();
            Plugin.Log.LogDebug(Tag + " crowd and shared assets removed");
        }

        // Destroying a component or GameObject does not release the shared assets
        // Build adds through Own. OnDestroy calls this, and so does the failure
        // path in Create.
        private void DisposeOwnedAssets()
        {
            // Clearing _ready first stops LateUpdate from touching the cleared fans and clips.
            // Destroy is deferred by Unity, so assets disappear at the end of the frame.
            _ready = false;
            _fans.Clear();
            _clips = null;
            foreach (var asset in _assets) if (asset != null) Destroy(asset);
            _assets.Clear();
        }
        private static bool ShouldBuild(out string mapKey, out string sceneName, out UnityEngine.SceneManagement.Scene scene)
        {
            // Every out parameter is assigned before any early return, so callers always receive
            // defined values.
            mapKey = ArenaMapRaid.CurrentMap?.Key;
            sceneName = DesignScene(mapKey);
            scene = default(UnityEngine.SceneManagement.Scene);
            // Only design scenes that ArenaMapRaid owns are considered.
            if (sceneName == null || !ArenaMapRaid.IsOwnedScene(sceneName)) return false;
            scene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(sceneName);
            if (!scene.IsValid() || !scene.isLoaded) return false;
            var actor = ActorName(mapKey);
            // A crowd root that already exists in the scene means the crowd is built, so nothing
            // is prepared or built again.
            return !scene.GetRootGameObjects().Any(x => x.name == actor);
        }
    }
}
