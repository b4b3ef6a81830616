/*
 * Copies every config entry and credential into edits that the menu changes freely, then writes
 * them back in TryApply. Config and credential change events raised on any thread other than the
 * committing one set a conflict flag, which blocks Validate and aborts a running commit. TryApply
 * validates and asks for hardware confirmation. It turns Enabled off, writes changed entries with
 * auto-save off, saves config and then credentials, and re-enables last. On failure it reverts
 * config writes unless credentials were already saved, forces Enabled off and tries one repair
 * save. Dispose unsubscribes and resets secrets.
 */
namespace OmniShock.Repo.Menu;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;

/// <summary>
/// Coordinates a transactional settings draft. Inputs are bound only to this draft (never
/// ModSettings) until one event-free commit; a failed commit restores both BepInEx and menu values.
/// </summary>
internal sealed class SettingsDraft : IDisposable
{
    private readonly ConfigFile _config;
    private readonly Action _save;
    private readonly Action? _pauseRequests;
    private readonly Action? _resumeRequests;
    private readonly ConfigEntry<bool> _enabled;
    private readonly CredentialSettings _credentials;
    /// <summary>
    /// Credential revision seen at construction or after the last commit; a different live Revision
    /// means credentials changed outside this draft.
    /// </summary>
    private string _credentialRevision;
    private readonly List<SettingEdit> _entries;
    private readonly List<SecretEdit> _secrets;
    /// <summary>
    /// Managed thread id of the thread inside TryApply, or 0 when no commit runs; events raised on
    /// that thread are the commit's own writes.
    /// </summary>
    private int _commitThread;
    /// <summary>
    /// Volatile because the change handlers set it and HasConflict reads it, and the thread-id
    /// check shows they may run on different threads.
    /// </summary>
    private volatile bool _hasConflict;
    private bool _disposed;

    internal SettingsDraft(ModSettings settings, Action? save = null, Action? pauseRequests = null, Action? resumeRequests = null)
    {
        _config = settings.Config;
        _save = save ?? _config.Save;
        _pauseRequests = pauseRequests;
        _resumeRequests = resumeRequests;
        _enabled = settings.Enabled;
        _credentials = settings.Credentials;
        // Refresh runs before Revision is read, so the conflict baseline is taken afterwards.
        _credentials.Refresh();
        _credentialRevision = _credentials.Revision;
        // Entries are ordered by section, then key, and each gets its own SettingEdit holding a
        // copy of the boxed value.
        _entries = [.. _config.OrderBy(pair => pair.Key.Section).ThenBy(pair => pair.Key.Key).Select(pair => new SettingEdit(pair.Value))];
        _secrets = [.. _credentials.Entries.Select(entry => new SecretEdit(entry))];
        _config.SettingChanged += OnSettingChanged;
        _credentials.Changed += OnCredentialsChanged;
    }

    internal IReadOnlyList<SettingEdit> Entries => _entries;
    internal IReadOnlyList<SecretEdit> Secrets => _secrets;
    internal bool HasConflict => _hasConflict || _credentialRevision != _credentials.Revision;
    /// <summary>
    /// A secret with an Error counts as a change, so the page stays dirty until Validate reports
    /// the error.
    /// </summary>
    internal bool HasChanges => _entries.Any(entry => entry.HasChanges) || _secrets.Any(secret => secret.HasChanges || secret.Error is not null);
    /// <summary>
    /// Uses the draft's Enabled value, not the live one, so confirmation is asked only when the
    /// applied settings would leave shocks on.
    /// </summary>
    internal bool RequiresHardwareConfirmation => HasChanges && Get<bool>("General", "Enabled");

    /// <summary>True when the last commit persisted credentials.</summary>
    internal bool CredentialsSavedOnLastApply { get; private set; }

    /// <summary>
    /// Single throws when the section/key pair is absent or appears twice, and the cast throws when
    /// T does not match the boxed type.
    /// </summary>
    internal T Get<T>(string section, string key) =>
        (T)_entries.Single(entry => entry.Section == section && entry.Key == key).Value;

    /// <summary>Identity-only credential classification; provider setting remains rollback-snapshotted.</summary>
    internal static bool IsCredential(ConfigDefinition definition) =>
        (definition.Section is "PiShock" or "OpenShock") && definition.Key is "ApiKey" or "ShockerId" or "DeviceId";

    internal string? Validate()
    {
        // Checks run in order and the first failure message is returned, so a closed or conflicted
        // draft reports that before any field error.
        if (_disposed) return "This settings page is closed. Reopen OmniShock.";
        if (HasConflict) return "Config changed elsewhere. Close and reopen this page before applying.";

        foreach (var entry in _entries)
        {
            if (entry.Validate() is { } validation) return validation;
        }
        foreach (var secret in _secrets)
        {
            if (secret.Error is not null) return secret.Section + "/" + secret.Key + ": " + secret.Error;
        }
        try
        {
            // IsCurrent can throw, and that throw becomes a message instead of escaping.
            if (!_credentials.IsCurrent) return "Credentials changed in another profile. Close and reopen OmniShock before applying.";
        }
        catch (Exception)
        {
            return "Credential storage is unavailable. Nothing was applied; check local file permissions.";
        }
        if (Get<bool>("General", "Enabled"))
        {
            // The Provider value's string form is matched against secret sections, so a provider
            // value of OpenShock requires every OpenShock secret to be configured after the
            // commit.
            var provider = Get<object>("General", "Provider").ToString();
            if (_secrets.Any(secret => secret.Section == provider && !secret.WillBeConfigured))
            {
                return "Selected provider needs a key and device ID before enabling live shocks.";
            }
        }
        return null;
    }

    internal bool TryApply(bool hardwareConfirmed, out string message)
    {
        // Cleared first, so a commit that stops early never reports an earlier credential save.
        CredentialsSavedOnLastApply = false;
        var validation = Validate();
        if (validation is not null)
        {
            message = validation;
            return false;
        }
        if (RequiresHardwareConfirmation && !hardwareConfirmed)
        {
            message = "Confirm live hardware settings before applying.";
            return false;
        }
        if (!HasChanges)
        {
            message = "No changes to apply.";
            return true;
        }

        // Each write keeps the live BoxedValue at commit time as its rollback value. Enabled is
        // left out because the commit sets it separately.
        var writes = new List<(ConfigEntryBase Entry, object Original, object Value)>();
        // Read before the commit turns Enabled off, so the draft's choice decides whether shocks
        // come back on.
        var enabled = Get<bool>("General", "Enabled");
        foreach (var entry in _entries.Where(entry => entry.HasChanges))
        {
            if (!ReferenceEquals(entry.Entry, _enabled)) writes.Add((entry.Entry, entry.Entry.BoxedValue, entry.Value));
        }
        // Starts from the live credential snapshot, and each secret then adds its pending value
        // under a "Section/Key" key.
        var credentialWrites = _credentials.SnapshotLive();
        var hasCredentialChanges = _secrets.Any(secret => secret.HasChanges);
        foreach (var secret in _secrets) secret.AddWrite((entry, value) => credentialWrites[entry.Definition.Section + "/" + entry.Definition.Key] = value);
        var saveOnConfigSet = _config.SaveOnConfigSet;
        // The thread id is stored before the first write, so the commit's own SettingChanged
        // events do not count as conflicts.
        Volatile.Write(ref _commitThread, Thread.CurrentThread.ManagedThreadId);
        // With auto-save off, the entry assignments below do not each write the file, and _save
        // controls when the file is written; the finally block restores the old flag.
        _config.SaveOnConfigSet = false;
        try
        {
            // Shocks are off, and requests are paused, before any value changes, so nothing runs
            // on a half-written mix of old and new settings.
            _enabled.Value = false;
            _pauseRequests?.Invoke();
            foreach (var (entry, _, value) in writes) entry.BoxedValue = value;
            // A conflict check follows each step, and a throw sends control to the catch block's
            // rollback.
            if (HasConflict) throw new InvalidOperationException("Concurrent configuration change.");
            // Config is saved before credentials, so if this save fails no credential has been
            // written and the config can still be reverted.
            _save();
            if (HasConflict) throw new InvalidOperationException("Concurrent configuration change.");
            if (hasCredentialChanges)
            {
                _credentials.Save(credentialWrites);
                CredentialsSavedOnLastApply = true;
            }
            // The revision is refreshed after this draft's own credential save, so that save is
            // not seen as an outside change.
            _credentialRevision = _credentials.Revision;
            if (HasConflict) throw new InvalidOperationException("Concurrent configuration change.");
            // Enabled is restored only after everything else is saved, and a second save writes
            // it.
            if (enabled)
            {
                _enabled.Value = true;
                if (HasConflict) throw new InvalidOperationException("Concurrent configuration change.");
                _save();
                if (HasConflict) throw new InvalidOperationException("Concurrent configuration change.");
            }
            foreach (var entry in _entries) entry.Accept();
            foreach (var secret in _secrets) secret.Reset();
            _resumeRequests?.Invoke();
            message = enabled ? "Saved. Shocks resumed with updated settings." : "Saved. Shocks remain disabled.";
            return true;
        }
        catch (Exception)
        {
            // Every failure path leaves Enabled false in both the live entry and the draft.
            _enabled.Value = false;
            if (!CredentialsSavedOnLastApply)
            {
                // An entry is reverted only if it still holds the value this commit wrote, so a
                // value changed concurrently by someone else is kept.
                foreach (var (entry, original, value) in writes)
                {
                    if (Equals(entry.BoxedValue, value)) entry.BoxedValue = original;
                }
            }
            else
            {
                // Credentials are already saved and cannot be undone here, so the draft accepts
                // the live state as its new baseline.
                _credentialRevision = _credentials.Revision;
                foreach (var entry in _entries) entry.Accept();
                foreach (var secret in _secrets) secret.Reset();
            }
            var enabledEntry = _entries.Single(entry => ReferenceEquals(entry.Entry, _enabled));
            enabledEntry.Value = false;
            try
            {
                // A repair save is tried. Whether it succeeds or throws, TryApply returns false
                // with a message saying whether credentials were saved.
                _save();
                enabledEntry.Accept();
                message = CredentialsSavedOnLastApply
                    ? "Credentials saved, but resuming failed. Shocks remain disabled; check settings before enabling."
                    : "Save failed. Previous settings restored; shocks remain disabled. Check file permissions.";
            }
            catch (Exception)
            {
                message = CredentialsSavedOnLastApply
                    ? "Credentials saved; shocks disabled for this session. Config repair failed. Repair config before restarting."
                    : "Save failed; shocks disabled for this session. Config repair failed. Repair config before restarting.";
            }
            return false;
        }
        finally
        {
            // Runs on every path: it clears the pending values, restores auto-save and marks that
            // no commit is running.
            writes.Clear();
            credentialWrites.Clear();
            _config.SaveOnConfigSet = saveOnConfigSet;
            Volatile.Write(ref _commitThread, 0);
        }
    }

    private void OnSettingChanged(object? sender, SettingChangedEventArgs args)
    {
        // Any config change made outside the committing thread marks the draft as conflicted until
        // it is reopened.
        if (Thread.CurrentThread.ManagedThreadId != Volatile.Read(ref _commitThread)) _hasConflict = true;
    }

    private void OnCredentialsChanged(object? sender, EventArgs args)
    {
        if (Thread.CurrentThread.ManagedThreadId != Volatile.Read(ref _commitThread)) _hasConflict = true;
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the handlers are removed only once.
        if (_disposed) return;
        _disposed = true;
        _config.SettingChanged -= OnSettingChanged;
        _credentials.Changed -= OnCredentialsChanged;
        foreach (var secret in _secrets) secret.Reset();
    }
}
