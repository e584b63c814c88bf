using System.Globalization;
using System.Reflection;
using System.Text;

namespace ArenaMapPort.Shared;

/// <summary>
/// Finds an installed, complete and launchable Escape from Tarkov: Arena client — and nothing else.
///
/// Finding the installation is done in this order, and stops at the first step that matches:
///   1. an explicit override path given by the caller,
///   2. the launcher uninstall keys in the registry
///      (HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EscapeFromTarkovArena_live
///       and the other EscapeFromTarkovArena* keys, source "registry"),
///   3. nothing — reported with the reason, never a default path.
///
/// Every candidate must pass the same checks, through a canonical path inside the candidate:
/// EscapeFromTarkovArena.exe and the launcher manifest ConsistencyInfo must exist, every file the
/// manifest lists must exist with exactly the listed size — except the BattlEye directory and
/// Logging.config, whose sizes may change — and the set must clear the floors of
/// <see cref="ArenaInstallationFloors"/>.
/// </summary>
public static class ArenaInstallation
{
    public const string SourceOverride = "override";
    public const string SourceRegistry = "registry";
    public const string SourceNone = "none";

    /// <summary>The launcher uninstall key, as shown in messages.</summary>
    public const string RegistryKeyDisplay =
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EscapeFromTarkovArena_live";

    // The game's own executable is the signature of the client.
    internal const string ExeName = "EscapeFromTarkovArena.exe";

    // The launcher's integrity manifest.
    internal const string ManifestName = "ConsistencyInfo";

    // Listed by every Arena manifest; the floors require it.
    internal const string GameAssemblyName = "GameAssembly.dll";

    // The client's level files.
    internal const string LevelPrefix = @"EscapeFromTarkovArena_Data\level";

    // How many mismatch examples a result keeps — enough for a log line, never a flood.
    internal const int MaxReportedMismatches = 8;

    // How many leftover launcher registry keys a NotFound result reports.
    internal const int MaxRegistryCandidates = 8;

    // The classic MAX_PATH limit. Entries whose full path reaches it are counted and
    // skipped instead of checked.
    internal const int MaxPathLength = 260;

    // A launcher manifest of this size would be corrupt; its real size is a few MB.
    private const long MaxManifestBytes = 64L * 1000 * 1000;

    // The launcher uninstall keys, the 32-bit view first.
    private const string UninstallWow =
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPlain =
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string KeyPrefix = "EscapeFromTarkovArena";
    private const string PreferredKey = "EscapeFromTarkovArena_live"; // checked first, always

    /// <summary>A registry key that names an install location.</summary>
    internal sealed class ArenaRegistryEntry
    {
        public ArenaRegistryEntry(string keyName, string installLocation, string? displayVersion)
        {
            KeyName = keyName;
            InstallLocation = installLocation;
            DisplayVersion = displayVersion;
        }

        public string KeyName { get; }
        public string InstallLocation { get; }
        public string? DisplayVersion { get; }
    }

    /// <summary>
    /// Detect with the real <see cref="IRegistryProbe"/> and real floors: an explicit override is
    /// trusted first, otherwise the launcher registry is read. First fully verified installation wins.
    /// </summary>
    public static ArenaInstallationResult Detect(string? overridePath)
    {
        return Detect(overridePath, new ReflectionRegistryProbe(), ArenaInstallationFloors.Default);
    }

    /// <summary>
    /// Verify a known installation folder; the result is reported with the override source.
    /// </summary>
    public static ArenaInstallationResult Verify(string installDir)
    {
        // The public Verify always reports the override source, with no registry version.
        return Verify(installDir, SourceOverride, registryVersion: null, ArenaInstallationFloors.Default);
    }

    internal static ArenaInstallationResult Detect(
        string? overridePath, IRegistryProbe registry, ArenaInstallationFloors floors)
    {
        try
        {
            // A non-empty override is final. If it fails verification, that failure is returned
            // and the registry is never read.
            string over = CleanPath(overridePath);
            if (over.Length > 0)
                return Verify(over, SourceOverride, null, floors);

            // A null probe is treated like an unreadable registry.
            if (registry == null || !registry.IsAvailable)
                return NotFound(SourceNone, installPath: null, registryVersion: null,
                    "The Windows registry cannot be read on this system, so the installation cannot be located automatically.",
                    ArenaInstallCause.RegistryUnavailable);

            List<ArenaRegistryEntry> entries = FindRegistryEntries(registry);
            // Leftover Arena or Tarkov keys are listed only on this path, to explain why nothing
            // was registered.
            if (entries.Count == 0)
                return NotFound(SourceNone, installPath: null, registryVersion: null,
                    "No Escape from Tarkov: Arena installation is registered in the Windows registry (" + RegistryKeyDisplay + ").",
                    ArenaInstallCause.NotRegistered,
                    registryCandidates: FindRegistryCandidates(registry));

            ArenaInstallationResult? best = null;
            foreach (ArenaRegistryEntry entry in entries)
            {
                ArenaInstallationResult result = Verify(
                    entry.InstallLocation, SourceRegistry, entry.DisplayVersion, floors);
                if (result.Verified)
                    return result;
                // When nothing verifies, the first failure is returned, which comes from the
                // highest-priority key. best cannot be null here, because entries is non-empty and
                // every iteration either returns or assigns best.
                best ??= result;
            }
            return best!;
        }
        catch (Exception e)
        {
            // Last resort: detection must never throw into a worker startup.
            return NotFound(SourceNone, null, null,
                "Looking for the Arena installation failed unexpectedly: " + e.Message,
                ArenaInstallCause.CheckFailed);
        }
    }

    /// <summary>Every distinct install location named by the uninstall keys, in order: per view
    /// (32-bit first) the preferred key, then the other Arena keys sorted by name.</summary>
    internal static List<ArenaRegistryEntry> FindRegistryEntries(IRegistryProbe registry)
    {
        List<ArenaRegistryEntry> candidates = new List<ArenaRegistryEntry>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string wowKey in new string[] { UninstallWow, UninstallPlain })
        {
            // The preferred key is read even when the subkey listing is empty or lacks it.
            // GetValue can work while GetSubKeyNames returns nothing, and a missing key only
            // yields an empty location, which is skipped.
            List<string> keys = new List<string> { PreferredKey };
            List<string> others = new List<string>();
            string[] sub = registry.GetSubKeyNames(wowKey);
            if (sub != null)
                foreach (string name in sub)
                    if (name != null && name.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, PreferredKey, StringComparison.OrdinalIgnoreCase))
                        others.Add(name);
            // Ordinal sorting gives the same key order on every culture.
            others.Sort(StringComparer.Ordinal);
            keys.AddRange(others);

            foreach (string key in keys)
            {
                string full = wowKey + "\\" + key;
                string location = CleanPath(registry.GetValue(full, "InstallLocation"));
                // The seen set compares folders case-insensitively with trailing separators
                // removed, so one folder named by both registry views or by several keys is
                // verified only once. The first key that names it, the preferred key of the 32-bit
                // view, keeps it.
                if (location.Length == 0 || !seen.Add(location.TrimEnd('\\', '/')))
                    continue;
                candidates.Add(new ArenaRegistryEntry(full, location, registry.GetValue(full, "DisplayVersion")));
            }
        }
        return candidates;
    }

    /// <summary>
    /// Fully verifies the folder at <paramref name="installDir"/>; never throws.
    /// <paramref name="source"/> and <paramref name="registryVersion"/> describe where the path
    /// came from; the rest is the check described on <see cref="ArenaInstallation"/>.
    /// </summary>
    internal static ArenaInstallationResult Verify(
        string installDir, string source, string? registryVersion, ArenaInstallationFloors floors)
    {
        string? dir = null;
        try
        {
            // A null floors argument falls back to the defaults.
            floors ??= ArenaInstallationFloors.Default;
            // GetFullPath inside NormalizeDirectory can throw ArgumentException. dir then stays
            // null in the result.
            dir = NormalizeDirectory(installDir);
            if (dir == null)
                return NotFound(source, null, registryVersion, "No installation folder was given.",
                    ArenaInstallCause.FolderMissing);
            return VerifyCore(dir, source, registryVersion, floors);
        }
        catch (ArgumentException e)
        {
            return NotFound(source, dir, registryVersion,
                "The installation folder path is not valid: " + e.Message, ArenaInstallCause.FolderMissing);
        }
        catch (Exception e)
        {
            // Last resort: verification must never throw into a worker startup.
            return NotFound(source, dir, registryVersion,
                "Verifying the installation failed unexpectedly: " + e.Message, ArenaInstallCause.CheckFailed);
        }
    }

    private static ArenaInstallationResult VerifyCore(
        string dir, string source, string? registryVersion, ArenaInstallationFloors floors)
    {
        // A file at the path changes only the message; the cause stays FolderMissing.
        if (!Directory.Exists(dir))
            return NotFound(source, dir, registryVersion,
                File.Exists(dir)
                    ? "The installation path is a file, not the installation folder: " + dir + "."
                    : "The installation folder does not exist: " + dir + ".",
                ArenaInstallCause.FolderMissing);

        // The executable is tested before the manifest, so a folder of another game reports
        // NotArenaFolder rather than ManifestMissing.
        if (!File.Exists(Path.Combine(dir, ExeName)))
            return NotFound(source, dir, registryVersion,
                dir + " does not contain " + ExeName + ".", ArenaInstallCause.NotArenaFolder);

        string manifestPath = Path.Combine(dir, ManifestName);
        if (!File.Exists(manifestPath))
            return NotFound(source, dir, registryVersion,
                dir + " does not contain the launcher manifest " + ManifestName + ".",
                ArenaInstallCause.ManifestMissing);

        ArenaManifest manifest;
        string version;
        try
        {
            // The size is checked before reading, so an oversized manifest is never loaded into
            // memory.
            if (new FileInfo(manifestPath).Length > MaxManifestBytes)
                return NotFound(source, dir, registryVersion,
                    "The launcher manifest " + ManifestName + " is implausibly large.",
                    ArenaInstallCause.ManifestInvalid);
            // A FormatException from parsing is reported with its message; any other read failure
            // is caught below.
            manifest = ArenaManifest.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
        }
        catch (FormatException e)
        {
            return NotFound(source, dir, registryVersion,
                "The launcher manifest " + ManifestName + " is not valid: " + e.Message + ".",
                ArenaInstallCause.ManifestInvalid);
        }
        catch (Exception e)
        {
            return NotFound(source, dir, registryVersion,
                "The launcher manifest " + ManifestName + " cannot be read: " + e.Message,
                ArenaInstallCause.ManifestInvalid);
        }

        version = manifest.Version == null ? "" : manifest.Version.Trim();
        if (version.Length == 0)
            return NotFound(source, dir, registryVersion,
                "The launcher manifest " + ManifestName + " has no version.",
                ArenaInstallCause.ManifestInvalid);
        // From here on the manifest version is passed along, so failure results still carry it.
        if (manifest.Entries.Count == 0)
            return NotFound(source, dir, registryVersion,
                "The launcher manifest " + ManifestName + " lists no files.",
                ArenaInstallCause.ManifestInvalid, version);

        // Every entry resolves through the same canonical-path prefix check, once,
        // and the floors are part of the same decision as the file checks.
        List<ArenaPreparedEntry> files = PrepareEntries(dir, manifest, out string? conflict);
        // On a conflict, files is null, so the conflict must be tested before anything touches
        // files.
        if (conflict != null)
            return NotFound(source, dir, registryVersion, conflict,
                ArenaInstallCause.ManifestInvalid, version);
        // The floors count the deduplicated entries, including ones with invalid paths and the
        // manifest itself if it is listed. Checks run in order, and only the first failing floor
        // is reported.
        string? floorsProblem = CheckFloors(files, floors);
        if (floorsProblem != null)
            return NotFound(source, dir, registryVersion, floorsProblem,
                ArenaInstallCause.ManifestInvalid, version);

        int filesChecked = 0;
        int mismatchCount = 0;
        int overLong = 0;
        long totalBytes = 0;
        List<string> mismatches = new List<string>();
        foreach (ArenaPreparedEntry file in files)
        {
            if (string.Equals(file.Logical, ManifestName, StringComparison.OrdinalIgnoreCase))
                continue; // checked above; not listed in its own file
            // Over-long entries are neither checked nor counted as mismatches. They only add to
            // overLong, which is reported even on success.
            if (file.FullPath != null && file.FullPath.Length >= MaxPathLength)
            {
                overLong++;
                continue;
            }
            filesChecked++;
            string? problem = CheckFile(file, IsSizeTolerant(file.Logical));
            if (problem == null)
            {
                // totalBytes adds manifest sizes, not sizes found on disk. Size-tolerant files
                // therefore add their listed size.
                totalBytes += file.Size;
                continue;
            }
            mismatchCount++;
            // mismatchCount counts every failure, but only the first eight reasons are kept. The
            // message quotes mismatches[0].
            if (mismatches.Count < MaxReportedMismatches)
                mismatches.Add(file.Logical + ": " + problem);
        }

        if (mismatchCount > 0)
        {
            string why = string.Format(CultureInfo.InvariantCulture,
                "{0:N0} of {1:N0} files listed in {2} are missing or have a different size (first: {3}); the installation is incomplete, still updating or damaged.",
                mismatchCount, filesChecked, ManifestName, mismatches[0]);
            return new ArenaInstallationResult(false, dir, source, version, registryVersion,
                filesChecked, totalBytes, why, mismatchCount, mismatches, overLong,
                ArenaInstallCause.FilesMismatch, null);
        }
        return new ArenaInstallationResult(true, dir, source, version, registryVersion,
            filesChecked, totalBytes, null, 0, null, overLong, ArenaInstallCause.None, null);
    }

    /// <summary>
    /// Resolves every manifest entry inside the install directory, once per path. A path listed
    /// again with a different size sets <paramref name="conflict"/> and returns null.
    /// </summary>
    private static List<ArenaPreparedEntry> PrepareEntries(
        string dir, ArenaManifest manifest, out string? conflict)
    {
        conflict = null;
        // NormalizeDirectory strips trailing separators except at a root, so the prefix ends in
        // exactly one separator. "C:\Arena" becomes "C:\Arena\", and "C:\" stays "C:\".
        string dirPrefix = dir.EndsWith(Path.DirectorySeparatorChar) || dir.EndsWith(Path.AltDirectorySeparatorChar)
            ? dir
            : dir + Path.DirectorySeparatorChar;
        List<ArenaPreparedEntry> entries = new List<ArenaPreparedEntry>(manifest.Entries.Count);
        Dictionary<string, long> seen = new Dictionary<string, long>(manifest.Entries.Count, StringComparer.OrdinalIgnoreCase);
        foreach (ArenaManifestEntry entry in manifest.Entries)
        {
            // Forward slashes become backslashes before deduplication, resolution and the name
            // comparisons.
            string logical = Logical(entry.Path);
            string? full = ResolveInside(dir, dirPrefix, logical);
            // Two spellings of one file naming it with different sizes is a corrupt manifest,
            // and the per-entry check would otherwise ask two different questions.
            string key = full ?? "?" + logical;
            if (seen.TryGetValue(key, out long earlier))
            {
                if (earlier != entry.Size)
                {
                    conflict = "The launcher manifest " + ManifestName + " lists " + logical
                        + " more than once with different sizes (" + earlier + " and " + entry.Size + " bytes).";
                    return null!;
                }
                // A repeat with the same size is dropped. It counts neither toward the floors nor
                // toward filesChecked.
                continue;
            }
            seen[key] = entry.Size;
            entries.Add(new ArenaPreparedEntry { Logical = logical, Size = entry.Size, FullPath = full });
        }
        return entries;
    }

    private static string? CheckFloors(List<ArenaPreparedEntry> files, ArenaInstallationFloors floors)
    {
        long total = 0;
        int level = 0;
        // -1 means GameAssembly.dll is not listed, which fails any non-negative floor. If it
        // appears more than once, the largest size counts.
        long gameAssembly = -1;
        bool exe = false;
        foreach (ArenaPreparedEntry file in files)
        {
            // Saturating add: a sum that would pass long.MaxValue stays at long.MaxValue. A
            // wrapped negative total would fail the byte floor.
            total = file.Size > long.MaxValue - total ? long.MaxValue : total + file.Size;
            if (file.Logical.StartsWith(LevelPrefix, StringComparison.OrdinalIgnoreCase))
                level++;
            if (string.Equals(file.Logical, GameAssemblyName, StringComparison.OrdinalIgnoreCase)
                && file.Size > gameAssembly)
                gameAssembly = file.Size;
            if (string.Equals(file.Logical, ExeName, StringComparison.OrdinalIgnoreCase))
                exe = true;
        }
        string subject = "The launcher manifest " + ManifestName;
        if (files.Count < floors.MinEntries)
            return string.Format(CultureInfo.InvariantCulture,
                "{0} lists only {1:N0} files; an Arena installation has at least {2:N0}.",
                subject, files.Count, floors.MinEntries);
        if (total < floors.MinTotalBytes)
            return string.Format(CultureInfo.InvariantCulture,
                "{0} lists only {1} GB of files; an Arena installation has at least {2} GB.",
                subject, FormatGigabytes(total), FormatGigabytes(floors.MinTotalBytes));
        if (level < floors.MinLevelEntries)
            return string.Format(CultureInfo.InvariantCulture,
                "{0} lists only {1:N0} level files; an Arena installation has at least {2:N0}.",
                subject, level, floors.MinLevelEntries);
        if (gameAssembly < floors.MinGameAssemblyBytes)
            return string.Format(CultureInfo.InvariantCulture,
                "{0} does not list {1} with at least {2} MB.",
                subject, GameAssemblyName, (floors.MinGameAssemblyBytes / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture));
        if (!exe)
            return subject + " does not list " + ExeName + ".";
        return null;
    }

    /// <summary>Files whose size may change after installation — BattlEye's.</summary>
    internal static bool IsSizeTolerant(string? logical)
    {
        // The trailing backslash limits this to entries inside the BattlEye folder. A file named
        // "BattlEyeX" stays size-checked.
        return logical != null
            && (logical.StartsWith(@"BattlEye\", StringComparison.OrdinalIgnoreCase)
            || string.Equals(logical, "Logging.config", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Null when the file is as the manifest says; otherwise a short reason.</summary>
    private static string? CheckFile(ArenaPreparedEntry entry, bool sizeTolerant)
    {
        if (entry.FullPath == null)
            return "invalid path";
        try
        {
            FileInfo info = new FileInfo(entry.FullPath);
            if (!info.Exists)
                return "missing";
            // Size-tolerant files must still exist; only their length is not compared.
            if (sizeTolerant)
                return null;
            long found = info.Length;
            return found == entry.Size
                ? null
                : "size " + found.ToString(CultureInfo.InvariantCulture) + " != " + entry.Size.ToString(CultureInfo.InvariantCulture);
        }
        catch (ArgumentException)
        {
            return "invalid path";
        }
        catch (Exception e)
        {
            return "cannot be inspected (" + e.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Resolves a manifest logical path against the install directory; returns null unless the
    /// result is a file path inside the directory. The prefix is the canonical path plus one
    /// separator — a sibling such as "C:\Arena2\x" must never pass as "C:\Arena".
    /// </summary>
    internal static string? ResolveInside(string dir, string dirPrefix, string logical)
    {
        if (!IsPlainRelativePath(logical))
            return null;
        try
        {
            string combined = Path.Combine(dir, logical.Replace('\\', Path.DirectorySeparatorChar));
            // The prefix check is skipped here. Containment then rests on IsPlainRelativePath
            // having already rejected rooted, drive-qualified, dot and dot-dot paths.
            if (combined.Length >= MaxPathLength)
                return combined; // too long to normalise; the caller counts and skips it
            string full = Path.GetFullPath(combined);
            // Requiring a longer path than the prefix rejects the directory itself. With prefix
            // "C:\Arena\", "C:\Arena2\x" fails StartsWith.
            return full.Length > dirPrefix.Length
                && full.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase)
                ? full
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True for real relative paths that end in a file name: non-empty, not a drive-qualified or
    /// rooted path, no empty/dot/dot-dot component. A trailing '\' (a directory entry) is false.
    /// </summary>
    internal static bool IsPlainRelativePath(string? logical)
    {
        // Rejecting any ':' also rejects alternate stream names such as "file:stream", not only
        // drive letters.
        if (string.IsNullOrEmpty(logical) || logical![0] == '\\' || logical.IndexOf(':') >= 0)
            return false;
        foreach (string part in logical.Split('\\'))
        {
            // Windows drops trailing spaces and dots from path components, so "...", ". " or "x\
            // \y" would resolve like "." and are rejected. A trailing '\' or a doubled '\\' leaves
            // an empty part and is rejected too.
            if (part.TrimEnd(' ', '.').Length == 0)
                return false; // empty, '.', '..', trailing-space/dot stunts
        }
        return true;
    }

    private static string Logical(string manifestPath)
    {
        // forward slashes never occur in the manifest; normalise defensively
        return manifestPath.Replace('/', '\\');
    }

    private static string CleanPath(string? path)
    {
        if (path == null)
            return "";
        // Trim, strip quotes, then trim again: ` "C:\Games\Arena" ` becomes `C:\Games\Arena`.
        // Trim('"') removes every leading and trailing quote.
        return path.Trim().Trim('"').Trim();
    }

    private static string? NormalizeDirectory(string installDir)
    {
        string cleaned = CleanPath(installDir);
        if (cleaned.Length == 0)
            return null;
        string full = Path.GetFullPath(cleaned);
        string? root = Path.GetPathRoot(full);
        // Trailing separators are removed down to the root: "C:\Games\Arena\\" becomes
        // "C:\Games\Arena", while "C:\" keeps its separator.
        while (full.Length > (root == null ? 0 : root.Length)
            && (full[full.Length - 1] == Path.DirectorySeparatorChar || full[full.Length - 1] == Path.AltDirectorySeparatorChar))
            full = full.Substring(0, full.Length - 1);
        return full;
    }

    private static ArenaInstallationResult NotFound(
        string source, string? installPath, string? registryVersion, string reason, ArenaInstallCause cause,
        string? manifestVersion = null, IReadOnlyList<ArenaRegistryCandidate>? registryCandidates = null)
    {
        return new ArenaInstallationResult(false, installPath, source, manifestVersion, registryVersion,
            0, 0, reason, 0, null, 0, cause, registryCandidates);
    }

    /// <summary>Invariant-culture "x.x" GB formatting shared with the reason text.</summary>
    internal static string FormatGigabytes(long bytes)
    {
        // Decimal gigabytes: 40,000,000,000 bytes format as "40.0".
        return (bytes / 1000000000.0).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uninstall keys whose name mentions Arena or Tarkov, with their install location and whether
    /// the client executable is there; network locations are not probed. Bounded, never throws.
    /// </summary>
    internal static List<ArenaRegistryCandidate> FindRegistryCandidates(IRegistryProbe registry)
    {
        List<ArenaRegistryCandidate> candidates = new List<ArenaRegistryCandidate>();
        try
        {
            foreach (string wowKey in new string[] { UninstallWow, UninstallPlain })
            {
                string[]? sub = registry.GetSubKeyNames(wowKey);
                if (sub == null)
                    continue;
                List<string> plausible = new List<string>();
                foreach (string name in sub)
                {
                    if (name != null
                        && (name.IndexOf("Arena", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Tarkov", StringComparison.OrdinalIgnoreCase) >= 0))
                        plausible.Add(name);
                }
                plausible.Sort(StringComparer.Ordinal);
                foreach (string name in plausible)
                {
                    // The cap counts candidates across both views, so at most eight are returned
                    // in total.
                    if (candidates.Count >= MaxRegistryCandidates)
                        return candidates;
                    string full = wowKey + @"\" + name;
                    string location = CleanPath(registry.GetValue(full, "InstallLocation"));
                    string? shown = location.Length == 0 ? null : location;
                    // File.Exists is never called for network locations. Their last constructor
                    // flag is false, and their executable flag is always false.
                    bool network = IsNetworkLocation(location);
                    candidates.Add(new ArenaRegistryCandidate(
                        name, shown, !network && ExeExistsIn(location), !network));
                }
            }
        }
        catch (Exception)
        {
            // best effort
        }
        return candidates;
    }

    /// <summary>UNC paths and mapped network drives — never probed, possibly unreachable.</summary>
    internal static bool IsNetworkLocation(string location)
    {
        if (string.IsNullOrEmpty(location))
            return false;
        // Forward-slash UNC spellings count as network locations too.
        if (location.StartsWith(@"\\", StringComparison.Ordinal) || location.StartsWith("//", StringComparison.Ordinal))
            return true;
        try
        {
            // Only a letter-plus-colon prefix is checked against the drive type. Relative or other
            // paths are treated as local.
            if (location.Length >= 2 && location[1] == ':' && char.IsLetter(location[0]))
                return new System.IO.DriveInfo(location.Substring(0, 1)).DriveType == System.IO.DriveType.Network;
        }
        catch (Exception)
        {
            // cannot tell; treat as local
        }
        return false;
    }

    /// <summary>Plain existence probe, no folder verification. Network locations are skipped by the caller.</summary>
    private static bool ExeExistsIn(string location)
    {
        if (string.IsNullOrEmpty(location))
            return false;
        try
        {
            return File.Exists(Path.Combine(location, ExeName));
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// The floors that separate an Arena installation from any other game folder. Deliberately far
/// below a real installation so a launcher update cannot drop below them.
/// </summary>
internal sealed class ArenaInstallationFloors
{
    public ArenaInstallationFloors(int minEntries, long minTotalBytes, int minLevelEntries, long minGameAssemblyBytes)
    {
        MinEntries = minEntries;
        MinTotalBytes = minTotalBytes;
        MinLevelEntries = minLevelEntries;
        MinGameAssemblyBytes = minGameAssemblyBytes;
    }

    public int MinEntries { get; }
    public long MinTotalBytes { get; }
    public int MinLevelEntries { get; }
    public long MinGameAssemblyBytes { get; }

    public static readonly ArenaInstallationFloors Default =
        new ArenaInstallationFloors(5000, 40L * 1000 * 1000 * 1000, 100, 50L * 1000 * 1000);
}

/// <summary>
/// Windows registry access through reflection, so no direct Microsoft.Win32.Registry reference
/// is needed. Values are read by full key name; subkeys are listed under HKEY_LOCAL_MACHINE only.
/// </summary>
internal sealed class ReflectionRegistryProbe : IRegistryProbe
{
    private const string HklmPrefix = "HKEY_LOCAL_MACHINE\\";

    private readonly MethodInfo? _getValue;          // Registry.GetValue(string, string, object)
    private readonly object? _localMachine;          // Registry.LocalMachine
    private readonly MethodInfo? _openSubKey;        // RegistryKey.OpenSubKey(string)
    private readonly MethodInfo? _getSubKeyNames;    // RegistryKey.GetSubKeyNames()

    public ReflectionRegistryProbe()
    {
        try
        {
            Type? registry = ResolveRegistryType();
            if (registry == null)
                return;
            MethodInfo? getValue = registry.GetMethod(
                "GetValue", BindingFlags.Static | BindingFlags.Public, null,
                new[] { typeof(string), typeof(string), typeof(object) }, null);
            if (getValue == null)
                return;
            // One harmless read proves the method works here before anything relies on it.
            getValue.Invoke(null, new object?[] { HklmPrefix + "SOFTWARE", "ArenaMapPortRegistryProbe", null });
            _getValue = getValue;

            object? lm = ReadStatic(registry, "LocalMachine");
            if (lm != null)
            {
                Type rk = lm.GetType();
                // Listing subkeys is optional: IsAvailable depends only on _getValue, so a probe
                // without these methods still reads values but lists no subkeys.
                _openSubKey = rk.GetMethod("OpenSubKey", new[] { typeof(string) });
                _getSubKeyNames = rk.GetMethod("GetSubKeyNames", Type.EmptyTypes);
                _localMachine = lm;
            }
        }
        catch (Exception)
        {
            // After a failure, GetSubKeyNames is disabled through _localMachine even if the method
            // fields were already set.
            _getValue = null;
            _localMachine = null;
        }
    }

    public bool IsAvailable => _getValue != null;

    public string? GetValue(string keyName, string valueName)
    {
        if (_getValue == null)
            return null;
        try
        {
            object? value = _getValue.Invoke(null, new object?[] { keyName, valueName, null });
            // Non-string values such as DWORDs are converted with the invariant culture.
            return value as string ?? (value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string[] GetSubKeyNames(string keyName)
    {
        // Only HKEY_LOCAL_MACHINE paths are listed; any other root yields an empty array.
        if (_localMachine == null || _openSubKey == null || _getSubKeyNames == null
            || keyName == null || !keyName.StartsWith(HklmPrefix, StringComparison.OrdinalIgnoreCase))
            return new string[0];
        object? key = null;
        try
        {
            // OpenSubKey takes a path relative to LocalMachine, so the prefix is cut off.
            key = _openSubKey.Invoke(_localMachine, new object?[] { keyName.Substring(HklmPrefix.Length) });
            if (key == null)
                return new string[0];
            return _getSubKeyNames.Invoke(key, null) as string[] ?? new string[0];
        }
        catch (Exception)
        {
            return new string[0];
        }
        finally
        {
            // The opened key is disposed even after a failure, and a failing dispose is swallowed.
            try
            {
                (key as IDisposable)?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    private static Type? ResolveRegistryType()
    {
        // The Microsoft.Win32.Registry assembly first, then mscorlib, then the bare type name.
        string[] names = new[]
        {
            "Microsoft.Win32.Registry, Microsoft.Win32.Registry",
            "Microsoft.Win32.Registry, mscorlib",
            "Microsoft.Win32.Registry",
        };
        foreach (string name in names)
        {
            try
            {
                // throwOnError false only covers a missing type. Load failures are caught so the
                // next name is tried.
                Type? type = Type.GetType(name, false);
                if (type != null)
                    return type;
            }
            catch (Exception)
            {
            }
        }
        return null;
    }

    private static object? ReadStatic(Type type, string name)
    {
        // LocalMachine is accepted as either a public static field or a public static property.
        FieldInfo? field = type.GetField(name, BindingFlags.Static | BindingFlags.Public);
        if (field != null)
            return field.GetValue(null);
        PropertyInfo? prop = type.GetProperty(name, BindingFlags.Static | BindingFlags.Public);
        if (prop != null)
            return prop.GetValue(null, null);
        return null;
    }
}
