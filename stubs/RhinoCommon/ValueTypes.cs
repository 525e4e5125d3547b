// Stand-in for Rhino's RhinoCommon (the CAD host is not served by any registry here):
// the value types the plug-in uses, with their real arithmetic.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public static class RhinoMath
    {
        public const int UnsetIntIndex = int.MinValue + 1;
        public const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static bool EpsilonEquals(double a, double b, double epsilon) => Math.Abs(a - b) <= epsilon;
    }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        public double DistanceToSquared(Point3d o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z);
        public void Transform(Transform xf) { this = xf * this; }
        public bool EpsilonEquals(Point3d o, double e) => Math.Abs(X - o.X) <= e && Math.Abs(Y - o.Y) <= e && Math.Abs(Z - o.Z) <= e;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new Point3d(p.X + q.X, p.Y + q.Y, p.Z + q.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => p * t;
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point2d p) => new Point3d(p.X, p.Y, 0);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public int CompareTo(Point3d o) => X != o.X ? X.CompareTo(o.X) : Y != o.Y ? Y.CompareTo(o.Y) : Z.CompareTo(o.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public double DistanceTo(Point2d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        public override string ToString() => $"{X},{Y}";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool Unitize()
        {
            double l = Length;
            if (l <= 0 || !IsValid) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xf) { this = xf * this; }
        public bool PerpendicularTo(Vector3d v)
        {
            var a = Math.Abs(v.X) < 0.9 ? XAxis : YAxis;
            this = CrossProduct(v, a);
            return Unitize();
        }
        public int IsParallelTo(Vector3d other, double angleTolerance = Math.PI / 180)
        {
            double l = Length * other.Length;
            if (l <= 0) return 0;
            double c = (this * other) / l;
            if (c >= Math.Cos(angleTolerance)) return 1;
            if (c <= -Math.Cos(angleTolerance)) return -1;
            return 0;
        }
        public bool EpsilonEquals(Vector3d o, double e) => Math.Abs(X - o.X) <= e && Math.Abs(Y - o.Y) <= e && Math.Abs(Z - o.Z) <= e;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d Multiply(Vector3d a, double t) => a * t;
        public static Vector3d Multiply(double t, Vector3d a) => a * t;
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double l = a.Length * b.Length;
            if (l <= 0) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Max(-1, Math.Min(1, (a * b) / l)));
        }
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            var pa = new Vector3d(a * plane.XAxis, a * plane.YAxis, 0);
            var pb = new Vector3d(b * plane.XAxis, b * plane.YAxis, 0);
            double angle = Math.Atan2(pb.Y, pb.X) - Math.Atan2(pa.Y, pa.X);
            while (angle < 0) angle += 2 * Math.PI;
            while (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
            return angle;
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double Mid => (T0 + T1) / 2;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public override string ToString() => $"{T0} To {T1}";
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal; ZAxis.Unitize();
            XAxis = Vector3d.Zero; XAxis.PerpendicularTo(ZAxis);
            if (Math.Abs(ZAxis.Z) > 1 - 1e-12) XAxis = ZAxis.Z > 0 ? Vector3d.XAxis : -Vector3d.XAxis;
            else if (Math.Abs(ZAxis.Z) < 1e-12) { XAxis = Vector3d.CrossProduct(Vector3d.ZAxis, ZAxis); XAxis.Unitize(); }
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis); YAxis.Unitize();
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection; XAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection); ZAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis); YAxis.Unitize();
        }

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        public Vector3d Normal => ZAxis;
        /// <summary>
        /// Only the origin and a valid ZAxis longer than 0.5 are checked here; Rhino's
        /// Plane.IsValid also requires unit-length, mutually perpendicular axes.
        /// </summary>
        public bool IsValid => Origin.IsValid && ZAxis.IsValid && ZAxis.Length > 0.5;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - Origin;
            s = d * XAxis; t = d * YAxis;
            return true;
        }

        public Point3d ClosestPoint(Point3d p)
        {
            ClosestParameter(p, out double s, out double t);
            return PointAt(s, t);
        }

        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;

        /// <summary>
        /// Returns true here for any transform, even one that collapses the axes, where Rhino's
        /// Plane.Transform can report failure with false.
        /// </summary>
        public bool Transform(Transform xf)
        {
            var o = xf * Origin;
            var x = xf * (Origin + XAxis) - o;
            var y = xf * (Origin + YAxis) - o;
            this = new Plane(o, x, y);
            return true;
        }

    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = To - From;
            double l = d * d;
            return l <= 0 ? 0 : ((p - From) * d) / l;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public bool Transform(Transform xf) { From = xf * From; To = xf * To; return true; }
        /// <summary>
        /// Gives a LineCurve here, where Rhino's Line.ToNurbsCurve returns a NurbsCurve.
        /// </summary>
        public LineCurve ToNurbsCurve() => new LineCurve(this);
        public override string ToString() => $"{From} -> {To}";
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsValid => Count >= 2;
        /// <summary>
        /// Three points whose ends meet count as closed here, but Rhino treats any polyline with
        /// fewer than four points as open.
        /// </summary>
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public Line[] GetSegments() => Enumerable.Range(0, SegmentCount).Select(SegmentAt).ToArray();
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            int i = (int)Math.Floor(t);
            if (i < 0) i = 0;
            if (i >= SegmentCount) i = SegmentCount - 1;
            if (i < 0) return this[0];
            return SegmentAt(i).PointAt(t - i);
        }
        public double ClosestParameter(Point3d p)
        {
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = SegmentAt(i);
                double t = Math.Max(0, Math.Min(1, s.ClosestParameter(p)));
                double d = s.PointAt(t).DistanceTo(p);
                if (d < bestD) { bestD = d; best = i + t; }
            }
            return best;
        }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public void Transform(Transform xf) { for (int i = 0; i < Count; i++) this[i] = xf * this[i]; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
        public void Union(Point3d p)
        {
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            Union(other.Min); Union(other.Max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(
                new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z);
        public bool Contains(BoundingBox b) => Contains(b.Min) && Contains(b.Max);
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double x, double y, double z)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - x, Min.Y - y, Min.Z - z);
            Max = new Point3d(Max.X + x, Max.Y + y, Max.Z + z);
        }
        public Point3d[] GetCorners() => new[]
        {
            new Point3d(Min.X, Min.Y, Min.Z), new Point3d(Max.X, Min.Y, Min.Z), new Point3d(Max.X, Max.Y, Min.Z), new Point3d(Min.X, Max.Y, Min.Z),
            new Point3d(Min.X, Min.Y, Max.Z), new Point3d(Max.X, Min.Y, Max.Z), new Point3d(Max.X, Max.Y, Max.Z), new Point3d(Min.X, Max.Y, Max.Z),
        };
        public bool Transform(Transform xf)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners().Select(c => xf * c));
            return true;
        }
        public override string ToString() => $"{Min} - {Max}";
    }

    public struct Rectangle3d
    {
        public Plane Plane;
        public Interval X, Y;
        public Rectangle3d(Plane plane, double width, double height) { Plane = plane; X = new Interval(0, width); Y = new Interval(0, height); }
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        public Point3d Corner(int index) => index == 0 ? Plane.PointAt(X.T0, Y.T0) : index == 1 ? Plane.PointAt(X.T1, Y.T0) : index == 2 ? Plane.PointAt(X.T1, Y.T1) : Plane.PointAt(X.T0, Y.T1);
        public Polyline ToPolyline() => new Polyline { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) };
        /// <summary>
        /// Gives a PolylineCurve here, where Rhino's Rectangle3d.ToNurbsCurve returns a NurbsCurve.
        /// </summary>
        public PolylineCurve ToNurbsCurve() => new PolylineCurve(ToPolyline());
    }

    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };
        public static Transform Unset => new Transform { M00 = RhinoMath.UnsetValue };
        /// <summary>
        /// Only M00 is tested here, so an unset or NaN value in any other entry still passes;
        /// Rhino's Transform.IsValid rejects an invalid number in any entry.
        /// </summary>
        public bool IsValid => RhinoMath.IsValidDouble(M00);

        public static Transform Translation(Vector3d v) { var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t; }
        public static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));

        public static Transform Scale(Point3d anchor, double s) => Scale(new Plane(anchor, Vector3d.ZAxis), s, s, s);

        public static Transform Scale(Plane plane, double sx, double sy, double sz)
        {
            var toWorld = ChangeBasis(plane, Plane.WorldXY);
            var s = Identity; s.M00 = sx; s.M11 = sy; s.M22 = sz;
            return toWorld * s * ChangeBasis(Plane.WorldXY, plane);
        }

        public static Transform Rotation(double angle, Point3d center) => Rotation(angle, Vector3d.ZAxis, center);

        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            return Translation(new Vector3d(center)) * r * Translation(-new Vector3d(center));
        }

        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d center)
        {
            var a = startDirection; a.Unitize();
            var b = endDirection; b.Unitize();
            var axis = Vector3d.CrossProduct(a, b);
            double angle = Vector3d.VectorAngle(a, b);
            if (axis.Length < 1e-12)
            {
                if (a * b > 0) return Identity;
                axis = Vector3d.Zero; axis.PerpendicularTo(a);
            }
            return Rotation(angle, axis, center);
        }

        /// <summary>Maps coordinates in plane0 to the same coordinates in plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => ChangeBasis(plane1, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, plane0);

        /// <summary>Maps coordinates relative to plane0 into coordinates relative to plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // world point of plane0 coordinates, then plane1 coordinates of that world point
            var from = Identity;
            from.M00 = plane0.XAxis.X; from.M01 = plane0.YAxis.X; from.M02 = plane0.ZAxis.X; from.M03 = plane0.Origin.X;
            from.M10 = plane0.XAxis.Y; from.M11 = plane0.YAxis.Y; from.M12 = plane0.ZAxis.Y; from.M13 = plane0.Origin.Y;
            from.M20 = plane0.XAxis.Z; from.M21 = plane0.YAxis.Z; from.M22 = plane0.ZAxis.Z; from.M23 = plane0.Origin.Z;
            var to = Identity;
            to.M00 = plane1.XAxis.X; to.M01 = plane1.XAxis.Y; to.M02 = plane1.XAxis.Z;
            to.M10 = plane1.YAxis.X; to.M11 = plane1.YAxis.Y; to.M12 = plane1.YAxis.Z;
            to.M20 = plane1.ZAxis.X; to.M21 = plane1.ZAxis.Y; to.M22 = plane1.ZAxis.Z;
            var o = new Vector3d(plane1.Origin);
            to.M03 = -(plane1.XAxis * o); to.M13 = -(plane1.YAxis * o); to.M23 = -(plane1.ZAxis * o);
            return to * from;
        }

        /// <summary>
        /// Read-only in this stub, where Rhino's indexer can also set an entry. An out-of-range
        /// column does not throw while the flat index stays below 16: row 0, column 5 reads M11.
        /// </summary>
        public double this[int row, int col]
        {
            get
            {
                var m = ToArray();
                return m[row * 4 + col];
            }
        }

        private double[] ToArray() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

        public static Transform operator *(Transform a, Transform b)
        {
            var x = a.ToArray(); var y = b.ToArray(); var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Transform
            {
                M00 = r[0], M01 = r[1], M02 = r[2], M03 = r[3], M10 = r[4], M11 = r[5], M12 = r[6], M13 = r[7],
                M20 = r[8], M21 = r[9], M22 = r[10], M23 = r[11], M30 = r[12], M31 = r[13], M32 = r[14], M33 = r[15],
            };
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                               (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                               (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }

        public static Vector3d operator *(Transform m, Vector3d v) =>
            new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
    }
}
