/*
 * Gathers the results of one map-package availability check into a single input object, then turns
 * them into notice choices and log text. Build fills in a default gate and map list, and
 * OfferedKeys reduces the server's enabled locations to registry keys. From that offer,
 * MapAvailabilityInput splits the maps into a missing set and an in-scope set. NeedsProbe decides
 * whether a server probe is owed, and ScanFiles checks each in-scope map's files. WithProbe and
 * WithFiles fold those later results back in as new copies, while ClassifyClient and the Describe
 * methods read the finished input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client {
    // One map-package check's results, carried together. WithProbe/WithFiles
    // build a copy with that one result replaced.
    internal sealed class MapAvailabilityInput {
        /// <summary>
        /// A null map list or hook list becomes an empty array, and a null probe becomes
        /// ProbeView.NotAsked, so later enumeration and LogCode reads need no null checks. Offered
        /// and Files stay null on purpose, because null there means unknown or not scanned.
        /// </summary>
        internal MapAvailabilityInput(GateSnapshot gate, IReadOnlyList<MapInfo> maps, IReadOnlyList<string> offered,
                ProbeView probe, FileScan files, IReadOnlyList<string> skippedHooks, string clientVersion, bool noticesEnabled) {
            Gate = gate;
            Maps = maps ?? new MapInfo[0];
            Offered = offered;
            Probe = probe ?? ProbeView.NotAsked;
            Files = files;
            SkippedHooks = skippedHooks ?? new string[0];
            ClientVersion = clientVersion;
            NoticesEnabled = noticesEnabled;
        }

        internal GateSnapshot Gate { get; }
        internal IReadOnlyList<MapInfo> Maps { get; }
        // null when the server's offered locations are unknown.
        internal IReadOnlyList<string> Offered { get; }
        internal ProbeView Probe { get; }
        internal FileScan Files { get; }
        internal IReadOnlyList<string> SkippedHooks { get; }
        internal string ClientVersion { get; }
        internal bool NoticesEnabled { get; }
        internal bool OfferedKnown { get { return Offered != null; } }
        /// <summary>
        /// An unknown offer yields an empty list, so no map counts as missing until the server's
        /// offer is known. For example, registry maps A, B and C with offer [A] give B and C.
        /// </summary>
        internal IReadOnlyList<MapInfo> MissingMaps {
            get {
                var missing = new List<MapInfo>();
                if (this.Offered == null) return missing;
                foreach (var map in this.Maps) {
                    if (!this.Offered.Contains(map.Key)) missing.Add(map);
                }
                return missing;
            }
        }
        // The maps the file check and the log describe: the offered ones when the
        // server's offer is known, otherwise every registry map.
        internal IReadOnlyList<MapInfo> ScopeMaps {
            get {
                if (this.Offered == null) return this.Maps;
                var scope = new List<MapInfo>();
                foreach (var map in this.Maps) {
                    if (this.Offered.Contains(map.Key)) scope.Add(map);
                }
                return scope;
            }
        }
        /// <summary>
        /// Every other field is passed through unchanged, so the original input is left as it was
        /// and only the copy carries the new probe.
        /// </summary>
        internal MapAvailabilityInput WithProbe(ProbeView probe) {
            return new MapAvailabilityInput(this.Gate, this.Maps, this.Offered, probe, this.Files, this.SkippedHooks, this.ClientVersion, this.NoticesEnabled);
        }
        internal MapAvailabilityInput WithFiles(FileScan files) {
            return new MapAvailabilityInput(this.Gate, this.Maps, this.Offered, this.Probe, files, this.SkippedHooks, this.ClientVersion, this.NoticesEnabled);
        }
    }

    // Assembles the availability input and describes it for notices and the log.
    internal static class MapNoticeInputs {
        internal const string BundlesFolder = "bundles";
        // Registry keys the server offers as enabled locations; null when no
        // locations are known.
        internal static IReadOnlyList<string> OfferedKeys(IReadOnlyList<MapInfo> maps, IEnumerable<OfferedLocation> locations) {
            if (locations == null) return null;
            var wire = new HashSet<string>(StringComparer.Ordinal);
            foreach (var location in locations) {
                if (location == null || !location.Enabled || string.IsNullOrEmpty(location.Id)) continue;
                wire.Add(location.Id);
            }
            var offered = new List<string>();
            if (maps != null) {
                foreach (var map in maps) {
                    if (wire.Contains(map.Key)) offered.Add(map.Key);
                }
            }
            return offered;
        }

        internal static MapAvailabilityInput Build(GateSnapshot gate, IReadOnlyList<MapInfo> maps, IEnumerable<OfferedLocation> locations,
                FileScan files, ProbeView probe, IReadOnlyList<string> skippedHooks, string clientVersion, bool noticesEnabled) {
            // A missing gate is treated as NotStarted, so ClassifyClient will report
            // ClientCheckFailed for it.
            if (gate == null) gate = GateSnapshot.From(GateState.NotStarted, null, null);
            if (maps == null) maps = MapInfo.FromRegistry();
            return new MapAvailabilityInput(gate, maps, OfferedKeys(maps, locations), probe, files, skippedHooks, clientVersion, noticesEnabled);
        }

        // A probe is owed only for a verified client whose known server offer
        // lacks some registry maps.
        internal static bool NeedsProbe(MapAvailabilityInput input) {
            // Example: a verified gate with offer [A] out of maps A and B owes a probe, while the
            // same gate with an unknown offer does not.
            return input != null && input.Gate != null && input.Gate.Verified && input.OfferedKnown && input.MissingMaps.Count > 0;
        }

        // Picks the client notice for the gate's state and cause; false when no
        // notice is due (the check is still running or has verified the install).
        internal static bool ClassifyClient(GateSnapshot gate, out NoticeId id, out NoticeWhy why) {
            // These defaults are what a null gate returns: a ClientCheckFailed notice with no
            // cause.
            id = NoticeId.ClientCheckFailed;
            why = NoticeWhy.None;
            if (gate == null) return true;
            switch (gate.State) {
                case GateState.Running:
                case GateState.Verified:
                    return false;
                case GateState.TimedOut:
                    id = NoticeId.ClientCheckSlow;
                    return true;
                case GateState.NotStarted:
                case GateState.CheckFailed:
                    id = NoticeId.ClientCheckFailed;
                    return true;
                // States not listed above are resolved by the install cause, and a cause outside
                // the listed ones falls back to ClientCheckFailed.
                default:
                    switch (gate.Cause) {
                        case ArenaInstallCause.NotRegistered:
                            id = NoticeId.ClientNoArena;
                            return true;
                        case ArenaInstallCause.RegistryUnavailable:
                            id = NoticeId.ClientRegistryUnreadable;
                            return true;
                        case ArenaInstallCause.FolderMissing:
                        case ArenaInstallCause.NotArenaFolder:
                        case ArenaInstallCause.ManifestMissing:
                        case ArenaInstallCause.ManifestInvalid:
                            // The same folder or manifest causes produce different notices
                            // depending on whether the location came from an override.
                            id = gate.OverrideSource ? NoticeId.ClientLocationOverride : NoticeId.ClientArenaUnusable;
                            // ManifestMissing and ManifestInvalid both fall through to
                            // MissingManifest.
                            why = gate.Cause == ArenaInstallCause.FolderMissing ? NoticeWhy.FolderMissing
                                : gate.Cause == ArenaInstallCause.NotArenaFolder ? NoticeWhy.MissingExecutable
                                : NoticeWhy.MissingManifest;
                            return true;
                        case ArenaInstallCause.FilesMismatch:
                            id = NoticeId.ClientIncomplete;
                            return true;
                        default:
                            id = NoticeId.ClientCheckFailed;
                            return true;
                    }
            }
        }

        // Lists the missing files of each map in scope and the maps they affect.
        internal static FileScan ScanFiles(string pluginDirectory, IReadOnlyList<MapInfo> scope, IFileProbe files) {
            // Missing names and affected maps accumulate across all maps, and checkedMaps counts
            // each map once its check begins.
            var missing = new List<string>();
            var affected = new List<string>();
            int checkedMaps = 0;
            try {
                if (files == null) files = new DiskFileProbe();
                string plugin = pluginDirectory ?? ".";
                string bundles = Path.Combine(plugin, MapNoticeInputs.BundlesFolder);
                string keys = Path.Combine(plugin, "keys");
                if (scope != null) {
                    foreach (var map in scope) {
                        checkedMaps++;
                        int before = missing.Count;
                        // Preset, scenes and nav-mesh files are looked up under the bundles
                        // folder, while the sidecar file sits directly in the plugin directory.
                        string preset = Path.Combine(bundles, map.PresetFile);
                        bool bundle = files.Exists(preset);
                        if (!bundle) missing.Add(map.PresetFile);
                        if (!files.Exists(Path.Combine(bundles, map.ScenesFile))) missing.Add(map.ScenesFile);
                        if (!files.Exists(Path.Combine(bundles, map.NavMeshFile))) missing.Add(map.NavMeshFile);
                        if (!files.Exists(Path.Combine(plugin, map.SidecarFile))) missing.Add(map.SidecarFile);
                        // A key file is only required when the preset exists and passes IsAmpb, so
                        // a missing preset never adds a key entry as well.
                        if (bundle && files.IsAmpb(preset)) {
                            string key = map.Key + ".json";
                            if (!files.Exists(Path.Combine(keys, key))) missing.Add(key);
                        }
                        // Comparing against the count taken before this map adds the map name
                        // once, however many of its files are missing. For example, missing scenes
                        // and nav-mesh files add two file entries but one name.
                        if (missing.Count > before) affected.Add(map.Name);
                    }
                }
            } catch {
                // Return whatever was counted so far.
            }
            // After an exception, checkedMaps still includes the map whose check was interrupted.
            return new FileScan(checkedMaps, missing, affected);
        }

        internal static string JoinNames(IEnumerable<string> names) {
            return string.Join(", ", names ?? new string[0]);
        }

        internal static string DescribeOffered(MapAvailabilityInput input) {
            // An unknown offer renders like "offered=?/5"; a known one renders like "offered=2/5
            // [a,b]".
            if (input.Offered == null) return "offered=?/" + input.Maps.Count;
            return "offered=" + input.Offered.Count + "/" + input.Maps.Count + " [" + string.Join(",", input.Offered) + "]";
        }

        internal static string DescribeFiles(MapAvailabilityInput input) {
            // A null scan prints "skipped", which keeps a check that never ran apart from one that
            // found nothing missing.
            if (input.Files == null) return "skipped";
            if (input.Files.MissingCount == 0) return "ok";
            return input.Files.MissingCount + " missing";
        }

        internal static string DescribeAvailability(MapAvailabilityInput input) {
            // Output reads like "availability: arena=X, offered=…, files=ok, server=Y", and the
            // skipped-hooks part appears only when hooks were skipped.
            var text = new StringBuilder("availability: arena=");
            text.Append(input.Gate.AvailabilityCode).Append(", ").Append(DescribeOffered(input))
                .Append(", files=").Append(DescribeFiles(input)).Append(", server=").Append(input.Probe.LogCode);
            if (input.SkippedHooks.Count > 0) {
                text.Append(", skipped hooks=").Append(string.Join(",", input.SkippedHooks));
            }
            return text.ToString();
        }

        internal static string DescribeSummary(MapAvailabilityInput input) {
            // Produces a shorter one-line form, for example "client=X server=Y offered=?/5".
            string offered = input.Offered == null ? "?" : input.Offered.Count.ToString();
            return "client=" + input.Gate.LogCode + " server=" + input.Probe.LogCode
                + " offered=" + offered + "/" + input.Maps.Count;
        }
    }
}
