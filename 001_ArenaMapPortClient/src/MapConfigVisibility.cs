using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Player/developer configuration surface. Developer mode shows every option;
    /// player mode shows only the few player options. Some options stay hidden in
    /// every mode. Hidden options stay bound and readable but are tagged
    /// non-browsable for Configuration Manager.
    ///
    /// Mechanism: each entry's description is replaced through its reflected backing
    /// field with a copy of the originally registered description plus exactly one
    /// trailing BrowsableAttribute tag. The original is remembered once in
    /// <see cref="Originals"/>, so repeated passes are idempotent and reversible.
    /// If the backing field is missing or of another type, the pass only logs a
    /// warning.
    /// </summary>
    internal static class MapConfigVisibility
    {
        /// <summary>
        /// Remembers each entry's description from before the first pass. Every later pass rebuilds
        /// from it, so visibility tags never pile up. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ConfigDescription> Originals =
            new Dictionary<ConfigEntryBase, ConfigDescription>();
        /// <summary>
        /// Description has no public setter, so the compiler-generated backing field is written
        /// through reflection.
        /// </summary>
        private static readonly FieldInfo DescriptionField = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Install()
        {
            Apply(Plugin.Instance.Config, DeveloperOptions.Enabled);
        }

        /// <summary>
        /// Make <paramref name="config"/>'s browsable surface match the selected
        /// mode, always starting from each entry's originally registered description.
        /// Configuration Manager follows the last BrowsableAttribute among the tags;
        /// this pass always appends exactly one such tag as the final element.
        /// </summary>
        internal static void Apply(ConfigFile config, bool developer)
        {
            // With no writable backing field of the expected type, nothing is changed and every
            // entry keeps its current visibility.
            if (DescriptionField == null || DescriptionField.FieldType != typeof(ConfigDescription))
            {
                Plugin.Log.LogWarning("[Config] Unsupported BepInEx metadata layout; option filtering unavailable.");
                return;
            }

            var shown = 0;
            var hidden = 0;
            foreach (var kv in config)
            {
                var entry = kv.Value;
                // Apply always records the original before replacing it. The value stored here is
                // therefore always the registered description, never one of our tagged copies.
                if (!Originals.TryGetValue(entry, out var original))
                {
                    Originals.Add(entry, original = entry.Description);
                }
                // Permanent hiding wins over developer mode. Player mode otherwise shows only the
                // whitelist.
                var visible = !IsPermanentHidden(kv.Key, original) && (developer || IsPlayerOption(kv.Key));
                var registration = original.Tags ?? Array.Empty<object>();
                var tags = new object[registration.Length + 1];
                Array.Copy(registration, tags, registration.Length);
                // The visibility tag goes last. If the registration already carried a
                // non-browsable tag, the entry counts as permanently hidden, so the appended No
                // agrees with it.
                tags[registration.Length] = visible ? BrowsableAttribute.Yes : BrowsableAttribute.No;
                DescriptionField.SetValue(entry, new ConfigDescription(original.Description, original.AcceptableValues, tags));
                if (visible) shown++; else hidden++;
            }

            Plugin.Log.LogDebug($"[Config] mode={(developer ? "developer" : "player")}, visible={shown}, hidden={hidden}; saved values retained. Mode changes require restart.");
        }

        /// <summary>
        /// Player mode leaves exactly four options open: Equator's natural night,
        /// the developer-mode switch, the Arena install path and the map-notice switch.
        /// </summary>
        internal static bool IsPlayerOption(ConfigDefinition definition)
            => (definition.Section == "Appearance" && definition.Key == "NaturalEquatorNight")
               || (definition.Section == "General" && definition.Key == "DeveloperMode")
               || (definition.Section == "General" && definition.Key == "ArenaInstallPath")
               || (definition.Section == "General" && definition.Key == "ShowMapNotices");

        /// <summary>
        /// Hidden in every mode: legacy definitions, anything that declared its own
        /// non-browsable tag, and the sections of catalog maps that are not released.
        /// </summary>
        private static bool IsPermanentHidden(ConfigDefinition definition, ConfigDescription original)
        {
            if (EquatorProfiles.IsLegacyDefinition(definition))
            {
                return true;
            }

            foreach (var tag in original.Tags ?? Array.Empty<object>())
            {
                if (tag is BrowsableAttribute browsable && !browsable.Browsable)
                {
                    return true;
                }
            }

            foreach (var map in ArenaMapRegistry.Catalog)
            {
                // A map in the catalog but not in the released set. Its sections are matched by
                // the "(key)" suffix, e.g. key X hides "Map (X)".
                if (!ArenaMapRegistry.All.Any(released => released.Key == map.Key))
                {
                    var section = "(" + map.Key + ")";
                    if (definition.Section.EndsWith(section, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
