/*
 * Shared install-check types: manifest entries pair a path with a size, prepared entries add a
 * full path, and enums list check causes, accent colors and gate roles.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArenaMapPort.Shared;

internal struct ArenaManifestEntry
{
    public string Path;
    public long Size;
}

internal struct ArenaPreparedEntry
{
    public string Logical;
    public long Size;
    public string FullPath;
}

public enum ArenaInstallCause
{
    /// <summary>
    /// This member is zero, so an unset cause reads as None.
    /// </summary>
    None,
    RegistryUnavailable,
    NotRegistered,
    FolderMissing,
    NotArenaFolder,
    ManifestMissing,
    ManifestInvalid,
    FilesMismatch,
    CheckFailed
}

public enum AccentColor
{
    Cyan,
    Magenta,
    Amber,
    Green
}

public enum ArenaGateRole
{
    Plain,
    Start,
    Held
}
