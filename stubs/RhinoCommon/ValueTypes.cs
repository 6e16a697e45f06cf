// Stand-in for RhinoCommon (McNeel): value types (points, vectors, planes, transforms, intervals, boxes). Own code written from the callers, not the real SDK. See README.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public Point3d(Point3f p) { X = p.X; Y = p.Y; Z = p.Z; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double this[int index]
        {
            get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException() };
            set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new IndexOutOfRangeException(); } }
        }

        public double DistanceToSquared(Point3d other)
        {
            double dx = other.X - X, dy = other.Y - Y, dz = other.Z - Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public double DistanceTo(Point3d other) => Vector3d.Len(other.X - X, other.Y - Y, other.Z - Z);

        /// <summary>Applies the full 4x4 transformation in place (homogeneous divide by w).</summary>
        public void Transform(Transform xform)
        {
            double w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
            if (w != 0.0) w = 1.0 / w;
            double x = w * (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03);
            double y = w * (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13);
            double z = w * (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23);
            X = x; Y = y; Z = z;
        }

        public bool EpsilonEquals(Point3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
        public static Point3d operator *(double t, Point3d p) => new Point3d(t * p.X, t * p.Y, t * p.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(t * p.X, t * p.Y, t * p.Z);
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object? obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 1031);
        public override string ToString() => ValueFormat.Join(X, Y, Z);
    }

    public struct Point3f : IEquatable<Point3f>
    {
        public float X, Y, Z;

        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Point3f Origin => new Point3f(0, 0, 0);
        public static Point3f Unset => new Point3f(RhinoMath.UnsetSingle, RhinoMath.UnsetSingle, RhinoMath.UnsetSingle);
        public bool IsValid => RhinoMath.IsValidSingle(X) && RhinoMath.IsValidSingle(Y) && RhinoMath.IsValidSingle(Z);

        public double DistanceToSquared(Point3f other)
        {
            double dx = (double)other.X - X, dy = (double)other.Y - Y, dz = (double)other.Z - Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public double DistanceTo(Point3f other) => Math.Sqrt(DistanceToSquared(other));

        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);
        public bool Equals(Point3f other) => this == other;
        public override bool Equals(object? obj) => obj is Point3f p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 1031);
        public override string ToString() => string.Join(",", new[] { X, Y, Z }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double Length => Len(X, Y, Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsUnitVector => IsValid && Math.Abs(Length - 1.0) <= RhinoMath.SqrtEpsilon;

        public double this[int index]
        {
            get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException() };
            set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new IndexOutOfRangeException(); } }
        }

        /// <summary>Length without needless overflow or underflow.</summary>
        internal static double Len(double x, double y, double z)
        {
            x = Math.Abs(x); y = Math.Abs(y); z = Math.Abs(z);
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z)) return double.NaN;
            double m = Math.Max(x, Math.Max(y, z));
            if (m == 0 || double.IsInfinity(m)) return m;
            x /= m; y /= m; z /= m;
            return m * Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>Scales to unit length; false (vector left as it is) for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            if (!IsValid) return false;
            double d = Length;
            if (!(d > 0) || double.IsInfinity(d)) return false;
            X /= d; Y /= d; Z /= d;
            return true;
        }

        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);
        public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

        public bool Reverse()
        {
            if (!IsValid) return false;
            X = -X; Y = -Y; Z = -Z;
            return true;
        }

        /// <summary>Sets this vector to one perpendicular to <paramref name="other"/> (same choice as Rhino: the two largest components swapped, one negated).</summary>
        public bool PerpendicularTo(Vector3d other)
        {
            double ax = Math.Abs(other.X), ay = Math.Abs(other.Y), az = Math.Abs(other.Z);
            int i, j, k; double a, b;
            if (ay > ax)
            {
                if (az > ay) { i = 2; j = 1; k = 0; a = other.Z; b = -other.Y; }
                else if (az >= ax) { i = 1; j = 2; k = 0; a = other.Y; b = -other.Z; }
                else { i = 1; j = 0; k = 2; a = other.Y; b = -other.X; }
            }
            else if (az > ax) { i = 2; j = 0; k = 1; a = other.Z; b = -other.X; }
            else if (az > ay) { i = 0; j = 2; k = 1; a = other.X; b = -other.Z; }
            else { i = 0; j = 1; k = 2; a = other.X; b = -other.Y; }
            var r = new Vector3d();
            r[i] = b; r[j] = a; r[k] = 0.0;
            this = r;
            return a != 0.0;
        }

        /// <summary>1 parallel, -1 anti-parallel, 0 neither (or a zero vector).</summary>
        public int IsParallelTo(Vector3d other) => IsParallelTo(other, RhinoMath.DefaultAngleTolerance);
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double ll = Length * other.Length;
            if (!(ll > 0)) return 0;
            double cos = (this * other) / ll, c = Math.Cos(angleTolerance);
            return cos >= c ? 1 : cos <= -c ? -1 : 0;
        }

        public bool IsPerpendicularTo(Vector3d other) => IsPerpendicularTo(other, RhinoMath.DefaultAngleTolerance);
        public bool IsPerpendicularTo(Vector3d other, double angleTolerance)
        {
            double ll = Length * other.Length;
            if (!(ll > 0)) return false;
            return Math.Abs((this * other) / ll) <= Math.Sin(angleTolerance);
        }

        /// <summary>Applies the linear part of the transformation in place.</summary>
        public void Transform(Transform xform)
        {
            double x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z;
            double y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z;
            double z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z;
            X = x; Y = y; Z = z;
        }

        public bool EpsilonEquals(Vector3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>Angle in radians between two vectors, in [0, pi]; UnsetValue if either is zero.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            double dot = Math.Max(-1.0, Math.Min(1.0, a * b));
            return Math.Acos(dot);
        }

        /// <summary>Signed angle from a to b, seen from the normal of <paramref name="plane"/>, in [0, 2pi).</summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            double ax = a * plane.XAxis, ay = a * plane.YAxis, bx = b * plane.XAxis, by = b * plane.YAxis;
            if ((ax == 0 && ay == 0) || (bx == 0 && by == 0)) return RhinoMath.UnsetValue;
            double angle = Math.Atan2(by, bx) - Math.Atan2(ay, ax);
            if (angle < 0) angle += 2 * Math.PI;
            return angle >= 2 * Math.PI ? 0 : angle;
        }

        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Vector3d v, Point3d p) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object? obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 1031);
        public override string ToString() => ValueFormat.Join(X, Y, Z);
    }

    public struct Vector2d : IEquatable<Vector2d>
    {
        public double X, Y;

        public Vector2d(double x, double y) { X = x; Y = y; }

        public static Vector2d Zero => new Vector2d(0, 0);
        public double Length => Vector3d.Len(X, Y, 0);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);

        public bool Unitize()
        {
            double d = Length;
            if (!IsValid || !(d > 0) || double.IsInfinity(d)) return false;
            X /= d; Y /= d;
            return true;
        }

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d v) => new Vector2d(-v.X, -v.Y);
        public static Vector2d operator *(Vector2d v, double t) => new Vector2d(v.X * t, v.Y * t);
        public static Vector2d operator *(double t, Vector2d v) => new Vector2d(v.X * t, v.Y * t);
        public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);

        public bool Equals(Vector2d other) => this == other;
        public override bool Equals(object? obj) => obj is Vector2d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => ValueFormat.Join(X, Y);
    }

    public struct Plane : IEquatable<Plane>
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        /// <summary>Plane through <paramref name="origin"/> with the given normal; XAxis is Rhino's choice of perpendicular.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            var z = normal; z.Unitize();
            var x = new Vector3d(); x.PerpendicularTo(z); x.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }

        /// <summary>Plane from an X direction and a Y direction; yDirection is made orthogonal to xDirection.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection; x.Unitize();
            var y = yDirection - (yDirection * x) * x; y.Unitize();
            var z = Vector3d.CrossProduct(x, y); z.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }

        /// <summary>Plane through three points: origin, a point on the X axis, a point in the XY half-plane.</summary>
        public Plane(Point3d origin, Point3d xPoint, Point3d planePoint) : this(origin, xPoint - origin, planePoint - origin) { }

        public Plane(Plane other) { Origin = other.Origin; XAxis = other.XAxis; YAxis = other.YAxis; ZAxis = other.ZAxis; }

        public static Plane WorldXY => Make(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldYZ => Make(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane WorldZX => Make(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => Make(Point3d.Unset, Vector3d.Unset, Vector3d.Unset, Vector3d.Unset);

        private static Plane Make(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new Plane { Origin = o, XAxis = x, YAxis = y, ZAxis = z };

        public Vector3d Normal => ZAxis;

        /// <summary>Origin valid; axes unit length, mutually perpendicular and right-handed.</summary>
        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
                const double tol = 1e-8;
                if (Math.Abs(XAxis.Length - 1) > tol || Math.Abs(YAxis.Length - 1) > tol || Math.Abs(ZAxis.Length - 1) > tol) return false;
                if (Math.Abs(XAxis * YAxis) > tol || Math.Abs(YAxis * ZAxis) > tol || Math.Abs(ZAxis * XAxis) > tol) return false;
                return Vector3d.CrossProduct(XAxis, YAxis) * ZAxis > 0;
            }
        }

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;

        public Point3d ClosestPoint(Point3d point)
        {
            ClosestParameter(point, out double s, out double t);
            return PointAt(s, t);
        }

        public bool ClosestParameter(Point3d point, out double s, out double t)
        {
            var d = point - Origin;
            s = d * XAxis; t = d * YAxis;
            return Origin.IsValid && XAxis.IsValid && YAxis.IsValid;
        }

        /// <summary>Coordinates of a world point in this plane's frame: (x, y, height above the plane).</summary>
        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            var d = ptSample - Origin;
            ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid;
        }

        /// <summary>Swaps X and Y and reverses Z, as Rhino does.</summary>
        public void Flip()
        {
            var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis;
        }

        public bool Transform(Transform xform)
        {
            if (!xform.IsValid) return false;
            var o = Origin; o.Transform(xform);
            var px = Origin + XAxis; px.Transform(xform);
            var py = Origin + YAxis; py.Transform(xform);
            var p = new Plane(o, px - o, py - o);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }

        public bool EpsilonEquals(Plane other, double epsilon) => Origin.EpsilonEquals(other.Origin, epsilon) &&
            XAxis.EpsilonEquals(other.XAxis, epsilon) && YAxis.EpsilonEquals(other.YAxis, epsilon) && ZAxis.EpsilonEquals(other.ZAxis, epsilon);

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object? obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ (XAxis.GetHashCode() * 7) ^ (YAxis.GetHashCode() * 13) ^ (ZAxis.GetHashCode() * 31);
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }

    /// <summary>4x4 matrix acting on column vectors: p' = M p. a*b applies b first, then a.</summary>
    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        /// <summary>Diagonal matrix with <paramref name="diagonalValue"/> (1 gives the identity).</summary>
        public Transform(double diagonalValue) : this() { M00 = M11 = M22 = diagonalValue; M33 = 1.0; }

        public double this[int row, int column]
        {
            get
            {
                Check(row, column);
                return (row * 4 + column) switch
                {
                    0 => M00, 1 => M01, 2 => M02, 3 => M03, 4 => M10, 5 => M11, 6 => M12, 7 => M13,
                    8 => M20, 9 => M21, 10 => M22, 11 => M23, 12 => M30, 13 => M31, 14 => M32, _ => M33,
                };
            }
            set
            {
                Check(row, column);
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }

        private static void Check(int row, int column)
        {
            if (row < 0 || row > 3) throw new IndexOutOfRangeException("row must be 0..3");
            if (column < 0 || column > 3) throw new IndexOutOfRangeException("column must be 0..3");
        }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform();
        public static Transform Unset
        {
            get
            {
                var t = new Transform();
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = RhinoMath.UnsetValue;
                return t;
            }
        }

        /// <summary>All entries finite and set, and a usable bottom row.</summary>
        public bool IsValid
        {
            get
            {
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (!RhinoMath.IsValidDouble(this[r, c])) return false;
                return M30 != 0 || M31 != 0 || M32 != 0 || M33 != 0;
            }
        }

        public bool IsIdentity => this == Identity;

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        /// <summary>Uniform scale about <paramref name="anchor"/>.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor); t.M13 = anchor.Y * (1 - scaleFactor); t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        /// <summary>Counter-clockwise rotation (right-hand rule about <paramref name="rotationAxis"/>) about an axis through <paramref name="rotationCenter"/>.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
            Rotation(Math.Sin(angleRadians), Math.Cos(angleRadians), rotationAxis, rotationCenter);

        public static Transform Rotation(double sinAngle, double cosAngle, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize()) return Unset;
            // Snap the values of the right angles so quarter turns stay exact.
            if (Math.Abs(sinAngle) >= 1 - RhinoMath.SqrtEpsilon && Math.Abs(cosAngle) <= RhinoMath.SqrtEpsilon) { cosAngle = 0; sinAngle = Math.Sign(sinAngle); }
            if (Math.Abs(cosAngle) >= 1 - RhinoMath.SqrtEpsilon && Math.Abs(sinAngle) <= RhinoMath.SqrtEpsilon) { sinAngle = 0; cosAngle = Math.Sign(cosAngle); }
            double s = sinAngle, c = cosAngle, k = 1 - c;
            var t = Identity;
            t.M00 = c + k * a.X * a.X; t.M01 = k * a.X * a.Y - s * a.Z; t.M02 = k * a.X * a.Z + s * a.Y;
            t.M10 = k * a.Y * a.X + s * a.Z; t.M11 = c + k * a.Y * a.Y; t.M12 = k * a.Y * a.Z - s * a.X;
            t.M20 = k * a.Z * a.X - s * a.Y; t.M21 = k * a.Z * a.Y + s * a.X; t.M22 = c + k * a.Z * a.Z;
            var o = rotationCenter;
            t.M03 = o.X - (t.M00 * o.X + t.M01 * o.Y + t.M02 * o.Z);
            t.M13 = o.Y - (t.M10 * o.X + t.M11 * o.Y + t.M12 * o.Z);
            t.M23 = o.Z - (t.M20 * o.X + t.M21 * o.Y + t.M22 * o.Z);
            return t;
        }

        /// <summary>Rotation about an axis through <paramref name="rotationCenter"/> taking direction <paramref name="startDirection"/> to <paramref name="endDirection"/>.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            var a = startDirection; var b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Unset;
            var axis = Vector3d.CrossProduct(a, b);
            double s = axis.Length, c = a * b;
            if (s <= RhinoMath.ZeroTolerance)
            {
                if (c > 0) return Identity;
                axis.PerpendicularTo(a);
                return Rotation(0.0, -1.0, axis, rotationCenter);
            }
            return Rotation(s, c, axis, rotationCenter);
        }

        /// <summary>Maps <paramref name="plane0"/> onto <paramref name="plane1"/>: a point with coordinates (u,v,w) in plane0 goes to the point (u,v,w) of plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Vector3d x0 = plane0.XAxis, y0 = plane0.YAxis, z0 = plane0.ZAxis, x1 = plane1.XAxis, y1 = plane1.YAxis, z1 = plane1.ZAxis;
            var t = Identity;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    t[r, c] = x1[r] * x0[c] + y1[r] * y0[c] + z1[r] * z0[c];
            Point3d o0 = plane0.Origin, o1 = plane1.Origin;
            t.M03 = o1.X - (t.M00 * o0.X + t.M01 * o0.Y + t.M02 * o0.Z);
            t.M13 = o1.Y - (t.M10 * o0.X + t.M11 * o0.Y + t.M12 * o0.Z);
            t.M23 = o1.Z - (t.M20 * o0.X + t.M21 * o0.Y + t.M22 * o0.Z);
            return t;
        }

        /// <summary>Change of basis: takes the coordinates (a,b,c) of a point in <paramref name="plane0"/> to its coordinates in <paramref name="plane1"/>.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1) => PlaneToPlane(plane1, Plane.WorldXY) * PlaneToPlane(Plane.WorldXY, plane0);

        public static Transform Multiply(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public static Transform operator *(Transform a, Transform b) => Multiply(a, b);
        public static Point3d operator *(Transform m, Point3d p) { p.Transform(m); return p; }
        public static Vector3d operator *(Transform m, Vector3d v) { v.Transform(m); return v; }

        public double Determinant
        {
            get
            {
                if (!TryLu(out _, out double det)) return 0.0;
                return det;
            }
        }

        public bool TryGetInverse(out Transform inverseTransform)
        {
            if (TryLu(out inverseTransform, out _)) return true;
            inverseTransform = ZeroTransformation;
            return false;
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting; false for a (numerically) singular matrix.</summary>
        private bool TryLu(out Transform inverse, out double det)
        {
            var a = new double[4, 8];
            double scale = 0;
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) { a[r, c] = this[r, c]; a[r, c + 4] = r == c ? 1 : 0; scale = Math.Max(scale, Math.Abs(a[r, c])); }
            inverse = ZeroTransformation; det = 0;
            if (!IsValid || scale == 0) return false;
            det = 1;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) <= RhinoMath.ZeroTolerance * scale) { det = 0; return false; }
                if (pivot != col) { det = -det; for (int c = 0; c < 8; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]); }
                double p = a[col, col]; det *= p;
                for (int c = 0; c < 8; c++) a[col, c] /= p;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inverse[r, c] = a[r, c + 4];
            return true;
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (a[r, c] != b[r, c]) return false;
            return true;
        }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform other) => this == other;
        public override bool Equals(object? obj) => obj is Transform t && this == t;
        public override int GetHashCode()
        {
            int h = 17;
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) h = h * 31 + this[r, c].GetHashCode();
            return h;
        }
        public override string ToString()
        {
            var m = this;
            return string.Join(" ", Enumerable.Range(0, 4).Select(r => "R" + r + "=(" + ValueFormat.Join(m[r, 0], m[r, 1], m[r, 2], m[r, 3]) + ")"));
        }
    }

    public struct Interval : IEquatable<Interval>
    {
        public double T0 { get; set; }
        public double T1 { get; set; }

        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double this[int index]
        {
            get => index switch { 0 => T0, 1 => T1, _ => throw new IndexOutOfRangeException() };
            set { if (index == 0) T0 = value; else if (index == 1) T1 = value; else throw new IndexOutOfRangeException(); }
        }

        public double Length => T1 - T0;
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => T0 == T1 ? T0 : 0.5 * (T0 + T1);
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => IsValid && T0 < T1;
        public bool IsDecreasing => IsValid && T0 > T1;
        public bool IsSingleton => IsValid && T0 == T1;

        /// <summary>Parameter at a normalized position: 0 gives T0, 1 gives T1.</summary>
        public double ParameterAt(double normalizedParameter) =>
            RhinoMath.IsValidDouble(normalizedParameter) ? (1.0 - normalizedParameter) * T0 + normalizedParameter * T1 : RhinoMath.UnsetValue;

        /// <summary>Normalized position of <paramref name="intervalParameter"/>: T0 gives 0, T1 gives 1.</summary>
        public double NormalizedParameterAt(double intervalParameter)
        {
            if (!RhinoMath.IsValidDouble(intervalParameter)) return RhinoMath.UnsetValue;
            if (T0 == T1) return intervalParameter == T0 ? 0.0 : RhinoMath.UnsetValue;
            return (intervalParameter - T0) / (T1 - T0);
        }

        public bool IncludesParameter(double t) => IncludesParameter(t, false);
        public bool IncludesParameter(double t, bool strict) =>
            RhinoMath.IsValidDouble(t) && IsValid && (strict ? Min < t && t < Max : Min <= t && t <= Max);

        public bool IncludesInterval(Interval interval) => IncludesParameter(interval.T0) && IncludesParameter(interval.T1);

        public void Swap() { double t = T0; T0 = T1; T1 = t; }
        public void Reverse() { double t = T0; T0 = -T1; T1 = -t; }
        public bool MakeIncreasing()
        {
            if (!IsValid) return false;
            if (T0 > T1) Swap();
            return T0 < T1;
        }

        public static Interval FromUnion(Interval a, Interval b) => !a.IsValid ? b : !b.IsValid ? a : new Interval(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
        public static Interval FromIntersection(Interval a, Interval b)
        {
            if (!a.IsValid || !b.IsValid) return Unset;
            double lo = Math.Max(a.Min, b.Min), hi = Math.Min(a.Max, b.Max);
            return lo <= hi ? new Interval(lo, hi) : Unset;
        }

        public bool EpsilonEquals(Interval other, double epsilon) => Math.Abs(T0 - other.T0) <= epsilon && Math.Abs(T1 - other.T1) <= epsilon;

        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval other) => this == other;
        public override bool Equals(object? obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => ValueFormat.Join(T0, T1);
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            var box = Empty;
            if (points != null) foreach (var p in points) box.Union(p);
            Min = box.Min; Max = box.Max;
        }

        /// <summary>The invalid box: Min (1,1,1) above Max (-1,-1,-1).</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;
        public double Area
        {
            get
            {
                if (!IsValid) return 0;
                var d = Diagonal;
                return 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X);
            }
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            Union(new BoundingBox(point, point));
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public static BoundingBox Union(BoundingBox box, Point3d point) { box.Union(point); return box; }

        /// <summary>The common part of two boxes; Empty (invalid) when either is invalid or they do not overlap. Touching boxes give a flat box.</summary>
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(
                new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }

        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - xAmount, Min.Y - yAmount, Min.Z - zAmount);
            Max = new Point3d(Max.X + xAmount, Max.Y + yAmount, Max.Z + zAmount);
        }

        public bool Contains(Point3d point) => Contains(point, false);
        public bool Contains(Point3d point, bool strict)
        {
            if (!IsValid || !point.IsValid) return false;
            return strict
                ? Min.X < point.X && point.X < Max.X && Min.Y < point.Y && point.Y < Max.Y && Min.Z < point.Z && point.Z < Max.Z
                : Min.X <= point.X && point.X <= Max.X && Min.Y <= point.Y && point.Y <= Max.Y && Min.Z <= point.Z && point.Z <= Max.Z;
        }

        public bool Contains(BoundingBox box) => box.IsValid && Contains(box.Min) && Contains(box.Max);

        public Point3d ClosestPoint(Point3d point) => new Point3d(
            Math.Max(Min.X, Math.Min(Max.X, point.X)), Math.Max(Min.Y, Math.Min(Max.Y, point.Y)), Math.Max(Min.Z, Math.Min(Max.Z, point.Z)));

        /// <summary>The 8 corners: bottom (Min.Z) counter-clockwise from Min, then the top in the same order.</summary>
        public Point3d[] GetCorners()
        {
            Point3d a = Min, b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
            };
        }

        /// <summary>Replaces the box by the bounding box of its transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid || !xform.IsValid) return false;
            var corners = GetCorners();
            for (int i = 0; i < corners.Length; i++) corners[i].Transform(xform);
            this = new BoundingBox(corners);
            return IsValid;
        }

        public override string ToString() => Min + " - " + Max;
    }

    /// <summary>Invariant "a,b,c" formatting, as Rhino prints its value types.</summary>
    internal static class ValueFormat
    {
        internal static string Join(params double[] values) =>
            string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }
}
