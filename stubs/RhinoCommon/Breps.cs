// Stand-in for Rhino's RhinoCommon (the CAD host is not served by any registry here):
// Breps as planar polygon faces (an outer loop and inner loops, the face normal following the outer
// loop's direction), with their edges (shared edges counted by valence) and vertices; surfaces,
// extrusions, meshes, texts and mass properties on the same footing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal class FaceData
    {
        public List<Polyline> Loops;

        public FaceData(IEnumerable<Polyline> loops)
        {
            Loops = loops.Select(l => Polygons.Closed(l)).ToList();
        }

        public Plane Plane
        {
            get
            {
                var o = Polygons.Open(Loops[0]);
                var n = Polygons.Normal(Loops[0]);
                return o.Count == 0 || n.Length <= 1e-12 ? Plane.Unset : new Plane(o[0], n);
            }
        }

        public double Area => Polygons.Normal(Loops[0]).Length / 2 - Loops.Skip(1).Sum(l => Polygons.Normal(l).Length / 2);

        public Point3d Centroid
        {
            get
            {
                // area-weighted centroid of the outer loop less the holes, by triangle fans
                double total = 0; var acc = Vector3d.Zero;
                var n = Plane.ZAxis;
                for (int k = 0; k < Loops.Count; k++)
                {
                    var o = Polygons.Open(Loops[k]);
                    for (int i = 1; i + 1 < o.Count; i++)
                    {
                        double a = Vector3d.CrossProduct(o[i] - o[0], o[i + 1] - o[0]) * n / 2;
                        total += a;
                        acc += new Vector3d((o[0].X + o[i].X + o[i + 1].X) / 3, (o[0].Y + o[i].Y + o[i + 1].Y) / 3, (o[0].Z + o[i].Z + o[i + 1].Z) / 3) * a;
                    }
                }
                if (Math.Abs(total) < 1e-15) return Polygons.Open(Loops[0]).Aggregate(Point3d.Origin, (s, p) => s + p) / Math.Max(1, Polygons.Open(Loops[0]).Count);
                return new Point3d(acc / total);
            }
        }

        public FaceData Copy() => new FaceData(Loops.Select(l => new Polyline(l)));

        public void Transform(Transform xf)
        {
            foreach (var l in Loops) l.Transform(xf);
        }

        public void Reverse()
        {
            foreach (var l in Loops) l.Reverse();
        }

        /// <summary>Sets the outer loop to the normal's direction and the holes against it.</summary>
        public static FaceData Oriented(Polyline outer, IEnumerable<Polyline> holes, Vector3d normal)
        {
            var loops = new List<Polyline> { Polygons.Closed(outer) };
            if (Polygons.Normal(loops[0]) * normal < 0) loops[0].Reverse();
            foreach (var h in holes)
            {
                var c = Polygons.Closed(h);
                if (Polygons.Normal(c) * normal > 0) c.Reverse();
                loops.Add(c);
            }
            return new FaceData(loops);
        }
    }

    public class Brep : GeometryBase
    {
        internal List<FaceData> FaceData = new List<FaceData>();

        public Brep() { }

        internal Brep(IEnumerable<FaceData> faces) { FaceData = faces.ToList(); }

        public Collections.BrepFaceList Faces => new Collections.BrepFaceList(Enumerable.Range(0, FaceData.Count).Select(i => new BrepFace(this, i)));

        public List<BrepEdge> Edges
        {
            get
            {
                var map = new Dictionary<string, BrepEdge>();
                var order = new List<BrepEdge>();
                foreach (var f in FaceData)
                    foreach (var l in f.Loops)
                        for (int i = 0; i + 1 < l.Count; i++)
                        {
                            string key = EdgeKey(l[i], l[i + 1]);
                            if (map.TryGetValue(key, out var e)) { e.FaceCount++; continue; }
                            e = new BrepEdge(l[i], l[i + 1]) { FaceCount = 1 };
                            map[key] = e;
                            order.Add(e);
                        }
                return order;
            }
        }

        public List<BrepVertex> Vertices
        {
            get
            {
                var seen = new HashSet<string>();
                var result = new List<BrepVertex>();
                foreach (var f in FaceData)
                    foreach (var l in f.Loops)
                        foreach (var p in Polygons.Open(l))
                            if (seen.Add(PointKey(p))) result.Add(new BrepVertex(p));
                return result;
            }
        }

        internal static string PointKey(Point3d p) => $"{Math.Round(p.X, 4)},{Math.Round(p.Y, 4)},{Math.Round(p.Z, 4)}";

        internal static string EdgeKey(Point3d a, Point3d b)
        {
            string ka = PointKey(a), kb = PointKey(b);
            return string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
        }

        public bool IsValid => FaceData.Count > 0;

        public bool IsSolid => FaceData.Count > 0 && Edges.All(e => e.Valence == EdgeAdjacency.Interior);

        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid) return BrepSolidOrientation.None;
                double v = SignedVolume();
                return v > 0 ? BrepSolidOrientation.Outward : v < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown;
            }
        }

        internal double SignedVolume()
        {
            double v = 0;
            foreach (var f in FaceData)
                foreach (var l in f.Loops)
                {
                    var o = Polygons.Open(l);
                    for (int i = 1; i + 1 < o.Count; i++)
                        v += new Vector3d(o[0]) * Vector3d.CrossProduct(new Vector3d(o[i]), new Vector3d(o[i + 1])) / 6;
                }
            return v;
        }

        public override GeometryBase Duplicate() => DuplicateBrep();

        public Brep DuplicateBrep() => new Brep(FaceData.Select(f => f.Copy()));

        public override bool Transform(Transform xform)
        {
            foreach (var f in FaceData) f.Transform(xform);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(FaceData.SelectMany(f => f.Loops[0]));

        public void Flip()
        {
            foreach (var f in FaceData) f.Reverse();
        }

        /// <summary>
        /// Repair fixes nothing in this stub and only reports whether the Brep has faces;
        /// RhinoCommon's Brep.Repair tries to repair the Brep within the tolerance.
        /// </summary>
        public bool Repair(double tolerance) => IsValid;

        /// <summary>
        /// Empty in this stub; RhinoCommon's Standardize standardizes the Brep's trims, edges and
        /// faces.
        /// </summary>
        public void Standardize() { }

        /// <summary>Merges faces that share a plane and an edge into one face; true when any were merged.</summary>
        public bool MergeCoplanarFaces(double tolerance)
        {
            bool mergedAny = false;
            var faces = FaceData.Select(f => f.Copy()).ToList();
            bool again = true;
            while (again)
            {
                again = false;
                for (int i = 0; i < faces.Count && !again; i++)
                    for (int j = i + 1; j < faces.Count && !again; j++)
                    {
                        var merged = MergeFaces(faces[i], faces[j], tolerance);
                        if (merged == null) continue;
                        faces[i] = merged;
                        faces.RemoveAt(j);
                        again = mergedAny = true;
                    }
            }
            if (mergedAny) FaceData = faces;
            return mergedAny;
        }

        private static FaceData MergeFaces(FaceData a, FaceData b, double tolerance)
        {
            var pa = a.Plane; var pb = b.Plane;
            if (!pa.IsValid || !pb.IsValid || pa.ZAxis * pb.ZAxis < 1 - 1e-9 || Math.Abs(pa.DistanceTo(pb.Origin)) > tolerance) return null;
            var segments = new List<Line>();
            foreach (var f in new[] { a, b })
                foreach (var l in f.Loops) segments.AddRange(l.GetSegments().Where(s => s.Length > 1e-12));
            var keys = segments.GroupBy(s => EdgeKey(s.From, s.To)).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (keys.Count == 0) return null;
            var shared = new HashSet<string>(keys);
            var rest = segments.Where(s => !shared.Contains(EdgeKey(s.From, s.To))).Select(s => new Polyline { s.From, s.To }).ToList();
            var loops = JoinDirected(rest, tolerance).Where(l => l.IsClosed && Polygons.Normal(l).Length > 1e-12).OrderByDescending(l => Polygons.Normal(l).Length).ToList();
            if (loops.Count == 0) return null;
            return Geometry.FaceData.Oriented(loops[0], loops.Skip(1), pa.ZAxis);
        }

        /// <summary>Joins segments head to tail, keeping their direction.</summary>
        private static List<Polyline> JoinDirected(List<Polyline> pool, double tolerance)
        {
            var result = new List<Polyline>();
            while (pool.Count > 0)
            {
                var cur = new Polyline(pool[0]);
                pool.RemoveAt(0);
                while (cur[0].DistanceTo(cur[cur.Count - 1]) > tolerance)
                {
                    int k = pool.FindIndex(p => p[0].DistanceTo(cur[cur.Count - 1]) <= tolerance);
                    if (k < 0) break;
                    cur.AddRange(pool[k].Skip(1));
                    pool.RemoveAt(k);
                }
                if (cur.Count > 2 && cur[0].DistanceTo(cur[cur.Count - 1]) <= tolerance) cur[cur.Count - 1] = cur[0];
                result.Add(Polygons.RemoveCollinear(cur, tolerance));
            }
            return result;
        }

        public Curve[] DuplicateEdgeCurves() => Edges.Select(e => e.EdgeCurve).ToArray();

        public Curve[] DuplicateEdgeCurves(bool nakedOnly) => Edges.Where(e => !nakedOnly || e.Valence == EdgeAdjacency.Naked).Select(e => e.EdgeCurve).ToArray();

        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
        {
            var naked = new HashSet<string>(Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => EdgeKey(e.PointAtStart, e.PointAtEnd)));
            var result = new List<Curve>();
            foreach (var f in FaceData)
                for (int k = 0; k < f.Loops.Count; k++)
                {
                    if ((k == 0 && !outer) || (k > 0 && !inner)) continue;
                    var l = f.Loops[k];
                    for (int i = 0; i + 1 < l.Count; i++)
                        if (naked.Contains(EdgeKey(l[i], l[i + 1]))) result.Add(new LineCurve(l[i], l[i + 1]));
                }
            return result.ToArray();
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            var best = Point3d.Unset; double bestD = double.MaxValue;
            foreach (var face in Faces)
            {
                var p = face.ClosestPoint(testPoint);
                double d = p.DistanceTo(testPoint);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            foreach (var f in FaceData)
                if (Polygons.ContainsInFace(f.Plane, f.Loops, point, tolerance) >= 0 && Math.Abs(f.Plane.DistanceTo(point)) <= tolerance)
                    return !strictlyIn;
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            int hits = 0;
            foreach (var f in FaceData)
            {
                var pl = f.Plane;
                double dn = dir * pl.ZAxis;
                if (Math.Abs(dn) < 1e-12) continue;
                double t = -pl.DistanceTo(point) / dn;
                if (t <= 0) continue;
                if (Polygons.ContainsInFace(pl, f.Loops, point + dir * t, 1e-9) >= 0) hits++;
            }
            return hits % 2 == 1;
        }

        public Brep CapPlanarHoles(double tolerance)
        {
            var nakedKeys = new HashSet<string>(Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => EdgeKey(e.PointAtStart, e.PointAtEnd)));
            if (nakedKeys.Count == 0) return null;
            // a cap runs each naked edge against the direction of its face's loop
            var segments = new List<Polyline>();
            foreach (var f in FaceData)
                foreach (var l in f.Loops)
                    for (int i = 0; i + 1 < l.Count; i++)
                        if (nakedKeys.Contains(EdgeKey(l[i], l[i + 1]))) segments.Add(new Polyline { l[i + 1], l[i] });
            var caps = new List<FaceData>();
            foreach (var loop in Polygons.JoinPolylines(segments, tolerance))
            {
                if (!loop.IsClosed || !Polygons.IsPlanar(loop, tolerance, out _) || Polygons.Normal(loop).Length < 1e-12) continue;
                var reference = segments.First(s => loop.Any(p => p.DistanceTo(s[0]) <= tolerance));
                int i0 = loop.FindIndex(p => p.DistanceTo(reference[0]) <= tolerance);
                bool forward = i0 >= 0 && i0 + 1 < loop.Count && loop[i0 + 1].DistanceTo(reference[1]) <= tolerance;
                if (!forward) loop.Reverse();
                caps.Add(new FaceData(new[] { loop }));
            }
            if (caps.Count == 0) return null;
            return new Brep(FaceData.Select(f => f.Copy()).Concat(caps));
        }

        private static List<Line> CutLinesOnFace(FaceData face, GeometryBase cutter, Vector3d? direction, double tol)
        {
            var result = new List<Line>();
            var plane = face.Plane;
            if (cutter is Brep b)
            {
                foreach (var cf in b.FaceData)
                {
                    var cp = cf.Plane;
                    foreach (var seg in Polygons.PlaneFaceSegments(cp, plane, new List<Polyline> { Polygons.Closed(BigSquare(face)) }, tol))
                        foreach (var (t0, t1) in Polygons.ClipToFace(seg.From, seg.To, cp, cf.Loops, tol))
                            result.Add(new Line(seg.PointAt(t0), seg.PointAt(t1)));
                }
            }
            else if (cutter is Curve c)
            {
                var dir = direction ?? plane.ZAxis;
                double dn = dir * plane.ZAxis;
                if (Math.Abs(dn) < 1e-9) return result;
                var pts = c.Pts.Select(p => p + dir * (-plane.DistanceTo(p) / dn)).ToList();
                for (int i = 0; i + 1 < pts.Count; i++) result.Add(new Line(pts[i], pts[i + 1]));
            }
            else if (cutter is Surface s)
            {
                return CutLinesOnFace(face, s.ToBrep(), direction, tol);
            }
            return result;
        }

        private static List<Point3d> BigSquare(FaceData face)
        {
            // the face's plane as a large square, to find where a cutter's plane crosses it
            var pl = face.Plane;
            var bb = new BoundingBox(face.Loops[0]);
            double r = bb.Diagonal.Length * 2 + 1;
            var c = bb.Center;
            c = pl.ClosestPoint(c);
            return new List<Point3d> { c + (-pl.XAxis - pl.YAxis) * r, c + (pl.XAxis - pl.YAxis) * r, c + (pl.XAxis + pl.YAxis) * r, c + (-pl.XAxis + pl.YAxis) * r };
        }

        private Brep[] SplitBy(IEnumerable<GeometryBase> cutters, Vector3d? direction, double tol)
        {
            var cutterList = cutters.Where(c => c != null).ToList();
            var pieces = new List<(FaceData face, int source)>();
            bool splitAny = false;
            for (int fi = 0; fi < FaceData.Count; fi++)
            {
                var face = FaceData[fi];
                var plane = face.Plane;
                var current = new List<FaceData> { face.Copy() };
                var cuts = cutterList.SelectMany(c => CutLinesOnFace(face, c, direction, tol)).ToList();
                foreach (var cut in Polygons.JoinSegments(cuts, tol))
                {
                    if (cut.IsClosed)
                    {
                        // a closed cut inside one piece cuts out its region: the region, and the piece with a hole
                        int k = current.FindIndex(c => Polygons.Open(cut).All(p => Polygons.ContainsInFace(plane, c.Loops, p, tol) > 0));
                        if (k >= 0)
                        {
                            var piece = current[k];
                            current[k] = Geometry.FaceData.Oriented(piece.Loops[0], piece.Loops.Skip(1).Concat(new[] { cut }), plane.ZAxis);
                            current.Add(Geometry.FaceData.Oriented(cut, new Polyline[0], plane.ZAxis));
                            splitAny = true;
                            continue;
                        }
                    }
                    var next = current;
                    foreach (var piece in current.ToList())
                    {
                        var parts = new List<FaceData> { piece };
                        foreach (var path in Polygons.CrossingPaths(cut, Polygons.Open(piece.Loops[0]), plane, tol))
                        {
                            var split = new List<FaceData>();
                            foreach (var part in parts)
                            {
                                var halves = Polygons.SplitPolygon(Polygons.Open(part.Loops[0]), plane, path, tol);
                                if (halves == null) { split.Add(part); continue; }
                                splitAny = true;
                                foreach (var half in halves)
                                {
                                    var half2d = half.Select(p => Polygons.To2d(plane, p)).ToList();
                                    var mine = part.Loops.Skip(1).Where(h => Polygons.Contains2d(half2d, Polygons.To2d(plane, h[0]), tol) > 0);
                                    split.Add(new FaceData(new[] { Polygons.Closed(half) }.Concat(mine)));
                                }
                            }
                            parts = split;
                        }
                        next = next.Where(c => c != piece).Concat(parts).ToList();
                    }
                    current = next;
                }
                pieces.AddRange(current.Select(c => (c, fi)));
            }
            if (!splitAny) return new Brep[0];
            if (FaceData.Count == 1) return pieces.Select(p => new Brep(new[] { p.face })).ToArray();
            // pieces of a polysurface stay joined along the edges that were not cut
            return JoinBreps(pieces.Select(p => new Brep(new[] { p.face })), tol);
        }

        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance) => SplitBy(cutters, null, intersectionTolerance);

        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance)
        {
            var result = SplitBy(cutters, null, intersectionTolerance);
            if (FaceData.Count > 1 && result.Length == 1) return new Brep[0];
            return result;
        }

        public Brep[] Split(Brep cutter, double intersectionTolerance) => Split(new[] { cutter }, intersectionTolerance);

        /// <summary>
        /// The planView argument is ignored in this stub, unlike RhinoCommon.
        /// </summary>
        public Brep[] Split(IEnumerable<GeometryBase> cutters, Vector3d normal, bool planView, double intersectionTolerance) => SplitBy(cutters, normal, intersectionTolerance);

        public static Brep CreateFromBox(BoundingBox box)
        {
            if (!box.IsValid) return null;
            var c = box.GetCorners();
            int[][] quads =
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
            };
            return new Brep(quads.Select(q => new FaceData(new[] { new Polyline(q.Select(i => c[i])) })));
        }

        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance)
        {
            var loop = new Polyline { a, b, c, d };
            return Polygons.Normal(loop).Length < 1e-12 ? null : new Brep(new[] { new FaceData(new[] { Polygons.RemoveCollinear(Polygons.Closed(loop), tolerance) }) });
        }

        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, double tolerance) =>
            Polygons.Normal(new[] { a, b, c }).Length < 1e-12 ? null : new Brep(new[] { new FaceData(new[] { new Polyline { a, b, c } }) });

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = new List<(Polyline pl, Plane plane, double area)>();
            foreach (var c in inputLoops)
            {
                if (c == null || !c.IsClosed) continue;
                var pl = Polygons.RemoveCollinear(Polygons.Closed(c.Pts), tolerance);
                if (!Polygons.IsPlanar(pl, Math.Max(tolerance, 1e-6), out var plane)) continue;
                double area = Polygons.Normal(pl).Length / 2;
                if (area <= tolerance * tolerance) continue;
                loops.Add((pl, plane, area));
            }
            if (loops.Count == 0) return null;
            loops = loops.OrderByDescending(l => l.area).ToList();
            // depth of each loop = how many larger coplanar loops contain it; even = outer, odd = hole
            var depth = new int[loops.Count];
            var parent = new int[loops.Count];
            for (int i = 0; i < loops.Count; i++)
            {
                parent[i] = -1;
                for (int j = i - 1; j >= 0; j--)
                {
                    var pj = loops[j].plane;
                    if (Math.Abs(pj.DistanceTo(loops[i].pl[0])) > tolerance || loops[j].plane.ZAxis.IsParallelTo(loops[i].plane.ZAxis, 0.01) == 0) continue;
                    var poly = Polygons.Open(loops[j].pl).Select(p => Polygons.To2d(pj, p)).ToList();
                    if (Polygons.Open(loops[i].pl).All(p => Polygons.Contains2d(poly, Polygons.To2d(pj, p), tolerance) >= 0))
                    {
                        if (parent[i] == -1 || depth[j] >= depth[parent[i]]) { parent[i] = j; depth[i] = depth[j] + 1; }
                    }
                }
            }
            var result = new List<Brep>();
            for (int i = 0; i < loops.Count; i++)
            {
                if (depth[i] % 2 == 1) continue;
                var normal = loops[i].plane.ZAxis;
                if (Polygons.Normal(loops[i].pl) * normal < 0) normal = -normal;
                var holes = Enumerable.Range(0, loops.Count).Where(k => parent[k] == i && depth[k] % 2 == 1).Select(k => loops[k].pl);
                result.Add(new Brep(new[] { Geometry.FaceData.Oriented(loops[i].pl, holes, normal) }));
            }
            return result.ToArray();
        }

        /// <summary>
        /// The tolerance is ignored in this stub: two Breps join only when an edge's endpoints
        /// agree to four decimals, and any chain of Breps sharing such edges becomes one Brep,
        /// while RhinoCommon joins edges that meet within the tolerance.
        /// </summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var breps = brepsToJoin.Where(b => b != null && b.FaceData.Count > 0).Select(b => b.DuplicateBrep()).ToList();
            if (breps.Count == 0) return null;
            var edgeSets = breps.Select(b => new HashSet<string>(b.Edges.Select(e => EdgeKey(e.PointAtStart, e.PointAtEnd)))).ToList();
            var group = Enumerable.Range(0, breps.Count).ToArray();
            Func<int, int> find = null;
            find = i => group[i] == i ? i : (group[i] = find(group[i]));
            for (int i = 0; i < breps.Count; i++)
                for (int j = i + 1; j < breps.Count; j++)
                    if (edgeSets[i].Overlaps(edgeSets[j])) group[find(i)] = find(j);
            return Enumerable.Range(0, breps.Count).GroupBy(find).Select(g => new Brep(g.SelectMany(i => breps[i].FaceData))).ToArray();
        }

        /// <summary>
        /// The union of solids that touch along whole faces: the shared faces drop out and the rest is one
        /// solid. Solids that overlap otherwise are beyond this stand-in: Rhino's failure answer (null).
        /// </summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var list = breps.Where(b => b != null).ToList();
            if (list.Count < 2 || list.Any(b => !b.IsSolid)) return null;
            var faces = list.SelectMany(b => b.FaceData).Select(f => f.Copy()).ToList();
            var keys = faces.Select(f => string.Join(";", Polygons.Open(f.Loops[0]).Select(PointKey).OrderBy(k => k, StringComparer.Ordinal))).ToList();
            var drop = new HashSet<int>();
            for (int i = 0; i < faces.Count; i++)
                for (int j = i + 1; j < faces.Count; j++)
                    if (!drop.Contains(i) && !drop.Contains(j) && keys[i] == keys[j] && faces[i].Loops.Count == 1 && faces[j].Loops.Count == 1 && faces[i].Plane.ZAxis * faces[j].Plane.ZAxis < -1 + 1e-9)
                    {
                        drop.Add(i);
                        drop.Add(j);
                    }
            if (drop.Count == 0) return null;
            var union = new Brep(faces.Where((f, i) => !drop.Contains(i)));
            union.MergeCoplanarFaces(tolerance);
            var parts = JoinBreps(new[] { union }.SelectMany(u => u.FaceData.Select(f => new Brep(new[] { f }))), tolerance);
            return parts != null && parts.All(p => p.IsSolid) && parts.Length < list.Count ? parts : null;
        }

        /// <summary>Solid Booleans are beyond this stand-in: Rhino's failure answer.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => null;

        public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane)
        {
            double tol = Polygons.DocumentTolerance;
            var segments = new List<Line>();
            var keys = new HashSet<string>();
            foreach (var f in brepToContour.FaceData)
            {
                var fp = f.Plane;
                IEnumerable<Line> lines;
                if (fp.ZAxis.IsParallelTo(sectionPlane.ZAxis, 1e-6) != 0)
                {
                    if (Math.Abs(sectionPlane.DistanceTo(fp.Origin)) > tol) continue;
                    var loopSegments = new List<Line>();
                    foreach (var l in f.Loops) loopSegments.AddRange(l.GetSegments());
                    lines = loopSegments;
                }
                else lines = Polygons.PlaneFaceSegments(sectionPlane, fp, f.Loops, tol);
                foreach (var s in lines)
                    if (keys.Add(EdgeKey(s.From, s.To))) segments.Add(s);
            }
            return Polygons.JoinSegments(segments, tol * 10).Select(p => Curve.FromPoints(p)).ToArray();
        }

        /// <summary>
        /// Start, end and loftType are ignored in this stub: curves with equal point counts are
        /// bridged by flat quads between matching points, whereas RhinoCommon lofts a surface of
        /// the given type and uses the start and end points.
        /// </summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var list = curves.Where(c => c != null).ToList();
            if (list.Count < 2 || list.Any(c => c.Pts.Count != list[0].Pts.Count)) return new Brep[0];
            var faces = new List<FaceData>();
            for (int k = 0; k + 1 < list.Count + (closed ? 1 : 0); k++)
            {
                var a = list[k].Pts; var b = list[(k + 1) % list.Count].Pts;
                for (int i = 0; i + 1 < a.Count; i++)
                {
                    var quad = new Polyline { a[i], a[i + 1], b[i + 1], b[i] };
                    var clean = Polygons.RemoveCollinear(Polygons.Closed(quad), 1e-9);
                    if (Polygons.Normal(clean).Length > 1e-12) faces.Add(new FaceData(new[] { clean }));
                }
            }
            return faces.Count == 0 ? new Brep[0] : new[] { new Brep(faces) };
        }

        /// <summary>
        /// The trimmedTriangles argument is ignored in this stub, and mesh faces with no area are
        /// dropped.
        /// </summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            if (mesh == null || mesh.Faces.Count == 0) return null;
            var faces = mesh.Faces.Select(f => new FaceData(new[] { new Polyline(f.Select(i => mesh.Vertices[i])) })).Where(f => f.Area > 1e-12);
            return new Brep(faces);
        }

        /// <summary>
        /// The offsetTolerance argument is ignored in this stub, and a face is moved or extruded
        /// along its own plane's normal only.
        /// </summary>
        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            var data = face.Data;
            var v = data.Plane.ZAxis * offsetDistance;
            if (!createSolid)
            {
                var moved = data.Copy();
                moved.Transform(Geometry.Transform.Translation(v));
                return new Brep(new[] { moved });
            }
            var solid = Extrude(data, v);
            if (bothSides) solid.Transform(Geometry.Transform.Translation(-v * 0.5));
            return solid;
        }

        /// <summary>
        /// Extend and tolerance are ignored in this stub, and outBlends and outWalls are always
        /// empty.
        /// </summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = new Brep[0];
            outWalls = new Brep[0];
            if (brep == null) return new Brep[0];
            if (!solid)
            {
                var moved = brep.FaceData.Select(f => { var c = f.Copy(); c.Transform(Geometry.Transform.Translation(f.Plane.ZAxis * distance)); return c; });
                return new[] { new Brep(moved) };
            }
            return brep.FaceData.Select(f => Extrude(f, f.Plane.ZAxis * distance)).ToArray();
        }

        /// <summary>The solid swept by a planar face along a vector, with outward normals.</summary>
        internal static Brep Extrude(FaceData face, Vector3d v)
        {
            var faces = new List<FaceData>();
            var bottom = face.Copy();
            var top = face.Copy();
            top.Transform(Geometry.Transform.Translation(v));
            bottom.Reverse();
            faces.Add(bottom);
            faces.Add(top);
            foreach (var l in face.Loops)
                for (int i = 0; i + 1 < l.Count; i++)
                    faces.Add(new FaceData(new[] { new Polyline { l[i], l[i + 1], l[i + 1] + v, l[i] + v } }));
            var b = new Brep(faces);
            if (v * face.Plane.ZAxis < 0) b.Flip();
            return b;
        }

        /// <summary>The surface swept by a polyline along a vector; a closed polyline with cap gives the solid.</summary>
        internal static Brep ExtrudeCurve(IList<Point3d> pts, Vector3d v, bool cap)
        {
            if (cap && pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= Polygons.Tolerance)
                return Extrude(new FaceData(new[] { new Polyline(pts) }), v);
            var faces = new List<FaceData>();
            for (int i = 0; i + 1 < pts.Count; i++)
                if (pts[i].DistanceTo(pts[i + 1]) > 1e-12)
                    faces.Add(new FaceData(new[] { new Polyline { pts[i], pts[i + 1], pts[i + 1] + v, pts[i] + v } }));
            return new Brep(faces);
        }
    }

    public class Surface : GeometryBase
    {
        internal Brep Owner;
        internal int Index;

        internal Surface() { }

        internal Surface(Brep owner, int index) { Owner = owner; Index = index; }

        internal FaceData Data => Owner.FaceData[Index];

        private Plane Frame => Data.Plane;

        public Interval Domain(int direction)
        {
            var frame = Frame;
            var uv = Polygons.Open(Data.Loops[0]).Select(p => Polygons.To2d(frame, p)).ToList();
            return direction == 0 ? new Interval(uv.Min(p => p.X), uv.Max(p => p.X)) : new Interval(uv.Min(p => p.Y), uv.Max(p => p.Y));
        }

        public Point3d PointAt(double u, double v) => Frame.PointAt(u, v);

        public Vector3d NormalAt(double u, double v) => Frame.ZAxis;

        public bool FrameAt(double u, double v, out Plane frame)
        {
            frame = Frame;
            frame.Origin = PointAt(u, v);
            return true;
        }

        public bool TryGetPlane(out Plane plane)
        {
            plane = Frame;
            return plane.IsValid;
        }

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var q = Polygons.To2d(Frame, testPoint);
            u = q.X; v = q.Y;
            return true;
        }

        /// <summary>The closest point of the face (its loops included), not only of its plane.</summary>
        public Point3d ClosestPoint(Point3d testPoint)
        {
            var frame = Frame;
            var onPlane = frame.ClosestPoint(testPoint);
            if (Polygons.ContainsInFace(frame, Data.Loops, onPlane, 1e-9) >= 0) return onPlane;
            var best = onPlane; double bestD = double.MaxValue;
            foreach (var l in Data.Loops)
                foreach (var seg in l.GetSegments())
                {
                    var p = seg.ClosestPoint(testPoint, true);
                    if (p.DistanceTo(testPoint) < bestD) { bestD = p.DistanceTo(testPoint); best = p; }
                }
            return best;
        }

        public Brep ToBrep() => new Brep(new[] { Data.Copy() });

        /// <summary>Direction 0 runs along u at v = constant, direction 1 along v at u = constant.</summary>
        public Curve IsoCurve(int direction, double constantParameter)
        {
            var u = Domain(0); var v = Domain(1);
            return direction == 0
                ? new LineCurve(PointAt(u.T0, constantParameter), PointAt(u.T1, constantParameter))
                : new LineCurve(PointAt(constantParameter, v.T0), PointAt(constantParameter, v.T1));
        }

        public override GeometryBase Duplicate() => new Surface(ToBrep(), 0);

        public override bool Transform(Transform xform)
        {
            Data.Transform(xform);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Data.Loops[0]);

        public Brep CreateExtrusion(Curve pathCurve, bool cap)
        {
            var v = pathCurve.PointAtEnd - pathCurve.PointAtStart;
            return cap ? Brep.Extrude(Data, v) : Brep.ExtrudeCurve(Data.Loops[0], v, false);
        }

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || direction.Length <= 0) return null;
            var b = Brep.ExtrudeCurve(profile.Pts, direction, false);
            return b.FaceData.Count == 0 ? null : new Surface(b, 0) { WholeShape = b };
        }

        internal Brep WholeShape;
    }

    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
            : base(new Brep(new[] { new FaceData(new[] { new Rectangle3d(plane, xExtents, yExtents).ToPolyline() }) }), 0) { }
    }

    public class BrepFace : Surface
    {
        internal BrepFace(Brep brep, int index) : base(brep, index) { }

        public Brep Brep => Owner;
        /// <summary>
        /// Always false in this stub; in RhinoCommon a face can be reversed relative to its
        /// underlying surface.
        /// </summary>
        public bool OrientationIsReversed => false;

        public List<BrepLoop> Loops => Data.Loops.Select((l, i) => new BrepLoop(this, l, i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner)).ToList();

        public BrepLoop OuterLoop => Loops[0];

        public Brep DuplicateFace(bool duplicateMeshes) => ToBrep();

        /// <summary>The untrimmed plane of the face, over the face's domain.</summary>
        public Surface UnderlyingSurface() => new PlaneSurface(Data.Plane, Domain(0), Domain(1));

        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            int c = Polygons.ContainsInFace(Data.Plane, Data.Loops, PointAt(u, v), Polygons.DocumentTolerance);
            return c > 0 ? PointFaceRelation.Interior : c == 0 ? PointFaceRelation.Boundary : PointFaceRelation.Exterior;
        }
    }

    namespace Collections
    {
        public class BrepFaceList : List<BrepFace>
        {
            internal BrepFaceList(IEnumerable<BrepFace> faces) : base(faces) { }

            /// <summary>Planar faces have no kinks: nothing to split.</summary>
            public bool SplitKinkyFaces() => true;

            /// <summary>
            /// Does nothing and returns true in this stub, like the overload above, while
            /// RhinoCommon splits faces at kinks sharper than the given tolerance.
            /// </summary>
            public bool SplitKinkyFaces(double kinkTolerance) => true;
        }
    }

    public class BrepLoop
    {
        private readonly Polyline _loop;

        internal BrepLoop(BrepFace face, Polyline loop, BrepLoopType type)
        {
            Face = face;
            _loop = loop;
            LoopType = type;
        }

        public BrepFace Face { get; }
        public BrepLoopType LoopType { get; }
        public Curve To3dCurve() => new PolylineCurve(_loop);
    }

    public class BrepEdge : Curve
    {
        internal int FaceCount;

        internal BrepEdge(Point3d a, Point3d b) : base(new[] { a, b }, true) { }

        public EdgeAdjacency Valence => FaceCount == 1 ? EdgeAdjacency.Naked : FaceCount == 2 ? EdgeAdjacency.Interior : FaceCount > 2 ? EdgeAdjacency.NonManifold : EdgeAdjacency.None;

        public Curve EdgeCurve => new LineCurve(PointAtStart, PointAtEnd);
    }

    public class BrepVertex
    {
        internal BrepVertex(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; }
    }

    public class Extrusion : Surface
    {
        private Brep _shape;

        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out var plane)) return null;
            var shape = Brep.ExtrudeCurve(planarCurve.Pts, plane.ZAxis * height, cap);
            return shape.FaceData.Count == 0 ? null : new Extrusion { _shape = shape, Owner = shape, Index = 0 };
        }

        public new Brep ToBrep() => _shape.DuplicateBrep();

        public override GeometryBase Duplicate() => new Extrusion { _shape = _shape.DuplicateBrep(), Owner = _shape, Index = 0 };

        public override bool Transform(Transform xform) => _shape.Transform(xform);

        public override BoundingBox GetBoundingBox(bool accurate) => _shape.GetBoundingBox(accurate);
    }

    public class Mesh : GeometryBase
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<int[]> Faces { get; } = new List<int[]>();

        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            m.Vertices.AddRange(Vertices);
            m.Faces.AddRange(Faces.Select(f => f.ToArray()));
            return m;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform * Vertices[i];
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices);
    }

    public class TextEntity : GeometryBase
    {
        public string PlainText { get; set; } = "";
        public string Text { get => PlainText; set => PlainText = value; }
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double TextHeight { get; set; } = 1.0;

        public override GeometryBase Duplicate() => (TextEntity)MemberwiseClone();

        public override bool Transform(Transform xform)
        {
            var p = Plane;
            p.Transform(xform);
            Plane = p;
            return true;
        }

        /// <summary>The text's box: each character taken as 0.6 of the height wide.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            double w = 0.6 * TextHeight * Math.Max(1, PlainText.Length);
            return new BoundingBox(new[] { Plane.PointAt(0, 0), Plane.PointAt(w, 0), Plane.PointAt(w, TextHeight), Plane.PointAt(0, TextHeight) });
        }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null || brep.FaceData.Count == 0) return null;
            double area = brep.FaceData.Sum(f => f.Area);
            if (area <= 0) return null;
            var c = brep.FaceData.Aggregate(Vector3d.Zero, (s, f) => s + new Vector3d(f.Centroid) * f.Area) / area;
            return new AreaMassProperties { Area = area, Centroid = new Point3d(c) };
        }

        public static AreaMassProperties Compute(Surface surface) => surface == null ? null : Compute(surface.ToBrep());

        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var f = new FaceData(new[] { new Polyline(closedPlanarCurve.Pts) });
            return f.Area <= 0 ? null : new AreaMassProperties { Area = f.Area, Centroid = f.Centroid };
        }
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>
        /// In this stub the centroid is the centre of the outer loops' bounding box, not the volume
        /// centroid that RhinoCommon computes; the two differ for any solid that is not symmetric.
        /// </summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            double v = brep.SignedVolume();
            var c = new BoundingBox(brep.FaceData.SelectMany(f => f.Loops[0])).Center;
            return new VolumeMassProperties { Volume = Math.Abs(v), Centroid = c };
        }
    }

    /// <summary>
    /// Lays the faces of a Brep flat. Only a Brep whose faces share one plane can be laid flat here;
    /// unrolling anything else is beyond this stand-in and gives Rhino's failure answer (nothing).
    /// </summary>
    public class Unroller
    {
        private readonly Brep _brep;
        private readonly List<Curve> _following = new List<Curve>();

        public Unroller(Brep brep) { _brep = brep; }

        /// <summary>
        /// Stored but never read by PerformUnroll in this stub, whereas RhinoCommon uses it to
        /// choose between exploded and joined output.
        /// </summary>
        public bool ExplodeOutput { get; set; }

        public void AddFollowingGeometry(Curve curve)
        {
            if (curve != null) _following.Add(curve);
        }

        /// <summary>
        /// UnrolledPoints and unrolledDots always stay empty in this stub.
        /// </summary>
        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextEntity[] unrolledDots)
        {
            unrolledCurves = new Curve[0];
            unrolledPoints = new Point3d[0];
            unrolledDots = new TextEntity[0];
            if (_brep == null || _brep.FaceData.Count == 0) return new Brep[0];
            var plane = _brep.FaceData[0].Plane;
            bool flat = _brep.FaceData.All(f => f.Plane.ZAxis.IsParallelTo(plane.ZAxis, 1e-6) == 1 && Math.Abs(plane.DistanceTo(f.Plane.Origin)) < 1e-6);
            if (!flat) return new Brep[0];
            var xf = Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY);
            var result = _brep.DuplicateBrep();
            result.Transform(xf);
            unrolledCurves = _following.Select(c => { var d = c.DuplicateCurve(); d.Transform(xf); return d; }).ToArray();
            return new[] { result };
        }
    }
}
