/*
 * Binds every mod setting to the BepInEx config file, with ranges where values are numeric, and
 * builds the credential settings last. Saving on each set is switched off during construction, so
 * migrations and bindings do not write the file per change. The previous setting is restored in
 * finally, even if a bind throws. Connection picks the URL, key and id for the selected provider.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using OmniShock.Core;

namespace OmniShock.Repo;

internal sealed class ModSettings
{
    internal readonly ConfigEntry<bool> Enabled;
    internal readonly ConfigEntry<ShockProvider> Provider;
    internal readonly ConfigEntry<int> Maximum;
    internal readonly ConfigEntry<float> Cooldown;
    internal readonly ConfigEntry<string> PiUrl, OpenUrl;
    internal readonly ConfigFile Config;
    internal readonly CredentialSettings Credentials;

    internal CredentialEntry PiKey => Credentials.PiKey;
    internal CredentialEntry PiId => Credentials.PiId;
    internal CredentialEntry OpenKey => Credentials.OpenKey;
    internal CredentialEntry OpenId => Credentials.OpenId;
    internal readonly ConfigEntry<bool> HurtEnabled, DeathEnabled, BreakEnabled;
    internal readonly ConfigEntry<bool> IgnoreEnemies;
    internal readonly ConfigEntry<bool> Proportional;
    internal readonly ConfigEntry<float> DamageMultiplier, LossMultiplier;
    internal readonly ConfigEntry<float> ResponsibilityWindow;
    internal readonly ConfigEntry<float> ThrownGrace, HitGrace;
    internal readonly ConfigEntry<int> HurtDurationMs, DeathIntensity, DeathDurationMs, BreakDurationMs;

    internal ModSettings(ConfigFile config, LocalCredentialStore? credentialStore = null)
    {
        Config = config;
        // The caller's save-on-set choice is kept here and restored in finally.
        var previousSave = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            Enabled = config.Bind("General", "Enabled", false,
                "Enable live device requests for local gameplay triggers.");
            var legacyDryRun = config.Bind("General", "DryRun", false,
                "Retired; migrated to Disabled.");
            // A true DryRun disables live requests. Removing the key means a later run binds it
            // again as false, so it cannot disable anything twice.
            if (legacyDryRun.Value) Enabled.Value = false;
            config.Remove(legacyDryRun.Definition);
            Provider = config.Bind("General", "Provider", ShockProvider.PiShock,
                "PiShock V3 or OpenShock.");
            // Ranged attaches an AcceptableValueRange. MaxIntensity defaults to 25 within 1 to
            // 100, and BepInEx clamps values outside that range.
            Maximum = Ranged("General", "MaxIntensity", 25, 1, 100,
                "Absolute cap on every outgoing shock.");
            Cooldown = Ranged("General", "CooldownSeconds", 2f, 0f, 60f,
                "Minimum interval between requests. Busy/cooldown events are dropped, not queued.");
            PiUrl = config.Bind("PiShock", "ApiUrl", "https://api.pishock.com",
                "HTTPS API base URL; do not embed credentials.");
            OpenUrl = config.Bind("OpenShock", "ApiUrl", "https://api.openshock.app",
                "HTTPS API base URL; self-hosted endpoints supported. Do not embed credentials.");
            HurtEnabled = config.Bind("Damage", "Enabled", true,
                "Trigger for actual local health lost, excluding lethal hits (handled by Death).");
            DamageMultiplier = Ranged("Damage", "IntensityPerHealthLost", 1.00f, 0.01f, 100f, "Actual health lost multiplied by this value, rounded up and capped.");
            // Each section gets its own DurationMilliseconds key limited to 300 to 15000; here the
            // default is 500.
            HurtDurationMs = Duration("Damage", 500);
            DeathEnabled = config.Bind("Death", "Enabled", true,
                "Trigger once per local death; remote deaths never trigger.");
            DeathIntensity = Ranged("Death", "Intensity", 25, 1, 100, "Death intensity, also limited by MaxIntensity.");
            DeathDurationMs = Duration("Death", 1000);
            BreakEnabled = config.Bind("Valuables", "Enabled", true,
                "Trigger for actual value lost on held or recently released valuables, including destruction.");
            Proportional = config.Bind("Valuables", "MapValueToIntensity", false,
                "Map value lost / original value to MaxIntensity instead of using ValueLossMultiplier.");
            LossMultiplier = Ranged("Valuables", "ValueLossMultiplier", 0.10f, 0.001f, 100f, "Value lost multiplied by this value, rounded up and capped.");
            ResponsibilityWindow = Ranged("Valuables", "ResponsibilityWindowSeconds", 15f, 1f, 120f,
                "How long each released valuable remains your responsibility.");
            BreakDurationMs = Duration("Valuables", 500);
            IgnoreEnemies = config.Bind("Valuables", "IgnoreHittingEnemies", true,
                "Suppress value-loss shocks for that item when used against enemies; does not suppress health damage.");
            ThrownGrace = Ranged("Valuables", "ThrownOffensiveGraceSeconds", 2f, 0f, 5f,
                "Released items must contact an enemy within this interval to qualify as thrown weapons.");
            HitGrace = Ranged("Valuables", "HitOffensiveGraceSeconds", 3f, 0f, 5f,
                "Suppress further damage on the SAME item after an eligible enemy contact.");
            // Built last and given Enabled, so credential keys found in the old config location
            // can switch requests off. Without a store passed in, the application store "REPO" is
            // used.
            Credentials = new CredentialSettings(config, Enabled,
                credentialStore ?? LocalCredentialStore.ForApplication("REPO"));
        }
        finally
        {
            config.SaveOnConfigSet = previousSave;
        }
    }

    /// <summary>
    /// Any provider other than PiShock takes the OpenShock URL, key and id.
    /// </summary>
    internal ShockConnection Connection() => Provider.Value != ShockProvider.PiShock
        ? new ShockConnection(Provider.Value, OpenUrl.Value, OpenKey.Value, OpenId.Value)
        : new ShockConnection(Provider.Value, PiUrl.Value, PiKey.Value, PiId.Value);

    /// <summary>
    /// The IComparable constraint matches what AcceptableValueRange needs to compare against min
    /// and max.
    /// </summary>
    private ConfigEntry<T> Ranged<T>(string section, string key, T value, T min,
        T max, string description) where T : IComparable =>
        Config.Bind(section, key, value,
            new ConfigDescription(description, new AcceptableValueRange<T>(min, max)));

    /// <summary>
    /// Every duration shares the same key name and range; only the section and default differ.
    /// </summary>
    private ConfigEntry<int> Duration(string section, int value) =>
        Ranged(section, "DurationMilliseconds", value, 300, 15000,
            "Duration in milliseconds. 1000 = one second, for both providers.");
}
