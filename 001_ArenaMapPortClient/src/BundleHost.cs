using System;
using System.Collections.Generic;
using System.IO;
using ArenaMapPort.Crypto;
using ArenaMapPort.Shared;
using EFT.AssetsManager;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Serves our map AssetBundles to the game's BundlesManager when it asks for them.
    /// Encrypted bundles are handed to Unity as a stream (AssetBundle.LoadFromStream), so no
    /// decrypted copy is written to disk; plain bundles are loaded with AssetBundle.LoadFromFile.
    /// Every encrypted stream is tracked until its bundle is no longer served, then reported and disposed.
    /// </summary>
    internal static class BundleHost
    {
        private static Dictionary<string, string> _ourBundles;
        private static Dictionary<string, string> _ourMapKeys;        // served bundle name -> our map key

        private static string PluginDir => Path.GetDirectoryName(typeof(BundleHost).Assembly.Location) ?? ".";
        private static string BundlesDir => Path.Combine(PluginDir, "bundles");

        /// <summary>
        /// Builds both lookup tables on the first call and reuses them afterwards, so _ourMapKeys
        /// is filled whenever _ourBundles is.
        /// </summary>
        private static Dictionary<string, string> OurBundles()
        {
            if (_ourBundles != null) return _ourBundles;
            // Bundle names are matched ignoring case, so the game's request need not match the
            // registry's casing.
            _ourBundles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _ourMapKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in ArenaMapRegistry.All)
            {
                // Indexer assignment instead of Add: a key repeated across maps keeps the last
                // map's path and map key instead of throwing.
                _ourBundles[d.PresetBundleKey] = Path.Combine(BundlesDir, d.PresetBundleFileName);
                _ourBundles[d.ScenesBundleKey] = Path.Combine(BundlesDir, d.ScenesBundleFileName);
                _ourBundles[d.NavMeshBundleKey] = Path.Combine(BundlesDir, d.NavMeshBundleFileName);
                _ourMapKeys[d.PresetBundleKey] = d.Key;
                _ourMapKeys[d.ScenesBundleKey] = d.Key;
                _ourMapKeys[d.NavMeshBundleKey] = d.Key;
            }
            return _ourBundles;
        }

        /// <summary>If the bundle name is one of ours and not loaded yet, loads it from our folder
        /// and registers it in manager._bundles.</summary>
        internal static void TryServe(BundlesManager manager, string bundleName)
        {
            // Empty names and a missing manager are ignored silently; only our own names lead to
            // logging.
            if (manager == null || string.IsNullOrEmpty(bundleName)) return;
            if (!OurBundles().TryGetValue(bundleName, out var filePath)) return; // not one of ours
            // Without a verified installation nothing is loaded.
            if (!ArenaInstallationGate.EnsureVerified())
            {
                NoteFailure(bundleName, MapLoadFailureKind.GateRefused, ArenaInstallationGate.Reason);
                Plugin.Log.LogError(ArenaInstallationGate.NotServedMessage(bundleName));
                return;
            }
            // Runs before the already-loaded check so streams of bundles unloaded since the last
            // request are released even when this request loads nothing.
            MaintainStreams();
            if (manager._bundles.ContainsKey(bundleName)) return; // already in memory: nothing to do
            if (!File.Exists(filePath))
            {
                NoteFailure(bundleName, MapLoadFailureKind.BundleMissing, "the file is missing");
                Plugin.Log.LogError($"[Bundles] '{bundleName}' expected at '{filePath}' but the file is missing");
                return;
            }
            // Always found here, since both tables are filled together.
            _ourMapKeys.TryGetValue(bundleName, out var mapKey);

            PreparedBundle prepared;
            AssetBundle bundle = LoadAssetBundle(filePath, mapKey, bundleName, false, out prepared);
            if (bundle == null) return; // already logged

            var reference = new BundlesManager.AssetBundleReference(bundle) { Counter = 0 };
            // Registered before tracking, so the liveness test below is true from the start.
            manager._bundles[bundleName] = reference;

            // The stream stays alive as long as our reference is the one registered under this name.
            BundleKeyResolver.Default.Streams.Track(prepared, () => IsStillServed(manager, bundleName, bundle));
        }

        /// <summary>
        /// Records a failure against its map only for our bundle names; any exception is swallowed
        /// so recording never stops the caller from logging and returning.
        /// </summary>
        private static void NoteFailure(string bundleName, MapLoadFailureKind kind, string detail)
        {
            string mapKey, file;
            try
            {
                if (_ourMapKeys == null || !_ourMapKeys.TryGetValue(bundleName, out mapKey)) return;
                _ourBundles.TryGetValue(bundleName, out var path);
                file = Path.GetFileName(path ?? "");
                BundleKeyResolver.Default.NoteSafe(failures => failures.NoteBundle(mapKey, kind, file, detail));
            }
            catch { }
        }

        /// <summary>
        /// NavMesh load failures are recorded as a damaged navmesh, all others as a failed bundle
        /// load.
        /// </summary>
        private static void NoteLoadFailure(BundleKeyResolver resolver, string mapKey, bool navMesh,
                                            string filePath, string detail)
        {
            string file;
            try
            {
                file = Path.GetFileName(filePath ?? "");
                if (navMesh) resolver.NoteSafe(failures => failures.NoteNavMesh(mapKey, NavMeshCause.Damaged, detail, file));
                else resolver.NoteSafe(failures => failures.NoteBundle(mapKey, MapLoadFailureKind.BundleLoadFailed, file, detail));
            }
            catch { }
        }

        /// <summary>
        /// True while the reference we created is still the one registered in the manager under this name.
        /// </summary>
        private static bool IsStillServed(BundlesManager manager, string bundleName, AssetBundle bundle)
        {
            // Unity's overloaded null comparison is also true for a destroyed AssetBundle, so an
            // unloaded bundle counts as no longer served.
            if (bundle == null) return false;
            // A different reference under the same name means ours was replaced, and its stream
            // may be released.
            return manager._bundles.TryGetValue(bundleName, out var current)
                && ReferenceEquals(current.AssetBundle, bundle);
        }

        /// <summary>
        /// Central entry point used by bundle and navmesh serving: picks the encrypted or plain path,
        /// loads the bundle and logs its description. Returns null when the bundle cannot be served
        /// (already logged).
        /// </summary>
        internal static AssetBundle LoadAssetBundle(string filePath, string mapKey, string servedKey,
                                                    bool navMesh, out PreparedBundle prepared)
        {
            var context = navMesh ? "[NavMesh]" : "[Bundles]";
            var resolver = BundleKeyResolver.Default;
            prepared = resolver.Prepare(filePath, mapKey, servedKey, navMesh);
            // Null out the result so callers never track or dispose anything for an unreadable
            // file.
            if (prepared.Kind == PreparedKind.Unreadable) { prepared = null; return null; }

            bool encrypted = prepared.Kind == PreparedKind.Encrypted;
            string api = encrypted ? "AssetBundle.LoadFromStream" : "AssetBundle.LoadFromFile";
            AssetBundle bundle;
            try
            {
                if (encrypted)
                {
                    prepared.Stream.Position = 0;
                    // CRC 0 skips the CRC check; 1048576 is the managed read buffer size, 1 MiB.
                    bundle = AssetBundle.LoadFromStream(prepared.Stream, 0, 1048576);
                }
                else
                {
                    bundle = AssetBundle.LoadFromFile(filePath);
                }
            }
            catch (Exception e)
            {
                // Report before Dispose: once the stream is disposed its first integrity error can
                // no longer be read.
                resolver.Streams.ReportError(prepared);
                NoteLoadFailure(resolver, mapKey, navMesh, filePath, e.GetType().Name + ": " + e.Message);
                Plugin.Log.LogError($"{context} failed to load '{filePath}': {e.GetType().Name}: {e.Message}");
                // For a plain bundle Stream is null, so this releases nothing.
                prepared.Dispose();
                prepared = null;
                return null;
            }
            if (bundle == null)
            {
                resolver.Streams.ReportError(prepared); // an integrity failure may explain the null
                NoteLoadFailure(resolver, mapKey, navMesh, filePath, api + " returned null");
                Plugin.Log.LogError(
                    $"{context} {api} returned null for '{filePath}' (wrong BuildTarget, or a corrupt/incompatible file?)");
                prepared.Dispose();
                prepared = null;
                return null;
            }
            // A length of -1 means the file size could not be read.
            Plugin.Log.LogDebug(BundleKeyResolver.LoadedLine(prepared, SafeFileLength(filePath)));
            return bundle;
        }

        /// <summary>Logs the statistics of every stream still tied to the map with this key.</summary>
        internal static void LogStreamStats(string mapKey, string reason)
        {
            try { BundleKeyResolver.Default.Streams.LogStats(mapKey, reason); }
            catch (Exception e) { Plugin.Log.LogDebug($"[Bundles] stream statistics failed ({e.GetType().Name}: {e.Message})"); }
        }

        private static void MaintainStreams()
        {
            // Housekeeping failures are only logged at debug level, so they never stop a bundle
            // from being served.
            try { BundleKeyResolver.Default.Streams.Maintain(); }
            catch (Exception e) { Plugin.Log.LogDebug($"[Bundles] stream housekeeping failed ({e.GetType().Name}: {e.Message})"); }
        }

        private static long SafeFileLength(string path)
        {
            try { return new FileInfo(path).Length; }
            catch { return -1; }
        }
    }
}
