// Stand-in for Rhino's RhinoCommon (the CAD host is not served by any registry here):
// the plain straight-edged geometry helpers that the curve, Brep and intersection stand-ins share.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal static class Polygons
    {
        public const double Tolerance = 1e-6;

        /// <summary>The active document's absolute tolerance, as Rhino's overloads without one use.</summary>
        public static double DocumentTolerance => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        /// <summary>Newell normal of a polygon (closed or not), not unitized: its length is twice the area.</summary>
        public static Vector3d Normal(IList<Point3d> pts)
        {
            var n = Vector3d.Zero;
            var p = Open(pts);
            int count = p.Count;
            for (int i = 0; i < count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            return n;
        }

        /// <summary>The vertices without the closing duplicate.</summary>
        public static List<Point3d> Open(IList<Point3d> pts)
        {
            var list = pts.ToList();
            if (list.Count > 1 && list[0].DistanceTo(list[list.Count - 1]) <= Tolerance) list.RemoveAt(list.Count - 1);
            return list;
        }

        public static Polyline Closed(IEnumerable<Point3d> pts)
        {
            var pl = new Polyline(Open(pts.ToList()));
            if (pl.Count > 0) pl.Add(pl[0]);
            return pl;
        }

        public static Plane PlaneOf(IList<Point3d> pts)
        {
            var n = Normal(pts);
            var o = Open(pts);
            if (o.Count == 0 || n.Length <= 1e-12) return Plane.Unset;
            var c = new Point3d(o.Average(p => p.X), o.Average(p => p.Y), o.Average(p => p.Z));
            return new Plane(c, n);
        }

        public static bool IsPlanar(IList<Point3d> pts, double tol, out Plane plane)
        {
            plane = PlaneOf(pts);
            if (!plane.IsValid)
            {
                // collinear points: any plane through them
                var o = Open(pts);
                if (o.Count >= 2 && o[0].DistanceTo(o[o.Count - 1]) > tol)
                {
                    var d = o[o.Count - 1] - o[0];
                    var n = Vector3d.CrossProduct(d, Math.Abs(d.Z) < 0.9 * d.Length ? Vector3d.ZAxis : Vector3d.XAxis);
                    plane = new Plane(o[0], d, Vector3d.CrossProduct(n, d));
                    return true;
                }
                return false;
            }
            var pl = plane;
            return pts.All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tol, 1e-9));
        }

        public static Point2d To2d(Plane plane, Point3d p)
        {
            var d = p - plane.Origin;
            return new Point2d(d * plane.XAxis, d * plane.YAxis);
        }

        /// <summary>1 inside, 0 on the boundary (within tol), -1 outside.</summary>
        public static int Contains2d(IList<Point2d> poly, Point2d p, double tol)
        {
            int n = poly.Count;
            for (int i = 0; i < n; i++)
                if (DistanceToSegment2d(p, poly[i], poly[(i + 1) % n]) <= tol) return 0;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside ? 1 : -1;
        }

        public static double DistanceToSegment2d(Point2d p, Point2d a, Point2d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l = dx * dx + dy * dy;
            double t = l <= 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l));
            return new Point2d(a.X + t * dx, a.Y + t * dy).DistanceTo(p);
        }

        /// <summary>Containment of a point in a polygon with holes, all in the given plane.</summary>
        public static int ContainsInFace(Plane plane, IList<Polyline> loops, Point3d p, double tol)
        {
            var q = To2d(plane, p);
            int outer = Contains2d(Open(loops[0]).Select(x => To2d(plane, x)).ToList(), q, tol);
            if (outer <= 0) return outer;
            for (int i = 1; i < loops.Count; i++)
            {
                int hole = Contains2d(Open(loops[i]).Select(x => To2d(plane, x)).ToList(), q, tol);
                if (hole == 0) return 0;
                if (hole > 0) return -1;
            }
            return 1;
        }

        /// <summary>Closest points of two segments: parameters on each and their distance.</summary>
        public static double SegmentSegment(Point3d a0, Point3d a1, Point3d b0, Point3d b1, out double s, out double t)
        {
            var d1 = a1 - a0; var d2 = b1 - b0; var r = a0 - b0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            if (a <= 1e-18 && e <= 1e-18) { s = t = 0; return a0.DistanceTo(b0); }
            if (a <= 1e-18) { s = 0; t = Clamp(f / e); }
            else
            {
                double c = d1 * r;
                if (e <= 1e-18) { t = 0; s = Clamp(-c / a); }
                else
                {
                    double b = d1 * d2, denom = a * e - b * b;
                    s = denom > 1e-18 * a * e ? Clamp((b * f - c * e) / denom) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Clamp(-c / a); }
                    else if (t > 1) { t = 1; s = Clamp((b - c) / a); }
                }
            }
            return (a0 + d1 * s).DistanceTo(b0 + d2 * t);
        }

        public static double Clamp(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

        /// <summary>Parameters where segment a0-a1 crosses plane (0..1), or NaN.</summary>
        public static double SegmentPlane(Point3d a0, Point3d a1, Plane plane)
        {
            double d0 = plane.DistanceTo(a0), d1 = plane.DistanceTo(a1);
            if ((d0 > Tolerance && d1 > Tolerance) || (d0 < -Tolerance && d1 < -Tolerance) || Math.Abs(d0 - d1) <= 1e-15) return double.NaN;
            return Clamp(d0 / (d0 - d1));
        }

        /// <summary>The parts of the segment a-b that lie inside the face (plane + loops); the segment is taken in the plane.</summary>
        public static List<(double, double)> ClipToFace(Point3d a, Point3d b, Plane plane, IList<Polyline> loops, double tol)
        {
            var ts = new List<double> { 0, 1 };
            var pa = To2d(plane, a); var pb = To2d(plane, b);
            foreach (var loop in loops)
            {
                var o = Open(loop).Select(x => To2d(plane, x)).ToList();
                for (int i = 0; i < o.Count; i++)
                {
                    if (Intersect2d(pa, pb, o[i], o[(i + 1) % o.Count], out double s, out _)) ts.Add(s);
                }
            }
            ts = ts.Distinct().OrderBy(x => x).ToList();
            var result = new List<(double, double)>();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if (ts[i + 1] - ts[i] <= 1e-9) continue;
                var mid = a + (b - a) * ((ts[i] + ts[i + 1]) / 2);
                if (ContainsInFace(plane, loops, mid, tol) >= 0)
                {
                    if (result.Count > 0 && Math.Abs(result[result.Count - 1].Item2 - ts[i]) <= 1e-12)
                        result[result.Count - 1] = (result[result.Count - 1].Item1, ts[i + 1]);
                    else result.Add((ts[i], ts[i + 1]));
                }
            }
            return result;
        }

        /// <summary>Proper or touching intersection of two 2d segments (parameters 0..1 on each).</summary>
        public static bool Intersect2d(Point2d a0, Point2d a1, Point2d b0, Point2d b1, out double s, out double t)
        {
            double dx1 = a1.X - a0.X, dy1 = a1.Y - a0.Y, dx2 = b1.X - b0.X, dy2 = b1.Y - b0.Y;
            double den = dx1 * dy2 - dy1 * dx2;
            s = t = double.NaN;
            if (Math.Abs(den) <= 1e-15) return false;
            s = ((b0.X - a0.X) * dy2 - (b0.Y - a0.Y) * dx2) / den;
            t = ((b0.X - a0.X) * dy1 - (b0.Y - a0.Y) * dx1) / den;
            const double e = 1e-9;
            return s >= -e && s <= 1 + e && t >= -e && t <= 1 + e;
        }

        /// <summary>Segments where a plane crosses a planar face (the face's loops clipped by the plane line).</summary>
        public static List<Line> PlaneFaceSegments(Plane cut, Plane facePlane, IList<Polyline> loops, double tol)
        {
            var result = new List<Line>();
            var dir = Vector3d.CrossProduct(cut.ZAxis, facePlane.ZAxis);
            if (dir.Length < 1e-9) return result; // parallel (coplanar faces give no contour)
            var pts = new List<Point3d>();
            foreach (var loop in loops)
                for (int i = 0; i + 1 < loop.Count; i++)
                {
                    double t = SegmentPlane(loop[i], loop[i + 1], cut);
                    if (!double.IsNaN(t)) pts.Add(loop[i] + (loop[i + 1] - loop[i]) * t);
                }
            if (pts.Count < 2) return result;
            dir.Unitize();
            var o = pts[0];
            var sorted = pts.OrderBy(p => (p - o) * dir).ToList();
            var a = sorted[0]; var b = sorted[sorted.Count - 1];
            foreach (var (t0, t1) in ClipToFace(a, b, facePlane, loops, tol))
            {
                var l = new Line(a + (b - a) * t0, a + (b - a) * t1);
                if (l.Length > tol) result.Add(l);
            }
            return result;
        }

        /// <summary>Joins segments end to end into polylines.</summary>
        public static List<Polyline> JoinSegments(IEnumerable<Line> segments, double tol)
        {
            var pool = segments.Where(s => s.Length > 1e-12).Select(s => new Polyline { s.From, s.To }).ToList();
            return JoinPolylines(pool, tol);
        }

        public static List<Polyline> JoinPolylines(List<Polyline> pool, double tol)
        {
            var result = new List<Polyline>();
            pool = pool.Select(p => new Polyline(p)).ToList();
            while (pool.Count > 0)
            {
                var cur = pool[0]; pool.RemoveAt(0);
                bool grown = true;
                while (grown && !(cur.Count > 2 && cur[0].DistanceTo(cur[cur.Count - 1]) <= tol))
                {
                    grown = false;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var p = pool[i];
                        if (cur[cur.Count - 1].DistanceTo(p[0]) <= tol) { cur.AddRange(p.Skip(1)); }
                        else if (cur[cur.Count - 1].DistanceTo(p[p.Count - 1]) <= tol) { p.Reverse(); cur.AddRange(p.Skip(1)); }
                        else if (cur[0].DistanceTo(p[p.Count - 1]) <= tol) { cur.InsertRange(0, p.Take(p.Count - 1)); }
                        else if (cur[0].DistanceTo(p[0]) <= tol) { p.Reverse(); cur.InsertRange(0, p.Take(p.Count - 1)); }
                        else continue;
                        pool.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }
                if (cur.Count > 2 && cur[0].DistanceTo(cur[cur.Count - 1]) <= tol) cur[cur.Count - 1] = cur[0];
                result.Add(RemoveCollinear(cur, tol));
            }
            return result;
        }

        /// <summary>Drops repeated vertices and vertices in the middle of straight runs.</summary>
        public static Polyline RemoveCollinear(Polyline pl, double tol)
        {
            var pts = new List<Point3d>();
            foreach (var p in pl)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > tol) pts.Add(p);
            bool closed = pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tol;
            if (closed) pts.RemoveAt(pts.Count - 1);
            bool changed = true;
            while (changed && pts.Count > (closed ? 3 : 2))
            {
                changed = false;
                int n = pts.Count;
                for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
                {
                    var a = pts[(i - 1 + n) % n]; var b = pts[i]; var c = pts[(i + 1) % n];
                    if (new Line(a, c).DistanceTo(b, true) <= tol * 0.5)
                    {
                        pts.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            if (closed && pts.Count > 0) pts.Add(pts[0]);
            return new Polyline(pts);
        }

        /// <summary>Offsets a planar polyline in the plane, sharp corners; positive to the right of its direction.</summary>
        public static Polyline Offset(Polyline pl, Plane plane, double distance)
        {
            bool closed = pl.IsClosed;
            var pts = closed ? Open(pl) : pl.ToList();
            int n = pts.Count;
            if (n < 2) return null;
            int segs = closed ? n : n - 1;
            var lines = new List<Line>();
            for (int i = 0; i < segs; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                var dir = b - a;
                var side = Vector3d.CrossProduct(dir, plane.ZAxis);
                if (!side.Unitize()) return null;
                lines.Add(new Line(a + side * distance, b + side * distance));
            }
            var result = new Polyline();
            for (int i = 0; i < n; i++)
            {
                if (!closed && i == 0) { result.Add(lines[0].From); continue; }
                if (!closed && i == n - 1) { result.Add(lines[segs - 1].To); continue; }
                var l0 = lines[(i - 1 + segs) % segs]; var l1 = lines[i % segs];
                result.Add(LineLinePoint(l0, l1, plane) ?? l1.From);
            }
            if (closed) result.Add(result[0]);
            return result;
        }

        private static Point3d? LineLinePoint(Line l0, Line l1, Plane plane)
        {
            var a0 = To2d(plane, l0.From); var a1 = To2d(plane, l0.To);
            var b0 = To2d(plane, l1.From); var b1 = To2d(plane, l1.To);
            double dx1 = a1.X - a0.X, dy1 = a1.Y - a0.Y, dx2 = b1.X - b0.X, dy2 = b1.Y - b0.Y;
            double den = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(den) <= 1e-12) return null;
            double s = ((b0.X - a0.X) * dy2 - (b0.Y - a0.Y) * dx2) / den;
            return l0.PointAt(s);
        }

        /// <summary>The parts of a polyline inside a polygon that run from boundary to boundary.</summary>
        public static List<List<Point3d>> CrossingPaths(IList<Point3d> path, List<Point3d> poly, Plane plane, double tol)
        {
            var p2 = poly.Select(p => To2d(plane, p)).ToList();
            var result = new List<List<Point3d>>();
            List<Point3d> current = null;
            if (path.Count > 3 && path[0].DistanceTo(path[path.Count - 1]) <= tol)
            {
                // a closed path starts at a vertex outside, so that each part inside is whole
                var open = Open(path);
                int k = open.FindIndex(p => Contains2d(p2, To2d(plane, p), tol) < 0);
                if (k > 0) path = open.Skip(k).Concat(open.Take(k + 1)).ToList();
            }
            for (int i = 0; i + 1 < path.Count; i++)
            {
                var a = path[i]; var b = path[i + 1];
                var ts = new List<double> { 0, 1 };
                var a2 = To2d(plane, a); var b2 = To2d(plane, b);
                for (int k = 0; k < p2.Count; k++)
                    if (Intersect2d(a2, b2, p2[k], p2[(k + 1) % p2.Count], out double s, out _)) ts.Add(Clamp(s));
                ts = ts.Distinct().OrderBy(x => x).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    if (ts[k + 1] - ts[k] <= 1e-9) continue;
                    var p0 = a + (b - a) * ts[k]; var p1 = a + (b - a) * ts[k + 1];
                    bool inside = Contains2d(p2, To2d(plane, p0 + (p1 - p0) * 0.5), tol) > 0;
                    if (inside)
                    {
                        if (current == null)
                        {
                            if (Contains2d(p2, To2d(plane, p0), tol) != 0) { current = null; continue; }
                            current = new List<Point3d> { p0 };
                        }
                        current.Add(p1);
                        if (Contains2d(p2, To2d(plane, p1), tol) == 0) { result.Add(current); current = null; }
                    }
                    else current = null;
                }
            }
            return result;
        }

        /// <summary>Splits a simple polygon in two along a path that runs inside it from boundary to boundary.</summary>
        public static List<List<Point3d>> SplitPolygon(List<Point3d> poly, Plane plane, List<Point3d> path, double tol)
        {
            var ring = poly.ToList();
            int Insert(Point3d p)
            {
                var q = To2d(plane, p);
                for (int i = 0; i < ring.Count; i++)
                    if (To2d(plane, ring[i]).DistanceTo(q) <= tol) return i;
                for (int i = 0; i < ring.Count; i++)
                    if (DistanceToSegment2d(q, To2d(plane, ring[i]), To2d(plane, ring[(i + 1) % ring.Count])) <= tol)
                    {
                        ring.Insert(i + 1, p);
                        return i + 1;
                    }
                return -1;
            }
            if (Insert(path[0]) < 0 || Insert(path[path.Count - 1]) < 0) return null;
            int iS = Insert(path[0]), iE = Insert(path[path.Count - 1]);
            if (iS == iE) return null;
            var a = path.ToList();
            for (int i = (iE + 1) % ring.Count; i != iS; i = (i + 1) % ring.Count) a.Add(ring[i]);
            var b = Enumerable.Reverse(path).ToList();
            for (int i = (iS + 1) % ring.Count; i != iE; i = (i + 1) % ring.Count) b.Add(ring[i]);
            if (a.Count < 3 || b.Count < 3) return null;
            if (Normal(a).Length <= tol * tol || Normal(b).Length <= tol * tol) return null;
            return new List<List<Point3d>> { a, b };
        }
    }
}
