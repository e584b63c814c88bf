/*
 * Keeps the most recent events in a fixed array, writing over the oldest once full, and reads them
 * back oldest first. CopyWindow and HasCause both go through the indexer; HasCause also expects
 * events to be added in non-decreasing time.
 */
using System;
using System.Collections.Generic;

namespace ArenaMapPort.Client {
    // Fixed-size ring of recent events; the oldest is overwritten when full.
    sealed class NoiseEventRing {
        readonly NoiseEvent[] _e;
        int _head;
        int _count;

        public NoiseEventRing(int capacity = 1024) {
            _e = new NoiseEvent[capacity];
        }

        public int Count { get { return _count; } }
        public int Capacity { get { return _e.Length; } }

        public void Clear() {
            _head = 0;
            _count = 0;
        }

        /// <summary>
        /// Fields are written in place into the slot at _head, which then advances and wraps.
        /// </summary>
        public void Add(double time, double dsp, NoiseEv kind, int a, int b, float v1, float v2, int l1, int l2) {
            ref NoiseEvent e = ref _e[_head];
            e.Time = time;
            e.Dsp = dsp;
            e.Kind = kind;
            e.A = a;
            e.B = b;
            e.V1 = v1;
            e.V2 = v2;
            e.L1 = l1;
            e.L2 = l2;
            _head = (_head + 1) % _e.Length;
            if (_count < _e.Length) _count++;
        }

        // 0 is the oldest event still held.
        public NoiseEvent this[int index] {
            get {
                if (index < 0 || index >= _count) throw new ArgumentOutOfRangeException(nameof(index));
                // Example: with capacity 4 after six adds, _head is 2 and _count is 4, so index 0
                // maps to (2 − 4 + 0 + 8) % 4 = 2, the oldest slot.
                return _e[(_head - _count + index + _e.Length * 2) % _e.Length];
            }
        }

        /// <summary>
        /// Both bounds are inclusive. Matches are appended oldest first, and the list is not
        /// cleared.
        /// </summary>
        public int CopyWindow(double since, double until, List<NoiseEvent> into) {
            int copied = 0;
            for (int i = 0; i < _count; i++) {
                NoiseEvent e = this[i];
                if (e.Time < since || e.Time > until) continue;
                into.Add(e);
                copied++;
            }
            return copied;
        }

        /// <summary>
        /// Scans newest first and stops at the first event older than t − before. Newer events past
        /// t + after are skipped, and only a cause kind inside the window returns true.
        /// </summary>
        public bool HasCause(double t, double before, double after) {
            for (int i = _count - 1; i >= 0; i--) {
                NoiseEvent e = this[i];
                if (e.Time < t - before) break;
                if (e.Time <= t + after && NoiseText.IsCause(e.Kind)) return true;
            }
            return false;
        }
    }
}
