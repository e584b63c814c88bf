/*
 * Supplies the accepted per-map ambience mix (gain in dB, offset, range) and moves stored config
 * entries onto it. Migrate keeps a hidden revision counter in the map's own "Audio (<map>)"
 * section and runs until that counter reaches 3. For equator and bay5 it first fills untouched
 * 0/0/1 entries from PreviousValues and rounds one exact unrounded offset to 0.4. Any entry set
 * that then exactly equals PreviousValues is replaced by Values, so a mix the player changed is
 * kept. All three lookups throw ArgumentException for any key other than the four arena maps.
 */
using System;
using System.ComponentModel;
using BepInEx.Configuration;

namespace ArenaMapPort.Client
{
    internal static class AmbientAudioDefaults
    {
        /// <summary>
        /// Throws for an unknown key, so callers must pass one of the four arena map keys.
        /// </summary>
        internal static void Values(string mapKey, out float gainDb, out float offset, out float range)
        {
            switch (mapKey)
            {
                case "arena_equator": gainDb = 2f; offset = 0.4f; range = 2.5f; break;
                case "arena_bay5": gainDb = 5f; offset = 0.4f; range = 4f; break;
                case "arena_airpit": gainDb = 3f; offset = 0.4f; range = 3f; break;
                case "arena_bowl": gainDb = 3f; offset = 0.4f; range = 3f; break;
                default: throw new ArgumentException("No accepted ambience mix for " + mapKey, nameof(mapKey));
            }
        }

        /// <summary>
        /// The mix Migrate compares against; bowl is identical here and in Values, so migration
        /// never changes a bowl entry.
        /// </summary>
        private static void PreviousValues(string mapKey, out float gainDb, out float offset, out float range)
        {
            switch (mapKey)
            {
                case "arena_equator": gainDb = 5f; offset = 0.4f; range = 2.5f; break;
                case "arena_bay5": gainDb = 4f; offset = 0.4f; range = 4f; break;
                case "arena_airpit": gainDb = 4f; offset = 0.4f; range = 3f; break;
                case "arena_bowl": gainDb = 3f; offset = 0.4f; range = 3f; break;
                default: throw new ArgumentException("No ambience mix history for " + mapKey, nameof(mapKey));
            }
        }

        /// <summary>
        /// Only equator and bay5 go through the zero-default and offset-rounding steps in Migrate.
        /// </summary>
        private static bool HasLegacyMix(string mapKey)
        {
            switch (mapKey)
            {
                case "arena_equator":
                case "arena_bay5":
                    return true;
                case "arena_airpit":
                case "arena_bowl":
                    return false;
                default: throw new ArgumentException("No ambience mix history for " + mapKey, nameof(mapKey));
            }
        }

        internal static void Migrate(ConfigFile config, string mapKey, ConfigEntry<float> gain,
            ConfigEntry<float> offset, ConfigEntry<float> range)
        {
            // Evaluated before the config Bind, so an unknown map key throws without adding a
            // revision entry to the file.
            bool legacy = HasLegacyMix(mapKey);
            var revision = config.Bind("Audio (" + mapKey + ")", "AmbientDefaultsRevision", 0,
                new ConfigDescription("Internal migration of the original ambience mix, rounded release offsets and the 2026-10-14 accepted gains. Custom mixes are preserved.",
                    null, BrowsableAttribute.No));
            // Revision 3 means done; later calls return here, so Migrate can run on every start.
            if (revision.Value >= 3) return;

            if (revision.Value < 2 && legacy)
            {
                // Example for equator at revision 0 with 0/0/1: set to 5/0.4/2.5, which then
                // matches PreviousValues below and becomes 2/0.4/2.5.
                if (revision.Value < 1 && gain.Value == 0f && offset.Value == 0f && range.Value == 1f)
                {
                    PreviousValues(mapKey, out float oldGain, out float oldOffset, out float oldRange);
                    gain.Value = oldGain;
                    offset.Value = oldOffset;
                    range.Value = oldRange;
                }
                // Exact float equality: only these stored offsets (equator's, else bay5's) are
                // rounded; any other value is left alone.
                float unroundedOffset = mapKey == "arena_equator" ? 0.4037559f : 0.399061f;
                if (offset.Value == unroundedOffset) offset.Value = 0.4f;
            }

            PreviousValues(mapKey, out float previousGain, out float previousOffset, out float previousRange);
            // All three values must match exactly, so changing any one of them keeps the whole
            // stored mix.
            if (gain.Value == previousGain && offset.Value == previousOffset && range.Value == previousRange)
            {
                Values(mapKey, out float newGain, out float newOffset, out float newRange);
                gain.Value = newGain;
                offset.Value = newOffset;
                range.Value = newRange;
            }
            // Written even when nothing was changed, so later calls skip every step.
            revision.Value = 3;
        }
    }
}
