/*
 * Caches one depth snapshot per completed revision from RainCoverRepairs. At most every 0.2
 * seconds it tests a 3 by 3 grid around the listener against it and passes the overhead count to
 * RainExposurePolicy for the covered state. The counters feed the driver's diagnostic report.
 */
using System;
using ArenaMapPort.Shared;
using UnityEngine;

namespace ArenaMapPort.Client
{
    // On Equator, a completed roof depth snapshot is sampled around the listener to
    // decide whether rain is overhead. Without a snapshot, null defers to the room state.
    internal sealed class PrecipitationCover : IDisposable
    {
        private RainCoverRepairs.DepthSnapshot _depth;
        /// <summary>
        /// Compared by reference to spot a new completed revision.
        /// </summary>
        private object _revision;
        private float _nextSample;

        internal bool? Covered { get; private set; }
        internal int CoveredSamples { get; private set; }
        internal int Captures { get; private set; }

        internal bool? Sample(ArenaMapDescriptor map, Vector3 listener, float now)
        {
            if (map != ArenaMapRegistry.Equator) return null;
            var revision = RainCoverRepairs.CompletedDepthRevision(map);
            // A new revision object drops the old snapshot and captures again; a failed capture is
            // logged and leaves the cover undecided.
            if (!ReferenceEquals(revision, _revision))
            {
                _depth?.Dispose();
                _depth = null;
                _revision = revision;
                Covered = null;
                _nextSample = 0f;
                if (revision != null) try
                {
                    _depth = RainCoverRepairs.CaptureDepthSnapshot(map);
                    if (_depth != null) Captures++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[RainAudio] roof snapshot unavailable; using room: " + ex.Message); }
            }
            if (_depth == null)
            {
                Covered = null;
                return null;
            }
            // Between samples the last result is returned unchanged.
            if (now < _nextSample) return Covered;

            _nextSample = now + 0.2f;
            int covered = 0, total = 0;
            // Nine points 0.6 apart on x and z; points outside the snapshot do not count toward
            // the total.
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
                if (_depth.TrySampleInside(listener.x + x * 0.6f, listener.z + z * 0.6f, out var nothing, out var height))
                {
                    total++;
                    if (RainExposurePolicy.IsOverhead(nothing, height, listener.y)) covered++;
                }
            CoveredSamples = covered;
            // The previous Covered value is passed in along with the counts.
            Covered = RainExposurePolicy.Covered(covered, total, Covered);
            return Covered;
        }

        /// <summary>
        /// Also resets the revision, so the next Sample captures a new snapshot.
        /// </summary>
        public void Dispose()
        {
            _depth?.Dispose();
            _depth = null;
            _revision = null;
            Covered = null;
            CoveredSamples = 0;
            Captures = 0;
            _nextSample = 0f;
        }
    }
}
