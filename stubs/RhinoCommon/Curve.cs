// Stand-in for RhinoCommon (McNeel): curves, piecewise linear (points plus segment breaks). Own code, not the real SDK. See README.
namespace Rhino.Geometry
{
    /// <summary>A curve held as a point chain. Brk[i] marks a segment break (kink) at vertex i; the ends always break.
    /// A closed curve repeats its first point at the end. The parameter is arc length, shifted so that the domain starts at T0.</summary>
    public abstract partial class Curve : GeometryBase
    {
        internal List<Point3d> P = new List<Point3d>();
        internal List<bool> Brk = new List<bool>();
        internal double T0;

        protected Curve() { }

        internal Curve(IEnumerable<Point3d> points, bool smooth)
        {
            P.AddRange(points);
            for (int i = 0; i < P.Count; i++) Brk.Add(!smooth || i == 0 || i == P.Count - 1);
        }

        /// <summary>A new curve of the plain kind for the given chain: a line for two points, else a polyline or smooth curve.</summary>
        internal static Curve Make(IList<Point3d> points, IList<bool> breaks)
        {
            Curve c = points.Count == 2 ? new LineCurve(points[0], points[1])
                : breaks.All(b => b) ? new PolylineCurve(points) : new NurbsCurve(points, true);
            c.Brk = breaks.ToList();
            c.Brk[0] = c.Brk[c.Brk.Count - 1] = true;
            return c;
        }

        public override bool IsValid => P.Count >= 2 && Brk.Count == P.Count && P.All(p => p.IsValid) && GetLength() > 0;

        internal double[] Cumulative()
        {
            var s = new double[P.Count];
            for (int i = 1; i < P.Count; i++) s[i] = s[i - 1] + P[i - 1].DistanceTo(P[i]);
            return s;
        }

        public Interval Domain => new Interval(T0, T0 + GetLength());

        public double GetLength() => P.Count < 2 ? 0 : Cumulative()[P.Count - 1];

        /// <summary>Length of the part of the curve inside the sub-domain (either direction).</summary>
        public double GetLength(Interval subdomain)
        {
            double t1 = T0 + GetLength();
            double a = Math.Max(T0, Math.Min(t1, subdomain.Min)), b = Math.Max(T0, Math.Min(t1, subdomain.Max));
            return b - a;
        }

        public bool IsClosed => P.Count > 2 && P[0].DistanceTo(P[P.Count - 1]) <= 1e-9;

        public Point3d PointAtStart => P[0];

        public Point3d PointAtEnd => P[P.Count - 1];

        /// <summary>True for a closed curve whose seam lies inside a smooth span (a circle, say), not at a corner.</summary>
        internal bool SeamSmooth
        {
            get
            {
                int n = P.Count;
                if (!IsClosed || n < 4 || (Brk[1] && Brk[n - 2])) return false;
                var a = P[n - 1] - P[n - 2];
                var b = P[1] - P[0];
                return a.Unitize() && b.Unitize() && a * b > Math.Cos(3 * Math.PI / 180);
            }
        }

        /// <summary>Whether vertex i is a segment break, the seam of a closed curve counted by its geometry.</summary>
        internal bool IsBreak(int i) => (i == 0 || i == P.Count - 1) && IsClosed ? !SeamSmooth : Brk[i];

        /// <summary>Segment index and fraction along it for parameter t (clamped to the domain).</summary>
        internal (int Segment, double Fraction) Locate(double t)
        {
            var s = Cumulative();
            double d = Math.Max(0, Math.Min(s[P.Count - 1], t - T0));
            for (int i = 0; i < P.Count - 1; i++)
            {
                double len = s[i + 1] - s[i];
                if (d <= s[i + 1] || i == P.Count - 2) return (i, len > 0 ? Math.Max(0, Math.Min(1, (d - s[i]) / len)) : 0);
            }
            return (0, 0);
        }

        public Point3d PointAt(double t)
        {
            if (P.Count == 1) return P[0];
            var (i, f) = Locate(t);
            return P[i] + (P[i + 1] - P[i]) * f;
        }

        /// <summary>Unit direction of segment k, or of the nearest non-degenerate segment.</summary>
        private Vector3d Dir(int k)
        {
            for (int d = 0; d < P.Count; d++)
                foreach (int j in new[] { k + d, k - d })
                    if (j >= 0 && j < P.Count - 1)
                    {
                        var v = P[j + 1] - P[j];
                        if (v.Unitize()) return v;
                    }
            return Vector3d.Zero;
        }

        /// <summary>Index of the segment before / after vertex v, wrapping over the seam of a closed curve; -1 if none.</summary>
        private int SegBefore(int v) => v > 0 ? v - 1 : IsClosed ? P.Count - 2 : -1;
        private int SegAfter(int v) => v < P.Count - 1 ? v : IsClosed ? 0 : -1;

        /// <summary>Tangent at a vertex seen from segment seg: the segment direction at a break, the mean of both sides inside a smooth span.</summary>
        private Vector3d VertexTangent(int v, int seg)
        {
            int a = SegBefore(v), b = SegAfter(v);
            if (IsBreak(v) || a < 0 || b < 0) return Dir(seg);
            var t = Dir(a) + Dir(b);
            return t.Unitize() ? t : Dir(seg);
        }

        /// <summary>Unit tangent; inside smooth spans it blends the vertex tangents so sampled arcs turn smoothly.</summary>
        public Vector3d TangentAt(double t)
        {
            if (P.Count < 2) return Vector3d.Zero;
            var (i, f) = Locate(t);
            var v = VertexTangent(i, i) * (1 - f) + VertexTangent(i + 1, i) * f;
            return v.Unitize() ? v : Dir(i);
        }

        /// <summary>Curvature vector (towards the centre, length 1/radius) of the circle through the nearest smooth vertex and its neighbours;
        /// zero on straight spans.</summary>
        public Vector3d CurvatureAt(double t)
        {
            if (P.Count < 3) return Vector3d.Zero;
            var (i, f) = Locate(t);
            int v = f < 0.5 ? i : i + 1;
            if (IsBreak(v)) v = v == i ? i + 1 : i;
            if (IsBreak(v)) return Vector3d.Zero;
            int before = SegBefore(v), after = SegAfter(v);
            if (before < 0 || after < 0) return Vector3d.Zero;
            Point3d a = P[before], b = P[v], c = P[after + 1];
            Vector3d ab = b - a, ac = c - a;
            var n = Vector3d.CrossProduct(ab, ac);
            double nn = n * n, scale = (ab * ab) * (ac * ac);
            if (nn <= 1e-20 * scale) return Vector3d.Zero;
            var toCenter = (Vector3d.CrossProduct(n, ab) * (ac * ac) + Vector3d.CrossProduct(ac, n) * (ab * ab)) * (1 / (2 * nn));
            var k = a + toCenter - b;
            double r = k.Length;
            return k * (1 / (r * r));
        }

        public bool ClosestPoint(Point3d test, out double t)
        {
            var s = Cumulative();
            double best = double.MaxValue;
            t = T0;
            for (int i = 0; i < P.Count - 1; i++)
            {
                var d = P[i + 1] - P[i];
                double len2 = d * d, f = len2 > 0 ? Math.Max(0, Math.Min(1, ((test - P[i]) * d) / len2)) : 0;
                double dist = test.DistanceTo(P[i] + d * f);
                if (dist < best) { best = dist; t = T0 + s[i] + f * (s[i + 1] - s[i]); }
            }
            return P.Count >= 2 && test.IsValid;
        }

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = T0 + segmentLength;
            return segmentLength >= -1e-9 && segmentLength <= GetLength() + 1e-9;
        }

        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = T0 + s * GetLength();
            return s >= -1e-12 && s <= 1 + 1e-12;
        }

        public Point3d PointAtNormalizedLength(double length) => PointAt(T0 + length * GetLength());

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        /// <summary>Open, not degenerate, every point within tolerance of the chord and running forward along it.</summary>
        public bool IsLinear(double tolerance)
        {
            if (P.Count < 2 || IsClosed) return false;
            var axis = P[P.Count - 1] - P[0];
            double length = axis.Length;
            if (length <= tolerance) return false;
            axis = axis * (1 / length);
            return P.All(p => Vector3d.CrossProduct(p - P[0], axis).Length <= tolerance
                && (p - P[0]) * axis >= -tolerance && (p - P[0]) * axis <= length + tolerance);
        }

        public Curve DuplicateCurve()
        {
            var c = Make(P, Brk);
            c.T0 = T0;
            return c.CopyUserStrings<Curve>(this);
        }

        public override bool Transform(Transform xform)
        {
            if (!xform.IsValid) return false;
            for (int i = 0; i < P.Count; i++) { var p = P[i]; p.Transform(xform); P[i] = p; }
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(P);

        public bool Reverse()
        {
            P.Reverse();
            Brk.Reverse();
            return true;
        }

        /// <summary>The spans between segment breaks, each a curve of its own keeping this curve's parameters.</summary>
        public Curve[] DuplicateSegments()
        {
            var result = new List<Curve>();
            var s = Cumulative();
            int start = 0;
            bool seamBreak = !IsClosed || !SeamSmooth;
            for (int i = 1; i < P.Count; i++)
                if (IsBreak(i) || i == P.Count - 1)
                {
                    var pts = P.GetRange(start, i - start + 1);
                    var seg = pts.Count == 2 ? (Curve)new LineCurve(pts[0], pts[1]) : new NurbsCurve(pts, true);
                    seg.T0 = T0 + s[start];
                    result.Add(seg);
                    start = i;
                }
            // A smooth seam joins the last span to the first one, unless the whole curve is a single span.
            if (!seamBreak && result.Count > 1)
            {
                var last = result[result.Count - 1];
                int joint = last.P.Count - 1;
                Append(last, result[0]);
                last.Brk[joint] = false;
                result[result.Count - 1] = Make(last.P, last.Brk);
                result[result.Count - 1].T0 = last.T0;
                result.RemoveAt(0);
            }
            return result.ToArray();
        }

        /// <summary>The piece between two parameters; on a closed curve t0 &gt; t1 wraps through the seam. Open curves need t0 &lt; t1.</summary>
        public Curve? Trim(double t0, double t1)
        {
            double len = GetLength();
            if (len <= 0 || !RhinoMath.IsValidDouble(t0) || !RhinoMath.IsValidDouble(t1)) return null;
            bool closed = IsClosed;
            double eps = 1e-10 * Math.Max(1, len);
            if (closed)
            {
                while (t0 < T0 - eps) t0 += len;
                while (t0 >= T0 + len - eps) t0 -= len;
                while (t1 <= t0 + eps) t1 += len;
                while (t1 > t0 + len + eps) t1 -= len;
            }
            else
            {
                t0 = Math.Max(T0, t0);
                t1 = Math.Min(T0 + len, t1);
            }
            if (t1 - t0 <= eps) return null;
            var s = Cumulative();
            int n = P.Count;
            var pts = new List<Point3d> { PointAt(t0) };
            var brk = new List<bool> { true };
            for (int lap = 0; lap < (closed ? 2 : 1); lap++)
                for (int i = lap; i < n; i++)
                {
                    double si = T0 + s[i] + lap * len;
                    if (si > t0 + eps && si < t1 - eps) { pts.Add(P[i]); brk.Add(IsBreak(i)); }
                }
            pts.Add(PointAt(t1 > T0 + len ? t1 - len : t1));
            brk.Add(true);
            var c = Make(pts, brk);
            c.T0 = t0;
            return c;
        }

        public double[]? DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = new Point3d[0];
            if (segmentCount < 1 || P.Count < 2) return null;
            double len = GetLength();
            var ts = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? segmentCount : segmentCount - 1); i++)
                if (!(IsClosed && i == segmentCount)) ts.Add(T0 + len * i / segmentCount);
            points = ts.Select(PointAt).ToArray();
            return ts.ToArray();
        }

        /// <summary>Moves the end onto the start when the gap is within tolerance (any gap when tolerance is zero).</summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (P.Count < 3) return false;
            if (tolerance > 0 && P[0].DistanceTo(P[P.Count - 1]) > tolerance) return false;
            if (P[P.Count - 2].DistanceTo(P[0]) <= 1e-9) { P.RemoveAt(P.Count - 1); Brk.RemoveAt(Brk.Count - 1); Brk[Brk.Count - 1] = true; }
            P[P.Count - 1] = P[0];
            return IsClosed;
        }

        public static Curve? ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null || !plane.IsValid) return null;
            var c = curve.DuplicateCurve();
            for (int i = 0; i < c.P.Count; i++) c.P[i] = plane.ClosestPoint(c.P[i]);
            return c;
        }

        public static Curve[]? JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        /// <summary>Chains curves end to start within the tolerance (reversing pieces unless the direction is kept);
        /// a chain whose ends meet within the tolerance is closed.</summary>
        public static Curve[]? JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            if (inputCurves == null) return null;
            double tol = Math.Max(joinTolerance, 1e-9);
            var left = inputCurves.Where(c => c != null && c.P.Count >= 2).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = left[0];
                left.RemoveAt(0);
                for (bool grew = !chain.IsClosed; grew;)
                {
                    grew = false;
                    for (int k = 0; k < left.Count && !grew; k++)
                    {
                        var c = left[k];
                        if (c.IsClosed) continue;
                        if (c.PointAtStart.DistanceTo(chain.PointAtEnd) <= tol) Append(chain, c);
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(chain.PointAtEnd) <= tol) { c.Reverse(); Append(chain, c); }
                        else if (c.PointAtEnd.DistanceTo(chain.PointAtStart) <= tol) { Append(c, chain); chain = c; }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(chain.PointAtStart) <= tol) { c.Reverse(); Append(c, chain); chain = c; }
                        else continue;
                        left.RemoveAt(k);
                        grew = true;
                    }
                    if (chain.P.Count > 2 && chain.PointAtStart.DistanceTo(chain.PointAtEnd) <= tol) { chain.P[chain.P.Count - 1] = chain.P[0]; grew = false; }
                }
                result.Add(Make(chain.P, chain.Brk));
            }
            return result.ToArray();
        }

        /// <summary>Appends b's chain to a's end, dropping b's first point and keeping a break at the joint.</summary>
        internal static void Append(Curve a, Curve b)
        {
            if (a.P.Count == 0) { a.P.AddRange(b.P); a.Brk.AddRange(b.Brk); return; }
            a.Brk[a.Brk.Count - 1] = true;
            a.P.AddRange(b.P.Skip(1));
            a.Brk.AddRange(b.Brk.Skip(1));
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }, false) { }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points, false) { }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points, bool smooth) : base(points, smooth) { }
    }

    public class PolyCurve : Curve
    {
        public PolyCurve() { }

        /// <summary>Adds a curve at the end; a gap to its start is bridged by a straight segment.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null || curve.P.Count < 2) return false;
            if (P.Count > 0 && P[P.Count - 1].DistanceTo(curve.PointAtStart) > 1e-9) { P.Add(curve.PointAtStart); Brk.Add(true); }
            Curve.Append(this, curve);
            return true;
        }
    }
}
