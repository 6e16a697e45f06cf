/*
 * Geometric tests for flat layout work in a given plane: comparing two curves, measuring the
 * overlap area of planar Breps, building one planar region from a closed loop, and testing whether
 * points or curves lie in material bounded by nested loops. ConflictArea builds regions with
 * Region and measures each overlap with Overlap. CurveInMaterial splits a curve where it meets the
 * loops and checks one midpoint per piece with InMaterial, which uses even-odd counting.
 */
namespace TabbyCat.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

public static class PlanarChecks
{
    /// <summary>
    /// Cheap rejections run first: a length difference, then bounding-box corners more than twice
    /// the tolerance apart. Only then is the maximum gap between the curves measured at a tenth of
    /// the tolerance. For example, with tolerance 0.01, lengths 10.000 and 10.004 pass the first
    /// check.
    /// </summary>
    public static bool SameCurve(Curve a, Curve b, double tolerance)
    {
        if (Math.Abs(a.GetLength() - b.GetLength()) > tolerance)
            return false;

        var boxA = a.GetBoundingBox(true);
        var boxB = b.GetBoundingBox(true);
        if (
            boxA.Min.DistanceTo(boxB.Min) > tolerance * 2.0
            || boxA.Max.DistanceTo(boxB.Max) > tolerance * 2.0
        )
            return false;

        return Curve.GetDistancesBetweenCurves(
                a,
                b,
                tolerance * 0.1,
                out var maximum,
                out _,
                out _,
                out _,
                out _,
                out _
            )
            && maximum <= tolerance;
    }

    public static double Overlap(Brep a, Brep b, Plane plane, double tolerance)
    {
        var bounds = a.GetBoundingBox(true);
        // Inflating lets boxes that only touch within tolerance reach the exact intersection
        // instead of reporting zero.
        bounds.Inflate(tolerance);
        if (!BoundingBox.Intersection(bounds, b.GetBoundingBox(true)).IsValid)
            return 0.0;

        var intersections =
            Brep.CreatePlanarIntersection(a, b, plane, tolerance)
            ?? throw new ArgumentException("Rhino could not verify planar overlap.");
        // Areas of all intersection pieces are added, and each piece is disposed once it has been
        // measured.
        var area = 0.0;
        foreach (var intersection in intersections)
            using (intersection)
                using (
                    var mass =
                        AreaMassProperties.Compute(intersection)
                        ?? throw new ArgumentException("Could not measure overlap area.")
                )
                    area += mass.Area;

        return area;
    }

    /// <summary>
    /// The caller owns the returned Brep. Any other number of regions is an error, and every extra
    /// Brep is disposed before throwing.
    /// </summary>
    public static Brep Region(Curve curve, double tolerance)
    {
        if (!curve.IsValid || !curve.IsClosed)
            throw new ArgumentException("A tab region must be valid and closed.");

        var regions = Brep.CreatePlanarBreps(curve, tolerance);
        if (regions is not { Length: 1 })
        {
            if (regions is not null)
                foreach (var region in regions)
                    region.Dispose();
            throw new ArgumentException("Could not form one planar tab region.");
        }

        return regions[0];
    }

    /// <summary>
    /// Overlaps are summed pair by pair, per sheet face and per earlier loop, without merging. Zero
    /// therefore means the candidate conflicts with nothing.
    /// </summary>
    public static double ConflictArea(
        Curve candidate,
        Brep sheet,
        IEnumerable<Curve> previous,
        Plane plane,
        double tolerance
    )
    {
        using var newRegion = Region(candidate, tolerance);
        var area = 0.0;

        // Each face is duplicated as its own Brep so its overlap is measured separately and
        // disposed right away.
        foreach (var face in sheet.Faces)
            using (var faceRegion = face.DuplicateFace(false))
                area += Overlap(newRegion, faceRegion, plane, tolerance);

        foreach (var loop in previous)
        {
            // Loops whose boxes miss the candidate's box are skipped before building their region.
            if (
                !BoundingBox
                    .Intersection(candidate.GetBoundingBox(true), loop.GetBoundingBox(true))
                    .IsValid
            )
                continue;

            using var oldRegion = Region(loop, tolerance);
            area += Overlap(newRegion, oldRegion, plane, tolerance);
        }

        return area;
    }

    /// <summary>
    /// Even-odd rule: a point is in material when it lies inside an odd number of loops. For
    /// example, a point inside the outline and inside one hole counts 2 and returns false. Touching
    /// any loop returns boundaryAllowed at once, whatever the other loops say.
    /// </summary>
    public static bool InMaterial(
        Point3d point,
        IEnumerable<Curve> loops,
        Plane plane,
        double tolerance,
        bool boundaryAllowed
    )
    {
        var crossings = 0;
        foreach (var loop in loops)
        {
            var relation = loop.Contains(point, plane, tolerance);
            if (relation == PointContainment.Coincident)
                return boundaryAllowed;
            if (relation == PointContainment.Inside)
                crossings++;
        }
        return crossings % 2 == 1;
    }

    public static bool CurveInMaterial(
        Curve curve,
        IReadOnlyList<Curve> loops,
        Plane plane,
        double tolerance
    )
    {
        // The curve is cut at its ends and at every crossing and overlap span with the loops.
        // Between two neighbouring cuts it crosses no loop, so one midpoint stands for the whole
        // piece.
        var parameters = new List<double> { curve.Domain.T0, curve.Domain.T1 };
        foreach (var loop in loops)
        using (
            var intersections = Intersection.CurveCurve(
                curve,
                loop,
                tolerance,
                tolerance
            )
        )
        foreach (var intersection in intersections)
        {
            parameters.Add(intersection.ParameterA);
            if (intersection.IsOverlap)
            {
                parameters.Add(intersection.OverlapA.T0);
                parameters.Add(intersection.OverlapA.T1);
            }
        }

        // Only exactly equal parameters are merged. Near-equal ones leave tiny pieces, which are
        // still tested.
        parameters = parameters.Distinct().OrderBy(t => t).ToList();
        for (var i = 0; i + 1 < parameters.Count; i++)
        {
            var midpoint = curve.PointAt((parameters[i] + parameters[i + 1]) / 2.0);
            // The boundary counts as material, so pieces running along a loop pass.
            if (!InMaterial(midpoint, loops, plane, tolerance, true))
                return false;
        }

        return true;
    }
}
