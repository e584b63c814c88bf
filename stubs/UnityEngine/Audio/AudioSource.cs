// Stand-in for the Unity engine (audio half): AudioSource — its settings and play state as data.
// No sound is mixed; the play position follows AudioSettings.dspTime so a one-shot clip ends.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public partial class AudioSource : AudioBehaviour
    {
        private Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private AudioClip _clip;
        private bool _playing;
        private bool _paused;
        private double _startDsp;      // dspTime at which sample 0 of the current run plays
        private double _pausedAt;      // play position (seconds) while paused or stopped
        private double _scheduledEnd = double.PositiveInfinity;
        private List<(AudioClip Clip, double Start)> _oneShots = new List<(AudioClip, double)>();

        /// <summary>An instantiated source has its own curves and is not playing.</summary>
        internal override Object CloneShallow()
        {
            var copy = (AudioSource)base.CloneShallow();
            copy._curves = new Dictionary<AudioSourceCurveType, AnimationCurve>(_curves);
            copy._oneShots = new List<(AudioClip, double)>();
            copy._playing = false;
            copy._paused = false;
            copy._pausedAt = 0;
            return copy;
        }

        public AudioClip clip
        {
            get => _clip;
            set { if (!ReferenceEquals(_clip, value)) { _clip = value; _playing = false; _paused = false; _pausedAt = 0; } }
        }

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>No voice limit in the stand-in: a playing source is always real.</summary>
        public bool isVirtual => false;

        /// <summary>Seconds into the clip.</summary>
        public float time
        {
            get => (float)Position();
            set => Seek(value);
        }

        public int timeSamples
        {
            get => _clip == null ? 0 : (int)Math.Min(_clip.samples - 1, Math.Floor(Position() * _clip.frequency));
            set => Seek(_clip == null ? 0 : (double)value / _clip.frequency);
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing && !_paused;
            }
        }

        private double Position()
        {
            Advance();
            if (_clip == null) return 0;
            if (!_playing || _paused) return _pausedAt;
            double elapsed = Math.Max(0, AudioSettings.dspTime - _startDsp) * Math.Abs(pitch);
            return loop ? elapsed % _clip.length : Math.Min(elapsed, _clip.length);
        }

        private void Seek(double seconds)
        {
            if (_clip == null) return;
            seconds = Math.Clamp(seconds, 0, _clip.length);
            if (_playing && !_paused) _startDsp = AudioSettings.dspTime - seconds / Math.Max(1e-6, Math.Abs(pitch));
            else _pausedAt = seconds;
        }

        /// <summary>Ends a non-looping run once its clip has played out (or its scheduled end passed).</summary>
        private void Advance()
        {
            double now = AudioSettings.dspTime;
            _oneShots.RemoveAll(s => s.Clip == null || now - s.Start >= s.Clip.length);
            if (!_playing || _paused) return;
            if (now >= _scheduledEnd) { StopRun(); return; }
            if (_clip == null) { StopRun(); return; }
            if (!loop && now >= _startDsp && (now - _startDsp) * Math.Abs(pitch) >= _clip.length) StopRun();
        }

        private void StopRun()
        {
            _playing = false;
            _paused = false;
            _pausedAt = 0;
            _scheduledEnd = double.PositiveInfinity;
        }

        /// <summary>A disabled source (or one on an inactive object) does not play, as in the engine.</summary>
        public void Play()
        {
            if (_clip == null || !isActiveAndEnabled) return;
            _playing = true;
            _paused = false;
            _startDsp = AudioSettings.dspTime - _pausedAt / Math.Max(1e-6, Math.Abs(pitch));
            _pausedAt = 0;
            _scheduledEnd = double.PositiveInfinity;
        }

        public void Stop()
        {
            StopRun();
            _oneShots.Clear();
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;

        /// <summary>No mixer runs: the output is silence. Checks the arguments as the engine does.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            AudioListener.CheckOutputRequest(samples, channel);
            Array.Clear(samples, 0, samples.Length);
        }

    }

    /// <summary>Base of the audio components.</summary>
    public partial class AudioBehaviour : Behaviour
    {
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0 }

}
