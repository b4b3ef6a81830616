using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OmniShock.Core;

/// <summary>
/// Stored credentials, keyed "Section/Key"; Revision is a digest of the stored content, empty when nothing is
/// stored.
/// </summary>
internal sealed class CredentialSnapshot(IReadOnlyDictionary<string, string> values, string revision)
{
    internal IReadOnlyDictionary<string, string> Values { get; } = values;
    internal string Revision { get; } = revision;
}

/// <summary>
/// One per-user file, outside the BepInEx profile, so every profile of the game shares it. Each line is an
/// escaped key, '=', and an escaped value.
/// </summary>
internal sealed class LocalCredentialStore(string path)
{
    internal static LocalCredentialStore ForApplication(string name) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "OmniShock", name, "credentials.txt"));

    internal CredentialSnapshot Read() => File.Exists(path)
        ? Parse(File.ReadAllBytes(path))
        : new CredentialSnapshot(new Dictionary<string, string>(), string.Empty);

    /// <summary>
    /// Refuses when another writer changed the store since expectedRevision was read; otherwise replaces the file
    /// whole through a temporary file.
    /// </summary>
    internal CredentialSnapshot Write(IReadOnlyDictionary<string, string> values, string expectedRevision)
    {
        if (Read().Revision != expectedRevision)
            throw new InvalidOperationException("The credential store changed since it was read.");
        var text = new StringBuilder();
        foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            text.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value)).Append('\n');
        byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
        return Parse(bytes);
    }

    private static CredentialSnapshot Parse(byte[] bytes)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            int separator = line.IndexOf('=');
            if (separator > 0)
                values[Uri.UnescapeDataString(line.Substring(0, separator))] = Uri.UnescapeDataString(line.Substring(separator + 1));
        }
        using var digest = SHA256.Create();
        return new CredentialSnapshot(values, BitConverter.ToString(digest.ComputeHash(bytes)));
    }
}
