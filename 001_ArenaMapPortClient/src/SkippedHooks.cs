/*
 * Keeps a lock-guarded record of skipped hook targets as short "Type.Method" names, without
 * duplicates and in first-seen order. A second list holds the ones that match either critical pair
 * (bundle serving or nav-mesh init). Readers get array snapshots.
 */
using System;
using System.Collections.Generic;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Records the hook targets that were skipped, and which of them are
    /// critical for the map.
    /// </summary>
    internal static class SkippedHooks
    {
        internal const string BundleServingType = "EFT.AssetsManager.BundlesManager";
        internal const string BundleServingMethod = "LoadBundleAsync";
        internal const string NavMeshType = "EFT.BotsController";
        internal const string NavMeshMethod = "Init";

        private static readonly object Sync = new object();
        private static readonly List<string> All = new List<string>();
        private static readonly List<string> Critical = new List<string>();

        internal static void Record(string declaringTypeFullName, string methodName)
        {
            try
            {
                string typeName = declaringTypeFullName ?? "?";
                string method = methodName ?? "?";
                // Example: "EFT.AssetsManager.BundlesManager" with "LoadBundleAsync" is stored as
                // "BundlesManager.LoadBundleAsync". Criticality is checked on the full type name,
                // not this short form.
                string target = ShortName(typeName) + "." + method;
                lock (Sync)
                {
                    // Contains keeps each target once and preserves the first-seen order.
                    if (!All.Contains(target)) All.Add(target);
                    if (IsMapCritical(typeName, method) && !Critical.Contains(target)) Critical.Add(target);
                }
            }
            catch { /* recording must never fail the caller */ }
        }

        internal static bool IsMapCritical(string declaringTypeFullName, string methodName)
        {
            // An exact ordinal match on both names is required; the "?" used for null names never
            // matches.
            return (string.Equals(declaringTypeFullName, BundleServingType, StringComparison.Ordinal) && string.Equals(methodName, BundleServingMethod, StringComparison.Ordinal)) ||
                   (string.Equals(declaringTypeFullName, NavMeshType, StringComparison.Ordinal) && string.Equals(methodName, NavMeshMethod, StringComparison.Ordinal));
        }

        /// <summary>
        /// Copies are taken under the lock, so callers can iterate while other threads keep
        /// recording.
        /// </summary>
        internal static IReadOnlyList<string> Targets() { lock (Sync) { return All.ToArray(); } }
        internal static IReadOnlyList<string> MapCritical() { lock (Sync) { return Critical.ToArray(); } }
        internal static void ResetForTests() { lock (Sync) { All.Clear(); Critical.Clear(); } }

        private static string ShortName(string fullName)
        {
            int dot = fullName.LastIndexOf('.');
            return dot >= 0 ? fullName.Substring(dot + 1) : fullName;
        }
    }
}
