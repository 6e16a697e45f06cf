/*
 * Turns a planar sheet Brep and its tab results into fabrication curves. Cut outlines are the
 * boundaries of the sheet unioned with the tab footprints. Fold lines come from interior panel
 * seams and tab attachments. Slit cuts come from pairs of coincident naked sheet edges with
 * material on both sides. Dashed copies are made of each fold. The sheet faces are first unioned
 * on their own, and the union with the footprints must have no more pieces and no less area than
 * that first union. Intermediate Breps are disposed in the finally block, while the returned
 * curves belong to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;


namespace TabbyCat.Helpers;

public static class FabricationGeometry
{
    public static Result Build(Brep sheet, TabGeometry.Result tabs, double dashLength, double dashGap, double tolerance)
    {
        // A zero length only validates the dash length, gap and tolerance, so bad dash settings
        // fail before any geometry work; the empty result is discarded.
        DashLayout.Create(0.0, dashLength, dashGap, tolerance);
        if (tabs.FabricationFailed)
        {
            throw new ArgumentException(
                "Cut/fold output unavailable: a curved tooth could not form a valid closed material region. Adjust tooth spacing or tab length.");
        }

        // The first face's plane is used for both planar unions and for the slit side test.
        if (!sheet.IsValid || sheet.Faces.Count == 0 || !sheet.Faces[0].TryGetPlane(out var plane, tolerance))
        {
            throw new ArgumentException("Cut/fold output requires a valid planar sheet.");
        }

        if (tabs.Footprints.Count > 10000)
        {
            throw new ArgumentException("Too many tab regions for fabrication union. Reduce tab count or increase tooth spacing.");
        }

        var toolRegions = new List<Brep>();
        Brep[] rawRegions = null;
        Brep[] sheetBase = null;
        try
        {
            // toolRegions owns these unjoined face copies, and later the footprint Breps too; all
            // of them are disposed in finally.
            foreach (var face in sheet.Faces) toolRegions.Add(face.DuplicateFace(false));

            // A single face is duplicated rather than reused, so sheetBase and toolRegions hold
            // separate objects and each is disposed once.
            sheetBase = toolRegions.Count == 1
                ? new[] { toolRegions[0].DuplicateBrep() }
                : Brep.CreatePlanarUnion(toolRegions, plane, tolerance);
            if (sheetBase == null || sheetBase.Length == 0 || sheetBase.Any(b => !b.IsValid))
            {
                throw new ArgumentException("Cut output unavailable: Rhino could not union the original sheet faces.");
            }

            foreach (var footprint in tabs.Footprints)
            {
                var footprintRegions = Brep.CreatePlanarBreps(footprint, tolerance);
                if (footprintRegions == null || footprintRegions.Length != 1 || !footprintRegions[0].IsValid)
                {
                    if (footprintRegions != null) foreach (var b in footprintRegions) b.Dispose();
                    throw new ArgumentException("Cut output unavailable: Rhino could not create a planar tab region.");
                }
                // toolRegions now holds the sheet faces followed by the footprints, so the next
                // union merges tabs into the sheet.
                toolRegions.Add(footprintRegions[0]);
            }

            rawRegions = toolRegions.Count == 1
                ? new[] { toolRegions[0].DuplicateBrep() }
                : Brep.CreatePlanarUnion(toolRegions, plane, tolerance);
            // More union pieces than the sheet alone had means a footprint stayed as a separate
            // island of material.
            if (rawRegions == null || rawRegions.Length == 0 || rawRegions.Any(b => !b.IsValid) || rawRegions.Length > sheetBase.Length)
            {
                throw new ArgumentException("Cut output unavailable: sheet/tab union failed or left disconnected tab material.");
            }

            var sheetArea = Area(sheetBase);
            // The area check allows a slack of tolerance squared; for example, tolerance 0.01
            // permits a shortfall of 0.0001.
            if (Area(rawRegions) + tolerance * tolerance < sheetArea)
            {
                throw new ArgumentException("Cut output unavailable: the union lost original sheet area.");
            }

            var result = new Result();
            foreach (var region in rawRegions)
            {
                // The naked edges of each union piece are its outer and any inner boundaries; the
                // raw edge curves are disposed once they are joined.
                var boundary = region.DuplicateNakedEdgeCurves(true, true);
                var joined = Curve.JoinCurves(boundary, tolerance);
                foreach (var curve in boundary) curve.Dispose();
                if (joined == null || joined.Length == 0 || joined.Any(c => !c.IsValid || !c.IsClosed || Intersection.CurveSelf(c, tolerance).Count > 0))
                {
                    throw new ArgumentException("Cut output unavailable: union boundaries did not form valid closed loops.");
                }
                foreach (var curve in joined)
                {
                    curve.SetUserString("TabbyCat.Operation", "Cut");
                    result.CutOutlines.Add(curve);
                }
            }

            foreach (var edge in sheet.Edges)
            {
                // Only interior edges shared by two distinct faces become panel seams. AddFold
                // drops short or duplicate curves, so an attachment lying on a seam is not added
                // twice.
                if (edge.Valence == EdgeAdjacency.Interior && edge.AdjacentFaces().Distinct().Count() == 2)
                    AddFold(result, edge.DuplicateCurve(), "Panel seam", tolerance);
            }

            foreach (var fold in tabs.Attachments)
                AddFold(result, fold.DuplicateCurve(), "Tab attachment", tolerance);

            // Naked edges are paired by brute-force SameCurve comparison, and usedBorders ensures
            // each edge joins at most one pair.
            var borders = sheet.Edges.Where(e => e.Valence == EdgeAdjacency.Naked).ToArray();
            var usedBorders = new HashSet<int>();

            for (var i = 0; i < borders.Length; i++)
            {
                if (usedBorders.Contains(i)) continue;

                for (var j = i + 1; j < borders.Length; j++)
                {
                    if (usedBorders.Contains(j) || !SameCurve(borders[i], borders[j], tolerance)) continue;

                    usedBorders.Add(i);
                    usedBorders.Add(j);

                    // The pair stays marked as used even when the side test fails, so neither edge
                    // is retried. Only the first edge of a pair becomes the slit.
                    if (!InsideBothSides(borders[i], sheetBase, plane, tolerance)) break;

                    var slit = borders[i].DuplicateCurve();
                    slit.SetUserString("TabbyCat.Operation", "Slit cut");
                    result.SlitCuts.Add(slit);
                    break;
                }
            }

            foreach (var fold in result.FoldLines)
            {
                var segments = DashLayout.Create(fold.GetLength(), dashLength, dashGap, tolerance);
                // A fold too short to get a dash still keeps its solid fold curve and only adds a
                // warning.
                if (segments.Count == 0) result.Warnings.Add("A fold is too short for the chosen dash gap. Its solid fold curve is still available.");
                foreach (var segment in segments)
                {
                    // LengthParameter converts the arc-length distances from DashLayout into curve
                    // parameters for Trim.
                    if (!fold.LengthParameter(segment.Start, out var t0) || !fold.LengthParameter(segment.End, out var t1))
                    {
                        throw new ArgumentException("Dashed folds unavailable: could not evaluate a fold by arc length.");
                    }

                    var trimmed = fold.Trim(t0, t1);
                    if (trimmed == null || !trimmed.IsValid) throw new ArgumentException("Dashed folds unavailable: could not trim a dash segment.");
                    trimmed.SetUserString("TabbyCat.Operation", "Dashed fold");
                    result.DashedFolds.Add(trimmed);
                    if (result.DashedFolds.Count > 100000) throw new ArgumentException("Too many dashed segments. Increase dash length or gap.");
                }
            }

            return result;
        }
        finally
        {
            // This runs on success and on every throw; the curves in the result are not in these
            // lists and survive.
            foreach (var region in toolRegions) region.Dispose();

            if (sheetBase != null)
                foreach (var b in sheetBase) b.Dispose();

            if (rawRegions != null)
                foreach (var region in rawRegions) region.Dispose();
        }
    }

    private static double Area(IEnumerable<Brep> regions)
    {
        double area = 0.0;
        foreach (var region in regions)
        {
            // Sums face areas across all regions, and throws if any area computation fails or is
            // not finite.
            using var mass = AreaMassProperties.Compute(region);
            if (mass == null || !double.IsFinite(mass.Area)) throw new ArgumentException("Could not verify fabrication region area.");
            area += mass.Area;
        }
        return area;
    }

    private static void AddFold(Result result, Curve fold, string kind, double tolerance)
    {
        // AddFold takes ownership of the curve: a rejected fold is disposed here, and an accepted
        // one goes into the result.
        if (fold.GetLength() <= tolerance || result.FoldLines.Any(c => SameCurve(c, fold, tolerance)))
        {
            fold.Dispose();
            return;
        }
        fold.SetUserString("TabbyCat.Operation", "Fold");
        fold.SetUserString("TabbyCat.FoldKind", kind);
        result.FoldLines.Add(fold);
    }

    private static bool SameCurve(Curve a, Curve b, double tolerance)
    {
        // The length test is a cheap first filter. The first out value of
        // GetDistancesBetweenCurves is the maximum distance, so both curves must stay within
        // tolerance of each other everywhere, whatever their direction.
        return Math.Abs(a.GetLength() - b.GetLength()) <= tolerance
            && Curve.GetDistancesBetweenCurves(a, b, tolerance * 0.1, out var distance, out _, out _, out _, out _, out _)
            && distance <= tolerance;
    }

    private static bool InsideBothSides(Curve edge, IEnumerable<Brep> regions, Plane plane, double tolerance)
    {
        // A point counts as inside when its closest-point parameters on some face fall in that
        // face's trimmed interior, not on its boundary.
        bool Inside(Point3d point) => regions.Any(e => e.Faces.Any(f =>
            f.ClosestPoint(point, out var u, out var v) && f.IsPointOnFace(u, v) == PointFaceRelation.Interior));

        var midpoint = UnrollGeometry.AtLength(edge, 0.5);
        edge.ClosestPoint(midpoint, out var t);
        // The in-plane normal is the sheet normal crossed with the edge tangent. Probe points sit
        // 4 × tolerance to each side (0.04 for tolerance 0.01), and both must fall inside the
        // sheet union.
        var normal = Vector3d.CrossProduct(plane.Normal, edge.TangentAt(t));
        if (!normal.Unitize()) return false;
        return Inside(midpoint + normal * tolerance * 4.0) && Inside(midpoint - normal * tolerance * 4.0);
    }

    /// <summary>
    /// Holds the output curve lists and warnings from Build; the caller owns every curve in them.
    /// </summary>
    public sealed class Result
    {
        public List<Curve> CutOutlines { get; } = new();
        public List<Curve> FoldLines { get; } = new();
        public List<Curve> DashedFolds { get; } = new();
        public List<Curve> SlitCuts { get; } = new();
        public List<string> Warnings { get; } = new();
    }
}
