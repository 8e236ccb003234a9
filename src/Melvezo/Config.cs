using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Key/value settings. Sources are loaded one after another and a later source overrides the
    /// keys an earlier one set.
    /// </summary>
    public class Config
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// null when the key was never set.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string value;
                return key != null && values.TryGetValue(key, out value) ? value : null;
            }
        }

        public void Add(string key, string value)
        {
            values[key] = value;
        }

        public bool Contain(string key)
        {
            return key != null && values.ContainsKey(key);
        }

        /// <summary>
        /// "true" in any case, or a non-zero integer, is on; anything else or a missing key is off.
        /// </summary>
        public bool GetBool(string key)
        {
            var value = this[key];
            if (value == null)
            {
                return false;
            }

            value = value.Trim();
            bool b;
            if (bool.TryParse(value, out b))
            {
                return b;
            }

            long n;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n != 0;
        }

        /// <summary>
        /// What the player itself knows: its version and platform.
        /// </summary>
        public void LoadBuiltInConfig()
        {
            Add("Version", Application.version);
            Add("Platform", Application.platform.ToString());
        }

        /// <summary>
        /// What the build wrote into the script assembly as [AssemblyMetadata(key, value)], e.g.
        /// BuildHost or a build Version.
        /// </summary>
        public void LoadBuildConfig()
        {
            var assembly = AssemblyCatalog.FindScriptAssembly();
            foreach (var attr in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (string.IsNullOrEmpty(attr.Key) == false)
                {
                    Add(attr.Key, attr.Value);
                }
            }
        }

        public void Load(ConfigAsset asset)
        {
            if (asset == null || asset.Entries == null)
            {
                return;
            }

            foreach (var entry in asset.Entries)
            {
                if (entry != null && string.IsNullOrEmpty(entry.Key) == false)
                {
                    Add(entry.Key, entry.Value);
                }
            }
        }

        /// <summary>
        /// Sets each dev variable the Watcher knows ("Class.Field") from the key of that name.
        /// </summary>
        public void ApplyToDevVariable()
        {
            foreach (var pair in values)
            {
                var variable = GameSystem.Watcher.Find(pair.Key);
                if (variable != null && variable.SetText(pair.Value) == false)
                {
                    Debug.LogWarning("Config.ApplyToDevVariable(): bad value for " + pair.Key + ": " + pair.Value);
                }
            }
        }
    }
}
