// Stand-in for the Unity engine (audio half): AudioClip — a real sample store (interleaved floats).
// There is no sound device; clips are data.
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        private float[] _data;

        /// <summary>For clips built by the asset-bundle stand-in (samples/channels/frequency set as members).</summary>
        private AudioClip() { }

        private float[] Data
        {
            get
            {
                long n = (long)Math.Max(0, samples) * Math.Max(0, channels);
                if (_data == null || _data.Length != n) _data = new float[n];
                return _data;
            }
        }

        internal override Object CloneShallow()
        {
            var copy = (AudioClip)base.CloneShallow();
            copy._data = (float[])_data?.Clone();
            return copy;
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        /// <summary>Creates a clip of lengthSamples sample frames of channels channels, zero-filled and loaded.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (channels <= 0) throw new ArgumentException("Number of channels in AudioClip.Create must be >= 1", nameof(channels));
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0", nameof(lengthSamples));
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0", nameof(frequency));
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[(long)lengthSamples * channels],
                loadState = AudioDataLoadState.Loaded,
            };
        }

        /// <summary>Writes interleaved samples starting at sample frame offsetSamples (wrapping around the clip's end).</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples", nameof(offsetSamples));
            float[] store = Data;
            if (data.Length > store.Length) return false;
            long start = (long)offsetSamples * channels;
            for (long i = 0; i < data.Length; i++) store[(start + i) % store.Length] = data[i];
            return true;
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

    }

    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2, Failed = 3 }

}
