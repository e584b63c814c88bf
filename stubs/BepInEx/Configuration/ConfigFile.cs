// Stand-in for BepInEx.Configuration: ConfigFile, a real .cfg file. Reading: [Section] headers,
// "#" comment lines, "Key = Value" lines. Writing: per section, each setting with its "## description",
// type, default and accepted-values comments, then "Key = Value". Values saved in the file but not
// (yet) bound are kept in the non-public OrphanedEntries table, written back on Save and handed to
// the entry when that key is bound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _ownerMetadata;
        // Set while Reload hands file values to bound entries, so those sets don't rewrite the file.
        private bool _disableSaving;
        private static ManualLogSource _log;

        internal static ManualLogSource Log => _log ??= Logger.CreateLogSource("Config");

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        /// <param name="configPath">The .cfg file; read now when it exists.</param>
        /// <param name="saveOnInit">Write the file now when it does not exist yet.</param>
        /// <param name="ownerMetadata">The plugin owning the file, named in the file's first line.</param>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Full path of the file.</summary>
        public string ConfigFilePath { get; }

        /// <summary>Write the file each time a setting is bound or changes.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose settings are not bound (yet). Read by reflection.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised after any bound setting changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Raised after Reload read the file.</summary>
        public event EventHandler ConfigReloaded;

        public int Count { get { lock (_ioLock) return _entries.Count; } }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return _entries.ContainsKey(key); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            // A snapshot: callers may bind while they enumerate.
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_ioLock) copy = _entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var raw) && raw is ConfigEntry<T> typed)
                {
                    entry = typed;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Creates the setting, or returns the one already bound under that definition. A value saved
        /// in the file for it replaces the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name))}");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"Setting {configDefinition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    bool previous = _disableSaving;
                    _disableSaving = true;
                    try { entry.SetSerializedValue(saved); }
                    finally { _disableSaving = previous; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file: bound settings take the file's values, the rest become orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string[] lines = File.ReadAllLines(ConfigFilePath);
                bool previous = _disableSaving;
                _disableSaving = true;
                try
                {
                    string section = "";
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int equals = line.IndexOf('=');
                        if (equals < 0)
                        {
                            Log.LogWarning("Ignoring line without '=' in " + ConfigFilePath + ": " + line);
                            continue;
                        }
                        string key = line.Substring(0, equals).Trim();
                        string value = line.Substring(equals + 1).Trim();
                        ConfigDefinition definition;
                        try { definition = new ConfigDefinition(section, key); }
                        catch (ArgumentException e)
                        {
                            Log.LogWarning("Ignoring unusable setting in " + ConfigFilePath + ": " + e.Message);
                            continue;
                        }
                        if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally { _disableSaving = previous; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound setting and every orphaned value, grouped by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var sections = _entries.Keys.Select(d => d.Section)
                    .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                var text = new StringBuilder();
                using (var writer = new StringWriter(text))
                {
                    writer.NewLine = "\n";
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    foreach (string section in sections)
                    {
                        writer.WriteLine("[" + section + "]");
                        writer.WriteLine();
                        var bound = _entries.Values.Where(e => e.Definition.Section == section)
                            .Select(e => (e.Definition.Key, Entry: e, Value: e.GetSerializedValue()));
                        var orphans = OrphanedEntries.Where(o => o.Key.Section == section)
                            .Select(o => (o.Key.Key, Entry: (ConfigEntryBase)null, o.Value));
                        foreach (var item in bound.Concat(orphans).OrderBy(i => i.Key, StringComparer.Ordinal))
                        {
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key + " = " + item.Value);
                            writer.WriteLine();
                        }
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (changedEntry == null) throw new ArgumentNullException(nameof(changedEntry));
            if (SaveOnConfigSet && !_disableSaving) Save();
            changedEntry.RaiseSettingChanged(sender);
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }
    }
}
