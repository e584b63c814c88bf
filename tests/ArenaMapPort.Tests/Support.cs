/*
 * Shared fixture for the server tests: a logger that keeps every line in memory and a base class
 * that gives each test its own database, image router, logger and scratch folder. The status store
 * is static, so the base constructor and Dispose both reset it, and the tests run one after
 * another. Inputs wires map registration straight to the test database's tables, so what
 * registration writes is what the tests read back.
 */
using System.Collections.Concurrent;
using ArenaMapPort.Server;
using SPTarkov.Common.Models.Logging;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Routers;
using SPTarkov.Server.Core.Servers;
using SPTarkov.Server.Core.Utils;
using SPTarkov.Server.Core.Utils.Cloners;
using Xunit;

// The status store is process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArenaMapPort.Tests;

/// <summary>Keeps every logged line with its level.</summary>
internal sealed class Log<T> : ISptLogger<T>
{
    /// <summary>
    /// Lines are kept in arrival order, each with its level prefix.
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new();
    public void Info(string data) => Lines.Enqueue("INFO " + data);
    public void Warning(string data) => Lines.Enqueue("WARN " + data);
    public void Error(string data) => Lines.Enqueue("ERROR " + data);
    public void Debug(string data) => Lines.Enqueue("DEBUG " + data);
    /// <summary>
    /// The colour is dropped; these lines are kept under the COLOR level.
    /// </summary>
    public void LogWithColor(string data, Spectre.Console.Color textColor) => Lines.Enqueue("COLOR " + data);
    /// <summary>
    /// Matches the level prefix exactly and the text anywhere in the line, so Has("INFO", "x")
    /// never matches a WARN line containing x.
    /// </summary>
    public bool Has(string level, string part) => Lines.Any(l => l.StartsWith(level + " ") && l.Contains(part));
}

/// <summary>A fresh stand-in database and status store, and a scratch folder, for each test.</summary>
public abstract class ServerTestBase : IDisposable
{
    /// <summary>The folder of the mod assembly: the shipped data (db, locales, banners) is beside it.</summary>
    protected static readonly string ModDir = Path.GetDirectoryName(typeof(ArenaMapPortMod).Assembly.Location)!;

    /// <summary>
    /// Loaded fresh for every test from the database folder beside the test binaries, so no test
    /// sees another's changes.
    /// </summary>
    protected readonly HostDatabase Db = HostDatabase.Load(Path.Combine(AppContext.BaseDirectory, "database"));
    protected readonly ImageRouter Images = new();
    internal readonly Log<ArenaMapPortMod> Logger = new();
    /// <summary>
    /// A new temporary folder per test, deleted with its contents in Dispose.
    /// </summary>
    protected readonly string Scratch = Directory.CreateTempSubdirectory("amp-test-").FullName;

    protected ServerTestBase() => ArenaServerStatus.ResetForTests();

    public void Dispose()
    {
        ArenaServerStatus.ResetForTests();
        Directory.Delete(Scratch, recursive: true);
    }

    /// <summary>The inputs ArenaMapPortMod builds past the gate, from the same stand-in services.</summary>
    internal MapRegistrationInputs Inputs(string modDir)
    {
        var json = new JsonUtil();
        var cloner = new JsonCloner();
        // base.json is loaded through the server's JSON helper and raid-time settings are copied
        // with its cloner, the same services the mod gets.
        return new MapRegistrationInputs
        {
            ModDir = modDir,
            LoadBase = (path, token) => json.DeserializeFromFileAsync<LocationBase>(path, token),
            LocationTable = Db.Locations,
            StaticLootMultiplier = Db.LocationConfig.StaticLootMultiplier,
            LooseLootMultiplier = Db.LocationConfig.LooseLootMultiplier,
            ScavRaidTimeMaps = Db.LocationConfig.ScavRaidTimeSettings.Maps,
            CloneScavRaidTime = settings => cloner.Clone(settings)!,
            MaxBotCap = Db.BotConfig.MaxBotCap,
            AssaultBrainType = Db.BotConfig.AssaultBrainType,
            PlayerScavBrainType = Db.BotConfig.PlayerScavBrainType,
            PmcType = Db.PmcConfig.PmcType,
            AddImageRoute = (key, file) => Images.AddRoute(key, file),
        };
    }

    protected string WriteScratch(string relative, string text)
    {
        string path = Path.Combine(Scratch, relative);
        // Creates missing parent folders, so a path such as db/arena_bowl/base.json can be written
        // in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
