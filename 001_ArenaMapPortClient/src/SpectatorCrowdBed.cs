using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using ArenaMapPort.Crypto;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Audio;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The map's own crowd murmur: a looping mono recording from the spectator audio package,
    /// played from a cluster of positional sources, one per stand of spectator seats at its
    /// centroid, each with its own start offset and pitch so the stands are not in phase.
    /// The number of stands grows while the widest stand is wider than one voice carries.
    ///
    /// Environment group, not Music: the murmur is the map's sound in the map. It plays only
    /// while the game is started; otherwise the stand sources are torn down.
    /// </summary>
    internal sealed class SpectatorCrowdBed : MonoBehaviour
    {
        private const string Tag = "[CrowdBed]";

        /// <summary>How often, in seconds, the sources are checked for having stopped.</summary>
        private const float WatchSeconds = 2f;
        /// <summary>
        /// A budget for the whole component, not per stand: _restarts is never reset, so after
        /// eight restarts in total no stand is restarted again for the life of this bed.
        /// </summary>
        private const int MaxRestarts = 8;

        /// <summary>
        /// Hearing comparison (developer): live here, create it again there. OFF removes the
        /// stand sources entirely. Ignored outside DeveloperMode, where the bed is on.
        /// </summary>
        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Hearing comparison (developer): the murmur's level, 0..2 of the clip's own level.
        /// Ignored outside DeveloperMode, where the level is the default.
        /// </summary>
        private static ConfigEntry<float> _volume;

        /// <summary>
        /// Hearing comparison (developer): metres beyond a stand's own radius at which its
        /// murmur falls silent. Full level reaches the radius, silence the radius plus this,
        /// and between them the gain falls like 1/distance and tapers to nothing.
        /// Ignored outside DeveloperMode.
        /// </summary>
        private static ConfigEntry<float> _reach;

        /// <summary>
        /// Guards the binding, so the three settings are bound once however often Install runs.
        /// </summary>
        private static bool _installed;

        /// <summary>
        /// The newest bed; OnDestroy clears it only if it still points at itself, so an older bed
        /// destroyed late cannot clear a newer one.
        /// </summary>
        internal static SpectatorCrowdBed Current { get; private set; }

        private readonly CrowdExcitement _excitement = new CrowdExcitement();
        /// <summary>
        /// The reach the current plan was made with; Update compares the live value against it
        /// every frame.
        /// </summary>
        private float _appliedReach;
        private float _nextWatch;
        private int _restarts;
        private bool _ready;
        /// <summary>
        /// Set from the audio configuration callback and consumed by the next Update, which does
        /// the rebuild.
        /// </summary>
        private bool _reset;
        /// <summary>
        /// Latched by a failure in Update and never cleared, so the bed stays off for the rest of
        /// this component's life.
        /// </summary>
        private bool _failed;
        private bool _waitLogged;
        private bool _gaveUp;

        /// <summary>The volume the sources were given; the hot path re-weights the stands only on change.</summary>
        private float _appliedVolume = -1f;

        private sealed class Stand
        {
            public GameObject Go;
            public AudioSource Source;

            /// <summary>The stand's label in Noise_* evidence.</summary>
            public string Label;
        }
        /// <summary>
        /// Kept so the plan can be made again for a new reach without the crowd.
        /// </summary>
        private BedPoint[] _points;
        private BedStand[] _plan;

        /// <summary>The bed's 16-bit mono samples, as read from the package's WAV file.</summary>
        private short[] _pcm;
        private int _frames;
        private int _rate;

        /// <summary>
        /// One clip shared by every stand source; kept across a pause while the bed is on, so a
        /// later start need not upload it again.
        /// </summary>
        private AudioClip _clip;

        /// <summary>Null while torn down: while the bed is off or its prerequisites are absent.</summary>
        private Stand[] _stands;
        /// <summary>
        /// Binds the developer settings; until it has run they are null and the bed falls back to
        /// its defaults.
        /// </summary>
        internal static void Install()
        {
            if (_installed)
            {
                return;
            }

            _installed = true;
            var file = Plugin.Instance.Settings;
            _enabled = file.Bind("Spectators", "CrowdBed", true,
                "Developer hearing comparison: play Arena's crowd murmur bed from every stand of the original spectator crowd. " +
                "Live; off removes the stand sources, on creates them again. Ignored outside DeveloperMode, where the bed is on.");
            _volume = file.Bind("Spectators", "CrowdBedVolume", SpectatorCrowdBedModel.DefaultVolume, new ConfigDescription(
                "Developer hearing comparison: level of the crowd murmur bed, 1 = the clip's own level. The excitement a mode plugin sets raises it by " +
                "up to 60 percent on top. Live. Ignored outside DeveloperMode.", new AcceptableValueRange<float>(0f, SpectatorCrowdBedModel.MaxVolume)));
            _reach = file.Bind("Spectators", "CrowdBedReach", SpectatorCrowdBedModel.DefaultReach, new ConfigDescription(
                "Developer hearing comparison: how far in metres beyond a stand's own radius its murmur carries before it is silent (the full volume reaches " +
                "the radius, then it falls off like 1/distance and tapers to nothing). Live. Ignored outside DeveloperMode.",
                new AcceptableValueRange<float>(SpectatorCrowdBedModel.MinReach, SpectatorCrowdBedModel.MaxReach)));
        }

        /// <summary>The map key, for the log.</summary>
        public string MapKey;

        /// <summary>
        /// Nothing of this is fatal: a missing manifest or a damaged clip costs only the
        /// crowd murmur, with one line.
        /// </summary>
        internal static void Create(ArenaSpectators crowd, Vector3[] positions)
        {
            GameObject made = null;
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "spectator-audio");
                var manifest = JsonConvert.DeserializeObject<SpectatorAudioManifest>(
                    File.ReadAllText(Path.Combine(dir, "spectator-audio.json")));
                // The deserializer yields null for an empty or literal null file, which is treated
                // as having no bed.
                if (manifest == null || manifest.bed == null)
                {
                    Plugin.Log.LogDebug(Tag + " " + crowd.MapKey + ": the spectator audio package has no crowd bed; none will play");
                    return;
                }

                manifest.ValidateBed();
                SpectatorAudioBed b = manifest.bed;

                ICryptoProvider crypto = CryptoProviders.Select(null);
                byte[] bytes = File.ReadAllBytes(Path.Combine(dir, b.file));
                // The size and SHA-256 are checked before the bytes are parsed. The hash is
                // hex-joined without dashes and lowercased to match the manifest's lowercase form.
                if (bytes.Length != b.bytes ||
                    BitConverter.ToString(crypto.Sha256(bytes, 0, bytes.Length)).Replace("-", "").ToLowerInvariant() != b.sha256)
                {
                    throw new InvalidDataException("damaged crowd bed: " + b.file);
                }

                var wav = PcmWav.Read(bytes);
                // The decoded format must agree with the manifest as well as with the hash.
                if (wav.Channels != b.channels || wav.SampleRate != b.sample_rate || wav.Frames != b.frames)
                {
                    throw new InvalidDataException("unexpected crowd bed WAV format: " + b.file);
                }

                // Copied into plain values so the model needs no Unity type.
                var pts = new BedPoint[positions.Length];
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = new BedPoint(positions[i].x, positions[i].y, positions[i].z);
                }

                // One position per group of seats, each with its own radius and offset,
                // instead of one source for the whole crowd.
                float planReach = ReachNow;
                BedStand[] bplan = SpectatorCrowdBedModel.Plan(pts, planReach);
                // Empty when there are no positions or none with finite coordinates.
                if (bplan.Length == 0)
                {
                    Plugin.Log.LogDebug(Tag + " " + crowd.MapKey + ": the crowd has no usable position; no bed");
                    return;
                }

                // A child of the crowd, so it is destroyed along with the crowd.
                made = new GameObject("ArenaMapPort_SpectatorBed_" + crowd.MapKey);
                made.transform.SetParent(crowd.transform, false);
                var bed = made.AddComponent<SpectatorCrowdBed>();
                bed.MapKey = crowd.MapKey;
                bed._points = pts;
                bed._plan = bplan;
                bed._appliedReach = planReach;
                bed._pcm = wav.Samples;
                bed._frames = wav.Frames;
                bed._rate = wav.SampleRate;
                // Subscribed before anything below can throw; if it does, destroying made runs
                // OnDestroy, which unsubscribes and clears Current.
                AudioSettings.OnAudioConfigurationChanged += bed.AudioChanged;
                bed._ready = true;
                Current = bed;

                // The clip is uploaded now, while the match loads; playback starts only once
                // the game has started.
                if (BedOn)
                {
                    bed.EnsureClip();
                }
                // Published now so readers know whether a murmur source exists even before play
                // starts.
                SpectatorCrowd.State.Available = BedOn;

                Plugin.Log.LogDebug(string.Format(
                    "{0} {1}: {2}, clip {3:F1} s mono, ",
                    Tag, crowd.MapKey, SpectatorCrowdBedModel.Describe(bplan),
                    (float)wav.Frames / wav.SampleRate)
                    + string.Format("volume {0:F2}, reach {1:F0} m",
                        VolumeNow, planReach));
            }
            catch (Exception e)
            {
                // After a partial failure the half-made object and its sources must not leak
                // into the next session.
                if (made != null)
                {
                    // Destroy is deferred to the end of the frame; OnDestroy then releases the
                    // clip and the subscription.
                    UnityEngine.Object.Destroy(made);
                }

                Plugin.Log.LogWarning(Tag + " the crowd murmur is unavailable (" + e.GetType().Name + ": " + e.Message + "); the crowd remains");
            }
        }

        /// <summary>
        /// Not a failure: the output changed under us, and the main thread, which owns every
        /// source and every clip, rebuilds them itself.
        /// </summary>
        private void AudioChanged(bool deviceChanged)
        {
            // The callback only raises a flag; all Unity objects are touched in Update.
            _reset = true;
            if (DeveloperOptions.Enabled)
            {
                Plugin.Log.LogDebug(Tag + " " + MapKey + ": audio configuration changed (device changed=" + deviceChanged + "); the stand sources and the clip are rebuilt");
            }
        }

        /// <summary>
        /// Plays only while the game is started; otherwise the stand sources are torn down
        /// and built again on the next start.
        /// </summary>
        private void Update()
        {
            if (!_ready)
            {
                return;
            }

            try
            {
                // The live setting and the failure latch together decide whether the bed may exist
                // at all.
                bool on = BedOn && !_failed;
                SpectatorCrowd.State.Available = on;

                if (_reset)
                {
                    _reset = false;
                    TearDown(freeClip: true);   // a new output: none of these still exist
                }

                // Without a game instance, play is false and the sources are torn down.
                AbstractGame game = Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance : null;
                bool play = on && game != null && game.Status == GameStatus.Started;

                if (!play)
                {
                    // Paused but still on: the stands go and the clip stays. Off: the clip goes
                    // too. The test skips TearDown on frames with nothing to free.
                    if (_stands != null || (!on && _clip != null))
                    {
                        TearDown(freeClip: !on);
                    }
                    return;
                }

                // Build returns false until BetterAudio's group exists, so it is retried every
                // frame.
                if (_stands == null && !Build())
                {
                    return;
                }

                // Changed live: the stands are re-placed, not rebuilt.
                float reach = ReachNow;
                // An exact comparison suffices: ReachNow returns the same clamped value each frame
                // until the setting changes.
                if (reach != _appliedReach)
                {
                    ApplyReach(reach);
                }

                _excitement.SetTarget(SpectatorCrowd.State.Excitement);
                // Unscaled time, so a time-scale change neither freezes nor speeds the easing.
                _excitement.Step(Time.unscaledDeltaTime);
                float volume = SpectatorCrowdBedModel.SourceVolume(VolumeNow, _excitement.Factor);
                // The threshold spares touching every source on each tiny step of the easing.
                if (Mathf.Abs(volume - _appliedVolume) > 0.0005f)
                {
                    ApplyVolume(volume);
                }
                if (Time.unscaledTime >= _nextWatch)
                {
                    Watch();
                }
            }
            catch (Exception e)
            {
                // Never retried: the murmur stays absent for the session.
                _failed = true; // latched before the clean-up, so it cannot throw again
                try
                {
                    TearDown(freeClip: true);
                }
                catch (Exception)
                {
                    // the sources may already be gone with the output that failed
                }

                // Readers see the bed as gone even if the clean-up above threw.
                SpectatorCrowd.State.Available = false;
                Plugin.Log.LogWarning(Tag + " the crowd murmur stopped (" + e.GetType().Name + ": " + e.Message + "); the crowd remains");
            }
        }

        /// <summary>BetterAudio's Environment source group, by its index.</summary>
        private static AudioMixerGroup EnvironmentGroup()
        {
            // BetterAudio may not exist yet while the level loads; the resulting null makes Build
            // wait.
            BetterAudio service;
            if (!MonoBehaviourSingleton<BetterAudio>.Exist(out service))
            {
                return null;
            }

            BetterAudio.ISourceGroup[] sources = service.SourceGroups;
            const int Environment = 4;
            // The bounds and null checks turn a short or partly filled array into waiting rather
            // than an exception.
            return sources != null && Environment < sources.Length && sources[Environment] != null
                ? sources[Environment].MixerGroup
                : null;
        }

        /// <summary>
        /// Creates one playing source per planned stand. Returns false, with nothing created, while
        /// the mixer group is missing.
        /// </summary>
        private bool Build()
        {
            AudioMixerGroup group = EnvironmentGroup();
            if (group == null)
            {
                if (!_waitLogged)
                {
                    _waitLogged = true;
                    Plugin.Log.LogDebug(Tag + " " + MapKey + ": waiting for BetterAudio and its Environment mixer group");
                }
                return false;
            }

            // Uploads again after an audio reset or after the bed was switched off and on.
            EnsureClip();

            var clip = _clip;
            _excitement.SetTarget(SpectatorCrowd.State.Excitement);
            // The excitement is snapped rather than eased, so a new session does not fade up from
            // a stale level.
            _excitement.Snap();
            float volume = SpectatorCrowdBedModel.SourceVolume(VolumeNow, _excitement.Factor);

            _stands = new Stand[_plan.Length];
            for (int i = 0; i < _stands.Length; i++)
            {
                var stand = _plan[i];
                var go = new GameObject("SpectatorBedStand_" + i);
                go.transform.SetParent(transform, false);
                go.transform.position = new Vector3(stand.X, stand.Y, stand.Z);

                var source = go.AddComponent<AudioSource>();
                _stands[i] = new Stand { Go = go, Source = source, Label = "stand" + i };
                // Playback is started explicitly below, after the clip, placement and start offset
                // are set.
                source.playOnAwake = false;
                source.clip = clip;
                source.loop = true;
                source.volume = volume;
                source.pitch = stand.Pitch;
                source.spatialBlend = 1f;
                source.spread = 70f;
                // Without Doppler shift, listener motion cannot alter the pitch each stand is
                // given.
                source.dopplerLevel = 0f;
                // Unity's scale runs from 0, the most important, to 256, the least, so other
                // sounds win a voice first; Watch restarts a source that was dropped.
                source.priority = 200;
                source.outputAudioMixerGroup = group;
                Place(source, stand);

                // The same deterministic phase for every session of a map, varied between
                // its stands so the clusters never move in step.
                source.timeSamples = Mathf.Clamp((int)(stand.StartFraction * _frames), 0, _frames - 1);
                source.Play();
                if (NoiseProbe.Armed)
                {
                    NoiseProbe.NoteAt (NoiseEv.Bed, go.transform.position, _stands[i].Label, a: 1, b: i, v2: volume);
                }
            }
            // Records what was applied, so the next Update does not set the same volume again.
            _appliedVolume = volume;
            _nextWatch = Time.unscaledTime + WatchSeconds;
            // Re-armed so a later wait logs its line once more.
            _waitLogged = false;
            return true;
        }

        private void EnsureClip()
        {
            if (_clip != null)
            {
                return;
            }

            // A mono clip held whole in memory, not streamed.
            AudioClip clip = AudioClip.Create("ArenaMapPort crowd bed", _frames, 1, _rate, false);
            if (!clip.SetData(SpectatorCrowdBedModel.ToClipFloats(_pcm), 0))
            {
                // The clip is freed before the throw, so a failed upload leaves nothing behind.
                UnityEngine.Object.Destroy(clip);
                throw new InvalidDataException("crowd bed sample upload failed");
            }
            _clip = clip;
        }

        /// <summary>
        /// A custom roll-off from the model's keys: full level inside the stand's radius,
        /// 1/distance beyond it, tapering to silence at the stand's reach.
        /// </summary>
        private static void Place(AudioSource source, BedStand stand)
        {
            SpectatorCrowdBedModel.RolloffKeys(stand.MinDistance, stand.MaxDistance, out float[] times, out float[] gains);
            var keys = new Keyframe[times.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = new Keyframe(times[i], gains[i]);
            }

            var curve = new AnimationCurve(keys);
            // Keys 0 and 1 both have gain 1, at distance 0 and at min, and form the flat
            // full-level span; smoothing starts past them so that span stays flat.
            for (int i = 2; i < keys.Length; i++)
            {
                curve.SmoothTangents(i, 0f);
            }

            source.rolloffMode = AudioRolloffMode.Custom;
            // Unity reads a custom curve over distance / maxDistance, so maxDistance must be the
            // same max the keys were normalised by.
            source.minDistance = stand.MinDistance;
            source.maxDistance = stand.MaxDistance;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
        }

        /// <summary>
        /// Re-places the stand sources for a new reach without rebuilding them: the clip is
        /// untouched and each source keeps playing.
        /// </summary>
        private void ApplyReach(float reach)
        {
            _appliedReach = reach;
            BedStand[] replan = SpectatorCrowdBedModel.Plan(_points, reach);
            if (replan.Length != _plan.Length)
            {
                return; // the stand count is fixed by the seats, not by the reach
            }

            _plan = replan;
            // While torn down, only the plan is updated; the next Build places the stands with it.
            if (_stands == null)
            {
                return;
            }

            // The clustering ignores reach, so the positions stay put; only the roll-off is
            // redone.
            for (int i = 0; i < _stands.Length; i++)
            {
                if (_stands[i].Source != null)
                {
                    Place(_stands[i].Source, _plan[i]);
                }
            }

            if (DeveloperOptions.Enabled)
            {
                Plugin.Log.LogDebug(Tag + " " + MapKey + ": reach " + reach.ToString("F0", CultureInfo.InvariantCulture) + " m");
            }
        }

        private void ApplyVolume(float volume)
        {
            _appliedVolume = volume;
            for (int i = 0; i < _stands.Length; i++)
            {
                if (_stands[i].Source != null)
                {
                    _stands[i].Source.volume = volume;
                }
            }
        }

        private void Watch()
        {
            // The next check is scheduled first, so an early return below still waits a full
            // interval.
            _nextWatch = Time.unscaledTime + WatchSeconds;
            for (int i = 0; i < _stands.Length; i++)
            {
                AudioSource source = _stands[i].Source;
                // A destroyed source compares equal to null in Unity and is skipped.
                if (source == null || source.isPlaying)
                {
                    continue;
                }

                if (_restarts >= MaxRestarts)
                {
                    if (!_gaveUp)
                    {
                        _gaveUp = true;
                        Plugin.Log.LogDebug(Tag + " " + MapKey + ": a stand source keeps stopping; not restarted again");
                    }
                    // Returns without checking the remaining stands: once the budget is spent
                    // nothing more is restarted.
                    return;
                }

                _restarts++;
                source.Play();
                if (NoiseProbe.Armed)
                {
                    NoiseProbe.NoteAt (NoiseEv.Bed, _stands[i].Go.transform.position, _stands[i].Label, a: 1, b: i, v2: source.volume);
                }
                if (DeveloperOptions.Enabled)
                {
                    Plugin.Log.LogDebug(Tag + " " + MapKey + ": stand " + i + " had stopped; restarted (" + _restarts + "/" + MaxRestarts + ")");
                }
            }
        }

        /// <summary>
        /// The stand GameObjects are always destroyed; the clip only when asked to.
        /// </summary>
        private void TearDown(bool freeClip)
        {
            if (_stands != null)
            {
                for (int i = 0; i < _stands.Length; i++)
                {
                    Stand s = _stands[i];
                    // Build can throw part way through its loop, leaving later entries null.
                    if (s == null)
                    {
                        continue;
                    }
                    if (NoiseProbe.Armed && s.Go != null)
                    {
                        NoiseProbe.NoteAt (NoiseEv.BedEnd, s.Go.transform.position, s.Label, a: 0, b: i, v2: s.Source != null ? s.Source.volume : 0f);
                    }
                    if (s.Source != null)
                    {
                        s.Source.Stop();
                    }
                    if (s.Go != null)
                    {
                        UnityEngine.Object.Destroy(s.Go);
                    }
                }
                _stands = null;
            }

            if (freeClip && _clip != null)
            {
                UnityEngine.Object.Destroy(_clip);
                _clip = null;
            }

            // -1 differs from any real volume, so the next volume is always applied.
            _appliedVolume = -1f;
        }

        private void OnDestroy()
        {
            _ready = false;
            // A static event: left subscribed, it would keep calling into a destroyed component.
            AudioSettings.OnAudioConfigurationChanged -= AudioChanged;
            try
            {
                TearDown(freeClip: true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug(Tag + " " + MapKey + ": clean-up: " + e.GetType().Name + ": " + e.Message);
            }
            _pcm = null;   // drop the resident sample array with the session

            // Only the current bed resets the shared state; a superseded one leaves it to its
            // successor.
            if (Current == this)
            {
                Current = null;
                SpectatorCrowd.State.Reset();
            }
            Plugin.Log.LogDebug(Tag + " " + MapKey + ": stand sources, clip and excitement removed");
        }

        public SpectatorCrowdBed()
        {
        }

        internal int PlayingStands
        {
            get
            {
                // Read once into a local, so a tear-down during the count cannot swap the array.
                Stand[] stands = _stands;
                int playing = 0;
                if (stands != null)
                {
                    for (int i = 0; i < stands.Length; i++)
                    {
                        if (stands[i] != null && stands[i].Source != null && stands[i].Source.isPlaying)
                        {
                            playing++;
                        }
                    }
                }
                return playing;
            }
        }
        internal int StandCount => _plan == null ? 0 : _plan.Length;

        /// <summary>
        /// Outside DeveloperMode, and before Install has bound the setting, the bed is always on.
        /// </summary>
        private static bool BedOn => !DeveloperOptions.Enabled || _enabled == null || _enabled.Value;

        /// <summary>
        /// Clamped even though the setting has a range, since ClampVolume also turns NaN into the
        /// default.
        /// </summary>
        private static float VolumeNow => DeveloperOptions.Enabled && _volume != null
            ? SpectatorCrowdBedModel.ClampVolume(_volume.Value)
            : SpectatorCrowdBedModel.DefaultVolume;

        private static float ReachNow => DeveloperOptions.Enabled && _reach != null
            ? SpectatorCrowdBedModel.ClampReach(_reach.Value)
            : SpectatorCrowdBedModel.DefaultReach;
    }
}
