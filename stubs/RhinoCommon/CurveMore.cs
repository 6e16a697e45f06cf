// Stand-in for RhinoCommon (McNeel): curve planes, containment, offsets, distances and interpolation on point chains. Own code, not the real SDK. See README.
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.Operation.Buffer;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

        /// <summary>A plane holding every point within tolerance. A linear curve gets a plane through it whose normal is the one nearest
        /// World Z; a closed curve a plane about whose normal it runs counter-clockwise; another open curve a normal pointing up (Z >= 0).</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (P.Count < 2 || !P.All(p => p.IsValid)) return false;
            var box = GetBoundingBox(true);
            double size = box.Diagonal.Length, tol = Math.Max(tolerance, 1e-12 * Math.Max(1, size));
            if (size <= tol) return false;
            var o = P[0];
            var far = P.OrderByDescending(p => p.DistanceTo(o)).First();
            var axis = far - o;
            axis.Unitize();
            var off = P.OrderByDescending(p => Vector3d.CrossProduct(p - o, axis).Length).First();
            if (Vector3d.CrossProduct(off - o, axis).Length <= tol)
            {
                var up = Vector3d.ZAxis - axis * (Vector3d.ZAxis * axis);
                if (!up.Unitize()) { up = Vector3d.XAxis - axis * (Vector3d.XAxis * axis); up.Unitize(); }
                plane = new Plane(o, axis, Vector3d.CrossProduct(up, axis));
                return true;
            }
            int m = IsClosed ? P.Count - 1 : P.Count;
            var center = new Point3d(P.Take(m).Average(p => p.X), P.Take(m).Average(p => p.Y), P.Take(m).Average(p => p.Z));
            var normal = Vector3d.Zero;
            for (int i = 0; i < m; i++) normal += Vector3d.CrossProduct(P[i] - center, P[(i + 1) % m] - center);
            if (normal.Length <= 1e-9 * size * size) normal = Vector3d.CrossProduct(axis, off - o);
            normal.Unitize();
            if (P.Any(p => Math.Abs((p - center) * normal) > tol)) return false;
            if (!IsClosed && normal.Z < 0) normal = -normal;
            var x = Dir(0) - normal * (Dir(0) * normal);
            if (!x.Unitize()) { x = axis - normal * (axis * normal); x.Unitize(); }
            plane = new Plane(center, x, Vector3d.CrossProduct(normal, x));
            return plane.IsValid;
        }

        /// <summary>Where a point lies against this closed curve, both seen in the plane: within tolerance of the curve is Coincident.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !testPoint.IsValid || !plane.IsValid) return PointContainment.Unset;
            var ring = PlanarRegions.Ring(P, plane);
            if (ring.Length < 4) return PointContainment.Unset;
            var d = testPoint - plane.Origin;
            double x = d * plane.XAxis, y = d * plane.YAxis;
            bool inside = false;
            for (int i = 0; i + 1 < ring.Length; i++)
            {
                Coordinate a = ring[i], b = ring[i + 1];
                double ex = b.X - a.X, ey = b.Y - a.Y, l2 = ex * ex + ey * ey;
                double f = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - a.X) * ex + (y - a.Y) * ey) / l2)) : 0;
                double dx = a.X + ex * f - x, dy = a.Y + ey * f - y;
                if (Math.Sqrt(dx * dx + dy * dy) <= tolerance) return PointContainment.Coincident;
                if ((a.Y > y) != (b.Y > y) && x < a.X + (y - a.Y) * ex / ey) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>Offset in the plane: a positive distance moves toward plane.ZAxis x tangent (left, seen from the normal).
        /// Closed curves go through a NetTopologySuite buffer (Round: round joins, Sharp: mitres, Chamfer: bevels), open ones are offset
        /// segment by segment and joined with mitres, arcs or bevels at their corners.</summary>
        public Curve[]? Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (P.Count < 2 || !plane.IsValid || !RhinoMath.IsValidDouble(distance) || !P.All(p => p.IsValid)) return null;
            if (distance == 0) return new[] { DuplicateCurve() };
            double tol = tolerance > 0 ? tolerance : 0.001;
            bool round = cornerStyle == CurveOffsetCornerStyle.Round || cornerStyle == CurveOffsetCornerStyle.Smooth;
            bool bevel = cornerStyle == CurveOffsetCornerStyle.Chamfer;
            // Round joins are cut into steps whose chords stay within a quarter of the tolerance of the true arc (one degree at most).
            double step = Math.Min(Math.PI / 180, 2 * Math.Acos(Math.Max(-1, 1 - tol / (4 * Math.Abs(distance)))));
            if (IsClosed) return OffsetClosed(plane, distance, round, bevel, tol);
            return OffsetOpen(plane, distance, round, bevel, step);
        }

        private Curve[]? OffsetClosed(Plane plane, double distance, bool round, bool bevel, double tol)
        {
            var ring = PlanarRegions.Ring(P, plane);
            if (ring.Length < 4) return null;
            double area = PlanarRegions.SignedArea(ring);
            if (Math.Abs(area) <= 1e-18) return null;
            double z = P.Average(p => (p - plane.Origin) * plane.ZAxis);
            NetTopologySuite.Geometries.Geometry polygon = PlanarRegions.Factory.CreatePolygon(ring);
            if (!polygon.IsValid) polygon = GeometryFixer.Fix(polygon);
            var parameters = new BufferParameters
            {
                QuadrantSegments = 90,
                JoinStyle = round ? JoinStyle.Round : bevel ? JoinStyle.Bevel : JoinStyle.Mitre,
                MitreLimit = 1e4,
                SimplifyFactor = 0,
                EndCapStyle = EndCapStyle.Round,
            };
            // Left of a counter-clockwise ring is its inside, so a positive distance shrinks it.
            var buffered = polygon.Buffer(area > 0 ? -distance : distance, parameters);
            var start = PointAtStart + Left(plane, TangentAt(T0)) * distance;
            var result = new List<Curve>();
            foreach (var p in PlanarRegions.Polygons(buffered).Where(p => !p.IsEmpty))
                foreach (var r in new[] { p.Shell }.Concat(p.Holes))
                    if (PlanarRegions.RingToCurve(Refine(r.Coordinates, ring, Math.Abs(distance), tol), plane, z, area > 0, start) is Curve c) result.Add(c);
            return result.Count > 0 ? result.ToArray() : null;
        }

        /// <summary>Every point of a true offset lies at the offset distance from the original, but the buffer's chords (its round joins,
        /// and the joins it leaves out at turns of a few degrees) sag towards it. A chord's point nearest to the original (found exactly,
        /// segment against segment) is pushed out to the distance while it sags by more than a quarter of the tolerance, and both halves
        /// are looked at again. Mitre corners, farther out, stay as they are.</summary>
        private static List<Coordinate> Refine(Coordinate[] ring, Coordinate[] original, double d, double tol)
        {
            var chain = original.Select(c => new Point3d(c.X, c.Y, 0)).ToList();
            var result = new List<Coordinate>();
            if (ring.Length < 2) return result;
            void Split(Coordinate a, Coordinate b, int depth)
            {
                if (depth >= 10) return;
                Point3d pa = new Point3d(a.X, a.Y, 0), pb = new Point3d(b.X, b.Y, 0), m = pa, q = pa;
                double dist = double.MaxValue;
                for (int k = 0; k + 1 < chain.Count; k++)
                {
                    if (BoxGap(pa, pb, chain[k], chain[k + 1]) >= Math.Min(dist, d)) continue;
                    double dk = SegmentSegment(pa, pb, chain[k], chain[k + 1], out double s, out double t);
                    if (dk < dist) { dist = dk; m = pa + (pb - pa) * s; q = chain[k] + (chain[k + 1] - chain[k]) * t; }
                }
                if (dist <= 0 || d - dist <= tol / 4 || d - dist >= 0.1 * d) return;
                var pushed = new Coordinate(q.X + (m.X - q.X) * d / dist, q.Y + (m.Y - q.Y) * d / dist);
                if (pushed.Distance(a) <= 1e-9 || pushed.Distance(b) <= 1e-9) return;
                Split(a, pushed, depth + 1);
                result.Add(pushed);
                Split(pushed, b, depth + 1);
            }
            for (int i = 0; i + 1 < ring.Length; i++)
            {
                result.Add(ring[i]);
                Split(ring[i], ring[i + 1], 0);
            }
            result.Add(ring[ring.Length - 1]);
            return result;
        }

        /// <summary>The in-plane left normal of a direction: plane.ZAxis x tangent, unitized.</summary>
        private static Vector3d Left(Plane plane, Vector3d tangent)
        {
            var v = Vector3d.CrossProduct(plane.ZAxis, tangent);
            v = v - plane.ZAxis * (v * plane.ZAxis);
            return v.Unitize() ? v : Vector3d.Zero;
        }

        private Curve[]? OffsetOpen(Plane plane, double d, bool round, bool bevel, double step)
        {
            var pts = new List<Point3d>();
            var brk = new List<bool>();
            for (int i = 0; i < P.Count; i++)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(P[i]) > 1e-12) { pts.Add(P[i]); brk.Add(IsBreak(i)); }
                else brk[brk.Count - 1] |= IsBreak(i);
            int n = pts.Count;
            if (n < 2) return null;
            // Unit directions in plane coordinates.
            var ux = new double[n - 1];
            var uy = new double[n - 1];
            for (int k = 0; k < n - 1; k++)
            {
                var v = pts[k + 1] - pts[k];
                double x = v * plane.XAxis, y = v * plane.YAxis, l = Math.Sqrt(x * x + y * y);
                if (l <= 1e-12) return null;
                ux[k] = x / l; uy[k] = y / l;
            }
            Vector3d Shift(double x, double y) => plane.XAxis * x + plane.YAxis * y;
            var outPts = new List<Point3d> { pts[0] + Shift(-uy[0] * d, ux[0] * d) };
            var outBrk = new List<bool> { true };
            for (int i = 1; i < n - 1; i++)
            {
                double ax = -uy[i - 1], ay = ux[i - 1], bx = -uy[i], by = ux[i];
                double cos = ux[i - 1] * ux[i] + uy[i - 1] * uy[i], cross = ux[i - 1] * uy[i] - uy[i - 1] * ux[i];
                double angle = Math.Atan2(cross, cos);
                bool gap = cross * d < 0 && Math.Abs(angle) > 1e-9;
                if (brk[i] && gap && round)
                {
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(angle) / step));
                    for (int k = 0; k <= steps; k++)
                    {
                        double phi = angle * k / steps, c = Math.Cos(phi), s = Math.Sin(phi);
                        outPts.Add(pts[i] + Shift((ax * c - ay * s) * d, (ax * s + ay * c) * d));
                        outBrk.Add(k == 0 || k == steps);
                    }
                }
                else if ((brk[i] && gap && bevel) || 1 + cos <= 1e-6)
                {
                    outPts.Add(pts[i] + Shift(ax * d, ay * d)); outBrk.Add(true);
                    outPts.Add(pts[i] + Shift(bx * d, by * d)); outBrk.Add(true);
                }
                else
                {
                    double f = d / (1 + cos);
                    outPts.Add(pts[i] + Shift((ax + bx) * f, (ay + by) * f));
                    outBrk.Add(brk[i]);
                }
            }
            outPts.Add(pts[n - 1] + Shift(-uy[n - 2] * d, ux[n - 2] * d));
            outBrk.Add(true);
            return new[] { Make(outPts, outBrk) };
        }

        /// <summary>Hausdorff-style distances: the largest distance from a point of one curve to the other curve (both ways, with the
        /// parameters where it happens) and the smallest distance between them.</summary>
        public static bool GetDistancesBetweenCurves(Curve curveA, Curve curveB, double tolerance,
            out double maxDistance, out double maxDistanceParameterA, out double maxDistanceParameterB,
            out double minDistance, out double minDistanceParameterA, out double minDistanceParameterB)
        {
            maxDistance = maxDistanceParameterA = maxDistanceParameterB = minDistance = minDistanceParameterA = minDistanceParameterB = RhinoMath.UnsetValue;
            if (curveA == null || curveB == null || curveA.P.Count < 2 || curveB.P.Count < 2) return false;
            if (!curveA.P.All(p => p.IsValid) || !curveB.P.All(p => p.IsValid)) return false;
            double tol = tolerance > 0 ? tolerance : 1e-6;
            var ab = Directed(curveA, curveB, tol);
            var ba = Directed(curveB, curveA, tol);
            if (ab.Distance >= ba.Distance) { maxDistance = ab.Distance; maxDistanceParameterA = ab.From; maxDistanceParameterB = ab.To; }
            else { maxDistance = ba.Distance; maxDistanceParameterA = ba.To; maxDistanceParameterB = ba.From; }
            var sa = curveA.Cumulative();
            var sb = curveB.Cumulative();
            // The nearest vertex distance bounds the search; pairs of segments whose boxes lie farther apart are skipped.
            double bound = Math.Min(ab.VertexMin, ba.VertexMin) * (1 + 1e-9) + 1e-12;
            minDistance = double.MaxValue;
            foreach (var (i, j) in NearPairs(curveA.P, curveB.P, false, bound))
            {
                double d = SegmentSegment(curveA.P[i], curveA.P[i + 1], curveB.P[j], curveB.P[j + 1], out double s, out double t);
                if (d < minDistance)
                {
                    minDistance = d;
                    minDistanceParameterA = curveA.T0 + sa[i] + s * (sa[i + 1] - sa[i]);
                    minDistanceParameterB = curveB.T0 + sb[j] + t * (sb[j + 1] - sb[j]);
                }
            }
            return true;
        }

        /// <summary>The largest distance from a point of a to the curve b, found by bisecting a's segments wherever the nearest piece of b
        /// changes (the distance to one segment is convex along a line, so a span whose ends share a nearest segment needs no more work).</summary>
        private static (double Distance, double From, double To, double VertexMin) Directed(Curve a, Curve b, double tol)
        {
            var sa = a.Cumulative();
            var sb = b.Cumulative();
            double best = -1, bestFrom = a.T0, bestTo = b.T0, vertexMin = double.MaxValue;
            double[] Eval(Point3d x, int[] ks)
            {
                var g = new double[ks.Length];
                for (int k = 0; k < ks.Length; k++) g[k] = PointSegment(x, b.P[ks[k]], b.P[ks[k] + 1], out _);
                return g;
            }
            double Take(Point3d x, double[] g, int[] ks, double param)
            {
                int k = 0;
                for (int j = 1; j < g.Length; j++) if (g[j] < g[k]) k = j;
                if (g[k] > best)
                {
                    best = g[k];
                    bestFrom = param;
                    PointSegment(x, b.P[ks[k]], b.P[ks[k] + 1], out double f);
                    bestTo = b.T0 + sb[ks[k]] + f * (sb[ks[k] + 1] - sb[ks[k]]);
                }
                return g[k];
            }
            var near = new double[a.P.Count];
            for (int i = 0; i < a.P.Count; i++)
            {
                // The previous vertex's distance plus the step bounds this one's, which lets most segments of b be skipped by their boxes.
                double upper = i > 0 ? near[i - 1] + a.P[i].DistanceTo(a.P[i - 1]) : double.MaxValue;
                near[i] = Nearest(a.P[i], b.P, upper, out int k, out double f);
                vertexMin = Math.Min(vertexMin, near[i]);
                if (near[i] > best) { best = near[i]; bestFrom = a.T0 + sa[i]; bestTo = b.T0 + sb[k] + f * (sb[k + 1] - sb[k]); }
            }
            void Refine(Point3d p0, Point3d p1, double t0, double t1, double[] ga, double[] gb, int[] ks, int depth)
            {
                double bound = double.MaxValue;
                for (int k = 0; k < ks.Length; k++) bound = Math.Min(bound, Math.Max(ga[k], gb[k]));
                if (bound <= best + tol * 0.5 || depth > 40) return;
                var pm = p0 + (p1 - p0) * 0.5;
                double tm = 0.5 * (t0 + t1);
                var gm = Eval(pm, ks);
                Take(pm, gm, ks, tm);
                Refine(p0, pm, t0, tm, ga, gm, ks, depth + 1);
                Refine(pm, p1, tm, t1, gm, gb, ks, depth + 1);
            }
            // Only pieces of b within reach of a segment can be nearest to one of its points; a span whose Lipschitz bound stays
            // below the best so far needs no look at all.
            var reach = new double[a.P.Count - 1];
            for (int i = 0; i + 1 < a.P.Count; i++)
                reach[i] = 0.5 * (near[i] + near[i + 1] + sa[i + 1] - sa[i]) <= best + tol * 0.5 ? -1 : Math.Max(near[i], near[i + 1]) + 0.5 * (sa[i + 1] - sa[i]) + tol;
            var candidates = new List<int>[a.P.Count - 1];
            if (reach.Any(r => r >= 0))
                foreach (var (i, k) in NearPairs(a.P, b.P, false, reach.Max()))
                    if (BoxGap(a.P[i], a.P[i + 1], b.P[k], b.P[k + 1]) <= reach[i]) (candidates[i] ??= new List<int>()).Add(k);
            for (int i = 0; i + 1 < a.P.Count; i++)
            {
                if (candidates[i] == null || candidates[i].Count < 2) continue;
                var ks = candidates[i].ToArray();
                Refine(a.P[i], a.P[i + 1], a.T0 + sa[i], a.T0 + sa[i + 1], Eval(a.P[i], ks), Eval(a.P[i + 1], ks), ks, 0);
            }
            return (best, bestFrom, bestTo, vertexMin);
        }

        /// <summary>Distance from x to a chain with the segment and fraction of the nearest point; upper bounds the answer.</summary>
        internal static double Nearest(Point3d x, List<Point3d> chain, double upper, out int segment, out double fraction)
        {
            double best = double.MaxValue;
            segment = 0;
            fraction = 0;
            for (int k = 0; k + 1 < chain.Count; k++)
            {
                Point3d a = chain[k], b = chain[k + 1];
                double lim = Math.Min(best, upper);
                if (x.X < Math.Min(a.X, b.X) - lim || x.X > Math.Max(a.X, b.X) + lim || x.Y < Math.Min(a.Y, b.Y) - lim
                    || x.Y > Math.Max(a.Y, b.Y) + lim || x.Z < Math.Min(a.Z, b.Z) - lim || x.Z > Math.Max(a.Z, b.Z) + lim) continue;
                double d = PointSegment(x, a, b, out double f);
                if (d < best) { best = d; segment = k; fraction = f; }
            }
            if (best == double.MaxValue) return Nearest(x, chain, double.MaxValue, out segment, out fraction);
            return best;
        }

        /// <summary>Distance from x to segment ab, with the fraction along ab of the nearest point.</summary>
        internal static double PointSegment(Point3d x, Point3d a, Point3d b, out double f)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z, l2 = dx * dx + dy * dy + dz * dz;
            f = l2 > 0 ? ((x.X - a.X) * dx + (x.Y - a.Y) * dy + (x.Z - a.Z) * dz) / l2 : 0;
            f = f < 0 ? 0 : f > 1 ? 1 : f;
            double ex = a.X + dx * f - x.X, ey = a.Y + dy * f - x.Y, ez = a.Z + dz * f - x.Z;
            return Math.Sqrt(ex * ex + ey * ey + ez * ez);
        }

        /// <summary>Distance from x to the infinite line through a and b (to a itself if they coincide).</summary>
        internal static double PointSegmentLine(Point3d x, Point3d a, Point3d b)
        {
            var d = b - a;
            double l = d.Length;
            return l <= 0 ? x.DistanceTo(a) : Vector3d.CrossProduct(x - a, d).Length / l;
        }

        /// <summary>Distance between segments p1q1 and p2q2 with the fractions s, t of the nearest points.</summary>
        internal static double SegmentSegment(Point3d p1, Point3d q1, Point3d p2, Point3d q2, out double s, out double t)
        {
            Vector3d d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
            if (a <= 1e-300 && e <= 1e-300) { s = t = 0; }
            else if (a <= 1e-300) { s = 0; t = Clamp(f / e); }
            else
            {
                double c = d1 * r;
                if (e <= 1e-300) { t = 0; s = Clamp(-c / a); }
                else
                {
                    double b = d1 * d2, denom = a * e - b * b;
                    s = denom > 1e-14 * a * e ? Clamp((b * f - c * e) / denom) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Clamp(-c / a); }
                    else if (t > 1) { t = 1; s = Clamp((b - c) / a); }
                }
            }
            return (p1 + d1 * s).DistanceTo(p2 + d2 * t);
        }

        /// <summary>Pairs (i, j) of segments of two chains (of one chain with i &lt; j when self) whose bounding boxes come within gap,
        /// found by sweeping the segments along X.</summary>
        internal static List<(int A, int B)> NearPairs(List<Point3d> a, List<Point3d> b, bool self, double gap)
        {
            var items = new List<(double Min, double Max, int Set, int Index)>();
            for (int i = 0; i + 1 < a.Count; i++) items.Add((Math.Min(a[i].X, a[i + 1].X), Math.Max(a[i].X, a[i + 1].X), 0, i));
            if (!self) for (int j = 0; j + 1 < b.Count; j++) items.Add((Math.Min(b[j].X, b[j + 1].X), Math.Max(b[j].X, b[j + 1].X), 1, j));
            items.Sort((x, y) => x.Min.CompareTo(y.Min));
            var pairs = new List<(int, int)>();
            var active = new List<(double Min, double Max, int Set, int Index)>();
            foreach (var item in items)
            {
                active.RemoveAll(x => x.Max < item.Min - gap);
                foreach (var other in active)
                {
                    if (!self && other.Set == item.Set) continue;
                    int i = self ? Math.Min(item.Index, other.Index) : item.Set == 0 ? item.Index : other.Index;
                    int j = self ? Math.Max(item.Index, other.Index) : item.Set == 0 ? other.Index : item.Index;
                    if (BoxGap(a[i], a[i + 1], (self ? a : b)[j], (self ? a : b)[j + 1]) <= gap) pairs.Add((i, j));
                }
                active.Add(item);
            }
            return pairs;
        }

        /// <summary>A lower bound of the distance between two segments from their bounding boxes.</summary>
        internal static double BoxGap(Point3d a0, Point3d a1, Point3d b0, Point3d b1)
        {
            static double Gap(double a0, double a1, double b0, double b1) =>
                Math.Max(0, Math.Max(Math.Min(b0, b1) - Math.Max(a0, a1), Math.Min(a0, a1) - Math.Max(b0, b1)));
            double x = Gap(a0.X, a1.X, b0.X, b1.X), y = Gap(a0.Y, a1.Y, b0.Y, b1.Y), z = Gap(a0.Z, a1.Z, b0.Z, b1.Z);
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>A smooth curve through the points (centripetal Catmull-Rom, sampled finely, breaking only at its ends);
        /// degree 1 gives the polyline. Points whose first and last coincide give a closed curve.</summary>
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            if (points == null) return null;
            var q = new List<Point3d>();
            foreach (var p in points)
            {
                if (!p.IsValid) return null;
                if (q.Count == 0 || q[q.Count - 1].DistanceTo(p) > 1e-12) q.Add(p);
            }
            if (q.Count < 2) return null;
            if (q.Count == 2) return new LineCurve(q[0], q[1]);
            if (degree <= 1) return new PolylineCurve(q);
            bool closed = q.Count > 3 && q[0].DistanceTo(q[q.Count - 1]) <= 1e-9;
            int n = q.Count;
            Point3d At(int i) =>
                i >= 0 && i < n ? q[i]
                : closed ? q[i < 0 ? n - 2 : 1]
                : i < 0 ? q[0] + (q[0] - q[1]) : q[n - 1] + (q[n - 1] - q[n - 2]);
            var result = new List<Point3d> { q[0] };
            for (int i = 0; i + 1 < n; i++)
            {
                Point3d p0 = At(i - 1), p1 = q[i], p2 = q[i + 1], p3 = At(i + 2);
                var ta = p2 - p0; var tb = p3 - p1;
                double turn = ta.Unitize() && tb.Unitize() ? Math.Acos(Math.Max(-1, Math.Min(1, ta * tb))) * 180 / Math.PI : 0;
                int steps = Math.Max(8, Math.Min(720, (int)Math.Ceiling(turn)));
                double k0 = 0, k1 = k0 + Math.Sqrt(p0.DistanceTo(p1)), k2 = k1 + Math.Sqrt(p1.DistanceTo(p2)), k3 = k2 + Math.Sqrt(p2.DistanceTo(p3));
                static Point3d Mix(Point3d a, Point3d b, double u0, double u1, double u) => u1 - u0 <= 1e-300 ? a : a + (b - a) * ((u - u0) / (u1 - u0));
                for (int s = 1; s <= steps; s++)
                {
                    if (s == steps) { result.Add(p2); break; }
                    double u = k1 + (k2 - k1) * s / steps;
                    var a1 = Mix(p0, p1, k0, k1, u); var a2 = Mix(p1, p2, k1, k2, u); var a3 = Mix(p2, p3, k2, k3, u);
                    var b1 = Mix(a1, a2, k0, k2, u); var b2 = Mix(a2, a3, k1, k3, u);
                    result.Add(Mix(b1, b2, k1, k2, u));
                }
            }
            return new NurbsCurve(result, true);
        }
    }
}
