/*
 * Holds a staged change to one stored credential as either a validated replacement or a clear,
 * never both; the saved value is read only to test whether one exists. StageReplacement and
 * StageClear each call Reset first, so the latest action wins. AddWrite passes the entry and its
 * new value (empty for a clear) to the caller's writer only when something is staged, and Status
 * describes the state without the value.
 */
using System;

namespace OmniShock.Repo.Menu;

internal sealed class SecretEdit
{
    internal const int MaximumLength = 4096;
    internal const string Mask = "********";

    private readonly CredentialEntry _entry;
    private string _replacement = string.Empty;
    private bool _clear;

    internal SecretEdit(CredentialEntry entry)
    {
        _entry = entry;
    }

    internal string Section => _entry.Definition.Section;
    internal string Key => _entry.Definition.Key;
    internal bool IsConfigured => !string.IsNullOrWhiteSpace(_entry.Value);
    internal bool HasReplacement => _replacement.Length > 0;
    internal bool HasChanges => HasReplacement || _clear;
    /// <summary>
    /// True after Apply unless a clear is staged, and then only when a replacement is staged or a
    /// value is already saved.
    /// </summary>
    internal bool WillBeConfigured => !_clear && (HasReplacement || IsConfigured);
    internal string? Error { get; private set; }

    /// <summary>
    /// An error takes precedence, then a staged clear, then a replacement, then the saved state.
    /// </summary>
    internal string Status => Error != null
        ? "Replacement rejected — not saved"
        : _clear ? "Will clear on Apply"
        : HasReplacement ? "Replacement staged — hidden"
        : IsConfigured ? "Value is set — hidden"
        : "No value set";

    internal bool StageReplacement(string? value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        Reset();
        // Checks run in order: longer than 4096, one of the placeholder texts, then any internal
        // whitespace or control character. On error nothing is staged and the earlier staged
        // change is already gone. Example: "ab cd" is rejected.
        if (trimmed.Length > MaximumLength)
        {
            Error = "Credential exceeds the supported input length.";
        }
        else if (trimmed == Mask || trimmed == "Value is set — hidden" || trimmed == "Key is set — hidden")
        {
            Error = "A hidden-value placeholder is not a credential.";
        }
        else
        {
            foreach (char c in trimmed)
            {
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    Error = "Credential must be one value without internal whitespace or control characters.";
                    break;
                }
            }
        }

        if (Error != null)
            return false;
        _replacement = trimmed;
        return true;
    }

    internal void StageClear()
    {
        Reset();
        _clear = true;
    }

    internal void AddWrite(Action<CredentialEntry, string> addWrite)
    {
        if (!HasChanges)
            return;
        addWrite(_entry, _clear ? string.Empty : _replacement);
    }

    internal void Reset()
    {
        _replacement = string.Empty;
        _clear = false;
        Error = null;
    }

    public override string ToString() => Status;
}
