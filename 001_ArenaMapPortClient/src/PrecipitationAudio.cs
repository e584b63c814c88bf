/*
 * Plays the game's own rain and snow loops during a started raid on the four registered arena
 * maps, with a live volume setting per map. Install binds one setting per map and adds a single
 * Driver. Each frame the Driver checks the raid, waits for the audio services and the
 * precipitation bank, then builds an outdoor and an indoor Layer; each Layer owns two looping 2D
 * sources that crossfade between clips. Tick picks the environment from a roof-cover sample when
 * one exists, otherwise from the listener's acoustic room or the player. Playback yields to a
 * native ambient owner, and everything is released on scene unload, raid change, audio reset or
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ArenaMapPort.Shared;
using Audio.AmbientSubsystem;
using Audio.AmbientSubsystem.Data;
using Audio.ClientAudioSettings;
using Audio.Extensions;
using Audio.SpatialSystem;
using BepInEx.Configuration;
using Comfort.Common;
using Diz.Resources;
using EFT;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    // Native precipitation, including every acoustic room inside the exterior shell,
    // played as separate, owned 2D loop pairs. All other ambience is unmodified.
    internal static class PrecipitationAudio
    {
        private const string Tag = "[RainAudio]";
        private const string BundleKey = "assets/content/audio/data/soundcontainers/precipitationsoundstorageso.bundle";
        /// <summary>
        /// Keyed by map key. Update plays rain only on maps present here, and Tick reads the value
        /// every frame, so a changed setting applies live.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> Volumes = new();
        /// <summary>
        /// The cached bank outlives raids, while _bankLoad holds the in-flight or finished load so
        /// every caller shares one task.
        /// </summary>
        private static PrecipitationSoundStorageSO _cachedBank;
        private static Task<PrecipitationSoundStorageSO> _bankLoad;
        private static Driver _driver;

        internal static void Install()
        {
            // Later calls do nothing once a driver exists, so each setting is bound only once.
            if (_driver != null) return;
            foreach (var map in new[] { ArenaMapRegistry.Equator, ArenaMapRegistry.Bay5, ArenaMapRegistry.AirPit, ArenaMapRegistry.Bowl })
            {
                Volumes[map.Key] = Plugin.Instance.Settings.Bind(
                    "Audio (" + map.Key + ")", "RainVolume", 1.0f,
                    new ConfigDescription(
                        "Volume of native rain/snow ambience only. " +
                        "1 = native full level, 0 = silent. Follows actual weather, season and acoustic room; live. " +
                        "Existing scenery ambience is unchanged.",
                        new AcceptableValueRange<float>(0f, 1f)));
            }

            // The driver sits on the plugin's own object rather than on a scene object.
            _driver = Plugin.Instance.gameObject.AddComponent<Driver>();
        }

        internal static void Probe()
        {
            // Diagnostic logging only, gated on developer options.
            if (!DeveloperOptions.Enabled) return;
            if (_driver != null) _driver.Report();
        }

        private static Task<PrecipitationSoundStorageSO> Bank()
        {
            // Returns the cached bank at once. Otherwise it reuses the pending load, but starts a
            // new one after a fault, a cancellation or a completed load that returned null, so a
            // failed attempt is retried on the next call.
            if (_cachedBank != null) return Task.FromResult(_cachedBank);
            if (_bankLoad?.Status == TaskStatus.RanToCompletion && _bankLoad.Result == null) _bankLoad = null;
            if (_bankLoad == null || _bankLoad.IsFaulted || _bankLoad.IsCanceled) _bankLoad = LoadBank();
            return _bankLoad;
        }

        private static async Task<PrecipitationSoundStorageSO> LoadBank()
        {
            // An already loaded bank is used only when exactly one usable instance exists; zero or
            // several matches fall through to loading the bundle.
            var loaded = Resources.FindObjectsOfTypeAll<PrecipitationSoundStorageSO>()
                .Where(Usable).ToArray();
            if (loaded.Length == 1) return _cachedBank = loaded[0];

            var factory = Singleton<ObjectsFactory>.Instance;
            if (factory == null) throw new InvalidOperationException("Native asset loader is unavailable");
            var assets = factory.EasyAssets;
            var retained = assets.Retain(BundleKey);
            try
            {
                await retained.LoadingJob;
                var bank = assets.GetAsset<PrecipitationSoundStorageSO>(BundleKey);
                if (!Usable(bank)) throw new InvalidOperationException("Native precipitation bank has no complete summer rain set");
                return _cachedBank = bank;
            }
            catch
            {
                // On any failure the retain is released before rethrowing. On success it stays
                // held, backing the cached bank.
                retained.Release();
                throw;
            }
        }

        /// <summary>
        /// A bank counts as usable only if Summer has a non-null clip for each of Light, Moderate
        /// and Heavy in both Outdoor and Indoor, six clips in all; the first missing one returns
        /// false.
        /// </summary>
        private static bool Usable(PrecipitationSoundStorageSO bank)
        {
            if (bank == null) return false;
            foreach (RainController.ERainIntensity intensity in new[] {
                RainController.ERainIntensity.Light,
                RainController.ERainIntensity.Moderate,
                RainController.ERainIntensity.Heavy })
                foreach (EnvironmentType environment in new[] { EnvironmentType.Outdoor, EnvironmentType.Indoor })
                    if (!bank.TryGetClip(ESeasonStatus.Summer, intensity, environment, out var clip)
                        || clip == null) return false;
            return true;
        }

        /// <summary>
        /// Per-frame state machine: identify the raid, start when services are ready, then tick
        /// both layers until a reset or failure.
        /// </summary>
        public sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Disposed whenever playback clears, so a new snapshot is captured after a restart.
            /// </summary>
            private readonly PrecipitationCover _cover = new();
            private string _mapKey;
            private AbstractGame _game;
            private int _sceneHandle;
            private float _startedAt;
            /// <summary>
            /// Limits the foreign-owner check to once per second of real time.
            /// </summary>
            private float _nextForeignCheck;
            private bool _failed;
            private bool _foreign;
            /// <summary>
            /// Set from the audio configuration callback and acted on in the next Update.
            /// </summary>
            private bool _refresh;
            /// <summary>
            /// The blender scan result is kept until an audio refresh or a reset, so the scene is
            /// searched once per start rather than every second.
            /// </summary>
            private bool _blenderScanned;
            private bool _blenderPresent;
            private Task<PrecipitationSoundStorageSO> _pendingBank;
            private PrecipitationSoundStorageSO _bank;
            private GameObject _root;
            private Layer _outdoor;
            private Layer _indoor;
            private AudioMixer _mixer;
            private AmbientBusLease _outdoorBus;
            private AmbientBusLease _indoorBus;
            private RoomPrecipitationCalculator _calculator;
            private ISpatialAudioRoom _room;
            private SeasonAmbientSettings _seasonSettings;
            private ESeasonStatus _season;
            private bool _hasSeason;
            private RainController.ERainIntensity _intensity;
            private EnvironmentType _environment;
            private EnvironmentType _roomEnvironment;
            /// <summary>
            /// Kept only for Report.
            /// </summary>
            private float _roomLevel = 1f;
            /// <summary>
            /// Shared scratch buffer for the listener's and each source's output data in Report.
            /// </summary>
            private readonly float[] _samples = new float[512];

            private void Awake()
            {
                // Both handlers are removed in OnDestroy.
                SceneManager.sceneUnloaded += OnSceneUnloaded;
                AudioSettings.OnAudioConfigurationChanged += OnAudioChanged;
            }

            private void OnSceneUnloaded(Scene scene)
            {
                // Only the unload of the scene recorded at start resets state; unloads of other
                // scenes are ignored.
                if (_mapKey != null && scene.handle == _sceneHandle) Reset();
            }

            private void OnAudioChanged(bool _) => _refresh = true;

            private void Update()
            {
                var map = ArenaMapRaid.CurrentMap;
                var game = Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance : null;
                var world = Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance : null;
                // Any missing condition tears down existing playback, so leaving a raid releases
                // the sources in the same frame.
                if (map == null || !Volumes.ContainsKey(map.Key) || game == null
                    || game.Status != GameStatus.Started || world?.MainPlayer == null)
                {
                    if (_mapKey != null) Reset();
                    return;
                }

                var scene = SceneManager.GetSceneByName(map.ScriptsSceneName);
                // A different map, a reloaded scene with a new handle or a new game instance
                // starts from scratch, and _startedAt begins the 60-second start window.
                if (_mapKey != map.Key || _sceneHandle != scene.handle || _game != game)
                {
                    Reset();
                    _mapKey = map.Key;
                    _sceneHandle = scene.handle;
                    _game = game;
                    _startedAt = Time.realtimeSinceStartup;
                }
                // After a failure nothing runs until Reset clears the flag on the next raid or
                // scene.
                if (_failed) return;

                try
                {
                    // After an audio configuration change all sources and leases are rebuilt, the
                    // start window restarts and the blender is searched again.
                    if (_refresh)
                    {
                        _refresh = false;
                        ClearPlayback();
                        _startedAt = Time.realtimeSinceStartup;
                        _blenderScanned = false;
                    }
                    if (Time.realtimeSinceStartup >= _nextForeignCheck)
                    {
                        _nextForeignCheck = Time.realtimeSinceStartup + 1f;
                        if (!_blenderScanned)
                        {
                            _blenderPresent = FindObjectsOfType<PrecipitationAmbientBlender>()
                                .Any(b => b.isActiveAndEnabled);
                            _blenderScanned = true;
                        }
                        var foreign = MonoBehaviourSingleton<AmbientAudioSystem>.Instantiated || _blenderPresent;
                        // On the transition to a foreign owner, playback is cleared once. When the
                        // owner goes away, the start window restarts so TryStart gets a full 60
                        // seconds again.
                        if (foreign && !_foreign)
                        {
                            ClearPlayback();
                            Plugin.Log.LogDebug(Tag + " " + _mapKey + ": native ambient owner present; yielding precipitation playback");
                        }
                        if (!foreign && _foreign) _startedAt = Time.realtimeSinceStartup;
                        _foreign = foreign;
                    }
                    if (_foreign) return;

                    // TryStart is retried every frame until it succeeds. For example, with the
                    // bank still loading 61 seconds after the start, the throw below sends Update
                    // to the catch and marks the raid failed.
                    if (_root == null && !TryStart())
                    {
                        if (Time.realtimeSinceStartup - _startedAt > 60f)
                            throw new InvalidOperationException("Precipitation services/bank unavailable after 60 seconds");
                        return;
                    }
                    Tick();
                }
                catch (Exception ex)
                {
                    // Any exception from start or tick stops rain for the rest of this raid and
                    // releases what was built.
                    _failed = true;
                    ClearPlayback();
                    Plugin.Log.LogError(Tag + " " + _mapKey + ": precipitation stopped for this raid: " + ex);
                }
            }

            /// <summary>
            /// Returns false while a prerequisite is only not ready yet, so Update retries. It
            /// throws when the bank or the mixer routes are missing for good.
            /// </summary>
            private bool TryStart()
            {
                if (!MonoBehaviourSingleton<BetterAudio>.Instantiated
                    || !Singleton<AudioListenerConsistencyManager>.Instantiated
                    || Seasons.Controller == null) return false;
                var listener = Singleton<AudioListenerConsistencyManager>.Instance;
                // Start waits while the listener is below -500 on the y axis.
                if (listener == null || listener.transform.position.y < -500f) return false;
                _mixer = MonoBehaviourSingleton<BetterAudio>.Instance.Master;
                if (_mixer == null) return false;

                // The task is kept across frames so the load starts once per raid. GetResult
                // rethrows a faulted load into Update's catch.
                _pendingBank ??= Bank();
                if (!_pendingBank.IsCompleted) return false;
                _bank = _pendingBank.GetAwaiter().GetResult();
                if (_bank == null) throw new InvalidOperationException("Loaded precipitation bank was released");

                // The outdoor group must match both path and name exactly once. The indoor route
                // comes straight from BetterAudio.
                var outer = Group("AmbientOut/PrecipitationAmbientOut", "PrecipitationAmbientOut");
                var inner = MonoBehaviourSingleton<BetterAudio>.Instance.AmbientInMixer;
                if (outer == null || inner == null) throw new InvalidOperationException("Native precipitation mixer routes are unavailable");
                // Leases are taken only after both routes check out, and ClearPlayback releases
                // them.
                _outdoorBus = AmbientBusLease.Acquire(_mixer, "AmbientOutVolume");
                _indoorBus = AmbientBusLease.Acquire(_mixer, "AmbientInVolume");

                _root = new GameObject("ArenaMapPort_PrecipitationAudio");
                _root.transform.SetParent(transform, false);
                // The last argument is the Layer's clip crossfade duration in seconds.
                _outdoor = new Layer(_root.transform, "Outdoor", outer, 3.030303f);
                _indoor = new Layer(_root.transform, "Indoor", inner, 1f);
                _calculator = new RoomPrecipitationCalculator();
                Plugin.Log.LogDebug(Tag + " " + _mapKey + ": ready after raid audio reset; native bank='" + _bank.name + "', four owned 2D sources");
                return true;
            }

            /// <summary>
            /// Returns null unless exactly one group with this exact name matches, so an ambiguous
            /// path is rejected rather than guessed.
            /// </summary>
            private AudioMixerGroup Group(string path, string name)
            {
                var matches = _mixer.FindMatchingGroups(path)
                    .Where(g => g != null && g.name == name).ToArray();
                return matches.Length == 1 ? matches[0] : null;
            }

            private void Tick()
            {
                _ = _outdoorBus.IsNeutral;
                _ = _indoorBus.IsNeutral;
                var scene = NativeSpatialAudio.Current;
                // A room is used only when the native spatial scene belongs to this map, has
                // finished, is not released and the spatial system is initialized; otherwise the
                // listener counts as outside any room.
                var room = scene != null && scene.MapKey == _mapKey && scene.Finished
                    && !scene.Released && SpatialAudioSystem.Initialized
                    ? scene.System?.ListenerCurrentRoom : null;
                // A room of undefined type is treated as no room.
                if (room != null && room.Type == EAudioRoomTypeMask.undefined) room = null;
                // The calculator hears only about real room changes, and a room without ambient
                // data is passed as null.
                if (!ReferenceEquals(_room, room))
                {
                    _room = room;
                    _calculator.UpdateRoom(room?.RoomAmbientData != null ? room : null);
                }
                // With no room, the player's own environment is used, and Outdoor when there is no
                // player.
                _roomEnvironment = room == null
                    ? (GamePlayerOwner.MyPlayer?.Environment ?? EnvironmentType.Outdoor)
                    : (room.Type.IsOutdoor() ? EnvironmentType.Outdoor : EnvironmentType.Indoor);
                _intensity = RainController.IntensityType;
                var listener = Singleton<AudioListenerConsistencyManager>.Instantiated
                    ? Singleton<AudioListenerConsistencyManager>.Instance : null;
                bool? covered = null;
                // The roof is sampled only while it rains and the listener is placed. Otherwise
                // the cover is disposed, so a fresh snapshot is taken once rain resumes.
                if (_intensity != RainController.ERainIntensity.Undefined && listener != null
                    && listener.transform.position.y >= -500f)
                    covered = _cover.Sample(ArenaMapRaid.CurrentMap, listener.transform.position, Time.realtimeSinceStartup);
                else
                    _cover.Dispose();
                // Covered maps to Indoor and open to Outdoor; an undecided cover (null) falls back
                // to the room environment.
                _environment = covered is { } isCovered ? (isCovered ? EnvironmentType.Indoor : EnvironmentType.Outdoor) : _roomEnvironment;
                var season = Seasons.Controller.Status;
                // Season settings are fetched again only on a season change or after a clear
                // resets _hasSeason, with default settings when the client config is absent.
                if (!_hasSeason || season != _season)
                {
                    _season = season;
                    _hasSeason = true;
                    _seasonSettings = Singleton<ClientSettingsConfig>.Instantiated
                        ? Singleton<ClientSettingsConfig>.Instance.AudioSettings.EnvironmentSettings.GetSeasonSettings(season)
                        : new SeasonAmbientSettings();
                }
                var ambient = room?.RoomAmbientData;
                // The level is 1 outside any room; inside one it is the ranged value or the room's
                // fixed precipitation volume. NaN or infinity becomes 0, and the result is
                // clamped, so 1.4 becomes 1.
                var rawRoomLevel = ambient == null ? 1f
                    : (ambient.UseVolumeRange ? _calculator.CalculateNormalizedVolumeByRange() : ambient.PrecipitationVolume);
                if (float.IsNaN(rawRoomLevel) || float.IsInfinity(rawRoomLevel)) rawRoomLevel = 0f;
                var roomLevel = Mathf.Clamp01(rawRoomLevel);
                _roomLevel = roomLevel;
                var perceptual = Volumes[_mapKey].Value;
                // Only the layer matching _environment gets a nonzero target, and the other fades
                // to silence. Example: setting 0.5, Indoor, room level 0.6, rain multiplier 1
                // gives indoor 0.3 and outdoor 0.
                var outdoorGain = _environment == EnvironmentType.Outdoor
                    ? perceptual * _seasonSettings.GetRainMult(EnvironmentType.Outdoor, _intensity) : 0f;
                var indoorGain = _environment == EnvironmentType.Indoor
                    ? perceptual * roomLevel * _seasonSettings.GetRainMult(EnvironmentType.Indoor, _intensity) : 0f;
                // The last argument is the gain fade time: 0.5 seconds for outdoor and 0.1 for
                // indoor to cover the full 0 to 1 range.
                _outdoor.Tick(Clip(EnvironmentType.Outdoor), outdoorGain, Time.deltaTime, 0.5f);
                _indoor.Tick(Clip(EnvironmentType.Indoor), indoorGain, Time.deltaTime, 0.1f);
            }

            /// <summary>
            /// A null clip leaves the layer with no target, so its sources fade out. The room's
            /// season preset overrides the bank only for the layer whose environment matches the
            /// room's, and only when it has a clip for this season and intensity.
            /// </summary>
            private AudioClip Clip(EnvironmentType environment)
            {
                if (_intensity == RainController.ERainIntensity.Undefined) return null;
                var preset = environment == _roomEnvironment ? _room?.RoomAmbientData?.SeasonSoundPreset : null;
                if (preset != null && preset._content != null
                    && preset.TryGetContent(_season, out var weatherClips)
                    && weatherClips.TryGetValue(_intensity, out var presetClip)) return presetClip;
                return _bank.TryGetClip(_season, _intensity, environment, out var clip) ? clip : null;
            }

            /// <summary>
            /// Logs one line of raid and mixer state, then one line per source, with RMS taken over
            /// 512 output samples of channel 0.
            /// </summary>
            internal void Report()
            {
                if (_mapKey == null) return;
                float energy = 0;
                if (_root != null)
                {
                    AudioListener.GetOutputData(_samples, 0);
                    foreach (var sample in _samples) energy += sample * sample;
                }
                Plugin.Log.LogDebug(Tag + $" map={_mapKey} ready={_root != null} foreign={_foreign} failed={_failed} "
                    + $"rain={RainController.Intensity:F3}/{RainController.IntensityType} season={_season} "
                    + $"room={_room?.ID}/{_room?.Type} environment={_environment} playerEnvironment={GamePlayerOwner.MyPlayer?.Environment} "
                    + $"rainCover={(_cover.Covered is { } isCovered ? (isCovered ? "covered" : "open") : "room-fallback")} coveredSamples={_cover.CoveredSamples}/9 depthCaptures={_cover.Captures} "
                    + $"roomLevel={_roomLevel:F3} ranged={_room?.RoomAmbientData?.UseVolumeRange} "
                    + $"setting={Volumes[_mapKey].Value:F3} ambientInDb={Bus("AmbientInVolume")} ambientOutDb={Bus("AmbientOutVolume")} "
                    + $"ambientDb={Bus("AmbientVolume")} headphonesDb={Bus("HeadphonesMixerVolume")} "
                    + $"listenerRms={Mathf.Sqrt(energy / _samples.Length):F6} listenerVolume={AudioListener.volume:F3} "
                    + $"paused={AudioListener.pause}");
                _outdoor?.Report(_samples);
                _indoor?.Report(_samples);
            }

            /// <summary>
            /// Formats a mixer parameter in invariant culture, or "missing" when there is no mixer
            /// or no such parameter.
            /// </summary>
            private string Bus(string parameter)
            {
                return _mixer != null && _mixer.GetFloat(parameter, out var value)
                    ? value.ToString("F2", CultureInfo.InvariantCulture) : "missing";
            }

            /// <summary>
            /// Releases all playback but keeps the raid identity and the pending bank task, so
            /// Update can start again and reuse the finished load.
            /// </summary>
            private void ClearPlayback()
            {
                _cover.Dispose();
                _outdoor?.Stop(); _outdoor = null;
                _indoor?.Stop(); _indoor = null;
                if (_root != null)
                {
                    // Deactivating first silences the sources at once, because Destroy only takes
                    // effect at the end of the frame.
                    _root.SetActive(false);
                    Destroy(_root);
                    _root = null;
                }
                _calculator?.Dispose(); _calculator = null; _room = null;
                _outdoorBus?.Dispose(); _outdoorBus = null;
                _indoorBus?.Dispose(); _indoorBus = null;
                _mixer = null; _bank = null; _hasSeason = false;
            }

            /// <summary>
            /// Clears playback and also forgets the raid, the bank task and the failed and foreign
            /// flags, so the next raid starts clean.
            /// </summary>
            private void Reset()
            {
                var wasRunning = _root != null;
                ClearPlayback();
                if (wasRunning) Plugin.Log.LogDebug(Tag + " " + _mapKey + ": released four sources and ambient bus leases");
                _mapKey = null; _game = null; _sceneHandle = 0; _pendingBank = null;
                _failed = false; _foreign = false; _nextForeignCheck = 0f;
                _blenderScanned = false; _blenderPresent = false;
            }

            private void OnDestroy()
            {
                SceneManager.sceneUnloaded -= OnSceneUnloaded;
                AudioSettings.OnAudioConfigurationChanged -= OnAudioChanged;
                Reset();
                // The static reference is cleared only if it still points to this instance.
                if (_driver == this) _driver = null;
            }
        }

        /// <summary>Two crossfaded clips and one gain ramp for this source.</summary>
        private sealed class Layer
        {
            private readonly float _duration;
            private readonly AudioSource[] _sources = new AudioSource[2];
            /// <summary>
            /// Crossfade weight of each source, from 0 to 1; a source's volume is its weight times
            /// _gain.
            /// </summary>
            private readonly float[] _weights = new float[2];
            /// <summary>
            /// Weights captured when the last clip change started, interpolated toward the target.
            /// </summary>
            private readonly float[] _from = new float[2];
            private AudioClip _requested;
            /// <summary>
            /// The value -1 means no target, so both sources fade out.
            /// </summary>
            private int _target = -1;
            private float _elapsed;
            private float _gain;

            /// <summary>
            /// Creates two looping, non-spatial sources that start silent and route to the given
            /// mixer group.
            /// </summary>
            internal Layer(Transform parent, string name, AudioMixerGroup mixer, float duration)
            {
                _duration = duration;
                for (int i = 0; i < 2; i++)
                {
                    var go = new GameObject(name + " rain " + (i + 1));
                    go.transform.SetParent(parent, false);
                    var source = go.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.loop = true;
                    source.volume = 0f;
                    source.spatialBlend = 0f;
                    source.spatialize = false;
                    source.priority = 128;
                    source.outputAudioMixerGroup = mixer;
                    _sources[i] = source;
                }
            }

            internal void Tick(AudioClip clip, float targetGain, float dt, float environmentFade)
            {
                // A clip change restarts the crossfade. A source that already holds the clip
                // becomes the target again and fades back in without restarting.
                if (clip != _requested)
                {
                    _requested = clip;
                    if (NoiseProbe.Armed)
                        NoiseProbe.Note(NoiseEv.RainSwap, clip != null ? clip.name : "none", 0, 0, 0f, 0f);
                    _elapsed = 0f;
                    _target = -1;
                    if (clip != null)
                    {
                        _target = Array.FindIndex(_sources, source => source.clip == clip);
                        if (_target < 0)
                        {
                            // Otherwise the quieter source, source 0 on a tie, is replaced. For
                            // example, with weights 0.3 and 0.7 source 0 takes the new clip from
                            // zero.
                            _target = _weights[0] <= _weights[1] ? 0 : 1;
                            var source = _sources[_target];
                            source.Stop();
                            source.clip = clip;
                            source.volume = 0f;
                            _weights[_target] = 0f;
                            // Clip data is loaded on demand, and playback below waits until the
                            // state is Loaded.
                            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                        }
                    }
                    // Current weights become the starting point of the new crossfade.
                    Array.Copy(_weights, _from, 2);
                }

                if (float.IsNaN(targetGain) || float.IsInfinity(targetGain)) targetGain = 0f;
                // Gain moves at most dt/fade per frame. For example, with dt 0.02 and fade 0.5 the
                // step is 0.04, so 0 to 1 takes 0.5 seconds.
                _gain = Mathf.MoveTowards(_gain, Mathf.Clamp01(targetGain), dt / environmentFade);
                _elapsed += dt;
                // Crossfade progress. For example, 1.5 seconds into an outdoor fade gives p near
                // 0.495, so the weights sit about halfway between _from and the target.
                float p = Mathf.Clamp01(_elapsed / _duration);
                for (int i = 0; i < 2; i++)
                {
                    var source = _sources[i];
                    _weights[i] = Mathf.Lerp(_from[i], i == _target ? 1f : 0f, p);
                    source.volume = _weights[i] * _gain;
                    // A source that should be heard starts only once its clip is loaded and the
                    // listener is not paused, so this check repeats every frame until then.
                    if ((i == _target || _weights[i] > 0f) && source.clip != null && !source.isPlaying
                        && !AudioListener.pause && source.clip.loadState == AudioDataLoadState.Loaded)
                    {
                        // A random start position keeps the loops of each layer from beginning in
                        // step.
                        source.time = UnityEngine.Random.Range(0f, source.clip.length);
                        source.Play();
                        if (NoiseProbe.Armed)
                            NoiseProbe.Note(NoiseEv.RainPlay, source.clip.name, 0, 0, source.volume, 0f);
                    }
                    // A non-target source that has faded to zero is stopped and emptied, so it can
                    // take the next clip.
                    if (_weights[i] <= 0f && i != _target)
                    {
                        source.Stop();
                        source.clip = null;
                    }
                }
            }

            /// <summary>
            /// Reuses the caller's buffer and reports zero energy for sources that are not playing.
            /// </summary>
            internal void Report(float[] samples)
            {
                foreach (var source in _sources)
                {
                    float energy = 0;
                    if (source.isPlaying)
                    {
                        source.GetOutputData(samples, 0);
                        foreach (var sample in samples) energy += sample * sample;
                    }
                    Plugin.Log.LogDebug(Tag + $" source='{source.name}' id={source.GetInstanceID()} clip='{source.clip?.name}' "
                        + $"playing={source.isPlaying} virtual={source.isVirtual} samples={source.timeSamples} volume={source.volume:F4} "
                        + $"route={source.outputAudioMixerGroup?.name} rms={Mathf.Sqrt(energy / samples.Length):F6} "
                        + $"loaded={source.clip?.loadState} spatial={source.spatialBlend:F1} muted={source.mute}");
                }
            }

            /// <summary>
            /// Skips sources already destroyed along with their objects.
            /// </summary>
            internal void Stop()
            {
                foreach (var source in _sources)
                {
                    if (source == null) continue;
                    source.Stop();
                    source.clip = null;
                }
            }
        }
    }
}
