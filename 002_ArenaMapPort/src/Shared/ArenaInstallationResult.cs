/*
 * Carries the outcome of locating and verifying an Arena installation and turns it into log text.
 * ArenaInstallation builds every result through the internal constructor. The constructor replaces
 * null lists with empty ones and a null source with "none", so readers need no null checks on
 * those. Describe gives one line for success or failure. DescribeRegistryCandidates lists each
 * leftover registry hit, passing every registry string through ArenaRegistryCandidate.OneLine so
 * it stays on one bounded line.
 */
namespace ArenaMapPort.Shared;

using System.Globalization;
using System.Text;

public sealed class ArenaInstallationResult
{
    internal ArenaInstallationResult(bool verified, string? installPath, string source, string? manifestVersion,
        string? registryVersion, int entriesChecked, long totalBytes, string? reason, int mismatchCount,
        IReadOnlyList<string>? mismatches, int longPathsSkipped = 0,
        ArenaInstallCause cause = ArenaInstallCause.None,
        IReadOnlyList<ArenaRegistryCandidate>? registryCandidates = null)
    {
        LongPathsSkipped = longPathsSkipped;
        Cause = cause;
        // Null lists become empty, so the Count checks in the Describe methods need no null guard.
        RegistryCandidates = registryCandidates ?? [];
        Verified = verified;
        InstallPath = installPath;
        Source = source ?? "none";
        ManifestVersion = manifestVersion;
        RegistryVersion = registryVersion;
        EntriesChecked = entriesChecked;
        TotalBytes = totalBytes;
        Reason = reason;
        MismatchCount = mismatchCount;
        Mismatches = mismatches ?? [];
    }

    public bool Verified { get; }
    public string? InstallPath { get; }
    public string Source { get; }
    public string? ManifestVersion { get; }
    public string? RegistryVersion { get; }
    public int EntriesChecked { get; }
    public long TotalBytes { get; }
    public string? Reason { get; }
    public int MismatchCount { get; }
    public IReadOnlyList<string> Mismatches { get; }
    public int LongPathsSkipped { get; }
    public ArenaInstallCause Cause { get; }
    public IReadOnlyList<ArenaRegistryCandidate> RegistryCandidates { get; }

    // Compact per-field diagnostic.
    public string DescribeRegistryCandidates()
    {
        // Example: two candidates yield "A=C:\Games, exe=yes; B=-, exe=not checked". A null
        // location prints "-", and a location that was not probed prints "not checked".
        if (RegistryCandidates.Count == 0) return "none";
        var sb = new StringBuilder();
        foreach (var candidate in RegistryCandidates)
        {
            if (sb.Length > 0) sb.Append("; ");
            // Names are cut at 120 characters and locations at 260, each followed by "..." when
            // cut.
            sb.Append(ArenaRegistryCandidate.OneLine(candidate.Name, 120)).Append('=')
                .Append(candidate.InstallLocation is null ? "-" : ArenaRegistryCandidate.OneLine(candidate.InstallLocation, 260))
                .Append(", exe=").Append(candidate.ExeChecked ? (candidate.ExeFound ? "yes" : "no") : "not checked");
        }
        return sb.ToString();
    }

    public string Describe()
    {
        // A failed result prints only its Reason. For file mismatches that text already holds the
        // counts, and NotFound results carry zeros.
        if (!Verified) return "Escape from Tarkov: Arena not found: " + Reason;
        // Example: no version, 12345 files, 45000000000 bytes and one long path give "Escape from
        // Tarkov: Arena at D:\Arena (registry; 12,345 files, 45.0 GB verified, 1 long path
        // skipped)". An empty version drops the leading space.
        return string.Format(CultureInfo.InvariantCulture,
            "Escape from Tarkov: Arena{0} at {1} ({2}; {3:N0} files, {4} GB verified{5})",
            string.IsNullOrEmpty(ManifestVersion) ? "" : " " + ManifestVersion, InstallPath, Source, EntriesChecked,
            ArenaInstallation.FormatGigabytes(TotalBytes),
            LongPathsSkipped == 0 ? "" : string.Format(CultureInfo.InvariantCulture, ", {0:N0} long path{1} skipped", LongPathsSkipped, LongPathsSkipped == 1 ? "" : "s"));
    }

    public override string ToString() => Describe();
}

// One registry hit a verification attempted, including the values that led to a rejection (a visible reason).
public sealed record ArenaRegistryCandidate
{
    /// <summary>
    /// ExeChecked defaults to true. FindRegistryCandidates passes false for network locations, and
    /// then ExeFound is false as well.
    /// </summary>
    internal ArenaRegistryCandidate(string name, string? installLocation, bool exeFound, bool exeChecked = true)
    {
        Name = name;
        InstallLocation = installLocation;
        ExeFound = exeFound;
        ExeChecked = exeChecked;
    }

    public string Name { get; }
    public string? InstallLocation { get; }
    public bool ExeFound { get; }
    public bool ExeChecked { get; }

    // Registry values travel in this one plain text diagnostic; collapse newlines and bound each value so a
    // hostile publisher string or a weak InstallLocation cannot inject a fake log line, blank field, or flood.
    internal static string OneLine(string? text, int max)
    {
        if (text is null) return "";
        var s = text.Replace('\r', ' ').Replace('\n', ' ');
        // Example: a 130-character name with max 120 keeps the first 120 characters plus "...",
        // 123 in all. Null returns an empty string.
        return s.Length <= max ? s : s[..max] + "...";
    }
}
