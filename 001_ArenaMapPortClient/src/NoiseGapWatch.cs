/*
 * Tracks how far wall time has run ahead of DSP time since the first Update. A stall is reported
 * when that lag exceeds its minimum over the last WindowSeconds by more than ThresholdMs. Samples
 * go into a 256-entry ring at most once per SampleSpacing, and a reported jump clears the ring, so
 * the new lag becomes the baseline and one stall is reported once.
 */
namespace ArenaMapPort.Client {
    // Wall clock against DSP clock: when their difference jumps above its recent minimum, the game stood still.
    sealed class NoiseGapWatch {
        public double ThresholdMs = 60.0;
        public double WindowSeconds = 1.0;
        public double SampleSpacing = 0.01;

        readonly double[] _time = new double[256];
        readonly double[] _lag = new double[256];
        int _head;
        int _count;
        double _rt0;
        double _dsp0;
        double _lastSample = double.NegativeInfinity;
        bool _initialized;

        public void Reset() {
            _initialized = false;
            _count = 0;
            _head = 0;
            _lastSample = double.NegativeInfinity;
        }

        public bool Update(double realtime, double dsp, out double lagMs) {
            lagMs = 0.0;
            // The first call after construction or Reset sets its clocks as the origin, so it
            // reports no jump.
            if (!_initialized) {
                _initialized = true;
                _rt0 = realtime;
                _dsp0 = dsp;
            }

            // Example: if wall time advances 0.1 s while DSP time advances 0.02 s, lag rises by
            // 0.08 s, giving jumpMs 80 and a true result at the default threshold.
            double lag = realtime - _rt0 - (dsp - _dsp0);
            double min = lag;
            // Walks newest to oldest and stops at the first sample outside the window. The current
            // lag seeds the minimum, so jumpMs is never negative.
            for (int i = 0; i < _count; i++) {
                int index = (_head - 1 - i + _time.Length) % _time.Length;
                if (realtime - _time[index] > WindowSeconds) break;
                if (_lag[index] < min) min = _lag[index];
            }

            double jumpMs = (lag - min) * 1000.0;
            if (jumpMs > ThresholdMs) {
                lagMs = jumpMs;
                _count = 0;
                _head = 0;
                _lastSample = double.NegativeInfinity;
                Push(realtime, lag);
                return true;
            }
            if (realtime - _lastSample >= SampleSpacing) Push(realtime, lag);
            return false;
        }

        void Push(double realtime, double lag) {
            _time[_head] = realtime;
            _lag[_head] = lag;
            _lastSample = realtime;
            _head = (_head + 1) % _time.Length;
            if (_count < _time.Length) _count++;
        }
    }
}
