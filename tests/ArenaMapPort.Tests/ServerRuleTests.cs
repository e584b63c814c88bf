/*
 * Covers the error paths of the server side. The installation gate is fed an override file that is
 * broken or points nowhere, the install check gets a manifest that is broken or too short, and map
 * registration meets a missing or corrupt base.json. Further cases give a description file keyed
 * for other maps and check how the status store normalises and serialises what it is given. Each
 * case writes its inputs into the per-test scratch folder from ServerTestBase and checks the
 * snapshot or the log.
 */
using System.Text.Json;
using ArenaMapPort.Server;
using ArenaMapPort.Shared;
using Xunit;

namespace ArenaMapPort.Tests;

/// <summary>The rules and error paths around the jobs.</summary>
public sealed class ServerRuleTests : ServerTestBase
{
    [Fact]
    public void OverrideFileIsUsedAndItsFolderCheckedInsteadOfTheRegistry()
    {
        string missing = Path.Combine(Scratch, "no-such-arena");
        // The override points at a folder that does not exist, so the gate checks that folder
        // instead of the registry and refuses.
        WriteScratch("config/arena-install.json", JsonSerializer.Serialize(new { installPath = missing }));

        Assert.False(ArenaInstallationGate.Evaluate(Scratch, Logger.Info, Logger.Warning, Logger.Error, null, Logger.Info));

        var gate = ArenaServerStatus.Snapshot().Gate;
        // The snapshot keeps both that the override file was used and why the gate refused.
        Assert.Equal(("not_verified", "folder_missing", "override", "used"), (gate.State, gate.Cause, gate.Source, gate.OverrideFile));
        Assert.True(Logger.Has("INFO", "does not exist: " + missing));
    }

    [Fact]
    public void BrokenOverrideFileIsIgnoredWithAWarning()
    {
        // Truncated JSON: the override is reported as ignored and the source falls back to none.
        WriteScratch("config/arena-install.json", "{ \"installPath\": ");

        Assert.False(ArenaInstallationGate.Evaluate(Scratch, Logger.Info, Logger.Warning, Logger.Error, null, Logger.Info));

        var gate = ArenaServerStatus.Snapshot().Gate;
        Assert.Equal(("ignored", "none"), (gate.OverrideFile, gate.Source));
        Assert.True(Logger.Has("WARN", "was ignored"));
    }

    [Theory]
    [InlineData("not json at all", "is not valid")]
    [InlineData("{\"Version\": \"1.0\", \"Entries\": [{\"Path\": \"GameAssembly.dll\", \"Size\": 10}]}", "lists only 1 files")]
    public void ManifestThatIsBrokenOrTooSmallIsRefused(string manifest, string reason)
    {
        WriteScratch("EscapeFromTarkovArena.exe", "");
        WriteScratch("ConsistencyInfo", manifest);

        var result = ArenaInstallation.Verify(Scratch);

        // Unparsable text and a manifest listing a single file end with the same cause; only the
        // reason text tells them apart.
        Assert.Equal((false, ArenaInstallCause.ManifestInvalid), (result.Verified, result.Cause));
        Assert.Contains(reason, result.Reason);
    }

    [Fact]
    public async Task MissingBaseJsonFailsOnlyThatMap()
    {
        // Scratch has no db folder, so base.json is missing; the failure is recorded for this map
        // alone and nothing is added to the locations.
        await ArenaMapRegistration.RegisterMapAsync(ArenaMapRegistry.AirPit, Inputs(Scratch), Logger, CancellationToken.None);

        Assert.Contains(new ArenaMapStatus("arena_airpit", "failed", "base_json_missing"), ArenaServerStatus.Snapshot().Maps);
        Assert.False(Db.Locations.GetDictionary().ContainsKey("arena_airpit"));
        Assert.True(Logger.Has("ERROR", "NOT enabled"));
    }

    [Fact]
    public async Task CorruptBaseJsonIsAParseFailure()
    {
        WriteScratch("db/arena_bowl/base.json", "{ \"Id\": ");

        await ArenaMapRegistration.RegisterMapAsync(ArenaMapRegistry.Bowl, Inputs(Scratch), Logger, CancellationToken.None);

        Assert.Contains(new ArenaMapStatus("arena_bowl", "failed", "base_json_parse"), ArenaServerStatus.Snapshot().Maps);
        Assert.False(Db.Locations.GetDictionary().ContainsKey("arena_bowl"));
    }

    [Fact]
    public void DescriptionFileWithWrongKeysFallsBackToBuiltInTexts()
    {
        // Four entries, but arena_yard stands where arena_airpit should, so the key set differs
        // from the registry.
        string path = WriteScratch("map-descriptions.json",
            "{\"schema_version\": 1, \"descriptions\": {\"en\": {\"arena_equator\": \"x\", \"arena_bay5\": \"y\", \"arena_yard\": \"z\", \"arena_bowl\": \"w\"}}}");
        var warnings = new List<string>();

        var descriptions = ArenaMapDescriptions.Load(path, warnings.Add);

        Assert.Contains("differs from the release registry", Assert.Single(warnings));
        // The whole file is then set aside: even keys that do match fall back to the built-in
        // description.
        Assert.Equal(ArenaMapRegistry.Equator.LocaleDescription, descriptions.Resolve("en", ArenaMapRegistry.Equator));
    }

    [Fact]
    public void RefusalWithoutACauseIsReportedAsManifestInvalid()
    {
        // A refusal with no cause, recorded with an override-file value the store does not know.
        var refusal = new ArenaInstallationResult(false, null, "registry", null, null, 0, 0, "no reason", -3, null);

        ArenaServerStatus.RecordGate(refusal, "bogus");

        var gate = ArenaServerStatus.Snapshot().Gate;
        // The missing cause becomes manifest_invalid, the unknown override value becomes absent,
        // and the mismatch count is reported as 0.
        Assert.Equal(("manifest_invalid", "registry", 0, "absent"), (gate.Cause, gate.Source, gate.MismatchCount, gate.OverrideFile));
    }

    [Fact]
    public void StatusJsonHasExactlyTheDocumentedShape()
    {
        // A gate error: state and cause come out as error and check_failed, with the override
        // value kept.
        ArenaServerStatus.RecordGateError("used");

        using var doc = JsonDocument.Parse(ArenaServerStatus.ToJson());

        static string[] Names(JsonElement e) => e.EnumerateObject().Select(p => p.Name).ToArray();
        // Names are compared in order, so the property order of the JSON is part of the shape.
        Assert.Equal(["schema", "serverVersion", "gate", "maps"], Names(doc.RootElement));
        var gate = doc.RootElement.GetProperty("gate");
        Assert.Equal(["state", "cause", "source", "manifestVersion", "mismatchCount", "overrideFile"], Names(gate));
        Assert.Equal("error/check_failed/used", gate.GetProperty("state").GetString() + "/" + gate.GetProperty("cause").GetString()
            + "/" + gate.GetProperty("overrideFile").GetString());
        Assert.All(doc.RootElement.GetProperty("maps").EnumerateArray(),
            map => Assert.Equal(["key", "state", "cause"], Names(map)));
    }
}
