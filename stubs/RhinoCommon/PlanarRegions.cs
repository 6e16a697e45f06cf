// Stand-in for RhinoCommon (McNeel): the bridge from planar closed curves to NetTopologySuite regions and back. Own code, not the real SDK. See README.
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.OverlayNG;

namespace Rhino.Geometry
{
    /// <summary>Closed curves in a plane as NetTopologySuite polygons in the plane's (x, y) coordinates, and back.</summary>
    internal static class PlanarRegions
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();

        /// <summary>A vertex turning by more than this many degrees is a segment break.</summary>
        internal const double BreakAngle = 2.0;

        /// <summary>Closed curves mapped into the plane's (x, y) coordinates; loops nested inside others become holes (even-odd),
        /// the result is a valid NTS (Multi)Polygon.</summary>
        internal static NetTopologySuite.Geometries.Geometry ToGeometry(IEnumerable<Curve> closedCurves, Plane plane)
        {
            NetTopologySuite.Geometries.Geometry result = Factory.CreatePolygon();
            foreach (var curve in closedCurves)
            {
                if (curve == null) continue;
                if (!curve.IsClosed) throw new ArgumentException("A planar region needs closed curves.");
                var ring = Ring(curve.P, plane);
                if (ring.Length < 4) continue;
                NetTopologySuite.Geometries.Geometry polygon = Factory.CreatePolygon(ring);
                if (!polygon.IsValid) polygon = GeometryFixer.Fix(polygon);
                if (polygon.IsEmpty || polygon.Area <= 0) continue;
                result = OverlayNGRobust.Overlay(result, polygon, SpatialFunction.SymDifference);
            }
            return Polygonal(result);
        }

        /// <summary>Each polygon of g as [outer, hole, hole...] closed curves back in 3-D on the plane; outer rings run counter-clockwise
        /// about plane.ZAxis, holes clockwise; a vertex is a segment break only where the chain turns by more than 2 degrees.</summary>
        internal static List<List<Curve>> ToLoops(NetTopologySuite.Geometries.Geometry g, Plane plane)
        {
            var result = new List<List<Curve>>();
            foreach (var polygon in Polygons(g))
            {
                if (polygon.IsEmpty) continue;
                var loops = new List<Curve>();
                var outer = RingToCurve(polygon.Shell.Coordinates, plane, 0, true);
                if (outer == null) continue;
                loops.Add(outer);
                foreach (var hole in polygon.Holes)
                {
                    var c = RingToCurve(hole.Coordinates, plane, 0, false);
                    if (c != null) loops.Add(c);
                }
                result.Add(loops);
            }
            return result;
        }

        /// <summary>The polygons of a geometry (collections are walked, lines and points dropped).</summary>
        internal static IEnumerable<Polygon> Polygons(NetTopologySuite.Geometries.Geometry g)
        {
            if (g is Polygon p) { yield return p; yield break; }
            if (g is GeometryCollection gc)
                for (int i = 0; i < gc.NumGeometries; i++)
                    foreach (var q in Polygons(gc.GetGeometryN(i))) yield return q;
        }

        /// <summary>Only the polygonal part of g, as a Polygon or MultiPolygon.</summary>
        internal static NetTopologySuite.Geometries.Geometry Polygonal(NetTopologySuite.Geometries.Geometry g)
        {
            var parts = Polygons(g).Where(p => !p.IsEmpty).ToArray();
            if (parts.Length == 1) return parts[0];
            if (parts.Length == 0) return Factory.CreatePolygon();
            return Factory.CreateMultiPolygon(parts);
        }

        /// <summary>Points in plane coordinates as a closed ring without repeated points.</summary>
        internal static Coordinate[] Ring(IEnumerable<Point3d> points, Plane plane)
        {
            var ring = new List<Coordinate>();
            foreach (var p in points)
            {
                var d = p - plane.Origin;
                var c = new Coordinate(d * plane.XAxis, d * plane.YAxis);
                if (ring.Count == 0 || ring[ring.Count - 1].Distance(c) > 1e-12) ring.Add(c);
            }
            if (ring.Count > 1 && ring[0].Distance(ring[ring.Count - 1]) <= 1e-9) ring.RemoveAt(ring.Count - 1);
            if (ring.Count < 3) return new Coordinate[0];
            ring.Add(ring[0].Copy());
            return ring.ToArray();
        }

        /// <summary>The signed area of a ring (positive when counter-clockwise).</summary>
        internal static double SignedArea(IList<Coordinate> ring)
        {
            double a = 0;
            for (int i = 0; i + 1 < ring.Count; i++) a += ring[i].X * ring[i + 1].Y - ring[i + 1].X * ring[i].Y;
            return a / 2;
        }

        /// <summary>A closed ring in plane coordinates as a closed curve at height z over the plane, turned to the wanted orientation.
        /// It starts at the vertex nearest <paramref name="nearStart"/> if given, else at its sharpest corner.</summary>
        internal static Curve? RingToCurve(IList<Coordinate> ring, Plane plane, double z, bool counterClockwise, Point3d? nearStart = null)
        {
            var pts = new List<Coordinate>();
            foreach (var c in ring)
                if (pts.Count == 0 || pts[pts.Count - 1].Distance(c) > 1e-12) pts.Add(c);
            if (pts.Count > 1 && pts[0].Distance(pts[pts.Count - 1]) <= 1e-12) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return null;
            var closedRing = pts.Concat(new[] { pts[0] }).ToList();
            if ((SignedArea(closedRing) > 0) != counterClockwise) pts.Reverse();
            int n = pts.Count;
            var turn = new double[n];
            for (int i = 0; i < n; i++)
            {
                Coordinate a = pts[(i + n - 1) % n], b = pts[i], c = pts[(i + 1) % n];
                double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
                turn[i] = Math.Abs(Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy)) * 180 / Math.PI;
            }
            int start = 0;
            if (nearStart is Point3d target)
            {
                var d = target - plane.Origin;
                var t = new Coordinate(d * plane.XAxis, d * plane.YAxis);
                for (int i = 1; i < n; i++) if (pts[i].Distance(t) < pts[start].Distance(t)) start = i;
            }
            else
                for (int i = 1; i < n; i++) if (turn[i] > turn[start] + 1e-9) start = i;
            var points = new List<Point3d>();
            var breaks = new List<bool>();
            for (int k = 0; k <= n; k++)
            {
                int i = (start + k) % n;
                points.Add(plane.PointAt(pts[i].X, pts[i].Y, z));
                breaks.Add(turn[i] > BreakAngle);
            }
            return Curve.Make(points, breaks);
        }
    }
}
