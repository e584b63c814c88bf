using System;
using System.Collections.Generic;
using System.Globalization;
using ArenaMapPort.Crypto;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Owns every live bundle stream the client serves, so their statistics (bytes and chunks
    /// decrypted, cache hits and misses, decryption milliseconds) can be logged at map load or
    /// bundle unload. Streams of a bundle that is no longer served are detected by a caller
    /// supplied liveness test, reported and disposed, so no decrypted cache and no file handle
    /// outlives the bundle.
    /// </summary>
    internal sealed class BundleStreamRegistry
    {
        /// <summary>
        /// Pairs a stream with the caller's test for whether its bundle is still served.
        /// </summary>
        private sealed class Entry
        {
            internal PreparedBundle Bundle;
            internal Func<bool> IsAlive;
        }

        private readonly IBundleKeyEnvironment _env;
        private readonly MapLoadFailures _failures;
        private readonly object _sync = new object();
        private readonly List<Entry> _entries = new List<Entry>();

        internal BundleStreamRegistry(IBundleKeyEnvironment env, MapLoadFailures failures = null)
        {
            _env = env;
            _failures = failures;
        }

        internal int Count { get { lock (_sync) return _entries.Count; } }

        internal void Track(PreparedBundle bundle, Func<bool> isAlive)
        {
            // Plain bundles hold no stream and nothing to release, so they are not tracked.
            if (bundle == null || bundle.Stream == null)
                return;
            lock (_sync) _entries.Add(new Entry { Bundle = bundle, IsAlive = isAlive });
        }

        /// <summary>
        /// Drops and disposes every stream whose bundle is no longer served, after reporting any
        /// integrity failure and its statistics; still served streams get their integrity failure
        /// reported.
        /// </summary>
        internal void Maintain()
        {
            // Liveness tests and error reports run on a snapshot, outside the lock, so a slow or
            // reentrant callback cannot block other callers.
            Entry[] snapshot;
            lock (_sync)
            {
                if (_entries.Count == 0)
                    return;
                snapshot = _entries.ToArray();
            }
            List<Entry> dead = null;
            foreach (var entry in snapshot)
            {
                bool alive;
                // A missing test keeps the stream until the registry itself is dropped.
                try { alive = entry.IsAlive == null || entry.IsAlive(); }
                catch { alive = false; } // a failing liveness test counts as gone
                if (!alive)
                {
                    if (dead == null) dead = new List<Entry>();
                    dead.Add(entry);
                    continue;
                }
                // Live streams are checked every pass; ErrorLogged keeps each failure to a single
                // log line.
                ReportError(entry.Bundle);
            }
            if (dead == null) return;
            // Removed first, so a concurrent LogStats no longer picks up a stream about to be
            // disposed.
            lock (_sync)
                foreach (var entry in dead) _entries.Remove(entry);
            foreach (var entry in dead)
            {
                // The error and statistics are read before Dispose, since neither is available
                // afterwards.
                ReportError(entry.Bundle);
                try { _env.LogDebug(StatsLine(entry.Bundle, "bundle unloaded")); }
                catch { }
                entry.Bundle.Dispose();
            }
        }

        internal void ReportError(PreparedBundle bundle)
        {
            if (bundle == null || bundle.Stream == null || bundle.ErrorLogged)
                return;
            AmpbException error;
            // A stream already disposed elsewhere, as after a failed load, counts as having
            // nothing to report.
            try { error = bundle.Stream.FirstError; }
            catch (ObjectDisposedException) { return; }
            if (error == null)
                return;
            // Set before recording and logging, so a throw in either never repeats the report.
            bundle.ErrorLogged = true;
            NoteIntegrity(bundle, error);
            _env.LogError(IntegrityErrorLine(bundle, error));
        }

        private void NoteIntegrity(PreparedBundle bundle, AmpbException error)
        {
            try
            {
                if (_failures == null) return;
                string detail = "chunk " + error.Chunk.ToString(CultureInfo.InvariantCulture) +
                                " failed its integrity check";
                if (bundle.NavMesh)
                    _failures.NoteNavMesh(bundle.MapKey, NavMeshCause.Damaged, detail, bundle.FileName);
                else
                    _failures.NoteIntegrity(bundle.MapKey, bundle.FileName, detail);
            }
            catch { } // evidence is best effort, never a reason to break the load
        }

        /// <summary>Logs the statistics of every stream still tied to the map with this key.</summary>
        internal void LogStats(string mapKey, string reason)
        {
            // Release unloaded bundles first, so they get their "bundle unloaded" line and are not
            // reported again under this reason.
            Maintain();
            Entry[] snapshot;
            lock (_sync) snapshot = _entries.ToArray();
            foreach (var entry in snapshot)
            {
                // Ordinal, so map keys are case-sensitive here, unlike bundle-name lookups; a null
                // key matches entries without a map key.
                if (string.Equals(entry.Bundle.MapKey, mapKey, StringComparison.Ordinal))
                    try { _env.LogDebug(StatsLine(entry.Bundle, reason)); }
                    catch (ObjectDisposedException) { }
            }
        }

        internal static string StatsLine(PreparedBundle bundle, string reason)
        {
            var stats = bundle.Stream.Stats;
            return $"[Bundles] stream '{bundle.FileName}' ({reason}): " +
                   $"{Number(stats.BytesDecrypted / 1_048_576.0)} MiB decrypted in {stats.ChunksDecrypted.ToString(CultureInfo.InvariantCulture)} chunks, " +
                   $"cache hits {stats.CacheHits.ToString(CultureInfo.InvariantCulture)} / misses {stats.CacheMisses.ToString(CultureInfo.InvariantCulture)}, " +
                   $"crypto {((long)Math.Round(stats.CryptoMilliseconds)).ToString(CultureInfo.InvariantCulture)} ms";
        }

        internal static string IntegrityErrorLine(PreparedBundle bundle, AmpbException error)
        {
            var kind = bundle.NavMesh ? "NavMesh" : "Bundles";
            // Widened to long before multiplying so large files do not overflow, e.g. chunk 3 at
            // 65 536 bytes per chunk gives offset 196 608; a negative chunk reports offset 0.
            long offset = error.Chunk >= 0 ? error.Chunk * (long)bundle.Stream.Header.ChunkSize : 0;
            return $"[{kind}] '{bundle.FileName}' failed its integrity check at chunk {error.Chunk.ToString(CultureInfo.InvariantCulture)} " +
                   $"(offset {offset.ToString(CultureInfo.InvariantCulture)}); " +
                   "the file is damaged, reinstall ArenaMapPort";
        }

        /// <summary>
        /// One decimal with an invariant dot regardless of locale, e.g. 2 500 000 bytes gives 2.384
        /// MiB, written as "2.4".
        /// </summary>
        private static string Number(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
