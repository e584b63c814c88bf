/*
 * Splits the plugin's settings between the main config file and a sibling developer archive. It
 * moves values through BepInEx's non-public orphaned-entry table, which holds loaded values that
 * no bound entry has claimed yet. Initialize turns off auto-save, moves non-public orphans out of
 * the main file into the archive, and binds the developer and player options. It then returns the
 * file the remaining settings should be bound to: the main file in developer mode, otherwise the
 * archive. Complete must run after those binds to save once and turn auto-save back on, while
 * Fallback binds the same options on the main file alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace ArenaMapPort.Client;

internal static class CompactConfiguration
{
    /// <summary>
    /// Number of File.Replace/File.Move tries in SaveArchive before it falls back to copying the
    /// temporary file over the target.
    /// </summary>
    internal const int ReplaceAttempts = 5;
    private static readonly PropertyInfo OrphansProperty = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Optional sink for the archive-write warning; when it is unset, a failed archive write is
    /// silent.
    /// </summary>
    internal static Action<string>? Warning;

    /// <summary>
    /// These four keys stay in the main file; Initialize treats every other key as developer
    /// material that belongs in the archive.
    /// </summary>
    internal static bool IsPublic(ConfigDefinition key)
    {
        return (key.Section == "General" && key.Key == "DeveloperMode") ||
               (key.Section == "Appearance" && key.Key == "NaturalEquatorNight") ||
               (key.Section == "General" && key.Key == "ArenaInstallPath") ||
               (key.Section == "General" && key.Key == "ShowMapNotices");
    }

    /// <summary>
    /// ChangeExtension replaces only the last extension, so a main file "X.cfg" maps to
    /// "X.developer.cfg" in the same folder.
    /// </summary>
    internal static string DeveloperPath(ConfigFile config) => Path.ChangeExtension(config.ConfigFilePath, ".developer.cfg");

    internal static ConfigFile Initialize(ConfigFile config)
    {
        // Auto-save stays off until Complete, so the orphan edits below and the binds that follow
        // are written out by a single Save.
        config.SaveOnConfigSet = false;
        var mainOrphans = Orphans(config);
        var path = DeveloperPath(config);
        // Passing false skips saving on construction; nothing is bound on this file yet, so its
        // loaded values sit in its orphan table.
        var developer = new ConfigFile(path, false) { SaveOnConfigSet = false };
        var stored = Orphans(developer);
        var needsPublicOnlyMigration = false;
        // Migration runs only when the main file still holds at least one non-public orphan; a
        // main file with only public keys leaves the archive file untouched.
        foreach (var value in mainOrphans) if (!IsPublic(value.Key)) { needsPublicOnlyMigration = true; break; }
        if (needsPublicOnlyMigration)
        {
            // For a key present in both files, the main file's value overwrites the archived one.
            foreach (var value in mainOrphans) if (!IsPublic(value.Key)) stored[value.Key] = value.Value;
            // Iterates over a copy of the keys because removing from the dictionary while
            // enumerating it would throw.
            foreach (var key in new List<ConfigDefinition>(stored.Keys)) if (IsPublic(key)) stored.Remove(key);
            SaveArchive(path, stored);
        }

        // DeveloperMode is bound before the branch below, so Enabled reflects the value saved in
        // the main file.
        DeveloperOptions.Install(config);
        PlayerOptions.Install(config);
        if (DeveloperOptions.Enabled)
        {
            // Archived values are fed back as main-file orphans so later binds on the returned
            // main file pick them up; a value already in the main file wins over the archive.
            foreach (var value in stored) if (!IsPublic(value.Key) && !mainOrphans.ContainsKey(value.Key)) mainOrphans.Add(value.Key, value.Value);
            return config;
        }
        // Dropping the non-public orphans keeps them out of the main file's next save, leaving
        // only public keys there; their values already live in the archive.
        foreach (var key in new List<ConfigDefinition>(mainOrphans.Keys)) if (!IsPublic(key)) mainOrphans.Remove(key);
        return developer;
    }

    internal static void Complete(ConfigFile config)
    {
        // Writes everything bound since Initialize in one pass, then restores saving on every set.
        config.Save();
        config.SaveOnConfigSet = true;
    }

    /// <summary>
    /// Reads ConfigFile's non-public OrphanedEntries and throws instead of returning null when that
    /// property is missing or has another type, so callers always get a live dictionary.
    /// </summary>
    private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config) => OrphansProperty?.GetValue(config) as Dictionary<ConfigDefinition, string> ?? throw new InvalidOperationException("Unsupported BepInEx orphaned configuration layout");

    internal static ConfigFile Fallback(ConfigFile config)
    {
        config.SaveOnConfigSet = false;
        DeveloperOptions.Install(config);
        PlayerOptions.Install(config);
        return config;
    }

    private static void SaveArchive(string path, Dictionary<ConfigDefinition, string> values)
    {
        // A unique temporary name beside the target keeps the final publish in the same directory
        // and avoids clashing with a leftover temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var archive = new ConfigFile(temporary, false) { SaveOnConfigSet = false };
            // Values go in as orphans, so Save writes them without binding any entry.
            foreach (var value in values) Orphans(archive).Add(value.Key, value.Value);
            archive.Save();
            // Replace/Move publish the fully written successor in one step; only a
            // genuine antivirus/indexer hold stays locked across the few short retries.
            Exception? last = null;
            for (var attempt = 0; attempt < ReplaceAttempts; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Replace(temporary, path, null);
                    else File.Move(temporary, path);
                    return;
                }
                catch (IOException failure) { last = failure; }
                catch (UnauthorizedAccessException failure) { last = failure; }
                // 40 ms, 80 ms, 120 ms, 160 ms, 200 ms between attempts: bounded and
                // enough for a scan/indexer to release, unlike an instant hammering.
                System.Threading.Thread.Sleep(40 * (attempt + 1));
            }
            // The destination itself stayed locked; copying the finished temporary file
            // is the last resort and still writes a complete archive rather than a torn one.
            try { File.Copy(temporary, path, true); return; }
            catch (IOException failure) { last = failure; }
            catch (UnauthorizedAccessException failure) { last = failure; }
            // Best effort: never block startup over an advanced-setting archive; the merged
            // values stay live for this session and the file is retried on the next start.
            Warning?.Invoke("[Config] could not update the developer archive '" + path + "' (" + last?.GetType().Name + ": " +
                last?.Message + "); this session keeps the merged values in memory and the file is retried at the next start");
        }
        finally
        {
            // Runs on every path; after a successful Replace or Move the temporary file is already
            // gone, so this removes only leftovers, and its own failures are ignored.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
