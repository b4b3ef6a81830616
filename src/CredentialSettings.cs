/*
 * Keeps four credential values in memory, loaded from a local credential store instead of the
 * config file, and raises Changed whenever any of them takes a new value. On construction it reads
 * the store and removes the matching config-file keys. If any of those keys held text, it turns
 * Enabled off, then saves the config. The loaded snapshot's revision is kept. Refresh reloads only
 * when the store reports a different revision, and Save writes against the loaded revision and
 * adopts what the store returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using OmniShock.Core;

namespace OmniShock.Repo;

internal sealed class CredentialEntry
{
    private string _value;
    private readonly Action _changed;

    internal CredentialEntry(string section, string key, string value, Action changed)
    {
        Definition = new ConfigDefinition(section, key);
        _value = value;
        _changed = changed;
    }

    internal ConfigDefinition Definition { get; }

    internal string Value
    {
        get => _value;
        set
        {
            // Assigning an equal value returns early, so Changed fires only on a real change, e.g.
            // Refresh re-setting unchanged entries raises nothing.
            if (_value == value) return;
            _value = value;
            _changed();
        }
    }

    /// <summary>
    /// Returns fixed text so the credential does not show when the entry is printed or logged.
    /// </summary>
    public override string ToString() => "Credential (hidden)";
}

internal sealed class CredentialSettings
{
    private readonly LocalCredentialStore _store;
    private CredentialSnapshot _saved;
    internal readonly CredentialEntry PiKey;
    internal readonly CredentialEntry PiId;
    internal readonly CredentialEntry OpenKey;
    internal readonly CredentialEntry OpenId;

    internal event EventHandler? Changed;
    internal IReadOnlyList<CredentialEntry> Entries { get; }
    internal string Revision => _saved.Revision;

    internal CredentialSettings(ConfigFile config, ConfigEntry<bool> enabled,
        LocalCredentialStore store)
    {
        _store = store;
        _saved = store.Read();
        RemoveLegacy("PiShock", "ApiKey");
        RemoveLegacy("PiShock", "ShockerId");
        RemoveLegacy("OpenShock", "ApiKey");
        RemoveLegacy("OpenShock", "DeviceId");
        config.Save();

        // Store keys take the form "Section/Key", e.g. "PiShock/ApiKey"; a missing key yields an
        // empty string.
        CredentialEntry Entry(string section, string key) =>
            new(section, key, _saved.Values.GetValueOrDefault($"{section}/{key}") ?? string.Empty,
                () => Changed?.Invoke(this, EventArgs.Empty));

        // The key must be bound before its old value can be read; any non-blank value switches
        // live requests off before the key is removed.
        void RemoveLegacy(string section, string key)
        {
            var definition = new ConfigDefinition(section, key);
            var hadValue = !string.IsNullOrWhiteSpace(
                config.Bind(definition, string.Empty).Value);
            if (hadValue) enabled.Value = false;
            config.Remove(definition);
        }

        PiKey = Entry("PiShock", "ApiKey");
        PiId = Entry("PiShock", "ShockerId");
        OpenKey = Entry("OpenShock", "ApiKey");
        OpenId = Entry("OpenShock", "DeviceId");
        Entries = new[] { PiKey, PiId, OpenKey, OpenId };
    }

    internal Dictionary<string, string> SnapshotLive()
    {
        // Starts from a copy of all saved values so store keys with no entry are kept, then
        // overlays the current entry values.
        var values = _saved.Values.ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var entry in Entries)
            values[$"{entry.Definition.Section}/{entry.Definition.Key}"] = entry.Value;
        return values;
    }

    /// <summary>
    /// Reads the store on every access to compare revisions.
    /// </summary>
    internal bool IsCurrent => _store.Read().Revision == _saved.Revision;

    internal void Refresh()
    {
        var fresh = _store.Read();
        // An unchanged revision skips the reload, leaving unsaved edits in the entries intact.
        if (fresh.Revision == _saved.Revision) return;
        _saved = fresh;
        foreach (var entry in Entries)
            entry.Value = fresh.Values.GetValueOrDefault(
                                $"{entry.Definition.Section}/{entry.Definition.Key}") ?? string.Empty;
    }

    internal void Save(IReadOnlyDictionary<string, string> values)
    {
        // Writes with the revision last loaded, then takes the returned snapshot as the new saved
        // state and copies its values back into the entries.
        var written = _store.Write(values, _saved.Revision);
        _saved = written;
        foreach (var entry in Entries)
            entry.Value = written.Values[
                $"{entry.Definition.Section}/{entry.Definition.Key}"];
    }
}
