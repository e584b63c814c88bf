// Stand-in for the Unity engine (audio half): UnityEngine.Audio — AudioMixer with its exposed-parameter
// store and group tree, AudioMixerGroup, AudioMixerSnapshot. No audio is mixed.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _defaults = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> _overrides = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();
        private readonly List<AudioMixerSnapshot> _snapshots = new List<AudioMixerSnapshot>();

        /// <summary>For mixers built by the asset-bundle stand-in.</summary>
        private AudioMixer() { _snapshots.Add(new AudioMixerSnapshot(this, "Snapshot")); }

        /// <summary>Stand-in hook, not an engine member: the host builds a mixer asset its content ships.
        /// groupPaths are '/'-separated from the root group (e.g. "Master/Ambient/Effects").</summary>
        public static AudioMixer HostCreate(string name, params string[] groupPaths)
        {
            var mixer = new AudioMixer { name = name };
            foreach (var path in groupPaths ?? Array.Empty<string>()) mixer.HostAddGroup(path);
            return mixer;
        }

        /// <summary>Stand-in hook: adds a group (and its missing parents) by path; returns the group.</summary>
        public AudioMixerGroup HostAddGroup(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("empty group path", nameof(path));
            AudioMixerGroup found = _groups.Find(g => g.Path == path);
            if (found != null) return found;
            int slash = path.LastIndexOf('/');
            if (slash > 0) HostAddGroup(path.Substring(0, slash));
            var group = new AudioMixerGroup(this, path);
            _groups.Add(group);
            return group;
        }

        /// <summary>Stand-in hook: exposes a parameter with its snapshot value.</summary>
        public void HostExposeParameter(string name, float snapshotValue) => _defaults[name] = snapshotValue;

        /// <summary>Sets an exposed parameter; false when no parameter of that name is exposed.</summary>
        public bool SetFloat(string name, float value)
        {
            if (name == null || !_defaults.ContainsKey(name)) return false;
            _overrides[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            value = 0f;
            if (name == null || !_defaults.TryGetValue(name, out float snapshot)) return false;
            value = _overrides.TryGetValue(name, out float set) ? set : snapshot;
            return true;
        }

        /// <summary>Returns the parameter to the snapshot's control.</summary>
        public bool ClearFloat(string name)
        {
            if (name == null || !_defaults.ContainsKey(name)) return false;
            _overrides.Remove(name);
            return true;
        }

        /// <summary>Groups whose path holds subPath's segments in a row (case-insensitive): the named
        /// group and everything under it, in creation order.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (string.IsNullOrEmpty(subPath)) return _groups.ToArray();
            string needle = "/" + subPath.Trim('/') + "/";
            return _groups.FindAll(g => ("/" + g.Path + "/").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
    }

    public partial class AudioMixerGroup : Object
    {
        internal AudioMixerGroup(AudioMixer mixer, string path)
        {
            audioMixer = mixer;
            Path = path;
            int slash = path.LastIndexOf('/');
            name = slash >= 0 ? path.Substring(slash + 1) : path;
        }

        internal string Path { get; }

        public AudioMixer audioMixer { get; }
    }

    public partial class AudioMixerSnapshot : Object
    {
        internal AudioMixerSnapshot(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
        }

        public AudioMixer audioMixer { get; }
    }

}
