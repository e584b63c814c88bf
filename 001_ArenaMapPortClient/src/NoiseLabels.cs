/*
 * Maps label strings to small integer ids and back, comparing ordinally and capping how many
 * distinct labels get an id.
 */
using System;
using System.Collections.Generic;

namespace ArenaMapPort.Client {
    // Id 0 is the empty label, id 1 stands for anything past Max.
    sealed class NoiseLabels {
        public const int Max = 2048;

        readonly Dictionary<string, int> _ids = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly List<string> _names = new List<string> { "", "?" };

        public int Count { get { return _names.Count; } }

        public int Intern(string text) {
            if (string.IsNullOrEmpty(text)) return 0;
            int id;
            if (_ids.TryGetValue(text, out id)) return id;
            // Max includes the two reserved ids, so at most 2046 labels get their own. Later new
            // labels all map to 1, while earlier ones still resolve.
            if (_names.Count >= Max) return 1;
            id = _names.Count;
            _names.Add(text);
            _ids.Add(text, id);
            return id;
        }

        public string Get(int id) {
            // Unknown ids read "?", the same text as id 1.
            if (id < 0 || id >= _names.Count) return "?";
            return _names[id];
        }
    }
}
