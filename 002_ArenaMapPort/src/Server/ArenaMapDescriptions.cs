/*
 * Loads per-language map descriptions from a JSON file and picks the text for a language and map.
 * Load builds a fresh instance only after every check passes; any caught failure warns and returns
 * an empty instance instead. Resolve then walks a chain: the requested language, then "en", then
 * the map's own LocaleDescription.
 */
using ArenaMapPort.Shared;

namespace ArenaMapPort.Server;

/// <summary>
/// Map description text keyed by language code plus the English fallback,
/// loaded from the release payload. A missing or unreadable resource simply
/// keeps the built-in English descriptions.
/// </summary>
public sealed class ArenaMapDescriptions
{
    // key -> { language -> exact text }
    private readonly Dictionary<string, Dictionary<string, string>> _descriptions = new();

    /// <summary>
    /// All-or-nothing: one bad entry in any language discards the whole file, and Resolve then
    /// answers only from each map's LocaleDescription.
    /// </summary>
    public static ArenaMapDescriptions Load(string path, Action<string> warn)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException when a key is absent, and GetInt32 throws
            // InvalidOperationException or FormatException on non-numbers; the catch list covers
            // these.
            if (root.GetProperty("schema_version").GetInt32() != 1)
                throw new InvalidDataException("Unsupported schema version");

            var instance = new ArenaMapDescriptions();
            var maps = ArenaMapRegistry.All.Select(map => map.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var language in root.GetProperty("descriptions").EnumerateObject())
            {
                var values = new Dictionary<string, string>();
                foreach (var entry in language.Value.EnumerateObject())
                {
                    // GetString throws InvalidOperationException for a non-string value such as a
                    // number.
                    var text = entry.Value.GetString();
                    if (string.IsNullOrWhiteSpace(text))
                        throw new InvalidDataException("Empty map description");
                    // Add throws ArgumentException if the JSON repeats a map key within a
                    // language, which the catch handles.
                    values.Add(entry.Name, text);
                }
                // Keys must match the registry exactly: with four registered maps, a language
                // listing three, or adding a fifth, fails the load.
                if (!maps.SetEquals(values.Keys))
                    throw new InvalidDataException("Description map set differs from the release registry");
                instance._descriptions.Add(language.Name, values);
            }
            if (!instance._descriptions.ContainsKey("en"))
                throw new InvalidDataException("English fallback is missing");
            return instance;
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException
            or KeyNotFoundException or ArgumentException or FormatException or OverflowException)
        {
            warn($"Original map descriptions could not be loaded: {ex.Message}. " +
                "Reinstall ArenaMapPort's locales/map-descriptions.json; using built-in descriptions.");
            return new ArenaMapDescriptions();
        }
    }

    public string Resolve(string language, ArenaMapDescriptor map)
    {
        // German requested as "de" is stored under "ge"; map it before lookup.
        if (language == "de")
            language = "ge";
        // Example: "fr" with no entry for the map falls to "en", and an empty instance falls
        // through to LocaleDescription.
        if (_descriptions.TryGetValue(language, out var values) && values.TryGetValue(map.Key, out var text))
            return text;
        if (_descriptions.TryGetValue("en", out values) && values.TryGetValue(map.Key, out text))
            return text;
        return map.LocaleDescription;
    }
}
