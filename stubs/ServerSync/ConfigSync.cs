// Stand-in for the ServerSync config-sync library: no network; a "server value" arrives by setting the ConfigEntry's Value.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;
        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
        /// <summary>
        /// Unlike ServerSync, nothing is sent between server and clients here; Value only reads and
        /// writes the local ConfigEntry.
        /// </summary>
        public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
    }

    public class ConfigSync
    {
        public static readonly List<ConfigSync> All = new List<ConfigSync>();
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public readonly List<OwnConfigEntryBase> Entries = new List<OwnConfigEntryBase>();
        public OwnConfigEntryBase LockingEntry;

        public ConfigSync(string name) { Name = name; All.Add(this); }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => (SyncedConfigEntry<T>)(LockingEntry = AddConfigEntry(lockingConfig));
    }
}
