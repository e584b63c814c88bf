/*
 * Polls the listener's mixed output during a raid and feeds each block to a detector. Every burst
 * the detector reports is logged together with the recent event ring, a mixer census and the
 * listener position. Driver.LateUpdate applies config changes flagged by _dirty and calls Tick,
 * which arms one second into a raid, runs Frame each frame and disarms when the raid ends. Other
 * mod code reports what it starts through Note and its variants, which return at once unless
 * Armed. NoiseTap on the audio thread and the export worker share state with the main thread only
 * through static fields and _results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Audio.SpatialSystem;
using BepInEx;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.Interactive;
using UnityEngine;

namespace ArenaMapPort.Client;

// Developer hearing diagnostic for short unexplained noises in a raid.
//   - Detect: the listener's mixed output is polled on the main thread (at most every
//     12 ms); bursts (PEAK / CLICK / DROPOUT / GAP) are logged with the events recorded
//     just before them (props, room changes, reverb, shots, hitches, GC collections,
//     device changes), plus a summary line per minute and, for the first five minutes,
//     a calibration line.
//   - Capture: an audio filter tap on the listener object copies the mix into a
//     15 s ring; on a mark key or an unexplained burst it waits two seconds and writes
//     a 12 s 16-bit WAV plus a .txt with the event dump and census to
//     BepInEx/logs/ArenaMapPort-noise.
//   - Three A/B switches (mute imported ambient players by name, mute prop impacts,
//     fade spectator calls) work without the probe and default to off.
internal static class NoiseProbe
{
    internal const string Tag = "[NoiseProbe]";
    const string Section = "Audio diagnostics";
    /// <summary>
    /// Minimum realtime spacing between two Read calls, checked once per frame in Frame. At 60 fps
    /// (about 16.7 ms per frame) every frame reads, so the cap only matters above roughly 83 fps.
    /// </summary>
    const double ReadInterval = 0.012;
    /// <summary>
    /// Length of each exported WAV. At 48000 Hz this is 576000 frames per channel, computed in
    /// PendingTick from the ring's own sample rate.
    /// </summary>
    const double CaptureSeconds = 12.0;
    /// <summary>
    /// Delay between a capture request and the write, so the WAV also holds the audio that follows
    /// the mark or burst. A later request inside this delay pushes it back again.
    /// </summary>
    const double CaptureAfterMark = 2.0;
    /// <summary>
    /// The ring keeps three seconds more than the WAV takes, which is the margin the export worker
    /// has for copying before the audio thread overwrites the frames it needs.
    /// </summary>
    const double RingSeconds = 15.0;
    /// <summary>
    /// How far back BuildDump copies events from the ring for a mark or an automatic capture.
    /// </summary>
    const double DumpSeconds = 10.0;

    internal static bool Armed;          // hot path: one predictable branch when false
    internal static bool PropsMuted;
    internal static bool SpectatorFade;
    /// <summary>
    /// Incremented on every reparse of the mute list, even when the new set is the same as the old
    /// one.
    /// </summary>
    internal static int AmbientMuteVersion;
    /// <summary>
    /// Written outside this file and only reported here, as ownedAmbient in the census.
    /// </summary>
    internal static int AmbientPlaying;

    /// <summary>
    /// Mix channel count derived from the speaker mode; any mode not listed in ChannelsOf counts as
    /// stereo.
    /// </summary>
    static int _channels = 2;
    static int _readChannels = 2;   // channels actually readable from the listener
    static int _rate = 48000;
    /// <summary>
    /// int.MinValue makes the first valid room after each Arm always differ, so it is always
    /// recorded.
    /// </summary>
    static int _lastRoom = int.MinValue;
    /// <summary>
    /// Returned with a "(reused)" suffix while Census is inside its quarter-second cap.
    /// </summary>
    static string _lastCensusText = "";
    // last requested reverb category; only its flips are recorded
    static int _lastReverbCategory = int.MinValue;

    // signature of the last room shot read in this raid (reset on every Arm)
    static string _lastShotSignature;
    /// <summary>
    /// Switch changes are logged at Debug even when the probe is off, because the A/B switches work
    /// without it.
    /// </summary>
    static void LogSwitch(string text) => Plugin.Log.LogDebug($"{Tag} switch {text}");

    // ---- config (not stripped; harmless off) ----

    static ConfigEntry<NoiseProbeMode> _mode;
    static ConfigEntry<KeyCode> _markKey;
    static ConfigEntry<bool> _selfTestRequest;
    static ConfigEntry<bool> _muteProps;
    static ConfigEntry<bool> _fade;
    static ConfigEntry<string> _muteAmbient;
    /// <summary>
    /// Stays "vanilla" when no arena map is current at Arm, and labels the armed and minute lines.
    /// </summary>
    static string _mapKey = "vanilla";
    static HashSet<string> _muted;   // A/B: exact imported ambient player names to mute (AudioSource.mute)
    /// <summary>
    /// Returns false before the list is first parsed and for null names. Matching is exact and
    /// case-sensitive, because the set is built with an ordinal comparer.
    /// </summary>
    internal static bool IsAmbientMuted(string name) => _muted != null && name != null && _muted.Contains(name);

    // ---- state ----

    static MarkLabel _label;
    static bool _inRaid;
    /// <summary>
    /// Set when Arm throws; blocks any retry until RaidActive flips, so a broken raid costs nothing
    /// per frame.
    /// </summary>
    static bool _failedRaid;
    /// <summary>
    /// Set by Fail; from then on Tick returns at once for the rest of the process.
    /// </summary>
    static bool _failedSession;
    /// <summary>
    /// Limits the arm-failure warning to one per session; later failures stay silent.
    /// </summary>
    static bool _warned;
    /// <summary>
    /// Set by the audio configuration callback and consumed by the next armed Frame; _deviceChanged
    /// carries the callback's flag into the Config event.
    /// </summary>
    static bool _audioReset;
    static bool _deviceChanged;
    /// <summary>
    /// A self-test accepted by ApplyPending and waiting for SelfTestTick to start it after the
    /// raid's fourth second.
    /// </summary>
    static bool _selfPending;
    static bool _modeOn;
    /// <summary>
    /// Set by config handlers and cleared by Driver.LateUpdate, which then runs ApplyPending on the
    /// main thread.
    /// </summary>
    static volatile bool _dirty;
    /// <summary>
    /// The mode the probe is currently armed in; Frame compares it with the live config value to
    /// switch between Detect and Capture without rearming.
    /// </summary>
    static NoiseProbeMode _active;
    static double _raidStart;
    static double _lastRead;
    static double _lastCensus;
    /// <summary>
    /// Realtime at which the mark label hides; 0 means no label is timed.
    /// </summary>
    static double _labelUntil;
    /// <summary>
    /// Channel count last reported by a tap mismatch; 0 means the ring is sized from _channels.
    /// </summary>
    static int _tapChannels;
    static int _markNumber;
    static int _calibMinutes;
    /// <summary>
    /// Collection counts sampled at Arm; GcTick records the difference and moves these baselines
    /// forward.
    /// </summary>
    static int _gc0;
    static int _gc1;
    static int _gc2;
    static Transform _listener;
    static NoiseDetector _detector;
    static NoiseEventRing _ring;
    static NoiseLabels _labels;
    static NoiseBlock _block;
    static NoiseGapWatch _gap;
    static NoiseCapturePolicy _policy;
    /// <summary>
    /// One 1024-sample block is used both for probing channels and for reading. At 48000 Hz one
    /// block covers about 21.3 ms.
    /// </summary>
    static float[] _buf;
    static List<AudioSource> _sources;
    static Dictionary<string, int> _groups;
    static List<string> _groupNames;
    static List<NoiseEvent> _window;
    static NoiseSelfTest _test;
    static GameObject _testObject;
    static AudioSource _testSource;
    static List<AudioClip> _testClips;
    static long _testStartFrame;
    static NoisePcmRing _pcm;
    static NoiseTap _tap;
    static PendingCapture _pending;
    /// <summary>
    /// 1 while an export worker runs. It is claimed with CompareExchange in PendingTick and
    /// released in RunExport's finally block, so only one write runs at a time.
    /// </summary>
    static int _exportBusy;
    /// <summary>
    /// Set when the policy refuses for lack of disk space; cleared on the next Arm.
    /// </summary>
    static bool _captureDisabled;
    /// <summary>
    /// Lines from the export worker, drained on the main thread. A leading "!" marks a warning.
    /// </summary>
    static ConcurrentQueue<string> _results;

    /// <summary>
    /// Every entry is bound so it shows in the config file. Handlers, the driver and the initial
    /// switch values are only set up under DeveloperOptions.Enabled.
    /// </summary>
    internal static void Install()
    {
        var c = Plugin.Instance.Settings;
        _mode = c.Bind(Section, "NoiseProbe", NoiseProbeMode.Off,
            "Developer hearing diagnostic for the unexplained short noise. Detect reads the "
            + "mixed listener output in a raid (every channel, at most every 12 ms) and logs "
            + "PEAK / CLICK / DROPOUT / GAP / CLIP bursts at Debug with what the mod started "
            + "just before ([NoiseProbe] BURST lines), plus a summary line per minute; "
            + "Capture also keeps the last 15 s of the mix as PCM and exports a 12 s WAV on a "
            + "mark or an unexplained burst (BepInEx/logs/ArenaMapPort-noise). Live; armed only "
            + "inside a raid. Ignored outside DeveloperMode.");
        _markKey = c.Bind(Section, "NoiseProbeMarkKey", KeyCode.Pause,
            "Key that marks 'I just heard it': dumps the last ten seconds of audio events to "
            + "the log (and the WAV in Capture). Polled directly, so it works while WASD is "
            + "held. Mouse3 / Mouse4 (side buttons) work too. "
            + "Only with NoiseProbe Detect or Capture. Ignored outside DeveloperMode.");
        _selfTestRequest = c.Bind(Section, "NoiseProbeSelfTest", false,
            "Request: play four 10 ms noise bursts at -18, -24, -30 and -36 dBFS through an "
            + "owned source and log what the detector saw. Starts a few seconds into a raid "
            + "with NoiseProbe Detect or Capture, then resets to false. "
            + "Ignored outside DeveloperMode.");
        _muteAmbient = c.Bind(Section, "NoiseProbeMuteAmbient", "",
            "A/B switch: comma-separated exact names of the imported ambient players to mute "
            + "(AudioSource.mute, reversible), for example "
            + "electricity,cracles,cracles (1),cracles (2). Live; "
            + "works without NoiseProbe. Ignored outside DeveloperMode.");
        _muteProps = c.Bind(Section, "NoiseProbeMuteProps", false,
            "A/B switch: skip every physics-prop impact sound (the props still move and "
            + "collide). Live. Ignored outside DeveloperMode.");
        _fade = c.Bind(Section, "NoiseProbeSpectatorFade", false,
            "A/B switch: fade each spectator call in over 150 ms and fade it out over 80 ms "
            + "when it is stopped early (death, calls switched off) instead of cutting it. "
            + "Live, for new calls. Ignored outside DeveloperMode.");
        // Outside developer mode, Armed never becomes true and every switch keeps its default, so
        // IsAmbientMuted stays false because _muted remains null.
        if (!DeveloperOptions.Enabled) { return; }

        _mode.SettingChanged += (_, _) =>
        {
            _modeOn = _mode.Value != NoiseProbeMode.Off;
            _dirty = true;                       // applied on the main thread via the driver
        };
        _selfTestRequest.SettingChanged += (_, _) => _dirty = true;
        _muteAmbient.SettingChanged += (_, _) => ParseMuteList(log: true);
        // Two in-raid switches read by their owners; the change is logged.
        _muteProps.SettingChanged += (_, _) =>
        {
            PropsMuted = _muteProps.Value;
            LogSwitch($"props muted={PropsMuted}");
        };
        _fade.SettingChanged += (_, _) =>                // read once per call, at Play
        {
            SpectatorFade = _fade.Value;
            LogSwitch($"spectator fade={SpectatorFade}");
        };
        // SettingChanged fires only on later edits, so the values already loaded from the file are
        // copied here once.
        PropsMuted = _muteProps.Value;
        SpectatorFade = _fade.Value;
        ParseMuteList(log: false);
        // Device/driver change: recorded on the next armed frame.
        AudioSettings.OnAudioConfigurationChanged += (changed) =>
        {
            _audioReset = true;
            _deviceChanged = changed;
        };
        _modeOn = _mode.Value != NoiseProbeMode.Off;
        // Forces one ApplyPending on the first LateUpdate, which also handles a self-test request
        // left true in the file.
        _dirty = true;
        Plugin.Instance.gameObject.AddComponent<Driver>();
    }

    /// <summary>
    /// Splits on commas, trims each piece and drops empty ones. For example, "electricity, cracles
    /// (1),,electricity" yields {electricity, cracles (1)}. The new set replaces the reference in
    /// one assignment, so a reader never sees a half-built set.
    /// </summary>
    static void ParseMuteList(bool log)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in (_muteAmbient.Value ?? "").Split(','))
        {
            var name = part.Trim();
            if (name.Length > 0) { set.Add(name); }
        }
        _muted = set;
        AmbientMuteVersion++;
        if (log) { LogSwitch("ambient muted=[" + string.Join(",", set) + "]"); }
    }

    /// <summary>
    /// Turning the mode off while armed disarms right here. A pending self-test request is accepted
    /// only while a mode is on; otherwise the request is dropped.
    /// </summary>
    static void ApplyPending()
    {
        var on = _mode.Value != NoiseProbeMode.Off;
        _modeOn = on;
        if (!on && Armed) { Disarm("mode off"); }
        if (_selfTestRequest.Value)
        {
            if (on) { _selfPending = true; }
            else { CancelSelfTestRequest("it needs NoiseProbe Detect or Capture"); }
        }
    }

    // A self-test request refused by the mode loses its request AND clears its config
    // value, so a bind left enabled from a previous session produces no sound.
    static void CancelSelfTestRequest(string why)
    {
        _selfPending = false;
        Plugin.Log.LogDebug($"{Tag} self-test request dropped: {why}");
        if (_selfTestRequest.Value) { _selfTestRequest.Value = false; }
    }

    // ---- event recording (also serves the hitch / GC / config probes) ----

    internal static void Note(NoiseEv kind, string label = null, int a = 0, int b = 0,
        float v1 = 0f, float v2 = 0f, string label2 = null)
    {
        if (!Armed) { return; }
        try
        {
            _ring.Add(Time.realtimeSinceStartupAsDouble, AudioSettings.dspTime, kind, a, b, v1, v2,
                _labels.Intern(label), _labels.Intern(label2));
            // Besides the ring, the detector's per-minute counters see every event, which is where
            // the summary line's per-kind counts come from.
            _detector.Minute.OnEvent(kind, a, b);
        }
        catch (Exception) { }
    }

    // Listener-relative distance as v1 (-1 when there is no listener).
    internal static void NoteAt(NoiseEv kind, Vector3 position, string label = null, int a = 0, int b = 0, float v2 = 0f, string label2 = null)
    {
        // Returns before the distance is computed, so an unarmed call costs only the branch.
        if (!Armed) { return; }
        var listener = _listener;
        var distance = listener == null ? -1f : Vector3.Distance(listener.position, position);
        Note(kind, label, a, b, distance, v2, label2);
    }

    /// <summary>
    /// The prop arrives as object. Anything that is not a SmallPhysicsObject is ignored, and the
    /// sound type is recorded as the second label.
    /// </summary>
    internal static void NoteProp(object prop, int outcome)
    {
        if (!Armed) { return; }
        try
        {
            var obj = prop as SmallPhysicsObject;
            if (obj == null) { return; }
            NoteAt(NoiseEv.Prop, obj.transform.position, obj.name, outcome, 0, 0f, obj.SoundType.ToString());
        }
        catch (Exception) { }
    }

    // a = the requested reverb category, b = 1 when it differs from the last one noted.
    internal static void NoteRoomReverb(int category)
    {
        if (!Armed) { return; }
        // For requests of 3, 3 and 5, b is 1, 0 and 1. The first request after Arm always has b =
        // 1, because Arm resets the category to int.MinValue.
        var changed = category != _lastReverbCategory ? 1 : 0;
        _lastReverbCategory = category;
        Note(NoiseEv.RoomReverb, null, category, changed);
    }

    // a = room id, b = 1 when the signature (class, dimensions, materials) differs from
    // the previous read of this raid; label = room class.
    internal static void NoteRoomShot(int roomId, string roomClass, string dimensions, string materials)
    {
        if (!Armed) { return; }
        // The signature joins the three strings with "|". The first shot of a raid always counts
        // as flipped, because Arm resets _lastShotSignature to null.
        var sig = roomClass + "|" + dimensions + "|" + materials;
        var flipped = sig != _lastShotSignature ? 1 : 0;
        _lastShotSignature = sig;
        Note(NoiseEv.RoomShot, roomClass, roomId, flipped);
    }

    /// <summary>
    /// A raid counts as active only while the game is in Started state and the listener consistency
    /// manager exists, because Arm takes the listener transform from it.
    /// </summary>
    static bool RaidActive() =>
        Singleton<AbstractGame>.Instantiated && Singleton<AbstractGame>.Instance.Status == GameStatus.Started &&
        Singleton<AudioListenerConsistencyManager>.Instantiated;

    // ---- per-frame driver (main thread) ----

    internal static void Tick()
    {
        // After Fail the driver still calls Tick while the mode is on, and this return keeps it a
        // no-op.
        if (_failedSession) { return; }
        // the probe's own frame cost
        var cost0 = Stopwatch.GetTimestamp();
        try
        {
            var now = Time.realtimeSinceStartupAsDouble;
            var active = RaidActive();
            if (active != _inRaid)
            {
                _inRaid = active;
                _failedRaid = false;                 // one silent retry per raid transition
                if (active) { _raidStart = now; }
            }
            if (!active) { if (Armed) { Disarm("raid ended"); } return; }

            if (!Armed)
            {
                // a failed raid retries only on the next raid transition; nothing per frame
                if (_failedRaid || now - _raidStart < 1.0) { return; }
                Arm(now);
                if (!Armed) { return; }              // Arm failed this raid; retried on raid transitions only
            }

            Frame(now);
            // The probe's own cost is recorded only on frames that reach Frame; arming frames and
            // early returns are not measured.
            _detector.Minute.AddProbeCost((Stopwatch.GetTimestamp() - cost0) * 1000.0 / Stopwatch.Frequency);
        }
        catch (Exception e) { Fail("frame", e); }
    }

    /// <summary>
    /// Everything is allocated on the first Arm and kept across raids. Later Arms only reset
    /// contents.
    /// </summary>
    static void EnsureBuffers()
    {
        if (_ring != null) { return; }
        _ring = new NoiseEventRing(1024);
        _labels = new NoiseLabels();
        _block = new NoiseBlock();
        _detector = new NoiseDetector();
        _gap = new NoiseGapWatch();
        _policy = new NoiseCapturePolicy();
        _buf = new float[1024];
        _sources = new List<AudioSource>(256);
        _groups = new Dictionary<string, int>();
        _groupNames = new List<string>();
        _window = new List<NoiseEvent>(256);
        _testClips = new List<AudioClip>();
        _results = new ConcurrentQueue<string>();
    }

    /// <summary>
    /// EnsureBuffers must run before ReadAudioFormat, because channel probing reads into _buf.
    /// Armed is set only after every reset, so no Note lands in a stale ring.
    /// </summary>
    static void Arm(double now)
    {
        try
        {
            EnsureBuffers();
            ReadAudioFormat();
            _audioReset = false;
            _listener = Singleton<AudioListenerConsistencyManager>.Instance.transform;

            // GetOutputData refused every channel; the catch below turns this into a
            // failed arm for this raid
            if (_readChannels < 1)
            {
                throw new InvalidOperationException("AudioListener.GetOutputData refuses every channel (driver "
                    + AudioSettings.driverCapabilities + ")");
            }

            _mapKey = ArenaMapRaid.CurrentMap?.Key ?? "vanilla";
            _detector.Reset(now);
            _detector.NextNumber = 1;
            // For example, 1024 / 48000 gives about 0.0213 s per block.
            _detector.BlockSeconds = (double)_buf.Length / _rate;
            _gap.Reset();
            _ring.Clear();
            _markNumber = 0;
            _calibMinutes = 0;
            _lastRead = 0.0;
            _lastRoom = int.MinValue;
            _lastReverbCategory = int.MinValue;
            // shot signatures are raid-scoped
            _lastShotSignature = null;
            _pending = null;
            _captureDisabled = false;
            _lastCensus = -1.0;
            _policy.BeginRaid();
            _gc0 = GC.CollectionCount(0);
            _gc1 = GC.CollectionCount(1);
            _gc2 = GC.CollectionCount(2);
            // The mode is latched here; Frame notices later edits and switches between Detect and
            // Capture live.
            _active = _mode.Value;
            // Armed BEFORE attaching the tap; a capture failure keeps Detect running.
            Armed = true;
            if (_active == NoiseProbeMode.Capture) { AttachTap(); }
            LogArmed();
        }
        catch (Exception e)
        {
            Armed = false;
            _failedRaid = true;
            // Any tap attached before the throw is removed, so no filter keeps writing after a
            // failed arm.
            DetachTap();
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning($"{Tag} the probe cannot arm ({e.GetType().Name}: {e.Message}); audio is unaffected");
            }
        }
    }

    /// <summary>
    /// Called at Arm, after an audio reset and after a tap channel mismatch, so _channels, _rate
    /// and _readChannels always describe the current device.
    /// </summary>
    static void ReadAudioFormat()
    {
        var cfg = AudioSettings.GetConfiguration();
        _channels = ChannelsOf(cfg.speakerMode);
        // effective output rate: the configured rate can be 0 when unset
        _rate = cfg.sampleRate > 0 ? cfg.sampleRate : AudioSettings.outputSampleRate;
        _readChannels = ReadableChannels(_channels);
    }

    // Channels are probed one by one until GetOutputData refuses one; only those are read.
    static int ReadableChannels(int mixChannels)
    {
        var readable = 0;
        for (var ch = 0; ch < mixChannels; ch++)
        {
            try { AudioListener.GetOutputData(_buf, ch); }
            catch (ArgumentException) { break; }
            readable++;
        }
        return readable;
    }

    static int ChannelsOf(AudioSpeakerMode mode) => mode switch
    {
        AudioSpeakerMode.Mono => 1,
        AudioSpeakerMode.Quad => 4,
        AudioSpeakerMode.Surround => 5,
        AudioSpeakerMode.Mode5point1 => 6,
        AudioSpeakerMode.Mode7point1 => 8,
        _ => 2,
    };

    /// <summary>
    /// Logged at Arm and on each mode switch, so the log shows the format, voice counts and the
    /// mod's audio switches that were in effect.
    /// </summary>
    static void LogArmed()
    {
        var cfg = AudioSettings.GetConfiguration();
        var spectators = SpectatorAudio.Current;
        Plugin.Log.LogDebug($"{Tag} " + NoiseReport.Armed(
            _active,
            _mapKey,
            cfg.speakerMode.ToString(),
            AudioSettings.driverCapabilities.ToString(),
            _readChannels,
            _channels,
            _rate,
            cfg.dspBufferSize,
            cfg.numRealVoices,
            cfg.numVirtualVoices,
            spectators == null ? "n/a" : (spectators.CallsEnabled ? "on" : "off"),
            Bay5AmbientAudio.MixSummary(),
            RoomShotAcoustics.IsOn(_mapKey) ? "on" : "off",
            RoomReverb.IsActive(_mapKey) ? "on" : "off",
            RingSeconds));
    }

    /// <summary>
    /// Pending hits are flushed while Armed is still true, so their Burst events and minute totals
    /// are recorded. The finally block clears Armed even if cleanup throws.
    /// </summary>
    static void Disarm(string reason)
    {
        var now = Time.realtimeSinceStartupAsDouble;
        try
        {
            if (_detector != null && Armed)
            {
                HandleHits(_detector.Flush(now), now);
                Plugin.Log.LogDebug($"{Tag} " + NoiseReport.MinuteLine(_detector.Minute, _mapKey, now) + " (final)");
            }
            EndSelfTest();
            DetachTap();
            _pending = null;
            if (_label != null) { _label.enabled = false; }
        }
        catch (Exception e) { Plugin.Log.LogDebug($"{Tag} disarm cleanup: {e.GetType().Name}: {e.Message}"); }
        finally
        {
            var wasArmed = Armed;
            Armed = false;
            if (wasArmed) { Plugin.Log.LogDebug($"{Tag} disarmed ({reason})"); }
        }
    }

    /// <summary>
    /// Disarm runs first, so the final minute line and cleanup happen before the probe is shut off
    /// for good.
    /// </summary>
    static void Fail(string what, Exception e)
    {
        _failedSession = true;
        try { Disarm("failed"); } catch (Exception) { }
        Armed = false;
        Plugin.Log.LogWarning($"{Tag} the probe stopped for this session ({what}: {e.GetType().Name}: {e.Message}); audio is unaffected");
    }

    // ---- one armed frame: detect, name what the mod did, capture ----

    static void Frame(double now)
    {
        // Mode edits apply here on the main thread. Going to Off disarms, and switching between
        // Detect and Capture attaches or detaches the tap.
        var mode = _mode.Value;
        if (mode != _active)
        {
            if (mode == NoiseProbeMode.Off) { Disarm("mode off"); return; }
            _active = mode;
            if (_active == NoiseProbeMode.Capture) { AttachTap(); } else { DetachTap(); }
            LogArmed();
        }

        if (_audioReset)
        {
            _audioReset = false;
            Note(NoiseEv.Config, null, _deviceChanged ? 1 : 0);
            _detector.Settle(now);                    // device events are not hits; re-grace
            _gap.Reset();                             // the DSP clock restarts with the device
            var oldChannels = _channels;
            var oldRate = _rate;
            ReadAudioFormat();
            _tapChannels = 0;                         // a tap created in between is now stale
            // The tap is only re-created when the channel count or rate changed; otherwise the
            // existing ring keeps matching the mix.
            if (_active == NoiseProbeMode.Capture && (oldChannels != _channels || oldRate != _rate))
            {
                AttachTap();
            }
        }

        // Worker results are logged one frame or more after the write finishes.
        DrainResults();

        var dt = Time.unscaledDeltaTime;
        // A frame of at least 50 ms counts as a hitch, except during the first three seconds of
        // the raid. A frame of 0.08 s is recorded with v1 = 80 ms.
        if (dt >= 0.05f && now - _raidStart > 3.0)
        {
            Note(NoiseEv.Hitch, null, 0, 0, dt * 1000f);
        }
        GcTick();
        RoomTick();

        // GetKeyDown is true only on the frame the key goes down, so holding the key gives one
        // mark.
        if (_markKey.Value != KeyCode.None && Input.GetKeyDown(_markKey.Value)) { OnMark(now); }
        if (_labelUntil > 0.0 && now >= _labelUntil) { _labelUntil = 0.0; if (_label != null) { _label.enabled = false; } }

        SelfTestTick(now);

        if (now - _lastRead >= ReadInterval) { Read(now); }

        // The gap watch compares realtime with the DSP clock, and a stall it reports goes through
        // the detector like any other hit.
        if (_gap.Update(now, AudioSettings.dspTime, out var gapMs))
        {
            EmitGap(_detector.ObserveGap(now, gapMs, "src=dsp"), now);
        }
        TapGapTick(now);
        PendingTick(now);

        if (_detector.MinuteDue(now))
        {
            Plugin.Log.LogDebug($"{Tag} " + NoiseReport.MinuteLine(_detector.Minute, _mapKey, now));
            // Only the first five minutes after each Arm get a calibration line.
            if (++_calibMinutes <= 5)
            {
                Plugin.Log.LogDebug($"{Tag} " + NoiseReport.CalibrationLine(_detector.Minute, _calibMinutes));
            }
            _detector.RollMinute(now);
        }
    }

    // collection counts changed -> one row per generation with the delta
    static void GcTick()
    {
        // For example, a gen-0 count going from 10 to 12 records one Gc row with a = 0 and b = 2,
        // then moves the baseline to 12.
        var g0 = GC.CollectionCount(0);
        var g1 = GC.CollectionCount(1);
        var g2 = GC.CollectionCount(2);
        if (g0 != _gc0) { Note(NoiseEv.Gc, null, 0, g0 - _gc0); _gc0 = g0; }
        if (g1 != _gc1) { Note(NoiseEv.Gc, null, 1, g1 - _gc1); _gc1 = g1; }
        if (g2 != _gc2) { Note(NoiseEv.Gc, null, 2, g2 - _gc2); _gc2 = g2; }
    }

    // Listener room changed -> one event, id as A, outdoor flag as B and room type as label.
    static void RoomTick()
    {
        // A room is read only once the native spatial system has finished and is not released. Any
        // exception is swallowed, so room tracking never stops the frame.
        try
        {
            var st = NativeSpatialAudio.Current;
            if (st == null || !st.Finished || st.Released || st.System == null) { return; }
            var room = st.System.ListenerCurrentRoom;
            if (room == null || !room.IsValid) { return; }
            var id = room.ID;
            if (id == _lastRoom) { return; }
            _lastRoom = id;
            Note(NoiseEv.Room, room.Type.ToString(), id, room.IsOutdoor ? 1 : 0);
        }
        catch (Exception) { }
    }

    // ---- detection ----

    static void Read(double now)
    {
        _lastRead = now;
        _block.Reset();
        for (var ch = 0; ch < _readChannels; ch++)
        {
            AudioListener.GetOutputData(_buf, ch);
            _block.AddChannel(ch, _buf, 0, 1, _buf.Length);
        }
        _block.Finish();
        // The self-test sees the block peak and the detector's background from before this block
        // is processed.
        if (_test != null && _test.Running) { _test.OnBlock(now, _block.Peak, _detector.LastBgPk); }

        HandleHits(_detector.Process(_block, now), now);
    }

    // the detector may report several hits at once; each is handled
    static void HandleHits(int count, double now)
    {
        for (var i = 0; i < count; i++) { OnHit(_detector.Hits[i], now); }
    }

    static void EmitGap(NoiseHit hit, double now)
    {
        if (hit != null) { OnHit(hit, now); }
    }

    // Self-test events are announced results, never silent hits; any other hit gets the
    // full context dump and, in Capture, the delayed WAV.
    static void OnHit(NoiseHit hit, double now)
    {
        if (_test != null && (hit.Kind == NoiseKind.Peak || hit.Kind == NoiseKind.Click) && _test.InWindow(hit.Time))
        {
            _test.OnHit(hit);
            return;
        }

        var causeHard = _ring.HasCause(hit.Time, 0.4, 0.05);
        var spectatorAudio = SpectatorAudio.Current;
        var spectatorAudible = spectatorAudio != null && spectatorAudio.AnyAudible();
        // a hit while the mod is audibly playing a spectator call is not unexplained
        var unexplained = !causeHard && !spectatorAudible;
        // For example, a hit with no recorded cause while a spectator call is audible leaves
        // Orphan unchanged but adds 1 to EvOrphan, and the line shows orphan=0 evOrphan=1.
        if (unexplained) { _detector.Minute.Orphan++; }
        if (!causeHard) { _detector.Minute.EvOrphan++; }            // this hit, regardless of co-minute causes

        // The burst goes into the ring too, so later dumps and captures list it among their
        // events.
        Note(NoiseEv.Burst, NoiseReport.KindText(hit.Kind), hit.Number, 0, hit.OverRmsDb);

        // The hit's realtime offset is turned into wall-clock time; a hit 0.3 s before now gets a
        // clock 0.3 s earlier.
        var localTime = NoiseText.Clock(DateTime.Now.AddSeconds(hit.Time - now));
        var context = NoiseReport.Context(_ring, _labels, hit.Time);
        var spectators = spectatorAudio == null ? "" : spectatorAudio.ProbeVoices();
        var tags = "spec=[" + spectators + "] " + context + " census=[" + Census(now) + "]";
        var line = NoiseReport.BurstLine(
            hit,
            localTime,
            Where(spectatorAudio) + " orphan=" + (unexplained ? 1 : 0)
            + " evOrphan=" + (causeHard ? 0 : 1),
            tags);
        Plugin.Log.LogDebug($"{Tag} " + line);

        // unexplained CLICK / saturation PEAK: the automatic capture path
        if (_active == NoiseProbeMode.Capture && _pcm != null && unexplained
            && (hit.Kind == NoiseKind.Click || (hit.Kind == NoiseKind.Peak && hit.Level == NoiseLevel.Loud)))
        {
            RequestCapture(now, automatic: true, text: line + "\n" + string.Join("\n", BuildDump(now, spectatorAudio)), suffix: null);
        }
    }

    /// <summary>
    /// The position falls back from the player to the listener to the origin. The fps comes from
    /// the last unscaled delta, so 0.02 s gives 50.
    /// </summary>
    static string Where(SpectatorAudio spectators)
    {
        var player = GamePlayerOwner.MyPlayer;
        var p = player != null ? player.Position : (_listener != null ? _listener.position : Vector3.zero);
        var fps = Time.unscaledDeltaTime > 0f ? (int)(1f / Time.unscaledDeltaTime) : 0;
        var inv = NoiseText.Inv;
        return "pos=(" + p.x.ToString("0.0", inv) + "," + p.y.ToString("0.0", inv) + "," + p.z.ToString("0.0", inv) + ") room=" + RoomText()
            + " fps=" + fps.ToString(inv) + " voices=" + (spectators != null ? spectators.PlayingVoices : 0).ToString(inv);
    }

    static string RoomText()
    {
        try
        {
            var st = NativeSpatialAudio.Current;
            if (st == null || !st.Finished || st.Released || st.System == null) { return "n/a"; }
            var r = st.System.ListenerCurrentRoom;
            return r == null || !r.IsValid ? "n/a" : r.ID.ToString(NoiseText.Inv) + "/" + r.Type;
        }
        catch (Exception) { return "n/a"; }
    }

    /// <summary>
    /// Counts the playing sources under BetterAudio per mixer group and lists them sorted by name,
    /// such as "pool=40 playing=3 Ambient:2 none:1". Owned ambient, spectator and crowd-bed counts
    /// follow.
    /// </summary>
    static string Census(double now)
    {
        // runs on the main thread; the quarter-second cap keeps per-block callers off the pool walk
        if (now - _lastCensus < 0.25 && _lastCensus >= 0.0) { return _lastCensusText + " (reused)"; }
        _lastCensus = now;

        var sb = new StringBuilder(160);
        try
        {
            if (MonoBehaviourSingleton<BetterAudio>.Exist(out var better))
            {
                _sources.Clear();
                _groups.Clear();
                _groupNames.Clear();
                better.transform.GetComponentsInChildren(includeInactive: false, _sources);
                var playing = 0;
                for (var i = 0; i < _sources.Count; i++)
                {
                    var s = _sources[i];
                    if (s == null || !s.isPlaying) { continue; }
                    playing++;
                    var g = s.outputAudioMixerGroup;
                    var key = g != null ? g.name : "none";
                    _groups.TryGetValue(key, out var c);
                    _groups[key] = c + 1;
                }
                foreach (var k in _groups.Keys) { _groupNames.Add(k); }
                _groupNames.Sort(StringComparer.Ordinal);
                sb.Append("pool=").Append(_sources.Count).Append(" playing=").Append(playing);
                for (var i = 0; i < _groupNames.Count; i++)
                {
                    sb.Append(' ').Append(_groupNames[i]).Append(':').Append(_groups[_groupNames[i]]);
                }
            }
            sb.Append(" ownedAmbient=").Append(AmbientPlaying);
            var spectators = SpectatorAudio.Current;
            if (spectators != null) { sb.Append(" ownedSpectator=").Append(spectators.PlayingVoices); }
            var bed = SpectatorCrowdBed.Current;
            if (bed != null) { sb.Append(" ownedBed=").Append(bed.PlayingStands).Append('/').Append(bed.StandCount); }
        }
        catch (Exception e) { sb.Append("census failed: ").Append(e.GetType().Name); }
        return _lastCensusText = sb.ToString();
    }

    /// <summary>
    /// Copies the last ten seconds of events, shows at most the newest 200, then summarizes every
    /// burst in the window, including the hidden older ones.
    /// </summary>
    static List<string> BuildDump(double now, SpectatorAudio spectators)
    {
        var lines = new List<string>(64);
        _window.Clear();
        _ring.CopyWindow(now - DumpSeconds, now, _window);
        // With 230 events in the window, from is 30, so 30 older lines are skipped and a note says
        // so.
        var from = Math.Max(0, _window.Count - 200);
        if (from > 0) { lines.Add($"  ({from} older events not shown)"); }
        for (var i = from; i < _window.Count; i++) { lines.Add(NoiseReport.EventLine(_window[i], _labels, now)); }

        var sb = new StringBuilder();
        for (var i = 0; i < _window.Count; i++)
        {
            var ev = _window[i];
            if (ev.Kind != NoiseEv.Burst) { continue; }
            if (sb.Length > 0) { sb.Append(", "); }
            sb.Append("BURST #").Append(ev.A.ToString(NoiseText.Inv)).Append(" (").Append((ev.Time - now).ToString("0.00", NoiseText.Inv)).Append("s, ").Append(NoiseText.Signed(ev.V1)).Append(" dB)");
        }
        lines.Add("  hits in window: " + (sb.Length > 0 ? sb.ToString() : "none"));

        lines.Add("  voices: [" + (spectators != null ? spectators.ProbeVoices() : "") + "] census=[" + Census(now) + "]");
        return lines;
    }

    // ---- marks and the delayed export ----

    static void OnMark(double now)
    {
        var number = ++_markNumber;
        var clock = NoiseText.Clock(DateTime.Now);
        var spectators = SpectatorAudio.Current;
        var lines = new List<string>(64);
        lines.Add(NoiseReport.MarkHeader(number, clock, Time.frameCount, Where(spectators)));
        lines.AddRange(BuildDump(now, spectators));

        Note(NoiseEv.Mark, null, number);
        string captureLine = null;
        // The capture request comes before the log lines so that its status can be printed after
        // the dump.
        if (_active == NoiseProbeMode.Capture && _pcm != null)
        {
            captureLine = RequestCapture(now, automatic: false, text: string.Join("\n", lines), suffix: "mark" + number.ToString(NoiseText.Inv));
        }
        foreach (var line in lines) { Plugin.Log.LogDebug($"{Tag} " + line); }
        if (captureLine != null) { Plugin.Log.LogDebug($"{Tag} MARK #{number} {captureLine}"); }

        ShowLabel("NOISE MARK #" + number, now);
    }

    /// <summary>
    /// The label component is added once and reused. Frame hides it 1.5 s after the last mark.
    /// </summary>
    static void ShowLabel(string text, double now)
    {
        if (_label == null) { _label = Plugin.Instance.gameObject.AddComponent<MarkLabel>(); }
        MarkLabel.Text = text;
        _label.enabled = true;
        _labelUntil = now + 1.5;
    }

    // ---- self test ----

    static void SelfTestTick(double now)
    {
        // A test starts only after the raid's fourth second, and its config request is cleared at
        // the start so it runs once.
        if (_selfPending && _test == null && now - _raidStart > 4.0)
        {
            _selfPending = false;
            if (_selfTestRequest.Value) { _selfTestRequest.Value = false; }
            _test = new NoiseSelfTest(null);
            _test.Begin(now);
            // The start frame is reset before each burst, so PeakSince measures only from the
            // latest burst. Without Capture there is no ring, and the peak is NaN.
            _testStartFrame = _pcm != null ? _pcm.WrittenFrames : 0L;
            Plugin.Log.LogDebug($"{Tag} selftest started: four 10 ms noise bursts at " + string.Join(", ", Array.ConvertAll(NoiseSelfTest.DefaultLevelsDb, v => v.ToString("0", NoiseText.Inv))) + " dBFS through an owned 2D source");
        }
        if (_test == null || !_test.Running) { return; }

        try
        {
            if (_test.ShouldPlay(now, out var level))
            {
                _testStartFrame = _pcm != null ? _pcm.WrittenFrames : 0L;
                PlayBurst(level);
                Note(NoiseEv.SelfTest, "burst " + level.ToString("0", NoiseText.Inv));
            }
            // drain every result that is due
            while (_test.ResultDue(now))
            {
                var peak = _pcm != null ? NoiseText.Db(_pcm.PeakSince(_testStartFrame)) : float.NaN;
                var line = _test.TakeResult(now, peak);
                if (line != null) { Plugin.Log.LogDebug($"{Tag} {line}"); }
            }
            if (!_test.Running) { EndSelfTest(); }
        }
        catch (Exception e) { EndSelfTest(); Plugin.Log.LogWarning($"{Tag} the self-test stopped ({e.GetType().Name}: {e.Message})"); }
    }

    /// <summary>
    /// The 2D source is created once and reused. Each burst gets its own clip, which is kept in
    /// _testClips until EndSelfTest destroys it.
    /// </summary>
    static void PlayBurst(float levelDb)
    {
        if (!MonoBehaviourSingleton<BetterAudio>.Exist(out var better)) { throw new InvalidOperationException("no BetterAudio"); }
        if (_testObject == null)
        {
            _testObject = new GameObject("ArenaMapPort NoiseProbe self-test");
            _testObject.transform.SetParent(Plugin.Instance.transform, false);
            _testSource = _testObject.AddComponent<AudioSource>();
            _testSource.playOnAwake = false;
            _testSource.spatialBlend = 0f;          // 2D: the distance-attenuation path is excluded
            _testSource.spatialize = false;
            _testSource.volume = 1f;
            _testSource.loop = false;
            _testSource.outputAudioMixerGroup = better.SourceGroups[4].MixerGroup;
        }

        var samples = NoiseSelfTest.MakeBurst(_rate, levelDb, 7 + (int)levelDb);
        var clip = AudioClip.Create("ArenaMapPort noise self-test " + levelDb.ToString("0", NoiseText.Inv), samples.Length, 1, _rate, false);
        // A rejected clip is destroyed before the throw, so only accepted clips end up in
        // _testClips.
        if (!clip.SetData(samples, 0)) { UnityEngine.Object.Destroy(clip); throw new InvalidOperationException("self-test samples rejected"); }
        _testClips.Add(clip);
        _testSource.Stop();
        _testSource.clip = clip;
        _testSource.Play();
    }

    /// <summary>
    /// Safe to call when nothing is running. The source object and every burst clip are destroyed.
    /// </summary>
    static void EndSelfTest()
    {
        _test = null;
        if (_testSource != null) { _testSource.Stop(); }
        if (_testObject != null) { UnityEngine.Object.Destroy(_testObject); }
        _testObject = null;
        _testSource = null;
        if (_testClips != null)
        {
            foreach (var clip in _testClips) { if (clip != null) { UnityEngine.Object.Destroy(clip); } }
            _testClips.Clear();
        }
    }

    // ---- capture source: an AudioFilterRead tap on the listener object ----

    static void AttachTap()
    {
        // Any earlier tap is removed first, so at most one tap writes to the ring.
        DetachTap();
        try
        {
            var listener = Singleton<AudioListenerConsistencyManager>.Instance;
            // the filter callback only sees the mix on the object carrying the AudioListener
            if (listener.GetComponent<AudioListener>() == null)
            {
                Plugin.Log.LogWarning($"{Tag} the listener object has no AudioListener component; Capture stays off (Detect still runs)");
                return;
            }
            // The ring follows the channel count the tap last reported, when there is one, instead
            // of the speaker-mode count.
            _pcm = new NoisePcmRing(_tapChannels > 0 ? _tapChannels : _channels, _rate, RingSeconds);
            // The tap's static state is reset before the ring is published and the component
            // added, so no stale gap or death flag carries over.
            NoiseTap.Dead = false;
            NoiseTap.ChannelMismatch = 0;
            NoiseTap.LastTicks = 0L;
            Volatile.Write(ref NoiseTap.MaxGapTicks, 0L);
            NoiseTap.Ring = _pcm;
            _tap = listener.gameObject.AddComponent<NoiseTap>();
        }
        catch (Exception e)
        {
            _pcm = null;
            NoiseTap.Ring = null;
            Plugin.Log.LogWarning($"{Tag} the capture tap could not be attached ({e.GetType().Name}: {e.Message}); Detect still runs");
        }
    }

    static void DetachTap()
    {
        NoiseTap.Ring = null;                         // the audio thread stops writing first
        if (_tap != null) { UnityEngine.Object.Destroy(_tap); }
        _tap = null;
        _pcm = null;
    }

    /// <summary>
    /// Handles what the tap reported since the last frame: a dead tap is removed, a channel
    /// mismatch rebuilds the ring, and a long callback gap becomes a hit.
    /// </summary>
    static void TapGapTick(double now)
    {
        if (_tap == null) { return; }
        if (NoiseTap.Dead)
        {
            Plugin.Log.LogWarning($"{Tag} the audio filter tap stopped itself after an exception on the audio thread; Capture is off for this raid");
            DetachTap();
            return;
        }
        // the filter delivers a different channel count than the ring has: re-read the
        // configuration and re-create the ring for what is delivered
        var mismatch = NoiseTap.ChannelMismatch;
        if (mismatch != 0)
        {
            NoiseTap.ChannelMismatch = 0;
            ReadAudioFormat();
            _tapChannels = mismatch;
            Plugin.Log.LogDebug($"{Tag} the filter tap delivers {mismatch} channel(s) under speaker mode "
                + AudioSettings.GetConfiguration().speakerMode + "; ring re-created");
            AttachTap();
            return;
        }
        // the worst callback spacing is taken (not peeked) so one stall is recorded once
        var gap = Interlocked.Exchange(ref NoiseTap.MaxGapTicks, 0L) * 1000.0 / Stopwatch.Frequency;
        // At 48000 Hz the threshold is 3 × 1024 × 1000 / 48000, which is 64 ms. Gaps while the
        // window is unfocused are ignored.
        if (gap > 3.0 * _buf.Length * 1000.0 / _rate && Application.isFocused)
        {
            EmitGap(_detector.ObserveGap(now, gap, "src=tap"), now);
        }
    }

    // ---- the 12 s WAV: wait two seconds (PCM tail), write on a worker ----

    static string RequestCapture(double now, bool automatic, string text, string suffix)
    {
        if (_captureDisabled || _pcm == null) { return null; }
        var directory = ExportDirectory();
        var decision = _policy.Request(now, automatic, pending: _pending != null,
            FreeBytes(directory), out var reason);
        if (decision == NoiseCaptureDecision.Extend)
        {
            // a request inside the 2 s window extends it onto the same file
            _pending.DueAt = now + CaptureAfterMark;
            _pending.Text.Append("\n--- extended by a mark ").Append(NoiseText.Clock(DateTime.Now)).Append('\n').Append(text);
            return "wav shared with mark #" + _pending.Number.ToString(NoiseText.Inv);
        }
        if (decision == NoiseCaptureDecision.Refuse)
        {
            if (reason == "disk" && !_captureDisabled)
            {
                _captureDisabled = true;
                Plugin.Log.LogWarning($"{Tag} less than 500 MB free for the noise captures; Capture is off for this raid (Detect still runs)");
            }
            return "wav refused (" + reason + ")";
        }
        _policy.Started(now, automatic);

        var number = _markNumber;
        // The name looks like noise-<local timestamp>-auto3 for the third automatic capture of the
        // raid, or -mark2 for a mark.
        var name = "noise-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", NoiseText.Inv) + "-" + (automatic ? "auto" + _policy.AutomaticThisRaid.ToString(NoiseText.Inv) : suffix);
        _pending = new PendingCapture { DueAt = now + CaptureAfterMark, Number = number, Automatic = automatic, Name = name, Text = new StringBuilder(text) };
        return "wav pending " + name + ".wav (written in " + CaptureAfterMark.ToString("0", NoiseText.Inv) + " s)";
    }

    /// <summary>
    /// Waits for the due time and for a free worker. The ring's written-frame count at this moment
    /// becomes the WAV's end, so the file ends about two seconds after the last request.
    /// </summary>
    static void PendingTick(double now)
    {
        if (_pending == null || now < _pending.DueAt || _pcm == null) { return; }
        if (Interlocked.CompareExchange(ref _exportBusy, 1, 0) != 0) { return; }     // a previous write still running; next tick

        var job = new ExportJob
        {
            Ring = _pcm,
            EndFrame = _pcm.WrittenFrames,
            Frames = (int)(CaptureSeconds * _pcm.SampleRate),
            Name = _pending.Name,
            Text = _pending.Text.ToString(),
            Directory = ExportDirectory(),
            Fallback = FallbackDirectory(),
            Results = _results,
        };
        _pending = null;
        ThreadPool.QueueUserWorkItem(RunExport, job);
    }

    static string ExportDirectory() => Path.Combine(Paths.BepInExRootPath, "logs", "ArenaMapPort-noise");
    static string FallbackDirectory() => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "diagnostics");

    static long FreeBytes(string directory)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace; }
        catch (Exception) { return -1L; }            // then only the count cap applies
    }

    /// <summary>
    /// One capture waiting for its due time; extensions append their text to the same builder.
    /// </summary>
    sealed class PendingCapture
    {
        public double DueAt;
        public int Number;
        public bool Automatic;
        public string Name;
        public StringBuilder Text;
    }

    /// <summary>
    /// Everything the worker needs, taken on the main thread so the worker never touches probe
    /// state besides _exportBusy.
    /// </summary>
    sealed class ExportJob
    {
        public NoisePcmRing Ring;
        public long EndFrame;
        public int Frames;
        public string Name;
        public string Text;
        public string Directory;
        public string Fallback;
        public ConcurrentQueue<string> Results;
    }

    /// <summary>
    /// Runs on a pool thread. It makes the directory, trims old files, copies from the ring, writes
    /// the WAV, then the .txt, and reports one line. The finally block frees the slot for the next
    /// export.
    /// </summary>
    static void RunExport(object state)
    {
        var job = (ExportJob)state;
        var results = job.Results;
        try
        {
            var dir = job.Directory;
            try { Directory.CreateDirectory(dir); }
            catch (Exception)
            {
                // the plugin's diagnostics directory is the fallback
                dir = job.Fallback;
                Directory.CreateDirectory(dir);
            }

            var channels = job.Ring.Channels;
            var rate = job.Ring.SampleRate;
            // For 12 s of stereo at 48000 Hz, the incoming size is 576000 × 2 × 2 = 2304000 bytes
            // plus the WAV header.
            TrimOld(dir, incoming: (long)job.Frames * channels * 2L + NoiseWav.HeaderBytes);

            // the audio thread is writing the same ring; a copy that was overwritten is refused
            var data = new short[job.Frames * channels];
            if (!job.Ring.TryCopy(job.EndFrame, job.Frames, data, out var firstFrame, out var frames))
            {
                results.Enqueue(job.Ring.WrittenFrames == 0L
                    ? "!the capture ring is empty (the filter tap has written nothing); nothing written"
                    : "!the capture ring was overwritten during the copy; nothing written");
                return;
            }

            var wavPath = Path.Combine(dir, job.Name + ".wav");
            using (var wav = new FileStream(wavPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                NoiseWav.Write(wav, data, frames, channels, rate);
            }

            // The text is written with CRLF line ends and a UTF-8 encoding without a byte-order
            // mark.
            var txt = job.Text.Replace("\n", "\r\n");
            File.WriteAllText(Path.Combine(dir, job.Name + ".txt"), txt, new UTF8Encoding(false));

            results.Enqueue("wav=" + wavPath + " " + ((double)frames / rate).ToString("0.0", NoiseText.Inv) + "s " + channels.ToString(NoiseText.Inv) + "ch " + (((long)frames * channels * 2L + NoiseWav.HeaderBytes) / 1048576.0).ToString("0.0", NoiseText.Inv) + "MB");
        }
        catch (Exception e)
        {
            results.Enqueue("!the capture could not be written (" + e.GetType().Name + ": " + e.Message + ")");
        }
        finally
        {
            Interlocked.Exchange(ref _exportBusy, 0);
        }
    }

    /// <summary>
    /// Files are sorted oldest first by write time. PlanDeletions returns how many of the oldest
    /// files to remove so the new file fits under the total cap, and each count covers a WAV plus
    /// its .txt.
    /// </summary>
    static void TrimOld(string directory, long incoming)
    {
        var files = new DirectoryInfo(directory).GetFiles("noise-*.wav");
        Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        // the .wav and its .txt leave together
        var sizes = new long[files.Length];
        for (var i = 0; i < files.Length; i++)
        {
            var txt = Path.ChangeExtension(files[i].FullName, ".txt");
            sizes[i] = files[i].Length + (File.Exists(txt) ? new FileInfo(txt).Length : 0L);
        }
        var deleted = NoiseCapturePolicy.PlanDeletions(sizes, incoming, NoiseCapturePolicy.TotalCapBytes);
        for (var i = 0; i < deleted; i++)
        {
            try
            {
                files[i].Delete();
                var txt = Path.ChangeExtension(files[i].FullName, ".txt");
                if (File.Exists(txt)) { File.Delete(txt); }
            }
            catch (Exception) { /* a reader might hold it */ }
        }
    }

    /// <summary>
    /// Lines starting with "!" are logged as warnings without the marker; all other lines are
    /// logged as capture results at Debug.
    /// </summary>
    static void DrainResults()
    {
        while (_results.TryDequeue(out var line))
        {
            if (line.StartsWith("!", StringComparison.Ordinal)) { Plugin.Log.LogWarning($"{Tag} " + line.Substring(1)); }
            else { Plugin.Log.LogDebug($"{Tag} capture " + line); }
        }
    }

    // ---- per-frame driver ----

    public sealed class Driver : MonoBehaviour
    {
        /// <summary>
        /// Config changes are applied before Tick, so a mode switch takes effect in the same frame.
        /// Tick still runs after the mode goes off while Armed, so it can disarm.
        /// </summary>
        private void LateUpdate()
        {
            if (_dirty)
            {
                _dirty = false;
                try { ApplyPending(); }
                catch (Exception e) { Fail("config", e); }
            }
            if (_modeOn || Armed) { Tick(); }
        }
    }

    /// <summary>
    /// Text is static and set by ShowLabel; the component is only enabled while a mark label should
    /// show.
    /// </summary>
    public sealed class MarkLabel : MonoBehaviour
    {
        internal static string Text = "";
        static GUIStyle _style;

        void OnGUI()
        {
            if (_style == null) { _style = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold }; }
            var prev = GUI.color;
            GUI.color = new Color(1f, 0.85f, 0.1f, 1f);
            GUI.Label(new Rect(24f, 24f, 480f, 32f), Text, _style);
            GUI.color = prev;
        }
    }

    // Attached to the listener object; copies the mix into a preallocated ring and
    // never alters the data. A failure stops only its own capture.
    public sealed class NoiseTap : MonoBehaviour
    {
        internal static NoisePcmRing Ring;
        internal static volatile bool Dead;
        internal static volatile int ChannelMismatch;
        internal static long LastTicks;
        internal static long MaxGapTicks;

        /// <summary>
        /// Runs on the audio thread with interleaved samples. The first callback after AttachTap
        /// records no gap, because LastTicks is 0. Any exception sets Dead, and the main thread
        /// then detaches the tap.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            try
            {
                var ring = Ring;
                if (ring == null || Dead) { return; }
                if (channels != ring.Channels) { ChannelMismatch = channels; return; }   // new layout; handled on the main thread

                // worst callback spacing since the main thread last took it (MaxGapTicks)
                var now = Stopwatch.GetTimestamp();
                var last = LastTicks;
                if (last != 0L)
                {
                    var gap = now - last;
                    if (gap > Volatile.Read(ref MaxGapTicks)) { Volatile.Write(ref MaxGapTicks, gap); }
                }
                LastTicks = now;

                ring.Write(data, data.Length);
            }
            catch (Exception) { Dead = true; }
        }
    }
}
