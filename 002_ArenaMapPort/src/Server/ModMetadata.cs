/*
 * Describes the mod to the server through IModMetadata; every property is init-only, so the
 * defaults below hold unless an object initializer replaces them.
 */
using System.Collections.Generic;
using SemanticVersioning;
using SPTarkov.Server.Core.Models.Spt.Mod;
using Version = SemanticVersioning.Version;
using Range = SemanticVersioning.Range;

namespace ArenaMapPort.Server;

public record ModMetadata : IModMetadata
{
    public string ModGuid { get; init; } = "com.vallerel.ArenaMapPort";
    public string Name { get; init; } = "ArenaMapPort";
    public string Author { get; init; } = "vallerel";
    public List<string>? Contributors { get; init; }
    public Version Version { get; init; } = Version.Parse("0.4.0");
    /// <summary>
    /// The tilde range accepts patch updates only, so 4.1.5 through any 4.1.x match, while 4.2.0
    /// does not.
    /// </summary>
    public Range SptVersion { get; init; } = Range.Parse("~4.1.5");
    public bool HasPrepatcher { get; init; }
    public List<string>? Incompatibilities { get; init; }
    public Dictionary<string, Range>? ModDependencies { get; init; }
    public string? Url { get; init; } =
        "https://mods.example/ArenaMapPort";
    public string License { get; init; } = "MIT";
}
