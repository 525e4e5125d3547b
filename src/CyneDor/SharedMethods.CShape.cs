/*
 * Geometry helpers for Grasshopper data trees of wall pieces. They sort outline polylines by
 * vertex count and corner angles, split flattened walls with cut curves and drop pieces whose
 * centres match given outlines, and cap the pieces and drop single-face sheets. They also close
 * open pieces by lofting matching horizontal edges, pick the largest and second-largest face per
 * branch, extrude faces by the material thickness, and lay breps flat on the XY plane. Every
 * method walks its input branch by branch and writes results under the same GH_Path, except where
 * LowerBranch, UpperBranch or appended indices re-key them. The only shared value is the Tol()
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        // 自定义接口：返回无效轮廓（原 UnvalidCrv）
        internal static DataTree<Curve> UnvalidCrv(
            DataTree<Curve> final_cut,
            DataTree<Brep> srf_new,
            double wall_material_thickness)
        {
            // The surfaces are first cut by the curves and turned into curves by the shared
            // helpers; only those results are classified, and each result keeps its source branch
            // path.
            DataTree<Curve> converted = BrepToLine(CutSurface(srf_new, final_cut));
            DataTree<Curve> unvalid = new DataTree<Curve>();

            foreach (GH_Path path in converted.Paths)
            {
                List<Curve> list = converted.Branch(path);
                foreach (Curve crv in list)
                {
                    Polyline poly;
                    // Curves that are not polylines are never added to the result, whatever their
                    // shape.
                    if (!crv.TryGetPolyline(out poly))
                        continue;
                    // For a closed polyline the last point repeats the first, so cnt is the number
                    // of distinct corners: a closed rectangle holds 5 points and gives cnt = 4.
                    int cnt = poly.Count - 1;

                    // Three-corner outlines are added straight away, with no angle or shape test.
                    if (cnt == 3)
                    {
                        unvalid.Add(crv, path);
                        continue;
                    }

                    bool isUnvalid = false;
                    // A four-corner outline is kept out of the result when every corner is within
                    // tolerance of a right angle; only when some corner is not does IsSquareLike
                    // decide.
                    if (cnt == 4)
                    {
                        bool valid = true;
                        for (int i = 0; i < cnt; i++)
                        {
                            // Wrapping with modulo cnt makes the previous vertex of corner 0 the
                            // last distinct corner, so the repeated closing point is never used.
                            Point3d p0 = poly[(i - 1 + cnt) % cnt];
                            Point3d p1 = poly[i];
                            Point3d p2 = poly[(i + 1) % cnt];
                            Vector3d v0 = (p1 - p0);
                            Vector3d v1 = (p2 - p1);
                            v0.Unitize(); v1.Unitize();
                            // The edge directions are unit vectors, so their dot product is the
                            // cosine of the turn angle; above 0.05 means the corner is off 90
                            // degrees by roughly three degrees or more.
                            if (Math.Abs(v0 * v1) > 0.05)
                            {
                                valid = IsSquareLike(poly, out _);
                                break;
                            }
                        }
                        isUnvalid = valid;
                    }
                    else
                    {
                        // Outlines with five or more corners (or fewer than three) go only through
                        // IsSquareLike.
                        isUnvalid = IsSquareLike(poly, out _);
                    }

                    // The curve is added when the test above came out false, so a 5-point closed
                    // rectangle with exact right angles is left out.
                    if (!isUnvalid)
                        unvalid.Add(crv, path);
                }
            }

            return unvalid;
        }

        // 自定义接口：Rhino 切割墙体（原 Cut_flattenWall method）
        internal static (DataTree<Point3d>, DataTree<Point3d>, DataTree<Brep> outputBrep)
            Cut_flattenWall(
                DataTree<Brep> flattenedWall,
                DataTree<Curve> final_cut,
                DataTree<Curve> unvalidCrv)
        {
            // 第一次切割
            DataTree<Brep> cutted1 = new DataTree<Brep>();
            // cutted1 collects walls that need no filtering (no cutters, or a split that failed);
            // cutted2 holds split pieces that are checked against the outline centres below.
            DataTree<Brep> cutted2 = new DataTree<Brep>();
            foreach (GH_Path path in flattenedWall.Paths)
            {
                // Branch returns null when final_cut has no branch at this path, which is treated
                // like an empty cutter list.
                List<Curve> list_offset = final_cut.Branch(path);
                foreach (Brep skewBrep in flattenedWall.Branch(path))
                {
                    if (list_offset == null || list_offset.Count == 0)
                    {
                        cutted1.Add(skewBrep, path);
                    }
                    else
                    {
                        // The curves are projected along world Z onto the brep to split it, so
                        // cutters only need to match the wall in plan.
                        var parts = skewBrep.Split((IEnumerable<GeometryBase>)list_offset, Vector3d.ZAxis, false, Tol());
                        if (parts == null || parts.Length == 0)
                        {
                            cutted1.Add(skewBrep, path);
                        }
                        else
                        {
                            foreach (var p in parts)
                            {
                                cutted2.Add(p, path);
                            }
                        }
                    }
                }
            }

            // 计算无效池中每个点的中心
            DataTree<Point3d> ptsFromUnvalidCrv = new DataTree<Point3d>();
            // Each outline is reduced to the centre of its XY bounding box; curves that are not
            // polylines contribute no point.
            foreach (GH_Path path in unvalidCrv.Paths)
            {
                foreach (Curve crv in unvalidCrv.Branch(path))
                {
                    Polyline poly;
                    if (!crv.TryGetPolyline(out poly))
                        continue;
                    double minX = double.MaxValue, maxX = double.MinValue;
                    double minY = double.MaxValue, maxY = double.MinValue;
                    foreach (Point3d p in poly)
                    {
                        if (p.X < minX) minX = p.X;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Y > maxY) maxY = p.Y;
                    }
                    // Z is forced to 0 so the match below works in plan regardless of the
                    // outline's height.
                    Point3d c = new Point3d((minX + maxX) / 2, (minY + maxY) / 2, 0);
                    ptsFromUnvalidCrv.Add(c, path);
                }
            }

            // 计算切割后墙体的中心
            DataTree<Point3d> brepCenters = new DataTree<Point3d>();
            foreach (GH_Path path in cutted2.Paths)
            {
                foreach (Brep b in cutted2.Branch(path))
                {
                    // Piece centres use the same XY bounding-box rule over the brep vertices, so a
                    // piece and the outline that produced it share one centre.
                    double minX = double.MaxValue, maxX = double.MinValue;
                    double minY = double.MaxValue, maxY = double.MinValue;
                    foreach (BrepVertex v in b.Vertices)
                    {
                        var pt = v.Location;
                        if (pt.X < minX) minX = pt.X;
                        if (pt.X > maxX) maxX = pt.X;
                        if (pt.Y < minY) minY = pt.Y;
                        if (pt.Y > maxY) maxY = pt.Y;
                    }
                    Point3d c = new Point3d((minX + maxX) / 2, (minY + maxY) / 2, 0);
                    brepCenters.Add(c, path);
                }
            }

            // 筛掉无效池中对应的墙体
            foreach (GH_Path path in cutted2.Paths)
            {
                var breps = cutted2.Branch(path);
                // ptsList[i] lines up with breps[i] because both were filled by walking the same
                // cutted2 branch in the same order.
                var ptsList = brepCenters.Branch(path);
                var uptsList = ptsFromUnvalidCrv.Branch(path);

                for (int i = 0; i < breps.Count; i++)
                {
                    bool skip = false;
                    if (uptsList != null)
                    {
                        foreach (Point3d up in uptsList)
                        {
                            // A piece is dropped when its plan centre lies within Tol() of any
                            // outline centre in the same path; outlines in other paths never
                            // remove it.
                            if (ptsList[i].DistanceTo(up) < Tol())
                            { skip = true; break; }
                        }
                    }
                    if (!skip)
                    {
                        cutted1.Add(breps[i], path);
                    }
                }
            }

            // Both point trees are returned next to the kept breps, so callers can inspect the
            // centres used for matching.
            return (ptsFromUnvalidCrv, brepCenters, cutted1);
        }

        // 自定义接口：Cap 处理 Brep（原 Cap1 method）
        internal static DataTree<Brep> CapBrep(DataTree<Brep> flattenedWall_cutted)
        {
            DataTree<Brep> cb2 = new DataTree<Brep>();
            DataTree<Brep> cb_tmp = new DataTree<Brep>();

            // 盖面处理
            foreach (GH_Path path in flattenedWall_cutted.Paths)
            {
                foreach (Brep b in flattenedWall_cutted.Branch(path))
                {
                    // When capping gives null the uncapped brep is passed on, so no input is lost
                    // at this step.
                    Brep capped = b.CapPlanarHoles(Tol());
                    if (capped != null) cb_tmp.Add(capped, path);
                    else cb_tmp.Add(b, path);
                }
            }

            // 筛掉平板
            foreach (GH_Path path in cb_tmp.Paths)
            {
                foreach (Brep b in cb_tmp.Branch(path))
                {
                    // A brep with one face is a lone sheet with nothing to close, so only breps of
                    // two or more faces are output.
                    if (b.Faces.Count > 1)
                        cb2.Add(b, path);
                }
            }

            return cb2;
        }

        // 自定义接口：删掉开放面并闭合（原 Closed_OpenBrep method）
        internal static DataTree<Brep> ClosedOpenBrep(DataTree<Brep> capBrep)
        {
            DataTree<Brep> wall = new DataTree<Brep>();
            DataTree<Brep> wideLacks = new DataTree<Brep>();

            // 分离封闭与开放体
            foreach (GH_Path path in capBrep.Paths)
            {
                foreach (Brep b in capBrep.Branch(path))
                {
                    // Closed solids skip the repair and are merged back only at the end.
                    if (b.IsSolid) wall.Add(b, path);
                    else wideLacks.Add(b, path);
                }
            }

            // 收集开放体的水平外露边
            var stepCrv = new DataTree<Curve>();
            foreach (GH_Path path in wideLacks.Paths)
            {
                foreach (Brep b in wideLacks.Branch(path))
                {
                    foreach (BrepEdge e in b.Edges)
                    {
                        // Only naked edges of open breps are used, and an edge counts as
                        // horizontal when the unit chord from its start to its end has a Z part
                        // under 0.01.
                        if (e.Valence == EdgeAdjacency.Naked)
                        {
                            Vector3d dir = e.PointAtEnd - e.PointAtStart;
                            dir.Unitize();
                            if (Math.Abs(dir.Z) < 0.01)
                                stepCrv.Add(e.EdgeCurve, path);
                        }
                    }
                }
            }

            var tempSolids = new DataTree<Brep>();
            foreach (GH_Path path in stepCrv.Paths)
            {
                var list = stepCrv.Branch(path);
                // used marks edges already placed in a group, so each edge is lofted at most once
                // per branch.
                var used = new List<bool>(new bool[list.Count]);
                int idx = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    if (used[i]) continue;
                    // Each group gets its own child path (path plus idx) so its lofts stay apart
                    // until LowerBranch re-keys them.
                    GH_Path gp = path.AppendElement(idx);
                    List<Curve> pair = new List<Curve>();
                    Point3d p0 = new Point3d(list[i].PointAtStart.X, list[i].PointAtStart.Y, 0);
                    Point3d p1 = new Point3d(list[i].PointAtEnd.X, list[i].PointAtEnd.Y, 0);
                    // j starts at 0, so edge i matches itself and is always the first member of
                    // its own group.
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (used[j]) continue;
                        Point3d q0 = new Point3d(list[j].PointAtStart.X, list[j].PointAtStart.Y, 0);
                        Point3d q1 = new Point3d(list[j].PointAtEnd.X, list[j].PointAtEnd.Y, 0);
                        // Edges are matched in plan only, endpoints compared at Z = 0 in either
                        // direction, so stacked edges over the same line fall into one group.
                        if ((p0.DistanceTo(q0) < Tol() && p1.DistanceTo(q1) < Tol()) ||
                            (p0.DistanceTo(q1) < Tol() && p1.DistanceTo(q0) < Tol()))
                        {
                            pair.Add(list[j]);
                            used[j] = true;
                        }
                    }
                    // Sorting by start height puts stacked edges bottom to top, so each pair below
                    // joins vertically adjacent edges.
                    pair.Sort((a, b) => a.PointAtStart.Z.CompareTo(b.PointAtStart.Z));
                    // Edges are lofted in pairs (0 with 1, 2 with 3); with an odd count the top
                    // edge is left unpaired.
                    for (int k = 0; k + 1 < pair.Count; k += 2)
                    {
                        var c0 = pair[k]; var c1 = pair[k + 1];
                        // If c1 runs the other way, its end lies nearer c0's start, so it is
                        // reversed to keep the lofted strip from twisting.
                        if (c0.PointAtStart.DistanceTo(c1.PointAtEnd) < c0.PointAtStart.DistanceTo(c1.PointAtStart))
                            c1.Reverse();
                        var loft = Brep.CreateFromLoft(new List<Curve> { c0, c1 },
                            Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
                        if (loft != null)
                            foreach (var b in loft) tempSolids.Add(b, gp);
                    }
                    idx++;
                }
            }

            // 合并并恢复原有
            var upper = LowerBranch<Brep>(tempSolids);
            // The loft strips are moved back beside the open breps they close, so each branch can
            // be joined into one piece.
            wideLacks.MergeTree(upper);
            var joined = new DataTree<Brep>();
            foreach (GH_Path p in wideLacks.Paths)
            {
                // A path whose join returns null gives no output for that branch.
                var joints = Brep.JoinBreps(wideLacks.Branch(p), Tol());
                if (joints != null)
                    foreach (var b in joints)
                        joined.Add(b, p);
            }
            // The untouched solids are added back only after joining, so they never take part in
            // the join.
            joined.MergeTree(wall);

            // 最终输出
            DataTree<Brep> finalCtr = new DataTree<Brep>();
            foreach (GH_Path p in joined.Paths)
            {
                foreach (Brep b in joined.Branch(p))
                {
                    // Coplanar faces are merged in place on each brep before output.
                    b.MergeCoplanarFaces(Tol());
                    finalCtr.Add(b, p);
                }
            }
            return finalCtr;
        }

        // 自定义接口：Rhino 选取并整理宽面与窄面（原 WideSrf method）
        internal static (DataTree<Brep> wide, DataTree<Brep> narrow) WideSrf(DataTree<Brep> capBrep, double wall_material_thickness)
        {
            // The branch is first raised by UpperBranch, then only the mid tree of
            // AngleCalculation is searched for faces.
            DataTree<Brep> lower = AngleCalculation(UpperBranch<Brep>(capBrep)).mid;
            DataTree<Brep> wide = new DataTree<Brep>();
            DataTree<Brep> narrow = new DataTree<Brep>();

            foreach (GH_Path gp in lower.Paths)
            {
                var breps = lower.Branch(gp);
                var candidates = new List<Brep>();

                foreach (Brep b in breps)
                {
                    var horiz = new List<BrepEdge>();
                    var vert = new List<BrepEdge>();
                    foreach (var e in b.Edges)
                    {
                        Vector3d dir = e.PointAtEnd - e.PointAtStart;
                        dir.Unitize();
                        // A unit edge chord with a Z part under 0.01 is treated as horizontal, any
                        // other edge as vertical.
                        if (Math.Abs(dir.Z) < 0.01) horiz.Add(e);
                        else vert.Add(e);
                    }
                    // A face without exactly two horizontal and two vertical edges stays a
                    // candidate without the thickness test.
                    if (horiz.Count != 2 || vert.Count != 2)
                    {
                        candidates.Add(b);
                        continue;
                    }
                    bool skip = false;
                    // A four-edge face with a horizontal edge as long as the material thickness
                    // (within Tol()) is an edge strip, not a wall face, and is left out.
                    foreach (var v in horiz)
                        if (Math.Abs(v.GetLength() - wall_material_thickness) < Tol()) { skip = true; break; }
                    if (!skip) candidates.Add(b);
                }

                // If every face in the branch was left out, all faces of the branch are ranked
                // instead.
                var source = candidates.Count > 0 ? candidates : breps;
                // The comparator compares the second area to the first, giving largest area first;
                // a face whose area cannot be computed ranks as area 0.
                source.Sort((a, z) =>
                {
                    var pa = AreaMassProperties.Compute(a); var pb = AreaMassProperties.Compute(z);
                    double aArea = pa != null ? pa.Area : 0;
                    double aLarge = pb != null ? pb.Area : 0;
                    return aLarge.CompareTo(aArea);
                });

                int count = source.Count;
                // With areas 12, 9 and 3 the wide face is 12 and the narrow is 9; a branch with
                // one face uses that face for both.
                int second = (count >= 2) ? 1 : 0;

                wide.Add(source[0], gp);
                narrow.Add(source[second], gp);
            }

            // Both outputs go through LowerBranch, so their paths drop back from the level added
            // by UpperBranch above.
            DataTree<Brep> wides = LowerBranch(wide);
            DataTree<Brep> narrows = LowerBranch(narrow);
            return (wides, narrows);
        }

        // 自定义接口：从宽面拉伸形成墙体（原 Extrude_wall method）
        internal static DataTree<Brep> ExtrudeWideSrf_wall(
            DataTree<Brep> wideSrf,
            double wall_material_thickness)
        {
            // 先初始化输出，避免后续对未赋值的 extrudeSrf_wall 做写操作
            DataTree<Brep> extrudeSrf_wall = new DataTree<Brep>();
            DataTree<Brep> orientedBreps = new DataTree<Brep>();

            // —— 1. 拉伸宽面成墙体片段 —— //
            foreach (GH_Path path in wideSrf.Paths)
            {
                foreach (Brep b in wideSrf.Branch(path))
                {
                    BrepFace face = b.Faces[0];
                    // The normal is taken at the surface point nearest the face's bounding-box
                    // centre, which stays on the face even when it is trimmed.
                    face.ClosestPoint(face.GetBoundingBox(false).Center, out double u, out double v);
                    Vector3d normal = face.NormalAt(u, v);
                    normal.Unitize();
                    // Extruding against the normal places the new thickness behind the face,
                    // measured along the negative normal by wall_material_thickness.
                    Vector3d vec = -normal * wall_material_thickness;
                    // Only the first face is extruded, along a line from the origin, and the
                    // boolean argument asks for a capped result.
                    var extruded = b.Faces[0].CreateExtrusion(new LineCurve(Point3d.Origin, Point3d.Origin + vec), true);
                    if (extruded != null)
                        orientedBreps.Add(extruded, path);
                }
            }

            // —— 2. 拆分底层并做合并还原逻辑 —— //
            DataTree<Brep> lower = LowerBranch(orientedBreps);

            // —— 如果每个分支都只有 1 个 Brep，就不再分离重叠／合并管线，直接原样输出 —— //
            if (!lower.Paths.Any(p => lower.Branch(p).Count >= 2))
            {
                // A branch with at most one extrusion cannot overlap another, so the tree is
                // output as it is with no union or face merge.
                foreach (GH_Path pth in lower.Paths)
                    foreach (Brep b in lower.Branch(pth))
                        extrudeSrf_wall.Add(b, pth);
                return extrudeSrf_wall;
            }


            // separate into overlapping vs. non‑overlapping
            DataTree<Brep> overlapping = new DataTree<Brep>();
            DataTree<Brep> nonoverlapping = new DataTree<Brep>();

            // Within a path every pair of extrusions is tested, and a piece is flagged once it
            // shares a face with any other.
            foreach (GH_Path path in lower.Paths)
            {
                var group = lower.Branch(path);
                int n = group.Count;
                var flags = new List<bool>(new bool[n]);

                for (int i = 0; i < n; i++)
                {
                    for (int j = i + 1; j < n; j++)
                    {
                        var bbox_i = group[i].GetBoundingBox(false);
                        var bbox_j = group[j].GetBoundingBox(false);
                        bbox_i.Inflate(Tol());
                        // The inflated bounding box of i holding either corner of j's box is a
                        // quick pre-test before the costlier face comparison.
                        if (bbox_i.Contains(bbox_j.Min) || bbox_i.Contains(bbox_j.Max))
                        {
                            bool shareFace = false;
                            foreach (BrepFace fi in group[i].Faces)
                            {
                                if (shareFace) break;
                                foreach (BrepFace fj in group[j].Faces)
                                {
                                    var tempI = fi.DuplicateFace(false);
                                    var tempJ = fj.DuplicateFace(false);
                                    var vertsI = tempI.Vertices.Select(v => v.Location).ToList();
                                    var vertsJ = tempJ.Vertices.Select(v => v.Location).ToList();
                                    // Two faces count as shared when they have the same number of
                                    // vertices and each vertex of the first is within Tol() of
                                    // some vertex of the second.
                                    if (vertsI.Count == vertsJ.Count &&
                                        vertsI.All(vi => vertsJ.Any(vj => vi.DistanceTo(vj) < Tol())))
                                    {
                                        // Both pieces of a shared-face pair are flagged, so each
                                        // goes to the union and not to the pass-through list.
                                        flags[i] = flags[j] = true;
                                        shareFace = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                for (int i = 0; i < n; i++)
                {
                    if (flags[i]) overlapping.Add(group[i], path);
                    else nonoverlapping.Add(group[i], path);
                }
            }

            var overlapUnions = new DataTree<Brep>();
            foreach (GH_Path path in overlapping.Paths)
            {
                var group = overlapping.Branch(path);
                // If the boolean union yields nothing the flagged pieces are joined instead; if
                // both return null that path has no union output.
                var uni = Brep.CreateBooleanUnion(group, Tol());
                if (uni == null || uni.Length == 0)
                    uni = Brep.JoinBreps(group, Tol());
                if (uni != null)
                    foreach (Brep b in uni) overlapUnions.Add(b, path);
            }

            // Pieces with no shared face rejoin the unions under their own paths.
            overlapUnions.MergeTree(nonoverlapping);

            foreach (GH_Path path in overlapUnions.Paths)
                foreach (Brep b in overlapUnions.Branch(path))
                {
                    // Merging coplanar faces in place removes the seams left where united pieces
                    // met.
                    b.MergeCoplanarFaces(Tol());
                    extrudeSrf_wall.Add(b, path);
                }

            return extrudeSrf_wall;
        }

        // 自定义接口：拉伸宽面（原 ExtrudeSrf method）
        /// <summary>
        /// 仅将宽面沿法线反向拉伸材料厚度，不做片段合并与切割。
        /// </summary>
        internal static DataTree<Brep> ExtrudeSrf(
            DataTree<Brep> wideSrf,
            double wall_material_thickness)
        {
            var orientedBreps = new DataTree<Brep>();

            // —— 1. 拉伸宽面成墙体片段 —— //
            foreach (GH_Path path in wideSrf.Paths)
            {
                foreach (Brep b in wideSrf.Branch(path))
                {
                    var face = b.Faces[0];
                    // Same face normal and extrusion as ExtrudeWideSrf_wall, so the two methods
                    // give matching slabs before any merging.
                    face.ClosestPoint(face.GetBoundingBox(false).Center, out double u, out double v);
                    var normal = face.NormalAt(u, v);
                    normal.Unitize();
                    Vector3d vec = -normal * wall_material_thickness;
                    var extruded = b.Faces[0].CreateExtrusion(new LineCurve(Point3d.Origin, Point3d.Origin + vec), true);
                    if (extruded != null)
                        orientedBreps.Add(extruded, path);
                }
            }


            return orientedBreps;
        }

        /// <summary>
        /// Lays each brep flat: the plane of its first face ends up on the XY plane, its longest
        /// edge along +X, and its lowest point at Z = 0; inputs are duplicated, so the source breps
        /// are left unchanged.
        /// </summary>
        internal static DataTree<Brep> FlattenBreps(DataTree<Brep> wideSrf_final)
        {
            var wallBakePlane = new DataTree<Brep>();
            foreach (GH_Path path in wideSrf_final.Paths)
            {
                foreach (Brep b in wideSrf_final.Branch(path))
                {
                    Brep dup = b.DuplicateBrep();
                    BrepFace face = dup.Faces[0];

                    // 使用参数区间中点取得平面法线
                    Plane fp;
                    // The frame at the middle of both parameter domains gives the face plane used
                    // to pick the rotation.
                    face.FrameAt(face.Domain(0).Mid, face.Domain(1).Mid, out fp);
                    Vector3d n = fp.Normal;

                    // A normal within Tol() of plus or minus Z means the face is already
                    // horizontal, so only a drop to Z = 0 and a turn about Z are needed.
                    if (Math.Abs(n * Vector3d.ZAxis) > 1.0 - Tol())
                    {
                        // 水平面时：平移到 Z=0 并绕 Z 轴旋转使最长边水平
                        double zMin = dup.GetBoundingBox(true).Min.Z;
                        dup.Transform(Transform.Translation(new Vector3d(0, 0, -zMin)));
                        BrepEdge longest = dup.Edges.OrderByDescending(e => e.GetLength()).First();
                        Vector3d dir = longest.PointAtEnd - longest.PointAtStart;
                        dir.Unitize();
                        double ang = Math.Atan2(dir.Y, dir.X);
                        // The turn undoes the edge's plan angle: an edge pointing along +Y gives
                        // Atan2(1, 0) = pi/2, and rotating by -pi/2 turns it onto +X.
                        dup.Transform(Transform.Rotation(-ang, Vector3d.ZAxis, Point3d.Origin));
                    }
                    else
                    {
                        // 非水平面：先将面法线旋转到 Z，再绕 Z 轴二次校准，最后将板底对齐到 Z=0
                        // 1) 全局旋转面法线到 Z
                        var tr1 = Transform.Rotation(n, Vector3d.ZAxis, Point3d.Origin);
                        // Rotating the normal onto Z about the origin lays the face flat but may
                        // leave it at any height and turned in plan.
                        dup.Transform(tr1);

                        // 2) 计算最长边在 XY 平面上的方向
                        BrepEdge longest = dup.Edges.OrderByDescending(e => e.GetLength()).First();
                        Vector3d dir = longest.PointAtEnd - longest.PointAtStart;
                        dir.Unitize();

                        // 3) 绕 Z 轴反旋转，使其方向对齐 X
                        double ang = Math.Atan2(dir.Y, dir.X);
                        var tr2 = Transform.Rotation(-ang, Vector3d.ZAxis, Point3d.Origin);
                        dup.Transform(tr2);

                        // 4) 将板底对齐到 Z=0
                        double zMin = dup.GetBoundingBox(true).Min.Z;
                        // The drop to Z = 0 comes last because both rotations above turn the brep
                        // about the origin and can move it in height.
                        dup.Transform(Transform.Translation(new Vector3d(0, 0, -zMin)));
                    }

                    wallBakePlane.Add(dup, path);
                }
            }
            return wallBakePlane;
        }
    }
}
