// Stands in for part of BepInEx (BepInEx.Configuration.KeyboardShortcut), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A main key plus modifier keys that must be held, written "E + LeftShift" in the config file.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return modifiers ?? new KeyCode[0]; } }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }

        public string Serialize() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers)); }
        public override string ToString() { return Serialize(); }

        /// <summary>Reads "Key + Modifier + ..."; empty text gives Empty.</summary>
        internal static KeyboardShortcut Parse(string str)
        {
            var keys = (str ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return Modifiers.Aggregate((int)MainKey, (h, k) => h ^ ((int)k * 397)); }
    }
}
