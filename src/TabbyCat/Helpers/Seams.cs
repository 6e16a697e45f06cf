/*
 * Handles closing seams: edges whose two trims both lie on the same face. For each such trim,
 * AddProbes places three points just inside the face next to the seam at fixed fractions of edge
 * length. It appends them as TextDots to a shared list and records the index of the first dot and
 * each dot's distance from the seam. Map must run afterwards. It reads those dots back by the
 * recorded indexes and picks the single naked panel edge whose points at the same fractions lie
 * close to them, in the direction that matches.
 */
namespace TabbyCat.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

internal static class PeriodicSeams
{
    /// <summary>
    /// The fractions are not symmetric about one half, so the reversed set (0.87, 0.53, 0.17)
    /// differs from the forward set and the two directions can be told apart.
    /// </summary>
    internal static readonly double[] Fractions = [0.13, 0.47, 0.83];

    /// <summary>
    /// DotStart is the index of the first of three consecutive dots. Clearances[i] is how far dot i
    /// lies from its seam point.
    /// </summary>
    internal sealed record Probe(int EdgeId, int TrimId, int DotStart, double[] Clearances);

    /// <summary>
    /// True only when exactly two of the edge's trims belong to the face.
    /// </summary>
    internal static bool IsClosing(Brep model, int edgeId, int faceId) =>
        model.Edges[edgeId].TrimIndices().Count(t => model.Trims[t].Face.FaceIndex == faceId) == 2;

    internal static List<Probe> AddProbes(
        Brep model,
        int faceId,
        IEnumerable<int> edges,
        List<TextDot> dots,
        double tolerance
    )
    {
        var probes = new List<Probe>();
        var face = model.Faces[faceId];

        foreach (var edgeId in edges)
        {
            // Trims are taken in index order so the probe order and dot indexes are repeatable.
            foreach (
                var trimId in model
                    .Edges[edgeId]
                    .TrimIndices()
                    .Where(t => model.Trims[t].Face.FaceIndex == faceId)
                    .OrderBy(t => t)
            )
            {
                var trim = model.Trims[trimId];
                // The count is read before any dots are added, so dots start to start+2 belong to
                // this trim.
                var start = dots.Count;
                var clearances = new double[3];

                for (var i = 0; i < 3; i++)
                {
                    // Each fraction is converted from edge length to an edge parameter, then to
                    // the matching trim parameter.
                    if (
                        !model.Edges[edgeId].NormalizedLengthParameter(Fractions[i], out var edgeT)
                        || !trim.GetTrimParameter(edgeT, out var trimT)
                    )
                        throw new ArgumentException(
                            $"Cannot locate trim-side references for closing seam E{edgeId} / F{faceId}."
                        );

                    var reference = trim.PointAt(trimT);
                    // Trim points are in face parameter space, so X and Y are evaluated as u and
                    // v.
                    var sharedPoint = face.PointAt(reference.X, reference.Y);
                    if (
                        sharedPoint.DistanceTo(model.Edges[edgeId].PointAt(edgeT))
                        > tolerance * 2.0
                    )
                        throw new ArgumentException(
                            $"Closing seam E{edgeId} has inconsistent edge/trim geometry. Repair the Brep."
                        );

                    var probe = InteriorProbe(face, trim, trimT, tolerance);
                    clearances[i] = probe.DistanceTo(sharedPoint);
                    dots.Add(new TextDot("seam-side mapping", probe));
                }

                probes.Add(new(edgeId, trimId, start, clearances));
            }
        }

        return probes;
    }

    /// <summary>
    /// Steps off the trim at right angles in parameter space, where each axis is scaled by its
    /// domain length so that skewed domains do not bend the step, until it reaches a face-interior
    /// point more than four times the tolerance away in 3D.
    /// </summary>
    private static Point3d InteriorProbe(
        BrepFace face,
        BrepTrim trim,
        double t,
        double tolerance
    )
    {
        var reference = trim.PointAt(t);
        var tangent = trim.TangentAt(t);
        var scaleX = face.Domain(0).Length;
        var scaleY = face.Domain(1).Length;
        var normal = new Vector3d(-tangent.Y / scaleY, tangent.X / scaleX, 0.0);
        if (!normal.Unitize())
            throw new ArgumentException(
                "Cannot evaluate a closing seam's trim direction."
            );
        var direction = new Vector2d(normal.X * scaleX, normal.Y * scaleY);
        var shared = face.PointAt(reference.X, reference.Y);

        // Both sides are tried. Only a step that lands inside the face is accepted.
        foreach (var side in new[] { 1.0, -1.0 })
        {
            // A tiny trial step calibrates how far a parameter step moves in 3D.
            var delta = 1e-5;
            var measured = face.PointAt(
                    reference.X + side * direction.X * delta,
                    reference.Y + side * direction.Y * delta
                )
                .DistanceTo(shared);
            if (!double.IsFinite(measured) || measured <= 0)
                continue;
            // Aims for a 3D offset of about 32 times the tolerance, capped at 0.01. For example,
            // with tolerance 0.001 and 1e-3 measured, delta is 1e-5 × 0.032 / 1e-3 = 3.2e-4.
            delta = Math.Min(0.01, delta * tolerance * 32.0 / measured);
            for (var attempt = 0; attempt < 8; ++attempt)
            {
                var x = reference.X + side * direction.X * delta;
                var y = reference.Y + side * direction.Y * delta;
                if (
                    face.Domain(0).IncludesParameter(x)
                    && face.Domain(1).IncludesParameter(y)
                    && face.IsPointOnFace(x, y) == PointFaceRelation.Interior
                )
                {
                    var candidate = face.PointAt(x, y);
                    if (candidate.DistanceTo(shared) > tolerance * 4.0)
                        return candidate;
                }

                // On a roughly even surface, three halvings bring the offset down to the 4× limit.
                delta *= 0.5;
            }
        }

        throw new ArgumentException(
            "Closing seam has insufficient room for reliable side mapping at document tolerance. Reduce tolerance or repair the narrow face."
        );
    }

    internal static Curve Map(
        Probe probe,
        Brep panel,
        IReadOnlyDictionary<int, TextDot[]> dots,
        double sourceLength,
        IEnumerable<Curve> assigned,
        double tolerance
    )
    {
        var references = new Point3d[3];
        for (var i = 0; i < 3; i++)
        {
            // Each dot must resolve to exactly one point. Otherwise the mapping is ambiguous and
            // an exception is thrown.
            if (!dots.TryGetValue(probe.DotStart + i, out var values) || values.Length != 1)
                throw new ArgumentException(
                    $"Cannot map interior references for closing seam E{probe.EdgeId}, side {probe.TrimId}."
                );
            references[i] = values[0].Point;
        }

        var candidates = new List<(BrepEdge Edge, bool Reverse)>();
        foreach (
            var edge in panel.Edges.Where(e => e.Valence == EdgeAdjacency.Naked)
        )
        {
            // The length allowance is the larger of the tolerance and 0.1% of the length. For
            // example, with a length of 500, the allowance is 0.5.
            if (
                Math.Abs(edge.GetLength() - sourceLength)
                > Math.Max(tolerance, sourceLength * 0.001)
            )
                continue;
            // Edges already matching a curve assigned earlier are skipped, so the two sides of a
            // seam cannot claim the same edge.
            if (
                assigned.Any(c =>
                    UnrollGeometry.SameCurve(c, edge, tolerance)
                )
            )
                continue;

            foreach (var reverse in new[] { false, true })
            {
                var matched = true;
                for (var i = 0; i < 3; ++i)
                {
                    var parameter = reverse ? 1.0 - Fractions[i] : Fractions[i];
                    // A probe sits its clearance off the seam, so the edge point may lie up to
                    // four clearances plus the tolerance away.
                    if (
                        UnrollGeometry
                            .AtLength(edge, parameter)
                            .DistanceTo(references[i])
                        > probe.Clearances[i] * 4.0 + tolerance
                    )
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched)
                    candidates.Add((edge, reverse));
            }
        }

        // No match and several matches both throw. An edge that fits in both directions counts as
        // two.
        if (candidates.Count != 1)
            throw new ArgumentException(
                $"Cannot identify both opened sides of E{probe.EdgeId} reliably (side {probe.TrimId}). Check developability and model tolerance."
            );

        var mapped = candidates[0].Edge.DuplicateCurve();
        // The copy is reversed when needed so that its parameters follow the same fractions as the
        // probe.
        if (candidates[0].Reverse)
            mapped.Reverse();
        return mapped;
    }
}
