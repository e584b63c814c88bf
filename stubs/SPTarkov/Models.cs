// Stand-in for the game server's data models the server mod touches
// (SPTarkov.Server.Core.Models.*): locations, loot containers, banners, locales, configs,
// enums and the mod metadata interface.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Utils.Json;

namespace SPTarkov.Server.Core.Models.Common
{
    /// <summary>A 24-hex-digit object id, compared by its text.</summary>
    public readonly partial record struct MongoId(string Id)
    {
        public override string ToString() => Id ?? "";

        public static implicit operator MongoId(string id) => new(id);
    }
}

namespace SPTarkov.Server.Core.Models.Enums
{
    /// <summary>The raid time variant: the current clock or the one twelve hours away.</summary>
    public enum DateTimeEnum
    {
        CURR,
        PAST,
    }
}

namespace SPTarkov.Server.Core.Models.Eft.Common
{
    /// <summary>A request with no body.</summary>
    public partial class EmptyRequestData
    {
    }

    /// <summary>A location's base.json.</summary>
    public partial class LocationBase
    {
        /// <summary>
        /// Only a few base.json fields are kept here, while the server's LocationBase has many
        /// more. JSON members with no matching property are skipped when read.
        /// </summary>
        public string Id { get; set; } = "";

        [JsonPropertyName("_Id")]
        public string IdField { get; set; } = "";

        public bool DisabledForScav { get; set; }
        public int BotMax { get; set; }
        public List<Exit>? Exits { get; set; }
        public List<Banner>? Banners { get; set; }
    }

    public partial class Exit
    {
        public string Name { get; set; } = "";
    }

    public partial class Banner
    {
        public string Id { get; set; } = "";

        public Pic? Picture { get; set; }
    }

    public partial class Pic
    {
        public string File { get; set; } = "";
        public string Path { get; set; } = "";
        public string Rcid { get; set; } = "";
        public string Type { get; set; } = "";
    }

    /// <summary>One location of the location table.</summary>
    public partial class Location
    {
        public LocationBase? Base { get; set; }
        public LazyLoad<LooseLoot>? LooseLoot { get; set; }
        public LazyLoad<Dictionary<MongoId, StaticLootDetails>>? StaticLoot { get; set; }
        public LazyLoad<StaticContainerDetails>? StaticContainers { get; set; }
        public Dictionary<string, IEnumerable<StaticAmmoDetails>>? StaticAmmo { get; set; }
        public IEnumerable<AllExtractsExit>? AllExtracts { get; set; }
    }

    public partial class LooseLoot
    {
        public SpawnpointCount? SpawnpointCount { get; set; }
        /// <summary>
        /// Spawnpoint and the other detail classes this file declares with empty bodies carry
        /// fields in the server. Here their JSON content is dropped when read, and only the object
        /// shells remain.
        /// </summary>
        public IEnumerable<Spawnpoint>? Spawnpoints { get; set; }
        public IEnumerable<Spawnpoint>? SpawnpointsForced { get; set; }
    }

    public partial class SpawnpointCount
    {
        public double Mean { get; set; }
        public double Std { get; set; }
    }

    public partial class Spawnpoint { }
    public partial class StaticLootDetails { }
    public partial class SpawnpointTemplate { }
    public partial class StaticContainerData { }
    public partial class StaticForced { }
    public partial class StaticAmmoDetails { }
    public partial class AllExtractsExit { }

    public partial class StaticContainerDetails
    {
        public IEnumerable<SpawnpointTemplate>? StaticWeapons { get; set; }
        public IEnumerable<StaticContainerData>? StaticContainers { get; set; }
        public IEnumerable<StaticForced>? StaticForced { get; set; }
    }
}

namespace SPTarkov.Server.Core.Models.Spt.Tables
{
    /// <summary>Locale key to text.</summary>
    public partial class GlobalLocaleDictionary : Dictionary<string, string>
    {
    }

    /// <summary>Every location by key.</summary>
    public partial class LocationTable
    {
        private readonly Dictionary<string, Location> _locations = new();

        public Dictionary<string, Location> GetDictionary() => _locations;
    }

    /// <summary>The global locales by language, each read when first used.</summary>
    public partial class LocaleTable
    {
        public Dictionary<string, LazyLoad<GlobalLocaleDictionary>> Global { get; set; } = new();
    }
}

namespace SPTarkov.Server.Core.Models.Spt.Config
{
    public partial class LocationConfig
    {
        public Dictionary<string, double> StaticLootMultiplier { get; set; } = new();
        public Dictionary<string, double> LooseLootMultiplier { get; set; } = new();
        public ScavRaidTimeSettings ScavRaidTimeSettings { get; set; } = new();
    }

    public partial class ScavRaidTimeSettings
    {
        public Dictionary<string, ScavRaidTimeLocationSettings> Maps { get; set; } = new();
    }

    /// <summary>How a scav raid on one map shortens and thins out.</summary>
    public partial class ScavRaidTimeLocationSettings
    {
        public Dictionary<string, int> ReductionPercentWeights { get; set; } = new();
    }

    public partial class BotConfig
    {
        public Dictionary<string, int> MaxBotCap { get; set; } = new();
        public Dictionary<string, Dictionary<string, int>> AssaultBrainType { get; set; } = new();
        public Dictionary<string, Dictionary<string, int>> PlayerScavBrainType { get; set; } = new();
    }

    public partial class PmcConfig
    {
        public Dictionary<string, Dictionary<string, Dictionary<string, double>>> PmcType { get; set; } = new();
    }
}

namespace SPTarkov.Server.Core.Models.Spt.Mod
{
    /// <summary>What the host reads of a mod before it loads it.</summary>
    public partial interface IModMetadata
    {
        string ModGuid { get; }
        string Name { get; }
        string Author { get; }
        SemanticVersioning.Version Version { get; }
        SemanticVersioning.Range SptVersion { get; }
        string? Url { get; }
        string License { get; }
    }
}
