using System.IO;
using System.Text.RegularExpressions;

namespace ArenaMapPort.Client
{
    /// <summary>The crowd bed entry of the spectator audio manifest.</summary>
    internal sealed class SpectatorAudioBed
    {
        public const string ClipName = "arena_fans_ambient_postmatch";

        public string name;
        public string file;
        public string sha256;
        public int channels;
        public int sample_rate;
        public int frames;
        public int bytes;
        public int seam_crossfade_ms;

        /// <summary>A 16-bit mono 44.1 kHz WAV of 10 to 120 seconds with a 44-byte header and a lowercase SHA-256.</summary>
        public void Validate()
        {
            // 441,000 to 5,292,000 frames is 10 to 120 s at 44,100 Hz. The byte count is a 44-byte
            // header plus 2 bytes per frame, e.g. 441,000 frames gives 882,044 bytes.
            if (name != ClipName
                || file != "arena_fans_ambient_postmatch.wav"
                || channels != 1
                || sample_rate != 44100
                || frames < 441000 || frames > 5292000
                || bytes != 44 + frames * 2
                || seam_crossfade_ms < 1 || seam_crossfade_ms > 5000
                || sha256 == null || !Regex.IsMatch(sha256, "^[0-9a-f]{64}$"))
            {
                throw new InvalidDataException("invalid spectator crowd bed");
            }
        }
    }
}
