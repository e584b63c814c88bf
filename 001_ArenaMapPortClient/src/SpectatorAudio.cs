/*
 * Loads a fixed bank of mono fan calls from a folder beside the plugin assembly, checks each file
 * against its manifest entry and SHA-256, and plays the calls as 3D sources placed at crowd seat
 * positions. Create builds one component per crowd. After that, Update runs each frame: it stops
 * voices when calls are off, the game is not started or the player is dead, frees voices whose
 * clip has ended, and then asks SpectatorAudioSchedule when to play next and which fan and clip to
 * use. An audio configuration change stops every voice and destroys the built AudioClips, which
 * are rebuilt lazily from the kept PCM samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArenaMapPort.Crypto;
using Audio.SpatialSystem;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using Newtonsoft.Json;
using UnityEngine;
using Random = System.Random;
using StopReason = NoiseStopReason;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Deserialized from the JSON manifest; the field names match the JSON keys, so renaming one
    /// stops that key from loading.
    /// </summary>
    internal sealed class SpectatorAudioManifest
    {
        public int schema;
        public int trigger;
        public string bank;
        public SpectatorAudioClip[] clips;
        public SpectatorAudioBed bed;

        /// <summary>
        /// Checks only the header fields and the bed section; the clip list is not inspected here.
        /// </summary>
        public void ValidateBed()
        {
            if (schema != 1 || trigger != 1123 || bank != "Participating" || bed == null)
                throw new InvalidDataException("unsupported spectator audio package");
            bed.Validate();
        }

        /// <summary>
        /// Requires exactly 13 clips. Each name must be "arena_fan" plus 7 to 13, then
        /// "_participating_", then two digits. Each clip must be 16-bit mono at 44100 Hz with a
        /// 44-byte header, lasting 0.5 to 5 s (22050 to 220500 frames). For example, 44100 frames
        /// must give a bytes value of 88244.
        /// </summary>
        public void Validate()
        {
            if (schema != 1 || trigger != 1123 || bank != "Participating" || clips == null || clips.Length != 13)
                throw new InvalidDataException("unsupported spectator audio package");
            // An ordinal set, so a second clip with the same name fails Add and rejects the whole
            // package.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var clip in clips)
            {
                if (clip == null || clip.name == null || !System.Text.RegularExpressions.Regex.IsMatch(clip.name, "^arena_fan(?:[7-9]|1[0-3])_participating_\\d{2}$") ||
                    !names.Add(clip.name) || clip.file != clip.name + ".wav" || clip.channels != 1 ||
                    clip.sample_rate != 44100 || clip.frames < 22050 || clip.frames > 220500 ||
                    clip.bytes != 44 + clip.frames * 2 || clip.sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(clip.sha256, "^[0-9a-f]{64}$"))
                    throw new InvalidDataException("invalid spectator audio clip");
            }
        }
    }

    /// <summary>
    /// One manifest entry; Create compares the file size, hash and parsed WAV header against these
    /// values before using the samples.
    /// </summary>
    internal sealed class SpectatorAudioClip
    {
        public string name;
        public string file;
        public string sha256;
        public int channels;
        public int sample_rate;
        public int frames;
        public int bytes;
    }

    /// <summary>Pure spectator voice rotation: bounded, initially desynchronized, never repeats immediately.</summary>
    internal sealed class SpectatorAudioSchedule
    {
        /// <summary>
        /// Also sets the number of voice slots that SpectatorAudio allocates, so this caps
        /// simultaneous calls.
        /// </summary>
        public const int MaxConcurrent = 2;
        /// <summary>
        /// The first call comes 3 to 8 s after Start; later calls come 4 to 8 s after the previous
        /// one.
        /// </summary>
        public const double InitialDelayMinSeconds = 3.0;
        public const double InitialDelaySpanSeconds = 5.0;
        public const double GapMinSeconds = 4.0;
        public const double GapSpanSeconds = 4.0;
        private readonly Random _random;
        private bool _running;
        /// <summary>
        /// -1 means nothing has played yet; Pick's Remove(-1) then matches no candidate.
        /// </summary>
        private int _lastSpeaker = -1;
        private int _lastClip = -1;
        /// <summary>
        /// Stays infinite while stopped, so Due is false until Start sets a finite time.
        /// </summary>
        public double NextAt { get; private set; } = double.PositiveInfinity;

        public SpectatorAudioSchedule(int seed) { _random = new Random(seed); }

        /// <summary>
        /// Safe to call every frame: once running, later calls keep the existing NextAt instead of
        /// pushing the first call back.
        /// </summary>
        public void Start(double now)
        {
            if (_running) return;
            _running = true;
            NextAt = now + InitialDelayMinSeconds + _random.NextDouble() * InitialDelaySpanSeconds;
        }

        public void Stop()
        {
            _running = false;
            NextAt = double.PositiveInfinity;
        }

        /// <summary>
        /// activeVoices counts held sources, so a third call waits until a slot frees even when the
        /// time has come.
        /// </summary>
        public bool Due(double now, int activeVoices = 0) { return _running && activeVoices < MaxConcurrent && now >= NextAt; }
        /// <summary>
        /// A fixed 3 s back-off. Update sets it before each attempt, so a failed or skipped attempt
        /// is not retried on every frame.
        /// </summary>
        public void Retry(double now) { NextAt = now + 3.0; }

        /// <summary>
        /// Remembers the speaker and clip so the next pick avoids them, and replaces the 3 s retry
        /// with the real random gap.
        /// </summary>
        public void Played(double now, int speaker, int clip)
        {
            _lastSpeaker = speaker;
            _lastClip = clip;
            NextAt = now + GapMinSeconds + _random.NextDouble() * GapSpanSeconds;
        }

        /// <summary>
        /// Candidates are all indices not in busy. The result is -1 when every clip is busy.
        /// </summary>
        public int ChooseClip(int count, ISet<int> busy = null)
        {
            return Pick(Enumerable.Range(0, count).Where(i => busy == null || !busy.Contains(i)).ToList(), _lastClip);
        }

        /// <summary>Prefer the visible nearby crowd, while allowing a farther fan when the near fans just spoke.</summary>
        public int ChooseSpeaker(float[] distances, float maxDistance, ISet<int> busy = null)
        {
            // Nearest usable fan: negative distances and fans beyond maxDistance are ignored. Busy
            // fans still count here, so a busy nearest fan still sets the window.
            float nearest = float.PositiveInfinity;
            foreach (var distance in distances) if (distance >= 0 && distance <= maxDistance && distance < nearest) nearest = distance;
            var choices = new List<int>();
            // Candidates lie within 15 m beyond the nearest fan, capped at maxDistance. For
            // example, distances 10, 20, 30 with max 72 give a limit of 25, so fans 0 and 1
            // qualify. If no fan is in range, nearest stays infinite, the limit becomes
            // maxDistance and nothing qualifies, which gives -1.
            for (int i = 0; i < distances.Length; i++)
                if (distances[i] >= 0 && distances[i] <= Math.Min(maxDistance, nearest + 15f)) {
                    if (busy == null || !busy.Contains(i)) choices.Add(i);
                }
            return Pick(choices, _lastSpeaker);
        }

        private int Pick(List<int> choices, int previous)
        {
            // The previous choice is removed only when another candidate remains, so a lone
            // candidate may repeat.
            if (choices.Count > 1) choices.Remove(previous);
            return choices.Count == 0 ? -1 : choices[_random.Next(choices.Count)];
        }
    }

    /// <summary>
    /// Plays the participating fan bank as up to two independent native spatial sources, each with its own
    /// emitter, occlusion container, rotation state and playing-clip family.
    /// </summary>
    internal sealed class SpectatorAudio : MonoBehaviour
    {
        private const string Tag = "[SpectatorAudio]";
        private const float Gain = 0.5f;
        private const float FadeInSeconds = 0.15f;
        private const float FadeOutSeconds = 0.08f;
        private readonly HashSet<int> _busySpeakers = new HashSet<int>();
        private readonly HashSet<int> _busyClips = new HashSet<int>();
        private static ConfigEntry<bool> _callsEnabled;
        /// <summary>
        /// Scratch buffer for GetOutputData; it is reused on each output probe to avoid allocating.
        /// </summary>
        private readonly float[] _outputSamples = new float[256];
        /// <summary>
        /// Sources fading out. Each is released by ReleaseFading after its ReleaseAt time, or at
        /// once when forced.
        /// </summary>
        private readonly List<Fading> _fading = new List<Fading>();
        /// <summary>
        /// The last life state reported to NoiseProbe; ProbeLife logs only changes.
        /// </summary>
        private bool _probeAlive = true;
        internal static SpectatorAudio Current { get; private set; }
        /// <summary>
        /// Fades apply only in developer mode with the probe's fade option on; otherwise sources
        /// start and stop abruptly.
        /// </summary>
        private static bool SpectatorFade { get { return DeveloperOptions.Enabled && NoiseProbe.SpectatorFade; } }
        private sealed class Fading { public BetterSource Source; public float ReleaseAt; }

        private sealed class Voice
        {
            public GameObject Emitter;
            public BetterSource Source;
            public SpatialAudioSystem System;
            public int Speaker;
            public int Clip;
            public double EndsAt;
            public float NextOutputProbe;
            public float Distance;
            public bool Confirmed;
            public double StartedAt;
            public int Number;
            /// <summary>
            /// -1 means no occlusion container is registered; StopVoice only unregisters ids of 0
            /// or more.
            /// </summary>
            public int Container = -1;
            /// <summary>
            /// -1 turns onset probing off. 0 starts counting frames after a call begins.
            /// </summary>
            public int Frame = -1;
        }

        private Vector3[] _positions;
        private float[] _distances;
        private SpectatorAudioManifest _manifest;
        private short[][] _pcm;
        private AudioClip[] _clips;
        private SpectatorAudioSchedule _schedule;
        private Voice[] _voices;
        private string[] _families;
        private Voice _lastVoice;
        private bool _ready, _reset, _warned;

        /// <summary>
        /// Outside developer mode, calls are always enabled. A missing config entry (Install not
        /// run) also counts as enabled.
        /// </summary>
        public bool CallsEnabled { get { return !DeveloperOptions.Enabled || _callsEnabled == null || _callsEnabled.Value; } }

        public string MapKey;
        public string LastClip;
        public int PlaybackCount;
        public int ConfirmedPlaybackCount;
        public int AudioResets;
        public float LastDistance;
        public float Rolloff;
        public float LastStartedAt;
        public float NextCallAt;
        public Vector3 LastPosition;
        public bool Playing;
        public bool NativeOcclusion;
        public float OcclusionGain;
        public float SourceVolume;
        public float LastOutputPeak;
        public int ActiveVoices;
        public int PlayingVoices;
        public int PeakConcurrentVoices;
        public string ActiveSpeakerIds;
        public string ActiveClipNames;
        public int LastSpeaker = -1;

        /// <summary>
        /// Binds the live toggle read by CallsEnabled. The handler only logs; Update picks up the
        /// new value on its next frame.
        /// </summary>
        internal static void Install()
        {
            _callsEnabled = Plugin.Instance.Settings.Bind("Audio diagnostics", "SpectatorCalls", true,
                "Developer hearing comparison: enable original spectator calls. Live; off stops only spectator voices and keeps the visual crowd, map ambience and other sounds. On restarts the normal initial delay. Ignored outside DeveloperMode.");
            _callsEnabled.SettingChanged += delegate {
                if (DeveloperOptions.Enabled) Plugin.Log.LogDebug(Tag + " developer hearing comparison: spectator calls enabled=" + _callsEnabled.Value);
            };
        }

        /// <summary>
        /// Any failure (missing folder, bad manifest, size or hash mismatch, bad WAV format) is
        /// caught below and leaves the crowd without calls.
        /// </summary>
        internal static void Create(ArenaSpectators crowd, Vector3[] positions)
        {
            GameObject go = null;
            try
            {
                // When the assembly has no directory, an empty string is used, so the path
                // resolves relative to the working directory.
                var dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "spectator-audio");
                var m = JsonConvert.DeserializeObject<SpectatorAudioManifest>(File.ReadAllText(Path.Combine(dir, "spectator-audio.json")));
                if (m == null) throw new InvalidDataException("missing spectator audio manifest");
                m.Validate();
                var data = new short[m.clips.Length][];
                var crypto = CryptoProviders.Select(null);
                for (int i = 0; i < data.Length; i++)
                {
                    var c = m.clips[i]; var bytes = File.ReadAllBytes(Path.Combine(dir, c.file));
                    // BitConverter gives uppercase hex separated by dashes, so it is stripped and
                    // lowercased to match the manifest's lowercase 64-digit form.
                    if (bytes.Length != c.bytes || BitConverter.ToString(crypto.Sha256(bytes, 0, bytes.Length)).Replace("-", "").ToLowerInvariant() != c.sha256) throw new InvalidDataException("damaged spectator clip: " + c.file);
                    var wav = PcmWav.Read(bytes);
                    // The parsed header must also match the manifest, so a file with the right
                    // hash but the wrong format entry is still rejected.
                    if (wav.Channels != c.channels || wav.SampleRate != c.sample_rate || wav.Frames != c.frames) throw new InvalidDataException("unexpected spectator WAV format: " + c.file);
                    data[i] = wav.Samples;
                }
                go = new GameObject("ArenaMapPort_SpectatorVoice_" + crowd.MapKey);
                go.transform.SetParent(crowd.transform, false);
                var audio = go.AddComponent<SpectatorAudio>();
                // _distances is parallel to _positions and refilled before each speaker choice.
                // AudioClips start empty and are built on first use.
                audio.MapKey = crowd.MapKey; audio._positions = positions; audio._distances = new float[positions.Length]; audio._manifest = m; audio._pcm = data; audio._clips = new AudioClip[data.Length];
                // The family is the name before "_participating": "arena_fan7_participating_03"
                // gives "arena_fan7". Validation guarantees the marker is present.
                audio._families = m.clips.Select(c => c.name.Substring(0, c.name.IndexOf("_participating", StringComparison.Ordinal))).ToArray();
                audio._voices = new Voice[SpectatorAudioSchedule.MaxConcurrent];
                // Each slot gets its own emitter child, so two voices can sit at different seats
                // and keep separate occlusion containers.
                for (int i = 0; i < audio._voices.Length; i++) { var emitter = new GameObject("SpectatorVoiceEmitter_" + i); emitter.transform.SetParent(go.transform, false); audio._voices[i] = new Voice { Emitter = emitter }; }
                // Speakers are chosen within 0.8 × rolloff: 120 m on arena_bowl and 72 m
                // elsewhere.
                audio.Rolloff = crowd.MapKey == "arena_bowl" ? 150 : 90;
                // Mixing the tick count with the instance id spreads the seeds, so separate crowds
                // and sessions do not follow the same timing sequence.
                audio._schedule = new SpectatorAudioSchedule(Environment.TickCount ^ crowd.GetInstanceID());
                // Unsubscribed in OnDestroy. _ready is set last, so Update does nothing for a
                // half-built component.
                AudioSettings.OnAudioConfigurationChanged += audio.AudioChanged;
                audio._ready = true; Current = audio;
                Plugin.Log.LogDebug(Tag + " " + crowd.MapKey + ": " + data.Length + " participating clips, " +
                    positions.Length + " positions, up to " + audio._voices.Length + " simultaneous voices");
            }
            catch (Exception e)
            {
                // Removes the partly built object. The warning is written for every failure, not
                // once.
                if (go != null) UnityEngine.Object.Destroy(go);
                Plugin.Log.LogWarning("[SpectatorAudio] spectator calls are unavailable (" + e.GetType().Name + ": " + e.Message + "); the crowd remains visible");
            }
        }

        /// <summary>
        /// Only raises a flag, because the actual stop and rebuild run inside Update.
        /// </summary>
        private void AudioChanged(bool deviceChanged)
        {
            _reset = true;
            if (DeveloperOptions.Enabled) Plugin.Log.LogDebug(Tag + " " + MapKey + ": audio configuration changed (device changed=" + deviceChanged + "); voices stop and clips are rebuilt");
        }

        private void Update()
        {
            if (!_ready) return;
            try
            {
                // Pending fades are released first, so sources whose fade has finished go back to
                // the pool before new work.
                if (_fading.Count > 0) ReleaseFading(false);
                if (_reset)
                {
                    // The reset stops voices at once, destroys clips made for the old
                    // configuration and stops the schedule. The next frame's Start then begins a
                    // fresh initial delay.
                    _reset = false; AudioResets++; if (NoiseProbe.Armed) NoiseProbe.Note(NoiseEv.Reset, "spectator", 0, 0, 0f, 0f);
                    StopAllVoices(StopReason.Reset); ClearClips(); _schedule.Stop();
                }
                var player = GamePlayerOwner.MyPlayer;
                if (NoiseProbe.Armed) ProbeLife(player);
                // When calls cannot run, every voice stops and the schedule resets. NextCallAt -1
                // reports that no call is pending.
                if (!CallsEnabled || !Singleton<AbstractGame>.Instantiated ||
                    Singleton<AbstractGame>.Instance.Status != GameStatus.Started || player == null || player.HealthController == null || !player.HealthController.IsAlive)
                {
                    StopAllVoices(NoiseProbe.Armed ? ProbeReason() : StopReason.NotStarted); _schedule.Stop(); NextCallAt = -1f; return;
                }
                // Start is a no-op while running, so this only starts the initial delay after a
                // stop.
                var now = Time.realtimeSinceStartup; _schedule.Start(now);
                // Without the spatial system, voices stop, but the schedule keeps running so a
                // call can start once services return.
                if (!SpatialAudioSystem.Initialized || !MonoBehaviourSingleton<SpatialAudioSystem>.Instantiated)
                { StopAllVoices(StopReason.NoServices); return; }
                // Each held voice is freed once the DSP clock passes its clip end, or if it lost
                // its spatial system. Otherwise it is counted as playing.
                PlayingVoices = 0;
                foreach (var v in _voices)
                {
                    if (v.Source == null) continue;
                    // EndsAt is in DSP time. The clip length is added at start, so ending does not
                    // depend on the frame rate.
                    if (v.System == null || AudioSettings.dspTime >= v.EndsAt) { StopVoice(v, v.System == null ? StopReason.Slot : StopReason.Ended); continue; }
                    var source = v.Source.source1; bool playing = source != null && source.isPlaying; if (playing) PlayingVoices++;
                    if (playing && !v.Confirmed) { ConfirmedPlaybackCount++; v.Confirmed = true; }
                    if (v.Frame >= 0 && NoiseProbe.Armed) ProbeOnset(v, source);
                    // Diagnostics follow only the most recently started voice. LastOutputPeak
                    // keeps the largest value since that voice began, sampled at most every 0.2 s.
                    if (v == _lastVoice)
                    {
                        OcclusionGain = v.Source.OcclusionVolumeFactor; SourceVolume = source != null ? source.volume : 0f;
                        if (DeveloperOptions.Enabled && playing && now >= v.NextOutputProbe)
                        {
                            v.NextOutputProbe = now + 0.2f; source.GetOutputData(_outputSamples, 0);
                            for (int i = 0; i < _outputSamples.Length; i++) LastOutputPeak = Mathf.Max(LastOutputPeak, Mathf.Abs(_outputSamples[i]));
                        }
                    }
                }
                Playing = PlayingVoices > 0; PeakConcurrentVoices = Math.Max(PeakConcurrentVoices, PlayingVoices);
                NextCallAt = (float)_schedule.NextAt;
                // Due uses ActiveVoices (held sources) rather than PlayingVoices, so a source that
                // has not yet started still fills its slot.
                if (!_schedule.Due(now, ActiveVoices)) return;
                // Retry is set before the attempt, so every early return below waits 3 s before
                // trying again.
                _schedule.Retry(now);
                if (!MonoBehaviourSingleton<BetterAudio>.Exist(out var better)) return;
                _busySpeakers.Clear(); _busyClips.Clear();
                // A busy voice blocks its fan, and also every clip in the same family as its clip,
                // so the same fan voice never plays twice at once.
                foreach (var v in _voices) if (v.Source != null) { _busySpeakers.Add(v.Speaker); for (int i = 0; i < _families.Length; i++) if (_families[i] == _families[v.Clip]) _busyClips.Add(i); }
                for (int i = 0; i < _positions.Length; i++) _distances[i] = Vector3.Distance(player.Transform.position, _positions[i]);
                // Returns -1 when no free fan is in range or every clip is busy; the call is then
                // skipped until the retry.
                int speaker = _schedule.ChooseSpeaker(_distances, Rolloff * 0.8f, _busySpeakers),
                    clip = _schedule.ChooseClip(_clips.Length, _busyClips);
                if (speaker < 0 || clip < 0) return;
                // A free slot exists here: Due required ActiveVoices below MaxConcurrent, and
                // RefreshVoices keeps that count equal to the number of slots holding a source.
                var audio = Clip(clip); var voice = _voices.First(v => v.Source == null);
                try
                {
                    voice.Source = better.GetSource(BetterAudio.AudioSourceGroupType.Nonspatial, true, true);
                    // When the pool has no source, the slot stays empty and the 3 s retry applies.
                    if (voice.Source == null) return;
                    voice.Emitter.transform.position = _positions[speaker]; voice.Source.Position = voice.Emitter.transform.position;
                    voice.Source.SetMixerGroup(better.SourceGroups[(int)BetterAudio.AudioSourceGroupType.Nonspatial].MixerGroup); voice.Source.SetPitch(1f); voice.Source.Loop = false; voice.Source.SetRolloff(Rolloff); voice.Source.SetSpatialBlend(1f);
                    voice.Source.IncludeInOcclusionProcess(true); voice.Source.EnabledEQ(true);
                    voice.Source.Play(audio, null, 1f, Gain, false, false);
                    if (SpectatorFade) voice.Source.VolumeFadeIn(FadeInSeconds, null);
                    voice.EndsAt = AudioSettings.dspTime + audio.length; voice.System = MonoBehaviourSingleton<SpatialAudioSystem>.Instance;
                    // The returned container id is kept so StopVoice can unregister it from the
                    // spatial system.
                    voice.Container = voice.System.ProcessSourceOcclusion(voice.Emitter, voice.Source, EOcclusionTest.LineOfSight, 30000f, default(Vector3), false);
                }
                catch (Exception e) { StopVoice(voice, StopReason.Slot); Warn(e); return; }
                voice.Confirmed = false;; voice.Speaker = speaker; voice.Clip = clip; voice.NextOutputProbe = now + FadeInSeconds; voice.StartedAt = now; voice.Distance = _distances[speaker];
                // Frame 0 starts onset probing only when the probe is armed.
                voice.Frame = NoiseProbe.Armed ? 0 : -1;
                _lastVoice = voice;
                NativeOcclusion = true; LastOutputPeak = 0f; LastClip = _manifest.clips[clip].name; LastSpeaker = speaker; LastPosition = voice.Emitter.transform.position; LastDistance = _distances[speaker]; LastStartedAt = now; PlaybackCount++; voice.Number = PlaybackCount;
                // Played replaces the retry time with the real gap, and NextCallAt mirrors it for
                // diagnostics.
                RefreshVoices(); _schedule.Played(now, speaker, clip); NextCallAt = (float)_schedule.NextAt;
                if (NoiseProbe.Armed) NoiseProbe.Note(NoiseEv.SpecStart, NoiseText.ShortClip(_manifest.clips[clip].name), PlaybackCount, ActiveVoices, _distances[speaker], voice.Source.OcclusionVolumeFactor);
                if (DeveloperOptions.Enabled) Plugin.Log.LogDebug(Tag + " " + MapKey + ": " + LastClip + ", fan " + speaker + " at " + LastDistance.ToString("F1") + " m; voices=" + ActiveVoices + ", next in " + (NextCallAt - now).ToString("F1") + " s");
            }
            catch (Exception e) { _schedule.Retry(Time.realtimeSinceStartup); Warn(e); }
        }

        /// <summary>
        /// Built lazily and cached. ClearClips empties the cache after an audio reset, and the next
        /// use rebuilds the clip from the kept PCM.
        /// </summary>
        private AudioClip Clip(int index)
        {
            if (_clips[index] != null) return _clips[index];
            var def = _manifest.clips[index]; var clip = AudioClip.Create("ArenaMapPort spectator " + def.name, def.frames, 1, def.sample_rate, false);
            // If the upload fails, the new clip is destroyed before throwing. Update catches the
            // error, so nothing is cached and the call is retried later.
            if (!clip.SetData(PcmWav.ToFloats(_pcm[index]), 0)) { UnityEngine.Object.Destroy(clip); throw new InvalidDataException("spectator sample upload failed"); }
            return _clips[index] = clip;
        }
        /// <summary>
        /// The slot fields are cleared before unregistering, so the slot is free even if the
        /// unregister or release below throws.
        /// </summary>
        private void StopVoice(Voice voice, StopReason reason = StopReason.StopAll)
        {
            var source = voice.Source; var system = voice.System; int container = voice.Container;
            if (source != null && NoiseProbe.Armed) ProbeStop(voice, reason);
            voice.Source = null; voice.System = null; voice.Container = -1; voice.Frame = -1;
            try { if (system != null && SpatialAudioSystem.Initialized && container >= 0) system.UnregisterContainer(container); }
            catch (Exception e) { Warn(e); }
            finally { if (source != null) try { if (!BeginFade(source, reason)) source.Release(); } catch (Exception e) { Warn(e); } }
            RefreshVoices();
        }
        private bool BeginFade(BetterSource source, StopReason reason)
        {
            // Natural ends, resets, failed starts and disables always release at once. Only other
            // stops may fade, and only when fades are enabled.
            if (!SpectatorFade || reason == StopReason.Ended || reason == StopReason.Reset || reason == StopReason.Slot || reason == StopReason.Disable) return false;
            // The source is released 0.05 s after the fade should finish. If the fade cannot
            // start, the caller releases the source immediately.
            try { if (!source.VolumeFadeOut(FadeOutSeconds, source.OnStop)) return false; _fading.Add(new Fading { Source = source, ReleaseAt = Time.realtimeSinceStartup + FadeOutSeconds + 0.05f }); return true; }
            catch (Exception e) { Warn(e); return false; }
        }

        private void ReleaseFading(bool force)
        {
            var now = Time.realtimeSinceStartup;
            // Walks backwards so RemoveAt does not skip entries. Force releases everything, as on
            // disable and destroy.
            for (int i = _fading.Count - 1; i >= 0; i--)
            {
                var f = _fading[i]; if (!force && now < f.ReleaseAt) continue;
                _fading.RemoveAt(i); try { if (f.Source != null) f.Source.Release(); } catch (Exception e) { Warn(e); }
            }
        }

        private void ProbeLife(Player player)
        {
            bool alive = player != null && player.HealthController != null && player.HealthController.IsAlive;
            if (alive == _probeAlive) return; _probeAlive = alive; NoiseProbe.Note(NoiseEv.Life, alive ? "alive" : "dead", alive ? 1 : 0, 0, 0f, 0f);
        }
        /// <summary>
        /// Checks the same conditions as the gate in Update, in the same order, so the logged
        /// reason names the first one that failed.
        /// </summary>
        private StopReason ProbeReason()
        {
            if (!CallsEnabled) return StopReason.Toggle;
            return !Singleton<AbstractGame>.Instantiated || Singleton<AbstractGame>.Instance.Status != GameStatus.Started ? StopReason.NotStarted : StopReason.Dead;
        }
        private void ProbeStop(Voice voice, StopReason reason)
        {
            // Logs how long the voice lived in milliseconds, and how much clip time (in seconds)
            // was cut off, which is 0 after a natural end.
            float lifeMs = (Time.realtimeSinceStartup - (float)voice.StartedAt) * 1000f;
            float tail = (float)Math.Max(0d, voice.EndsAt - AudioSettings.dspTime);
            NoiseProbe.Note(NoiseEv.SpecStop, NoiseText.ShortClip(_manifest.clips[voice.Clip].name), voice.Number, (int)reason, lifeMs, tail);
        }
        private void ProbeOnset(Voice voice, AudioSource source)
        {
            // Counts frames since the start. After frame 13 probing turns off; in between, only
            // frames that NoiseText marks as onset frames are logged.
            voice.Frame++;
            if (voice.Frame > 13) { voice.Frame = -1; return; }
            if (!NoiseText.IsOnsetFrame(voice.Frame)) return;
            NoiseProbe.Note(NoiseEv.Onset, NoiseText.ShortClip(_manifest.clips[voice.Clip].name), voice.Number, voice.Frame, source != null ? source.volume : 0f, voice.Source.OcclusionVolumeFactor);
        }
        internal string ProbeVoices()
        {
            if (_voices == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var v in _voices)
            {
                if (v == null || v.Source == null) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(NoiseText.ShortClip(_manifest.clips[v.Clip].name)).Append('#').Append(v.Number).Append('@').Append(v.Distance.ToString("0.0", NoiseText.Inv)).Append("m occ").Append(v.Source.OcclusionVolumeFactor.ToString("0.00", NoiseText.Inv));
            }
            return sb.ToString();
        }
        /// <summary>
        /// True when any held source is playing at volume 0.01 or above, so faded or fully occluded
        /// voices do not count.
        /// </summary>
        internal bool AnyAudible()
        {
            if (_voices == null) return false;
            foreach (var v in _voices)
            {
                if (v == null || v.Source == null) continue; var source = v.Source.source1;
                if (source != null && source.isPlaying && source.volume >= 0.01f) return true;
            }
            return false;
        }
        /// <summary>
        /// Recounts held slots and rebuilds the speaker and clip lists; Due relies on ActiveVoices
        /// being current.
        /// </summary>
        private void RefreshVoices()
        {
            if (_voices == null) return;
            var alive = (from v in _voices where v != null && v.Source != null select v).ToArray();
            ActiveVoices = alive.Length;
            ActiveSpeakerIds = string.Join(",", alive.Select(v => v.Speaker.ToString()));
            ActiveClipNames = string.Join(",", alive.Select(v => _manifest.clips[v.Clip].name));
        }

        private void StopAllVoices(StopReason reason = StopReason.StopAll)
        {
            // Also stops slots that have no source but still hold a container, so no occlusion
            // registration is left behind.
            if (_voices != null) foreach (var v in _voices) if (v != null && (v.Source != null || v.Container >= 0)) StopVoice(v, reason);
            Playing = false; PlayingVoices = 0;
        }
        /// <summary>
        /// Logs only the first failure for each component, so repeated failures do not flood the
        /// log.
        /// </summary>
        private void Warn(Exception e) { if (_warned) return; _warned = true; Plugin.Log.LogWarning("[SpectatorAudio] a spectator call could not play (" + e.GetType().Name + ": " + e.Message + ")"); }
        private void ClearClips()
        {
            if (_clips == null) return;
            for (int i = 0; i < _clips.Length; i++) { if (_clips[i] != null) UnityEngine.Object.Destroy(_clips[i]); _clips[i] = null; }
        }
        /// <summary>
        /// Voices stop without fading and pending fades are forced out, so no pooled source stays
        /// held while the component is disabled.
        /// </summary>
        private void OnDisable() { StopAllVoices(StopReason.Disable); ReleaseFading(true); if (_schedule != null) _schedule.Stop(); }
        private void OnDestroy()
        {
            // Clears _ready first, so no Update work runs during teardown. Current is cleared only
            // if it still points at this instance.
            _ready = false; if (Current == this) Current = null;
            AudioSettings.OnAudioConfigurationChanged -= AudioChanged; StopAllVoices(StopReason.Disable); ReleaseFading(true); ClearClips(); _pcm = null;
            Plugin.Log.LogDebug(Tag + " " + MapKey + ": all voices, propagation and clips removed");
        }
    }

    /// <summary>
    /// A static facade over the crowd bed state. Every member swallows exceptions and returns false
    /// or 0 instead, and ContractVersion is fixed at 1.
    /// </summary>
    public static class SpectatorCrowd
    {
        public static int ContractVersion { get { return 1; } }
        internal static CrowdBedState State = new CrowdBedState();
        public static bool IsAvailable { get { try { return State.Available; } catch { return false; } } }
        public static float Excitement { get { try { return State.Excitement; } catch { return 0f; } } }
        public static void SetExcitement(float level01) { try { State.SetExcitement(level01); } catch { } }
    }
}
