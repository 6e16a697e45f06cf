/*
 * TC_Tools.cs
 * Components:
 *   1) TC_Gusset              — 2D gusset/stitching strip between two edges (width, seam allowance, notches, miter/butt ends)
 *   2) TC_InflateGoals        — Mesh + Pressure + Edge springs + Anchors → Kangaroo Goal Objects (plug into Solver "G")
 *
 * Notes:
 * - Pure C# (Grasshopper + RhinoCommon).
 * - Kangaroo API used:
 *     Goals.Volume(Mesh source, double targetvol, double k)
 *     Goals.Spring(int p1, int p2, double r, double k)   // rest length
 *     Goals.Anchor(int p, Point3d anchor, double k)
 */

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;                     // DataTree
using Grasshopper.Kernel;              // GH_Component, GH_Param*, GH_* attrs
using Rhino;                           // RhinoDoc
using Rhino.Collections;               // RhinoList<>
using Rhino.Geometry;                  // Geometry types

// Kangaroo
using KangarooSolver;                  // IGoal
using KangarooSolver.Goals;            // Volume, Spring, Anchor

namespace TabbyCat
{
    // ============================== 1) TC Gusset (2D) ==============================
    public class TC_Gusset : GH_Component
    {
        /// <summary>
        /// Registers the component under the TabbyCat tab, Inflatables panel; the name, nickname
        /// and description strings are what Grasshopper shows in its menus and tooltips.
        /// </summary>
        public TC_Gusset()
          : base("TC Gusset", "TC_Gusset", "Generate a 2D gusset strip to join two panel edges, with width, allowances, notches, and miter/butt ends.", "TabbyCat", "Inflatables") { }

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component again in saved definitions, so it
        /// must stay the same across builds.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8A8C6D4E-13B4-4B71-9E8A-9E4B07C59B12");
        protected override Bitmap Icon => null;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Edge A", "A", "First panel edge (2D preferred; planar 3D OK).", GH_ParamAccess.item);
            p.AddCurveParameter("Edge B", "B", "Second panel edge. Leave empty and use Custom Length if making a standalone gusset.", GH_ParamAccess.item);
            p.AddNumberParameter("Width", "W", "Gusset strip width.", GH_ParamAccess.item, 40.0);
            p.AddIntegerParameter("Length Mode", "Lmode", "0=Average(|A|,|B|), 1=Use |A|, 2=Use |B|, 3=Custom.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Custom Length", "L", "When Lmode=3, explicit strip length.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Flip B", "FlipB", "Reverse B-edge orientation for notch alignment.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Allow A", "AA", "Seam allowance on A-side (0 = none).", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Allow B", "AB", "Seam allowance on B-side (0 = none).", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Notch Every", "nL", "Place registration notches every this distance (0 = none).", GH_ParamAccess.item, 200.0);
            p.AddNumberParameter("Notch Depth", "nD", "Notch depth (defaults to 0.4×min(AA,AB) if <=0).", GH_ParamAccess.item, 0.0);
            p.AddIntegerParameter("Ends", "Ends", "0=Butt (square), 1=Miter 45°", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Preview3D", "P3D", "Create a thin ribbon along Edge A to visualize width.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Preview Thickness", "T", "Preview ribbon half-thickness (visual only).", GH_ParamAccess.item, 1.0);
            p.AddTextParameter("Label", "Lbl", "Optional label prefix for dots (e.g. G1).", GH_ParamAccess.item, "");

            // The loop starts at index 1, so only Edge A stays required; every other input may be
            // left empty and then keeps its registered default.
            for (int i = 1; i < p.ParamCount; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Strip Outline", "C", "2D gusset strip outline (outer).", GH_ParamAccess.item);
            p.AddCurveParameter("Allowance A", "CA", "Allowance curve along A side (outer edge).", GH_ParamAccess.item);
            p.AddCurveParameter("Allowance B", "CB", "Allowance curve along B side (outer edge).", GH_ParamAccess.item);
            p.AddCurveParameter("Centerline", "CL", "Centerline of the strip.", GH_ParamAccess.item);
            p.AddCurveParameter("Notches", "N", "Registration notches (short segments).", GH_ParamAccess.list);
            p.AddGenericParameter("Labels", "L", "Text dots for ends and notches.", GH_ParamAccess.list);
            p.AddBrepParameter("Preview 3D", "S", "Light surface preview ribbon along Edge A.", GH_ParamAccess.item);
            p.AddTextParameter("Log", "Log", "Messages.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads the inputs, works out a target length from the edges, and builds the strip flat in
        /// a local frame along +X. It then adds allowance offsets, evenly spaced notches and
        /// optional dots, and can add a ribbon along Edge A. The Log output is a single summary
        /// line of the resolved values.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess da)
        {
            try
            {
                // Inputs
                Curve EA = null, EB = null;
                double W = 40.0;
                int LenMode = 0;
                double Lcustom = 0;
                bool flipB = false;
                double AA = 10, AB = 10;
                double notchEvery = 200.0, notchDepth = 0.0;
                int endModeInt = 0;
                bool preview = true;
                double previewThickness = 1.0;
                string prefix = "";

                // Missing Edge A only raises a warning and returns before any output is set.
                if (!da.GetData(0, ref EA) || EA == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Edge A is required."); return; }
                da.GetData(1, ref EB);
                da.GetData(2, ref W);
                da.GetData(3, ref LenMode);
                da.GetData(4, ref Lcustom);
                da.GetData(5, ref flipB);
                da.GetData(6, ref AA);
                da.GetData(7, ref AB);
                da.GetData(8, ref notchEvery);
                da.GetData(9, ref notchDepth);
                da.GetData(10, ref endModeInt);
                da.GetData(11, ref preview);
                da.GetData(12, ref previewThickness);
                da.GetData(13, ref prefix);

                var doc = Rhino.RhinoDoc.ActiveDoc;
                // With no active Rhino document the tolerance falls back to 0.01.
                double tol = doc?.ModelAbsoluteTolerance ?? 0.01;
                var log = new System.Text.StringBuilder();

                if (W <= RhinoMath.ZeroTolerance) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Width must be > 0."); return; }

                // Project to common plane for lengths
                Plane pl;
                // The plane comes from the first of A or B that is planar, and null curves are
                // skipped. If neither is planar, world XY is used and both edges are later
                // projected onto it.
                if (!TryCommonPlane(new[] { EA, EB }, tol, out pl)) pl = Plane.WorldXY;

                Curve Apl; double LA = CurveLengthProjected(EA, pl, tol, out Apl);
                // Without Edge B, LB stays 0, and ResolveTargetLength treats 0 as "no B".
                Curve Bpl = null; double LB = (EB != null ? CurveLengthProjected(EB, pl, tol, out Bpl) : 0.0);

                // Bpl is a duplicate or a projection, never EB itself, so reversing it in place
                // leaves the input curve unchanged.
                if (flipB && Bpl != null) Bpl.Reverse();

                double targetL = ResolveTargetLength(LenMode, LA, LB, Lcustom, log);

                // Reached, for example, with Length Mode 3 and Custom Length 0 or negative, since
                // the resolver clamps that to 0.
                if (targetL <= RhinoMath.ZeroTolerance) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Resolved target length is invalid."); return; }

                // Strip rectangle around local X
                Point3d o = Point3d.Origin;
                // The strip sits at the origin and does not depend on where the edges are; only
                // their lengths carry over into the flat pattern.
                Point3d x = new Point3d(targetL, 0, 0);
                NurbsCurve CL = new Line(o, x).ToNurbsCurve();

                // Top is the B side at y = +W/2 and bottom is the A side at y = −W/2. With W = 40
                // they lie at ±20.
                var top = new Line(new Point3d(0, +W * 0.5, 0), new Point3d(targetL, +W * 0.5, 0)).ToNurbsCurve();
                var bot = new Line(new Point3d(0, -W * 0.5, 0), new Point3d(targetL, -W * 0.5, 0)).ToNurbsCurve();

                Curve C = MakeEndStyle(top, bot, endModeInt, tol);

                // Allowance curves (offset of the strip edges by the allowance)
                Curve CA = null, CB = null;
                // The allowance sizes are signed in opposite ways, so CA and CB move away from the
                // strip on opposite sides. An allowance of 0 or less leaves its output null.
                if (AA > RhinoMath.ZeroTolerance) CA = OffsetParallel(bot, -AA, tol); // A-side
                if (AB > RhinoMath.ZeroTolerance) CB = OffsetParallel(top, AB, tol); // B-side

                // Notches
                var notches = new List<Curve>();
                var dots = new List<TextDot>();
                double Ld = (notchEvery > RhinoMath.ZeroTolerance) ? notchEvery : 0.0;
                // With notchDepth 0 and AA = AB = 10, depth = 0.4 × 10 = 4. If either allowance is
                // 0 the minimum is lifted to 0.01, which gives a depth of 0.004.
                double depth = (notchDepth > RhinoMath.ZeroTolerance) ? notchDepth : 0.4 * Math.Max(0.01, Math.Min(AA, AB));

                if (Ld > 0)
                {
                    // Notch count is the floor of length over spacing, with at least one. With
                    // targetL = 1000 and Ld = 200, n = 5 and the notches land at s = 100, 300,
                    // 500, 700 and 900.
                    int n = Math.Max(1, (int)Math.Floor(targetL / Ld));
                    for (int i = 0; i < n; i++)
                    {
                        double s = Ld * (i + 0.5);
                        // Only the single forced notch can overshoot. With targetL = 90 and Ld =
                        // 200, s = 100 is past the end, so it moves to the middle at 45.
                        if (s > targetL) s = 0.5 * targetL;
                        // Each notch is a segment that starts on the centerline (y = 0) and runs
                        // toward +Y for the notch depth.
                        var p1 = new Point3d(s, 0, 0);
                        var p2 = new Point3d(s, depth, 0);
                        notches.Add(new Line(p1, p2).ToNurbsCurve());
                        if (!string.IsNullOrWhiteSpace(prefix))
                            dots.Add(new TextDot(prefix + "-N" + (i + 1), new Point3d(s, +W * 0.55 + Math.Max(AA, AB) + 2.0, 0)));
                    }
                }
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    // End dots mark both ends of each side: A0/A1 sit below the A allowance and
                    // B0/B1 sit above the B allowance, each 0.6·W out from the centerline plus a
                    // 2-unit gap.
                    dots.Add(new TextDot(prefix + "-A0", new Point3d(0, -W * 0.6 - AA - 2.0, 0)));
                    dots.Add(new TextDot(prefix + "-A1", new Point3d(targetL, -W * 0.6 - AA - 2.0, 0)));
                    dots.Add(new TextDot(prefix + "-B0", new Point3d(0, +W * 0.6 + AB + 2.0, 0)));
                    dots.Add(new TextDot(prefix + "-B1", new Point3d(targetL, +W * 0.6 + AB + 2.0, 0)));
                }

                // Optional 3D preview along EA (no boolean dependency)
                Brep preview3d = null;
                if (preview)
                {
                    // The ribbon follows the original 3D Edge A, not the flattened strip, so it
                    // shows the width where the seam actually runs.
                    preview3d = PreviewRibbonAlongEdge(EA, halfW: W * 0.5, t: previewThickness, tol: tol);
                }

                // Outputs
                da.SetData(0, C);
                da.SetData(1, CA);
                da.SetData(2, CB);
                da.SetData(3, CL);
                da.SetDataList(4, notches);
                da.SetDataList(5, dots);
                da.SetData(6, preview3d);
                da.SetData(7, $"|A|={LA:0.###}, |B|={(EB != null ? LB : 0):0.###}, L={targetL:0.###}, W={W}, AA={AA}, AB={AB}, NotchEvery={Ld}");
            }
            catch (Exception ex)
            {
                // Any exception becomes an error bubble, and the outputs set before the throw are
                // what remain.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        // ---------- gusset helpers ----------
        private bool TryCommonPlane(IEnumerable<Curve> crvs, double tol, out Plane pl)
        {
            foreach (var c in crvs)
            {
                if (c == null) continue;
                if (c.TryGetPlane(out pl, tol)) return true;
            }
            pl = Plane.Unset;
            return false;
        }

        private double CurveLengthProjected(Curve c, Plane pl, double tol, out Curve c2d)
        {
            if (c == null) { c2d = null; return 0.0; }
            // The curve is kept as it is only if it is planar and its normal lies within about
            // 2.6° of the reference normal. Math.Abs accepts opposite normals as well.
            Plane p; bool planar = c.TryGetPlane(out p, tol) && Math.Abs(p.ZAxis * pl.ZAxis) > 0.999;
            c2d = planar ? c.DuplicateCurve() : Curve.ProjectToPlane(c, pl);
            // A failed projection gives a null curve, which counts as length 0.
            return c2d?.GetLength() ?? 0.0;
        }

        private double ResolveTargetLength(int mode, double LA, double LB, double Lcustom, System.Text.StringBuilder log)
        {
            // Out-of-range modes are clamped, not rejected: 7 acts as Custom (3) and −2 acts as
            // Average (0).
            switch (Math.Max(0, Math.Min(3, mode)))
            {
                case 1: log.AppendLine("Length = |A|"); return LA;
                // Mode 2 without Edge B falls back to |A| and does not return 0.
                case 2: log.AppendLine("Length = |B|"); return (LB > 0 ? LB : LA);
                case 3: log.AppendLine("Length = Custom"); return Math.Max(0.0, Lcustom);
                default:
                    log.AppendLine("Length = Average(|A|,|B|)");
                    // With |A| = 500 and |B| = 520 the result is 510. With no B it is simply 500.
                    return (LB > 0 ? 0.5 * (LA + LB) : LA);
            }
        }

        /// <summary>
        /// Builds a closed four-segment loop: bottom forward, right side up, top backward, left
        /// side down. Both end styles share the same segment order and differ only in where the two
        /// top corners sit.
        /// </summary>
        private Curve MakeEndStyle(Curve top, Curve bot, int ends, double tol)
        {
            // Closed outline from the bottom and top edges; miter ends pull the top edge in at both ends.
            var p0 = bot.PointAtStart; var p1 = bot.PointAtEnd;
            var q0 = top.PointAtStart; var q1 = top.PointAtEnd;

            Curve[] segs;
            if (ends == 1) // miter
            {
                // The helper receives the strip length, taken from the bottom edge, and the strip
                // width, taken as the distance between the two start corners. Its result is the
                // distance each top corner moves.
                double cut = Helpers.GeometryHelpers.ComputeMiterCutLength(p0.DistanceTo(p1), p0.DistanceTo(q0));
                var along = q1 - q0; along.Unitize();
                // Both top corners move toward each other along the top edge, which slants the two
                // end segments.
                q0 += along * cut; q1 -= along * cut;
                segs = new Curve[]
                {
                    new LineCurve(p0, p1),
                    new LineCurve(p1, q1),
                    new LineCurve(q1, q0),
                    new LineCurve(q0, p0)
                };
            }
            else // butt
            {
                segs = new Curve[]
                {
                    new LineCurve(p0, p1),
                    new LineCurve(p1, q1),
                    new LineCurve(q1, q0),
                    new LineCurve(q0, p0)
                };
            }

            // Joining keeps segment direction. If the join fails, the same segments are appended
            // into a PolyCurve and closed within tolerance.
            var joined = Curve.JoinCurves(segs, tol, true);
            if (joined != null && joined.Length > 0) return joined[0];

            var poly = new PolyCurve();
            foreach (var s in segs) poly.Append(s.DuplicateCurve());
            poly.MakeClosed(tol);
            return poly;
        }

        private Curve OffsetParallel(Curve line, double d, double tol)
        {
            Plane pl = Plane.WorldXY;
            // TryGetPlane writes its out argument whether or not it succeeds, so the WorldXY value
            // set just before does not carry through.
            line.TryGetPlane(out pl);

            var offs = line.Offset(pl, d, tol, CurveOffsetCornerStyle.Sharp);
            // The first offset curve is used. If offsetting gives nothing, a copy of the unshifted
            // edge is returned.
            if (offs != null && offs.Length > 0) return offs[0];
            return line.DuplicateCurve();
        }

        private Brep PreviewRibbonAlongEdge(Curve c3d, double halfW, double t, double tol)
        {
            // Samples roughly one point per half-width, with at least 16 segments. A 1000-long
            // edge with halfW = 20 gives 50 segments (51 points), while a 100-long edge gives the
            // minimum of 16.
            int n = Math.Max(16, (int)(c3d.GetLength() / Math.Max(1.0, halfW)));
            var ptsTop = new List<Point3d>(n);
            var ptsBot = new List<Point3d>(n);

            for (int i = 0; i <= n; i++)
            {
                // Samples are evenly spaced in curve parameter, not arc length, so spacing can
                // vary on non-uniform curves.
                double u = c3d.Domain.ParameterAt(i / (double)n);
                var p = c3d.PointAt(u);
                var d = c3d.TangentAt(u); d.Unitize();
                var nrm = Vector3d.ZAxis;
                // When the tangent is nearly vertical (|cos| > 0.95), X is used as the reference
                // so the cross product does not collapse toward zero.
                if (Math.Abs(Vector3d.Multiply(nrm, d)) > 0.95) nrm = Vector3d.XAxis;
                var side = Vector3d.CrossProduct(nrm, d); side.Unitize();

                ptsTop.Add(p + side * halfW);
                ptsBot.Add(p + side * (-halfW));
            }

            // Degree-3 curves are interpolated through the offset samples on each side.
            var top = Curve.CreateInterpolatedCurve(ptsTop, 3);
            var bot = Curve.CreateInterpolatedCurve(ptsBot, 3);
            if (top == null || bot == null) return null;

            // The loft between the two side curves gives a single surface of width 2·halfW. A
            // failed loft returns null, which clears the preview output.
            var loft = Brep.CreateFromLoft(new[] { top, bot }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            return loft?.FirstOrDefault();
        }
    }

    // ============================== 2) TC_InflateGoals (Kangaroo) ==============================
    public class TC_InflateGoals : GH_Component
    {
        public TC_InflateGoals()
          : base("TC Inflate Goals", "TC_InflateGoals", "Build Pressure + Edge springs + Anchors as Kangaroo Goal Objects.\nWire 'Goals' → Kangaroo Solver (G).", "TabbyCat", "Inflatables") { }

        public override Guid ComponentGuid => new Guid("9B9A2C9A-4E1D-4617-9B81-2F5B1D5F2EAF");
        /// <summary>
        /// The icon is a blank 24×24 bitmap.
        /// </summary>
        protected override Bitmap Icon => new Bitmap(24, 24);

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddMeshParameter("Mesh", "M", "Prepared triangulated mesh (from TC Mesh Prep).", GH_ParamAccess.item);
            p.AddNumberParameter("Pressure", "P", "Internal pressure (e.g. 0.1–5.0).", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Edge Stiffness", "kL", "Edge spring stiffness (0–10).", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Fix Boundary", "FixB", "Anchor naked boundary vertices.", GH_ParamAccess.item, true);
            p.AddPointParameter("Extra Anchors", "Anc", "Optional anchor points (nearest mesh vertices).", GH_ParamAccess.list, new List<Point3d>());
            // Only Mesh stays required. Pressure is required too, but it still has a default
            // value.
            for (int i = 2; i < p.ParamCount; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Goals", "G", "Kangaroo Goal Objects (plug into Solver G).", GH_ParamAccess.list);
            p.AddPointParameter("Particles", "X0", "Initial particle positions (optional reference).", GH_ParamAccess.list);
            p.AddCurveParameter("Boundary", "Bnd", "Mesh naked edges, for visual check.", GH_ParamAccess.list);
            p.AddTextParameter("Log", "Log", "Build info.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Turns a closed triangulated mesh into Kangaroo goals. These are one Volume goal, one
        /// Spring per topology edge at its current length, and one Anchor per chosen vertex. The
        /// goals refer to vertices by mesh vertex index, so the Particles output follows the same
        /// order.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess da)
        {
            try
            {
                // Inputs
                Mesh M = null;
                double pressure = 1.0, kL = 1.0;
                bool fixB = true;
                var anchorsHint = new List<Point3d>();

                if (!da.GetData(0, ref M) || M == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh input is required."); return; }
                da.GetData(1, ref pressure);
                da.GetData(2, ref kL);
                da.GetData(3, ref fixB);
                da.GetDataList(4, anchorsHint);

                if (!M.IsValid || M.Vertices.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh invalid/empty."); return; }
                // Quads are split before vertices and edges are read, so the springs and volume
                // work on the triangulated topology.
                if (M.Faces.QuadCount > 0) M.Faces.ConvertQuadsToTriangles();

                // Mesh to points
                var verts = new Point3d[M.Vertices.Count];
                for (int i = 0; i < M.Vertices.Count; i++)
                {
                    var v = M.Vertices[i];
                    verts[i] = new Point3d(v.X, v.Y, v.Z);
                }
                // nMax is the highest valid particle index and is used to bound the spring and
                // anchor indices.
                int nMax = verts.Length - 1;

                // Build goals
                var goals = new List<IGoal>();

                // (A) Volume (Pressure)
                string logExtra;
                var volGoal = CreateVolumeGoal(M, pressure, out logExtra);
                // A mesh that is open or has zero volume stops the whole build, so no springs or
                // anchors are output either.
                if (volGoal == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, logExtra); return; }
                goals.Add(volGoal);

                // (B) Edge springs
                int springs = 0;
                for (int ei = 0; ei < M.TopologyEdges.Count; ei++)
                {
                    var pair = M.TopologyEdges.GetTopologyVertices(ei);
                    // A topology vertex can stand for several coincident mesh vertices, so each
                    // end of the edge gives an array of candidate indices.
                    int[] A = M.TopologyVertices.MeshVertexIndices(pair.I);
                    int[] B = M.TopologyVertices.MeshVertexIndices(pair.J);
                    // The helper gets both candidate sets, the index bound and a squared-distance
                    // function. When it reports failure, the edge gets no spring.
                    if (!Helpers.GeometryHelpers.TryPickClosestDistinctPair(A, B, nMax, (ia, ib) => verts[ia].DistanceToSquared(verts[ib]),
                        out int p1, out int p2, out double best)) continue;

                    // best is a squared distance, so its root is the edge's current length. The
                    // spring's rest length therefore keeps the starting edge length.
                    double r = Math.Sqrt(best);
                    goals.Add(new Spring(p1, p2, r, kL));
                    springs++;
                }

                // (C) Anchors
                var anchorSet = new HashSet<int>();

                if (fixB)
                {
                    // Every point of every naked-edge polyline is mapped to its nearest vertex.
                    // Shared polyline ends map to the same index, and the HashSet keeps one anchor
                    // each.
                    var polys = M.GetNakedEdges() ?? new Polyline[0];
                    foreach (var pl in polys)
                        foreach (var pt in pl)
                        {
                            int id = NearestVertexIndex(M, pt);
                            if (id >= 0 && id <= nMax) anchorSet.Add(id);
                        }
                }

                if (anchorsHint != null)
                {
                    foreach (var ap in anchorsHint)
                    {
                        // An extra anchor point snaps to its nearest vertex and may match one
                        // already anchored on the boundary.
                        int id = NearestVertexIndex(M, ap);
                        if (id >= 0 && id <= nMax) anchorSet.Add(id);
                    }
                }

                // Anchor strength follows the edge stiffness, with a floor of 0.1. kL = 0 gives
                // anchors of strength 0.1.
                double ka = Math.Max(0.1, kL);
                foreach (int id in anchorSet)
                    goals.Add(new Anchor(id, verts[id], ka));

                // Outputs
                da.SetDataList(0, goals);
                da.SetDataList(1, verts);

                var boundary = new List<Curve>();
                foreach (var pl in M.GetNakedEdges() ?? new Polyline[0]) boundary.Add(pl.ToPolylineCurve());
                da.SetDataList(2, boundary);

                // The log notes an open mesh, although reaching this line already requires the
                // volume goal to have accepted the mesh.
                string log = $"Goals:{goals.Count}  | Springs:{springs}  | Anchors:{anchorSet.Count}  | V:{M.Vertices.Count} F:{M.Faces.Count}" + (M.IsClosed ? "" : "  (Mesh NOT closed)");
                if (!string.IsNullOrEmpty(logExtra)) log += "  | " + logExtra;
                da.SetData(3, log);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Returns a Volume goal on a copy of the mesh, so the goal holds its own copy. It returns
        /// null with a reason when the mesh is invalid, open, or has no volume.
        /// </summary>
        private static IGoal CreateVolumeGoal(Mesh mesh, double pressure, out string log)
        {
            log = string.Empty;
            if (mesh == null || !mesh.IsValid)
            {
                log = "Mesh invalid for volume goal.";
                return null;
            }

            var sourceMesh = mesh.DuplicateMesh();
            var vmp = VolumeMassProperties.Compute(sourceMesh);
            double restVolume = vmp?.Volume ?? 0.0;
            if (!sourceMesh.IsClosed || restVolume <= RhinoMath.ZeroTolerance)
            {
                log = "Mesh must be closed with non-zero volume for pressure goal.";
                return null;
            }

            // The target volume is rest volume × (1 + pressure), with a factor of at least 0.01.
            // Pressure 1 doubles the volume with k = 1, while pressure −0.5 halves it with k
            // clamped to 0.01.
            double targetVolume = restVolume * Math.Max(0.01, 1.0 + pressure);
            double k = Math.Max(0.01, pressure);
            log = $"RestVol:{restVolume:F2} TargetVol:{targetVolume:F2}";
            return new Volume(sourceMesh, targetVolume, k);
        }

        /// <summary>
        /// Linear scan over all vertices. Ties keep the lowest index, and an empty mesh returns −1.
        /// </summary>
        private static int NearestVertexIndex(Mesh m, Point3d p)
        {
            int best = -1;
            double bd = double.MaxValue;
            // The query point is converted to single precision to match the Point3f vertex
            // storage.
            var pf = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                double d = m.Vertices[i].DistanceToSquared(pf);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
    }
}
