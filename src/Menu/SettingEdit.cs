/*
 * Holds an editable copy of one BepInEx config entry's boxed value next to the value it started
 * from, so a menu can change Value without touching the entry. Validate checks the edit against
 * the entry's type, finiteness, enum options, acceptable-value range and, for the key "ApiUrl",
 * the URL's shape, returning the first failure message or null. Accept sets both copies back to
 * the entry's current value.
 */
namespace OmniShock.Repo.Menu;

using System;
using BepInEx.Configuration;

internal sealed class SettingEdit(ConfigEntryBase entry)
{
    internal ConfigEntryBase Entry { get; } = entry;
    internal object Original { get; private set; } = entry.BoxedValue;
    internal object Value { get; set; } = entry.BoxedValue;
    internal string Section => Entry.Definition.Section;
    internal string Key => Entry.Definition.Key;
    /// <summary>
    /// Object.Equals compares boxed values by value, so a boxed 1.5f equals another boxed 1.5f.
    /// </summary>
    internal bool HasChanges => !Equals(Original, Value);

    internal string? Validate()
    {
        // A null Value also fails here, because the null-conditional GetType gives null, which
        // never equals SettingType.
        if (Value?.GetType() != Entry.SettingType) return Section + "/" + Key + ": invalid value type.";
        if (Value is float f && (float.IsNaN(f) || float.IsInfinity(f))) return Section + "/" + Key + ": enter a finite number.";
        if (Entry.SettingType.IsEnum && !Enum.IsDefined(Entry.SettingType, Value)) return Section + "/" + Key + ": choose a supported option.";

        var range = Entry.Description.AcceptableValues;
        // The range test clamps and compares: with an acceptable range of 0 to 10, a value of 12
        // clamps to 10, which differs, so it is rejected.
        if (range is not null && !Equals(range.Clamp(Value), Value)) return Section + "/" + Key + ": value is outside the permitted range.";

        if (Key == "ApiUrl" && Value is string url &&
            (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
             uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0))
        {
            return Section + ": API URL must use HTTPS without credentials, query, or fragment.";
        }
        return null;
    }

    /// <summary>Record that the current value is the known saved value.</summary>
    internal void Accept() => Original = Value = Entry.BoxedValue;
    public override string ToString() => Section + "/" + Key;
}
