/*
 * Turns a map key into a 32-byte decryption key and turns a bundle file into a PreparedBundle the
 * loader can hand to Unity. Prepare opens the file and probes its header: plain files come back as
 * Plaintext, while AMPB files need a key from TryGetKey. TryGetKey serializes callers per map,
 * asks the environment whether the installation is verified, and runs one derivation through
 * Crypto.KeyResolver.ResolveFile, caching the result whether it succeeded or failed. Every refusal
 * is logged and recorded in the shared MapLoadFailures through NoteSafe, and the line builders at
 * the end only format text.
 */
using System;

namespace ArenaMapPort.Client
{
    internal sealed class BundleKeyResolver
    {
        internal const string KeyTag = "[BundleKeys]";
        internal const string BundlesTag = "[Bundles]";
        internal const string NavMeshTag = "[NavMesh]";
        internal const string KeysFolder = "keys";
        /// <summary>
        /// Passed to each AmpbReadStream as its number of cache slots.
        /// </summary>
        internal const int CacheSlots = 16;
        internal const uint ReadBufferSize = 1024 * 1024;
        /// <summary>
        /// Set at most once, by the CompareExchange in Default.
        /// </summary>
        private static BundleKeyResolver _default;

        private readonly IBundleKeyEnvironment _env;
        private readonly object _sync = new object();
        /// <summary>
        /// One lock object per map key. Entries are only added, never removed, so the object handed
        /// out for a key stays the same for the whole process.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, object> _mapLocks =
            new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds successful and failed derivations alike, keyed with ordinal comparison, so map
        /// keys that differ only in case get separate entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, KeyEntry> _cache =
            new System.Collections.Generic.Dictionary<string, KeyEntry>(System.StringComparer.Ordinal);
        /// <summary>
        /// Counts derivation attempts, including failed ones, because it is incremented before
        /// ResolveFile runs.
        /// </summary>
        private int _derivations;

        internal BundleKeyResolver(IBundleKeyEnvironment env)
        {
            _env = env ?? throw new ArgumentNullException(nameof(env));
            Failures = new MapLoadFailures();
            // The registry shares this resolver's Failures, so integrity failures found while
            // streaming land in the same record as key and file failures.
            Streams = new BundleStreamRegistry(env, Failures);
        }

        internal static BundleKeyResolver Default
        {
            get
            {
                // One resolver means one key cache and one install path for the whole process.
                var existing = System.Threading.Volatile.Read(ref _default);
                // Fast path once the instance exists, with no allocation.
                if (existing != null) return existing;
                // If two threads race here, both may build a resolver, but only the first one
                // stored is kept. Both threads then return that stored instance and the other one
                // is dropped.
                System.Threading.Interlocked.CompareExchange(
                    ref _default, new BundleKeyResolver(new PluginBundleKeyEnvironment()), null);
                return _default;
            }
        }

        /// <summary>The streams this resolver's gates registered, for close-from-anywhere.</summary>
        internal BundleStreamRegistry Streams { get; }

        /// <summary>What this resolver could not load.</summary>
        internal MapLoadFailures Failures { get; }

        /// <summary>
        /// Records a notice, never letting it break the gate: a decline must never become a second
        /// failure on top of the one already reported.
        /// </summary>
        internal void NoteSafe(System.Action<MapLoadFailures> note)
        {
            // Swallows any exception from the note, so recording evidence can never turn a refusal
            // into a crash.
            try { note(Failures); } catch { /* a notice must never change the gate's outcome */ }
        }

        /// <summary>How many times this process derived a map key, for the log lines.</summary>
        internal int Derivations => System.Threading.Volatile.Read(ref _derivations);

        /// <summary>
        /// The 32-byte key for <paramref name="mapKey"/>, or <c>false</c> with nothing technical to
        /// show. The per-map lock makes concurrent callers for the same map wait for one derivation.
        /// </summary>
        internal bool TryGetKey(string mapKey, out byte[] key)
        {
            key = null;
            // A null or empty map key fails without taking a lock or touching the cache.
            if (string.IsNullOrEmpty(mapKey)) return false;

            // The per-map lock comes from a map that is only ever *added to*, under one shared lock, so
            // two callers for the same key can never end up holding two different objects.
            object mapLock;
            // _sync is held only for the dictionary lookup, so deriving one map never blocks
            // callers for a different map.
            lock (_sync)
            {
                if (!_mapLocks.TryGetValue(mapKey, out mapLock)) { mapLock = new object(); _mapLocks[mapKey] = mapLock; }
            }

            // The second caller for the same map waits here and then finds the first caller's
            // cached entry instead of deriving again.
            lock (mapLock)
            {
                KeyEntry cached;
                // Read under _sync because other maps may write the cache at the same time while
                // holding their own map locks.
                lock (_sync) _cache.TryGetValue(mapKey, out cached);
                // A cached failure is returned as well, so a failed derivation is not retried for
                // the rest of the process. Key is null in that case.
                if (cached != null) { key = cached.Key; return cached.Ok; }

                // Not verified yet: say nothing, and do not cache, so the next request tries again.
                bool verified;
                // An exception from the verification check counts as not verified.
                try { verified = _env.EnsureVerified(); }
                catch { verified = false; }
                if (!verified) return false;

                // Derive catches every exception and returns an entry, so a verdict is always
                // cached once the installation is verified.
                KeyEntry entry = Derive(mapKey);
                lock (_sync) _cache[mapKey] = entry;
                key = entry.Key;
                return entry.Ok;
            }
        }

        private KeyEntry Derive(string mapKey)
        {
            string keyFile = null, install = null;
            try
            {
                // The map key's format is checked before any path is built from it or any disk is
                // touched.
                if (!Crypto.Ampb.IsValidMapKey(mapKey))
                    return Fail(mapKey, Crypto.KeyFailure.Internal,
                        $"ArgumentException: '{mapKey}' is not a valid map key", null, null);

                install = _env.InstallPath;
                if (string.IsNullOrWhiteSpace(install))
                    return Fail(mapKey, Crypto.KeyFailure.Internal,
                        "InvalidOperationException: the verified Arena installation has no folder", null, null);

                // A null KeysDirectory falls back to the working folder. For map key "x" the path
                // is "<keys dir>/x.json".
                keyFile = System.IO.Path.Combine(_env.KeysDirectory ?? ".", mapKey + ".json");
                Crypto.ICryptoProvider provider = Provider();

                Crypto.IArenaFiles opened = _env.OpenArenaFiles(install);
                System.Threading.Interlocked.Increment(ref _derivations);
                // Reads the key file, checks the listed Arena files in the install folder against
                // it, and yields either the key or a cause with details.
                Crypto.KeyResolution resolution =
                    Crypto.KeyResolver.ResolveFile(keyFile, install, _env.InstalledVersion, opened, provider, mapKey);

                if (resolution.Ok)
                {
                    _env.LogDebug(DerivedLine(mapKey, resolution));
                    return new KeyEntry { Ok = true, Key = resolution.MapKey };
                }

                // The entry keeps only the file name of the key file, and falls back to the
                // environment's installed version when the resolution has none.
                _env.LogError(FailureLine(mapKey, resolution, keyFile, install));
                return new KeyEntry { Ok = false, Cause = resolution.Cause, Detail = resolution.Detail,
                    BuiltFor = resolution.BuiltFor,
                    InstalledVersion = resolution.InstalledVersion ?? _env.InstalledVersion,
                    FailedPath = resolution.FailedPath,
                    KeyFile = System.IO.Path.GetFileName(keyFile) };
            }
            catch (Exception ex)
            {
                // An exception from the provider, the Arena files or ResolveFile becomes an
                // Internal failure. keyFile and install are passed as far as they were set, and
                // are null if the exception came before them.
                return Fail(mapKey, Crypto.KeyFailure.Internal, ex.GetType().Name + ": " + ex.Message, keyFile, install);
            }
        }

        private KeyEntry Fail(string mapKey, Crypto.KeyFailure cause, string detail, string keyFile, string install)
        {
            // A logging exception is dropped so the entry with the real cause is still returned.
            try { _env.LogError(FailureLine(mapKey, detail, cause, keyFile, install)); } catch { /* never mask the cause */ }
            // When no key file path was built yet, the name is reconstructed as mapKey plus
            // ".json".
            return new KeyEntry { Ok = false, Cause = cause, Detail = detail,
                InstalledVersion = SafeInstalledVersion(),
                KeyFile = string.IsNullOrEmpty(keyFile) ? mapKey + ".json" : System.IO.Path.GetFileName(keyFile) };
        }

        private string SafeInstalledVersion()
        {
            try { return _env.InstalledVersion; } catch { return null; }
        }

        /// <summary>
        /// Warnings from the provider are routed to the same log with the [Bundles] prefix.
        /// </summary>
        private Crypto.ICryptoProvider Provider()
        {
            // Route the provider's own notes into the same log with our prefix.
            return _env.CryptoProvider(text => _env.LogWarning($"{BundlesTag} {text}"));
        }

        /// <summary>
        /// Returns Plaintext after closing the probe handle, Encrypted with an open stream, or
        /// Refused after logging and recording why.
        /// </summary>
        internal PreparedBundle Prepare(string filePath, string mapKey, string servedKey, bool navMesh)
        {
            System.IO.FileStream fs = null;
            byte[] key;
            try
            {
                // Header probe; the stream keeps this handle open. FileShare.Delete lets the file be
                // deleted while we have it open.
                fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 4096,
                    System.IO.FileOptions.RandomAccess);
                // Only files with an AMPB header need a key, so plain bundles are served without
                // verification or derivation.
                if (!Crypto.Ampb.IsAmpb(fs))
                {
                    fs.Dispose();
                    return new PreparedBundle(PreparedKind.Plaintext, filePath, mapKey, servedKey, navMesh, null);
                }
            }
            catch (Exception ex)
            {
                fs?.Dispose();
                // IO and access errors keep their own message; any other exception is prefixed
                // with its type name.
                string detail = (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                    ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                // A missing file or folder is recorded as BundleMissing; every other read error is
                // recorded as BundleUnreadable.
                NoteBundleProblem(mapKey, navMesh, ex is System.IO.FileNotFoundException ||
                    ex is System.IO.DirectoryNotFoundException
                        ? MapLoadFailureKind.BundleMissing : MapLoadFailureKind.BundleUnreadable, filePath, detail);
                _env.LogError(RefusedLine(filePath, mapKey, servedKey, navMesh, "cannot be read", detail));
                return Refused(filePath, mapKey, servedKey, navMesh);
            }

            // The key is requested only after the header probe and while the handle is still open.
            if (!TryGetKey(mapKey, out key))
            {
                // The handle is closed before returning Refused, so the file is not held open for
                // a bundle that will not load.
                fs.Dispose();
                NoteNoKey(mapKey, navMesh, filePath);
                _env.LogError(NoKeyLine(mapKey, servedKey, navMesh));
                return Refused(filePath, mapKey, servedKey, navMesh);
            }

            try
            {
                Crypto.ICryptoProvider provider = Provider();
                var stream = new Crypto.AmpbReadStream(fs, mapKey, key, provider, CacheSlots, disposeSource: false);
                return new PreparedBundle(PreparedKind.Encrypted, filePath, mapKey, servedKey, navMesh, stream);
            }
            catch (Crypto.AmpbException ex)
            {
                // A malformed AMPB header or layout is recorded as BundleInvalid rather than
                // unreadable.
                NoteBundleProblem(mapKey, navMesh, MapLoadFailureKind.BundleInvalid, filePath, ex.Message);
                _env.LogError(RefusedLine(filePath, mapKey, servedKey, navMesh, "is not a valid map bundle", ex.Message));
            }
            catch (Exception ex)
            {
                // Any other failure while building the stream is recorded as BundleUnreadable,
                // with the exception type in the detail.
                fs.Dispose();
                NoteBundleProblem(mapKey, navMesh, MapLoadFailureKind.BundleUnreadable, filePath,
                    ex.GetType().Name + ": " + ex.Message);
                _env.LogError(RefusedLine(filePath, mapKey, servedKey, navMesh, "cannot be read",
                    ex.GetType().Name + ": " + ex.Message));
            }
            return Refused(filePath, mapKey, servedKey, navMesh);
        }

        /// <summary>Records a bundle-file failure; bundle and navmesh bundle both.</summary>
        private void NoteBundleProblem(string mapKey, bool navMesh, MapLoadFailureKind kind, string filePath, string detail)
        {
            string file = FileNameOf(filePath);
            if (navMesh)
            {
                // Navmesh records only tell missing from invalid, so BundleUnreadable and
                // BundleInvalid both map to Invalid.
                var cause = kind == MapLoadFailureKind.BundleMissing ? NavMeshCause.Missing : NavMeshCause.Invalid;
                NoteSafe(f => f.NoteNavMesh(mapKey, cause, detail, file));
            }
            else
            {
                NoteSafe(f => f.NoteBundle(mapKey, kind, file, detail));
            }
        }

        /// <summary>Records the gate's refusal, preferring the cached derivation verdict when there is one.</summary>
        private void NoteNoKey(string mapKey, bool navMesh, string filePath)
        {
            KeyEntry entry;
            // A missing entry means TryGetKey stopped before deriving, which happens when the
            // installation was not verified.
            lock (_sync) _cache.TryGetValue(mapKey, out entry);
            string file = FileNameOf(filePath);
            if (entry == null)
            {
                const string detail = "the Arena installation was not verified";
                if (navMesh) NoteSafe(f => f.NoteNavMesh(mapKey, NavMeshCause.Unverified, detail, file));
                else NoteSafe(f => f.NoteGateRefused(mapKey, detail, file));
                return;
            }
            // For navmesh bundles the recorded file is the key file named in the cached entry, not
            // the bundle file.
            if (navMesh) NoteSafe(f => f.NoteNavMesh(mapKey, NavMeshCause.NoKey, entry.Detail, entry.KeyFile));
            else NoteSafe(f => f.NoteKey(mapKey, entry.Cause, entry.Detail, entry.BuiltFor,
                entry.InstalledVersion, entry.FailedPath, entry.KeyFile));
        }

        private static string FileNameOf(string filePath)
        {
            // Returns null instead of throwing when the path cannot be parsed.
            try { return System.IO.Path.GetFileName(filePath ?? ""); } catch { return null; }
        }

        private static PreparedBundle Refused(string filePath, string mapKey, string servedKey, bool navMesh)
        {
            return new PreparedBundle(PreparedKind.Refused, filePath, mapKey, servedKey, navMesh, null);
        }

        /// <summary>
        /// Cached verdict of one derivation. Only Ok and Key matter on success; the other fields
        /// describe a failure for the failure record.
        /// </summary>
        private sealed class KeyEntry
        {
            internal bool Ok;
            internal byte[] Key;
            internal Crypto.KeyFailure Cause;
            internal string Detail;
            /// <summary>Arena build the key was made for.</summary>
            internal string BuiltFor;
            /// <summary>Arena build actually on disk.</summary>
            internal string InstalledVersion;
            /// <summary>Install-folder file that failed (<see cref="Crypto.KeyFailure.ArenaFileUnreadable"/>).</summary>
            internal string FailedPath;
            /// <summary>Key file name (never the full path).</summary>
            internal string KeyFile;
        }

        #region Pure lines

        /// <summary>
        /// Sizes use decimal megabytes with one digit and the invariant culture. For example,
        /// 2,500,000 bytes hashed prints as "2.5 MB".
        /// </summary>
        internal static string DerivedLine(string mapKey, Crypto.KeyResolution resolution)
        {
            return $"{KeyTag} key for '{mapKey}' derived in "
                + $"{resolution.Ms.ToString(System.Globalization.CultureInfo.InvariantCulture)} ms "
                + $"({resolution.FilesHashed.ToString(System.Globalization.CultureInfo.InvariantCulture)} files, "
                + $"{(resolution.BytesHashed / 1e6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} MB sampled of "
                + $"{(resolution.BytesListed / 1e6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} MB, "
                + $"built for Arena {resolution.BuiltFor}, crypto: {resolution.Provider})";
        }

        internal static string FailureLine(string mapKey, Crypto.KeyResolution resolution, string keyFilePath, string installPath)
        {
            return FailureLine(mapKey, resolution.Detail, resolution.Cause, keyFilePath, installPath, resolution);
        }

        /// <summary>
        /// Fail only ever passes Internal, which takes the default branch. The other branches come
        /// through the overload that carries a resolution.
        /// </summary>
        private static string FailureLine(string mapKey, string detail, Crypto.KeyFailure cause,
            string keyFilePath, string installPath, Crypto.KeyResolution resolution = null)
        {
            string line = KeyTag + " key for '" + mapKey + "' unavailable: ";
            switch (cause)
            {
                case Crypto.KeyFailure.KeyFileMissing:
                    return line + $"key file '{keyFilePath}' is missing; reinstall ArenaMapPort (the keys folder belongs to the release)";
                case Crypto.KeyFailure.KeyFileInvalid:
                    return line + $"key file '{keyFilePath}' is not valid ({detail}); reinstall ArenaMapPort";
                case Crypto.KeyFailure.ArenaFileUnreadable:
                    // With no resolution the failed path prints as an empty quote.
                    return line + $"Arena file '{resolution?.FailedPath}' cannot be read in {installPath} ({detail})";
                case Crypto.KeyFailure.SizeDiffers:
                    return line + SizeDiffersText(resolution);
                case Crypto.KeyFailure.ContentDiffers:
                    return line + "the Arena files have the listed sizes but do not unlock the key "
                        + "(another build with equal sizes, or modified files)";
                default:
                    return line + $"key derivation failed ({detail})";
            }
        }

        /// <summary>
        /// The size verdict, naming the file that failed. When the installed build is the one the key
        /// was made for, the installed copy has changed files; otherwise it is a different build and a
        /// keys update is needed.
        /// </summary>
        private static string SizeDiffersText(Crypto.KeyResolution r)
        {
            string actual = r.ActualSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string expected = r.ExpectedSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: installed "A" and built for "A" means the installed copy has changed files.
            // Installed "B" means a different build that needs a keys update.
            bool sameBuild = !string.IsNullOrEmpty(r.InstalledVersion)
                && string.Equals(r.InstalledVersion, r.BuiltFor, System.StringComparison.Ordinal);
            if (sameBuild)
            {
                return $"Arena file '{r.FailedPath}' differs in size from the key file ("
                    + $"{actual} against {expected} bytes, Arena {r.InstalledVersion})";
            }
            // An unknown installed version is described as "another build".
            string installedText = string.IsNullOrEmpty(r.InstalledVersion) ? "another build" : r.InstalledVersion;
            return $"the maps were built for Arena {r.BuiltFor} but {installedText} is installed "
                + $"('{r.FailedPath}' is {actual} bytes there, {expected} expected); a keys update for this Arena build is needed";
        }

        /// <summary>
        /// Logged right after the key failure line that TryGetKey's derivation wrote, if there was
        /// one. This line only names the bundle that was refused.
        /// </summary>
        internal static string NoKeyLine(string mapKey, string servedKey, bool navMesh)
        {
            // The key line above already says why; this names what was refused.
            return navMesh
                ? NavMeshTag + " navmesh bundle for '" + mapKey + "' not loaded: no key (see the line above)"
                : BundlesTag + " '" + servedKey + "' not served: no key for '" + mapKey + "' (see the line above)";
        }

        internal static string RefusedLine(string filePath, string mapKey, string servedKey, bool navMesh,
            string problem, string reason)
        {
            // Names only the file, never the full path; a null path gives an empty name.
            string file = System.IO.Path.GetFileName(filePath ?? "");
            return navMesh
                ? NavMeshTag + " navmesh bundle for '" + mapKey + "' not loaded: '" + file + "' " + problem + " (" + reason + ")"
                : BundlesTag + " '" + servedKey + "' not served: '" + file + "' " + problem + " (" + reason + ")";
        }

        internal static string LoadedLine(PreparedBundle bundle, long fileBytes)
        {
            // Navmesh bundles are named by map key, other bundles by the name they are served
            // under.
            string prefix = bundle.NavMesh
                ? NavMeshTag + " loaded navmesh bundle for '" + bundle.MapKey + "'"
                : BundlesTag + " loaded '" + bundle.ServedKey + "'";
            // Encrypted bundles report the stream's plaintext length, AMPB version and chunk
            // count. Plain bundles report the byte count passed in, which is -1 when the loader
            // could not read the file length.
            string detail = bundle.Kind == PreparedKind.Encrypted
                ? bundle.Stream.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes plaintext, encrypted AMPB v"
                    + bundle.Stream.Header.Version.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", "
                    + bundle.Stream.Header.ChunkCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " chunks"
                : fileBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes, plaintext bundle, not encrypted";
            return prefix + " from '" + bundle.FilePath + "' (" + detail + ")";
        }

        #endregion
    }
}
