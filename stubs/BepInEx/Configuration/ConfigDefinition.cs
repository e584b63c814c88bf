// Stand-in for BepInEx.Configuration: ConfigDefinition (section + key, the identity of one setting)
// and ConfigDescription (help text, accepted values, tags for configuration editors).
using System;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        // The .cfg format could not read these back: a key or section holding them would not round-trip.
        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot use whitespace at the start or end of a " + name + ".", name);
            if (value.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0)
                throw new ArgumentException("Cannot use '=', '[', ']' or a line break in a " + name + ".", name);
        }

        public bool Equals(ConfigDefinition other)
        {
            if (other is null) return false;
            return string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Key, Section);

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => Equals(left, right);
        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !Equals(left, right);

        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        /// <summary>Help text, written above the setting as "## " lines.</summary>
        public string Description { get; }
        /// <summary>The range or list a value is clamped to; null accepts any value.</summary>
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Free-form objects for configuration editors (browsable flags, drawers, ...).</summary>
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
