/*
 * Builds the sorted slider positions: every multiple of step between minimum and maximum, plus the
 * current value, each labelled in invariant culture. With minimum 0.5, maximum 2 and step 0.5,
 * first is ceil(1) = 1 and last is floor(4) = 4, giving 0.5, 1, 1.5 and 2. A current value of 1.25
 * is added as a fifth position labelled "1.25". A current value equal to a step is not added
 * twice.
 */
namespace OmniShock.Repo.Menu;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Finite slider positions keep a loaded Float setting inside its validated range and invariant labels.</summary>
internal sealed class SliderSteps
{
    internal float[] Values { get; }
    internal string[] Labels { get; }

    internal SliderSteps(float minimum, float maximum, float step, float current, string suffix = "")
    {
        // Every invalid argument throws ArgumentOutOfRangeException, named after current.
        if (step <= 0 || minimum > maximum || float.IsNaN(current) || float.IsInfinity(current) || current < minimum || current > maximum)
            throw new ArgumentOutOfRangeException(nameof(current));

        var values = new SortedSet<float>();
        var first = (int)Math.Ceiling(minimum / step);
        var last = (int)Math.Floor(maximum / step);
        for (var index = first; index <= last; index++) values.Add(index * step);
        values.Add(current);
        Values = [.. values];
        Labels = Values.Select(value => value.ToString("0.###", CultureInfo.InvariantCulture) + suffix).ToArray();
    }

    /// <summary>
    /// An unknown label gives index -1, so the array access throws IndexOutOfRangeException.
    /// </summary>
    internal float ValueFor(string label) => Values[Array.IndexOf(Labels, label)];
}
