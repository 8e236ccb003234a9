using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// A config source kept as an asset (CommonConfig, Variant*Config, PersonalDevConfig).
    /// </summary>
    public class ConfigAsset : ScriptableObject
    {
        public List<Entry> Entries = new List<Entry>();

        [Serializable]
        public class Entry
        {
            public string Key;
            public string Value;
        }
    }
}
