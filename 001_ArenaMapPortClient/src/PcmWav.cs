using System;
using System.IO;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// 16-bit PCM WAV files of the gate and spectator sound packages: read into interleaved samples,
    /// and turned into the floats an AudioClip takes.
    /// </summary>
    internal static class PcmWav
    {
        internal sealed class Wav
        {
            internal int Channels;
            internal int SampleRate;
            /// <summary>Samples per channel.</summary>
            internal int Frames;
            /// <summary>Interleaved, Frames x Channels.</summary>
            internal short[] Samples;
        }

        /// <summary>
        /// Walks the RIFF chunks for "fmt " and "data"; anything but 16-bit integer PCM (plain or
        /// extensible) throws InvalidDataException.
        /// </summary>
        internal static Wav Read(byte[] file)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (file.Length < 12 || !Id(file, 0, "RIFF") || !Id(file, 8, "WAVE")) throw new InvalidDataException("not a RIFF/WAVE file");
            int channels = 0, rate = 0, bits = 0, format = -1;
            for (long at = 12; at + 8 <= file.Length;)
            {
                long size = BitConverter.ToUInt32(file, (int)at + 4);
                long body = at + 8;
                if (body + size > file.Length) throw new InvalidDataException("a WAV chunk runs past the end of the file");
                if (Id(file, (int)at, "fmt "))
                {
                    if (size < 16) throw new InvalidDataException("the WAV format chunk is too short");
                    format = BitConverter.ToUInt16(file, (int)body);
                    channels = BitConverter.ToUInt16(file, (int)body + 2);
                    rate = BitConverter.ToInt32(file, (int)body + 4);
                    bits = BitConverter.ToUInt16(file, (int)body + 14);
                    // WAVE_FORMAT_EXTENSIBLE: the sub-format GUID starts with the real format tag.
                    if (format == 0xFFFE && size >= 40) format = BitConverter.ToUInt16(file, (int)body + 24);
                }
                else if (Id(file, (int)at, "data"))
                {
                    if (format != 1 || bits != 16) throw new InvalidDataException("only 16-bit integer PCM WAV is read (format " + format + ", " + bits + " bits)");
                    if (channels < 1 || rate < 1) throw new InvalidDataException("the WAV format chunk has " + channels + " channels at " + rate + " Hz");
                    if (size % (channels * 2) != 0) throw new InvalidDataException("the WAV data is not a whole number of frames");
                    var samples = new short[size / 2];
                    Buffer.BlockCopy(file, (int)body, samples, 0, (int)size);
                    if (!BitConverter.IsLittleEndian)
                        for (int i = 0; i < samples.Length; i++) samples[i] = (short)((ushort)samples[i] >> 8 | (ushort)samples[i] << 8);
                    return new Wav { Channels = channels, SampleRate = rate, Frames = (int)(size / (channels * 2)), Samples = samples };
                }
                // Chunks are padded to an even length.
                at = body + size + (size & 1);
            }
            throw new InvalidDataException("the WAV file has no data chunk");
        }

        /// <summary>-32768..32767 to -1..1 (divided by 32768).</summary>
        internal static float[] ToFloats(short[] samples)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            var floats = new float[samples.Length];
            for (int i = 0; i < samples.Length; i++) floats[i] = samples[i] / 32768f;
            return floats;
        }

        private static bool Id(byte[] b, int at, string id)
            => b[at] == id[0] && b[at + 1] == id[1] && b[at + 2] == id[2] && b[at + 3] == id[3];
    }
}
