/*
 * Turns the naked outer edges of a sheet Brep into tab outlines. SolveInstance reads and checks
 * the inputs, then asks the Brep for its outer naked edge curves. Each linear edge goes to
 * ProcessStraightEdgeHonoringWidth and every other edge to ProcessCurvedEdgeWithCenteredTeeth, and
 * both append polylines to one shared list. Both builders offset geometry along the edge tangent
 * crossed with the Brep normal that ClosestNormal finds near each point. The collected polylines
 * are filtered and written out as PolylineCurves in edge order.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace TabbyCat
{
    public class GenerateTabsComponent : GH_Component
    {
        public GenerateTabsComponent()
          : base("Generate Tabs",
                 "Tabs",
                 "Generate sheet tabs along naked edges of a Brep. Straight edges get trapezoid tabs; curved edges get centered zig-zag teeth.",
                 "TabbyCat", "Tabs") { }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so changing
        /// it breaks the link from existing files to this component.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("5E0A0C7B-6C62-4A9C-8B83-6B8B5F0D9AF1");

        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// SolveInstance reads inputs by these indices 0–6 in registration order, so reordering or
        /// inserting a parameter must be matched there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("2D breps", "2D br", "Brep (unrolled sheet). Tabs are generated on naked edges.", GH_ParamAccess.item);
            p.AddNumberParameter("Tab Length", "TabL", "Projection distance of tabs from edge.", GH_ParamAccess.item, 5.0);
            // Absolute and percent widths are resolved separately for each straight edge; the
            // percent form takes W percent of that edge's length for each tab.
            p.AddNumberParameter("Tab Width", "TabW", "Desired tab width. If WidthIsPercent = true, this is percent of edge length PER TAB.", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Bevel|Tooth", "B|T", "Bevel for straight tabs, tooth spacing for curved edges.", GH_ParamAccess.item, 2.0);
            p.AddIntegerParameter("Tab Count", "Tab#", "Target number of tabs on each straight edge.", GH_ParamAccess.item, 1);
            p.AddBooleanParameter("Width Is Percent", "W%?", "Treat TabWidth as % of edge length per tab.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Fit Count To Width", "Fit # to W", "If true, reduce TabCount so each tab can fit the requested width.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Tabs", "Tabs", "Generated tab outlines (PolylineCurves).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                Brep brep = null;
                double L = 0, W = 0, B = 0;
                int N = 0;
                bool widthIsPct = false;
                bool fitCount = true;

                // Only the Brep is mandatory. The other inputs have defaults, so their GetData
                // results are not checked.
                if (!DA.GetData(0, ref brep) || brep == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Sheet must be a Brep."); return; }
                DA.GetData(1, ref L);
                DA.GetData(2, ref W);
                DA.GetData(3, ref B);
                DA.GetData(4, ref N);
                DA.GetData(5, ref widthIsPct);
                DA.GetData(6, ref fitCount);

                // B divides the curved edge length to count teeth and sets the minimum tab width,
                // so both it and L must be positive. W is not checked here because the
                // straight-edge builder raises it to at least 2·B.
                if (L <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "TabLength must be > 0."); return; }
                if (B <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BevelOrTooth must be > 0."); return; }
                // A tab count below one is raised to one rather than rejected.
                if (N < 1) N = 1;

                var outTabs = new List<Polyline>();

                // The arguments request outer naked edges only, so the boundaries of holes get no
                // tabs. If there are none, an empty list is still written to the output.
                var edges = brep.DuplicateNakedEdgeCurves(true, false);
                if (edges == null || edges.Length == 0)
                {
                    DA.SetDataList(0, new List<Curve>());
                    return;
                }

                foreach (var edge in edges)
                {
                    if (edge == null || !edge.IsValid) continue;

                    // Edges that IsLinear accepts get trapezoid tabs. All other edges, including
                    // polylines with corners, get one zig-zag strip.
                    if (edge.IsLinear())
                        ProcessStraightEdgeHonoringWidth(brep, edge, L, W, B, N, widthIsPct, fitCount, outTabs);
                    else
                        ProcessCurvedEdgeWithCenteredTeeth(brep, edge, L, B, outTabs);
                }

                // A strip from a one-tooth edge has a single point after trimming and is dropped
                // here, as is any invalid polyline. Trapezoids always have five points.
                var resultCurves = new List<Curve>(outTabs.Count);
                foreach (var pl in outTabs)
                    if (pl.IsValid && pl.Count >= 3)
                        resultCurves.Add(new PolylineCurve(pl));

                DA.SetDataList(0, resultCurves);
            }
            catch (Exception ex)
            {
                // Any exception becomes an error message on the component, and no output is set
                // for that solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        // ---------- CURVED: centered zig-zag teeth ----------
        private static void ProcessCurvedEdgeWithCenteredTeeth(Brep brep, Curve edge, double L, double B, List<Polyline> outTabs)
        {
            // Builds one open zig-zag polyline along a curved edge and skips edges shorter than
            // ZeroTolerance.
            double len = edge.GetLength();
            if (len < Rhino.RhinoMath.ZeroTolerance) return;

            // The tooth count is the edge length over B rounded down, at least one, then raised to
            // the next odd number. Example: length 10 with B 2 gives 5 teeth; length 12 gives 6,
            // which is raised to 7.
            int toothCount = Math.Max(1, (int)(len / B));
            if (toothCount % 2 == 0) toothCount += 1;
            double span = toothCount * B;

            // When the teeth fit, the leftover length is split evenly between both ends to center
            // them. When rounding up to odd made the span longer than the edge, pad is zero and
            // the teeth start at the edge start. Example: length 11 with B 2 gives 5 teeth, span
            // 10 and start 0.5.
            double pad = Math.Max(0.0, len - span);
            double start = pad * 0.5;

            var alongPts = new List<Point3d>(toothCount + 1);
            for (int i = 0; i <= toothCount; i++)
            {
                // Stations are spaced B apart by arc length. The normalized value is clamped to
                // 0..1, so stations past the end collapse onto the end point: with length 12, B 2
                // and 7 teeth, stations 6 and 7 both land there.
                double tNorm = Math.Max(0.0, Math.Min(1.0, (start + i * B) / len));
                edge.NormalizedLengthParameter(tNorm, out double param);
                alongPts.Add(edge.PointAt(param));
            }

            var poly = new Polyline();
            for (int i = 0; i < alongPts.Count; i++)
            {
                Point3d pt = alongPts[i];

                // Even stations stay on the edge and odd stations become peaks, moved L along
                // tangent × normal. If the closest-point search, the normal lookup or the cross
                // product fails, the station stays on the edge and the strip is flat there.
                if ((i % 2) == 1 && edge.ClosestPoint(pt, out double tClosest))
                {
                    Vector3d tan = edge.TangentAt(tClosest);
                    tan.Unitize();

                    if (ClosestNormal(brep, pt, out Vector3d n))
                    {
                        Vector3d outward = Vector3d.CrossProduct(tan, n);
                        if (!outward.IsTiny())
                        {
                            outward.Unitize();
                            pt += outward * L;
                        }
                    }
                }

                poly.Add(pt);
            }

            // Because toothCount is odd, the station count is even and this always drops the last
            // station, which is a peak. The strip then starts and ends on the edge: 5 teeth give 6
            // stations, trimmed to 5 points with peaks at 1 and 3.
            if (poly.Count > 1 && (poly.Count % 2) == 0)
                poly.RemoveAt(poly.Count - 1);

            outTabs.Add(poly);
        }

        // ---------- STRAIGHT: clamp W to edge; shift tabs so they don’t overlap ----------
        private static void ProcessStraightEdge(Brep brep, Curve edge, double L, double W, double B, int N, bool widthIsPct, List<Polyline> outTabs)
        {
            // Divides the edge into equal segments with DivideByCount and centers one trapezoid in
            // each. Here a percent width is divided among the requested tab count before fitting.
            double len = edge.GetLength();
            if (len < Rhino.RhinoMath.ZeroTolerance) return;

            // Target width per tab (absolute)
            double minW = Math.Max(2.0 * B, 1e-6);
            // The width is at least 2·B, so the outer side, which is B narrower than the base,
            // keeps a positive length. It is also capped at the edge length.
            double targetW = widthIsPct ? Math.Max(len * W / 100.0 / Math.Max(N, 1), minW) : Math.Max(W, minW);
            if (targetW > len) targetW = len; // cannot exceed edge

            // How many can actually fit if we enforce proper spacing
            int nFit = Math.Max(1, (int)(len / Math.Max(targetW, minW)));
            // nFit is how many tabs of the target width fit end to end, and the requested count is
            // capped to it. Example: length 100, W 30 and N 5 give nFit 3, so there are three
            // segments 33.3 long with tabs 30 wide.
            int nUse = Math.Min(Math.Max(1, N), nFit);

            // Re-derive per-tab width with nUse
            targetW = widthIsPct ? Math.Max(len * W / 100.0 / nUse, minW) : Math.Max(targetW, minW);

            Point3d[] divPts;
            double[] t = edge.DivideByCount(nUse, true, out divPts);

            if (t == null || divPts == null || divPts.Length < 2)
                return;

            // For each segment, compute a midpoint and build a trapezoid centered there
            for (int i = 0; i < divPts.Length - 1; i++)
            {
                Point3d P0 = divPts[i];
                Point3d P1 = divPts[i + 1];
                Point3d mid = 0.5 * (P0 + P1);

                // local segment length
                double segLen = P0.DistanceTo(P1);
                // A tab never exceeds its own segment, so neighbouring tabs can touch but not
                // overlap.
                double usefulW = Math.Min(targetW, segLen);

                // closest param to mid to get tangent
                if (!edge.ClosestPoint(mid, out double tClosest))
                    continue;

                Vector3d tan = edge.TangentAt(tClosest);
                if (tan.IsTiny()) continue;
                tan.Unitize();

                // along-edge and outward directions
                Vector3d along = tan;
                Vector3d outward = Vector3d.Unset;
                if (ClosestNormal(brep, mid, out Vector3d n))
                    outward = Vector3d.CrossProduct(tan, n);
                if (outward.IsTiny()) continue;
                outward.Unitize();
                outward *= L;

                // base quad at mid, trapezoid narrowing outward by B
                Vector3d halfAlong = along * (usefulW * 0.5);
                Point3d baseA = mid - halfAlong;
                Point3d baseB = mid + halfAlong;

                // Each outer corner moves inward by B/2, so the outer side is the base width minus
                // B.
                Vector3d shrink = along * (B * 0.5);
                Point3d outA = baseA + outward + shrink;
                Point3d outB = baseB + outward - shrink;

                // The first point is repeated to close the outline.
                var poly = new Polyline(new[] { baseA, outA, outB, baseB, baseA });
                outTabs.Add(poly);
            }
        }

        // Straight tabs: use requested width exactly (if fits). If not enough room,
        // reduce number of tabs so each tab can have the requested width.
        private static void ProcessStraightEdgeHonoringWidth(
            Brep brep,
            Curve edge,
            double L,            // TabLength
            double W,            // TabWidth (abs mm or % per tab)
            double B,            // Bevel
            int targetCount,     // user-requested number of tabs
            bool widthIsPct,     // interpret W as %
            bool fitCount,       // reduce count if needed
            List<Polyline> outTabs)
        {
            // Splits the edge into N equal slices and centers one trapezoid in each, keeping the
            // requested width and lowering N when fitCount is set. Unlike ProcessStraightEdge, a
            // percent width here is a share of the whole edge for each tab and is not divided by
            // the count.
            double edgeLen = edge.GetLength();
            if (edgeLen < Rhino.RhinoMath.ZeroTolerance) return;

            // Resolve requested width in mm first
            double minWidth = Math.Max(2.0 * B, 1e-6);
            // Example: on an edge of 50, W 12 as a percent gives a width of 6. An absolute W below
            // 2·B is raised to 2·B.
            double reqWidth = widthIsPct ? Math.Max(edgeLen * (W / 100.0), minWidth) : Math.Max(W, minWidth);

            // If we want to fit the requested count but there isn't space, reduce N.
            int N = Math.Max(1, targetCount);
            if (fitCount)
            {
                // With fitCount, N drops to the number of full-width tabs that fit end to end.
                // Example: edge 50, width 12 and 5 requested give nMax 4, so four tabs 12 wide sit
                // in slices 12.5 long. An edge no longer than the width gets one tab as wide as
                // the edge.
                int nMax = Math.Max(1, (int)Math.Floor(edgeLen / reqWidth));
                if (edgeLen <= reqWidth) { N = 1; reqWidth = edgeLen; }
                else N = Math.Min(N, nMax);
            }
            if (N < 1) N = 1;

            // We center each tab within its equal slice of the edge
            for (int i = 0; i < N; i++)
            {
                // center parameter of slice i in [0..1] along the actual length
                double uCenter = (i + 0.5) / N;
                // Convert to a curve parameter by arc length
                double tCenter;
                // Slice centers are found by arc length, so tabs are evenly spaced even when the
                // curve parameter is not proportional to length.
                edge.LengthParameter(edgeLen * uCenter, out tCenter);
                Point3d mid = edge.PointAt(tCenter);

                // Local tangent & outward
                if (!edge.ClosestPoint(mid, out double tClosest)) continue;
                Vector3d tan = edge.TangentAt(tClosest);
                if (tan.IsTiny()) continue;
                tan.Unitize();

                Vector3d outward = Vector3d.Unset;
                if (ClosestNormal(brep, mid, out Vector3d n))
                    outward = Vector3d.CrossProduct(tan, n);
                if (outward.IsTiny()) continue;
                outward.Unitize();
                outward *= L;

                // Use the REQUESTED width if it fits *within the slice*; else clamp to slice size
                double sliceLen = edgeLen / N;
                // Without fitCount, the width is clamped to the slice so tabs do not overlap.
                // Example: edge 50, width 12 and five tabs give tabs 10 wide.
                double usefulWidth = fitCount
                    ? Math.Min(reqWidth, edgeLen)     // we already reduced N above so this is basically reqWidth
                    : Math.Min(reqWidth, sliceLen);   // if not fitting, never exceed slice, or visual overlap appears

                // Base centered on midpoint of the slice
                Vector3d halfAlong = tan * (usefulWidth * 0.5);
                Point3d baseA = mid - halfAlong;
                Point3d baseB = mid + halfAlong;

                // Trapezoid narrowing toward +L
                Vector3d shrink = tan * (B * 0.5);
                Point3d outA = baseA + outward + shrink;
                Point3d outB = baseB + outward - shrink;

                outTabs.Add(new Polyline(new[] { baseA, outA, outB, baseB, baseA }));
            }
        }


        // ---------- Helpers ----------
        private static bool ClosestNormal(Brep brep, Point3d pt, out Vector3d normal)
        {
            // Returns the unitized Brep normal at the point nearest pt, searching up to 1e9 away.
            // It returns false with normal left Unset when the Brep is null, no closest point is
            // found or the normal is tiny.
            normal = Vector3d.Unset;
            if (brep == null) return false;

            if (brep.ClosestPoint(pt, out var _, out var _, out var _, out var _, 1e9, out var nrm))
            {
                if (!nrm.IsTiny())
                {
                    nrm.Unitize();
                    normal = nrm;
                    return true;
                }
            }
            return false;
        }
    }
}
