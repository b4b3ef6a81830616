/*
 * Tests for settings loading and editing. They cover migration of retired and legacy keys in
 * ModSettings, revision checks in LocalCredentialStore, validation in SettingEdit and SecretEdit,
 * and the apply path of SettingsDraft, including write order and restore after a failed save. Each
 * test loads a config text and an optional credential store from a new folder under a temporary
 * directory, and Dispose deletes that directory.
 */
using BepInEx.Configuration;
using OmniShock.Core;
using OmniShock.Repo;
using OmniShock.Repo.Menu;

namespace OmniShock.Tests;

public sealed class SettingsTests : IDisposable
{
    private const string Enabled = "[General]\nEnabled = true\n";
    private static readonly Dictionary<string, string> PiShock = new() { ["PiShock/ApiKey"] = "KEY", ["PiShock/ShockerId"] = "1" };

    /// <summary>
    /// One temporary root for the test instance, so every folder Load creates is removed by
    /// Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("omnishock").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private (ModSettings Settings, LocalCredentialStore Store, string Path) Load(string config, Dictionary<string, string>? stored = null)
    {
        // A random subfolder per call lets one test load several independent configs and stores
        // without them sharing files.
        string folder = Directory.CreateDirectory(Path.Combine(_folder, Path.GetRandomFileName())).FullName, path = Path.Combine(folder, "test.cfg");
        File.WriteAllText(path, config);
        var store = new LocalCredentialStore(Path.Combine(folder, "credentials.txt"));
        // The empty string is passed as the expected revision for this first write into a new
        // store.
        if (stored is not null) store.Write(stored, "");
        return (new ModSettings(new ConfigFile(path, false), store), store, path);
    }

    [Fact]
    public void RetiredDryRun_TurnsLiveShocksOffAndIsRemoved()
    {
        // DryRun = true switches live shocks off and disappears from the file. DryRun = false
        // leaves Enabled on.
        var (settings, _, path) = Load(Enabled + "DryRun = true\n");
        Assert.False(settings.Enabled.Value);
        Assert.DoesNotContain("DryRun", File.ReadAllText(path));
        Assert.True(Load(Enabled + "DryRun = false\n").Settings.Enabled.Value);
    }

    [Fact]
    public void LegacyCredentials_AreRemovedAndAHeldValueTurnsShocksOff()
    {
        // A legacy DeviceId with a value disables shocks and is deleted without being copied into
        // the store. An empty legacy ApiKey leaves Enabled on.
        var (settings, store, path) = Load(Enabled + "[OpenShock]\nDeviceId = abc\n");
        Assert.False(settings.Enabled.Value);
        Assert.DoesNotContain("DeviceId", File.ReadAllText(path));
        Assert.Empty(store.Read().Values);
        Assert.True(Load(Enabled + "[PiShock]\nApiKey =\n").Settings.Enabled.Value);
    }

    [Fact]
    public void CredentialStore_RefusesAWriteAfterAnotherWriterAndKeepsEmptyValues()
    {
        var (settings, store, _) = Load("", PiShock);
        string first = store.Read().Revision;
        Assert.True(settings.Credentials.IsCurrent);
        // Writing with the current revision succeeds and produces a new revision, and the empty
        // value is stored as "". A later write with the old revision throws. settings.Credentials
        // reports itself stale until Refresh reloads it.
        var other = store.Write(new Dictionary<string, string> { ["PiShock/ApiKey"] = "" }, first);
        Assert.NotEqual(first, other.Revision);
        Assert.Equal("", store.Read().Values["PiShock/ApiKey"]);
        Assert.False(settings.Credentials.IsCurrent);
        Assert.Throws<InvalidOperationException>(() => store.Write(PiShock, first));
        settings.Credentials.Refresh();
        Assert.Equal("", settings.PiKey.Value);
    }

    [Fact]
    public void SettingEdit_RejectsWrongTypesNonFiniteUnknownOptionsOutOfRangeAndUnsafeUrls()
    {
        var settings = Load("").Settings;
        // Maximum takes an integer, so a float is the wrong type, while 101 is the right type but
        // out of range. The URL cases fail for credentials, for a query, and for a missing scheme.
        // A URL with surrounding spaces still passes.
        Assert.EndsWith("invalid value type.", new SettingEdit(settings.Maximum) { Value = 30f }.Validate());
        Assert.EndsWith("enter a finite number.", new SettingEdit(settings.Cooldown) { Value = float.NaN }.Validate());
        Assert.EndsWith("choose a supported option.", new SettingEdit(settings.Provider) { Value = (ShockProvider)7 }.Validate());
        Assert.EndsWith("outside the permitted range.", new SettingEdit(settings.Maximum) { Value = 101 }.Validate());
        foreach (var url in new[] { "https://user@host", "https://host/?q=1", "host" })
            Assert.Equal("PiShock: API URL must use HTTPS without credentials, query, or fragment.", new SettingEdit(settings.PiUrl) { Value = url }.Validate());
        Assert.Null(new SettingEdit(settings.PiUrl) { Value = " https://host/api " }.Validate());
    }

    [Fact]
    public void SecretEdit_StagesOneTrimmedValueAndRejectsPlaceholdersWhitespaceAndLength()
    {
        var secret = new SecretEdit(Load("").Settings.PiKey);
        // The value is trimmed before staging. A staged replacement is dropped by a later rejected
        // one, which is why HasReplacement is false after "a b". The mask text and overlong input
        // are rejected too.
        Assert.True(secret.StageReplacement("  abc  "));
        Assert.Equal("Replacement staged — hidden", secret.Status);
        Assert.False(secret.StageReplacement("a b"));
        Assert.False(secret.HasReplacement);
        Assert.False(secret.StageReplacement(SecretEdit.Mask));
        Assert.False(secret.StageReplacement(new string('x', SecretEdit.MaximumLength + 1)));
        Assert.Equal("Replacement rejected — not saved", secret.Status);
        // Clearing stages an empty value, which AddWrite passes on as "".
        secret.StageClear();
        string? written = null;
        secret.AddWrite((_, value) => written = value);
        Assert.Equal("", written);
    }

    [Fact]
    public void Draft_NeedsTheEnabledProvidersCredentialsAndAConfirmation()
    {
        var (settings, store, _) = Load("");
        using var draft = new SettingsDraft(settings);
        // Enabling with no stored credentials fails validation until both PiShock secrets are
        // staged. Apply then needs its confirmation flag set before it writes the key and turns
        // Enabled on.
        draft.Entries.Single(edit => edit.Section == "General" && edit.Key == "Enabled").Value = true;
        Assert.Equal("Selected provider needs a key and device ID before enabling live shocks.", draft.Validate());
        draft.Secrets[0].StageReplacement("KEY");
        draft.Secrets[1].StageReplacement("1");
        Assert.False(draft.TryApply(false, out string message));
        Assert.Equal("Confirm live hardware settings before applying.", message);
        Assert.True(draft.TryApply(true, out _));
        Assert.Equal("KEY", store.Read().Values["PiShock/ApiKey"]);
        Assert.True(settings.Enabled.Value);
    }

    [Fact]
    public void Draft_WritesEnabledLastAndRestoresAFailedSave()
    {
        var settings = Load("", PiShock).Settings;
        var changes = new List<string>();
        // The handler records each change in order, to show that Enabled is written after the
        // other values.
        settings.Config.SettingChanged += (_, args) => changes.Add(args.ChangedSetting.Definition.Key + "=" + args.ChangedSetting.BoxedValue);
        using (var draft = new SettingsDraft(settings))
        {
            draft.Entries.Single(edit => edit.Key == "MaxIntensity").Value = 30;
            draft.Entries.Single(edit => edit.Section == "General" && edit.Key == "Enabled").Value = true;
            Assert.True(draft.TryApply(true, out _));
        }
        Assert.Equal(["MaxIntensity=30", "Enabled=True"], changes);
        int saves = 0;
        // The save delegate throws only on its first call. The restore that follows can then save,
        // so MaxIntensity returns to 30, and the failure still leaves Enabled off.
        using var failing = new SettingsDraft(settings, () => { if (saves++ == 0) throw new IOException(); });
        failing.Entries.Single(edit => edit.Key == "MaxIntensity").Value = 40;
        Assert.False(failing.TryApply(true, out string message));
        Assert.Equal("Save failed. Previous settings restored; shocks remain disabled. Check file permissions.", message);
        Assert.Equal(30, settings.Maximum.Value);
        Assert.False(settings.Enabled.Value);
    }

    [Fact]
    public void Draft_RefusesAfterAChangeElsewhereOrFromAnotherProfile()
    {
        var (settings, store, _) = Load("", PiShock);
        using (var draft = new SettingsDraft(settings))
        {
            // A change made straight to the setting after the draft is opened makes the draft
            // refuse. A store write from elsewhere after the fresh draft opens is reported as a
            // credential change.
            settings.Maximum.Value = 40;
            Assert.Equal("Config changed elsewhere. Close and reopen this page before applying.", draft.Validate());
        }
        using var fresh = new SettingsDraft(settings);
        store.Write(new Dictionary<string, string> { ["PiShock/ApiKey"] = "OTHER" }, store.Read().Revision);
        Assert.Equal("Credentials changed in another profile. Close and reopen OmniShock before applying.", fresh.Validate());
    }
}
