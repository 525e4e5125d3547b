// Stand-in for Rhino's RhinoCommon (the CAD host is not served by any registry here):
// intersections of polyline curves, planar faces and lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }
        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curveA == null || curveB == null) return new CurveIntersections(events);
            tolerance = Math.Max(tolerance, 1e-9);
            // Uses only the straight segments between each curve's stored points, unlike Rhino,
            // which intersects the true curve shapes.
            var a = curveA.Pts; var b = curveB.Pts;
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                {
                    var da = a[i + 1] - a[i]; var db = b[j + 1] - b[j];
                    if (da.Length < 1e-12 || db.Length < 1e-12) continue;
                    bool parallel = Vector3d.CrossProduct(da, db).Length <= 1e-9 * da.Length * db.Length;
                    if (parallel && new Line(a[i], a[i + 1]).DistanceTo(b[j], false) <= tolerance)
                    {
                        // collinear: the common part is an overlap (or a touching point)
                        var la = new Line(a[i], a[i + 1]);
                        double s0 = la.ClosestParameter(b[j]), s1 = la.ClosestParameter(b[j + 1]);
                        double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                        if (hi < lo - tolerance / da.Length) continue;
                        var p0 = la.PointAt(lo); var p1 = la.PointAt(Math.Max(lo, hi));
                        double ta0 = Param(curveA, i, lo), ta1 = Param(curveA, i, Math.Max(lo, hi));
                        curveB.ClosestPoint(p0, out double tb0);
                        bool overlap = p0.DistanceTo(p1) > tolerance;
                        Add(events, new IntersectionEvent
                        {
                            IsOverlap = overlap, PointA = p0,
                            ParameterA = ta0, ParameterB = tb0, OverlapA = new Interval(ta0, ta1),
                        }, tolerance);
                        continue;
                    }
                    double d = Polygons.SegmentSegment(a[i], a[i + 1], b[j], b[j + 1], out double s, out double t);
                    if (d > tolerance) continue;
                    var pa = a[i] + da * s;
                    double pA = Param(curveA, i, s), pB = Param(curveB, j, t);
                    Add(events, new IntersectionEvent
                    {
                        PointA = pa, ParameterA = pA, ParameterB = pB,
                        OverlapA = new Interval(pA, pA),
                    }, tolerance);
                }
            return new CurveIntersections(events.OrderBy(e => e.ParameterA).ToList());
        }

        private static double Param(Curve c, int segment, double s) => c.Ts[segment] + (c.Ts[segment + 1] - c.Ts[segment]) * s;

        private static void Add(List<IntersectionEvent> events, IntersectionEvent e, double tolerance)
        {
            // a crossing at a shared vertex is found on both segments: keep it once
            if (!e.IsOverlap && events.Any(x => x.PointA.DistanceTo(e.PointA) <= tolerance && Math.Abs(x.ParameterB - e.ParameterB) <= 1e-9)) return;
            events.Add(e);
        }

        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            var overlaps = new List<Line>();
            var points = new List<Point3d>();
            if (curve == null || brep == null)
            {
                overlapCurves = new Curve[0];
                intersectionPoints = new Point3d[0];
                return false;
            }
            // Each face is handled as a flat plane bounded by its loops, while Rhino also
            // intersects curved faces.
            foreach (var f in brep.FaceData)
            {
                var plane = f.Plane;
                for (int i = 0; i + 1 < curve.Pts.Count; i++)
                {
                    var p0 = curve.Pts[i]; var p1 = curve.Pts[i + 1];
                    double d0 = plane.DistanceTo(p0), d1 = plane.DistanceTo(p1);
                    if (Math.Abs(d0) <= tolerance && Math.Abs(d1) <= tolerance)
                    {
                        foreach (var (t0, t1) in Polygons.ClipToFace(p0, p1, plane, f.Loops, tolerance))
                        {
                            var l = new Line(p0 + (p1 - p0) * t0, p0 + (p1 - p0) * t1);
                            if (l.Length > tolerance) overlaps.Add(l); else points.Add(l.From);
                        }
                        continue;
                    }
                    double t = Polygons.SegmentPlane(p0, p1, plane);
                    if (double.IsNaN(t)) continue;
                    var x = p0 + (p1 - p0) * t;
                    if (Polygons.ContainsInFace(plane, f.Loops, x, tolerance) >= 0) points.Add(x);
                }
            }
            var joined = Polygons.JoinSegments(overlaps, tolerance);
            overlapCurves = joined.Select(p => Curve.FromPoints(p)).ToArray();
            var distinct = new List<Point3d>();
            foreach (var p in points)
                if (!distinct.Any(q => q.DistanceTo(p) <= tolerance) && !joined.Any(pl => pl.ClosestPoint(p).DistanceTo(p) <= tolerance)) distinct.Add(p);
            intersectionPoints = distinct.ToArray();
            return true;
        }

        public static bool BrepSurface(Brep brep, Surface surface, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            // No isolated points are ever reported here, whereas Rhino can return points where the
            // brep and surface touch without forming a curve.
            intersectionPoints = new Point3d[0];
            if (brep == null || surface == null)
            {
                intersectionCurves = new Curve[0];
                return false;
            }
            var target = (surface.WholeShape ?? surface.ToBrep()).FaceData;
            intersectionCurves = BrepBrepSegments(brep.FaceData, target, tolerance);
            return true;
        }

        private static Curve[] BrepBrepSegments(List<FaceData> facesA, List<FaceData> facesB, double tolerance)
        {
            var segments = new List<Line>();
            foreach (var fa in facesA)
                foreach (var fb in facesB)
                    foreach (var seg in Polygons.PlaneFaceSegments(fb.Plane, fa.Plane, fa.Loops, tolerance))
                        foreach (var (t0, t1) in Polygons.ClipToFace(seg.From, seg.To, fb.Plane, fb.Loops, tolerance))
                        {
                            var l = new Line(seg.PointAt(t0), seg.PointAt(t1));
                            if (l.Length > tolerance) segments.Add(l);
                        }
            return Polygons.JoinSegments(segments, tolerance).Select(p => Curve.FromPoints(p)).ToArray();
        }

        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = b = 0;
            var da = lineA.Direction; var db = lineB.Direction;
            var r = lineA.From - lineB.From;
            double aa = da * da, bb = da * db, cc = db * db, dd = da * r, ee = db * r;
            double den = aa * cc - bb * bb;
            if (aa <= 0 || cc <= 0 || Math.Abs(den) <= 1e-12 * aa * cc) return false;
            a = (bb * ee - cc * dd) / den;
            b = (aa * ee - bb * dd) / den;
            if (finiteSegments)
            {
                a = Polygons.Clamp(a);
                b = Polygons.Clamp(b);
            }
            return tolerance <= 0 || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance || !finiteSegments;
        }
    }
}
