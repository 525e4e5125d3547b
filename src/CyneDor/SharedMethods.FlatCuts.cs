/*
 * Turns outline, inner-curve and start-point trees into flat cut curves, with each method
 * returning Grasshopper data trees keyed by GH_Path. Every step reads the trees it is given by
 * those same paths, so a branch missing from one tree means its curves are skipped or passed
 * through unchanged. BaseCut_obtuse builds raw (index, curve) base cuts. CutLines_acute and
 * CutLines_obtuse match those base cuts against new cut lines grown from start points projected
 * onto the outline, and CleanRightCut drops right-angle cuts that meet them. IsElseBrep,
 * ElseBrepCut, ReplaceDumpCrv and FinalCut_beforeSquare have matching path shapes and together
 * replace side-by-side collinear cuts in irregular regions with joining edges; ReplaceSquareCut
 * then cuts the surface with the result and adds extension lines in slanted four-sided pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Pairs each base cut with the new cut line whose start tangent is closest in direction to
        /// the base cut's start tangent, writing the base and then its match into the same path of
        /// acute_cut. The projected start points are returned alongside.
        /// </summary>
        internal static (DataTree<Point3d> startOnOutline, DataTree<Curve> acute_cut)
            CutLines_acute(DataTree<(Point3d, int, int, Polyline)> StartPt_info,
                            DataTree<Curve> outline,
                            DataTree<Brep> srf,
                            DataTree<Point3d> StartPt,
                            DataTree<(int, Curve)> baseCut)
        {
            // Each tuple carries its tree path, the start point info and the closest point on the
            // outline polyline; only the path and closest point go into the returned start-point
            // tree.
            var startPtOnOutlinePoly = ClosestPtOnPoly(StartPt_info, outline);
            var startOnOutline = new DataTree<Point3d>();
            foreach (var (path, ptInfo, closestPt) in startPtOnOutlinePoly)
            {
                startOnOutline.Add(closestPt, path);
            }

            // Each branch of cutlines_new holds (index, curve list) pairs; the index is what base
            // cuts are matched against below, and the lists are the candidates.
            var cutlines_new = Cutlines_new(StartPt_info, startPtOnOutlinePoly, srf);
            var cutlines_new_flat = new DataTree<Curve>();
            for (int i = 0; i < cutlines_new.BranchCount; i++)
            {
                var path = cutlines_new.Paths[i];
                foreach (var item in cutlines_new.Branches[i])
                {
                    cutlines_new_flat.AddRange(item.Item2, path);
                }
            }

            var acute_cut = new DataTree<Curve>();
            for (int i = 0; i < baseCut.BranchCount; i++)
            {
                var path = baseCut.Paths[i];
                var baseBranch = baseCut.Branch(path);
                // Base and new cut trees are aligned by path, not by branch position, so a base
                // branch with no matching path in cutlines_new produces nothing.
                var idx = cutlines_new.Paths.IndexOf(path);
                if (idx == -1) continue;
                var cutBranch = cutlines_new.Branches[idx];

                foreach (var b in baseBranch)
                {
                    var baseIdx = b.Item1;
                    var baseCrv = b.Item2;
                    // FirstOrDefault on a tuple yields a default tuple whose curve list is null
                    // when no entry has this index, which is what the null test catches.
                    var candidates = cutBranch.FirstOrDefault(p => p.Item1 == baseIdx).Item2;
                    if (candidates == null) continue;

                    Curve best = null;
                    double bestAngle = double.MaxValue;
                    foreach (var c in candidates)
                    {
                        // Curves shorter than Tol() are left out of the angle comparison; if the
                        // base curve itself is that short every candidate is skipped, best stays
                        // null and the base cut is dropped.
                        if (baseCrv.GetLength() < Tol() || c.GetLength() < Tol()) continue;
                        // VectorAngle returns radians from 0 to π, so the smallest value is the
                        // candidate starting most nearly in the base direction. For candidates at
                        // 0.3 and 1.2 rad from the base, the 0.3 one wins.
                        double ang = Vector3d.VectorAngle(baseCrv.TangentAtStart, c.TangentAtStart);
                        if (ang < bestAngle)
                        {
                            bestAngle = ang;
                            best = c;
                        }
                    }

                    if (best != null)
                    {
                        acute_cut.Add(baseCrv, path);
                        acute_cut.Add(best, path);
                        // The candidate list comes straight from a cutlines_new branch, so
                        // removing the winner changes it in place and a later base cut with the
                        // same index in this branch cannot pick the same curve again.
                        candidates.Remove(best);
                    }
                }
            }

            return (startOnOutline, acute_cut);
        }

        /// <summary>
        /// Merges outer and inner curves into one tree so EveryPt and LineToBrep both see all of
        /// them; obtuse start points are passed through unchanged, and the first item of EveryPt's
        /// result is returned as the acute start points.
        /// </summary>
        internal static (DataTree<(int, Curve)> raw_cut, DataTree<Point3d> obtuse_StartPt, DataTree<Point3d> acute_StartPt)
            BaseCut_obtuse(DataTree<Curve> Out,
                           DataTree<Curve> In,
                           DataTree<Point3d> obtuse,
                           DataTree<(Point3d, int, int, Polyline)> obtuse_info)
        {
            var Out_In = new DataTree<Curve>();
            Out_In.MergeTree(Out);
            Out_In.MergeTree(In);

            var allPtInfo = EveryPt(Out_In);
            var acute = allPtInfo.Item1;
            var ptInfos = allPtInfo.Item2;

            var outerInnerLine = LineToBrep(Out_In);
            // Raw cuts come from the obtuse point info, every point's info from the merged curves,
            // and the lines from LineToBrep; the result has the (index, curve) shape the CutLines
            // methods take as baseCut.
            var raw_cut = MadeCutWithPts_info(obtuse_info, ptInfos, outerInnerLine);

            return (raw_cut, obtuse, acute);
        }

        /// <summary>
        /// Uses the same projection and path matching as CutLines_acute. Instead of choosing one
        /// best candidate, it keeps every candidate that is not at a right angle to the base cut.
        /// It keeps the base cut itself only when it lies within the angular spread of those
        /// candidates.
        /// </summary>
        internal static (DataTree<Point3d> startOnOutline, DataTree<Curve> obtuse_cut)
            CutLines_obtuse(DataTree<(Point3d, int, int, Polyline)> StartPt_info,
                             DataTree<Curve> outline,
                             DataTree<Brep> srf,
                             DataTree<Point3d> StartPt,
                             DataTree<(int, Curve)> baseCut)
        {
            var startPtOnOutlinePoly = ClosestPtOnPoly(StartPt_info, outline);
            var startOnOutline = new DataTree<Point3d>();
            foreach (var (path, ptInfo, closestPt) in startPtOnOutlinePoly)
            {
                startOnOutline.Add(closestPt, path);
            }

            var cutlines_new = Cutlines_new(StartPt_info, startPtOnOutlinePoly, srf);
            var cutlines_new_flat = new DataTree<Curve>();
            for (int i = 0; i < cutlines_new.BranchCount; i++)
            {
                var path = cutlines_new.Paths[i];
                foreach (var item in cutlines_new.Branches[i])
                {
                    cutlines_new_flat.AddRange(item.Item2, path);
                }
            }

            var obtuse_cut = new DataTree<Curve>();
            for (int i = 0; i < baseCut.BranchCount; i++)
            {
                var path = baseCut.Paths[i];
                var baseBranch = baseCut.Branch(path);
                var idx = cutlines_new.Paths.IndexOf(path);
                if (idx == -1) continue;
                var cutBranch = cutlines_new.Branches[idx];

                foreach (var b in baseBranch)
                {
                    var baseIdx = b.Item1;
                    var baseCrv = b.Item2;
                    var candidates = cutBranch.FirstOrDefault(p => p.Item1 == baseIdx).Item2;
                    // With no candidates for this index the base cut is kept on its own, whereas
                    // the acute version drops it.
                    if (candidates == null)
                    {
                        obtuse_cut.Add(baseCrv, path);
                        continue;
                    }

                    var parallelCandidates = new List<Curve>();
                    foreach (var c in candidates)
                    {
                        // Short curves are skipped as in CutLines_acute. A candidate within Tol()
                        // of π/2 from the base start tangent counts as perpendicular and is left
                        // out; every other candidate goes into parallelCandidates.
                        if (baseCrv.GetLength() < Tol() || c.GetLength() < Tol()) continue;
                        double angle = Vector3d.VectorAngle(baseCrv.TangentAtStart, c.TangentAtStart);
                        if (!(Math.Abs(angle - Math.PI / 2) < Tol()))
                        {
                            parallelCandidates.Add(c);
                        }
                    }

                    bool isParallel = true;
                    // With fewer than two kept candidates there is no spread to compare, so
                    // isParallel stays true and the base cut is kept.
                    if (parallelCandidates.Count >= 2)
                    {
                        // maxAngle is the widest start-tangent angle between any two kept
                        // candidates; the base counts as parallel only if no candidate is farther
                        // from it than that. In a plane, candidates at 0 and 0.4 rad give maxAngle
                        // 0.4: a base at 0.2 rad is 0.2 from each and is kept, while a base at 1.0
                        // rad is 1.0 from the first and is dropped.
                        double maxAngle = 0;
                        for (int ai = 0; ai < parallelCandidates.Count; ai++)
                        {
                            for (int aj = ai + 1; aj < parallelCandidates.Count; aj++)
                            {
                                double ang = Vector3d.VectorAngle(parallelCandidates[ai].TangentAtStart, parallelCandidates[aj].TangentAtStart);
                                if (ang > maxAngle) maxAngle = ang;
                            }
                        }
                        foreach (var c in parallelCandidates)
                        {
                            double ang = Vector3d.VectorAngle(baseCrv.TangentAtStart, c.TangentAtStart);
                            if (ang > maxAngle)
                            {
                                isParallel = false;
                                break;
                            }
                        }
                    }

                    // Kept candidates are emitted whether or not the base cut survives.
                    foreach (var c in parallelCandidates)
                    {
                        obtuse_cut.Add(c, path);
                    }

                    if (isParallel)
                    {
                        obtuse_cut.Add(baseCrv, path);
                    }
                }
            }

            return (startOnOutline, obtuse_cut);
        }

        /// <summary>
        /// Keeps each curve of cut_right unless one of its endpoints sits within Tol() of a point
        /// in right that is also an endpoint of some acute or obtuse cut on the same path. The two
        /// cut trees are merged first so a single lookup covers both.
        /// </summary>
        internal static DataTree<Curve> CleanRightCut(DataTree<Point3d> right,
                                                       DataTree<Curve> cut_right,
                                                       DataTree<Curve> acuteCut,
                                                       DataTree<Curve> obtuseCut)
        {
            var edgeCuts = new DataTree<Curve>();
            var onLineCrvs = new DataTree<Curve>();
            onLineCrvs.MergeTree(acuteCut);
            onLineCrvs.MergeTree(obtuseCut);

            foreach (var path in cut_right.Paths)
            {
                var pts = right.Branch(path);
                var crvs = onLineCrvs.Branch(path);

                // When right or the merged cut tree has no branch at this path, Branch returns
                // null and every curve on the path is kept unchanged.
                if (pts == null || crvs == null)
                {
                    foreach (var c in cut_right.Branch(path))
                    {
                        edgeCuts.Add(c, path);
                    }
                    continue;
                }

                var cuts = cut_right.Branch(path);
                foreach (var cr in cuts)
                {
                    var cr0 = cr.PointAtStart;
                    var cr1 = cr.PointAtEnd;
                    bool onLine = false;

                    // The search stops at the first point that links the curve to an acute or
                    // obtuse cut; a point that touches the curve but no such cut does not end it.
                    foreach (var pt in pts)
                    {
                        if (cr0.DistanceTo(pt) < Tol() || cr1.DistanceTo(pt) < Tol())
                        {
                            foreach (var line in crvs)
                            {
                                var lineStart = line.PointAtStart;
                                var lineEnd = line.PointAtEnd;
                                if (lineStart.DistanceTo(pt) < Tol() || lineEnd.DistanceTo(pt) < Tol())
                                {
                                    onLine = true;
                                    break;
                                }
                            }
                            if (onLine) break;
                        }
                    }

                    if (!onLine)
                    {
                        edgeCuts.Add(cr, path);
                    }
                }
            }

            return edgeCuts;
        }

        /// <summary>
        /// Collects outline curves from BrepToLine that are not polylines, plus polylines whose
        /// point count is neither 4 nor 5 and for which IsSquareLike gives no curve. Polylines with
        /// 4 or 5 points are never collected.
        /// </summary>
        internal static DataTree<Curve> IsElseBrep(DataTree<Brep> input)
        {
            var elseBrep = new DataTree<Curve>();
            var crvs = BrepToLine(input);

            foreach (GH_Path path in crvs.Paths)
            {
                var crvList = crvs.Branch(path);
                foreach (Curve crv in crvList)
                {
                    if (!crv.TryGetPolyline(out Polyline poly))
                    {
                        elseBrep.Add(crv, path);
                        continue;
                    }

                    // A closed polyline repeats its first point at the end, so 5 points is a
                    // closed quadrilateral and 4 a closed triangle; both are passed over without
                    // being added.
                    if (poly.Count != 4 && poly.Count != 5)
                    {
                        IsSquareLike(poly, out Curve squareCrv);
                        if (squareCrv == null)
                        {
                            elseBrep.Add(crv, path);
                        }
                    }
                }
            }

            return elseBrep;
        }

        /// <summary>
        /// For each region curve, finds cut curves that lie along it and pairs those that are
        /// parallel and offset sideways rather than end to end. Each pair gets its own path, made
        /// from the region path plus the pair number. The source indices of all pairs for a region
        /// go under the region path in Parallel_cut_idx.
        /// </summary>
        internal static (DataTree<Curve> Parallel_cut, DataTree<int> Parallel_cut_idx) ElseBrepCut(
            DataTree<Curve> elseBrep_crv, DataTree<Curve> cutlines_new)
        {
            var Parallel_cut = new DataTree<Curve>();
            var Parallel_cut_idx = new DataTree<int>();
            var upperPath = UpperBranch(elseBrep_crv);

            foreach (GH_Path path in upperPath.Paths)
            {
                var elseBrepBranch = upperPath.Branch(path);

                // Dropping the last path index gives the cutlines_new branch belonging to this
                // region; regions with no such branch are skipped.
                var parentPath = new GH_Path(path.Indices.Take(path.Indices.Length - 1).ToArray());
                if (!cutlines_new.PathExists(parentPath))
                    continue;

                var cutCrvs = cutlines_new.Branch(parentPath);

                foreach (Curve elseCrv in elseBrepBranch)
                {
                    if (elseCrv == null) continue;

                    var coLinear = new List<Curve>();
                    var coLinearIdx = new List<int>();

                    for (int i = 0; i < cutCrvs.Count; i++)
                    {
                        var crv = cutCrvs[i];
                        // Null curves in either list are skipped before any distance test.
                        if (crv == null) continue;

                        var p0 = crv.PointAtStart;
                        var p2 = crv.PointAt(crv.Domain.Mid);
                        var p1 = crv.PointAtEnd;

                        elseCrv.ClosestPoint(p0, out double t0);
                        elseCrv.ClosestPoint(p2, out double t2);
                        elseCrv.ClosestPoint(p1, out double t1);

                        // A cut curve counts as lying on the region curve only if its start,
                        // midpoint and end are all within Tol() of it; the midpoint test rejects a
                        // chord whose ends touch the region curve but whose middle leaves it.
                        double d0 = p0.DistanceTo(elseCrv.PointAt(t0));
                        double d2 = p2.DistanceTo(elseCrv.PointAt(t2));
                        double d1 = p1.DistanceTo(elseCrv.PointAt(t1));

                        if (d0 <= Tol() && d2 <= Tol() && d1 <= Tol())
                        {
                            coLinear.Add(crv);
                            coLinearIdx.Add(i);
                        }
                    }

                    if (coLinear.Count >= 2)
                    {
                        var parallelPairs = new List<(int, int)>();

                        for (int i = 0; i < coLinear.Count; i++)
                        {
                            for (int j = i + 1; j < coLinear.Count; j++)
                            {
                                var crv1 = coLinear[i];
                                var crv2 = coLinear[j];

                                var dir1 = crv1.PointAtEnd - crv1.PointAtStart;
                                var dir2 = crv2.PointAtEnd - crv2.PointAtStart;
                                dir1.Unitize();
                                dir2.Unitize();

                                // Directions are unit start-to-end chords, so |dot| ≥ 1 − Tol()
                                // accepts curves running the same or the opposite way.
                                bool isParallel = Math.Abs(Vector3d.Multiply(dir1, dir2)) >= 1 - Tol();
                                if (!isParallel)
                                    continue;

                                var midPt1 = crv1.PointAt(crv1.Domain.Mid);
                                var midPt2 = crv2.PointAt(crv2.Domain.Mid);
                                var toMid = midPt2 - midPt1;
                                toMid.Unitize();

                                // The midpoint offset must be perpendicular to the first curve's
                                // direction, so parallel curves on one line are rejected. For
                                // curves along X, midpoints (5,0) and (5,3) give toMid (0,1) and
                                // dot 0, which is a pair; midpoints (5,0) and (15,0) give dot 1,
                                // which is not.
                                bool isDifferentSide = Math.Abs(Vector3d.Multiply(dir1, toMid)) <= Tol();
                                if (!isDifferentSide)
                                    continue;

                                parallelPairs.Add((i, j));
                            }
                        }

                        // Pairs are numbered in the order found; a curve in several pairs is
                        // written under each pair's path, and its index is added to
                        // Parallel_cut_idx once per pair.
                        for (int ip = 0; ip < parallelPairs.Count; ip++)
                        {
                            var newPath = path.AppendElement(ip);
                            var pair = parallelPairs[ip];

                            Parallel_cut.Add(coLinear[pair.Item1], newPath);
                            Parallel_cut.Add(coLinear[pair.Item2], newPath);

                            Parallel_cut_idx.Add(coLinearIdx[pair.Item1], path);
                            Parallel_cut_idx.Add(coLinearIdx[pair.Item2], path);
                        }
                    }
                }
            }

            return (Parallel_cut, Parallel_cut_idx);
        }

        /// <summary>
        /// For each pair path, joins the first two curves start-to-start and end-to-end. Each
        /// joining edge that IsEdgeMatched does not find among the pair's region curves is kept.
        /// Only these new edges are returned.
        /// </summary>
        internal static DataTree<Curve> ReplaceDumpCrv(DataTree<Curve> elseBrep, DataTree<Curve> parallel_cut)
        {
            var parallel_cut_replace = new DataTree<Curve>();
            var elseBrepUpper = UpperBranch(elseBrep);

            foreach (GH_Path path in parallel_cut.Paths)
            {
                var parallelBranch = parallel_cut.Branch(path);

                if (parallelBranch.Count >= 2)
                {
                    var crv0 = parallelBranch[0];
                    var crv1 = parallelBranch[1];

                    // Which ends get joined follows the two curves' own start and end, so their
                    // directions decide the shape of the edges.
                    var edge0 = new LineCurve(crv0.PointAtStart, crv1.PointAtStart).ToNurbsCurve();
                    var edge1 = new LineCurve(crv0.PointAtEnd, crv1.PointAtEnd).ToNurbsCurve();

                    // Removing the trailing pair number added in ElseBrepCut gives back the region
                    // path, which is used to look up the region's curves.
                    var checkPath = new GH_Path(path.Indices.Take(path.Indices.Length - 1).ToArray());
                    if (elseBrepUpper.PathExists(checkPath))
                    {
                        var branchA = elseBrepUpper.Branch(checkPath);

                        foreach (var edge in new[] { edge0, edge1 })
                        {
                            var pt0 = edge.PointAtStart;
                            var pt1 = edge.PointAtEnd;

                            // The region's curves are copied into a one-branch tree at path {0},
                            // so IsEdgeMatched compares the edge against this region only.
                            var tempData = new DataTree<Curve>();
                            foreach (var crv in branchA)
                            {
                                tempData.Add(crv, new GH_Path(0));
                            }

                            bool matched = IsEdgeMatched(edge, tempData);

                            if (!matched)
                            {
                                parallel_cut_replace.Add(edge, path);
                            }
                        }
                    }
                }
            }

            return parallel_cut_replace;
        }

        /// <summary>
        /// Rebuilds the cut set: every curve of cutlines_new except those whose positions were
        /// recorded in parallel_cut_idx for that path, followed by the replacement edges.
        /// </summary>
        internal static DataTree<Curve> FinalCut_beforeSquare(DataTree<Curve> cutlines_new,
                                                                  DataTree<Curve> parallel_cut_replace,
                                                                  DataTree<int> parallel_cut_idx)
        {
            var final_cut_beforeSquare = new DataTree<Curve>();
            // The index tree is lowered so its paths can be looked up with cutlines_new paths; a
            // path with no recorded indices keeps all its curves.
            var parallel_cut_idx_lower = LowerBranch(parallel_cut_idx);

            foreach (var path in cutlines_new.Paths)
            {
                var crvList = cutlines_new.Branch(path);
                List<int> removeIdx = new List<int>();
                if(parallel_cut_idx_lower.PathExists(path)){
                    removeIdx = parallel_cut_idx_lower.Branch(path);
                }

                for (int i = 0; i < crvList.Count; i++)
                {
                    // Indices are positions within this branch, so a Contains test still works
                    // when an index was recorded more than once.
                    if (!removeIdx.Contains(i))
                        final_cut_beforeSquare.Add(crvList[i], path);
                }
            }

            // Replacement edges sit one level deeper than the index tree because of the pair
            // number, so they are lowered twice before merging.
            var replaceLower = LowerBranch(LowerBranch(parallel_cut_replace));
            final_cut_beforeSquare.MergeTree(replaceLower);

            return final_cut_beforeSquare;
        }

        /// <summary>
        /// Cuts srf_new with the assembled cuts and keeps four-sided pieces that are not
        /// rectangular and have no edge shorter than the wall thickness. On such a piece, it adds a
        /// line from the obtuse corner of a cut-bordering edge to the neighbouring side. Only these
        /// added lines are returned, not the input cuts.
        /// </summary>
        internal static DataTree<Curve> ReplaceSquareCut(DataTree<Curve> final_cut_beforeSquare,
                                                          DataTree<Brep> srf_new,
                                                          double wall_material_thickness)
        {
            var cwNew = new DataTree<Curve>();

            // The assembled cuts are applied to srf_new through CutSurface, and the pieces are
            // turned back into curves by BrepToLine before any shape test.
            var final_cut_all = BrepToLine(CutSurface(srf_new, final_cut_beforeSquare));

            var nonSquareLike_final_cut_all = new DataTree<Curve>();
            foreach (var path in final_cut_all.Paths)
            {
                foreach (var curve in final_cut_all.Branch(path))
                {
                    if (curve.TryGetPolyline(out var poly3))
                    {
                        // n treats the last polyline point as a repeat of the first, so a closed
                        // quadrilateral gives n = 4 and vertex indices wrap modulo n. Curves that
                        // are not polylines or not four-sided drop out of the rest of the method.
                        int n = poly3.Count - 1;
                        if (n == 4)
                        {
                            bool isSquare = true;
                            for (int i = 0; i < n; i++)
                            {
                                var p_prev = poly3[(i - 1 + n) % n];
                                var p = poly3[i];
                                var p_next = poly3[(i + 1) % n];

                                var v1 = p - p_prev;
                                var v2 = p_next - p;

                                v1.Unitize();
                                v2.Unitize();

                                // At a right-angle corner the unit edge directions have a dot
                                // product near 0. Any corner with a magnitude above 0.01, roughly
                                // below 89.4° or above 90.6°, marks the piece as not square, and
                                // only such pieces are kept.
                                if (Math.Abs(v1 * v2) > 0.01)
                                {
                                    isSquare = false;
                                    break;
                                }
                            }
                            if (!isSquare)
                            {
                                nonSquareLike_final_cut_all.Add(curve, path);
                            }
                        }
                    }
                }
            }

            var nonSquareLike_final_cut_all_cleaned = new DataTree<Curve>();
            foreach (var path in nonSquareLike_final_cut_all.Paths)
            {
                foreach (var curve in nonSquareLike_final_cut_all.Branch(path))
                {
                    if (curve.TryGetPolyline(out var poly3))
                    {
                        int n = poly3.Count - 1;
                        bool hasShortEdge = false;
                        for (int i = 0; i < n; i++)
                        {
                            // An edge shorter than wall_material_thickness by more than Tol()
                            // drops the piece. With a thickness of 18, an edge of 17.5 gives −0.5
                            // and is dropped, while an edge of exactly 18 gives 0 and is kept.
                            if (poly3[i].DistanceTo(poly3[(i + 1) % n]) - wall_material_thickness < -Tol())
                            {
                                hasShortEdge = true;
                                break;
                            }
                        }
                        if (!hasShortEdge)
                        {
                            nonSquareLike_final_cut_all_cleaned.Add(curve, path);
                        }
                    }
                }
            }

            foreach (var path in nonSquareLike_final_cut_all_cleaned.Paths)
            {
                foreach (var curve in nonSquareLike_final_cut_all_cleaned.Branch(path))
                {
                    if (curve.TryGetPolyline(out var poly3))
                    {
                        int n = poly3.Count - 1;
                        Curve matchedEdge = null;
                        int matchedIdx = -1;
                        for (int i = 0; i < n; i++)
                        {
                            var pt0 = poly3[i];
                            var pt1 = poly3[(i + 1) % n];
                            var edge = new LineCurve(pt0, pt1);

                            // Only the first edge in vertex order that lies on one of the
                            // assembled cuts is used; pieces with no such edge get no line.
                            if (IsEdgeMatched(edge, final_cut_beforeSquare))
                            {
                                matchedEdge = edge;
                                matchedIdx = i;
                                break;
                            }
                        }

                        if (matchedEdge != null)
                        {
                            int edgeStart = matchedIdx;
                            int edgeEnd = (matchedIdx + 1) % n;
                            var ptA1 = poly3[edgeStart];
                            var ptA2 = poly3[edgeEnd];

                            var v1 = poly3[(edgeStart - 1 + n) % n] - ptA1;
                            var v2 = ptA2 - ptA1;
                            v1.Unitize();
                            v2.Unitize();
                            // angle1 is the corner angle at the edge's start vertex, between the
                            // previous vertex and the edge end. angle2, below, is the one at the
                            // edge's end vertex, between the edge start and the next vertex. Both
                            // are in radians.
                            double angle1 = Vector3d.VectorAngle(v1, v2);

                            var ptB1 = poly3[(edgeEnd + 1) % n];
                            var v3 = ptA1 - ptA2;
                            var v4 = ptB1 - ptA2;
                            v3.Unitize();
                            v4.Unitize();
                            double angle2 = Vector3d.VectorAngle(v3, v4);

                            bool angle1bigger = angle1 > Math.PI / 2 + 0.01;
                            bool angle2bigger = angle2 > Math.PI / 2 + 0.01;

                            // A line is added only when exactly one end of the matched edge is
                            // obtuse beyond π/2 + 0.01; that vertex becomes convexPt. If both ends
                            // are obtuse, or neither is, nothing is added.
                            if (angle1bigger != angle2bigger)
                            {
                                Point3d convexPt;
                                int convexIdx, otherIdx;
                                if (angle1bigger)
                                {
                                    convexPt = ptA1;
                                    convexIdx = edgeStart;
                                    otherIdx = edgeEnd;
                                }
                                else
                                {
                                    convexPt = ptA2;
                                    convexIdx = edgeEnd;
                                    otherIdx = edgeStart;
                                }

                                int nextPtIdx = (otherIdx + 1) % n;
                                int prevPtIdx = (otherIdx - 1 + n) % n;

                                // The two edge vertices are adjacent, so one of these neighbour
                                // indices always equals convexIdx; the reference side is taken
                                // from the other vertex to its neighbour away from the matched
                                // edge.
                                if (nextPtIdx == convexIdx || prevPtIdx == convexIdx)
                                {
                                    Point3d neighborPt;

                                    if (nextPtIdx == convexIdx)
                                    {
                                        neighborPt = poly3[otherIdx];
                                        Point3d refPt = poly3[prevPtIdx];

                                        var refLine = new Line(neighborPt, refPt);
                                        // Here the convex vertex follows the other vertex, so the
                                        // reference side runs back to that vertex's previous
                                        // neighbour. ClosestParameter gives 0 at neighborPt and 1
                                        // at refPt, and overshoot within Tol() is clamped onto the
                                        // side.
                                        double t = refLine.ClosestParameter(convexPt);

                                        if (t >= 0 - Tol() && t <= 1 + Tol())
                                        {
                                            t = Math.Max(0, Math.Min(1, t));
                                            Point3d refPoint = refLine.PointAt(t);

                                            var extensionLine = new LineCurve(convexPt, refPoint);
                                            cwNew.Add(extensionLine, path);
                                        }
                                    }
                                    else
                                    {
                                        neighborPt = poly3[otherIdx];
                                        Point3d refPt = poly3[nextPtIdx];

                                        var refLine = new Line(neighborPt, refPt);
                                        // Take A(0,0) to B(10,0) as the matched edge, with D(−3,5)
                                        // before A and C(8,5) after B. A is obtuse, so the
                                        // reference side is B to C. Projecting A onto it gives t =
                                        // 20/29 ≈ 0.69 and a line from A to about (8.62, 3.45).
                                        double t = refLine.ClosestParameter(convexPt);

                                        if (t >= 0 - Tol() && t <= 1 + Tol())
                                        {
                                            t = Math.Max(0, Math.Min(1, t));
                                            Point3d refPoint = refLine.PointAt(t);

                                            var extensionLine = new LineCurve(convexPt, refPoint);
                                            cwNew.Add(extensionLine, path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return cwNew;
        }
    }
}
