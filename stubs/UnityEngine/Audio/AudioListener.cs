// Stand-in for the Unity engine (audio half): AudioListener and AudioSettings. There is no sound
// device: the output is silence (also as the
// listener's filter callbacks receive it, once per engine frame) and dspTime is the process's own clock.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public sealed partial class AudioListener : AudioBehaviour
    {
        private static float _volume = 1f;

        public static float volume { get => _volume; set => _volume = Math.Max(0f, value); }

        public static bool pause { get; set; }

        /// <summary>No mixer runs: the output is silence. Checks the arguments as the engine does.</summary>
        public static void GetOutputData(float[] samples, int channel)
        {
            CheckOutputRequest(samples, channel);
            Array.Clear(samples, 0, samples.Length);
        }

        private static double _unfiltered;

        /// <summary>The audio thread's filter pass, run once per engine frame: each dspBufferSize
        /// frames of the mix (silence) go through OnAudioFilterRead(data, channels) of the
        /// behaviours on the active listener's object, as the engine delivers them.</summary>
        internal static void RunFilterReads(float deltaTime)
        {
            AudioConfiguration config = AudioSettings.GetConfiguration();
            int block = config.dspBufferSize > 0 ? config.dspBufferSize : 1024;
            int channels = AudioSettings.ChannelCount(config.speakerMode);
            _unfiltered += deltaTime * (double)AudioSettings.outputSampleRate;
            AudioListener listener = null;
            foreach (AudioListener l in Object.FindObjectsOfType<AudioListener>()) if (l.isActiveAndEnabled) { listener = l; break; }
            var targets = new System.Collections.Generic.List<(MonoBehaviour, System.Reflection.MethodInfo)>();
            if (listener != null)
                foreach (MonoBehaviour b in listener.GetComponents<MonoBehaviour>())
                {
                    System.Reflection.MethodInfo m = b != null && b.isActiveAndEnabled ? b.GetType().GetMethod("OnAudioFilterRead",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null, new[] { typeof(float[]), typeof(int) }, null) : null;
                    if (m != null) targets.Add((b, m));
                }
            for (; _unfiltered >= block; _unfiltered -= block)
                foreach (var (b, m) in targets)
                {
                    try { m.Invoke(b, new object[] { new float[block * channels], channels }); }
                    catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                }
        }

        internal static void CheckOutputRequest(float[] samples, int channel)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            int n = samples.Length;
            if (n < 64 || n > 8192 || (n & (n - 1)) != 0)
                throw new ArgumentException("Length of samples must be a power of two between 64 and 8192.", nameof(samples));
            if (channel < 0 || channel >= AudioSettings.ChannelCount(AudioSettings.GetConfiguration().speakerMode))
                throw new ArgumentException("AudioListener.GetOutputData failed; invalid channel", nameof(channel));
        }
    }

    public sealed partial class AudioSettings
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static AudioConfiguration _config = new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo,
            dspBufferSize = 1024,
            sampleRate = 48000,
            numRealVoices = 32,
            numVirtualVoices = 512,
        };

        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        /// <summary>Seconds of audio processed since start: the process clock (no device to pace it).</summary>
        public static double dspTime => Clock.Elapsed.TotalSeconds;

        public static int outputSampleRate => _config.sampleRate;

        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Mode7point1;

        public static AudioConfiguration GetConfiguration() => _config;

        internal static int ChannelCount(AudioSpeakerMode mode)
        {
            switch (mode)
            {
                case AudioSpeakerMode.Mono: return 1;
                case AudioSpeakerMode.Quad: return 4;
                case AudioSpeakerMode.Surround: return 5;
                case AudioSpeakerMode.Mode5point1: return 6;
                case AudioSpeakerMode.Mode7point1: return 8;
                default: return 2;
            }
        }
    }

    public partial struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6 }
}
