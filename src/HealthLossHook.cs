/*
 * Health loss from Hurt: the prefix records health before the call. The postfix hands the before
 * and after values, with locality and alive state, to TriggerPolicy.HealthLost. It scales the
 * result through ValuablePolicy.Intensity using the damage multiplier and the maximum, then
 * requests a shock with the hurt duration.
 */
using HarmonyLib;
using System;

namespace OmniShock.Repo;

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
internal static class HealthLossHook
{
    private static void Prefix(PlayerHealth __instance, out int __state)
    {
        // Zero is the fallback passed to the postfix if reading health throws.
        __state = 0;
        try
        {
            __state = __instance.health;
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Health snapshot", exception);
        }
    }

    private static void Postfix(PlayerHealth __instance, int __state)
    {
        try
        {
            var plugin = Plugin.Instance;
            // The plugin, the gameplay gate and the hurt switch are all checked before any avatar
            // access.
            if (plugin == null || !plugin.GameplayAllowed || !plugin.Settings.HurtEnabled.Value)
                return;
            // Unity's object truth test also treats a destroyed avatar as missing.
            if (!__instance.playerAvatar)
                return;

            var lost = TriggerPolicy.HealthLost(
                __state, __instance.health, __instance.playerAvatar.isLocal, plugin.Alive);
            var intensity = ValuablePolicy.Intensity(
                lost, plugin.Settings.DamageMultiplier.Value,
                plugin.Settings.Maximum.Value);
            plugin.Request("Local health lost", intensity,
                plugin.Settings.HurtDurationMs.Value);
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Health loss", exception);
        }
    }
}
