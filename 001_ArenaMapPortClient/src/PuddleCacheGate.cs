using UnityEngine;

namespace ArenaMapPort.Client
{
    // Pure scheduling state for the puddle-material cache (no Unity types). Throttles full scene
    // scans to one attempt per second and gives up once the bundle has proven it will not
    // bind during load, so it cannot spin forever.
    internal enum PuddleScanResult { Ready, Retry, GaveUp }

    internal sealed class PuddleCacheGate
    {
        /// <summary>
        /// Five scans one second apart: a map whose materials never bind stops being rescanned
        /// after at least five seconds of footsteps.
        /// </summary>
        internal const int MaxFullScans = 5;
        internal const float AttemptInterval = 1f;

        /// <summary>
        /// Zero, so the first attempt after a reset runs immediately.
        /// </summary>
        private float _next;
        private int _fullScans;
        private bool _missingReported;

        internal int FullScans => _fullScans;

        // Returns false while the retry throttle blocks another full scan.
        internal bool TryBegin(float now)
        {
            if (now < _next) return false;
            _next = now + AttemptInterval;
            return true;
        }

        // Spam guard: report a not-yet-loaded scene once, not every retry tick.
        internal bool ReportScenesMissing()
        {
            if (_missingReported) return false;
            _missingReported = true;
            return true;
        }

        internal PuddleScanResult AfterFullScan(bool waitingForRebind)
        {
            // Every scan is counted, including the one that succeeds.
            _fullScans++;
            if (!waitingForRebind) return PuddleScanResult.Ready;
            // Waiting scans retry until the budget is spent, then give up.
            return _fullScans >= MaxFullScans ? PuddleScanResult.GaveUp : PuddleScanResult.Retry;
        }

        internal void Reset()
        {
            // Also rearms the missing-scene report.
            _next = 0f;
            _fullScans = 0;
            _missingReported = false;
        }
    }
}
