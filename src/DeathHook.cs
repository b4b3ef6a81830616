/*
 * Harmony patches around the avatar's death and revive RPCs compare the dead flag before and after
 * each call. For death, the prefix records the previous dead flag, whether the avatar is local and
 * whether gameplay was allowed. The postfix passes these with the new flag to
 * TriggerPolicy.AcceptedDeath. An accepted death clears gameplay state and, if death shocks are
 * enabled, requests one with the death intensity and duration. For revive, a local avatar that
 * goes from dead to alive clears gameplay state. Each hook catches and reports its own exceptions.
 */
using HarmonyLib;
using System;

namespace OmniShock.Repo;

[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
internal static class DeathHook
{
    private struct Snapshot
    {
        internal bool WasDead;
        internal bool Local;
        internal bool Allowed;
    }

    private static void Prefix(PlayerAvatar __instance, out Snapshot __state)
    {
        // Assigned before the try so the postfix still receives an all-false snapshot if reading
        // the avatar throws.
        __state = default;
        try
        {
            __state = new Snapshot
            {
                WasDead = __instance.deadSet,
                Local = __instance.isLocal,
                Allowed = Plugin.Instance?.GameplayAllowed ?? false
            };
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Death snapshot", exception);
        }
    }

    private static void Postfix(PlayerAvatar __instance, Snapshot __state)
    {
        try
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !TriggerPolicy.AcceptedDeath(
                    __state.WasDead, __instance.deadSet, __state.Local, __state.Allowed))
                return;

            // Gameplay state is cleared for every accepted death, even when death shocks are
            // switched off.
            plugin.ClearGameplayState();
            if (plugin.Settings.DeathEnabled.Value)
                plugin.Request("Local death", plugin.Settings.DeathIntensity.Value,
                    plugin.Settings.DeathDurationMs.Value,
                    acceptedDeath: true);
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Local death", exception);
        }
    }
}

[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
internal static class ReviveHook
{
    private static void Prefix(PlayerAvatar __instance, out bool __state)
    {
        // With false as the default, a failed snapshot can never pass the dead-before check in the
        // postfix.
        __state = false;
        try
        {
            __state = __instance.deadSet;
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Revive snapshot", exception);
        }
    }

    private static void Postfix(PlayerAvatar __instance, bool __state)
    {
        try
        {
            if (__instance.isLocal && __state && !__instance.deadSet)
                Plugin.Instance?.ClearGameplayState();
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Local revive", exception);
        }
    }
}
