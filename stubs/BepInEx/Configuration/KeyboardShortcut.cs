// Stand-in for BepInEx.Configuration: KeyboardShortcut, a main key plus modifier keys, read through
// UnityEngine.Input. The shortcut fires only while all of its modifier keys are held.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any())
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _allKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys == null ? Enumerable.Empty<KeyCode>() : _allKeys.Skip(1);

        /// <summary>"F10"; the empty shortcut is "None".</summary>
        public string Serialize() => _allKeys == null || _allKeys.Length == 0 ? KeyCode.None.ToString() : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            // An unknown key name throws here, while BepInEx logs the error and returns Empty.
            var keys = (str ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true))
                .ToArray();
            if (keys.Length == 0 || keys[0] == KeyCode.None) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>
        /// Only the listed modifiers are checked, while BepInEx also fails the shortcut when
        /// another modifier key that is not part of it is held.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "Not set";
            return string.Join(" + ", _allKeys.Select(k => k.ToString()));
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (var key in Modifiers.OrderBy(k => k)) hash = hash * 31 + (int)key;
            return hash;
        }
    }
}
