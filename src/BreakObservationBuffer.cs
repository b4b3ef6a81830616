/*
 * Holds break observations in arrival order and hands each one out only after a fixed collision
 * window has passed since it occurred. TryAdd refuses new entries once 128 are held, and also when
 * the time or either amount is non-finite or not positive. TryTakeReady looks only at the head, so
 * a later entry is never taken before an earlier one even if it is already due. IsStale flags an
 * entry that is more than half a second past its due time.
 */
using System.Collections.Generic;

namespace OmniShock.Repo;

internal readonly struct BreakObservation
{
    internal readonly int Id;
    internal readonly float Lost;
    internal readonly float Original;
    internal readonly double Occurred;

    internal BreakObservation(int id, float lost, float original, double occurred)
    {
        Id = id;
        Lost = lost;
        Original = original;
        Occurred = occurred;
    }

    /// <summary>
    /// Due time is the occurrence plus the window, e.g. occurred 10.0 gives due 10.15.
    /// </summary>
    internal double Due => Occurred + BreakObservationBuffer.CollisionWindowSeconds;
    /// <summary>
    /// With due 10.15, now 10.7 is 0.55 late, over 0.5, so stale; now 10.6 is not.
    /// </summary>
    internal bool IsStale(double now) => now - Due > BreakObservationBuffer.MaximumLatenessSeconds;
}

internal sealed class BreakObservationBuffer
{
    internal const double CollisionWindowSeconds = 0.15;
    internal const double MaximumLatenessSeconds = 0.5;
    /// <summary>
    /// 0.15 + 0.5 = 0.65 seconds, the oldest an entry can be before it counts as stale.
    /// </summary>
    internal const double MaximumAgeSeconds = CollisionWindowSeconds + MaximumLatenessSeconds;
    internal const int Capacity = 128;
    private readonly Queue<BreakObservation> _observations = new();

    internal bool TryAdd(int id, float lost, float original, double occurred)
    {
        if (_observations.Count >= Capacity || double.IsNaN(occurred) || double.IsInfinity(occurred) ||
            lost <= 0f || float.IsNaN(lost) || float.IsInfinity(lost) ||
            original <= 0f || float.IsNaN(original) || float.IsInfinity(original))
            return false;
        _observations.Enqueue(new BreakObservation(id, lost, original, occurred));
        return true;
    }

    internal bool TryTakeReady(double now, out BreakObservation observation)
    {
        observation = default;
        // A NaN now is rejected here because Due > NaN is false, which would otherwise release the
        // head.
        if (double.IsNaN(now) || double.IsInfinity(now) || _observations.Count == 0 ||
            _observations.Peek().Due > now)
            return false;
        observation = _observations.Dequeue();
        return true;
    }

    internal void Clear() => _observations.Clear();
}
