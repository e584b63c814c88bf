using System;
using System.IO;
using System.Text.Json;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Server;

/// <summary>
/// Server-side gate on the Arena installation check. The server runs it once, on its own thread,
/// before any map work: the folder comes from config/arena-install.json ({"installPath": "..."})
/// when that file names one, otherwise from the launcher's registry entry. The outcome is logged
/// and recorded for the status route; only a verified installation lets the maps register.
/// </summary>
public static class ArenaInstallationGate
{
    internal const string Tag = "[ArenaMapPort]";
    internal const string OverrideFile = "arena-install.json";
    internal const string InstallPathProperty = "installPath";

    internal const string NotFoundHint =
        "the Arena maps need an installed Escape from Tarkov: Arena; the server does not register them " +
        "without one. For an installation without the launcher's registry entry, set its folder in " +
        "config/" + OverrideFile + " as {\"" + InstallPathProperty + "\": \"<folder>\"} and restart the server.";

    /// <summary>
    /// True only for a verified installation. Never throws: a failing check is logged as an error,
    /// recorded as the error gate and refuses. <paramref name="debug"/> may be null (no debug lines);
    /// <paramref name="alert"/> carries the refusal line, which the server shows in colour.
    /// </summary>
    public static bool Evaluate(string modDir, Action<string> info, Action<string> warning, Action<string> error,
        Action<string>? debug, Action<string> alert)
    {
        string overrideState = "absent";
        try
        {
            string? installPath = ReadOverride(Path.Combine(modDir, "config", OverrideFile), warning, out overrideState);
            ArenaInstallationResult result = ArenaInstallation.Detect(installPath);
            ArenaServerStatus.RecordGate(result, overrideState);
            if (result.Verified)
            {
                info(Tag + " " + result.Describe());
                return true;
            }

            alert(Tag + " " + result.Describe() + " — the Arena maps are NOT registered.");
            info(Tag + " " + NotFoundHint);
            // A missing registry entry lists the Uninstall keys that look like Arena or Tarkov.
            if (result.Cause == ArenaInstallCause.NotRegistered)
                info(Tag + " no registry entry; Uninstall subkeys matching Arena or Tarkov: " +
                     result.DescribeRegistryCandidates());
            if (debug is not null)
                foreach (string mismatch in result.Mismatches)
                    debug(Tag + " mismatch: " + mismatch);
            return false;
        }
        catch (Exception ex)
        {
            // Fail closed: the maps stay unregistered and the status names the failed check.
            ArenaServerStatus.RecordGateError(overrideState);
            error(Tag + " checking the Arena installation failed unexpectedly (" + ex.GetType().Name + ": " +
                  ex.Message + "); the Arena maps are not registered this session.");
            return false;
        }
    }

    /// <summary>
    /// The override folder, or null. State: "absent" (no file), "used" (a non-blank installPath
    /// text), "ignored" (unreadable, not JSON, or no installPath text; the registry is used).
    /// </summary>
    internal static string? ReadOverride(string path, Action<string> warning, out string state)
    {
        state = "absent";
        if (!File.Exists(path))
            return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(InstallPathProperty, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                state = "used";
                return value.GetString();
            }
            warning(Tag + " " + path + " was ignored: it has no \"" + InstallPathProperty +
                    "\" text value; looking in the registry instead.");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            warning(Tag + " " + path + " was ignored: it is not valid JSON or cannot be read (" + ex.Message +
                    "); looking in the registry instead.");
        }
        state = "ignored";
        return null;
    }
}
