/*
 * Runs a Kangaroo2 pressure simulation on a mesh built from the input geometry and keeps it alive
 * between solves. SolveInstance compares the inputs with the values stored at the last build. When
 * any differ, or Reset is set, MakeSimMesh prepares a triangulated mesh and BuildSystem creates
 * particles, edge-length goals, pressure goals and anchors for it. Every solve then steps the
 * stored system and copies the particle positions back onto a copy of the prepared mesh, so
 * particle and vertex indices must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using KangarooSolver;
using KangarooSolver.Goals;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace TabbyCat
{
    public class TC_Inflate : GH_Component
    {
        /// <summary>
        /// This is the mesh prepared at the last rebuild. Its topology is the template that each
        /// output mesh copies.
        /// </summary>
        private Mesh _simMesh;
        private bool _initialized;
        /// <summary>
        /// The solver and goal list persist across solves, so unchanged inputs continue the
        /// simulation from its current state instead of restarting it.
        /// </summary>
        private PhysicalSystem _ps;
        private List<IGoal> _goals;

        // param-change tracking
        private double _prevPressure = double.NaN;
        private double _prevkL = double.NaN;
        private bool _prevFixBoundary = true;
        private double _prevWeld = double.NaN;
        private double _prevTargetH = double.NaN;
        private int _prevAnchorHash = 0;
        private object _prevGeo;

        public TC_Inflate()
          : base("TC Inflate", "TC_Inflate",
                "Inflate a Brep/Mesh using Kangaroo2 pressure with optional boundary anchors.",
                 "TabbyCat", "Inflatables") { }

        public override Guid ComponentGuid => new Guid("F2E8A7C5-4C29-4D4C-8E2B-7F03D02F5B9B");

        protected override System.Drawing.Bitmap Icon => new System.Drawing.Bitmap(24, 24);

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Closed Brep or Mesh to inflate.", GH_ParamAccess.item);
            p.AddNumberParameter("Pressure", "P", "Internal pressure (typical 0.1–5.0).", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Edge Stiffness", "kL", "Edge length spring stiffness (0–10).", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Fix Boundary", "FixB", "Anchor naked boundary vertices.", GH_ParamAccess.item, true);
            p.AddIntegerParameter("Iterations", "Iter", "Solver iterations per update.", GH_ParamAccess.item, 100);
            p.AddBooleanParameter("Reset", "R", "Reset simulation (rebuild goals/system).", GH_ParamAccess.item, false);
            p.AddPointParameter("Extra Anchors", "Anc", "Optional points to anchor (nearest vertices).", GH_ParamAccess.list, new List<Point3d>());
            p.AddNumberParameter("Weld Angle", "W", "Weld angle in degrees before simulation (0=off, 180=full).", GH_ParamAccess.item, 180.0);
            p.AddNumberParameter("Refine Edge Length", "h", "If >0, light refinement aiming for this edge length (naive).", GH_ParamAccess.item, 0.0);

            // Inputs from index 6 onward (anchors, weld angle, refine length) may be left
            // unconnected, and the defaults above then apply.
            for (int i = 6; i < p.ParamCount; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("Mesh", "M", "Inflated mesh.", GH_ParamAccess.item);
            p.AddCurveParameter("Boundary", "Bnd", "Current naked boundary polylines.", GH_ParamAccess.list);
            p.AddPointParameter("Anchors", "A", "Anchor points used.", GH_ParamAccess.list);
            p.AddTextParameter("Log", "Log", "Solver/debug info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            try
            {
                object geoObj = null;
                double pressure = 1.0, kL = 1.0, weldAngle = 180.0, targetH = 0.0;
                bool fixBoundary = true, reset = false;
                int iterations = 100;
                List<Point3d> anchorsIn = new List<Point3d>();

                // Without geometry the solve ends quietly and sets no outputs.
                if (!da.GetData(0, ref geoObj)) return;
                da.GetData(1, ref pressure);
                da.GetData(2, ref kL);
                da.GetData(3, ref fixBoundary);
                da.GetData(4, ref iterations);
                da.GetData(5, ref reset);
                da.GetDataList(6, anchorsIn);
                if (anchorsIn == null) anchorsIn = new List<Point3d>();
                da.GetData(7, ref weldAngle);
                da.GetData(8, ref targetH);

                // Anchor points are compared through an order-sensitive hash rather than point by
                // point.
                int anchorHash = HashPoints(anchorsIn);

                // Changing any simulation input, including Pressure or Edge Stiffness, rebuilds
                // from the undeformed mesh. Iterations is the only input that can change without a
                // restart.
                bool needsRebuild =
                    (!_initialized || reset) ||
                    !ReferenceEquals(geoObj, _prevGeo) ||
                    !AlmostEqual(pressure, _prevPressure) ||
                    !AlmostEqual(kL, _prevkL) ||
                    fixBoundary != _prevFixBoundary ||
                    !AlmostEqual(weldAngle, _prevWeld) ||
                    !AlmostEqual(targetH, _prevTargetH) ||
                    anchorHash != _prevAnchorHash;

                string prepLog = "";
                string buildLog = "";

                if (needsRebuild)
                {
                    // The logs stay empty unless a rebuild happens, and that decides whether the
                    // summary below includes them.
                    _simMesh = MakeSimMesh(geoObj, weldAngle, targetH, out prepLog);
                    if (_simMesh == null || !_simMesh.IsValid || _simMesh.Vertices.Count == 0 || _simMesh.Faces.Count == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create a valid mesh from input.");
                        return;
                    }

                    BuildSystem(_simMesh, pressure, kL, fixBoundary, anchorsIn, out buildLog);

                    // The previous-input fields are updated only after a successful build, so
                    // after a failed mesh the next solve tries to rebuild again.
                    _initialized = true;
                    _prevPressure = pressure;
                    _prevkL = kL;
                    _prevFixBoundary = fixBoundary;
                    _prevWeld = weldAngle;
                    _prevTargetH = targetH;
                    _prevAnchorHash = anchorHash;
                    _prevGeo = geoObj;
                }

                if (_ps == null || _goals == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Simulation system not initialized.");
                    return;
                }

                // Steps accumulate: each solve advances the stored system by at least one more
                // step from where the last solve stopped.
                int iters = Math.Max(1, iterations);
                for (int i = 0; i < iters; i++)
                {
                    _ps.Step(_goals, true, 0.01);
                }

                // Positions are copied onto a duplicate of _simMesh, so the stored template keeps
                // its original coordinates.
                Mesh updated = MeshFromSystem(_ps, _simMesh);
                List<Curve> boundaryPolys = MeshBoundaryPolylines(updated);
                List<Point3d> activeAnchors = CurrentAnchorPoints();

                da.SetData(0, updated);
                da.SetDataList(1, boundaryPolys);
                da.SetDataList(2, activeAnchors);

                string summary = $"Iterated {iters} steps. V:{updated.Vertices.Count} F:{updated.Faces.Count}";
                if (!string.IsNullOrEmpty(prepLog) || !string.IsNullOrEmpty(buildLog))
                    summary = $"Prepared mesh: {prepLog}\nBuilt system: {buildLog}\n{summary}";

                da.SetData(3, summary);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Replaces _ps and _goals. Particles are added in vertex order so that particle i is
        /// vertex i, which the goal indices, the anchors and MeshFromSystem rely on.
        /// </summary>
        private void BuildSystem(Mesh m, double pressure, double kL, bool fixBoundary, List<Point3d> extraAnchors, out string log)
        {
            _ps = new PhysicalSystem();
            _goals = new List<IGoal>();

            for (int i = 0; i < m.Vertices.Count; i++)
                _ps.AddParticle(m.Vertices[i], 1.0);

            // Rest lengths come from the prepared mesh, so the springs hold the initial edge
            // lengths. A topology vertex can map to several unwelded mesh vertices, and each
            // pairing gets its own LengthMultiple. Example: two copies at one end and one at the
            // other give two goals.
            for (int i = 0; i < m.TopologyEdges.Count; i++)
            {
                Rhino.IndexPair ei = m.TopologyEdges.GetTopologyVertices(i);
                int a = ei.I, b = ei.J;
                Point3d pa = m.TopologyVertices[a];
                Point3d pb = m.TopologyVertices[b];
                double rest = pa.DistanceTo(pb);
                foreach (int va in m.TopologyVertices.MeshVertexIndices(a))
                    foreach (int vb in m.TopologyVertices.MeshVertexIndices(b))
                        _goals.Add(new LengthMultiple(va, vb, rest, kL));
            }

            // Each triangle gets one pressure goal built from the initial vertex positions.
            Point3d[] ptArray = MeshVerticesAsPoint3dArray(m);
            int[][] facesIdx = MeshTrianglesAsIndexArray(m);

            foreach (int[] f in facesIdx)
                _goals.Add(Helpers.InflateSolverGoals.PressureTriangle(ptArray, f[0], f[1], f[2], pressure));

            // A set is used, so a vertex that is both on the boundary and nearest to an extra
            // anchor point is anchored only once.
            HashSet<int> anchorIdxSet = new HashSet<int>();

            if (fixBoundary)
            {
                foreach (var b in NakedVertexIndices(m))
                    anchorIdxSet.Add(b);
            }

            if (extraAnchors != null && extraAnchors.Count > 0)
            {
                foreach (var ap in extraAnchors)
                {
                    // Each extra point snaps to its nearest vertex. A result of -1 only comes from
                    // a mesh without vertices.
                    int idx = NearestVertexIndex(m, ap);
                    if (idx >= 0) anchorIdxSet.Add(idx);
                }
            }

            foreach (var i in anchorIdxSet)
            {
                var p = m.Vertices[i];
                _goals.Add(Helpers.InflateSolverGoals.FixedAnchor(i, p));
            }

            log = $"TopoEdges:{m.TopologyEdges.Count}; Anchors:{anchorIdxSet.Count}; Pressure:{pressure}; kL:{kL}";
        }

        private static bool AlmostEqual(double a, double b, double eps = 1e-9) => Math.Abs(a - b) <= eps;

        /// <summary>
        /// Folds the hash of each coordinate into h using 17 and 31. The unchecked block makes the
        /// multiply wrap on overflow instead of throwing, even in checked builds. An empty list
        /// hashes to 17, and reordering the same points changes the result.
        /// </summary>
        private static int HashPoints(List<Point3d> pts)
        {
            unchecked
            {
                int h = 17;
                foreach (var p in pts)
                {
                    h = h * 31 + p.X.GetHashCode();
                    h = h * 31 + p.Y.GetHashCode();
                    h = h * 31 + p.Z.GetHashCode();
                }
                return h;
            }
        }

        /// <summary>
        /// Reports the current solver position of every particle referenced by Anchor goals in the
        /// list, so this output follows the simulation.
        /// </summary>
        private List<Point3d> CurrentAnchorPoints()
        {
            var list = new List<Point3d>();
            if (_goals == null || _ps == null) return list;

            foreach (var g in _goals)
            {
                if (g is Anchor a && a.PIndex != null)
                {
                    foreach (int idx in a.PIndex)
                        list.Add(_ps.GetPosition(idx));
                }
            }
            return list;
        }

        /// <summary>
        /// Produces a separate mesh so the input geometry is not modified: a Mesh is duplicated, a
        /// Brep becomes one mesh holding all of CreateFromBrep's pieces, and other types go through
        /// GH_Convert. The result is unified, welded, given normals and triangulated before
        /// optional refinement.
        /// </summary>
        private Mesh MakeSimMesh(object geo, double weldAngle, double targetEdgeLen, out string log)
        {
            log = "";
            Mesh m = null;

            if (geo is Mesh gm)
            {
                m = gm.DuplicateMesh();
            }
            else if (geo is Brep brep)
            {
                Mesh[] parts = Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh);
                if (parts == null || parts.Length == 0)
                {
                    log = "Mesh.CreateFromBrep returned no meshes.";
                    return null;
                }
                m = new Mesh();
                foreach (var p in parts) m.Append(p);
            }
            else
            {
                GH_Convert.ToMesh_Primary(geo, ref m);
            }

            if (m == null) { log = "Failed to convert input to mesh."; return null; }

            m.UnifyNormals();
            // The weld input is clamped to 0..180 before it is passed to Weld.
            m.Weld(Math.Max(0.0, Math.Min(180.0, weldAngle)));
            m.Normals.ComputeNormals();
            // Triangulating here means the refinement and the pressure goals only ever see
            // triangles.
            m.Faces.ConvertQuadsToTriangles();

            if (targetEdgeLen > 0.0)
                m = SimpleEdgeSplitRefine(m, targetEdgeLen);

            // An invalid mesh has unused vertices culled and is compacted, but it is returned even
            // if it stays invalid; SolveInstance checks validity afterwards.
            if (!m.IsValid)
            {
                m.Vertices.CullUnused();
                m.Compact();
            }

            // An open mesh only triggers a warning and is still used.
            if (!m.IsClosed)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                  "Mesh is not closed. Pressure may ‘leak’. Consider fixing boundary or supplying a closed Brep.");

            log = $"V:{m.Vertices.Count} F:{m.Faces.Count} Closed:{m.IsClosed}";
            return m;
        }

        private static Point3d[] MeshVerticesAsPoint3dArray(Mesh m)
        {
            var pts = new Point3d[m.Vertices.Count];
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                var v = m.Vertices[i];
                pts[i] = new Point3d(v.X, v.Y, v.Z);
            }
            return pts;
        }

        /// <summary>
        /// Converts any quads on m itself, then lists each face as an index triple. The quad branch
        /// splits a face into A-B-C and A-C-D.
        /// </summary>
        private static int[][] MeshTrianglesAsIndexArray(Mesh m)
        {
            if (m.Faces.QuadCount > 0) m.Faces.ConvertQuadsToTriangles();

            List<int[]> tris = new List<int[]>(m.Faces.Count);
            for (int i = 0; i < m.Faces.Count; i++)
            {
                var f = m.Faces[i];
                if (f.IsTriangle) tris.Add(new[] { f.A, f.B, f.C });
                else if (f.IsQuad) { tris.Add(new[] { f.A, f.B, f.C }); tris.Add(new[] { f.A, f.C, f.D }); }
            }
            return tris.ToArray();
        }

        /// <summary>
        /// Maps every point of every naked-edge polyline back to a vertex index by nearest-vertex
        /// search. The set removes repeats, such as the shared start and end of a closed polyline.
        /// </summary>
        private static IEnumerable<int> NakedVertexIndices(Mesh m)
        {
            var naked = new HashSet<int>();
            var polylines = m.GetNakedEdges() ?? new Polyline[0];
            foreach (var pl in polylines)
            {
                foreach (var p in pl)
                    naked.Add(NearestVertexIndex(m, p));
            }
            return naked;
        }

        /// <summary>
        /// A linear scan using squared distances, with p converted to float before comparing. Ties
        /// go to the lowest index because the comparison is strict, and an empty mesh returns -1.
        /// </summary>
        private static int NearestVertexIndex(Mesh m, Point3d p)
        {
            int best = -1; double bestD = double.MaxValue;
            var q = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                double d = m.Vertices[i].DistanceToSquared(q);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Copies positions by index up to the shorter of the two counts, then recomputes normals.
        /// </summary>
        private static Mesh MeshFromSystem(PhysicalSystem ps, Mesh templateMesh)
        {
            var positions = ps.GetPositionArray();
            Mesh result = templateMesh.DuplicateMesh();
            for (int i = 0; i < positions.Length && i < result.Vertices.Count; i++)
                result.Vertices.SetVertex(i, positions[i]);
            result.Normals.ComputeNormals();
            return result;
        }

        private static List<Curve> MeshBoundaryPolylines(Mesh m)
        {
            List<Curve> curves = new List<Curve>();
            var polys = m.GetNakedEdges() ?? new Polyline[0];
            foreach (var pl in polys)
                curves.Add(pl.ToPolylineCurve());
            return curves;
        }

        /// <summary>
        /// Works on a copy. Each pass splits every topology edge longer than 1.5·h at its midpoint,
        /// for at most three passes, and stops early once no edge qualifies. Example: with h 1, an
        /// edge of 4 splits into two 2s, then four 1s, and the third pass finds nothing. An edge of
        /// 20 ends as eight pieces of 2.5, still above 1.5·h.
        /// </summary>
        private static Mesh SimpleEdgeSplitRefine(Mesh m, double h)
        {
            m = m.DuplicateMesh();

            for (int pass = 0; pass < 3; pass++)
            {
                List<Point3d> toAdd = new List<Point3d>();
                List<int> toSplit = new List<int>();
                // All edges to split are collected before any split is made, and eds refers to the
                // mesh's own topology edge list.
                MeshTopologyEdgeList eds = m.TopologyEdges;
                for (int i = 0; i < eds.Count; i++)
                {
                    Rhino.IndexPair ep = eds.GetTopologyVertices(i);
                    Point3d a = m.TopologyVertices[ep.I];
                    Point3d b = m.TopologyVertices[ep.J];
                    double L = a.DistanceTo(b);
                    if (L > 1.5 * h)
                    {
                        Point3d mid = 0.5 * (a + b);
                        toAdd.Add(mid);
                        toSplit.Add(i);
                    }
                }
                if (toAdd.Count == 0) break;

                for (int k = 0; k < toAdd.Count; k++)
                    eds.SplitEdge(toSplit[k], toAdd[k]);

                // The mesh is compacted after each pass, before the next pass reads the topology
                // again.
                m.Compact();
            }

            m.Normals.ComputeNormals();
            return m;
        }
    }
}
