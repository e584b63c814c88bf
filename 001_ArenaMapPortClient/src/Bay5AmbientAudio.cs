/*
 * Runs the imported ambience of any map that has an ambient profile, from config binding through
 * raid playback to teardown. BindConfig creates each map's diagnostics, gain, offset and range
 * entries once and hooks their change events to ApplyLive, which forwards only to a running driver
 * for the same map. Ensure finds the single owned root in the map's scripts scene and adds one
 * Driver to the plugin object. The driver checks the graph against the profile, polls until the
 * raid's audio services exist, then routes, tunes and plays the players. Shutdown, OnDestroy and
 * any runtime exception all end in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Audio.AmbientSubsystem;
using Audio.AmbientSubsystem.AmbientSplineEmitter;
using Audio.Data;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Drives the native ambient graph imported for the maps with ambience: enabled players,
    /// groups, controllers, the shoreline emitter, retained empty clips and owned mixer routing.
    /// </summary>
    internal static class Bay5AmbientAudio
    {
        // The tuning knobs for the imported ambience, grouped per map - each entry lives in an
        // "Audio (map)" group in the config.
        private sealed class MapSettings
        {
            internal ConfigEntry<bool> Diagnostics;
            internal ConfigEntry<float> GainDb;
            internal ConfigEntry<float> Offset;
            internal ConfigEntry<float> Range;
        }
        /// <summary>
        /// Keyed by map key; a key's presence is what makes BindConfig skip a map on later calls,
        /// and Ensure reads Bound[mapKey] only after calling BindConfig so the key is there.
        /// </summary>
        private static readonly Dictionary<string, MapSettings> Bound = new Dictionary<string, MapSettings>();

        /// <summary>
        /// Binds the diagnostics switch and the gain, volume offset and range knobs for every map
        /// with imported ambience, in its "Audio (map)" group, once per map. Values missing from
        /// the file take the per-map defaults. Idempotent.
        /// </summary>
        internal static void BindConfig()
        {
            // Each profile is visited on every call, but the ContainsKey check below stops a map
            // from being bound or subscribed twice.
            foreach (AmbientAudioProfile profile in AmbientAudioProfiles.All)
            {
                string mapKey = profile.MapKey;
                string group = "Audio (" + mapKey + ")";
                string name = profile.DisplayName;
                if (Bound.ContainsKey(mapKey))
                    continue;

                float gainDefault;
                float offsetDefault;
                float rangeDefault;
                // Fills the three per-map defaults that the Bind calls below use when the config
                // file holds no value yet.
                AmbientAudioDefaults.Values(mapKey, out gainDefault, out offsetDefault, out rangeDefault);

                MapSettings configured = new MapSettings();
                // Bind returns the entry with the value already saved in the config file, if there
                // is one, so the defaults only seed missing keys.
                configured.Diagnostics = Plugin.Instance.Settings.Bind(group, "PlaybackDiagnostics",
                    false, DiagnosticsText(profile));
                configured.GainDb = Plugin.Instance.Settings.Bind(group, "AmbientGainDb",
                    gainDefault,
                    new ConfigDescription(
                        "Gain in dB applied to the imported ambient sources' authored volume (and their random dip) on "
                        + name + ". 0 dB applies no gain to authored sources; the volume offset and range still apply. "
                        + "Applied live in a running raid and at every raid start.",
                        new AcceptableValueRange<float>(-12f, 12f)));
                configured.Offset = Plugin.Instance.Settings.Bind(group, "AmbientVolumeOffset",
                    offsetDefault,
                    new ConfigDescription(
                        "Linear volume added to every imported ambient source on " + name + " (raises the floor so quiet "
                        + "sources cannot dip to silence). 0 = no additive volume floor. Applied live in a running raid and at "
                        + "every raid start.",
                        new AcceptableValueRange<float>(0f, 1f)));
                // Subscribed here, inside the first-binding path only, so a repeated BindConfig
                // never stacks a second handler on the same entry.
                SubscribeLive(configured.GainDb, configured.Offset, mapKey);
                // The accepted range starts at 1, so the range knob can widen the authored Max
                // Distance but never shrink it.
                configured.Range = Plugin.Instance.Settings.Bind(group, "AmbientRangeMultiplier",
                    rangeDefault,
                    new ConfigDescription(
                        "Multiplies every imported ambient source's Max Distance on " + name + " (the authored rolloff "
                        + "curve keeps its shape, so sources stay audible further away" + RangeNote(profile) + "). 1 = original Arena "
                        + "range. Applied live in a running raid and at every raid start.",
                        new AcceptableValueRange<float>(1f, 8f)));
                // The range knob gets its own handler; like gain and offset it captures mapKey, so
                // only a driver running this map reacts.
                configured.Range.SettingChanged += (_, __) => ApplyLive(mapKey);
                // Called after all three entries are bound and before the map is recorded, with
                // the bound entries passed in.
                AmbientAudioDefaults.Migrate(Plugin.Instance.Settings, mapKey,
                    configured.GainDb, configured.Offset, configured.Range);
                // Recording the map last means a map whose binding threw partway is tried again on
                // the next call.
                Bound.Add(mapKey, configured);
            }
        }

        /// <summary>
        /// Picks the diagnostics description by map key: Equator and Bay5 get their own wording,
        /// and every other map is named by its display name.
        /// </summary>
        private static string DiagnosticsText(AmbientAudioProfile profile)
        {
            switch (profile.MapKey)
            {
                case "arena_equator":
                    return "Log native indoor ambient clip/sample evidence while in Equator. Takes effect immediately; F10 also logs a snapshot.";
                case "arena_bay5":
                    return "Log native ambient clip/sample and shoreline movement evidence while in Bay5. Takes effect immediately; F10 also logs a snapshot.";
                default:
                    return "Log native ambient clip/sample evidence while in " + profile.DisplayName + ". Takes effect immediately; F10 also logs a snapshot.";
            }
        }

        /// <summary>
        /// The returned note is spliced into the range description just before its closing
        /// parenthesis; any map without a note gets an empty string, leaving that text unchanged.
        /// </summary>
        private static string RangeNote(AmbientAudioProfile profile)
        {
            switch (profile.MapKey)
            {
                case "arena_equator":
                    return "; most Equator sources are authored at 10-20 m";
                case "arena_airpit":
                    return "; half of the AirPit sources are authored at 10 m or less";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Does nothing while a driver exists, or when the current map has no ambient profile, so
        /// calling it again each time is harmless.
        /// </summary>
        internal static void Ensure()
        {
            AmbientAudioProfile profile;
            string mapKey = ArenaMapRaid.CurrentMap?.Key;
            if (_driver != null || !AmbientAudioProfiles.TryGet(mapKey, out profile))
                return;

            // Binding first guarantees that Bound holds this map before the lookup further down.
            BindConfig();
            Scene scene = SceneManager.GetSceneByName(ArenaMapRaid.CurrentMap.ScriptsSceneName);
            // Searches every transform under the scene roots, inactive ones included, for an exact
            // match on the profile's root name.
            Transform[] roots = scene.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<Transform>(true))
                .Where(t => t.name == profile.RootName).ToArray();
            // With no root found, _driver stays null, so a later Ensure call searches again.
            if (roots.Length == 0)
                return;
            if (roots.Length != 1)
            {
                // Refuse playback outright rather than guessing which ambience root is real.
                Plugin.Log.LogError("[NativeAudio] duplicate owned audio roots; refusing playback");
                return;
            }

            MapSettings configured = Bound[mapKey];
            // The driver is added to the plugin's own GameObject, not to the map root. If
            // Initialize rejects the graph, the driver stays assigned but disposed, and later
            // Ensure calls return early.
            _driver = Plugin.Instance.gameObject.AddComponent<Driver>();
            _driver.Initialize(roots[0].gameObject, profile, configured.Diagnostics,
                configured.GainDb, configured.Offset, configured.Range);
        }

        // One delegate per knob, subscribed once when the map's settings are first bound.
        private static void SubscribeLive(ConfigEntry<float> gainDb, ConfigEntry<float> offset,
            string mapKey)
        {
            // Each lambda captures its own map key; ApplyLive compares it with the running
            // driver's key.
            gainDb.SettingChanged += (_, __) => ApplyLive(mapKey);
            offset.SettingChanged += (_, __) => ApplyLive(mapKey);
        }

        // Routes the changed knobs to THIS map's running driver only.
        private static void ApplyLive(string mapKey)
        {
            // The static is read once into a local, so the check and the call act on the same
            // driver even if Shutdown clears _driver.
            Driver live = _driver;
            if (live == null || live.MapKey != mapKey)
                return;
            // A failed live apply is logged as a warning only; unlike an Update failure, it does
            // not dispose the driver.
            try { live.ApplyUserSettingsLive(); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("[NativeAudio] live setting apply failed map=" + mapKey
                    + ": " + error.Message);
            }
        }

        /// <summary>
        /// The static is cleared before Dispose, so Update or OnDestroy code that reaches here
        /// again finds nothing to tear down. Destroy is deferred by Unity, and the OnDestroy it
        /// triggers later calls Dispose again, which returns at once.
        /// </summary>
        internal static void Shutdown()
        {
            Driver driver = _driver;
            _driver = null;
            if (driver == null)
                return;

            driver.Dispose();
            UnityEngine.Object.Destroy(driver);
        }

        /// <summary>
        /// A detailed snapshot is logged only when developer options are on and a driver exists;
        /// Report itself also returns unless the driver is ready and not disposed.
        /// </summary>
        internal static void Probe()
        {
            if (!DeveloperOptions.Enabled)
                return;
            if (_driver != null)
                _driver.Report(true);
        }

        /// <summary>
        /// The effects mixer group the running ambience driver routes its sources through,
        /// for its own map: null when no driver is running or the key names another map.
        /// </summary>
        internal static AudioMixerGroup CurrentEffectsMixer(string mapKey)
        {
            // While the reverb lane is in use this returns that lane, because it reads the group's
            // current output rather than its original one.
            return _driver != null && _driver.MapKey == mapKey
                ? _driver.EffectsMixer : null;
        }

        /// <summary>
        /// Returns the running ambience driver's effects group to its original route, if a
        /// driver is running.
        /// </summary>
        internal static void RestoreReverbRouting()
        {
            // Passing false asks for the original lane; nothing moves if the driver has yielded
            // the route or never rerouted it.
            if (_driver != null)
                _driver.RefreshReverbRouting(false);
        }

        /// <summary>Current user-Mix figures (g gainDb / o offset / r range) for RoomReverb's
        /// one-line decision log; "n/a" when no driver is running.</summary>
        internal static string MixSummary()
        {
            // Text comes from the driver's MixText, in the form g<gain>/o<offset>/r<range>.
            return _driver != null ? _driver.MixText : "n/a";
        }

        /// <summary>
        /// Must get Initialize right after AddComponent, which it receives in Ensure. Until then
        /// Update sees no map key and shuts the driver down. Update then polls TryStart until
        /// _ready, and Dispose ends the driver for good.
        /// </summary>
        public sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// The owned ambience root; it stays inactive until TryStart and is destroyed by
            /// Dispose.
            /// </summary>
            private GameObject _root;
            private string _mapKey;
            private AmbientAudioProfile _profile;
            // The map's bound settings (null until Initialize; the Mix then falls back to
            // gain 0 dB, offset 0 and range 1).
            private ConfigEntry<bool> _diagnostics;
            private ConfigEntry<float> _gainDb;
            private ConfigEntry<float> _offset;
            private ConfigEntry<float> _range;
            // The owned graph: groups, players, controllers and the optional shoreline emitter.
            private readonly Dictionary<BaseAmbientSoundPlayer, Baseline> _baseline
                = new Dictionary<BaseAmbientSoundPlayer, Baseline>();
            /// <summary>
            /// Every player under the root. ValidateGraph narrows _activePlayers to the subset that
            /// is played, tuned and probed.
            /// </summary>
            private BaseAmbientSoundPlayer[] _players = Array.Empty<BaseAmbientSoundPlayer>();
            private BaseAmbientSoundPlayer[] _activePlayers = Array.Empty<BaseAmbientSoundPlayer>();
            private AmbientSoundPlayerGroup[] _groups = Array.Empty<AmbientSoundPlayerGroup>();
            private AmbientSplineEmitterController[] _controllers = Array.Empty<AmbientSplineEmitterController>();
            /// <summary>
            /// The shoreline emitter; it is null on maps whose profile has no shoreline, which
            /// ValidateGraph checks.
            /// </summary>
            private AmbientPlayerSplineMappedEmitter _water;
            private AudioMixer _ambientMixer;
            private AmbientSoundPlayerGroup _effectsGroup;
            private AmbientGroupRoute _effectsRoute;
            private AudioMixerGroup _originalEffects;
            private AudioMixerGroup _reverbEffects;
            /// <summary>
            /// True while the effects group outputs to the shared reverb lane instead of its
            /// original lane.
            /// </summary>
            private bool _reverbRouted;
            /// <summary>
            /// Once set, this flag is never cleared; the routing is left as another component set
            /// it for the rest of this driver's life.
            /// </summary>
            private bool _reverbRouteYielded;
            /// <summary>
            /// Maps each source to the clip and timeSamples seen at the previous Report; a source
            /// counts as advancing only when the clip is the same and the position has moved.
            /// </summary>
            private readonly Dictionary<UnityEngine.AudioSource, Tuple<AudioClip, int>> _samples
                = new Dictionary<UnityEngine.AudioSource, Tuple<AudioClip, int>>();
            /// <summary>
            /// Every empty clip the players created after activation; Dispose destroys each of
            /// them.
            /// </summary>
            private readonly List<AudioClip> _emptyClips = new List<AudioClip>();
            /// <summary>
            /// Reused buffer for GetOutputData, so each RMS figure is computed over 256 samples of
            /// channel 0.
            /// </summary>
            private readonly float[] _outputSamples = new float[256];
            /// <summary>
            /// One lease per ambient bus of the profile; RefreshReverbRouting reads IsNeutral, and
            /// ReleaseAmbientVolume disposes them all.
            /// </summary>
            private readonly Dictionary<AmbientBus, AmbientBusLease> _leases
                = new Dictionary<AmbientBus, AmbientBusLease>();
            /// <summary>
            /// Set to -1 until the raid has started with a main player; after that it anchors the
            /// 180 s readiness budget.
            /// </summary>
            private float _servicesSince = -1f;
            private float _nextReport;
            private float _nextReadyCheck;
            private int _reports;
            private bool _ready;
            private bool _disposed;
            private ESeasonStatus _season;
            private Vector3 _previousEmitter;
            private bool _hasEmitterPosition;
            /// <summary>
            /// These probe arrays are indexed in parallel with _activePlayers and rebuilt when its
            /// length changes.
            /// </summary>
            private bool[] _probeOn;
            private int[] _probeSamples;
            private AudioClip[] _probeClip;
            private string[] _probeNames;
            /// <summary>
            /// The last NoiseProbe mute version pushed onto the sources; -1 forces a push.
            /// </summary>
            private int _probeMuteVersion;
            /// <summary>
            /// Set after any probe exception; ProbePoll then returns at once for the rest of the
            /// driver's life.
            /// </summary>
            private bool _probeBroken;

            /// <summary>
            /// Authored values captured in Initialize before anything is changed, so range and mix
            /// are always recomputed from the originals. Applying +6 dB twice therefore stays +6 dB
            /// instead of compounding to +12 dB.
            /// </summary>
            private struct Baseline
            {
                public float Volume;
                public float Delta;
                public float MaxDistance;
            }

            internal string MapKey { get { return _mapKey; } }
            internal AudioMixerGroup EffectsMixer
            {
                // This is the group's current output, so it is the reverb lane while that lane is
                // in use.
                get { return _effectsGroup != null ? _effectsGroup._outputMixerGroup : null; }
            }

            // Current user-Mix figures, culture-invariant, for RoomReverb's one-line decision log.
            internal string MixText
            {
                get
                {
                    // Missing entries fall back to the neutral 0, 0 and 1. For example, gain 3,
                    // offset 0.05 and range 2 render as "g3.0/o0.05/r2.00", always with a dot as
                    // decimal separator.
                    return string.Concat("g", (_gainDb != null ? _gainDb.Value : 0f)
                        .ToString("0.0", CultureInfo.InvariantCulture), "/o",
                        (_offset != null ? _offset.Value : 0f).ToString("0.00", CultureInfo.InvariantCulture),
                        "/r", (_range != null ? _range.Value : 1f).ToString("0.00", CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// The baselines must be captured here, before TryStart activates the root and before
            /// the first range or mix write; later restores and rescaling depend on them.
            /// </summary>
            internal void Initialize(GameObject root, AmbientAudioProfile profile,
                ConfigEntry<bool> diagnostics, ConfigEntry<float> gainDb,
                ConfigEntry<float> offset, ConfigEntry<float> range)
            {
                _root = root;
                _profile = profile;
                _mapKey = profile.MapKey;
                _diagnostics = diagnostics;
                _gainDb = gainDb;
                _offset = offset;
                _range = range;
                // The true argument includes inactive children, which matters because the root
                // itself is still inactive here.
                _players = root.GetComponentsInChildren<BaseAmbientSoundPlayer>(true);
                foreach (BaseAmbientSoundPlayer player in _players)
                    if (player != null)
                        _baseline[player] = new Baseline
                        {
                            Volume = player._volume,
                            Delta = player._deltaVolume,
                            MaxDistance = player._maxDistance,
                        };
                _groups = root.GetComponentsInChildren<AmbientSoundPlayerGroup>(true);
                _controllers = root.GetComponentsInChildren<AmbientSplineEmitterController>(true);
                _water = root.GetComponentInChildren<AmbientPlayerSplineMappedEmitter>(true);
                // ValidateGraph also fills _activePlayers. On failure the driver disposes itself
                // and _ready is never set, so no player is ever started.
                try { ValidateGraph(); }
                catch (Exception error)
                {
                    Plugin.Log.LogError("[NativeAudio] invalid imported graph map=" + _mapKey
                        + "; refusing playback: " + error.Message);
                    Dispose();
                    return;
                }
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] waiting for raid listener and native mixers; map={0} players={1} active={2}",
                    _mapKey, _players.Length, _activePlayers.Length));
            }

            /// <summary>
            /// Throws at the first way the imported graph differs from the profile's census and
            /// membership rules; on success it leaves _activePlayers as the set to play.
            /// </summary>
            private void ValidateGraph()
            {
                AmbientAudioProfile expected = _profile;
                // The root must still be inactive, and the counts of players, groups and
                // controllers must all match the profile. The shoreline must exist exactly when
                // the profile has one, and there must be exactly as many AudioSources as players.
                bool censusMismatch = _root.activeSelf
                    || _players.Length != expected.Players
                    || _groups.Length != expected.Groups
                    || _controllers.Length != expected.Controllers
                    || expected.HasShoreline != (_water != null)
                    || _root.GetComponentsInChildren<UnityEngine.AudioSource>(true).Length != _players.Length;
                if (censusMismatch)
                    throw new InvalidOperationException("native graph census mismatch");

                // Every group must be an enabled component, active up to the root, and must hold a
                // player list.
                if (_groups.Any(g => !g.enabled || !ActiveUnderOwnedRoot(g.transform) || g._soundPlayers == null))
                    throw new InvalidOperationException("inactive or incomplete native player group");
                // Each group name must be known to the profile and appear once; the route lookups
                // below index by name.
                if (_groups.Any(g => expected.IndexOfGroup(g.name) < 0)
                    || _groups.Select(g => g.name).Distinct().Count() != _groups.Length)
                    throw new InvalidOperationException("unrecognized or duplicate ambient group");
                // Each group's member count must equal the Members figure of the route that has
                // the same name.
                if (_groups.Any(g => g._soundPlayers.Count != expected.Routes[expected.IndexOfGroup(g.name)].Members))
                    throw new InvalidOperationException("ambient group member count differs from the source graph");
                BaseAmbientSoundPlayer[] grouped = _groups.SelectMany(g => g._soundPlayers).ToArray();
                // A player counts as enabled only when its component is enabled, it is active up
                // to the root, and it has an enabled AudioSource.
                BaseAmbientSoundPlayer[] enabled = _players.Where(p => p.enabled && ActiveUnderOwnedRoot(p.transform)
                    && p.GetComponent<UnityEngine.AudioSource>() != null && p.GetComponent<UnityEngine.AudioSource>().enabled).ToArray();
                // On profiles whose groups also list inactive players, the active set is filtered
                // from the grouped list; otherwise the grouped list itself is the active set.
                _activePlayers = expected.GroupsListInactivePlayers
                    ? grouped.Where(p => p != null && p.enabled && ActiveUnderOwnedRoot(p.transform)).ToArray()
                    : grouped;
                // The grouped players must be non-null, unique and of the profile's count, and the
                // active set must match both its count and the enabled set. When groups list
                // inactive players, they must also cover every player.
                if (grouped.Length != expected.GroupedPlayers || grouped.Any(p => p == null)
                    || grouped.Distinct().Count() != grouped.Length
                    || _activePlayers.Length != expected.ActivePlayers
                    || !new HashSet<BaseAmbientSoundPlayer>(enabled).SetEquals(_activePlayers)
                    || (expected.GroupsListInactivePlayers && !new HashSet<BaseAmbientSoundPlayer>(_players).SetEquals(grouped)))
                    throw new InvalidOperationException("native group membership differs from enabled active players");

                // Profiles without the original-activation contract play every player, replacing
                // the grouped set, and skip the inactive and loop checks.
                if (!expected.OriginalActivation)
                {
                    _activePlayers = _players;
                    return;
                }
                // The players inactive under the root must match the profile's InactivePlayers
                // names exactly. Every player must also be an enabled AmbientSoundPlayer with an
                // enabled source.
                BaseAmbientSoundPlayer[] inactive = _players.Where(p => !ActiveUnderOwnedRoot(p.transform)).ToArray();
                bool mismatch = inactive.Length != expected.InactivePlayers.Count
                    || !new HashSet<string>(inactive.Select(p => p.name)).SetEquals(expected.InactivePlayers)
                    || _players.Any(p => !(p is AmbientSoundPlayer) || !p.enabled || !p.GetComponent<UnityEngine.AudioSource>().enabled)
                    || expected.LoopPlayers.Any(name => _players.Count(p => p.name == name) != 1)
                    || _players.Any(p => p.GetComponent<UnityEngine.AudioSource>().loop != expected.LoopPlayers.Contains(p.name));
                if (mismatch)
                    throw new InvalidOperationException(expected.DisplayName + " original activation/loop contract differs");
            }

            // Walk the full parent chain up to the owned root; any inactive object on the way
            // makes the transform inactive.
            private bool ActiveUnderOwnedRoot(Transform transform)
            {
                // The walk stops below the root without testing the root's own activeSelf, because
                // the root is deliberately kept inactive until TryStart.
                for (Transform parent = transform; parent != null && parent != _root.transform; parent = parent.parent)
                    if (!parent.gameObject.activeSelf)
                        return false;
                // A transform outside the root walks all the way to the top of its hierarchy, and
                // IsChildOf then rejects it even if every object on the way was active.
                return transform.IsChildOf(_root.transform);
            }

            private void Update()
            {
                if (_disposed)
                    return;
                // A destroyed root or a change of map ends this driver through the static
                // Shutdown, which also clears the static reference.
                if (_root == null || ArenaMapRaid.CurrentMap?.Key != _mapKey)
                {
                    Bay5AmbientAudio.Shutdown();
                    return;
                }

                try
                {
                    if (!_ready)
                    {
                        // Before ready, TryStart is attempted at most every 0.5 s of real time.
                        if (Time.realtimeSinceStartup < _nextReadyCheck)
                            return;
                        _nextReadyCheck = Time.realtimeSinceStartup + 0.5f;
                        TryStart();
                        // The 180 s budget counts from the first attempt that found a started raid
                        // with a main player. A driver still not ready after that gives up
                        // permanently.
                        if (!_ready && _servicesSince >= 0f && Time.realtimeSinceStartup - _servicesSince > 180f)
                        {
                            Plugin.Log.LogError("[NativeAudio] raid audio services unavailable after 180s; playback remains off");
                            Dispose();
                        }
                        return;
                    }

                    GameWorld world = Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance : null;
                    AbstractGame game = Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance : null;
                    // Once ready, the driver shuts down as soon as the world or game is gone, or
                    // the game is Created, Stopping or Stopped.
                    if (world == null || game == null || game.Status == GameStatus.Stopping
                        || game.Status == GameStatus.Created || game.Status == GameStatus.Stopped)
                    {
                        Bay5AmbientAudio.Shutdown();
                        return;
                    }

                    // Only season-aware profiles follow live season changes; ApplySeason updates
                    // _season, so each change is applied once.
                    if (_profile.UsesSeasons && Seasons.Controller != null
                        && Seasons.Controller.Status != _season)
                        ApplySeason(Seasons.Controller.Status);

                    // Controllers tick here in Update; their LateTick runs in LateUpdate.
                    foreach (AmbientSplineEmitterController controller in _controllers)
                        controller.Tick();
                    // Polling also runs while unarmed when the mute version has changed, so mute
                    // requests still reach the sources.
                    if (NoiseProbe.Armed || _probeMuteVersion != NoiseProbe.AmbientMuteVersion)
                        ProbePoll();
                    if (DeveloperOptions.Enabled)
                    {
                        // Periodic reports only while diagnostics are on: the first four every
                        // 10 s, later ones every 60 s.
                        if ((_diagnostics != null && _diagnostics.Value) && Time.realtimeSinceStartup >= _nextReport)
                        {
                            // TryStart schedules the first report 5 s after ready. _reports
                            // becomes 1, 2 and 3 after the first three reports, so each of those
                            // is followed by a 10 s gap; after the fourth it is 4 and the gap
                            // becomes 60 s.
                            Report(false);
                            _reports++;
                            _nextReport = Time.realtimeSinceStartup + (_reports < 4 ? 10f : 60f);
                        }
                    }
                }
                catch (Exception error)
                {
                    // Any exception here, from TryStart or the raid loop, disposes the driver.
                    Plugin.Log.LogError("[NativeAudio] playback initialization/update failed; stopping owned sources: " + error);
                    Dispose();
                }
            }

            /// <summary>
            /// Reverb routing is re-evaluated every frame once ready. The controllers' LateTick
            /// follows it, and a failure in either disposes the driver.
            /// </summary>
            private void LateUpdate()
            {
                if (!_ready || _disposed)
                    return;
                try
                {
                    RefreshReverbRouting(RoomReverb.IsActive(_mapKey));
                    foreach (AmbientSplineEmitterController controller in _controllers)
                        controller.LateTick();
                }
                catch (Exception error)
                {
                    Plugin.Log.LogError("[NativeAudio] shoreline update failed; stopping owned sources: " + error);
                    Dispose();
                }
            }

            /// <summary>
            /// Every missing prerequisite returns quietly and waits for the next 0.5 s attempt.
            /// Failures of the graph or the native layout throw instead, and Update disposes the
            /// driver.
            /// </summary>
            private void TryStart()
            {
                GameWorld world = Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance : null;
                AudioListenerConsistencyManager listener = Singleton<AudioListenerConsistencyManager>.Instantiated
                    ? Singleton<AudioListenerConsistencyManager>.Instance : null;
                if (world == null || world.MainPlayer == null || !Singleton<AbstractGame>.Instantiated
                    || Singleton<AbstractGame>.Instance.Status != GameStatus.Started)
                    return;
                // The retry budget only starts counting once the raid has started with a main player.
                if (_servicesSince < 0f)
                    _servicesSince = Time.realtimeSinceStartup;
                // A listener lower than -500 m on the y axis is treated as not yet usable.
                // Season-aware profiles also wait for the seasons controller.
                if (listener == null || listener.transform.position.y < -500f
                    || (_profile.UsesSeasons && Seasons.Controller == null)
                    || !MonoBehaviourSingleton<BetterAudio>.Instantiated)
                    return;

                BetterAudio audio = MonoBehaviourSingleton<BetterAudio>.Instance;
                if (audio.Master == null || audio.AudioMixerData == null)
                    return;
                IReadOnlyList<AmbientGroupRoute> expected = _profile.Routes;
                AudioMixerGroup[] mixers = new AudioMixerGroup[expected.Count];
                // Every route must resolve to exactly one mixer group before anything is changed;
                // a single unresolved route postpones the whole start.
                for (int i = 0; i < expected.Count; i++)
                {
                    mixers[i] = Mixer(audio.Master, expected[i].MixerPath, expected[i].MixerName);
                    if (mixers[i] == null)
                        return;
                }

                // Route each imported group onto its profile's native mixer lane.
                foreach (AmbientSoundPlayerGroup group in _groups)
                {
                    int lane = _profile.IndexOfGroup(group.name);
                    if (lane < 0)
                        throw new InvalidOperationException("unrecognized ambient group " + group.name);
                    // If more than one route is marked Effects, the last such group iterated
                    // becomes the effects group.
                    group._outputMixerGroup = mixers[lane];
                    if (expected[lane].Effects)
                    {
                        _effectsGroup = group;
                        _effectsRoute = expected[lane];
                        _originalEffects = mixers[lane];
                    }
                    group.SetMixerGroup();
                }
                // Leases are taken after the routes are resolved; a mismatch in a bus parameter
                // name throws from here.
                AcquireAmbientVolume(audio);
                _reverbEffects = audio.CommonAmbientEffectsMixer;
                // Range is applied before the root is activated and players start, so they begin
                // with the scaled max distance.
                ApplyUserRange();

                // Activating the root lets the players initialize; only after this are Fader and
                // EmptyClip expected on the active set.
                _root.SetActive(true);
                foreach (BaseAmbientSoundPlayer player in _players)
                    if (player.EmptyClip != null)
                        _emptyClips.Add(player.EmptyClip);
                // Active players must be active and enabled with a fader and an empty clip, and
                // every other player must have neither.
                if (_activePlayers.Any(p => !p.isActiveAndEnabled || p.Fader == null || p.EmptyClip == null)
                    || _players.Except(_activePlayers).Any(p => p.Fader != null || p.EmptyClip != null))
                    throw new InvalidOperationException("native initialization differs from active source graph");
                // Anchor the controllers on the listener's transform.
                foreach (AmbientSplineEmitterController controller in _controllers)
                    controller.Init(listener.transform);
                if (_profile.HasShoreline)
                    PrepareShoreline();
                // Defaults to Summer only when no seasons controller exists, which can happen only
                // on profiles that do not use seasons.
                _season = Seasons.Controller != null ? Seasons.Controller.Status : ESeasonStatus.Summer;
                // The mix is written before Play so that the first playback already uses the
                // scaled volume and dip.
                ApplyUserMix();
                int started = 0;
                int seasonalSilenced = 0;
                foreach (BaseAmbientSoundPlayer player in _activePlayers)
                {
                    SeasonAmbientSoundPlayer seasonal = player as SeasonAmbientSoundPlayer;
                    if (seasonal != null)
                    {
                        SoundBank bank;
                        // A seasonal player with no bank, or a null bank, for the current season
                        // is counted as silenced and never started.
                        if (!seasonal._seasonAmbientBanks.TryGetValue(_season, out bank) || bank == null)
                        {
                            seasonalSilenced++;
                            continue;
                        }
                        seasonal.SetSeasonStatus(_season);
                    }
                    player.Play();
                    started++;
                }
                // _ready is set only after every player has been started, so LateUpdate and live
                // settings never act on a half-started graph.
                _ready = true;
                RefreshReverbRouting(RoomReverb.IsActive(_mapKey));
                // The first diagnostic report is due 5 s after ready; later gaps are set in
                // Update.
                _nextReport = Time.realtimeSinceStartup + 5f;
                string mixerSummary = string.Join(",", mixers.Select(m => m.name).ToArray());
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] ready players={0} started={1} seasonalSilent={2} season={3} mixers={4} shoreline={5} listener={6} map={7} sourceInactive={8}",
                    _players.Length, started, seasonalSilenced, _season, mixerSummary,
                    _profile.HasShoreline ? "stock" : "none", listener.transform.position, _mapKey,
                    _players.Length - _activePlayers.Length));
            }

            // Moves the owned effects group between its original lane and the shared ambient
            // effects lane, every frame: only when requested and the bus lease is neutral with the
            // bus at 0 dB. A route changed by someone else is retained and never fought.
            internal void RefreshReverbRouting(bool requested)
            {
                // Returns without doing anything unless the effects route is flagged ReverbReroute
                // and both lanes and the effects group are known. It also returns once the driver
                // has yielded the route.
                AmbientGroupRoute route = _effectsRoute;
                if (route == null || !route.ReverbReroute || _effectsGroup == null
                    || _originalEffects == null || _reverbEffects == null || _reverbRouteYielded)
                    return;

                float indoor = float.NaN;
                bool neutral;
                AmbientBusLease lease;
                // Neutral needs a lease for the route's bus that reports IsNeutral, and the bus
                // parameter must read as about 0 dB. For example, a bus at -3 dB keeps or returns
                // the group to its original lane even while reverb is requested.
                neutral = _leases.TryGetValue(route.Bus, out lease) && lease.IsNeutral
                    && _ambientMixer != null
                    && _ambientMixer.GetFloat(AmbientAudioProfiles.Parameter(route.Bus), out indoor)
                    && Mathf.Approximately(indoor, 0f);
                bool wanted = requested && neutral;
                // In the steady state nothing changes, so the per-frame call ends here.
                if (wanted == _reverbRouted)
                    return;

                // Before switching, the group and every member's stored mixer and source output
                // must still be on the lane this driver last set. Any difference means someone
                // else moved them.
                AudioMixerGroup expected = _reverbRouted ? _reverbEffects : _originalEffects;
                if (_effectsGroup._outputMixerGroup != expected
                    || _effectsGroup._soundPlayers.Any(p => p != null
                        && (p._mixerGroup != expected
                            || p.GetComponent<UnityEngine.AudioSource>()?.outputAudioMixerGroup != expected)))
                {
                    _reverbRouteYielded = true; // an external route changed; never fight it
                    Plugin.Log.LogDebug("[RoomReverb] " + _profile.DisplayName + " ambient routing changed externally; retaining it");
                    return;
                }
                // SetMixerGroup pushes the group's new output down to its players; the flag
                // follows only after the push.
                _effectsGroup._outputMixerGroup = wanted ? _reverbEffects : _originalEffects;
                _effectsGroup.SetMixerGroup();
                _reverbRouted = wanted;
                Plugin.Log.LogDebug("[RoomReverb] " + _profile.DisplayName + " owned ambient route="
                    + _effectsGroup._outputMixerGroup.name + ", "
                    + string.Format("players={0}, original indoor bus={1:F2}dB",
                        _effectsGroup._soundPlayers.Count, indoor));
            }

            // Scales each player's original max distance by the range multiplier, clamped between
            // just above its min distance and 1000 m. A multiplier of 1 (or a non-positive one)
            // restores the original max distances.
            private void ApplyUserRange()
            {
                // A missing range entry counts as neutral.
                float multiplier = _range != null ? _range.Value : 1f;
                if (Mathf.Approximately(multiplier, 1f) || multiplier <= 0f)
                {
                    // The restore covers every player, not only active ones, using the baselines
                    // captured in Initialize.
                    foreach (BaseAmbientSoundPlayer player in _players)
                    {
                        Baseline original;
                        if (player != null && _baseline.TryGetValue(player, out original))
                            player._maxDistance = original.MaxDistance;
                    }
                    Plugin.Log.LogDebug("[NativeAudio] user range neutral (original Arena max distances) map=" + _mapKey);
                    return;
                }
                int widened = 0;
                StringBuilder sample = new StringBuilder();
                // Scaling also covers inactive players, unlike the mix, which touches active
                // players only.
                foreach (BaseAmbientSoundPlayer player in _players)
                {
                    if (player == null)
                        continue;
                    Baseline original;
                    // The baseline max distance is the source of the scaling; a player without one
                    // scales from its current value.
                    float ceiling = _baseline.TryGetValue(player, out original)
                        ? original.MaxDistance : player._maxDistance;
                    // Example with multiplier 3 and min distance 1: an authored 20 m becomes 60 m,
                    // while 500 m would give 1500 m and is clamped to 1000 m. The lower bound
                    // keeps max distance at least 0.1 m above min distance.
                    player._maxDistance = Mathf.Clamp(ceiling * multiplier,
                        player._minDistance + 0.1f, 1000f);
                    widened++;
                    // Only the first three players are sampled into the log line.
                    if (widened <= 3)
                        sample.Append(string.Format(" '{0}' {1:F0}->{2:F0} m;",
                            player.name, ceiling, player._maxDistance));
                }
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] user range x{0:F2}: max distance scaled on {1} player(s); e.g.{2} map={3}",
                    multiplier, widened, sample, _mapKey));
            }

            /// <summary>
            /// Reapplies the user Mix and hearing range to the players the running driver owns,
            /// mid-raid. Called from the per-map SettingChanged handler. Playing sources are
            /// re-targeted toward their newly scaled volume through their fader; the new max
            /// distance is pushed onto every active player's AudioSource.
            /// </summary>
            internal void ApplyUserSettingsLive()
            {
                // Settings changed before the driver is ready are not lost: TryStart reads the
                // current values when it starts.
                if (!_ready || _disposed)
                    return;
                // Range runs first, so the new max distance is already on each player when it is
                // copied to the AudioSource below.
                ApplyUserRange();
                ApplyUserMix();
                int retargeted = 0;
                foreach (BaseAmbientSoundPlayer player in _activePlayers)
                {
                    if (player == null || !player.isActiveAndEnabled || player.Source == null)
                        continue;
                    // This writes the AudioSource itself, because a source that is already playing
                    // would otherwise keep its old max distance.
                    player.Source.maxDistance = player._maxDistance;
                    if (player.IsPlaying && player.Fader != null)
                    {
                        // The fade target is read after ApplyUserMix has written the new volume
                        // and dip, and the fade lasts 0.5 s. Players that are not playing are left
                        // alone.
                        player.Fader.FadeTo(player.GetBaseVolume(), 0.5f);
                        retargeted++;
                    }
                }
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] live settings applied: gainDb={0:F1} offset={1:F3} range=x{2:F2}; re-targeted {3} playing source(s), max distance pushed on {4} map={5}",
                    _gainDb != null ? _gainDb.Value : 0f, _offset != null ? _offset.Value : 0f,
                    _range != null ? _range.Value : 1f, retargeted, _activePlayers.Length, _mapKey));
            }

            // The user's Mix: each source's original volume is scaled by the gain in dB and raised
            // by the offset; its dip depth is scaled by the gain and capped at the new volume.
            // Neutral (gain 0 dB, offset 0) restores each source's original volume and dip.
            private void ApplyUserMix()
            {
                // Missing entries count as gain 0 dB and offset 0.
                float gainDb = _gainDb != null ? _gainDb.Value : 0f;
                float offset = _offset != null ? _offset.Value : 0f;
                if (Mathf.Approximately(gainDb, 0f) && Mathf.Approximately(offset, 0f))
                {
                    // Neutral restores only active players, which are also the only ones adjusted
                    // below.
                    foreach (BaseAmbientSoundPlayer player in _activePlayers)
                    {
                        Baseline original;
                        if (player != null && _baseline.TryGetValue(player, out original))
                        {
                            player._volume = original.Volume;
                            player._deltaVolume = original.Delta;
                        }
                    }
                    Plugin.Log.LogDebug("[NativeAudio] user mix neutral (original Arena volumes) map=" + _mapKey);
                    return;
                }
                // Converts decibels to an amplitude factor. For example, +6 dB gives about 1.995,
                // -6 dB about 0.501 and +12 dB about 3.981.
                float gain = Mathf.Pow(10f, gainDb / 20f);
                int adjusted = 0;
                int capped = 0;
                StringBuilder sample = new StringBuilder();
                foreach (BaseAmbientSoundPlayer player in _activePlayers)
                {
                    if (player == null)
                        continue;
                    float originalVolume = player._volume;
                    float originalDelta = player._deltaVolume;
                    Baseline original;
                    if (_baseline.TryGetValue(player, out original))
                    {
                        originalVolume = original.Volume;
                        originalDelta = original.Delta;
                    }
                    // Example with volume 0.4, dip 0.3 and offset 0.05: at +6 dB the volume
                    // becomes 0.848 and the dip 0.598, uncapped. At +12 dB the volume clamps to 1
                    // and the dip of 1.194 is capped to 1.
                    float volume = Mathf.Clamp01(originalVolume * gain + offset);
                    // The authored delta is a dip depth; the gain scales it, and the cap wins when
                    // the scaled dip would go past the new volume.
                    float delta = Mathf.Max(0f, originalDelta * gain);
                    if (delta > volume)
                    {
                        delta = volume;
                        capped++;
                    }
                    player._volume = volume;
                    player._deltaVolume = delta;
                    adjusted++;
                    // Only the first three players are sampled into the log line.
                    if (adjusted <= 3)
                        sample.Append(string.Format(" '{0}' {1:F3}-{2:F3}->{3:F3}-{4:F3};",
                            player.name, originalVolume, originalDelta, volume, delta));
                }
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] user mix gainDb={0:F1} offset={1:F3}: adjusted {2} player(s), dip capped on {3}; e.g.{4} map={5}",
                    gainDb, offset, adjusted, capped, sample, _mapKey));
            }

            private static AudioMixerGroup Mixer(AudioMixer mixer, string path, string exactName)
            {
                // A match must have both the mixer path and the exact name; zero or several
                // matches return null, and TryStart then waits for a later attempt.
                AudioMixerGroup[] matches = mixer.FindMatchingGroups(path)
                    .Where(m => m != null && m.name == exactName).ToArray();
                return matches.Length == 1 ? matches[0] : null;
            }

            // Moves the shoreline calculator's range origin from the emitter or spline onto the
            // spline's own transform; radius, rolloff, fade and play/stop logic stay untouched.
            private void PrepareShoreline()
            {
                // Requires exactly one zone calculator and the private cached-transform field,
                // typed as Transform. Any mismatch throws, and Update disposes the driver.
                SoundAmbientZoneCalculator[] zones = _root.GetComponentsInChildren<SoundAmbientZoneCalculator>(true);
                FieldInfo origin = typeof(BaseSplineEmitterCalculator).GetField("_splineCachedTransform",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (zones.Length != 1 || origin == null || origin.FieldType != typeof(Transform)
                    || zones[0]._spline == null || zones[0]._splineEmitter == null)
                    throw new InvalidOperationException("native shoreline range-origin contract unavailable");

                var shoreline = zones[0];
                Transform sourceOrigin = origin.GetValue(shoreline) as Transform;
                // The current origin must be either the emitter or the spline transform before it
                // is replaced.
                if (sourceOrigin == null
                    || (sourceOrigin != shoreline._splineEmitter.transform && sourceOrigin != shoreline._spline.transform))
                    throw new InvalidOperationException("unexpected native shoreline range origin");
                origin.SetValue(shoreline, shoreline._spline.transform);
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] shoreline range origin aligned from={0} to={1} radius={2:F2}",
                    sourceOrigin.position, shoreline._spline.transform.position,
                    shoreline._calculationRadius));

                // While the calculator still waits for its first calculation and already has
                // in-range output that differs from its cached position, run one Tick/LateTick pass
                // so the emitter starts at a coherent position.
                var zoneType = typeof(SoundAmbientZoneCalculator);
                // Both private fields must exist with the expected types, and the calculator must
                // still be waiting for its first calculation.
                FieldInfo lastPosition = zoneType.GetField("_lastPos", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo firstCalculation = zoneType.GetField("_isFirstCalculation", BindingFlags.Instance | BindingFlags.NonPublic);
                if (lastPosition == null || lastPosition.FieldType != typeof(Vector3)
                    || firstCalculation == null || firstCalculation.FieldType != typeof(bool) || !(bool)firstCalculation.GetValue(shoreline))
                    throw new InvalidOperationException("native shoreline initial-position contract unavailable");
                // TargetPos is read before any tick, so the value written to _lastPos below is the
                // output from before this pass.
                Vector3 cachedRawOutput = shoreline.TargetPos;
                // Out of range, or output equal to the cached position, leaves the first
                // calculation to the calculator's own listener tracking.
                if (!shoreline.IsInRange() || cachedRawOutput == (Vector3)lastPosition.GetValue(shoreline))
                {
                    Plugin.Log.LogDebug("[NativeAudio] shoreline initial calculation deferred to native listener movement");
                    return;
                }

                // The order is Tick on all controllers, then the pre-tick output written into
                // _lastPos, then LateTick on all controllers.
                foreach (AmbientSplineEmitterController controller in _controllers)
                    controller.Tick();
                lastPosition.SetValue(shoreline, cachedRawOutput);
                foreach (AmbientSplineEmitterController controller in _controllers)
                    controller.LateTick();
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] shoreline initial calculation listener={0} emitter={1}",
                    shoreline.TargetPos, _water.EmitterPosition));
            }

            /// <summary>
            /// The ambient mixer is the master mixer. Each bus in the profile is leased only after
            /// its native parameter name is checked against the profile's name.
            /// </summary>
            private void AcquireAmbientVolume(BetterAudio audio)
            {
                _ambientMixer = audio.Master;
                foreach (AmbientBus bus in _profile.Buses)
                {
                    string expected = bus == AmbientBus.In
                        ? audio.AudioMixerData.AmbientInMixerVolume
                        : audio.AudioMixerData.AmbientOutMixerVolume;
                    if (expected != AmbientAudioProfiles.Parameter(bus))
                        throw new InvalidOperationException("native "
                            + (bus == AmbientBus.In ? "interior" : "exterior") + " ambient volume contract changed");
                    AmbientBusLease lease = AmbientBusLease.Acquire(_ambientMixer, expected);
                    // Dictionary.Add throws if a profile lists the same bus twice.
                    _leases.Add(bus, lease);
                    Plugin.Log.LogDebug(string.Format("[NativeAudio] {0} bus leased neutral={1} map={2}",
                        bus == AmbientBus.In ? "interior" : "exterior", lease.IsNeutral, _mapKey));
                }
            }

            /// <summary>
            /// Every lease gets a Dispose attempt even when an earlier one throws. The lease list
            /// is emptied in all cases, and the first error is then rethrown with its original
            /// stack trace.
            /// </summary>
            private void ReleaseAmbientVolume()
            {
                Exception first = null;
                foreach (AmbientBusLease lease in _leases.Values)
                    try { lease.Dispose(); }
                    catch (Exception error) { if (first == null) first = error; }
                _leases.Clear();
                _ambientMixer = null;
                if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
            }

            // Restarts each seasonal player on the new season's bank; a player without a bank for
            // that season is left without a current bank and stays silent.
            private void ApplySeason(ESeasonStatus season)
            {
                // Only seasonal players in the active set are visited, and each one is stopped
                // before it is switched.
                int changed = 0;
                int silenced = 0;
                foreach (SeasonAmbientSoundPlayer player in _activePlayers.OfType<SeasonAmbientSoundPlayer>())
                {
                    player.Stop(true);
                    SoundBank bank;
                    if (player._seasonAmbientBanks.TryGetValue(season, out bank) && bank != null)
                    {
                        player.SetSeasonStatus(season);
                        player.Play();
                        changed++;
                    }
                    else
                    {
                        // Clearing CurrentBank leaves a player that has no bank for this season
                        // with nothing to play.
                        player.CurrentBank = null;
                        silenced++;
                    }
                }
                // The season is recorded even if every seasonal player went silent, so Update does
                // not apply the same season again.
                _season = season;
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] season={0} seasonalStarted={1} seasonalSilent={2}",
                    season, changed, silenced));
            }

            /// <summary>
            /// Counts playing and advancing sources across all players. Before the totals it logs
            /// per-source detail, on demand or while fewer than four reports have been made.
            /// </summary>
            internal void Report(bool detailed)
            {
                if (!_ready || _disposed)
                    return;
                int playing = 0;
                int advancing = 0;
                AudioListenerConsistencyManager listener = Singleton<AudioListenerConsistencyManager>.Instantiated
                    ? Singleton<AudioListenerConsistencyManager>.Instance : null;
                // The mixer-level line appears on a detailed report or on any of the first four
                // periodic reports.
                if (detailed || _reports < 4)
                {
                    BetterAudio audio = MonoBehaviourSingleton<BetterAudio>.Instantiated
                        ? MonoBehaviourSingleton<BetterAudio>.Instance : null;
                    AudioMixerDataContainer data = audio?.AudioMixerData;
                    if (audio?.Master != null && data != null)
                    {
                        Plugin.Log.LogDebug(string.Format(
                            "[NativeAudio] mix listenerVolume={0:F3} paused={1} mainDb={2} inGameDb={3} ambientOutDb={4} ambientInDb={5} worldDb={6} map={7}",
                            AudioListener.volume, AudioListener.pause,
                            MixerValue(audio.Master, data.MainMixerVolume),
                            MixerValue(audio.Master, data.InGameVolumeMixer),
                            MixerValue(audio.Master, data.AmbientOutMixerVolume),
                            MixerValue(audio.Master, data.AmbientInMixerVolume),
                            MixerValue(audio.Master, data.WorldMixerVolume), _mapKey));
                    }
                }
                foreach (BaseAmbientSoundPlayer player in _players)
                {
                    if (player == null)
                        continue;
                    UnityEngine.AudioSource source = player.GetComponent<UnityEngine.AudioSource>();
                    if (source == null)
                        continue;
                    // Initialized means the player has both a fader and an empty clip, the state
                    // TryStart expects for active players.
                    bool activelyRuntimeScheduled = player.Fader != null && player.EmptyClip != null;
                    if (source.isPlaying)
                    {
                        playing++;
                        Tuple<AudioClip, int> previous;
                        // A source seen for the first time has no previous sample, so it never
                        // counts as advancing in that report.
                        if (_samples.TryGetValue(source, out previous)
                            && previous.Item1 == source.clip && previous.Item2 != source.timeSamples)
                            advancing++;
                    }
                    _samples[source] = Tuple.Create(source.clip, source.timeSamples);
                    // A per-source line is written for every player on a detailed report, but only
                    // for playing ones within the first four periodic reports.
                    if (detailed || (source.isPlaying && _reports < 4))
                    {
                        float listenerDistance = listener != null
                            ? Vector3.Distance(source.transform.position, listener.transform.position) : float.NaN;
                        float rms = 0f;
                        if (source.isPlaying)
                        {
                            source.GetOutputData(_outputSamples, 0);
                            foreach (float sample in _outputSamples)
                                rms += sample * sample;
                        }
                        // A source that is not playing keeps rms at 0. A steady signal of
                        // amplitude 0.1 over all 256 samples gives rms 0.1.
                        rms = Mathf.Sqrt(rms / _outputSamples.Length);
                        Plugin.Log.LogDebug(string.Format(
                            "[NativeAudio] source='{0}' clip='{1}' playing={2} virtual={3} sample={4} rms={5:F6} volume={6:F3} pitch={7:F3} muted={8} distance={9:F2} mixer={10} pos={11} active={12} initialized={13} loop={14} map={15}",
                            player.name, source.clip?.name, source.isPlaying, source.isVirtual,
                            source.timeSamples, rms, source.volume, source.pitch, source.mute,
                            listenerDistance, source.outputAudioMixerGroup?.name,
                            source.transform.position, player.gameObject.activeInHierarchy,
                            activelyRuntimeScheduled, source.loop, _mapKey));
                    }
                }
                Vector3 emitter = _water != null ? _water.EmitterPosition : Vector3.zero;
                // Distance moved by the shoreline emitter since the previous report; it is 0 on
                // the first report, and the position is zero on maps with no shoreline.
                float moved = _hasEmitterPosition ? Vector3.Distance(emitter, _previousEmitter) : 0f;
                _previousEmitter = emitter;
                _hasEmitterPosition = true;
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] playback sources={0} playing={1} advancing={2} shorelinePosition={3} moved={4:F2} season={5} map={6} initialized={7} sourceInactive={8}",
                    _players.Length, playing, advancing, emitter, moved, _season, _mapKey,
                    _players.Count(p => p != null && p.Fader != null && p.EmptyClip != null),
                    _players.Length - _activePlayers.Length));
            }

            private void ProbePoll()
            {
                if (_probeBroken)
                    return;
                try
                {
                    BaseAmbientSoundPlayer[] players = _activePlayers;
                    // The arrays are rebuilt whenever the active set's length differs. This also
                    // resets every tracked start state.
                    if (_probeOn == null || _probeOn.Length != players.Length)
                    {
                        _probeOn = new bool[players.Length];
                        _probeSamples = new int[players.Length];
                        _probeClip = new AudioClip[players.Length];
                        // Cached once: the names NoiseProbe.IsAmbientMuted compares against.
                        _probeNames = new string[players.Length];
                        for (int i = 0; i < players.Length; i++)
                            _probeNames[i] = players[i] != null ? players[i].name : "";
                        _probeMuteVersion = -1; // rebuilt array: force a mute-set push
                    }
                    // Mute states are pushed once per version change; a source is written only
                    // when its mute flag differs.
                    if (_probeMuteVersion != NoiseProbe.AmbientMuteVersion)
                    {
                        _probeMuteVersion = NoiseProbe.AmbientMuteVersion;
                        for (int i = 0; i < players.Length; i++)
                        {
                            UnityEngine.AudioSource source = players[i] != null ? players[i].Source : null;
                            bool wantMute = NoiseProbe.IsAmbientMuted(_probeNames[i]);
                            if (source != null && source.mute != wantMute)
                                source.mute = wantMute;
                        }
                    }
                    // Start, restart and stop events are tracked only while the probe is armed;
                    // mute pushes above happen either way.
                    if (!NoiseProbe.Armed)
                        return;

                    Transform listener = Singleton<AudioListenerConsistencyManager>.Instantiated
                        ? Singleton<AudioListenerConsistencyManager>.Instance.transform : null;
                    // Frame time in unscaled seconds; LoopWrapped uses it as the expected advance
                    // per poll.
                    float advance = Time.unscaledDeltaTime;
                    int playing = 0;
                    for (int i = 0; i < players.Length; i++)
                    {
                        BaseAmbientSoundPlayer player = players[i];
                        UnityEngine.AudioSource source = player != null ? player.Source : null;
                        if (source == null)
                            continue;
                        if (source.isPlaying)
                        {
                            playing++;
                            AudioClip clip = source.clip;
                            int samples = source.timeSamples;
                            // The first sight of a playing source is a start. A new clip, or a
                            // position that went backwards without a loop wrap, is a restart.
                            if (!_probeOn[i])
                                ProbeNote(NoiseEv.AmbStart, i, source, clip, listener);
                            else if (clip != _probeClip[i]
                                || (samples < _probeSamples[i] && !LoopWrapped(source, clip, _probeSamples[i], advance)))
                                ProbeNote(NoiseEv.AmbRestart, i, source, clip, listener);
                            _probeSamples[i] = samples;
                            _probeClip[i] = clip;
                            _probeOn[i] = true;
                        }
                        else if (_probeOn[i])
                        {
                            // A source that was tracked as playing and has now stopped reports a
                            // stop, and its tracking is reset.
                            NoiseProbe.Note(NoiseEv.AmbStop, _probeNames[i], 0, 0, 0f, 0f, null);
                            _probeOn[i] = false;
                            _probeClip[i] = null;
                        }
                    }
                    // Counts only the sources found playing in this poll.
                    NoiseProbe.AmbientPlaying = playing;
                }
                catch (Exception error)
                {
                    // Any exception stops polling for good, while playback itself continues.
                    _probeBroken = true;
                    Plugin.Log.LogWarning("[NoiseProbe] the ambient poll stopped (" + error.GetType().Name
                        + ": " + error.Message + "); ambient playback is unaffected map=" + _mapKey);
                }
            }

            // A looping clip that lands on a lower timeSamples counts as a seamless wrap when the
            // previous position was within one poll's worth of samples of the clip's end. The 1.5x
            // factor and 64-sample floor absorb inter-poll jitter.
            private static bool LoopWrapped(UnityEngine.AudioSource source, AudioClip clip, int previous, float advance)
            {
                if (!source.loop || clip == null)
                    return false;
                // Example with 48000 Hz, pitch 1 and a 0.02 s frame: 48000 × 0.02 × 1.5 + 64 =
                // 1504 samples. For a clip of 480000 samples, a previous position of 478496 or
                // later counts as a wrap.
                int expected = (int)(clip.frequency * Mathf.Abs(source.pitch) * advance * 1.5f) + 64;
                return previous + expected >= clip.samples;
            }

            private void ProbeNote(NoiseEv kind, int index, UnityEngine.AudioSource source,
                AudioClip clip, Transform listener)
            {
                // Distance is -1 when no listener was found. Pitch is sent as thousandths, so a
                // pitch of 0.5 becomes 500.
                float distance = listener != null ? Vector3.Distance(listener.position, source.transform.position) : -1f;
                NoiseProbe.Note(kind, _probeNames[index], (int)(source.pitch * 1000f), 0, distance, source.volume,
                    clip != null ? clip.name : "");
            }

            private static string MixerValue(AudioMixer mixer, string parameter)
            {
                float value;
                // An unreadable parameter is logged as "unavailable" instead of a number.
                return mixer.GetFloat(parameter, out value)
                    ? value.ToString("F2", CultureInfo.InvariantCulture) : "unavailable";
            }

            internal void Dispose()
            {
                // The _disposed flag makes repeat calls from Update, Shutdown and OnDestroy
                // harmless. Clearing _ready first stops LateUpdate, Report and live settings from
                // touching the graph.
                if (_disposed)
                    return;
                _disposed = true;
                _ready = false;
                int stopped = 0;
                int releasedClips = 0;
                int cleanupFailures = 0;
                try
                {
                    // The effects group goes back to its original lane while the groups and leases
                    // still exist.
                    RefreshReverbRouting(false);
                    // Stop the owned players first; their empty clips are collected for release below.
                    foreach (BaseAmbientSoundPlayer player in _players)
                    {
                        if (player == null)
                            continue;
                        try
                        {
                            // Picks up empty clips that TryStart never collected, without adding
                            // duplicates.
                            if (player.EmptyClip != null && !_emptyClips.Contains(player.EmptyClip))
                                _emptyClips.Add(player.EmptyClip);
                            // Only initialized players, those with a fader, are stopped through
                            // the player.
                            if (player.Fader != null)
                            {
                                player.Stop(true);
                                stopped++;
                            }
                        }
                        catch (Exception error)
                        {
                            cleanupFailures++;
                            Plugin.Log.LogWarning("[NativeAudio] source stop failed; continuing owned cleanup: "
                                + error.Message);
                            // If the player's own stop throws, the raw AudioSource is stopped
                            // instead. Any error from that is ignored so cleanup can go on.
                            try
                            {
                                UnityEngine.AudioSource source = player.GetComponent<UnityEngine.AudioSource>();
                                if (source != null)
                                    source.Stop();
                            }
                            catch (Exception) { }
                        }
                    }
                }
                finally
                {
                    // Lease release, clip destruction and root teardown run in the finally block,
                    // so they happen even if the stop loop throws.
                    try { ReleaseAmbientVolume(); }
                    catch (Exception error) { cleanupFailures++; Plugin.Log.LogWarning("[NativeAudio] mixer cleanup failed: " + error.Message); }
                    foreach (AudioClip clip in _emptyClips)
                        try { if (clip != null) { UnityEngine.Object.Destroy(clip); releasedClips++; } }
                        catch (Exception error) { cleanupFailures++; Plugin.Log.LogWarning("[NativeAudio] empty clip cleanup failed: " + error.Message); }
                    _emptyClips.Clear();
                    _samples.Clear();

                    // Deactivate and destroy the owned root.
                    if (_root != null)
                    {
                        // The reference is cleared first, so nothing later uses a root that is
                        // being torn down. Destroy is attempted even if deactivation throws.
                        GameObject owned = _root;
                        _root = null;
                        try { owned.SetActive(false); }
                        catch (Exception error) { cleanupFailures++; Plugin.Log.LogWarning("[NativeAudio] root deactivation failed: " + error.Message); }
                        finally
                        {
                            try { UnityEngine.Object.Destroy(owned); }
                            catch (Exception error) { cleanupFailures++; Plugin.Log.LogWarning("[NativeAudio] root destruction failed: " + error.Message); }
                        }
                    }
                }
                Plugin.Log.LogDebug(string.Format(
                    "[NativeAudio] stopped ownedPlayers={0} emptyClipsReleased={1} cleanupFailures={2}; owned graph disposal scheduled map={3}",
                    stopped, releasedClips, cleanupFailures, _mapKey));
            }

            /// <summary>
            /// Also runs when Shutdown destroys the component, where Dispose returns at once. The
            /// static is cleared only if it still points at this driver, so a newer driver stays
            /// registered.
            /// </summary>
            private void OnDestroy()
            {
                Dispose();
                if (Bay5AmbientAudio._driver == this)
                {
                    Bay5AmbientAudio._driver = null;
                }
            }
        }

        /// <summary>
        /// The single running driver. Ensure sets it, and Shutdown or this driver's OnDestroy
        /// clears it. ApplyLive, Probe and the other static accessors read it.
        /// </summary>
        private static Driver _driver;
    }
}
