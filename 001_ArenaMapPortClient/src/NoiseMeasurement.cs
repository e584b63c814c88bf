/*
 * Measures audio blocks and summarises them by the minute. NoiseBlock folds each channel's samples
 * into peak, RMS, largest sample step and a high-frequency ratio. NoiseThresholds holds the limits
 * NoiseDetector applies to those values, and NoiseHit records one detected event. NoiseMinute
 * collects per-minute counters and dB samples for percentile reports, and NoiseText turns levels,
 * enums and clip names into locale-independent text.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace ArenaMapPort.Client {
    static class NoiseText {
        public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static readonly int[] OnsetFrames = { 1, 2, 3, 5, 8, 13 };

        /// <summary>
        /// Linear membership test against OnsetFrames.
        /// </summary>
        public static bool IsOnsetFrame(int frame) {
            for (int i = 0; i < OnsetFrames.Length; i++) {
                if (OnsetFrames[i] == frame) return true;
            }
            return false;
        }

        /// <summary>
        /// Kinds that HasCause accepts as a possible cause of a hit. SpecOnset, AmbStop, Gc, Mark,
        /// Burst and any unlisted kind are not causes.
        /// </summary>
        public static bool IsCause(NoiseEv kind) {
            switch (kind) {
                case NoiseEv.SpecStart: case NoiseEv.SpecStop:
                case NoiseEv.AmbStart: case NoiseEv.AmbRestart: case NoiseEv.Prop:
                case NoiseEv.Room: case NoiseEv.RoomReverb: case NoiseEv.RoomShot: case NoiseEv.Gate:
                case NoiseEv.Puddle: case NoiseEv.Rain: case NoiseEv.RainPlay:
                case NoiseEv.Config: case NoiseEv.Reset: case NoiseEv.Life: case NoiseEv.Hitch:
                case NoiseEv.SelfTest: case NoiseEv.Bed:
                    return true;
                default:
                    return false;
            }
        }

        // "arena_electricity_interactables_pickup_normal_participating_3D" -> "electricity_interactables_pickup_normal_3D".
        public static string ShortClip(string name) {
            if (string.IsNullOrEmpty(name)) return "";
            int cut = name.IndexOf("_participating", System.StringComparison.Ordinal);
            // A name without "_participating" comes back unchanged, even with an "arena_" prefix.
            // Otherwise the first occurrence is cut out, and a leading "arena_" is dropped.
            if (cut < 0) return name;
            string head = name.StartsWith("arena_", System.StringComparison.Ordinal) ? name.Substring(6, cut - 6) : name.Substring(0, cut);
            return head + name.Substring(cut + "_participating".Length);
        }

        // A floor, so silence reads -120 dB instead of -Infinity.
        public static float Db(float linear) {
            // 1e-6 is exactly -120 dB, so the floor meets the curve. Example: 0.5 gives about
            // -6.02.
            return linear <= 1e-6f ? -120f : (float)(20.0 * Math.Log10(linear));
        }

        public static string Signed(float value) {
            // The three sections cover positive, negative and zero, so zero prints "+0.0".
            // Examples: 3.14 gives "+3.1", and -2 gives "-2.0".
            return value.ToString("+0.0;-0.0;+0.0", Inv);
        }

        public static string Clock(System.DateTime local) {
            // 24-hour clock with milliseconds.
            return local.ToString("HH:mm:ss.fff", Inv);
        }

        public static string ReasonText(NoiseStopReason reason) {
            switch (reason) {
                case NoiseStopReason.Ended: return "ended";
                case NoiseStopReason.Dead: return "dead";
                case NoiseStopReason.Reset: return "reset";
                case NoiseStopReason.Slot: return "slot";
                case NoiseStopReason.Toggle: return "toggle";
                case NoiseStopReason.NotStarted: return "notstarted";
                case NoiseStopReason.NoServices: return "noservices";
                case NoiseStopReason.Disable: return "disable";
                // Any reason not listed reads "stopall".
                default: return "stopall";
            }
        }

        public static string Token(NoiseEv kind) {
            switch (kind) {
                case NoiseEv.SpecStart: return "spec+";
                case NoiseEv.SpecStop: return "spec-";
                case NoiseEv.SpecOnset: return "spec.on";
                case NoiseEv.AmbStart: return "amb+";
                case NoiseEv.AmbRestart: return "amb~";
                case NoiseEv.AmbStop: return "amb-";
                case NoiseEv.Prop: return "prop";
                case NoiseEv.Room: return "room";
                case NoiseEv.RoomReverb: return "roomReverb";
                case NoiseEv.RoomShot: return "roomShot";
                case NoiseEv.Gate: return "gate";
                case NoiseEv.Puddle: return "puddle";
                case NoiseEv.Rain: return "rain";
                case NoiseEv.RainPlay: return "rain.play";
                case NoiseEv.Config: return "audioConfig";
                case NoiseEv.Reset: return "reset";
                case NoiseEv.Life: return "life";
                case NoiseEv.Hitch: return "hitch";
                case NoiseEv.Gc: return "gc";
                case NoiseEv.Mark: return "MARK";
                case NoiseEv.Burst: return "burst";
                case NoiseEv.SelfTest: return "selftest";
                case NoiseEv.Bed: return "bed";
                // Any kind not listed reads "none".
                default: return "none";
            }
        }

        public static string Token(NoiseEvent e) {
            if (e.Kind != NoiseEv.Bed) return Token(e.Kind);
            // Bed events carry their direction in A: 1 reads "bed+", and anything else "bed-".
            return e.A == 1 ? "bed+" : "bed-";
        }
    }

    // One audio block folded into levels.  Reused between blocks; no allocation.
    sealed class NoiseBlock {
        /// <summary>
        /// AddChannel ignores channels at or above this index.
        /// </summary>
        public const int MaxChannels = 8;

        public readonly float[] ChannelPeak = new float[MaxChannels];

        public int Channels;
        public int SamplesPerChannel;
        public int PeakChannel;
        /// <summary>
        /// Clipped counts samples with magnitude of at least 0.999. NonFinite counts NaN and
        /// infinite samples, which are otherwise skipped.
        /// </summary>
        public int Clipped;
        public int NonFinite;

        public float Peak;
        public float D1;
        public float Rms;
        public float Hf;

        /// <summary>
        /// Sums across all channels, so Finish can form one RMS over every finite sample. Diff sums
        /// only see steps between adjacent finite samples of one channel.
        /// </summary>
        public double SumSq;
        public double DiffSumSq;
        public long Count;
        public long DiffCount;

        /// <summary>
        /// Call before the first AddChannel of each block, or the previous block's maxima and sums
        /// carry over.
        /// </summary>
        public void Reset() {
            for (int c = 0; c < MaxChannels; c++) ChannelPeak[c] = 0f;
            Channels = 0;
            SamplesPerChannel = 0;
            PeakChannel = 0;
            Clipped = 0;
            NonFinite = 0;
            Peak = 0f;
            D1 = 0f;
            Rms = 0f;
            Hf = 0f;
            SumSq = 0;
            DiffSumSq = 0;
            Count = 0;
            DiffCount = 0;
        }

        // count = samples per channel, stride = array entries between consecutive samples of the same channel.
        public void AddChannel(int channel, float[] buffer, int offset, int stride, int count) {
            // A bad channel, a null buffer, a non-positive count or a stride below 1 leaves the
            // block unchanged. For interleaved stereo, channel 1 uses offset 1, stride 2 and a
            // count equal to the frame count.
            if (channel < 0 || channel >= MaxChannels) return;
            if (buffer == null || count <= 0 || stride < 1) return;

            float peak = 0f, d1 = 0f, prev = 0f;
            int clipped = 0, nonFinite = 0, index = offset;
            bool havePrev = false;
            double ss = 0, diffSs = 0;
            long n = 0, diffN = 0;

            for (int i = 0; i < count; i++, index += stride) {
                float v = buffer[index];
                if (float.IsNaN(v) || float.IsInfinity(v)) {
                    nonFinite++;
                    havePrev = false;   // never let arithmetic inherit a NaN
                    continue;
                }

                float a = v < 0f ? -v : v;
                if (a > peak) peak = a;
                if (a >= 0.999f) clipped++;

                ss += (double)v * v;
                n++;

                // The first finite sample, and the first after a non-finite one, has no
                // predecessor and so adds no step.
                if (havePrev) {
                    float step = v - prev;
                    float stepA = step < 0f ? -step : step;
                    if (stepA > d1) d1 = stepA;
                    diffSs += (double)step * step;
                    diffN++;
                }
                prev = v;
                havePrev = true;
            }

            ChannelPeak[channel] = peak;
            // Channels becomes the highest channel index added plus one, so adding only channel 2
            // gives 3.
            if (channel + 1 > Channels) Channels = channel + 1;
            if (count > SamplesPerChannel) SamplesPerChannel = count;
            // Ties keep the channel added first.
            if (peak > Peak) {
                Peak = peak;
                PeakChannel = channel;
            }
            if (d1 > D1) D1 = d1;
            Clipped += clipped;
            NonFinite += nonFinite;

            SumSq += ss;
            DiffSumSq += diffSs;
            Count += n;
            DiffCount += diffN;
        }

        // Call once after every channel is added; Hf is a ratio of the two RMS values and says nothing about level.
        public void Finish() {
            Rms = Count > 0 ? (float)Math.Sqrt(SumSq / Count) : 0f;
            // Divides the RMS of the sample steps by Rms × √2. A constant signal gives 0,
            // alternating +a and −a gives 2a over a·√2, about 1.41, and zero-mean uncorrelated
            // samples land near 1.
            Hf = Rms > 1e-9f && DiffCount > 0 ? (float)(Math.Sqrt(DiffSumSq / DiffCount) / (Rms * 1.41421356237)) : 0f;
        }
    }

    /// <summary>
    /// Limits applied by NoiseDetector. Levels are linear sample magnitudes unless the name ends in
    /// Db.
    /// </summary>
    sealed class NoiseThresholds {
        /// <summary>
        /// A peak needs at least PeakMin and must beat the background peak and RMS medians by the
        /// two dB margins.
        /// </summary>
        public float PeakMin = 0.03f;
        public float PeakOverPkDb = 15f;
        public float PeakOverRmsDb = 10f;
        /// <summary>
        /// Minimum Hf for a peak.
        /// </summary>
        public float PeakHf = 0.3f;

        public float LoudPk = 0.25f;    // -12 dB
        /// <summary>
        /// A click's largest step must reach ClickMin, ClickRatio times the background step median
        /// and ClickOfPeak times the block peak, while the peak stays below LoudPk.
        /// </summary>
        public float ClickMin = 0.04f;
        public float ClickRatio = 8f;
        public float ClickOfPeak = 0.5f;

        /// <summary>
        /// Zero blocks count toward a dropout only when the unfloored background RMS median is at
        /// least this high.
        /// </summary>
        public float DropoutBgRms = 0.0003f;   // -70 dB
        public int DropoutBlocks = 2;          // ~43 ms of zeros before anyone calls it a gap

        /// <summary>
        /// Floors under the three background medians, so even an empty or silent history yields a
        /// positive divisor.
        /// </summary>
        public float PkFloor = 0.001f;     // -60 dB
        public float RmsFloor = 0.0001f;   // -80 dB
        public float D1Floor = 0.0001f;    // -80 dB

        public double GapMs = 60.0;
        /// <summary>
        /// Counted from the close of a lane's last event.
        /// </summary>
        public double RefractorySeconds = 0.15;
        public double IgnoreSeconds = 3.0;           // ambience settling
        /// <summary>
        /// Open events are closed after this long, even while still triggering.
        /// </summary>
        public double MaxOpenSeconds = 0.3;

        /// <summary>
        /// Lines per lane per minute. Loud peaks have their own budget.
        /// </summary>
        public int LinesPerKindPerMinute = 12;
        public int LoudLinesPerMinute = 4;

        public int History = 64;                     // 1.36 s of blocks
        /// <summary>
        /// Blocks of history needed before peaks and clicks can fire.
        /// </summary>
        public int MinHistory = 24;
    }

    /// <summary>
    /// Values double as lane indices 0 to 4 in NoiseDetector and in NoiseMinute.Bursts.
    /// </summary>
    enum NoiseKind { Peak, Click, Dropout, Gap, Clip }
    enum NoiseLevel { Mid, Loud }

    /// <summary>
    /// One detected event, reused from event to event. Fill copies a block's levels; the detector
    /// sets Kind, Time, Number, Blocks, DurMs, Level and Note.
    /// </summary>
    sealed class NoiseHit {
        public readonly float[] ChannelPk = new float[NoiseBlock.MaxChannels];

        public NoiseKind Kind;
        public NoiseLevel Level;
        public int Number;
        public int PkChannel;
        public int Channels;
        public int Blocks;
        public double Time;
        public double DurMs;
        public float Pk;
        public float Rms;
        public float BgPk;
        public float BgRms;
        public float D1;
        public float Hf;
        public float OverPkDb;
        public float OverRmsDb;
        public string Note;

        public float PkDb { get { return NoiseText.Db(Pk); } }
        public float RmsDb { get { return NoiseText.Db(Rms); } }
        public float BgPkDb { get { return NoiseText.Db(BgPk); } }
        public float BgRmsDb { get { return NoiseText.Db(BgRms); } }

        public void Clear() {
            // Kind falls back to Peak, so callers set it after clearing.
            Kind = NoiseKind.Peak;
            Level = NoiseLevel.Mid;
            Number = 0;
            PkChannel = 0;
            Channels = 0;
            Blocks = 0;
            Time = 0;
            DurMs = 0;
            Pk = 0f;
            Rms = 0f;
            BgPk = 0f;
            BgRms = 0f;
            D1 = 0f;
            Hf = 0f;
            OverPkDb = 0f;
            OverRmsDb = 0f;
            Note = null;
            for (int c = 0; c < ChannelPk.Length; c++) ChannelPk[c] = 0f;
        }

        /// <summary>
        /// Copies one block's levels and per-channel peaks together with the background they were
        /// judged against. The detector calls it again whenever a louder block extends an open
        /// event.
        /// </summary>
        internal void Fill(NoiseBlock b, float bgPk, float bgRms, float overPk, float overRms) {
            Pk = b.Peak;
            Rms = b.Rms;
            D1 = b.D1;
            Hf = b.Hf;
            BgPk = bgPk;
            BgRms = bgRms;
            OverPkDb = overPk;
            OverRmsDb = overRms;
            PkChannel = b.PeakChannel;
            Channels = b.Channels;
            for (int c = 0; c < ChannelPk.Length; c++) ChannelPk[c] = b.ChannelPeak[c];
        }
    }

    /// <summary>
    /// Statistics for one minute, cleared by Reset. The sample arrays are fixed in size, and
    /// further samples are dropped once they are full.
    /// </summary>
    sealed class NoiseMinute {
        public readonly int[] Bursts = new int[5];
        public readonly int[] Gc = new int[3];

        /// <summary>
        /// Background RMS is sampled every eighth block, so 1024 slots match the 8192 peak slots.
        /// </summary>
        readonly float[] _bgRmsDb = new float[1024];
        readonly float[] _pkDb = new float[8192];
        readonly float[] _overDb = new float[8192];

        public double Start;
        public double Covered;

        public int Blocks, Loud, Suppressed, Refractory, Orphan, EvOrphan, Hitch50;
        public int SpecStart, SpecStop, AmbStart, Restarts, Props, Rooms, Resets;

        public int ProbeCalls;
        public double ProbeMsSum;
        public double ProbeMsMax;

        int _bgN;
        int _pkN;
        int _sampleSkip;

        /// <summary>
        /// Only the fill counts are zeroed. Old sample values past them are ignored, not erased.
        /// </summary>
        public void Reset(double start) {
            Start = start;
            Covered = 0;
            Blocks = 0;
            Loud = 0;
            Suppressed = 0;
            Refractory = 0;
            Orphan = 0;
            EvOrphan = 0;
            Hitch50 = 0;
            SpecStart = 0;
            SpecStop = 0;
            AmbStart = 0;
            Restarts = 0;
            Props = 0;
            Rooms = 0;
            Resets = 0;
            ProbeCalls = 0;
            for (int i = 0; i < Bursts.Length; i++) Bursts[i] = 0;
            for (int i = 0; i < Gc.Length; i++) Gc[i] = 0;
            ProbeMsSum = 0;
            ProbeMsMax = 0;
            _bgN = 0;
            _pkN = 0;
            _sampleSkip = 0;
        }

        // Every block's peak is kept; the background only every eighth block.
        internal void AddBlock(float pkDb, float overPkDb, float bgRmsDb) {
            if (_pkN < _pkDb.Length) {
                _pkDb[_pkN] = pkDb;
                _overDb[_pkN] = overPkDb;
                _pkN++;
            }
            // _sampleSkip values 0, 8, 16 and so on pass the mask, so the first block of each
            // minute is sampled.
            if ((_sampleSkip++ & 7) == 0 && _bgN < _bgRmsDb.Length) {
                _bgRmsDb[_bgN++] = bgRmsDb;
            }
        }

        public void AddProbeCost(double ms) {
            ProbeCalls++;
            ProbeMsSum += ms;
            if (ms > ProbeMsMax) ProbeMsMax = ms;
        }

        public void OnEvent(NoiseEv kind, int a, int b) {
            // Config and Reset both count as resets. Gc adds b to slot a when a is 0, 1 or 2, and
            // other kinds are ignored.
            switch (kind) {
                case NoiseEv.SpecStart: SpecStart++; break;
                case NoiseEv.SpecStop: SpecStop++; break;
                case NoiseEv.AmbStart: AmbStart++; break;
                case NoiseEv.AmbRestart: Restarts++; break;
                case NoiseEv.Prop: Props++; break;
                case NoiseEv.Room: Rooms++; break;
                case NoiseEv.Config: case NoiseEv.Reset: Resets++; break;
                case NoiseEv.Hitch: Hitch50++; break;
                case NoiseEv.Gc:
                    if (a >= 0 && a < Gc.Length) Gc[a] += b;
                    break;
            }
        }

        public float BgMedianDb() {
            // An empty minute reads -120 dB, the same as silence.
            return _bgN == 0 ? -120f : Percentile(_bgRmsDb, _bgN, 0.5);
        }

        public float PkPercentile(double p) {
            return _pkN == 0 ? -120f : Percentile(_pkDb, _pkN, p);
        }

        public float OverPercentile(double p) {
            // With no blocks, the margin reads 0 dB rather than -120.
            return _pkN == 0 ? 0f : Percentile(_overDb, _pkN, p);
        }

        /// <summary>
        /// Nearest-rank percentile: index ceil(p·n) − 1, clamped to the samples. With n = 10, p =
        /// 0.5 picks the 5th smallest and p = 0.95 the largest, so for even n the median is the
        /// lower middle value. Sorting reorders the stored samples in place.
        /// </summary>
        static float Percentile(float[] samples, int n, double p) {
            Array.Sort(samples, 0, n);
            int index = (int)Math.Ceiling(p * n) - 1;
            if (index < 0) index = 0;
            if (index >= n) index = n - 1;
            return samples[index];
        }
    }
}
