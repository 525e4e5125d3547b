// Stand-in for Rhino's RhinoCommon (the CAD host is not served by any registry here):
// geometry base, enums, and curves. Every curve is a polyline: LineCurve, PolylineCurve,
// NurbsCurve and ArcCurve alike hold their vertices and one parameter per vertex.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Imitates RhinoCommon curve types and enums by storing every curve as vertices with one
    /// parameter per vertex, counted by length for most curves and by index for PolylineCurve.
    /// Evaluation, length, division, trimming, splitting and joining all work on the straight
    /// segments between those vertices, and planarity, offsets, containment and joins are handed to
    /// a Polygons helper.
    /// </summary>
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum Continuity { None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum BrepSolidOrientation { None = 0, Unknown = 1, Outward = 2, Inward = 3 }
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }

    public abstract class GeometryBase
    {
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public class Curve : GeometryBase
    {
        internal List<Point3d> Pts = new List<Point3d>();
        internal List<double> Ts = new List<double>();

        internal Curve(IEnumerable<Point3d> points, bool byLength)
        {
            Pts = points.ToList();
            Ts = new List<double>();
            double acc = 0;
            for (int i = 0; i < Pts.Count; i++)
            {
                if (i > 0) acc += byLength ? Pts[i - 1].DistanceTo(Pts[i]) : 1;
                Ts.Add(acc);
            }
        }

        internal static Curve FromPoints(IEnumerable<Point3d> points)
        {
            var pts = points.ToList();
            return pts.Count == 2 ? new LineCurve(pts[0], pts[1]) : (Curve)new PolylineCurve(pts);
        }

        public Interval Domain
        {
            get => Ts.Count == 0 ? new Interval(0, 0) : new Interval(Ts[0], Ts[Ts.Count - 1]);
            set
            {
                var d = Domain;
                Ts = Ts.Select(t => d.Length == 0 ? value.T0 : value.T0 + (t - d.T0) / d.Length * value.Length).ToList();
            }
        }

        public bool IsValid => Pts.Count >= 2 && GetLength() > 0;
        public bool IsClosed => Pts.Count > 2 && Pts[0].DistanceTo(Pts[Pts.Count - 1]) <= Polygons.Tolerance;
        public Point3d PointAtStart => Pts.Count > 0 ? Pts[0] : Point3d.Unset;
        public Point3d PointAtEnd => Pts.Count > 0 ? Pts[Pts.Count - 1] : Point3d.Unset;
        public Vector3d TangentAtStart => TangentAt(Domain.T0);

        private int SegmentAt(double t, out double local)
        {
            int n = Pts.Count - 1;
            local = 0;
            if (n < 1) return -1;
            int i = 0;
            while (i < n - 1 && t > Ts[i + 1]) i++;
            double span = Ts[i + 1] - Ts[i];
            local = span == 0 ? 0 : (t - Ts[i]) / span;
            return i;
        }

        public Point3d PointAt(double t)
        {
            int i = SegmentAt(t, out double s);
            if (i < 0) return PointAtStart;
            return Pts[i] + (Pts[i + 1] - Pts[i]) * s;
        }

        public Vector3d TangentAt(double t)
        {
            int i = SegmentAt(t, out double s);
            if (i < 0) return Vector3d.Zero;
            if (s >= 1 && i < Pts.Count - 2 && t >= Ts[i + 1]) i++;
            var v = Pts[i + 1] - Pts[i];
            v.Unitize();
            return v;
        }

        public double GetLength()
        {
            double l = 0;
            for (int i = 1; i < Pts.Count; i++) l += Pts[i - 1].DistanceTo(Pts[i]);
            return l;
        }

        public double GetLength(Interval subdomain) => Trim(subdomain)?.GetLength() ?? 0;

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = Domain.T0;
            double total = GetLength();
            if (segmentLength < 0 || segmentLength > total + Polygons.Tolerance) return false;
            double acc = 0;
            for (int i = 1; i < Pts.Count; i++)
            {
                double l = Pts[i - 1].DistanceTo(Pts[i]);
                if (acc + l >= segmentLength || i == Pts.Count - 1)
                {
                    double s = l == 0 ? 0 : Math.Min(1, (segmentLength - acc) / l);
                    t = Ts[i - 1] + (Ts[i] - Ts[i - 1]) * s;
                    return true;
                }
                acc += l;
            }
            return true;
        }

        public Point3d PointAtNormalizedLength(double length)
        {
            LengthParameter(Polygons.Clamp(length) * GetLength(), out double t);
            return PointAt(t);
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = Domain.T0;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < Pts.Count; i++)
            {
                var seg = new Line(Pts[i], Pts[i + 1]);
                double s = Polygons.Clamp(seg.ClosestParameter(testPoint));
                double d = seg.PointAt(s).DistanceTo(testPoint);
                if (d < best) { best = d; t = Ts[i] + (Ts[i + 1] - Ts[i]) * s; }
            }
            return Pts.Count > 0;
        }

        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            bool ok = ClosestPoint(testPoint, out t);
            return ok && (maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance);
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Pts);
            return Pts.Count >= 2;
        }

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, Polygons.DocumentTolerance);

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            bool ok = Polygons.IsPlanar(Pts, tolerance, out plane);
            if (ok && Pts.Count > 0) plane.Origin = Pts[0];
            return ok;
        }

        public bool IsLinear() => IsLinear(Polygons.DocumentTolerance);

        public bool IsLinear(double tolerance)
        {
            if (Pts.Count < 2 || IsClosed) return false;
            var l = new Line(PointAtStart, PointAtEnd);
            return l.Length > 0 && Pts.All(p => l.DistanceTo(p, true) <= tolerance);
        }

        public bool Reverse()
        {
            var d = Domain;
            Pts.Reverse();
            Ts = Ts.Select(t => d.T0 + d.T1 - t).Reverse().ToList();
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Pts.Count; i++) Pts[i] = xform * Pts[i];
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Pts);

        public BoundingBox GetBoundingBox(Plane plane) => new BoundingBox(Pts.Select(p => Polygons.To2d(plane, p)).Select(q => new Point3d(q.X, q.Y, 0)));

        public override GeometryBase Duplicate() => DuplicateCurve();

        public Curve DuplicateCurve()
        {
            var c = (Curve)MemberwiseClone();
            c.Pts = Pts.ToList(); c.Ts = Ts.ToList();
            return c;
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Pts) { Ts = Ts.ToList() };

        public Curve[] DuplicateSegments()
        {
            var result = new List<Curve>();
            for (int i = 0; i + 1 < Pts.Count; i++)
                if (Pts[i].DistanceTo(Pts[i + 1]) > 1e-12) result.Add(new LineCurve(Pts[i], Pts[i + 1]));
            return result.ToArray();
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || GetLength() <= 0) return null;
            var result = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? segmentCount : segmentCount - 1); i++)
            {
                if (IsClosed && includeEnds && i == segmentCount) break;
                LengthParameter(GetLength() * i / segmentCount, out double t);
                result.Add(t);
            }
            return result.ToArray();
        }

        /// <summary>The next corner (kink) strictly after t0 and up to t1; a polyline is smooth between vertices.</summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            // continuityType is ignored, so any vertex where the direction turns counts, whereas
            // RhinoCommon tests for the requested continuity level.
            t = RhinoMath.UnsetValue;
            for (int i = 1; i + 1 < Pts.Count; i++)
            {
                if (Ts[i] <= t0 + 1e-12 || Ts[i] > t1) continue;
                var a = Pts[i] - Pts[i - 1]; var b = Pts[i + 1] - Pts[i];
                if (Vector3d.VectorAngle(a, b) > 1e-6) { t = Ts[i]; return true; }
            }
            return false;
        }

        public Curve[] Split(double t) => Split(new[] { t });

        public Curve[] Split(IEnumerable<double> t)
        {
            var d = Domain;
            var cuts = t.Where(x => x > d.T0 + 1e-9 && x < d.T1 - 1e-9).Distinct().OrderBy(x => x).ToList();
            if (cuts.Count == 0) return new Curve[0];
            var bounds = new List<double> { d.T0 };
            bounds.AddRange(cuts);
            bounds.Add(d.T1);
            var pieces = new List<Curve>();
            for (int i = 0; i + 1 < bounds.Count; i++)
            {
                var sub = Trim(bounds[i], bounds[i + 1]);
                if (sub != null) pieces.Add(sub);
            }
            if (IsClosed && pieces.Count > 1)
            {
                // a closed curve split at n points gives n pieces: the last joins the first
                var last = pieces[pieces.Count - 1]; var first = pieces[0];
                var joined = last.Pts.Concat(first.Pts.Skip(1)).ToList();
                pieces[0] = FromPoints(joined);
                pieces.RemoveAt(pieces.Count - 1);
            }
            return pieces.ToArray();
        }

        public Curve Trim(Interval domain) => Trim(domain.Min, domain.Max);

        public Curve Trim(double t0, double t1)
        {
            if (t1 - t0 <= 1e-12) return null;
            var pts = new List<Point3d> { PointAt(t0) };
            var ts = new List<double> { t0 };
            for (int i = 0; i < Pts.Count; i++)
                if (Ts[i] > t0 + 1e-12 && Ts[i] < t1 - 1e-12) { pts.Add(Pts[i]); ts.Add(Ts[i]); }
            pts.Add(PointAt(t1)); ts.Add(t1);
            var c = FromPoints(pts);
            c.Ts = ts;
            return c;
        }

        /// <summary>
        /// style is ignored: each chosen end moves straight along its end segment, whereas
        /// RhinoCommon's Arc and Smooth styles extend with an arc or a curve that continues the
        /// end's curvature.
        /// </summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (Pts.Count < 2 || IsClosed) return null;
            var pts = Pts.ToList();
            if (side == CurveEnd.Start || side == CurveEnd.Both)
            {
                var v = pts[0] - pts[1]; v.Unitize();
                pts[0] = pts[0] + v * length;
            }
            if (side == CurveEnd.End || side == CurveEnd.Both)
            {
                int n = pts.Count;
                var v = pts[n - 1] - pts[n - 2]; v.Unitize();
                pts[n - 1] = pts[n - 1] + v * length;
            }
            return FromPoints(pts);
        }

        /// <summary>
        /// tolerance and cornerStyle are ignored and at most one curve comes back, unlike
        /// RhinoCommon, where the corner style decides how corners are filled and an offset may
        /// give several curves.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var off = Polygons.Offset(new Polyline(Pts), plane, distance);
            if (off == null) return null;
            return new[] { FromPoints(off) };
        }

        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Vector3d.ZAxis);

        public CurveOrientation ClosedCurveOrientation(Plane plane) => ClosedCurveOrientation(plane.ZAxis);

        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double s = Polygons.Normal(Pts) * upDirection;
            return Math.Abs(s) < 1e-12 ? CurveOrientation.Undefined : s > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }

        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var poly = Polygons.Open(Pts).Select(p => Polygons.To2d(plane, p)).ToList();
            int c = Polygons.Contains2d(poly, Polygons.To2d(plane, testPoint), tolerance);
            return c > 0 ? PointContainment.Inside : c == 0 ? PointContainment.Coincident : PointContainment.Outside;
        }

        public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, Polygons.DocumentTolerance);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, Polygons.DocumentTolerance);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var pool = inputCurves.Where(c => c != null && c.Pts.Count >= 2).Select(c => new Polyline(c.Pts)).ToList();
            return Polygons.JoinPolylines(pool, Math.Max(joinTolerance, 1e-9)).Select(p => FromPoints(p)).ToArray();
        }

        /// <summary>
        /// preserveDirection is ignored here, whereas in RhinoCommon true keeps the input curves
        /// from being reversed to make a join.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection) => JoinCurves(inputCurves, joinTolerance);

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null;
            var c = curve.DuplicateCurve();
            c.Pts = c.Pts.Select(p => plane.ClosestPoint(p)).ToList();
            return c;
        }

        /// <summary>Projects a polyline along a direction onto the planar faces of a Brep, keeping the parts on each face.</summary>
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance)
        {
            var result = new List<Curve>();
            if (curve == null || brep == null) return result.ToArray();
            foreach (var face in brep.FaceData)
            {
                double dn = direction * face.Plane.ZAxis;
                if (Math.Abs(dn) < 1e-9) continue;
                var projected = curve.Pts.Select(p => p + direction * (-face.Plane.DistanceTo(p) / dn)).ToList();
                var segments = new List<Line>();
                for (int i = 0; i + 1 < projected.Count; i++)
                    foreach (var (t0, t1) in Polygons.ClipToFace(projected[i], projected[i + 1], face.Plane, face.Loops, tolerance))
                        segments.Add(new Line(projected[i] + (projected[i + 1] - projected[i]) * t0, projected[i] + (projected[i + 1] - projected[i]) * t1));
                result.AddRange(Polygons.JoinSegments(segments, tolerance).Where(p => p.Length > tolerance).Select(p => FromPoints(p)));
            }
            return result.ToArray();
        }

        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance) =>
            breps.SelectMany(b => ProjectToBrep(curve, b, direction, tolerance)).ToArray();

        public static bool DoDirectionsMatch(Curve curveA, Curve curveB)
        {
            var a = curveA.PointAtEnd - curveA.PointAtStart;
            var b = curveB.PointAtEnd - curveB.PointAtStart;
            if (curveA.IsClosed || curveB.IsClosed || a.Length < 1e-12 || b.Length < 1e-12)
            {
                a = curveA.TangentAtStart; b = curveB.TangentAtStart;
            }
            return a * b >= 0;
        }

        /// <summary>Through the points; a polyline stands in for the smooth curve.</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            // degree is ignored, and the result holds the given points as straight-segment
            // vertices, while RhinoCommon returns a smooth curve of the requested degree through
            // them.
            var pts = points.ToList();
            return pts.Count < 2 ? null : new NurbsCurve(pts);
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) : base(new[] { line.From, line.To }, true) { }
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }, true) { }
        public Line Line => new Line(PointAtStart, PointAtEnd);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points, false) { }
        public Point3d Point(int index) => Pts[index];
        public Polyline ToPolyline() => new Polyline(Pts);
    }

    /// <summary>
    /// Holds only vertices, unlike a real NurbsCurve, which has control points, weights and knots
    /// and is generally smooth.
    /// </summary>
    public class NurbsCurve : Curve
    {
        public NurbsCurve(IEnumerable<Point3d> points) : base(points, true) { }
    }

    public class ArcCurve : Curve
    {
        internal ArcCurve(IEnumerable<Point3d> points) : base(points, true) { }
    }
}
