using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SPTarkov.Common.Models.Logging;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Models.Spt.Tables;
using SPTarkov.Server.Core.Utils.Json;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Server;

public static class ArenaMapRegistration
{
    /// <summary>
    /// Location whose loot multipliers and scav raid time are copied for every new map, and whose
    /// brain rows every map except Equator borrows.
    /// </summary>
    public const string TemplateKey = "factory4_day";

    /// <summary>
    /// Throws rather than returns false, so a caller gets one exception for either kind of clash:
    /// the same dictionary key, or an existing base with the same IdField or Id.
    /// </summary>
    public static void EnsureAvailable(LocationTable table, ArenaMapDescriptor map)
    {
        var locations = table.GetDictionary();
        if (locations.ContainsKey(map.Key))
            throw new InvalidOperationException($"ArenaMapPort location key '{map.Key}' is already registered.");

        foreach (var (key, location) in locations)
        {
            // Entries without a base carry no identity to compare against.
            var baseLocation = location?.Base;
            if (baseLocation is null)
                continue;
            // IdField is compared exactly, but Id is compared to the map key ignoring case, so an
            // existing base Id of "Foo" blocks a key of "foo".
            if (baseLocation.IdField.ToString() == map.IdField ||
                string.Equals(baseLocation.Id, map.Key, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"ArenaMapPort location identity is already used by '{key}'.");
        }
    }

    /// <summary>
    /// Checks that the location's base has the key and IdField that BuildLocation stamps on it. It
    /// then repeats the availability check, so a clash added since the first check still throws
    /// before Add.
    /// </summary>
    public static void Register(LocationTable table, Location location, ArenaMapDescriptor map)
    {
        if (location.Base?.Id != map.Key || location.Base.IdField.ToString() != map.IdField)
            throw new InvalidOperationException($"ArenaMapPort base identity does not match {map.Key}'s descriptor.");
        EnsureAvailable(table, map);
        table.GetDictionary().Add(map.Key, location);
    }

    internal static async Task RegisterMapAsync(
        ArenaMapDescriptor map,
        MapRegistrationInputs inputs,
        ISptLogger<ArenaMapPortMod> logger,
        CancellationToken cancellationToken)
    {
        var bannersDir = Path.Combine(inputs.ModDir, "banners");
        var basePath = Path.Combine(inputs.ModDir, "db", map.DbBaseJsonPath);
        // Set only after Register succeeds, so an exception thrown by the status or log calls
        // after it does not overwrite "registered" with "failed".
        var registered = false;
        try
        {
            LocationBase? baseData;
            // A separate try lets a loader exception be recorded as a parse failure, while a null
            // result is recorded as a missing file.
            try
            {
                baseData = await inputs.LoadBase(basePath, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // base.json exists yet failed to parse: this one map is
                // down, the mod and its siblings are not. Distinct token so
                // "missing asset" and "present but corrupt" stay separable.
                logger.Error($"[ArenaMapPort] {map.Key}: {basePath} failed to parse — location NOT enabled: {ex.Message}");
                ArenaServerStatus.RecordMap(map.Key, "failed", "base_json_parse");
                return;
            }

            if (baseData is null)
            {
                logger.Error($"[ArenaMapPort] {map.Key}: could not load {basePath} — location NOT enabled");
                ArenaServerStatus.RecordMap(map.Key, "failed", "base_json_missing");
                return;
            }

            // Runs before BuildLocation stamps baseData and before any config dictionary is
            // written. A clash therefore stops here, and the outer catch records "registration".
            EnsureAvailable(inputs.LocationTable, map);
            // The returned Location holds this same baseData object, so the Banners assigned below
            // also appear in the registered location.
            var location = BuildLocation(baseData, map);
            ApplyLocationConfig(inputs.StaticLootMultiplier, inputs.LooseLootMultiplier,
                inputs.ScavRaidTimeMaps, inputs.CloneScavRaidTime, map);
            // Uses the bot maximum from base.json; a value of zero or less leaves the cap table
            // unchanged.
            ApplyBotCap(inputs.MaxBotCap, baseData.BotMax, map);
            ApplyBrainTable(inputs.AssaultBrainType, map);
            ApplyBrainTable(inputs.PlayerScavBrainType, map);
            ApplyPmcBrainTables(inputs.PmcType, map);

            // Surface base.json/descriptor exit-name drift in the log.
            var exitMismatches = ExitNameMismatches(baseData.Exits?.Select(e => e.Name), map);
            if (exitMismatches.Count > 0)
                logger.Warning($"[ArenaMapPort] {map.Key}: exit names differ between base.json and the client table — "
                               + string.Join(", ", exitMismatches));

            // Location-select banner: stage the per-map PNG through
            // AddImageRoute and point base.json's Banners at it. Soft-failure:
            // any error leaves the default banners and never blocks the map.
            try
            {
                // Resolve yields null when the map has no usable banner, and then the default
                // banners stay in place.
                if (ArenaMapBanners.Resolve(map, bannersDir, msg => logger.Warning($"[ArenaMapPort] {msg}")) is { } resolved)
                {
                    baseData.Banners = new List<Banner> { resolved.Banner };
                    inputs.AddImageRoute(resolved.RouteKey, resolved.FilePath);
                    logger.Debug($"[ArenaMapPort] {map.Key}: location-select banner wired ({resolved.RouteKey} -> {resolved.FilePath})");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.Warning($"[ArenaMapPort] {map.Key}: banner wiring failed (location-select falls back to the default art): {ex.Message}");
            }

            Register(inputs.LocationTable, location, map);
            registered = true;
            ArenaServerStatus.RecordMap(map.Key, "registered", "none");
            logger.Info($"[ArenaMapPort] {map.LocaleName} is available in location selection.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Catches failures from EnsureAvailable, the apply steps and Register; cancellation is
            // not caught and reaches the caller.
            logger.Error($"[ArenaMapPort] {map.Key} registration failed: {ex.Message}");
            if (!registered)
                ArenaServerStatus.RecordMap(map.Key, "failed", "registration");
        }
    }

    /// <summary>
    /// Mutates the passed base in place and marks it disabled for scav runs. The loot tables it
    /// gets are empty, so the map spawns nothing from them. Loose loot is rebuilt on each load
    /// (useCache false), while static loot and containers are built once and cached.
    /// </summary>
    public static Location BuildLocation(LocationBase newBase, ArenaMapDescriptor map)
    {
        ArgumentNullException.ThrowIfNull(newBase);
        newBase.Id = map.Key;
        newBase.IdField = map.IdField;
        newBase.DisabledForScav = true;

        return new Location
        {
            Base = newBase,
            LooseLoot = new LazyLoad<LooseLoot>(() => new LooseLoot
            {
                SpawnpointCount = new SpawnpointCount { Mean = 0, Std = 0 },
                Spawnpoints = Array.Empty<Spawnpoint>(),
                SpawnpointsForced = Array.Empty<Spawnpoint>()
            }, useCache: false),
            StaticLoot = new LazyLoad<Dictionary<MongoId, StaticLootDetails>>(() => new(), useCache: true),
            StaticContainers = new LazyLoad<StaticContainerDetails>(() => new StaticContainerDetails
            {
                StaticWeapons = Array.Empty<SpawnpointTemplate>(),
                StaticContainers = Array.Empty<StaticContainerData>(),
                StaticForced = Array.Empty<StaticForced>()
            }, useCache: true),
            StaticAmmo = new Dictionary<string, IEnumerable<StaticAmmoDetails>>(),
            AllExtracts = Array.Empty<AllExtractsExit>()
        };
    }

    public static void ApplyLocationConfig(
        Dictionary<string, double> staticLootMultiplier,
        Dictionary<string, double> looseLootMultiplier,
        Dictionary<string, ScavRaidTimeLocationSettings> scavRaidTimeMaps,
        Func<ScavRaidTimeLocationSettings, ScavRaidTimeLocationSettings> clone,
        ArenaMapDescriptor map)
    {
        // Copies the template's multiplier, falling back to 1.0, and overwrites any existing entry
        // for this key; e.g. a template value of 1.5 gives the new map 1.5.
        staticLootMultiplier[map.Key] = staticLootMultiplier.GetValueOrDefault(TemplateKey, 1.0);
        looseLootMultiplier[map.Key] = looseLootMultiplier.GetValueOrDefault(TemplateKey, 1.0);
        // Stores the result of the clone delegate rather than the template's own instance. When
        // the template has no entry, null is stored under this key.
        scavRaidTimeMaps[map.Key] = scavRaidTimeMaps.GetValueOrDefault(TemplateKey) is { } time ? clone(time) : null!;
    }

    /// <summary>
    /// Add a name-only locale entry for every exit that has none yet, keyed
    /// and valued by the exit name. Existing entries are left untouched.
    /// </summary>
    public static GlobalLocaleDictionary ApplyExitLocale(GlobalLocaleDictionary locale, ArenaMapDescriptor map)
    {
        // A null dictionary is returned as null and nothing is added.
        if (locale is null) return locale;
        foreach (var exit in map.Exits)
        {
            if (!locale.ContainsKey(exit.Name))
                locale[exit.Name] = exit.Name;
        }

        return locale;
    }

    /// <summary>
    /// Exit names present in base.json but absent from the descriptor (or the
    /// other way round), sorted ordinally. When no base.json names are given,
    /// every descriptor exit is reported as descriptor-only.
    /// </summary>
    public static IReadOnlyList<string> ExitNameMismatches(
        IEnumerable<string>? baseExitNames,
        ArenaMapDescriptor map)
    {
        // Null base names are dropped, and both sets compare ordinally, so names that differ only
        // in case are reported as mismatches.
        var fromBase = new HashSet<string>(
            (baseExitNames ?? Array.Empty<string>()).Where(n => n is not null), StringComparer.Ordinal);
        var fromMap = new HashSet<string>(map.Exits.Select(e => e.Name), StringComparer.Ordinal);
        // Example: base {"A","b"} and descriptor {"A","B"} give "B (descriptor only)" then "b
        // (base.json only)", because uppercase sorts before lowercase ordinally.
        return fromBase.Except(fromMap).Select(n => $"{n} (base.json only)")
            .Concat(fromMap.Except(fromBase).Select(n => $"{n} (descriptor only)"))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Apply <see cref="ApplyBrainTable{TRow}"/> to every non-null
    /// per-side table of the PMC brain table.</summary>
    /// <returns>The number of tables an entry was added to.</returns>
    public static int ApplyPmcBrainTables<TRow>(IDictionary<string, Dictionary<string, TRow>>? pmcType, ArenaMapDescriptor map) =>
        pmcType?.Values.Count(table => table is not null && ApplyBrainTable(table, map)) ?? 0;

    /// <summary>Brain stand-in for Equator; every other map borrows the
    /// template's brains.</summary>
    private const string EquatorBrainStandInFactory = "interchange";

    /// <summary>
    /// Returns lowercase keys, matching the lowercased keys ApplyBrainTable writes and looks up.
    /// </summary>
    public static string BrainStandInFor(ArenaMapDescriptor map) =>
        map.Key == ArenaMapRegistry.Equator.Key ? EquatorBrainStandInFactory : TemplateKey;

    /// <summary>
    /// Add this map's lowercased key to a brain table, borrowing the row of
    /// the map's brain stand-in. Existing entries are never overwritten.
    /// </summary>
    /// <returns>True when an entry was added.</returns>
    public static bool ApplyBrainTable<TRow>(IDictionary<string, TRow> table, ArenaMapDescriptor map)
    {
        // Brain tables are keyed by the lowercased map key, while the loot and raid-time
        // dictionaries use map.Key as it stands.
        var key = map.Key.ToLowerInvariant();
        if (table.ContainsKey(key)) return false;
        if (!table.TryGetValue(BrainStandInFor(map), out var stand)) return false;
        table[key] = stand;
        return true;
    }

    /// <summary>
    /// Sets the cap under the lowercased key and replaces any existing value, but only when
    /// base.json gives a positive maximum.
    /// </summary>
    public static void ApplyBotCap(Dictionary<string, int> maxBotCap, int botMax, ArenaMapDescriptor map)
    {
        if (botMax > 0)
            maxBotCap[map.Key.ToLowerInvariant()] = botMax;
    }

    /// <summary>
    /// Set the map's name and description locale entries, keyed by its id.
    /// </summary>
    public static GlobalLocaleDictionary ApplyLocale(GlobalLocaleDictionary locale, ArenaMapDescriptor map, string? description = null)
    {
        if (locale is null) return locale;
        // Both entries are overwritten if present, unlike ApplyExitLocale, which only fills
        // missing exit names. The description argument takes precedence over the descriptor's
        // text.
        locale[$"{map.IdField} Name"] = map.LocaleName;
        locale[$"{map.IdField} Description"] = description ?? map.LocaleDescription;
        return locale;
    }
}

/// <summary>
/// Bundles the live server tables and callbacks RegisterMapAsync needs. The dictionaries are
/// mutated in place, so they must be the server's own instances for the changes to take effect.
/// </summary>
internal sealed record MapRegistrationInputs
{
    public required string ModDir { get; init; }
    /// <summary>
    /// Called with the full base.json path. RegisterMapAsync treats a null result as a missing file
    /// and an exception as a parse failure.
    /// </summary>
    public required Func<string, CancellationToken, Task<LocationBase?>> LoadBase { get; init; }
    public required LocationTable LocationTable { get; init; }
    public required Dictionary<string, double> StaticLootMultiplier { get; init; }
    public required Dictionary<string, double> LooseLootMultiplier { get; init; }
    public required Dictionary<string, ScavRaidTimeLocationSettings> ScavRaidTimeMaps { get; init; }
    public required Func<ScavRaidTimeLocationSettings, ScavRaidTimeLocationSettings> CloneScavRaidTime { get; init; }
    /// <summary>
    /// Keyed by lowercased map key; see ApplyBotCap.
    /// </summary>
    public required Dictionary<string, int> MaxBotCap { get; init; }
    public required Dictionary<string, Dictionary<string, int>> AssaultBrainType { get; init; }
    public required Dictionary<string, Dictionary<string, int>> PlayerScavBrainType { get; init; }
    /// <summary>
    /// Each outer value is one per-side brain table; ApplyPmcBrainTables skips null ones.
    /// </summary>
    public required Dictionary<string, Dictionary<string, Dictionary<string, double>>> PmcType { get; init; }
    /// <summary>
    /// Called with the banner's route key and then its file path on disk.
    /// </summary>
    public required Action<string, string> AddImageRoute { get; init; }
}
