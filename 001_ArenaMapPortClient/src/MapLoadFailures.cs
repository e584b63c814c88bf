using System;
using System.Collections.Generic;
using ArenaMapPort.Crypto;

namespace ArenaMapPort.Client
{
    /// <summary>Structured model-load causes retained until they are consumed.</summary>
    internal sealed class MapLoadFailure
    {
        /// <summary>Monotonic identity inside one plugin run; map key alone cannot distinguish reloads.</summary>
        public long Sequence { get; internal set; }
        public string MapKey { get; set; }
        public MapLoadFailureKind Kind { get; set; }
        public KeyFailure KeyCause { get; set; }
        public NavMeshCause NavMeshCause { get; set; }
        public string Detail { get; set; }
        /// <summary>Which bundle or key file failed, where the cause concerns a file.</summary>
        public string File { get; set; }
        public string BuiltFor { get; set; }
        public string InstalledVersion { get; set; }
        public string FailedPath { get; set; }

        /// <summary>
        /// A shallow member copy. Assigning properties on a returned copy never changes the stored
        /// record.
        /// </summary>
        internal MapLoadFailure Copy() => (MapLoadFailure)MemberwiseClone();
    }

    /// <summary>
    /// Thread-safe ledger for failures produced before or outside a map pass.
    /// Entries stay keyed by map key.
    /// </summary>
    internal sealed class MapLoadFailures
    {
        /// <summary>
        /// Oldest records are dropped beyond this cap, even if they have not been taken.
        /// </summary>
        internal const int MaxRecords = 256;

        private readonly object _sync = new object();
        private readonly List<MapLoadFailure> _records = new List<MapLoadFailure>();
        private readonly Dictionary<string, MapLoadFailure> _lastNavMesh =
            new Dictionary<string, MapLoadFailure>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at 0 and the first note gets 1, so 0 can only mean that nothing was stored.
        /// </summary>
        private long _sequence;

        /// <summary>Invoked after a new failure is stored. Receives a copied snapshot.</summary>
        internal Action<MapLoadFailure> Noted { get; set; }

        /// <summary>
        /// Reading this before and after a pass gives the (start, end] window TakeBlocking expects.
        /// </summary>
        internal long CurrentSequence { get { lock (_sync) return _sequence; } }

        internal int Count { get { lock (_sync) return _records.Count; } }

        /// <summary>
        /// Store a copy of the failure under the next sequence number and return that
        /// sequence; 0 when the failure is null, has no map key, or could not be stored.
        /// </summary>
        internal long Note(MapLoadFailure failure)
        {
            // Any exception while storing returns 0 and the subscriber is not called.
            MapLoadFailure copiedForSubscriber;
            try
            {
                // Rejected input consumes no sequence number.
                if (failure == null || string.IsNullOrEmpty(failure.MapKey)) return 0;

                lock (_sync)
                {
                    var copy = failure.Copy();
                    copy.Sequence = ++_sequence;
                    if (copy.Kind == MapLoadFailureKind.NavMesh)
                        _lastNavMesh[copy.MapKey] = copy;
                    _records.Add(copy);

                    // Keeps the newest MaxRecords. With 257 stored, the first 1 is removed.
                    if (_records.Count > MaxRecords)
                        _records.RemoveRange(0, _records.Count - MaxRecords);
                    // A separate copy, so a subscriber holding it cannot alter the stored record.
                    copiedForSubscriber = copy.Copy();
                }
            }
            catch { return 0; }

            // A failing handler must not break the caller. The failure remains stored either way.
            try { Noted?.Invoke(copiedForSubscriber); } catch { }
            // Called outside the lock, so a slow handler does not hold up other threads using the
            // ledger.
            return copiedForSubscriber.Sequence;
        }

        internal long NoteGateRefused(string mapKey, string detail, string file = null)
        {
            return Note(new MapLoadFailure { MapKey = mapKey, Kind = MapLoadFailureKind.GateRefused, Detail = detail, File = file });
        }

        internal long NoteKey(string mapKey, KeyFailure cause, string detail, string builtFor,
                              string installedVersion, string failedPath, string keyFile)
        {
            return Note(new MapLoadFailure
            {
                MapKey = mapKey, Kind = MapLoadFailureKind.Key, KeyCause = cause, Detail = detail,
                BuiltFor = builtFor, InstalledVersion = installedVersion, FailedPath = failedPath,
                File = keyFile
            });
        }

        internal long NoteBundle(string mapKey, MapLoadFailureKind kind, string file, string detail)
        {
            return Note(new MapLoadFailure { MapKey = mapKey, Kind = kind, File = file, Detail = detail });
        }

        internal long NoteIntegrity(string mapKey, string file, string detail)
        {
            return Note(new MapLoadFailure { MapKey = mapKey, Kind = MapLoadFailureKind.Integrity, File = file, Detail = detail });
        }

        internal long NoteNavMesh(string mapKey, NavMeshCause cause, string detail, string file = null)
        {
            return Note(new MapLoadFailure { MapKey = mapKey, Kind = MapLoadFailureKind.NavMesh, NavMeshCause = cause, Detail = detail, File = file });
        }

        /// <summary>
        /// Remove and return this map's non-nav-mesh failures noted after
        /// <paramref name="startSequence"/> and up to <paramref name="endSequence"/>.
        /// </summary>
        internal IReadOnlyList<MapLoadFailure> TakeBlocking(string mapKey, long startSequence, long endSequence)
        {
            var removed = new List<MapLoadFailure>();
            try
            {
                lock (_sync)
                {
                    for (var i = 0; i < _records.Count; i++)
                    {
                        var failure = _records[i];
                        if (!string.Equals(failure.MapKey, mapKey, StringComparison.Ordinal)) continue;
                        // Nav-mesh records are never taken here; they stay until trimmed.
                        // LastNavMeshCause keeps the latest one per map.
                        if (failure.Kind == MapLoadFailureKind.NavMesh) continue;
                        // The window excludes the start and includes the end: start 5, end 9 takes
                        // sequences 6 through 9.
                        if (failure.Sequence <= startSequence || failure.Sequence > endSequence) continue;

                        removed.Add(failure.Copy());
                        // Stepping i back after RemoveAt keeps the element that moved into slot i
                        // from being skipped.
                        _records.RemoveAt(i);
                        i--;
                    }
                }
            }
            catch { }
            return removed;
        }

        /// <summary>True while any integrity failure is stored and not yet taken.</summary>
        internal bool HasIntegrity { get { try { lock (_sync) { foreach (var record in _records) if (record.Kind == MapLoadFailureKind.Integrity) return true; } } catch { } return false; } }

        /// <summary>Remove and return every stored integrity failure, whichever map noted it.</summary>
        internal IReadOnlyList<MapLoadFailure> TakeIntegrity()
        {
            var removed = new List<MapLoadFailure>();
            try
            {
                lock (_sync)
                {
                    for (var i = 0; i < _records.Count; i++)
                    {
                        // Taken for every map at once, unlike TakeBlocking.
                        if (_records[i].Kind != MapLoadFailureKind.Integrity) continue;
                        removed.Add(_records[i].Copy());
                        _records.RemoveAt(i);
                        i--;
                    }
                }
            }
            catch { }
            return removed;
        }

        /// <summary>Latest nav-mesh failure for this map, kept after its record is consumed.</summary>
        internal MapLoadFailure LastNavMeshCause(string mapKey)
        {
            try
            {
                if (string.IsNullOrEmpty(mapKey)) return null;
                lock (_sync) return _lastNavMesh.TryGetValue(mapKey, out var failure) ? failure.Copy() : null;
            }
            catch { return null; }
        }

        /// <summary>Test support: deterministic ledger isolation.</summary>
        internal void ResetForTests()
        {
            lock (_sync)
            {
                _records.Clear();
                _lastNavMesh.Clear();
                // The only place the sequence goes back to 0. In normal runs numbers never repeat.
                _sequence = 0;
            }
        }
    }
}
