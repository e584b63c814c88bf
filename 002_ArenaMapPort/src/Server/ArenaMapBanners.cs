using ArenaMapPort.Shared;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Spt.Tables;

namespace ArenaMapPort.Server;

/// <summary>
/// Maps a map to its banner id and image file, and builds the banner entry and locale texts. A map
/// with no entry in ByMapKey gets no banner and no locale text.
/// </summary>
public static class ArenaMapBanners
{
    public sealed record Descriptor(string Id, string FileStem);

    public readonly record struct Resolved(Banner Banner, string RouteKey, string FilePath);

    private static readonly IReadOnlyDictionary<string, Descriptor> ByMapKey = new Dictionary<string, Descriptor>
    {
        [ArenaMapRegistry.Equator.Key] = new("arena_equator_banner", "arena_equator"),
        [ArenaMapRegistry.Bay5.Key] = new("arena_bay5_banner", "arena_bay5"),
        [ArenaMapRegistry.AirPit.Key] = new("arena_airpit_banner", "arena_airpit"),
        [ArenaMapRegistry.Bowl.Key] = new("arena_bowl_banner", "arena_bowl"),
    };

    // JPEG is tried first; a PNG image is also accepted so either on-disk
    // format is found.
    private static readonly string[] Extensions = ["jpg", "jpeg", "png"];

    public static Descriptor? For(ArenaMapDescriptor map) => ByMapKey.GetValueOrDefault(map.Key);

    /// <summary>
    /// Returns null silently when the map has no descriptor, and null with a warning when no image
    /// exists. The first extension found wins, so the order of Extensions decides between files.
    /// </summary>
    public static Resolved? Resolve(ArenaMapDescriptor map, string bannersDir, Action<string> warn)
    {
        var banner = For(map);
        if (banner is null)
            return null;

        foreach (string extension in Extensions)
        {
            string fileName = $"{banner.FileStem}.{extension}";
            // For Equator this tries arena_equator.jpg, then .jpeg, then .png. A png hit gives
            // File "arena_equator.png", Path "banners/arena_equator.png" and RouteKey
            // "/files/banners/arena_equator".
            string filePath = Path.Combine(bannersDir, fileName);
            if (File.Exists(filePath))
            {
                // Path is exactly banners/fileName: the client joins Path and File,
                // so a prefixed Path would request banners/banners/...
                string routePath = "banners/" + fileName;
                return new Resolved(
                    Banner: new Banner
                    {
                        Id = banner.Id,
                        Picture = new Pic { File = fileName, Path = routePath, Rcid = "", Type = "banners" },
                    },
                    // One route per map, routed to the single shared file.
                    RouteKey: "/files/banners/" + banner.FileStem,
                    FilePath: filePath);
            }
        }

        // Graceful degradation: an empty Banners array, which the SPT client
        // treats as a valid loaded list (falls back to its default picture).
        warn($"{map.Key}: no banner image under {bannersDir} ({banner.FileStem}.{{jpg|jpeg|png}}) — " +
             "Banners left empty, location-select shows the client's default picture " +
             "(run tools/extract/extract_banners.py to populate it)");
        return null;
    }

    /// <summary>
    /// Adds this mod's banner name and description to the given locale
    /// dictionary, leaving entries that already exist untouched.
    /// </summary>
    public static GlobalLocaleDictionary? ApplyLocale(GlobalLocaleDictionary? locale, ArenaMapDescriptor map, string? description = null)
    {
        // A null locale comes back unchanged, so callers can always assign the result.
        if (locale is null)
            return locale;

        var banner = For(map);
        if (banner is null)
            return locale;

        // For Equator the keys are "arena_equator_banner Name" and "arena_equator_banner
        // Description". A null description falls back to map.LocaleDescription.
        if (!locale.ContainsKey($"{banner.Id} Name"))
            locale[$"{banner.Id} Name"] = map.LocaleName;
        if (!locale.ContainsKey($"{banner.Id} Description"))
            locale[$"{banner.Id} Description"] = description ?? map.LocaleDescription;

        return locale;
    }
}
