/*
 * Turns the probe's measurements into single-line log text and supports the self-test and audio
 * captures. NoiseReport formats bursts, game-side events, per-minute counters and calibration
 * percentiles. For the context field it reads the NoiseEventRing from the newest entry backwards.
 * NoiseSelfTest is driven by repeated calls: Begin, then per tick ShouldPlay, OnBlock and OnHit
 * while a burst awaits, then ResultDue/TakeResult to emit one result line per burst and a final
 * summary. NoisePcmRing keeps recent 16-bit PCM written by one side and copied out by another
 * through a volatile frame counter. TryCopy fills a short array in the interleaved layout
 * NoiseWav.Write serializes, and NoiseCapturePolicy decides whether such a capture may start.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ArenaMapPort.Client {
    /// <summary>
    /// Text formatting for the probe's log lines. Formatting always uses the invariant culture.
    /// </summary>
    internal static class NoiseReport {
        private static string F(float v, string format) {
            return v.ToString(format, NoiseText.Inv);
        }

        /// <summary>
        /// The double overload lets ring seconds, coverage ratios and other double values be
        /// formatted without first narrowing them to float.
        /// </summary>
        private static string F(double v, string format) {
            return v.ToString(format, NoiseText.Inv);
        }

        /// <summary>
        /// The default branch covers Clip and also any value outside the four named kinds, so an
        /// unexpected kind prints as "clip".
        /// </summary>
        internal static string KindText(NoiseKind kind) {
            switch (kind) {
                case NoiseKind.Peak: return "peak";
                case NoiseKind.Click: return "click";
                case NoiseKind.Dropout: return "dropout";
                case NoiseKind.Gap: return "gap";
                default: return "clip";
            }
        }

        internal static string Armed(NoiseProbeMode mode, string map, string speakers, string driver,
            int readChannels, int mixChannels, int rate, int dspLength,
            int realVoices, int virtualVoices, string calls, string mix, string roomShot, string roomReverb, double ringSeconds) {
            // The mix count is shown only when it differs from the read count: read 2 and mix 6
            // gives "ch=2/6", while read 2 and mix 2 gives "ch=2".
            string chText = readChannels.ToString(NoiseText.Inv) +
                (readChannels != mixChannels ? "/" + mixChannels.ToString(NoiseText.Inv) : "");
            return "armed mode=" + mode + " map=" + map + " speakers=" + speakers + " driver=" + driver +
                " ch=" + chText + " rate=" + rate.ToString(NoiseText.Inv) + " dsp=" + dspLength.ToString(NoiseText.Inv) +
                " voices=" + realVoices.ToString(NoiseText.Inv) + "/" + virtualVoices.ToString(NoiseText.Inv) +
                " calls=" + calls + " mix=" + mix + " roomShot=" + roomShot + " roomReverb=" + roomReverb +
                " tap=" + (mode == NoiseProbeMode.Capture ? "readback+filter" : "readback") +
                " ring=" + (mode == NoiseProbeMode.Capture ? F(ringSeconds, "0") + "s" : "none");
        }

        internal static string BurstLine(NoiseHit h, string wall, string where, string context) {
            StringBuilder b = new StringBuilder(256);
            b.Append("BURST #").Append(h.Number.ToString(NoiseText.Inv)).Append(' ').Append(wall)
                .Append(" kind=").Append(KindText(h.Kind))
                .Append(" lvl=").Append(h.Level == NoiseLevel.Loud ? "LOUD" : "MID");
            // Gap bursts report only their lag and note, because the level fields below describe
            // signal content.
            if (h.Kind == NoiseKind.Gap) {
                b.Append(" lag=").Append(F(h.DurMs, "0")).Append("ms");
                if (!string.IsNullOrEmpty(h.Note)) {
                    b.Append(' ').Append(h.Note);
                }
            }
            else {
                // The peak channel is printed 1-based, so PkChannel 0 appears as "@ch1".
                b.Append(" pk=").Append(F(h.PkDb, "0.0")).Append("@ch").Append((h.PkChannel + 1).ToString(NoiseText.Inv))
                    .Append(" rms=").Append(F(h.RmsDb, "0.0"))
                    .Append(" bg=").Append(F(h.BgRmsDb, "0.0"))
                    .Append(" over=").Append(NoiseText.Signed(h.OverRmsDb))
                    .Append(" overPk=").Append(NoiseText.Signed(h.OverPkDb))
                    .Append(" d1=").Append(F(h.D1, "0.000"))
                    .Append(" hf=").Append(F(h.Hf, "0.00"))
                    .Append(" dur=").Append(F(h.DurMs, "0")).Append("ms")
                    .Append(" ch=[");
                // ChannelPk must hold at least Channels entries. Each is converted through
                // NoiseText.Db and rounded to a whole number, so a stereo hit prints like
                // "ch=[-12,-15]".
                for (int c = 0; c < h.Channels; c++) {
                    if (c > 0) {
                        b.Append(',');
                    }
                    b.Append(F(NoiseText.Db(h.ChannelPk[c]), "0"));
                }
                b.Append(']');
                if (!string.IsNullOrEmpty(h.Note)) {
                    b.Append(' ').Append(h.Note);
                }
            }
            if (!string.IsNullOrEmpty(where)) {
                b.Append(' ').Append(where);
            }
            if (!string.IsNullOrEmpty(context)) {
                // The " | " separator keeps the Context text apart from the location text, which
                // is joined with a plain space.
                b.Append(" | ").Append(context);
            }

            return b.ToString();
        }

        /// <summary>
        /// What was happening at the game side around time <paramref name="t"/>: events within
        /// 1.5 s before it, each with its age.
        /// </summary>
        internal static string Context(NoiseEventRing ring, NoiseLabels labels, double t) {
            // Three lists are built: ambient starts and restarts, props, and cause events. Each
            // has its own age limit and size cap.
            StringBuilder amb = new StringBuilder();
            StringBuilder prop = new StringBuilder();
            StringBuilder ev = new StringBuilder();
            int evN = 0;

            // The walk runs newest to oldest and stops at the first event more than 1.5 s before
            // t. This depends on the ring holding events in time order, so a lower index never
            // holds a later event.
            for (int i = ring.Count - 1; i >= 0; i--) {
                NoiseEvent e = ring[i];
                if (e.Time < t - 1.5) {
                    break;
                }

                // Events up to 50 ms after t are still listed; their age is negative, which is why
                // the age printed below is clamped to zero with Math.Max.
                if (e.Time > t + 0.05) {
                    continue;
                }

                double age = t - e.Time;
                // Ambient entries use the full 1.5 s window, while props and causes only use the
                // last 1.0 s. The 200-character limit is checked before appending, so a list can
                // overrun it by one entry.
                if ((e.Kind == NoiseEv.AmbStart || e.Kind == NoiseEv.AmbRestart) && amb.Length < 200) {
                    if (amb.Length > 0) {
                        amb.Append(',');
                    }
                    amb.Append(labels.Get(e.L1)).Append('@').Append(F(e.V1, "0.0")).Append("m age")
                        .Append(F(Math.Max(0, age) * 1000.0, "0")).Append("ms");
                }

                if (e.Kind == NoiseEv.Prop && age <= 1.0 && prop.Length < 200) {
                    if (prop.Length > 0) {
                        prop.Append(',');
                    }
                    prop.Append(labels.Get(e.L2)).Append('@').Append(F(e.V1, "0.0")).Append("m age")
                        .Append(F(Math.Max(0, age) * 1000.0, "0")).Append("ms");
                }

                // At most eight cause events are listed, and self-test events are excluded even
                // when NoiseText.IsCause accepts them.
                if (age <= 1.0 && evN < 8 && NoiseText.IsCause(e.Kind) && e.Kind != NoiseEv.SelfTest) {
                    if (evN > 0) {
                        ev.Append(',');
                    }
                    // Times are relative to t, so an event 0.25 s earlier prints "-0.25s". The
                    // third format section prints a zero result as "+0.00".
                    ev.Append(NoiseText.Token(e)).Append('@').Append(F((float)(e.Time - t), "+0.00;-0.00;+0.00")).Append('s');
                    evN++;
                }
            }

            return "amb=[" + amb + "] prop=[" + prop + "] ev=[" + ev + "]";
        }

        /// <summary>One event, timed relative to <paramref name="now"/>, plus what it says.</summary>
        internal static string EventLine(NoiseEvent e, NoiseLabels labels, double now) {
            // The offset keeps millisecond precision, unlike Context, which prints hundredths.
            return "  " + F((float)(e.Time - now), "+0.000;-0.000;+0.000") + "s " + EventText(e, labels);
        }

        /// <summary>
        /// Both labels are looked up for every kind, whether or not the chosen format uses them. A,
        /// B, V1 and V2 mean different things per kind, as the cases below show.
        /// </summary>
        internal static string EventText(NoiseEvent e, NoiseLabels labels) {
            string who = labels.Get(e.L1);
            string clip = labels.Get(e.L2);
            string token = NoiseText.Token(e);
            switch (e.Kind) {
                case NoiseEv.SpecStart:
                    return token + " " + who + "#" + e.A.ToString(NoiseText.Inv) + " " + F(e.V1, "0.0") + "m occ" + F(e.V2, "0.00") + " voices=" + e.B.ToString(NoiseText.Inv);
                case NoiseEv.SpecStop:
                    // For a stop, B carries a NoiseStopReason code, V1 the milliseconds played and
                    // V2 the seconds left.
                    return token + " " + who + "#" + e.A.ToString(NoiseText.Inv) + " reason=" + NoiseText.ReasonText((NoiseStopReason)e.B) +
                        " played=" + F(e.V1, "0") + "ms left=" + F(e.V2, "0.00") + "s";
                case NoiseEv.SpecOnset:
                    return token + " " + who + "#" + e.A.ToString(NoiseText.Inv) + " f" + e.B.ToString(NoiseText.Inv) + " vol=" + F(e.V1, "0.000") + " occ=" + F(e.V2, "0.00");
                case NoiseEv.AmbStart:
                    // A holds the pitch times 1000, so A = 1250 prints "pitch=1.25".
                    return token + " " + who + " clip=" + clip + " " + F(e.V1, "0.0") + "m vol=" + F(e.V2, "0.00") + " pitch=" + F(e.A / 1000f, "0.00");
                case NoiseEv.AmbRestart:
                    return token + " " + who + " clip=" + clip + " " + F(e.V1, "0.0") + "m vol=" + F(e.V2, "0.00");
                case NoiseEv.AmbStop:
                    return token + " " + who;
                case NoiseEv.Prop:
                    return token + " " + who + " " + clip + " " + F(e.V1, "0.0") + "m " +
                        (e.A == 1 ? "played" : e.A == 2 ? "muted" : "skipped");
                case NoiseEv.Room:
                    return token + " " + e.A.ToString(NoiseText.Inv) + "/" + who;
                case NoiseEv.RoomReverb:
                    return token + " cat=" + e.A.ToString(NoiseText.Inv) + " changed=" + e.B.ToString(NoiseText.Inv);
                case NoiseEv.RoomShot:
                    return token + " room=" + e.A.ToString(NoiseText.Inv) + " class=" + who + " changed=" + e.B.ToString(NoiseText.Inv);
                case NoiseEv.Gate:
                    return token + " " + who + " " + F(e.V1, "0.0") + "m vol=" + F(e.V2, "0.00");
                case NoiseEv.Puddle:
                    return token + " " + who + " " + F(e.V1, "0.0") + "m";
                case NoiseEv.Bed:
                    return token + " " + who + " " + F(e.V1, "0.0") + "m vol=" + F(e.V2, "0.000");
                case NoiseEv.Rain:
                case NoiseEv.RainPlay:
                case NoiseEv.Reset:
                case NoiseEv.Life:
                case NoiseEv.SelfTest:
                    return token + " " + who;
                case NoiseEv.Config:
                    return token + " deviceChanged=" + e.A.ToString(NoiseText.Inv);
                case NoiseEv.Hitch:
                    return token + " " + F(e.V1, "0") + "ms";
                case NoiseEv.Gc:
                    return token + " gen" + e.A.ToString(NoiseText.Inv) + " +" + e.B.ToString(NoiseText.Inv);
                case NoiseEv.Mark:
                    return token + " #" + e.A.ToString(NoiseText.Inv);
                case NoiseEv.Burst:
                    return token + " #" + e.A.ToString(NoiseText.Inv) + " " + who + " over=" + F(e.V1, "+0.0;-0.0;+0.0") + "dB";
                default:
                    return token;
            }
        }

        internal static string MinuteLine(NoiseMinute m, string map, double now) {
            // The 1 ms floor keeps the coverage division finite when now equals the minute start.
            // Covered 54 s over 60 s elapsed gives "cover=90%", and the result is capped at 100.
            double elapsedSeconds = Math.Max(0.001, now - m.Start);
            double bgMedian = m.BgMedianDb();
            return "minute map=" + map + " blocks=" + m.Blocks.ToString(NoiseText.Inv) +
                " cover=" + F(Math.Min(100.0, m.Covered / elapsedSeconds * 100.0), "0") + "%" +
                " bursts peak=" + m.Bursts[(int)NoiseKind.Peak].ToString(NoiseText.Inv) +
                " click=" + m.Bursts[(int)NoiseKind.Click].ToString(NoiseText.Inv) +
                " dropout=" + m.Bursts[(int)NoiseKind.Dropout].ToString(NoiseText.Inv) +
                " gap=" + m.Bursts[(int)NoiseKind.Gap].ToString(NoiseText.Inv) +
                " clip=" + m.Bursts[(int)NoiseKind.Clip].ToString(NoiseText.Inv) +
                " loud=" + m.Loud.ToString(NoiseText.Inv) +
                " suppressed=" + m.Suppressed.ToString(NoiseText.Inv) +
                " refractory=" + m.Refractory.ToString(NoiseText.Inv) +
                " orphan=" + m.Orphan.ToString(NoiseText.Inv) +
                " evOrphan=" + m.EvOrphan.ToString(NoiseText.Inv) +
                " bgMedian=" + F(bgMedian, "0.0") +
                " hitch50=" + m.Hitch50.ToString(NoiseText.Inv) +
                " gc=" + m.Gc[0].ToString(NoiseText.Inv) + "/" + m.Gc[1].ToString(NoiseText.Inv) + "/" + m.Gc[2].ToString(NoiseText.Inv) +
                " spec=+" + m.SpecStart.ToString(NoiseText.Inv) + "/-" + m.SpecStop.ToString(NoiseText.Inv) +
                " amb=+" + m.AmbStart.ToString(NoiseText.Inv) + " restarts=" + m.Restarts.ToString(NoiseText.Inv) +
                " props=" + m.Props.ToString(NoiseText.Inv) + " rooms=" + m.Rooms.ToString(NoiseText.Inv) +
                " resets=" + m.Resets.ToString(NoiseText.Inv) +
                " probeMs=" + F(m.ProbeCalls > 0 ? m.ProbeMsSum / m.ProbeCalls : 0.0, "0.000") + "/" + F(m.ProbeMsMax, "0.000");
        }

        internal static string CalibrationLine(NoiseMinute m, int minuteIndex) {
            // Peak percentiles are printed unsigned, while over-background percentiles always
            // carry a sign, with zero shown as "+0.0".
            return "calib minute=" + minuteIndex.ToString(NoiseText.Inv) +
                " pk50=" + F(m.PkPercentile(0.50), "0.0") +
                " pk99=" + F(m.PkPercentile(0.99), "0.0") +
                " pk999=" + F(m.PkPercentile(0.999), "0.0") +
                " over50=" + F(m.OverPercentile(0.50), "+0.0;-0.0;+0.0") +
                " over99=" + F(m.OverPercentile(0.99), "+0.0;-0.0;+0.0") +
                " over999=" + F(m.OverPercentile(0.999), "+0.0;-0.0;+0.0");
        }

        internal static string MarkHeader(int number, string wall, long frame, string where) {
            // The location part is left out entirely when it is empty, and the fixed suffix is
            // always appended.
            return "MARK #" + number.ToString(NoiseText.Inv) + " " + wall + " frame=" + frame.ToString(NoiseText.Inv) + (string.IsNullOrEmpty(where) ? "" : " " + where) +
                " (the reaction lag is 0.3-1.5 s)";
        }
    }

    /// <summary>
    /// The scheduler of the internal self-test: a series of bursts at fixed levels, each checked
    /// for a detected peak or click within a short window after it was played.
    /// </summary>
    internal sealed class NoiseSelfTest {
        /// <summary>
        /// Spacing is measured from one burst's play time to the next. Window is how long after
        /// play a block or hit still counts, and Lead is the delay from Begin to the first burst.
        /// </summary>
        public const double Spacing = 1.2;
        public const double Window = 0.5;
        public const double Lead = 1.0;

        /// <summary>
        /// Levels are played in array order; a null argument uses DefaultLevelsDb.
        /// </summary>
        private readonly float[] _levels;
        private int _index;
        private double _nextAt;
        /// <summary>
        /// The fields from _playedAt through _latencyMs describe the burst in flight and are reset
        /// by ShouldPlay.
        /// </summary>
        private double _playedAt;
        private bool _awaiting;
        private bool _hit;
        private float _maxPk;
        private float _bgPk;
        private float _over;
        private double _latencyMs;
        private int _passed;
        private float _weakest = float.NaN;    // the quietest burst decided PASS so far

        public NoiseSelfTest(float[] levelsDb) {
            _levels = levelsDb ?? DefaultLevelsDb;
        }

        /// <summary>
        /// Running is set by Begin and cleared only when TakeResult returns the final summary.
        /// </summary>
        public bool Running { get; private set; }
        public int Total => _levels.Length;
        public int Passed => _passed;
        public bool Awaiting => _awaiting;

        public void Begin(double now) {
            Running = true;
            _index = 0;
            _awaiting = false;
            _passed = 0;
            _weakest = float.NaN;
            _nextAt = now + Lead;
        }

        /// <summary>True exactly once per burst: the caller plays the burst and nothing else.</summary>
        public bool ShouldPlay(double now, out float levelDb) {
            // A new burst is refused while the previous one still awaits its result, so bursts
            // never overlap. _awaiting stays true until TakeResult decides the burst.
            levelDb = 0f;
            if (!Running || _awaiting || _index >= _levels.Length || now < _nextAt) {
                return false;
            }

            levelDb = _levels[_index];
            _awaiting = true;
            _playedAt = now;
            _hit = false;
            _maxPk = 0f;
            _bgPk = 0f;
            _over = 0f;
            _latencyMs = 0;
            return true;
        }

        public bool InWindow(double t) {
            // Hits stamped up to 20 ms before the play time still count. For a burst played at
            // 10.00 the accepted range is 9.98 to 10.50.
            return _awaiting && t >= _playedAt - 0.02 && t <= _playedAt + Window;
        }

        public void OnBlock(double now, float pk, float bgPk) {
            // Unlike InWindow there is no early slack here. The maxima gathered are reported only
            // in a MISS line.
            if (!_awaiting || now < _playedAt || now > _playedAt + Window) {
                return;
            }

            if (pk > _maxPk) {
                _maxPk = pk;
            }

            if (bgPk > _bgPk) {
                _bgPk = bgPk;
            }
        }

        public void OnHit(NoiseHit h) {
            // Only the first Peak or Click inside the window is kept; later hits for the same
            // burst are ignored.
            if (!_awaiting || _hit || h is null || (h.Kind != NoiseKind.Peak && h.Kind != NoiseKind.Click) || !InWindow(h.Time)) {
                return;
            }

            _hit = true;
            // The latency is clamped at zero because InWindow admits hits slightly before the play
            // time. A hit at 10.12 for a burst played at 10.00 gives 120 ms.
            _latencyMs = Math.Max(0.0, (h.Time - _playedAt) * 1000.0);
            _over = h.OverRmsDb;
        }

        /// <summary>Result lines are paired 1:1 with play lines, in the same order.</summary>
        public bool ResultDue(double now) {
            // && binds tighter than ||, so this is true when the current burst's window has
            // passed, or when no burst is pending and all levels have been played (the summary).
            return Running && (_awaiting && now >= _playedAt + Window || !_awaiting && _index >= _levels.Length);
        }

        public string TakeResult(double now, float tapPeakDb) {
            if (!Running) {
                return null;
            }

            if (_awaiting && now >= _playedAt + Window) {
                float level = _levels[_index];
                // Passing NaN for tapPeakDb omits the tap field.
                string tap = float.IsNaN(tapPeakDb) ? "" : " tap=" + tapPeakDb.ToString("0.0", NoiseText.Inv) + "dBFS";
                string line;
                if (_hit) {
                    _passed++;
                    // The weakest pass is tracked by level, not by order, so the result is the
                    // same whatever order the levels are given in.
                    if (float.IsNaN(_weakest) || level < _weakest) {
                        _weakest = level;
                    }

                    line = "selftest " + level.ToString("0", NoiseText.Inv) + "dBFS PASS latency " +
                        _latencyMs.ToString("0", NoiseText.Inv) + " ms over " + NoiseText.Signed(_over) + " dB" + tap;
                }
                else {
                    line = "selftest " + level.ToString("0", NoiseText.Inv) + "dBFS MISS block peak " +
                        NoiseText.Db(_maxPk).ToString("0.0", NoiseText.Inv) + " dBFS, background peak " +
                        NoiseText.Db(_bgPk).ToString("0.0", NoiseText.Inv) + " dBFS" + tap;
                }

                _awaiting = false;
                _index++;
                // The next burst is timed from the play time, not from now, so a late TakeResult
                // shortens the pause. A burst played at 10.0 and decided at 10.5 allows the next
                // at 11.2.
                _nextAt = _playedAt + Spacing;
                // Returning here means the summary for the last burst comes from a later call. The
                // caller must keep polling ResultDue after the last result line.
                return line;
            }

            // After the summary Running is false, so further calls return null.
            if (!_awaiting && _index >= _levels.Length) {
                Running = false;
                return "selftest done " + _passed.ToString(NoiseText.Inv) + "/" + _levels.Length.ToString(NoiseText.Inv) +
                    " detected" + (float.IsNaN(_weakest) ? "" : "; weakest detected " + _weakest.ToString("0", NoiseText.Inv) + "dBFS");
            }

            return null;
        }

        /// <summary>
        /// 10 ms Hann-windowed white-noise burst from a seeded generator, scaled so its peak sits
        /// at <paramref name="peakDb"/>.
        /// </summary>
        public static float[] MakeBurst(int sampleRate, float peakDb, int seed) {
            // Ten milliseconds is sampleRate / 100, so 48000 Hz gives 480 samples, with a floor of
            // 16 samples for very low rates.
            int n = Math.Max(16, sampleRate / 100);
            float[] samples = new float[n];
            // The seed fully determines the state, so the same seed, rate and level always give
            // the same burst.
            uint s = (uint)(seed * unchecked((int)0x9E3779B1) + 12345);
            float max = 0f;
            for (int i = 0; i < n; i++) {
                // This is a linear congruential step that relies on uint arithmetic wrapping
                // around at 2^32.
                s = s * 1664525u + 1013904223u;
                // The top 24 bits of the state, divided by 2^23 and shifted down by one, give a
                // value in [-1, 1).
                float w = (float)((s >> 8) / 8388608.0 - 1.0);
                // Sampling the Hann curve at i + 0.5 keeps the first and last samples small but
                // nonzero.
                float hann = 0.5f - 0.5f * (float)Math.Cos(2.0 * Math.PI * (i + 0.5) / n);
                samples[i] = w * hann;
                float a = Math.Abs(samples[i]);
                if (a > max) {
                    max = a;
                }
            }

            // Scaling makes the largest magnitude equal 10^(peakDb/20): -18 dB gives about 0.126.
            // A silent draw leaves the divisor at 1 to avoid dividing by zero.
            float k = (float)Math.Pow(10.0, peakDb / 20.0) / (max > 0f ? max : 1f);
            for (int i = 0; i < n; i++) {
                samples[i] *= k;
            }

            return samples;
        }

        public static readonly float[] DefaultLevelsDb = { -18f, -24f, -30f, -36f };
    }

    /// <summary>
    /// A ring of the last seconds of interleaved 16-bit PCM.
    /// </summary>
    internal sealed class NoisePcmRing {
        public readonly int Channels;
        public readonly int SampleRate;
        public readonly int CapacityFrames;

        private readonly short[] _data;
        private long _written;       // total frames written; the ring holds the last capacity of them

        public NoisePcmRing(int channels, int sampleRate, double seconds) {
            // Channel counts outside 1 to 8 are rejected before any buffer is allocated.
            if (channels < 1 || channels > 8) {
                throw new ArgumentOutOfRangeException(nameof(channels));
            }

            Channels = channels;
            SampleRate = sampleRate;
            // Capacity is at least 1024 frames; 48000 Hz over 30 s holds 1,440,000 frames.
            CapacityFrames = Math.Max(1024, (int)(sampleRate * seconds));
            _data = new short[CapacityFrames * channels];
        }

        /// <summary>
        /// The volatile read pairs with the volatile write at the end of Write, so a reader that
        /// sees a frame count also sees the samples written before it.
        /// </summary>
        public long WrittenFrames => Volatile.Read(ref _written);

        public long ByteSize => _data.Length * 2L;

        /// <summary>
        /// Append <paramref name="sampleCount"/> interleaved float samples (a multiple of
        /// <see cref="Channels"/>), quantized to 16 bit.
        /// </summary>
        public void Write(float[] interleaved, int sampleCount) {
            // Trailing samples that do not make a whole frame are dropped. Only one thread may
            // call Write at a time, since _written is read plainly here and published once at the
            // end.
            int frames = sampleCount / Channels;
            if (frames <= 0) {
                return;
            }

            long at = _written;
            int pos = unchecked((int)(at % CapacityFrames)) * Channels;
            int src = 0;
            for (int f = 0; f < frames; f++) {
                for (int c = 0; c < Channels; c++) {
                    float v = interleaved[src++];
                    // NaN becomes 0, values at or beyond ±1 saturate, and the rest round half away
                    // from zero. For example, 0.5 becomes 16383.5 + 0.5 and truncates to 16384.
                    int q = float.IsNaN(v) ? 0
                        : v >= 1f ? 32767
                        : v <= -1f ? -32768
                        : (int)(v * 32767f + (v >= 0f ? 0.5f : -0.5f));
                    _data[pos++] = (short)q;
                }

                // Wraparound is checked only at frame ends; this works because the buffer length
                // is an exact multiple of Channels.
                if (pos >= _data.Length) {
                    pos = 0;
                }
            }

            Volatile.Write(ref _written, at + frames);
        }

        /// <summary>
        /// Copy up to <paramref name="frames"/> frames of the ring, ending at
        /// <paramref name="endFrame"/>. Fails when part of that range is no longer held.
        /// </summary>
        public bool TryCopy(long endFrame, int frames, short[] destination, out long startFrame, out int copied) {
            long written = WrittenFrames;
            // The end is clamped to what has been written, and the start to zero. With 1000 frames
            // written, endFrame 2000 and frames 300, frames 700 to 1000 are copied.
            long end = Math.Min(endFrame, written);
            long start = Math.Max(0, end - frames);
            copied = unchecked((int)(end - start));
            startFrame = start;
            if (copied <= 0) {
                copied = 0;
                return false;
            }

            // On every failure path startFrame is still set, but copied is reset to zero.
            if (written - start > CapacityFrames) {      // already recycled before the copy began
                copied = 0;
                return false;
            }

            // The size check comes after the range checks, so a too-small destination does not
            // throw when the range has already failed.
            if ((long)copied * Channels > destination.Length) {
                throw new ArgumentException("destination is too small", nameof(destination));
            }

            int at = unchecked((int)(start % CapacityFrames)) * Channels;
            int count = copied * Channels;
            int dst = 0;
            // A copy needs at most two runs: up to the end of the buffer, then from index 0.
            while (count > 0) {
                int run = Math.Min(count, _data.Length - at);
                Array.Copy(_data, at, destination, dst, run);
                dst += run;
                count -= run;
                at = 0;
            }

            // The writer may have overwritten part of the copied range meanwhile.
            if (WrittenFrames - start > CapacityFrames) {
                // The second check uses a fresh counter, because the writer may have advanced
                // during the copy.
                copied = 0;
                return false;
            }

            return true;
        }

        /// <summary>Peak of 16-bit magnitudes of everything written at or after <paramref name="startFrame"/> (still-retained part only).</summary>
        public float PeakSince(long startFrame) {
            long written = WrittenFrames;
            // The scan starts at the later of startFrame and written - CapacityFrames + 1, and
            // returns 0 when nothing in that range is left.
            long lo = Math.Max(Math.Max(0, startFrame), written - CapacityFrames + 1);
            if (lo >= written) {
                return 0f;
            }

            int pos = unchecked((int)(lo % CapacityFrames)) * Channels;
            long count = (written - lo) * Channels;
            int max = 0;
            for (long i = 0; i < count; i++) {
                int v = _data[pos++];
                if (v < 0) {
                    v = -v;
                }

                if (v > max) {
                    max = v;
                }

                if (pos >= _data.Length) {
                    pos = 0;
                }
            }

            // Dividing by 32768 maps -32768 to 1.0 and 16384 to 0.5.
            return max / 32768f;
        }
    }

    /// <summary>
    /// Minimal RIFF/PCM serializer with the canonical 44-byte header: RIFF size = 36 + data,
    /// fmt size 16, PCM, channels, rate, byte rate, block align, 16 bits, data size.
    /// </summary>
    internal static class NoiseWav {
        public const int HeaderBytes = 44;

        public static byte[] Header(int channels, int sampleRate, int frames) {
            // The checked multiplication throws OverflowException when the data size does not fit
            // in an int.
            int dataBytes = checked(frames * channels * 2);
            byte[] header = new byte[HeaderBytes];
            Put(header, 0, "RIFF");
            PutInt(header, 4, 36 + dataBytes);
            Put(header, 8, "WAVE");
            Put(header, 12, "fmt ");
            PutInt(header, 16, 16);
            PutShort(header, 20, 1);
            PutShort(header, 22, channels);
            PutInt(header, 24, sampleRate);
            // The byte rate and block align follow from 16-bit samples: 48000 Hz stereo gives
            // 192000 bytes per second and 4 bytes per frame.
            PutInt(header, 28, sampleRate * channels * 2);
            PutShort(header, 32, channels * 2);
            PutShort(header, 34, 16);
            Put(header, 36, "data");
            PutInt(header, 40, dataBytes);
            return header;
        }

        /// <summary>Stream a WAV of <paramref name="frames"/> frames (reading from index 0 of an array with at least that many frames * channels).</summary>
        public static void Write(Stream output, short[] samples, int frames, int channels, int sampleRate) {
            byte[] header = Header(channels, sampleRate, frames);
            output.Write(header, 0, header.Length);
            // The 64 KiB buffer holds 32768 samples per chunk.
            byte[] raw = new byte[64 * 1024];
            long total = (long)frames * channels;
            long at = 0;
            while (total > 0) {
                int chunk = (int)Math.Min(total, raw.Length / 2);
                // BlockCopy copies bytes in machine order; WAV is little-endian, so on big-endian
                // hosts each sample's two bytes are swapped.
                Buffer.BlockCopy(samples, unchecked((int)at) * 2, raw, 0, chunk * 2);
                if (!BitConverter.IsLittleEndian) {
                    for (int i = 0; i < chunk * 2; i += 2) {
                        byte t = raw[i];
                        raw[i] = raw[i + 1];
                        raw[i + 1] = t;
                    }
                }

                output.Write(raw, 0, chunk * 2);
                at += chunk;
                total -= chunk;
            }
        }

        public static byte[] Build(short[] samples, int frames, int channels, int sampleRate) {
            // Only Header uses checked arithmetic; the capacity estimate here is computed
            // unchecked.
            using (MemoryStream ms = new MemoryStream(HeaderBytes + (frames * channels * 2))) {
                Write(ms, samples, frames, channels, sampleRate);
                return ms.ToArray();
            }
        }

        public static bool TryReadHeader(byte[] file, out int channels, out int sampleRate, out int frames) {
            channels = 0;
            sampleRate = 0;
            frames = 0;
            if (file is null || file.Length < HeaderBytes) {
                return false;
            }

            // Magic bytes are checked only at the fixed canonical offsets, so a file with extra
            // chunks before "data" is rejected.
            if (file[0] != 'R' || file[1] != 'I' || file[2] != 'F' || file[3] != 'F' ||
                file[8] != 'W' || file[9] != 'A' || file[10] != 'V' || file[11] != 'E' ||
                file[36] != 'd' || file[37] != 'a' || file[38] != 't' || file[39] != 'a') {
                return false;
            }

            channels = BitConverter.ToUInt16(file, 22);
            sampleRate = BitConverter.ToInt32(file, 24);
            int dataBytes = BitConverter.ToInt32(file, 40);
            // The data size must fit inside the file and be a whole number of frames. With two
            // channels, 1000 bytes gives 250 frames, while 1002 is rejected.
            if (channels < 1 || dataBytes < 0 || dataBytes > file.Length - HeaderBytes || dataBytes % (channels * 2) != 0) {
                return false;
            }

            frames = dataBytes / (channels * 2);
            return true;
        }

        private static void Put(byte[] b, int at, string text) {
            for (int i = 0; i < text.Length; i++) {
                // Each character is cast straight to a byte, which suits the ASCII chunk tags used
                // here.
                b[at + i] = (byte)text[i];
            }
        }

        private static void PutInt(byte[] b, int at, int v) {
            // The bytes are written explicitly in little-endian order, so the header is the same
            // on every host.
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)(v >> 16);
            b[at + 3] = (byte)(v >> 24);
        }

        private static void PutShort(byte[] b, int at, int v) {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
        }
    }

    /// <summary>
    /// Capture admission control: free disk space, spacing between captures, and per-raid caps
    /// for all and for automatic captures.
    /// </summary>
    internal sealed class NoiseCapturePolicy {
        public const int MaxPerRaid = 6;
        public const int MaxAutoPerRaid = 3;
        public const double MinSpacingSeconds = 5.0;
        public const long TotalCapBytes = 64L * 1024 * 1024;
        public const long MinFreeBytes = 500L * 1024 * 1024;

        private int _raid;
        private int _auto;
        /// <summary>
        /// Negative infinity makes the first spacing check see an infinite gap, so it passes.
        /// </summary>
        private double _lastStart = double.NegativeInfinity;

        public int StartedThisRaid => _raid;
        public int AutomaticThisRaid => _auto;

        public void BeginRaid() {
            _raid = 0;
            _auto = 0;
            _lastStart = double.NegativeInfinity;
        }

        /// <summary>
        /// Whether a capture may start now. <paramref name="pending"/> is true while a previous
        /// capture is still in progress; a manual request shortly after its start extends it.
        /// </summary>
        public NoiseCaptureDecision Request(double now, bool automatic, bool pending, long freeBytes, out string reason) {
            reason = null;
            // A negative freeBytes skips the disk check entirely. The checks run in order: disk,
            // pending, spacing, raid cap, automatic cap.
            if (freeBytes >= 0 && freeBytes < MinFreeBytes) {
                reason = "disk";
                return NoiseCaptureDecision.Refuse;
            }

            if (pending) {
                // Only a manual request within 5 s of the last start extends a pending capture;
                // any other request while pending is refused as "busy".
                if (!automatic && now - _lastStart < MinSpacingSeconds) {
                    return NoiseCaptureDecision.Extend;
                }

                reason = "busy";
                return NoiseCaptureDecision.Refuse;
            }

            if (now - _lastStart < MinSpacingSeconds) {
                reason = "spacing";
                return NoiseCaptureDecision.Refuse;
            }

            if (_raid >= MaxPerRaid) {
                reason = "raidcap";
                return NoiseCaptureDecision.Refuse;
            }

            if (automatic && _auto >= MaxAutoPerRaid) {
                reason = "autocap";
                return NoiseCaptureDecision.Refuse;
            }

            return NoiseCaptureDecision.Start;
        }

        /// <summary>
        /// Request changes no state, so Started must follow a Start decision for the spacing and
        /// caps to take effect.
        /// </summary>
        public void Started(double now, bool automatic) {
            _raid++;
            if (automatic) {
                _auto++;
            }

            _lastStart = now;
        }

        /// <summary>
        /// Number of oldest files to delete so that the remaining sizes in
        /// <paramref name="sizesOldestFirst"/> plus the incoming bytes stay within <paramref name="capBytes"/>.
        /// </summary>
        public static int PlanDeletions(long[] sizesOldestFirst, long incomingBytes, long capBytes = TotalCapBytes) {
            // Everything is summed with the incoming bytes, then the oldest files are dropped
            // until the total fits. For sizes [30, 20, 10] MB, 20 MB incoming and a 64 MB cap, the
            // total of 80 falls to 50 after one deletion, so 1 is returned. If the incoming bytes
            // alone exceed the cap, every file is deleted.
            long total = incomingBytes;
            foreach (long s in sizesOldestFirst) {
                total += s;
            }

            int n = 0;
            while (total > capBytes && n < sizesOldestFirst.Length) {
                total -= sizesOldestFirst[n++];
            }

            return n;
        }
    }
}
