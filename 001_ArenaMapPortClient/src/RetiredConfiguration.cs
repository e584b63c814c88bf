/*
 * Uses reflection to reach BepInEx's non-public OrphanedEntries dictionary: saved values whose
 * keys no current code has bound. It removes the ones on a fixed list of retired keys. It saves
 * the file only when something was removed and persist is true, and returns the count.
 */
using System.Collections.Generic;
using ArenaMapPort.Shared;
using BepInEx.Configuration;

namespace ArenaMapPort.Client;

/// <summary>
/// Removes saved values of retired settings from BepInEx's orphaned configuration entries.
/// </summary>
internal static class RetiredConfiguration
{
    internal static int RemoveSavedEntries(ConfigFile config, bool persist = true)
    {
        Dictionary<ConfigDefinition, string> orphaned =
            typeof(ConfigFile).GetProperty(
                    "OrphanedEntries",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(config) as Dictionary<ConfigDefinition, string>;
        // Fails loudly when the property is missing or has another type, rather than silently
        // removing nothing.
        if (orphaned == null)
            throw new System.InvalidOperationException("Unsupported BepInEx orphaned configuration layout");
        int removed = 0;
        foreach (ConfigDefinition definition in Definitions())
            if (!config.ContainsKey(definition) && orphaned.Remove(definition))
                removed++;
        // Passing persist false lets the caller remove entries without writing the file.
        if (removed > 0 && persist)
            config.Save();
        return removed;
    }

    /// <summary>
    /// Built lazily: one global key, three per registered map, and three more tied to two specific
    /// maps, with section names built from the map key.
    /// </summary>
    private static IEnumerable<ConfigDefinition> Definitions()
    {
        yield return new ConfigDefinition("Logging", "Verbose");
        foreach (ArenaMapDescriptor map in ArenaMapRegistry.All) {
            yield return new ConfigDefinition("Lighting (" + map.Key + ")", "CoverMinHeight");
            yield return new ConfigDefinition("Lighting (" + map.Key + ")", "AuthoredRainCover");
            yield return new ConfigDefinition("LightingLab (" + map.Key + ")", "AmbientCustomIntensity");
        }
        yield return new ConfigDefinition("Lighting (" + ArenaMapRegistry.Bay5.Key + ")", "SunIntensityMultiplier");
        yield return new ConfigDefinition("Lighting (" + ArenaMapRegistry.Bay5.Key + ")", "SunColorWhiteBlend");
        yield return new ConfigDefinition("Lighting (" + ArenaMapRegistry.Equator.Key + ")", "VertexGroundDiffuseMultiplier");
    }
}
