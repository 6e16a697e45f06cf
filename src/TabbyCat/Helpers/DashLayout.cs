/*
 * Splits a length into evenly spaced dash intervals, returned as start and end distances along it.
 * The run is centred, so the leftover length is shared equally by both ends. Non-finite input, a
 * negative length, or a dash or gap not above a positive tolerance throws ArgumentException.
 */
using System;
using System.Collections.Generic;

namespace TabbyCat.Helpers;

public static class DashLayout
{
    public static List<(double Start, double End)> Create(double length, double dash, double gap, double tolerance)
    {
        if (!double.IsFinite(length) || length < 0.0 || !double.IsFinite(tolerance) || tolerance <= 0.0 ||
            !double.IsFinite(dash) || dash <= tolerance || !double.IsFinite(gap) || gap <= tolerance ||
            !double.IsFinite(dash + gap))
        {
            throw new ArgumentException("Dash length and gap must be finite and greater than model tolerance.");
        }

        var segments = new List<(double Start, double End)>();
        // A length no longer than one gap plus tolerance yields an empty list.
        if (length <= gap + tolerance) return segments;

        var maximumCount = Math.Floor(length / (dash + gap));
        if (maximumCount > 10000)
        {
            throw new ArgumentException("More than 10,000 dashes on one seam. Increase dash length or gap.");
        }

        // Example: length 10, dash 3, gap 1 gives floor(10/4) = 2 dashes and a leftover of 10 − 7
        // = 3, so [1.5, 4.5] and [5.5, 8.5]. When fewer than one dash plus gap fits, a single dash
        // is kept and shrunk to at most length minus gap.
        var count = Math.Max(1, (int)maximumCount);
        var segmentDash = count == 1 ? Math.Min(dash, length - gap) : dash;
        var leftover = length - (count * segmentDash + (count - 1) * gap);
        var start = leftover / 2.0;

        for (var i = 0; i < count; i++)
        {
            var trimStart = start + i * (segmentDash + gap);
            segments.Add((trimStart, trimStart + segmentDash));
        }

        return segments;
    }
}
