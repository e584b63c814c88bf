using System;
using System.Collections.Generic;
using System.Text.Json;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Server;

/// <summary>One registered map's outcome.</summary>
public sealed record ArenaMapStatus(string Key, string State, string Cause);

/// <summary>Installation gate outcome. Codes are mod contract: see status-api.md.</summary>
public sealed record ArenaGateStatus(
    string State, string Cause, string Source,
    string? ManifestVersion, int MismatchCount, string OverrideFile);

/// <summary>Full status: schema, server version, gate and one entry per manifest arena.</summary>
public sealed record ArenaStatusSnapshot(
    int Schema, string? ServerVersion, ArenaGateStatus Gate, IReadOnlyList<ArenaMapStatus> Maps);

/// <summary>
/// Single shared store a status endpoint can read. Recording and serialization are
/// fail-soft: a recording or serialization fault must never break registration.
/// </summary>
public static class ArenaServerStatus
{
    /// <summary>
    /// This is the gate value before any gate result is recorded. ResetForTests restores it.
    /// </summary>
    private static readonly ArenaGateStatus NotRunGate = new(
        "not_run",
        ArenaMapPort.Shared.ArenaStatusContract.CauseCode(ArenaInstallCause.None),
        "none",
        null,
        0,
        "absent");

    /// <summary>
    /// A longer manifest version keeps only its first 64 characters. For example, a 70-character
    /// version is stored as characters 0 to 63.
    /// </summary>
    private const int MaxManifestVersionLength = 64;
    private static readonly object Lock = new();
    private static ArenaGateStatus _gate = NotRunGate;
    /// <summary>
    /// Keys compare ordinally and case-sensitively. Snapshot looks up registry keys the same way,
    /// so an entry recorded under a differently cased key is never reported.
    /// </summary>
    private static readonly Dictionary<string, ArenaMapStatus> Maps = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Property names map EXACTLY to the documented keys (status-api.md): schema,
        // serverVersion, gate, maps, state, cause, source, manifestVersion, mismatchCount,
        // overrideFile, key. CamelCase would also turn ServerVersion -> serverVersion.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    // Read lazily and fail-soft: a failing version lookup yields null instead of an error.
    private static readonly System.Lazy<string?> ServerVersion = new(ReadServerVersion);

    /// <summary>
    /// A null result records the error gate. A verified result always reports cause None. An
    /// unverified result that carries None is reported as ManifestInvalid, so every refusal names a
    /// cause. A negative mismatch count is clamped to 0.
    /// </summary>
    public static void RecordGate(ArenaInstallationResult result, string overrideFile)
    {
        try
        {
            if (result is null) { RecordGateError(overrideFile); return; }
            var verified = result.Verified;
            var code = verified
                ? ArenaInstallCause.None
                : (result.Cause == ArenaInstallCause.None ? ArenaInstallCause.ManifestInvalid : result.Cause);
            Write(new ArenaGateStatus(
                State: verified ? "verified" : "not_verified",
                Cause: ArenaMapPort.Shared.ArenaStatusContract.CauseCode(code),
                Source: SourceCode(result.Source),
                ManifestVersion: Truncate(result.ManifestVersion, MaxManifestVersionLength),
                MismatchCount: Math.Max(0, result.MismatchCount),
                OverrideFile: OverrideCode(overrideFile)),
                verified);
        }
        catch (Exception) { /* never let status recording break registration */ }
    }

    public static void RecordGateError(string overrideFile = "absent")
    {
        try
        {
            // A contract fault only: counts are deliberately NOT carried into the error
            // snapshot - zero mismatches with a verification fault is
            // contradictory, and the error cause already says WHY nothing was checked.
            Write(new ArenaGateStatus("error", ArenaMapPort.Shared.ArenaStatusContract.CauseCode(ArenaInstallCause.CheckFailed), "none", null, 0, OverrideCode(overrideFile)), verified: false);
        }
        catch (Exception) { }
    }

    public static void RecordMap(string key, string state, string cause)
    {
        try
        {
            // A null or empty key is ignored and nothing is recorded.
            if (string.IsNullOrEmpty(key)) return;
            // Fail closed: a state or cause a client cannot map must not reach the wire,
            // so a bad caller degrades to the documented failure vocabulary.
            var entry = ArenaMapPort.Shared.ArenaStatusContract.IsOneOf(state, ArenaMapPort.Shared.ArenaStatusContract.MapStates)
                        && ArenaMapPort.Shared.ArenaStatusContract.IsOneOf(cause, ArenaMapPort.Shared.ArenaStatusContract.MapCauses)
                ? new ArenaMapStatus(key, state, cause)
                : new ArenaMapStatus(key, "failed", "registration");
            // The last write for a key wins.
            lock (Lock) Maps[key] = entry;
        }
        catch (Exception) { }
    }

    /// <summary>Closed snapshot: every manifest arena present exactly once.</summary>
    public static ArenaStatusSnapshot Snapshot()
    {
        // The gate and map entries are copied under the lock, and the list is built outside it.
        // Output follows registry order, each registry map appears exactly once, and entries for
        // keys outside the registry are dropped.
        ArenaGateStatus gate;
        var byKey = new Dictionary<string, ArenaMapStatus>(StringComparer.Ordinal);
        lock (Lock)
        {
            gate = _gate;
            foreach (var pair in Maps) byKey[pair.Key] = pair.Value;
        }

        var entries = new List<ArenaMapStatus>(ArenaMapPort.Shared.ArenaMapRegistry.All.Count);
        foreach (var map in ArenaMapPort.Shared.ArenaMapRegistry.All)
            entries.Add(byKey.TryGetValue(map.Key, out var e)
                ? e
                : new ArenaMapStatus(map.Key, "not_registered", "none"));

        return new ArenaStatusSnapshot(1, ServerVersion.Value, gate, entries);
    }

    /// <summary>Stable JSON for the endpoint / F12 profile dump.</summary>
    public static string ToJson()
    {
        // The fallback text mirrors the camelCase shape: schema 1, an error gate and an empty map
        // list.
        try { return JsonSerializer.Serialize(Snapshot(), JsonOptions); }
        catch (Exception)
        {
            return "{\"schema\":" + 1
                + ",\"serverVersion\":null,\"gate\":{\"state\":\"error\",\"cause\":\""
                + ArenaMapPort.Shared.ArenaStatusContract.CauseCode(ArenaInstallCause.CheckFailed)
                + "\",\"source\":\"none\",\"manifestVersion\":null,\"mismatchCount\":0,\"overrideFile\":\"absent\"},\"maps\":[]}";
        }
    }

    internal static void ResetForTests()
    {
        lock (Lock) { _gate = NotRunGate; Maps.Clear(); }
    }

    private static void Write(ArenaGateStatus gate, bool verified)
    {
        // The gate value and the map reset happen under one lock, so a reader sees either the old
        // pair or the new pair.
        lock (Lock)
        {
            _gate = gate;
            // A gate result invalidates every per-map entry: clearing
            // here means a later verified gate can never be paired with a stale
            // consumed/failed row from an earlier run.
            Maps.Clear();
            if (verified) return;
            // Refused gate => every arena is not_registered, atomically with the gate
            // write; a reader can never see verified:false with a stale mapped entry.
            foreach (var map in ArenaMapPort.Shared.ArenaMapRegistry.All)
                Maps[map.Key] = new ArenaMapStatus(map.Key, "not_registered", "gate");
        }
    }

    /// <summary>
    /// Any value other than "override" or "registry", including null, becomes "none".
    /// </summary>
    private static string SourceCode(string? source)
        => source == "override" || source == "registry" ? source : "none";

    /// <summary>
    /// Values outside OverrideFileStates are reported as "absent".
    /// </summary>
    private static string OverrideCode(string? overrideFile)
        => ArenaMapPort.Shared.ArenaStatusContract.IsOneOf(overrideFile, ArenaMapPort.Shared.ArenaStatusContract.OverrideFileStates) ? overrideFile! : "absent";

    private static string? Truncate(string? text, int max)
        => text is null ? null : (text.Length <= max ? text : text[..max]);

    private static string? ReadServerVersion()
    {
        try { return new ModMetadata().Version?.ToString(); }
        catch (Exception) { return null; }
    }
}
