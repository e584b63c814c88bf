using System;
using System.Collections.Generic;

namespace ArenaMapPort.Shared;

/// <summary>
/// The wire vocabulary of GET /arenamapport/status, shared by the server that writes it and the
/// client that reads it. Every code is lower snake_case and compared ordinally.
/// </summary>
public static class ArenaStatusContract
{
    /// <summary>Per-map states: registered, failed, not_registered.</summary>
    public static readonly IReadOnlyList<string> MapStates = ["registered", "failed", "not_registered"];

    /// <summary>Per-map causes: none, gate, registration, base_json_parse, base_json_missing.</summary>
    public static readonly IReadOnlyList<string> MapCauses =
        ["none", "gate", "registration", "base_json_parse", "base_json_missing"];

    /// <summary>What became of the server's config/arena-install.json: absent, used, ignored.</summary>
    public static readonly IReadOnlyList<string> OverrideFileStates = ["absent", "used", "ignored"];

    // One code per cause, in enum order; the inverse lookup reads the same table.
    private static readonly (ArenaInstallCause Cause, string Code)[] Causes =
    [
        (ArenaInstallCause.None, "none"),
        (ArenaInstallCause.RegistryUnavailable, "registry_unavailable"),
        (ArenaInstallCause.NotRegistered, "not_registered"),
        (ArenaInstallCause.FolderMissing, "folder_missing"),
        (ArenaInstallCause.NotArenaFolder, "not_arena_folder"),
        (ArenaInstallCause.ManifestMissing, "manifest_missing"),
        (ArenaInstallCause.ManifestInvalid, "manifest_invalid"),
        (ArenaInstallCause.FilesMismatch, "files_mismatch"),
        (ArenaInstallCause.CheckFailed, "check_failed"),
    ];

    /// <summary>
    /// The snake_case code of a cause, e.g. CheckFailed -> "check_failed". A value outside the enum
    /// fails closed as "check_failed".
    /// </summary>
    public static string CauseCode(ArenaInstallCause cause)
    {
        foreach (var (known, code) in Causes)
            if (known == cause)
                return code;
        return "check_failed";
    }

    /// <summary>The inverse of CauseCode; false (and None) for null or an unknown code.</summary>
    public static bool TryParseCause(string? code, out ArenaInstallCause cause)
    {
        foreach (var (known, text) in Causes)
        {
            if (string.Equals(text, code, StringComparison.Ordinal))
            {
                cause = known;
                return true;
            }
        }
        cause = ArenaInstallCause.None;
        return false;
    }

    /// <summary>True when value is exactly (ordinally) one of the allowed codes; false for null.</summary>
    public static bool IsOneOf(string? value, IEnumerable<string> allowed)
    {
        if (value is null)
            return false;
        foreach (var code in allowed)
            if (string.Equals(code, value, StringComparison.Ordinal))
                return true;
        return false;
    }
}
