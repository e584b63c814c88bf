/*
 * A developer-only diagnostic plays one short 1500 Hz tone through a chosen audio path and
 * measures the listener's mixed output before, during and after it, then logs the results. Install
 * always binds three config entries, but attaches the Runner component and watches for audio
 * configuration changes only when developer options are on. Runner.Update drives a per-frame state
 * machine: it waits for a started raid with a finished native spatial audio state, builds the
 * route on request, samples a 0.6-second baseline, plays the tone, sums power in fixed windows,
 * logs, and calls Stop. All run state lives in static fields, so one probe runs at a time, and
 * Stop must return pooled BetterAudio sources and queues.
 */
using System;
using System.Globalization;
using Audio.ReverbSubsystem;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using UnityEngine;
using UnityEngine.Audio;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Quiet diagnostic for native Equator room tails: one dry tone at listener
    /// level, then the final mixed output. Leave developer options off for user
    /// reports; this never changes gameplay, mixer or imported buses.
    /// </summary>
    internal static class ReverbAudioProbe
    {
        /// <summary>
        /// The three Gunshots values select BetterAudio's own gunshot routes; every other value
        /// picks a mixer group for a plain AudioSource.
        /// </summary>
        public enum ProbeBus { Ambient, Gameplay, MapAmbience, IndoorRain, LegacyIndoorRain,
            Gunshots, GunshotsFirstPerson, GunshotsThirdPerson }
        private enum Route { Mixer, PlayAtPoint, WeaponQueue }
        private static ConfigEntry<bool> _request;
        private static ConfigEntry<ProbeBus> _bus;
        private static ProbeBus _busUsed;
        private static Route _route;
        private static AudioSource _source;
        private static SuperBetterAudioQueue _queue;
        private static BetterSource _pulse;
        private static AudioClip _clip;
        private static GameObject _object;
        private static NativeSpatialAudio.State _owner;
        /// <summary>
        /// The times are DSP seconds from AudioSettings.dspTime; the other doubles are sums of
        /// per-frame tone power, paired with the counts below.
        /// </summary>
        private static double _started, _playedAt, _baseline, _early, _late, _dryPeak;
        private static bool _running, _played, _audioReset, _routeLogged;
        private static int _baselineN, _earlyN, _lateN;
        /// <summary>
        /// This buffer is reused every frame for channel 0 of the listener output, and its length
        /// is also the window of the single-frequency measurement.
        /// </summary>
        private static readonly float[] Samples = new float[4096];
        /// <summary>
        /// The same frequency is used to synthesize the tone and to pick the one bin measured in
        /// the output.
        /// </summary>
        private const double Frequency = 1500d;
        private static ConfigEntry<float> _volume;
        /// <summary>
        /// Distance in metres from the listener at which the gunshot routes place the tone.
        /// </summary>
        private const float GunshotDistance = 2f;
        /// <summary>
        /// Passed to the borrowed weapon queue as its rolloff.
        /// </summary>
        private const float GunshotRolloff = 200f;

        internal static void Install()
        {
            _request = Plugin.Instance.Settings.Bind("Audio diagnostics", "ReverbPulse",
                false, "Test only: play one quiet 0.12-second tone and measure listener output after it ends. Automatically resets to false. Only during a raid on a map with native acoustics (Equator, Bay5, AirPit, Bowl); the map ambience bus needs the imported ambient driver (Equator, Bay5, AirPit, Bowl).");
            _bus = Plugin.Instance.Settings.Bind("Audio diagnostics", "ReverbPulseBus",
                ProbeBus.Ambient, "Route the test tone through ambient effects, gameplay, map ambience, the repaired indoor rain path or its original snapshot-gated child, or through EFT's own gunshot sources and their Meta XR Audio reverb: Gunshots (BetterAudio.PlayAtPoint, spatialized, from behind the listener), GunshotsFirstPerson (weapon queue as the player's own weapon plays it, stereo) or GunshotsThirdPerson (weapon queue as other shooters' weapons play it, spatialized, from behind the listener). Does not change their mixer settings.");
            _volume = Plugin.Instance.Settings.Bind("Audio diagnostics", "ReverbPulseVolume",
                0.08f, new ConfigDescription("Test only: level of the ReverbPulse tone (0.08 = quiet). Raise it on a muted test host so the tail measurement stands clear of background audio; the numbers scale with it, compare runs at one level.", new AcceptableValueRange<float>(0.01f, 1f)));
            // The entries above are bound even with developer options off; only the Runner that
            // acts on them is skipped.
            if (!DeveloperOptions.Enabled) return;
            Plugin.Instance.gameObject.AddComponent<Runner>();
            // A device or configuration change invalidates the source and clip, so the next Update
            // stops the probe and clears the request.
            AudioSettings.OnAudioConfigurationChanged += _ => _audioReset = true;
        }

        /// <summary>
        /// Every reference is null-checked and then cleared, so repeated calls do nothing further;
        /// Update calls this on each frame while the raid is not ready.
        /// </summary>
        internal static void Stop()
        {
            if (_source != null) _source.Stop();
            ReleaseQueue();
            ReleasePulse();
            if (_object != null) UnityEngine.Object.Destroy(_object);
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            _source = null; _object = null; _clip = null; _owner = null; _running = false;
            // Resetting the route makes BusName and DryPlaying fall back to the mixer source path.
            _route = Route.Mixer;
        }

        private static void ReleasePulse()
        {
            var pulse = _pulse;
            // The field is cleared before Release runs, so a throwing Release cannot leave a stale
            // pooled source behind.
            _pulse = null;
            // Only release while BetterAudio lives: Instance on a torn-down map
            // resurrects a decorative manager whose bank allocation throws and
            // leaves the instance half-built (the rebake fault).
            if (pulse != null && MonoBehaviourSingleton<BetterAudio>.Instantiated) pulse.Release();
        }

        private static void ReleaseQueue()
        {
            var queue = _queue;
            _queue = null;
            // A queue is borrowed only by the weapon-queue route, so this returns early for the
            // other routes.
            if (queue == null) return;
            queue._samples.Clear();  // a not-yet-played stop must not reach the next borrower
            if (MonoBehaviourSingleton<BetterAudio>.Instantiated)
                MonoBehaviourSingleton<BetterAudio>.Instance.ReleaseQueue(queue);
        }

        /// <summary>
        /// The mixer route reads _source, so this must run before Stop nulls it, as it does in the
        /// result log.
        /// </summary>
        private static string BusName()
        {
            if (_route == Route.PlayAtPoint) return "Gunshots(PlayAtPoint)";
            if (_route == Route.WeaponQueue) return _busUsed + "(weapon queue)";
            return _source.outputAudioMixerGroup?.name;
        }

        /// <summary>
        /// Reports whether the dry tone is still sounding at result time; for a weapon queue any
        /// playing source counts.
        /// </summary>
        private static bool DryPlaying()
        {
            if (_route == Route.PlayAtPoint)
                return _pulse != null && _pulse.source1 != null && _pulse.source1.isPlaying;
            if (_route == Route.WeaponQueue)
                return _queue != null && Array.Exists(_queue.AudioSources, s => s != null
                    && s.source1 != null && s.source1.isPlaying);
            return _source.isPlaying;
        }

        /// <summary>
        /// PlayAtPoint inspects the pooled _pulse, while the weapon-queue route inspects the first
        /// playing source of the borrowed queue; helper-source state is reported only when that
        /// source is a ReverbSuperSource.
        /// </summary>
        private static string RouteState()
        {
            // Any exception becomes text, so this diagnostic log cannot abort the probe.
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                BetterSource gunshotSource = _route != Route.PlayAtPoint ? _queue == null ? null :
                    Array.Find(_queue.AudioSources, s => s != null && s.source1 != null
                        && s.source1.isPlaying) : _pulse;
                if (gunshotSource == null)
                    return $"bus={_busUsed} no playing gunshot source yet";
                ReverbSuperSource reverb = gunshotSource as ReverbSuperSource;
                return $"bus={_busUsed} source={gunshotSource.GetType().Name} spatialized={gunshotSource.EnableSpatialization} "
                    + $"acoustics={gunshotSource.EnableReverb} reverbSendDb={gunshotSource.ReverbSendDB.ToString("0.0", inv)} "
                    + "helperSources=" + (reverb == null ? "n/a" : (reverb._reverbSourceA.isPlaying || reverb._reverbSourceB.isPlaying).ToString())
                    + " position=" + gunshotSource.Position.ToString("F2", inv);
            }
            catch (Exception e)
            {
                return "route state unavailable: " + e.GetType().Name + ": " + e.Message;
            }
        }

        private static string MetaState()
        {
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                float[] dimensions = new float[16];
                float[] coefficients = new float[64];
                Vector3 position = default;
                // rc is the native call's return value, logged as is along with the first three
                // dimensions and the first six coefficients.
                int result = MetaXRAudioNativeInterface.Interface.GetRoomDimensions(
                    dimensions, coefficients, ref position);
                string[] c = new string[6];
                for (int i = 0; i < c.Length; i++) c[i] = coefficients[i].ToString("0.000", inv);
                return $"acousticModel={MetaXRAcousticSettings.Instance.AcousticModel} nativeRoom rc={result} "
                    + "size=" + dimensions[0].ToString("0.00", inv) + "x" + dimensions[1].ToString("0.00", inv)
                    + "x" + dimensions[2].ToString("0.00", inv) + " position=" + position.ToString("F2", inv)
                    + " coefs[0..5]=" + string.Join(",", c);
            }
            catch (Exception e) { return "metaState unavailable: " + e.GetType().Name + ": " + e.Message; }
        }

        public sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                try
                {
                    // The audio reset is handled before anything else, so no stale source is used
                    // this frame.
                    if (_audioReset) { Stop(); _request.Value = false; _audioReset = false; }
                    NativeSpatialAudio.State owner = NativeSpatialAudio.Current;
                    bool ready = owner != null && owner.Finished && !owner.Released
                        && Singleton<AbstractGame>.Instantiated
                        && Singleton<AbstractGame>.Instance.Status == GameStatus.Started
                        && MonoBehaviourSingleton<BetterAudio>.Instantiated;
                    // The probe also stops when the native audio state was replaced mid-run, and
                    // the request is cleared on every frame that is not ready, so a request made
                    // outside a raid is discarded.
                    if (!ready || (_owner != null && _owner != owner)) { Stop(); _request.Value = false; return; }

                    if (!_running)
                    {
                        if (!_request.Value) return;
                        // The request is one-shot: it is cleared as soon as a run starts.
                        _request.Value = false;
                        _owner = owner;
                        _busUsed = _bus.Value;
                        // For example, GunshotsThirdPerson gives WeaponQueue, Gunshots gives
                        // PlayAtPoint, and IndoorRain gives Mixer.
                        _route = _busUsed == ProbeBus.Gunshots ? Route.PlayAtPoint
                            : _busUsed == ProbeBus.GunshotsFirstPerson
                                || _busUsed == ProbeBus.GunshotsThirdPerson ? Route.WeaponQueue : Route.Mixer;
                        BetterAudio betterAudio = MonoBehaviourSingleton<BetterAudio>.Instance;
                        if (_route == Route.Mixer)
                        {
                            _object = new GameObject("ArenaMapPort Reverb Pulse");
                            _object.transform.SetParent(owner.Root.transform, false);
                            _source = _object.AddComponent<AudioSource>();
                            // A spatialBlend of 0 with spatializing off makes the tone a dry 2D
                            // source heard at listener level.
                            _source.playOnAwake = false; _source.spatialBlend = 0f;
                            _source.spatialize = false; _source.volume = _volume.Value;
                            // MapAmbience falls through to the last branch; the Gunshots values
                            // never reach this chain because they are not on the mixer route.
                            _source.outputAudioMixerGroup = _bus.Value == ProbeBus.Ambient ? betterAudio.CommonAmbientEffectsMixer
                                : _bus.Value == ProbeBus.Gameplay ? betterAudio.VeryStandartMixerGroup
                                : _bus.Value == ProbeBus.IndoorRain ? betterAudio.AmbientInMixer
                                : _bus.Value == ProbeBus.LegacyIndoorRain
                                    ? betterAudio.FindMixerGroup("AmbientIn/PrecipitationAmbientIn")
                                    : Bay5AmbientAudio.CurrentEffectsMixer(owner.MapKey);
                            // A missing group throws, and the catch below stops the probe and logs
                            // the failure.
                            if (_source.outputAudioMixerGroup == null)
                                throw new InvalidOperationException($"Probe bus {_bus.Value} has no mixer group on {owner.MapKey} (MapAmbience needs the imported ambient driver, which runs on Equator, Bay5, AirPit and Bowl only)");
                        }
                        else if (!Singleton<AudioListenerConsistencyManager>.Instantiated)
                            throw new InvalidOperationException($"Probe bus {_busUsed} needs the audio listener");
                        int rate = AudioSettings.outputSampleRate;
                        // The length is 0.12 seconds of samples; at 48000 Hz, for example, that is
                        // 5760 samples.
                        int n = (int)(rate * 0.12);
                        float[] data = new float[n];
                        // A half-sine window that rises from 0 to 1 and back to 0 shapes the 1500
                        // Hz sine; at 48000 Hz that is 32 samples per cycle and 180 cycles in all.
                        for (int i = 0; i < n; i++)
                            data[i] = (float)(Math.Sin(2 * Math.PI * Frequency * i / rate)
                                * Math.Sin(Math.PI * i / n));
                        _clip = AudioClip.Create("ArenaMapPort dry diagnostic pulse", n, 1, rate, false);
                        if (!_clip.SetData(data, 0))
                            throw new InvalidOperationException("Pulse PCM rejected");
                        // The gunshot routes hand the clip to BetterAudio in Play instead.
                        if (_route == Route.Mixer) _source.clip = _clip;
                        _started = AudioSettings.dspTime; _played = false; _running = true; _routeLogged = false;
                        _dryPeak = _late = _early = _baseline = 0; _lateN = _earlyN = _baselineN = 0;
                        AudioListener.GetOutputData(Samples, 0);
                        RoomReverb.Log();
                        Plugin.Log.LogDebug("[RoomReverb] pulse begin bus=" + _bus.Value
                            + " group=" + (_route != Route.Mixer ? betterAudio.GunshotMixerGroup?.name : _source.outputAudioMixerGroup?.name)
                            + $" room={((ISpatialRoom)owner.System.ListenerCurrentRoom)?.ID} " + MetaState());
                    }

                    double time = AudioSettings.dspTime - _started;
                    AudioListener.GetOutputData(Samples, 0);
                    // A single-bin Fourier sum correlates the buffer with cos and sin at the tone
                    // frequency; power is the squared magnitude over N squared, so a steady sine
                    // of amplitude A gives about A²/4 and a square root of A/2.
                    double cos = 0, sin = 0, w = 2 * Math.PI * Frequency / AudioSettings.outputSampleRate;
                    for (int i = 0; i < Samples.Length; i++) { cos += Samples[i] * Math.Cos(w * i); sin += Samples[i] * Math.Sin(w * i); }
                    double power = (cos * cos + sin * sin) / ((double)Samples.Length * Samples.Length);
                    // One power value is taken per frame, so the counts are frames, and how often
                    // the same output is sampled depends on frame rate.
                    if (time < 0.6) { _baseline += power; _baselineN++; }
                    else if (!_played) { Play(); _played = true; _playedAt = AudioSettings.dspTime; }

                    if (!_played) return;
                    double sincePlay = AudioSettings.dspTime - _playedAt;
                    // After 50 ms the pooled source has been placed and started, so its route
                    // state is logged once.
                    if (_route != Route.Mixer && !_routeLogged && sincePlay >= 0.05)
                    {  // after AfterPoolInit placed and started it: what EFT actually built
                        _routeLogged = true;
                        Plugin.Log.LogDebug("[RoomReverb] pulse route " + RouteState());
                    }
                    // The 0.12-second tone ends inside this 0.20-second window, so dryPeak keeps
                    // the loudest frame of the tone itself.
                    if (sincePlay < 0.20) _dryPeak = Math.Max(_dryPeak, power);
                    // The early tail window runs from 0.35 to 0.70 seconds after play and the late
                    // window from 0.70 to 1.50 seconds, both after the dry tone has ended.
                    if (sincePlay >= 0.35 && sincePlay < 0.70) { _early += power; _earlyN++; }
                    if (sincePlay >= 0.70 && sincePlay < 1.50) { _late += power; _lateN++; }
                    // The run finishes on the first frame 1.6 seconds after play.
                    if (sincePlay < 1.60) return;

                    // Sums are reported as the square root of mean power, and Math.Max(1, N)
                    // avoids dividing by zero when a window got no frames.
                    Plugin.Log.LogDebug("[RoomReverb] pulse result bus=" + BusName()
                        + " dryPlaying=" + DryPlaying()
                        + $" baseline={Math.Sqrt(_baseline / Math.Max(1, _baselineN)):E4} dryPeak={Math.Sqrt(_dryPeak):E4} " +
                        $"tailEarly={Math.Sqrt(_early / Math.Max(1, _earlyN)):E4} tailLate={Math.Sqrt(_late / Math.Max(1, _lateN)):E4} " +
                        $"blocks={_baselineN}/{_earlyN}/{_lateN}; output includes background audio");
                    // Stop ends the run, so another result needs a fresh request.
                    Stop();
                }
                catch (Exception error)
                {
                    // Clearing the request keeps a failing probe from restarting on every frame.
                    Stop(); _request.Value = false;
                    Plugin.Log.LogError("[RoomReverb] pulse failed: " + error);
                }
            }

            private void Play()
            {
                if (_route == Route.Mixer) { _source.Play(); return; }
                BetterAudio betterAudio = MonoBehaviourSingleton<BetterAudio>.Instance;
                Transform ear = Singleton<AudioListenerConsistencyManager>.Instance.transform;
                // The first-person route places the tone 2 m in front of the listener; the others
                // place it 2 m behind.
                bool first = _busUsed == ProbeBus.GunshotsFirstPerson;  // facing the source
                Vector3 point = ear.position + (first ? ear.forward : -ear.forward) * GunshotDistance;
                if (_route == Route.PlayAtPoint)
                {
                    _pulse = betterAudio.PlayAtPoint(point, _clip, BetterAudio.AudioSourceGroupType.Gunshots,
                        200, _volume.Value, EOcclusionTest.None, null,
                        true, true, false, true);
                    // A null result throws, and Update's catch then stops the probe.
                    if (_pulse == null)
                        throw new InvalidOperationException("BetterAudio.PlayAtPoint returned no Gunshots source (none free, or out of range)");
                    return;
                }
                // The borrowed queue is only returned to BetterAudio through ReleaseQueue, which
                // Stop calls.
                _queue = betterAudio.BorrowWeaponAudioQueue(BetterAudio.AudioSourceGroupType.Gunshots);
                if (_queue == null)
                    throw new InvalidOperationException("No free gunshot audio queue");
                _queue.Pose(point);
                _queue.SetRolloff(GunshotRolloff);
                _queue.SetMixerGroup(betterAudio.GunshotMixerGroup);
                // Stereo output is turned on only for the first-person route.
                _queue.EnableStereo(first);
                // The clip is queued to start at the current DSP time for its full length, at the
                // configured volume.
                _queue.Enqueue(_clip, null, 1f, AudioSettings.dspTime, _clip.length, _volume.Value);
            }
        }
    }
}
