// Replacement for the ServerSync config-sync library, which can't be had here, and no game server
// is rebuilt: ConfigSync keeps the entries registered with it and is the source of truth until the
// host hands it a server's values (ReceiveServerConfig). While the server's locking value is on,
// each entry registered as synchronized then takes the server's value; the others keep their own.
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        internal ConfigEntryBase Entry;

        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
    }

    public class ConfigSync
    {
        private static readonly Dictionary<string, ConfigSync> s_byName = new Dictionary<string, ConfigSync>();

        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        private ConfigEntryBase _lockingEntry;

        public ConfigSync(string name)
        {
            Name = name;
            s_byName[name] = this;
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        public bool IsSourceOfTruth { get; private set; } = true;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T> { Entry = configEntry };
            _entries.Add(synced);
            return synced;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            _lockingEntry = lockingConfig;
        }

        /// <summary>
        /// The host's call: a server's values, by setting key, reach the newest ConfigSync of that
        /// name. A server that sends no locking value is taken as locked.
        /// </summary>
        public static void ReceiveServerConfig(string name, IReadOnlyDictionary<string, string> serverValues)
        {
            ConfigSync sync = s_byName[name];
            sync.IsSourceOfTruth = false;
            bool locked = sync._lockingEntry == null
                || !serverValues.TryGetValue(sync._lockingEntry.Key, out string lockValue)
                || lockValue.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            if (!locked) return;
            foreach (OwnConfigEntryBase synced in sync._entries)
            {
                if (synced.SynchronizedConfig && serverValues.TryGetValue(synced.Entry.Key, out string value))
                    synced.Entry.SetSerializedValue(value);
            }
        }
    }
}
