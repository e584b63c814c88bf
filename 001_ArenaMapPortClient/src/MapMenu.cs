using System.Collections.Generic;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>One real Arena map's static identity (an overlay menu identity).</summary>
    internal sealed class MapInfo
    {
        internal MapInfo(string key, string name, string presetFile, string scenesFile, string navMeshFile, string sidecarFile)
        {
            Key = key;
            Name = name;
            PresetFile = presetFile;
            ScenesFile = scenesFile;
            NavMeshFile = navMeshFile;
            SidecarFile = sidecarFile;
        }

        internal string Key { get; }

        /// <summary>Locale-derived display name, with the "Arena:" scheme stripped.</summary>
        internal string Name { get; }

        internal string PresetFile { get; }
        internal string ScenesFile { get; }
        internal string NavMeshFile { get; }
        internal string SidecarFile { get; }

        /// <summary>The per-map sidecar naming rule.</summary>
        internal static string SidecarFileName(string key) => "material-shaders." + key + ".json";

        /// <summary>Locale value, trimmed, with a leading "Arena:" scheme prefix stripped.</summary>
        internal static string DisplayName(string localeName)
        {
            // A null locale name yields an empty display name.
            var trimmed = (localeName ?? "").Trim();
            if (trimmed.StartsWith("Arena:", System.StringComparison.Ordinal))
            {
                // Only one exact-case prefix is removed, e.g. " Arena: Bowl " becomes "Bowl";
                // "arena: Bowl" is kept whole.
                trimmed = trimmed.Substring("Arena:".Length).Trim();
            }

            return trimmed;
        }

        internal static MapInfo From(ArenaMapDescriptor map)
            => new MapInfo(map.Key, DisplayName(map.LocaleName), map.PresetBundleFileName, map.ScenesBundleFileName, map.NavMeshBundleFileName, SidecarFileName(map.Key));

        /// <summary>
        /// The registry map set, in <see cref="ArenaMapRegistry.All"/> order.
        /// </summary>
        internal static IReadOnlyList<MapInfo> FromRegistry()
        {
            var maps = new List<MapInfo>();
            foreach (var map in ArenaMapRegistry.All)
            {
                maps.Add(From(map));
            }

            return maps;
        }
    }

    /// <summary>One entry of a raid server's offered-locations payload.</summary>
    internal sealed class OfferedLocation
    {
        internal OfferedLocation(string id, bool enabled)
        {
            Id = id;
            Enabled = enabled;
        }

        internal string Id { get; }
        internal bool Enabled { get; }
    }
}
