/*
 * Harmony patches that feed the plugin's valuable tracker, keyed by the grab object's instance id
 * and stamped with real time since startup. Grab start and grab end touch a valuable the local
 * player is holding. A valuable touching an enemy is reported with its held state and the grace
 * settings. On a break RPC, the prefix works out the value lost before the RPC runs, and the
 * postfix queues it with QueueBreak. Every hook requires the plugin, the gameplay gate and a live
 * player, and it reports its own exceptions.
 */
using HarmonyLib;
using System;
using Photon.Pun;
using UnityEngine;

namespace OmniShock.Repo;

[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted))]
internal static class GrabHook
{
    private static void Postfix(PhysGrabObject __instance, PhysGrabber player)
    {
        try
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !plugin.GameplayAllowed || !plugin.Alive) return;
            // Both sides must be local: the object is grabbed locally and the grabber is the local
            // player.
            if (__instance.isValuable && __instance.grabbedLocal &&
                player && player.isLocal)
                plugin.Valuables.Touch(
                    __instance.GetInstanceID(), Time.realtimeSinceStartupAsDouble);
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Valuable grab", exception);
        }
    }
}

[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEnded))]
internal static class ReleaseHook
{
    /// <summary>
    /// Runs as a prefix, so these checks see the grab state before GrabEnded executes.
    /// </summary>
    private static void Prefix(PhysGrabObject __instance, PhysGrabber player)
    {
        try
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !plugin.GameplayAllowed || !plugin.Alive) return;
            if (__instance.isValuable && __instance.grabbedLocal &&
                player && player.isLocal)
                plugin.Valuables.Touch(
                    __instance.GetInstanceID(), Time.realtimeSinceStartupAsDouble);
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Valuable release", exception);
        }
    }
}

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.OnCollisionStay))]
internal static class EnemyContactHook
{
    private static void Prefix(PhysGrabObjectImpactDetector __instance, Collision collision)
    {
        try
        {
            var plugin = Plugin.Instance;
            // Nothing is tracked unless IgnoreEnemies is on, so contacts matter only when that
            // suppression is enabled.
            if (plugin == null || !plugin.GameplayAllowed || !plugin.Alive ||
                !plugin.Settings.IgnoreEnemies.Value || !__instance.isValuable ||
                !__instance.physGrabObject || collision is null) return;
            var target = collision.transform;
            // The target counts as an enemy by its "Enemy" tag or by an EnemyRigidbody on it or a
            // parent.
            if (!target || (!target.CompareTag("Enemy") &&
                            !target.GetComponentInParent<EnemyRigidbody>())) return;
            var physObject = __instance.physGrabObject;
            // Held means held by the local player or grabbed locally; both grace values are passed
            // through from settings.
            plugin.Valuables.EnemyContact(physObject.GetInstanceID(),
                physObject.heldByLocalPlayer || physObject.grabbedLocal,
                Time.realtimeSinceStartupAsDouble, plugin.Settings.ThrownGrace.Value,
                plugin.Settings.HitGrace.Value);
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Enemy contact", exception);
        }
    }
}

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.BreakRPC))]
internal static class ValuableLossHook
{
    private struct Snapshot
    {
        internal int Id;
        internal float Loss;
        internal float Original;
        internal bool Held;
        internal bool Valid;
    }

    private static void Prefix(PhysGrabObjectImpactDetector __instance, float valueLost,
        bool _loseValue, PhotonMessageInfo _info, out Snapshot __state)
    {
        // The default leaves Valid false, so the postfix does nothing unless the prefix reaches
        // the end.
        __state = default;
        try
        {
            var plugin = Plugin.Instance;
            // Only value-losing breaks that pass the master-only RPC check on a live valuable with
            // both components present go further.
            if (plugin == null || !plugin.GameplayAllowed || !plugin.Alive ||
                !plugin.Settings.BreakEnabled.Value || !_loseValue || !SemiFunc.MasterOnlyRPC(_info) ||
                !__instance.isValuable || !__instance.valuableObject || !__instance.physGrabObject)
                return;
            var value = __instance.valuableObject;
            // Computed in the prefix from the current and original value before the RPC changes
            // them.
            var lost = TriggerPolicy.BreakLoss(
                value.dollarValueCurrent, value.dollarValueOriginal, valueLost);
            // A zero or negative loss returns here and leaves the snapshot invalid.
            if (lost <= 0f) return;
            __state = new Snapshot
            {
                Id = __instance.physGrabObject.GetInstanceID(),
                Loss = lost,
                Original = value.dollarValueOriginal,
                Held = __instance.physGrabObject.heldByLocalPlayer ||
                       __instance.physGrabObject.grabbedLocal,
                Valid = true
            };
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Valuable loss snapshot", exception);
        }
    }

    /// <summary>
    /// Takes only the snapshot, so queueing uses values captured before the RPC ran.
    /// </summary>
    private static void Postfix(Snapshot __state)
    {
        try
        {
            if (__state.Valid)
                Plugin.Instance?.QueueBreak(__state.Id, __state.Loss, __state.Original,
                    __state.Held);
        }
        catch (Exception exception)
        {
            Plugin.ReportHookFailure("Valuable loss", exception);
        }
    }
}
