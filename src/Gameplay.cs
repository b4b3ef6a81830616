/*
 * Decision rules that turn raw game observations into shock amounts, with no game types involved.
 * TriggerPolicy filters health drops, deaths and value losses down to the local, living player.
 * ValuablePolicy keeps per-item state keyed by id: when the local player last held the item, and
 * time windows around enemy contact that excuse later losses. Held items must be touched before a
 * loss is judged, and Prune must run periodically so idle items are forgotten.
 */
using System;
using System.Collections.Generic;

namespace OmniShock.Repo;

internal static class TriggerPolicy
{
    /// <summary>
    /// Returns the drop only for a non-fatal hit to the local, living player: 100 to 70 gives 30,
    /// while 100 to 0 or 70 to 70 gives 0.
    /// </summary>
    internal static int HealthLost(int before, int after, bool local, bool alive)
    {
        return local && alive && before > after && after > 0 ? before - after : 0;
    }

    /// <summary>
    /// True only on the frame the local player goes from not dead to dead, and only if the event
    /// was already allowed before dying.
    /// </summary>
    internal static bool AcceptedDeath(bool wasDead, bool isDead, bool local, bool allowedBefore)
    {
        return local && allowedBefore && !wasDead && isDead;
    }

    /// <summary>
    /// Turns a requested loss into the amount to report; invalid or non-positive inputs give 0.
    /// </summary>
    internal static float BreakLoss(float before, float original, float requested)
    {
        if (!IsPositiveFinite(before) || !IsPositiveFinite(original) || !IsPositiveFinite(requested)) return 0f;
        // If the remaining value would fall below 15% of the original, the whole current value
        // counts as lost. With original 1000 and before 200, a request of 100 leaves 100 < 150 and
        // gives 200. With before 800, it leaves 700 and gives 100.
        return before - requested < original * 0.15f ? before : Math.Min(before, requested);
    }

    /// <summary>
    /// Rejects zero, negatives, NaN and both infinities.
    /// </summary>
    private static bool IsPositiveFinite(float value) => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
}

internal sealed class ValuablePolicy
{
    private readonly Dictionary<int, ItemState> _items = [];
    /// <summary>
    /// Per-item cap; when it is reached, the oldest window is dropped.
    /// </summary>
    private const int MaximumGraceWindows = 8;

    internal void Touch(int id, double now)
    {
        if (!_items.TryGetValue(id, out var state)) _items[id] = state = new ItemState();
        state.LastHeld = now;
    }

    /// <summary>
    /// Holding the item refreshes its timestamp first. Otherwise an item counts only within
    /// `window` seconds of its last hold, and unknown ids never count.
    /// </summary>
    internal bool IsResponsible(int id, bool heldLocally, double now, double window)
    {
        if (heldLocally) Touch(id, now);
        return _items.TryGetValue(id, out var state) && now - state.LastHeld <= window;
    }

    internal void EnemyContact(int id, bool heldLocally, double now, double thrownGrace, double hitGrace)
    {
        if (heldLocally) Touch(id, now);
        // Contact is ignored for untracked items, and for items that are not held and were last
        // held more than thrownGrace seconds ago.
        if (!_items.TryGetValue(id, out var state) || (!heldLocally && now - state.LastHeld > thrownGrace)) return;
        var windows = state.OffensiveWindows;
        // The window reaches back one collision window, so a loss observed just before the contact
        // is also covered. A negative hitGrace adds nothing after now.
        double start = now - BreakObservationBuffer.CollisionWindowSeconds;
        double end = now + Math.Max(0, hitGrace);
        // A contact starting at or before the last window's end extends that window, so repeated
        // hits grow one entry instead of filling the list.
        if (windows.Count > 0 && start <= windows[^1].End)
        {
            var previous = windows[^1];
            windows[^1] = new GraceWindow(previous.Start, Math.Max(previous.End, end));
            return;
        }
        if (windows.Count == MaximumGraceWindows) windows.RemoveAt(0);
        windows.Add(new GraceWindow(start, end));
    }

    /// <summary>
    /// Bounds are inclusive at both ends.
    /// </summary>
    internal bool IsOffensive(int id, double occurred)
    {
        if (!_items.TryGetValue(id, out var state)) return false;
        foreach (var window in state.OffensiveWindows)
            if (occurred >= window.Start && occurred <= window.End) return true;
        return false;
    }

    internal void Prune(double now, double window)
    {
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var stale = new List<int>();
        foreach (var pair in _items)
        {
            // Windows that ended more than the maximum observation age ago are discarded. An item
            // is forgotten only when it is idle past `window` and has no windows left.
            pair.Value.OffensiveWindows.RemoveAll(grace => grace.End < now - BreakObservationBuffer.MaximumAgeSeconds);
            if (now - pair.Value.LastHeld > window && pair.Value.OffensiveWindows.Count == 0) stale.Add(pair.Key);
        }
        foreach (int id in stale) _items.Remove(id);
    }

    internal void Clear() => _items.Clear();

    /// <summary>
    /// Proportional mode maps the fraction lost onto the maximum: 250 of 1000 with maximum 40 gives
    /// 10. Otherwise the amount is scaled: 12.3 × 2 = 24.6, rounded up to 25. The result is capped
    /// at the maximum clamped to 1..100. The multiplier is validated even in proportional mode.
    /// </summary>
    internal static int Intensity(float amount, float multiplier, int maximum, bool proportional = false, float original = 0f)
    {
        if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f || maximum <= 0
            || float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier <= 0f) return 0;
        if (proportional && (float.IsNaN(original) || float.IsInfinity(original) || original <= 0f)) return 0;
        float result = proportional ? amount / original * maximum : amount * multiplier;
        return (int)Math.Min(Math.Clamp(maximum, 1, 100), Math.Ceiling(result));
    }

    private sealed class ItemState
    {
        internal double LastHeld;
        internal readonly List<GraceWindow> OffensiveWindows = [];
    }

    private readonly struct GraceWindow
    {
        internal readonly double Start;
        internal readonly double End;

        internal GraceWindow(double start, double end)
        {
            Start = start;
            End = end;
        }
    }
}
