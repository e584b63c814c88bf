/*
 * Detects noise events in a stream of audio blocks. It compares each block's peak, RMS and largest
 * sample step with the medians of the preceding blocks, then merges consecutive triggering blocks
 * of one kind into a single hit. Process takes one finished NoiseBlock per call and judges it
 * against the history before pushing it, so a block never counts toward its own background. Each
 * kind has its own lane, with one open event, a refractory time and a per-minute line budget; loud
 * peaks share a separate budget. Closed hits go to the Hits array, counts go to Minute, and
 * ObserveGap sends stalls through the same budgets and numbering.
 */
using System;

namespace ArenaMapPort.Client {
    // Compares each block with the median of the recent ones and turns runs of triggering blocks into hits.
    sealed class NoiseDetector {
        /// <summary>
        /// Budget slot for loud peaks in _lines. It sits past the five NoiseKind lanes, which is
        /// why _lines has six slots.
        /// </summary>
        const int LoudLane = 5;

        public readonly NoiseThresholds T;
        public readonly NoiseMinute Minute = new NoiseMinute();
        /// <summary>
        /// Filled by Process or Flush and valid up to the count they return. The entries are each
        /// lane's reused NoiseHit, so their contents change once that lane opens again.
        /// </summary>
        public readonly NoiseHit[] Hits = new NoiseHit[8];
        /// <summary>
        /// Only hits that pass a line budget take a number, gap hits included.
        /// </summary>
        public int NextNumber = 1;
        public double BlockSeconds = 0.021333333333333333;

        readonly float[] _pk;
        readonly float[] _rms;
        readonly float[] _d1;
        readonly float[] _scratch;
        readonly OpenEvent[] _open = new OpenEvent[5];
        /// <summary>
        /// Close time of each lane's last event, from which refractory intervals count. Negative
        /// infinity means no lane starts out refractory.
        /// </summary>
        readonly double[] _lastEmit = new double[5];
        readonly int[] _lines = new int[6];
        readonly NoiseHit _gapHit = new NoiseHit();

        int _count;
        int _head;
        int _zeroRun;
        int _hitCount;
        double _ignoreUntil;
        /// <summary>
        /// NaN marks the first block after Settle, which then credits a full BlockSeconds of
        /// coverage.
        /// </summary>
        double _lastBlockAt = double.NaN;

        public float LastBgPk { get; private set; }

        public NoiseDetector() : this(new NoiseThresholds()) {
        }

        public NoiseDetector(NoiseThresholds thresholds) {
            T = thresholds;
            _pk = new float[T.History];
            _rms = new float[T.History];
            _d1 = new float[T.History];
            _scratch = new float[T.History];
            for (int i = 0; i < _open.Length; i++) {
                _open[i] = new OpenEvent();
                _lastEmit[i] = double.NegativeInfinity;
            }
            Reset(0.0);
        }

        /// <summary>
        /// Unlike Settle alone, this also clears the minute and the line budgets.
        /// </summary>
        public void Reset(double now) {
            Settle(now);
            Minute.Reset(now);
            for (int i = 0; i < _lines.Length; i++) _lines[i] = 0;
        }

        // Forgets the background and ignores the next IgnoreSeconds, without touching the minute.
        public void Settle(double now) {
            _count = 0;
            _head = 0;
            _zeroRun = 0;
            _lastBlockAt = double.NaN;
            _ignoreUntil = now + T.IgnoreSeconds;
            // Open events are dropped here without being closed, so they never become hits.
            for (int i = 0; i < _open.Length; i++) _open[i].Active = false;
        }

        public bool MinuteDue(double now) {
            return now - Minute.Start >= 60.0;
        }

        public void RollMinute(double now) {
            Minute.Reset(now);
            for (int i = 0; i < _lines.Length; i++) _lines[i] = 0;
        }

        public bool Ignoring(double now) {
            return now < _ignoreUntil;
        }

        // Returns how many hits were closed into Hits by this block.
        public int Process(NoiseBlock b, double now) {
            _hitCount = 0;
            Minute.Blocks++;
            // Each block adds at most BlockSeconds. A block arriving 0.005 s after the previous
            // one adds only 0.005, and a 2 s stall adds no more than one block's length.
            Minute.Covered += double.IsNaN(_lastBlockAt) ? BlockSeconds : Math.Min(BlockSeconds, Math.Max(0.0, now - _lastBlockAt));
            _lastBlockAt = now;

            // Until MinHistory blocks are held, peaks and clicks stay off. Dropouts and clips are
            // gated by neither warm-up nor the ignore window.
            bool warm = _count >= T.MinHistory;
            // Floors keep each median positive, so the ratios below never divide by zero, even
            // when an empty history makes Median return 0.
            float bgPk = Math.Max(Median(_pk), T.PkFloor);
            float bgRmsRaw = Median(_rms);
            float bgRms = Math.Max(bgRmsRaw, T.RmsFloor);
            float bgD1 = Math.Max(Median(_d1), T.D1Floor);
            LastBgPk = bgPk;

            float pk = b.Peak;
            float rms = b.Rms;
            float d1 = b.D1;
            // Example: pk 0.06 over a bgPk floored at 0.001 is a ratio of 60, about +35.6 dB. A
            // zero peak reads -120.
            float overPk = pk > 0f ? NoiseText.Db(pk / bgPk) : -120f;
            float overRms = rms > 0f ? NoiseText.Db(rms / bgRms) : -120f;
            bool ignoring = now < _ignoreUntil;
            Minute.AddBlock(NoiseText.Db(pk), overPk, NoiseText.Db(bgRms));

            int peakLane = (int)NoiseKind.Peak;
            // A peak needs every condition at once: enough absolute level, a margin over both the
            // background peak and the background RMS, and enough high-frequency content.
            bool peak = warm && !ignoring && pk >= T.PeakMin && overPk >= T.PeakOverPkDb && overRms >= T.PeakOverRmsDb && b.Hf >= T.PeakHf;
            bool peakBusy = _open[peakLane].Active || now - _lastEmit[peakLane] < T.RefractorySeconds;
            // Clicks yield to peaks. None triggers while a peak triggers, while a peak event is
            // open or while the peak lane is refractory, and a block at LoudPk or above is never a
            // click.
            bool click = warm && !ignoring && !peak && !peakBusy && d1 >= T.ClickMin && d1 >= T.ClickRatio * bgD1 && d1 >= T.ClickOfPeak * pk && pk < T.LoudPk;
            // A zero block must hold samples, be exactly silent with no non-finite values, and
            // follow a background loud enough for silence to stand out. Any other block resets the
            // run, so with the default DropoutBlocks of 2 the second zero block in a row triggers.
            bool zero = b.Count > 0 && b.Peak == 0f && b.NonFinite == 0 && bgRmsRaw >= T.DropoutBgRms;
            _zeroRun = zero ? _zeroRun + 1 : 0;
            bool dropout = zero && _zeroRun >= T.DropoutBlocks;
            bool clip = b.Clipped > 0 || b.NonFinite > 0;

            // Every kind is fed every block, triggering or not, because a non-triggering block is
            // what closes an open event.
            Feed(NoiseKind.Peak, peak, b, bgPk, bgRms, overPk, overRms, now);
            Feed(NoiseKind.Click, click, b, bgPk, bgRms, overPk, overRms, now);
            Feed(NoiseKind.Dropout, dropout, b, bgPk, bgRms, overPk, overRms, now);
            Feed(NoiseKind.Clip, clip, b, bgPk, bgRms, overPk, overRms, now);
            // Pushed last, so the next block's medians include this one.
            Push(pk, rms, d1);
            return _hitCount;
        }

        public int Flush(double now) {
            _hitCount = 0;
            for (int i = 0; i < _open.Length; i++) {
                if (_open[i].Active) Close(i, now);
            }
            return _hitCount;
        }

        // The game stopping, reported as a hit of its own; null when refractory or over the line budget.
        public NoiseHit ObserveGap(double now, double lagMs, string note) {
            int lane = (int)NoiseKind.Gap;
            if (now - _lastEmit[lane] < T.RefractorySeconds) {
                Minute.Refractory++;
                return null;
            }
            // Refractory restarts before the budget check, so a suppressed stall still holds off
            // the next one.
            _lastEmit[lane] = now;
            Minute.Bursts[lane]++;
            if (!TakeLine(lane)) {
                Minute.Suppressed++;
                return null;
            }
            // The same instance comes back every time and is overwritten on the next emitted gap.
            NoiseHit hit = _gapHit;
            hit.Clear();
            hit.Kind = NoiseKind.Gap;
            hit.Level = NoiseLevel.Mid;
            hit.Time = now;
            hit.DurMs = lagMs;
            hit.Blocks = 1;
            hit.Number = NextNumber++;
            hit.Note = note;
            return hit;
        }

        /// <summary>
        /// While an event is open, the hit keeps the levels of its loudest block, but its Time
        /// stays at the first. An event reaching MaxOpenSeconds is closed even while triggers
        /// continue, and the next trigger then meets the refractory check.
        /// </summary>
        void Feed(NoiseKind kind, bool trigger, NoiseBlock b, float bgPk, float bgRms, float overPk, float overRms, double now) {
            int lane = (int)kind;
            OpenEvent open = _open[lane];
            if (trigger) {
                if (open.Active) {
                    open.Blocks++;
                    open.Last = now;
                    if (b.Peak > open.Hit.Pk) open.Hit.Fill(b, bgPk, bgRms, overPk, overRms);
                    if (now - open.Start >= T.MaxOpenSeconds) Close(lane, now);
                    return;
                }
                // Triggers within RefractorySeconds of the lane's last close are counted and
                // dropped instead of opening an event.
                if (now - _lastEmit[lane] < T.RefractorySeconds) {
                    Minute.Refractory++;
                    return;
                }
                open.Active = true;
                open.Start = now;
                open.Last = now;
                open.Blocks = 1;
                open.Hit.Clear();
                open.Hit.Kind = kind;
                open.Hit.Time = now;
                open.Hit.Fill(b, bgPk, bgRms, overPk, overRms);
                if (kind == NoiseKind.Clip) {
                    open.Hit.Note = "clipped=" + b.Clipped.ToString(NoiseText.Inv) + " nonfinite=" + b.NonFinite.ToString(NoiseText.Inv);
                }
            } else if (open.Active) {
                Close(lane, now);
            }
        }

        void Close(int lane, double now) {
            OpenEvent open = _open[lane];
            open.Active = false;
            NoiseHit hit = open.Hit;
            hit.Blocks = open.Blocks;
            // Example: blocks at 0.0, 0.021333 and 0.042667 give (0.042667 + 0.021333) × 1000 = 64
            // ms.
            hit.DurMs = (open.Last - open.Start + BlockSeconds) * 1000.0;
            hit.Level = hit.Kind == NoiseKind.Peak && hit.Pk >= T.LoudPk ? NoiseLevel.Loud : NoiseLevel.Mid;
            // Refractory starts at close even when the budget then suppresses the hit.
            _lastEmit[lane] = now;

            bool loud = hit.Level == NoiseLevel.Loud;
            // Loud peaks count in Minute.Loud and are charged to LoudLane instead of their kind's
            // burst count and budget.
            if (loud) Minute.Loud++;
            else Minute.Bursts[lane]++;

            if (!TakeLine(loud ? LoudLane : lane)) {
                Minute.Suppressed++;
                return;
            }
            hit.Number = NextNumber++;
            // A numbered hit beyond the eight slots is not returned.
            if (_hitCount < Hits.Length) Hits[_hitCount++] = hit;
        }

        bool TakeLine(int lane) {
            // Counters go back to zero only in Reset and RollMinute.
            int limit = lane == LoudLane ? T.LoudLinesPerMinute : T.LinesPerKindPerMinute;
            if (_lines[lane] >= limit) return false;
            _lines[lane]++;
            return true;
        }

        void Push(float pk, float rms, float d1) {
            _pk[_head] = pk;
            _rms[_head] = rms;
            _d1[_head] = d1;
            _head = (_head + 1) % _pk.Length;
            // _count stops at capacity, so the first _count slots are always the filled ones,
            // which Median relies on.
            if (_count < _pk.Length) _count++;
        }

        /// <summary>
        /// Returns the middle value, or the mean of the two middle ones for an even count: 0.1,
        /// 0.4, 0.2, 0.3 sorts to 0.1, 0.2, 0.3, 0.4 and gives 0.25. Only the copy in _scratch is
        /// sorted, never the ring.
        /// </summary>
        float Median(float[] source) {
            int n = _count;
            if (n == 0) return 0f;
            Array.Copy(source, 0, _scratch, 0, n);
            Array.Sort(_scratch, 0, n);
            if ((n & 1) == 1) return _scratch[n / 2];
            return 0.5f * (_scratch[n / 2 - 1] + _scratch[n / 2]);
        }

        sealed class OpenEvent {
            public bool Active;
            public double Start;
            public double Last;
            public int Blocks;
            public readonly NoiseHit Hit = new NoiseHit();
        }
    }
}
