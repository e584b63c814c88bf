/*
 * Parses the launcher's manifest text into a version and a list of path and size entries by
 * walking a JsonDocument by hand. Parse first requires a JSON object, then reads Version and
 * Entries through TryGet's case-insensitive lookup. It checks each entry in order and throws on
 * the first bad one. Every failure, including a JSON syntax error, reaches the caller as a
 * FormatException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ArenaMapPort.Shared;

/// <summary>
/// The launcher's integrity manifest (ConsistencyInfo): a JSON object with a "Version" text and an
/// "Entries" array of { "Path": text, "Size": whole number of bytes }. Property names match
/// ignoring case. A missing Version reads as null and missing Entries as an empty list, so the
/// caller can say which of the two is absent; anything else malformed is a FormatException.
/// </summary>
internal sealed class ArenaManifest
{
    private ArenaManifest(string? version, List<ArenaManifestEntry> entries)
    {
        Version = version;
        Entries = entries;
    }

    public string? Version { get; }

    public IReadOnlyList<ArenaManifestEntry> Entries { get; }

    public static ArenaManifest Parse(string text)
    {
        // Null text throws FormatException, not ArgumentNullException, so callers handle a single
        // exception type.
        if (text is null)
            throw new FormatException("no text");
        try
        {
            // Trailing commas are accepted, so an array written as [{...},] still parses.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("the manifest is not a JSON object");

            string? version = null;
            // An explicit JSON null Version is treated the same as a missing one.
            if (TryGet(root, "Version", out var versionElement) && versionElement.ValueKind != JsonValueKind.Null)
            {
                if (versionElement.ValueKind != JsonValueKind.String)
                    throw new FormatException("Version is not text");
                version = versionElement.GetString();
            }

            var entries = new List<ArenaManifestEntry>();
            if (TryGet(root, "Entries", out var list) && list.ValueKind != JsonValueKind.Null)
            {
                if (list.ValueKind != JsonValueKind.Array)
                    throw new FormatException("Entries is not an array");
                foreach (var item in list.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        throw new FormatException("entry " + entries.Count + " is not an object");
                    // The index in these messages is entries.Count, which equals the current
                    // item's position because every earlier item was added; a bad third entry
                    // reads "entry 2".
                    if (!TryGet(item, "Path", out var path) || path.ValueKind != JsonValueKind.String
                        || string.IsNullOrEmpty(path.GetString()))
                        throw new FormatException("entry " + entries.Count + " has no Path");
                    // TryGetInt64 rejects fractions such as 1.5 and numbers beyond the long range;
                    // the check after it rejects negatives such as -1.
                    if (!TryGet(item, "Size", out var size) || size.ValueKind != JsonValueKind.Number
                        || !size.TryGetInt64(out long bytes) || bytes < 0)
                        throw new FormatException("entry " + entries.Count + " has no whole, non-negative Size");
                    entries.Add(new ArenaManifestEntry { Path = path.GetString()!, Size = bytes });
                }
            }
            return new ArenaManifest(version, entries);
        }
        catch (JsonException e)
        {
            // The JsonException is kept as the inner exception.
            throw new FormatException("not valid JSON (" + e.Message + ")", e);
        }
    }

    private static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        // A linear scan returns the first match, so if both "Path" and "path" are present, the
        // earlier one wins.
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
